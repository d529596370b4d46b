/*
 * Routes named actions, each with a loosely typed payload dictionary, to game, mod, save, version
 * and network services that all act on one Engine built for the selected game install. Execute is
 * the single entry point. It handles startup control, log analysis, feedback, workshop
 * preparation, diagnostics and network reads first, and none of those take the busy slot. Every
 * other action runs one at a time under the busy flag with a fresh cancellation source, through
 * Dispatch or DispatchLibrary. Two locks share the state: gate guards the busy, network, progress
 * and service fields, and startupGate guards the single StartupAttempt. That attempt moves from
 * preflight or yielded to committed, then submitted, then observed, timeout or cancelled.
 * Read-then-save flows hand out file-hash stamps, and a later save must return them unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX {
    /// <summary>
    /// Holds one Engine at a time and rebuilds it through SetEngine whenever the game path or
    /// version changes. Disposal cancels outstanding local and network work and releases the
    /// per-engine services.
    /// </summary>
    internal sealed class ModernController : IDisposable {
        /// <summary>
        /// Builds the static action sets once. Execute consults NativeNetworkReads before the busy
        /// path. NativeReads marks busy-path actions that are not local mutations: they keep
        /// localMutationBusy false, open no journal task, skip the pending play-profile guard and
        /// do not invalidate DisplayCache.
        /// </summary>
        static ModernController() {
            // Execute sends members of this set to ExecuteNetwork before it reaches the busy path,
            // so membership in NativeReads as well does not change how Execute runs them.
            // recommendedServers and recommendedQuery are also LibraryActions, so
            // ValidateLibraryPayload checks their payload before they arrive here.
            NativeNetworkReads = new HashSet<string>(new[] { "steamConnection", "steamSubscriptions", "steamSearch", "steamDetails", "serverHall", "serverQuery", "updatesGet", "recommendedServers", "recommendedQuery" }, StringComparer.Ordinal);
            // Any action missing from this set counts as a mutation in Execute. It sets
            // localMutationBusy, which makes ExecuteNetwork refuse new reads until the action
            // finishes.
            NativeReads = new HashSet<string>(new[] { "startupBegin", "startupCancel", "startupYield", "startupResume", "startupStatus", "playProfiles", "playProfilePreview", "playProfileExport", "launchPreflight", "buddyPreview", "status", "memoryGet", "settingsGet", "shadersGet", "help", "logs", "reticleGet", "savesList", "modCatalog", "saveGet", "serverList", "modCover", "javaList", "updatesGet", "modProfiles", "modProfileGet", "modSort", "saveThumb", "serverThumb", "taskGet", "playtimeGet", "serverFavorites", "steamConnection", "steamSubscriptions", "steamSearch", "steamDetails", "serverHall" }, StringComparer.Ordinal);
            // Execute validates each of these with ValidateLibraryPayload before routing, and
            // Dispatch hands all of them to DispatchLibrary.
            LibraryActions = new HashSet<string>(new[] { "versionList", "versionSelect", "versionImport", "versionPreserve", "versionInstallBegin", "versionInstallState", "versionInstallComplete", "versionInstallCancel", "versionOpenSteam", "recommendedServers", "recommendedQuery", "recommendedAdmin", "backupInventory", "backupList", "backupCreate", "backupRestore", "backupDelete", "backupSettings", "backupSettingsSave", "houseCatalogList", "forceTakeoverPreview", "forceTakeoverApply", "forceTakeoverRecovery", "forceTakeoverRecover", "houseTransferPreview", "houseTransferApply", "javaComponentsList", "javaComponentsPreview", "javaComponentsApply", "javaComponentsRecovery", "javaComponentsRecover", "javaComponentsInspectDownloaded", "worldEditRecovery", "worldEditRecover" }, StringComparer.Ordinal);
            // These are the read-only library actions. They are merged into NativeReads below, so
            // they do not block network reads or write journal tasks.
            LibraryReads = new[] { "versionList", "versionInstallState", "backupInventory", "backupList", "backupSettings", "houseCatalogList", "forceTakeoverPreview", "forceTakeoverRecovery", "houseTransferPreview", "javaComponentsList", "javaComponentsPreview", "javaComponentsRecovery", "javaComponentsInspectDownloaded", "worldEditRecovery" };
            foreach (string read in LibraryReads) {
                NativeReads.Add(read);
            }
            // These read-only actions are added separately. A HashSet ignores order and
            // duplicates, so adding them here has the same effect as listing them above.
            NativeReads.Add("logAnalysisStatus");
            NativeReads.Add("logAnalysisLocal");
            NativeReads.Add("logAnalysisCancel");
            NativeReads.Add("gameDiagnostics");
            NativeReads.Add("loadingOptions");
            NativeReads.Add("gameProcesses");
            NativeReads.Add("saveDeletePreview");
            NativeReads.Add("serverWorkshopGet");
            NativeReads.Add("serverWorkshopStatus");
        }

        /// <summary>
        /// Execute handles every action accepted here inside the gate lock without taking the busy
        /// slot. Status, cancel and get return early; import and prepare also require confirmation.
        /// </summary>
        internal static bool ServerWorkshopAction(string action) {
            return new[] { "serverWorkshopGet", "serverWorkshopImport", "serverWorkshopPrepare", "serverWorkshopStatus", "serverWorkshopCancel" }.Contains(action);
        }

        /// <summary>
        /// Passes null for every injectable hook, so the last constructor installs the defaults:
        /// Download for workshop fetches, the built-in network router, no buddy environment and no
        /// recycle handler.
        /// </summary>
        public ModernController(string game, string user, string data, bool test = false) : this(game, user, data, test, null) { }

        /// <summary>
        /// Each overload in this chain adds one more injectable dependency and forwards null for
        /// the rest. Only the final constructor does any work.
        /// </summary>
        internal ModernController(string game, string user, string data, bool test,
            Func<Engine, ulong[], Action<int, string>, CancellationToken, bool, Dictionary<ulong, string>> download) : this(game, user, data, test, download, null) { }

        internal ModernController(string game, string user, string data, bool test,
            Func<Engine, ulong[], Action<int, string>, CancellationToken, bool, Dictionary<ulong, string>> download,
            Func<Engine, string, Dictionary<string, object>, Action<int, string>, CancellationToken, Action<object>, object> network) : this(game, user, data, test, download, network, null) { }

        internal ModernController(string game, string user, string data, bool test,
            Func<Engine, ulong[], Action<int, string>, CancellationToken, bool, Dictionary<ulong, string>> download,
            Func<Engine, string, Dictionary<string, object>, Action<int, string>, CancellationToken, Action<object>, object> network,
            BuddyTakeoverEnvironment buddy) : this(game, user, data, test, download, network, buddy, null) { }

        /// <summary>
        /// Sets up the paths, the journal and the two fetch hooks, then selects the game version. A
        /// null download or network hook falls back to the built-in implementation.
        /// </summary>
        internal ModernController(string game, string user, string data, bool test,
            Func<Engine, ulong[], Action<int, string>, CancellationToken, bool, Dictionary<ulong, string>> download,
            Func<Engine, string, Dictionary<string, object>, Action<int, string>, CancellationToken, Action<object>, object> network,
            BuddyTakeoverEnvironment buddy, Action<string> recycle) {
            // The user and data paths are made absolute once, so every later Path.Combine and
            // reparse check works on stable full paths.
            this.user = Path.GetFullPath(user);
            this.data = Path.GetFullPath(data);
            this.test = test;
            buddyEnvironment = buddy;
            recycleSave = recycle;
            journal = new LauncherJournal(this.data);
            // fetch is the hook used by Fetch for workshop item downloads; tests can replace it
            // through the constructor.
            fetch = download ?? Download;
            // The default router serves the recommended-server reads, server queries and update
            // checks locally and sends every other action to SteamLauncherServices.Execute.
            // servers is read when the lambda runs, so a query always uses the ServerProfiles of
            // the current engine, even after SetEngine replaces it.
            networkFetch = network ?? (Func<Engine, string, Dictionary<string, object>, Action<int, string>, CancellationToken, Action<object>, object>)((Engine e, string action, Dictionary<string, object> p, Action<int, string> progress, CancellationToken token, Action<object> batch) =>
                action == "recommendedServers" ? ReadRecommendations(p, token) :
                action == "recommendedQuery" ? QueryRecommendation(p, token) :
                action == "serverQuery" ? servers.Query(Text(p, "id"), token) :
                action == "updatesGet" ? ComponentEvidence.CheckUpdates(e, token) :
                SteamLauncherServices.Execute(e, action, p, progress, token, batch));
            // This must come last. InitializeLibrary calls SetEngine, which reads data, test,
            // journal and the hooks assigned above.
            InitializeLibrary(game, this.user);
        }

        /// <summary>
        /// gate guards busy, localMutationBusy, disposed, networkRequests, the hall fields,
        /// feedback, logAnalysis, log and the progress fields. StartupControlRequest takes
        /// startupGate while it holds gate, so gate is always the outer lock there.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// startupGate guards startupAttempt and startupLease. ExpireStartup takes it from the
        /// lease timer thread.
        /// </summary>
        readonly object startupGate = new object();
        private FeedbackService feedback;
        private GameLogAnalysisService logAnalysis;
        /// <summary>
        /// Receives a fresh copy of the launch with its stage and message each time PublishStartup
        /// runs. It is skipped while the startup component is disabled, except for cancellations.
        /// </summary>
        internal Action<GameStartupLaunch> StartupPresentation;
        /// <summary>
        /// Set only while RunStartupPresentation runs the launch callback. CommitStartup,
        /// RequireLaunchPreflight, PrepareStartupComponent and the launch requests read it, so
        /// outside that window RequireAttempt(startupSessionId) fails.
        /// </summary>
        string startupSessionId;
        /// <summary>
        /// The single launch attempt the launcher tracks. A new startupBegin replaces it, and
        /// cancelled or finished attempts stay here, inactive, until then.
        /// </summary>
        StartupAttempt startupAttempt;
        /// <summary>
        /// A one-second timer, created with the first attempt, that calls ExpireStartup.
        /// DisposeStartup stops it.
        /// </summary>
        Timer startupLease;
        readonly bool test;
        /// <summary>
        /// Execute replaces this source at the start of every busy-path action, so a cancel aimed
        /// at an earlier task does not stop the next one.
        /// </summary>
        CancellationTokenSource cancel = new CancellationTokenSource();
        string user;
        readonly string data;
        readonly LauncherJournal journal;
        Engine engine;
        ServerProfiles servers;
        /// <summary>
        /// At most one busy-path action runs at a time. Execute sets this flag under gate and
        /// clears it in its finally block.
        /// </summary>
        bool busy;
        /// <summary>
        /// True only while the running action is absent from NativeReads. ExecuteNetwork and
        /// startupBegin refuse to start while it is set.
        /// </summary>
        bool localMutationBusy;
        bool disposed;
        PlayProfiles playProfiles;
        ServerWorkshopPreparation workshopPreparation;
        /// <summary>
        /// -1 means indeterminate progress. Report updates this value and progressText together
        /// under gate.
        /// </summary>
        int progressValue = -1;
        string progressText = "就绪";
        /// <summary>
        /// The in-memory task log shown by the logs action. FinishTask trims it to the newest 100
        /// entries when it appends.
        /// </summary>
        readonly List<string> log = new List<string>();
        readonly Func<Engine, ulong[], Action<int, string>, CancellationToken, bool, Dictionary<ulong, string>> fetch;
        readonly Func<Engine, string, Dictionary<string, object>, Action<int, string>, CancellationToken, Action<object>, object> networkFetch;
        public static readonly HashSet<string> NativeNetworkReads;
        readonly BuddyTakeoverEnvironment buddyEnvironment;
        readonly Action<string> recycleSave;
        public Action<int, string> Progress;
        public Action<string, object> Event;
        /// <summary>
        /// Snapshots are keyed by the stamp returned from SettingsGet or ShadersGet, and the memory
        /// set does the same for MemoryGet. A save is accepted only for an issued stamp that still
        /// matches a fresh hash. SetEngine clears all three.
        /// </summary>
        readonly Dictionary<string, ViewpointSettings> settingSnapshots = new Dictionary<string, ViewpointSettings>();
        readonly Dictionary<string, ShaderSelection> shaderSnapshots = new Dictionary<string, ShaderSelection>();
        readonly HashSet<string> memorySnapshots = new HashSet<string>();
        readonly ClientClosePreview clientClose = new ClientClosePreview();
        /// <summary>
        /// A single-slot semaphore. It serialises Steam-prefixed and hall reads, workshop downloads
        /// in Fetch and workshop preparation, steamDownload and workshop rebuilds.
        /// </summary>
        readonly SemaphoreSlim networkLane = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The token sources of network reads in flight. A non-empty list makes Busy true and
        /// blocks setGame, buddy takeover or recovery, and restart. ExecuteNetwork caps the list at
        /// 16.
        /// </summary>
        readonly List<CancellationTokenSource> networkRequests = new List<CancellationTokenSource>();
        /// <summary>
        /// The token of the hall read currently running, if any. ReserveHall cancels it when a
        /// newer hall request is reserved.
        /// </summary>
        CancellationTokenSource hallRequest;
        /// <summary>
        /// Grows on every hall reservation, hall cancel and pre-launch drain. Any receipt carrying
        /// an older value is rejected when its request tries to start.
        /// </summary>
        long hallOrder;
        /// <summary>
        /// The id of the most recently reserved hall request. CancelHall acts only when its
        /// requestId matches this value.
        /// </summary>
        string hallReceiptId = "";
        /// <summary>
        /// Maps the autoHouse stamps issued by PreviewHouse to their catalog selection. It has its
        /// own lock, separate from gate.
        /// </summary>
        readonly Dictionary<string, AutomaticHouseBinding> automaticHousePreviews = new Dictionary<string, AutomaticHouseBinding>();

        /// <summary>
        /// The mutable state of the one current launch attempt. All fields are read and written
        /// under startupGate.
        /// </summary>
        sealed class StartupAttempt {
            internal GameStartupLaunch Launch;
            internal Engine Engine;
            internal string TargetId;
            internal string Phase;
            /// <summary>
            /// RequireAttempt rejects the attempt once this time has passed. For uncommitted
            /// attempts ExpireStartup also cancels on it, and for submitted ones
            /// ReconcileSubmittedStartup marks timeout.
            /// </summary>
            internal DateTime Deadline;
            /// <summary>
            /// Set when a launch action claims the attempt, so the same attempt cannot start two
            /// launches or change its preparation screen afterwards.
            /// </summary>
            internal bool Reserved;
        }

        internal static readonly HashSet<string> NativeReads;
        VersionLibrary versions;
        SteamVersionWorkflow versionInstall;
        RecommendedServers recommendations;
        internal static readonly HashSet<string> LibraryActions;
        SafehouseTransfer houseTransfer;
        JavaComponents javaComponents;
        ForceTakeover forceTakeover;
        string legacyGame;
        string defaultUser;
        static readonly string[] LibraryReads;

        /// <summary>
        /// Stored in the payload under "_hallReceipt" by ReserveHall. ExecuteNetwork compares Order
        /// with hallOrder and Id with the request id before starting.
        /// </summary>
        sealed class HallReceipt {
            public long Order;
            public string Id;
        }

        /// <summary>
        /// Binds a launcher-issued "autoHouse:" stamp to the catalog source, stamp and house id,
        /// and to the native preview stamp that houseTransfer.Apply expects.
        /// </summary>
        sealed class AutomaticHouseBinding {
            internal string SourceId;
            internal string CatalogStamp;
            internal string HouseId;
            internal string NativeStamp;
        }

        internal static bool FeedbackAction(string action) {
            return FeedbackService.Action(action);
        }

        /// <summary>
        /// Validates outside the lock, then creates the service lazily for the current engine and
        /// captures it under gate. The call itself runs outside gate, so a slow send does not block
        /// other actions.
        /// </summary>
        private object ExecuteFeedback(string action, Dictionary<string, object> payload) {
            FeedbackService.Validate(action, payload);
            FeedbackService service;
            lock (gate) {
                if (disposed) throw new ObjectDisposedException("ModernController");
                // DisposeFeedback clears this field on every engine switch, so the next call
                // builds a service bound to the new engine.
                if (feedback == null) feedback = new FeedbackService(engine);
                service = feedback;
            }
            // Status and preview have their own actions; every other action accepted by
            // FeedbackService.Action is treated as a send.
            if (action == "feedbackStatus") return service.Status();
            if (action == "feedbackPreview") return service.Preview(payload);
            return service.Send(payload);
        }

        /// <summary>
        /// Called from SetEngine and Dispose. The next ExecuteFeedback call then creates a fresh
        /// service.
        /// </summary>
        private void DisposeFeedback() {
            lock (gate) {
                if (feedback != null) {
                    feedback.Dispose();
                    feedback = null;
                }
            }
        }

        /// <summary>
        /// Lists every log-analysis action. Only status, local and cancel can be served through
        /// Execute.
        /// </summary>
        internal static bool LogAnalysisAction(string action) {
            return action == "logAnalysisStatus" || action == "logAnalysisLocal" ||
                   action == "logAnalysisImport" || action == "logAnalysisFolder" ||
                   action == "logAnalysisCancel" || action == "logAnalysisExport";
        }

        /// <summary>
        /// The payload must be present and empty, because sources and export targets come only from
        /// the native chooser. For example, an empty dictionary passes, while null or {"path": ...}
        /// throws.
        /// </summary>
        internal static void ValidateLogAnalysisPayload(Dictionary<string, object> payload) {
            if (payload == null || payload.Count != 0) {
                throw new InvalidOperationException("日志分析只接受空参数；来源和导出位置由本机选择窗口确认。");
            }
        }

        /// <summary>
        /// The caller must hold gate. The service is created lazily from the current user path and
        /// engine game path, and is rebuilt after DisposeLogAnalysis.
        /// </summary>
        private GameLogAnalysisService Logs() {
            if (disposed) throw new ObjectDisposedException("ModernController");
            if (logAnalysis == null) logAnalysis = new GameLogAnalysisService(user, engine.Game);
            return logAnalysis;
        }

        /// <summary>
        /// The entry point for the native file chooser. It skips the empty-payload rule that
        /// Execute enforces.
        /// </summary>
        internal GameLogAnalysisStatus LogAnalysisImport(string[] paths) {
            lock (gate) return Logs().StartImport(paths);
        }

        internal GameLogAnalysisStatus LogAnalysisStatus() {
            lock (gate) return Logs().Status();
        }

        /// <summary>
        /// Import, folder and export fall through to the final throw here, so they can only start
        /// from the chooser entry points.
        /// </summary>
        private object ExecuteLogAnalysis(string action, Dictionary<string, object> payload) {
            ValidateLogAnalysisPayload(payload);
            lock (gate) {
                GameLogAnalysisService service = Logs();
                if (action == "logAnalysisStatus") return service.Status();
                if (action == "logAnalysisCancel") return service.Cancel();
                if (action == "logAnalysisLocal") return service.StartLocal();
                // Reached for logAnalysisImport, logAnalysisFolder and logAnalysisExport.
                throw new InvalidOperationException("此操作需要从本机日志选择窗口执行。");
            }
        }

        /// <summary>
        /// Detaches the service under gate and disposes it outside the lock, so a slow dispose does
        /// not hold gate.
        /// </summary>
        private void DisposeLogAnalysis() {
            GameLogAnalysisService service;
            lock (gate) {
                service = logAnalysis;
                logAnalysis = null;
            }
            if (service != null) service.Dispose();
        }

        /// <summary>
        /// Execute reaches these only through the busy path; loadingOptions is in NativeReads, so
        /// it is not journaled.
        /// </summary>
        internal static bool StartupOptionsAction(string action) {
            return action == "loadingOptions" || action == "loadingSetEnabled" ||
                   action == "loadingUninstall";
        }

        /// <summary>
        /// Requires exact key counts. loadingOptions needs an empty dictionary. loadingSetEnabled
        /// needs exactly {confirmed:true, enabled:bool}, and loadingUninstall exactly
        /// {confirmed:true}. An extra key, confirmed:false or a string "true" throws.
        /// </summary>
        internal static void ValidateStartupOptions(string action, Dictionary<string, object> p) {
            if (p == null) throw new InvalidOperationException("加载画面参数无效。");
            if (action == "loadingOptions") {
                if (p.Count != 0) throw new InvalidOperationException("加载画面状态不接受路径。");
                return;
            }
            object confirmed;
            // The expected count is 2 for loadingSetEnabled and 1 for loadingUninstall, so any
            // unrelated key fails here before the value checks.
            if (p.Count != (action == "loadingSetEnabled" ? 2 : 1) ||
                !p.TryGetValue("confirmed", out confirmed) || !(confirmed is bool) ||
                !(bool)confirmed) throw new InvalidOperationException("请确认加载画面操作。");
            if (action == "loadingSetEnabled") {
                object enabled;
                if (!p.TryGetValue("enabled", out enabled) || !(enabled is bool)) throw new InvalidOperationException("请选择是否启用加载画面。");
            }
        }

        /// <summary>
        /// The status read skips Check. Both mutations run Check first, which covers storage,
        /// reparse and engine guards, and the reply carries the new state.
        /// </summary>
        private object StartupOptions(string action, Dictionary<string, object> p) {
            ValidateStartupOptions(action, p);
            if (action == "loadingOptions") return GameStartupComponent.State(engine);
            // Reached only by enable or uninstall, after validation has already confirmed the
            // caller's intent.
            Check();
            if (action == "loadingSetEnabled") GameStartupComponent.SetEnabled(engine, (bool)p["enabled"]);
            else GameStartupComponent.Remove(engine);
            return new { message = action == "loadingUninstall" ? "加载画面已卸载" : (bool)p["enabled"] ? "加载画面已开启，下次启动生效" : "加载画面已关闭", result = GameStartupComponent.State(engine) };
        }

        /// <summary>
        /// Execute answers these before any busy check, so the UI can drive the loading screen
        /// while another task runs.
        /// </summary>
        internal static bool StartupControl(string action) {
            return action == "startupBegin" || action == "startupCancel" ||
                   action == "startupYield" || action == "startupResume" || action == "startupStatus";
        }

        /// <summary>
        /// Drives the loading-screen lifecycle: begin creates an attempt, yield and resume switch
        /// its phase and deadline, cancel ends it, and status reports it along with whether a
        /// client is running.
        /// </summary>
        internal object StartupControlRequest(string action, Dictionary<string, object> payload) {
            ModernHostPolicy.ValidateStartupPayload(action, payload);
            // Status also runs RefreshSubmittedStartup through StartupStatus, so polling it is
            // what moves a submitted launch to observed or timeout.
            if (action == "startupStatus") return new { startup = StartupStatus(), client = ClientRunning() };
            // Begin checks under gate that no local mutation is running, then creates the attempt
            // under startupGate in a separate step.
            if (action == "startupBegin") {
                lock (gate) {
                    if (disposed) throw new ObjectDisposedException("ModernController");
                    if (localMutationBusy) throw new InvalidOperationException("正在执行任务，请稍后启动。");
                    // This picks up a launch recorded on disk and updates a submitted attempt
                    // before deciding whether another launch is still in flight.
                    RefreshSubmittedStartup(DateTime.UtcNow);
                    // An attempt that is active for the current engine blocks a new begin.
                    // Attempts left from a previous engine are ignored.
                    lock (startupGate)
                        if (startupAttempt != null && ReferenceEquals(startupAttempt.Engine, engine) && ActiveStartup(startupAttempt)) throw new InvalidOperationException("本次启动仍在等待游戏进程，请勿重复启动。");
                    // Runs launch-profile recovery while no submitted launch is pending. Its
                    // failures go to the log rather than to the caller.
                    RecoverStartup();
                }
                StartupAttempt created;
                // The same test is repeated because gate was released, so a concurrent begin may
                // have installed an attempt between the two lock regions.
                lock (startupGate) {
                    if (startupAttempt != null && ReferenceEquals(startupAttempt.Engine, engine) && ActiveStartup(startupAttempt)) throw new InvalidOperationException("已有启动准备正在进行。");
                    // A new attempt starts in preflight with a 30-second deadline. Its session id
                    // is a fresh GUID in "N" form, 32 hex digits, and StartedUtc is later reset by
                    // CommitStartup.
                    created = new StartupAttempt {
                        Engine = engine, TargetId = Text(payload, "targetId"), Phase = "preflight",
                        Deadline = DateTime.UtcNow.AddSeconds(30),
                        Launch = new GameStartupLaunch { SessionId = Guid.NewGuid().ToString("N"), GamePath = engine.Game, UserPath = user, DataPath = data, TargetKind = Text(payload, "targetKind"), StartedUtc = DateTime.UtcNow }
                    };
                    startupAttempt = created;
                    // The lease timer is created once and then ticks every second for the life of
                    // the controller.
                    if (startupLease == null)
                        startupLease = new Timer(_ => ExpireStartup(DateTime.UtcNow), null, 1000, 1000);
                }
                // Publishing happens outside the lock. RequireAttempt then confirms the attempt
                // survived; if it was cancelled or expired meanwhile, begin throws
                // OperationCanceledException instead of returning an id.
                PublishStartup(created.Launch, "preflight", "正在核对启动条件…");
                lock (startupGate) RequireAttempt(created.Launch.SessionId);
                return new { startupId = created.Launch.SessionId };
            }
            // Cancel, yield and resume all name the attempt by the startupId returned from begin.
            string id = Text(payload, "startupId");
            // CancelStartup ignores unknown, committed, submitted or already cancelled attempts,
            // so a repeated cancel still reports success.
            if (action == "startupCancel") { CancelStartup(id); return new { cancelled = true }; }
            StartupAttempt selected;
            lock (startupGate) {
                // RequireAttempt rejects stale, submitted or expired attempts before the phase
                // switch.
                selected = RequireAttempt(id);
                // Once a launch action has reserved the attempt, the loading screen can no longer
                // be yielded or resumed.
                if (selected.Reserved) throw new InvalidOperationException("启动已经提交，不能切换准备画面。");
                // RunStartupPresentation refuses yielded attempts, so a yielded attempt must be
                // resumed to preflight before it can launch.
                selected.Phase = action == "startupYield" ? "yielded" : "preflight";
                // Yield allows 300 seconds away from the loading screen; resume restores the
                // 30-second preflight window.
                selected.Deadline = DateTime.UtcNow.AddSeconds(action == "startupYield" ? 300 : 30);
            }
            // The published stage is "yield" or "resume" rather than the stored phase name.
            PublishStartup(selected.Launch, action == "startupYield" ? "yield" : "resume", "");
            return new { startupId = id };
        }

        /// <summary>
        /// The caller must hold startupGate. Returns the current attempt only if it has this id and
        /// this engine, is active, is not yet submitted and is within its deadline; otherwise
        /// throws OperationCanceledException. A null id never matches.
        /// </summary>
        private StartupAttempt RequireAttempt(string id) {
            StartupAttempt selected = startupAttempt;
            // The "committed" phase passes this test, so CommitStartup has to reject a second
            // commit itself.
            if (selected == null || selected.Launch.SessionId != id || !ReferenceEquals(selected.Engine, engine) || !ActiveStartup(selected) || selected.Phase == "submitted" || selected.Deadline < DateTime.UtcNow)
                throw new OperationCanceledException("本次启动准备已取消或失效，请重新点击启动。");
            return selected;
        }

        /// <summary>
        /// Marks the matching attempt cancelled and announces it. The attempt stays in
        /// startupAttempt, where ActiveStartup treats it as inactive.
        /// </summary>
        internal void CancelStartup(string id) {
            StartupAttempt selected;
            lock (startupGate) {
                selected = startupAttempt;
                // Committed and submitted attempts are past the point where cancelling changes
                // anything, and a cancelled attempt needs no second announcement.
                if (selected == null || selected.Launch.SessionId != id ||
                    selected.Phase == "committed" || selected.Phase == "submitted" ||
                    selected.Phase == "cancelled") {
                    return;
                }
                // The phase changes under the lock, while PublishStartup runs after it is
                // released.
                selected.Phase = "cancelled";
            }
            PublishStartup(selected.Launch, "cancelled", "");
        }

        /// <summary>
        /// Cancels whichever attempt is current. SetEngine and DisposeStartup use it, because an
        /// attempt belongs to one engine.
        /// </summary>
        internal void CancelPendingStartup() {
            string id;
            lock (startupGate) id = startupAttempt == null ? null : startupAttempt.Launch.SessionId;
            if (id != null) CancelStartup(id);
        }

        /// <summary>
        /// Runs on every lease tick. It updates a submitted attempt, then cancels an uncommitted
        /// active attempt whose deadline has passed. Example: begin at T sets T+30, so the tick at
        /// T+31 cancels it.
        /// </summary>
        internal void ExpireStartup(DateTime now) {
            // It passes adoptDurable false, so the timer never installs a launch recorded on disk;
            // only callers on the request path do that.
            RefreshSubmittedStartup(now, false);
            string id = null;
            lock (startupGate) {
                // Committed and submitted attempts are left alone here, and
                // ReconcileSubmittedStartup times out submitted ones instead.
                if (startupAttempt != null && startupAttempt.Phase != "committed" && startupAttempt.Phase != "submitted" && ActiveStartup(startupAttempt) && startupAttempt.Deadline <= now)
                    id = startupAttempt.Launch.SessionId;
            }
            if (id != null) CancelStartup(id);
        }

        /// <summary>
        /// Only these four phases count as live. Observed, timeout and cancelled do not block a new
        /// begin.
        /// </summary>
        static bool ActiveStartup(StartupAttempt selected) {
            return selected.Phase == "preflight" || selected.Phase == "yielded" ||
                selected.Phase == "committed" || selected.Phase == "submitted";
        }

        /// <summary>
        /// Decides whether a submitted launch produced a game process. If none is found by the
        /// deadline, the phase becomes timeout.
        /// </summary>
        internal void ReconcileSubmittedStartup(string id, DateTime now, IEnumerable<ClientIdentity> clients) {
            bool observed;
            lock (startupGate) {
                var selected = startupAttempt;
                if (selected == null || !ReferenceEquals(selected.Engine, engine) ||
                    selected.Launch.SessionId != id || selected.Phase != "submitted") return;
                // A client matches if it has a real pid and a start time from the commit up to 5
                // seconds past now, both compared in ticks, and if its image matches the launch's
                // game path natively or, for Java clients, through the Java check.
                observed = clients.Any(client =>
                    client.Pid > 0 && client.Birth >= selected.Launch.StartedUtc.Ticks &&
                    client.Birth <= now.AddSeconds(5).Ticks &&
                    (GameProcessGuard.MatchesNative(selected.Launch.GamePath, client.Image) ||
                     (client.Java && GameProcessGuard.MatchesJava(selected.Launch.GamePath,
                        Path.GetFileNameWithoutExtension(client.Image), client.Image))));
                // Observed wins over the deadline. A client found after the deadline still marks
                // the attempt observed if the phase is still submitted.
                if (observed) selected.Phase = "observed";
                else if (selected.Deadline <= now) selected.Phase = "timeout";
            }
        }

        /// <summary>
        /// With adoptDurable set, and no live attempt for the current engine, this adopts the
        /// pending launch stored by LaunchProfiles. It then reconciles a submitted attempt against
        /// the running clients.
        /// </summary>
        void RefreshSubmittedStartup(DateTime now, bool adoptDurable = true) {
            Engine selectedEngine = engine;
            if (disposed || selectedEngine == null) return;
            StartupAttempt selected;
            lock (startupGate) selected = startupAttempt;
            // Adoption is tried only when there is no attempt, the attempt belongs to another
            // engine, or the attempt is inactive.
            if (adoptDurable && (selected == null || !ReferenceEquals(selected.Engine, selectedEngine) || !ActiveStartup(selected))) {
                GameStartupLaunch durable = LaunchProfiles.PendingStartup(selectedEngine, now);
                // The check happens only if LaunchProfiles reports a pending startup for this
                // engine at this time.
                if (durable != null) lock (startupGate) {
                    // This is a compare-and-set. It installs the stored launch only if no one
                    // replaced startupAttempt since the snapshot, and only if the stored session
                    // differs from the one already held.
                    if (ReferenceEquals(startupAttempt, selected) &&
                        (selected == null || !ReferenceEquals(selected.Engine, selectedEngine) || selected.Launch.SessionId != durable.SessionId)) {
                        // The adopted attempt is already submitted and reserved, and gets a
                        // 180-second deadline from the stored start time.
                        startupAttempt = selected = new StartupAttempt { Engine = selectedEngine, Launch = durable, Phase = "submitted", Reserved = true, Deadline = durable.StartedUtc.AddSeconds(180) };
                        if (startupLease == null)
                            startupLease = new Timer(_ => ExpireStartup(DateTime.UtcNow), null, 1000, 1000);
                    }
                }
            }
            // Only submitted attempts of the current engine need process matching.
            if (selected == null || !ReferenceEquals(selected.Engine, selectedEngine) || selected.Phase != "submitted") return;
            List<ClientIdentity> clients = new List<ClientIdentity>();
            // Test engines skip process enumeration, so an adopted or submitted attempt there can
            // only time out.
            if (!selectedEngine.TestMode) {
                // If enumeration fails, the list stays empty, and reconciliation can then only
                // reach timeout.
                try { clients = GameProcessGuard.Clients(selected.Launch.GamePath, selectedEngine.ProcessInventory); }
                catch { }
            }
            // Reconciliation looks the attempt up again by session id under startupGate, so an
            // attempt replaced since the snapshot is left alone.
            ReconcileSubmittedStartup(selected.Launch.SessionId, now, clients);
        }

        /// <summary>
        /// Builds the UI snapshot after updating the attempt first. It returns an idle record when
        /// there is no attempt for the current engine.
        /// </summary>
        internal GameStartupPending StartupStatus() {
            RefreshSubmittedStartup(DateTime.UtcNow);
            lock (startupGate) {
                StartupAttempt selected = startupAttempt;
                // An idle record uses empty strings rather than nulls for id, deadline and
                // message.
                if (selected == null || !ReferenceEquals(selected.Engine, engine)) return new GameStartupPending { startupId = "", phase = "idle", deadlineUtc = "", message = "", pending = false };
                // Committed counts as pending as well as submitted: the launch is under way but no
                // process has been seen yet.
                bool pending = selected.Phase == "submitted" || selected.Phase == "committed";
                return new GameStartupPending {
                    startupId = selected.Launch.SessionId, phase = selected.Phase,
                    deadlineUtc = selected.Deadline.ToString("o"), pending = pending,
                    message = pending ? "启动请求已提交，正在等待本次游戏进程…" :
                        selected.Phase == "timeout" ? "等待游戏进程超时，请核对 Steam 或游戏窗口后重试。" : ""
                };
            }
        }

        /// <summary>
        /// Goes through StartupStatus, so this check may also adopt a stored launch and reconcile
        /// it.
        /// </summary>
        private bool SubmittedStartupPending() { return StartupStatus().pending; }

        /// <summary>
        /// Cancels the current attempt first, then stops the lease timer so no tick runs on a
        /// disposed controller.
        /// </summary>
        internal void DisposeStartup() {
            CancelPendingStartup();
            lock (startupGate) {
                if (startupLease != null) {
                    startupLease.Dispose();
                    startupLease = null;
                }
            }
        }

        /// <summary>
        /// Runs the launch readiness check for the UI. With a startupId, the attempt must still
        /// match the target kind and be unreserved. Its deadline grows to 120 seconds during the
        /// check, then drops back to 30. A failed check or an exception cancels the attempt.
        /// </summary>
        internal LaunchPreflightReport StartupPreflight(Dictionary<string, object> payload) {
            string targetKind = ModernHostPolicy.ValidatePreflightPayload(payload);
            // Without a startupId the check runs standalone and no attempt is touched.
            string id = payload.ContainsKey("startupId") ? Text(payload, "startupId") : "";
            StartupAttempt attempt = null;
            Engine selectedEngine;
            bool workBusy;
            // The engine and the busy state are read under gate together, so the check reflects a
            // single moment.
            lock (gate) {
                if (disposed) throw new ObjectDisposedException("ModernController");
                selectedEngine = engine;
                workBusy = busy || networkRequests.Count > 0;
            }
            // The attempt is bound before the slow check, so a mismatched target fails early.
            if (id != "") {
                lock (startupGate) {
                    attempt = RequireAttempt(id);
                    if (attempt.Launch.TargetKind != targetKind || attempt.Reserved) throw new InvalidOperationException("启动目标已变化。");
                    // Extends the deadline so the lease timer cannot expire the attempt while
                    // LaunchPreflight.Check runs.
                    attempt.Deadline = DateTime.UtcNow.AddSeconds(120);
                }
            }
            try {
                // Unlike RequireLaunchPreflight, this passes the live busy flag, including network
                // reads in flight.
                LaunchPreflightReport report = LaunchPreflight.Check(
                    selectedEngine, workBusy, ClientRunning(), targetKind);
                if (attempt != null) {
                    // RequireAttempt throws here if the attempt was cancelled during the check;
                    // the catch below then calls CancelStartup, which does nothing.
                    lock (startupGate) { RequireAttempt(id); attempt.Deadline = DateTime.UtcNow.AddSeconds(30); }
                    // A report that cannot launch ends the attempt, so the UI has to begin again.
                    if (!report.canLaunch) CancelStartup(id);
                }
                return report;
            } catch {
                // Any failure cancels a bound attempt before rethrowing.
                if (id != "") CancelStartup(id);
                throw;
            }
        }

        /// <summary>
        /// Called from ValidateLaunchEvidence just before the launch is staged. It requires a
        /// reserved, not yet committed attempt for startupSessionId, moves it to committed and
        /// restamps StartedUtc.
        /// </summary>
        internal void CommitStartup() {
            StartupAttempt selected;
            lock (startupGate) {
                selected = RequireAttempt(startupSessionId);
                // A second commit of the same attempt is refused, because RequireAttempt accepts
                // the committed phase.
                if (!selected.Reserved || selected.Phase == "committed") throw new InvalidOperationException("启动请求已被使用。");
                selected.Phase = "committed";
                // StartedUtc becomes the commit time. It is the lower bound on client start time
                // in ReconcileSubmittedStartup, and the base of the 180-second submitted deadline.
                selected.Launch.StartedUtc = DateTime.UtcNow;
            }
            var timer = Stopwatch.StartNew();
            PublishStartup(selected.Launch, "preparing", "正在启动游戏…");
            LaunchTiming("startup-observer", timer.ElapsedMilliseconds);
        }

        /// <summary>
        /// Wraps the launch and profileLaunch actions and passes every other action straight
        /// through. It reserves the matching attempt, runs the launch, and requires the launch to
        /// have committed. It then marks the attempt submitted and attaches the startup status to a
        /// GameLaunchOutcome.
        /// </summary>
        internal object RunStartupPresentation(string action, Dictionary<string, object> payload, Func<object> launch) {
            // Every other action runs unchanged through the same call site in Execute.
            if (action != "launch" && action != "profileLaunch") return launch();
            string id = Text(payload ?? new Dictionary<string, object>(), "startupId");
            StartupAttempt selected;
            // A normal launch matches attempts begun with targetKind "normal" and an empty
            // targetId. A profile launch uses the payload's kind and id.
            string targetKind = action == "launch" ? "normal" : Text(payload, "kind");
            string targetId = action == "launch" ? "" : Text(payload, "id");
            lock (startupGate) {
                // A missing startupId makes Text throw, and a stale one makes RequireAttempt
                // throw, so no launch runs without a live attempt.
                selected = RequireAttempt(id);
                if (selected.Reserved || selected.Phase == "yielded" || selected.Launch.TargetKind != targetKind || selected.TargetId != targetId)
                    throw new InvalidOperationException("启动准备与目标不一致或已被使用。");
                // Reserving blocks yield, resume and a second launch. The 120-second deadline
                // covers the preflight and staging work.
                selected.Reserved = true; selected.Deadline = DateTime.UtcNow.AddSeconds(120);
            }
            var total = Stopwatch.StartNew();
            try {
                // This field makes the attempt visible to the Dispatch path; the finally block
                // clears it.
                startupSessionId = id;
                var result = launch();
                // A launch that returns without reaching CommitStartup is treated as not
                // submitted. Submitted attempts get 180 seconds from the commit time to show a
                // process.
                lock (startupGate) { if (selected.Phase != "committed") throw new OperationCanceledException("本次启动未提交。"); selected.Phase = "submitted"; selected.Deadline = selected.Launch.StartedUtc.AddSeconds(180); }
                var observer = Stopwatch.StartNew();
                PublishStartup(selected.Launch, "submitted", "游戏正在启动…");
                LaunchTiming("startup-submitted-observer", observer.ElapsedMilliseconds);
                // Only GameLaunchOutcome results carry the startup snapshot; other result types
                // are returned unchanged.
                var outcome = result as GameLaunchOutcome;
                if (outcome != null) outcome.startup = StartupStatus();
                return result;
            } catch (Exception ex) {
                // A failure after commit is published as "failed", and one before commit as
                // "cancelled". The phase becomes cancelled either way, and the original exception
                // propagates.
                bool committed; lock (startupGate) { committed = selected.Phase == "committed"; selected.Phase = "cancelled"; }
                PublishStartup(selected.Launch, committed ? "failed" : "cancelled", GameDiagnostics.Sanitize(ex.Message)); throw;
            }
            finally { LaunchTiming("native-launch-total", total.ElapsedMilliseconds); startupSessionId = null; }
        }

        /// <summary>
        /// Sends a fresh GameStartupLaunch with the given stage and message, leaving the stored
        /// launch untouched. Errors from the component check or the publisher only go to the
        /// diagnostics journal.
        /// </summary>
        private void PublishStartup(GameStartupLaunch request, string stage, string message) {
            var publisher = StartupPresentation;
            if (publisher == null) return;
            try {
                // While the startup component is disabled, every stage except cancellation is
                // suppressed.
                if (stage != "cancelled" && !GameStartupComponent.Enabled(engine)) return;
                // The copy carries the caller's stage and message, so the receiver gets the same
                // identity fields for every stage.
                publisher(new GameStartupLaunch {
                    SessionId = request.SessionId, GamePath = request.GamePath,
                    UserPath = request.UserPath, DataPath = request.DataPath,
                    TargetKind = request.TargetKind, StartedUtc = request.StartedUtc,
                    Stage = stage, Message = message
                });
            } catch (Exception ex) {
                // Even the diagnostic write is guarded, so a presentation failure cannot interrupt
                // a launch.
                try { journal.Diagnostic("启动加载窗口未能更新：" + GameDiagnostics.Sanitize(ex.Message)); } catch { }
            }
        }

        /// <summary>
        /// Busy reports true for a local action or for any network read. NetworkBusy reports only
        /// the latter.
        /// </summary>
        public bool Busy { get { lock (gate) return busy || networkRequests.Count > 0; } }
        public bool NetworkBusy { get { lock (gate) return networkRequests.Count > 0; } }

        /// <summary>
        /// Rebuilds all per-engine state. It cancels the pending startup, clears the close preview,
        /// feedback, log analysis and display cache tied to the old engine, then builds the new
        /// engine, server profiles, content services and play profiles, and clears all read stamps.
        /// </summary>
        void SetEngine(string game, string selectedUser = null, bool managed = false) {
            // The user path changes only when one is given; otherwise the previous user path is
            // kept.
            if (selectedUser != null) user = Path.GetFullPath(selectedUser);
            // An attempt belongs to the old engine, so it is cancelled before the engine reference
            // changes.
            CancelPendingStartup();
            clientClose.Invalidate();
            DisposeFeedback();
            DisposeLogAnalysis();
            SaveProfiles.InvalidateDisplay(engine);
            engine = new Engine(string.IsNullOrWhiteSpace(game) ? Path.Combine(data, "unselected-game") : game, user, data, test);
            servers = new ServerProfiles(data);
            engine.ManagedVersion = managed;
            engine.Progress = (v, t) => Report(v, t);
            // Source paths must exist before ResetContentLibrary and PlayProfiles build on this
            // engine.
            ApplySources();
            ResetContentLibrary();
            // PlayProfiles polls the current cancel source through CancelRequested, so it sees
            // each new source that Execute creates.
            playProfiles = new PlayProfiles(engine, Running, LauncherMaintenance.MemoryInfo, null);
            playProfiles.CancelRequested = () => cancel.IsCancellationRequested;
            // Stamps hash the old install's files, so a save could never match after the switch.
            settingSnapshots.Clear(); shaderSnapshots.Clear(); memorySnapshots.Clear();
        }

        /// <summary>
        /// Resolves the three fixed workshop sources for this engine. Status calls it again so the
        /// cards reflect items downloaded since.
        /// </summary>
        void ApplySources() {
            engine.BuddySource = InstallWorkflow.Source(engine, 3619862853ul);
            engine.ViewSource = InstallWorkflow.Source(engine, 3809306528ul);
            engine.ModelsSource = InstallWorkflow.Source(engine, 3810302175ul);
        }

        /// <summary>
        /// Returns the value only if it is present and a string; empty strings pass. Otherwise it
        /// throws an Exception naming the key.
        /// </summary>
        static string Text(Dictionary<string, object> p, string key) {
            object v;
            if (!p.TryGetValue(key, out v) || !(v is string)) throw new Exception("缺少有效参数：" + key);
            return (string)v;
        }

        /// <summary>
        /// Only a real boolean true counts. A string "true", a 1 or a missing key all give false.
        /// </summary>
        static bool Flag(Dictionary<string, object> p, string key) {
            object v;
            return p.TryGetValue(key, out v) && v is bool && (bool)v;
        }

        /// <summary>
        /// Every destructive action calls this, so it needs confirmed to be the boolean true.
        /// </summary>
        static void Confirm(Dictionary<string, object> p) { if (!Flag(p, "confirmed")) throw new Exception("操作需要明确确认。"); }
        static object Message(string message) { return new { message = message }; }
        /// <summary>
        /// In test mode both checks report false. The argument to RuntimeRunning separates runtime
        /// detection from client-only detection.
        /// </summary>
        bool Running() { return !test && engine.RuntimeRunning(false); }
        bool ClientRunning() { return !test && engine.RuntimeRunning(true); }

        /// <summary>
        /// Refuses a restart while local or network work runs, workshop preparation is active, or
        /// any play-profile, launch-session or buddy takeover recovery is pending.
        /// </summary>
        public void AssertCanRestart() {
            lock (gate) {
                if (busy || networkRequests.Count != 0 || workshopPreparation != null && workshopPreparation.Active) throw new InvalidOperationException("本机任务仍在结束，请稍后重试。");
                if (PlayProfileTransaction.Pending(engine)) throw new InvalidOperationException("游玩配置应用尚未恢复；请先查看配置恢复状态并明确确认恢复。");
                if (LaunchProfiles.Pending(engine)) throw new InvalidOperationException("启动会话尚未恢复，请先恢复本地模组清单。");
                if (BuddyTakeover.Pending(engine)) throw new InvalidOperationException("旧启动参数接管尚未恢复，请先完成恢复。");
            }
        }

        /// <summary>
        /// Writes the journal first, then updates the fields under gate, then calls the Progress
        /// subscriber outside the lock. The handler is copied to a local first, so clearing
        /// Progress concurrently cannot cause a null call.
        /// </summary>
        void Report(int value, string text) {
            journal.Update(value, text);
            lock (gate) { progressValue = value; progressText = text; }
            // The subscriber runs outside gate, so a handler that calls back into Busy cannot
            // deadlock.
            var e = Progress; if (e != null) e(value, text);
        }

        /// <summary>
        /// Stops the current action if it was cancelled. Otherwise checks that none of the game,
        /// config, mods, user or data paths is a reparse point.
        /// </summary>
        void CheckStorage() {
            cancel.Token.ThrowIfCancellationRequested();
            string[] paths = { engine.Game, engine.Config, engine.Mods, user, data };
            // The list is fixed, so a shader or backup path needs its own NoReparse call at the
            // point of use.
            foreach (string path in paths) LauncherMaintenance.NoReparse(path);
        }

        void CheckContent() { CheckStorage(); engine.GuardContent(); }
        /// <summary>
        /// The launch variant also refuses while a launch session is still pending recovery, and it
        /// uses the launch guard in place of the general guard.
        /// </summary>
        void Check(bool launch = false) {
            CheckStorage();
            // This pending check applies only to the launch variant.
            if (launch && LaunchProfiles.Pending(engine))
                throw new Exception("启动会话尚未恢复，请刷新启动状态后再启动。");
            if (launch) engine.GuardLaunch(); else engine.Guard();
        }

        /// <summary>
        /// Cancels the current local token and every network read. Hall receipts stay valid, and
        /// calls after disposal do nothing.
        /// </summary>
        public void Cancel() { lock (gate) { if (!disposed) { cancel.Cancel(); foreach (var request in networkRequests) request.Cancel(); } } }

        /// <summary>
        /// A cancel with scope "hall" stops only the named hall query; any other cancel falls
        /// through to the general Cancel.
        /// </summary>
        public static bool IsHallCancel(string action, Dictionary<string, object> payload) {
            object scope;
            return action == "cancel" && payload != null &&
                   payload.TryGetValue("scope", out scope) && scope is string &&
                   (string)scope == "hall";
        }

        /// <summary>
        /// Acts only when the given id is the latest reservation. Bumping hallOrder makes every
        /// outstanding receipt stale. Example: reserved order 5, cancel moves it to 6, and a queued
        /// read carrying 5 is refused in ExecuteNetwork.
        /// </summary>
        void CancelHall(string requestId) {
            lock (gate) {
                if (disposed || hallReceiptId != requestId) return;
                // The counter changes even when no hall read is running, so a reservation that has
                // not started yet also fails later.
                hallOrder++;
                hallReceiptId = "";
                if (hallRequest != null) hallRequest.Cancel();
            }
        }

        /// <summary>
        /// Uses the payload's requestId if present, otherwise a fresh GUID. A non-string requestId
        /// becomes null through the as cast and is rejected.
        /// </summary>
        static string NetworkId(Dictionary<string, object> payload) {
            object value;
            string id = payload.TryGetValue("requestId", out value) ? value as string :
                Guid.NewGuid().ToString("N");
            // Ids must be 1 to 80 characters long and use only letters, digits, underscore and
            // hyphen. A 32-character GUID in "N" form passes; "a b" or an empty id throws.
            if (string.IsNullOrEmpty(id) || id.Length > 80 ||
                !Regex.IsMatch(id, "^[A-Za-z0-9_-]+$")) throw new Exception("网络请求标识无效。");
            return id;
        }

        /// <summary>
        /// Reserves the hall slot for a request, writing the resolved id and a new receipt into the
        /// caller's payload, and cancels the hall read already running, so only the newest hall
        /// query continues.
        /// </summary>
        public void ReserveHall(Dictionary<string, object> payload) {
            string id = NetworkId(payload);
            lock (gate) {
                if (disposed) throw new ObjectDisposedException("ModernController");
                hallReceiptId = id;
                // ExecuteNetwork reads the id back with NetworkId, so a generated id and its
                // receipt stay in step.
                payload["requestId"] = id;
                // The pre-increment gives each reservation a unique order. Example: hallOrder 4
                // becomes 5, and the receipt carries 5.
                payload["_hallReceipt"] = new HallReceipt { Order = ++hallOrder, Id = id };
                // The superseded hall read is cancelled, and its finally block clears hallRequest
                // when it unwinds.
                if (hallRequest != null) hallRequest.Cancel();
            }
        }

        /// <summary>
        /// Records the duration of a launch phase in the diagnostics journal. A journal failure
        /// never fails the launch.
        /// </summary>
        void LaunchTiming(string phase, long elapsed) {
            try { journal.Diagnostic("启动阶段 " + phase + " 耗时 " + elapsed + " ms"); }
            catch { }
        }

        /// <summary>
        /// Skips preparation when the game reports major version 41. If no version can be read,
        /// preparation still runs.
        /// </summary>
        void PrepareStartupComponent() {
            Version version = GameVersionProbe.Read(engine.Game);
            // Only a readable version with major 41 skips; any other value, null included, goes on
            // to prepare the component.
            if (version != null && version.Major == 41) return;
            var timer = Stopwatch.StartNew();
            try { GameStartupComponent.Prepare(engine, startupSessionId); }
            finally { LaunchTiming("startup-component", timer.ElapsedMilliseconds); }
        }

        /// <summary>
        /// Starts playtime tracking and records how long the start took, even when it throws.
        /// </summary>
        void StartLaunchPlaytime() {
            var timer = Stopwatch.StartNew();
            try { PlaytimeTracker.Start(engine); }
            finally { LaunchTiming("playtime-worker", timer.ElapsedMilliseconds); }
        }

        /// <summary>
        /// Called before launches, version switches and force takeover. It drains workshop
        /// preparation, invalidates hall receipts, cancels every network read, then polls every 20
        /// ms until the list is empty. After 7 seconds it gives up, and it always honours the local
        /// cancel token.
        /// </summary>
        void DrainNetworkBeforeLaunch() {
            var timer = Stopwatch.StartNew();
            try {
                // Workshop preparation downloads in the Steam lane, so it is drained first.
                if (workshopPreparation != null) workshopPreparation.Drain();
                // Bumping hallOrder also fails hall reservations that have not started yet.
                lock (gate) { hallOrder++; hallReceiptId = ""; foreach (var request in networkRequests) request.Cancel(); }
                var wait = Stopwatch.StartNew();
                // Each network read removes itself in its own finally block, so polling the count
                // is enough to know when all have stopped.
                while (true) {
                    cancel.Token.ThrowIfCancellationRequested();
                    lock (gate) { if (networkRequests.Count == 0) return; }
                    // Throwing here aborts the launch, so the game never starts while a Steam
                    // query still holds the lane.
                    if (wait.ElapsedMilliseconds > 7000) throw new Exception("Steam 查询尚未释放，未启动游戏。请稍后重试。");
                    Thread.Sleep(20);
                }
            } finally { LaunchTiming("network-drain", timer.ElapsedMilliseconds); }
        }

        /// <summary>
        /// Runs the work while holding the single Steam lane. If the token is cancelled during the
        /// wait, Wait throws without acquiring the lane, so the finally block only runs after a
        /// successful wait.
        /// </summary>
        T WithSteamLane<T>(CancellationToken token, Func<T> work) {
            // Waiting here lets a queued request be cancelled without ever taking the lane.
            networkLane.Wait(token);
            try { token.ThrowIfCancellationRequested(); return work(); }
            finally { networkLane.Release(); }
        }

        /// <summary>
        /// Runs one network read outside the busy slot. It reserves a hall receipt for hall reads,
        /// admits the request under gate, and takes the Steam lane for Steam-prefixed and hall
        /// reads. It then calls networkFetch with progress and batch publishers, and always
        /// unregisters its token.
        /// </summary>
        object ExecuteNetwork(string action, Dictionary<string, object> payload) {
            payload = payload ?? new Dictionary<string, object>();
            HallReceipt receipt = null;
            // A hall read arriving without a receipt reserves one here, so every hall read has
            // one.
            if (action == "serverHall") {
                object receiptValue;
                if (!payload.TryGetValue("_hallReceipt", out receiptValue) || !(receiptValue is HallReceipt))
                    ReserveHall(payload);
                receipt = (HallReceipt)payload["_hallReceipt"];
            }
            // For hall reads this returns the id that ReserveHall wrote, so receipt.Id can match.
            string requestId = NetworkId(payload);
            var tokenSource = new CancellationTokenSource();
            Engine selectedEngine;
            // Admission order: disposed, local mutation running, stale hall receipt, then the
            // 16-request cap. Each rejection disposes the token itself, because the finally block
            // below is never reached.
            lock (gate) {
                if (disposed) { tokenSource.Dispose(); throw new ObjectDisposedException("ModernController"); }
                if (localMutationBusy) { tokenSource.Dispose(); throw new Exception("正在修改本地文件，请完成后再查询网络。"); }
                // A stale receipt means a newer reservation or a cancel happened first, and the
                // request is dropped as cancelled rather than failed.
                if (receipt != null && (receipt.Order != hallOrder || receipt.Id != requestId)) { tokenSource.Dispose(); throw new OperationCanceledException("已忽略被刷新替代的大厅请求。"); }
                // At most 16 reads may be queued or running at once; the 17th is refused.
                if (networkRequests.Count >= 16) { tokenSource.Dispose(); throw new Exception("等待的网络请求过多，请稍后重试。"); }
                selectedEngine = engine;
                // hallRequest is set so ReserveHall and CancelHall can cancel this read.
                if (action == "serverHall") hallRequest = tokenSource;
                networkRequests.Add(tokenSource);
            }
            bool laneHeld = false;
            try {
                // Other reads, such as server queries, recommendations and update checks, run
                // concurrently without the lane.
                if (action.StartsWith("steam", StringComparison.Ordinal) || action == "serverHall") {
                    networkLane.Wait(tokenSource.Token);
                    laneHeld = true;
                }
                // Cancellation may arrive while waiting for the lane, so it is checked again
                // before the fetch.
                tokenSource.Token.ThrowIfCancellationRequested();
                // Action names are mapped for the network layer: serverHall becomes "hall", and a
                // steam-prefixed action loses its prefix and is lowercased, so steamSearch becomes
                // "search". Other actions pass unchanged.
                var result = networkFetch(selectedEngine,
                    action == "serverHall" ? "hall" :
                    action.StartsWith("steam", StringComparison.Ordinal) ? action.Substring(5).ToLowerInvariant() : action,
                    payload,
                    (v, t) => { var publisher = Event; if (publisher != null) publisher("networkProgress", new { requestId = requestId, index = v, text = t }); },
                    tokenSource.Token,
                    batch => {
                        // A batch arriving after cancellation throws instead of publishing stale
                        // servers.
                        tokenSource.Token.ThrowIfCancellationRequested();
                        // A serialisation round trip turns any batch object, anonymous types
                        // included, into a dictionary so its servers key can be read.
                        var value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new JavaScriptSerializer().Serialize(batch));
                        object servers;
                        // A batch without servers is a protocol error and fails the whole read.
                        if (!value.TryGetValue("servers", out servers)) throw new Exception("大厅增量响应缺少服务器列表。");
                        var publisher = Event; if (publisher != null) publisher("hallBatch", new { requestId = requestId, servers = servers });
                    });
                // A result that arrives after cancellation is discarded by throwing.
                tokenSource.Token.ThrowIfCancellationRequested();
                return result;
            } catch (Exception ex) {
                try { journal.Diagnostic(action + " · 网络读取未完成 · " + ex.Message); }
                catch { }
                throw;
            } finally {
                // The lane is released only if it was acquired. The token is then unregistered,
                // and hallRequest cleared only if it still points at this read.
                if (laneHeld) networkLane.Release();
                lock (gate) {
                    // Removing the token is what DrainNetworkBeforeLaunch and the Busy property
                    // wait for.
                    networkRequests.Remove(tokenSource);
                    if (ReferenceEquals(hallRequest, tokenSource)) hallRequest = null;
                }
                // The token is disposed last, after no path can cancel it any more.
                tokenSource.Dispose();
            }
        }

        /// <summary>
        /// The order of checks decides which actions bypass the busy slot. Startup control, log
        /// analysis, feedback, workshop preparation, diagnostics, preflight, task and playtime
        /// snapshots, cancel and network reads all return first. Everything else takes busy, is
        /// journaled if it mutates, and goes through RunStartupPresentation to Dispatch.
        /// </summary>
        public object Execute(string action, Dictionary<string, object> payload) {
            // Library payloads are validated before any routing, including the two recommended
            // reads that then take the network path.
            if (LibraryActions.Contains(action)) ValidateLibraryPayload(action, payload ?? new Dictionary<string, object>());
            // Startup control never takes the busy slot, so the loading screen stays responsive
            // during long tasks.
            if (StartupControl(action)) return StartupControlRequest(action, payload);
            if (action == "launch" || action == "profileLaunch")
                ModernHostPolicy.ValidateLaunchPayload(action, payload);
            // Log analysis and feedback hold gate only briefly and never set busy.
            if (LogAnalysisAction(action)) return ExecuteLogAnalysis(action, payload);
            if (FeedbackAction(action)) return ExecuteFeedback(action, payload);
            if (action == "maintenance")
                ModernHostPolicy.ValidateMaintenancePayload(payload);
            // The whole workshop flow runs under gate. Status and cancel come first, get reads the
            // catalog, import and prepare need confirmation, and prepare is refused while a
            // busy-path action runs.
            if (ServerWorkshopAction(action)) {
                ModernHostPolicy.ValidateWorkshopPayload(action, payload);
                lock (gate) {
                    if (disposed) throw new ObjectDisposedException("ModernController");
                    // The preparation service is created once and reused across engine switches.
                    // Its progress goes to the Event subscriber.
                    if (workshopPreparation == null) workshopPreparation = new ServerWorkshopPreparation(data, value => {
                        var publisher = Event; if (publisher != null) publisher("serverWorkshopProgress", value);
                    });
                    // Status and cancel need no catalog, so they return before one is built.
                    if (action == "serverWorkshopStatus") return workshopPreparation.Status();
                    if (action == "serverWorkshopCancel") return workshopPreparation.Cancel(Text(payload, "jobId"));
                    // A new catalog is built on every call over the current engine and server
                    // profiles.
                    var serverCatalog = new ServerWorkshopCatalog(engine, servers);
                    if (action == "serverWorkshopGet") return serverCatalog.Get(Text(payload, "id"));
                    // Everything after this point writes or downloads, so it requires
                    // confirmed:true.
                    Confirm(payload);
                    if (action == "serverWorkshopImport") return serverCatalog.Import(Text(payload, "id"), Text(payload, "stamp"), Text(payload, "text"));
                    // Preparation downloads in the background, so it is not allowed to start while
                    // a busy-path action runs.
                    if (busy) throw new Exception("正在处理本机任务，请稍后准备。");
                    // The engine is captured now, so background downloads keep using the install
                    // chosen at start even if SetEngine runs later.
                    Engine selected = engine;
                    return workshopPreparation.Start(Text(payload, "id"), serverCatalog.Resolve(Text(payload, "id"), Text(payload, "stamp")),
                        (id, progress, token) => WithSteamLane(token, () =>
                            networkFetch(selected, "download", new Dictionary<string, object> { { "id", id }, { "confirmed", true } }, progress, token, null)));
                }
            }
            // Only validation happens here; both actions then continue down the busy path.
            if (action == "saveDeletePreview" || action == "saveDelete")
                ModernHostPolicy.ValidateSaveDeletionPayload(action, payload ?? new Dictionary<string, object>());
            // Diagnostics are read under gate without the busy slot.
            if (action == "gameDiagnostics") {
                GameDiagnostics.ValidatePayload(payload);
                lock (gate) { if (disposed) throw new ObjectDisposedException("ModernController"); return GameDiagnostics.Read(engine); }
            }
            if (PlayProfiles.Action(action)) PlayProfiles.ValidatePayload(action, payload ?? new Dictionary<string, object>());
            // Preflight takes no busy slot, so the UI can check readiness while another task runs.
            if (action == "launchPreflight") return StartupPreflight(payload ?? new Dictionary<string, object>());
            if (ModernHostPolicy.BuddyAction(action))
                ModernHostPolicy.ValidateBuddyPayload(action, payload ?? new Dictionary<string, object>());
            // The task and playtime snapshots are served without any lock on gate.
            if (action == "taskGet") return journal.Snapshot();
            if (action == "playtimeGet") return PlaytimeTracker.Snapshot(data);
            // Cancel never waits for busy, otherwise a running task could not be stopped.
            if (action == "cancel") {
                if (IsHallCancel(action, payload)) {
                    CancelHall(Text(payload, "requestId"));
                    return Message("已停止指定大厅查询，已收到的列表保留。");
                }
                Cancel();
                return Message("已请求取消；当前安全文件阶段完成后停止。");
            }
            // Network reads run beside local work, but ExecuteNetwork refuses them while a
            // mutation is running.
            if (NativeNetworkReads.Contains(action)) return ExecuteNetwork(action, payload);
            // Admission to the busy path: network reads in flight block setGame and buddy takeover
            // or recovery, and any running action blocks all others.
            lock (gate) {
                if (disposed) throw new ObjectDisposedException("ModernController");
                // Switching installs would swap the engine that running network reads captured.
                if (action == "setGame" && networkRequests.Count > 0) throw new Exception("网络查询进行中，不能切换安装目录；请取消查询后再选择。");
                if ((action == "buddyTakeover" || action == "buddyRecover") && networkRequests.Count > 0) throw new Exception("Steam 网络任务尚未结束，请先完成或取消查询，再扫描接管。");
                if (busy) throw new Exception("正在执行任务，请等待完成或取消。");
                // busy and localMutationBusy are set together under gate, so ExecuteNetwork and
                // startupBegin never see a half-updated state.
                busy = true;
                // Reads listed in NativeReads still let network requests proceed.
                localMutationBusy = !NativeReads.Contains(action);
                // The previous source is disposed and replaced, so a cancel left over from an
                // earlier task cannot stop this one.
                cancel.Dispose();
                cancel = new CancellationTokenSource();
            }
            // setGame resolves the chosen folder to a game directory before any other work.
            if (action == "setGame") {
                try {
                    // ResolveSelection may map a library folder to the game folder inside it. An
                    // empty result means no game was found.
                    string selectedGame = GameDiscovery.ResolveSelection(Text(payload, "path"));
                    if (selectedGame.Length == 0) throw new Exception("未找到游戏，请选择 Project Zomboid 游戏文件夹或 Steam 游戏库。");
                    // The payload is copied so the caller's dictionary keeps its original path.
                    payload = new Dictionary<string, object>(payload);
                    payload["path"] = selectedGame;
                } catch {
                    // The try/finally below has not been entered yet, so the busy flags must be
                    // cleared here before rethrowing.
                    lock (gate) { busy = false; localMutationBusy = false; }
                    throw;
                }
            }
            // Mutations are exactly the actions absent from NativeReads, the same rule that set
            // localMutationBusy.
            bool mutates = !NativeReads.Contains(action);
            // A pending play-profile transaction blocks every mutation except its own recovery,
            // and except switching to an install that holds the recovery journal.
            if (mutates && action != "playProfileRecover" &&
                PlayProfileTransaction.Pending(engine) && !SelectingProfileRecoveryOwner(action, payload)) {
                lock (gate) { busy = false; localMutationBusy = false; }
                throw new Exception("游玩配置应用尚未恢复；请先查看配置恢复状态并明确确认恢复。");
            }
            try {
                if (mutates) {
                    // Only mutations open a journal task and report progress; reads leave the task
                    // view unchanged.
                    journal.Begin(action, TaskTitle(action, payload));
                    Report(-1, "正在处理 " + TaskTitle(action, payload));
                }
                // Non-launch actions pass straight through RunStartupPresentation to Dispatch.
                object result = RunStartupPresentation(action, payload, () => {
                    // Actions that start the game or swap its files first stop and wait for all
                    // network reads.
                    if (action == "launch" || action == "profileLaunch" ||
                        action == "versionSelect" || action == "forceTakeoverApply" ||
                        action == "forceTakeoverRecover") DrainNetworkBeforeLaunch();
                    return Dispatch(action, payload ?? new Dictionary<string, object>());
                });
                if (mutates) FinishTask(result, action, payload);
                return result;
            } catch (Exception ex) {
                // A failed read only writes a diagnostic, leaving the current journal task
                // untouched.
                if (!mutates) {
                    try { journal.Diagnostic(action + " · 读取失败 · " + ex.Message); }
                    catch { }
                }
                // A failed mutation ends its journal task as cancelled or failed, appends to the
                // log, and reports the message as progress.
                if (mutates) {
                    // OperationCanceledException, including token-driven cancels, is recorded as
                    // cancelled rather than failed.
                    journal.Finish(ex is OperationCanceledException ? "cancelled" : "failed", ex.Message);
                    lock (gate) log.Add(DateTime.Now.ToString("HH:mm:ss") + " " + LauncherJournal.Sanitize(ex.Message));
                    Report(-1, ex is OperationCanceledException ? "任务已取消" : ex.Message);
                }
                throw;
            }
            finally {
                // DisplayCache is told about every mutation, successful or not, before the busy
                // flags clear.
                if (mutates) DisplayCache.AfterMutation(engine, action);
                lock (gate) { busy = false; localMutationBusy = false; }
            }
        }

        /// <summary>
        /// Checks cancellation, runs launch recovery, then performs the full launch preflight for
        /// the target. It confirms the startup attempt is still live and throws
        /// LaunchPreflightBlockedException, carrying the report, if the launch is not allowed.
        /// </summary>
        LaunchPreflightReport RequireLaunchPreflight(
            string targetKind = "normal", string targetId = null) {
            cancel.Token.ThrowIfCancellationRequested();
            Report(-1, "正在启动游戏…");
            var recoveryTimer = Stopwatch.StartNew();
            // Recovery runs before the check, so leftovers from an earlier session do not block
            // this one.
            RecoverStartup();
            LaunchTiming("preflight-recovery", recoveryTimer.ElapsedMilliseconds);
            cancel.Token.ThrowIfCancellationRequested();
            var timer = Stopwatch.StartNew();
            // The work-busy argument is false here, unlike StartupPreflight, which passes the live
            // busy and network state.
            LaunchPreflightReport report = LaunchPreflight.CheckLaunch(
                engine, false, ClientRunning(), targetKind, targetId, true);
            journal.Diagnostic("启动预检耗时 " + timer.ElapsedMilliseconds + " ms");
            cancel.Token.ThrowIfCancellationRequested();
            // startupSessionId is set only inside RunStartupPresentation. A launch reached any
            // other way fails here with OperationCanceledException.
            lock (startupGate) RequireAttempt(startupSessionId);
            // The blocked report travels in the exception, so the UI can show the reasons.
            if (!report.canLaunch) throw new LaunchPreflightBlockedException(report);
            return report;
        }

        /// <summary>
        /// Runs just before staging: it checks cancellation and reparse paths, validates the
        /// preflight evidence, runs the launch guards and LauncherLaunch.Reason, logs the timing
        /// split and commits the attempt. Example: evidence done at 10 ms and guards at 35 ms out
        /// of 50 ms total log 10, 25 and 15 ms.
        /// </summary>
        void ValidateLaunchEvidence(LaunchPreflightReport report) {
            CheckStorage();
            // A report from the blocked path or the standalone preflight may carry no evidence,
            // and it is refused.
            if (report.Evidence == null) throw new InvalidOperationException("缺少本次启动检查证据。");
            var timer = Stopwatch.StartNew();
            // Evidence validation comes first, timed as the library part, then Check(true) as the
            // storage part.
            report.Evidence.Validate();
            long library = timer.ElapsedMilliseconds;
            Check(true);
            long storage = timer.ElapsedMilliseconds - library;
            // A non-empty reason, such as a running client, aborts the launch as an IOException.
            string reason = LauncherLaunch.Reason(engine, false, ClientRunning());
            if (reason != "") throw new IOException(reason);
            cancel.Token.ThrowIfCancellationRequested();
            journal.Diagnostic("启动提交校验耗时 " + timer.ElapsedMilliseconds +
                " ms（来源证据 " + library + " ms；路径与进程 " + storage + " ms；" +
                "启动配置 " + (timer.ElapsedMilliseconds - library - storage) + " ms）");
            // Commit comes last, so a launch that fails any check above is published as cancelled,
            // not failed.
            CommitStartup();
        }

        /// <summary>
        /// Only setGame can qualify. It checks whether the target install holds its own
        /// play-profile recovery journal. Any failure to build that engine or read the path counts
        /// as no.
        /// </summary>
        bool SelectingProfileRecoveryOwner(string action, Dictionary<string, object> payload) {
            if (action != "setGame") return false;
            try { return PlayProfileTransaction.HasOwnJournal(new Engine(Text(payload, "path"), user, data, test)); }
            catch { return false; }
        }

        /// <summary>
        /// Skipped while a submitted startup is pending. Recovery messages and failures are written
        /// to the log instead of being thrown.
        /// </summary>
        public void RecoverStartup() {
            if (SubmittedStartupPending()) return;
            try { string message = LaunchProfiles.Recover(engine, false); if (message != "") lock (gate) log.Add(message); }
            catch (Exception ex) { lock (gate) log.Add("启动恢复未完成：" + ex.Message); }
        }

        /// <summary>
        /// Routes every busy-path action that is not a library action to its service. Unknown
        /// actions throw, so only the listed names can run here.
        /// </summary>
        object Dispatch(string action, Dictionary<string, object> p) {
            // Library actions were validated in Execute and go to their own switch.
            if (LibraryActions.Contains(action)) return DispatchLibrary(action, p);
            switch (action) {
                case "playProfiles": return playProfiles.List();
                case "playProfileCapture": return playProfiles.Capture(p);
                case "playProfileSave": return playProfiles.Save(p);
                case "playProfileDelete": return playProfiles.Delete(Text(p, "id"), Text(p, "stamp"));
                case "playProfileSelect": return playProfiles.Select(Text(p, "id"), Text(p, "stamp"));
                case "playProfilePreview": return playProfiles.Preview(Text(p, "id"), Text(p, "stamp"));
                case "playProfileApply": return playProfiles.Apply(Text(p, "id"), Text(p, "previewStamp"), Flag(p, "confirmed"));
                case "playProfileExport": return playProfiles.Export(Text(p, "id"), Text(p, "stamp"));
                case "playProfileImport": return playProfiles.Import(Text(p, "json"), Text(p, "stamp"), Flag(p, "confirmed"));
                case "playProfileRecover": return playProfiles.Recover(Text(p, "stamp"), Flag(p, "confirmed"));
                case "status": return Status();
                case "loadingOptions":
                case "loadingSetEnabled":
                case "loadingUninstall": return StartupOptions(action, p);
                // The process preview refuses any argument, so it always lists the current game
                // path.
                case "gameProcesses":
                    if (p.Count != 0) throw new Exception("进程预览不接受目标参数。");
                    return clientClose.Preview(engine.Game);
                case "forceCloseGame": return ForceCloseGame(p);
                case "buddyPreview": return BuddyTakeover.Preview(engine, buddyEnvironment);
                // Takeover and recovery receive Report and the current token, so they report
                // progress and can stop on cancel.
                case "buddyTakeover": return BuddyTakeover.Apply(engine, Text(p, "stamp"), Flag(p, "confirmed"), Flag(p, "steamExitConfirmed"), Report, cancel.Token, buddyEnvironment);
                case "buddyRecover": return BuddyTakeover.Recover(engine, Text(p, "stamp"), Flag(p, "confirmed"), Flag(p, "steamExitConfirmed"), Report, cancel.Token, buddyEnvironment);
                case "modProfiles": return ModConfigurations.List(engine);
                case "modProfileGet": return ModConfigurations.Read(engine, Text(p, "id"));
                // Saving or deleting a mod profile needs only the storage checks, while activating
                // one also runs the engine content guard.
                case "modProfileSave": CheckStorage(); return ModConfigurations.Save(engine, p);
                case "modProfileDelete": CheckStorage(); return ModConfigurations.Delete(engine, Text(p, "id"), Text(p, "stamp"));
                case "modProfileActivate": CheckContent(); return ModConfigurations.Activate(engine, Text(p, "id"), Text(p, "stamp"), Flag(p, "confirmed"));
                // ModArray rejects strings and non-string elements before sorting.
                case "modSort": return ModConfigurations.Sort(engine, ModArray(p));
                case "modAutoSort":
                    ModernHostPolicy.ValidateAutoSortPayload(p);
                    CheckStorage(); return ModConfigurations.AutoSortDefault(engine, true);
                case "saveThumb": return LauncherPictures.Save(engine, Text(p, "id"));
                case "serverThumb": return LauncherPictures.Server(engine, servers.Target(Text(p, "id")));
                case "serverFavorites": return GameFavorites.List(engine);
                case "favoriteImport": return GameFavorites.Import(engine, servers, Text(p, "id"), Flag(p, "confirmed"));
                case "playtimeSettings": return PlaytimeTracker.Settings(data, p);
                // These cases run the Steam reads on the busy path with the local token and
                // Report. Execute itself sends these names to ExecuteNetwork first.
                case "steamConnection":
                case "steamSubscriptions":
                case "steamSearch":
                case "steamDetails":
                case "serverHall":
                    return SteamLauncherServices.Execute(engine,
                        action == "serverHall" ? "hall" : action.Substring(5).ToLowerInvariant(),
                        p, Report, cancel.Token, null);
                // The download needs confirmation and the guards, and runs in the Steam lane, so
                // it waits for hall and Steam reads to finish.
                case "steamDownload": Confirm(p); Check(false); return WithSteamLane(cancel.Token, () =>
                    networkFetch(engine, "download", p, Report, cancel.Token, null));
                case "updatesGet":
                    return ComponentEvidence.CheckUpdates(engine, cancel.Token);
                case "profileRecover": return Message(LaunchProfiles.Recover(engine, true));
                case "savesList": return SaveProfiles.List(engine);
                // With refresh:true the display cache is dropped first, so the catalog is rebuilt
                // from disk.
                case "modCatalog":
                    if (Flag(p, "refresh")) SaveProfiles.InvalidateDisplay(engine);
                    return SaveProfiles.Catalog(engine);
                case "modCover": return SaveProfiles.Cover(engine, Text(p, "token"));
                case "javaList": return JavaApprovals.List(engine);
                // Java approvals change content, so the content guard runs first.
                case "javaSave": CheckContent();
                    // The decision must be a real boolean; both allow and deny are explicit
                    // choices.
                    if (!p.TryGetValue("decision", out var decision) || !(decision is bool)) throw new Exception("必须明确选择允许或拒绝此文件。");
                    return JavaApprovals.Save(engine, Text(p, "stamp"), Text(p, "hash"), (bool)decision);
                case "saveGet": return SaveProfiles.Read(engine, Text(p, "id"));
                case "saveDeletePreview": return SaveDeletion.Preview(engine, Text(p, "id"));
                // With a recycle handler from the constructor, deletion goes through it; otherwise
                // SaveDeletion uses its own overload.
                case "saveDelete": Check(); return recycleSave == null ? SaveDeletion.Delete(engine, Text(p, "id"), Text(p, "stamp"), Flag(p, "confirmed"), cancel.Token) :
                    SaveDeletion.Delete(engine, Text(p, "id"), Text(p, "stamp"), Flag(p, "confirmed"), recycleSave, cancel.Token);
                case "saveSave": CheckContent();
                    // The string check comes first because a string is itself IEnumerable, of
                    // characters. Each element must then be a string.
                    if (!p.TryGetValue("mods", out var modsValue) || modsValue is string || !(modsValue is System.Collections.IEnumerable)) throw new Exception("模组清单必须为数组。");
                    var mods = ((System.Collections.IEnumerable)modsValue).Cast<object>().Select(x => { if (!(x is string)) throw new Exception("模组标识必须为文本。"); return (string)x; }).ToArray();
                    return SaveProfiles.Save(engine, Text(p, "id"), Text(p, "stamp"), mods, Flag(p, "confirmed"));
                case "serverList": return servers.List();
                case "serverUpsert": return servers.Upsert(p);
                case "serverDelete": return servers.Delete(Text(p, "id"), Text(p, "stamp"));
                case "serverQuery": return servers.Query(Text(p, "id"), cancel.Token);
                // Profile launch: preflight for the target, then resolve the save or server,
                // prepare the startup component, recheck storage and hand the request to
                // LaunchProfiles. The ValidateBeforeStage hook ends in CommitStartup.
                case "profileLaunch":
                    string profileKind = Text(p, "kind");
                    string profileId = Text(p, "id");
                    // Test mode passes a null target id to preflight, then throws before anything
                    // is launched.
                    var profilePreflight = RequireLaunchPreflight(profileKind, test ? null : profileId);
                    if (test) throw new Exception("测试模式禁止真实游戏启动。");
                    var profileRequest = new ProfileLaunchRequest {
                        Kind = profileKind, Id = profileId, StartupSessionId = startupSessionId,
                        ValidateBeforeStage = () => ValidateLaunchEvidence(profilePreflight), Timing = LaunchTiming
                    };
                    // Only save and server targets exist; any other kind throws below.
                    if (profileKind == "save") {
                        string savePath = SaveProfiles.ResolveSave(engine, profileId);
                        // The parent folder name becomes the mode and the leaf name the save.
                        // Example: a resolved path ending in Sandbox\World1 gives Mode "Sandbox"
                        // and Save "World1".
                        profileRequest.Mode = Directory.GetParent(savePath).Name;
                        profileRequest.Save = Path.GetFileName(savePath);
                    } else if (profileKind == "server") {
                        // servers.Target resolves the stored profile into connection details,
                        // including both passwords and the relay flag.
                        ServerLaunchTarget serverTarget = servers.Target(profileId);
                        profileRequest.Host = serverTarget.Host;
                        profileRequest.Port = serverTarget.Port;
                        profileRequest.Username = serverTarget.Username;
                        profileRequest.UserPassword = serverTarget.UserPassword;
                        profileRequest.ServerPassword = serverTarget.ServerPassword;
                        profileRequest.UseSteamRelay = serverTarget.UseSteamRelay;
                    } else throw new Exception("未知启动目标。");
                    // Cancellation is checked once more before any files for the launch are
                    // touched.
                    cancel.Token.ThrowIfCancellationRequested();
                    // The component is prepared after preflight so a blocked launch leaves no
                    // staged files.
                    PrepareStartupComponent();
                    CheckStorage();
                    // The preflight report is attached to the outcome, and playtime tracking
                    // starts only after LaunchProfiles.Launch returns.
                    var profileLaunch = LaunchProfiles.Launch(engine, profileRequest);
                    profileLaunch.preflight = profilePreflight;
                    StartLaunchPlaytime();
                    return profileLaunch;
                // Install and update are refused on major version 41, while uninstall is always
                // allowed. Evidence is recorded only for a single component that finished without
                // a failure marker.
                case "componentsAction":
                    string component = Text(p, "component");
                    string componentOperation = Text(p, "operation");
                    Version gameVersion = GameVersionProbe.Read(engine.Game);
                    // A null version, when none can be read, does not block installing.
                    if (componentOperation != "uninstall" && gameVersion != null && gameVersion.Major == 41)
                        throw new IOException("当前内置组件适用于 B42，请切换到 B42 后安装。");
                    string componentResult = Components(component, componentOperation, p);
                    // "all" is excluded because ComponentEvidence.Record takes one component key.
                    if (componentOperation != "uninstall" && component != "all" && !componentResult.Contains("[失败]"))
                        ComponentEvidence.Record(engine, component);
                    // Batch results mark failures with "[失败]", which maps to the partial status.
                    return new { message = componentResult, status = componentResult.Contains("[失败]") ? "partial" : "completed" };
                case "memoryGet": return MemoryGet();
                // The stamp must come from memoryGet and still equal a fresh MemoryStamp, and the
                // value must be a boxed int number of GiB.
                case "memorySave": CheckStorage(); var stamp = Text(p, "stamp"); if (!memorySnapshots.Contains(stamp) || stamp != MemoryStamp()) throw new Exception("启动配置已改变，请重新读取内存后核对。"); if (!p.TryGetValue("value", out var value) || !(value is int)) throw new Exception("内存必须为整数 GiB。"); return Message(LauncherMaintenance.SetHeapGiB(engine, (int)value));
                case "settingsGet": return SettingsGet();
                // The stamp must map to a snapshot, equal a fresh SettingsStamp, and the snapshot
                // must report no changes. Every value must be a string; the cleaned map is saved
                // through that snapshot.
                case "settingsSave": CheckContent(); var settingsStamp = Text(p, "stamp"); ViewpointSettings snapshot; if (!settingSnapshots.TryGetValue(settingsStamp, out snapshot) || settingsStamp != SettingsStamp() || snapshot.Changed()) throw new Exception("设置已改变，请重新读取并核对。"); if (!p.TryGetValue("values", out var values) || !(values is Dictionary<string, object>)) throw new Exception("设置值格式无效。"); var clean = new Dictionary<string, string>(); foreach (var pair in (Dictionary<string, object>)values) { if (!(pair.Value is string)) throw new Exception("设置值必须为文本。"); clean.Add(pair.Key, (string)pair.Value); } return Message(snapshot.Save(clean, false));
                case "shadersGet": return ShadersGet();
                // The stamp must map to a stored selection and still equal a fresh ShaderStamp
                // before the chosen pack id is applied.
                case "shaderSelect": CheckContent(); var shaderStamp = Text(p, "stamp"); ShaderSelection selection; if (!shaderSnapshots.TryGetValue(shaderStamp, out selection) || shaderStamp != ShaderStamp()) throw new Exception("光影包或配置已改变，请重新读取后选择。"); return Message(selection.Select(Text(p, "id"), false));
                // The source is made absolute and checked for reparse points and a .zip extension,
                // and the shader directory is checked too before importing.
                case "importShader": Check(); string source = Path.GetFullPath(Text(p, "path")); LauncherMaintenance.NoReparse(source); if (!source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new Exception("请选择光影 ZIP。"); LauncherMaintenance.NoReparse(engine.ShaderDir); return Message(engine.Import(source));
                // Maintenance needs confirmation and the guards. The cache kinds clear local data,
                // the workshop kind rebuilds in the Steam lane, and any other kind throws.
                case "maintenance": Confirm(p); Check(); string kind = Text(p, "kind"); if (kind == "cache") return Message(LauncherMaintenance.ClearMultiplayerCache(engine)); if (kind == "cacheAll") return Message(LauncherMaintenance.ClearAllMultiplayerData(engine)); if (kind == "workshop") return Message(WithSteamLane(cancel.Token, () =>
                            LauncherMaintenance.RebuildWorkshop(engine, (v, t) => Report(v, t), cancel.Token))); throw new Exception("未知维护操作。");
                // A normal launch follows the same order as profileLaunch, but opens the game
                // through the Steam run link and carries no target.
                case "launch":
                    var normalPreflight = RequireLaunchPreflight();
                    if (test) throw new Exception("测试模式禁止启动游戏。");
                    PrepareStartupComponent();
                    CheckStorage();
                    // LaunchNormal receives the open-link callback and the evidence hook, so the
                    // commit happens inside it, just before staging.
                    var normalLaunch = LaunchProfiles.LaunchNormal(engine, startupSessionId, () => Links.Open("steam://rungameid/108600"), () => ValidateLaunchEvidence(normalPreflight), LaunchTiming);
                    normalLaunch.preflight = normalPreflight;
                    StartLaunchPlaytime();
                    return normalLaunch;
                // Only "dark" and "light" are accepted; the data folder is checked before the
                // theme file is saved.
                case "theme": string theme = Text(p, "value"); if (theme != "dark" && theme != "light") throw new Exception("未知主题。"); LauncherMaintenance.NoReparse(data); LauncherTheme.Create(theme == "light").Save(data); return new { value = theme };
                // Writes the chosen path to game-path.txt through a temp file, rebuilds the
                // version library with "steam" selected, and rebuilds the engine with the default
                // user.
                case "setGame":
                    string path = Text(p, "path"); LauncherMaintenance.NoReparse(path);
                    string marker = Path.Combine(data, "game-path.txt"); LauncherMaintenance.NoReparse(marker); Directory.CreateDirectory(data);
                    string tmp = marker + ".new-" + Guid.NewGuid().ToString("N");
                    // The temp file is replaced or moved into place, so the marker is never half
                    // written. The finally block deletes a temp file that failed to move.
                    try { File.WriteAllText(tmp, path, new UTF8Encoding(false)); if (File.Exists(marker)) File.Replace(tmp, marker, null); else File.Move(tmp, marker); }
                    finally { if (File.Exists(tmp)) File.Delete(tmp); }
                    // The legacy path and both version services follow the new selection before
                    // the engine is rebuilt.
                    legacyGame = path;
                    versions = new VersionLibrary(data, path, defaultUser);
                    versions.Select("steam");
                    versionInstall = new SteamVersionWorkflow(data, path, defaultUser);
                    // The engine is rebuilt last, with the default user and managed false, and
                    // Status reports the result.
                    SetEngine(path, defaultUser, false);
                    return Status();
                // Bundles the help text, the embedded profile guide, the policy notice and the
                // player guide into one reply.
                case "help": return new { help = ModernHelp() + "\r\n\r\n" + ProfileGuide(), policyReview = "工具定位与版权说明\r\n\r\n橙子3D一键启用工具是免费、非官方的安装、配置与启用辅助工具，旨在简化 Viewpoint、ZombieBuddy 及相关组件的使用流程，不售卖上述模组或第三方资源。\r\n\r\n本工具不代表游戏开发商、模组作者或其他权利人，也不表示获得其官方认可或授权。Viewpoint、ZombieBuddy、光影包及相关组件的版权归各自作者或权利人所有，其使用与分发条件以原作者许可证和说明为准。\r\n\r\n模组本体通过原作者发布渠道获取。本工具提供的中文说明和管理功能，不改变第三方内容的版权及许可条件。请支持原作者，并遵守相关使用规定。\r\n\r\n正式核心包不包含第三方光影或原作者封面。请从作者渠道获取资源，导入个人光影不会改变原作者许可。\r\n\r\n可选游戏内汉化：阿木汉化JAVA版，版权归阿木，工坊 3810637496。第一人称射击扩展：Shoot to Thrill，版权归 kiro，工坊 3813032735。工具从作者工坊获取文件，不内置或改写上述作者 JAR。安装后仍需玩家核对并批准 Java 模组。", playerGuide = engine.ManualGuide(), photoModeGuide = "第三方 DLSS 实验组件可在画面设置中启用或关闭；使用步骤见帮助。", boundaries = new[] { "https://dlss5-feeder.example/", "https://reshade.me/", "https://lumenitefx.example/" } };
                case "logs": return new { logs = log.ToArray(), diagnostics = Path.Combine(data, "diagnostics"), backups = Path.Combine(data, "backups") };
                case "reticleGet": return new { available = true, message = "启动器本地瞄准桥接已退役；使用作者原生控制与校准。" };
                case "reticleSave": CheckStorage(); return Message(new PresentationBridge().Retire(engine));
                // Open accepts only its fixed target names.
                case "open": return Open(Text(p, "target"));
                case "openContact":
                    LauncherContact.Open(p, test, Links.Open);
                    return Message("已打开官方 QQ 群邀请。");
                // The item must parse as a number and pass WorkshopWorker.AllowItem; test mode
                // then refuses to open the page.
                case "openOfficial": string item = Text(p, "item"); ulong workshopId; if (!ulong.TryParse(item, out workshopId) || !WorkshopWorker.AllowItem(workshopId)) throw new Exception("未知作者条目。"); if (test) throw new Exception("测试模式禁止打开外部页面。"); Links.Open("https://steamcommunity.com/sharedfiles/filedetails/?id=" + workshopId); return Message("已打开作者工坊页面。");
                // DLSS needs confirmation and the guards. Disable works in any mode, and enable
                // needs a real, non-test run.
                case "dlss": Confirm(p); Check(); string operation = Text(p, "operation");
                    var dlss = new DlssInstaller(engine.Game, data, test);
                    dlss.Progress = (v, t) => Report(v, t);
                    // Disable returns before the operation name is checked, so only enable and
                    // disable are accepted.
                    if (operation == "disable") return Message(dlss.Disable());
                    if (operation != "enable") throw new Exception("未知 DLSS 操作。");
                    // Enable downloads a component, which is forbidden in test mode.
                    if (test) throw new Exception("测试模式禁止真实下载 DLSS。");
                    string cache = Path.Combine(data, "DLSS-Cache");
                    // The verified cache path from ComponentCache.Prepare is what Enable installs
                    // from.
                    string verified = ComponentCache.Prepare(cache, (v, t) => Report(-1, t), cancel.Token);
                    // Check runs again because the download may have taken long enough for the
                    // install state to change.
                    Check(); return Message(dlss.Enable(verified));
                default: throw new Exception("未允许的操作：" + action);
            }
        }

        /// <summary>
        /// Rewrites fixed phrases of the shared help body into card-based wording. Replace does
        /// nothing when a phrase is absent, so a changed help body passes through unchanged.
        /// </summary>
        string ModernHelp() {
            return "点击组件卡片安装／卸载；基础组件卸载会关闭依赖它的物件、枪械、汉化。各可选组件独立处理失败结果。\r\n\r\n" +
                StartupHelp.Body(user)
                .Replace("主页面勾选需要的组件，点“安装”", "在组件卡片点击“安装”")
                .Replace("主页面勾选“游戏内中文（阿木汉化）”并安装", "在中文组件卡片点击安装")
                .Replace("卸载：只勾选不要的组件，点“卸载”。勾选基础 3D 时会连带关闭枪械和汉化；只卸载枪械请取消其余勾选。", "卸载：在对应组件卡片点击卸载；基础 3D 卸载时会连带关闭依赖组件。")
                + "\r\nJava 授权：逐项核对已安装模组及作者，勾选 Allow、Save decisions to disk 后确认；无需 Trust author。名称空白或来源未知请取消并检查日志。";
        }

        /// <summary>
        /// Reads the guide embedded in the assembly. If the resource is missing, the stream is null
        /// and the fallback sentence is returned.
        /// </summary>
        static string ProfileGuide() {
            using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream("Profiles.Guide.md"))
            using (StreamReader reader = stream == null ? null : new StreamReader(stream, Encoding.UTF8)) {
                return reader == null ? "存档与服务器功能说明见软件旁的使用说明。" : reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Maps a fixed set of target names to directories. The directory must already exist, and
        /// test mode refuses to open anything.
        /// </summary>
        object Open(string target) {
            string path;
            switch (target) {
                case "game": path = engine.Game; break;
                case "logs": path = Path.Combine(data, "diagnostics"); break;
                case "shaders": path = engine.ShaderDir; break;
                case "backups": path = Path.Combine(data, "backups"); break;
                case "notices": path = BundledAssets.NoticePath; break;
                default: throw new Exception("未允许的目录。");
            }
            // A missing directory throws with its path rather than creating it.
            if (!Directory.Exists(path)) throw new Exception("目录尚不存在：" + path);
            if (test) throw new Exception("测试模式禁止打开外部程序。");
            Links.Open(path);
            return Message("已打开目录。");
        }

        /// <summary>
        /// Builds a change stamp over a set of files. Paths are de-duplicated and sorted
        /// case-insensitively and each is checked for reparse points. Each becomes a line
        /// "fullpath:hash" or "fullpath:missing", and the whole text is hashed.
        /// </summary>
        static string HashPaths(IEnumerable<string> paths) {
            StringBuilder text = new StringBuilder();
            // Sorting makes the stamp independent of input order, and de-duplication stops a path
            // listed twice from changing it.
            foreach (string path in paths.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) {
                LauncherMaintenance.NoReparse(path);
                // A missing file still contributes a line, so creating it later changes the stamp.
                // Example: paths a and b with b absent give "A:<hash>\nB:missing\n".
                text.Append(Path.GetFullPath(path)).Append(':').Append(File.Exists(path) ? DlssInstaller.HashFile(path) : "missing").Append('\n');
            }
            // The final stamp is the hash of the UTF-8 bytes of all the lines.
            return DlssInstaller.Hash(Encoding.UTF8.GetBytes(text.ToString()));
        }
        /// <summary>
        /// Covers every settings file under the user folder, present or not.
        /// </summary>
        string SettingsStamp() { return HashPaths(ViewpointSettings.Files.Select(f => Path.Combine(user, f))); }
        /// <summary>
        /// Covers the live selection file plus every zip in the shader directory, so adding or
        /// removing a pack changes the stamp.
        /// </summary>
        string ShaderStamp() { return HashPaths(new[] {
            Path.Combine(user, "viewpoint-live.properties")
        }.Concat(Directory.Exists(engine.ShaderDir) ? Directory.GetFiles(engine.ShaderDir, "*.zip") : new string[0])); }
        /// <summary>
        /// Covers the config, the mods file, fixed launcher json and bat files, and every matching
        /// json and bat in the game folder. Duplicates from the patterns are merged by HashPaths.
        /// </summary>
        string MemoryStamp() {
            List<string> paths = new List<string> { engine.Config, Path.Combine(engine.Game, "ProjectZomboid32.json"), Path.Combine(engine.Game, "ProjectZomboid64.bat"), Path.Combine(engine.Game, "ProjectZomboid32.bat"), engine.Mods };
            // The pattern scan runs only when the game folder exists; the fixed entries then show
            // as missing.
            if (Directory.Exists(engine.Game)) paths.AddRange(Directory.GetFiles(engine.Game, "ProjectZomboid*.json")
                .Concat(Directory.GetFiles(engine.Game, "ProjectZomboid*.bat")));
            return HashPaths(paths);
        }

        /// <summary>
        /// Hashes the files, reads the heap size and memory info, then hashes again. Only a stable
        /// stamp is stored, so memorySave can accept it.
        /// </summary>
        object MemoryGet() {
            string stamp = MemoryStamp();
            int current = LauncherMaintenance.ReadHeapGiB(engine);
            LauncherMemoryInfo memory = LauncherMaintenance.MemoryInfo();
            // A different second stamp means a file changed during the read, and the result is
            // discarded.
            if (stamp != MemoryStamp()) throw new Exception("读取期间启动配置改变，请重试。");
            // Stamps accumulate until SetEngine clears them; any stored stamp is accepted while it
            // still matches the files.
            memorySnapshots.Add(stamp);
            return new { value = current, physical = memory.TotalGiB, available = memory.AvailableGiB, maximum = memory.MaximumHeapGiB, recommended = memory.RecommendedHeapGiB, stamp = stamp };
        }
        /// <summary>
        /// Same double-stamp pattern as MemoryGet. The loaded snapshot is stored under its stamp,
        /// and each value is described from SettingsCatalog.
        /// </summary>
        object SettingsGet() {
            string stamp = SettingsStamp(); ViewpointSettings current = new ViewpointSettings(user, Path.Combine(data, "backups"));
            if (stamp != SettingsStamp() || current.Changed()) throw new Exception("读取期间设置改变，请重试。");
            settingSnapshots[stamp] = current;
            var values = current.Values.Select(p => {
                // Keys have the form "section|name"; the part after the first bar is the catalog
                // key, so every key needs at least one bar.
                string keyName = p.Key.Split(new[] { '|' })[1];
                SettingInfo info = SettingsCatalog.Find(keyName);
                // A key the catalog does not know is labelled with its raw name and shown
                // read-only.
                return new { key = p.Key, label = info == null ? keyName : info.Name, category = SettingsCatalog.Group(keyName), description = SettingsCatalog.Description(keyName), kind = info == null ? "readonly" : info.Kind, choices = info == null ? null : info.Choices, value = p.Value, editable = info != null && info.Kind != "readonly" };
            }).ToArray();
            // With no settings files yet, the reply carries a note instead of an empty screen.
            return new { stamp = stamp, settings = values, notes = current.Values.Count == 0 ? new[] { "尚未生成实际设置文件；请进入游戏后再读取。" } : new string[0] };
        }
        /// <summary>
        /// Same pattern for shaders: stamp, load, recheck, store the snapshot and list the packs. A
        /// pack can be selected only when it is valid.
        /// </summary>
        object ShadersGet() {
            string stamp = ShaderStamp(); ShaderSelection current = new ShaderSelection(user, Path.Combine(data, "backups"));
            if (stamp != ShaderStamp() || current.Changed()) throw new Exception("读取期间光影改变，请重试。");
            shaderSnapshots[stamp] = current;
            return new {
                selected = current.Selected,
                packs = current.Packs.Select(p => new {
                    id = p.Id,
                    name = p.Name,
                    description = p.Description,
                    selectable = p.Valid,
                    source = p.File
                }).ToArray(),
                stamp = stamp
            };
        }
        /// <summary>
        /// Looks for a line of the form "mod = id," in the mods file, allowing spaces around the
        /// equals sign. The id is regex-escaped, and a missing file means not listed.
        /// </summary>
        bool Mod(string id) { return File.Exists(engine.Mods) && Regex.IsMatch(File.ReadAllText(engine.Mods), "(?m)^\\s*mod\\s*=\\s*" + Regex.Escape(id) + "\\s*,"); }
        /// <summary>
        /// Reports whether a component's files are present and valid. Validators that throw and
        /// unknown ids both give false.
        /// </summary>
        bool ValidComponent(string id) {
            try {
                switch (id) {
                    case "buddy": return CoreComponents.BuddyDownloaded(engine);
                    case "viewpoint": return engine.HasView;
                    case "base": return engine.HasView && File.Exists(Path.Combine(engine.BuddyLib, "ZombieBuddy.jar")) && File.Exists(Path.Combine(engine.BuddyLib, "zbNative.dll"));
                    case "models": return engine.HasModels;
                    case "shoot": ShootClient.Validate(InstallWorkflow.Source(engine, 3813032735ul)); return true;
                    case "chinese": ChinesePatch.Validate(InstallWorkflow.Source(engine, 3810637496ul)); return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Builds the main status reply. It refreshes the sources, probes the game files and
        /// client, reads recovery and launch state, builds the component cards, and computes a
        /// revision hash over the config, mods and settings files.
        /// </summary>
        object Status() {
            // Sources are resolved again so the cards see items downloaded since the last status.
            ApplySources();
            string g = engine.Game;
            GameVersionInfo reportedGameVersion = LauncherStatusMetadata.GameVersion(engine.Game);
            // The executable flag needs both the engine config and the 64-bit executable to be
            // present.
            bool exe = File.Exists(engine.Config) && File.Exists(Path.Combine(engine.Game, "ProjectZomboid64.exe"));
            bool client = ClientRunning(); bool buddyActive = engine.Enabled;
            bool buddyReady = File.Exists(Path.Combine(engine.Game, "ZombieBuddy.jar")) &&
                File.Exists(Path.Combine(engine.Game, "zbNative.dll"));
            BuddyRecoveryState buddyRecovery = BuddyTakeover.RecoveryStatus(engine);
            string theme = LauncherTheme.Load(data).Light ? "light" : "dark";
            var versionStatus = LaunchProfiles.State(engine);
            var startupPending = StartupStatus();
            HardwareInfo hardware = test ? HardwareProbe.Unknown() : HardwareProbe.Cached();
            // busy is always reported false here; only the percent and text come from Report.
            var feedback = new { busy = false, percent = progressValue, text = progressText };
            var cards = Cards(new object[] {
                Card("base", "基础 3D + Buddy", "Viewpoint 第一／第三人称视角与 Buddy 加载器。首次使用请完成 Java 授权。", "3809306528", engine.Enabled),
                Card("models", "额外 3D 物件", "PZVoxelStudioViewpoint 物件模型，需要基础组件。", "3810302175", Mod("PZVoxelStudioViewpoint")),
                Card("shoot", "第一人称枪械瞄准", "Shoot to Thrill 多人版；使用作者原生控制与个人校准。", "3813032735", ShootClient.Enabled(engine)),
                Card("chinese", "游戏内中文", "阿木汉化 JAVA 版；需简体中文并批准 amu.javacn。", "3810637496", ChinesePatch.Enabled(engine))
            });
            // The revision changes whenever the config, the mods file or any settings file
            // changes.
            return new { game = g, gameVersion = reportedGameVersion, exe = exe, client = client, buddy = buddyActive, buddyReady = buddyReady,
                buddyRecovery = buddyRecovery,
                theme = theme, versionRecovery = versionStatus, startupPending = startupPending, hardware = hardware, feedback = feedback,
                items = cards, revision = HashPaths(new[] { engine.Config, engine.Mods }.Concat(ViewpointSettings.Files.Select(f => Path.Combine(user, f)))) };
        }

        /// <summary>
        /// Puts the two core cards first, decorates each card with ComponentEvidence, then appends
        /// one decorated card per addon with its download, preload and version state.
        /// </summary>
        object[] Cards(object[] core) {
            // The core list becomes buddy, viewpoint, then the cards the caller passed in.
            core = new object[] {
                Card("buddy", "ZombieBuddy · Java 框架", "独立 Java 框架；首次使用需完成 Java 授权。", "3619862853", CoreComponents.FrameworkReady(engine)),
                Card("viewpoint", "Viewpoint · 第一／第三人称", "需要 Buddy；可独立移除视角组件。", "3809306528", CoreComponents.ViewpointConfigured(engine))
            }.Concat(core).ToArray();
            var cards = core.Select(c => {
                // A JSON round trip reads the id from the anonymous card objects.
                string key = System.Convert.ToString(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new JavaScriptSerializer().Serialize(c))["id"]);
                return ComponentEvidence.Decorate(engine, key, c);
            }).ToList();
            // For each addon, a lookup failure leaves downloaded false and adds the exception text
            // to the reason.
            foreach (var addon in ViewpointAddons.All) {
                bool downloaded = false;
                bool preload = false;
                string version = "未下载";
                string validationError = addon.Warning;
                try {
                    AddonFiles files = ViewpointAddons.Find(engine, addon);
                    downloaded = true;
                    preload = ViewpointAddons.Preload(files);
                    // modversion is preferred over version. Files that declare neither are
                    // labelled as having no declared version.
                    string declaredVersion;
                    if (files.Metadata.TryGetValue("modversion", out declaredVersion) ||
                        files.Metadata.TryGetValue("version", out declaredVersion)) version = declaredVersion;
                    else version = "作者未声明版本";
                } catch (Exception ex) {
                    // The addon's own warning and the lookup error are joined by a space, or the
                    // error stands alone if there is no warning.
                    validationError = validationError + (validationError == "" ? "" : " ") + ex.Message;
                }
                var card = new
                {
                    id = addon.Key,
                    title = addon.Title,
                    description = addon.Description,
                    item = addon.Item.ToString(),
                    downloaded = downloaded,
                    enabled = ViewpointAddons.Enabled(engine, addon),
                    version = version,
                    optional = true,
                    supported = preload,
                    reason = validationError,
                    purpose = preload ? "客户端预加载" : "本地模组",
                    impact = "独立扩展，可按需安装和卸载。"
                };
                cards.Add(ComponentEvidence.Decorate(engine, addon.Key, card));
            }
            return cards.ToArray();
        }
        /// <summary>
        /// The item id must be numeric because it is parsed with ulong.Parse for the local version.
        /// Base, buddy, viewpoint and chinese are never optional.
        /// </summary>
        object Card(string id, string title, string description, string item, bool configured) {
            return new {
                id = id, title = id == "models" ? "6244 3D Models · 物件模型" : title, description = description, item = item,
                downloaded = ValidComponent(id), enabled = configured, optional = id != "base" && id != "buddy" && id != "viewpoint" && id != "chinese",
                localVersion = LocalVersion(engine, id, ulong.Parse(item))
            };
        }

        /// <summary>
        /// Buddy has its own version lookup. Other keys map to a fixed mod name and read
        /// modversion, then version, from the found metadata. Any failure gives the fallback text.
        /// </summary>
        static string LocalVersion(Engine e, string key, ulong item) {
            if (key == "buddy") return CoreComponents.Version(e);
            try {
                string name = key == "base" || key == "viewpoint" ? "Viewpoint" : key == "models" ?
                    "PZVoxelStudioViewpoint" : key == "shoot" ? "ShootToThrillMultiplayer" :
                    ChinesePatch.Id;
                AddonFiles found = ViewpointAddons.Find(e, new ViewpointAddon(key, item, name, key, "", ""));
                string version;
                if (found.Metadata.TryGetValue("modversion", out version) || found.Metadata.TryGetValue("version", out version)) return version;
            } catch { }
            return "本地版本未声明／来源待核对";
        }

        /// <summary>
        /// The default fetch. Without update it downloads every id. With update it checks the plan,
        /// downloads only the items that need it, and overwrites their paths. Example: ids {A, B}
        /// with Needed {B} fetch only B and return A's existing path with B's fresh one.
        /// </summary>
        Dictionary<ulong, string> Download(Engine e, ulong[] ids, Action<int, string> progress, CancellationToken token, bool update) {
            if (test) throw new Exception("测试模式禁止真实工坊下载。");
            // Test mode has already thrown above, so only real runs reach the workshop worker.
            if (!update) return WorkshopWorker.Fetch(e.Game, ids, progress, token, false);
            // The plan supplies the existing paths, and only Needed items are downloaded again.
            WorkshopPlan plan = WorkshopUpdate.Check(e, ids, token);
            if (plan.Needed.Count > 0) {
                var fresh = WorkshopWorker.Fetch(e.Game, plan.Needed.ToArray(), progress, token, true);
                foreach (var item in fresh) plan.Paths[item.Key] = item.Value;
            }
            return plan.Paths;
        }

        /// <summary>
        /// Downloads inside the Steam lane with the local token. It requires every id to come back
        /// with an existing folder, applies the paths to the engine, then merges them into
        /// workshop-paths.json.
        /// </summary>
        Dictionary<ulong, string> Fetch(ulong[] ids, bool update) {
            Check();
            Dictionary<ulong, string> paths = WithSteamLane(cancel.Token, () =>
                fetch(engine, ids, (v, t) => Report(v, t), cancel.Token, update));
            // A download finished after cancellation is discarded before the engine is changed.
            cancel.Token.ThrowIfCancellationRequested();
            // A missing id or a vanished folder fails the whole fetch, so InstallWorkflow never
            // sees partial results.
            if (paths == null || ids.Any(id => !paths.ContainsKey(id) || !Directory.Exists(paths[id]))) throw new Exception("下载结果缺少完整条目。");
            InstallWorkflow.Apply(engine, paths);
            LauncherMaintenance.NoReparse(data); Directory.CreateDirectory(data);
            string marker = Path.Combine(data, "workshop-paths.json"); LauncherMaintenance.NoReparse(marker);
            // Existing entries are kept. New ones overwrite by the decimal id string, and the file
            // is rewritten without a BOM.
            Dictionary<string, string> recorded = File.Exists(marker) ? new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(marker)) : new Dictionary<string, string>();
            foreach (var item in paths) recorded[item.Key.ToString()] = item.Value;
            File.WriteAllText(marker, new JavaScriptSerializer().Serialize(recorded), new UTF8Encoding(false));
            return paths;
        }
        /// <summary>
        /// Enables the base set, keeping the models mod when it is already listed. The default
        /// shader is applied once only if the user has no graphics.pack selection and the bundled
        /// shader zip is present.
        /// </summary>
        string InstallBase() {
            Check();
            bool replaceModels = Mod("PZVoxelStudioViewpoint");
            string result = InstallWorkflow.Enable(engine, replaceModels, ids => Fetch(ids, false));
            string selection = Path.Combine(user, "viewpoint-live.properties");
            // An existing graphics.pack value means the user already chose a shader, so the
            // default is not applied.
            bool userSelection = File.Exists(selection) && new PropertyDocument(File.ReadAllBytes(selection)).Values.ContainsKey("graphics.pack");
            // DefaultOnce writes a marker file in data, so this runs at most once per data folder.
            if (!userSelection && File.Exists(Path.Combine(engine.ShaderDir, "Eclipse-Viewpoint-jianghuiban-v3.zip")))
                result += "\r\n" + new ShaderSelection(user, Path.Combine(data, "backups")).DefaultOnce(
                    Path.Combine(data, "shader-default-installed.txt"), Running());
            return result;
        }
        /// <summary>
        /// Downloads a component only when ValidComponent says its files are missing or invalid,
        /// then enables it.
        /// </summary>
        string InstallOptional(string id) {
            Check();
            // The models component edits the mods file through Models under the play-profile lock.
            if (id == "models") { if (!ValidComponent(id)) Fetch(new[] { 3810302175ul }, false); return Models(true); }
            if (id == "shoot") { if (!ValidComponent(id)) Fetch(new[] { 3813032735ul }, false); return new ShootClient().Enable(engine, InstallWorkflow.Source(engine, 3813032735ul)); }
            if (id == "chinese") { if (!ValidComponent(id)) Fetch(new[] { 3810637496ul }, false); return new ChinesePatch().Enable(engine, InstallWorkflow.Source(engine, 3810637496ul)); }
            // For addons, a failed Find means the files are absent, so they are fetched before the
            // switch.
            if (ViewpointAddons.All.Any(a => a.Key == id)) {
                var addon = ViewpointAddons.Get(id);
                try { ViewpointAddons.Find(engine, addon); }
                catch { Fetch(new[] { addon.Item }, false); }
                return ViewpointAddons.Switch(engine, id, true);
            }
            throw new Exception("未知组件。");
        }
        /// <summary>
        /// Runs work for each id and gathers "[完成]" or "[失败]" entries. Cancellation stops the whole
        /// batch, while any other error only marks that id.
        /// </summary>
        string Batch(IEnumerable<string> ids, Func<string, string> work) {
            var messages = new List<string>();
            foreach (string id in ids) {
                // Cancellation is checked between items, so a cancel stops before the next
                // component starts.
                cancel.Token.ThrowIfCancellationRequested();
                // Each entry is a marker line plus the item's output, and entries are separated by
                // blank lines.
                try { messages.Add("[完成] " + id + "\r\n" + work(id)); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { messages.Add("[失败] " + id + "\r\n" + ex.Message); }
            }
            // FinishTask and componentsAction look for the failure marker to report a partial
            // result.
            return string.Join("\r\n\r\n", messages);
        }
        /// <summary>
        /// Validates the component and operation, refuses while a workshop rebuild is pending, then
        /// handles uninstall, install or update. Dependency order is enforced: base before optional
        /// parts, and the framework before chinese.
        /// </summary>
        string Components(string id, string op, Dictionary<string, object> p) {
            // The operator precedence is explicit: an unknown id, or an unknown operation, throws.
            if (!new[] { "buddy", "viewpoint", "base", "models", "shoot", "chinese", "all" }.Contains(id) && !ViewpointAddons.All.Any(a => a.Key == id) || !new[] { "install", "uninstall", "update" }.Contains(op)) throw new Exception("未知组件或操作。");
            Check();
            // The rebuild marker in data blocks all component work until the maintenance task
            // completes.
            if (File.Exists(Path.Combine(data, "workshop-rebuild.pending"))) throw new Exception("工坊重新下载尚未完成，请先重试维护任务。");
            // Uninstalling core pieces needs confirmation; optional parts switch off without it.
            if (op == "uninstall") {
                if (id == "buddy" || id == "viewpoint") { Confirm(p); return engine.SwitchComponent(id, false); }
                // Removing base, all or roofs requires roofRemovalAcknowledged whenever the
                // tile-fix mod entry is listed.
                if (id == "base" || id == "all" || id == "roofs") {
                    if (Mod("ViewpointTileFix") && !Flag(p, "roofRemovalAcknowledged"))
                        throw new Exception("完整屋顶可能有已保存标记，请先按作者说明清理，并明确确认屋顶移除提示。");
                }
                // Base removal first switches off every enabled addon. If any addon switched off
                // successfully, the base switch runs inside Batch; otherwise it runs directly, and
                // a failure throws.
                if (id == "base" || id == "all") {
                    Confirm(p);
                    engine.ValidateSwitchJson();
                    string view = Batch(ViewpointAddons.All.Where(a => ViewpointAddons.Enabled(engine, a)).Select(a => a.Key),
                        a => ViewpointAddons.Switch(engine, a, false));
                    // With no addons enabled, the addon batch is empty, so base is switched
                    // directly and its errors propagate.
                    return view + "\r\n" + (view.Contains("[完成]") ? Batch(new[] { "base" }, a => engine.Switch(false, false)) : engine.Switch(false, false));
                }
                if (ViewpointAddons.All.Any(a => a.Key == id)) return ViewpointAddons.Switch(engine, id, false);
                return id == "models" ? Models(false) : id == "shoot" ? new ShootClient().Disable(engine) : new ChinesePatch().Disable(engine);
            }
            // The framework and viewpoint install on their own; chinese needs the framework, and
            // every other part needs base.
            if (op == "install") {
                if (id == "buddy" || id == "viewpoint") return InstallCore(id);
                // Chinese installs the framework first unless it is already ready, then the
                // component.
                if (id == "chinese") {
                    string coreNote = CoreComponents.FrameworkReady(engine) ? "Buddy 已配置。" : InstallCore("buddy");
                    return coreNote + "\r\n" + InstallOptional(id);
                }
                if (id == "base") return InstallBase();
                // Optional parts skip reinstalling base when it is already ready and the view is
                // present. "all" then installs models, shoot and chinese as one batch.
                string prefix = ShootClient.BaseReady(engine) && engine.HasView ? "基础组件已配置。" : InstallBase();
                return prefix + "\r\n" + Batch(id == "all" ? new[] { "models", "shoot", "chinese" } : new[] { id }, InstallOptional); }
            // Updating "all" covers base, models, shoot and chinese; addons are updated only by
            // their own key.
            return Batch(id == "all" ? new[] { "base", "models", "shoot", "chinese" } : new[] { id }, Update);
        }

        /// <summary>
        /// Downloads the framework and, for viewpoint, the view files if missing, then switches
        /// them on. Installing viewpoint only switches the framework when it is not yet ready.
        /// </summary>
        string InstallCore(string id) {
            Check();
            List<ulong> needed = new List<ulong>();
            if (!CoreComponents.BuddyDownloaded(engine)) needed.Add(3619862853ul);
            if (id == "viewpoint" && !engine.HasView) needed.Add(3809306528ul);
            if (needed.Count > 0) Fetch(needed.ToArray(), false);
            // A ready framework is left untouched when installing viewpoint; otherwise it is
            // switched on first.
            string buddy = CoreComponents.FrameworkReady(engine) && id == "viewpoint" ? "Buddy 已配置。" : engine.SwitchComponent("buddy", true);
            return id != "viewpoint" ? buddy : buddy + "\r\n" + engine.SwitchComponent("viewpoint", true);
        }
        /// <summary>
        /// Re-downloads with update checking, then re-enables only the parts that were active
        /// before, so an update never turns on a component the user had off.
        /// </summary>
        string Update(string id) {
            Check();
            // For the core pieces, the active state is read before the fetch, because fetching may
            // change what is detected.
            if (id == "buddy" || id == "viewpoint") {
                bool active = id == "buddy" ? CoreComponents.FrameworkReady(engine) : CoreComponents.ViewpointConfigured(engine);
                Fetch(new[] { id == "buddy" ? 3619862853ul : 3809306528ul }, true);
                return active ? InstallCore(id) : "作者文件已核对；原本未启用，保留关闭状态。";
            }
            // Addons follow the same rule: refresh the files, then switch on again only if they
            // were enabled.
            if (ViewpointAddons.All.Any(a => a.Key == id)) {
                var addon = ViewpointAddons.Get(id);
                bool active = ViewpointAddons.Enabled(engine, addon);
                Fetch(new[] { addon.Item }, true);
                return active ? ViewpointAddons.Switch(engine, id, true) : "作者文件已核对；仍保持未启用。";
            }
            // The on state for base, models, shoot and chinese is read before Fetch for the same
            // reason.
            bool on = id == "base" ? engine.Enabled : id == "models" ? Mod("PZVoxelStudioViewpoint") : id == "shoot" ? ShootClient.Enabled(engine) : ChinesePatch.Enabled(engine);
            // For base and shoot, the old presentation bridge is retired first, and its note is
            // appended to the result or the error.
            string presentationNote = id == "base" || id == "shoot" ? new PresentationBridge().Retire(engine) : "";
            try {
                Fetch(id == "base" ? InstallWorkflow.Requested(false) : new[] { id == "models" ? 3810302175ul : id == "shoot" ? 3813032735ul : 3810637496ul }, true);
                string result = on ? (id == "base" ? InstallBase() : InstallOptional(id)) : "作者文件已核对；原本未启用，保留关闭状态。";
                return result + (presentationNote == "" ? "" : "\r\n" + presentationNote);
            } catch (Exception ex) {
                if (presentationNote == "") throw;
                string message = ex.Message + "\r\n" + presentationNote;
                // Rebuilding the exception keeps the cancelled type, so Execute still records the
                // task as cancelled.
                if (ex is OperationCanceledException) throw new OperationCanceledException(message, ex, ((OperationCanceledException)ex).CancellationToken);
                throw new Exception(message, ex);
            }
        }
        /// <summary>
        /// Models edits the mods file only while holding the play-profile transaction lock.
        /// </summary>
        string Models(bool on) { using (PlayProfileTransaction.Lock(engine)) return ModelsUnlocked(on); }
        /// <summary>
        /// Adds or removes the models mod line inside the mods block. It writes a backup with a
        /// manual note, writes a temp file, and checks the file is byte-identical to what was read
        /// before replacing it. An unchanged result writes nothing.
        /// </summary>
        string ModelsUnlocked(bool on) {
            Check();
            if (on && !ShootClient.BaseReady(engine)) throw new Exception("请先安装基础 3D 和 Buddy。");
            LauncherMaintenance.NoReparse(engine.Mods); if (!File.Exists(engine.Mods)) return "物件模型未启用。";
            byte[] bytes = File.ReadAllBytes(engine.Mods);
            // A leading BOM is stripped before parsing, and the file is written back without one.
            string text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
            // The block ends at the first closing brace, so a nested brace inside it would cut the
            // match short.
            Match body = Regex.Match(text, @"\bmods\s*\{(?<body>[^}]*)\}");
            if (!body.Success) throw new Exception("模组列表格式无法识别。");
            // Every existing models line is removed first, so enabling never duplicates it.
            string replacement = Regex.Replace(body.Groups["body"].Value, @"(?m)^[ \t]*mod\s*=\s*PZVoxelStudioViewpoint\s*,[^\r\n]*(?:\r?\n|$)", "");
            // Enabling trims trailing whitespace and appends one line. Example: body "\r\n    mod
            // = A," plus the new line gives "\r\n    mod = A,\r\n    mod = <models>,\r\n".
            if (on) replacement = replacement.TrimEnd() + "\r\n    mod = PZVoxelStudioViewpoint,\r\n";
            string updated = text.Substring(0, body.Groups["body"].Index) + replacement + text.Substring(body.Groups["body"].Index + body.Groups["body"].Length);
            // An unchanged result writes no file and no backup.
            if (updated == text) return "物件模型状态已保持。";
            // Each change gets its own backup folder named with a new GUID.
            string backup = Path.Combine(data, "backups", "models-" + Guid.NewGuid().ToString("N"));
            LauncherMaintenance.NoReparse(backup); Directory.CreateDirectory(backup);
            File.WriteAllBytes(Path.Combine(backup, "default.txt"), bytes);
            File.WriteAllText(Path.Combine(backup, "人工恢复物件模型.txt"), "退出游戏后仅添加／移除 default.txt 的 PZVoxelStudioViewpoint 行。整份恢复会覆盖后续更改。原路径：" + engine.Mods);
            // The temp file sits next to the mods file so File.Replace swaps within one folder.
            string tmp = engine.Mods + ".modern-" + Guid.NewGuid().ToString("N");
            // Check runs again and the bytes are compared after the temp file is written. A file
            // changed by anything else since the read is refused rather than overwritten.
            try { File.WriteAllText(tmp, updated, new UTF8Encoding(false)); Check(); if (!File.ReadAllBytes(engine.Mods).SequenceEqual(bytes)) throw new Exception("模组列表已改变，拒绝覆盖。"); File.Replace(tmp, engine.Mods, null); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
            return (on ? "已启用物件模型。" : "已停用物件模型，保留其他组件。") + "\r\n备份：" + backup;
        }

        /// <summary>
        /// Accepts only a non-string enumerable whose elements are all strings.
        /// </summary>
        static string[] ModArray(Dictionary<string, object> p) {
            object value;
            if (!p.TryGetValue("mods", out value) || value is string || !(value is System.Collections.IEnumerable)) throw new Exception("模组清单必须为数组。");
            return ((System.Collections.IEnumerable)value).Cast<object>().Select(o => { if (!(o is string)) throw new Exception("模组标识必须为文本。"); return (string)o; }).ToArray();
        }
        /// <summary>
        /// Picks the message for the log. It tries PlayProfileResult, then BuddyTakeoverResult,
        /// then a public message property, as anonymous types expose it, then a string message
        /// field, then a dictionary key. It falls back to the task title, and every found message
        /// is sanitised.
        /// </summary>
        static string SafeResultMessage(object result, string title) {
            var play = result as PlayProfileResult;
            if (play != null) return LauncherJournal.Sanitize(play.message);
            var buddy = result as BuddyTakeoverResult;
            if (buddy != null) return LauncherJournal.Sanitize(buddy.message);
            if (result != null) {
                var property = result.GetType().GetProperty("message");
                if (property != null) { string value = property.GetValue(result, null) as string; if (value != null) return LauncherJournal.Sanitize(value); }
                var field = result.GetType().GetField("message");
                if (field != null && field.FieldType == typeof(string)) { string value = field.GetValue(result) as string; if (value != null) return LauncherJournal.Sanitize(value); }
                var dictionary = result as Dictionary<string, object>;
                object value2;
                if (dictionary != null && dictionary.TryGetValue("message", out value2) && value2 is string) return LauncherJournal.Sanitize((string)value2);
            }
            return title;
        }
        /// <summary>
        /// Logs the message and ends the journal task. Typed results map their status; other
        /// results are marked partial when the failure or pending-cleanup marker appears.
        /// </summary>
        void FinishTask(object result, string action, Dictionary<string, object> payload) {
            string message = SafeResultMessage(result, TaskTitle(action, payload));
            // The log keeps only the newest 100 entries after each append.
            lock (gate) { log.Add(DateTime.Now.ToString("HH:mm:ss") + " " + message); if (log.Count > 100) log.RemoveAt(0); }
            var buddy = result as BuddyTakeoverResult;
            var play = result as PlayProfileResult;
            var java = result as JavaComponents.Result;
            var force = result as ForceTakeover.Result;
            // The first typed result that matches provides the status; any other result type has
            // none.
            string status = buddy != null ? buddy.status : play != null ? play.status : java != null ? java.status : force == null ? null : force.status;
            if (status != null) {
                // Completed, recovered and unchanged count as success and report 100. Partial and
                // recoveryRequired become partial, cancelled stays cancelled, and anything else is
                // failed.
                bool ok = status == "completed" || status == "recovered" || status == "unchanged";
                string item = ok ? "completed" : status == "partial" || status == "recoveryRequired" ? "partial" :
                    status == "cancelled" ? "cancelled" : "failed";
                journal.Finish(item, "[" + status + "] " + message);
                Report(ok ? 100 : -1, message);
                return;
            }
            // For untyped results, a "[失败]" or "[待清理]" marker means partial success with -1
            // progress.
            bool warning = message.Contains("[失败]") || message.Contains("[待清理]");
            journal.Finish(warning ? "partial" : "completed", message);
            Report(warning ? -1 : 100, warning ? "部分完成；请核对各组件失败原因、待清理文件和当前配置。" : action == "launch" ? "启动请求已发送。" : action == "profileLaunch" ? "所选启动目标已提交。" : "操作完成");
        }
        /// <summary>
        /// Maps an action to its journal title. Any other maintenance kind than cache or cacheAll
        /// gets the workshop-rebuild title, and unlisted actions use their own name.
        /// </summary>
        static string TaskTitle(string action, Dictionary<string, object> p) {
            object kindValue;
            // A maintenance payload whose kind is not a string is converted with Convert.ToString
            // before the comparison.
            if (action == "maintenance" && p != null && p.TryGetValue("kind", out kindValue)) {
                var kind = Convert.ToString(kindValue);
                return kind == "cache" ? "清除多人缓存" : kind == "cacheAll" ? "彻底清除多人本地数据" : "重新下载创意工坊模组";
            }
            Dictionary<string, string> titles = new Dictionary<string, string> {
                {"forceTakeoverApply", "强制接管启动参数与组件"}, {"forceTakeoverRecover", "恢复强制接管改动"}, {"javaComponentsApply", "管理 Java 模组"}, {"javaComponentsRecover", "恢复 Java 模组操作"},
                {"worldEditRecover", "恢复存档状态"}, {"houseTransferApply", "迁移房屋区域"}, {"versionSelect", "切换游戏版本"}, {"versionImport", "添加已有版本"}, {"versionPreserve", "保存独立版本"}, {"versionInstallBegin", "准备 Steam 安装"}, {"versionInstallComplete", "保存新游戏版本"},
                {"versionInstallCancel", "取消版本安装"}, {"backupCreate", "备份存档"}, {"backupRestore", "恢复存档"}, {"backupDelete", "删除存档备份"}, {"backupSettingsSave", "保存自动备份设置"},
                {"playProfileCapture", "捕获当前游玩配置"}, {"playProfileSave", "保存游玩配置"}, {"playProfileDelete", "删除游玩配置"}, {"playProfileSelect", "选择游玩配置"},
                {"playProfileImport", "导入游玩配置"}, {"playProfileApply", "应用已预览的游玩配置"}, {"playProfileRecover", "恢复游玩配置应用"},
                {"buddyTakeover", "接管旧 Buddy 启动参数"}, {"buddyRecover", "恢复旧启动参数接管"},
                {"componentsAction", "处理模组组件"}, {"memorySave", "保存游戏内存"}, {"settingsSave", "保存 Viewpoint 画面设置"},
                {"profileLaunch", "启动指定存档或服务器"}, {"launch", "启动游戏"}, {"steamDownload", "订阅并下载工坊模组"}, {"modAutoSort", "自动排序默认模组"},
                {"modProfileActivate", "启用模组配置"}, {"modProfileSave", "保存模组配置"}, {"saveSave", "保存存档模组清单"}, {"playtimeSettings", "设置游玩提醒"}, {"favoriteImport", "导入原版服务器收藏"}
            };
            string title; return titles.TryGetValue(action, out title) ? title : action;
        }

        /// <summary>
        /// Idempotent through the disposed flag. It cancels all work under gate, then disposes the
        /// content services, feedback, startup lease, log analysis, display cache and workshop
        /// preparation outside the lock.
        /// </summary>
        public void Dispose() {
            lock (gate) {
                if (disposed) return;
                disposed = true;
                cancel.Cancel();
                foreach (var request in networkRequests) request.Cancel();
                // While a busy action still runs, the cancel source stays undisposed because that
                // action keeps using its token.
                if (!busy) cancel.Dispose();
            }
            // Service disposal happens outside gate, so slow disposers do not block Busy checks.
            DisposeContentLibrary();
            DisposeFeedback();
            DisposeStartup();
            DisposeLogAnalysis();
            SaveProfiles.InvalidateDisplay(engine);
            if (workshopPreparation != null) workshopPreparation.Dispose();
        }

        /// <summary>
        /// Reads the launch session nonce before closing clients. Clients seen by the close feed
        /// both startup reconciliation and stopped-session recovery, and failures only reach the
        /// diagnostics journal.
        /// </summary>
        object ForceCloseGame(Dictionary<string, object> payload) {
            string sessionId = null;
            // The nonce must be read before the close, because the recovery it identifies may
            // change once clients stop.
            try { sessionId = LaunchProfiles.RecoveryNonce(engine); }
            catch (Exception ex) {
                journal.Diagnostic("关闭前启动会话无法核实：" + ex.Message);
            }
            List<ClientIdentity> observed = new List<ClientIdentity>();
            // Each client the close observes is collected through observed.Add.
            object result = clientClose.Close(engine.Game, payload, cancel.Token, observed.Add);
            // Matching the closed clients can move a submitted attempt for this session to
            // observed.
            if (observed.Count > 0 && sessionId != null)
                ReconcileSubmittedStartup(sessionId, DateTime.UtcNow, observed);
            // Stopped-session recovery runs only when clients were seen and a session is known; a
            // non-empty message is logged.
            if (observed.Count > 0 && sessionId != null) {
                try {
                    string recovery = LaunchProfiles.RecoverStopped(engine, sessionId, observed);
                    if (recovery != "") {
                        lock (gate) log.Add(recovery);
                        journal.Diagnostic(recovery);
                    }
                } catch (Exception ex) {
                    journal.Diagnostic("关闭后启动恢复未完成：" + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Disposes the old house, Java and takeover services and clears automatic house bindings,
        /// then builds new ones on the current engine.
        /// </summary>
        void ResetContentLibrary() {
            DisposeContentLibrary();
            // Bindings from the old engine would point at the wrong saves, so they are dropped.
            lock (automaticHousePreviews) automaticHousePreviews.Clear();
            houseTransfer = new SafehouseTransfer(engine);
            javaComponents = new JavaComponents(engine, Report);
            forceTakeover = new ForceTakeover(engine, Report, buddyEnvironment);
        }

        /// <summary>
        /// Each service is disposed only if it exists, so the first SetEngine call is safe with
        /// nulls.
        /// </summary>
        void DisposeContentLibrary() {
            if (houseTransfer != null) houseTransfer.Dispose();
            if (javaComponents != null) javaComponents.Dispose();
            if (forceTakeover != null) forceTakeover.Dispose();
        }

        /// <summary>
        /// Three library actions take a folder path and are excluded, so web callers must use the
        /// chooser variants.
        /// </summary>
        internal static bool LibraryWebAction(string action) {
            return LibraryActions.Contains(action) && action != "versionImport" &&
                action != "versionPreserve" && action != "versionInstallBegin";
        }

        /// <summary>
        /// Validates payloads from the web path. Library actions cannot change the backup
        /// directory, and chooser actions must omit their path key. They are then checked as the
        /// underlying action with "preview" in place of the path.
        /// </summary>
        internal static void ValidateLibraryWebPayload(string action, Dictionary<string, object> payload) {
            if (LibraryWebAction(action)) {
                // The backup directory can only change through the folder chooser.
                if (action == "backupSettingsSave" && payload.ContainsKey("directory")) throw new IOException("请使用文件夹选择更换备份位置。");
                ValidateLibraryPayload(action, payload);
                return;
            }
            string source;
            string path;
            switch (action) {
                case "versionChooseImport": source = "versionImport"; path = "path"; break;
                case "versionChoosePreserve": source = "versionPreserve"; path = "destination"; break;
                case "versionChooseInstall": source = "versionInstallBegin"; path = "destination"; break;
                case "backupChooseDirectory": source = "backupSettingsSave"; path = "directory"; break;
                default: return;
            }
            // The path must come from the chooser, so including it here is refused.
            if (payload.ContainsKey(path)) throw new IOException("请使用文件夹选择器。");
            Dictionary<string, object> complete = new Dictionary<string, object>(payload);
            // The placeholder satisfies the required-key rule. Example: versionChooseImport
            // {name:"X"} is checked as versionImport {name:"X", path:"preview"}.
            complete[path] = "preview";
            ValidateLibraryPayload(source, complete);
        }

        /// <summary>
        /// Records the legacy game path and default user, builds the version services, then selects
        /// the library's chosen version. If the library cannot be read, it falls back to the legacy
        /// path.
        /// </summary>
        void InitializeLibrary(string game, string originalUser) {
            legacyGame = string.IsNullOrWhiteSpace(game) ? Path.Combine(data, "unselected-game") : game;
            defaultUser = originalUser;
            versions = new VersionLibrary(data, legacyGame, defaultUser);
            versionInstall = new SteamVersionWorkflow(data, legacyGame, defaultUser);
            try {
                LocalGameVersion selected = versions.Selected();
                // The selected version supplies its own user path and managed flag.
                SetEngine(selected.GamePath, selected.UserPath, selected.Managed);
            } catch (Exception ex) {
                journal.Diagnostic("版本库读取失败：" + ex.Message);
                // The fallback still builds an engine, so the controller always has one after
                // construction.
                SetEngine(legacyGame, defaultUser, false);
            }
        }

        /// <summary>
        /// Marks a row selected by comparing its id with the selected id.
        /// </summary>
        static object VersionRow(LocalGameVersion row, string selected) {
            return new { id = row.Id, name = row.Name, version = row.Version, gamePath = row.GamePath,
                userPath = row.UserPath, managed = row.Managed, installed = row.Installed,
                selected = row.Id == selected };
        }

        /// <summary>
        /// Lists every version with its selection flag and the preview constant.
        /// </summary>
        object VersionRows() {
            LocalGameVersion selected = versions.Selected();
            return new { selectedId = selected.Id,
                versions = versions.List().Select(row => VersionRow(row, selected.Id)).ToArray(),
                preview = LocalLibraryPreview };
        }

        /// <summary>
        /// Always false, so recommendedAdmin always throws and version lists report no preview.
        /// </summary>
        internal static bool LocalLibraryPreview { get { return false; } }

        /// <summary>
        /// A null install reports stage "none" instead of null.
        /// </summary>
        static object InstallRow(SteamVersionInstall row) {
            if (row == null) return new { stage = "none" };
            return new { stage = row.Stage, message = row.Message, major = row.ExpectedMajor,
                destination = row.Destination, branch = row.Branch, buildId = row.BuildId,
                detectedVersion = row.DetectedVersion, bytesDone = row.BytesDone,
                bytesTotal = row.BytesTotal, installedVersionId = row.InstalledVersionId };
        }

        /// <summary>
        /// Refuses version work while any client runs, for the current engine or the legacy path,
        /// or while a launch or play-profile transaction is pending. The legacy check is skipped in
        /// test mode.
        /// </summary>
        void RequireVersionIdle() {
            cancel.Token.ThrowIfCancellationRequested();
            // The legacy path check catches a client started from the original install after the
            // engine moved to another version.
            if (ClientRunning() || (!test && GameProcessGuard.IsClientRunning(legacyGame, null)) ||
                LaunchProfiles.Pending(engine) || PlayProfileTransaction.Pending(engine))
                throw new IOException("请先退出游戏并结束当前启动任务，再切换或安装版本。");
        }

        /// <summary>
        /// Concurrent network reads may both build an instance, but CompareExchange keeps only the
        /// first; the other is discarded.
        /// </summary>
        object ReadRecommendations(Dictionary<string, object> payload, CancellationToken token) {
            // The same lazy creation is repeated in QueryRecommendation, so either read may create
            // the shared instance.
            if (recommendations == null) Interlocked.CompareExchange(ref recommendations, new RecommendedServers(data), null);
            return recommendations.Read(Flag(payload, "refresh"), token);
        }

        object QueryRecommendation(Dictionary<string, object> payload, CancellationToken token) {
            if (recommendations == null) Interlocked.CompareExchange(ref recommendations, new RecommendedServers(data), null);
            return recommendations.Query(Text(payload, "id"), token);
        }

        /// <summary>
        /// Runs version, backup, recommendation, house, Java and takeover actions. Their payloads
        /// were validated by ValidateLibraryPayload in Execute.
        /// </summary>
        object DispatchLibrary(string action, Dictionary<string, object> p) {
            switch (action) {
                case "versionList": return VersionRows();
                // Selects the new version, then rebuilds the engine, restoring the previous
                // selection if the rebuild throws.
                case "versionSelect": {
                        RequireVersionIdle();
                        LocalGameVersion previous = versions.Selected();
                        LocalGameVersion selected = versions.Select(Text(p, "id"));
                        // The rollback keeps the stored selection in step with the engine actually
                        // in use.
                        try { SetEngine(selected.GamePath, selected.UserPath, selected.Managed); }
                        catch { versions.Select(previous.Id); throw; }
                        return new { message = "已切换到 " + selected.Name, value = VersionRow(selected, selected.Id) };
                    }
                case "versionImport": {
                        RequireVersionIdle();
                        LocalGameVersion added = versions.Import(Text(p, "path"), Text(p, "name"));
                        return new { message = "版本已添加", value = VersionRow(added, versions.Selected().Id) };
                    }
                case "versionPreserve": {
                        RequireVersionIdle();
                        LocalGameVersion added = versions.Preserve(engine.Game,
                            Text(p, "destination"), Text(p, "name"), cancel.Token, CopyProgress);
                        return new { message = "独立版本已保存", value = VersionRow(added, versions.Selected().Id) };
                    }
                case "versionInstallBegin":
                    RequireVersionIdle();
                    // major was already checked to be 41 or 42, so Convert.ToInt32 only unboxes
                    // it.
                    SteamVersionInstall install = versionInstall.BeginInteractive(
                        Convert.ToInt32(p["major"]), Text(p, "destination"), Text(p, "name"), cancel.Token, CopyProgress);
                    // Steam is opened only after the install has begun, and never in test mode.
                    if (!test) Links.Open("steam://nav/games/details/108600");
                    return InstallRow(install);
                case "versionInstallState": return InstallRow(versionInstall.State());
                case "versionInstallComplete":
                    RequireVersionIdle();
                    LocalGameVersion installed = versionInstall.Complete(cancel.Token, CopyProgress);
                    return new { message = "独立版本已安装", value = VersionRow(installed, versions.Selected().Id) };
                case "versionInstallCancel":
                    versionInstall.Cancel();
                    return Message("已取消安装任务");
                case "versionOpenSteam":
                    if (!test) Links.Open("steam://nav/games/details/108600");
                    return Message("已打开 Steam 游戏页面");
                // LocalLibraryPreview is always false, so this path always throws.
                case "recommendedAdmin":
                    if (LocalLibraryPreview) { if (!test) Links.Open("http://127.0.0.1:18083/admin"); return Message("已打开推荐服务器管理页"); }
                    throw new IOException("管理页请在浏览器打开。");
                case "backupInventory": return SaveBackups.Inventory(engine);
                case "backupList": return SaveBackups.List(engine, Text(p, "id"));
                case "backupCreate": return SaveBackups.Create(engine, Text(p, "id"), Text(p, "label"), cancel.Token);
                case "backupRestore": Confirm(p); return SaveBackups.Restore(engine, Text(p, "id"), Text(p, "backupId"), true, cancel.Token);
                case "backupDelete": Confirm(p); return SaveBackups.Delete(engine, Text(p, "id"), Text(p, "backupId"), true);
                case "backupSettings": return SaveBackups.Settings(engine);
                case "backupSettingsSave":
                    // Without a directory key, the current directory is kept and only retention
                    // and afterExit change.
                    return SaveBackups.SaveSettings(engine, p.ContainsKey("directory") ? Text(p, "directory") :
                        SaveBackups.Settings(engine).directory, Convert.ToInt32(p["retention"]), Flag(p, "afterExit"));
                case "houseCatalogList": return SafehouseCatalog.List(engine, Text(p, "sourceId"));
                case "forceTakeoverPreview": return forceTakeover.Preview();
                case "forceTakeoverApply": Confirm(p); return forceTakeover.Apply(Text(p, "stamp"), true, cancel.Token);
                case "forceTakeoverRecovery": return forceTakeover.Recovery();
                case "forceTakeoverRecover": Confirm(p); return forceTakeover.Recover(Text(p, "stamp"), true, cancel.Token);
                case "houseTransferPreview": return PreviewHouse(p);
                case "houseTransferApply": Confirm(p); return ApplyHouse(Text(p, "previewStamp"));
                case "javaComponentsList": return javaComponents.List();
                case "javaComponentsPreview": return javaComponents.Preview(Text(p, "token"), Text(p, "operation"), Text(p, "stamp"), Text(p, "receiptId"));
                case "javaComponentsApply": Confirm(p); return javaComponents.Apply(Text(p, "previewStamp"), true, cancel.Token);
                case "javaComponentsRecovery": return javaComponents.Recovery();
                case "javaComponentsRecover": Confirm(p); return javaComponents.Recover(Text(p, "stamp"), true, cancel.Token);
                case "javaComponentsInspectDownloaded":
                    // A non-numeric id is rejected before inspection.
                    ulong id; if (!ulong.TryParse(Text(p, "id"), out id)) throw new IOException("无效工坊条目。");
                    return javaComponents.InspectDownloaded(id);
                case "worldEditRecovery": return SaveBackups.EditRecovery(engine);
                case "worldEditRecover": Confirm(p); return SaveBackups.RecoverEdit(engine, Text(p, "id"), Text(p, "stamp"), true, cancel.Token);
                default: throw new IOException("未知版本或备份操作。");
            }
        }

        /// <summary>
        /// A previewStamp that is not automatic passes through unchanged.
        /// </summary>
        object PreviewHouse(Dictionary<string, object> p) {
            string source = Text(p, "sourceId");
            string target = Text(p, "targetId");
            // Automatic mode is chosen by the presence of houseId.
            bool automatic = p.ContainsKey("houseId");
            SafehouseTransferBounds bounds = automatic
                ? SafehouseCatalog.Resolve(engine, source, Text(p, "catalogStamp"), Text(p, "houseId"))
                : new SafehouseTransferBounds { minX = (int)p["minX"], minY = (int)p["minY"],
                    maxX = (int)p["maxX"], maxY = (int)p["maxY"] };
            var preview = houseTransfer.Preview(source, target, bounds.minX, bounds.minY, bounds.maxX, bounds.maxY,
                (int)p["marginChunks"], cancel.Token);
            // A successful automatic preview swaps the native stamp for a new autoHouse stamp and
            // keeps the binding, so the apply step can reacquire the catalog selection.
            if (automatic && preview.canTransfer) {
                string stamp = "autoHouse:" + Guid.NewGuid().ToString("N");
                lock (automaticHousePreviews) {
                    // The map is capped by clearing it when it reaches 16 bindings, which drops
                    // the older automatic previews.
                    if (automaticHousePreviews.Count >= 16) automaticHousePreviews.Clear();
                    automaticHousePreviews[stamp] = new AutomaticHouseBinding { SourceId = source,
                        CatalogStamp = Text(p, "catalogStamp"), HouseId = Text(p, "houseId"), NativeStamp = preview.previewStamp };
                }
                // The caller sees only the autoHouse stamp, and ApplyHouse maps it back to the
                // native one.
                preview.previewStamp = stamp;
            }
            return preview;
        }
        /// <summary>
        /// An autoHouse stamp is used once: it is removed before applying, and the apply runs under
        /// a catalog selection lease. Any other stamp goes straight to houseTransfer.
        /// </summary>
        object ApplyHouse(string stamp) {
            if ((stamp ?? "").StartsWith("autoHouse:", StringComparison.Ordinal)) {
                AutomaticHouseBinding binding;
                lock (automaticHousePreviews) {
                    if (!automaticHousePreviews.TryGetValue(stamp, out binding)) throw new IOException("安全屋预览已失效，请重新预览。");
                    // Removal happens before the apply, so a failed apply also needs a new
                    // preview.
                    automaticHousePreviews.Remove(stamp);
                }
                // The lease holds the catalog selection from the preview while the transfer
                // applies.
                using (SafehouseCatalog.WithSelectionLease(engine, binding.SourceId, binding.CatalogStamp, binding.HouseId))
                    return houseTransfer.Apply(binding.NativeStamp, true, cancel.Token);
            }
            return houseTransfer.Apply(stamp, true, cancel.Token);
        }

        /// <summary>
        /// Converts copy progress to a percent capped at 99, or -1 when the total is unknown.
        /// Example: 750 of 1000 bytes gives 75, and 1000 of 1000 still gives 99.
        /// </summary>
        void CopyProgress(VersionCopyProgress value) {
            Report(value.TotalBytes <= 0 ? -1 : (int)Math.Min(99d, value.BytesCopied * 100d / value.TotalBytes),
                "正在保存版本 · " + Path.GetFileName(value.File));
        }

        /// <summary>
        /// Whitelists payload keys per library action. Required keys must be present, except
        /// refresh, requestId, receiptId for javaComponentsPreview and directory for
        /// backupSettingsSave. Flags must be bool and numbers must be int, with major 41 or 42. Any
        /// other value must be a string of at most 4096 characters without control characters.
        /// </summary>
        internal static void ValidateLibraryPayload(string action, Dictionary<string, object> p) {
            if (!LibraryActions.Contains(action)) return;
            string[] allowed;
            switch (action) {
                case "versionSelect": case "backupList": case "recommendedQuery": allowed = new[] { "id" }; break;
                case "versionImport": allowed = new[] { "path", "name" }; break;
                case "versionPreserve": allowed = new[] { "destination", "name" }; break;
                case "versionInstallBegin": allowed = new[] { "major", "destination", "name" }; break;
                case "recommendedServers": allowed = new[] { "refresh", "requestId" }; break;
                case "backupCreate": allowed = new[] { "id", "label" }; break;
                case "backupRestore": case "backupDelete": allowed = new[] { "id", "backupId", "confirmed" }; break;
                case "backupSettingsSave": allowed = new[] { "directory", "retention", "afterExit" }; break;
                case "houseCatalogList": allowed = new[] { "sourceId" }; break;
                case "houseTransferPreview":
                    // Either houseId or catalogStamp selects the automatic key set, so the
                    // coordinate keys are then refused.
                    allowed = p.ContainsKey("houseId") || p.ContainsKey("catalogStamp")
                        ? new[] { "sourceId", "targetId", "houseId", "catalogStamp", "marginChunks" }
                        : new[] { "sourceId", "targetId", "minX", "minY", "maxX", "maxY", "marginChunks" };
                    break;
                case "houseTransferApply": allowed = new[] { "previewStamp", "confirmed" }; break;
                case "javaComponentsPreview": allowed = new[] { "token", "operation", "stamp", "receiptId" }; break;
                case "javaComponentsApply": allowed = new[] { "previewStamp", "confirmed" }; break;
                case "javaComponentsRecover": allowed = new[] { "stamp", "confirmed" }; break;
                case "forceTakeoverApply": case "forceTakeoverRecover": allowed = new[] { "stamp", "confirmed" }; break;
                case "javaComponentsInspectDownloaded": allowed = new[] { "id" }; break;
                case "worldEditRecover": allowed = new[] { "id", "stamp", "confirmed" }; break;
                default: allowed = new string[0]; break;
            }
            // Any key outside the whitelist fails, so callers cannot pass extra options.
            if (p.Keys.Except(allowed).Any()) throw new IOException("请求包含无关参数。");
            foreach (string key in allowed) {
                object value;
                // A missing key is allowed only for the listed optional keys and is then skipped.
                if (!p.TryGetValue(key, out value)) {
                    // receiptId is optional only for javaComponentsPreview, and directory only for
                    // backupSettingsSave.
                    if (key != "refresh" && key != "requestId" && !(key == "receiptId" && action == "javaComponentsPreview") &&
                        !(key == "directory" && action == "backupSettingsSave")) throw new IOException("缺少参数：" + key);
                    continue;
                }
                // Flags must be boxed bools; a string "true" is rejected.
                if (key == "confirmed" || key == "refresh" || key == "afterExit") {
                    if (!(value is bool)) throw new IOException("选项无效。");
                } else if (key == "major" || key == "retention" || key == "minX" || key == "minY" ||
                    key == "maxX" || key == "maxY" || key == "marginChunks") {
                    if (!(value is int)) throw new IOException("数值无效。");
                    // major accepts only 41 or 42; any other int throws.
                    if (key == "major" && (int)value != 41 && (int)value != 42) throw new IOException("请选择 B41 或 B42。");
                } else if (!(value is string) || ((string)value).Any(char.IsControl) || ((string)value).Length > 4096)
                    throw new IOException("参数无效：" + key);
            }
        }
    }
}
