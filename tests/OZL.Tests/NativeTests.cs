using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SYRONEX.Tests
{
    // MainForm ("OZL 原生界面", --native) driven through its own buttons under the test's X display. Its user folder is
    // fixed to ~/Zomboid, so each test creates and removes it; its data folder is the fixture's.
    public class NativeTests
    {
        sealed class Native : IDisposable
        {
            public readonly Fixture F = new Fixture();
            public readonly string User = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid");
            public readonly List<string> Dialogs = new List<string>();
            public DialogResult Answer = DialogResult.OK;
            public Action<Form> OnDialog;
            public readonly MainForm Form;
            readonly System.Windows.Forms.Timer responder = new System.Windows.Forms.Timer { Interval = 50 };
            public Native(bool gamePath = true, Action before = null)
            {
                // Dispose deletes this folder recursively, so an existing ~/Zomboid is refused
                // rather than wiped.
                Assert.False(Directory.Exists(User), "MainForm works on " + User + "; move it aside to run these tests");
                Directory.CreateDirectory(User);
                // The form's background jobs post their reports through the current context, and
                // Pump only drives a WindowsFormsSynchronizationContext. Without one, Busy would
                // never clear.
                if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext)) SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                if (gamePath) F.Write(Path.Combine(F.Data, "game-path.txt"), F.Game);
                // This keeps the startup help from opening on its own, so Dialogs holds only what
                // a test triggers. The help test relies on Dialogs.Single().
                F.Write(Path.Combine(F.Data, "startup-help-hidden.txt"), "hidden");
                if (before != null) before();
                // Answers each modal box (MessageBox, dialogs) the form opens, noting its caption and text.
                responder.Tick += delegate
                {
                    // ToArray copies the list first because answering a box closes it and changes
                    // Application.OpenForms during the loop. The form itself is skipped so it is
                    // never closed here.
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(o => o != Form && o.Modal && o.Visible).ToArray())
                    {
                        // Only a message box form has msgbox_text. Other dialogs are recorded as
                        // "caption|" with empty text.
                        var text = open.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        Dialogs.Add(open.Text + "|" + (text == null ? "" : text.GetValue(open)));
                        if (OnDialog != null) OnDialog(open);
                        // Setting DialogResult ends the modal loop. The timer still ticks inside
                        // that loop, which is how blocking boxes get answered.
                        open.DialogResult = Answer;
                    }
                };
                // This starts before the form is built, so any box raised while it loads is
                // answered too.
                responder.Start();
                Form = new MainForm(F.Data);
                Form.Show();
                // This gives the form's first loads and status refresh time to finish before a
                // test reads labels.
                Pump(1500);
            }
            /// <summary>
            /// The wait is by wall clock, processing UI messages every 10 ms, so timers and posted
            /// reports run on this thread.
            /// </summary>
            public void Pump(int ms) { var end = DateTime.Now.AddMilliseconds(ms); while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); } }
            /// <summary>
            /// This reads MainForm's private busy flag. A rename of that field breaks every test.
            /// </summary>
            public bool Busy { get { return (bool)typeof(MainForm).GetField("busy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Form); } }
            // Waits for MainForm.Run's background work and its report on the UI thread.
            public void Settle() { var end = DateTime.Now.AddSeconds(60); Pump(100); while (Busy && DateTime.Now < end) Pump(50); Assert.False(Busy, "task still running"); Pump(200); }
            /// <summary>
            /// This walks depth-first, yielding a parent before its children. Label and One search
            /// in this order.
            /// </summary>
            public IEnumerable<Control> All(Control root = null) { foreach (Control c in (root ?? Form).Controls) { yield return c; foreach (var d in All(c)) yield return d; } }
            /// <summary>
            /// Single throws on zero or several matches, so each matcher must pick exactly one
            /// control.
            /// </summary>
            public T One<T>(Func<T, bool> match) where T : Control { return All().OfType<T>().Single(match); }
            // Sidebar pages by their buttons, the others by the "高级与记录" list, as a user reaches them.
            public void Page(string name)
            {
                // Sidebar buttons are the ones named "nav-…". Anything else must be an item of the
                // page list.
                var nav = All().OfType<Button>().SingleOrDefault(b => b.Name.StartsWith("nav-") && b.Text == name);
                if (nav != null) nav.PerformClick(); else One<ComboBox>(c => c.Items.Contains(name)).SelectedItem = name;
                Pump(100);
            }
            /// <summary>
            /// index chooses among visible buttons with the same text. It waits up to 3 s for the
            /// button to become selectable, then always settles, so a click returns only after its
            /// job and report.
            /// </summary>
            public void Click(string text, int index = 0) { var b = All().OfType<Button>().Where(x => x.Text == text && x.Visible).ElementAt(index); for (int i = 0; i < 30 && !b.CanSelect; i++) Pump(100); Assert.True(b.CanSelect, text + " cannot be clicked"); b.PerformClick(); Settle(); }
            // The game folder box; a user may type into it.
            public TextBox GameBox { get { return One<TextBox>(t => t.Parent.Controls.OfType<Button>().Any(b => b.Text == "选择游戏目录")); } }
            public string Log { get { return One<TextBox>(t => t.Parent.Name == "launcher-log").Text; } }
            /// <summary>
            /// This returns the first label in All order whose text starts with start, so the
            /// prefix must come before any other label's text.
            /// </summary>
            public string Label(string start) { return All().OfType<Label>().Select(l => l.Text).First(t => t.StartsWith(start)); }
            /// <summary>
            /// The form closes while the responder still runs, so a closing prompt is answered. The
            /// fixture and the user folder go only after the form.
            /// </summary>
            public void Dispose() { Form.Close(); Form.Dispose(); responder.Dispose(); Pump(100); F.Dispose(); Directory.Delete(User, true); }
        }

        // A recording stand-in for the program that opens addresses and folders (OZL_URL_OPENER).
        static string Opener(Native n)
        {
            // Each call appends its argument as one line, so the record lists every opened target
            // in order.
            string record = Path.Combine(n.F.Root, "opened.txt"), script = n.F.Write(Path.Combine(n.F.Root, "opener.sh"), "#!/bin/sh\necho \"$1\" >> '" + record + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            // The form reads this per open. Tests clear it in finally so later tests use the
            // normal opener.
            Environment.SetEnvironmentVariable("OZL_URL_OPENER", script);
            return record;
        }
        /// <summary>
        /// This waits up to 5 s for the first write, then another 100 ms so a trailing write is
        /// included.
        /// </summary>
        static string[] Opened(string record) { for (int i = 0; i < 50 && !File.Exists(record); i++) Thread.Sleep(100); Thread.Sleep(100); return File.ReadAllLines(record); }

        [Fact]
        public void ChooseGameFolderTakesASteamLibraryAndRemembersTheGame()
        {
            using (var n = new Native(gamePath: false))
            {
                n.GameBox.Text = "";
                // Just over a second lets the form's refresh after an edit run before the 3D
                // status is read.
                n.Pump(1100);
                Assert.Equal("3D 状态：暂时无法读取", n.Label("3D 状态"));
                // The folder browser answers with the Steam library folder (Mono's dialog form keeps its owner in "owner").
                n.OnDialog = d => { var owner = d.GetType().GetField("owner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic); if (owner != null && owner.GetValue(d) is FolderBrowserDialog) ((FolderBrowserDialog)owner.GetValue(d)).SelectedPath = n.F.Root; };
                n.Page("组件管理");
                n.Click("选择游戏目录");
                // Choosing the library root still stores the game folder found under it.
                Assert.Equal(n.F.Game, File.ReadAllText(Path.Combine(n.F.Data, "game-path.txt")));
                Assert.StartsWith("正常启动配置：3D 未配置 / 配置不完整", n.Label("正常启动配置"));
                // Then the workshop check starts (it needs the Steam account, see the Steam jobs below).
                Assert.Contains("正在核对工坊版本", n.Log);
            }
        }

        [Fact]
        public void ButtonsRefuseWithoutAGameFolderAChoiceOrOverUnsavedSettings()
        {
            // The file is written after the constructor creates ~/Zomboid but before the form
            // reads it at startup.
            using (var n = new Native(gamePath: false, before: () => File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid", "viewpoint-live.properties"), "view.verticalFov=70\n")))
            {
                n.Page("组件管理");
                // The user folder has neither ProjectZomboid64.exe nor ProjectZomboid64.json, so
                // install is refused.
                n.GameBox.Text = n.F.User;
                n.Click("安装");
                Assert.Contains("请选择有效游戏安装目录：需包含 ProjectZomboid64.exe 与 ProjectZomboid64.json。", n.Log);
                // Each checkbox stores its choice at once, without a save button.
                foreach (var box in n.All().OfType<CheckBox>().Where(c => c.Enabled)) box.Checked = false;
                Assert.Equal(new[] { "False", "False" }, new[] { "model-pack-enabled.txt", "shoot-selected.txt" }.Select(x => File.ReadAllText(Path.Combine(n.F.Data, x))));
                n.Click("卸载");
                Assert.Contains("请先勾选要操作的组件。", n.Log);
                // An unsaved Viewpoint edit blocks the shader choice (both write viewpoint-live.properties) and asks before closing.
                n.Page("Viewpoint 中文设置");
                // Setting cell 2 of the first row creates the unsaved edit that blocks the shader
                // choice below.
                n.One<DataGridView>(g => g.Columns.Count == 4 && g.Columns[3].Name == "key").Rows[0].Cells[2].Value = "80";
                n.Page("光影列表");
                var shaders = n.One<DataGridView>(g => g.Columns.Count == 3 && g.Columns[0].HeaderText == "光影名称");
                shaders.CurrentCell = shaders.Rows[2].Cells[0];
                n.Click("启用所选光影（先退出游戏）");
                Assert.Contains("中文设置页有未保存编辑，请先保存或放弃，避免覆盖。", n.Log);
                // The refused choice leaves the file byte-for-byte as written before the start.
                Assert.Equal("view.verticalFov=70\n", File.ReadAllText(Path.Combine(n.User, "viewpoint-live.properties")));
                // Cancel on the unsaved-settings prompt must keep the form open.
                n.Answer = DialogResult.Cancel;
                n.Form.Close();
                n.Pump(300);
                Assert.True(n.Form.Visible);
                Assert.StartsWith("未保存设置|", n.Dialogs.Last());
                // This goes back to OK so the Close in Dispose is not cancelled by the same
                // prompt.
                n.Answer = DialogResult.OK;
            }
        }

        [Fact]
        public void ThemeButtonSwitchesAndStoresTheTheme()
        {
            using (var n = new Native())
            {
                n.Click("切换：浅蓝主题");
                Assert.True(LauncherTheme.Load(n.F.Data).Light);
                n.Click("切换：深金主题");
                Assert.False(LauncherTheme.Load(n.F.Data).Light);
            }
        }

        [Fact]
        public void ShaderListSelectsAPackForTheNextStart()
        {
            using (var n = new Native())
            {
                n.Page("光影列表");
                var grid = n.One<DataGridView>(g => g.Columns.Count == 3 && g.Columns[0].HeaderText == "光影名称");
                grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => ((string)r.Cells[0].Value).StartsWith("Vivid")).Cells[0];
                n.Click("启用所选光影（先退出游戏）");
                Assert.Contains("graphics.pack=vivid", File.ReadAllText(Path.Combine(n.User, "viewpoint-live.properties")));
                Assert.Equal("vivid", File.ReadAllText(Path.Combine(n.User, ".orange-eclipse-default-v3.txt")));
                Assert.Equal("已选择（下次启动）", grid.Rows.Cast<DataGridViewRow>().Single(r => ((string)r.Cells[0].Value).StartsWith("Vivid")).Cells[1].Value);
                // Exactly one backup folder is made before the settings are written.
                Assert.Single(Directory.GetDirectories(Path.Combine(n.F.Data, "settings-backups")));
                Assert.StartsWith("光影选择|", n.Dialogs.Single());
            }
        }

        [Fact]
        public void ViewpointSettingsPageSavesAnEditedValue()
        {
            using (var n = new Native(before: () => File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid", "viewpoint-live.properties"), "view.verticalFov=70\ncorpses.limit=5\n")))
            {
                n.Page("Viewpoint 中文设置");
                Assert.StartsWith("已读取 2 项 · 可编辑 2 项 · 未保存修改 0 项", n.Label("已读取"));
                var grid = n.One<DataGridView>(g => g.Columns.Count == 4 && g.Columns[3].Name == "key");
                grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[3].Value == "view.verticalFov").Cells[2].Value = "80";
                Assert.StartsWith("已读取 2 项 · 可编辑 2 项 · 未保存修改 1 项", n.Label("已读取"));
                n.Click("保存修改（先退出游戏）");
                string saved = File.ReadAllText(Path.Combine(n.User, "viewpoint-live.properties"));
                Assert.Contains("view.verticalFov=80", saved);
                // Keys that were not edited survive the save.
                Assert.Contains("corpses.limit=5", saved);
                Assert.StartsWith("已读取 2 项 · 可编辑 2 项 · 未保存修改 0 项", n.Label("已读取"));
            }
        }

        [Fact]
        public void MemoryPageReadsAndSavesTheHeap()
        {
            using (var n = new Native())
            {
                n.Page("启动与内存");
                Assert.StartsWith("当前最大堆：16 GiB", n.Label("当前最大堆"));
                n.One<NumericUpDown>(x => x.Name == "launcher-memory-number").Value = 8;
                n.Click("保存启动内存");
                // A value of 8 in the box is written as "-Xmx8g" into the game's launch config.
                Assert.Contains("\"-Xmx8g\"", File.ReadAllText(Path.Combine(n.F.Game, "ProjectZomboid64.json")));
                n.Click("读取当前配置");
                Assert.StartsWith("当前最大堆：8 GiB", n.Label("当前最大堆"));
            }
        }

        [Fact]
        public void DlssButtonsNeedAnRtx50AndReadTheGameLogs()
        {
            using (var n = new Native())
            {
                // Only lines naming a DLSS feature count as evidence. "init" and "other" must not
                // reach the log.
                n.F.Write(Path.Combine(n.F.Game, "ReShade.log"), "init\nDLSS5 feature 18 create failed\nother\n");
                n.Page("DLSS 5 实验方案");
                n.Click("一键启用 DLSS 实验组件");
                Assert.Contains("未确认 RTX 50 系列显卡", n.Log);
                n.Click("一键关闭 DLSS");
                Assert.Contains("没有本工具管理的 DLSS 部署记录", n.Log);
                n.Click("读取最近 DLSS 日志证据");
                Assert.Contains("DLSS5 feature 18 create failed", n.Log);
                Assert.DoesNotContain("other", n.Log);
                Assert.Contains("dlss5-feed.log：尚未生成", n.Log);
            }
        }

        [Fact]
        public void DashboardShowsTheGameFoldersStateAndTheGpu()
        {
            // A unique temp folder holds the fake nvidia-smi. PATH is saved so finally restores
            // it.
            string bin = Path.Combine(Path.GetTempPath(), "ozl-gpu-" + Guid.NewGuid().ToString("N")), path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                using (var n = new Native(before: () =>
                {
                    // nvidia-smi as the driver answers the form's query; the WMI probe after it is Windows-only.
                    File.WriteAllText(Path.Combine(Directory.CreateDirectory(bin).FullName, "nvidia-smi"), "#!/bin/sh\necho 'NVIDIA GeForce RTX 5090, 32607, 572.16'\n");
                    System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(bin, "nvidia-smi") + "\"").WaitForExit();
                    // Prepending puts this folder first. ':' is the Unix PATH separator.
                    Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
                }))
                {
                    Assert.Equal("3D 状态：未启用 · 下次启动不启用 3D", n.Label("3D 状态"));
                    Assert.Contains("目录：" + n.F.Game, n.Label("3D 状态：未启用 · 下次启动不启用 3D\n"));
                    // 32607 divided by 1024 is about 31.84, shown as 31.8 GB. The driver is the
                    // third comma field.
                    Assert.Equal("NVIDIA GeForce RTX 5090  ·  专用显存 31.8 GB  ·  驱动 572.16", n.Label("NVIDIA"));
                    Assert.StartsWith("可从 Default 开始", n.Label("可从"));
                    Assert.Contains("已检测到 RTX 50 系列", n.Label("部署状态"));
                    // The config loads zbNative and default.txt enables both mods, but the Buddy
                    // files are still missing, so the state is incomplete.
                    n.F.Write(Path.Combine(n.F.Game, "ProjectZomboid64.json"), "{\"mainClass\":\"zombie/gameStates/MainScreenState\",\"classpath\":[\"projectzomboid.jar\"],\"vmArgs\":[\"-Xmx16g\",\"-agentlib:zbNative\"]}");
                    n.F.Write(Path.Combine(n.User, "mods", "default.txt"), "VERSION = 1,\n\nmods\n{\n    mod = ZombieBuddy,\n    mod = Viewpoint,\n}\n");
                    // The form notices file changes on its own refresh. Nothing is clicked here.
                    n.Pump(1500);
                    Assert.Equal("3D 状态：配置不完整 · 缺少 Buddy 加载文件", n.Label("3D 状态"));
                    // With both Buddy files present, the next start counts as enabled.
                    n.F.Write(Path.Combine(n.F.Game, "ZombieBuddy.jar"), "jar"); n.F.Write(Path.Combine(n.F.Game, "zbNative.dll"), "dll");
                    n.Pump(1500);
                    Assert.Equal("3D 状态：下次启动启用", n.Label("3D 状态"));
                    Assert.Equal("下次启动配置：开启   当前游戏：未运行   Buddy 文件：齐全", n.Label("下次启动配置"));
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(bin, true); }
        }

        [Fact]
        public void BackupPageOpensTheBackupsAndCopiesTheManualGuide()
        {
            using (var n = new Native())
            {
                string record = Opener(n);
                try
                {
                    n.Page("人工关闭与备份");
                    n.Click("打开本次备份");
                    Assert.Contains("还没有此游戏的操作备份。", n.Log);
                    n.Click("打开全部备份");
                    Assert.Equal(new[] { Path.Combine(n.F.Data, "backups") }, Opened(record));
                    // Opening the backups folder creates it when it is absent.
                    Assert.True(Directory.Exists(Path.Combine(n.F.Data, "backups")));
                    n.Click("复制人工关闭说明");
                    Assert.Contains(Path.Combine(n.F.Game, "ProjectZomboid64.json"), Clipboard.GetText());
                }
                finally { Environment.SetEnvironmentVariable("OZL_URL_OPENER", null); }
            }
        }

        [Fact]
        public void HelpPageShowsChaptersAndTheStartupDialogStoresItsChoice()
        {
            using (var n = new Native())
            {
                n.Page("使用帮助");
                // The help list has nine chapters, so index 8 is the last one.
                var chapters = n.One<ListBox>(l => l.Items.Count == 9);
                var body = n.One<TextBox>(t => t.Text.StartsWith("OZL 原生界面使用说明"));
                chapters.SelectedIndex = 2;
                Assert.StartsWith("额外 3D 物件模型", body.Text);
                chapters.SelectedIndex = 8;
                Assert.Contains("工具定位与版权说明", body.Text);
                Assert.EndsWith("安装后仍需玩家核对并批准 Java 模组。", body.Text);
                n.Click("返回第一次使用");
                Assert.Equal(0, chapters.SelectedIndex);
                // The startup dialog, with "以后不再自动显示" cleared, shows again at the next start.
                n.OnDialog = d => n.All(d).OfType<CheckBox>().Single().Checked = false;
                n.Click("打开启动帮助");
                n.OnDialog = null;
                Assert.Equal("show", File.ReadAllText(Path.Combine(n.F.Data, "startup-help-hidden.txt")));
                Assert.StartsWith("橙子3D · 开始使用|", n.Dialogs.Single());
                n.Page("组件管理");
                n.Click("首次启动授权说明");
                Assert.StartsWith("首次 Java 模组授权|首次启动：ZombieBuddy Java 模组授权", n.Dialogs.Last());
            }
        }

        [Fact]
        public void ExtensionPageOpensTheAuthorsPages()
        {
            using (var n = new Native())
            {
                string record = Opener(n);
                try
                {
                    n.Page("扩展适配说明");
                    n.Click("Smooth Frames 作者页面");
                    Assert.Equal(new[] { "https://steamcommunity.com/sharedfiles/filedetails/?id=3816784011" }, Opened(record));
                }
                finally { Environment.SetEnvironmentVariable("OZL_URL_OPENER", null); }
            }
        }

        // Jobs that check the Steam account (Engine.Guard) run against the Steam stand-in (stubs/steam), whose Steam folder is the
        // fixture's root.
        const string Buddy = "{\"title\": \"ZombieBuddy\", \"manifest\": \"101\"}", View = "{\"title\": \"Viewpoint\", \"manifest\": \"201\"}";

        [Fact]
        public void RedetectFindsTheGameThroughSteamAndRemembersIt()
        {
            using (var n = new Native(gamePath: false))
            {
                n.GameBox.Text = "";
                using (new SteamStandIn(n.F))
                {
                    n.Page("更新与下载");
                    n.Click("重新自动识别游戏目录");
                    Assert.Equal(n.F.Game, File.ReadAllText(Path.Combine(n.F.Data, "game-path.txt")));
                    Assert.StartsWith("正常启动配置：3D 未配置 / 配置不完整", n.Label("正常启动配置"));
                }
            }
        }

        [Fact]
        public void ComponentsInstallDownloadsAndEnablesThenUninstallDisables()
        {
            using (var n = new Native())
            using (var s = new SteamStandIn(n.F))
            {
                // Item takes a workshop id, its metadata, then path/content pairs for the files
                // Steam will deliver.
                s.Item(3619862853, Buddy, "mods/ZombieBuddy/libs/ZombieBuddy.jar", "jar", "mods/ZombieBuddy/libs/zbNative.dll", "native");
                s.Item(3809306528, View, "mods/Viewpoint/mod.info", "id=Viewpoint");
                s.WebApi();
                n.Page("组件管理");
                // Both optional components are cleared, so install fetches only the two base items
                // set up above.
                n.One<CheckBox>(c => c.Text == "额外 3D 物件模型").Checked = false;
                n.One<CheckBox>(c => c.Text == "Shoot to Thrill 作者枪械模组").Checked = false;
                Assert.Equal("False", File.ReadAllText(Path.Combine(n.F.Data, "shoot-selected.txt")));
                n.Click("安装");
                Assert.True(File.Exists(Path.Combine(s.Workshop, "3619862853", "mods", "ZombieBuddy", "libs", "ZombieBuddy.jar")));
                Assert.Contains("mod = Viewpoint", File.ReadAllText(Path.Combine(n.User, "mods", "default.txt")));
                Assert.Equal("jar", File.ReadAllText(Path.Combine(n.F.Game, "ZombieBuddy.jar")));
                Assert.Equal("3D 状态：下次启动启用", n.Label("3D 状态"));
                n.Click("卸载");
                Assert.DoesNotContain("mod = Viewpoint", File.ReadAllText(Path.Combine(n.User, "mods", "default.txt")));
                Assert.Equal("3D 状态：未启用 · 下次启动不启用 3D", n.Label("3D 状态"));
                Assert.Contains("卸载完成", n.Log);
            }
        }

        [Fact]
        public void CheckForUpdatesDownloadsTheNewerBuddy()
        {
            using (var n = new Native())
            using (var s = new SteamStandIn(n.F))
            {
                s.Item(3619862853, Buddy, "mods/ZombieBuddy/libs/ZombieBuddy.jar", "jar 1", "mods/ZombieBuddy/libs/zbNative.dll", "native");
                s.Item(3809306528, View, "mods/Viewpoint/mod.info", "id=Viewpoint");
                s.WebApi();
                n.Page("更新与下载");
                n.Click("检查并下载所需更新");
                Assert.Equal("jar 1", File.ReadAllText(Path.Combine(s.Workshop, "3619862853", "mods", "ZombieBuddy", "libs", "ZombieBuddy.jar")));
                // Raising the manifest from 101 to 102 makes the Buddy item newer, so "检查更新" must
                // download "jar 2".
                s.Item(3619862853, Buddy.Replace("101", "102"), "mods/ZombieBuddy/libs/ZombieBuddy.jar", "jar 2", "mods/ZombieBuddy/libs/zbNative.dll", "native");
                n.Page("组件管理");
                n.Click("检查更新");
                Assert.Equal("jar 2", File.ReadAllText(Path.Combine(s.Workshop, "3619862853", "mods", "ZombieBuddy", "libs", "ZombieBuddy.jar")));
                // The downloaded item's location is remembered in workshop-paths.json.
                Assert.Contains("3619862853", File.ReadAllText(Path.Combine(n.F.Data, "workshop-paths.json")));
                Assert.Contains("基础依赖已核对；启用状态保留。", n.Log);
            }
        }

        [Fact]
        public void LaunchAsksSteamToStartTheGame()
        {
            using (var n = new Native())
            using (new SteamStandIn(n.F))
            {
                string record = Opener(n);
                try
                {
                    n.Click("启动游戏  →");
                    // The launch goes through the URL opener, so the record holds exactly the
                    // Steam URL.
                    Assert.Equal(new[] { "steam://rungameid/108600" }, Opened(record));
                    Assert.Contains("已向 Steam 发送启动请求。", n.Log);
                }
                finally { Environment.SetEnvironmentVariable("OZL_URL_OPENER", null); }
            }
        }

        [Fact]
        public void MaintenanceClearsTheMultiplayerMapCacheAndRebuildsTheWorkshop()
        {
            using (var n = new Native())
            using (var s = new SteamStandIn(n.F))
            {
                // Only map_*.bin chunk files count as map cache. players.db in the same server
                // folder must stay.
                string server = Path.Combine(n.User, "Saves", "Multiplayer", "1.2.3.4_16261_x");
                n.F.Write(Path.Combine(server, "map_1_2.bin"), "chunk"); n.F.Write(Path.Combine(server, "players.db"), "db");
                s.Item(111, "{\"title\": \"A\"}", "mods/A/mod.info", "id=A");
                s.Subscribe(111);
                // A file Steam never delivered must vanish, proving the item folder was emptied
                // before the redownload.
                n.F.Write(Path.Combine(s.Workshop, "111", "stale.txt"), "old");
                n.Page("维护与诊断");
                n.Click("清除多人地图缓存");
                Assert.Equal(new[] { "players.db" }, Directory.GetFiles(server).Select(Path.GetFileName));
                Assert.Contains("已清除 1 个多人地图区块缓存文件", n.Log);
                n.Click("清空工坊文件并重新下载");
                Assert.False(File.Exists(Path.Combine(s.Workshop, "111", "stale.txt")), n.Log);
                Assert.True(File.Exists(Path.Combine(s.Workshop, "111", "mods", "A", "mod.info")));
                // Each destructive job asks first, in click order.
                Assert.Equal(new[] { "清除多人缓存", "工坊全量重下载" }, n.Dialogs.Select(d => d.Split('|')[0]));
            }
        }

        [Fact]
        public void BuddyTakeoverScansTakesOverAndRecoversTheOldLaunchArgument()
        {
            using (var n = new Native())
            {
                // The -javaagent entry is the old Buddy argument the scan counts as one item to
                // remove.
                string config = n.F.Write(Path.Combine(n.F.Game, "ProjectZomboid64.json"), "{\"mainClass\":\"zombie/gameStates/MainScreenState\",\"classpath\":[\"projectzomboid.jar\"],\"vmArgs\":[\"-javaagent:ZombieBuddy.jar\",\"-Xmx16g\"]}");
                n.Page("维护与诊断");
                n.Click("扫描旧启动参数");
                Assert.Contains("ProjectZomboid64.json · 移除 1 项旧 Buddy 参数", n.One<Label>(l => l.Name == "launcher-buddy-state").Text);
                n.Click("接管旧启动参数");
                // The regex takes the first JSON array that starts with a "-" string, which is
                // vmArgs here. Only -Xmx16g may remain.
                Assert.Equal("[\"-Xmx16g\"]", System.Text.RegularExpressions.Regex.Match(File.ReadAllText(config), @"\[""-[^\]]*\]").Value);
                Assert.Contains("游戏文件参数已清理", n.Log);
                n.Click("恢复本轮接管改动");
                // Recovery restores the original argument order exactly, javaagent first.
                Assert.Contains("\"vmArgs\":[\"-javaagent:ZombieBuddy.jar\",\"-Xmx16g\"]", File.ReadAllText(config));
                Assert.Equal(new[] { "接管旧 Buddy 启动参数？", "恢复本轮接管改动？" }, n.Dialogs.Select(d => d.Split('|')[0]));
            }
        }
    }
}
