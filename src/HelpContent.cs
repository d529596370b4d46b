using System;

namespace SYRONEX
{
    // MainForm 使用帮助章节（列表第 0 项为内置“安装、卸载、枪械与中文”）。
    // 第 1、2、6 项正文由 MainForm.HelpBody 替换；第 8 项由 HelpBody 追加第三方作者说明。
    internal static class HelpContent
    {
        /// <summary>
        /// Titles and Bodies are paired by index and must keep the same length and order. The help
        /// list puts the built-in chapter at 0, so Titles[0] is list item 1.
        /// </summary>
        internal static string[] Titles { get { return new[] { "第一人称枪械", "额外 3D 物件模型", "首次 Java 模组授权", "DLSS 5 实验方案", "启动内存与维护", "游戏内中文", "关闭 3D 与人工恢复", "工具定位与版权说明" }; } }
        internal static string[] Bodies
        {
            get
            {
                // A new array is built on every read, so a caller changing it affects no one else.
                return new[] {
                    MainForm.ReticleHelp,
                    MainForm.ComponentHelp,
                    MainForm.ApprovalGuide,
                    MainForm.Tutorial,
                    "启动内存与维护\r\n\r\n这里设置的是游戏 Java 最大堆内存（Xmx），不是显存，也不改变 Windows 分页文件。调高内存不一定提高帧率；应为系统、Steam 和其他程序留下余量。退出游戏后保存，下次启动生效。\r\n\r\n操作前必须退出游戏。清缓存不会备份缓存，不清除角色、车辆数据库、单人存档和个人模组；安装配置的恢复备份仍保留。删除后下次进服需要重新获取地图，第一次进入可能更慢。\r\n\r\n工坊全量重下载仅针对 Project Zomboid（108600）的工坊本地文件。保留订阅、其他游戏、个人本地 mods 和存档。必须先核对 Steam 订阅清单，无法核对就不会开始删除。下载中不要退出 Steam；失败后必须完成重试才可启动。",
                    MainForm.ComponentHelp,
                    "关闭 3D 与人工恢复\r\n\r\n点击“关闭 3D + Buddy”移除 Buddy 启动参数和 ZombieBuddy、Viewpoint、物件模型三项模组，保留下载文件、光影与存档；需要时再点击“安装 / 启用 3D”。\r\n\r\n每次修改前自动备份，备份文件夹中的“人工关闭3D.txt”列出对应文件：先完全退出游戏，在 vmArgs 及 windows 下各版本 vmArgs 中移除 -agentlib:zbNative，在 mods\\default.txt 中移除 mod = ZombieBuddy, / mod = Viewpoint, / mod = PZVoxelStudioViewpoint,，再从游戏目录移走 ZombieBuddy.jar、zbNative.dll。不要改内存参数。",
                    LegalContent.Statement
                };
            }
        }
    }
}
