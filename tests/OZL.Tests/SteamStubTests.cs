using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SYRONEX.Tests
{
    // The launcher's own Steam code against the Steam stand-in (stubs/steam): the library the game's steam_api64.dll maps to,
    // its steam.exe and registry values (stubs/steam/setup.sh) and its Web API server, all serving one folder (OZL_STEAM_DIR).
    sealed class SteamStandIn : IDisposable
    {
        /// <summary>
        /// The repository root is five levels above the test binaries.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(typeof(SteamStandIn).Assembly.Location), Repo = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", ".."));
        public readonly string Root, Dir, Workshop; Process web;
        public SteamStandIn(Fixture f)
        {
            Root = f.Root; Dir = Path.Combine(f.Root, "ozl-steam"); Workshop = Path.Combine(f.Root, "steamapps", "workshop", "content", "108600");
            // These variables are process-wide, so they reach the controller and every process it
            // starts. Dispose clears OZL_STEAM_DIR and OZL_REMOTE but leaves OZL_STEAM_BIN set.
            Environment.SetEnvironmentVariable("OZL_STEAM_BIN", Bin); Environment.SetEnvironmentVariable("OZL_STEAM_DIR", Dir);
            Run("sh", Path.Combine(Repo, "stubs", "steam", "setup.sh"), f.Root);
        }
        public static string Run(string program, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a path with spaces stays one argument.
            var start = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // A nonzero exit fails the test, and the message carries both streams.
            using (var p = Process.Start(start)) { string output = p.StandardOutput.ReadToEnd(), error = p.StandardError.ReadToEnd(); p.WaitForExit(); Assert.True(p.ExitCode == 0, program + ": " + error + output); return output; }
        }
        // items/<id>/item.json and the item's files under items/<id>/content.
        public void Item(ulong id, string json, params string[] files)
        {
            string folder = Path.Combine(Dir, "items", id.ToString());
            Directory.CreateDirectory(Path.Combine(folder, "content"));
            File.WriteAllText(Path.Combine(folder, "item.json"), json);
            // files alternates relative path and content, so its length must be even. Folders
            // along each path are created as needed.
            for (int i = 0; i < files.Length; i += 2) { string path = Path.Combine(folder, "content", files[i]); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, files[i + 1]); }
        }
        // The Web API stand-in on loopback, where OZL_REMOTE points the launcher's api.steampowered.com address.
        public void WebApi()
        {
            web = Process.Start(new ProcessStartInfo(Path.Combine(Bin, "ozl-steam-webapi")) { UseShellExecute = false, RedirectStandardOutput = true });
            Environment.SetEnvironmentVariable("OZL_REMOTE", "https://api.steampowered.com/=" + web.StandardOutput.ReadLine());
        }
        // The pid Steam's registry values name (the running steam.exe).
        public int SteamPid() { using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess")) return (int)key.GetValue("pid"); }
        public void Subscribe(params ulong[] ids) { File.WriteAllLines(Path.Combine(Dir, "subscriptions.txt"), ids.Select(id => id.ToString())); }
        public void Dispose()
        {
            // Until no process named steam is left (exited ones too), so the next test's Steam is the one process named steam.
            Run(Path.Combine(Root, "steam.exe"), "-shutdown");
            // Waits at most 200 × 50 ms = 10 s.
            for (int i = 0; i < 200 && Process.GetProcessesByName("steam").Length > 0; i++) System.Threading.Thread.Sleep(50);
            // OZL_REMOTE is only cleared when WebApi was started.
            if (web != null) { web.Kill(); web.WaitForExit(); web.Dispose(); Environment.SetEnvironmentVariable("OZL_REMOTE", null); }
            Environment.SetEnvironmentVariable("OZL_STEAM_DIR", null);
        }
    }

    public class SteamStubTests
    {
        /// <summary>
        /// Converts any field to a string, so ids compare the same whether they arrive as numbers
        /// or strings.
        /// </summary>
        static string S(object row, string key) { return Convert.ToString(Fixture.Json(row)[key]); }

        [Fact]
        public void WorkshopJobsServeTheStandInsItemsAndDownloadIntoTheLibrary()
        {
            using (var f = new Fixture())
            using (var s = new SteamStandIn(f))
            using (var c = f.Controller())
            {
                // Item 111 is newer than 222 (updated 1700000000 against 1600000000) and lists 222
                // as its child. Item 333 belongs to another app.
                s.Item(111, "{\"title\": \"Alpha 地图\", \"description\": \"长描述\", \"tags\": [\"Build 42\", \"Map\"], \"updated\": 1700000000, \"children\": [\"222\"], \"manifest\": \"5\", \"preview\": \"https://images.steamusercontent.com/ugc/1/a.jpg\"}", "mods/A/mod.info", "id=A");
                s.Item(222, "{\"title\": \"Beta\", \"updated\": 1600000000, \"manifest\": \"7\"}", "mods/B/mod.info", "id=B");
                s.Item(333, "{\"title\": \"Other game\", \"app\": 4000}");
                // Only 222 is subscribed, and it has not been downloaded yet, so it must report
                // installed = false.
                s.Subscribe(222);
                var connection = Fixture.Json(c.Execute("steamConnection", Fixture.P()));
                Assert.Equal(new object[] { true, "OZL" }, new[] { connection["steamRunning"], connection["persona"] });
                var subscribed = (IList)Fixture.Json(c.Execute("steamSubscriptions", Fixture.P()))["items"];
                Assert.Equal(new object[] { "222", "Beta", true, false }, new[] { S(subscribed[0], "id"), S(subscribed[0], "title"), Fixture.Json(subscribed[0])["subscribed"], Fixture.Json(subscribed[0])["installed"] });
                // Newest first; the search text matches title, description or tags; the other game's item is not listed.
                var page = Fixture.Json(c.Execute("steamSearch", Fixture.P("query", "", "page", 1)));
                // Newest first: 111 comes before 222 because of its larger updated value.
                Assert.Equal(new[] { "111", "222" }, ((IList)page["items"]).Cast<object>().Select(i => S(i, "id")));
                Assert.Equal(new object[] { 2, false }, new[] { page["total"], page["hasNext"] });
                // "map" matches only 111, through its "Map" tag, so tag matching ignores case.
                Assert.Equal(new[] { "111" }, ((IList)Fixture.Json(c.Execute("steamSearch", Fixture.P("query", "map", "page", 1)))["items"]).Cast<object>().Select(i => S(i, "id")));
                var detail = Fixture.Json(Fixture.Json(c.Execute("steamDetails", Fixture.P("id", "111")))["item"]);
                Assert.Equal(new object[] { "Alpha 地图", "长描述", "222", "https://images.steamusercontent.com/ugc/1/a.jpg" }, new[] { detail["title"], detail["description"], string.Join(",", ((IList)detail["children"]).Cast<string>()), detail["preview"] });
                // An item of another app is refused, and the message names App108600.
                Assert.Contains("App108600", Assert.Throws<Exception>(() => c.Execute("steamDetails", Fixture.P("id", "333"))).Message);
                // Download subscribes, copies the item's folder into the library's workshop folder and reports the install Steam confirmed.
                Assert.Equal("111", S(c.Execute("steamDownload", Fixture.P("id", "111", "confirmed", true)), "workshopId"));
                Assert.Equal("id=A", File.ReadAllText(Path.Combine(s.Workshop, "111", "mods", "A", "mod.info")));
                Assert.Contains("111", File.ReadAllLines(Path.Combine(s.Dir, "subscriptions.txt")));
                // Downloading an item already in the library succeeds and reports the existing
                // local files instead of failing.
                Assert.Contains("已存在的本地文件", S(c.Execute("steamDownload", Fixture.P("id", "111", "confirmed", true)), "message"));
            }
        }

        [Fact]
        public void ServerHallListsTheStandInsServers()
        {
            using (var f = new Fixture())
            using (var s = new SteamStandIn(f))
            using (var c = f.Controller())
            {
                // The third server belongs to app 4000 and must be left out. Beta has no
                // queryPort, players or password fields.
                File.WriteAllText(Path.Combine(s.Dir, "servers.json"), "[{\"name\": \"Alpha 服\", \"map\": \"Muldraugh\", \"description\": \"Muldraugh, KY\", \"ip\": \"127.0.0.2\", \"port\": 16261, \"queryPort\": 16262, \"players\": 3, \"maxPlayers\": 32, \"password\": true},"
                    + "{\"name\": \"Beta\", \"map\": \"Riverside\", \"ip\": \"127.0.0.3\", \"port\": 16261}, {\"name\": \"Other\", \"ip\": \"127.0.0.4\", \"port\": 1, \"app\": 4000}]");
                var batches = new List<object>();
                c.Event = (name, value) => { if (name == "hallBatch") batches.Add(value); };
                var rows = (IList)Fixture.Json(c.Execute("serverHall", Fixture.P("query", "", "requestId", "h1")))["servers"];
                // Row ids are "ip:port". The other app's server is absent.
                Assert.Equal(new[] { "127.0.0.2:16261", "127.0.0.3:16261" }, rows.Cast<object>().Select(r => S(r, "id")));
                Assert.Equal(new object[] { "Alpha 服", "Muldraugh", 16262, 3, 32, true }, new[] { "name", "map", "queryPort", "players", "maxPlayers", "password" }.Select(k => Fixture.Json(rows[0])[k]));
                Assert.NotEmpty(batches);
                // "river" matches Beta through its map, Riverside.
                Assert.Equal(new[] { "127.0.0.3:16261" }, ((IList)Fixture.Json(c.Execute("serverHall", Fixture.P("query", "river", "requestId", "h2")))["servers"]).Cast<object>().Select(r => S(r, "id")));
            }
        }

        /// <summary>
        /// Manifest 101 is the version the library holds after the first Buddy download. Tests bump
        /// it by string replacement.
        /// </summary>
        const string BuddyJson = "{\"title\": \"ZombieBuddy\", \"updated\": 1700000000, \"manifest\": \"101\"}";

        [Fact]
        public void ComponentInstallAndUpdateDownloadThroughTheWorkshopWorker()
        {
            // Test mode forbids real workshop downloads, so this controller is the program's own (test = false).
            using (var f = new Fixture())
            using (var s = new SteamStandIn(f))
            using (var c = new ModernController(f.Game, f.User, f.Data, false))
            {
                // The buddy component's files land under workshop/3619862853.
                s.Item(3619862853, BuddyJson, "mods/ZombieBuddy/libs/ZombieBuddy.jar", "jar 1", "mods/ZombieBuddy/libs/zbNative.dll", "native");
                s.WebApi();
                var done = Fixture.Json(c.Execute("componentsAction", Fixture.P("component", "buddy", "operation", "install", "confirmed", true)));
                Assert.Equal("completed", done["status"]);
                Assert.Equal("jar 1", File.ReadAllText(Path.Combine(s.Workshop, "3619862853", "mods", "ZombieBuddy", "libs", "ZombieBuddy.jar")));
                // Only the manifest and the jar content change, so a completed update must have
                // copied the new jar.
                s.Item(3619862853, BuddyJson.Replace("101", "102"), "mods/ZombieBuddy/libs/ZombieBuddy.jar", "jar 2", "mods/ZombieBuddy/libs/zbNative.dll", "native");
                done = Fixture.Json(c.Execute("componentsAction", Fixture.P("component", "buddy", "operation", "update", "confirmed", true)));
                Assert.Equal("completed", done["status"]);
                Assert.Equal("jar 2", File.ReadAllText(Path.Combine(s.Workshop, "3619862853", "mods", "ZombieBuddy", "libs", "ZombieBuddy.jar")));
            }
        }

        [Fact]
        public void UpdatesCompareTheLibrarysManifestsWithTheWebApi()
        {
            using (var f = new Fixture())
            using (var s = new SteamStandIn(f))
            using (var c = f.Controller())
            {
                s.Item(3619862853, BuddyJson, "mods/ZombieBuddy/libs/ZombieBuddy.jar", "jar", "mods/ZombieBuddy/libs/zbNative.dll", "native");
                s.Item(3809306528, "{\"title\": \"Viewpoint\", \"manifest\": \"201\"}", "mods/Viewpoint/mod.info", "id=Viewpoint");
                // Both items are downloaded while their manifests are still 101 and 201.
                c.Execute("steamDownload", Fixture.P("id", "3619862853", "confirmed", true)); c.Execute("steamDownload", Fixture.P("id", "3809306528", "confirmed", true));
                // Only item.json is rewritten, to 202. The library keeps 201, which makes this
                // item the one with an update.
                s.Item(3809306528, "{\"title\": \"Viewpoint\", \"manifest\": \"202\"}");
                // The Web API starts after the downloads, so "latest" comes from it, not from the
                // library.
                s.WebApi();
                var rows = ((IList)Fixture.Json(c.Execute("updatesGet", Fixture.P()))["items"]).Cast<object>().Select(Fixture.Json).ToDictionary(r => (string)r["id"]);
                // Local 101 equals the latest 101, so the status is "latest". Below, 201 against
                // 202 gives "available".
                Assert.Equal(new[] { "101", "101", "latest" }, new[] { "local", "latest", "status" }.Select(k => (string)rows["3619862853"][k]));
                Assert.Equal(new[] { "201", "202", "available" }, new[] { "local", "latest", "status" }.Select(k => (string)rows["3809306528"][k]));
                // 3810302175 was never created, yet it is listed with status "unknown".
                Assert.Equal("unknown", rows["3810302175"]["status"]);
            }
        }
    
        [Fact]
        public void ServerWorkshopPrepareDownloadsTheImportedItems()
        {
            using (var f = new Fixture())
            using (var s = new SteamStandIn(f))
            using (var c = f.Controller())
            {
                s.Item(111, "{\"title\": \"Map\"}", "mods/M/mod.info", "id=M");
                // serverUpsert needs the current stamp from serverList. An empty id creates a new
                // server.
                var list = Fixture.Json(c.Execute("serverUpsert", Fixture.P("stamp", Fixture.Json(c.Execute("serverList", Fixture.P()))["stamp"], "id", "", "name", "S", "host", "localhost", "port", 16261, "queryPort", 0, "username", "", "useSteamRelay", false, "description", "")));
                string server = S(((IList)list["servers"])[0], "id");
                var view = Fixture.Json(c.Execute("serverWorkshopGet", Fixture.P("id", server)));
                view = Fixture.Json(c.Execute("serverWorkshopImport", Fixture.P("id", server, "stamp", view["stamp"], "text", "WorkshopItems=111;444", "confirmed", true)));
                c.Execute("serverWorkshopPrepare", Fixture.P("id", server, "stamp", view["stamp"], "confirmed", true));
                Dictionary<string, object> status = null;
                // Polls every 50 ms for at most 30 s while the job is running.
                for (int i = 0; i < 600 && (status == null || (string)status["state"] == "running"); i++) { System.Threading.Thread.Sleep(50); status = Fixture.Json(c.Execute("serverWorkshopStatus", Fixture.P())); }
                var items = ((IList)status["items"]).Cast<IDictionary>().ToArray();
                // 444 is not in the stand-in's folder: Steam has no such item, so it is not verified and not downloaded.
                Assert.Equal(new[] { "completed", "failed" }, items.Select(i => (string)i["state"]));
                Assert.True(File.Exists(Path.Combine(s.Workshop, "111", "mods", "M", "mod.info")));
                Assert.False(Directory.Exists(Path.Combine(s.Workshop, "444")));
            }
        }

        [Fact]
        public void WorkshopRebuildRedownloadsEverySubscriptionAndSnapshotListsThem()
        {
            using (var f = new Fixture())
            using (var s = new SteamStandIn(f))
            using (var c = f.Controller())
            {
                s.Item(111, "{\"title\": \"A\"}", "mods/A/mod.info", "id=A");
                s.Item(222, "{\"title\": \"B\"}", "mods/B/mod.info", "id=B");
                s.Subscribe(111, 222);
                // A stale file inside a subscribed item and a folder of an unsubscribed item. The
                // rebuild must remove both.
                f.Write(Path.Combine(s.Workshop, "111", "mods", "A", "stale.txt"), "old");
                f.Write(Path.Combine(s.Workshop, "999", "left.txt"), "unsubscribed");
                // The snapshot mode, started as the program is: the subscriptions and their download size.
                string launcher = typeof(ModernController).Assembly.Location;
                // Runs the launcher assembly as a separate process in snapshot mode, with the
                // fixture's game, user and data folders.
                var snapshot = Fixture.Json(new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(SteamStandIn.Run("mono", launcher, "--launcher-workshop-snapshot", f.Game, f.User, f.Data)));
                // requiredBytes 8 is the two mod.info files, "id=A" and "id=B", at 4 bytes each.
                Assert.Equal(new object[] { 108600, "111,222", 8 }, new[] { snapshot["appId"], string.Join(",", ((IList)snapshot["subscribed"]).Cast<object>()), snapshot["requiredBytes"] });
                var done = Fixture.Json(c.Execute("maintenance", Fixture.P("kind", "workshop", "confirmed", true)));
                Assert.Contains("2 项订阅", (string)done["message"]);
                // Only subscribed items remain. 999 is gone.
                Assert.Equal(new[] { "111", "222" }, Directory.GetDirectories(s.Workshop).Select(Path.GetFileName).OrderBy(n => n));
                Assert.False(File.Exists(Path.Combine(s.Workshop, "111", "mods", "A", "stale.txt")));
                // The rebuild's pending marker is removed once it completes.
                Assert.False(File.Exists(Path.Combine(f.Data, "workshop-rebuild.pending")));
            }
        }
    
        // Old Buddy launch arguments in the game's configuration and in the stand-in account's Steam launch options.
        static string OldBuddy(Fixture f)
        {
            f.Write(Path.Combine(f.Game, "ProjectZomboid64.json"), "{\"mainClass\":\"zombie/gameStates/MainScreenState\",\"classpath\":[\"projectzomboid.jar\"],\"vmArgs\":[\"-javaagent:ZombieBuddy.jar\",\"-Xmx16g\"]}");
            // setup.sh must have created this file, since it is read before it is rewritten.
            string vdf = Path.Combine(f.Root, "userdata", "22202", "config", "localconfig.vdf");
            // The replacement expects an empty LaunchOptions value after two tabs and gives it an
            // old javaagent option.
            File.WriteAllText(vdf, File.ReadAllText(vdf).Replace("\"LaunchOptions\"\t\t\"\"", "\"LaunchOptions\"\t\t\"-javaagent:ZombieBuddy.jar -Dsteam=1\""));
            return vdf;
        }

        [Fact]
        public void BuddyTakeoverExitsTheStandInSteamRewritesItsLaunchOptionsAndReopensIt()
        {
            // The native Buddy environment (test = false): identity through the worker, Steam exit with steam.exe -shutdown, reopen.
            using (var f = new Fixture())
            using (var s = new SteamStandIn(f))
            using (var c = new ModernController(f.Game, f.User, f.Data, false))
            {
                string vdf = OldBuddy(f);
                // A different pid afterwards shows that Steam was exited and started again.
                int before = s.SteamPid();
                var preview = Fixture.Json(c.Execute("buddyPreview", null));
                Assert.Equal(new object[] { true, true, true }, new[] { preview["supported"], preview["hasConflicts"], preview["requiresSteamExit"] });
                // The takeover needs the preview's stamp plus both confirmations, including the
                // Steam exit.
                var done = Fixture.Json(c.Execute("buddyTakeover", Fixture.P("stamp", preview["stamp"], "confirmed", true, "steamExitConfirmed", true)));
                Assert.Equal(new object[] { "completed", true }, new[] { done["status"], done["steamVerified"] });
                // Only the javaagent option is removed. -Dsteam=1 stays.
                Assert.Contains("\"LaunchOptions\"\t\t\"-Dsteam=1\"", File.ReadAllText(vdf));
                Assert.DoesNotContain("ZombieBuddy", File.ReadAllText(Path.Combine(f.Game, "ProjectZomboid64.json")));
                Assert.NotEqual(before, s.SteamPid());
            }
        }
    
        [Fact]
        public void BuddyPreviewChecksSteamOptionsOnlyWhileTheRegisteredSteamRuns()
        {
            using (var f = new Fixture())
            using (var s = new SteamStandIn(f))
            using (var c = new ModernController(f.Game, f.User, f.Data, false))
            {
                OldBuddy(f);
                Assert.True((bool)Fixture.Json(c.Execute("buddyPreview", null))["requiresSteamExit"]);
                // A second process named steam: the identity is no longer the one registered Steam.
                var other = Process.Start(new ProcessStartInfo(Path.Combine(f.Root, "steam.exe")) { UseShellExecute = false, EnvironmentVariables = { ["HOME"] = f.Root } });
                try { Assert.Contains("未能核实当前 Steam 账号", (string)Fixture.Json(c.Execute("buddyPreview", null))["message"]); }
                finally { other.Kill(); other.WaitForExit(); other.Dispose(); }
                SteamStandIn.Run(Path.Combine(f.Root, "steam.exe"), "-shutdown");
                // Waits up to 5 s for the registry pid to drop to 0.
                for (int i = 0; i < 100 && s.SteamPid() != 0; i++) System.Threading.Thread.Sleep(50);
                var stopped = Fixture.Json(c.Execute("buddyPreview", null));
                // With Steam stopped, no exit is required, but the account still cannot be
                // verified.
                Assert.Equal(false, stopped["requiresSteamExit"]); Assert.Contains("未能核实当前 Steam 账号", (string)stopped["message"]);
            }
        }

        [Fact]
        public void SearchPagesAndCursorsWalkTheWholeCatalogue()
        {
            using (var f = new Fixture())
            using (var s = new SteamStandIn(f))
            using (var c = f.Controller())
            {
                // Updated values rise with the id, so 51 is the newest and 1 the oldest.
                for (ulong id = 1; id <= 51; id++) s.Item(id, "{\"title\": \"Item " + id + "\", \"updated\": " + (1600000000 + id) + "}");
                var first = Fixture.Json(c.Execute("steamSearch", Fixture.P("query", "", "page", 1)));
                // 50 rows per page. 51 items make 2 pages, and the first page starts with 51.
                Assert.Equal(new object[] { 50, true, 2, 51, "51" }, new[] { ((IList)first["items"]).Count, first["hasNext"], first["totalPages"], first["total"], S(((IList)first["items"])[0], "id") });
                var second = Fixture.Json(c.Execute("steamSearch", Fixture.P("query", "", "page", 2)));
                // The second page holds the single oldest item.
                Assert.Equal(new object[] { "1", false }, new[] { S(((IList)second["items"])[0], "id"), second["hasNext"] });
                // The cursor from page 1 takes over from the page number and yields the one
                // remaining item.
                var next = Fixture.Json(c.Execute("steamSearch", Fixture.P("query", "", "page", 1, "cursor", first["nextCursor"])));
                Assert.Equal(new object[] { 1, false }, new[] { ((IList)next["items"]).Count, next["hasNext"] });
            }
        }
    }
}
