using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Xunit;

namespace SYRONEX.Tests
{
    // Steam services (worker process, Windows struct parsers) and the server jobs around them.
    public class SteamTests
    {
        /// <summary>
        /// Same shape as the network hook the controller accepts, so each test decides how Steam
        /// actions are answered.
        /// </summary>
        delegate object Network(Engine e, string action, Dictionary<string, object> p, Action<int, string> progress, CancellationToken token, Action<object> batch);
        /// <summary>
        /// A test-mode controller whose Steam actions all go through the given hook.
        /// </summary>
        static ModernController Controller(Fixture f, Network network) { return new ModernController(f.Game, f.User, f.Data, true, null, (e, a, p, pr, t, b) => network(e, a, p, pr, t, b)); }
        static string S(object row, string key) { return Convert.ToString(Fixture.Json(row)[key]); }

        // gameserveritem_t (376 bytes, Windows pack 8).
        static byte[] Server(int port, byte last, string name, string map, uint app = 108600, byte responded = 1)
        {
            var b = new byte[376];
            BitConverter.GetBytes((ushort)port).CopyTo(b, 0); BitConverter.GetBytes((ushort)(port + 1)).CopyTo(b, 2); BitConverter.GetBytes(0x7F000000u | last).CopyTo(b, 4);
            b[12] = responded; Encoding.UTF8.GetBytes(map).CopyTo(b, 46); BitConverter.GetBytes(app).CopyTo(b, 144);
            BitConverter.GetBytes(3).CopyTo(b, 148); BitConverter.GetBytes(32).CopyTo(b, 152); b[160] = 1; Encoding.UTF8.GetBytes(name).CopyTo(b, 172);
            return b;
        }
        // SteamUGCDetails_t (9776 bytes) and SteamUGCQueryCompleted_t (280 bytes).
        static byte[] Ugc(ulong id, string title, uint app = 108600, int result = 1)
        {
            // result defaults to 1. Tests pass other values to make an item fail verification or
            // read as unavailable.
            var b = new byte[9776];
            BitConverter.GetBytes(id).CopyTo(b, 0); BitConverter.GetBytes(result).CopyTo(b, 8); BitConverter.GetBytes(app).CopyTo(b, 20);
            Encoding.UTF8.GetBytes(title).CopyTo(b, 24); Encoding.UTF8.GetBytes("描述").CopyTo(b, 153); BitConverter.GetBytes(1700000000u).CopyTo(b, 8172);
            Encoding.UTF8.GetBytes("Build 42,Map,").CopyTo(b, 8187); Encoding.UTF8.GetBytes("https://steamcommunity.com/sharedfiles/filedetails/?id=" + id).CopyTo(b, 9500);
            BitConverter.GetBytes(7u).CopyTo(b, 9756); BitConverter.GetBytes(2u).CopyTo(b, 9768);
            return b;
        }
        /// <summary>
        /// The cursor is written NUL-terminated. The terminator index uses the character count,
        /// which matches the byte count only for ASCII cursors.
        /// </summary>
        static byte[] Completed(string cursor) { var b = new byte[280]; BitConverter.GetBytes(1).CopyTo(b, 8); Encoding.UTF8.GetBytes(cursor).CopyTo(b, 21); b[21 + cursor.Length] = 0; return b; }
        const string Preview = "https://images.steamusercontent.com/ugc/1/preview.jpg";

        [Fact]
        public void SteamJobsRunInTheWorkerProcessAndRelayItsFailure()
        {
            // The real route: ModernController → SteamLauncherServices.Execute → launcher --steam-service-worker → SteamLauncherNative.
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                // The fixture game has no steam_api64.dll. The worker's failure reaches the caller
                // with that name in the message.
                Assert.Contains("steam_api64.dll", Assert.Throws<Exception>(() => c.Execute("steamConnection", Fixture.P())).Message);
                var e = new Engine(f.Game, f.User, f.Data, true);
                // An engine whose game folder is the user folder fails earlier, on the Project
                // Zomboid check.
                Assert.Contains("Project Zomboid", Assert.Throws<Exception>(() => SteamLauncherServices.Execute(new Engine(f.User, f.User, f.Data, true), "identity", Fixture.P())).Message);
                Assert.Contains("steam_api64.dll", Assert.Throws<Exception>(() => SteamLauncherServices.Execute(e, "identity", Fixture.P())).Message);
            }
        }

        [Fact]
        public void WorkerProtocolCarriesProgressBatchesResultsAndErrors()
        {
            using (var f = new Fixture())
            {
                // A stand-in worker speaking the JSON-lines protocol: $3 = action, $4 = base64 payload.
                string script = f.Write(Path.Combine(f.Root, "worker.sh"), "#!/bin/sh\n[ \"$1\" = --steam-service-worker ] || exit 9\ncase \"$3\" in\n" +
                    "hall) echo 'noise'; echo '{\"kind\":\"progress\",\"value\":-1,\"text\":\"id 76561198000000001\"}'; echo '{\"kind\":\"batch\",\"batch\":{\"servers\":[{\"id\":\"a\"}]}}'; echo \"{\\\"kind\\\":\\\"result\\\",\\\"result\\\":{\\\"payload\\\":\\\"$4\\\"}}\";;\n" +
                    "identity) echo '{\"kind\":\"result\",\"result\":{\"root\":\"/s\",\"exe\":\"/s/steam.exe\",\"steamId\":\"76561198000000001\",\"pid\":42,\"birth\":638000000000000000,\"appId\":108600}}';;\n" +
                    "search) echo '{\"kind\":\"error\",\"message\":\"Steam 拒绝\"}'; exit 1;;\n" +
                    "details) echo '{\"kind\":\"surprise\"}';;\n" +
                    "subscriptions) echo '{\"kind\":\"progress\",\"value\":-1,\"text\":\"x\"}';;\n" +
                    "connection) echo '{\"kind\":\"batch\",\"batch\":{}}'; exec sleep 30;;\nesac\n");
                // Transport runs /bin/sh with the script path as prefix, in place of the launcher.
                Network worker = (e, a, p, pr, t, b) => SteamLauncherServices.Transport(e.Game, a, p, pr, t, b, "/bin/sh", "\"" + script + "\" ");
                using (var c = Controller(f, worker))
                {
                    var events = new List<string>(); var batches = new List<object>();
                    // Progress events are labelled by their text, other events by their requestId.
                    c.Event = (name, value) => { lock (events) { events.Add(name + ":" + S(value, name == "networkProgress" ? "text" : "requestId")); if (name == "hallBatch") batches.Add(value); } };
                    // The query carries both quote kinds. It reaches the worker inside the base64
                    // payload, and the script echoes it back unchanged.
                    var reply = Fixture.Json(c.Execute("serverHall", Fixture.P("query", "双引号\" 'x'", "requestId", "r1")));
                    var sent = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String((string)reply["payload"])));
                    Assert.Equal("双引号\" 'x'", sent["query"]);
                    // The Steam ID in the progress text is masked before it becomes an event. The
                    // noise line produced no event.
                    Assert.Equal(new[] { "networkProgress:id [Steam ID 已隐藏]", "hallBatch:r1" }, events);
                    Assert.Equal("a", S(((IList)((IDictionary)Fixture.Json(batches[0]))["servers"])[0], "id"));

                    // The identity result crosses the process boundary and reads back as SteamNativeEvidence (SteamNativeEvidence.Probe does the same).
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var evidence = js.Deserialize<SteamNativeEvidence>(js.Serialize(worker(new Engine(f.Game, f.User, f.Data, true), "identity", Fixture.P(), null, CancellationToken.None, null)));
                    Assert.Equal(new object[] { "76561198000000001", 108600u, 42, 638000000000000000L }, new object[] { evidence.steamId, evidence.appId, evidence.pid, evidence.birth });

                    // An error line becomes an exception carrying the worker's message verbatim.
                    Assert.Equal("Steam 拒绝", Assert.Throws<Exception>(() => c.Execute("steamSearch", Fixture.P("query", "", "page", 1))).Message);
                    // An unknown kind is rejected as an invalid protocol response.
                    Assert.Contains("协议响应无效", Assert.Throws<Exception>(() => c.Execute("steamDetails", Fixture.P("id", "1"))).Message);
                    // Output that ends without a result line is reported as an incomplete result.
                    Assert.Contains("未返回完整结果", Assert.Throws<Exception>(() => c.Execute("steamSubscriptions", Fixture.P())).Message);
                    // A batch outside the hall is a protocol fault: the worker is killed, not waited for.
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    // The script would sleep 30 s. Finishing within 15 s shows the worker was
                    // killed.
                    Assert.Contains("协议响应无效", Assert.Throws<Exception>(() => c.Execute("steamConnection", Fixture.P())).Message);
                    Assert.True(clock.ElapsedMilliseconds < 15000);
                }
            }
        }

        [Fact]
        public void HallCancelStopsTheWorkerAndKeepsReceivedBatches()
        {
            using (var f = new Fixture())
            {
                // One batch, then a 30 s sleep, so only cancellation can end the hall early.
                string script = f.Write(Path.Combine(f.Root, "hall.sh"), "#!/bin/sh\necho '{\"kind\":\"batch\",\"batch\":{\"servers\":[{\"id\":\"first\"}]}}'\nexec sleep 30\n");
                using (var c = Controller(f, (e, a, p, pr, t, b) => SteamLauncherServices.Transport(e.Game, a, p, pr, t, b, "/bin/sh", "\"" + script + "\" ")))
                {
                    var first = new ManualResetEventSlim();
                    c.Event = (name, value) => { if (name == "hallBatch") first.Set(); };
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    var hall = Task.Run(() => c.Execute("serverHall", Fixture.P("query", "", "requestId", "h1")));
                    Assert.True(first.Wait(15000));
                    // Cancelling with another requestId leaves this hall running, as the next line
                    // checks.
                    c.Execute("cancel", Fixture.P("scope", "hall", "requestId", "other"));
                    Assert.False(hall.Wait(500));
                    Assert.Contains("停止", S(c.Execute("cancel", Fixture.P("scope", "hall", "requestId", "h1")), "message"));
                    // Unwraps the task's AggregateException so the cancellation type itself is
                    // checked.
                    Assert.ThrowsAny<OperationCanceledException>(() => { try { hall.Wait(15000); } catch (AggregateException ex) { throw ex.InnerException; } });
                    // The 25 s bound is below the script's 30 s sleep.
                    Assert.True(clock.ElapsedMilliseconds < 25000);
                }
            }
        }

        [Fact]
        public void HallReadsServerRecordsAndStreamsMatchingRows()
        {
            // The other-app record, the unresponded record and the record with port 0 are dropped.
            // Only 16261 and 16264 remain.
            var records = new[] { Server(16261, 1, "Alpha 中文", "Muldraugh"), Server(16262, 2, "Other app", "x", 108601), Server(16263, 3, "Silent", "x", responded: 0),
                Server(16264, 4, "Beta", "Riverside"), Server(0, 5, "No port", "x") };
            using (var f = new Fixture())
            using (var c = Controller(f, (e, a, p, pr, t, b) => SteamLauncherNative.PollHall((string)p["query"], () => { }, () => 0, () => false, () => records.Length, i => records[i], () => new int[0], pr, t, b, 5000)))
            {
                var batches = new List<object>();
                c.Event = (name, value) => { if (name == "hallBatch") batches.Add(Fixture.Json(value)["servers"]); };
                var rows = (IList)Fixture.Json(c.Execute("serverHall", Fixture.P("query", "", "requestId", "a1")))["servers"];
                Assert.Equal(new[] { "127.0.0.1:16261", "127.0.0.4:16264" }, rows.Cast<object>().Select(r => S(r, "id")));
                var alpha = (IDictionary)rows[0];
                Assert.Equal(new object[] { "127.0.0.1", 16261, 16262, "Alpha 中文", "Muldraugh", 3, 32, true }, new[] { alpha["host"], alpha["port"], alpha["queryPort"], alpha["name"], alpha["map"], alpha["players"], alpha["maxPlayers"], alpha["password"] });
                // The batches together carry exactly the two kept rows, no more.
                Assert.Equal(2, batches.Cast<IList>().Sum(b => b.Count));
                // The filter matches the name or the map; an unmatched query is an empty, successful list.
                Assert.Equal("127.0.0.4:16264", S(((IList)Fixture.Json(c.Execute("serverHall", Fixture.P("query", "river", "requestId", "a2")))["servers"])[0], "id"));
                Assert.Empty((IList)Fixture.Json(c.Execute("serverHall", Fixture.P("query", "none", "requestId", "a3")))["servers"]);
            }
        }

        [Fact]
        public void WorkshopJobsReadUgcRecords()
        {
            var orders = new List<int>();
            Network steam = (e, a, p, pr, t, b) =>
            {
                switch (a)
                {
                    case "search":
                        // A cursor is validated only when one is sent.
                        string cursor = p.ContainsKey("cursor") ? SteamLauncherServices.ValidateCursor((string)p["cursor"], false) : null;
                        // Records the order chosen per query. "map" gives 11 and an empty query
                        // gives 3, as checked below.
                        orders.Add(SteamLauncherServices.SearchOrder((string)p["query"]));
                        return new { items = new[] { SteamLauncherServices.ParseUgc(Ugc(11, "Mod 一"), 0x21, Preview, new ulong[0]) }, cursor, nextCursor = SteamLauncherServices.QueryCursor(Completed("AoJ4+/x=")) };
                    // Id 13 is built for app 4000. The preview from a non-Steam host is dropped to
                    // an empty string.
                    case "details": return new { item = SteamLauncherServices.ParseUgc(Ugc(ulong.Parse((string)p["id"]), "Detail", (uint)(p["id"].Equals("13") ? 4000 : 108600)), 1, "https://evil.example/ugc/x.jpg", new ulong[] { 21, 22 }) };
                    // Item 12 has an empty title and result 9. It is still listed, marked
                    // unavailable.
                    case "subscriptions": return new { items = new[] { SteamLauncherServices.ParseSubscribedUgc(Ugc(11, "Kept"), 1, "", new ulong[0]), SteamLauncherServices.ParseSubscribedUgc(Ugc(12, "", result: 9), 1, "", new ulong[0]) } };
                }
                throw new Exception("unexpected " + a);
            };
            using (var f = new Fixture())
            using (var c = Controller(f, steam))
            {
                var page = Fixture.Json(c.Execute("steamSearch", Fixture.P("query", "map", "page", 1)));
                var item = (IDictionary)((IList)page["items"])[0];
                Assert.Equal(new object[] { "11", "Mod 一", "描述", true, false, true, Preview, 7, "AoJ4+/x=" }, new[] { item["id"], item["title"], item["description"], item["subscribed"], item["installed"], item["downloading"], item["preview"], item["votesUp"], page["nextCursor"] });
                Assert.Equal(new[] { "Build 42", "Map" }, ((IList)item["tags"]).Cast<string>());
                // The updated value of 1700000000 Unix seconds is returned as an ISO UTC string.
                Assert.StartsWith("2023-11-14T22:13:20", (string)item["updated"]);
                c.Execute("steamSearch", Fixture.P("query", "", "page", 1, "cursor", "AoJ4+/x="));
                Assert.Equal(new[] { 11, 3 }, orders);
                // A cursor with a space is rejected, and so is one of 256 characters.
                Assert.Contains("游标", Assert.Throws<Exception>(() => c.Execute("steamSearch", Fixture.P("query", "", "page", 1, "cursor", "a b"))).Message);
                Assert.Contains("游标", Assert.Throws<Exception>(() => c.Execute("steamSearch", Fixture.P("query", "", "page", 1, "cursor", new string('A', 256)))).Message);

                var detail = (IDictionary)Fixture.Json(c.Execute("steamDetails", Fixture.P("id", "12")))["item"];
                Assert.Equal(new object[] { "", "21,22" }, new object[] { detail["preview"], string.Join(",", ((IList)detail["children"]).Cast<string>()) });
                Assert.Contains("App108600", Assert.Throws<Exception>(() => c.Execute("steamDetails", Fixture.P("id", "13"))).Message);
                // Subscriptions keep items Steam no longer serves, marked unavailable.
                var subscribed = ((IList)Fixture.Json(c.Execute("steamSubscriptions", Fixture.P()))["items"]).Cast<IDictionary>().ToArray();
                Assert.Equal(new object[] { "11", true, "12", false }, new[] { subscribed[0]["id"], subscribed[0]["available"], subscribed[1]["id"], subscribed[1]["available"] });
            }
        }

        [Fact]
        public void DownloadNeedsConfirmationAndVerifiedDetails()
        {
            var mutated = new List<ulong>();
            using (var f = new Fixture())
            using (var c = Controller(f, (e, a, p, pr, t, b) =>
            {
                ulong id = ulong.Parse(Convert.ToString(p["id"]));
                // 14 returns the record of another id (15), 13 belongs to app 4000, and 16 has
                // result 2. Each of these fails verification.
                SteamLauncherServices.DownloadVerified(id, (bool)p["confirmed"], x => x == 14 ? Ugc(15, "other id") : Ugc(x, "ok", x == 13 ? 4000u : 108600u, x == 16 ? 2 : 1), x => mutated.Add(x));
                return new { id = id.ToString(), workshopId = id.ToString() };
            }))
            {
                Assert.Equal("12", Fixture.Json(c.Execute("steamDownload", Fixture.P("id", "12", "confirmed", true)))["workshopId"]);
                Assert.ThrowsAny<Exception>(() => c.Execute("steamDownload", Fixture.P("id", "12", "confirmed", false)));
                foreach (string bad in new[] { "13", "14", "16" }) Assert.Contains("App108600", Assert.Throws<Exception>(() => c.Execute("steamDownload", Fixture.P("id", bad, "confirmed", true))).Message);
                // Only the confirmed, verified id 12 reaches the mutation callback. Unconfirmed
                // and refused downloads never do.
                Assert.Equal(new ulong[] { 12 }, mutated);
            }
        }

        // A loopback A2S_INFO responder with a challenge round, as Source servers answer.
        static UdpClient A2S(string name)
        {
            // Port 0 takes a free loopback port. The 20 s receive timeout ends the thread if no
            // request arrives.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); udp.Client.ReceiveTimeout = 20000;
            new Thread(() =>
            {
                try
                {
                    // Answers at most 20 requests.
                    for (int n = 0; n < 20; n++)
                    {
                        var remote = new IPEndPoint(IPAddress.Loopback, 0); byte[] request = udp.Receive(ref remote);
                        // Anything that is not an A2S_INFO request is ignored.
                        if (request.Length < 5 || request[4] != 0x54) continue;
                        // A 25-byte request carries no challenge yet, so it gets a challenge. The
                        // retry, which appends one, gets the info reply.
                        byte[] reply = request.Length == 25 ? new byte[] { 255, 255, 255, 255, 0x41, 1, 2, 3, 4 }
                            : new byte[] { 255, 255, 255, 255, 0x49, 17 }.Concat(Encoding.UTF8.GetBytes(name + "\0map\0zomboid\0Project Zomboid\0")).Concat(new byte[] { 0, 0, 5, 16, 0, 100, 119, 0, 0 }).Concat(Encoding.UTF8.GetBytes("42.1\0")).ToArray();
                        udp.Send(reply, reply.Length, remote);
                    }
                }
                catch (SocketException) { } catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return udp;
        }

        [Fact]
        public void ServerQueryAsksTheSavedServerOverA2S()
        {
            using (var f = new Fixture())
            using (var udp = A2S("橙子服"))
            using (var c = f.Controller())
            {
                int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                // queryPort 0 makes the query go to the game port, which is where the responder
                // listens.
                var list = Fixture.Json(c.Execute("serverUpsert", Fixture.P("stamp", Fixture.Json(c.Execute("serverList", Fixture.P()))["stamp"], "id", "", "name", "本地", "host", "127.0.0.1", "port", port, "queryPort", 0, "username", "", "useSteamRelay", false, "description", "d")));
                string id = S(((IList)list["servers"])[0], "id");
                var reply = Fixture.Json(c.Execute("serverQuery", Fixture.P("id", id)));
                Assert.Equal(new object[] { "online", "橙子服", 5, 16, "42.1" }, new[] { reply["status"], reply["name"], reply["players"], reply["maxPlayers"], reply["version"] });
                // An id with no saved server is refused.
                Assert.Contains("服务器配置不存在", Assert.Throws<Exception>(() => c.Execute("serverQuery", Fixture.P("id", Guid.NewGuid().ToString("N")))).Message);
            }
        }

        [Fact]
        public void RecommendedServersFallBackToTheCacheAndQueryOverA2S()
        {
            using (var f = new Fixture())
            using (var udp = A2S("推荐服"))
            {
                int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                using (var c = f.Controller())
                    Assert.Contains("暂时无法获取", S(c.Execute("recommendedServers", Fixture.P("refresh", true, "requestId", "q1")), "warning"));
                // The second entry has an invalid id. It is left out, while the first entry is
                // still served from the cache.
                f.Write(Path.Combine(f.Data, "recommended-servers.json"), "{\"schema\":1,\"revision\":3,\"updatedUtc\":\"2026-01-01T00:00:00Z\",\"servers\":[{\"id\":\"r1\",\"name\":\"推荐\",\"host\":\"127.0.0.1\",\"port\":" + port +
                    ",\"queryPort\":0,\"version\":\"42\",\"description\":\"d\",\"cover\":\"\",\"tags\":[\"pve\"],\"order\":1,\"useSteamRelay\":false},{\"id\":\"bad id\"}]}");
                using (var c = f.Controller())
                {
                    var snapshot = Fixture.Json(c.Execute("recommendedServers", Fixture.P("refresh", true, "requestId", "q2")));
                    Assert.Equal(new object[] { true, "r1" }, new[] { snapshot["cached"], S(((IList)snapshot["servers"])[0], "id") });
                    var reply = Fixture.Json(c.Execute("recommendedQuery", Fixture.P("id", "r1")));
                    Assert.Equal(new object[] { "online", "推荐服", 5 }, new[] { reply["status"], reply["name"], reply["players"] });
                    // Querying an id that is not in the current list throws
                    // InvalidOperationException.
                    Assert.Contains("推荐列表已改变", Assert.Throws<InvalidOperationException>(() => c.Execute("recommendedQuery", Fixture.P("id", "r9"))).Message);
                }
            }
        }

        [Fact]
        public void ServerWorkshopJobsPrepareTheImportedManifestThroughSteamDownload()
        {
            var asked = new List<string>();
            using (var f = new Fixture())
            using (var c = Controller(f, (e, a, p, pr, t, b) =>
            {
                lock (asked) asked.Add(a + ":" + p["id"]);
                ulong id = ulong.Parse(Convert.ToString(p["id"]));
                // 222 is built for app 4000, so its download fails verification. Progress reports
                // come from the verified download.
                SteamLauncherServices.DownloadVerified(id, (bool)p["confirmed"], x => Ugc(x, "ok", x == 222 ? 4000u : 108600u), x => pr(100, "done " + x));
                return new { id = id.ToString(), workshopId = id.ToString() };
            }))
            {
                var list = Fixture.Json(c.Execute("serverUpsert", Fixture.P("stamp", Fixture.Json(c.Execute("serverList", Fixture.P()))["stamp"], "id", "", "name", "S", "host", "localhost", "port", 16261, "queryPort", 0, "username", "", "useSteamRelay", false, "description", "")));
                string server = S(((IList)list["servers"])[0], "id");
                var view = Fixture.Json(c.Execute("serverWorkshopGet", Fixture.P("id", server)));
                Assert.Equal("none", view["source"]);
                // An import without confirmation is refused.
                Assert.ThrowsAny<Exception>(() => c.Execute("serverWorkshopImport", Fixture.P("id", server, "stamp", view["stamp"], "text", "111;222", "confirmed", false)));
                view = Fixture.Json(c.Execute("serverWorkshopImport", Fixture.P("id", server, "stamp", view["stamp"], "text", "WorkshopItems=111;222", "confirmed", true)));
                Assert.Equal(new[] { "111", "222" }, ((IList)view["ids"]).Cast<object>().Select(i => S(i, "item")));
                var job = Fixture.Json(c.Execute("serverWorkshopPrepare", Fixture.P("id", server, "stamp", view["stamp"], "confirmed", true)));
                Dictionary<string, object> status = null;
                for (int i = 0; i < 200 && (status == null || (string)status["state"] == "running"); i++) { Thread.Sleep(50); status = Fixture.Json(c.Execute("serverWorkshopStatus", Fixture.P())); }
                var items = ((IList)status["items"]).Cast<IDictionary>().ToArray();
                Assert.Equal(new[] { "completed", "failed" }, items.Select(i => (string)i["state"]));
                Assert.Contains("App108600", (string)items[1]["message"]);
                // Items are requested one after another, in manifest order.
                Assert.Equal(new[] { "download:111", "download:222" }, asked);
                // Cancelling a finished job still returns a reply.
                Assert.NotNull(c.Execute("serverWorkshopCancel", Fixture.P("jobId", job["jobId"])));
            }
        }

        static void Natives(System.Reflection.Assembly core)
        {
            // CodeBase is the original location and Location the shadow copy. The runtimes tree is
            // copied beside the copy, and existing files are kept.
            string from = Path.GetDirectoryName(new Uri(core.CodeBase).LocalPath), to = Path.GetDirectoryName(core.Location);
            if (from == to || !Directory.Exists(Path.Combine(from, "runtimes"))) return;
            foreach (string native in Directory.GetFiles(Path.Combine(from, "runtimes"), "*", SearchOption.AllDirectories))
            { string target = to + native.Substring(from.Length); Directory.CreateDirectory(Path.GetDirectoryName(target)); if (!File.Exists(target)) File.Copy(native, target); }
        }

        [Fact]
        public void FavoritesListTheGamesB41FileAndB42DatabaseAndImportOne()
        {
            // xunit shadow-copies assemblies; SQLitePCLRaw looks for its native library beside its own (copied) core assembly.
            AppDomain.CurrentDomain.AssemblyLoad += (sender, loaded) => { if (loaded.LoadedAssembly.GetName().Name == "SQLitePCLRaw.core") Natives(loaded.LoadedAssembly); };
            // Also covers a core assembly that was already loaded before the handler was attached.
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "SQLitePCLRaw.core")) Natives(loaded);
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                // In the B41 file each server starts at a name= line, and the keys after it belong
                // to that server.
                f.Write(Path.Combine(f.User, "Lua", "ServerListSteam.txt"), "name=老服务器\nip=127.0.0.2\nport=16261\nserverpassword=sp\ndescription=旧档\nuser=bob\npassword=secret\nusesteamrelay=true\nname=Second\nip=localhost\nport=16300\n");
                // A database without the game's tables is an error, not an empty list.
                string db = f.Write(Path.Combine(f.User, "db", "ServerListSteam.db"), "");
                Assert.Contains("server", Assert.ThrowsAny<Exception>(() => c.Execute("serverFavorites", Fixture.P())).Message);
                // Pooling is off so the file is released when the connection is disposed.
                using (var sql = new SqliteConnection("Data Source=" + db + ";Pooling=False"))
                {
                    sql.Open(); var command = sql.CreateCommand();
                    command.CommandText = "CREATE TABLE server(id INTEGER PRIMARY KEY, name TEXT, ip TEXT, port INTEGER, serverPassword TEXT, description TEXT);" +
                        "CREATE TABLE account(id INTEGER PRIMARY KEY, serverId INTEGER, username TEXT, password TEXT, isSavePassword INTEGER, isUseSteamRelay INTEGER);" +
                        "INSERT INTO server VALUES(1,'新服务器','127.0.0.3',16262,'','B42 服');INSERT INTO account VALUES(1,1,'amy','pw',1,0);";
                    command.ExecuteNonQuery();
                }
                var rows = ((IList)Fixture.Json(c.Execute("serverFavorites", Fixture.P()))["favorites"]).Cast<IDictionary>().ToArray();
                // The rows keep file order, B41 entries first. Second has no user, no passwords
                // and no relay.
                Assert.Equal(new[] { "B41:老服务器:127.0.0.2:16261:bob:True:True:True", "B41:Second:localhost:16300::False:False:False", "B42:新服务器:127.0.0.3:16262:amy:True:False:False" },
                    rows.Select(r => string.Join(":", r["source"], r["name"], r["host"], r["port"], r["username"], r["hasPassword"], r["hasServerPassword"], r["useSteamRelay"])));
                // Passwords appear only as flags, never as text.
                Assert.DoesNotContain("secret", new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(rows));

                Assert.Contains("确认", Assert.Throws<Exception>(() => c.Execute("favoriteImport", Fixture.P("id", rows[0]["id"], "confirmed", false))).Message);
                // An unknown id asks for a refresh.
                Assert.Contains("刷新", Assert.Throws<Exception>(() => c.Execute("favoriteImport", Fixture.P("id", "nope", "confirmed", true))).Message);
                c.Execute("favoriteImport", Fixture.P("id", rows[2]["id"], "confirmed", true));
                var saved = (IDictionary)((IList)Fixture.Json(c.Execute("serverList", Fixture.P()))["servers"])[0];
                Assert.Equal(new object[] { "新服务器", "127.0.0.3", 16262, "amy", "B42 服", true, false }, new[] { saved["name"], saved["host"], saved["port"], saved["username"], saved["description"], saved["hasUserPassword"], saved["hasServerPassword"] });
                // The password was imported and is stored, even though listings expose only
                // hasUserPassword.
                Assert.Equal("pw", new ServerProfiles(f.Data).Target((string)saved["id"]).UserPassword);
            }
        }
    }
}
