using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SYRONEX
{
    internal sealed class MainForm : Form
    {
        private const string LauncherQuickHelp =
            "OZL 原生界面使用说明\r\n\r\n在主界面勾选要操作的组件，再点击“安装”“卸载”或“检查更新”。安装后通过 Steam 启动游戏。\r\n\r\n“光影列表”选择或导入光影；“Viewpoint 中文设置”调整画面参数与快捷键。\r\n\r\n“启动与内存”修改 Java 启动内存，“维护与诊断”清理多人地图缓存或重下载工坊文件。当前任务的进度和结果在界面下方显示。\r\n\r\n原生界面更新程序时，下载新版安装包或免安装包，再退出并更新程序文件。个人存档与启动器数据保留。";
        internal const string ComponentHelp =
            "组件安装与使用\r\n\r\n1. 勾选需要的基础 3D、物件、枪械或汉化，点击“安装”。完成 Java 授权后重启游戏，按 O 开关第一人称，Shift+O 切换第一／第三人称。\r\n\r\n2. 第一人称枪械：安装作者 Shoot to Thrill 组件。联机服务器需启用 ShootToThrillMultiplayer。右键瞄准，Ctrl+V 切换腰射／精瞄；自定义键位在游戏设置中查看。枪械内容包需另外安装。\r\n\r\n3. 游戏内中文：安装老余汉化，游戏语言选择简体中文；首次允许 laoyu.javacn / LaoYuTranslationJava.jar 后重启游戏。\r\n\r\n4. 卸载时只勾选要撤销的组件，再点击“卸载”；卸载基础 3D 会连带关闭依赖组件。保留下载文件、光影与存档。\r\n\r\n5. 勾选内容后点击“检查更新”；Java 文件更新后如出现授权提示，重新允许该文件。\r\n\r\n作者工坊：Viewpoint 3809306528（ellu/norkus）；ZombieBuddy 3619862853；汉化 3810637496（老余）；射击 3813032735（haru）。";
        internal const string Tutorial =
            "DLSS 5 实验方案 · 首次设置与验证\r\n\r\n1. 退出游戏，先启用 3D，再点“一键启用 DLSS 实验组件”。首次会联网下载完整组件，不运行远程安装脚本。仅面向 RTX 50 系列，驱动与组件组合仍可能不兼容。\r\n2. 启动单机测试。Home 打开 ReShade，确保 Lumenite_Kernel 排在 DLSS5_Feed 前面，两个效果启用，DLSS5_MV_PROVIDER=3。\r\n3. 首次在 Add-ons 的 DLSS 5 Neural Rendering 面板开启神经渲染。首次使用时打开此开关。确认深度/运动向量有内容；没有正确深度或光流会拖影、闪烁或无效。\r\n4. 在 ReShade 面板检查神经 feature 创建与 evaluate 状态，以及帧计数。Waiting、计数 0 或 feature 18 create failed 时，请检查插件设置和日志。\r\n5. 如果黑屏、崩溃或变慢，退出游戏，点“一键关闭 DLSS”。也可打开备份按 人工关闭DLSS5.txt 逐项恢复，先移走本工具部署的 opengl32.dll 可停止下次注入。不要删除整个 shaders 目录。\r\n6. 关闭 3D 会先关闭本工具管理的 DLSS，再关闭 Buddy。关闭时保存你改过的配置于备份/user-edits；重新启用会使用干净预设，首次面板设置可能需重做。\r\n\r\n这是面向 RTX 50 系列的第三方 OpenGL 实验方案。联机使用请遵守服务器对注入组件的规定。";
        internal const string ReticleHelp =
            "枪械使用说明\r\n\r\n使用作者原生操作：默认 O 开关第一人称，右键瞄准，Ctrl+V 切换腰射 / 精瞄；实际按键以游戏内绑定为准。Viewpoint 其他视角快捷键请在游戏设置中查看。\r\n联机使用时，服务器需启用 Shoot to Thrill，客户端安装枪械组件并完成 Java 授权。\r\n本工具的旧本地瞄准补丁已退役。主动安装或更新枪械组件时会清理旧补丁及其私有设置，保留作者枪械、Viewpoint、汉化和个人校准。已加载到游戏的旧 Java 需你下次完全重启游戏后退出。";
        internal const string ApprovalGuide =
            "首次启动：ZombieBuddy Java 模组授权\r\n\r\n这不是卡死：游戏正在等待你决定是否允许 Java 模组运行。\r\n\r\n1. 核对 Mod 名称和来源，确认是你下载的 Viewpoint。Java 模组可以执行代码并访问本机文件，只允许可信来源。\r\n2. 在对应行勾选 Allow（允许）。不必勾选 Trust author（信任作者），它会扩大信任范围。\r\n3. 勾选 Save decisions to disk（保存决定），然后点 OK。相同版本通常无需重复确认，更新后可能需要重新授权。\r\n4. Mod 名称空白、未知或来源无法确认时，不要直接同意。先取消并检查游戏日志、模组列表和下载来源。\r\n\r\n完成授权后重启游戏，按 O 开启 Viewpoint 视角。";

        private string HelpBody(int index)
        {
            if (index == 0)
            {
                return LauncherQuickHelp + "\r\n\r\n" + ReticleHelp + "\r\n\r\n" + ComponentHelp;
            }
            if (index == 1 || index == 6)
            {
                return ReticleHelp + "\r\n\r\n" + ComponentHelp;
            }
            if (index == 2)
            {
                return "额外 3D 物件模型\r\n\r\n用于将家具、家电、栅栏等平面物件替换成立体模型，不是光影，也不是基础视角的必需项。勾选额外 3D 物件模型并点击“安装”，自动下载所需内容并启用。\r\n\r\n不需要时，只勾选此项并点击“卸载”，保留基础视角和下载文件。\r\n\r\n工坊3810302175，原模型作者 sour_kisel。";
            }
            return HelpContent.Bodies[index - 1]
                .Replace("安装 / 启用 3D", "安装")
                .Replace("关闭 3D + Buddy", "卸载（勾选基础 3D）") +
                (index == 8
                 ? "\r\n\r\n可选游戏内汉化：老余汉化JAVA版，版权归老余，工坊 3810637496。第一人称射击扩展：Shoot to Thrill，版权归 haru，工坊 3813032735。工具从作者工坊获取文件，不内置或改写上述作者 JAR。安装后仍需玩家核对并批准 Java 模组。"
                 : "");
        }
        private GoldCheckBox baseOption;
        private GoldCheckBox shootOption;
        private GoldCheckBox chineseOption;
        private bool componentBase;
        private bool componentShoot;
        private bool componentChinese;
        private LauncherTheme launcherTheme;
        private TabControl launcherTabs;
        private FlowLayoutPanel launcherSidebar;
        private LauncherLandscape launcherHome;
        private Button launcherThemeButton;
        private Button launcherLaunch;
        private Label launcherLocalState;
        private ComboBox launcherAdvanced;
        private System.Threading.CancellationTokenSource downloadCancel;
        private Label dlssState;
        private string dlssBackup;
        private bool rtx50;
        private Timer stateTimer;
        private bool downloadChanged;
        private TextBox path;
        private TextBox log;
        private TextBox guide;
        private Label status;
        private Label gpu;
        private Label advice;
        private Label stage;
        private GoldCheckBox models;
        private FlowLayoutPanel buttons;
        private string data;
        private string lastBackup;
        private bool busy;
        private OrangeProgress progress;
        private DataGridView files;
        private ListBox shaderList;
        private Color bg;
        private Color card;
        private Color fg;
        private Engine operationEngine;
        private bool operationModels;
        private ViewpointSettings settingsStore;
        private DataGridView settingsGrid;
        private ComboBox settingsGroup;
        private TextBox settingsSearch;
        private TextBox settingsExplanation;
        private Label settingsNotice;
        private TabPage settingsTab;
        private readonly Dictionary<string, string> settingsEdits;
        private bool renderingSettings;
        private bool settingsConflict;
        private DateTime settingsPoll;
        private ShaderSelection shaderStore;
        private DataGridView shaderGrid;
        private Label shaderNotice;
        private TextBox shaderDetails;
        private TabControl toolTabs;
        private DateTime shaderPoll;
        private Label shootState;
        private TextBox shootEvidence;
        private string shootBackup;
        private Label liveStatus;
        private Label liveDetail;
        private Label taskStatus;
        private Button cancelTask;
        private Button retryTask;
        private DateTime taskStarted;
        private DateTime lastTaskUpdate;
        private string taskMessage;
        private bool taskActive;
        private string cachedRuntime;
        private DateTime cachedLogStamp;
        private void SetupComponentPage(TabControl tabs)
        {
            TableLayoutPanel root = (TableLayoutPanel)Controls[0];
            TableLayoutPanel control = (TableLayoutPanel)buttons.Parent;
            control.Controls.Remove(models);
            buttons.Controls.Remove(models);
            buttons.Controls.Clear();
            FlowLayoutPanel choices = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            baseOption = new GoldCheckBox { Text = "基础 3D + Buddy", Checked = true, AutoSize = true, Margin = new Padding(5, 4, 10, 4) };
            models.Text = "额外 3D 物件模型";
            models.Margin = new Padding(5, 4, 10, 4);
            shootOption = new GoldCheckBox { Text = "Shoot to Thrill 作者枪械模组", Checked = true, AutoSize = true, Margin = new Padding(5, 4, 10, 4) };
            chineseOption = new GoldCheckBox { Text = "游戏内中文（老余汉化）", Checked = false, AutoSize = true, Margin = new Padding(5, 4, 10, 4) };
            RememberComponentChoice(shootOption, "shoot-selected.txt");
            RememberComponentChoice(chineseOption, "chinese-selected.txt");
            choices.Controls.AddRange(new Control[] { baseOption, models, shootOption, chineseOption });
            AddShootUsageControls(choices);
            control.Controls.Clear();
            control.RowStyles.Clear();
            control.RowCount = 4;
            control.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            control.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            control.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            control.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            control.Controls.Add(choices, 0, 0);
            control.Controls.Add(buttons, 0, 1);
            control.Controls.Add(stage, 0, 2);
            control.Controls.Add(progress, 0, 3);
            root.RowStyles[4].Height = 175;
            GoldButton install = Button("安装", delegate { ComponentAction(InstallComponents, "正在安装勾选的组件"); });
            install.BackColor = Color.FromArgb(255, 176, 0);
            install.ForeColor = Color.Black;
            buttons.Controls.Add(install);
            buttons.Controls.Add(Button("卸载", delegate
            {
                if (MessageBox.Show(this, "卸载当前勾选的组件。\n勾选基础 3D 时，会同时关闭所有依赖它的组件。只卸载枪械或汉化时，请取消其他勾选。\n保留 Steam 下载文件、光影、个人配置和存档。是否继续？", "卸载所选组件", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) ComponentAction(UninstallComponents, "正在卸载勾选组件的启用配置");
            }));
            buttons.Controls.Add(Button("检查更新", delegate { ComponentAction(UpdateComponents, "正在核对所选组件更新"); }));
            tabs.TabPages[0].Text = "一键安装与文件记录";
            AddText((FlowLayoutPanel)tabs.TabPages[5].Controls[0], "\r\n\r\n可选游戏内汉化：老余汉化JAVA版，版权归老余，工坊 3810637496。第一人称射击扩展：Shoot to Thrill，版权归 haru，工坊 3813032735。工具从作者工坊获取文件，不内置或改写上述作者 JAR。安装后仍需玩家核对并批准 Java 模组。");
            TableLayoutPanel idle = (TableLayoutPanel)tabs.TabPages[0].Controls[0];
            idle.Controls.Remove(status);
            idle.RowStyles[0].Height = 142;
            Panel firstPageStatus = new Panel { Dock = DockStyle.Fill };
            status.Dock = DockStyle.Top;
            status.Height = 58;
            shootState = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
            firstPageStatus.Controls.Add(shootState);
            firstPageStatus.Controls.Add(status);
            idle.Controls.Add(firstPageStatus, 0, 0);
            ToolTip help = new ToolTip { AutoPopDelay = 20000 };
            help.SetToolTip(baseOption, "安装可选组件时自动补齐基础依赖；卸载基础会连带关闭枪械和汉化。");
            help.SetToolTip(shootOption, "安装作者 Shoot to Thrill 多人版，并清理本工具已退役的本地瞄准补丁。完整多人功能需要服务器与客户端模组匹配。");
            help.SetToolTip(chineseOption, "游戏语言需简体中文；首次需批准 laoyu.javacn。作者：老余。不会覆盖 Viewpoint JAR。");
            Theme(control);
            Theme(firstPageStatus);
            install.BackColor = Color.FromArgb(255, 176, 0);
            install.ForeColor = Color.Black;
            UpdateShootState();
        }
        private void RememberComponentChoice(GoldCheckBox option, string file)
        {
            string path = System.IO.Path.Combine(data, file);
            bool value;
            if (System.IO.File.Exists(path) && bool.TryParse(System.IO.File.ReadAllText(path), out value)) option.Checked = value;
            option.CheckedChanged += delegate { System.IO.File.WriteAllText(path, option.Checked.ToString()); };
        }
        private void ComponentAction(Func<string> action, string initial)
        {
            componentBase = baseOption.Checked;
            componentShoot = shootOption.Checked;
            componentChinese = chineseOption.Checked;
            if (!componentBase && !models.Checked && !componentShoot && !componentChinese)
            {
                throw new Exception("请先勾选要操作的组件。");
            }
            Run(action, initial);
        }
        private ulong[] ComponentItems()
        {
            List<ulong> selected = new List<ulong>(InstallWorkflow.Requested(operationModels));
            if (componentShoot) selected.Add(3813032735);
            if (componentChinese) selected.Add(3810637496);
            return selected.ToArray();
        }
        private string InstallComponents()
        {
            Engine engine = GetEngine();
            engine.Guard();
            string result = ShootClient.BaseReady(engine) && engine.HasView
                ? "基础3D与Buddy已启用，保留现有组件。"
                : InstallSelected3D(false);
            Dictionary<string, Func<string>> actions = new Dictionary<string, Func<string>>();
            if (componentChinese)
            {
                actions.Add("游戏内中文", delegate
                {
                    string source = InstallWorkflow.Source(engine, 3810637496L);
                    try { ChinesePatch.Validate(source); }
                    catch { source = DownloadSelected(new ulong[] { 3810637496L })[3810637496L]; }
                    return new ChinesePatch().Enable(engine, source);
                });
            }
            if (operationModels)
            {
                actions.Add("额外物件模型", delegate { return InstallSelected3D(true); });
            }
            if (componentShoot) actions.Add("作者枪械模组", EnableShootClient);
            return result + "\r\n" + ComponentBatch.Run(actions) + "\r\n中文需游戏语言为简体中文。完整多人枪械功能需要服务器与客户端模组匹配。";
        }
        private void RememberPresentationBackup(PresentationBridge bridge)
        {
            if (bridge.LastBackup != null)
            {
                shootBackup = bridge.LastBackup;
                System.IO.File.WriteAllText(System.IO.Path.Combine(data, "shoot-backup-path.txt"), shootBackup);
            }
        }
        private string UninstallComponents()
        {
            Engine engine = GetEngine();
            engine.Guard();
            List<string> results = new List<string>();
            try
            {
                if (componentBase)
                {
                    results.Add(new ChinesePatch().Disable(engine));
                    results.Add(engine.Switch(false, false));
                }
                else
                {
                    if (componentShoot) { ShootClient store = new ShootClient(); results.Add(store.Disable(engine)); RememberShootBackup(store); }
                    if (componentChinese) results.Add(new ChinesePatch().Disable(engine));
                    if (operationModels)
                    {
                        if (engine.Enabled) results.Add(engine.Switch(true, false));
                        else results.Add("基础 3D 已关闭，物件包没有加载。");
                    }
                }
            }
            catch (Exception error)
            {
                throw new Exception("卸载未全部完成；此前已完成的停用不会自动恢复。请核对下列记录和当前状态。\r\n" + string.Join("\r\n", results) + "\r\n失败原因：" + error.Message, error);
            }
            return string.Join("\r\n", results) + "\r\n卸载完成：撤销启用，保留下载文件、光影、个人设置及存档。";
        }
        private string UpdateComponents()
        {
            Engine engine = GetEngine();
            engine.Guard();
            bool wasBase = engine.Enabled;
            bool wasShoot = ShootClient.Enabled(engine);
            bool wasChinese = ChinesePatch.Enabled(engine);
            bool wasModels = InstallWorkflow.KeepModels(engine, false);
            Dictionary<string, Func<string>> actions = new Dictionary<string, Func<string>>();
            if (componentShoot)
            {
                actions.Add("旧本地瞄准补丁清理", delegate
                {
                    PresentationBridge cleanup = new PresentationBridge();
                    try { return cleanup.Retire(engine); }
                    finally { RememberPresentationBackup(cleanup); }
                });
            }
            actions.Add("基础依赖更新", delegate
            {
                DownloadSelected(InstallWorkflow.Requested(false));
                return wasBase && downloadChanged ? engine.Switch(true, wasModels) : "基础依赖已核对；启用状态保留。";
            });
            if (componentChinese)
            {
                actions.Add("汉化更新", delegate
                {
                    DownloadSelected(new ulong[] { 3810637496L });
                    return wasChinese ? new ChinesePatch().Enable(engine, InstallWorkflow.Source(engine, 3810637496L)) : "汉化文件已核对；未自动启用。";
                });
            }
            if (operationModels)
            {
                actions.Add("物件模型更新", delegate
                {
                    DownloadSelected(new ulong[] { 3810302175L });
                    return wasBase && wasModels && downloadChanged ? engine.Switch(true, true) : "物件包文件已核对；启用状态保留。";
                });
            }
            if (componentShoot)
            {
                actions.Add("作者枪械更新", delegate
                {
                    DownloadSelected(new ulong[] { 3813032735L });
                    return wasShoot ? new ShootClient().Enable(engine, InstallWorkflow.Source(engine, 3813032735L)) : "枪械文件已核对；未自动启用。";
                });
            }
            return ComponentBatch.Run(actions) + "\r\n更新不会自动启用原本未启用的组件。";
        }
        private void ChooseGameDirectory()
        {
            if (busy) throw new Exception("请等待当前操作完成再切换目录。");
            using (FolderBrowserDialog browser = new FolderBrowserDialog { Description = "请选择 Project Zomboid 游戏文件夹或 Steam 游戏库" })
            {
                if (browser.ShowDialog(this) != DialogResult.OK) return;
                string resolved = GameDiscovery.ResolveSelection(browser.SelectedPath);
                if (resolved.Length == 0) throw new Exception("未找到游戏，请选择 Project Zomboid 游戏文件夹或 Steam 游戏库。");
                path.Text = resolved;
                RefreshState();
                if (!Program.PreviewMode) FetchWorkshop();
            }
        }
        private void AddHelpPage(TabControl tabs)
        {
            TabPage page = new TabPage("使用帮助") { BackColor = bg, ForeColor = fg };
            tabs.TabPages.Add(page);
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(14) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            page.Controls.Add(layout);
            ListBox chapters = new ListBox { Dock = DockStyle.Fill, BackColor = card, ForeColor = fg, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, ItemHeight = 34 };
            chapters.Items.Add("安装、卸载、枪械与中文");
            chapters.Items.AddRange(HelpContent.Titles);
            TextBox body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = card, ForeColor = fg, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(12, 0, 0, 0) };
            layout.Controls.Add(chapters, 0, 0);
            layout.Controls.Add(body, 1, 0);
            chapters.SelectedIndexChanged += delegate { if (chapters.SelectedIndex >= 0) { body.Text = HelpBody(chapters.SelectedIndex); body.SelectionStart = 0; body.ScrollToCaret(); } };
            chapters.SelectedIndex = 0;
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
            GoldButton copy = new GoldButton { Text = "复制本章", Size = new Size(140, 40), BackColor = card, ForeColor = fg };
            copy.Click += delegate { Clipboard.SetText(body.Text); };
            actions.Controls.Add(copy);
            GoldButton overview = new GoldButton { Text = "返回第一次使用", Size = new Size(180, 40), BackColor = card, ForeColor = fg };
            overview.Click += delegate { chapters.SelectedIndex = 0; };
            actions.Controls.Add(overview);
            layout.Controls.Add(actions, 1, 1);
        }
        internal static BuddyTakeoverResult ConfirmBuddyTakeover(Engine engine, bool recover, Func<string, string, bool> confirm, Action<int, string> progress, System.Threading.CancellationToken token, BuddyTakeoverEnvironment environment = null)
        {
            string stamp; string prompt; string[] locations; bool changes; bool steam;
            if (recover)
            {
                BuddyRecoveryState state = BuddyTakeover.Recovery(engine, environment);
                stamp = state.stamp; prompt = state.message; locations = state.locations;
                changes = state.pending && state.supported; steam = state.requiresSteamExit;
            }
            else
            {
                BuddyTakeoverPreview preview = BuddyTakeover.Preview(engine, environment);
                stamp = preview.stamp; prompt = preview.message; locations = preview.locations;
                changes = preview.supported; steam = preview.requiresSteamExit;
            }
            if (!changes) throw new Exception(prompt + "\n请核对正确 Steam 客户端及私有恢复资料，保留未知参数和外部编辑；不要整份覆盖 VDF。");
            bool changeConfirmed = confirm(recover ? "恢复本轮接管改动？" : "接管旧 Buddy 启动参数？", prompt + "\n\n" + string.Join("\n", locations) + "\n\n保留其他参数；组件安装、Java 授权和游戏启动仍须分别决定。");
            bool closeConfirmed = changeConfirmed && steam && confirm("正常退出并重新打开 Steam？", "一次性请求当前已核实的客户端正常退出，最多等待 30 秒。处理后请求重新打开同一客户端；登录与就绪须在 Steam 中确认。");
            if (steam && !closeConfirmed) changeConfirmed = false;
            return recover ? BuddyTakeover.Recover(engine, stamp, changeConfirmed, closeConfirmed, progress, token, environment) : BuddyTakeover.Apply(engine, stamp, changeConfirmed, closeConfirmed, progress, token, environment);
        }
        internal static BuddyTakeoverPreview LegacyInstallConflict(Engine engine, string operation, BuddyTakeoverEnvironment environment = null)
        {
            if (operation != "InstallComponents" && operation != "InstallSelected3D" && operation != "EnableShootClient") return null;
            BuddyTakeoverPreview preview = BuddyTakeover.Preview(engine, environment);
            return preview.supported && preview.hasConflicts ? preview : null;
        }
        internal static string BuddyTakeoverSummary(BuddyTakeoverResult result)
        {
            string completed = result.cleanupCompleted && !result.steamVerified ? "游戏文件参数已清理；Steam 启动项尚未处理。" : result.message;
            return (result.status == "partial" ? "[失败] Steam 重新打开未完成；旧参数清理已校验。\n" : "") + completed + "\n可继续安装所需组件。";
        }
        private void LegacyBuddyTakeover(bool recover, Func<string> continueInstall = null)
        {
            if (Program.PreviewMode) { Write("预览：旧参数接管只展示界面，未执行修改。"); return; }
            BuddyTakeoverResult result = null;
            Run(delegate
            {
                result = ConfirmBuddyTakeover(GetEngine(), recover, delegate(string title, string body)
                {
                    return (bool)Invoke(new Func<bool>(delegate { return MessageBox.Show(this, body, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK; }));
                }, ReportDownload, downloadCancel.Token);
                if (result.status == "cancelled") throw new OperationCanceledException(result.message);
                if (result.status == "failed" || result.status == "confirmationRequired" || result.status == "recoveryRequired") throw new Exception(result.message);
                return BuddyTakeoverSummary(result);
            }, recover ? "正在核对接管恢复记录" : "正在扫描旧 Buddy 启动参数", delegate
            {
                if (continueInstall != null && result.cleanupCompleted && !result.recoveryPending && MessageBox.Show(this, BuddyTakeoverSummary(result) + "\nSteam 登录与就绪状态请在客户端确认。\n是否继续刚才的组件安装？安装仍会重新校验文件；Java 授权逐文件决定。", "继续原组件安装", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) Run(continueInstall, "正在继续原组件安装");
            });
        }
        internal static void DisplayMemoryInfo(NumericUpDown input, Label label, LauncherMemoryInfo info, int heap)
        {
            input.Minimum = 1;
            input.Maximum = Math.Max(1, Math.Max(heap, info.MaximumHeapGiB));
            input.Value = heap;
            label.Text = "当前最大堆：" + heap + " GiB · 系统可见总内存：" + info.TotalGiB + " GiB · 当前系统可用：" + info.AvailableGiB + " GiB\n基础推荐：" + info.RecommendedHeapGiB + " GiB · 设置上限（按总量）：" + info.MaximumHeapGiB + " GiB。推荐是起始建议，下次启动生效。";
            if (heap > info.MaximumHeapGiB) label.Text += "\n现有配置超过设置上限，按实际值显示；原文件保持原值，请选择上限内的值后保存。";
            if (info.AvailableGiB < Math.Max(heap, info.RecommendedHeapGiB) + 2) label.Text += "\n当前其他程序占用较高；下次启动前可关闭不需要的程序。当前可用内存不会降低设置上限。";
        }
        private void SetupLauncherFeatures(TabControl tabs)
        {
            FlowLayoutPanel operations = Page(tabs, "启动与内存");
            AddText(operations, "这里设置的是游戏 Java 最大堆内存（Xmx），不是显存，也不改变 Windows 分页文件。调高内存不一定提高帧率；应为系统、Steam 和其他程序留下余量。退出游戏后保存，下次启动生效。");
            Label heapState = new Label { AutoSize = true, MaximumSize = new Size(950, 0), Margin = new Padding(8), Text = "点击读取当前配置和可用内存" };
            operations.Controls.Add(heapState);
            NumericUpDown input = new NumericUpDown { Name = "launcher-memory-number", Minimum = 1, Maximum = 512, Value = 8, Width = 140, Margin = new Padding(8) };
            operations.Controls.Add(input);
            Action read = new Action(delegate { LauncherMemoryInfo info = LauncherMaintenance.MemoryInfo(); int heap = LauncherMaintenance.ReadHeapGiB(GetEngine()); DisplayMemoryInfo(input, heapState, info, heap); });
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            actions.Controls.Add(Button("读取当前配置", read));
            actions.Controls.Add(Button("保存启动内存", delegate
            {
                int selected = (int)input.Value;
                Run(delegate { return LauncherMaintenance.SetHeapGiB(GetEngine(), selected); }, "正在保存游戏启动内存");
            }));
            operations.Controls.Add(actions);
            if (!Program.PreviewMode) { try { read(); } catch (Exception error) { heapState.Text = error.Message; } }

            FlowLayoutPanel maintenance = Page(tabs, "维护与诊断");
            Label buddyState = new Label { Name = "launcher-buddy-state", AutoSize = true, MaximumSize = new Size(950, 0), Margin = new Padding(8), Text = "先扫描旧启动参数；不会在打开软件时接管。" };
            maintenance.Controls.Add(buddyState);
            AddButton(maintenance, "扫描旧启动参数", delegate {
                if (Program.PreviewMode) { buddyState.Text = "预览：只展示扫描入口。"; return; }
                BuddyTakeoverPreview preview = BuddyTakeover.Preview(GetEngine());
                BuddyRecoveryState recovery = BuddyTakeover.Recovery(GetEngine());
                buddyState.Text = preview.message + "\n" + string.Join(" · ", preview.locations) + (recovery.pending ? "\n有待恢复的接管记录：" + recovery.message : "");
            });
            AddButton(maintenance, "接管旧启动参数", delegate { LegacyBuddyTakeover(false); });
            AddButton(maintenance, "恢复本轮接管改动", delegate { LegacyBuddyTakeover(true); });
            AddText(maintenance, "已识别 Buddy 参数先确认范围；需要改 Steam 启动项时再单独确认正常退出。未知目录、选项或复杂 BAT 保留并人工核对。恢复只处理本轮自有改动，不能整份覆盖更新后的 VDF；必要时先打开并登录正确客户端，再刷新恢复状态。接管后可继续原组件安装，逐文件决定 Java 授权。");
            if (!Program.PreviewMode)
            {
                try { BuddyRecoveryState recovery = BuddyTakeover.Recovery(GetEngine()); if (recovery.pending) { buddyState.Text = "有待恢复的接管记录：" + recovery.message; } }
                catch (Exception error) { buddyState.Text = error.Message; }
            }
            AddText(maintenance, "操作前必须退出游戏。清缓存不会备份缓存，不清除角色、车辆数据库、单人存档和个人模组；安装配置的恢复备份仍保留。删除后下次进服需要重新获取地图，第一次进入可能更慢。");
            AddButton(maintenance, "清除多人地图缓存", delegate
            {
                if (MessageBox.Show(this, "将清除本机全部已缓存服务器的多人地图区块缓存，不备份。\n保留角色和车辆数据库、未知文件及其他存档。下次进服重新下载地图。\n请先退出游戏，确定清除？", "清除多人缓存", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                {
                    Run(delegate { return LauncherMaintenance.ClearMultiplayerCache(GetEngine()); }, "正在清除多人地图缓存");
                }
            });
            AddText(maintenance, "工坊全量重下载仅针对 Project Zomboid（108600）的工坊本地文件。保留订阅、其他游戏、个人本地 mods 和存档。必须先核对 Steam 订阅清单，无法核对就不会开始删除。下载中不要退出 Steam；失败后必须完成重试才可启动。");
            AddButton(maintenance, "清空工坊文件并重新下载", delegate
            {
                if (MessageBox.Show(this, "将删除本游戏工坊缓存中的模组文件，不备份，然后重新下载当前账号全部订阅。\n不删除其他游戏、存档、个人 mods，不取消订阅。可能需要大量流量和较长时间。\n必须在线登录 Steam，确定继续？", "工坊全量重下载", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                {
                    Run(delegate { return LauncherMaintenance.RebuildWorkshop(GetEngine(), ReportDownload, downloadCancel.Token); }, "正在核对 Steam 订阅清单，尚未清除文件");
                }
            });
            AddButton(maintenance, "打开游戏日志目录", delegate { Links.Open(UserDir()); });

            FlowLayoutPanel extensions = Page(tabs, "扩展适配说明");
            AddText(extensions, "只收录服务器无需操作的客户端扩展。当前两个候选仅声明客户端 Java，缺少 Buddy 所需的本地保留预加载声明，因此暂不提供安装。没有修改它们的 JAR、服务器清单或授权记录。");
            AddText(extensions, "Smooth Frames：动画预加载、慢 Lua 和帧时间诊断，以及特定原版错误修复。联机使用需要服务器将此模组加入清单。");
            AddButton(extensions, "Smooth Frames 作者页面", delegate { Links.Open("https://steamcommunity.com/sharedfiles/filedetails/?id=3816784011"); });
            AddText(extensions, "KK’s TREE：Viewpoint 近处树木视觉增强。当前作者条件为游戏 42.21、Buddy 2.3.2 及 Viewpoint。树林场景可能增加 GPU 开销。未确认服务器未列出时的保留加载；暂不开放安装。");
            AddButton(extensions, "KK’s TREE 作者页面", delegate { Links.Open("https://steamcommunity.com/sharedfiles/filedetails/?id=3813172420"); });
            FlowLayoutPanel footer = buttons.Parent.Controls[0] as FlowLayoutPanel;
            if (footer != null)
            {
                GoldCheckBox smooth = new GoldCheckBox { Text = "Smooth Frames（暂不支持纯客户端）", AutoSize = true, Enabled = false, Checked = false };
                GoldCheckBox tree = new GoldCheckBox { Text = "KK’s TREE（暂不支持纯客户端）", AutoSize = true, Enabled = false, Checked = false };
                footer.Controls.Add(smooth); footer.Controls.Add(tree);
            }
        }
        private void LaunchFromLauncher()
        {
            Engine engine = GetEngine();
            bool running = System.Diagnostics.Process.GetProcessesByName("ProjectZomboid64").Length > 0 || System.Diagnostics.Process.GetProcessesByName("ProjectZomboid32").Length > 0;
            string reason = LauncherLaunch.Reason(engine, busy, running);
            if (reason != "") throw new Exception(reason);
            if (Program.PreviewMode) { Write("预览模式：未启动 Steam 或游戏。"); return; }
            engine.Guard();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("steam://rungameid/108600") { UseShellExecute = true });
            Write("已向 Steam 发送启动请求。");
        }
        private void SetupLauncherShell(TabControl tabs)
        {
            launcherTabs = tabs;
            launcherTheme = LauncherTheme.Load(data);
            TableLayoutPanel root = (TableLayoutPanel)Controls[0];
            root.SuspendLayout();
            Control[] existing = root.Controls.Cast<Control>().Where(delegate(Control control) { return !ReferenceEquals(control, tabs) && !ReferenceEquals(control, log); }).ToArray();
            root.Controls.Clear(); root.RowStyles.Clear(); root.ColumnStyles.Clear(); root.RowCount = 1; root.ColumnCount = 2; root.Padding = new Padding(12);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 198));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TabPage installation = new TabPage("组件安装") { Name = "launcher-install" };
            TableLayoutPanel installDashboard = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(16), AutoScroll = true };
            installDashboard.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            installDashboard.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            installDashboard.RowStyles.Add(new RowStyle(SizeType.Absolute, 290));
            installDashboard.Controls.Add(existing[1], 0, 0);
            installDashboard.Controls.Add(existing[3], 0, 1);
            installDashboard.Controls.Add(existing[4], 0, 2);
            TableLayoutPanel component = (TableLayoutPanel)existing[4];
            component.RowStyles[0].Height = 175;
            ((FlowLayoutPanel)component.Controls[0]).AutoScroll = true;
            installation.Controls.Add(installDashboard);
            tabs.TabPages.Add(installation);
            TabPage hardware = new TabPage("硬件与建议");
            existing[2].Dock = DockStyle.Top; existing[2].Height = 120;
            hardware.Controls.Add(existing[2]);
            tabs.TabPages.Add(hardware);
            existing[0].Dispose();
            TabPage detail = new TabPage("任务记录") { Name = "launcher-log", Padding = new Padding(16) };
            detail.Controls.Add(log);
            tabs.TabPages.Add(detail);
            TabPage landscape = new TabPage("启动首页") { Name = "launcher-home" };
            launcherHome = new LauncherLandscape { Dock = DockStyle.Fill };
            landscape.Controls.Add(launcherHome);
            tabs.TabPages.Add(landscape);
            TableLayoutPanel content = new TableLayoutPanel { BackColor = Color.Transparent, ColumnCount = 1, RowCount = 6, Size = new Size(600, 352), Location = new Point(38, 48) };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (int height in new int[] { 32, 94, 58, 60, 70, 40 }) content.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            content.Controls.Add(new Label { Text = "ORANGE / PROJECT ZOMBOID", Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 10f, FontStyle.Bold) }, 0, 0);
            content.Controls.Add(new Label { Text = "下一段生存\n从这里出发", Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 29f, FontStyle.Bold) }, 0, 1);
            content.Controls.Add(new Label { Text = "3D · 光影 · 客户端管理\n准备好后，通过 Steam 正常启动游戏", Dock = DockStyle.Fill }, 0, 2);
            launcherLaunch = new Button { Name = "launcher-launch", Text = "启动游戏  →", Dock = DockStyle.Left, Width = 260, FlatStyle = FlatStyle.Flat, Font = new Font(Font.FontFamily, 14f, FontStyle.Bold) };
            launcherLaunch.Click += delegate { try { LaunchFromLauncher(); } catch (Exception error) { ShowError(error); } };
            content.Controls.Add(launcherLaunch, 0, 3);
            launcherLocalState = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
            content.Controls.Add(launcherLocalState, 0, 4);
            Action sync = delegate { launcherLocalState.Text = (liveStatus == null ? "准备就绪" : liveStatus.Text) + "\n目录：" + (string.IsNullOrWhiteSpace(path.Text) ? "尚未识别，请在组件管理选择" : path.Text) + "\n" + (busy ? stage.Text : "本地状态只读 · 安装 / 更新由你主动发起"); launcherLaunch.Enabled = !busy; };
            sync();
            stateTimer.Tick += delegate { sync(); };
            path.TextChanged += delegate { sync(); };
            Button management = new Button { Text = "管理组件与安装目录  ↗", FlatStyle = FlatStyle.Flat, Dock = DockStyle.Left, Width = 260 };
            management.Click += delegate { tabs.SelectedTab = installation; };
            content.Controls.Add(management, 0, 5);
            launcherHome.Controls.Add(content);
            launcherHome.Resize += delegate { content.Width = Math.Max(300, Math.Min(600, launcherHome.Width - 70)); content.Left = launcherHome.Width < 650 ? 24 : 38; content.Top = Math.Max(36, launcherHome.Height / 6); };

            launcherSidebar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
            launcherSidebar.Controls.Add(new Label { Text = "橙子  ORANGE\n生存工具箱", AutoSize = false, Size = new Size(168, 78), Font = new Font(Font.FontFamily, 15f, FontStyle.Bold) });
            TabPage[] mainPages = new TabPage[] { landscape, installation }.Concat(tabs.TabPages.Cast<TabPage>().Where(delegate(TabPage p) { return p.Text == "Viewpoint 中文设置" || p.Text == "光影列表" || p.Text == "启动与内存" || p.Text == "维护与诊断" || p.Text == "使用帮助"; })).ToArray();
            foreach (TabPage target in mainPages)
            {
                Button navigation = new Button { Name = "nav-" + target.Text, Text = ReferenceEquals(target, installation) ? "组件管理" : target.Text, Width = 168, Height = 44, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), Margin = new Padding(0, 2, 0, 2) };
                navigation.Click += delegate { tabs.SelectedTab = target; };
                launcherSidebar.Controls.Add(navigation);
            }
            launcherSidebar.Controls.Add(new Label { Text = "高级与记录", AutoSize = true, Margin = new Padding(8, 18, 0, 8) });
            launcherAdvanced = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 168 };
            foreach (TabPage page in tabs.TabPages.Cast<TabPage>().Where(delegate(TabPage p) { return !mainPages.Contains(p); })) launcherAdvanced.Items.Add(page.Text);
            launcherAdvanced.SelectedIndexChanged += delegate { if (launcherAdvanced.SelectedIndex >= 0) tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(delegate(TabPage p) { return p.Text == (string)launcherAdvanced.SelectedItem; }); };
            launcherSidebar.Controls.Add(launcherAdvanced);
            launcherThemeButton = new Button { Name = "launcher-theme", Text = "切换：浅蓝主题", Width = 168, Height = 40, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 18, 0, 0) };
            launcherThemeButton.Click += delegate { ApplyLauncherTheme(!launcherTheme.Light, true); };
            launcherSidebar.Controls.Add(launcherThemeButton);
            launcherHome.Controls.Add(new Label { Text = "免费第三方辅助工具 · 非官方 · 尊重原作者版权", Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(24, 0, 0, 0) });
            root.Controls.Add(launcherSidebar, 0, 0); root.Controls.Add(tabs, 1, 0);
            tabs.Appearance = TabAppearance.FlatButtons; tabs.ItemSize = new Size(0, 1); tabs.SizeMode = TabSizeMode.Fixed;
            tabs.SelectedTab = landscape;
            tabs.SelectedIndexChanged += delegate { RefreshLauncherNavigation(); };
            root.ResumeLayout();
            ApplyLauncherTheme(launcherTheme.Light, false);
            Size = new Size(1100, 760); MinimumSize = new Size(1000, 720); Text = "橙子3D一键启用工具 · 启动器";
        }
        private void ApplyLauncherTheme(bool light, bool persist)
        {
            launcherTheme = LauncherTheme.Create(light);
            bg = launcherTheme.Background; card = launcherTheme.Surface; fg = launcherTheme.Text;
            Theme(this); progress.BackColor = card; progress.ForeColor = launcherTheme.Accent; progress.Invalidate();
            launcherHome.Palette = launcherTheme; launcherHome.Invalidate();
            launcherThemeButton.Text = light ? "切换：深金主题" : "切换：浅蓝主题";
            launcherLaunch.BackColor = launcherTheme.Accent;
            launcherLaunch.ForeColor = light ? Color.White : Color.FromArgb(30, 29, 25);
            RefreshLauncherNavigation();
            if (persist) launcherTheme.Save(data);
        }
        private void RefreshLauncherNavigation()
        {
            if (launcherSidebar == null || launcherTheme == null) return;
            foreach (Control control in launcherSidebar.Controls)
            {
                Button item = control as Button;
                if (item != null && item.Name.StartsWith("nav-"))
                {
                    bool selected = item.Name == "nav-" + launcherTabs.SelectedTab.Text;
                    item.BackColor = selected ? launcherTheme.Accent : launcherTheme.Surface;
                    item.ForeColor = selected ? (launcherTheme.Light ? Color.White : Color.FromArgb(30, 29, 25)) : launcherTheme.Text;
                    item.FlatAppearance.BorderSize = 0;
                }
            }
        }
        public void PreviewLauncher(string output, int legacyTab, bool disabled, string theme, string dimensions, string page)
        {
            if (theme == "dark" || theme == "light") ApplyLauncherTheme(theme == "light", false);
            if (!string.IsNullOrEmpty(dimensions))
            {
                string[] pair = dimensions.Split('x');
                int width, height;
                if (pair.Length == 2 && int.TryParse(pair[0], out width) && int.TryParse(pair[1], out height)) Size = new Size(width, height);
            }
            if (page == "home") legacyTab = launcherTabs.TabPages.IndexOfKey("launcher-home");
            else if (page == "install") legacyTab = launcherTabs.TabPages.IndexOfKey("launcher-install");
            else if (!string.IsNullOrEmpty(page))
            {
                TabPage target = launcherTabs.TabPages.Cast<TabPage>().FirstOrDefault(delegate(TabPage p) { return p.Text == page; });
                if (target != null) legacyTab = launcherTabs.TabPages.IndexOf(target);
            }
            Preview(output, legacyTab, disabled);
        }
        private void SetupOrange(TabControl tabs, Label heading, Button enable)
        {
            Text = "橙子3D一键启用工具 · 私人测试"; heading.Text = "橙子3D一键启用工具\n免费第三方辅助工具 · 非官方产品 · 尊重原作者版权"; heading.ForeColor = Color.FromArgb(255, 179, 0);
            bg = Color.FromArgb(41, 43, 48); card = Color.FromArgb(55, 58, 65); fg = Color.FromArgb(242, 243, 246);
            string modelSetting = System.IO.Path.Combine(data, "model-pack-enabled.txt");
            bool enabled;
            if (System.IO.File.Exists(modelSetting) && bool.TryParse(System.IO.File.ReadAllText(modelSetting), out enabled)) models.Checked = enabled;
            models.CheckedChanged += delegate { System.IO.File.WriteAllText(modelSetting, models.Checked.ToString()); };
            models.AccessibleDescription = "把家具、家电、栅栏等平面物件替换为立体模型；默认自动下载并启用，取消勾选只用基础 Viewpoint。不是光影包。";
            ToolTip tip = new ToolTip { AutoPopDelay = 15000 };
            tip.SetToolTip(models, models.AccessibleDescription);
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName); }
            catch { }
            Theme(this);
            enable.BackColor = Color.FromArgb(255, 176, 0); enable.ForeColor = Color.Black;
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed; tabs.ItemSize = new Size(155, 32);
            tabs.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                using (SolidBrush brush = new SolidBrush(e.Index == tabs.SelectedIndex ? Color.FromArgb(255, 176, 0) : card)) e.Graphics.FillRectangle(brush, e.Bounds);
                TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Font, e.Bounds, e.Index == tabs.SelectedIndex ? Color.Black : fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            FlowLayoutPanel idle = (FlowLayoutPanel)tabs.TabPages[1].Controls[0]; idle.Controls.Clear();
            AddText(idle, "打开软件只读取本地状态，不自动联网或下载。主动点击安装 / 检查更新后，先核对官方版本、本地文件与当前账号订阅；已是最新则复用缓存，只有更新或缺失内容才下载。额外物件包默认勾选，可主动取消。首次物件包约 335 MB，进度以 Steam 实际回报为准。3D 未启用时单独更新不会改启动配置；安装会补齐依赖再启用。");
            AddText(idle, "额外物件包 = 6244 3D models for Viewpoint [sour_kisel]：把家具、家电、栅栏等平面物件换成 3D 模型，不是光影包，不是基础 Viewpoint 的必需项。作者标注早期 alpha / B42.21.0，可能存在穿模或位置不准确。不想使用可取消勾选，软件记住你的选择。");
            AddButton(idle, "检查并下载所需更新", FetchWorkshop);
            AddButton(idle, "重新自动识别游戏目录", delegate { string detected = Engine.DetectGame(); if (detected == "") MessageBox.Show(this, "未识别到安装，请在组件管理选择游戏目录。"); else { path.Text = detected; RefreshState(); } });
            AddButton(idle, "ZombieBuddy 官方工坊", delegate { Links.Open("https://steamcommunity.com/sharedfiles/filedetails/?id=3619862853"); });
            AddButton(idle, "Viewpoint 官方工坊", delegate { Links.Open("https://steamcommunity.com/sharedfiles/filedetails/?id=3809306528"); });
            AddButton(idle, "额外物件包作者说明", delegate { Links.Open("https://steamcommunity.com/sharedfiles/filedetails/?id=3810302175"); });
            AddText(idle, "Steam 账号必须拥有游戏、可访问对应工坊。下载失败时查看具体错误后重试，也可取消下载。联机请使用服务器要求的模组版本。");
            FlowLayoutPanel shaders = (FlowLayoutPanel)tabs.TabPages[4].Controls[0]; shaders.Controls.Clear();
            dlssState = new Label { AutoSize = true, MaximumSize = new Size(1000, 0), Margin = new Padding(8) }; shaders.Controls.Add(dlssState);
            AddText(shaders, "真实部署/撤销五个 x64 插件与运行库、ReShade 配置和运动估计着色器。下载来源及 SHA256 留在缓存 sources.json；使用固定版本的第三方实验组件组合。首次游戏内仍需手动开启神经渲染，详细步骤如下。");
            FlowLayoutPanel dlssActions = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            dlssActions.Controls.Add(Button("一键启用 DLSS 实验组件", EnableDlss));
            dlssActions.Controls.Add(Button("一键关闭 DLSS", delegate { Run(delegate { DlssInstaller store = CreateDlss(); try { return store.Disable(); } finally { dlssBackup = store.LastBackup; } }); }));
            dlssActions.Controls.Add(Button("仅下载 / 准备组件", delegate { Run(delegate { return "组件缓存准备完成：" + PrepareDlss(); }); }));
            dlssActions.Controls.Add(Button("选择本地完整组件", delegate {
                using (FolderBrowserDialog folder = new FolderBrowserDialog())
                {
                    if (folder.ShowDialog() == DialogResult.OK)
                    {
                        DlssInstaller.ValidateCache(folder.SelectedPath);
                        System.IO.File.WriteAllText(CachePointer, folder.SelectedPath);
                        Write("本地组件目录已就绪。");
                        UpdateDlssState();
                    }
                }
            }));
            shaders.Controls.Add(dlssActions);
            AddButton(shaders, "打开 DLSS 逐文件清单与人工恢复说明", delegate
            {
                if (dlssBackup == null) { DlssInstaller store = CreateDlss(); dlssBackup = store.LastBackup; }
                if (dlssBackup == null) throw new Exception("没有 DLSS 操作备份。");
                Links.Open(dlssBackup);
            });
            TextBox tutorial = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 1000, Height = 270, Text = Tutorial, BackColor = card, ForeColor = fg };
            shaders.Controls.Add(tutorial);
            AddButton(shaders, "复制教程", delegate { Clipboard.SetText(Tutorial); });
            AddButton(shaders, "读取最近 DLSS 日志证据", delegate { Run(ReadDlssLogs); });
            AddButton(shaders, "打开游戏日志目录", delegate { Links.Open(GetEngine().Game); });
            AddButton(shaders, "第三方实验方案原始文档", delegate { Links.Open("https://github.com/jlrouzies-fr/DLSS5-Feeder"); });
            FlowLayoutPanel license = Page(tabs, "声明与版权");
            AddText(license, "工具定位与版权说明\r\n\r\n橙子3D一键启用工具是免费、非官方的安装、配置与启用辅助工具，旨在简化 Viewpoint、ZombieBuddy 及相关组件的使用流程，不售卖上述模组或第三方资源。\r\n\r\n本工具不代表游戏开发商、模组作者或其他权利人，也不表示获得其官方认可或授权。Viewpoint、ZombieBuddy、光影包及相关组件的版权归各自作者或权利人所有，其使用与分发条件以原作者许可证和说明为准。\r\n\r\n模组本体通过原作者发布渠道获取。本工具提供的中文说明和管理功能，不改变第三方内容的版权及许可条件。请支持原作者，并遵守相关使用规定。\r\n\r\n正式核心包不包含第三方光影或原作者封面。请从作者渠道获取资源，导入个人光影不会改变原作者许可。");
            AddText(license, "Project Zomboid：The Indie Stone。Viewpoint：原工坊作者 ellu / norkus 等，具体以作者页面及许可为准。ZombieBuddy：Andrey \"Zed\" Zaikin，原项目 MIT 许可证。Minecraft 光影包、LumeniteFX、ReShade、DLSS5-Feeder、RenoDX 及 NVIDIA DLL 的版权和许可分别归原作者/权利人，未声称拥有这些内容。第三方修改的 DLSS-NR 运行库不是 NVIDIA 官方下载。");
            AddButton(license, "打开完整声明和来源目录", delegate { Links.Open(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ThirdPartyNotices")); });
            AddText(license, "内置光影仅来自你提供的文件，11 个去重包与来源/哈希见 PresetShaders/manifest.json。软件启动核对工坊版本，仅缺失或更新时下载，不静默安装注入组件；DLSS 必须主动点击。DLL 冲突时拒绝覆盖，备份保存在本机 LocalAppData/SYRONEXManager，不因更名丢失旧备份。");
            Shown += delegate { UpdateDashboard(); if (!Program.PreviewMode) BeginInvoke(new Action(delegate { ShowStartupHelp(true); stage.Text = GameDiscovery.IsGameFolder(path.Text.Trim()) ? "就绪 · 只读取本地状态，安装 / 更新需主动点击" : "未识别到游戏安装，请到组件安装选择游戏目录。"; })); UpdateDlssState(); };
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (busy)
                {
                    downloadCancel.Cancel();
                    e.Cancel = true;
                    stage.Text = "已请求取消；待当前网络请求/文件操作安全结束后再关闭。";
                }
            };
            stateTimer = new Timer { Interval = 1000 };
            stateTimer.Tick += delegate { UpdateDashboard(); PollSettings(); PollShaders(); if (!busy) { UpdateDlssState(); UpdateShootState(); } };
            stateTimer.Start();
            FormClosed += delegate { stateTimer.Dispose(); downloadCancel.Dispose(); };
            path.TextChanged += delegate { UpdateDashboard(); UpdateDlssState(); };
            Theme(tabs);
            heading.ForeColor = Color.FromArgb(255, 179, 0); enable.BackColor = Color.FromArgb(255, 176, 0); enable.ForeColor = Color.Black;
            AddHelpPage(tabs);
            AddSettingsPage(tabs);
            SetupShaderPage(tabs);
            FlowLayoutPanel helpPanel = new FlowLayoutPanel { AutoSize = true };
            helpPanel.Controls.Add(Button("打开启动帮助", delegate { ShowStartupHelp(false); }));
            ((TableLayoutPanel)tabs.TabPages[6].Controls[0]).Controls.Add(helpPanel, 0, 1);
            SetupComponentPage(tabs);
        }
        private void Theme(Control c) { Color accent = launcherTheme == null ? Color.FromArgb(185, 150, 76) : launcherTheme.Accent; if (!(c is ProgressBar)) { c.BackColor = c is TextBox || c is Button || c is ListBox || c is DataGridView ? card : bg; c.ForeColor = fg; } Button button = c as Button; if (button != null) { button.FlatAppearance.BorderColor = accent; button.UseVisualStyleBackColor = false; } DataGridView grid = c as DataGridView; if (grid != null) { grid.BackgroundColor = card; grid.DefaultCellStyle.BackColor = card; grid.DefaultCellStyle.ForeColor = fg; grid.DefaultCellStyle.SelectionBackColor = accent; grid.DefaultCellStyle.SelectionForeColor = launcherTheme != null && launcherTheme.Light ? Color.White : Color.Black; grid.ColumnHeadersDefaultCellStyle.BackColor = card; grid.ColumnHeadersDefaultCellStyle.ForeColor = fg; grid.RowsDefaultCellStyle.ForeColor = fg; grid.AlternatingRowsDefaultCellStyle.BackColor = bg; } foreach (Control child in c.Controls) Theme(child); }
        private Dictionary<UInt64, string> DownloadSelected(ulong[] ids)
        {
            return DownloadSelected(ids, null);
        }
        private Dictionary<UInt64, string> DownloadSelected(ulong[] ids, Action<ulong[]> beforeDownload)
        {
            Engine engine = GetEngine();
            ReportDownload(-1, "正在核对官方版本与本地缓存 · 不占用 Steam 游戏身份");
            WorkshopPlan plan = WorkshopUpdate.Check(engine, ids, downloadCancel.Token);
            downloadChanged = plan.Needed.Count > 0;
            if (downloadChanged)
            {
                engine.Guard();
                if (beforeDownload != null) beforeDownload(plan.Needed.ToArray());
                ReportDownload(-1, "发现更新或缺失内容 · 下载期间 Steam 可能暂显示游戏运行，子进程结束后释放");
                Dictionary<UInt64, string> fetched = WorkshopWorker.Fetch(engine.Game, plan.Needed.ToArray(), ReportDownload, downloadCancel.Token, true);
                foreach (KeyValuePair<UInt64, string> item in fetched) plan.Paths[item.Key] = item.Value;
            }
            else ReportDownload(100, "所选模组均已是最新 · 未调用下载接口，未占用 Steam 游戏身份");
            string map = System.IO.Path.Combine(data, "workshop-paths.json");
            Dictionary<string, string> values = System.IO.File.Exists(map) ? new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(map)) : new Dictionary<string, string>();
            foreach (KeyValuePair<UInt64, string> item in plan.Paths) values[item.Key.ToString()] = item.Value;
            System.IO.File.WriteAllText(map, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(values));
            InstallWorkflow.Apply(engine, plan.Paths); return plan.Paths;
        }
        private string InstallSelected3D()
        {
            return InstallSelected3D(operationModels);
        }
        private string InstallSelected3D(bool includeModels)
        {
            string result = InstallWorkflow.Enable(GetEngine(), includeModels, DownloadSelected);
            try
            {
                return result + "\r\n" + new ShaderSelection(UserDir(), System.IO.Path.Combine(data, "settings-backups")).DefaultOnce(DefaultShaderMarker, false);
            }
            catch (Exception error)
            {
                return result + "\r\n3D 安装已完成，但默认光影未设置：" + error.Message + "。请到光影列表手动选择。";
            }
        }
        private string CachePointer { get { return System.IO.Path.Combine(data, "dlss-cache-path.txt"); } }
        private string ReadDlssLogs()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder("最近 DLSS 日志\r\n");
            foreach (string name in new string[] { "ReShade.log", "dlss5-feed.log" })
            {
                string file = System.IO.Path.Combine(GetEngine().Game, name);
                if (!System.IO.File.Exists(file)) text.AppendLine(name + "：尚未生成");
                else
                {
                    text.AppendLine(file + " · 修改时间 " + System.IO.File.GetLastWriteTime(file));
                    string content;
                    using (System.IO.FileStream stream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        stream.Seek(Math.Max(0, stream.Length - 1048576), System.IO.SeekOrigin.Begin);
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(stream)) content = reader.ReadToEnd();
                    }
                    string[] lines = content.Split('\n'); System.Collections.Generic.IEnumerable<string> important =
                        lines.Where(delegate(string l) { return System.Text.RegularExpressions.Regex.IsMatch(l, "(?i)feature.*18|evaluation succeeded|failed|error|frame.*delivered|probe|waiting|ready|neural"); })
                             .Reverse().Take(50).Reverse();
                    text.AppendLine(string.Join("\r\n", important));
                }
            }
            return text.ToString();
        }
        private void ApplyWorkshopPaths(Engine engine)
        {
            try
            {
                string file = System.IO.Path.Combine(data, "workshop-paths.json");
                if (!System.IO.File.Exists(file)) return;
                Dictionary<string, string> values = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(file));
                string value;
                if (values.TryGetValue("3619862853", out value) && System.IO.Directory.Exists(value)) engine.BuddySource = value;
                if (values.TryGetValue("3809306528", out value) && System.IO.Directory.Exists(value)) engine.ViewSource = value;
                if (values.TryGetValue("3810302175", out value) && System.IO.Directory.Exists(value)) engine.ModelsSource = value;
            }
            catch { }
        }
        private void FetchWorkshop()
        {
            if (busy) return;
            componentShoot = false;
            componentChinese = false;
            Run(UpdateComponents, "正在核对工坊版本 · 最新内容直接复用缓存");
        }
        // Background workers update this marquee bar instead of freezing a temporarily busy main window.
        private void ReportDownload(int value, string text)
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(delegate
            {
                if (IsDisposed) return;
                bool measured = value >= 0;
                if (measured) progress.Value = Math.Max(0, Math.Min(100, value));
                stage.Text = (measured ? value + "% · " : "") + text;
                UpdateTask(text, measured);
            }));
        }
        private void ReportEngineProgress(int value, string text)
        {
            BeginInvoke(new Action(delegate
            {
                progress.Value = value;
                stage.Text = value + "% · " + text;
                UpdateTask(text, true);
            }));
        }
        private string PrepareDlss()
        {
            if (System.IO.File.Exists(CachePointer)) { string existing = System.IO.File.ReadAllText(CachePointer); try { DlssInstaller.ValidateCache(existing); return System.IO.Path.GetFullPath(existing); } catch { } }
            string root = ComponentCache.Prepare(System.IO.Path.Combine(data, "dlss-cache"), new Action<int, string>(ReportDownload), downloadCancel.Token);
            System.IO.File.WriteAllText(CachePointer, root);
            return root;
        }
        private DlssInstaller CreateDlss()
        {
            return new DlssInstaller(GetEngine().Game, data, false) { Progress = ReportDownload };
        }
        private void EnableDlss()
        {
            if (!rtx50)
            {
                throw new Exception("未确认 RTX 50 系列显卡，不能启用此固定实验方案。显卡检测结果见顶部；其他代际不在本工具支持范围。");
            }
            if (MessageBox.Show(this, "这是第三方实验注入，首次需在游戏内确认神经渲染；可能崩溃、黑屏或降低帧率。仅先单机测试。会联网下载、备份并写入游戏目录，是否继续？", "DLSS 实验启用", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            Run(delegate
            {
                if (!GetEngine().Enabled) throw new Exception("请先启用 3D / Buddy，再部署联用实验组件。");
                DlssInstaller store = CreateDlss();
                try { return store.Enable(PrepareDlss()); } finally { dlssBackup = store.LastBackup; }
            });
        }
        private void UpdateDlssState()
        {
            if (dlssState == null) return;
            rtx50 = gpu != null && System.Text.RegularExpressions.Regex.IsMatch(gpu.Text, "(?i)RTX\\s*50\\d{2}");
            try
            {
                DlssInstaller store = new DlssInstaller(path.Text.Trim(), data, false);
                dlssState.Text = "部署状态：" + (store.Enabled ? "组件已安装" : "未部署 / 已关闭") + "\n硬件：" + (rtx50 ? "已检测到 RTX 50 系列" : "等待检测 / 未确认 RTX 50 系列") + " · 首次网络下载约 145 MB，解压后更大";
            }
            catch { dlssState.Text = "请选择有效游戏目录。"; }
        }
        public MainForm(string preferenceDirectory = null)
        {
            downloadCancel = new System.Threading.CancellationTokenSource();
            bg = Color.FromArgb(18, 23, 31); card = Color.FromArgb(29, 37, 48); fg = Color.FromArgb(227, 235, 242);
            settingsEdits = new Dictionary<string, string>();
            settingsPoll = DateTime.MinValue;
            shaderPoll = DateTime.MinValue;
            taskMessage = "就绪 · 只读取本地状态，安装 / 更新需主动点击"; cachedRuntime = ""; cachedLogStamp = DateTime.MinValue;
            Text = "PZ 3D Manager · Viewpoint"; Size = new Size(1280, 940); MinimumSize = new Size(1000, 760); StartPosition = FormStartPosition.CenterScreen;
            BackColor = bg; ForeColor = fg; Font = new Font("Microsoft YaHei UI", 10);
            AutoScaleMode = AutoScaleMode.None;
            data = preferenceDirectory ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYRONEXManager");
            System.IO.Directory.CreateDirectory(data);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 7 }; Controls.Add(root);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 94));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 95));
            Label heading = new Label { Text = "PZ 3D MANAGER\nViewpoint + ZombieBuddy · 随时切换", Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 17, FontStyle.Bold) }; root.Controls.Add(heading);
            TableLayoutPanel pathRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            path = new TextBox { Dock = DockStyle.Top, Text = GameDiscovery.InitialGame(System.IO.Path.Combine(data, "game-path.txt")), BackColor = card, ForeColor = fg, BorderStyle = BorderStyle.FixedSingle };
            pathRow.Controls.Add(path, 0, 0); pathRow.Controls.Add(Button("选择游戏目录", ChooseGameDirectory), 1, 0);
            root.Controls.Add(pathRow);
            Panel hardware = new Panel { Dock = DockStyle.Fill, BackColor = card, Padding = new Padding(12) };
            gpu = new Label { Dock = DockStyle.Top, Height = 30, Text = "正在检测显卡和显存…" };
            advice = new Label { Dock = DockStyle.Fill, Text = "建议仅供参考，最终取决于场景、模组和光影兼容性。" };
            hardware.Controls.Add(advice); hardware.Controls.Add(gpu);
            root.Controls.Add(hardware);
            root.Controls.Add(CreateDashboard());
            TableLayoutPanel control = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            control.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            control.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            control.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            buttons = buttonPanel;
            GoldButton enable = Button("安装 / 启用 3D", delegate { Run(InstallSelected3D); }); enable.BackColor = Color.FromArgb(28, 97, 109); buttonPanel.Controls.Add(enable);
            buttonPanel.Controls.Add(Button("关闭 3D + Buddy", delegate { Run(delegate { return GetEngine().Switch(false, false); }); }));
            buttonPanel.Controls.Add(Button("刷新状态", RefreshState));
            models = new GoldCheckBox
            {
                Text = "额外 3D 物件包（默认安装）",
                Checked = true,
                AutoSize = true,
                Margin = new Padding(16, 3, 0, 0)
            };
            buttonPanel.Controls.Add(models);
            control.Controls.Add(buttonPanel);
            stage = new Label { Text = "准备就绪 · 运行中可修改，下次启动或重载读取；文件锁定会报错", Dock = DockStyle.Fill };
            control.Controls.Add(stage);
            progress = new OrangeProgress { Dock = DockStyle.Fill, Maximum = 100, Margin = new Padding(0, 2, 0, 5) };
            control.Controls.Add(progress);
            root.Controls.Add(control);
            TabControl tabs = new TabControl { Dock = DockStyle.Fill }; root.Controls.Add(tabs);
            TabPage idle = new TabPage("安装与文件改动") { BackColor = bg, ForeColor = fg }; tabs.TabPages.Add(idle);
            TableLayoutPanel idleLayout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), RowCount = 2, ColumnCount = 1 };
            idleLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
            idleLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); idle.Controls.Add(idleLayout);
            status = new Label { Dock = DockStyle.Fill, Text = "正在读取安装状态…" }; idleLayout.Controls.Add(status);
            files = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, BackgroundColor = card, BorderStyle = BorderStyle.None, EnableHeadersVisualStyles = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect }; files.DefaultCellStyle.BackColor = card; files.DefaultCellStyle.ForeColor = fg; files.DefaultCellStyle.WrapMode = DataGridViewTriState.True; files.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(42, 55, 69); files.ColumnHeadersDefaultCellStyle.ForeColor = fg; files.ColumnHeadersHeight = 38; files.Columns.Add("action", "操作 / 内容"); files.Columns.Add("file", "目标文件（完整路径）"); files.Columns.Add("backup", "原文件备份 / 撤销方式");
            files.Columns[0].Width = 180; files.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; files.Columns[1].FillWeight = 110; files.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            idleLayout.Controls.Add(files);

            FlowLayoutPanel updates = Page(tabs, "更新与下载");
            AddText(updates, "首次使用需在 Steam 订阅并等待下载。Steam 更新工坊内容，软件重新启用时部署本地最新加载器。GitHub 更新检查不会自动执行安装器。");
            AddButton(updates, "订阅 / 更新 ZombieBuddy", delegate { Links.Open("https://steamcommunity.com/sharedfiles/filedetails/?id=3619862853"); });
            AddButton(updates, "订阅 / 更新 Viewpoint", delegate { Links.Open("https://steamcommunity.com/sharedfiles/filedetails/?id=3809306528"); });
            AddButton(updates, "可选：3D 物件模型包", delegate { Links.Open("https://steamcommunity.com/sharedfiles/filedetails/?id=3810302175"); });
            AddButton(updates, "联网检查 ZombieBuddy 最新发行版", CheckUpdates);
            AddButton(updates, "打开官方 GitHub Releases", delegate { Links.Open("https://github.com/zed-0xff/ZombieBuddy/releases/latest"); });
            AddButton(updates, "重新部署 Steam 已下载版本", delegate { Run(delegate { return GetEngine().Switch(true, operationModels); }); });
            FlowLayoutPanel shaders = Page(tabs, "光影包");
            AddText(shaders, "实际游戏读取目录（不是软件自建的光影库）：");
            shaders.Controls.Add(new TextBox { ReadOnly = true, Text = System.IO.Path.Combine(UserDir(), "viewpoint-shaderpacks"), Width = 900, BackColor = card, ForeColor = fg });
            AddText(shaders, "直接把光影 ZIP 放入上面的文件夹，或用“导入”按钮。核心包不附带第三方预设；导入的已有包不会被覆盖，关闭 3D 不删除光影包。");
            FlowLayoutPanel shaderActions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            shaderActions.Controls.Add(Button("导入光影 ZIP", delegate { OpenFileDialog pick = new OpenFileDialog { Filter = "光影 ZIP|*.zip" }; try { if (pick.ShowDialog() == DialogResult.OK) { string selected = pick.FileName; Run(delegate { return GetEngine().Import(selected); }); } } finally { if (pick != null) pick.Dispose(); } }));
            shaderActions.Controls.Add(Button("打开实际光影目录", delegate { string table = System.IO.Path.Combine(UserDir(), "viewpoint-shaderpacks"); System.IO.Directory.CreateDirectory(table); Links.Open(table); RefreshShaders(); }));
            shaderActions.Controls.Add(Button("刷新光影列表", RefreshShaders));
            shaders.Controls.Add(shaderActions);
            shaderList = new ListBox { Width = 900, Height = 130, BackColor = card, ForeColor = fg, BorderStyle = BorderStyle.FixedSingle }; shaders.Controls.Add(shaderList);
            AddText(shaders, "核心包不预装第三方光影。请从原作者渠道获取并自行导入，进入游戏按 Delete 选择。支持导入 Minecraft / Iris 光影，保留当前选择。");

            FlowLayoutPanel manual = Page(tabs, "人工关闭与备份");
            AddText(manual, "即使软件无法启动，也可按下面说明人工关闭。每次切换都会保存独立的 changes.json 和 人工关闭3D.txt；表格里的备份是操作前原文件。");
            FlowLayoutPanel manualActions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            manualActions.Controls.Add(Button("打开本次备份", delegate { if (lastBackup == null) throw new Exception("还没有此游戏的操作备份。"); Links.Open(lastBackup); }));
            manualActions.Controls.Add(Button("打开全部备份", delegate { System.IO.Directory.CreateDirectory(System.IO.Path.Combine(data, "backups")); Links.Open(System.IO.Path.Combine(data, "backups")); }));
            manualActions.Controls.Add(Button("复制人工关闭说明", delegate { Clipboard.SetText(guide.Text); }));
            manual.Controls.Add(manualActions);
            guide = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 1080, Height = 280, BackColor = card, ForeColor = fg }; manual.Controls.Add(guide);
            AddText(manual, "关闭 3D 会同时关闭 Buddy；其他依赖 Buddy 的 Java 模组也受影响。本工具不修改存档、服务器设置和 Steam 启动选项。");

            FlowLayoutPanel experimental = Page(tabs, "DLSS 5 实验方案");
            AddText(experimental, "状态：未安装\n此第三方实验方案面向 RTX 50 系列，通过 ReShade、运动估计与神经渲染组件提供 OpenGL 注入。");
            AddText(experimental, "本包准备了关闭态配置模板 enabled=0，放在软件的 DLSS5-Experimental 文件夹，未写入游戏，也未安装任何注入 DLL。模板不是可运行插件，复制它不能启用 DLSS 5；完整适配与实际日志验证后才能增加启用开关。优先单机测试，不默认用于服务器。");
            AddButton(experimental, "打开实验模板目录（未部署）", delegate { Links.Open(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DLSS5-Experimental")); });
            AddButton(experimental, "查看第三方方案原始文档", delegate { Links.Open("https://github.com/jlrouzies-fr/DLSS5-Feeder"); });
            AddButton(experimental, "查看 NVIDIA DLSS 5 官方说明", delegate { Links.Open("https://research.nvidia.com/labs/adlr/DLSS5/"); });

            log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BackColor = card, ForeColor = fg, BorderStyle = BorderStyle.None };
            root.Controls.Add(log);
            files.CellClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) { DataGridViewCellCollection row = files.Rows[e.RowIndex].Cells; Write("目标：" + row[1].Value + "\r\n备份 / 撤销：" + row[2].Value); } };
            files.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) Clipboard.SetText(Convert.ToString(files.Rows[e.RowIndex].Cells[e.ColumnIndex].Value)); };
            Shown += async delegate { RefreshState(); await DetectGpu(); };
            SetupOrange(tabs, heading, enable);
            SetupLauncherFeatures(tabs);
            SetupLauncherShell(tabs);
            using (Graphics graphics = CreateGraphics())
            {
                float scale = graphics.DpiX / 96f;
                Scale(new SizeF(scale, scale));
                Rectangle work = Screen.PrimaryScreen.WorkingArea;
                MinimumSize = new Size(Math.Min((int)(1000 * scale), work.Width - 40), Math.Min((int)(720 * scale), work.Height - 60));
                Size = new Size(Math.Min((int)(1100 * scale), work.Width - 40), Math.Min((int)(760 * scale), work.Height - 60));
            }
        }
        private string UserDir() { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid"); }
        private Engine GetEngine() { if (operationEngine != null) return operationEngine; if (!GameDiscovery.IsGameFolder(path.Text.Trim())) throw new Exception("请选择有效游戏安装目录：需包含 ProjectZomboid64.exe 与 ProjectZomboid64.json。"); Engine created = new Engine(path.Text.Trim(), UserDir(), data, false); ApplyWorkshopPaths(created); return created; }
        private GoldButton Button(string text, Action click) { GoldButton b = new GoldButton { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(140, 40), Padding = new Padding(12, 4, 12, 4), FlatStyle = FlatStyle.Flat, BackColor = card, ForeColor = fg, Margin = new Padding(3) }; b.FlatAppearance.BorderColor = Color.FromArgb(64, 85, 102); b.Click += delegate { try { if (!busy) click(); } catch (Exception e) { ShowError(e); } }; return b; }
        private FlowLayoutPanel Page(TabControl tabs, string name)
        {
            TabPage page = new TabPage(name) { BackColor = bg, ForeColor = fg }; tabs.TabPages.Add(page);
            FlowLayoutPanel layout = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10) };
            page.Controls.Add(layout);
            layout.Resize += delegate { int w = Math.Max(300, layout.ClientSize.Width - 60); foreach (Control control in layout.Controls) { if (control is Label) control.MaximumSize = new Size(w, 0); if (control is TextBox || control is ListBox) control.Width = w; } };
            return layout;
        }
        private void AddText(FlowLayoutPanel p, string s) { p.Controls.Add(new Label { Text = s, AutoSize = true, MaximumSize = new Size(1050, 0), Margin = new Padding(8) }); }
        private void AddButton(FlowLayoutPanel p, string s, Action a) { p.Controls.Add(Button(s, a)); }
        private void Write(string t) { log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + t.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n"); }
        private void ShowError(Exception e) { Write(e.Message); MessageBox.Show(this, e.Message, "未完成操作", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        private async void Run(Func<string> action, string initial = "正在准备操作 · 请等待", Action completed = null)
        {
            if (busy) return;
            if (downloadCancel.IsCancellationRequested) { downloadCancel.Dispose(); downloadCancel = new System.Threading.CancellationTokenSource(); }
            bool success = false;
            bool showLegacyRemediation = false;
            bool selectedModels = models.Checked;
            Func<string> legacyContinuation = () => { operationModels = selectedModels; return action(); };
            busy = true; buttons.Enabled = false; path.ReadOnly = true; progress.Value = 0; StartVisibleTask(initial);
            try
            {
                Write(initial);
                operationEngine = GetEngine(); operationModels = models.Checked;
                operationEngine.Progress = ReportEngineProgress;
                string output = await System.Threading.Tasks.Task.Run(action); Write(output); bool failed = output.Contains("[失败]");
                stage.Text = failed ? "部分完成 · 各组件结果见下方记录" : "操作完成"; FinishVisibleTask(!failed, failed ? "失败组件不影响其他组件，详见记录" : "详情见下方记录"); RefreshState(); success = true;
            }
            catch (Exception error)
            {
                stage.Text = "操作未完成 · 请查看记录与人工恢复页面";
                FinishVisibleTask(false, error is OperationCanceledException ? "已取消；请核对当前文件状态" : error.Message.Split(new char[] { '\r', '\n' })[0]);
                BuddyTakeoverPreview conflict = null;
                if (!(error is OperationCanceledException) && !Program.PreviewMode && operationEngine != null)
                {
                    try { conflict = LegacyInstallConflict(operationEngine, action.Method.Name); } catch { }
                }
                if (conflict != null)
                {
                    Write(error.Message);
                    showLegacyRemediation = MessageBox.Show(this, error.Message + "\n\n已只读识别旧 Buddy 参数：" + string.Join(" · ", conflict.locations) + "\n是否打开“接管旧启动参数”确认流程？尚未退出 Steam 或修改文件。", "接管旧启动参数", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
                }
                else ShowError(error);
            }
            finally
            {
                if (operationEngine != null && operationEngine.LastBackup != null) lastBackup = operationEngine.LastBackup;
                operationEngine = null;
                LoadReport(); buttons.Enabled = true; path.ReadOnly = false; busy = false; UpdateDashboard();
            }
            if (showLegacyRemediation)
            {
                LegacyBuddyTakeover(false, legacyContinuation);
            }
            else if (success && completed != null)
            {
                completed();
            }
        }
        public void Preview(string output, int tab, bool disabled = false)
        {
            ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-2000, -2000); Show();
            TabControl tabs = Controls[0].Controls.OfType<TabControl>().First(); tabs.SelectedIndex = tab;
            if (disabled) { buttons.Enabled = false; path.ReadOnly = true; StartVisibleTask("预览：正在连接 Steam · 等待额外 3D 物件包下载数据"); }
            DateTime end = DateTime.Now.AddSeconds(6); while (DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            using (Bitmap image = new Bitmap(Width, Height)) { DrawToBitmap(image, new Rectangle(0, 0, Width, Height)); image.Save(output, System.Drawing.Imaging.ImageFormat.Png); }
            Close();
        }
        private void RefreshState() { try { Engine engine = GetEngine(); status.Text = "正常启动配置：" + (engine.Enabled ? "3D 已启用 · 下次启动应用" : "3D 未配置 / 配置不完整") + "    ZombieBuddy：" + (System.IO.File.Exists(System.IO.Path.Combine(engine.BuddyLib, "ZombieBuddy.jar")) ? "文件已下载" : "待下载") + "    Viewpoint：" + (engine.HasView ? "文件已下载" : "待下载") + "\n下表显示最近一次操作记录。"; guide.Text = engine.ManualGuide(); System.IO.File.WriteAllText(System.IO.Path.Combine(data, "game-path.txt"), engine.Game); lastBackup = null; string backups = System.IO.Path.Combine(data, "backups"); if (System.IO.Directory.Exists(backups)) foreach (string directory in System.IO.Directory.GetDirectories(backups).OrderByDescending(delegate(string p) { return p; })) { try { Dictionary<string, object> info = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(System.IO.Path.Combine(directory, "changes.json"))); if (string.Equals((string)info["game"], engine.Game, StringComparison.OrdinalIgnoreCase)) { lastBackup = directory; break; } } catch { } } LoadReport(); RefreshShaders(); } catch (Exception error) { status.Text = error.Message; } }
        private void RefreshShaders() { RefreshShaderSelection(); }
        private void LoadReport()
        {
            files.Rows.Clear();
            if (lastBackup != null)
            {
                try
                {
                    Dictionary<string, object> value = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(System.IO.Path.Combine(lastBackup, "changes.json")));
                    foreach (object raw in (System.Collections.IEnumerable)value["files"])
                    {
                        Dictionary<string, object> item = (Dictionary<string, object>)raw;
                        files.Rows.Add(item["operation"] + " · " + value["state"], item["path"], item["backup"] ?? "操作前不存在；人工撤销时移走新增文件");
                    }
                    string manual = System.IO.Path.Combine(lastBackup, "人工关闭3D.txt"); if (System.IO.File.Exists(manual)) guide.Text = System.IO.File.ReadAllText(manual);
                    return;
                }
                catch (Exception error) { Write("读取修改清单失败：" + error.Message); }
            }
            Engine engine = GetEngine();
            files.Rows.Add("修改启动参数（不改内存）", engine.Config, "操作前自动备份；移除 Buddy agent 参数即可人工关闭");
            files.Rows.Add("调整 3 项模组，保留其他项", engine.Mods, "操作前自动备份；移除 ZombieBuddy / Viewpoint / 物件包项");
            foreach (string file in new string[] { "ZombieBuddy.jar", "zbNative.dll", "ZombieBuddy.jar.new" }) files.Rows.Add("启用时部署 / 关闭时移走", System.IO.Path.Combine(engine.Game, file), "操作前保存原文件；关闭失败时可手工移出游戏目录");
            files.Rows.Add("安装随附光影，关闭时保留", engine.ShaderDir, "只添加缺失的预设 ZIP，不覆盖已有包");
        }
        internal static Tuple<string, double> ProbeGpu()
        {
            {
                try
                {
                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo("nvidia-smi", "--query-gpu=name,memory.total,driver_version --format=csv,noheader,nounits") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                    using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo))
                    {
                        if (!process.WaitForExit(5000)) { process.Kill(); throw new Exception(); }
                        string output = process.StandardOutput.ReadToEnd().Trim();
                        if (process.ExitCode == 0 && output.Length > 0)
                        {
                            string[] columns = output.Split('\n')[0].Split(',');
                            double memory; double.TryParse(columns[1].Trim(), out memory);
                            return new Tuple<string, double>(output, memory);
                        }
                    }
                }
                catch { }
                try
                {
                    using (System.Management.ManagementObjectSearcher search = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    {
                        System.Collections.Generic.IEnumerable<string> names = search.Get().Cast<System.Management.ManagementObject>().Select(delegate(System.Management.ManagementObject o) { return Convert.ToString(o["Name"]); });
                        return new Tuple<string, double>(string.Join(" / ", names) + " · 专用显存未可靠检测", 0);
                    }
                }
                catch { return new Tuple<string, double>("显卡检测不可用", 0); }
            }
        }
        private async System.Threading.Tasks.Task DetectGpu()
        {
            Tuple<string, double> info = await System.Threading.Tasks.Task.Run(new Func<Tuple<string, double>>(ProbeGpu));
            string[] parts = info.Item1.Split('\n')[0].Split(',');
            gpu.Text = info.Item2 > 0 && parts.Length >= 3 ? parts[0].Trim() + "  ·  专用显存 " + (info.Item2 / 1024).ToString("F1") + " GB  ·  驱动 " + parts[2].Trim() : info.Item1.Replace("\n", " / ");
            double gib = info.Item2 / 1024;
            advice.Text = gib == 0 ? "无法可靠读取显存；先用 Vanilla 预设，游戏内按 Delete 调整。" : gib >= 12 ? "可从 Default 开始，按偏好选择 Vivid 或 Iris 光影。" : gib >= 6 ? "先用 Default，体积光、阴影按实际帧率逐项调整。" : "建议从 Vanilla 开始；较重光影可能超出显存预算。";
        }
        private async void CheckUpdates()
        {
            if (busy) return;
            busy = true;
            try
            {
                Write("正在查询官方最新发行版…");
                string result = await System.Threading.Tasks.Task.Run(delegate
                {
                    using (System.Net.WebClient client = new System.Net.WebClient())
                    {
                        client.Headers["User-Agent"] = "SYRONEXManager/1.0";
                        client.Encoding = System.Text.Encoding.UTF8;
                        Dictionary<string, object> release = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(client.DownloadString(RemoteAddress.Map("https://api.github.com/repos/zed-0xff/ZombieBuddy/releases/latest")));
                        return "ZombieBuddy 官方最新发行版：" + release["tag_name"] + "\r\n" + release["html_url"] + "\r\nViewpoint 更新由 Steam 工坊负责，请使用上方官方订阅入口。";
                    }
                });
                Write(result);
            }
            catch (Exception error)
            {
                Write("更新查询失败（网络或 GitHub 限流），未改动安装。" + error.Message);
                MessageBox.Show(this, "查询失败。可使用官方 Releases 按钮查看最新版本；Steam 工坊仍负责实际模组更新。", "更新检查");
            }
            finally { busy = false; }
        }
        private void AddShootUsageControls(FlowLayoutPanel choices)
        {
            choices.Controls.Add(new Label { Text = "枪械操作：右键瞄准；Ctrl+V 切换腰射 / 精瞄（以游戏内绑定为准）。", AutoSize = true, Margin = new Padding(5, 4, 0, 1) });
        }
        private void AddSettingsPage(TabControl tabs)
        {
            settingsTab = new TabPage("Viewpoint 中文设置") { BackColor = bg, ForeColor = fg };
            tabs.TabPages.Add(settingsTab);
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(12) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 39));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 33));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
            settingsTab.Controls.Add(layout);
            TableLayoutPanel mainLayout = (TableLayoutPanel)Controls[0];
            for (int index = 0; index < mainLayout.Controls.Count; index++) mainLayout.SetCellPosition(mainLayout.Controls[index], new TableLayoutPanelCellPosition(0, index));
            Control hardwarePanel = mainLayout.GetControlFromPosition(0, 2);
            float originalHardware = mainLayout.RowStyles[2].Height;
            float originalLog = mainLayout.RowStyles[6].Height;
            tabs.SelectedIndexChanged += delegate
            {
                if (launcherTabs != null) return;
                bool focused = tabs.SelectedTab == settingsTab || tabs.SelectedIndex == 2 || tabs.SelectedTab.Text == "射击客户端实验";
                mainLayout.SuspendLayout();
                if (focused && mainLayout.RowStyles[2].Height > 0) { originalHardware = mainLayout.RowStyles[2].Height; originalLog = mainLayout.RowStyles[6].Height; }
                hardwarePanel.Visible = !focused;
                log.Visible = !focused;
                mainLayout.RowStyles[2].Height = focused ? 0 : originalHardware;
                mainLayout.RowStyles[6].Height = focused ? 0 : originalLog;
                mainLayout.ResumeLayout(true);
            };
            settingsNotice = new Label { Dock = DockStyle.Fill, Text = "正在读取 Viewpoint 设置…", AutoEllipsis = true };
            layout.Controls.Add(settingsNotice);
            TableLayoutPanel filter = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            filter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290));
            filter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            filter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            settingsGroup = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = card, ForeColor = fg };
            filter.Controls.Add(settingsGroup, 0, 0);
            filter.Controls.Add(new Label { Text = "搜索参数：", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 1, 0);
            settingsSearch = new TextBox { Dock = DockStyle.Fill, BackColor = card, ForeColor = fg };
            filter.Controls.Add(settingsSearch, 2, 0);
            layout.Controls.Add(filter);
            settingsGrid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoGenerateColumns = false, BackgroundColor = card, EnableHeadersVisualStyles = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, EditMode = DataGridViewEditMode.EditOnEnter, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None, RowTemplate = { Height = 31 } };
            settingsGrid.DefaultCellStyle.BackColor = card;
            settingsGrid.DefaultCellStyle.ForeColor = fg;
            settingsGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(104, 84, 43);
            settingsGrid.DefaultCellStyle.SelectionForeColor = fg;
            settingsGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(75, 71, 60);
            settingsGrid.ColumnHeadersDefaultCellStyle.ForeColor = fg;
            settingsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "category", HeaderText = "分类", Width = 165, ReadOnly = true });
            settingsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "中文名称 / 英文原名", Width = 235, ReadOnly = true });
            settingsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "value", HeaderText = "当前值（可编辑项双击修改）", Width = 180 });
            settingsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "key", HeaderText = "原始参数", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
            layout.Controls.Add(settingsGrid);
            settingsExplanation = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = card, ForeColor = fg };
            layout.Controls.Add(settingsExplanation);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            actions.Controls.Add(Button("保存修改（先退出游戏）", SaveSettings));
            actions.Controls.Add(Button("重新读取 / 放弃修改", delegate
            {
                if (settingsEdits.Count > 0 && MessageBox.Show(this, "放弃软件里的未保存修改，读取游戏最新值？", "重新读取", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                LoadSettings();
            }));
            actions.Controls.Add(Button("打开配置所在目录", delegate { Links.Open(UserDir()); }));
            actions.Controls.Add(Button("快捷键使用说明", delegate
            {
                MessageBox.Show(this, "默认 O：开启／关闭第一人称；SHIFT+O：切换第一／第三人称；DELETE：设置窗；F9：截图。\r\n\r\n这里显示的是文件中的实际绑定，不一定仍是默认键。LMENU=左 Alt，NEXT=Page Down，LSHIFT=左 Shift；+ 是组合键，逗号分隔备选键。空值表示解绑。\r\n\r\n自由镜头和其他功能请遵守服务器规则。没有核实的调试键只读。", "Viewpoint 快捷键", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }));
            layout.Controls.Add(actions);
            settingsGroup.SelectedIndexChanged += delegate { if (!renderingSettings) RenderSettings(); };
            settingsSearch.TextChanged += delegate { if (!renderingSettings) RenderSettings(); };
            settingsGrid.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (renderingSettings || e.RowIndex < 0 || e.ColumnIndex != 2) return;
                DataGridViewRow row = settingsGrid.Rows[e.RowIndex];
                string key = (string)row.Tag;
                string value = Convert.ToString(row.Cells[2].Value);
                if (value == settingsStore.Values[key]) settingsEdits.Remove(key);
                else settingsEdits[key] = value;
                UpdateSettingsNotice();
            };
            settingsGrid.SelectionChanged += delegate
            {
                if (settingsGrid.CurrentRow == null) return;
                string key = (string)settingsGrid.CurrentRow.Tag;
                if (key == null) return;
                string[] parts = key.Split(new char[] { '|' }, 2);
                SettingInfo info = SettingsCatalog.Find(parts[1]);
                bool editable = info != null && info.Kind != "readonly";
                string hint = !editable ? "只读：请在游戏里调整。" : "输入类型：" + (info.Kind == "bool" ? "开关" : info.Kind == "key" ? "大写按键组合" : info.Kind == "integer" ? "非负整数" : "非负数值") + "；保存后下次启动游戏读取。";
                settingsExplanation.Text = (info == null ? parts[1] : info.Name) + "\r\n" + SettingsCatalog.Description(parts[1]) + "\r\n文件：" + System.IO.Path.Combine(UserDir(), parts[0]) + "\r\n" + hint + " 原始当前值：" + settingsStore.Values[key];
            };
            settingsGrid.DataError += delegate(object s, DataGridViewDataErrorEventArgs e)
            {
                e.ThrowException = false;
                settingsNotice.Text = "输入格式无效，请检查当前值。";
            };
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (Program.PreviewMode || busy) return;
                settingsGrid.EndEdit();
                if (settingsEdits.Count > 0 && MessageBox.Show(this, "尚有未保存的 Viewpoint 设置。关闭软件并放弃这些修改？", "未保存设置", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) e.Cancel = true;
            };
            Theme(settingsTab);
            settingsGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            LoadSettings();
        }
        private void LoadSettings()
        {
            try
            {
                settingsStore = new ViewpointSettings(UserDir(), System.IO.Path.Combine(data, "settings-backups"));
                settingsEdits.Clear();
                settingsConflict = false;
                string previous = Convert.ToString(settingsGroup.SelectedItem);
                renderingSettings = true;
                try
                {
                    settingsGroup.Items.Clear();
                    settingsGroup.Items.Add("常用可编辑设置");
                    settingsGroup.Items.Add("全部参数（含只读）");
                    foreach (string group in settingsStore.Values.Keys.Select(delegate(string k) { return SettingsCatalog.Group(k.Split(new char[] { '|' }, 2)[1]); }).Distinct().OrderBy(delegate(string k) { return k; })) settingsGroup.Items.Add(group);
                    settingsGroup.SelectedIndex = settingsGroup.Items.Contains(previous) ? settingsGroup.Items.IndexOf(previous) : 0;
                }
                finally { renderingSettings = false; }
                RenderSettings();
                UpdateSettingsNotice();
            }
            catch (Exception error)
            {
                settingsNotice.ForeColor = Color.FromArgb(255, 133, 117);
                settingsNotice.Text = "设置读取失败，未修改任何文件：" + error.Message;
            }
        }
        private void RenderSettings()
        {
            if (settingsStore == null) return;
            settingsGrid.EndEdit();
            string group = Convert.ToString(settingsGroup.SelectedItem);
            string search = settingsSearch.Text.Trim();
            renderingSettings = true;
            settingsGrid.SuspendLayout();
            try
            {
                settingsGrid.Rows.Clear();
                foreach (KeyValuePair<string, string> item in settingsStore.Values.OrderBy(delegate(KeyValuePair<string, string> p) { return SettingsCatalog.Group(p.Key.Split(new char[] { '|' }, 2)[1]); }).ThenBy(delegate(KeyValuePair<string, string> p) { return p.Key; }))
                {
                    string key = item.Key.Split(new char[] { '|' }, 2)[1];
                    SettingInfo info = SettingsCatalog.Find(key);
                    string category = SettingsCatalog.Group(key);
                    bool editable = info != null && info.Kind != "readonly";
                    if (group == "常用可编辑设置" && !editable) continue;
                    if (group != "常用可编辑设置" && group != "全部参数（含只读）" && group != category) continue;
                    string name = info == null ? key : info.Name;
                    if (search.Length > 0 && (name + " " + key + " " + category + " " + SettingsCatalog.Description(key)).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string edited;
                    settingsEdits.TryGetValue(item.Key, out edited);
                    int index = settingsGrid.Rows.Add(category, name, edited ?? item.Value, key);
                    DataGridViewRow row = settingsGrid.Rows[index];
                    row.Tag = item.Key;
                    row.Cells[2].ReadOnly = !editable;
                    if (!editable) row.Cells[2].Style.ForeColor = Color.FromArgb(190, 192, 198);
                    else if (info.Kind == "bool") row.Cells[2] = new DataGridViewComboBoxCell { DataSource = new SettingsChoice[] { new SettingsChoice("false", "关闭（false）"), new SettingsChoice("true", "开启（true）") }, DisplayMember = "Text", ValueMember = "Value", Value = edited ?? item.Value, FlatStyle = FlatStyle.Flat };
                    if (settingsEdits.ContainsKey(item.Key)) row.Cells[2].Style.BackColor = Color.FromArgb(93, 75, 35);
                }
            }
            finally
            {
                settingsGrid.ResumeLayout();
                renderingSettings = false;
            }
        }
        private void UpdateSettingsNotice()
        {
            if (settingsNotice == null) return;
            settingsNotice.ForeColor = settingsConflict ? Color.FromArgb(255, 133, 117) : fg;
            settingsNotice.Text = settingsConflict
                ? "冲突：游戏或其他程序已修改文件。你的未保存修改已保留；请先核对，再点重新读取。保存已阻止。"
                : settingsStore.Values.Count == 0
                    ? "尚未生成设置文件：先正常加载 Viewpoint 并打开其设置，再重新读取。"
                    : "已读取 " + settingsStore.Values.Count + " 项 · 可编辑 " + settingsStore.Values.Keys.Count(delegate(string k) { SettingInfo info = SettingsCatalog.Find(k.Split(new char[] { '|' }, 2)[1]); return info != null && info.Kind != "readonly"; }) + " 项 · 未保存修改 " + settingsEdits.Count + " 项\n游戏更改自动读取；有未保存修改时不覆盖。运行中也可保存并自动备份；多数修改下次启动或重载读取，文件被实际锁定时会报告错误。";
        }
        private void PollSettings()
        {
            if (settingsStore == null || busy || (DateTime.Now - settingsPoll).TotalSeconds < 2) return;
            settingsPoll = DateTime.Now;
            try
            {
                if (!settingsStore.Changed()) return;
                if (settingsEdits.Count > 0 || settingsGrid.IsCurrentCellInEditMode) { settingsConflict = true; UpdateSettingsNotice(); }
                else LoadSettings();
            }
            catch { settingsNotice.Text = "正在等待游戏完成写入设置文件，稍后会再次读取。"; }
        }
        private void SaveSettings()
        {
            settingsGrid.EndEdit();
            if (settingsStore == null) throw new Exception("尚未成功读取配置，请先重新读取。");
            if (settingsConflict) throw new Exception("存在外部修改冲突，请先重新读取并核对。");
            string result = settingsStore.Save(new Dictionary<string, string>(settingsEdits), false);
            LoadSettings();
            Write(result);
            MessageBox.Show(this, result, "Viewpoint 设置", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        private string DefaultShaderMarker { get { return System.IO.Path.Combine(UserDir(), ".orange-eclipse-default-v3.txt"); } }
        private string HelpPreference { get { return System.IO.Path.Combine(data, "startup-help-hidden.txt"); } }
        private void SetupShaderPage(TabControl tabs)
        {
            toolTabs = tabs;
            TabPage page = tabs.TabPages[2];
            page.Text = "光影列表";
            page.Controls.Clear();
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            page.Controls.Add(layout);
            shaderNotice = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
            layout.Controls.Add(shaderNotice);
            shaderGrid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = card, EnableHeadersVisualStyles = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize, RowTemplate = { Height = 34 } };
            shaderGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "光影名称", Width = 500 });
            shaderGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "选择状态", Width = 260 });
            shaderGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "类型 / 说明", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            layout.Controls.Add(shaderGrid);
            shaderDetails = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical };
            layout.Controls.Add(shaderDetails);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            actions.Controls.Add(Button("启用所选光影（先退出游戏）", SelectShader));
            actions.Controls.Add(Button("刷新列表", RefreshShaderSelection));
            actions.Controls.Add(Button("导入光影 ZIP", delegate { OpenFileDialog pick = new OpenFileDialog { Filter = "光影 ZIP|*.zip" }; try { if (pick.ShowDialog() == DialogResult.OK) { string zip = pick.FileName; Run(delegate { return GetEngine().Import(zip); }); } } finally { if (pick != null) pick.Dispose(); } }));
            actions.Controls.Add(Button("打开实际光影目录", delegate { System.IO.Directory.CreateDirectory(GetEngine().ShaderDir); Links.Open(GetEngine().ShaderDir); }));
            layout.Controls.Add(actions);
            shaderGrid.ColumnHeadersDefaultCellStyle.ForeColor = fg;
            shaderGrid.SelectionChanged += delegate
            {
                if (shaderGrid.CurrentRow == null) return;
                ShaderChoice choice = shaderGrid.CurrentRow.Tag as ShaderChoice;
                if (choice != null) shaderDetails.Text = choice.Description + "\r\n实际 ID：" + choice.Id + "\r\n文件：" + (choice.File ?? "Viewpoint 自带，无需额外 ZIP") + "\r\n同一时间只选择一套光影；保存后重启游戏。";
            };
            Theme(page);
            RefreshShaderSelection();
        }
        private void RefreshShaderSelection()
        {
            if (shaderGrid == null) return;
            try
            {
                string current = shaderGrid.CurrentRow == null ? null : ((ShaderChoice)shaderGrid.CurrentRow.Tag).Id;
                shaderStore = new ShaderSelection(UserDir(), System.IO.Path.Combine(data, "settings-backups"));
                shaderGrid.Rows.Clear();
                foreach (ShaderChoice pack in shaderStore.Packs)
                {
                    int index = shaderGrid.Rows.Add(pack.Name, pack.Id == shaderStore.Selected ? "已选择（下次启动）" : pack.Valid ? "未选择" : "不可启用", pack.Id == "minecraft-Eclipse-Viewpoint-jianghuiban-v3" ? "Viewpoint 3D 专用适配 · 工具默认" : pack.File == null ? "Viewpoint 内置" : "Minecraft / Iris · 实验兼容");
                    shaderGrid.Rows[index].Tag = pack;
                    if (pack.Id == shaderStore.Selected) shaderGrid.Rows[index].DefaultCellStyle.ForeColor = Color.FromArgb(255, 190, 55);
                    if (pack.Id == current) shaderGrid.CurrentCell = shaderGrid.Rows[index].Cells[0];
                }
                shaderNotice.Text = "配置中的光影：" + (shaderStore.Selected.Length == 0 ? "尚未选择；首次安装默认 Eclipse" : shaderStore.Selected) + "\n选择已安装的光影包，下次启动应用。";
            }
            catch (Exception error) { shaderNotice.Text = "读取光影列表失败，未修改文件：" + error.Message; }
        }
        private void PollShaders()
        {
            if (shaderGrid == null || busy || (DateTime.Now - shaderPoll).TotalSeconds < 2) return;
            shaderPoll = DateTime.Now;
            if (shaderGrid.ContainsFocus) return;
            RefreshShaderSelection();
        }
        private void SelectShader()
        {
            if (shaderGrid.CurrentRow == null || shaderStore == null) throw new Exception("先选择一套已安装的光影。");
            if (settingsEdits.Count > 0) throw new Exception("中文设置页有未保存编辑，请先保存或放弃，避免覆盖。");
            ShaderChoice choice = (ShaderChoice)shaderGrid.CurrentRow.Tag;
            string result = shaderStore.Select(choice.Id, false);
            System.IO.File.WriteAllText(DefaultShaderMarker, choice.Id);
            RefreshShaderSelection();
            LoadSettings();
            Write(result);
            MessageBox.Show(this, result, "光影选择", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        private void JumpToKeys()
        {
            toolTabs.SelectedTab = settingsTab;
            settingsGroup.SelectedItem = "快捷键";
            settingsSearch.Text = "";
        }
        private Form CreateStartupDialog()
        {
            Form dialog = new Form { Text = "橙子3D · 开始使用", Icon = this.Icon, StartPosition = FormStartPosition.CenterParent, Size = new Size(1040, 850), MinimumSize = new Size(760, 650), BackColor = bg, ForeColor = fg, Font = this.Font, ShowInTaskbar = false };
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(20) };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
            dialog.Controls.Add(layout);
            TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = StartupHelp.Body(UserDir()) };
            layout.Controls.Add(text);
            GoldCheckBox hide = new GoldCheckBox { Text = "以后不再自动显示（可从使用帮助重新打开）", AutoSize = true, Checked = !StartupHelp.ShouldShow(HelpPreference) };
            layout.Controls.Add(hide);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            actions.Controls.Add(Button("编辑快捷键", delegate { dialog.Close(); JumpToKeys(); }));
            actions.Controls.Add(Button("光影列表", delegate { dialog.Close(); toolTabs.SelectedIndex = 2; }));
            GoldButton done = Button("知道了，继续", delegate { dialog.Close(); });
            actions.Controls.Add(done);
            dialog.AcceptButton = done;
            dialog.Shown += delegate { text.SelectionStart = 0; text.SelectionLength = 0; done.Focus(); };
            layout.Controls.Add(actions);
            dialog.FormClosed += delegate { if (!Program.PreviewMode) StartupHelp.SetHidden(HelpPreference, hide.Checked); };
            Theme(dialog);
            return dialog;
        }
        private void ShowStartupHelp(bool automatic)
        {
            if (automatic && !StartupHelp.ShouldShow(HelpPreference)) return;
            using (Form dialog = CreateStartupDialog()) dialog.ShowDialog(this);
        }
        public void PreviewHelp(string output)
        {
            ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-2000, -2000); Show();
            using (Form dialog = CreateStartupDialog())
            {
                dialog.StartPosition = FormStartPosition.Manual; dialog.Location = new Point(-2000, -2000); dialog.Show();
                Application.DoEvents();
                using (Bitmap image = new Bitmap(dialog.Width, dialog.Height)) { dialog.DrawToBitmap(image, new Rectangle(0, 0, dialog.Width, dialog.Height)); image.Save(output, System.Drawing.Imaging.ImageFormat.Png); }
                dialog.Close();
            }
            Close();
        }
        private void AddShootClientPage(TabControl tabs)
        {
            FlowLayoutPanel page = Page(tabs, "射击客户端实验");
            shootState = new Label { AutoSize = true, MaximumSize = new Size(1000, 0), Margin = new Padding(8) };
            page.Controls.Add(shootState);
            AddText(page, "Shoot to Thrill（原 I SEE THEM）· 作者多人版\n联机使用时，服务器需启用 ShootToThrillMultiplayer，客户端安装枪械组件。\n只启用 ShootToThrillMultiplayer，不混开单人版、旧版、Recoil & ADS 或 True Ballistics。先在首页安装 / 启用 3D 与 Buddy。加入服务器可能重建模组列表；请按服务器规则使用。");
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(1000, 0) };
            actions.Controls.Add(Button("安装 / 启用作者枪械", delegate
            {
                if (MessageBox.Show(this, "将从作者工坊下载缺失文件并备份修改本地 default.txt，同时清理本工具已退役的本地瞄准补丁。\n完整多人功能需要服务器与客户端模组匹配；首次需你确认作者 Java 文件授权。是否继续？", "作者枪械模组", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK) Run(EnableShootClient, "正在准备作者射击多人版");
            }));
            actions.Controls.Add(Button("关闭作者枪械", delegate { Run(delegate { ShootClient store = new ShootClient(); string result = store.Disable(GetEngine()); RememberShootBackup(store); return result; }); }));
            actions.Controls.Add(Button("检查射击模组更新", delegate
            {
                Run(delegate
                {
                    Engine engine = GetEngine();
                    engine.Guard();
                    PresentationBridge cleanup = new PresentationBridge();
                    string result;
                    try { result = cleanup.Retire(engine); }
                    finally { RememberPresentationBackup(cleanup); }
                    DownloadSelected(new ulong[] { 3813032735L });
                    return result + "\r\n已核对射击模组版本；没有自动启用。更新后完全重启游戏并核对 Java 授权。";
                });
            }));
            actions.Controls.Add(Button("读取最近射击日志", ReadShootEvidence));
            page.Controls.Add(actions);
            AddButton(page, "打开备份 / 人工恢复说明", delegate
            {
                string pointer = System.IO.Path.Combine(data, "shoot-backup-path.txt");
                if (shootBackup == null && System.IO.File.Exists(pointer)) shootBackup = System.IO.File.ReadAllText(pointer);
                if (shootBackup == null || !System.IO.Directory.Exists(shootBackup)) throw new Exception("尚无射击配置操作备份。");
                Links.Open(shootBackup);
            });
            AddButton(page, "作者工坊与说明", delegate { Links.Open("https://steamcommunity.com/sharedfiles/filedetails/?id=3813032735"); });
            AddText(page, ReticleHelp + "\n\n射击扩展版权归 haru，前置版权归各原作者。工具保留工坊文件、个人校准及基础 3D。下方可查看最近的枪械模组日志。");
            shootEvidence = new TextBox { Width = 1000, Height = 220, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Text = "尚未读取日志。" };
            page.Controls.Add(shootEvidence);
            Theme(page);
            UpdateShootState();
        }
        private void RememberShootBackup(ShootClient store)
        {
            if (store.LastBackup != null)
            {
                shootBackup = store.LastBackup;
                System.IO.File.WriteAllText(System.IO.Path.Combine(data, "shoot-backup-path.txt"), shootBackup);
            }
        }
        private string EnableShootClient()
        {
            Engine engine = GetEngine();
            engine.Guard();
            if (!ShootClient.BaseReady(engine)) throw new Exception("请先安装基础 3D 与 Buddy。");
            string source = InstallWorkflow.Source(engine, 3813032735L);
            try
            {
                ShootClient.Validate(source);
                ReportDownload(100, "枪械扩展文件完整，复用本地文件；最新版请点检查更新");
            }
            catch { source = DownloadSelected(new ulong[] { 3813032735L })[3813032735L]; }
            ShootClient store = new ShootClient();
            string result = store.Enable(engine, source);
            RememberShootBackup(store);
            PresentationBridge cleanup = new PresentationBridge();
            try { result = result + "\r\n" + cleanup.Retire(engine); }
            finally { RememberPresentationBackup(cleanup); }
            return result + "\r\n完整多人功能需要服务器与客户端模组匹配。重启游戏后核对作者按键与实际效果。";
        }
        private void UpdateShootState()
        {
            if (shootState == null) return;
            try
            {
                Engine engine = GetEngine();
                shootState.Text = "作者枪械：" + (ShootClient.Enabled(engine) ? "已配置" : "未安装 / 已卸载") + "\u3000游戏内中文：" + (ChinesePatch.Enabled(engine) ? "已配置" : "未安装 / 已卸载") + "\n使用：O 开第一人称 → 右键瞄准；Ctrl+V 切换腰射/精瞄（以游戏内绑定为准）。中文需游戏语言为简体中文并批准 laoyu.javacn。\n完整多人功能需要服务器与客户端模组匹配。卸载只作用于勾选项。";
            }
            catch (Exception error) { shootState.Text = error.Message; }
        }
        private void ReadShootEvidence()
        {
            string file = System.IO.Path.Combine(UserDir(), "console.txt");
            if (!System.IO.File.Exists(file)) { shootEvidence.Text = "尚无 console.txt。请启动游戏并进入服务器后再读取。"; return; }
            string content;
            using (System.IO.FileStream stream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream)) content = reader.ReadToEnd();
            string[] lines = content.Split('\n');
            string[] matches = lines.Where(delegate(string l) { return System.Text.RegularExpressions.Regex.IsMatch(l, "(?i)ORANGE-ADS|STT-MP-INPUT|STT-MP-SETTINGS|IST-NET|ISeeThem|ShootToThrill|iseethem|server bridge|native combat|native shot observer|route-unavailable"); }).ToArray();
            IEnumerable<string> recent = matches.Where(delegate(string l) { return !l.Contains("[ORANGE-ADS]"); }).Reverse().Take(60).Reverse()
                .Concat(matches.Where(delegate(string l) { return l.Contains("[ORANGE-ADS]"); }).Reverse().Take(40).Reverse());
            shootEvidence.Text = "最近枪械模组日志\r\n" + file + "\r\n修改时间：" + System.IO.File.GetLastWriteTime(file) + "\r\n\r\n" + (recent.Any() ? string.Join("\r\n", recent) : "未找到枪械日志，请检查模组是否启用及 Java 授权状态。");
        }
        private Control CreateDashboard()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = card, Padding = new Padding(10, 5, 10, 5), ColumnCount = 2, RowCount = 3 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 29));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 29));
            liveStatus = new Label { Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 11f, FontStyle.Bold), Text = "3D 状态：正在读取…", AutoEllipsis = true };
            liveDetail = new Label { Dock = DockStyle.Fill, Text = "正在读取组件状态…", AutoEllipsis = true };
            taskStatus = new Label { Dock = DockStyle.Fill, Text = taskMessage, AutoEllipsis = true };
            panel.Controls.Add(liveStatus, 0, 0);
            panel.Controls.Add(liveDetail, 0, 1);
            panel.Controls.Add(taskStatus, 0, 2);
            GoldButton approval = Button("首次启动授权说明", delegate { MessageBox.Show(this, ApprovalGuide, "首次 Java 模组授权", MessageBoxButtons.OK, MessageBoxIcon.Information); });
            approval.Dock = DockStyle.Fill;
            approval.MinimumSize = Size.Empty;
            approval.Padding = Padding.Empty;
            panel.Controls.Add(approval, 1, 0);
            panel.SetRowSpan(approval, 2);
            FlowLayoutPanel taskActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            cancelTask = Button("取消下载", delegate { });
            cancelTask.Click += delegate
            {
                if (taskActive)
                {
                    downloadCancel.Cancel();
                    taskMessage = "已请求取消下载 · 文件操作会安全完成";
                    UpdateTaskDisplay();
                }
            };
            retryTask = Button("检查更新", FetchWorkshop);
            foreach (Button taskButton in new Button[] { cancelTask, retryTask })
            {
                taskButton.MinimumSize = Size.Empty;
                taskButton.Size = new Size(83, 27);
                taskButton.AutoSize = false;
                taskButton.Padding = Padding.Empty;
                taskButton.Margin = new Padding(1, 0, 1, 0);
                taskActions.Controls.Add(taskButton);
            }
            panel.Controls.Add(taskActions, 1, 2);
            return panel;
        }
        private void StartVisibleTask(string text)
        {
            taskActive = true;
            taskStarted = lastTaskUpdate = DateTime.Now;
            taskMessage = text;
            progress.Indeterminate = true;
            stage.Text = text;
            UpdateTaskDisplay();
        }
        private void UpdateTask(string text, bool measured)
        {
            taskMessage = text;
            lastTaskUpdate = DateTime.Now;
            progress.Indeterminate = !measured;
            UpdateTaskDisplay();
        }
        private void FinishVisibleTask(bool success, string reason)
        {
            taskActive = false;
            taskMessage = success ? "任务完成 · " + reason : "任务未完成 · " + reason;
            progress.Indeterminate = false;
            if (success) progress.Value = 100;
            UpdateTaskDisplay();
        }
        private void UpdateTaskDisplay()
        {
            if (taskStatus == null) return;
            string elapsed = taskActive ? " · 已用时 " + (int)(DateTime.Now - taskStarted).TotalSeconds + " 秒" : "";
            string waiting = taskActive && (DateTime.Now - lastTaskUpdate).TotalSeconds >= 8 ? " · 等待 Steam / 网络响应，尚未完成" : "";
            taskStatus.Text = taskMessage + elapsed + waiting;
            cancelTask.Enabled = taskActive;
            retryTask.Enabled = !busy;
        }
        private void UpdateDashboard()
        {
            if (liveStatus == null) return;
            UpdateTaskDisplay();
            try
            {
                Engine engine = GetEngine();
                bool enabled = engine.Enabled;
                bool buddyFiles = System.IO.File.Exists(System.IO.Path.Combine(engine.Game, "ZombieBuddy.jar")) && System.IO.File.Exists(System.IO.Path.Combine(engine.Game, "zbNative.dll"));
                DateTime? started = null;
                foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName("ProjectZomboid64"))
                {
                    using (process)
                    {
                        try
                        {
                            if (string.Equals(System.IO.Path.GetDirectoryName(process.MainModule.FileName), engine.Game, StringComparison.OrdinalIgnoreCase)) { started = process.StartTime; break; }
                        }
                        catch { }
                    }
                }
                string consoleLog = System.IO.Path.Combine(engine.User, "console.txt");
                bool current = false;
                if (started.HasValue && System.IO.File.Exists(consoleLog))
                {
                    DateTime stamp = System.IO.File.GetLastWriteTime(consoleLog);
                    if (stamp != cachedLogStamp)
                    {
                        using (System.IO.FileStream stream = new System.IO.FileStream(consoleLog, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(stream)) cachedRuntime = reader.ReadToEnd();
                        cachedLogStamp = stamp;
                    }
                    System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(cachedRuntime, "(?m)^LOG\\s*: General.*?>\\s*(\\d{2}-\\d{2}-\\d{4} \\d{2}:\\d{2}:\\d{2})");
                    DateTime logged;
                    if (match.Success && DateTime.TryParseExact(match.Groups[1].Value, "dd-MM-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out logged))
                    {
                        current = logged >= started.Value.AddSeconds(-5) && logged <= DateTime.Now.AddSeconds(5);
                    }
                }
                string state = RuntimeEvidence.Evaluate(enabled, buddyFiles, cachedRuntime, current);
                liveStatus.Text = "3D 状态：" + state;
                bool light = launcherTheme != null && launcherTheme.Light;
                liveStatus.ForeColor = state.Contains("失败") || state.Contains("不完整")
                    ? (light ? Color.FromArgb(157, 48, 35) : Color.FromArgb(255, 133, 117))
                    : state.Contains("已加载")
                        ? (light ? Color.FromArgb(29, 110, 69) : Color.FromArgb(126, 225, 168))
                        : (light ? Color.FromArgb(125, 81, 9) : Color.FromArgb(255, 196, 83));
                liveDetail.Text = "下次启动配置：" + (enabled ? "开启" : "关闭") + "   当前游戏：" + (started.HasValue ? "运行中" : "未运行") + "   Buddy 文件：" + (buddyFiles ? "齐全" : "缺失");
            }
            catch (Exception error)
            {
                liveStatus.Text = "3D 状态：暂时无法读取";
                liveDetail.Text = error.Message;
            }
        }
    }
}
