using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace SYRONEX.Tests
{
    // The launcher as users start it: the signed portable distribution (build/dist.sh) under Mono, the page driven by the
    // WebView2 stand-in's message file.
    public class StartTests
    {
        static string Repository()
        {
            // Walks up from the test binaries to the folder holding OZL.slnx. Running the tests
            // outside the repository throws.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "OZL.slnx"))) return d.FullName;
            throw new DirectoryNotFoundException("OZL.slnx");
        }

        static List<Dictionary<string, object>> Start(Fixture f, params string[] messages)
        {
            string exe = Path.Combine(Repository(), "dist", "OrangeZomboidLauncher", "current", "橙子启动器.exe");
            // The distribution must be built before this test runs.
            Assert.True(File.Exists(exe), "run build/dist.sh first (the README's command does)");
            // HOME is redirected, so the launcher's data folder lands inside the fixture.
            // game-path.txt is written beforehand so the launcher starts with the fixture's game.
            string home = Path.Combine(f.Root, "home"), data = Path.Combine(home, ".local", "share", "SYRONEXManager");
            f.Write(Path.Combine(data, "game-path.txt"), f.Game);
            string file = f.Write(Path.Combine(f.Root, "messages.jsonl"), string.Join("\n", messages));
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["OZL_WEBVIEW_MESSAGES"] = file;
            start.EnvironmentVariables["OZL_WEBVIEW_CLOSE"] = "1";
            using (var p = Process.Start(start))
            {
                // stderr is drained asynchronously while stdout is read to the end, so neither
                // full pipe can stall the child.
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000), "launcher did not close");
                Assert.True(p.ExitCode == 0, "exit " + p.ExitCode + ": " + error.Result);
                var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // Only lines starting with "{" count as replies. Any other output from the
                // launcher is skipped.
                return output.Split('\n').Where(l => l.StartsWith("{")).Select(l => js.Deserialize<Dictionary<string, object>>(l)).ToList();
            }
        }

        [Fact]
        public void StartAnswersThePageAndRefusesBadMessages()
        {
            using (var f = new Fixture())
            {
                // The second and third messages are not usable page messages and are answered with
                // an empty id. The fourth carries no protocol field and is refused as
                // incompatible.
                var replies = Start(f,
                    "{\"id\":\"help\",\"action\":\"help\",\"payload\":{},\"protocol\":1}",
                    "\"\"",
                    "not json",
                    "{\"id\":\"x\",\"action\":\"help\",\"payload\":{}}");
                var help = replies.Single(r => Equals(r["id"], "help"));
                Assert.Equal(true, help["ok"]);
                Assert.Contains(f.Game, (string)((Dictionary<string, object>)help["value"])["playerGuide"]);
                Assert.Equal(2, replies.Count(r => Equals(r["id"], "") && Equals(r["ok"], false) && ((string)r["error"]).Contains("页面消息")));
                Assert.Contains("不兼容", (string)replies.Single(r => Equals(r["id"], "x"))["error"]);
            }
        }
    }
}
