using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SYRONEX.Tests
{
    /// <summary>
    /// Each test builds its own Fixture and Controller inside using blocks, so files and state
    /// written by one test never reach another.
    /// </summary>
    public class BaseTests
    {
        // javac output of: package zombie.core; final class Core { private static final GameVersion gameVersion = new GameVersion(41, 78, ""); }
        const string CoreClass41 = "yv66vgAAAD0AGQoAAgADBwAEDAAFAAYBABBqYXZhL2xhbmcvT2JqZWN0AQAGPGluaXQ+AQADKClWBwAIAQAXem9tYmllL2NvcmUvR2FtZVZlcnNpb24IAAoBAAAKAAcADAwABQANAQAXKElJTGphdmEvbGFuZy9TdHJpbmc7KVYJAA8AEAcAEQwAEgATAQAQem9tYmllL2NvcmUvQ29yZQEAC2dhbWVWZXJzaW9uAQAZTHpvbWJpZS9jb3JlL0dhbWVWZXJzaW9uOwEABENvZGUBAA9MaW5lTnVtYmVyVGFibGUBAAg8Y2xpbml0PgEAClNvdXJjZUZpbGUBAAlDb3JlLmphdmEAMQAPAAIAAAABABoAEgATAAAAAgABAAUABgABABQAAAAdAAEAAQAAAAUqtwABsQAAAAEAFQAAAAYAAQAAAAIACAAWAAYAAQAUAAAAKQAFAAAAAAARuwAHWRApEE4SCbcAC7MADrEAAAABABUAAAAGAAEAAAACAAEAFwAAAAIAGA==";

        [Fact]
        public void StatusJobReportsTheGameFolderAndItsExactVersion()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                // The class must sit under zombie/core in the game folder for status to find a
                // version. The expected 41.78 comes from the GameVersion(41, 78, "") in the
                // embedded class.
                string core = Path.Combine(f.Game, "zombie", "core", "Core.class");
                Directory.CreateDirectory(Path.GetDirectoryName(core));
                File.WriteAllBytes(core, Convert.FromBase64String(CoreClass41));
                var status = Fixture.Json(c.Execute("status", Fixture.P()));
                Assert.Equal(f.Game, status["game"]);
                Assert.Equal(true, status["exe"]);
                Assert.Equal(false, status["client"]);
                var version = (IDictionary)status["gameVersion"];
                Assert.Equal("41.78", version["value"]);
                Assert.Equal("projectzomboid.jar", version["source"]);
                // The fixture has no detected graphics card, so the hardware block reports the
                // not-detected text rather than leaving the field empty.
                Assert.Equal("未检测", ((IDictionary)status["hardware"])["gpu"]);
            }
        }

        [Fact]
        public void StatusCardCarriesItsSourceEvidenceAndTheInstalledModVersion()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                // The workshop tree is resolved two levels above the game folder, under
                // workshop/content/108600. The card's local version 3.0 is read from this
                // mod.info.
                f.Write(Path.GetFullPath(Path.Combine(f.Game, "..", "..", "workshop", "content", "108600", "3810637496", "mods", "LaoYuTranslationJava", "mod.info")), "name=Chinese\nid=LaoYuTranslationJava\nmodversion=3.0\n");
                // Listing the mod in default.txt is what makes the card report that it takes
                // effect on the next launch.
                f.Write(Path.Combine(f.User, "mods", "default.txt"), "VERSION = 1,\nmods\n{\n    mod = LaoYuTranslationJava,\n}\n");
                // The receipt's hash is deliberately not the current source's hash. The card must
                // therefore report the source as changed and ask for a reapply.
                f.Write(Path.Combine(f.Data, "component-receipts", "chinese.json"), "{\"hash\":\"recorded-before\",\"appliedUtc\":\"2026-01-01T00:00:00Z\"}");
                var card = ((ArrayList)Fixture.Json(c.Execute("status", Fixture.P()))["items"]).Cast<IDictionary>().Single(i => (string)i["id"] == "chinese");
                Assert.Equal("3.0", card["localVersion"]);
                Assert.Equal("changed", card["sourceState"]);
                Assert.Equal(true, card["needsReapply"]);
                Assert.Equal("下次启动启用", card["runtimeState"]);
            }
        }

        [Fact]
        public void HelpJobShipsThePlayProfileGuide()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                var help = Fixture.Json(c.Execute("help", Fixture.P()));
                Assert.Contains("# 游玩配置、存档与服务器", (string)help["help"]);
                // The guide text must be shipped inline, not as a pointer to a separate document.
                Assert.DoesNotContain("见软件旁的使用说明", (string)help["help"]);
                // The player guide names this install's own launch config path, so it is built per
                // game folder.
                Assert.Contains(Path.Combine(f.Game, "ProjectZomboid64.json"), (string)help["playerGuide"]);
            }
        }

        [Fact]
        public void MemoryJobsReadAndSaveTheHeapWithinTheMaximum()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string config = Path.Combine(f.Game, "ProjectZomboid64.json");
                var memory = Fixture.Json(c.Execute("memoryGet", Fixture.P()));
                // The fixture's launch config starts at a 16 GiB heap.
                Assert.Equal(16, memory["value"]);
                int maximum = (int)memory["maximum"];
                string stamp = (string)memory["stamp"];
                Assert.Contains("1–" + maximum + " GiB", Assert.Throws<InvalidOperationException>(() => c.Execute("memorySave", Fixture.P("stamp", stamp, "value", maximum + 1))).Message);
                Assert.Contains("-Xmx16g", File.ReadAllText(config));
                // A valid save sets the initial and maximum heap together, so 1 GiB gives both
                // -Xms1g and -Xmx1g.
                Assert.Contains("1 GiB", (string)Fixture.Json(c.Execute("memorySave", Fixture.P("stamp", stamp, "value", 1)))["message"]);
                Assert.Contains("\"-Xms1g\",\"-Xmx1g\"", File.ReadAllText(config));
                // The stamp from the first read is consumed by the save. Reusing it is refused and
                // asks for the memory to be read again.
                Assert.Contains("重新读取内存", Assert.Throws<Exception>(() => c.Execute("memorySave", Fixture.P("stamp", stamp, "value", 1))).Message);
            }
        }

        [Fact]
        public void HeapRulesCoverWindowsBranchesAndKeepTheRestOfTheFile()
        {
            // Expected maxima: (12, 10) gives 8, (8, 6) gives 4, (64, 6) gives 48 and (4, 2) gives
            // 1 GiB. The first is reused below as the cap of 8.
            Func<LauncherMemoryInfo> eight = () => LauncherMaintenance.CalculateMemoryInfo(12, 10);
            Assert.Equal(new[] { 8, 4, 48, 1 }, new[] { eight().MaximumHeapGiB, LauncherMaintenance.CalculateMemoryInfo(8, 6).MaximumHeapGiB, LauncherMaintenance.CalculateMemoryInfo(64, 6).MaximumHeapGiB, LauncherMaintenance.CalculateMemoryInfo(4, 2).MaximumHeapGiB });
            byte[] config = Encoding.UTF8.GetBytes("{ \"vmArgs\": [\"-Xms2g\", \"-Xmx3072m\"],\n  \"windows\": { \"x64\": { \"vmArgs\": [\"-Xmx3g\"] } } }");
            // -Xmx3072m and -Xmx3g both mean 3 GiB, so the top-level and windows.x64 values agree
            // and read as 3.
            Assert.Equal(3, LauncherMaintenance.ProfileHeapGiB(config));
            // Saving the value already present returns the same array instance, so the file does
            // not need rewriting.
            Assert.Same(config, LauncherMaintenance.PrepareProfileHeap(config, 3, eight));
            // Every -Xmx entry is rewritten, while -Xms2g, spacing and line breaks stay as they
            // were.
            Assert.Equal("{ \"vmArgs\": [\"-Xms2g\", \"-Xmx6g\"],\n  \"windows\": { \"x64\": { \"vmArgs\": [\"-Xmx6g\"] } } }", Encoding.UTF8.GetString(LauncherMaintenance.PrepareProfileHeap(config, 6, eight)));
            // 9 is above the cap of 8 from eight.
            Assert.Throws<InvalidOperationException>(() => LauncherMaintenance.PrepareProfileHeap(config, 9, eight));
            // Two branches that disagree (4 and 8) make the heap undecidable, which is a data
            // error.
            Assert.Throws<InvalidDataException>(() => LauncherMaintenance.ProfileHeapGiB(Encoding.UTF8.GetBytes("{\"vmArgs\":[\"-Xmx4g\"],\"windows\":{\"x64\":{\"vmArgs\":[\"-Xmx8g\"]}}}")));
            // -Xmn512m is not a heap maximum and must survive the rewrite.
            Assert.Equal("{\"vmArgs\":[\"-Xmn512m\",\"-Xmx2g\"]}", Encoding.UTF8.GetString(LauncherMaintenance.PrepareProfileHeap(Encoding.UTF8.GetBytes("{\"vmArgs\":[\"-Xmn512m\",\"-Xmx4g\"]}"), 2, eight)));
            // -Xmx text outside vmArgs makes a textual rewrite ambiguous, so the whole file is
            // refused.
            Assert.Throws<InvalidDataException>(() => LauncherMaintenance.PrepareProfileHeap(Encoding.UTF8.GetBytes("{\"vmArgs\":[\"-Xmx4g\"],\"note\":\"-Xmx8g\"}"), 2, eight));
            // A config with no -Xmx has no heap value, which is reported as null.
            Assert.Null(LauncherMaintenance.ProfileHeapGiB(Encoding.UTF8.GetBytes("{\"vmArgs\":[\"-Djava.awt.headless=true\"]}")));
        }

        [Fact]
        public void MaintenanceJobsClearChunkCachesThenWholeServers()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string server = Path.Combine(f.User, "Saves", "Multiplayer", "127.0.0.1_16261_abc");
                // These are the chunk-cache layouts: map_X_Y.bin, map/X/Y.bin and
                // chunkdata/chunkdata_X_Y.bin. Negative coordinates count too.
                string[] chunks = { "map_10_20.bin", Path.Combine("map", "10", "20.bin"), Path.Combine("chunkdata", "chunkdata_1_-2.bin") };
                // Player and vehicle databases, map_t.bin and non-.bin files must survive a cache
                // clear.
                string[] kept = { "players.db", "vehicles.db", "map_t.bin", "notes.txt", Path.Combine("map", "readme.txt") };
                foreach (string file in chunks) f.Write(Path.Combine(server, file), "chunk");
                foreach (string file in kept) f.Write(Path.Combine(server, file), "keep");
                // Single-player saves under Sandbox must not be touched by either job.
                string single = f.Write(Path.Combine(f.User, "Saves", "Sandbox", "world", "map_1_1.bin"), "single");
                Assert.Contains("明确确认", Assert.Throws<Exception>(() => c.Execute("maintenance", Fixture.P("kind", "cache", "confirmed", false))).Message);
                Assert.Contains("3 个", (string)Fixture.Json(c.Execute("maintenance", Fixture.P("kind", "cache", "confirmed", true)))["message"]);
                Assert.All(chunks, file => Assert.False(File.Exists(Path.Combine(server, file))));
                Assert.All(kept, file => Assert.True(File.Exists(Path.Combine(server, file))));
                string outside = f.Write(Path.Combine(f.Root, "outside", "players.db"), "other");
                Process.Start("ln", "-s \"" + Path.GetDirectoryName(outside) + "\" \"" + Path.Combine(server, "linked") + "\"").WaitForExit();
                Assert.Throws<IOException>(() => c.Execute("maintenance", Fixture.P("kind", "cacheAll", "confirmed", true)));
                Assert.True(File.Exists(Path.Combine(server, "players.db")));
                File.Delete(Path.Combine(server, "linked"));
                // With the link gone, the whole server folder is deleted and counted as one
                // server.
                Assert.Contains("1 个服务器", (string)Fixture.Json(c.Execute("maintenance", Fixture.P("kind", "cacheAll", "confirmed", true)))["message"]);
                Assert.False(Directory.Exists(server));
                Assert.True(File.Exists(single) && File.Exists(outside));
            }
        }

        [Fact]
        public void GameProcessJobsListTheClientAndRefuseAStaleClose()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string exe = Path.Combine(f.Game, "ProjectZomboid64.exe");
                // /bin/sleep copied under the client's exe name makes a real process the listing
                // recognises by path. It runs for 30 seconds.
                File.Copy("/bin/sleep", exe, true);
                using (var client = Process.Start(exe, "30"))
                {
                    try
                    {
                        var preview = Fixture.Json(c.Execute("gameProcesses", Fixture.P()));
                        var listed = (ArrayList)preview["processes"];
                        Assert.Single(listed);
                        Assert.Equal(client.Id, ((IDictionary)listed[0])["pid"]);
                        // The preview job is read-only and rejects a pid argument.
                        Assert.Contains("进程预览不接受", Assert.Throws<Exception>(() => c.Execute("gameProcesses", Fixture.P("pid", client.Id))).Message);
                        Assert.Contains("明确确认", Assert.Throws<InvalidOperationException>(() => c.Execute("forceCloseGame", Fixture.P("stamp", preview["stamp"], "confirmed", false))).Message);
                        Assert.Contains("已变化或过期", Assert.Throws<InvalidOperationException>(() => c.Execute("forceCloseGame", Fixture.P("stamp", "stale", "confirmed", true))).Message);
                        // Neither refused close may have touched the client.
                        Assert.False(client.HasExited);
                    }
                    finally { client.Kill(); }
                }
            }
        }

        [Fact]
        public void LaunchPreflightReportsAndBlocksOnAnUnfinishedWorkshopRebuild()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                var report = (LaunchPreflightReport)c.Execute("launchPreflight", Fixture.P("targetKind", "normal"));
                Assert.True(report.canLaunch, report.message);
                // Only the marker file's presence matters; its content is irrelevant.
                f.Write(Path.Combine(f.Data, "workshop-rebuild.pending"), "{}");
                report = (LaunchPreflightReport)c.Execute("launchPreflight", Fixture.P("targetKind", "normal"));
                Assert.False(report.canLaunch);
                Assert.Equal("工坊重新下载尚未完成，请先完成维护。", report.message);
            }
        }

        [Fact]
        public void LoadingScreenJobsSwitchAndUninstall()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                Assert.Equal(true, Fixture.Json(c.Execute("loadingOptions", Fixture.P()))["enabled"]);
                var off = Fixture.Json(c.Execute("loadingSetEnabled", Fixture.P("confirmed", true, "enabled", false)));
                Assert.Equal(false, ((IDictionary)off["result"])["enabled"]);
                Assert.Equal(false, Fixture.Json(c.Execute("loadingOptions", Fixture.P()))["enabled"]);
                // Uninstall is refused without confirmation before anything is removed.
                Assert.Contains("请确认", Assert.Throws<InvalidOperationException>(() => c.Execute("loadingUninstall", Fixture.P("confirmed", false))).Message);
                Assert.Equal("加载画面已卸载", Fixture.Json(c.Execute("loadingUninstall", Fixture.P("confirmed", true)))["message"]);
            }
        }

        [Fact]
        public void GameDiagnosticsJobReportsItsSources()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                f.Write(Path.Combine(f.User, "Logs", "2026-01-01_DebugLog.txt"), "LOG  : General     , 1> game started\n");
                var report = Fixture.Json(c.Execute("gameDiagnostics", Fixture.P()));
                // A DebugLog file under User/Logs appears as a numbered user log source.
                Assert.Contains(((ArrayList)report["sources"]).Cast<IDictionary>(), s => (string)s["id"] == "user-log-1");
                // The console source always comes first and is missing in the fixture.
                var console = (IDictionary)((ArrayList)report["sources"])[0];
                Assert.Equal("console", console["id"]);
                Assert.Equal("missing", console["status"]);
                Assert.Contains("OZL 游戏与启动器日志报告", (string)report["reportText"]);
            }
        }

        [Fact]
        public void FeedbackJobsPreviewOnlyTheChosenSections()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                var status = Fixture.Json(c.Execute("feedbackStatus", Fixture.P()));
                Assert.Equal(false, ((IDictionary)status["available"])["gameLog"]);
                var preview = Fixture.Json(c.Execute("feedbackPreview", Fixture.P("description", "启动后黑屏", "gameLog", false, "launcherLog", false, "system", true)));
                // Only the sections switched on are returned; the unchecked logs are left out
                // entirely.
                Assert.Equal(new ArrayList { "system" }, preview["sections"]);
                Assert.Equal("未检测", ((IDictionary)preview["system"])["gpu"]);
                // A whitespace-only description counts as empty and is refused.
                Assert.Contains("问题描述", Assert.Throws<InvalidOperationException>(() => c.Execute("feedbackPreview", Fixture.P("description", "  ", "gameLog", false, "launcherLog", false, "system", true))).Message);
            }
        }
    }
}
