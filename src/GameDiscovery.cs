using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace SYRONEX {
// 游戏目录识别：游戏文件夹判定、Steam 库自动识别、所选目录解析与创意工坊来源。
internal static class GameDiscovery {
    internal sealed class WorkshopSourceSet { public List<string> Roots = new List<string>(); public List<string> Inputs = new List<string>(); }
    internal static bool IsGameFolder(string path) {
        // A folder counts only when both ProjectZomboid64.exe and ProjectZomboid64.json exist. A
        // malformed path throws inside Path.Combine and is reported as false.
        try { return !string.IsNullOrWhiteSpace(path) && File.Exists(Path.Combine(path, "ProjectZomboid64.exe")) && File.Exists(Path.Combine(path, "ProjectZomboid64.json")); }
        catch (Exception) { return false; }
    }
    static string SteamRoot() {
        string steam = Engine.FindSteam();
        // Falls back to Steam's InstallPath in the 32-bit registry view when Engine.FindSteam
        // returns nothing.
        if (string.IsNullOrEmpty(steam)) using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam")) steam = k == null ? null : k.GetValue("InstallPath") as string;
        return steam;
    }
    // steamapps/libraryfolders.vdf：每个库的 "path"；读取失败时只返回已知库。
    static List<string> Libraries(string steamapps, List<string> warnings) {
        var result = new List<string>();
        string vdf = Path.Combine(steamapps, "libraryfolders.vdf");
        try {
            LauncherMaintenance.NoReparse(vdf);
            // A missing file, or one over 4 MiB (4,194,304 bytes), gives an empty list. Any
            // exception, including invalid UTF-8 under the strict decoder, becomes a warning, and
            // the paths gathered so far are still returned.
            if (!File.Exists(vdf) || new FileInfo(vdf).Length > 4194304) return result;
            foreach (var folder in new SteamLaunchOptions.Vdf(File.ReadAllText(vdf, new UTF8Encoding(false, true))).Parse().Where(n => n.Children != null && string.Equals(n.Key, "libraryfolders", StringComparison.OrdinalIgnoreCase)).SelectMany(n => n.Children))
                if (folder.Children != null) result.AddRange(folder.Children.Where(n => n.Value != null && string.Equals(n.Key, "path", StringComparison.OrdinalIgnoreCase) && n.Value.Length > 0).Select(n => n.Value));
        } catch (Exception ex) { if (warnings != null) warnings.Add("Steam 库列表无法读取：" + ex.Message); }
        return result;
    }
    internal static string Detect() {
        try {
            string steam = SteamRoot();
            if (string.IsNullOrEmpty(steam)) return "";
            // The Steam root is tried before the listed libraries, and the first match wins.
            // Library read failures are dropped here because warnings is null.
            foreach (string library in new[] { steam }.Concat(Libraries(Path.Combine(steam, "steamapps"), null))) {
                string game = Path.Combine(library, "steamapps", "common", "ProjectZomboid");
                if (IsGameFolder(game)) return Path.GetFullPath(game);
            }
        } catch (Exception) { }
        return "";
    }
    internal static string InitialGame(string markerFile) {
        try {
            LauncherMaintenance.NoReparse(markerFile);
            // A saved path is used only while it still passes IsGameFolder; otherwise
            // auto-detection runs.
            if (File.Exists(markerFile)) { string saved = File.ReadAllText(markerFile, new UTF8Encoding(false)).Trim(); if (IsGameFolder(saved)) return Path.GetFullPath(saved); }
        } catch (Exception) { }
        return Detect();
    }
    internal static string ResolveSelection(string selected) {
        if (string.IsNullOrWhiteSpace(selected)) return "";
        // Accepts, in this order, the game folder itself, a steamapps folder or a library root.
        foreach (string candidate in new[] { selected, Path.Combine(selected, "common", "ProjectZomboid"), Path.Combine(selected, "steamapps", "common", "ProjectZomboid") })
            if (IsGameFolder(candidate)) { try { LauncherMaintenance.NoReparse(candidate); return Path.GetFullPath(candidate); } catch (Exception) { return ""; } }
        return "";
    }
    internal static WorkshopSourceSet WorkshopSources(Engine e, List<string> warnings) {
        var set = new WorkshopSourceSet(); set.Roots.Add(e.Workshop);
        // Assumes the game sits at steamapps\common\ProjectZomboid, so
        // D:\Steam\steamapps\common\ProjectZomboid yields D:\Steam\steamapps.
        string steamapps = Path.GetFullPath(Path.Combine(e.Game, "..", ".."));
        // Recorded whether or not the file exists or parses.
        set.Inputs.Add(Path.Combine(steamapps, "libraryfolders.vdf"));
        foreach (string library in Libraries(steamapps, warnings)) {
            string root;
            // 108600 is the Project Zomboid id that the help text also names. An unusable library
            // path is skipped with a warning.
            try { root = Path.GetFullPath(Path.Combine(library, "steamapps", "workshop", "content", "108600")); } catch (Exception) { warnings.Add("Steam 库路径无效：" + library); continue; }
            // Roots are de-duplicated case-insensitively and kept only if the folder exists.
            // e.Workshop always stays first.
            if (!set.Roots.Contains(root, StringComparer.OrdinalIgnoreCase) && Directory.Exists(root)) set.Roots.Add(root);
        }
        return set;
    }
}
}
