/*
 * Runs a read-only pre-launch check of the game setup and returns a report of status items that
 * decides whether launch may proceed. LaunchPreflight.CheckLaunch goes through path safety,
 * recovery markers, launch config, the launch guard, mods, Java approvals and memory, adding one
 * item for each. Reads of mod data go through a LaunchReadBudget, which caps total bytes and
 * directory entries. When capture is requested, the budget also records every file's bytes and
 * every directory listing in a LaunchReadSet. The report carries that set as Evidence, and its
 * Validate method later rereads everything and runs the deferred checks, throwing IOException on
 * any drift.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using WinForms = System.Windows.Forms;

namespace SYRONEX
{
    // 把当次实际读到的已知文件与目录规范化为证据，再让现有消费者在同一份快照上判断。
    // 文件或目录一旦漂移就拒绝启动。
    internal sealed class LaunchReadSet
    {
        /// <summary>
        /// Maps each path to the bytes seen for it, where a null value records that the file was
        /// absent. Keys ignore case, so paths that differ only in letter case share one entry.
        /// </summary>
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string[]> directories = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Action> checks = new List<Action>();
        /// <summary>
        /// If the same path is recorded twice with different content, it throws at once, so a
        /// snapshot never holds two versions of one file. For example, recording null (missing) and
        /// then real bytes makes Same return false and throws.
        /// </summary>
        internal void File(string path, byte[] bytes) { byte[] previous; if (files.TryGetValue(path, out previous) && !Same(previous, bytes)) throw Changed(); files[path] = bytes; }
        internal void Directory(string path, string[] entries)
        {
            // Sorts the entries so that enumeration order never counts as a change. Validate
            // compares against a listing sorted the same way.
            entries = entries.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
            string[] previous;
            if (directories.TryGetValue(path, out previous) && !previous.SequenceEqual(entries, StringComparer.OrdinalIgnoreCase)) throw Changed();
            directories[path] = entries;
        }
        internal void Expect(Action check) { checks.Add(check); }
        /// <summary>
        /// Two nulls count as equal, but null against an array does not, so a file's presence or
        /// absence is compared as well as its content.
        /// </summary>
        private static bool Same(byte[] a, byte[] b) { return a != null ? b != null && a.SequenceEqual(b) : b == null; }
        private static IOException Changed() { return new IOException("模组来源或配置在启动检查期间改变，请重新启动。"); }
        internal void Validate()
        {
            foreach (var pair in files)
            {
                LauncherMaintenance.NoReparse(pair.Key);
                // A file recorded as missing must still be missing; its appearing counts as drift.
                if (pair.Value == null) { if (System.IO.File.Exists(pair.Key)) throw Changed(); continue; }
                using (var input = new FileStream(pair.Key, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Compares lengths before reading, which rejects a resized file without a full
                    // read.
                    if (input.Length != pair.Value.Length) throw Changed();
                    // Loops because Read may return fewer bytes than asked for. Stopping at zero
                    // with a short total means the file shrank during the read.
                    var seen = new byte[pair.Value.Length]; int total = 0, n;
                    while (total < seen.Length && (n = input.Read(seen, total, seen.Length - total)) > 0) total += n;
                    if (total != seen.Length || !Same(seen, pair.Value)) throw Changed();
                }
            }
            foreach (var pair in directories)
            {
                LauncherMaintenance.NoReparse(pair.Key);
                // Enumerates at most one entry more than was recorded, so a directory that gained
                // many subdirectories still fails the comparison without a full listing. A
                // directory that no longer exists compares as an empty list, which matches what
                // Directories records for a missing path.
                var paths = System.IO.Directory.Exists(pair.Key) ? System.IO.Directory.EnumerateDirectories(pair.Key).Take(pair.Value.Length + 1).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray() : new string[0];
                if (!pair.Value.SequenceEqual(paths, StringComparer.OrdinalIgnoreCase)) throw Changed();
            }
            // Deferred checks run only after the file and directory comparisons have passed. Each
            // one signals drift by throwing.
            foreach (var check in checks) check();
        }
    }
    internal sealed class LaunchReadBudget
    {
        /// <summary>
        /// Shared by every Read in one preflight, so the cap is cumulative rather than per file.
        /// </summary>
        private long remainingBytes;
        /// <summary>
        /// Cumulative cap on subdirectory entries across all Directories calls of this budget.
        /// </summary>
        private int remainingDirectories = 4096;
        /// <summary>
        /// Stays null unless Capture is called, and every recording step checks for null, so an
        /// uncaptured preflight keeps no evidence.
        /// </summary>
        internal LaunchReadSet Evidence;
        public bool Incomplete { get; private set; }
        internal void Capture() { Evidence = new LaunchReadSet(); }
        /// <summary>
        /// Without capture, the deferred check is dropped and never runs.
        /// </summary>
        internal void Expect(Action check) { if (Evidence != null) Evidence.Expect(check); }
        internal void ObserveMissing(string path)
        {
            // Records an absence only if the file does not exist at this moment; an existing file
            // is left unrecorded.
            if (Evidence != null && !System.IO.File.Exists(path)) Evidence.File(path, null);
        }
        public LaunchReadBudget(long maximumBytes) { if (maximumBytes < 0) throw new ArgumentOutOfRangeException("maximumBytes"); remainingBytes = maximumBytes; }
        internal void Unknown() { Incomplete = true; }
        /// <summary>
        /// Exceeding the per-file maximum, or a negative size, raises a plain IOException, while
        /// exceeding the remaining total raises Exhausted, so callers can tell the two apart. For
        /// example, Charge of 1.5 MiB with a maximum of 1 MiB fails the size check before the total
        /// budget is looked at.
        /// </summary>
        internal void Charge(long bytes, long maximum = long.MaxValue) {
            if (bytes < 0 || bytes > maximum) { Incomplete = true; throw new IOException("预检文件超出大小限制。"); }
            if (bytes > remainingBytes) { Incomplete = true; throw new Exhausted(); }
            remainingBytes -= bytes;
        }
        /// <summary>
        /// Derives from IOException, so handlers that catch IOException also catch budget
        /// exhaustion.
        /// </summary>
        internal sealed class Exhausted : IOException { internal Exhausted() : base("启动检查读取量超过上限，请查看模组目录详情。") { } }
        // 预检是只读路径：枚举前先确认目录不是重解析项，并受累计目录数量上限约束。
        internal string[] Directories(string path)
        {
            try
            {
                LauncherMaintenance.NoReparse(path);
                if (!Directory.Exists(path)) { if (Evidence != null) Evidence.Directory(path, new string[0]); return new string[0]; }
                // Takes one entry more than the remaining allowance to detect overflow without a
                // full enumeration. With 3 remaining and 5 subdirectories, it takes 4, 4 > 3, and
                // the call throws.
                string[] values = Directory.EnumerateDirectories(path).Take(remainingDirectories + 1).ToArray();
                // Setting the allowance to zero makes every later Directories call on this budget
                // fail as well.
                if (values.Length > remainingDirectories) { remainingDirectories = 0; throw new IOException("预检目录超出累计数量上限。"); }
                remainingDirectories -= values.Length;
                if (Evidence != null) Evidence.Directory(path, values);
                return values;
            }
            catch { Incomplete = true; throw; }
        }
        internal byte[] Read(string path, int maximum)
        {
            try
            {
                LauncherMaintenance.NoReparse(path);
                // A missing file yields null rather than an exception and is recorded as absent.
                if (!File.Exists(path)) { if (Evidence != null) Evidence.File(path, null); return null; }
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Charges before allocating, so the cast to int only runs for lengths within
                    // the int maximum.
                    Charge(input.Length, maximum);
                    byte[] bytes = new byte[(int)input.Length]; int total = 0, n;
                    while (total < bytes.Length && (n = input.Read(bytes, total, bytes.Length - total)) > 0) total += n;
                    if (total != bytes.Length) throw new IOException("预检文件读取未完成。");
                    if (Evidence != null) Evidence.File(path, bytes);
                    return bytes;
                }
            }
            catch { Incomplete = true; throw; }
        }
    }

    internal static class LaunchPreflight
    {
        /// <summary>
        /// Detail lines are cut to 512 characters, deduplicated by ordinal comparison after
        /// cutting, and limited to 100 entries.
        /// </summary>
        private static LaunchPreflightItem Item(string id, string status, string title, string message, string route, string[] details = null, bool canAutoSort = false) { return new LaunchPreflightItem { id = id, status = status, title = title, message = message, route = route, details = (details ?? new string[0]).Select(s => s.Length <= 512 ? s : s.Substring(0, 512)).Distinct(StringComparer.Ordinal).Take(100).ToArray(), canAutoSort = canAutoSort }; }
        public static LaunchPreflightReport Check(Engine e, bool busy, bool running) { return Check(e, busy, running, "normal"); }
        public static LaunchPreflightReport Check(Engine e, bool busy, bool running, string targetKind) { return CheckLaunch(e, busy, running, targetKind, null, false); }
        internal static LaunchPreflightReport CheckLaunch(Engine e, bool busy, bool running, string targetKind, string targetId, bool capture)
        {
            // Only these three target kinds are accepted, and any other value fails before
            // anything is read.
            if (targetKind != "normal" && targetKind != "save" && targetKind != "server") throw new ArgumentException("未知启动预检类型。");
            var items = new List<LaunchPreflightItem>();
            bool pathsSafe = true, configOk = false, guardOk = false, recoveryPending = false, busyPending = false, buddyPending = false, workshopPending = false;
            // The total read cap for this preflight is 16 MiB, and evidence is collected only when
            // the caller asks for capture.
            var budget = new LaunchReadBudget(16L * 1024 * 1024); if (capture) budget.Capture();
            items.Add(Item("activity", busy || running ? "error" : "ok", "任务与游戏进程", busy ? "本机任务尚未结束，请完成或取消后再启动。" : running ? "游戏进程仍在运行，请先退出游戏。" : "没有阻止启动的任务或已知游戏进程。", "home"));
            // A reparse point or junction on any fixed path clears pathsSafe. That skips the
            // recovery, config, guard, mod and memory reads that follow.
            try { foreach (string path in new[] { e.Game, e.Config, e.User, e.Mods, e.Data, e.Workshop, Path.Combine(e.Game, "ProjectZomboid64.exe"), Path.Combine(e.Game, "ZombieBuddy.jar"), Path.Combine(e.Game, "zbNative.dll"), Path.Combine(e.Data, "launch-sessions", LaunchProfiles.Key(e) + ".json"), Path.Combine(e.Data, "workshop-rebuild.pending"), Path.Combine(e.Data, "workshop-paths.json") }) LauncherMaintenance.NoReparse(path); } catch { pathsSafe = false; }
            if (pathsSafe)
            {
                busyPending = LaunchProfiles.Pending(e); buddyPending = BuddyTakeover.Pending(e) || PlayProfileTransaction.Pending(e);
                // Recovery counts as pending if either the session marker or a Buddy or profile
                // takeover is outstanding.
                recoveryPending = busyPending || buddyPending;
                items.Add(Item("recovery", recoveryPending ? "error" : "ok", busyPending && !buddyPending ? "启动会话恢复" : "启动会话与参数恢复", busyPending && !buddyPending ? "上一次启动会话尚未结束或清理，请等待游戏退出后重试；必要时恢复启动状态。" : recoveryPending ? "有尚未恢复的游玩配置或旧 Buddy 参数接管，请先完成恢复。" : "未发现待恢复的启动会话或参数接管。", "maintenance"));
                workshopPending = File.Exists(Path.Combine(e.Data, "workshop-rebuild.pending"));
                items.Add(Item("workshop", workshopPending ? "error" : "ok", "工坊维护", workshopPending ? "工坊重新下载尚未完成，请先完成维护。" : "未发现未完成的工坊重新下载。", "maintenance"));
            }
            else { items.Add(Item("recovery", "error", "路径安全", "已知检查路径含联接或重解析点，未继续读取。请核对所选目录。", "maintenance")); items.Add(Item("workshop", "warning", "工坊维护", "检查路径不安全，未读取工坊维护状态。", "maintenance")); }

            string configReason = "";
            if (pathsSafe)
            {
                try
                {
                    // Reads the config only when it exists and is at most 2 MiB. An empty reason
                    // string from PreparationReason means the config is acceptable.
                    if (File.Exists(e.Config) && new FileInfo(e.Config).Length <= 2L * 1024 * 1024) configReason = LauncherLaunch.PreparationReason(e, false, false);
                    else configReason = "游戏启动配置缺失或超出安全读取上限，请核对游戏目录。";
                    configOk = configReason == "";
                }
                catch { configReason = "游戏启动配置无法安全读取，请核对游戏目录与 JSON。"; }
            }
            else configReason = "检查路径不安全，未读取启动配置。";
            items.Add(Item("launch-config", configOk ? "ok" : "error", "游戏与启动配置", configOk ? "游戏启动文件和参数正常。" : configReason, "components"));
            string guardMessage = "启动参数无法核实，请检查当前游戏配置。";
            // The guard runs only when paths are safe, the config is valid and nothing awaits
            // recovery. Its failure text is sanitized and capped at 512 characters.
            if (pathsSafe && configOk && !recoveryPending) { try { e.GuardLaunch(); guardOk = true; } catch (Exception ex) { guardMessage = LauncherJournal.Sanitize(ex.Message); if (guardMessage.Length > 512) guardMessage = guardMessage.Substring(0, 512); } }
            // When the guard was skipped because of config or recovery, the item is a warning that
            // points to the earlier problem; an actual guard failure or unsafe paths give an
            // error.
            items.Add(Item("launch-guard", guardOk ? "ok" : pathsSafe && (!configOk || recoveryPending) ? "warning" : "error", "旧启动参数与 Steam 检查", guardOk ? "当前启动配置检查通过。" : recoveryPending ? "请完成待恢复会话后重新检查启动参数。" : pathsSafe && !configOk ? "请先修复游戏启动配置，再检查启动参数。" : guardMessage, "maintenance"));
            bool modsResolved = false;
            if (pathsSafe)
            {
                try
                {
                    // The mods file may be at most 1 MiB and is charged against the shared budget.
                    var modBytes = budget.Read(e.Mods, 1024 * 1024);
                    string[] ids = ModConfigurations.ValidatePreflightMods(SaveProfiles.DefaultMods(modBytes));
                    // Keeps the full header list before any server filtering, for the re-sort
                    // check further down.
                    string[] headerIds = ids;
                    var storedMods = SaveProfiles.ReplaceDefaultMods(modBytes, ids);
                    if (targetKind == "server")
                    {
                        string[] retained = LaunchProfiles.Retained(e, budget);
                        // Falls back to the regenerated bytes when the mods file is missing. The
                        // strict decoder throws on invalid UTF-8, which lands in the catch below.
                        LaunchProfiles.BuildDefault(new UTF8Encoding(false, true).GetString(modBytes ?? storedMods).TrimStart('\uFEFF'), "server", retained);
                        // Narrows to retained mods, comparing ids after stripping leading
                        // backslashes.
                        ids = ids.Where(id => retained.Contains(id.TrimStart('\\'))).ToArray();
                        // The deferred check rereads the retained list during Validate and
                        // compares it in order with what was used here.
                        budget.Expect(delegate { if (!LaunchProfiles.Retained(e).SequenceEqual(retained)) throw new IOException("服务器保留模组在检查期间改变，请重新启动。"); });
                    }
                    var addonObservations = new List<string>();
                    // Saved-profile mods are only loaded for a save target that has an id;
                    // otherwise saved stays null.
                    string[] saved = targetKind == "save" && targetId != null ? SaveProfiles.LaunchMods(e, targetId, budget) : null;
                    var saveCatalog = SaveProfiles.PreflightEntries(e, ids.Concat(saved ?? new string[0]).ToArray(), addonObservations, budget);
                    ModConfigurations.SortResult result = ModConfigurations.SortPreflight(e, ids, budget, saveCatalog, addonObservations);
                    // Violations from the saved profile are merged into errors, so they block
                    // launch rather than only being listed.
                    if (saved != null) { ModConfigurations.SortResult storedResult = ModConfigurations.SortSavedPreflight(e, saved, saveCatalog, addonObservations); result.errors = result.errors.Concat(storedResult.errors).Concat(storedResult.violations).ToArray(); result.warnings = result.warnings.Concat(storedResult.warnings).Distinct(StringComparer.Ordinal).ToArray(); }
                    // These two metadata warnings are dropped and never lower the mods status.
                    result.warnings = result.warnings.Where(w => w != "作者元数据超过显示限制；目录保留有界原文摘要。" && w != "封面路径无效。").ToArray();
                    bool modError = result.errors.Length > 0 || result.changed;
                    // Errors block auto-sort; an order change with no errors is offered as
                    // repairable.
                    bool repairableSort = result.errors.Length == 0 && result.changed;
                    // For servers, the full header list is sorted again after selection, and
                    // auto-sort is offered only if that also shows a pure order change.
                    if (repairableSort && targetKind == "server") { saveCatalog.Select(headerIds); var serverResult = ModConfigurations.SortPreflight(e, headerIds, budget, saveCatalog, addonObservations); repairableSort = serverResult.errors.Length == 0 && serverResult.changed; }
                    string detail = result.errors.Length > 0 ? "本次启动模组存在缺失、依赖或冲突问题，请按下列详情核对。" : result.changed ? "本次启动模组加载顺序与作者声明不一致，请按下列详情排序后继续启动。" : result.warnings.Length > 0 ? "部分模组信息读取不完整，请查看下方详情。" : targetKind == "server" ? "客户端组件检查通过，将使用服务器模组清单连接。" : "已知本地来源的默认模组依赖与加载顺序通过。";
                    items.Add(Item("mods", modError ? "error" : result.warnings.Length > 0 ? "warning" : "ok", targetKind == "server" ? "服务器保留模组依赖与顺序" : "默认模组依赖与顺序", detail, "mods", result.errors.Concat(result.violations).Concat(result.warnings).ToArray(), repairableSort));
                    modsResolved = true;
                }
                catch (Exception ex) { items.Add(Item("mods", "error", "默认模组依赖与顺序", "默认模组清单或已知来源无法安全读取，请在模组配置页核对。", "mods", new[] { ex.Message })); modsResolved = true; }
            }
            if (!modsResolved) items.Add(Item("mods", "error", "默认模组依赖与顺序", "默认模组清单或已知来源无法安全读取，请在模组配置页核对。", "mods"));

            // Java approvals are queried only when every earlier gate passed; otherwise ja stays
            // null and the item shows a warning.
            JavaApprovals.PreflightApprovals ja = pathsSafe && configOk != false && guardOk != false && recoveryPending == false && modsResolved != false ? JavaApprovals.CheckForPreflight(e) : null;
            items.Add(Item("java-approvals", ja != null && ja.supported && ja.pending == 0 && ja.denied == 0 ? "ok" : "warning", "当前 Java 文件授权", ja == null || !ja.supported ? "请打开 Java 授权页查看文件授权状态。" : ja.pending > 0 ? "有 Java 文件等待授权，请打开授权页处理。" : ja.denied > 0 ? "当前 Java 文件有明确拒绝的项目，相关模组可能不加载；请在授权页核对。" : "当前 Java 文件授权已处理。", "java"));
            string memoryStatus = "warning", memoryMessage = "未读取到启动内存，请打开内存设置。";
            // Checks against the recommended maximum come before available memory. A heap within
            // both limits is the only ok case, and any read failure leaves a warning.
            if (pathsSafe && configOk) try { int heap = LauncherMaintenance.ReadHeapGiB(e); var memory = LauncherMaintenance.MemoryInfo(); if (heap > memory.MaximumHeapGiB) memoryMessage = "配置的堆内存超过按总物理内存计算的建议上限，请为系统保留至少 4 GiB 或 25%。"; else if (heap > memory.AvailableGiB) memoryMessage = "当前可用物理内存低于配置堆上限；请关闭其他程序后核对，未修改堆或分页文件。"; else { memoryStatus = "ok"; memoryMessage = "启动内存在建议范围内。"; } } catch { memoryMessage = "未读取到 Xmx 或系统内存信息，请打开内存设置。"; }
            items.Add(Item("memory", memoryStatus, "堆内存建议", memoryMessage, "memory"));
            // Warnings never block launch. The report message is the first error item's message.
            bool ok = items.All(i => i.status != "error");
            return new LaunchPreflightReport { canLaunch = ok, checkedUtc = DateTime.UtcNow.ToString("o"), items = items.ToArray(), Evidence = budget.Evidence, message = ok ? "启动检查通过。" : items.First(i => i.status == "error").message };
        }
    }

    internal sealed class GameLaunchOutcome { public string message; public string stage; public string warning; public LaunchPreflightReport preflight; public GameStartupPending startup; }
    internal sealed class ProfileLaunchRequest
    {
        public string Kind, Id, Mode, Save, Host, Username, UserPassword, ServerPassword;
        public int Port;
        public bool UseSteamRelay;
        /// <summary>
        /// Internal fields that are not assigned or called in this file.
        /// </summary>
        internal string StartupSessionId;
        internal Action ValidateBeforeStage;
        internal Action<string, long> Timing;
    }

    /// <summary>
    /// Pairs a process id with a birth value, alongside state, token and per-file strings; this
    /// file only declares the fields.
    /// </summary>
    internal sealed class ProfileSessionRecord { public string Game, User, Original, AppliedHash, CreatedUtc, State, Token, Nonce, CaptureEndpoint, CaptureRevision, Kind; public int Pid; public long Birth; public Dictionary<string, string> Files = new Dictionary<string, string>(); }
}
