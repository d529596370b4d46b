using System.Drawing;
using System.Windows.Forms;

namespace SYRONEX
{
    // MainForm（OzlStartupHelp.cs）的金色按钮、复选框与橙色进度条。
    internal sealed class GoldButton : Button
    {
        /// <summary>
        /// UseVisualStyleBackColor is off so the button paints its own BackColor; with visual
        /// styles on, that colour can be replaced by the system look.
        /// </summary>
        public GoldButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 1; FlatAppearance.BorderColor = Color.FromArgb(237, 133, 35); Cursor = Cursors.Hand; UseVisualStyleBackColor = false; }
    }
    internal sealed class GoldCheckBox : CheckBox
    {
        public GoldCheckBox() { FlatStyle = FlatStyle.Flat; FlatAppearance.CheckedBackColor = Color.FromArgb(237, 133, 35); FlatAppearance.BorderColor = Color.FromArgb(237, 133, 35); Cursor = Cursors.Hand; }
    }
    // 与启动画面同一绘制：Value 始终夹在 0..Maximum 之间，Engine.Step 的 -1 与越界值不会抛出。
    internal sealed class OrangeProgress : GameStartupWindow.StartupProgress
    {
        public OrangeProgress() : base(false) { AccessibleName = "任务进度"; }
    }
}
