using System;
using System.Collections;
using System.IO;
using Xunit;

namespace SYRONEX.Tests
{
    /// <summary>
    /// Each test runs against a fresh Fixture and controller, so journals and stored files never
    /// carry over between tests.
    /// </summary>
    public class ShellTests
    {
        [Fact]
        public void ThemeJobStoresTheChoiceAndJournalsTheTask()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                var reply = Fixture.Json(c.Execute("theme", Fixture.P("value", "light")));
                Assert.Equal("light", reply["value"]);
                Assert.True(LauncherTheme.Load(f.Data).Light);
                // A value outside the allowed set is refused, yet it still leaves a task entry in
                // the journal.
                Assert.Throws<Exception>(() => c.Execute("theme", Fixture.P("value", "blue")));
                var tasks = (ArrayList)Fixture.Json(c.Execute("taskGet", Fixture.P()))["tasks"];
                // The journal lists the newest task first: the refused "blue" run, then the
                // earlier "light" run.
                Assert.Equal(new[] { "failed", "completed" }, new[] { (string)((IDictionary)tasks[0])["status"], (string)((IDictionary)tasks[1])["status"] });
                Assert.Contains("\"action\":\"theme\"", File.ReadAllText(Path.Combine(f.Data, "diagnostics", "tasks.json")));
            }
        }

        [Fact]
        public void PendingJournalsBlockMutations()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                // Each pending journal blocks mutations on its own. The Buddy one is removed
                // before the play-profile one is written, so the second refusal can only come from
                // the play-profile journal.
                string buddy = f.Write(Path.Combine(f.Data, "buddy-takeover", "pending.json"), "{}");
                var ex = Assert.Throws<InvalidOperationException>(() => c.Execute("modProfileActivate", Fixture.P("id", "x", "stamp", "y", "confirmed", true)));
                Assert.Contains("Buddy", ex.Message);
                File.Delete(buddy);
                f.Write(Path.Combine(f.Data, "play-profiles", "apply", "pending.json"), "{}");
                Assert.Contains("游玩配置应用尚未恢复", Assert.Throws<Exception>(() => c.Execute("theme", Fixture.P("value", "dark"))).Message);
            }
        }

        [Fact]
        public void LinkedDataFolderAndBadPayloadsAreRefused()
        {
            using (var f = new Fixture())
            {
                string link = Path.Combine(f.Root, "linked-data");
                // This needs a Unix host with ln. A data folder reached through a symlink is
                // refused when the controller is built, not on first use.
                System.Diagnostics.Process.Start("ln", "-s \"" + f.Data + "\" \"" + link + "\"").WaitForExit();
                Assert.Contains("重解析点", Assert.Throws<IOException>(() => new ModernController(f.Game, f.User, link, true)).Message);
                using (var c = f.Controller())
                {
                    // A parameter that the cache kind does not take is rejected outright rather
                    // than ignored.
                    Assert.Contains("无关参数", Assert.Throws<Exception>(() => c.Execute("maintenance", Fixture.P("kind", "cache", "confirmed", true, "path", "/"))).Message);
                    Assert.Contains("未找到游戏", Assert.Throws<Exception>(() => c.Execute("setGame", Fixture.P("path", f.User))).Message);
                }
            }
        }
    }
}
