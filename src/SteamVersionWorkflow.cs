/*
 * Tracks switching a Steam install of app 108600 to another major build (41 or 42) and saves the
 * result as a separate version. BeginInteractive snapshots the current install and writes a JSON
 * journal in the data root, then the user changes the branch in Steam. State re-reads the Steam
 * app manifest and the probed game version to work out the job's stage. Complete copies the
 * install once that stage is ready-to-preserve, and Cancel stops tracking. Every public call runs
 * under a session-wide named mutex keyed on the data root, and the journal is the state those
 * calls share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX {
    internal sealed class SteamVersionWorkflow {
        /// <summary>
        /// Load rejects any journal whose SteamUri is not exactly this value.
        /// </summary>
        public const string SteamGameUri = "steam://nav/games/details/108600";
        private readonly string data, game, user, journal, manifest;
        private readonly VersionLibrary library;

        public SteamVersionWorkflow(string dataRoot, string legacyGame, string legacyUser) {
            data = VersionLibrary.Full(dataRoot);
            game = VersionLibrary.Full(legacyGame);
            user = VersionLibrary.Full(legacyUser);
            library = new VersionLibrary(data, game, user);
            journal = Path.Combine(data, "steam-version-install.json");
            string common = Path.GetDirectoryName(game), steamapps = common == null ? null : Path.GetDirectoryName(common);
            // A manifest path exists only when the game folder sits directly under
            // steamapps\common (case-insensitive), e.g. X\steamapps\common\Game gives
            // X\steamapps\appmanifest_108600.acf. Otherwise it stays null and ReadManifest refuses
            // to run.
            manifest = common != null && steamapps != null && Path.GetFileName(common).Equals("common", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(steamapps).Equals("steamapps", StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(steamapps, "appmanifest_108600.acf") : null;
        }

        /// <summary>
        /// Hash covers the raw manifest bytes, so comparing two reads detects any change to the
        /// file.
        /// </summary>
        private sealed class ManifestState {
            public string Hash, Branch, BuildId; public long Flags, Done, Total;
        }

        /// <summary>
        /// Recursive-descent reader for the manifest's key/value text: each value is a quoted
        /// string or a brace-delimited object, stored in case-insensitive dictionaries.
        /// </summary>
        private sealed class Vdf {
            private readonly string text; private int at;
            public Vdf(string value) { text = value; }
            /// <summary>
            /// A // comment stops before its '\n', which the next pass then skips as whitespace.
            /// </summary>
            private void Space() {
                while (at < text.Length) {
                    if (char.IsWhiteSpace(text[at])) at++;
                    else if (at + 1 < text.Length && text[at] == '/' && text[at + 1] == '/') { while (at < text.Length && text[at] != '\n') at++; }
                    else break;
                }
            }
            private string Quoted() {
                Space();
                if (at >= text.Length || text[at++] != '"') throw new IOException("Steam 清单文本无效。");
                var value = new StringBuilder();
                while (at < text.Length) {
                    char c = text[at++];
                    if (c == '"') return value.ToString();
                    if (c == '\\') {
                        if (at >= text.Length) break;
                        c = text[at++];
                        // Only \\ and \" are accepted escapes; any other, such as \n, fails the
                        // whole manifest.
                        if (c != '\\' && c != '"') throw new IOException("Steam 清单转义无效。");
                    }
                    // Raw tabs and newlines inside a string count as control characters and are
                    // rejected.
                    if (char.IsControl(c)) throw new IOException("Steam 清单字段无效。");
                    value.Append(c);
                }
                throw new IOException("Steam 清单文本不完整。");
            }
            private Dictionary<string, object> Object(int depth, bool nested) {
                // The root is depth 0, so twelve nested levels are read and a thirteenth throws.
                if (depth > 12) throw new IOException("Steam 清单嵌套过深。");
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                do {
                    Space();
                    // Only the root may end at end of text; a nested object must close with '}',
                    // and a '}' at root level is an error.
                    if (at == text.Length) { if (nested) throw new IOException("Steam 清单缺少结束符。"); return row; }
                    if (text[at] == '}') { if (!nested) throw new IOException("Steam 清单结束符无效。"); at++; return row; }
                    string key = Quoted();
                    if (row.ContainsKey(key)) throw new IOException("Steam 清单字段重复。");
                    Space();
                    object value;
                    if (at < text.Length && text[at] == '{') { at++; value = Object(depth + 1, true); }
                    else value = Quoted();
                    row.Add(key, value);
                } while (row.Count <= 4096);
                throw new IOException("Steam 清单字段过多。");
            }
            public Dictionary<string, object> Read() { return Object(0, false); }
        }

        private static object Field(Dictionary<string, object> row, string key) {
            object value; return row != null && row.TryGetValue(key, out value) ? value : null;
        }
        /// <summary>
        /// A missing key and a key holding a nested object both read as "".
        /// </summary>
        private static string Text(Dictionary<string, object> row, string key) { return Field(row, key) as string ?? ""; }
        private static long Number(Dictionary<string, object> row, string key, bool optional = false) {
            string text = Text(row, key); long number;
            if (optional && text == "") return 0;
            // NumberStyles.None admits plain digits only: "1024" parses, while "-5", " 7" or a
            // value above long.MaxValue throw. An absent optional counter reads as 0.
            if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 0) throw new IOException("Steam 清单数字无效：" + key);
            return number;
        }

        private ManifestState ReadManifest() {
            if (manifest == null) throw new IOException("请先选择 Steam 正式库中的 Project Zomboid 安装。");
            // Manifests over 1 MiB are refused before being read into memory.
            VersionLibrary.Safe(manifest); if (!File.Exists(manifest) || new FileInfo(manifest).Length > 1048576L) throw new IOException("未找到有效的 Steam App108600 安装清单。");
            byte[] raw = File.ReadAllBytes(manifest);
            // The strict decoder throws on invalid UTF-8 instead of substituting characters. A
            // leading BOM is trimmed so the parser starts at the first key.
            var vdf = new Vdf(new UTF8Encoding(false, true).GetString(raw).TrimStart('\uFEFF')).Read();
            var state = Field(vdf, "AppState") as Dictionary<string, object>;
            // installdir must equal the selected game folder name exactly (case-sensitive), which
            // ties the manifest to this install.
            if (state == null || Text(state, "appid") != "108600" || Text(state, "installdir") != Path.GetFileName(game)) throw new IOException("Steam 清单与所选游戏安装不一致。");
            var user = Field(state, "UserConfig") as Dictionary<string, object>;
            // With UserConfig absent, Text yields "", which maps to the public branch.
            string beta = Text(user, "BetaKey");
            return new ManifestState { Hash = DlssInstaller.Hash(raw), Flags = Number(state, "StateFlags", false), BuildId = Text(state, "buildid"),
                Branch = beta == "" ? "public" : beta, Done = Number(state, "BytesDownloaded", true), Total = Number(state, "BytesToDownload", true) };
        }
        private static bool Ready(ManifestState manifest) {
            // Ready needs StateFlags of exactly 4, a digits-only buildid and a finished download.
            // Done 500 of Total 1000 gives false, and Total 0 ignores Done.
            return manifest.Flags == 4 && !string.IsNullOrWhiteSpace(manifest.BuildId) && manifest.BuildId.All(char.IsDigit) && (manifest.Total == 0 || manifest.Done >= manifest.Total);
        }

        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 32768 }; }
        private SteamVersionInstall Load() {
            VersionLibrary.Safe(journal);
            if (!File.Exists(journal)) return null;
            if (new FileInfo(journal).Length > 32768L) throw new IOException("Steam 安装任务记录过大。");
            SteamVersionInstall job;
            // A parse failure becomes an IOException and the file is left in place.
            try { job = Json().Deserialize<SteamVersionInstall>(File.ReadAllText(journal, Encoding.UTF8)); }
            catch (Exception error) { throw new IOException("Steam 安装任务记录损坏，已保留原文件。", error); }
            // An invalid Id, URI, source game, major, destination or stage rejects the whole
            // record rather than part of it.
            Guid id;
            if (job == null || !Guid.TryParseExact(job.Id, "N", out id) || job.SteamUri != SteamGameUri || !VersionLibrary.Same(job.SourceGame, game) ||
                (job.ExpectedMajor != 41 && job.ExpectedMajor != 42) || string.IsNullOrWhiteSpace(job.Destination) || !Path.IsPathRooted(job.Destination) ||
                !new[] { "awaiting-steam", "downloading", "ready-to-preserve", "saved", "cancelled", "needs-check" }.Contains(job.Stage))
                throw new IOException("Steam 安装任务记录无效。");
            return job;
        }

        private void Save(SteamVersionInstall job) {
            VersionLibrary.Safe(data); Directory.CreateDirectory(data); VersionLibrary.Safe(journal);
            // The journal is written to a uniquely named sibling and then swapped in, so it is
            // never half-written. The finally deletes the temp file when a step failed before the
            // swap.
            string tmp = journal + ".new-" + Guid.NewGuid().ToString("N");
            try {
                File.WriteAllText(tmp, Json().Serialize(job), new UTF8Encoding(false)); 
                if (File.Exists(journal)) File.Replace(tmp, journal, null); else File.Move(tmp, journal);
            } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        private T Locked<T>(Func<T> action) {
            // The name hashes the upper-cased data root, so paths that differ only in case share
            // one lock.
            string key = DlssInstaller.Hash(Encoding.UTF8.GetBytes(data.ToUpperInvariant()));
            using (var mutex = new Mutex(false, "Local\\OrangeSteamVersion-" + key)) {
                bool owned = false;
                // WaitOne still acquires an abandoned mutex, so that counts as owned. Without
                // ownership after 5 seconds the call fails, and the mutex is released only if it
                // was acquired.
                try { try { owned = mutex.WaitOne(5000); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new IOException("另一个 Steam 版本任务仍在进行。"); return action(); }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        private SteamVersionInstall Observe(SteamVersionInstall job) {
            // Saved and cancelled jobs are final and returned unchanged.
            if (job == null || job.Stage == "saved" || job.Stage == "cancelled") return job;
            // Any failure, such as a missing or mismatched manifest, becomes needs-check with the
            // exception text instead of propagating. The stage is rebuilt from the manifest and
            // the probe in memory only, so the caller decides whether to Save.
            try {
                var state = ReadManifest(); var observed = GameVersionProbe.Read(game);
                job.Branch = state.Branch; job.BuildId = state.BuildId; job.BytesDone = state.Done; job.BytesTotal = state.Total;
                job.DetectedVersion = observed == null ? "未知" : observed.ToString();
                // An unfinished download comes first, then a matching major. A ready install of
                // the other major means the branch has not been switched yet.
                if (!Ready(state)) { job.Stage = "downloading"; job.Message = "请在 Steam 中完成分支选择和下载；完成后刷新检查。"; }
                else if (observed != null && observed.Major == job.ExpectedMajor) { job.Stage = "ready-to-preserve"; job.Message = "Steam 已完成所选版本安装，可保存为独立版本。"; }
                else { job.Stage = "awaiting-steam"; job.Message = "请在 Steam 游戏属性的“测试版”中选择 B" + job.ExpectedMajor + " 可用分支，等待下载完成。"; }
            } catch (Exception error) { job.Stage = "needs-check"; job.Message = error.Message; }
            return job;
        }
        /// <summary>
        /// The refreshed job is returned without being saved, so the journal keeps its last written
        /// stage.
        /// </summary>
        public SteamVersionInstall State() { return Locked(() => Observe(Load())); }
        public SteamVersionInstall BeginInteractive(int expectedMajor, string destination, string name, CancellationToken cancel, Action<VersionCopyProgress> progress = null) {
            return Locked(() => {
                if (expectedMajor != 41 && expectedMajor != 42) throw new IOException("请选择 B41 或 B42。");
                cancel.ThrowIfCancellationRequested(); var existing = Load();
                // Only a saved or cancelled job may be replaced, and its journal is overwritten by
                // the new record.
                if (existing != null && existing.Stage != "saved" && existing.Stage != "cancelled") throw new IOException("已有 Steam 安装任务，请继续或取消后再创建。");
                string dest = VersionLibrary.Full(destination); VersionLibrary.Safe(dest);
                if (Directory.Exists(dest) || File.Exists(dest)) throw new IOException("目标版本目录已存在，未覆盖。");
                var before = ReadManifest(); if (!Ready(before)) throw new IOException("Steam 当前安装尚未完成，请先等待下载结束。");
                var current = GameVersionProbe.Read(game); if (current == null) throw new IOException("无法核实当前游戏版本，未请求 Steam 更换分支。");
                // For destination D:\V\B42 the id is D:\V\B42-before-, then the current version
                // text, a dash and 8 hex digits of a new GUID, so repeated attempts do not
                // collide.
                string snapshotId = dest + "-before-" + current + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // The check given to PreserveChecked throws if the manifest hash differs from the
                // one read before the copy.
                var snapshot = library.PreserveChecked(game, snapshotId, "切换前保留 " + current, cancel, progress, () => {
                    if (ReadManifest().Hash != before.Hash) throw new IOException("Steam 清单在保留期间改变，未继续安装。");
                });
                cancel.ThrowIfCancellationRequested();
                // The journal is created only after the snapshot succeeds, so a failed snapshot
                // leaves no job behind.
                var job = new SteamVersionInstall { Id = Guid.NewGuid().ToString("N"), ExpectedMajor = expectedMajor, SourceGame = game, Destination = dest, Name = name, SteamUri = SteamGameUri, PreservedVersionId = snapshot.Id, Stage = "awaiting-steam" };
                // Observe may already advance the stage, e.g. to ready-to-preserve when the
                // install already has the expected major, and that stage is what gets saved.
                Observe(job); Save(job); return job;
            });
        }
        public LocalGameVersion Complete(CancellationToken cancel, Action<VersionCopyProgress> progress = null) {
            return Locked(() => {
                // The stage comes from a fresh Observe, so Steam must report the expected major
                // now, whatever the journal last stored.
                var job = Observe(Load()); if (job == null || job.Stage != "ready-to-preserve") throw new IOException("请先在 Steam 完成所选版本下载，再刷新检查。");
                // This hash is the baseline for the check below: a changed manifest, an unfinished
                // download or a different major aborts the save.
                var before = ReadManifest();
                var saved = library.PreserveChecked(game, job.Destination, job.Name, cancel, progress, () => {
                    var now = ReadManifest(); var version = GameVersionProbe.Read(game);
                    if (now.Hash != before.Hash || !Ready(now) || version == null || version.Major != job.ExpectedMajor) throw new IOException("Steam 下载或版本在保存期间改变，请重试。");
                });
                // The journal is set to saved only after the copy returns, so after a failure the
                // stored stage is unchanged and Complete can be retried.
                job.InstalledVersionId = saved.Id; job.Stage = "saved"; job.Message = "已保存为独立版本，可在版本列表中选择启动。"; Save(job); return saved;
            });
        }
        public void Cancel() {
            Locked(() => {
                var job = Load();
                // A cancelled job is cancelled again and a saved one is left alone. The pre-switch
                // snapshot is not removed.
                if (job != null && job.Stage != "saved") { job.Stage = "cancelled"; job.Message = "已取消跟踪；切换前保留的独立版本仍可使用。"; Save(job); }
                return true;
            });
        }
    }
}
