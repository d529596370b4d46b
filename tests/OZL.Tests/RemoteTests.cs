using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace SYRONEX.Tests
{
    // Jobs that call internet servers, run against the stand-in of stubs/remote on a free loopback port; OZL_REMOTE points the
    // code's real addresses at it (in this process only for the feedback host, which no other test uploads to).
    public class RemoteTests
    {
        /// <summary>
        /// Walks up from the test binaries until the folder holding OZL.slnx is found. It throws if
        /// no parent has it, so the tests must run from inside the repository.
        /// </summary>
        static string Repository()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "OZL.slnx"))) return d.FullName;
            throw new DirectoryNotFoundException("OZL.slnx");
        }
        static readonly Lazy<string> Built = new Lazy<string>(() =>
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoteStandIn.exe");
            using (var p = Process.Start(new ProcessStartInfo("mcs", "-nologo -out:\"" + exe + "\" -r:System.IO.Compression -r:System.Web.Extensions \"" + Path.Combine(Repository(), "stubs", "remote", "RemoteStandIn.cs") + "\"") { UseShellExecute = false }))
                Assert.True(p.WaitForExit(120000) && p.ExitCode == 0, "mcs could not build the stand-in");
            return exe;
        });

        // The stand-in process; its first line is the OZL_REMOTE value for its port, then one line per request.
        internal sealed class StandIn : IDisposable
        {
            readonly Process process; public readonly List<string> Lines = new List<string>(); public readonly string Store;
            public StandIn(string store)
            {
                Store = store;
                // The port argument is 0 and the real address arrives as the first output line, so
                // the tests never hard-code a port. Requests are recorded under the given store
                // folder.
                process = Process.Start(new ProcessStartInfo("mono", "\"" + Built.Value + "\" \"" + Path.Combine(Repository(), "stubs", "remote") + "\" 0 \"" + store + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                new Thread(() => { string line; while ((line = process.StandardOutput.ReadLine()) != null) lock (Lines) { Lines.Add(line); Monitor.PulseAll(Lines); } }) { IsBackground = true }.Start();
                // Waits in a loop because a pulse does not guarantee a line was added. Each wait
                // gets 30 s before the start is declared failed.
                lock (Lines) while (Lines.Count == 0) Assert.True(Monitor.Wait(Lines, 30000), "stand-in did not start");
                Assert.StartsWith("OZL_REMOTE=", Lines[0]);
            }
            public string Remote(params string[] hosts) { return string.Join(";", Lines[0].Substring(11).Split(';').Where(r => hosts.Length == 0 || hosts.Any(h => r.StartsWith("https://" + h + "/")))); }
            public string[] Requests() { lock (Lines) return Lines.Skip(1).ToArray(); }
            /// <summary>
            /// Kill throws InvalidOperationException when the process has already exited. That case
            /// is ignored so Dispose still releases the handle.
            /// </summary>
            public void Dispose() { try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { } process.Dispose(); }
        }

        [Fact]
        public void FeedbackSendUploadsThePreviewAndKeepsTheStandInsReceipt()
        {
            // OZL_REMOTE is process-wide, so the old value is kept here and restored in the
            // finally block.
            string saved = Environment.GetEnvironmentVariable(RemoteAddress.Setting);
            using (var f = new Fixture())
            using (var c = new ModernController(f.Game, f.User, f.Data, false))
            {
                string token;
                using (var server = new StandIn(Path.Combine(f.Root, "remote")))
                {
                    // Only the feedback host is redirected, so the other tests in this process
                    // keep their own addresses.
                    Environment.SetEnvironmentVariable(RemoteAddress.Setting, server.Remote("launcher.example"));
                    try
                    {
                        var preview = Fixture.Json(c.Execute("feedbackPreview", Fixture.P("description", "启动后黑屏\nChatMessage 私聊内容", "gameLog", false, "launcherLog", false, "system", false)));
                        token = (string)preview["token"];
                        // An unconfirmed send is refused before the token is even used.
                        Assert.Contains("勾选同意", Assert.Throws<InvalidOperationException>(() => c.Execute("feedbackSend", Fixture.P("token", token, "confirmed", false))).Message);
                        Assert.Contains("预览已失效", Assert.Throws<InvalidOperationException>(() => c.Execute("feedbackSend", Fixture.P("token", new string('0', 32), "confirmed", true))).Message);
                        var receipt = Fixture.Json(c.Execute("feedbackSend", Fixture.P("token", token, "confirmed", true)));
                        // The receipt's id is the request id the preview showed.
                        Assert.Equal(new object[] { preview["requestId"], "received" }, new[] { receipt["id"], receipt["status"] });
                        // The stand-in holds exactly what the preview showed, chat lines hidden.
                        var upload = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(server.Store, "feedback", receipt["id"] + ".json")));
                        string sent = (string)upload["description"];
                        Assert.Equal(new object[] { preview["description"], preview["requestId"] }, new[] { sent, upload["requestId"] });
                        Assert.Contains("[聊天内容已隐藏]", sent); Assert.DoesNotContain("私聊内容", sent);
                        // feedbackStatus lists this receipt first.
                        Assert.Equal(receipt["id"], ((IDictionary)((IList)Fixture.Json(c.Execute("feedbackStatus", Fixture.P()))["receipts"])[0])["id"]);
                    }
                    finally { Environment.SetEnvironmentVariable(RemoteAddress.Setting, saved); }
                }
                // With the server gone: the sent preview answers its kept receipt without uploading again; a new one fails and records nothing.
                Assert.Equal("received", Fixture.Json(c.Execute("feedbackSend", Fixture.P("token", token, "confirmed", true)))["status"]);
                token = (string)Fixture.Json(c.Execute("feedbackPreview", Fixture.P("description", "再次反馈", "gameLog", false, "launcherLog", false, "system", false)))["token"];
                Assert.Contains("反馈发送未完成", Assert.Throws<IOException>(() => c.Execute("feedbackSend", Fixture.P("token", token, "confirmed", true))).Message);
                Assert.Single((IList)Fixture.Json(c.Execute("feedbackStatus", Fixture.P()))["receipts"]);
            }
        }

        // The launcher as users start it (build/dist.sh's distribution under Mono, page messages from the WebView2 stand-in's file),
        // with OZL_REMOTE set for it alone; the replies come back in order of the messages.
        static List<Dictionary<string, object>> Start(Fixture f, string remote, params string[] messages)
        {
            // The distributed exe must exist beforehand; the test does not build it.
            string exe = Path.Combine(Repository(), "dist", "OrangeZomboidLauncher", "current", "橙子启动器.exe");
            Assert.True(File.Exists(exe), "run build/dist.sh first (the README's command does)");
            string home = Path.Combine(f.Root, "home");
            f.Write(Path.Combine(home, ".local", "share", "SYRONEXManager", "game-path.txt"), f.Game);
            // Each message becomes one JSON line with id "m0", "m1", … and protocol 1. Those ids
            // pair the replies with the messages.
            string file = f.Write(Path.Combine(f.Root, "messages.jsonl"), string.Join("\n", messages.Select((m, i) => "{\"id\":\"m" + i + "\"," + m + ",\"protocol\":1}")));
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            // HOME points into the fixture, so game-path.txt and anything else the launcher keeps
            // under ~/.local/share stay inside the test folder.
            start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["OZL_WEBVIEW_MESSAGES"] = file; start.EnvironmentVariables["OZL_WEBVIEW_CLOSE"] = "1";
            start.EnvironmentVariables[RemoteAddress.Setting] = remote;
            using (var p = Process.Start(start))
            {
                // stderr is drained asynchronously while stdout is read to the end. If either pipe
                // fills, the launcher cannot block on it.
                var error = p.StandardError.ReadToEndAsync(); string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000), "launcher did not close"); Assert.True(p.ExitCode == 0, "exit " + p.ExitCode + ": " + error.Result);
                // Raises JavaScriptSerializer's default length limit so a long reply line still
                // parses.
                var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // Only lines starting with "{" count as replies; other output is ignored.
                var replies = output.Split('\n').Where(l => l.StartsWith("{")).Select(l => js.Deserialize<Dictionary<string, object>>(l)).ToList();
                // Replies are matched by id, not by output order. Single fails if a message got no
                // reply or got two.
                return messages.Select((m, i) => replies.Single(r => Equals(r["id"], "m" + i))).ToList();
            }
        }

        [Fact]
        public void ProgramStartRunsTheRecommendationFeedbackAndDlssJobsAgainstTheStandIn()
        {
            using (var f = new Fixture())
            using (var server = new StandIn(Path.Combine(f.Root, "remote")))
            {
                var r = Start(f, server.Remote(),
                    "\"action\":\"recommendedServers\",\"payload\":{\"refresh\":true,\"requestId\":\"q1\"}",
                    "\"action\":\"recommendedQuery\",\"payload\":{\"id\":\"standin\"}",
                    "\"action\":\"feedbackPreview\",\"payload\":{\"description\":\"启动后黑屏\",\"gameLog\":false,\"launcherLog\":false,\"system\":false}",
                    "\"action\":\"feedbackSend\",\"payload\":{\"token\":\"" + new string('a', 32) + "\",\"confirmed\":true}",
                    "\"action\":\"dlss\",\"payload\":{\"confirmed\":true,\"operation\":\"enable\"}",
                    "\"action\":\"dlss\",\"payload\":{\"confirmed\":true,\"operation\":\"disable\"}");
                // Asserts the reply succeeded and shows its error text if not, then returns the
                // value.
                Func<int, Dictionary<string, object>> value = i => { Assert.True(Equals(r[i]["ok"], true), Convert.ToString(r[i].ContainsKey("error") ? r[i]["error"] : null)); return (Dictionary<string, object>)r[i]["value"]; };
                var list = value(0); var row = (IDictionary)((IList)list["servers"])[0];
                Assert.Equal(new object[] { false, "", "standin", "橙子替身服" }, new[] { list["cached"], list["warning"], row["id"], row["name"] });
                Assert.True(File.Exists(Path.Combine(f.Root, "home", ".local", "share", "SYRONEXManager", "recommended-servers.json")));
                var live = value(1);
                Assert.Equal(new object[] { "online", "橙子替身服", 3, 32, "42.12", "本机替身服务器，回答公开查询。", "server" },
                    new[] { live["status"], live["name"], live["players"], live["maxPlayers"], live["version"], live["description"], live["descriptionSource"] });
                // Only checked for success; the send below does not use its token.
                value(2);
                Assert.Contains("预览已失效", (string)r[3]["error"]);
                // The stand-in's DLSS5-Feeder archive is fetched, then refused: the code pins the author's SHA256 of the real one.
                Assert.Contains("下载 SHA256 与作者发布值不符：feeder.zip", (string)r[4]["error"]);
                // Request lines read "METHOD path status".
                Assert.Contains("GET /github.com/jlrouzies-fr/DLSS5-Feeder/releases/download/v1.18.0-beta.1/DLSS5-Feeder-1.18.0-beta.1.zip 200", server.Requests());
                // The refused download leaves the game folder with only its two original files.
                Assert.Equal(new[] { "ProjectZomboid64.exe", "ProjectZomboid64.json" }, Directory.GetFileSystemEntries(f.Game).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                // Disabling with no deployment record answers with a message, not an error.
                Assert.Contains("没有本工具管理的 DLSS 部署记录", (string)value(5)["message"]);
                // The send was refused, so the feedback host never received a request.
                Assert.DoesNotContain(server.Requests(), l => l.Contains("launcher.example"));
            }
        }
    }
}
