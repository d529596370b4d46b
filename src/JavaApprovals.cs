/*
 * Works out which configuration directory the game's bundled Java launch will use for agent
 * approvals, lists the installed mod folders with the ids in their mod.info files, and edits a
 * version-2 JSON approvals store that records an allow or deny decision for each jar SHA-256. File
 * reads go through Read, which caps size, refuses reparse points and appends each path and hash to
 * the snapshot's Evidence list. A Snapshot carries that evidence, the parsed store and the jar
 * list between steps. List and CheckForPreflight wrap Capture and turn any exception into an
 * unsupported result. Save checks its inputs, guards launch state, takes two named mutexes,
 * captures again and compares the stamp, then writes through a temporary file and verifies the
 * result.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SYRONEX
{
    static partial class JavaApprovals
    {
        static readonly string[] Managed = { "Viewpoint", "ShootToThrillMultiplayer", "LaoYuTranslationJava", "OrangeShootPresentation" };
        /// <summary>
        /// Inventory uses each value as a folder name under e.Workshop and passes it to
        /// InstallWorkflow.Source.
        /// </summary>
        static readonly ulong[] Items = { 3809306528, 3813032735, 3810637496 };
        /// <summary>
        /// Caps JSON text at 2 &lt;&lt; 20 = 2,097,152 characters and nesting at 64 levels, which
        /// lines up with Read's default byte limit.
        /// </summary>
        static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 2 << 20, RecursionLimit = 64 };
        }
        /// <summary>
        /// Produces lowercase hex with the dashes removed, 64 characters for SHA-256, which is the
        /// form the store's jar_hash pattern and Save's argument checks accept.
        /// </summary>
        static string Hash(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// When the snapshot has a budget, the whole file length is charged to it before the stream
        /// is hashed.
        /// </summary>
        static string HashFile(string file, Snapshot snapshot = null)
        {
            using (var sha = SHA256.Create())
            using (var reader = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (snapshot?.Budget != null) snapshot.Budget.Charge(reader.Length);
                return BitConverter.ToString(sha.ComputeHash(reader)).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Rejects blank or relative paths rather than resolving them against the working
        /// directory, then normalizes the path and passes it through NoReparse before returning it.
        /// </summary>
        static string Full(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new Exception("Java 配置路径不是明确的绝对路径。");
            var result = Path.GetFullPath(path);
            LauncherMaintenance.NoReparse(result);
            return result;
        }
        /// <summary>
        /// Checks run in order: the content guard, then the pending workshop rebuild marker in
        /// e.Data, then the launch options. The options must be readable unless their state is
        /// UnknownIdentity, and options that carry an authorization override abort the call.
        /// </summary>
        static SteamLaunchOptionsSnapshot Guard(Engine e)
        {
            e.GuardContent(false);
            if (File.Exists(Path.Combine(e.Data, "workshop-rebuild.pending"))) throw new Exception("工坊维护未完成，请完成维护后授权。");
            var snapshot = e.ReadSteamOptions();
            if (snapshot.State != SteamLaunchOptionsState.UnknownIdentity) snapshot.RequireReadable();
            if (snapshot.HasField && BuddyLaunchArguments.HasAuthorizationOverride(snapshot.LaunchOptions))
                throw new Exception("当前游戏 Steam 启动选项含额外 Java 目录或代理覆盖，无法确认授权目录；请清理后再授权。");
            return snapshot;
        }
        /// <summary>
        /// The default limit is 2 MiB. With a budget, the budget does the reading. Without one, the
        /// size is checked before ReadAllBytes and a missing file yields null. The size is checked
        /// again after reading because the file can grow between the two steps. A null result is
        /// logged as "missing" so that absence also becomes part of the evidence.
        /// </summary>
        static byte[] Read(Snapshot s, string file, int max = 2 << 20)
        {
            LauncherMaintenance.NoReparse(file);
            byte[] bytes;
            if (s.Budget != null) bytes = s.Budget.Read(file, max);
            else
            {
                if (File.Exists(file) && new FileInfo(file).Length > max) throw new Exception("Java 授权检查文件异常过大。");
                bytes = File.Exists(file) ? File.ReadAllBytes(file) : null;
            }
            if (bytes != null && bytes.Length > max) throw new Exception("Java 授权检查文件异常过大。");
            s.Evidence.Add(Path.GetFullPath(file) + "=" + (bytes == null ? "missing" : Hash(bytes)));
            return bytes;
        }
        static string Text(byte[] b)
        {
            // The strict UTF-8 decoder throws on invalid bytes instead of substituting characters.
            // Null input becomes an empty string, and a leading BOM is stripped.
            return b == null ? "" : new UTF8Encoding(false, true).GetString(b).TrimStart('\uFEFF');
        }
        static string[] Args(Dictionary<string, object> node)
        {
            object value;
            // A string is itself IEnumerable of chars, so it is excluded explicitly. Only a list
            // of strings is accepted.
            if (!node.TryGetValue("vmArgs", out value) || !(value is IEnumerable) || value is string) throw new Exception("无法识别 Java 启动参数。");
            var list = ((IEnumerable)value).Cast<object>().ToArray();
            if (list.Any(x => !(x is string))) throw new Exception("Java 启动参数必须是字符串。");
            return list.Cast<string>().ToArray();
        }
        /// <summary>
        /// Walks dictionary values depth-first and yields every nested dictionary that has vmArgs.
        /// It keeps recursing into yielded children, so branches nested inside branches are yielded
        /// too. The root itself is never yielded.
        /// </summary>
        static IEnumerable<Dictionary<string, object>> Branches(Dictionary<string, object> node)
        {
            foreach (var item in node)
            {
                var child = item.Value as Dictionary<string, object>;
                if (child == null) continue;
                if (child.ContainsKey("vmArgs")) yield return child;
                foreach (var nested in Branches(child)) yield return nested;
            }
        }
        static string JavaHome(Engine e, Snapshot s)
        {
            // The result is cached on the snapshot, so java runs at most once per capture. A
            // preflight snapshot never starts a process.
            if (s.DefaultHome != null) return s.DefaultHome;
            if (s.Preflight) throw new Exception("只读预检不启动 Java 探测默认授权目录，请在 Java 授权页核对。");
            var java = Full(Path.Combine(e.Game, "jre64/bin/java.exe"));
            if (!File.Exists(java)) throw new Exception("游戏自带 Java 缺失，无法确认默认授权目录。");
            var info = new ProcessStartInfo(java, "-XshowSettings:properties -version") { UseShellExecute=false, CreateNoWindow=true, WorkingDirectory=e.Game, RedirectStandardError=true, RedirectStandardOutput=true };
            using (var p = Process.Start(info))
            {
                // Both streams are drained asynchronously before waiting, so a full pipe cannot
                // stall the child. The 5000 ms timeout kills it. The properties dump is read from
                // stderr, and the call succeeds only with exit code 0 and exactly one user.home
                // line.
                var stderr = p.StandardError.ReadToEndAsync(); var stdout = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(5000)) { p.Kill(); throw new Exception("Java 用户目录检查超时。"); }
                Task.WaitAll(stderr, stdout);
                var matches = Regex.Matches(stderr.Result, @"(?m)^\s*user\.home\s*=\s*(.+)\s*$");
                if (p.ExitCode != 0 || matches.Count != 1) throw new Exception("无法读取游戏 Java 的用户目录。");
                s.DefaultHome = Full(matches[0].Groups[1].Value.Trim());
            }
            s.Evidence.Add("javaHome=" + s.DefaultHome);
            return s.DefaultHome;
        }
        static string DirectoryFor(Engine e, Snapshot s, string[] args)
        {
            var homes = new List<string>(); var configs = new List<string>(); var native = 0;
            foreach (var raw in args)
            {
                if (GameStartupComponent.IsOwnedArgument(e, raw)) continue;
                if (raw.StartsWith("-agentpath:", StringComparison.OrdinalIgnoreCase)) throw new Exception("无法识别原生代理路径，请检查启动参数后重试。");
                // 12 is the length of "-Duser.home=".
                if (raw.StartsWith("-Duser.home=", StringComparison.Ordinal)) homes.Add(Full(raw.Substring(12)));
                if (raw.StartsWith("-D", StringComparison.Ordinal) && raw.IndexOf("config_dir", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new Exception("不支持通过系统属性前缀覆盖 Buddy 配置目录。");
                var values = (string)null;
                if (raw.StartsWith("-agentlib:zbNative", StringComparison.Ordinal))
                {
                    var tail = raw.Substring("-agentlib:zbNative".Length);
                    if (tail.Length > 0 && !tail.StartsWith("=")) throw new Exception("无法识别 Buddy 原生代理参数。");
                    // A bare "-agentlib:zbNative" leaves values empty, which still counts as the
                    // agent but adds no options.
                    values = tail.TrimStart('=');
                    native++;
                }
                else if (raw.StartsWith("-javaagent:", StringComparison.Ordinal))
                {
                    var parts = raw.Substring("-javaagent:".Length).Split(new[] { '=' }, 2);
                    if (!string.Equals(Path.GetFileName(parts[0]), "ZombieBuddy.jar", StringComparison.OrdinalIgnoreCase)) throw new Exception("存在其他 Java 代理，无法确认授权目录。");
                    native++;
                    values = parts.Length == 2 ? parts[1] : "";
                }
                if (values == null) continue;
                // Empty items, such as those from a trailing comma, pass silently. A config_dir
                // key with no value reaches Full(""), which throws.
                foreach (var item in values.Split(','))
                {
                    var pair = item.Split(new[] { '=' }, 2); var key = pair[0].Trim();
                    if (key == "prefix") throw new Exception("存在 Buddy 属性前缀覆盖，无法确认授权目录。");
                    if (key == "config_dir") configs.Add(Full(pair.Length == 2 ? pair[1].Trim() : ""));
                    else if (item.Length != 0) throw new Exception("Buddy 自定义选项不明确，无法确认授权目录。");
                }
            }
            // Exactly one agent argument must appear across both forms, so a duplicate, or both
            // forms together, fails.
            if (native != 1) throw new Exception("需要一个明确的 Buddy 启动代理。");
            // Repeating the same path, in any letter case, is allowed. Only distinct values count
            // as a conflict.
            if (homes.Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1 || configs.Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1) throw new Exception("Java 授权目录覆盖存在冲突。");
            // config_dir takes precedence over user.home. JavaHome, which may launch java, is
            // reached only when neither was given.
            return configs.Count > 0 ? configs[0] : Path.Combine(homes.Count > 0 ? homes[0] : JavaHome(e, s), ".zombie_buddy");
        }
        static string ConfigDirectory(Engine e, Snapshot s)
        {
            // If any of these variables is set, extra JVM options could apply outside the config
            // file, so the directory cannot be pinned down.
            foreach (var name in new[] { "JAVA_TOOL_OPTIONS", "_JAVA_OPTIONS", "JDK_JAVA_OPTIONS" })
                if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name))) throw new Exception("环境变量覆盖 Java 参数，无法确认授权目录。");
            var root = Json().Deserialize<Dictionary<string, object>>(Text(Read(s, e.Config))); if (root == null) throw new Exception("Java 启动配置无效。");
            var baseArgs = Args(root); var paths = new List<string> { DirectoryFor(e, s, baseArgs) };
            // Each branch's vmArgs are appended to the root's, so a branch is judged together with
            // the base arguments. All resolved directories must agree, ignoring case.
            foreach (var branch in Branches(root)) paths.Add(DirectoryFor(e, s, baseArgs.Concat(Args(branch)).ToArray()));
            if (paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1) throw new Exception("Windows 分支的 Java 授权目录或代理不一致。");
            return Full(paths[0]);
        }
        /// <summary>
        /// Reads with a 256 KiB limit and keeps only five keys, matched without regard to case.
        /// Lines split on '\n' and Trim removes any '\r'. A repeated key with the same value is
        /// accepted, while differing values throw. A missing file yields an empty dictionary.
        /// </summary>
        static Dictionary<string, string> Metadata(Snapshot s, string file)
        {
            var text = Text(Read(s, file, 256 << 10));
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in text.Split('\n'))
            {
                var index = line.IndexOf('='); if (index < 0) continue;
                var key = line.Substring(0, index).Trim(); var value = line.Substring(index+1).Trim();
                if (!new[] { "id", "name", "javaJarFile", "javaPkgName", "author" }.Contains(key, StringComparer.OrdinalIgnoreCase)) continue;
                if (values.ContainsKey(key) && values[key] != value) throw new Exception("Java 模组元数据有冲突字段。");
                values[key] = value;
            }
            return values;
        }
        static string[] Directories(Snapshot s, string root)
        {
            if (s.Budget != null) return s.Budget.Directories(root);
            LauncherMaintenance.NoReparse(root);
            if (!Directory.Exists(root)) return new string[0];
            // Taking 4097 entries is enough to detect more than 4096 without listing the whole
            // directory.
            var result = Directory.EnumerateDirectories(root).Take(4097).ToArray(); if (result.Length > 4096) throw new Exception("模组目录过多，无法安全核对。"); return result;
        }
        /// <summary>
        /// Roots are the user mods folder, the source and workshop folders for each Items entry,
        /// the optional view source, the paths recorded in the manifest, and every workshop
        /// subfolder. The set removes case-insensitive duplicates. Roots are visited in sorted
        /// order, and each root's sorted listing goes into Evidence, so the evidence sequence is
        /// deterministic for an unchanged tree.
        /// </summary>
        static void Inventory(Engine e, Snapshot s, HashSet<string> folders)
        {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.Combine(e.User, "mods") };
            foreach (var id in Items) { roots.Add(Path.Combine(InstallWorkflow.Source(e, id, s.Budget), "mods")); roots.Add(Path.Combine(e.Workshop, id.ToString(), "mods")); }
            if (e.ViewSource != null) roots.Add(Path.Combine(e.ViewSource, "mods"));
            var manifest = Path.Combine(e.Data, "workshop-paths.json"); var manifestBytes = Read(s, manifest);
            if (manifestBytes != null)
            {
                var known = Json().Deserialize<Dictionary<string, string>>(Text(manifestBytes));
                if (known == null) throw new Exception("工坊路径记录无效。");
                foreach (var path in known.Values) roots.Add(Path.Combine(Full(path), "mods"));
            }
            LauncherMaintenance.NoReparse(e.Workshop);
            if (Directory.Exists(e.Workshop)) foreach (var dir in Directories(s, e.Workshop)) { LauncherMaintenance.NoReparse(dir); roots.Add(Path.Combine(dir, "mods")); }
            foreach (var root in roots.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            { LauncherMaintenance.NoReparse(root); var ids = Directories(s, root); if (ids.Length > 4096) throw new Exception("模组目录过多，无法安全核对。"); s.Evidence.Add(Path.GetFullPath(root)+"="+string.Join("|", ids.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))); foreach (var id in ids) { LauncherMaintenance.NoReparse(id); folders.Add(Path.GetFullPath(id)); } }
        }
        /// <summary>
        /// Maps each mod id to the folders that declare it, looking for mod.info in the folder
        /// itself, in "common" and in "42". An id found in several of those places counts once per
        /// folder. Ids are compared ordinally, so ids that differ only in case stay separate.
        /// </summary>
        static Dictionary<string, List<string>> Sources(Snapshot s, HashSet<string> folders)
        {
            var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var folder in folders)
            {
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var manifestParent in new[] { "", "common", "42" })
                {
                    var info = Metadata(s, Path.Combine(folder, manifestParent, "mod.info"));
                    string id;
                    if (info.TryGetValue("id", out id)) ids.Add(id);
                }
                foreach (var id in ids)
                {
                    List<string> values; if (!result.TryGetValue(id, out values)) { values = new List<string>(); result[id] = values; } values.Add(folder);
                }
            }
            return result;
        }
        sealed class Jar
        {
            /// <summary>
            /// A null decision means the store holds no record for the jar, and CheckForPreflight
            /// counts it as pending.
            /// </summary>
            public string id, name, author, workshopId, path, sha256, warning; public bool? decision;
        }
        sealed class Snapshot
        {
            public string File, Stamp, DefaultHome; public bool Preflight; public LaunchReadBudget Budget; public byte[] Original; public Dictionary<string, object> Data; public List<Dictionary<string, object>> Entries; public List<Jar> Jars = new List<Jar>(); public List<string> Evidence = new List<string>();
        }
        internal sealed class PreflightApprovals { public bool supported; public int pending, denied; }
        /// <summary>
        /// A missing store becomes an empty v2 document with no entries. Otherwise formatVersion
        /// must be the int 2 and mods must be a list. Every row needs a 64-character lowercase hex
        /// jar_hash and a bool decision. Repeated rows for one hash are allowed only if they agree.
        /// Rows are kept whole, so unknown fields survive a save.
        /// </summary>
        static void LoadStore(Snapshot s)
        {
            s.Original = Read(s, s.File);
            if (s.Original == null) { s.Data = new Dictionary<string, object> { { "formatVersion", 2 }, { "mods", new object[0] } }; s.Entries = new List<Dictionary<string, object>>(); return; }
            s.Data = Json().Deserialize<Dictionary<string, object>>(Text(s.Original)); object format, rows;
            if (s.Data == null || !s.Data.TryGetValue("formatVersion", out format) || !(format is int) || (int)format != 2 || !s.Data.TryGetValue("mods", out rows) || !(rows is IList)) throw new Exception("授权文件不是受支持的 v2 格式；未改动。");
            s.Entries = new List<Dictionary<string, object>>();
            var seen = new Dictionary<string, bool>();
            foreach (var value in (IList)rows)
            {
                var row = value as Dictionary<string, object>; object hash, decision;
                if (row == null || !row.TryGetValue("jar_hash", out hash) || !(hash is string) || !Regex.IsMatch((string)hash, "^[a-f0-9]{64}$") || !row.TryGetValue("decision", out decision) || !(decision is bool)) throw new Exception("授权文件包含无效记录；未改动。");
                bool old; if (seen.TryGetValue((string)hash, out old) && old != (bool)decision) throw new Exception("授权文件包含同一 SHA-256 的冲突决定；未改动。"); seen[(string)hash] = (bool)decision; s.Entries.Add(row);
            }
        }
        static object View(Snapshot s) { return new { supported = true, stamp = s.Stamp, jars = s.Jars, notes = new[] { "此处管理已启用组件；新增 Java 文件可在游戏内授权。", "游戏内的作者信任设置保持不变。" } }; }
        public static object List(Engine e) { try { return View(Capture(e, false)); } catch (Exception ex) { return new { supported = false, stamp = "", jars = new object[0], notes = new[] { ex.Message } }; } }
        /// <summary>
        /// pending counts jars without a stored decision, and denied counts explicit false
        /// decisions. Any failure reports supported as false with zero counts.
        /// </summary>
        internal static PreflightApprovals CheckForPreflight(Engine e) { try { var snapshot = Capture(e, true); return new PreflightApprovals { supported = true, pending = snapshot.Jars.Count(j => !j.decision.HasValue), denied = snapshot.Jars.Count(j => j.decision == false) }; } catch { return new PreflightApprovals { supported = false }; } }
        /// <summary>
        /// A null original means the file is expected not to exist.
        /// </summary>
        static bool Same(string file, byte[] original)
        {
            LauncherMaintenance.NoReparse(file);
            if (original != null) return File.Exists(file) && File.ReadAllBytes(file).SequenceEqual(original);
            return !File.Exists(file);
        }
        /// <summary>
        /// Protects the DACL and drops inherited rules, leaving a single full-control allow rule
        /// for the current user. CreateNew makes the write fail if the path already exists.
        /// Write-through and Flush(true) push the bytes to disk before the file is closed.
        /// </summary>
        static void PrivateWrite(string path, byte[] bytes)
        {
            var security = new FileSecurity(); security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(Type.GetType("Mono.Runtime") != null ? new System.Security.Principal.SecurityIdentifier("S-1-22-1-" + System.Security.Principal.WindowsIdentity.GetCurrent().Token) : System.Security.Principal.WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
            using (var stream = new FileStream(path, FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.WriteThrough, security)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        }
        public static object Save(Engine e, string stamp, string hash, bool decision)
        {
            // Both values must be 64-character lowercase hex, the form Hash produces.
            if (!Regex.IsMatch(stamp ?? "", "^[a-f0-9]{64}$") || !Regex.IsMatch(hash ?? "", "^[a-f0-9]{64}$")) throw new Exception("授权快照无效，请刷新并重新核对。");
            Guard(e); var before = Capture(e, false);
            // Each mutex name hashes an uppercased path, so paths that differ only in case share
            // one lock. The Local\ prefix scopes the lock to the session.
            var name = "Local\\OrangeJavaApprovals-" + Hash(Encoding.UTF8.GetBytes(before.File.ToUpperInvariant()));
            var launchName = "Local\\OrangeLaunch-" + DlssInstaller.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(e.User).ToUpperInvariant()));
            using (var launch = new Mutex(false, launchName))
            using (var mutex = new Mutex(false, name))
            {
                // Both waits use a zero timeout, so a busy lock fails at once instead of blocking.
                // An abandoned mutex is treated as acquired. The finally block releases only the
                // locks that were actually taken.
                var owns = false; var claimsLaunch = false;
                try
                {
                    try { claimsLaunch = launch.WaitOne(0); } catch (AbandonedMutexException) { claimsLaunch = true; }
                    if (!claimsLaunch) throw new Exception("另一启动器正在准备游戏。");
                    try { owns = mutex.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
                    if (!owns) throw new Exception("另一启动器正在保存 Java 授权。");
                    var current = Capture(e, false);
                    // Comparing with the caller's stamp ensures the decision applies to the state
                    // the user reviewed.
                    if (current.Stamp != stamp || current.File != before.File) throw new Exception("文件或配置已改变，请刷新并重新核对授权。");
                    var jar = current.Jars.FirstOrDefault(x => x.sha256 == hash); if (jar == null) throw new Exception("所选 SHA-256 不在当前启用的工具组件中。");
                    var rows = current.Entries.Where(x => (string)x["jar_hash"] == hash).ToArray();
                    // With no existing row, a new one records the id and hash, plus a numeric
                    // workshop_id when one is known. Otherwise every row for the hash is updated
                    // so the store stays consistent.
                    if (rows.Length == 0)
                    {
                        var row = new Dictionary<string, object> { { "id", jar.id }, { "jar_hash", hash }, { "decision", decision } };
                        if (jar.workshopId != "") row["workshop_id"] = long.Parse(jar.workshopId); current.Entries.Add(row);
                    }
                    else foreach (var row in rows) row["decision"] = decision;
                    current.Data["mods"] = current.Entries; var encoded = new UTF8Encoding(false).GetBytes(Json().Serialize(current.Data));
                    var parent = Path.GetDirectoryName(current.File); LauncherMaintenance.NoReparse(parent); Directory.CreateDirectory(parent);
                    // The temporary and backup files sit beside the target with random names, so
                    // Move and Replace operate within one directory.
                    var temporary = current.File + ".orange-" + Guid.NewGuid().ToString("N") + ".tmp"; var backup = current.File + ".orange-backup-" + Guid.NewGuid().ToString("N");
                    var locks = new List<FileStream>();
                    try
                    {
                        // Deny component replacement between the final stamp and commit.
                        foreach (var path in current.Jars.Where(x => x.sha256 == hash).Select(x => x.path).Distinct())
                            locks.Add(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
                        // The stamp is taken again after the jars are opened, so the checked state
                        // is the one the locks hold.
                        if (Capture(e, false).Stamp != stamp) throw new Exception("授权核对期间文件已改变。");
                        PrivateWrite(temporary, encoded); Guard(e);
                        // The store is compared with the originally read bytes both before and
                        // after writing the backup, which catches an edit made by another program
                        // during either step.
                        if (!Same(current.File, current.Original)) throw new Exception("授权文件已被其他程序修改，请刷新。");
                        if (current.Original != null) PrivateWrite(backup, current.Original);
                        if (!Same(current.File, current.Original)) throw new Exception("授权文件在保存前发生改变，请刷新。");
                        // File.Replace needs an existing destination, so a store that did not
                        // exist before is created with Move.
                        if (current.Original == null) File.Move(temporary, current.File); else File.Replace(temporary, current.File, null);
                        // Reads the store back and compares it byte for byte with what was
                        // written.
                        if (!File.ReadAllBytes(current.File).SequenceEqual(encoded)) throw new Exception("授权写入后的核对失败，请刷新查看。");
                    }
                    finally { foreach (var item in locks) item.Dispose(); if (File.Exists(temporary)) File.Delete(temporary); }
                    // Returns a fresh List view of the saved state.
                    return List(e);
                }
                finally { if (owns) mutex.ReleaseMutex(); if (claimsLaunch) launch.ReleaseMutex(); }
            }
        }
    }
}
