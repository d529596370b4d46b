/*
 * Builds, in memory, the translation text files for server-launch overlay mods, and later maps
 * written files back to those overlays so their emptied folders can be pruned. For each listed
 * source id that is active, Build finds a mod folder declaring that id and picks its best version
 * subfolder for the installed game. It copies .txt and .json files from the common and version
 * Translate trees into target paths under the overlay root, within shared file-count and byte
 * budgets. It then adds two mod.info entries per built overlay and returns the path-to-bytes
 * dictionary without writing anything. OwnedIds, OwnedPath and RemoveEmptyParents recognise those
 * target paths afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SYRONEX
{
    internal static class ServerLaunchTranslations
    {
        /// <summary>
        /// Budgets cover every id built so far in one Build call, and CopyTexts checks them before
        /// each file is read; 67108864 bytes is 64 MiB.
        /// </summary>
        private const int MaxFiles = 4089;
        private const int MaxBytes = 67108864;
        /// <summary>
        /// Order matters: Build spends the shared budget on earlier ids first, and OwnedIds returns
        /// matches in this order.
        /// </summary>
        internal static readonly string[] Ids = new string[] { "B42ModTrans_CN", "B42Trans_CN" };
        internal static string OverlayId(string id) { return "OZLServerTranslations_" + id; }
        internal static string Root(Engine e, string id) { return Path.Combine(e.User, "mods", OverlayId(id)); }
        /// <summary>
        /// Paths are normalised with GetFullPath and compared case-insensitively, and an id counts
        /// only if its 42/mod.info is present. Build adds that file for every overlay it builds, so
        /// passing Build's keys yields exactly the built overlays.
        /// </summary>
        internal static string[] OwnedIds(Engine e, IEnumerable<string> files)
        {
            HashSet<string> paths = new HashSet<string>(files.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
            return Ids.Where(id => paths.Contains(Path.Combine(Root(e, id), "42", "mod.info"))).Select(OverlayId).ToArray();
        }
        /// <summary>
        /// Derives the result only from the generated keys; originalMods is not read.
        /// </summary>
        internal static IEnumerable<string> GeneratedIds(Engine e, string[] originalMods, Dictionary<string, byte[]> generated) { return OwnedIds(e, generated.Keys); }
        internal static Dictionary<string, byte[]> Build(Engine e, string[] originalMods)
        {
            // Leading backslashes are stripped before the ordinal match, so "\B42Trans_CN" still
            // counts as active.
            HashSet<string> active = new HashSet<string>(originalMods.Select(id => id.TrimStart('\\')), StringComparer.Ordinal);
            // A null probe result falls back to 42.0. Normalising turns missing build and revision
            // parts (-1) into 0, so that 42.0 and 42.0.0 compare as equal.
            Version game = Normal(GameVersionProbe.Read(e.Game) ?? new Version(42, 0));
            List<string> sources = new List<string> { Path.Combine(e.User, "mods") };
            // Search order is the user's mods folder, then the mods folder inside each subfolder
            // of every workshop root; the first declaring folder found wins.
            sources.AddRange(GameDiscovery.WorkshopSources(e, new List<string>()).Roots.SelectMany(root => Folders(root).Select(item => Path.Combine(item, "mods"))));
            Dictionary<string, byte[]> output = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            List<string> built = new List<string>();
            long bytes = 0;
            foreach (string id in Ids.Where(active.Contains))
            {
                // Overlay folders are skipped so that an earlier generated copy is never taken as
                // its own source.
                string folder = sources.SelectMany(Folders).FirstOrDefault(f => !IsOverlay(Path.GetFileName(f)) && Declares(f, id));
                if (folder == null) continue;
                string version = null;
                Version best = null;
                foreach (string child in Folders(folder))
                {
                    Version v;
                    string name = Path.GetFileName(child);
                    // A name without a dot gets ".0" appended, so "42" parses as 42.0. The version
                    // must share the game's major, be no newer than the game, and beat the best so
                    // far. Example: game 42.5 with folders 41, 42, 42.3 and 42.7 rejects 41
                    // (major) and 42.7 (newer), then picks 42.3 over 42.
                    if (!Version.TryParse(name.Contains(".") ? name : name + ".0", out v) || v.Major != game.Major || Normal(v) > game || best != null && Normal(v) <= best) continue;
                    version = child; best = Normal(v);
                }
                string common = Path.Combine(folder, "common");
                // A mod with neither version folders nor a common folder is treated as flat; its
                // own Translate tree is copied into the overlay's 42 tree.
                if (version == null && !Directory.Exists(common)) version = folder;
                // The id works on copies of the dictionary and byte count. A budget overrun or an
                // empty result therefore leaves the earlier ids' output untouched.
                Dictionary<string, byte[]> texts = new Dictionary<string, byte[]>(output, StringComparer.OrdinalIgnoreCase);
                long size = bytes;
                try
                {
                    string translate = Path.Combine("media", "lua", "shared", "Translate");
                    // Common texts land under the overlay's common tree, and version texts land
                    // under its 42 tree.
                    CopyTexts(Path.Combine(common, translate), Path.Combine(Root(e, id), "common", translate), texts, ref size, 0);
                    if (version != null) CopyTexts(Path.Combine(version, translate), Path.Combine(Root(e, id), "42", translate), texts, ref size, 0);
                }
                catch (TextCapacityExceeded) { continue; }
                // If nothing new was copied, the id is not built and gets no mod.info.
                if (texts.Count == output.Count) continue;
                output = texts; bytes = size; built.Add(id);
            }
            // Both mod.info files carry the same text and are added only after all texts are
            // collected.
            foreach (string id in built)
            {
                string info = "name=OZL Server Translations (" + id + ")\nid=" + OverlayId(id) + "\ndescription=橙子启动器为联机启动生成的汉化文本副本，退出后删除。\n";
                output.Add(Path.Combine(Root(e, id), "common", "mod.info"), System.Text.Encoding.UTF8.GetBytes(info));
                output.Add(Path.Combine(Root(e, id), "42", "mod.info"), System.Text.Encoding.UTF8.GetBytes(info));
            }
            return output;
        }
        /// <summary>
        /// Rejects reparse points through NoReparse before listing, and returns an empty array for
        /// a missing directory.
        /// </summary>
        private static string[] Folders(string path)
        {
            LauncherMaintenance.NoReparse(path);
            return Directory.Exists(path) ? Directory.GetDirectories(path) : new string[0];
        }
        /// <summary>
        /// Checks the folder's own mod.info and those one level below. Files over 262144 bytes are
        /// ignored. A line matches when the part before its first '=' trims to "id" (any case) and
        /// the part after it trims to exactly the given id.
        /// </summary>
        private static bool Declares(string folder, string id)
        {
            foreach (string dir in new[] { folder }.Concat(Folders(folder)))
            {
                string info = Path.Combine(dir, "mod.info");
                LauncherMaintenance.NoReparse(info);
                if (File.Exists(info) && new FileInfo(info).Length <= 262144 && File.ReadAllLines(info).Any(line => line.Contains("=") && line.Substring(0, line.IndexOf('=')).Trim().Equals("id", StringComparison.OrdinalIgnoreCase) && line.Substring(line.IndexOf('=') + 1).Trim() == id)) return true;
            }
            return false;
        }
        internal static bool IsOverlay(string id) { return Ids.Any(source => OverlayId(source) == id); }
        private static Version Normal(Version v) { return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision)); }
        /// <summary>
        /// Returns true only for an overlay's common or 42 mod.info, or for .txt/.json files
        /// somewhere under those trees' Translate folders. Comparison is on full paths, ignoring
        /// case.
        /// </summary>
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
        /// <summary>
        /// Thrown by CopyTexts and caught by Build, which then skips only the current id.
        /// </summary>
        private sealed class TextCapacityExceeded : Exception { }
        /// <summary>
        /// Mirrors the source tree under target, handling files before subdirectories. Only .txt
        /// and .json files are taken, keyed by the target path plus the file name.
        /// </summary>
        private static void CopyTexts(string source, string target, Dictionary<string, byte[]> output, ref long bytes, int depth)
        {
            LauncherMaintenance.NoReparse(source);
            if (!Directory.Exists(source)) return;
            // Depth counts nested subdirectories below the starting Translate folder; the 17th
            // level down throws.
            if (depth > 16) throw new IOException("汉化目录层级异常。");
            foreach (string file in Directory.GetFiles(source))
            {
                LauncherMaintenance.NoReparse(file);
                string ext = Path.GetExtension(file);
                if (!ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".json", StringComparison.OrdinalIgnoreCase)) continue;
                using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    long length = input.Length;
                    // Subtracting from MaxBytes avoids overflowing the sum. The file count
                    // includes entries from earlier ids. Example: with 60 MiB already used, a 5
                    // MiB file exceeds the remaining 4 MiB and throws.
                    if (length > MaxBytes - bytes || output.Count >= MaxFiles) throw new TextCapacityExceeded();
                    // The cast cannot truncate, because length was just bounded by MaxBytes.
                    byte[] content = new byte[(int)length];
                    for (int offset = 0; offset < content.Length; )
                    {
                        int count = input.Read(content, offset, content.Length - offset);
                        // A zero-byte read before the buffer is full means the file shrank after
                        // its length was taken.
                        if (count == 0) throw new IOException("联机汉化文本在读取期间改变。");
                        offset += count;
                    }
                    // Any extra byte means the file grew after its length was taken.
                    if (input.ReadByte() != -1) throw new IOException("联机汉化文本在读取期间改变。");
                    bytes += content.Length;
                    output.Add(Path.Combine(target, Path.GetFileName(file)), content);
                }
            }
            foreach (string dir in Directory.GetDirectories(source))
                CopyTexts(dir, Path.Combine(target, Path.GetFileName(dir)), output, ref bytes, depth + 1);
        }
        /// <summary>
        /// Collects every directory from each owned file's folder up to and including its overlay
        /// root. Files not matched by OwnedPath are ignored, so nothing outside the overlays is
        /// touched.
        /// </summary>
        internal static void RemoveEmptyParents(Engine e, IEnumerable<string> files)
        {
            HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                if (!OwnedPath(e, file)) continue;
                string path = Path.GetFullPath(file);
                // First cannot fail here, because OwnedPath already placed the file under one of
                // the roots.
                string owner = Ids.Select(id => Path.GetFullPath(Root(e, id))).First(p => path.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                for (string d = Path.GetDirectoryName(path); d == owner || d.StartsWith(owner + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); d = Path.GetDirectoryName(d))
                {
                    dirs.Add(d);
                    if (d == owner) break;
                }
            }
            // Longest paths go first, so children are deleted before their parents, which lets a
            // parent become empty. Deletion is non-recursive and happens only for directories that
            // are already empty.
            foreach (string dir in dirs.OrderByDescending(p => p.Length))
            {
                LauncherMaintenance.NoReparse(dir);
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir, false);
            }
        }
    }
}
