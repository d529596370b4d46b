/*
 * Hosts a local web page in an embedded WebView2 browser and acts as the bridge between that page
 * and the launcher's controller. JSON messages from the page are validated, then routed in a fixed
 * order. Core update actions come first, then log analysis, then folder pickers and the other
 * native dialogs, and finally the dispatch queue. Each result is posted back under the request id.
 * Controller progress and events are marshalled onto the UI thread and pushed to the page the same
 * way. A preview-capture mode renders a page off-screen, saves a PNG and closes. A health mode
 * closes with an exit code after checking that the page and bridge start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SYRONEX
{
    /// <summary>
    /// One window per run. The constructor wires callbacks and the Shown handler, Initialize sets
    /// up the browser, Message handles page requests, and HandleClosing gates shutdown.
    /// </summary>
    internal sealed class ModernForm : Form
    {
        /// <summary>
        /// Set by InitializeStartupPresentation during construction and disposed in a FormClosed
        /// handler.
        /// </summary>
        private GameStartupObserver gameStartupObserver;
        private readonly string assets;
        private readonly string[] args;
        private readonly CoreUpdateService coreUpdate;
        private readonly CoreHealthStartup health;
        /// <summary>
        /// Set by ApplyCore just before it closes for an update restart, so HandleClosing lets the
        /// close through without prompting.
        /// </summary>
        private bool restartClosing;
        /// <summary>
        /// Set once HandleClosing has checked for drafts, so that its own Close call is not
        /// intercepted a second time.
        /// </summary>
        private bool closeApproved;
        private readonly WebView2 web;
        private readonly ModernController controller;
        /// <summary>
        /// Queue that every non-core, non-dialog action passes through. ApplyCore reserves it for a
        /// restart and drains it first.
        /// </summary>
        private readonly ModernDispatchQueue dispatcher = new ModernDispatchQueue();
        /// <summary>
        /// Preview-capture mode, enabled by "--modern-preview" as the first argument. The second
        /// argument is then the PNG output path.
        /// </summary>
        private readonly bool capture;
        /// <summary>
        /// Only meaningful with capture. It lets the native read actions run against real data
        /// before the screenshot is taken.
        /// </summary>
        private readonly bool liveRead;
        /// <summary>
        /// Limits apply to every message posted to the page. The maximum is 2,097,152 characters of
        /// JSON.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 40 };
        /// <summary>
        /// Set when a close was requested while a task was running. Message's finally block closes
        /// the window once the controller is no longer busy.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Outcome for health and capture runs: 1 on any failure, 0 after a saved screenshot.
        /// </summary>
        public int ExitCode;

        /// <summary>
        /// Returns false only for actions that are not log analysis, letting Message continue
        /// routing. Every handled path posts a reply, including a cancelled dialog, which posts ok
        /// with cancelled=true. Validation errors propagate to Message's catch.
        /// </summary>
        private bool HandleLogAnalysisRequest(string id, string action, Dictionary<string, object> payload)
        {
            if (!ModernController.LogAnalysisAction(action)) return false;
            ModernController.ValidateLogAnalysisPayload(payload);
            if (action == "logAnalysisImport")
            {
                using (var dialog = new OpenFileDialog { Title = "导入玩家游戏日志", Filter = "游戏日志 TXT、LOG、ZIP|*.txt;*.log;*.zip", Multiselect = true, CheckFileExists = true })
                {
                    // A cancelled dialog is still a success reply, so the page can tell a cancel
                    // apart from an error.
                    if (dialog.ShowDialog(this) != DialogResult.OK) { Post(new { id, ok = true, value = new { cancelled = true } }); return true; }
                    Post(new { id, ok = true, value = controller.LogAnalysisImport(dialog.FileNames) });
                    return true;
                }
            }
            if (action == "logAnalysisFolder")
            {
                using (var dialog = new FolderBrowserDialog { Description = "选择玩家日志目录：读取 console、DebugLog、connections 和日志 ZIP，不读取存档或聊天记录", ShowNewFolderButton = false })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) { Post(new { id, ok = true, value = new { cancelled = true } }); return true; }
                    // The folder import reuses the file import call with one path: the chosen
                    // directory.
                    Post(new { id, ok = true, value = controller.LogAnalysisImport(new[] { dialog.SelectedPath }) });
                    return true;
                }
            }
            if (action == "logAnalysisExport")
            {
                var status = controller.LogAnalysisStatus();
                // Export needs a finished analysis with a report. Any other state throws before
                // the save dialog opens.
                if (status.state != "completed" || status.report == null) throw new InvalidOperationException("请先完成一次日志分析，再导出报告。");
                using (var dialog = new SaveFileDialog { Title = "导出脱敏日志分析报告", Filter = "文本报告|*.txt", FileName = "OZL-日志分析-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt", AddExtension = true, DefaultExt = "txt", OverwritePrompt = true })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) { Post(new { id, ok = true, value = new { cancelled = true } }); return true; }
                    LauncherMaintenance.NoReparse(dialog.FileName);
                    // Writes UTF-8 with a byte-order mark; a null report text is written as an
                    // empty file.
                    File.WriteAllText(dialog.FileName, status.report.reportText ?? "", new UTF8Encoding(true));
                    Post(new { id, ok = true, value = new { message = "脱敏报告已导出。" } });
                    return true;
                }
            }
            // Remaining log analysis actions run directly on the UI thread rather than through the
            // dispatch queue.
            Post(new { id, ok = true, value = controller.Execute(action, payload) });
            return true;
        }

        /// <summary>
        /// Routes the controller's game-launch notifications to a GameStartupObserver and tears the
        /// link down when the form closes.
        /// </summary>
        private void InitializeStartupPresentation()
        {
            gameStartupObserver = new GameStartupObserver();
            controller.StartupPresentation = launch =>
            {
                // In capture mode launches are ignored, so no observer UI appears during
                // screenshots.
                if (!capture) gameStartupObserver.Handle(launch);
            };
            // Clears the callback before disposing, so a late launch notification cannot reach a
            // disposed observer.
            FormClosed += (sender, args) =>
            {
                controller.StartupPresentation = null;
                gameStartupObserver.Dispose();
            };
        }

        /// <summary>
        /// Swaps a "choose" action for the real library action, filling the path slot from a folder
        /// dialog. Returns false only when the dialog is cancelled. Unknown actions return true
        /// with action and payload untouched.
        /// </summary>
        private bool PrepareLibraryFolder(ref string action, ref Dictionary<string, object> payload)
        {
            string requestAction, valueKey, title;
            switch (action)
            {
                case "versionChooseImport":
                    requestAction = "versionImport"; valueKey = "path"; title = "选择已经安装的游戏版本文件夹"; break;
                case "versionChoosePreserve":
                    requestAction = "versionPreserve"; valueKey = "destination"; title = "选择存放独立游戏版本的位置"; break;
                case "versionChooseInstall":
                    requestAction = "versionInstallBegin"; valueKey = "destination"; title = "选择新版本的保存位置"; break;
                case "backupChooseDirectory":
                    requestAction = "backupSettingsSave"; valueKey = "directory"; title = "选择存档备份位置"; break;
                default: return true;
            }
            // Both checks run before any dialog opens. The path must come from the picker, so a
            // payload that already has the key is rejected.
            if (controller.Busy) throw new IOException("请等待当前任务完成。");
            if (payload.ContainsKey(valueKey)) throw new IOException("请使用文件夹选择器。");

            // A copy of the payload with a placeholder in the path slot lets validation for the
            // target action run before the user is asked for a folder.
            var prepared = new Dictionary<string, object>(payload); prepared[valueKey] = "preview";
            ModernController.ValidateLibraryPayload(requestAction, prepared);
            using (var dialog = new FolderBrowserDialog { Description = title, ShowNewFolderButton = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                // Destinations get a new unique child folder: the chosen path plus
                // "ProjectZomboid-", a yyyyMMdd-HHmmss timestamp and the first six hex digits of a
                // new GUID. Import and backup use the chosen folder as is.
                prepared[valueKey] = valueKey == "destination"
                    ? Path.Combine(dialog.SelectedPath, "ProjectZomboid-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6))
                    : dialog.SelectedPath;
            }
            // The ref parameters are only replaced after a successful pick.
            action = requestAction; payload = prepared; return true;
        }

        /// <summary>
        /// Returns the argument that follows the flag. For example, {"--zoom","1.5"} with "--zoom"
        /// gives "1.5". A missing flag, or a flag in last position, gives the fallback.
        /// </summary>
        private static string Option(string[] args, string name, string fallback)
        {
            int index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }

        public ModernForm(string assets, string[] args)
            : this(assets, args, null, null) { }

        /// <summary>
        /// The public constructor passes nulls, so a default controller and update service are
        /// built here. Tests or callers can inject their own.
        /// </summary>
        internal ModernForm(string assets, string[] args, ModernController selected, CoreUpdateService updates)
        {
            this.assets = assets;
            this.args = args;
            coreUpdate = updates ?? new CoreUpdateService(AppDomain.CurrentDomain.BaseDirectory);
            // Health mode is only recognised when the flag is the first argument.
            if (args.Length > 0 && args[0] == "--core-update-health") health = new CoreHealthStartup(args);
            // Update progress can arrive from other threads. It is marshalled with BeginInvoke and
            // dropped once the window is disposed or before its handle exists.
            coreUpdate.Progress = value => { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => Post(new { id = "coreUpdateProgress", value }))); };
            // Requires a second argument because capture writes to args[1].
            capture = args.Length > 1 && args[0] == "--modern-preview";
            liveRead = capture && args.Contains("--live-read");
            Text = "OZL";
            ClientSize = new Size(1180, 780); MinimumSize = new Size(820, 600);
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(23, 27, 33);
            AutoScaleMode = AutoScaleMode.Dpi;
            string size = Option(args, "--size", "1180x780"); string[] parts = size.Split('x');
            // "--size WxH" overrides the default only when both parts parse and are at least 780
            // by 560. For example, "1400x900" is accepted and "700x900" is ignored.
            if (parts.Length == 2 && int.TryParse(parts[0], out int width) && int.TryParse(parts[1], out int height) && width >= 780 && height >= 560) ClientSize = new Size(width, height);
            // Without an explicit size, the default is scaled by DPI and clamped to the screen. At
            // 144 DPI (scale 1.5), 1180x780 becomes 1770x1170, capped at the work area minus 80
            // wide and 100 high.
            if (!capture && !args.Contains("--size"))
            {
                using (Graphics graphics = CreateGraphics())
                {
                    float scale = graphics.DpiX / 96f; Rectangle work = Screen.FromControl(this).WorkingArea;
                    ClientSize = new Size(Math.Min((int)(1180f * scale), work.Width - 80), Math.Min((int)(780f * scale), work.Height - 100));
                }
            }
            // The icon is optional; any failure reading the executable's icon leaves the default.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
            }
            catch { }
            if (selected != null) controller = selected;
            else
            {
                // Capture uses a throwaway data tree under the program folder. Normal runs use
                // local application data, the user-profile folder and the game path remembered in
                // game-path.txt.
                string data = capture ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OrangeLauncherRuntime", "PreviewData") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYRONEXManager");
                string user = capture ? Path.Combine(data, "user") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid");
                string game = capture ? Path.Combine(data, "game") : GameDiscovery.InitialGame(Path.Combine(data, "game-path.txt"));
                if (!capture) LauncherDiagnostics.Install(data);
                // On the Mono runtime, the controller is built with FreedesktopTrash.Move as its
                // trash handler. In both branches, the fifth argument is true only for plain
                // capture without live reads.
                controller = Type.GetType("Mono.Runtime") != null ? new ModernController(game, user, data, capture && !liveRead, null, null, null, FreedesktopTrash.Move) : new ModernController(game, user, data, capture && !liveRead);
            }
            // Startup recovery is skipped in capture, so previews never touch real state.
            if (!capture) controller.RecoverStartup();
            // Controller progress and events are posted to the page as "progress" and as the event
            // name. Both are guarded like the update callback.
            controller.Progress = (value, text) => { if (IsDisposed || !IsHandleCreated) return; BeginInvoke(new Action(() => Post(new { id = "progress", value = new { percent = value, text } }))); };
            controller.Event = (name, dataValue) => { if (IsDisposed || !IsHandleCreated) return; BeginInvoke(new Action(() => Post(new { id = name, value = dataValue }))); };
            InitializeStartupPresentation();
            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor }; Controls.Add(web);
            // The browser is created only after the window is shown, since Initialize needs a live
            // control.
            Shown += async delegate { await Initialize(); }; FormClosing += HandleClosing;
            // Runs after the FormClosed handlers added earlier in the constructor, so the observer
            // is detached before the controller is disposed.
            FormClosed += delegate { coreUpdate.Dispose(); controller.Dispose(); web.Dispose(); };
            // Capture windows are placed far off-screen and hidden from the taskbar, but they
            // still render for CapturePreviewAsync.
            if (capture) { ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-25000, -25000); }
        }

        /// <summary>
        /// Sets up and locks down the WebView2 instance, then navigates to the local page. Capture
        /// and health outcomes are decided in the NavigationCompleted handler. A setup failure sets
        /// ExitCode 1, and the window closes after writing an error file in capture mode or showing
        /// a message box otherwise.
        /// </summary>
        private async Task Initialize()
        {
            try
            {
                // The loader folder must be set before the environment is created.
                CoreWebView2Environment.SetLoaderDllFolderPath(assets);
                string profileName = capture ? "preview-profile" : "browser-profile"; string profile = DistributionPaths.Child(profileName);
                // Capture and normal runs use separate browser profile folders.
                LauncherMaintenance.NoReparse(profile); var environment = await CoreWebView2Environment.CreateAsync(null, profile); await web.EnsureCoreWebView2Async(environment);
                web.CoreWebView2.Settings.AreDevToolsEnabled = false; web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                web.CoreWebView2.Settings.IsWebMessageEnabled = true; web.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                // Maps the page's assets folder to the virtual host orange.local.
                web.CoreWebView2.SetVirtualHostNameToFolderMapping("orange.local", assets, CoreWebView2HostResourceAccessKind.DenyCors);
                web.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) { Uri uri; if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "orange.local" || !uri.IsDefaultPort || uri.AbsolutePath != "/index.html") e.Cancel = true; }; web.CoreWebView2.ProcessFailed += delegate { controller.CancelPendingStartup(); }; web.CoreWebView2.NavigationStarting += delegate { controller.CancelPendingStartup(); }; web.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                web.CoreWebView2.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                web.CoreWebView2.WebMessageReceived += Message;
                // Every request from every context passes through the handler below.
                web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                web.CoreWebView2.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs e)
                {
                    // Workshop images are the one exception to the local-host rule.
                    if (e.ResourceContext == CoreWebView2WebResourceContext.Image && ModernHostPolicy.IsWorkshopImage(e.Request.Uri)) return;
                    Uri uri;
                    if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "orange.local" || !uri.IsDefaultPort)
                        e.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403, "Local UI only", "Content-Type: text/plain");
                };
                // Parsed with the invariant culture, so "1.25" works in every locale. Values
                // outside 0.5–2 are ignored.
                double zoom; if (double.TryParse(Option(args, "--zoom", "1"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out zoom) && zoom >= 0.5 && zoom <= 2) web.ZoomFactor = zoom;
                // Unknown page names fall back to home.
                string requestedPage = Option(args, "--page", "home"); if (!new[] { "home", "components", "shaders", "settings", "memory", "maintenance", "help", "saves", "servers", "mods", "workshop", "diagnostics", "feedback" }.Contains(requestedPage)) requestedPage = "home";
                string requestedTheme = Option(args, "--theme", "");
                web.CoreWebView2.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
                {
                    // In health mode a failed load ends the run with exit code 1. A successful
                    // load must pass health.PageLoaded, and a throw there also exits with 1.
                    if (!e.IsSuccess && health != null) { ExitCode = 1; Close(); return; }
                    if (e.IsSuccess && health != null) { try { health.PageLoaded(); } catch { ExitCode = 1; Close(); return; } }
                    // Normal runs stop here; the rest only drives capture.
                    if (!capture) return;
                    if (!e.IsSuccess) { ExitCode = 1; Close(); return; }
                    try
                    {
                        // Fixed settle time before the optional live-data wait and the screenshot.
                        await Task.Delay(1800);
                        if (liveRead)
                        {
                            var deadline = DateTime.UtcNow.AddSeconds(15);
                            // ExecuteScriptAsync returns JSON text, so the boolean arrives as
                            // "true". The loop polls every 100 ms for up to 15 seconds, then
                            // throws so that a placeholder page is never captured.
                            while (await web.CoreWebView2.ExecuteScriptAsync("Boolean(window.orange?.state?.status)") != "true")
                            {
                                if (DateTime.UtcNow > deadline) throw new Exception("真实状态尚未读取完成，拒绝把占位页当作验证截图。");
                                await Task.Delay(100);
                            }
                        }
                        // Optional flags click a page element to open a panel before capture, each
                        // followed by its own delay.
                        if (args.Contains("--java-panel")) { await web.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-java-open]')?.click()"); await Task.Delay(700); }
                        if (args.Contains("--save-detail")) { await web.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-save-open]')?.click()"); await Task.Delay(1300); }
                        while (await web.CoreWebView2.ExecuteScriptAsync("document.readyState") != "\"complete\"") await Task.Delay(1000);
                        // The output path comes from args[1]. Its directory is created if needed,
                        // and a failure is written beside it as a ".error.txt" file.
                        string path = Path.GetFullPath(args[1]); LauncherMaintenance.NoReparse(path); Directory.CreateDirectory(Path.GetDirectoryName(path));
                        using (var stream = File.Create(path)) await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
                        ExitCode = 0;
                    }
                    catch (Exception error) { ExitCode = 1; File.WriteAllText(args[1] + ".error.txt", error.ToString()); }
                    finally { Close(); }
                };
                // The preview=1 query flag is only added for capture without live reads. Page and
                // theme are URL-escaped.
                web.CoreWebView2.Navigate("https://orange.local/index.html?" + (capture && !liveRead ? "preview=1&" : "") + "page=" + Uri.EscapeDataString(requestedPage) + "&theme=" + Uri.EscapeDataString(requestedTheme));
            }
            catch (Exception error)
            {
                ExitCode = 1;
                // The error text is written next to the requested output path.
                if (capture) { File.WriteAllText(args[1] + ".error.txt", error.ToString()); Close(); }
                else { MessageBox.Show(this, "界面运行库启动失败：" + error.Message + "\n请安装微软官方 WebView2 Runtime 后重试；未修改游戏。", "界面启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error); Close(); }
            }
        }

        /// <summary>
        /// Every request gets exactly one reply with its id, success or error. The id stays empty
        /// if validation fails before it is read. The finally block completes a close deferred by
        /// HandleClosing once the controller is idle.
        /// </summary>
        private async void Message(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string id = "";
            try
            {
                var request = ModernHostPolicy.Validate(e.Source, e.WebMessageAsJson);
                id = (string)request["id"]; string action = (string)request["action"]; Dictionary<string, object> payload = (Dictionary<string, object>)request["payload"];
                // When the assembly embeds the update public key, the page must send protocol as
                // the integer 1. Otherwise the request is rejected as incompatible.
                object proto; if (typeof(ModernForm).Assembly.GetManifestResourceInfo("Launcher.UpdatePublicKey.xml") != null && (!request.TryGetValue("protocol", out proto) || !(proto is int) || (int)proto != 1)) throw new Exception("页面与启动器核心不兼容，请重新安装完整版本。");
                if (health != null) health.AssertAction(action);
                // Core update actions are handled before the restart and capture checks below.
                // CoreAction applies its own capture rule.
                if (CoreAction(request, action, payload)) { if (health != null) health.BridgeReady(); return; }
                // Once ApplyCore has reserved a restart, every other action is refused.
                if (dispatcher.RestartReserved) throw new Exception("正在准备重启，请稍候。");
                // Capture refuses every action, except that live-read capture allows those in
                // NativeReads.
                if (capture && !(liveRead && ModernController.NativeReads.Contains(action))) throw new Exception("界面截图模式不执行任何真实修改。");
                // Log analysis runs before folder preparation, so its actions never reach the
                // dispatcher.
                if (HandleLogAnalysisRequest(id, action, payload)) return;
                // A cancelled folder picker replies with cancelled=true instead of running the
                // action.
                if (!PrepareLibraryFolder(ref action, ref payload)) { Post(new { id = id, ok = true, value = new { cancelled = true } }); return; }
                // The folder choice is turned into a setGame action with the selected path.
                if (action == "chooseGame")
                {
                    if (controller.Busy) throw new Exception("任务进行中，不能切换安装目录。");
                    using (var dialog = new FolderBrowserDialog { Description = "选择 Project Zomboid 游戏文件夹或 Steam 游戏库" })
                    {
                        if (dialog.ShowDialog(this) != DialogResult.OK) { Post(new { id = id, ok = true, value = new { cancelled = true } }); return; }
                        action = "setGame"; payload = new Dictionary<string, object> { { "path", dialog.SelectedPath } };
                    }
                }
                if (action == "importShader")
                {
                    if (controller.Busy) throw new Exception("任务进行中，不能导入光影。");
                    using (var dialog = new OpenFileDialog { Title = "选择光影 ZIP", Filter = "光影包 ZIP|*.zip" })
                    {
                        if (dialog.ShowDialog(this) != DialogResult.OK) { Post(new { id = id, ok = true, value = new { cancelled = true } }); return; }
                        // The payload is replaced wholesale with the chosen ZIP path.
                        payload = new Dictionary<string, object> { { "path", dialog.FileName } };
                    }
                }
                // Called on the UI thread before the request is queued.
                if (action == "serverHall") controller.ReserveHall(payload);
                // Picks one of three queue entry points. Feedback, startup control, task,
                // playtime, server workshop, network reads and hall cancels go to ExecuteSnapshot.
                // Cancel and native reads go to Execute, with a flag that is true only for cancel.
                // Everything else goes to ExecuteMutation.
                object value = await (ModernController.FeedbackAction(action) || ModernController.StartupControl(action) || action == "taskGet" || action == "playtimeGet" || action == "serverWorkshopStatus" || action == "serverWorkshopCancel" || ModernController.NativeNetworkReads.Contains(action) || ModernController.IsHallCancel(action, payload) ? dispatcher.ExecuteSnapshot(() => controller.Execute(action, payload)) : action == "cancel" || ModernController.NativeReads.Contains(action) ? dispatcher.Execute(() => controller.Execute(action, payload), action == "cancel") : dispatcher.ExecuteMutation(() => controller.Execute(action, payload)));
                if (liveRead && action == "status")
                {
                    string previewTheme = Option(args, "--theme", "");
                    if (previewTheme == "dark" || previewTheme == "light")
                    {
                        // For live-read previews, the status result is copied through a JSON round
                        // trip and its theme overridden with the requested dark or light value.
                        var copy = json.Deserialize<Dictionary<string, object>>(json.Serialize(value)); copy["theme"] = previewTheme; value = copy;
                    }
                }
                Post(new { id = id, ok = true, value = value });
                // Health mode marks the bridge ready only after a status reply has been posted.
                if (health != null && action == "status") health.BridgeReady();
            }
            catch (Exception error)
            {
                // The incidentId is filled only for LaunchPreflightBlockedException, taken from
                // its Report.
                Post(new { id = id, ok = false, error = error.Message, incidentId = error is LaunchPreflightBlockedException ? ((LaunchPreflightBlockedException)error).Report : null });
            }
            finally { if (closing && !controller.Busy) Close(); }
        }

        /// <summary>
        /// Returns false for actions that are not core update actions. Otherwise it replies,
        /// directly or through ApplyCore, and returns true. In capture mode only coreUpdateStatus
        /// is allowed.
        /// </summary>
        private bool CoreAction(Dictionary<string, object> request, string action, Dictionary<string, object> payload)
        {
            if (!ModernHostPolicy.CoreAction(action)) return false;
            string id = (string)request["id"];
            if (capture && action != "coreUpdateStatus") throw new Exception("截图模式不执行更新操作。");
            if (action == "coreUpdatePreflight") Post(new { id = id, ok = true, value = ModernHostPolicy.CorePreflight(controller, dispatcher, capture) });
            else if (action == "coreUpdateApply") ApplyCore(id);
            else { CoreUpdateStatus value = action == "coreUpdateCheck" ? coreUpdate.Check() : action == "coreUpdateDownload" ? coreUpdate.Download() : action == "coreUpdateCancel" ? coreUpdate.Cancel() : coreUpdate.Status(); Post(new { id = id, ok = true, value = value }); }
            return true;
        }

        /// <summary>
        /// Reserves the dispatcher, checks the page for unsaved drafts, cancels and drains running
        /// work, then either applies the update in-process or starts an updater process before
        /// closing. Any failure releases the reservation and posts an error reply.
        /// </summary>
        private async void ApplyCore(string id)
        {
            bool reserved = false;
            try
            {
                if (capture) throw new Exception("截图模式不执行更新。");
                // Fails when mutations are queued or running, and blocks new ones once it
                // succeeds.
                if (!dispatcher.TryReserveRestart()) throw new Exception("存在排队或执行中的修改，请完成后重试。");
                reserved = true;
                // Anything other than the JSON "false", including a missing page function, counts
                // as unsaved.
                if ((await web.CoreWebView2.ExecuteScriptAsync("Boolean(window.orange?.hasUnsavedDrafts?.())")) != "false") throw new Exception("请先保存或放弃未保存的编辑。");
                controller.Cancel();
                // Waits for queued work to finish after the cancel, before restart readiness is
                // checked.
                await dispatcher.Drain();
                controller.AssertCanRestart();
                string task = coreUpdate.PreparedTask();
                // Native distributions update in place. The drafts and restart checks are repeated
                // right before applying, since the page stayed interactive during the awaits.
                if (coreUpdate.NativeDistribution)
                {
                    controller.AssertCanRestart();
                    if ((await web.CoreWebView2.ExecuteScriptAsync("Boolean(window.orange?.hasUnsavedDrafts?.())")) != "false") throw new Exception("准备期间产生了未保存编辑，请先保存。");
                    controller.AssertCanRestart();
                    coreUpdate.ApplyNative();
                    Post(new { id = id, ok = true, value = coreUpdate.Status() });
                    // Lets HandleClosing pass without a prompt.
                    restartClosing = true;
                    Close();
                    return;
                }
                Process original = Process.GetCurrentProcess(), child = null;
                try
                {
                    // Started off the UI thread. Receives the program folder, the prepared task,
                    // this process and the update public key.
                    child = await Task.Run(() => CoreUpdaterProgram.Start(AppDomain.CurrentDomain.BaseDirectory, task, original, CoreUpdateTrust.PublicKeyXml));
                    controller.AssertCanRestart();
                    // The same check is repeated after the child process has started. If it
                    // throws, the catch below kills the child.
                    if ((await web.CoreWebView2.ExecuteScriptAsync("Boolean(window.orange?.hasUnsavedDrafts?.())")) != "false") throw new Exception("准备期间产生了未保存编辑，请先保存。");
                    // Handoff is marked only after the last check, just before the reply and
                    // close.
                    coreUpdate.HandoffStarted();
                    Post(new { id = id, ok = true, value = coreUpdate.Status() });
                    restartClosing = true;
                    Close();
                }
                catch { if (child != null && !child.HasExited) { child.Kill(); child.WaitForExit(5000); } throw; }
                finally { if (child != null) child.Dispose(); if (original != null) original.Dispose(); }
            }
            catch (Exception error) { if (reserved) dispatcher.ReleaseRestart(); Post(new { id = id, ok = false, error = error.Message }); }
        }

        /// <summary>
        /// Silently drops messages once the window or browser is disposed, or before the browser
        /// core exists.
        /// </summary>
        private void Post(object value)
        {
            if (IsDisposed || Disposing || web.IsDisposed) return;
            if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(value));
        }

        /// <summary>
        /// Cancels every user close and decides asynchronously. Capture, restart and
        /// already-approved closes pass straight through. A busy controller defers the close to
        /// Message's finally block.
        /// </summary>
        private async void HandleClosing(object sender, FormClosingEventArgs e)
        {
            if (capture || restartClosing || closeApproved) return;
            // Must be set before the first await, since the close decision is read when the
            // handler returns.
            e.Cancel = true;
            // Cancels the task and shows an indeterminate -1 progress while waiting.
            if (controller.Busy) { closing = true; controller.Cancel(); Post(new { id = "progress", value = new { percent = -1, text = "正在安全取消任务，结束后关闭窗口" } }); return; }
            if (web.CoreWebView2 != null)
            {
                try
                {
                    // If the script check throws, the window stays open.
                    string dirty = await web.CoreWebView2.ExecuteScriptAsync("Boolean(window.orange?.hasUnsavedDrafts?.())");
                    if (dirty == "true" && MessageBox.Show(this, "存在未保存编辑，关闭会丢失草稿。仍要退出？", "未保存编辑", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                }
                catch { return; }
            }
            // Re-enters this handler, which now returns early because closeApproved is set.
            closeApproved = true; Close();
        }
    }
}
