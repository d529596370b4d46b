using System;
using System.Collections.Generic;

namespace SYRONEX {
// 游戏目录识别：游戏文件夹判定、Steam 库自动识别、所选目录解析与创意工坊来源。
internal static class GameDiscovery {
    internal sealed class WorkshopSourceSet { public List<string> Roots = new List<string>(); public List<string> Inputs = new List<string>(); }
    internal static bool IsGameFolder(string path) { throw new NotImplementedException(); }
    internal static string Detect() { throw new NotImplementedException(); }
    internal static string InitialGame(string markerFile) { throw new NotImplementedException(); }
    internal static string ResolveSelection(string selected) { throw new NotImplementedException(); }
    internal static WorkshopSourceSet WorkshopSources(Engine e, List<string> warnings) { throw new NotImplementedException(); }
}
}
