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
    // branches: the game is a stand-in executable that writes console.txt lines and stays up a few seconds.
    public class Win32Tests
    {
        const string GameSource = @"#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
int main(int argc, char **argv) {
  char path[4096]; const char *user = getenv(""OZL_GAME_USER""); const char *stay = getenv(""OZL_GAME_SECONDS"");
  for (int i = 1; i < argc; i++) if (!strncmp(argv[i], ""-cachedir="", 10)) user = argv[i] + 10;
  if (!user) return 2;
  snprintf(path, sizeof path, ""%s/console.txt"", user);
  const char *lines[] = { ""LOG  : General      f:0> Loading Scripts"", ""LOG  : General      f:0> Loading Lua"" };
  for (int i = 0; i < 2; i++) { FILE *f = fopen(path, ""a""); if (f) { fprintf(f, ""%s\n"", lines[i]); fclose(f); } usleep(500000); }
  sleep(stay ? atoi(stay) : 4);
  return 0;
}
";
        static readonly object Compile = new object();
        static string compiled;

        // The stand-in game executable, compiled once, copied over the fixture's ProjectZomboid64.exe.
        static void StandInGame(Fixture f)
        {
            lock (Compile)
                if (compiled == null)
                {
                    string dir = Path.Combine(Path.GetTempPath(), "ozl-standin-game-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "game.c"), GameSource);
                    using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-O2 -o ProjectZomboid64.exe game.c") { UseShellExecute = false, WorkingDirectory = dir }))
                    { gcc.WaitForExit(); Assert.Equal(0, gcc.ExitCode); }
                    compiled = Path.Combine(dir, "ProjectZomboid64.exe");
                }
            File.Copy(compiled, Path.Combine(f.Game, "ProjectZomboid64.exe"), true);
        }

        static string LauncherExe() { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "橙子启动器.exe"); }

        // A worker mode of the launcher, started as the program (mono 橙子启动器.exe <mode> …) with its own HOME.
        static int Worker(string home, params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + LauncherExe() + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(start)) { Assert.True(p.WaitForExit(120000)); return p.ExitCode; }
        }

        static Dictionary<string, object> Run(ModernController c, string action, Dictionary<string, object> payload) { return Fixture.Json(c.Execute(action, payload)); }

        static List<Dictionary<string, object>> Items(object list) { return ((System.Collections.IEnumerable)list).Cast<Dictionary<string, object>>().ToList(); }

        // Steam launch through the URL opener (OZL_URL_OPENER): a script that records the address and, like Steam, starts the game.
        static Dictionary<string, object> LaunchNormal(Fixture f, ModernController c, string log, bool startGame)
        {
            string opener = f.Write(Path.Combine(f.Root, "opener.sh"), "#!/bin/sh\necho \"$1\" >> '" + log + "'\n" + (startGame ? "case \"$1\" in steam://rungameid/108600) OZL_GAME_USER='" + f.User + "' OZL_GAME_SECONDS=3 '" + Path.Combine(f.Game, "ProjectZomboid64.exe") + "' >/dev/null 2>&1 & ;; esac\n" : ""));
            using (var chmod = Process.Start("chmod", "+x \"" + opener + "\"")) chmod.WaitForExit();
            string previous = Environment.GetEnvironmentVariable("OZL_URL_OPENER");
            Environment.SetEnvironmentVariable("OZL_URL_OPENER", opener);
            try
            {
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
                Thread.Sleep(1500);
                Assert.Single(Process.GetProcessesByName("ProjectZomboid64").Where(p => p.MainModule.FileName == Path.Combine(f.Game, "ProjectZomboid64.exe")));
            }
        }

        [Fact]
        public void ProfileRecoverRestoresTheModsAndRemovesTheRequest()
        {
            using (var f = new Fixture())
            {
                string mods = f.Write(Path.Combine(f.User, "mods", "default.txt"), "VERSION = 1,\n\nmods\n{\n}\n"), original = File.ReadAllText(mods);
                var c = new ModernController(f.Game, f.User, f.Data, false);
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
            var start = new ProcessStartInfo(Path.Combine(f.Game, "ProjectZomboid64.exe")) { UseShellExecute = false, WorkingDirectory = f.Game };
            start.EnvironmentVariables["OZL_GAME_USER"] = user; start.EnvironmentVariables["OZL_GAME_SECONDS"] = seconds.ToString();
            return Process.Start(start);
        }

        [Fact]
        public void ProfileLaunchStartsTheGameAndTheWatchersRestoreAndRecordAfterItExits()
        {
            using (var f = new Fixture())
            {
                StandInGame(f);
                string home = Path.Combine(f.Root, "home"), user = Path.Combine(home, "Zomboid"), data = Path.Combine(home, ".local", "share", "SYRONEXManager");
                string mods = f.Write(Path.Combine(user, "mods", "default.txt"), "VERSION = 1,\n\nmods\n{\n}\n");
                f.Write(Path.Combine(user, "Saves", "Sandbox", "S1", "map_t.bin"), "x");
                Directory.CreateDirectory(data);
                string original = File.ReadAllText(mods), request = Path.Combine(user, "Lua", "OrangeLauncherSession.request.txt");
                Environment.SetEnvironmentVariable("OZL_GAME_USER", user); Environment.SetEnvironmentVariable("OZL_GAME_SECONDS", "5");
                Dictionary<string, object> outcome;
                var c = new ModernController(f.Game, user, data, false);
                try
                {
                    string id = (string)Run(c, "startupBegin", Fixture.P("targetKind", "save", "targetId", "Sandbox/S1"))["startupId"];
                    Run(c, "launchPreflight", Fixture.P("targetKind", "save", "startupId", id, "targetId", "Sandbox/S1"));
                    outcome = Run(c, "profileLaunch", Fixture.P("startupId", id, "kind", "save", "id", "Sandbox/S1"));
                }
                finally { Environment.SetEnvironmentVariable("OZL_GAME_USER", null); Environment.SetEnvironmentVariable("OZL_GAME_SECONDS", null); }
                Assert.Equal("游戏启动请求已发送", outcome["stage"]);
                var e = new Engine(f.Game, user, data, false);
                var record = Fixture.Json(new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(LaunchProfiles.Journal(e))));
                Assert.True(File.Exists(request));
                using (var game = Process.GetProcessById((int)record["Pid"])) Assert.Equal(Path.Combine(f.Game, "ProjectZomboid64.exe"), game.MainModule.FileName);
                // The test host is not the launcher program, so the product could not start its workers here (as on Windows);
                // they run as the program does them.
                string nonce = Guid.NewGuid().ToString("N");
                SaveBackups.SaveSettings(e, Path.Combine(f.Root, "backups"), 10, true);
                LauncherNativeState.Write(Path.Combine(data, "playtime", "launch-" + nonce + ".json"), new PlaytimeRequest { game = f.Game, user = user, data = data, nonce = nonce, backupIdentity = SaveBackups.ExitIdentity(e), created = DateTime.UtcNow.AddSeconds(-10).Ticks });
                var playtime = Task.Run(() => Worker(home, "--playtime-watch", data, nonce));
                Assert.Equal(0, Worker(home, "--session-watch", LaunchProfiles.Key(e), (string)record["Nonce"]));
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
                    first.Kill(); first.WaitForExit();
                    using (var second = StartGame(f, f.User, 30))
                    {
                        Thread.Sleep(500);
                        var stale = Run(c, "forceCloseGame", Fixture.P("confirmed", true, "stamp", preview["stamp"]));
                        Assert.Equal(new object[] { 0, 1 }, new[] { stale["closed"], stale["failed"] });
                        Assert.False(second.HasExited);
                        var current = Run(c, "gameProcesses", Fixture.P());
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
                string name = "S" + Guid.NewGuid().ToString("N"), id = "Sandbox/" + name, save = Path.Combine(f.User, "Saves", "Sandbox", name);
                f.Write(Path.Combine(save, "map_t.bin"), "x");
                string trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash");
                var c = new ModernController(f.Game, f.User, f.Data, true, null, null, null, FreedesktopTrash.Move);
                try
                {
                    string stamp = (string)Run(c, "saveDeletePreview", Fixture.P("id", id))["stamp"];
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
                Assert.Equal(text.Length, console["bytesRead"]);
                Run(c, "logAnalysisLocal", Fixture.P());
                Dictionary<string, object> status = null;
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
                f.Write(Path.Combine(f.User, "console.txt"), "previous session\n");
                var stages = new List<string>();
                var launch = new GameStartupLaunch { SessionId = Guid.NewGuid().ToString("N"), GamePath = f.Game, UserPath = f.User, DataPath = f.Data, TargetKind = "normal", StartedUtc = DateTime.UtcNow };
                var monitor = new GameStartupMonitor(launch, s => { lock (stages) stages.Add(s.Stage + "|" + s.Message); });
                try
                {
                    monitor.Start(); monitor.Submitted();
                    using (var game = StartGame(f, f.User, 2)) game.WaitForExit();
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
                string current = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "dist", "OrangeZomboidLauncher", "current");
                Assert.True(File.Exists(Path.Combine(current, "橙子启动器.exe")), "run build/dist.sh first (the README's command does)");
                string home = Path.Combine(f.Root, "home"), user = Path.Combine(home, "Zomboid");
                f.Write(Path.Combine(home, ".local", "share", "SYRONEXManager", "game-path.txt"), f.Game);
                f.Write(Path.Combine(user, "console.txt"), "LOG  : General      f:0> Loading Scripts\n");
                f.Write(Path.Combine(user, "Saves", "Sandbox", "S1", "map_t.bin"), "x");
                StandInGame(f);
                string log = Path.Combine(f.Root, "opened.txt"), opener = f.Write(Path.Combine(f.Root, "opener.sh"), "#!/bin/sh\necho \"$1\" >> '" + log + "'\nOZL_GAME_USER='" + user + "' OZL_GAME_SECONDS=3 '" + Path.Combine(f.Game, "ProjectZomboid64.exe") + "' >/dev/null 2>&1 &\n");
                using (var chmod = Process.Start("chmod", "+x \"" + opener + "\"")) chmod.WaitForExit();
                string messages = f.Write(Path.Combine(f.Root, "messages.jsonl"), string.Join("\n",
                    "{\"id\":\"m\",\"action\":\"memoryGet\",\"payload\":{},\"protocol\":1}",
                    "{\"id\":\"d\",\"action\":\"gameDiagnostics\",\"payload\":{},\"protocol\":1}",
                    "{\"id\":\"s\",\"action\":\"saveDeletePreview\",\"payload\":{\"id\":\"Sandbox/S1\"},\"protocol\":1}",
                    "{\"id\":\"b\",\"action\":\"startupBegin\",\"payload\":{\"targetKind\":\"normal\",\"targetId\":\"\"},\"protocol\":1}",
                    "{\"id\":\"p\",\"action\":\"launchPreflight\",\"payload\":{\"targetKind\":\"normal\",\"startupId\":\"{{b.startupId}}\"},\"protocol\":1}",
                    "{\"id\":\"l\",\"action\":\"launch\",\"payload\":{\"startupId\":\"{{b.startupId}}\"},\"protocol\":1}"));
                var start = new ProcessStartInfo("mono", "橙子启动器.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = current };
                start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["OZL_WEBVIEW_MESSAGES"] = messages; start.EnvironmentVariables["OZL_WEBVIEW_CLOSE"] = "1"; start.EnvironmentVariables["OZL_URL_OPENER"] = opener;
                List<Dictionary<string, object>> replies;
                using (var p = Process.Start(start))
                {
                    var error = p.StandardError.ReadToEndAsync();
                    string output = p.StandardOutput.ReadToEnd();
                    Assert.True(p.WaitForExit(120000) && p.ExitCode == 0, error.Result);
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    replies = output.Split('\n').Where(l => l.StartsWith("{")).Select(l => js.Deserialize<Dictionary<string, object>>(l)).Where(r => r.ContainsKey("ok")).ToList();
                }
                Func<string, Dictionary<string, object>> value = id => { var r = replies.Single(x => Equals(x["id"], id)); Assert.True(Equals(r["ok"], true), id + ": " + (r.ContainsKey("error") ? r["error"] : "")); return (Dictionary<string, object>)r["value"]; };
                Assert.Equal(16, value("m")["value"]);
                Assert.Equal("read", Items(value("d")["sources"]).Single(x => Equals(x["id"], "console"))["status"]);
                Assert.StartsWith("saveDelete:", (string)value("s")["stamp"]);
                // The launch from the page: Steam asked through the opener, the game started, and the launcher's play-time worker
                // (started from its BackgroundWorkers copy) records the session.
                Assert.Equal("游戏启动请求已发送", value("l")["stage"]);
                Assert.Equal("steam://rungameid/108600", File.ReadAllText(log).Trim());
                string time = Path.Combine(home, ".local", "share", "SYRONEXManager", "playtime", "time.json");
                for (var until = DateTime.UtcNow.AddSeconds(60); !File.Exists(time) && DateTime.UtcNow < until; ) Thread.Sleep(250);
                Assert.True(File.Exists(time), "play-time worker recorded nothing");
            }
        }
    }
}
