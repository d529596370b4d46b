/*
 * Caches per-installation display data and throws it away when watched files change. Read groups
 * entries by an identity string built from the engine's paths. The first read for an identity
 * creates a Snapshot, which puts FileSystemWatchers on the inputs found by Roots. Any relevant
 * change, watcher error or setup failure marks the snapshot dirty, and the next Read discards it.
 * DlssInstaller deploys a set of renderer files into the game directory, backs up what they
 * replace, and records each file's hashes so Disable can put the originals back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SYRONEX {
    internal static class DisplayCache {
        /// <summary>
        /// An entry older than this is rebuilt on its next Read, even when no watcher has fired.
        /// </summary>
        static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Limits how many identities keep live snapshots. Read evicts the least recently used
        /// snapshot before creating one past this count.
        /// </summary>
        const int MaximumIdentities = 4;
        /// <summary>
        /// When a snapshot reaches this many named values, Read clears all of them rather than
        /// evicting one.
        /// </summary>
        const int MaximumValues = 32;
        /// <summary>
        /// Every access to snapshots, and to each snapshot's Values and Used, happens under this
        /// lock. Watcher callbacks run on other threads and touch only Dirty.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Keyed by Identity, compared without case, so paths that differ only in letter case share
        /// one snapshot.
        /// </summary>
        static readonly Dictionary<string, Snapshot> snapshots = new Dictionary<string, Snapshot>(StringComparer.OrdinalIgnoreCase);
        sealed class Value {
            internal object Data;
            internal DateTime Created = DateTime.UtcNow;
        }
        sealed class Snapshot : IDisposable {
            /// <summary>
            /// Volatile because watcher events set it from thread-pool threads while Read checks it
            /// under gate. Once set, it stays set until the snapshot is discarded.
            /// </summary>
            internal volatile bool Dirty;
            internal DateTime Used = DateTime.UtcNow;
            internal readonly Dictionary<string, Value> Values = new Dictionary<string, Value>();
            readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
            /// <summary>
            /// Builds one watcher per existing ancestor directory, so several requested files under
            /// the same folder share a watcher. Any exception while resolving or watching a root
            /// marks the snapshot dirty at once, so it is rebuilt on the next Read rather than
            /// cached without its watchers.
            /// </summary>
            internal Snapshot(IEnumerable<string> roots) {
                Dictionary<string, List<string>> targets = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (string requested in roots.Distinct(StringComparer.OrdinalIgnoreCase)) {
                    try {
                        string anchor = requested;
                        while (!Directory.Exists(anchor) && Path.GetDirectoryName(anchor) != null) anchor = Path.GetDirectoryName(anchor);
                        LauncherMaintenance.NoReparse(anchor);
                        // A request whose nearest existing ancestor is a volume root gets no
                        // watcher, because watching a whole drive with subdirectories would report
                        // every change on it.
                        if (Path.GetPathRoot(anchor) == anchor) continue;
                        List<string> items;
                        if (!targets.TryGetValue(anchor, out items)) targets[anchor] = items = new List<string>();
                        items.Add(requested);
                    } catch { Dirty = true; }
                }
                foreach (var entry in targets) {
                    try {
                        string[] targetItems = entry.Value.ToArray();
                        // The handler captures this anchor's requested paths, so changes elsewhere
                        // under the anchor are ignored.
                        FileSystemEventHandler changed = (s, a) => {
                            if (targetItems.Any(t => Related(t, a.FullPath))) Dirty = true;
                        };
                        var watcher = new FileSystemWatcher(entry.Key) {
                            IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                        };
                        watcher.Changed += changed; watcher.Created += changed; watcher.Deleted += changed;
                        // Renames are checked on both the old and the new path, so moving an input
                        // away or moving one into place both count.
                        watcher.Renamed += (s, a) => { if (targetItems.Any(t => Related(t, a.FullPath) || Related(t, a.OldFullPath))) Dirty = true; };
                        // A watcher error, such as an overflowed event buffer, means changes may
                        // have been missed, so the snapshot is treated as stale.
                        watcher.Error += (s, a) => Dirty = true;
                        watchers.Add(watcher);
                        // Events are turned on only after the handlers are attached and the
                        // watcher is tracked, so Dispose can always release it.
                        watcher.EnableRaisingEvents = true;
                    } catch { Dirty = true; }
                }
            }
            /// <summary>
            /// True when the path equals the root, lies inside it, or is one of its ancestors.
            /// Example: root C:\g\mods matches C:\g\mods\a.txt and C:\g, but not C:\g\mods2,
            /// because a separator is appended before the prefix test.
            /// </summary>
            static bool Related(string root, string path) {
                return root.Equals(path, StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    root.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            /// <summary>
            /// Sets Dirty before releasing watchers, so a snapshot still referenced after disposal
            /// is never trusted as current.
            /// </summary>
            public void Dispose() { Dirty = true; foreach (var watcher in watchers) watcher.Dispose(); }
        }
        /// <summary>
        /// Actions listed here do not affect the cached display data, so AfterMutation keeps the
        /// snapshot. Any other action string, including an unknown one, invalidates it.
        /// </summary>
        static readonly HashSet<string> IndependentMutations = new HashSet<string>(StringComparer.Ordinal) { "theme", "memorySave", "settingsSave", "shaderSelect", "saveSave", "modProfileSave", "modProfileDelete", "playProfileCapture", "playProfileSave", "playProfileDelete", "playProfileSelect", "playProfileImport" };
        /// <summary>
        /// Null or empty becomes an empty string. Otherwise the path is made absolute and trailing
        /// separators are trimmed, so C:\a\ and C:\a give the same key.
        /// </summary>
        static string Canonical(string p) { return String.IsNullOrEmpty(p) ? "" : Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        /// <summary>
        /// Joins the seven canonical paths and the test-mode flag with newlines. Changing any of
        /// them, or switching TestMode, selects a different snapshot.
        /// </summary>
        internal static string Identity(Engine e) {
            return String.Join("\n", new[] { e.Game, e.User, e.Data, e.Workshop, e.BuddySource, e.ViewSource, e.ModelsSource }.Select(Canonical)) +
                "\n" + e.TestMode;
        }
        /// <summary>
        /// Collects every file and folder whose change should invalidate cached data: the mods
        /// folder, receipts, workshop metadata, game version and jar files, source folders and each
        /// component item's install source. Every entry is canonicalised so it compares
        /// consistently in Related.
        /// </summary>
        static IEnumerable<string> Roots(Engine e) {
            GameDiscovery.WorkshopSourceSet workshop = GameDiscovery.WorkshopSources(e, new List<string>());
            List<string> roots = new List<string> {
                Path.Combine(e.User, "mods"), Path.Combine(e.Data, "component-receipts"),
                Path.Combine(e.Data, "workshop-paths.json"),
                Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(e.Workshop)), "appworkshop_108600.acf")
            };
            roots.AddRange(workshop.Roots); roots.AddRange(workshop.Inputs);
            foreach (string rel in new[] { "game-version.txt", "version.txt", "media/version.txt", "projectzomboid.jar", "ZombieBuddy.jar", "zbNative.dll" })
                roots.Add(Path.Combine(e.Game, rel));
            roots.AddRange(new[] { e.BuddySource, e.ViewSource, e.ModelsSource }.Where(p => !String.IsNullOrEmpty(p)));
            var items = ComponentEvidence.Items("base").Concat(new ulong[] { 3810302175, 3813032735, 3810637496 })
                .Concat(ViewpointAddons.All.Select(a => a.Item)).Distinct().ToArray();
            foreach (ulong item in items) roots.Add(InstallWorkflow.Source(e, item));
            return roots.Select(Canonical);
        }
        /// <summary>
        /// Returns the cached value for name if its snapshot is clean and the value is younger than
        /// MaximumAge. Otherwise it calls create and stores the result. create runs inside the
        /// lock, so it must not call back into Read or Invalidate on another thread and wait on it.
        /// </summary>
        internal static T Read<T>(Engine e, string name, Func<T> create) {
            lock (gate) {
                string identity = Identity(e); Snapshot cache;
                // A dirty snapshot is removed and disposed before use, so every cached value under
                // it is rebuilt and its watchers are re-created from fresh Roots.
                if (snapshots.TryGetValue(identity, out cache) && cache.Dirty) { snapshots.Remove(identity); cache.Dispose(); cache = null; }
                if (cache == null) {
                    while (snapshots.Count >= MaximumIdentities) {
                        // Used is refreshed on every Read, so this picks the identity that was
                        // read least recently.
                        var oldest = snapshots.OrderBy(p => p.Value.Used).First();
                        snapshots.Remove(oldest.Key); oldest.Value.Dispose();
                    }
                    cache = new Snapshot(Roots(e)); snapshots[identity] = cache;
                }
                cache.Used = DateTime.UtcNow;
                Value value;
                // Example: a value created 29 seconds ago is returned as is. At 30 seconds or more
                // it is rebuilt, even if no file changed.
                if (cache.Values.TryGetValue(name, out value) && DateTime.UtcNow - value.Created < MaximumAge) return (T)value.Data;
                T data = create();
                // Wipes all values once 32 are stored. This happens before the new one is added,
                // so the count never grows past the limit.
                if (cache.Values.Count >= MaximumValues) cache.Values.Clear();
                cache.Values[name] = new Value { Data = data };
                return data;
            }
        }
        /// <summary>
        /// Drops and disposes the snapshot for this engine's identity. A null engine is ignored,
        /// and a missing snapshot is not an error.
        /// </summary>
        internal static void Invalidate(Engine e) {
            if (e == null) return;
            lock (gate) {
                Snapshot cache; string identity = Identity(e);
                if (snapshots.TryGetValue(identity, out cache)) { snapshots.Remove(identity); cache.Dispose(); }
            }
        }
        internal static void AfterMutation(Engine e, string action) { if (!IndependentMutations.Contains(action)) Invalidate(e); }
    }
    /// <summary>
    /// Per-file manifest entry. Backup is null when the target did not exist before installation,
    /// and the hashes are uppercase SHA-256 hex.
    /// </summary>
    internal sealed class DlssFile { public string Relative, Backup, BeforeHash, InstalledHash; }
    /// <summary>
    /// Serialized to changes.json in the backup folder and to the active state file. Disable and
    /// the manual guide both rely on it.
    /// </summary>
    internal sealed class DlssRecord { public string Game, Backup, State, Time; public DlssFile[] Files; }
    internal sealed class DlssInstaller {
        readonly string game, data, active;
        readonly bool test;
        public Action<int, string> Progress;
        public string LastBackup { get; private set; }
        /// <summary>
        /// Installation counts as active exactly when the per-game state file exists. Enable writes
        /// that file last and Disable deletes it last.
        /// </summary>
        public bool Enabled { get { return File.Exists(active); } }
        /// <summary>
        /// The only top-level file names Allowed accepts from a component cache. ValidateCache also
        /// requires each of them to be a 64-bit PE image.
        /// </summary>
        static readonly string[] RootNames = { "opengl32.dll", "dlss5-feed.addon64", "renodx-dlss5.addon64", "nvngx_dlss.dll", "nvngx_dlssnr.dll" };
        readonly System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer();

        public DlssInstaller(string game, string data, bool test = false) {
            this.game = Path.GetFullPath(game); this.data = data; this.test = test;
            // The state file name is the first 16 hex characters of the SHA-256 of the lower-cased
            // full game path, so each game directory has its own record.
            active = Path.Combine(data, "dlss-state", Hash(System.Text.Encoding.UTF8.GetBytes(this.game.ToLowerInvariant())).Substring(0, 16) + ".json");
            // Loading the record here checks it against this game path, and a mismatched or
            // corrupt record makes construction throw.
            if (File.Exists(active)) { var record = ReadRecord(); LastBackup = record.Backup; }
        }
        void Step(int n, string s) { if (Progress != null) Progress(n, s); }
        /// <summary>
        /// Requires the game's launcher JSON to be present and runs SafePath checks on the game
        /// folder before anything is touched.
        /// </summary>
        void Guard() { if (!File.Exists(Path.Combine(game, "ProjectZomboid64.json"))) throw new Exception("请先选择正确的游戏目录。"); SafePath(game, "opengl32.dll"); }
        /// <summary>
        /// Returns uppercase hex with no dashes, 64 characters for SHA-256, matching what HashFile
        /// produces.
        /// </summary>
        public static string Hash(byte[] b) { using (var h = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", ""); }
        public static string HashFile(string p) { using (var h = System.Security.Cryptography.SHA256.Create()) using (var f = File.OpenRead(p)) return BitConverter.ToString(h.ComputeHash(f)).Replace("-", ""); }
        /// <summary>
        /// Resolves relative under root and throws if it is rooted, empty, has empty, "." or ".."
        /// segments, lands outside root, or passes through a reparse-point directory or file. Every
        /// read and write of a game or cache path goes through it.
        /// </summary>
        public static string SafePath(string root, string relative) {
            if (String.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
                relative.Split('/', '\\').Any(p => p == ".." || p == "." || p.Length == 0))
                throw new Exception("拒绝不安全文件路径：" + relative);
            // The prefix carries a trailing separator, so root C:\game does not accept C:\game2\x.
            string full = Path.GetFullPath(Path.Combine(root, relative)), prefix = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("文件超出目标目录。");
            string parent = Path.GetDirectoryName(full);
            // Walks up from the target's parent to root, rejecting any existing directory on the
            // way that is a symbolic link or junction.
            while (parent != null) {
                if (Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new Exception("拒绝通过符号链接或目录联接写入：" + parent);
                if (String.Equals(parent, Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase)) break;
                parent = Path.GetDirectoryName(parent);
            }
            if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new Exception("拒绝符号链接文件：" + full);
            return full;
        }
        /// <summary>
        /// Accepts the fixed root names, or files under reshade-shaders/ with one of the listed
        /// extensions. Paths must already use forward slashes.
        /// </summary>
        static bool Allowed(string rel) { return Array.Exists(RootNames, n => String.Equals(n, rel, StringComparison.OrdinalIgnoreCase)) || (rel.StartsWith("reshade-shaders/", StringComparison.OrdinalIgnoreCase) && new[] { ".fx", ".fxh", ".png", ".dds", ".jpg", ".jpeg", ".txt", ".md", ".json" }.Contains(Path.GetExtension(rel).ToLowerInvariant())); }
        /// <summary>
        /// Checks the DOS header signature, follows the PE header pointer at offset 0x3C, and
        /// requires the PE signature followed by the AMD64 machine type. Short or truncated files
        /// return false instead of throwing.
        /// </summary>
        public static bool IsX64(string p) {
            using (var r = new BinaryReader(File.OpenRead(p))) {
                if (r.BaseStream.Length < 64 || r.ReadUInt16() != 0x5A4D) return false;
                r.BaseStream.Position = 0x3C; uint offset = r.ReadUInt32();
                if (offset + 24u > r.BaseStream.Length) return false;
                r.BaseStream.Position = offset;
                return r.ReadUInt32() == 0x00004550 && r.ReadUInt16() == 0x8664;
            }
        }
        /// <summary>
        /// Throws on the first missing or empty required file, so a partial download is rejected
        /// before anything is deployed.
        /// </summary>
        public static void ValidateCache(string cache) {
            foreach (string rel in RootNames.Concat(new[] { "reshade-shaders/Shaders/DLSS5_Feed.fx", "reshade-shaders/Shaders/ReShade.fxh", "reshade-shaders/Shaders/ReShadeUI.fxh", "reshade-shaders/Shaders/DrawText.fxh", "reshade-shaders/Shaders/lumenite_Kernel.fx" })) {
                string p = SafePath(cache, rel);
                if (!File.Exists(p) || new FileInfo(p).Length == 0) throw new Exception("DLSS 组件缺失：" + rel + "\r\n请先下载组件或选择完整的本地组件目录。");
                if (RootNames.Contains(rel) && !IsX64(p)) throw new Exception("组件不是有效的 x64 PE 文件：" + rel);
            }
        }
        DlssRecord ReadRecord() {
            var record = json.Deserialize<DlssRecord>(File.ReadAllText(active));
            // A record for another game path, or one with no file list, is refused rather than
            // acted on.
            if (record == null || !String.Equals(record.Game, game, StringComparison.OrdinalIgnoreCase) || record.Files == null) throw new Exception("DLSS 状态记录无法验证，请用人工恢复说明处理。");
            // Besides cache files, only the three generated configuration names may appear, and
            // every entry must pass SafePath against the game directory.
            foreach (var f in record.Files) { if (!Allowed(f.Relative) && !new[] { "ReShade.ini", "ReShadePreset.ini", "dlss5-feed.cfg" }.Contains(f.Relative)) throw new Exception("状态记录含未知文件。"); SafePath(game, f.Relative); }
            return record;
        }
        /// <summary>
        /// Writes to a unique temp file and then replaces or moves it into place, so readers see
        /// either the old record or the complete new one. The finally block removes the temp file
        /// if replacement fails.
        /// </summary>
        void Save(string path, DlssRecord r) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try { File.WriteAllText(tmp, json.Serialize(r), new System.Text.UTF8Encoding(false)); if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        /// <summary>
        /// Validates the cache and refuses to touch existing unmanaged files. It then backs up,
        /// writes the manifest and guide, deploys each file with its hash, and finally writes the
        /// active record. A failure during deployment restores the originals captured in memory.
        /// </summary>
        public string Enable(string cache) {
            cache = Path.GetFullPath(cache); Guard();
            // Re-reading the record here makes a corrupt state file throw instead of reporting
            // success.
            if (Enabled) { ReadRecord(); return "DLSS 实验组件已安装。需要重新安装时，先关闭再启用。"; }
            Step(0, "检查完整 x64 OpenGL 实验组件"); ValidateCache(cache);
            foreach (string a in new[] { "opengl32.dll", "ReShade.ini", "ReShadePreset.ini", "dlss5-feed.cfg", "dlss5-feed-helper.addon64", "nvngx_dlss.dll", "nvngx_dlssnr.dll" })
                if (File.Exists(SafePath(game, a))) throw new Exception("检测到非本工具管理的渲染文件，请先备份并移走，避免覆盖：" + a);
            // Any existing add-on in the game root blocks installation, not just the names checked
            // above.
            if (Directory.EnumerateFiles(game, "*.addon64").Any()) throw new Exception("游戏已有 ReShade 附加组件，请先处理既有安装，工具不擅自覆盖。");
            var cacheFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.EnumerateFiles(cache, "*", SearchOption.AllDirectories)) {
                // Example: cache C:\c and file C:\c\reshade-shaders\Shaders\A.fx give
                // reshade-shaders/Shaders/A.fx.
                string rel = file.Substring(Path.GetFullPath(cache).TrimEnd('\\').Length + 1).Replace('\\', '/');
                if (Allowed(rel)) { SafePath(cache, rel); cacheFiles.Add(rel, file); }
            }
            // These configuration files are written from fixed bytes. Their names are not in
            // Allowed, so they never collide with cache keys in originals.
            var generated = new Dictionary<string, byte[]> {
                { "ReShade.ini", System.Text.Encoding.UTF8.GetBytes("[ADDON]\r\nAddonPath=.\\\r\nDisabledAddons=\r\n[GENERAL]\r\nEffectSearchPaths=.\\reshade-shaders\\Shaders\\**\r\nTextureSearchPaths=.\\reshade-shaders\\Textures\\**\r\nPresetPath=.\\ReShadePreset.ini\r\nPerformanceMode=0\r\n[DEPTH]\r\nDepthCopyBeforeClears=1\r\n") },
                { "ReShadePreset.ini", System.Text.Encoding.UTF8.GetBytes("Techniques=Lumenite_Kernel@lumenite_Kernel.fx,DLSS5_Feed@DLSS5_Feed.fx\r\nTechniqueSorting=Lumenite_Kernel@lumenite_Kernel.fx,DLSS5_Feed@DLSS5_Feed.fx\r\n[DLSS5_Feed.fx]\r\nPreprocessorDefinitions=DLSS5_MV_PROVIDER=3\r\nDEBUG_VIEW=0\r\nMV_SCALE=1.000000\r\nMV_SIGN=1.000000,1.000000\r\n") },
                { "dlss5-feed.cfg", System.Text.Encoding.UTF8.GetBytes("enabled=1\r\nmode=2\r\n") } };
            // A timestamp plus eight GUID characters keeps repeated installs in separate backup
            // folders.
            string stage = Path.Combine(data, "dlss-backups", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(stage); LastBackup = stage;
            var files = new List<DlssFile>(); var originals = new Dictionary<string, byte[]>();
            int i = 0;
            foreach (string rel in cacheFiles.Keys.Concat(generated.Keys)) {
                string target = SafePath(game, rel);
                byte[] original = File.Exists(target) ? File.ReadAllBytes(target) : null;
                originals.Add(rel, original);
                // Backups are numbered in order, such as 1-ReShade.fx, so two files sharing a name
                // in different folders do not overwrite each other.
                string saved = original == null ? null : Path.Combine(stage, "originals", (++i).ToString() + "-" + Path.GetFileName(rel));
                if (original != null) { Directory.CreateDirectory(Path.GetDirectoryName(saved)); File.WriteAllBytes(saved, original); }
                files.Add(new DlssFile { Relative = rel, Backup = saved, BeforeHash = original == null ? null : Hash(original) });
            }
            var record = new DlssRecord { Game = game, Backup = stage, State = "准备安装", Time = DateTime.UtcNow.ToString("o"), Files = files.ToArray() };
            // The manifest and manual guide are written before the first game file changes, so a
            // crash mid-deployment still leaves recovery instructions.
            Save(Path.Combine(stage, "changes.json"), record); WriteGuide(record);
            try {
                int n = 0;
                foreach (DlssFile f in files) {
                    // Progress runs from 15 to below 85. Example: with 10 files the ninth-index
                    // file reports 15 + 70*9/10 = 78.
                    Step(15 + 70 * n++ / files.Count, "部署 " + f.Relative);
                    string target = SafePath(game, f.Relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (cacheFiles.ContainsKey(f.Relative)) File.Copy(cacheFiles[f.Relative], target, true); else File.WriteAllBytes(target, generated[f.Relative]);
                    f.InstalledHash = HashFile(target);
                }
                // The active record is saved only after every file is deployed and hashed, so
                // Enabled stays false for a partial install.
                record.State = "组件已部署，等待游戏内验证"; Save(Path.Combine(stage, "changes.json"), record); Save(active, record);
                Step(100, "部署完成；首次进入游戏需确认深度和神经渲染面板");
            } catch (Exception ex) {
                // Rolls back using the in-memory originals. The exception carries any per-file
                // failures and the backup folder path.
                var failed = Restore(originals); record.State = failed.Count == 0 ? "安装失败，已回滚" : "安装失败，回滚不完整";
                Save(Path.Combine(stage, "changes.json"), record);
                throw new Exception(ex.Message + "\r\n" + record.State + "\r\n" + String.Join("\r\n", failed) + "\r\n恢复说明：" + stage, ex);
            }
            return "已部署并启用 DLSS 实验组件，下次启动游戏加载。\r\n重启后按教程配置深度、运动估计及神经渲染面板。\r\n备份与逐文件清单：" + stage;
        }
        /// <summary>
        /// A null original means the file was absent before, so it is deleted. Failures are
        /// collected per file rather than stopping the loop.
        /// </summary>
        List<string> Restore(Dictionary<string, byte[]> originals) {
            var errors = new List<string>();
            foreach (var pair in originals) {
                try { string target = SafePath(game, pair.Key); if (pair.Value == null) { if (File.Exists(target)) File.Delete(target); } else { Directory.CreateDirectory(Path.GetDirectoryName(target)); File.WriteAllBytes(target, pair.Value); } }
                catch (Exception ex) { errors.Add(pair.Key + ": " + ex.Message); }
            }
            return errors;
        }
        /// <summary>
        /// Reads every deployed file and every backup before changing anything. It checks each
        /// backup's hash, keeps user-modified files under user-edits, and then restores. If
        /// restoring fails, it writes the current contents back.
        /// </summary>
        public string Disable() {
            Guard(); if (!Enabled) return "没有本工具管理的 DLSS 部署记录，未删除任何其他文件。"; var r = ReadRecord(); LastBackup = r.Backup;
            var current = new Dictionary<string, byte[]>(); var origins = new Dictionary<string, byte[]>();
            Step(0, "预检文件可恢复性与占用状态");
            foreach (DlssFile f in r.Files) {
                string p = SafePath(game, f.Relative); byte[] now = null;
                // Opening with FileShare.None fails while another process holds the file, so a
                // running game aborts the disable before any file is changed.
                if (File.Exists(p)) { using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.None)) using (var ms = new MemoryStream()) { fs.CopyTo(ms); now = ms.ToArray(); } }
                current.Add(f.Relative, now); byte[] originalData = f.Backup == null ? null : File.ReadAllBytes(f.Backup); if (originalData != null && Hash(originalData) != f.BeforeHash) throw new Exception("原文件备份校验失败：" + f.Relative); origins.Add(f.Relative, originalData);
                // A file whose hash differs from what was installed was edited after deployment,
                // and a copy is kept before restoring.
                if (now != null && Hash(now) != f.InstalledHash) { string saved = SafePath(Path.Combine(r.Backup, "user-edits"), f.Relative); Directory.CreateDirectory(Path.GetDirectoryName(saved)); File.WriteAllBytes(saved, now); }
            }
            var errors = Restore(origins);
            if (errors.Count > 0) {
                // Puts back the contents read during the precheck, so a failed disable leaves the
                // deployed state in place.
                var rollback = Restore(current); r.State = "关闭失败，" + (rollback.Count == 0 ? "已恢复操作前状态" : "回滚不完整");
                Save(Path.Combine(r.Backup, "changes.json"), r); throw new Exception(r.State + "\r\n" + String.Join("\r\n", errors.Concat(rollback)) + "\r\n人工说明：" + r.Backup);
            }
            // The state file is deleted only after a full restore, so a failed disable can be
            // retried.
            r.State = "已关闭，原文件已恢复"; Save(Path.Combine(r.Backup, "changes.json"), r); File.Delete(active);
            Step(100, "DLSS 实验组件已关闭");
            return "已关闭工具管理的 DLSS 实验组件，原文件已恢复。游戏生成的日志与其他文件保留。\r\n用户调整过的配置保存在 user-edits；人工说明：" + r.Backup;
        }
        /// <summary>
        /// Writes a manual recovery guide listing each managed file and its backup, with a
        /// byte-order mark so plain text editors detect UTF-8.
        /// </summary>
        void WriteGuide(DlssRecord r) {
            string text = "橙子3D一键启用工具 · 人工关闭 DLSS 5\r\n免费第三方辅助工具，相关组件版权归原作者。先完全退出游戏。\r\n\r\n游戏目录：" + game + "\r\n移走工具部署的 opengl32.dll 即可阻止下一次 OpenGL 注入。若原先存在代理不要盲删；以下逐项恢复原文件，仅处理本清单里的文件，不删除整个 reshade-shaders 目录。\r\n\r\n";
            foreach (var f in r.Files) text += SafePath(game, f.Relative) + "\r\n  " + (f.Backup == null ? "原先不存在：移到备份文件夹即可。" : "恢复原文件：" + f.Backup) + "\r\n";
            text += "\r\n更改过的配置先另存。软件关闭成功后保留日志、原下载和其他用户文件。完成后重启游戏；不要手改显卡驱动、系统 DLL 或关闭安全软件。";
            File.WriteAllText(Path.Combine(r.Backup, "人工关闭DLSS5.txt"), text, new System.Text.UTF8Encoding(true));
        }
    }
    /// <summary>
    /// Holds a receipt id, a time string and a status that starts as "received".
    /// </summary>
    internal sealed class FeedbackReceipt { public string id, receivedUtc, status = "received"; }
}
