/*
 * Installs, refreshes and removes a startup Java agent jar in the game's
 * OrangeLauncherRuntime/startup folder. Alongside it sit a session lease file, an issues file and
 * an ownership.json record holding 64-character uppercase hex hashes of those three files.
 * Prepare, Remove, SetEnabled and WriteIssues each take a per-game named mutex, read every
 * involved file, and check them against the record through Existing. Prepare and WriteIssues hand
 * before/after byte maps to CommitOwned, which writes a pending transition record, replaces each
 * changed file atomically, then writes the final record, rolling back what it can on failure.
 * Remove and SetEnabled change a preference file and strip the agent argument from the game
 * config's vmArgs, while State reports ownership and recovery status without writing. Writes
 * re-read files and compare them with what was first observed, so a concurrent external edit
 * aborts the operation rather than being overwritten.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.XPath;
namespace SYRONEX
{
    /// <summary>
    /// Every member is static; the only shared in-process state is the serializer and the lazily
    /// loaded payload, so coordination between processes rests on the named mutex from Lease.
    /// </summary>
    internal static class GameStartupComponent {
        /// <summary>
        /// The exact vmArgs entry that Configuration adds and Detached removes; matching is ordinal
        /// string equality, so any other spelling of it is treated as a foreign argument.
        /// </summary>
        internal const string Argument = "-javaagent:OrangeLauncherRuntime/startup/OrangeStartup.jar";
        /// <summary>
        /// Size caps used by Read: 8 KiB session, 16 KiB issues, 32 MiB jar, 2 MiB config; the
        /// ownership record uses a literal 4096 and the preference file 64.
        /// </summary>
        private const int SessionLimit = 8 * 1024;
        private const int IssueLimit = 16 * 1024;
        private const int JarLimit = 32 * 1024 * 1024;
        private const int ConfigLimit = 2 * 1024 * 1024;
        /// <summary>
        /// The committed record format: version "OZL1" plus one hash per owned file. The two
        /// internal flags are not public, so JavaScriptSerializer neither reads nor writes them;
        /// they only carry state that Existing derives from a pending record.
        /// </summary>
        private sealed class Ownership {
            public string version;
            public string jar;
            public string session;
            public string issues;
            internal bool PreparationPending;
            internal bool RemovalPending;
        }
        /// <summary>
        /// The transition record written before files change: jar, session and issues hold the
        /// before-hashes (null for an absent file) and the next fields hold after-hashes, which
        /// stay null for kind "remove".
        /// </summary>
        private sealed class PendingOwnership {
            public string version;
            public string kind;
            public string jar;
            public string session;
            public string issues;
            public string nextJar;
            public string nextSession;
            public string nextIssues;
        }
        /// <summary>
        /// MaxJsonLength is raised to ConfigLimit so a game config at the full size cap can still
        /// be deserialized and re-serialized.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = ConfigLimit };
        /// <summary>
        /// The embedded jar is loaded once on first use; with Lazy's default thread-safety mode an
        /// exception from LoadPayload is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<byte[]> BundledPayload = new Lazy<byte[]>(LoadPayload);
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        private static extern bool SystemParametersInfo(uint action, uint parameter, out bool enabled, uint flags);
        /// <summary>
        /// Calls SystemParametersInfo with action 0x1012 and reports reduced motion only when the
        /// call succeeds and the returned flag is false; any failure, including a failed P/Invoke,
        /// yields false.
        /// </summary>
        private static bool ReducedMotion() {
            try { bool enabled; return SystemParametersInfo(0x1012, 0, out enabled, 0) && !enabled; }
            catch { return false; }
        }
        /// <summary>
        /// Uses the full path so mutex names, session paths and comparisons all work on the
        /// normalised form.
        /// </summary>
        private static string Folder(string game) { return Path.Combine(Path.GetFullPath(game), "OrangeLauncherRuntime", "startup"); }
        private static string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? "")); }
        /// <summary>
        /// The throwing UTF-8 decoder rejects invalid byte sequences instead of substituting
        /// characters, and a bad base64 string raises FormatException to the caller.
        /// </summary>
        private static string Decode(string value) { return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(value)); }
        /// <summary>
        /// Accepts exactly 32 lowercase hex characters; \A and \z also reject a trailing newline,
        /// and an uppercase id such as "ABCD…" fails.
        /// </summary>
        private static bool Nonce(string value) { return Regex.IsMatch(value ?? "", "\\A[a-f0-9]{32}\\z", RegexOptions.CultureInvariant); }
        private static string Hash(byte[] bytes) { return DlssInstaller.Hash(bytes); }
        /// <summary>
        /// Returns null when the file does not exist, which every caller treats as "absent"; the
        /// length is checked before the buffer is allocated.
        /// </summary>
        private static byte[] Read(string path, int maximum) {
            LauncherMaintenance.NoReparse(path);
            if (Directory.Exists(path)) throw new IOException("启动组件文件路径被目录占用。");
            if (!File.Exists(path)) return null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (stream.Length > maximum) throw new IOException("启动组件文件超过安全大小。");
                var bytes = new byte[(int)stream.Length];
                var offset = 0;
                // Stream.Read may return fewer bytes than asked, so the loop keeps reading; a zero
                // read means the file shrank and is caught by the check below.
                while (offset < bytes.Length) {
                    var read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                if (offset != bytes.Length) throw new IOException("启动组件文件读取期间改变。");
                return bytes;
            }
        }
        /// <summary>
        /// An empty asset is rejected as well as an oversized one, so Payload never returns zero
        /// bytes.
        /// </summary>
        private static byte[] LoadPayload() {
            var bytes = BundledAssets.ReadOwnAsset("OrangeStartup.jar");
            if (bytes == null || bytes.Length == 0 || bytes.Length > JarLimit) throw new IOException("内置启动组件缺失或大小异常。");
            return bytes;
        }
        private static byte[] Payload() { return BundledPayload.Value; }
        /// <summary>
        /// Checks the game folder, user folder and startup folder before any startup file is read
        /// or written.
        /// </summary>
        private static void Paths(string game, string user) {
            LauncherMaintenance.NoReparse(Path.GetFullPath(game));
            LauncherMaintenance.NoReparse(Path.GetFullPath(user));
            LauncherMaintenance.NoReparse(Folder(game));
        }
        /// <summary>
        /// The name hashes the uppercased full path, so spellings of one folder that differ only in
        /// case share the same mutex; Local\ limits it to the current session.
        /// </summary>
        private static Mutex Lease(string game) { return new Mutex(false, "Local\\OrangeStartup-" + Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(game).ToUpperInvariant()))); }
        /// <summary>
        /// Waits at most 5 seconds; an abandoned mutex still grants ownership to this thread, so it
        /// counts as acquired and the caller's finally releases it.
        /// </summary>
        private static bool Acquire(Mutex lease) { try { return lease.WaitOne(5000); } catch (AbandonedMutexException) { return true; } }
        /// <summary>
        /// Writes into a unique sibling file created with CreateNew and flushed to disk, then swaps
        /// it in with File.Replace or File.Move; keeping it in the same directory keeps the swap on
        /// one volume.
        /// </summary>
        private static void Atomic(string path, byte[] bytes) {
            LauncherMaintenance.NoReparse(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temporary = path + ".new-" + Guid.NewGuid().ToString("N");
            try {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                LauncherMaintenance.NoReparse(path);
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Treats two nulls as equal, so "absent before and absent now" compares as unchanged
        /// throughout the commit logic.
        /// </summary>
        private static bool Same(byte[] a, byte[] b) {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        private static string OptionalHash(byte[] bytes) { return bytes == null ? null : Hash(bytes); }
        /// <summary>
        /// With nullable set a null value passes; otherwise only 64 uppercase hex characters do, so
        /// lowercase hashes are rejected.
        /// </summary>
        private static bool HashValue(string value, bool nullable) { return (nullable && value == null) || Regex.IsMatch(value ?? "", "\\A[A-F0-9]{64}\\z"); }
        /// <summary>
        /// A committed record must hold a hash for every file, so a file missing while a committed
        /// record exists fails here.
        /// </summary>
        private static void RequireHash(string path, byte[] bytes, string hash) {
            if (bytes == null || !Regex.IsMatch(hash ?? "", "\\A[A-F0-9]{64}\\z") || Hash(bytes) != hash) throw new IOException("启动组件文件缺失或被修改，未覆盖：" + Path.GetFileName(path));
        }
        /// <summary>
        /// For prepare and issues transitions the before-hash may be null but the after-hash must
        /// exist; for removal the reverse holds. The file may match either side, e.g. after a crash
        /// between two replacements the jar matches its next hash while the session still matches
        /// its before hash, and both pass.
        /// </summary>
        private static void RequireTransition(string name, byte[] bytes, string before, string after, bool removal = false) {
            if (!HashValue(before, !removal) || !HashValue(after, removal) || (removal && after != null)) throw new IOException("启动组件恢复记录校验无效。");
            var current = OptionalHash(bytes);
            if (current != before && current != after) throw new IOException("启动组件恢复遇到外部修改，未覆盖：" + name);
        }
        /// <summary>
        /// Returns null only when neither the record nor any owned file exists; owned files without
        /// a record make it refuse to proceed.
        /// </summary>
        private static Ownership Existing(string folder, byte[] jar, byte[] session, byte[] issues, byte[] record) {
            if (record == null) { if (jar != null || session != null || issues != null) throw new IOException("已有同名启动组件文件缺少所有权记录，未覆盖。"); return null; }
            Ownership value;
            try {
                var text = new UTF8Encoding(false, true).GetString(record);
                var generic = Json.Deserialize<Dictionary<string, object>>(text);
                object versionObject; if (generic == null || !generic.TryGetValue("version", out versionObject)) throw new IOException();
                // object.Equals is used because the deserialized version value need not be a
                // string.
                if (object.Equals(versionObject, "OZL1-PENDING")) {
                    CoreReleaseProtocol.ReadStoredObject(record, new[] { "version", "kind", "jar", "session", "issues", "nextJar", "nextSession", "nextIssues" });
                    var pending = Json.Deserialize<PendingOwnership>(text);
                    if (pending.kind != "prepare" && pending.kind != "issues" && pending.kind != "remove") throw new IOException("未知的启动组件事务。");
                    var removal = pending.kind == "remove";
                    RequireTransition("OrangeStartup.jar", jar, pending.jar, pending.nextJar, removal);
                    RequireTransition("session.properties", session, pending.session, pending.nextSession, removal);
                    RequireTransition("issues.txt", issues, pending.issues, pending.nextIssues, removal);
                    // The returned hashes describe the files as they are now, not as the pending
                    // record lists them; kind "issues" leaves both flags false.
                    return new Ownership { version = "OZL1", jar = OptionalHash(jar), session = OptionalHash(session), issues = OptionalHash(issues), PreparationPending = pending.kind == "prepare" || removal, RemovalPending = removal };
                }
                CoreReleaseProtocol.ReadStoredObject(record, new[] { "version", "jar", "session", "issues" });
                value = Json.Deserialize<Ownership>(text);
            } catch { throw new IOException("启动组件所有权或恢复记录无效，未覆盖。"); }
            if (value == null || value.version != "OZL1") throw new IOException("启动组件所有权记录无效，未覆盖。");
            RequireHash(Path.Combine(folder, "OrangeStartup.jar"), jar, value.jar);
            RequireHash(Path.Combine(folder, "session.properties"), session, value.session);
            RequireHash(Path.Combine(folder, "issues.txt"), issues, value.issues);
            return value;
        }
        /// <summary>
        /// The config path is compared first because its name is arbitrary; after that the file
        /// name picks the cap, and any other name, in practice issues.txt, gets IssueLimit.
        /// </summary>
        private static int FileLimit(string path, string config) { return path == config ? ConfigLimit : Path.GetFileName(path) == "OrangeStartup.jar" ? JarLimit : Path.GetFileName(path) == "ownership.json" ? 4096 : Path.GetFileName(path) == "session.properties" ? SessionLimit : IssueLimit; }
        /// <summary>
        /// before and after must have the same keys: the three owned files, the record, and the
        /// config when given. The order is verify all, write pending record, replace changed files,
        /// verify record, write final record; a crash at any point leaves a record that Existing
        /// can match against the files.
        /// </summary>
        private static void CommitOwned(string folder, Dictionary<string, byte[]> before, Dictionary<string, byte[]> after, string config = null) {
            var jar = Path.Combine(folder, "OrangeStartup.jar");
            var session = Path.Combine(folder, "session.properties");
            var issues = Path.Combine(folder, "issues.txt");
            var record = Path.Combine(folder, "ownership.json");
            // Nothing is written, not even the pending record, when every after value equals its
            // before value.
            if (after.All(item => Same(item.Value, before[item.Key]))) return;
            var paths = config == null ? new[] { jar, session, issues } : new[] { jar, session, issues, config };
            // The next hashes use Hash rather than OptionalHash, so every after value for an owned
            // file must be non-null; supplying a config marks the transition as "prepare".
            var transition = new PendingOwnership { version = "OZL1-PENDING", kind = config == null ? "issues" : "prepare", jar = OptionalHash(before[jar]), session = OptionalHash(before[session]), issues = OptionalHash(before[issues]), nextJar = Hash(after[jar]), nextSession = Hash(after[session]), nextIssues = Hash(after[issues]) };
            var transitionBytes = Encoding.UTF8.GetBytes(Json.Serialize(transition));
            // Checks every entry, including the record and the config, against the bytes the
            // caller observed before anything is written.
            foreach (var item in before) if (!Same(Read(item.Key, FileLimit(item.Key, config)), item.Value)) throw new IOException("启动写入前文件已改变，未覆盖。");
            Atomic(record, transitionBytes);
            var committed = new List<string>();
            try {
                foreach (var path in paths) {
                    // Unchanged files are skipped; in WriteIssues only issues.txt changes, so the
                    // jar and session are never rewritten.
                    if (Same(after[path], before[path])) continue;
                    // Each file is re-read right before its replacement so an edit made since the
                    // first check aborts the commit.
                    if (!Same(Read(path, FileLimit(path, config)), before[path])) throw new IOException("启动准备期间文件改变，未覆盖。");
                    Atomic(path, after[path]);
                    committed.Add(path);
                }
                // The final record is written only if the pending record is still the one written
                // above.
                if (!Same(Read(record, 4096), transitionBytes)) throw new IOException("启动组件恢复记录在提交前改变，未覆盖。");
                Atomic(record, after[record]);
            } catch {
                // Undoes committed files newest first, and only those that still hold the bytes
                // written here; a before value of null means the file was absent, so deleting
                // restores that.
                foreach (var path in committed.AsEnumerable().Reverse()) {
                    try { if (Same(Read(path, FileLimit(path, config)), after[path])) { if (before[path] == null) File.Delete(path); else Atomic(path, before[path]); } } catch { }
                }
                // The record is restored only when every file is back to its before bytes and the
                // pending record is untouched; otherwise the pending record stays and Existing
                // later accepts the mixed state.
                try { if (paths.All(path => Same(Read(path, FileLimit(path, config)), before[path])) && Same(Read(record, 4096), transitionBytes)) { if (before[record] == null) File.Delete(record); else Atomic(record, before[record]); } } catch { }
                throw;
            }
        }
        /// <summary>
        /// Parses newline-separated key=value pairs from ASCII without CR or NUL; blank lines are
        /// skipped, the key ends at the first '=', values may contain '=', and duplicate or empty
        /// keys are rejected.
        /// </summary>
        private static Dictionary<string, string> Session(string game, string user, byte[] bytes, bool fresh) {
            if (bytes == null || bytes.Length > SessionLimit || bytes.Any(b => b > 127 || b == 13 || b == 0)) throw new IOException("启动组件会话格式无效。");
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var line in Encoding.ASCII.GetString(bytes).Split('\n')) {
                if (line.Length == 0) continue;
                var separator = line.IndexOf('=');
                if (separator <= 0 || values.ContainsKey(line.Substring(0, separator))) throw new IOException("启动组件会话字段无效。");
                values.Add(line.Substring(0, separator), line.Substring(separator + 1));
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var keys = new[] { "version", "session", "created", "expires", "game", "user", "issues", "theme", "reducedMotion" };
            long created, expires;
            // Exactly nine keys are required. NumberStyles.None rejects signs and spaces, the
            // lease may span at most 600 s, and created may be at most 5 s ahead of now. Example:
            // created=1000, expires=1600, now=1700 passes with fresh false but fails with fresh
            // true.
            if (values.Count != keys.Length || keys.Any(k => !values.ContainsKey(k)) || values["version"] != "OZL1" || !Nonce(values["session"]) || !long.TryParse(values["created"], NumberStyles.None, CultureInfo.InvariantCulture, out created) || !long.TryParse(values["expires"], NumberStyles.None, CultureInfo.InvariantCulture, out expires) || created < 0 || expires <= created || expires - created > 600 || created > now + 5 || (fresh && expires <= now) || (values["theme"] != "dark" && values["theme"] != "light") || (values["reducedMotion"] != "true" && values["reducedMotion"] != "false")) throw new IOException("启动组件会话已过期或无效。");
            // game, user and issues are stored base64-encoded and are compared after decoding.
            var paths = new[] { Decode(values["game"]), Decode(values["user"]), Decode(values["issues"]) };
            var expected = new[] { Path.GetFullPath(game), Path.GetFullPath(user), Path.Combine(Folder(game), "issues.txt") };
            for (var i = 0; i < paths.Length; i++) {
                // A path must be rooted, already equal to its own normalised form, so segments
                // such as ".." fail, and match the expected path ignoring case.
                if (!Path.IsPathRooted(paths[i]) || !string.Equals(paths[i], Path.GetFullPath(paths[i]), StringComparison.OrdinalIgnoreCase) || !string.Equals(paths[i], expected[i], StringComparison.OrdinalIgnoreCase)) throw new IOException("启动组件会话路径不匹配。");
                LauncherMaintenance.NoReparse(paths[i]);
            }
            return values;
        }
        /// <summary>
        /// Yields the given object first when it has vmArgs, then recurses into every value of its
        /// "windows" object; as an iterator it raises validation errors only when enumerated, at
        /// ToArray in the callers.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Branches(Dictionary<string, object> branch) {
            object vmValue;
            if (branch.TryGetValue("vmArgs", out vmValue)) {
                // A string is itself IEnumerable, so it is excluded explicitly; the array must
                // contain only strings.
                if (vmValue is string || !(vmValue is IEnumerable) || ((IEnumerable)vmValue).Cast<object>().Any(v => !(v is string))) throw new IOException("vmArgs 必须是字符串数组。");
                yield return branch;
            }
            object variants; if (!branch.TryGetValue("windows", out variants)) yield break;
            var container = variants as Dictionary<string, object>;
            if (container == null) throw new IOException("windows 启动分支格式无效。");
            foreach (var value in container.Values) {
                var variant = value as Dictionary<string, object>;
                if (variant == null) throw new IOException("windows 启动分支格式无效。");
                foreach (var nested in Branches(variant)) yield return nested;
            }
        }
        /// <summary>
        /// Ensures the argument appears exactly once across all branches and that it sits in the
        /// root vmArgs. Example: present in the root and in one windows branch gives a count of 2,
        /// so it is removed from both and appended to the root again.
        /// </summary>
        private static byte[] Configuration(byte[] original) {
            if (original == null) throw new IOException("游戏启动配置不存在。");
            // A leading BOM is trimmed before parsing; a rewritten config is serialized without
            // BOM or the original formatting.
            var text = new UTF8Encoding(false, true).GetString(original).TrimStart('\uFEFF');
            if (!BuddyLaunchArguments.CleanJson(text).Safe) throw new IOException("游戏启动配置存在重复或不明确字段。");
            var config = Json.Deserialize<Dictionary<string, object>>(text);
            if (config == null || !config.ContainsKey("vmArgs")) throw new IOException("游戏启动配置缺少 vmArgs。");
            var branches = Branches(config).ToArray();
            var existing = branches.Sum(branch => ((IEnumerable)branch["vmArgs"]).Cast<string>().Count(a => a == Argument));
            var installed = ((IEnumerable)config["vmArgs"]).Cast<string>().Contains(Argument);
            // The original bytes are returned unchanged, so CommitOwned sees no config change and
            // leaves the file alone.
            if (existing == 1 && installed) return original;
            foreach (var branch in branches) branch["vmArgs"] = ((IEnumerable)branch["vmArgs"]).Cast<string>().Where(a => a != Argument).ToArray();
            // The root is also the first yielded branch, so it was already cleaned above and the
            // argument ends up as its last entry.
            config["vmArgs"] = ((IEnumerable)config["vmArgs"]).Cast<string>().Concat(new[] { Argument }).ToArray();
            var bytes = new UTF8Encoding(false).GetBytes(Json.Serialize(config));
            if (bytes.Length > ConfigLimit) throw new IOException("游戏启动配置超过安全大小。");
            return bytes;
        }
        private static string Preference(Engine e) { return Path.Combine(Path.GetFullPath(e.Data), "game-startup-enabled.txt"); }
    /// <summary>
    /// A missing file means enabled; only the exact texts "enabled\n" and "disabled\n" are valid,
    /// so "enabled\r\n" or a missing newline throws.
    /// </summary>
    private static bool PreferenceValue(byte[] bytes) {
            if (bytes == null) return true;
            var text = Encoding.ASCII.GetString(bytes);
            if (text == "enabled\n") return true;
            if (text == "disabled\n") return false;
            throw new IOException("加载页设置格式无效，未覆盖。");
        }
        internal static bool Enabled(Engine e) {
            if (e == null) throw new ArgumentNullException("e");
            return PreferenceValue(Read(Preference(e), 64));
        }
        /// <summary>
        /// The inverse of Configuration: installed reports whether any branch held the argument,
        /// and the original bytes come back untouched when none did.
        /// </summary>
        private static byte[] Detached(byte[] original, out bool installed) {
            if (original == null) throw new IOException("游戏启动配置不存在。");
            var text = new UTF8Encoding(false, true).GetString(original).TrimStart('\uFEFF');
            if (!BuddyLaunchArguments.CleanJson(text).Safe) throw new IOException("游戏启动配置存在重复或不明确字段。");
            var config = Json.Deserialize<Dictionary<string, object>>(text);
            if (config == null || !config.ContainsKey("vmArgs")) throw new IOException("游戏启动配置缺少 vmArgs。");
            var branches = Branches(config).ToArray();
            installed = branches.Any(branch => ((IEnumerable)branch["vmArgs"]).Cast<string>().Contains(Argument));
            if (!installed) return original;
            foreach (var branch in branches) branch["vmArgs"] = ((IEnumerable)branch["vmArgs"]).Cast<string>().Where(arg => arg != Argument).ToArray();
            var bytes = new UTF8Encoding(false).GetBytes(Json.Serialize(config));
            if (bytes.Length > ConfigLimit) throw new IOException("游戏启动配置超过安全大小。");
            return bytes;
        }
        /// <summary>
        /// Runs three independent checks, each catching its own exception and appending its
        /// message, so one failure does not hide the others.
        /// </summary>
        internal static object State(Engine e) {
            var enabled = true;
            var owned = false;
            var needsRecovery = false;
            var error = "";
            if (e == null) return new { enabled, owned, needsRecovery, error = "未选择游戏目录。" };
            try { enabled = Enabled(e); } catch (Exception err) { error = err.Message; }
            // owned reflects only whether the config references the argument, not whether the
            // startup files exist.
            try { bool installed; Detached(Read(e.Config, ConfigLimit), out installed); owned = installed; } catch (Exception err) { error = error == "" ? err.Message : error + " " + err.Message; }
            try {
                Paths(e.Game, e.User);
                var folder = Folder(e.Game);
                var session = Read(Path.Combine(folder, "session.properties"), SessionLimit);
                var value = Existing(folder, Read(Path.Combine(folder, "OrangeStartup.jar"), JarLimit), session, Read(Path.Combine(folder, "issues.txt"), IssueLimit), Read(Path.Combine(folder, "ownership.json"), 4096));
                // With fresh false an expired lease still passes; only its format and paths are
                // checked.
                if (value != null && session != null) Session(e.Game, e.User, session, false);
                // True for a committed record, an interrupted issues update or an interrupted
                // removal; an interrupted preparation sets only the error message below.
                needsRecovery = value != null && (!value.PreparationPending || value.RemovalPending);
                if (value != null && value.RemovalPending) error = error == "" ? "加载页卸载未完成，请重试卸载。" : error;
                else if (value != null && value.PreparationPending) error = error == "" ? "加载页准备未完成，请先恢复启动。" : error;
            }
            catch (Exception err) { error = error == "" ? err.Message : error + " " + err.Message; }
            return new { enabled, owned, needsRecovery, error };
        }
        /// <summary>
        /// Preconditions for changing the loading page: path checks, no pending launch journal, the
        /// engine's launch guard, and no running client or server unless in test mode.
        /// </summary>
        private static void ControlGuard(Engine e) {
            if (e == null) throw new ArgumentNullException("e");
            Paths(e.Game, e.User);
            LauncherMaintenance.NoReparse(e.Config);
            LauncherMaintenance.NoReparse(Path.GetFullPath(e.Data));
            LauncherMaintenance.NoReparse(Preference(e));
            LauncherMaintenance.NoReparse(LaunchProfiles.Journal(e));
            if (LaunchProfiles.Pending(e)) throw new IOException("启动会话尚未恢复，未改动加载页。");
            e.GuardLaunch();
            if (!e.TestMode && e.RuntimeRunning(false)) throw new IOException("游戏客户端或同目录服务器仍在运行，请退出后再修改加载页。");
        }
        /// <summary>
        /// The preference and config must still equal the bytes the caller read. Disabling writes
        /// the detached config before the preference; enabling writes only the preference, and
        /// Prepare adds the argument later.
        /// </summary>
        private static void SaveEnabled(Engine e, bool enabled, byte[] preference, byte[] config, byte[] detached) {
            var bytes = Encoding.ASCII.GetBytes(enabled ? "enabled\n" : "disabled\n");
            // Validates the previously read preference so an unrecognised file throws instead of
            // being overwritten.
            PreferenceValue(preference);
            if (!Same(Read(Preference(e), 64), preference) || !Same(Read(e.Config, ConfigLimit), config)) throw new IOException("加载页设置或游戏配置已改变，请刷新后重试。");
            var changed = false;
            try {
                if (!enabled && !Same(config, detached)) { Atomic(e.Config, detached); changed = true; }
                if (!Same(preference, bytes)) Atomic(Preference(e), bytes);
            } catch {
                // The config is put back only if it still holds the detached bytes written above.
                if (changed) { try { if (Same(Read(e.Config, ConfigLimit), detached)) Atomic(e.Config, config); } catch { } }
                throw;
            }
        }
        /// <summary>
        /// With onlyIfDisabled the preference is re-read under the mutex and the call returns when
        /// it now says enabled; Prepare uses this to detach the config when the page is disabled.
        /// </summary>
        private static void UpdatePreference(Engine e, bool enabled, bool onlyIfDisabled) {
            ControlGuard(e);
            using (var mutex = Lease(e.Game)) {
                if (!Acquire(mutex)) throw new IOException("另一个加载页操作正在进行。");
                try {
                    var preference = Read(Preference(e), 64);
                    if (onlyIfDisabled && PreferenceValue(preference)) return;
                    var config = Read(e.Config, ConfigLimit);
                    bool installed;
                    var detached = Detached(config, out installed);
                    SaveEnabled(e, enabled, preference, config, detached);
                } finally { mutex.ReleaseMutex(); }
            }
        }
        internal static void SetEnabled(Engine e, bool enabled) {
            UpdatePreference(e, enabled, false);
        }
        /// <summary>
        /// Disables the page, then deletes the owned files under a pending "remove" record, so an
        /// interrupted removal can be retried and is recognised by Existing and State.
        /// </summary>
        internal static void Remove(Engine e) {
            ControlGuard(e);
            using (var mutex = Lease(e.Game)) {
                if (!Acquire(mutex)) throw new IOException("另一个加载页操作正在进行。");
                try {
                    var folder = Folder(e.Game);
                    var record = Path.Combine(folder, "ownership.json");
                    var paths = new[] { Path.Combine(folder, "OrangeStartup.jar"), Path.Combine(folder, "session.properties"), Path.Combine(folder, "issues.txt") };
                    var observed = new[] { Read(paths[0], JarLimit), Read(paths[1], SessionLimit), Read(paths[2], IssueLimit) };
                    var recordBytes = Read(record, 4096);
                    var preference = Read(Preference(e), 64);
                    var config = Read(e.Config, ConfigLimit);
                    bool installed;
                    var detached = Detached(config, out installed);
                    var value = Existing(folder, observed[0], observed[1], observed[2], recordBytes);
                    PreferenceValue(preference);
                    // An interrupted preparation must be recovered first; a pending removal is
                    // allowed so it can be retried.
                    if (value != null && value.PreparationPending && !value.RemovalPending) throw new IOException("启动组件准备尚未恢复，请先完成启动恢复后再卸载。");
                    if (value != null && observed[1] != null) Session(e.Game, e.User, observed[1], false);
                    // The config stops referencing the jar before any owned file is deleted.
                    SaveEnabled(e, false, preference, config, detached);
                    if (value == null) return;
                    // A retry reuses the stored removal record; a new one lists the current hashes
                    // with null next values, as RequireTransition requires for kind "remove".
                    var removalBytes = value.RemovalPending ? recordBytes : Encoding.UTF8.GetBytes(Json.Serialize(new PendingOwnership { version = "OZL1-PENDING", kind = "remove", jar = value.jar, session = value.session, issues = value.issues }));
                    for (var i = 0; i < paths.Length; i++) if (!Same(Read(paths[i], i == 1 ? SessionLimit : i == 2 ? IssueLimit : JarLimit), observed[i])) throw new IOException("加载页文件已改变，未删除。");
                    if (!Same(Read(record, 4096), recordBytes)) throw new IOException("加载页所有权记录已改变，未删除。");
                    if (!value.RemovalPending) Atomic(record, removalBytes);
                    for (var i = 0; i < paths.Length; i++) {
                        // Files are re-checked right before each delete; a file already gone in a
                        // retry is observed as null and skipped.
                        if (!Same(Read(paths[i], i == 1 ? SessionLimit : i == 2 ? IssueLimit : JarLimit), observed[i])) throw new IOException("加载页卸载遇到外部修改，未删除。");
                        if (observed[i] != null) File.Delete(paths[i]);
                    }
                    if (!Same(Read(record, 4096), removalBytes)) throw new IOException("加载页所有权记录已改变，未删除。");
                    File.Delete(record);
                    // Removes the startup folder and then its parent, each only when empty, and
                    // never recursively.
                    foreach (var dir in new[] { folder, Path.GetDirectoryName(folder) }) {
                        LauncherMaintenance.NoReparse(dir);
                        if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir, false);
                    }
                } finally { mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// The argument counts as owned only when the jar on disk is byte-identical to the embedded
        /// payload; any error yields false.
        /// </summary>
        internal static bool IsOwnedArgument(Engine e, string argument) {
            if (argument != Argument || e == null) return false;
            try { Paths(e.Game, e.User); return Same(Read(Path.Combine(Folder(e.Game), "OrangeStartup.jar"), JarLimit), Payload()); }
            catch { return false; }
        }
        /// <summary>
        /// True when Existing finds a record, committed or pending, that matches the files, and any
        /// present session passes validation.
        /// </summary>
        internal static bool CanPrepareOwnedArgument(Engine e, string argument) {
            if (argument != Argument || e == null) return false;
            try {
                Paths(e.Game, e.User); var folder = Folder(e.Game);
                var session = Read(Path.Combine(folder, "session.properties"), SessionLimit);
                var value = Existing(folder, Read(Path.Combine(folder, "OrangeStartup.jar"), JarLimit), session, Read(Path.Combine(folder, "issues.txt"), IssueLimit), Read(Path.Combine(folder, "ownership.json"), 4096));
                return value != null && (session == null || Session(e.Game, e.User, session, false) != null);
            }
            catch { return false; }
        }
        /// <summary>
        /// When the page is disabled, the config is detached and nothing is installed; otherwise
        /// the jar, a session lease, an issues file, the record and the config with the argument
        /// are committed together.
        /// </summary>
        internal static void Prepare(Engine e, string sessionId) {
            if (e == null) throw new ArgumentNullException("e");
            if (!Nonce(sessionId)) throw new IOException("启动组件会话标识无效。");
            if (!Enabled(e)) { UpdatePreference(e, false, true); return; }
            Paths(e.Game, e.User); LauncherMaintenance.NoReparse(e.Config); LauncherMaintenance.NoReparse(LaunchProfiles.Journal(e));
            if (LaunchProfiles.Pending(e)) throw new IOException("启动会话尚未恢复，未改动启动组件。");
            e.GuardLaunch();
            var payload = Payload();
            using (var mutex = Lease(e.Game)) {
                if (!Acquire(mutex)) throw new IOException("另一个启动组件准备正在进行。");
                try {
                    var folder = Folder(e.Game);
                    var jar = Path.Combine(folder, "OrangeStartup.jar");
                    var session = Path.Combine(folder, "session.properties");
                    var issues = Path.Combine(folder, "issues.txt");
                    var record = Path.Combine(folder, "ownership.json");
                    var before = new Dictionary<string, byte[]> { { jar, Read(jar, JarLimit) }, { session, Read(session, SessionLimit) }, { issues, Read(issues, IssueLimit) }, { record, Read(record, 4096) }, { e.Config, Read(e.Config, ConfigLimit) } };
                    // No record and no files gives null, a fresh install; an interrupted
                    // preparation is accepted here so this call completes it.
                    var value = Existing(folder, before[jar], before[session], before[issues], before[record]);
                    if (value != null && value.RemovalPending) throw new IOException("加载页卸载未完成，请先重试卸载。");
                    Dictionary<string, string> currentSession = null;
                    if (value != null && before[session] != null) currentSession = Session(e.Game, e.User, before[session], false);
                    var configuration = Configuration(before[e.Config]);
                    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // A retry with the same unexpired session whose issues file starts with that
                    // session's header keeps both files, so the lease and any recorded issue are
                    // not reset.
                    var sameSession = currentSession != null && currentSession["session"] == sessionId && long.Parse(currentSession["expires"], CultureInfo.InvariantCulture) > now && before[issues] != null && new UTF8Encoding(false, true).GetString(before[issues]).StartsWith("OZL1\n" + sessionId + "\n", StringComparison.Ordinal);
                    // An unexpired lease of the same session is retained; otherwise a new 600s lease is written.
                    var sessionBytes = sameSession ? before[session] : Encoding.ASCII.GetBytes(string.Join("\n", new[] { "version=OZL1", "session=" + sessionId, "created=" + now.ToString(CultureInfo.InvariantCulture), "expires=" + (now + 600).ToString(CultureInfo.InvariantCulture), "game=" + Encode(Path.GetFullPath(e.Game)), "user=" + Encode(Path.GetFullPath(e.User)), "issues=" + Encode(issues), "theme=" + (LauncherTheme.Load(e.Data).Light ? "light" : "dark"), "reducedMotion=" + (ReducedMotion() ? "true" : "false") }) + "\n");
                    // The newly built lease goes through the same validation, with fresh true, so
                    // a path that does not round-trip aborts before anything is written.
                    Session(e.Game, e.User, sessionBytes, true);
                    var issueBytes = sameSession ? before[issues] : IssueBytes(sessionId, null);
                    // The record holds the hashes of the after bytes and is written last by
                    // CommitOwned.
                    var recordBytes = Encoding.UTF8.GetBytes(Json.Serialize(new Ownership { version = "OZL1", jar = Hash(payload), session = Hash(sessionBytes), issues = Hash(issueBytes) }));
                    var after = new Dictionary<string, byte[]> { { jar, payload }, { session, sessionBytes }, { issues, issueBytes }, { record, recordBytes }, { e.Config, configuration } };
                    CommitOwned(folder, before, after, e.Config);
                } finally { mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Sanitizes, then truncates to the given number of characters; e.g. a 200-character title
        /// is cut to 160.
        /// </summary>
        private static string Safe(string text, int maximum) {
            text = GameDiagnostics.Sanitize(text ?? "");
            return text.Length <= maximum ? text : text.Substring(0, maximum);
        }
        /// <summary>
        /// The process start time must equal the snapshot's birth ticks, which guards against a
        /// reused process id, and must not predate the launch; any exception, such as being denied
        /// access to MainModule, yields false.
        /// </summary>
        private static bool LiveClient(GameStartupLaunch launch, GameStartupSnapshot snapshot) {
            if (!snapshot.ProcessId.HasValue || snapshot.ProcessBirth < launch.StartedUtc.Ticks) return false;
            try {
                using (var process = Process.GetProcessById(snapshot.ProcessId.Value)) {
                    if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != snapshot.ProcessBirth) return false;
                    var name = process.ProcessName;
                    var path = process.MainModule.FileName;
                    // A Java process is only accepted when it runs in the client role.
                    var java = name == "java" || name == "javaw";
                    if (java && GameProcessGuard.ReadJavaRole(launch.GamePath, name, path, process) != JavaProcessRole.Client) return false;
                    return GameStartupMonitor.MatchesClientIdentity(launch.GamePath, launch.StartedUtc, name, path, new DateTime(snapshot.ProcessBirth, DateTimeKind.Utc), java);
                }
            } catch { return false; }
        }
        /// <summary>
        /// Lines are: header, session, millisecond timestamp, then five base64 fields, so field
        /// text with newlines cannot break the layout. A null issue gives empty fields; mods are
        /// capped at 8 and evidence at 3 before encoding.
        /// </summary>
        private static byte[] IssueBytes(string session, GameLogIssue issue, long? timestamp = null) {
            var utf8 = new UTF8Encoding(false);
            return utf8.GetBytes(string.Join("\n", new[] { "OZL1", session, (timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).ToString(CultureInfo.InvariantCulture), Encode(issue == null ? "" : Safe(issue.title, 160)), Encode(issue == null ? "" : Safe(issue.meaning, 768)), Encode(issue == null ? "" : string.Join("、", (issue.mods ?? new string[0]).Take(8).Select(m => Safe(m, 96)))), Encode(issue == null ? "" : string.Join("\n", (issue.evidence ?? new GameLogEvidence[0]).Where(v => v != null).Take(3).Select(v => Safe(v.text, 384)))), Encode(issue == null ? "" : Safe(issue.advice, 768)) }) + "\n");
        }
        /// <summary>
        /// An issue qualifies only as primary with a title and meaning, after the observation floor
        /// when one is set, and at most 30 s older than the snapshot's observation; e.g. 35 s older
        /// is rejected, while a newer issue gives a negative difference and passes.
        /// </summary>
        internal static bool Eligible(GameStartupSnapshot snapshot, GameLogIssue issue) {
            if (issue == null || issue.attention != "primary" || string.IsNullOrWhiteSpace(issue.title) || string.IsNullOrWhiteSpace(issue.meaning)) return false;
            if (snapshot.ObservationFloor > 0 && issue.ObservationLine <= snapshot.ObservationFloor) return false;
            return snapshot.ObservationUtc == DateTime.MinValue || (issue.ObservationUtc != DateTime.MinValue && (snapshot.ObservationUtc - issue.ObservationUtc).TotalSeconds <= 30);
        }
        private static GameLogIssue Primary(GameStartupSnapshot snapshot) {
            // Picks the highest priority and breaks ties by the latest line; null when nothing
            // qualifies.
            return (snapshot.Issues ?? new GameLogIssue[0]).Where(i => Eligible(snapshot, i)).OrderByDescending(GameLogAnalyzer.Priority).ThenByDescending(i => i.ObservationLine).FirstOrDefault();
        }
        internal static string IssueIdentity(GameStartupSnapshot snapshot) {
            var issue = Primary(snapshot);
            // The empty session and zero timestamp make the string depend only on the chosen issue
            // and its line, so two snapshots with the same primary issue yield the same value.
            return Convert.ToBase64String(IssueBytes("", issue, 0)) + "|" + (issue == null ? 0 : issue.ObservationLine).ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Reports failure by returning false rather than throwing, and changes only issues.txt and
        /// the record, through a transition of kind "issues".
        /// </summary>
        internal static bool WriteIssues(GameStartupLaunch launch, GameStartupSnapshot snapshot) {
            if (launch == null || snapshot == null || !Nonce(launch.SessionId) || launch.SessionId != snapshot.SessionId) return false;
            try {
                Paths(launch.GamePath, launch.UserPath);
                using (var mutex = Lease(launch.GamePath)) {
                    if (!Acquire(mutex)) return false;
                    try {
                        var folder = Folder(launch.GamePath); var jar = Path.Combine(folder, "OrangeStartup.jar"); var session = Path.Combine(folder, "session.properties"); var issues = Path.Combine(folder, "issues.txt"); var record = Path.Combine(folder, "ownership.json");
                        var jarBytes = Read(jar, JarLimit); var sessionBytes = Read(session, SessionLimit); var issueBytes = Read(issues, IssueLimit); var recordBytes = Read(record, 4096);
                        var value = Existing(folder, jarBytes, sessionBytes, issueBytes, recordBytes);
                        // A pending preparation or removal blocks writing; an interrupted issues
                        // update leaves PreparationPending false, so a later call proceeds from
                        // the files' current hashes.
                        if (value == null || value.PreparationPending || jarBytes == null || sessionBytes == null) return false;
                        var current = Session(launch.GamePath, launch.UserPath, sessionBytes, false);
                        // An unexpired lease is authoritative; after expiry, writing continues only while the
                        // reported client process still matches the launch identity.
                        if (current["session"] != launch.SessionId || (long.Parse(current["expires"], CultureInfo.InvariantCulture) <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() && !LiveClient(launch, snapshot))) return false;
                        var issue = Primary(snapshot);
                        var bytes = IssueBytes(launch.SessionId, issue);
                        if (bytes.Length > IssueLimit) return false;
                        // value may come from a pending record, but its version is already "OZL1",
                        // and serialization writes only the public fields.
                        value.issues = Hash(bytes);
                        var before = new Dictionary<string, byte[]> { { jar, jarBytes }, { session, sessionBytes }, { issues, issueBytes }, { record, recordBytes } };
                        var after = new Dictionary<string, byte[]> { { jar, jarBytes }, { session, sessionBytes }, { issues, bytes }, { record, Encoding.UTF8.GetBytes(Json.Serialize(value)) } };
                        CommitOwned(folder, before, after);
                        return true;
                    } finally { mutex.ReleaseMutex(); }
                }
            } catch { return false; }
        }
    }
}
