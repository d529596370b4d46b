using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SYRONEX
{
    internal static class ServerLaunchTranslations
    {
        private const int MaxFiles = 4089;
        private const int MaxBytes = 67108864;
        internal static readonly string[] Ids = new string[] { "B42ModTrans_CN", "B42Trans_CN" };
        internal static string OverlayId(string id) { return "OZLServerTranslations_" + id; }
        internal static string Root(Engine e, string id) { return Path.Combine(e.User, "mods", OverlayId(id)); }
        internal static string[] OwnedIds(Engine e, IEnumerable<string> files)
        {
            HashSet<string> paths = new HashSet<string>(files.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
            return Ids.Where(id => paths.Contains(Path.Combine(Root(e, id), "42", "mod.info"))).Select(OverlayId).ToArray();
        }
        internal static IEnumerable<string> GeneratedIds(Engine e, string[] originalMods, Dictionary<string, byte[]> generated) { return OwnedIds(e, generated.Keys); }
        internal static Dictionary<string, byte[]> Build(Engine e, string[] originalMods) { throw new NotImplementedException(); }
        internal static bool IsOverlay(string id) { return Ids.Any(source => OverlayId(source) == id); }
        private static Version Normal(Version v) { return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision)); }
        internal static bool OwnedPath(Engine e, string file)
        {
            string full = Path.GetFullPath(file);
            string ext = Path.GetExtension(full);
            foreach (string id in Ids)
            {
                string[] roots = new[] { "common", "42" };
                foreach (string r in roots)
                {
                    string root = Path.GetFullPath(Path.Combine(Root(e, id), r));
                    if (string.Equals(full, Path.Combine(root, "mod.info"), StringComparison.OrdinalIgnoreCase)) return true;
                    string translate = Path.Combine(root, "media", "lua", "shared", "Translate") + Path.DirectorySeparatorChar;
                    if (full.StartsWith(translate, StringComparison.OrdinalIgnoreCase) && (ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) || ext.Equals(".json", StringComparison.OrdinalIgnoreCase))) return true;
                }
            }
            return false;
        }
        private sealed class TextCapacityExceeded : Exception { }
        private static void CopyTexts(string source, string target, Dictionary<string, byte[]> output, ref long bytes, int depth)
        {
            LauncherMaintenance.NoReparse(source);
            if (!Directory.Exists(source)) return;
            if (depth > 16) throw new IOException("汉化目录层级异常。");
            foreach (string file in Directory.GetFiles(source))
            {
                LauncherMaintenance.NoReparse(file);
                string ext = Path.GetExtension(file);
                if (!ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".json", StringComparison.OrdinalIgnoreCase)) continue;
                using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    long length = input.Length;
                    if (length > MaxBytes - bytes || output.Count >= MaxFiles) throw new TextCapacityExceeded();
                    byte[] content = new byte[(int)length];
                    for (int offset = 0; offset < content.Length; )
                    {
                        int count = input.Read(content, offset, content.Length - offset);
                        if (count == 0) throw new IOException("联机汉化文本在读取期间改变。");
                        offset += count;
                    }
                    if (input.ReadByte() != -1) throw new IOException("联机汉化文本在读取期间改变。");
                    bytes += content.Length;
                    output.Add(Path.Combine(target, Path.GetFileName(file)), content);
                }
            }
            foreach (string dir in Directory.GetDirectories(source))
                CopyTexts(dir, Path.Combine(target, Path.GetFileName(dir)), output, ref bytes, depth + 1);
        }
        internal static void RemoveEmptyParents(Engine e, IEnumerable<string> files)
        {
            HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                if (!OwnedPath(e, file)) continue;
                string path = Path.GetFullPath(file);
                string owner = Ids.Select(id => Path.GetFullPath(Root(e, id))).First(p => path.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                for (string d = Path.GetDirectoryName(path); d == owner || d.StartsWith(owner + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); d = Path.GetDirectoryName(d))
                {
                    dirs.Add(d);
                    if (d == owner) break;
                }
            }
            foreach (string dir in dirs.OrderByDescending(p => p.Length))
            {
                LauncherMaintenance.NoReparse(dir);
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir, false);
            }
        }
    }
}
