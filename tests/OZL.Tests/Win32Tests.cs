using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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

        static void WaitGone(int pid)
        {
            for (int i = 0; i < 200; i++) { try { using (var p = Process.GetProcessById(pid)) if (p.HasExited) return; } catch (ArgumentException) { return; } Thread.Sleep(100); }
        }

        [Fact]
        public void LaunchOpensSteamThroughTheOpenerAndStagesTheRequest()
        {
            using (var f = new Fixture())
            {
                StandInGame(f);
                string log = Path.Combine(f.Root, "opened.txt"), opener = f.Write(Path.Combine(f.Root, "opener.sh"),
                    "#!/bin/sh\necho \"$1\" >> '" + log + "'\ncase \"$1\" in steam://rungameid/108600) OZL_GAME_USER='" + f.User + "' OZL_GAME_SECONDS=3 '" + Path.Combine(f.Game, "ProjectZomboid64.exe") + "' >/dev/null 2>&1 & ;; esac\n");
                using (var chmod = Process.Start("chmod", "+x \"" + opener + "\"")) chmod.WaitForExit();
                string previous = Environment.GetEnvironmentVariable("OZL_URL_OPENER");
                Environment.SetEnvironmentVariable("OZL_URL_OPENER", opener);
                try
                {
                    var c = new ModernController(f.Game, f.User, f.Data, false);
                    string id = (string)Run(c, "startupBegin", Fixture.P("targetKind", "normal", "targetId", ""))["startupId"];
                    Run(c, "launchPreflight", Fixture.P("targetKind", "normal", "startupId", id));
                    var outcome = Run(c, "launch", Fixture.P("startupId", id));
                    Assert.Equal("游戏启动请求已发送", outcome["stage"]);
                    Assert.Equal("steam://rungameid/108600", File.ReadAllText(log).Trim());
                    Assert.True(File.Exists(Path.Combine(f.User, "Lua", "OrangeLauncherSession.request.txt")));
                    Assert.True(File.Exists(Path.Combine(f.Data, "launch-sessions", LaunchProfiles.Key(new Engine(f.Game, f.User, f.Data, false)) + ".json")));
                }
                finally { Environment.SetEnvironmentVariable("OZL_URL_OPENER", previous); }
            }
        }
    }
}
