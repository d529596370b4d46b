using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace SYRONEX.Tests
{
    // Java approvals (J16) and the Java component centre (J17), driven through ModernController.Execute.
    public class JavaTests
    {
        /// <summary>
        /// Lowercase hex SHA-256, the form compared with sha256 in the list and jar_hash in the
        /// store.
        /// </summary>
        static string Sha(byte[] b) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        static string Workshop(Fixture f) { return Path.GetFullPath(Path.Combine(f.Game, "..", "..", "workshop", "content", "108600")); }
        static object[] Rows(object list) { return ((IEnumerable)Fixture.Json(list)["rows"]).Cast<object>().ToArray(); }
        /// <summary>
        /// Rows are matched by name prefix; Single throws if none or several match.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, object> Row(object list, string name) { return Rows(list).Cast<System.Collections.Generic.Dictionary<string, object>>().Single(r => ((string)r["name"]).StartsWith(name)); }

        [Fact]
        public void JavaListReadsEnabledManagedJarsAndTheApprovalStore()
        {
            using (var f = new Fixture())
            {
                // The agentlib argument's config_dir is where the approval store is read from; the
                // test writes mod_approvals.json into it.
                var config = Path.Combine(f.Root, "buddy-config");
                File.WriteAllText(Path.Combine(f.Game, "ProjectZomboid64.json"), "{\"vmArgs\":[\"-Xmx4g\",\"-agentlib:zbNative=config_dir=" + config + "\"]}");
                var mod = Path.Combine(Workshop(f), "3809306528", "mods", "Viewpoint");
                f.Write(Path.Combine(mod, "mod.info"), "name=Viewpoint\nid=Viewpoint\nauthor=KK\njavaJarFile=media/java/client/vp.jar\n");
                f.Write(Path.Combine(mod, "media", "java", "client", "vp.jar"), "jar-bytes");
                // Viewpoint is enabled in default.txt, which is what puts its jar in the list.
                f.Write(Path.Combine(f.User, "mods", "default.txt"), "VERSION = 1,\nmods\n{\n    mod = Viewpoint,\n}\nmaps\n{\n}\n");
                var sha = Sha(File.ReadAllBytes(Path.Combine(mod, "media", "java", "client", "vp.jar")));
                using (var c = f.Controller())
                {
                    var list = Fixture.Json(c.Execute("javaList", Fixture.P()));
                    Assert.True((bool)list["supported"]);
                    var jar = (System.Collections.Generic.Dictionary<string, object>)((ArrayList)list["jars"])[0];
                    // No approval store exists yet, so the decision is null.
                    Assert.Equal("Viewpoint", jar["id"]); Assert.Equal("3809306528", jar["workshopId"]); Assert.Equal(sha, jar["sha256"]); Assert.Equal("KK", jar["author"]); Assert.Null(jar["decision"]);
                    f.Write(Path.Combine(config, "mod_approvals.json"), "{\"formatVersion\":2,\"mods\":[{\"id\":\"Viewpoint\",\"jar_hash\":\"" + sha + "\",\"decision\":false}]}");
                    var stored = Fixture.Json(c.Execute("javaList", Fixture.P()));
                    Assert.Equal(false, ((System.Collections.Generic.Dictionary<string, object>)((ArrayList)stored["jars"])[0])["decision"]);
                    // The stamp changes when the store's content changes, so a stamp read before
                    // an edit no longer matches.
                    Assert.NotEqual(list["stamp"], stored["stamp"]);
                    // A save with a stamp that does not match the current list throws.
                    Assert.Contains("授权快照无效", Assert.Throws<Exception>(() => c.Execute("javaSave", Fixture.P("stamp", "stale", "hash", sha, "decision", true))).Message);
                    c.Execute("javaSave", Fixture.P("stamp", stored["stamp"], "hash", sha, "decision", true));
                    Assert.Equal(true, ((System.Collections.Generic.Dictionary<string, object>)((ArrayList)Fixture.Json(c.Execute("javaList", Fixture.P()))["jars"])[0])["decision"]);
                    // A store with formatVersion 1 makes the list unsupported, and its first note
                    // names v2.
                    f.Write(Path.Combine(config, "mod_approvals.json"), "{\"formatVersion\":1,\"mods\":[]}");
                    var old = Fixture.Json(c.Execute("javaList", Fixture.P()));
                    Assert.False((bool)old["supported"]); Assert.Contains("v2", (string)((ArrayList)old["notes"])[0]);
                }
            }
        }
    
        static Fixture Components(out string third, out string thirdText)
        {
            var f = new Fixture();
            // The javaagent argument points outside the game and becomes a startup agent row that
            // has no managed key and cannot be blocked.
            File.WriteAllText(Path.Combine(f.Game, "ProjectZomboid64.json"), "{\"vmArgs\":[\"-Xmx4g\",\"-javaagent:/opt/other/agent.jar\"]}");
            // CRLF endings and the indented, spaced javaPkgName line make blocking a text edit in
            // place: the asserts compare the whole file, so any lost whitespace or line ending
            // fails them.
            third = f.Write(Path.Combine(Workshop(f), "555001", "mods", "ThirdJava", "mod.info"), thirdText = "name=Third Java\r\nid=ThirdJava\r\njavaJarFile=media/java/client/third.jar\r\n  javaPkgName = com.third\r\n");
            // Viewpoint is reported with a managed key, and such rows cannot be blocked.
            f.Write(Path.Combine(Workshop(f), "3809306528", "mods", "Viewpoint", "mod.info"), "name=Viewpoint\nid=Viewpoint\njavaJarFile=media/java/client/vp.jar\n");
            // A mod under the user mods folder, here inside a version subfolder, is reported as
            // localMod.
            f.Write(Path.Combine(f.User, "mods", "LocalPkg", "42", "mod.info"), "id=LocalPkg\njavaPkgName=com.local\n");
            // Plain declares no Java, so it yields no row; the four rows are the agent, Viewpoint,
            // LocalPkg and Third Java.
            f.Write(Path.Combine(f.User, "mods", "Plain", "mod.info"), "id=Plain\nname=Plain\n");
            return f;
        }

        [Fact]
        public void JavaComponentsBlockLeavesAReceiptAndRestoreReturnsTheOriginalDeclaration()
        {
            string third, original;
            using (var f = Components(out third, out original))
            using (var c = f.Controller())
            {
                var list = c.Execute("javaComponentsList", Fixture.P());
                Assert.Equal(4, Rows(list).Length);
                var agent = Row(list, "启动代理"); Assert.Equal("startupAgent", agent["sourceKind"]); Assert.Equal("", agent["managedKey"]); Assert.False((bool)agent["canBlock"]);
                Assert.NotEqual("", Fixture.Json(list)["actionRequired"]);
                var vp = Row(list, "Viewpoint"); Assert.Equal("Viewpoint", vp["managedKey"]); Assert.False((bool)vp["canBlock"]);
                Assert.Equal("localMod", Row(list, "LocalPkg")["sourceKind"]);
                var row = Row(list, "Third Java"); Assert.Equal("workshop", row["sourceKind"]); Assert.True((bool)row["canBlock"]); Assert.False((bool)row["javaBlocked"]);
                var stamp = (string)Fixture.Json(list)["stamp"];
                // A stamp that does not match the list makes the preview unsupported rather than
                // throwing.
                Assert.False((bool)Fixture.Json(c.Execute("javaComponentsPreview", Fixture.P("token", row["token"], "operation", "block", "stamp", new string('0', 64), "receiptId", "")))["supported"]);
                Assert.False((bool)Fixture.Json(c.Execute("javaComponentsPreview", Fixture.P("token", vp["token"], "operation", "block", "stamp", stamp, "receiptId", "")))["supported"]);
                var preview = Fixture.Json(c.Execute("javaComponentsPreview", Fixture.P("token", row["token"], "operation", "block", "stamp", stamp, "receiptId", "")));
                Assert.True((bool)preview["supported"]);
                // Apply without confirmation throws, and the next line shows the file is still
                // untouched.
                Assert.Contains("确认", Assert.Throws<Exception>(() => c.Execute("javaComponentsApply", Fixture.P("previewStamp", preview["previewStamp"], "confirmed", false))).Message);
                Assert.Equal(original, File.ReadAllText(third));
                var applied = (JavaComponents.Result)c.Execute("javaComponentsApply", Fixture.P("previewStamp", preview["previewStamp"], "confirmed", true));
                Assert.Equal("completed", applied.status); Assert.False(applied.recoveryPending);
                // Blocking renames both declaration keys by adding the ozlBlocked_ prefix and
                // leaves every other character as it was.
                Assert.Equal(original.Replace("javaJarFile", "ozlBlocked_javaJarFile").Replace("javaPkgName", "ozlBlocked_javaPkgName"), File.ReadAllText(third));
                Assert.Contains(applied.receiptId, File.ReadAllText(Path.Combine(f.Data, "java-components", "receipts.json")));
                // Applying the same preview again reports unchanged rather than editing the file a
                // second time.
                Assert.Equal("unchanged", ((JavaComponents.Result)c.Execute("javaComponentsApply", Fixture.P("previewStamp", preview["previewStamp"], "confirmed", true))).status);
                var blocked = c.Execute("javaComponentsList", Fixture.P()); row = Row(blocked, "Third Java");
                Assert.True((bool)row["javaBlocked"]); Assert.True((bool)row["canRestore"]); Assert.Equal(applied.receiptId, row["receiptId"]);
                // A restore preview needs the receipt id that the list shows for the blocked row.
                var restore = Fixture.Json(c.Execute("javaComponentsPreview", Fixture.P("token", row["token"], "operation", "restore", "stamp", Fixture.Json(blocked)["stamp"], "receiptId", applied.receiptId)));
                Assert.True((bool)restore["supported"]);
                Assert.Equal("completed", ((JavaComponents.Result)c.Execute("javaComponentsApply", Fixture.P("previewStamp", restore["previewStamp"], "confirmed", true))).status);
                Assert.Equal(original, File.ReadAllText(third));
                // Once restored, the row carries no receipt id.
                row = Row(c.Execute("javaComponentsList", Fixture.P()), "Third Java"); Assert.False((bool)row["javaBlocked"]); Assert.Equal("", row["receiptId"]);
            }
        }

        [Fact]
        public void JavaComponentsInterruptedBlockIsRecoveredOnlyWhenTheFilesStillMatch()
        {
            string third, original;
            using (var f = Components(out third, out original))
            using (var c = f.Controller())
            {
                // With nothing interrupted there is nothing to recover.
                Assert.False((bool)Fixture.Json(c.Execute("javaComponentsRecovery", Fixture.P()))["supported"]);
                var list = c.Execute("javaComponentsList", Fixture.P()); var row = Row(list, "Third Java");
                var preview = Fixture.Json(c.Execute("javaComponentsPreview", Fixture.P("token", row["token"], "operation", "block", "stamp", Fixture.Json(list)["stamp"], "receiptId", "")));
                // The callback runs when the block step is reported; it edits the file and then
                // throws, which models an apply that stops midway while the file changes under it.
                c.Progress = (v, t) => { if (t == "正在屏蔽 Java 声明") { File.WriteAllText(third, "edited elsewhere"); throw new IOException("interrupted"); } };
                var result = (JavaComponents.Result)c.Execute("javaComponentsApply", Fixture.P("previewStamp", preview["previewStamp"], "confirmed", true));
                c.Progress = null;
                // The interrupted apply returns recoveryRequired instead of throwing the
                // IOException.
                Assert.Equal("recoveryRequired", result.status); Assert.True(result.recoveryPending);
                var held = c.Execute("javaComponentsList", Fixture.P());
                // While a recovery is pending, the list reports an action and no other row can be
                // blocked.
                Assert.Contains("未完成", (string)Fixture.Json(held)["actionRequired"]); Assert.False((bool)Row(held, "LocalPkg")["canBlock"]);
                // Recovery stays unsupported while the file matches neither the original nor the
                // blocked text.
                Assert.False((bool)Fixture.Json(c.Execute("javaComponentsRecovery", Fixture.P()))["supported"]);
                // Writing the fully blocked text makes the file match what the interrupted block
                // intended, and that is the state recovery accepts.
                File.WriteAllText(third, original.Replace("javaJarFile", "ozlBlocked_javaJarFile").Replace("javaPkgName", "ozlBlocked_javaPkgName"));
                var recovery = Fixture.Json(c.Execute("javaComponentsRecovery", Fixture.P()));
                Assert.True((bool)recovery["supported"]);
                // A stamp that does not match the recovery read leaves the operation pending.
                Assert.Equal("recoveryRequired", ((JavaComponents.Result)c.Execute("javaComponentsRecover", Fixture.P("stamp", new string('0', 64), "confirmed", true))).status);
                var recovered = (JavaComponents.Result)c.Execute("javaComponentsRecover", Fixture.P("stamp", recovery["stamp"], "confirmed", true));
                Assert.Equal("recovered", recovered.status); Assert.False(recovered.recoveryPending);
                // Recovery puts back the original declaration rather than finishing the block.
                Assert.Equal(original, File.ReadAllText(third));
                Assert.True((bool)Row(c.Execute("javaComponentsList", Fixture.P()), "Third Java")["canBlock"]);
            }
        }

        [Fact]
        public void JavaComponentsInspectDownloadedReadsTheItemsJavaDeclarations()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                // An item that is not on disk is reported as not downloaded, echoing the id.
                var missing = Fixture.Json(c.Execute("javaComponentsInspectDownloaded", Fixture.P("id", "777001")));
                Assert.False((bool)missing["downloaded"]); Assert.Equal("777001", missing["workshopId"]);
                // A path-like id throws IOException instead of being read.
                Assert.Throws<IOException>(() => c.Execute("javaComponentsInspectDownloaded", Fixture.P("id", "../777")));
                var item = Path.Combine(Workshop(f), "777002", "mods");
                // ClientExt declares its jar from the 42 folder while the jar itself lies under
                // common, and it comes back as not clientOnly.
                f.Write(Path.Combine(item, "ClientExt", "42", "mod.info"), "id=ClientExt\nname=Client Ext\njavaJarFile=media/java/client/x.jar\n");
                f.Write(Path.Combine(item, "ClientExt", "common", "media", "java", "client", "x.jar"), "jar");
                // A jar declared under media/java/server is not treated as a client Java
                // extension.
                f.Write(Path.Combine(item, "ServerExt", "mod.info"), "id=ServerExt\njavaJarFile=media/java/server/s.jar\n");
                f.Write(Path.Combine(item, "ServerExt", "media", "java", "server", "s.jar"), "jar");
                var mods = ((ArrayList)Fixture.Json(c.Execute("javaComponentsInspectDownloaded", Fixture.P("id", "777002")))["mods"]).Cast<System.Collections.Generic.Dictionary<string, object>>().ToArray();
                // Mods come back in this order, ClientExt before ServerExt.
                Assert.Equal(new object[] { "ClientExt", "ServerExt" }, mods.Select(m => m["id"]).ToArray());
                Assert.False((bool)mods[0]["clientOnly"]); Assert.Contains("版本", (string)mods[0]["reason"]);
                Assert.Equal("不是声明的客户端 Java 扩展。", mods[1]["reason"]);
            }
        }
    }
}
