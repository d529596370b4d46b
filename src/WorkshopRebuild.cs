/*
 * Rebuilds the Steam Workshop cache for app 108600. It snapshots the account's subscriptions
 * through the game's own steam_api64.dll and checks disk space. It then writes a pending marker,
 * deletes every numeric item folder under the workshop content directory, has a fetch delegate
 * download the subscribed items again, and verifies them. Start runs the current executable as a
 * child process with --launcher-workshop-rebuild and the game, user and data paths. It reads the
 * child's stdout as JSON lines in the format Run writes ("progress", then "complete") and turns
 * them into callbacks. The pending marker is deleted only after every subscribed folder is
 * confirmed, so a leftover marker makes Start fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX {
    internal static class LauncherWorkshopRebuild {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll")] private static extern IntPtr GetProcAddress(IntPtr dll, string name);
        [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr dll);
        /// <summary>
        /// Resolves an export and wraps it as delegate T. A missing export throws before anything
        /// is deleted, so callers use this both to look up a function and to check that it exists.
        /// </summary>
        private static T Function<T>(IntPtr dll, string name) where T : class {
            IntPtr p = GetProcAddress(dll, name);
            if (p == IntPtr.Zero) throw new Exception("Steam API 缺少订阅枚举能力：" + name + "；未清理任何工坊文件。");
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }
        /// <summary>
        /// Accepts the game folder only if its parent is named "common" and its grandparent is
        /// named "steamapps". e.Workshop must also equal steamapps\workshop\content\108600 under
        /// that same folder, compared case-insensitively as full paths. Example: game
        /// D:\S\steamapps\common\X requires workshop D:\S\steamapps\workshop\content\108600.
        /// </summary>
        private static void RequireGame(Engine e) {
            LauncherMaintenance.NoReparse(e.Game);
            string steamApps = Path.GetDirectoryName(e.Game); string root = Path.GetDirectoryName(steamApps);
            if (!GameDiscovery.IsGameFolder(e.Game) || !String.Equals(Path.GetFileName(steamApps), "common", StringComparison.OrdinalIgnoreCase) || !String.Equals(Path.GetFileName(root), "steamapps", StringComparison.OrdinalIgnoreCase) || !String.Equals(e.Workshop, Path.GetFullPath(Path.Combine(root, "workshop", "content", "108600")), StringComparison.OrdinalIgnoreCase)) throw new Exception("工坊重建必须使用 Steam steamapps/common 内的有效游戏安装；未清理文件。");
        }
        /// <summary>
        /// Tries the SteamUser accessors from v023 down to v019 and keeps the first that returns a
        /// non-null interface. It then requires BLoggedOn to be true. Subscriptions calls this
        /// again after enumeration, so a logoff during the reads fails the snapshot.
        /// </summary>
        private static void RequireOnline(IntPtr dll) {
            IntPtr user = IntPtr.Zero;
            for (int version = 23; version >= 19; version--) { IntPtr p = GetProcAddress(dll, "SteamAPI_SteamUser_v" + version.ToString("D3")); if (p != IntPtr.Zero) { user = ((Interface)Marshal.GetDelegateForFunctionPointer(p, typeof(Interface)))(); if (user != IntPtr.Zero) break; } }
            if (user == IntPtr.Zero || !Function<LoggedOn>(dll, "SteamAPI_ISteamUser_BLoggedOn").Invoke(user)) throw new Exception("需要 Steam 在线登录并连接服务后读取完整订阅；未清理文件。");
        }
        /// <summary>
        /// RequiredBytes is the summed per-item size estimate that Capacity checks against free
        /// space.
        /// </summary>
        private sealed class Snapshot { public ulong[] Ids; public ulong RequiredBytes; }
        /// <summary>
        /// These delegates match the flat cdecl exports. I1 marshals a one-byte C++ bool; the
        /// default four-byte BOOL marshalling would read the wrong width.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool Init();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Shutdown();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr Interface();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint AppId(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs (UnmanagedType.I1)] private delegate bool LoggedOn(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint Count(IntPtr self, [MarshalAs(UnmanagedType.I1)] bool includeLocallyDisabled);
        /// <summary>
        /// SizeParamIndex=2 tells the marshaler that the count argument gives the length of the ids
        /// array.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint Items(IntPtr self, [Out][MarshalAs(UnmanagedType.LPArray, SizeParamIndex=2)] ulong[] ids, uint count, [MarshalAs(UnmanagedType.I1)] bool includeLocallyDisabled);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool InstallInfo(IntPtr self, ulong id, out ulong size, StringBuilder folder, uint capacity, out uint time);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool DownloadInfo(IntPtr self, ulong id, out ulong done, out ulong total);
        /// <summary>
        /// Sets SteamAppId and SteamGameId before Init so the API binds to app 108600. The finally
        /// calls Shutdown only if Init succeeded, restores both variables (a previous null removes
        /// them again), and frees the library on every path.
        /// </summary>
        private static Snapshot Subscriptions(Engine e) {
            e.GuardMaintenance(); RequireGame(e);
            string dllPath = Path.Combine(e.Game, "steam_api64.dll"); LauncherMaintenance.NoReparse(dllPath);
            if (!Environment.Is64BitProcess || !File.Exists(dllPath)) throw new Exception("工坊重建需要游戏自带的 64 位 Steam API。");
            IntPtr dll = LoadLibraryEx(dllPath, IntPtr.Zero, 0x1100); if (dll == IntPtr.Zero) throw new Exception("无法加载 Steam API；未清理文件。");
            bool initialized = false; Shutdown shutdown = null; string previousAppId = Environment.GetEnvironmentVariable("SteamAppId"); string previousGameId = Environment.GetEnvironmentVariable("SteamGameId");
            try {
                Environment.SetEnvironmentVariable("SteamAppId", "108600"); Environment.SetEnvironmentVariable("SteamGameId", "108600");
                shutdown = Function<Shutdown>(dll, "SteamAPI_Shutdown");
                // Uses SteamAPI_Init when it is exported and falls back to SteamAPI_InitSafe only
                // when it is not.
                var init = Function<Init>(dll, GetProcAddress(dll, "SteamAPI_Init") == IntPtr.Zero ? "SteamAPI_InitSafe" : "SteamAPI_Init");
                if (!init.Invoke()) throw new Exception("Steam 初始化失败；请登录拥有该游戏的账号。未清理文件。"); initialized = true;
                RequireOnline(dll);
                var utils = Function<Interface>(dll, "SteamAPI_SteamUtils_v010").Invoke();
                // Rejects the session unless Steam reports the running app as 108600, so the
                // enumeration cannot read another app's subscriptions.
                if (utils == IntPtr.Zero || Function<AppId>(dll, "SteamAPI_ISteamUtils_GetAppID").Invoke(utils) != 108600) throw new Exception("Steam 当前应用身份不是 App108600；未清理文件。");
                var ugc = Function<Interface>(dll, "SteamAPI_SteamUGC_v021").Invoke();
                if (ugc == IntPtr.Zero) throw new Exception("需要 Steam UGC v021 以确认完整订阅枚举 ABI；未清理文件。");
                // Only two of these exports are called here. The rest are checked so the snapshot
                // fails now, before any deletion, if the download path would lack them.
                foreach (string export in new[] { "SteamAPI_ISteamUGC_DownloadItem", "SteamAPI_ISteamUGC_GetItemDownloadInfo", "SteamAPI_ISteamUGC_GetItemInstallInfo", "SteamAPI_ManualDispatch_Init", "SteamAPI_GetHSteamPipe", "SteamAPI_ManualDispatch_RunFrame", "SteamAPI_ManualDispatch_GetNextCallback", "SteamAPI_ManualDispatch_FreeLastCallback", "SteamAPI_ISteamUGC_GetItemState", "SteamAPI_ISteamUGC_SubscribeItem", "SteamAPI_ISteamUtils_IsAPICallCompleted", "SteamAPI_ISteamUtils_GetAPICallResult" }) if (GetProcAddress(dll, export) == IntPtr.Zero) throw new Exception("Steam 下载接口不可用：" + export + "；未清理文件。");
                var count = Function<Count>(dll, "SteamAPI_ISteamUGC_GetNumSubscribedItems"); var items = Function<Items>(dll, "SteamAPI_ISteamUGC_GetSubscribedItems");
                // Caps the count at 100000 before it sizes the arrays.
                uint n = count.Invoke(ugc, true); if (n > 100000) throw new Exception("订阅数量异常；未清理文件。");
                // Passing n == 0 to the API is skipped, and got stays 0.
                ulong[] ids = new ulong[n]; uint got = n == 0 ? 0 : items.Invoke(ugc, ids, n, true);
                ulong[] ids2 = new ulong[n]; uint got2 = n == 0 ? 0 : items.Invoke(ugc, ids2, n, true);
                // The list is read twice and the count three times. Any difference in length or
                // contents, any zero id, or any duplicate is treated as the list still changing.
                // Example: n=3 but the second read returns 2, so got2 != n and the snapshot
                // throws.
                if (got != n || got2 != n || count.Invoke(ugc, true) != n || !ids.OrderBy(id => id).SequenceEqual(ids2.OrderBy(id => id)) || ids.Any(id => id == 0) || ids.Distinct().Count() != ids.Length) throw new Exception("Steam 订阅列表发生变化或不完整；请重试。未清理文件。");
                ulong required = 0; var info = Function<InstallInfo>(dll, "SteamAPI_ISteamUGC_GetItemInstallInfo"); var download = Function<DownloadInfo>(dll, "SteamAPI_ISteamUGC_GetItemDownloadInfo");
                // The estimate is the larger of the installed size and the download total. For
                // example, not installed (0) with a download total of 50 MB gives 50 MB, and both
                // zero throws. checked turns an overflowing sum into an OverflowException.
                foreach (ulong id in ids) { ulong size = 0, done = 0, total = 0; uint t; bool hasInstall = info.Invoke(ugc, id, out size, new StringBuilder(4096), 4096, out t); bool hasDownload = download.Invoke(ugc, id, out done, out total); ulong estimate = Math.Max(hasInstall ? size : 0, hasDownload ? total : 0); if (estimate == 0) throw new Exception("无法预估订阅条目 " + id + " 的下载大小；请先在 Steam 下载完成后重试。未清理文件。"); checked { required += estimate; } }
                RequireOnline(dll);
                return new Snapshot { Ids = ids, RequiredBytes = required };
            } finally { if (initialized && shutdown != null) shutdown(); Environment.SetEnvironmentVariable("SteamAppId", previousAppId); Environment.SetEnvironmentVariable("SteamGameId", previousGameId); FreeLibrary(dll); }
        }
        /// <summary>
        /// Prints one JSON line and returns 0, or writes the message to stderr and returns 1.
        /// steamApiLoaded reports whether the module is still mapped after FreeLibrary.
        /// </summary>
        public static int RunSnapshot(string game, string user, string data) {
            try { Snapshot snapshot = Subscriptions(new Engine(game, user, data, false)); Console.WriteLine(new JavaScriptSerializer().Serialize(new { kind = "snapshot", appId = 108600, subscribed = snapshot.Ids, requiredBytes = snapshot.RequiredBytes, steamApiLoaded = Process.GetCurrentProcess().Modules.Cast<ProcessModule>().Any(m => m.ModuleName.Equals("steam_api64.dll", StringComparison.OrdinalIgnoreCase)) })); return 0; } catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
        }
        /// <summary>
        /// Runs NoReparse on the root and on every file, then recurses depth-first into each
        /// subdirectory. The first path it rejects aborts the whole walk.
        /// </summary>
        private static void ValidateTree(string root) {
            LauncherMaintenance.NoReparse(root);
            foreach (string file in Directory.GetFiles(root)) LauncherMaintenance.NoReparse(file);
            foreach (string directory in Directory.GetDirectories(root)) ValidateTree(directory);
        }
        /// <summary>
        /// A missing workshop folder yields no targets. A loose file at the root, or a folder whose
        /// name is not a positive decimal without leading zeros that fits in ulong, aborts before
        /// anything is deleted. Example: "0123" fails the regex, and "99999999999999999999" fails
        /// TryParse.
        /// </summary>
        private static string[] Targets(Engine e) {
            string workshop = e.Workshop; LauncherMaintenance.NoReparse(workshop);
            if (!Directory.Exists(workshop)) return new string[0];
            if (Directory.GetFiles(workshop).Length > 0) throw new Exception("App108600 根目录有未知文件；未清理工坊。");
            string[] directories = Directory.GetDirectories(workshop);
            foreach (string d in directories) { ulong id; if (!Regex.IsMatch(Path.GetFileName(d), @"^[1-9][0-9]*$") || !ulong.TryParse(Path.GetFileName(d), out id)) throw new Exception("工坊目录包含未知名称：" + d + "；未清理。"); ValidateTree(d); }
            return directories;
        }
        /// <summary>
        /// Deletes children first, then the files, then the now-empty directory non-recursively.
        /// Cancellation, the maintenance guard and NoReparse are checked before every delete, so a
        /// stop can leave a partly deleted tree that the pending marker still records.
        /// </summary>
        private static void DeleteTree(Engine e, string dir, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested(); e.GuardMaintenance(); LauncherMaintenance.NoReparse(dir);
            foreach (string d in Directory.GetDirectories(dir)) DeleteTree(e, d, cancel);
            foreach (string f in Directory.GetFiles(dir)) { cancel.ThrowIfCancellationRequested(); e.GuardMaintenance(); LauncherMaintenance.NoReparse(f); File.Delete(f); }
            cancel.ThrowIfCancellationRequested(); e.GuardMaintenance(); LauncherMaintenance.NoReparse(dir); Directory.Delete(dir, false);
        }
        /// <summary>
        /// The order matters: validate, list targets, write the marker, delete, fetch, verify, then
        /// remove the marker. Any throw after the marker is written leaves it in place.
        /// </summary>
        internal static string Apply(Engine e, ulong[] subscribed, Action<ulong[], Action<int,string>, CancellationToken> fetch, Action<int,string> progress, CancellationToken cancel) {
            e.GuardMaintenance(); cancel.ThrowIfCancellationRequested();
            if (subscribed == null || fetch == null || subscribed.Any(id => id == 0) || subscribed.Distinct().Count() != subscribed.Length) throw new Exception("需要完整的 Steam 订阅快照和官方下载器；未清理工坊。");
            RequireGame(e); string[] targets = Targets(e);
            // An empty subscription list alongside existing cache folders is refused, because an
            // empty list cannot be told apart from one that has not fully loaded.
            if (subscribed.Length == 0 && targets.Length > 0) throw new Exception("订阅列表为空但存在工坊缓存；无法确认 Steam 已加载完整订阅，未清理文件。");
            LauncherMaintenance.NoReparse(e.Data); Directory.CreateDirectory(e.Data); string pending = Path.Combine(e.Data, "workshop-rebuild.pending"); LauncherMaintenance.NoReparse(pending);
            string temp = pending + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The marker lists the folders about to be deleted. It is written to a unique temp
            // file and then replaced or moved, so the pending file is either absent, the previous
            // one, or complete. The finally removes the temp file if the move failed.
            try { File.WriteAllText(temp, new JavaScriptSerializer().Serialize(new { game = e.Game, appId = 108600, subscribed, deletedDirectories = targets, createdUtc = DateTime.UtcNow.ToString("o") }), new UTF8Encoding(false)); if (File.Exists(pending)) File.Replace(temp, pending, null); else File.Move(temp, pending); } finally { if (File.Exists(temp)) File.Delete(temp); }
            if (progress != null) progress(0, "已确认 " + subscribed.Length + " 项订阅；清理 App108600 缓存");
            foreach (string dir in targets) DeleteTree(e, dir, cancel);
            cancel.ThrowIfCancellationRequested();
            // With no subscriptions, fetch is skipped and the verification loop below has nothing
            // to check.
            if (subscribed.Length > 0) fetch(subscribed, progress, cancel);
            // Each subscribed id needs its own folder under the workshop containing at least one
            // file at any depth. Otherwise this throws and the marker stays.
            foreach (ulong id in subscribed) { string dir = Path.Combine(e.Workshop, id.ToString()); LauncherMaintenance.NoReparse(dir); if (!Directory.Exists(dir)) throw new Exception("工坊重建缺少安装目录：" + id); ValidateTree(dir); if (!Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any()) throw new Exception("工坊重建未确认安装文件：" + id + "；失败标记保留，启动已阻止。"); }
            cancel.ThrowIfCancellationRequested(); e.GuardMaintenance(); LauncherMaintenance.NoReparse(pending); File.Delete(pending);
            if (progress != null) progress(100, "全部订阅已重新下载并确认文件");
            return "已重建 App108600 的工坊缓存并重新下载 " + subscribed.Length + " 项订阅；未取消任何订阅，保留工坊清单和其他游戏。";
        }
        /// <summary>
        /// The preflight runs before Apply, so a capacity failure throws before the marker is
        /// written or anything is removed.
        /// </summary>
        internal static string PreflightAndApply(Engine e, ulong[] subscribed, Action preflight, Action<ulong[], Action<int,string>, CancellationToken> fetch, Action<int,string> progress, CancellationToken cancel) { cancel.ThrowIfCancellationRequested(); if (preflight == null) throw new Exception("缺少工坊容量与 SDK 预检查。"); preflight(); return Apply(e, subscribed, fetch, progress, cancel); }
        /// <summary>
        /// Space that will be freed is counted as available. The check requires free + reclaim
        /// &gt;= required + max(1 GiB, required/10). Example: required 20 GiB gives a 2 GiB
        /// reserve, so 22 GiB is needed. Required 4 GiB gives a 1 GiB reserve, so 5 GiB is needed.
        /// </summary>
        private static void Capacity(Engine e, ulong required) {
            RequireGame(e); string[] targets = Targets(e); ulong reclaim = 0;
            foreach (string dir in targets) foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)) { LauncherMaintenance.NoReparse(f); checked { reclaim += (ulong)new FileInfo(f).Length; } }
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(e.Workshop)); checked { ulong afterDelete = (ulong)drive.AvailableFreeSpace + reclaim; ulong reserve = Math.Max(1024UL * 1024 * 1024, required / 10); if (afterDelete < required + reserve) throw new Exception("工坊重建空间不足；需容纳预估下载量并保留至少 1 GiB / 10% 余量。未清理文件。"); }
        }
        /// <summary>
        /// Takes a snapshot, then runs PreflightAndApply with a capacity preflight and a
        /// SteamWorkshop.Fetch downloader. Each progress update is flushed at once so the parent
        /// can read it while the rebuild runs. It returns 0 after printing "complete", or 1 with
        /// the message on stderr.
        /// </summary>
        public static int Run(string game, string user, string data) {
            var json = new JavaScriptSerializer();
            try {
                Engine e = new Engine(game, user, data, false); Snapshot snapshot = Subscriptions(e);
                string result = PreflightAndApply(e, snapshot.Ids, () => Capacity(e, snapshot.RequiredBytes), (requested, progress, c) => {
                    Dictionary<ulong,string> paths = SteamWorkshop.Fetch(game, requested, progress, c, 420, false, true);
                    // Each requested id must come back with a path equal to <workshop>\<id>,
                    // ignoring case and trailing backslashes. A download reported anywhere else
                    // fails the rebuild.
                    foreach (ulong id in requested) { string expected = Path.Combine(e.Workshop, id.ToString()); if (!paths.ContainsKey(id) || !String.Equals(Path.GetFullPath(paths[id]).TrimEnd('\\'), Path.GetFullPath(expected).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new Exception("Steam 返回的工坊路径不属于 App108600：" + id); }
                }, (value, text) => { Console.WriteLine(json.Serialize(new { kind = "progress", value = value, text = text })); Console.Out.Flush(); }, CancellationToken.None);
                Console.WriteLine(json.Serialize(new { kind = "complete", text = result }));
                return 0;
            } catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
        }
        public static string Start(Engine e, Action<int,string> progress, CancellationToken cancel) {
            e.GuardMaintenance(); cancel.ThrowIfCancellationRequested(); RequireGame(e);
            LauncherMaintenance.NoReparse(e.Data); LauncherMaintenance.NoReparse(e.Workshop);
            // Under Mono the assembly path is launched; otherwise the main module path is used.
            // Trailing backslashes are trimmed because a backslash before a closing quote would
            // escape it in Windows argument parsing.
            var startInfo = new ProcessStartInfo(Type.GetType("Mono.Runtime") != null ? typeof(LauncherWorkshopRebuild).Assembly.Location : Process.GetCurrentProcess().MainModule.FileName, "--launcher-workshop-rebuild \"" + e.Game.TrimEnd('\\') + "\" \"" + Path.GetFullPath(e.User).TrimEnd('\\') + "\" \"" + Path.GetFullPath(e.Data).TrimEnd('\\') + "\"");
            startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true; startInfo.RedirectStandardOutput = true; startInfo.RedirectStandardError = true; startInfo.StandardOutputEncoding = Encoding.UTF8; startInfo.StandardErrorEncoding = Encoding.UTF8;
            using (var process = new Process { StartInfo = startInfo }) {
                string complete = null; string protocolError = null;
                var errors = new StringBuilder(); var sync = new object();
                // Each stdout line is parsed as a JSON object. Progress messages are forwarded on
                // the reader thread and complete is stored under the lock. A line that fails to
                // parse is recorded as protocolError, which fails the run even if the exit code is
                // 0.
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs args) { if (args.Data == null) return; try { Dictionary<string,object> message = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(args.Data); if (Convert.ToString(message["kind"]) == "progress") { if (progress != null) progress(Convert.ToInt32(message["value"]), Convert.ToString(message["text"])); } else if (Convert.ToString(message["kind"]) == "complete") lock (sync) complete = Convert.ToString(message["text"]); } catch (Exception exception) { lock (sync) protocolError = exception.Message; } };
                // Stops appending stderr once the buffer reaches 65536 characters.
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args) { if (args.Data == null) return; lock (sync) if (errors.Length < 65536) errors.AppendLine(args.Data); };
                // Output reading must begin right after Start so the child does not block on full
                // pipes.
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                try {
                    while (!process.WaitForExit(100)) cancel.ThrowIfCancellationRequested();
                    // The parameterless wait also waits for the asynchronous output handlers to
                    // drain, so complete and protocolError are final below.
                    process.WaitForExit();
                } catch { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } throw; }
                // Success requires exit code 0, a complete message, and no protocol error.
                // Otherwise the captured stderr is included in the exception.
                if (process.ExitCode != 0 || complete == null || protocolError != null) throw new Exception("工坊重建未完成；保留失败标记。\r\n" + errors + protocolError);
                // A marker still present means Apply did not reach its final delete, so this is
                // treated as a failure.
                if (File.Exists(Path.Combine(e.Data, "workshop-rebuild.pending"))) throw new Exception("工坊重建仍有待处理标记；禁止启动。");
                return complete;
            }
        }
    }
}
