using System;

namespace SYRONEX
{
    // MainForm 使用帮助章节（列表第 0 项为内置“安装、卸载、枪械与中文”）。
    internal static class HelpContent
    {
        internal static string[] Titles { get { throw new NotImplementedException(); } }
        internal static string[] Bodies { get { throw new NotImplementedException(); } }
    }
}
