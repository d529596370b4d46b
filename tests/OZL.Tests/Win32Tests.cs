using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SYRONEX.Tests
{
    // Jobs that reach Windows itself, run on the Windows stand-in (stubs/win32, mapped by build/App.config) and the Mono
    // branches: the game is its stand-in (stubs/game), which writes console.txt lines and stays up a few seconds.
    public class Win32Tests
    {
        // The game stand-in (stubs/game, built as ozl-game beside the tests) copied over the fixture's ProjectZomboid64.exe.
        static void StandInGame(Fixture f) { File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ozl-game"), Path.Combine(f.Game, "ProjectZomboid64.exe"), true); }

        static string Current()
        {
            // This climbs five levels from the test binaries to the repository root, where
            // build/dist.sh leaves the distribution.
            string current = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "dist", "OrangeZomboidLauncher", "current"));
            Assert.True(File.Exists(Path.Combine(current, "橙子启动器.exe")), "run build/dist.sh first (the README's command does)");
            return current;
        }

        // The launcher's copy of the distribution's program for its workers, in BackgroundWorkers/<sha>/ under the runtime folder.
        static string WorkerImage(string runtime) { return ManagedBackgroundWorker.PrepareDistribution(Path.Combine(Current(), "橙子启动器.exe"), File.ReadAllText(Path.Combine(Current(), "release-public-key.xml")), runtime); }

        // A worker mode of the launcher, started as the launcher starts it: mono <copy> <mode> …, with its own HOME.
        static int Worker(string image, string home, params string[] args)
        {
            // Each argument is quoted so paths with spaces reach the worker whole. The working
            // folder is the copy's own folder.
            var start = new ProcessStartInfo("mono", "\"" + image + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(image) };
            start.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(start)) { Assert.True(p.WaitForExit(120000)); return p.ExitCode; }
        }

        static Dictionary<string, object> Run(ModernController c, string action, Dictionary<string, object> payload) { return Fixture.Json(c.Execute(action, payload)); }

        static List<Dictionary<string, object>> Items(object list) { return ((System.Collections.IEnumerable)list).Cast<Dictionary<string, object>>().ToList(); }

        // Steam launch through the URL opener (OZL_URL_OPENER): a script that records the address and, like Steam, starts the game.
        static Dictionary<string, object> LaunchNormal(Fixture f, ModernController c, string log, bool startGame)
        {
            string opener = f.Write(Path.Combine(f.Root, "opener.sh"), "#!/bin/sh\necho \"$1\" >> '" + log + "'\n" + (startGame ? "case \"$1\" in steam://rungameid/108600) OZL_GAME_SECONDS=3 '" + Path.Combine(f.Game, "ProjectZomboid64.exe") + "' '-cachedir=" + f.User + "' >/dev/null 2>&1 & ;; esac\n" : ""));
            // The file is written without the execute bit, and the launcher runs the opener
            // directly.
            using (var chmod = Process.Start("chmod", "+x \"" + opener + "\"")) chmod.WaitForExit();
            string previous = Environment.GetEnvironmentVariable("OZL_URL_OPENER");
            // The variable is process-wide, so the previous value is put back in the finally
            // block. A null previous value removes it again.
            Environment.SetEnvironmentVariable("OZL_URL_OPENER", opener);
            try
            {
                // The steps must run in this order: startupBegin issues the startup id, and
                // launchPreflight must see that same id before launch accepts it.
                string id = (string)Run(c, "startupBegin", Fixture.P("targetKind", "normal", "targetId", ""))["startupId"];
                Run(c, "launchPreflight", Fixture.P("targetKind", "normal", "startupId", id));
                return Run(c, "launch", Fixture.P("startupId", id));
            }
            finally { Environment.SetEnvironmentVariable("OZL_URL_OPENER", previous); }
        }

        [Fact]
        public void LaunchOpensSteamThroughTheOpenerAndStagesTheRequest()
        {
            using (var f = new Fixture())
            {
                StandInGame(f);
                string log = Path.Combine(f.Root, "opened.txt");
                var outcome = LaunchNormal(f, new ModernController(f.Game, f.User, f.Data, false), log, true);
                Assert.Equal("游戏启动请求已发送", outcome["stage"]);
                Assert.Equal("steam://rungameid/108600", File.ReadAllText(log).Trim());
                Assert.True(File.Exists(Path.Combine(f.User, "Lua", "OrangeLauncherSession.request.txt")));
                Assert.True(File.Exists(LaunchProfiles.Journal(new Engine(f.Game, f.User, f.Data, false))));
                // This gives the opener's background start of the game time to happen before the
                // process check.
                Thread.Sleep(1500);
                Assert.Single(Process.GetProcessesByName("ProjectZomboid64").Where(p => p.MainModule.FileName == Path.Combine(f.Game, "ProjectZomboid64.exe")));
            }
        }

        [Fact]
        public void ProfileRecoverRestoresTheModsAndRemovesTheRequest()
        {
            using (var f = new Fixture())
            {
                // The original text is kept to prove that recovery puts it back byte for byte.
                string mods = f.Write(Path.Combine(f.User, "mods", "default.txt"), "VERSION = 1,\n\nmods\n{\n}\n"), original = File.ReadAllText(mods);
                var c = new ModernController(f.Game, f.User, f.Data, false);
                // No game is started, so the staged profile stays pending until profileRecover.
                LaunchNormal(f, c, Path.Combine(f.Root, "opened.txt"), false);
                var e = new Engine(f.Game, f.User, f.Data, false);
                Assert.True(LaunchProfiles.Pending(e));
                Run(c, "profileRecover", Fixture.P());
                Assert.False(LaunchProfiles.Pending(e));
                Assert.False(File.Exists(Path.Combine(f.User, "Lua", "OrangeLauncherSession.request.txt")));
                Assert.Equal(original, File.ReadAllText(mods));
            }
        }

        // The stand-in game started as the client is: from the game folder, writing into the user folder's console.txt.
        static Process StartGame(Fixture f, string user, int seconds)
        {
            // The cache directory is passed as one quoted argument, and the game starts from its
            // own folder as the client does.
            var start = new ProcessStartInfo(Path.Combine(f.Game, "ProjectZomboid64.exe"), "\"-cachedir=" + user + "\"") { UseShellExecute = false, WorkingDirectory = f.Game };
            start.EnvironmentVariables["OZL_GAME_SECONDS"] = seconds.ToString();
            return Process.Start(start);
        }

        [Fact]
        public void ProfileLaunchStartsTheGameAndTheWatchersRestoreAndRecordAfterItExits()
        {
            using (var f = new Fixture())
            {
                StandInGame(f);
                // The data folder sits where HOME points, under .local/share, because the workers
                // below get only HOME.
                string home = Path.Combine(f.Root, "home"), user = Path.Combine(home, "Zomboid"), data = Path.Combine(home, ".local", "share", "SYRONEXManager");
                string mods = f.Write(Path.Combine(user, "mods", "default.txt"), "VERSION = 1,\n\nmods\n{\n}\n");
                f.Write(Path.Combine(user, "Saves", "Sandbox", "S1", "map_t.bin"), "x");
                Directory.CreateDirectory(data);
                string original = File.ReadAllText(mods), request = Path.Combine(user, "Lua", "OrangeLauncherSession.request.txt");
                string previousHome = Environment.GetEnvironmentVariable("HOME");
                // HOME and OZL_GAME_SECONDS are set process-wide so the game started by
                // profileLaunch inherits them. Setting OZL_GAME_SECONDS to null in the finally
                // block removes it.
                Environment.SetEnvironmentVariable("HOME", home); Environment.SetEnvironmentVariable("OZL_GAME_SECONDS", "5");
                Dictionary<string, object> outcome;
                var c = new ModernController(f.Game, user, data, false);
                try
                {
                    string id = (string)Run(c, "startupBegin", Fixture.P("targetKind", "save", "targetId", "Sandbox/S1"))["startupId"];
                    Run(c, "launchPreflight", Fixture.P("targetKind", "save", "startupId", id, "targetId", "Sandbox/S1"));
                    outcome = Run(c, "profileLaunch", Fixture.P("startupId", id, "kind", "save", "id", "Sandbox/S1"));
                }
                finally { Environment.SetEnvironmentVariable("HOME", previousHome); Environment.SetEnvironmentVariable("OZL_GAME_SECONDS", null); }
                Assert.Equal("游戏启动请求已发送", outcome["stage"]);
                var e = new Engine(f.Game, user, data, false);
                // The journal is JSON holding the started game's Pid and the session Nonce.
                var record = Fixture.Json(new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(LaunchProfiles.Journal(e))));
                Assert.True(File.Exists(request));
                using (var game = Process.GetProcessById((int)record["Pid"])) Assert.Equal(Path.Combine(f.Game, "ProjectZomboid64.exe"), game.MainModule.FileName);
                // The test host is not the launcher program, so the product could not start its workers here (as on Windows);
                // they run as the program does them.
                string nonce = Guid.NewGuid().ToString("N");
                // Backups are switched on so that the play-time worker's exit backup has something
                // to do.
                SaveBackups.SaveSettings(e, Path.Combine(f.Root, "backups"), 10, true);
                LauncherNativeState.Write(Path.Combine(data, "playtime", "launch-" + nonce + ".json"), new PlaytimeRequest { game = f.Game, user = user, data = data, nonce = nonce, backupIdentity = SaveBackups.ExitIdentity(e), created = DateTime.UtcNow.AddSeconds(-10).Ticks });
                string image = WorkerImage(Path.Combine(home, "runtime"));
                // The play-time watcher runs alongside the session watcher. Both block until the
                // game exits and must end with exit code 0.
                var playtime = Task.Run(() => Worker(image, home, "--playtime-watch", data, nonce));
                // The session watcher is identified by the profile key and the nonce recorded in
                // the journal.
                Assert.Equal(0, Worker(image, home, "--session-watch", LaunchProfiles.Key(e), (string)record["Nonce"]));
                Assert.Equal(0, playtime.Result);
                Assert.Equal(original, File.ReadAllText(mods));
                Assert.False(File.Exists(request));
                Assert.False(File.Exists(LaunchProfiles.Journal(e)));
                Assert.Contains("已自动备份 1 个存档", File.ReadAllText(Path.Combine(data, "save-backup-settings.json")));
                Assert.InRange(Convert.ToDouble(Fixture.Json(new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(data, "playtime", "time.json"))))["totalSeconds"]), 1, 60);
            }
        }

        [Fact]
        public void ForceCloseGameEndsThePreviewedClientAndLeavesALaterOneAlone()
        {
            using (var f = new Fixture())
            {
                StandInGame(f);
                var c = f.Controller();
                using (var first = StartGame(f, f.User, 30))
                {
                    Thread.Sleep(500);
                    var preview = Run(c, "gameProcesses", Fixture.P());
                    Assert.Equal("ProjectZomboid64.exe", Items(preview["processes"]).Single()["name"]);
                    // The first client is ended by the test itself. The second is started from the
                    // same path, so only the stamp tells them apart.
                    first.Kill(); first.WaitForExit();
                    using (var second = StartGame(f, f.User, 30))
                    {
                        Thread.Sleep(500);
                        // The stamp from the first preview no longer matches, so nothing is
                        // closed, one failure is counted and the second client keeps running.
                        var stale = Run(c, "forceCloseGame", Fixture.P("confirmed", true, "stamp", preview["stamp"]));
                        Assert.Equal(new object[] { 0, 1 }, new[] { stale["closed"], stale["failed"] });
                        Assert.False(second.HasExited);
                        var current = Run(c, "gameProcesses", Fixture.P());
                        // A fresh preview's stamp closes the running client.
                        Assert.Equal(1, Run(c, "forceCloseGame", Fixture.P("confirmed", true, "stamp", current["stamp"]))["closed"]);
                        Assert.True(second.WaitForExit(5000));
                    }
                }
            }
        }

        [Fact]
        public void SaveDeleteMovesTheSaveToTheDesktopTrashOnlyWhileItIsUnchanged()
        {
            using (var f = new Fixture())
            {
                // The save gets a GUID name because it goes to the desktop trash outside the
                // fixture, and a fixed name could clash with earlier runs.
                string name = "S" + Guid.NewGuid().ToString("N"), id = "Sandbox/" + name, save = Path.Combine(f.User, "Saves", "Sandbox", name);
                f.Write(Path.Combine(save, "map_t.bin"), "x");
                // Under Mono this resolves to the user's ~/.local/share/Trash.
                string trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash");
                var c = new ModernController(f.Game, f.User, f.Data, true, null, null, null, FreedesktopTrash.Move);
                try
                {
                    string stamp = (string)Run(c, "saveDeletePreview", Fixture.P("id", id))["stamp"];
                    // Changing the save after the preview makes its stamp stale, so the delete
                    // must be refused.
                    f.Write(Path.Combine(save, "map_p.bin"), "y");
                    Assert.Contains("已变化", Assert.ThrowsAny<Exception>(() => c.Execute("saveDelete", Fixture.P("id", id, "stamp", stamp, "confirmed", true))).Message);
                    Assert.True(Directory.Exists(save));
                    stamp = (string)Run(c, "saveDeletePreview", Fixture.P("id", id))["stamp"];
                    Run(c, "saveDelete", Fixture.P("id", id, "stamp", stamp, "confirmed", true));
                    Assert.False(Directory.Exists(save));
                    Assert.Equal("y", File.ReadAllText(Path.Combine(trash, "files", name, "map_p.bin")));
                    Assert.Contains("Path=" + save + "\n", File.ReadAllText(Path.Combine(trash, "info", name + ".trashinfo")));
                }
                finally
                {
                    // The trash lies outside the fixture, so this cleanup runs even when an
                    // assertion fails.
                    if (Directory.Exists(Path.Combine(trash, "files", name))) Directory.Delete(Path.Combine(trash, "files", name), true);
                    File.Delete(Path.Combine(trash, "info", name + ".trashinfo"));
                }
            }
        }

        [Fact]
        public void GameDiagnosticsAndLogAnalysisReadTheGamesConsoleLog()
        {
            using (var f = new Fixture())
            {
                string text = "LOG  : General      f:0> Loading Scripts\nERROR: General      f:0> ExceptionLogger.logException> Exception thrown\njava.lang.RuntimeException: boom\n\tat zombie.Lua.Event.trigger(Event.java:64)\n";
                f.Write(Path.Combine(f.User, "console.txt"), text);
                var c = f.Controller();
                var console = Items(Run(c, "gameDiagnostics", Fixture.P())["sources"]).Single(s => Equals(s["id"], "console"));
                Assert.Equal("read", console["status"]);
                // The log is all ASCII, so its character count equals the bytes read.
                Assert.Equal(text.Length, console["bytesRead"]);
                Run(c, "logAnalysisLocal", Fixture.P());
                Dictionary<string, object> status = null;
                // This polls every 200 ms for at most 100 rounds (20 s) until the analysis leaves
                // the running state.
                for (int i = 0; i < 100 && (status == null || Equals(status["state"], "running")); i++) { Thread.Sleep(200); status = Run(c, "logAnalysisStatus", Fixture.P()); }
                var report = (Dictionary<string, object>)status["report"];
                Assert.Equal(1, report["errorCount"]);
                Assert.Equal("java-exception", Items(report["issues"])[0]["type"]);
            }
        }

        [Fact]
        public void StartupProgressFollowsTheConsoleLogTheGameWrites()
        {
            using (var f = new Fixture())
            {
                StandInGame(f);
                // This content exists before the monitor starts, so the expected stage can only
                // come from lines the game writes afterwards.
                f.Write(Path.Combine(f.User, "console.txt"), "previous session\n");
                var stages = new List<string>();
                var launch = new GameStartupLaunch { SessionId = Guid.NewGuid().ToString("N"), GamePath = f.Game, UserPath = f.User, DataPath = f.Data, TargetKind = "normal", StartedUtc = DateTime.UtcNow };
                // The callback can run on another thread, so the list is only touched under its
                // lock.
                var monitor = new GameStartupMonitor(launch, s => { lock (stages) stages.Add(s.Stage + "|" + s.Message); });
                try
                {
                    monitor.Start(); monitor.Submitted();
                    using (var game = StartGame(f, f.User, 2)) game.WaitForExit();
                    // This gives the monitor time to read the game's last lines before it is
                    // disposed.
                    Thread.Sleep(1500);
                }
                finally { monitor.Dispose(); }
                lock (stages) Assert.Contains("lua|正在加载 Lua 与游戏界面", stages);
            }
        }

        // The started launcher (README: the signed distribution under Mono, the page driven by the message file) reaches
        // the stand-in through its own .config: memory, the console log's final path and a save's identity.
        [Fact]
        public void StartedLauncherReadsMemoryTheConsoleLogAndSaveIdentities()
        {
            using (var f = new Fixture())
            {
                string current = Current();
                string home = Path.Combine(f.Root, "home"), user = Path.Combine(home, "Zomboid");
                f.Write(Path.Combine(home, ".local", "share", "SYRONEXManager", "game-path.txt"), f.Game);
                f.Write(Path.Combine(user, "console.txt"), "LOG  : General      f:0> Loading Scripts\n");
                f.Write(Path.Combine(user, "Saves", "Sandbox", "S1", "map_t.bin"), "x");
                string mods = f.Write(Path.Combine(user, "mods", "default.txt"), "VERSION = 1,\n\nmods\n{\n}\n"), original = File.ReadAllText(mods);
                // The Steam stand-in's steam.exe opens the address: its library (the fixture's root) holds the game stand-in.
                StandInGame(f);
                string opener = Path.Combine(f.Root, "steam.exe");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ozl-steam-client"), opener);
                // The manifest in the fixture root's steamapps folder names ProjectZomboid as the
                // install folder, which makes that root a Steam library.
                f.Write(Path.Combine(f.Root, "steamapps", "appmanifest_108600.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"108600\"\n\t\"installdir\"\t\t\"ProjectZomboid\"\n}\n");
                // Each line is one message. The last two take the startupId from the reply to
                // message "b".
                string messages = f.Write(Path.Combine(f.Root, "messages.jsonl"), string.Join("\n",
                    "{\"id\":\"m\",\"action\":\"memoryGet\",\"payload\":{},\"protocol\":1}",
                    "{\"id\":\"d\",\"action\":\"gameDiagnostics\",\"payload\":{},\"protocol\":1}",
                    "{\"id\":\"s\",\"action\":\"saveDeletePreview\",\"payload\":{\"id\":\"Sandbox/S1\"},\"protocol\":1}",
                    "{\"id\":\"b\",\"action\":\"startupBegin\",\"payload\":{\"targetKind\":\"normal\",\"targetId\":\"\"},\"protocol\":1}",
                    "{\"id\":\"p\",\"action\":\"launchPreflight\",\"payload\":{\"targetKind\":\"normal\",\"startupId\":\"{{b.startupId}}\"},\"protocol\":1}",
                    "{\"id\":\"l\",\"action\":\"launch\",\"payload\":{\"startupId\":\"{{b.startupId}}\"},\"protocol\":1}"));
                var start = new ProcessStartInfo("mono", "橙子启动器.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = current };
                start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["OZL_WEBVIEW_MESSAGES"] = messages; start.EnvironmentVariables["OZL_WEBVIEW_CLOSE"] = "1"; start.EnvironmentVariables["OZL_URL_OPENER"] = opener; start.EnvironmentVariables["OZL_GAME_SECONDS"] = "3";
                List<Dictionary<string, object>> replies;
                using (var p = Process.Start(start))
                {
                    // Standard error is read asynchronously while standard output is read to the
                    // end; reading both pipes in turn could block the launcher once the unread
                    // pipe fills.
                    var error = p.StandardError.ReadToEndAsync();
                    string output = p.StandardOutput.ReadToEnd();
                    Assert.True(p.WaitForExit(120000) && p.ExitCode == 0, error.Result);
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    // Only lines that parse as JSON objects with an "ok" key are replies. Any
                    // other output is ignored.
                    replies = output.Split('\n').Where(l => l.StartsWith("{")).Select(l => js.Deserialize<Dictionary<string, object>>(l)).Where(r => r.ContainsKey("ok")).ToList();
                }
                // A missing or duplicated reply id fails in Single. A failed reply reports its
                // error text.
                Func<string, Dictionary<string, object>> value = id => { var r = replies.Single(x => Equals(x["id"], id)); Assert.True(Equals(r["ok"], true), id + ": " + (r.ContainsKey("error") ? r["error"] : "")); return (Dictionary<string, object>)r["value"]; };
                Assert.Equal(16, value("m")["value"]);
                Assert.Equal("read", Items(value("d")["sources"]).Single(x => Equals(x["id"], "console"))["status"]);
                Assert.StartsWith("saveDelete:", (string)value("s")["stamp"]);
                // The launch from the page: Steam asked through the opener, the game started, and the launcher's workers (started
                // from their BackgroundWorkers copy) record the session and, once the game has exited, restore the staged files.
                Assert.Equal("游戏启动请求已发送", value("l")["stage"]);
                string time = Path.Combine(home, ".local", "share", "SYRONEXManager", "playtime", "time.json"), request = Path.Combine(user, "Lua", "OrangeLauncherSession.request.txt");
                // This waits up to 60 s for both watchers: play time must be recorded and the
                // request file removed.
                for (var until = DateTime.UtcNow.AddSeconds(60); (!File.Exists(time) || File.Exists(request)) && DateTime.UtcNow < until; ) Thread.Sleep(250);
                Assert.True(File.Exists(time), "play-time worker recorded nothing");
                Assert.False(File.Exists(request), "session watcher left the request");
                Assert.Equal(original, File.ReadAllText(mods));
            }
        }
    }
}
