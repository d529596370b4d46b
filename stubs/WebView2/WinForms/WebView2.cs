// Stand-in for Microsoft.Web.WebView2.WinForms (see Core/CoreWebView2.cs): a control that shows the messages between
// the page contract and the launcher, and takes a JSON message typed into its input line (Enter sends it).
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly RichTextBox log = new RichTextBox { ReadOnly = true, Dock = DockStyle.Fill, WordWrap = true };
        readonly TextBox input = new TextBox { Dock = DockStyle.Bottom };
        public WebView2()
        {
            Controls.Add(log); Controls.Add(input);
            log.AppendText("WebView2 替代控件：此环境没有 WebView2 浏览器，页面消息以 JSON 显示。在下方输入一条 JSON 消息后按回车发送。" + Environment.NewLine);
            input.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null || input.Text.Trim().Length == 0) return;
                CoreWebView2.Send(input.Text.Trim()); input.Clear(); e.SuppressKeyPress = true;
            };
        }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; log.BackColor = value; log.ForeColor = value.GetBrightness() < 0.5f ? Color.Gainsboro : Color.Black; } }
        public double ZoomFactor { get; set; } = 1;
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, Show);
            return Task.FromResult(0);
        }
        void Show(string line)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { if (IsHandleCreated) BeginInvoke(new Action<string>(Show), line); return; }
            log.AppendText(line + Environment.NewLine);
        }
        protected override void Dispose(bool disposing) { if (disposing && CoreWebView2 != null) CoreWebView2.Close(); base.Dispose(disposing); }
    }
}
