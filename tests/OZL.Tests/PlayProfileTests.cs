using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace SYRONEX.Tests
{
    /// <summary>
    /// Each command that changes the store carries a stamp from the latest listing, so a request
    /// built on an older listing is refused.
    /// </summary>
    public class PlayProfileTests
    {
        /// <summary>
        /// The settings file as the game starts with it. Tests compare against it byte for byte to
        /// show that a command left the file alone.
        /// </summary>
        const string Props = "mouse.sensitivity=1.0\nmouse.invertY=false\n";
        /// <summary>
        /// A mod list that names no mods, so a profile naming ModA always differs from it.
        /// </summary>
        const string Mods = "VERSION = 1,\nmods\n{\n}\nmaps\n{\n}\n";
        static Dictionary<string, object> J(object v) { return Fixture.Json(v); }
        static Dictionary<string, object> P(params object[] pairs) { return Fixture.P(pairs); }
        /// <summary>
        /// Read again before every command. Each save or select changes the store, so a stamp kept
        /// from earlier would be refused.
        /// </summary>
        static string Stamp(ModernController c) { return (string)J(c.Execute("playProfiles", P()))["stamp"]; }
        /// <summary>
        /// Single() fails the test unless the store folder holds exactly one JSON file.
        /// </summary>
        static string Store(Fixture f) { return Directory.GetFiles(Path.Combine(f.Data, "play-profiles"), "*.json").Single(); }
        /// <summary>
        /// While this journal exists, an apply is counted as unfinished and not yet recovered.
        /// </summary>
        static string Journal(Fixture f) { return Path.Combine(f.Data, "play-profiles", "apply", "pending.json"); }
        /// <summary>
        /// Always creates a new profile (empty id) with a normal target. A null heap leaves the
        /// launch JSON out of the plan. Setting keys are "file|key".
        /// </summary>
        static string Save(ModernController c, string name, int? heap = 2, string sensitivity = "2.5", params object[] mods)
        {
            var reply = J(c.Execute("playProfileSave", P("stamp", Stamp(c), "id", "", "name", name, "targetKind", "normal", "targetId", "",
                "mods", mods, "heapGiB", heap, "shaderId", "", "settings", new Dictionary<string, object> { { "viewpoint.properties|mouse.sensitivity", sensitivity } })));
            return (string)((Dictionary<string, object>)reply["profile"])["id"];
        }
        // A game with a viewpoint settings file, an empty default mod list and one local mod; the launch JSON comes from the fixture.
        static Fixture Game()
        {
            var f = new Fixture();
            f.Write(Path.Combine(f.User, "viewpoint.properties"), Props);
            f.Write(Path.Combine(f.User, "mods", "default.txt"), Mods);
            f.Write(Path.Combine(f.User, "mods", "ModA", "mod.info"), "name=Mod A\nid=ModA\n");
            return f;
        }
        /// <summary>
        /// The order matters: index 1 is the settings file, which the crash tests check and edit by
        /// index.
        /// </summary>
        static string[] Files(Fixture f) { return new[] { Path.Combine(f.Game, "ProjectZomboid64.json"), Path.Combine(f.User, "viewpoint.properties"), Path.Combine(f.User, "mods", "default.txt") }; }
        static Dictionary<string, object> Preview(ModernController c, string id) { return J(c.Execute("playProfilePreview", P("stamp", Stamp(c), "id", id))); }
        /// <summary>
        /// Apply needs the preview's stamp. Asserting preflight with the blockers as the message
        /// makes a blocked plan fail here, with its reasons.
        /// </summary>
        static Dictionary<string, object> Apply(ModernController c, string id)
        {
            var preview = Preview(c, id);
            Assert.True((bool)preview["preflight"], string.Join(" | ", ((ArrayList)preview["blockers"]).Cast<string>()));
            return J(c.Execute("playProfileApply", P("id", id, "previewStamp", preview["previewStamp"], "confirmed", true)));
        }

        [Fact]
        public void ListShowsAnEmptyStoreWithoutRecovery()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                var list = J(c.Execute("playProfiles", P()));
                Assert.StartsWith("playProfiles:", (string)list["stamp"]);
                Assert.Empty((ArrayList)list["profiles"]);
                Assert.Null(list["selected"]);
                Assert.False((bool)((Dictionary<string, object>)list["recovery"])["pending"]);
                // An unknown payload key is refused, not ignored.
                Assert.Throws<InvalidDataException>(() => c.Execute("playProfiles", P("extra", "x")));
            }
        }

        [Fact]
        public void SaveStoresExactlyTheProfileFieldsAndStampGuardsTheStore()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                // Taken before the save. The save changes the store, so this stamp must be refused
                // afterwards.
                string stale = Stamp(c);
                string id = Save(c, "夜战", 2, "2.5", "ModA");
                var row = (Dictionary<string, object>)((ArrayList)J(new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Store(f))))["profiles"])[0];
                // The stored row holds exactly these keys, sorted ordinally. Adding a field to the
                // stored profile breaks this.
                Assert.Equal(new[] { "heapGiB", "id", "mods", "name", "settings", "shaderId", "targetId", "targetKind", "updated" }, row.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal(id, row["id"]); Assert.Equal(2, row["heapGiB"]); Assert.Equal("ModA", ((ArrayList)row["mods"])[0]);
                var summary = (Dictionary<string, object>)((ArrayList)J(c.Execute("playProfiles", P()))["profiles"])[0];
                Assert.Equal("夜战", summary["name"]);
                // The stale stamp is refused even though the payload itself is valid.
                Assert.Contains("已变化", Assert.Throws<Exception>(() => c.Execute("playProfileSave", P("stamp", stale, "id", "", "name", "x", "targetKind", "normal", "targetId", "",
                    "mods", new object[0], "heapGiB", null, "shaderId", "", "settings", new Dictionary<string, object>()))).Message);
            }
        }

        [Fact]
        public void SelectAndDeleteChangeOnlyTheStore()
        {
            using (var f = Game())
            using (var c = f.Controller())
            {
                string id = Save(c, "日常");
                var selected = J(c.Execute("playProfileSelect", P("stamp", Stamp(c), "id", id)));
                Assert.Equal(id, selected["selectedId"]);
                Assert.Equal(id, ((Dictionary<string, object>)J(c.Execute("playProfiles", P()))["selected"])["id"]);
                var deleted = J(c.Execute("playProfileDelete", P("stamp", Stamp(c), "id", id)));
                Assert.Equal("", deleted["selectedId"]);
                Assert.Empty((ArrayList)J(c.Execute("playProfiles", P()))["profiles"]);
                // Select and delete touch only the store. The game's settings file keeps its exact
                // bytes.
                Assert.Equal(Props, File.ReadAllText(Path.Combine(f.User, "viewpoint.properties")));
            }
        }

        [Fact]
        public void ExportLeavesOutTheLocalTarget()
        {
            using (var f = Game())
            using (var c = f.Controller())
            {
                string id = Save(c, "分享", 6, "3", "ModA");
                var doc = J(new JavaScriptSerializer().DeserializeObject((string)J(c.Execute("playProfileExport", P("stamp", Stamp(c), "id", id)))["json"]));
                // The share format drops id, targetKind, targetId and updated. Only portable
                // fields are exported.
                Assert.Equal(new[] { "format", "heapGiB", "mods", "name", "settings", "shaderId", "version" }, doc.Keys.OrderBy(k => k, StringComparer.Ordinal));
                // The heap stays a number (6). The setting stays the string "3", as it was saved.
                Assert.Equal("OrangePlayProfile", doc["format"]); Assert.Equal(6, doc["heapGiB"]);
                Assert.Equal("3", ((Dictionary<string, object>)doc["settings"])["viewpoint.properties|mouse.sensitivity"]);
            }
        }

        [Fact]
        public void ImportAddsANormalProfile()
        {
            using (var f = Game())
            using (var c = f.Controller())
            {
                // The share format carries no target, so an import always becomes a normal
                // profile. A null heap stays null.
                string json = "{\"format\":\"OrangePlayProfile\",\"version\":1,\"name\":\"导入\",\"mods\":[\"ModB\"],\"heapGiB\":null,\"shaderId\":\"\",\"settings\":{\"viewpoint.properties|mouse.invertY\":\"true\"}}";
                var profile = (Dictionary<string, object>)J(c.Execute("playProfileImport", P("stamp", Stamp(c), "json", json, "confirmed", true)))["profile"];
                Assert.Equal("导入", profile["name"]); Assert.Equal("normal", profile["targetKind"]); Assert.Null(profile["heapGiB"]);
                Assert.Single((ArrayList)J(c.Execute("playProfiles", P()))["profiles"]);
            }
        }

        [Fact]
        public void MalformedImportsAreRefusedAndTheStoreStaysAsItWas()
        {
            using (var f = Game())
            using (var c = f.Controller())
            {
                Save(c, "原有");
                // A snapshot of the store, to show that no refused import writes any part of it.
                string before = File.ReadAllText(Store(f));
                // The object body without braces or settings. Each case below breaks it in one
                // way.
                string good = "\"format\":\"OrangePlayProfile\",\"version\":1,\"name\":\"x\",\"mods\":[],\"heapGiB\":null,\"shaderId\":\"\"";
                // Duplicate keys and unknown versions are refused outright, not resolved by
                // last-wins or best effort.
                foreach (string json in new[] {
                    "{" + good,                                                            // truncated
                    "[{" + good + ",\"settings\":{}}]",                                    // not an object
                    "{" + good + ",\"settings\":{},\"name\":\"y\"}",                       // duplicate key
                    "{" + good + ",\"settings\":{},\"targetId\":\"Sandbox/x\"}",           // key outside the share format
                    "{" + good.Replace("\"version\":1", "\"version\":2") + ",\"settings\":{}}", // unknown version
                    ("{" + good + ",\"settings\":{}}").Replace('"', '\'') })                // single quotes: not JSON
                    Assert.ThrowsAny<Exception>(() => c.Execute("playProfileImport", P("stamp", Stamp(c), "json", json, "confirmed", true)));
                Assert.Equal(before, File.ReadAllText(Store(f)));
            }
        }

        [Fact]
        public void CaptureRecordsTheCurrentHeapSettingsAndMods()
        {
            using (var f = Game())
            using (var c = f.Controller())
            {
                // The list now names ModA, so capture has a mod to record.
                File.WriteAllText(Path.Combine(f.User, "mods", "default.txt"), "VERSION = 1,\nmods\n{\n    mod = ModA,\n}\nmaps\n{\n}\n");
                var reply = J(c.Execute("playProfileCapture", P("stamp", Stamp(c), "name", "当前", "targetKind", "normal", "targetId", "")));
                var profile = (Dictionary<string, object>)reply["profile"];
                // The heap is read from the launch JSON as it stands at capture, not taken from a
                // default.
                Assert.Equal(16, profile["heapGiB"]);
                // The value is captured as the file's text, "1.0", without reformatting.
                Assert.Equal("1.0", ((Dictionary<string, object>)profile["settings"])["viewpoint.properties|mouse.sensitivity"]);
                Assert.Equal(new ArrayList { "ModA" }, profile["mods"]);
            }
        }

        [Fact]
        public void PreviewListsTheChangesWithoutWriting()
        {
            using (var f = Game())
            using (var c = f.Controller())
            {
                // With the heap unset, only the mods and setting groups appear in the plan.
                string id = Save(c, "预览", null, "2.5", "ModA");
                var preview = Preview(c, id);
                Assert.True((bool)preview["preflight"]);
                Assert.StartsWith("playPreview:", (string)preview["previewStamp"]);
                var groups = ((ArrayList)preview["changes"]).Cast<Dictionary<string, object>>().Select(x => (string)x["group"]).OrderBy(x => x).ToArray();
                Assert.Equal(new[] { "mods", "setting" }, groups);
                // Preview writes nothing: the settings file is unchanged and no journal is
                // created.
                Assert.Equal(Props, File.ReadAllText(Path.Combine(f.User, "viewpoint.properties")));
                Assert.False(File.Exists(Journal(f)));
            }
        }

        [Fact]
        public void ApplyWritesEveryFileOfThePlan()
        {
            using (var f = Game())
            using (var c = f.Controller())
            {
                string id = Save(c, "应用", 2, "2.5", "ModA");
                var result = Apply(c, id);
                Assert.Equal("completed", result["status"]);
                // A 2 GiB heap is written as -Xmx2g.
                Assert.Contains("-Xmx2g", File.ReadAllText(Path.Combine(f.Game, "ProjectZomboid64.json")));
                Assert.Contains("mouse.sensitivity=2.5", File.ReadAllText(Path.Combine(f.User, "viewpoint.properties")));
                Assert.Contains("mod = ModA,", File.ReadAllText(Path.Combine(f.User, "mods", "default.txt")));
                // A successful apply removes its journal.
                Assert.False(File.Exists(Journal(f)));
                // Applying the same profile again finds nothing to change.
                Assert.Equal("unchanged", Apply(c, id)["status"]);
            }
        }

        [Fact]
        public void FailureDuringApplyRollsBackTheWrittenFiles()
        {
            using (var f = Game())
            using (var c = f.Controller())
            {
                string id = Save(c, "中断", null, "2.5", "ModA");
                var before = Files(f).Select(File.ReadAllBytes).ToArray();
                int writes = 0;
                // The progress text is reported once per file write. Throwing on the second write
                // means the first file is already replaced, so rollback has something to undo.
                c.Progress = (v, t) => { if (t.StartsWith("正在应用已确认的游玩配置") && ++writes == 2) throw new IOException("模拟写入失败。"); };
                var result = Apply(c, id);
                Assert.Equal("failed", result["status"]);
                Assert.Contains("已恢复应用前的文件", (string)result["message"]);
                // All three files are back byte for byte, including the one already written.
                Assert.Equal(before, Files(f).Select(File.ReadAllBytes).ToArray());
                Assert.False(File.Exists(Journal(f)));
            }
        }

        // Leaves the disk exactly as a crash at the second file write would: first file replaced, journal and backups present.
        static void Crash(Fixture f, ModernController c, string id)
        {
            string apply = Path.GetDirectoryName(Journal(f));
            Dictionary<string, byte[]> disk = null; int writes = 0;
            c.Progress = (v, t) => {
                // Only the second write counts. At that point the first file is replaced and the
                // journal and backups are on disk.
                if (!t.StartsWith("正在应用已确认的游玩配置") || ++writes != 2) return;
                // Snapshots everything in the apply folder together with the three target files.
                disk = Directory.GetFiles(apply, "*", SearchOption.AllDirectories).Concat(Files(f)).ToDictionary(p => p, File.ReadAllBytes);
            };
            // The apply runs to completion. Writing the snapshot back over the result reproduces a
            // process that stopped mid-apply.
            Assert.Equal("completed", Apply(c, id)["status"]);
            // Cleared so that no later apply in the test takes another snapshot.
            c.Progress = null;
            // The folders are recreated first, since the finished apply may have removed them.
            foreach (var pair in disk) { Directory.CreateDirectory(Path.GetDirectoryName(pair.Key)); File.WriteAllBytes(pair.Key, pair.Value); }
        }

        [Fact]
        public void InterruptedApplyBlocksMutationsUntilRecoveryRestoresTheFiles()
        {
            using (var f = Game())
            using (var c = f.Controller())
            {
                string id = Save(c, "崩溃", null, "2.5", "ModA");
                var before = Files(f).Select(File.ReadAllBytes).ToArray();
                Crash(f, c, id);
                // With the heap unset, the launch JSON is not in the plan, so the first file
                // written is the settings file.
                Assert.NotEqual(before[1], File.ReadAllBytes(Files(f)[1]));
                // While a journal is pending, store mutations are refused.
                Assert.Contains("尚未恢复", Assert.Throws<Exception>(() => c.Execute("playProfileSelect", P("stamp", Stamp(c), "id", id))).Message);
                var recovery = (Dictionary<string, object>)J(c.Execute("playProfiles", P()))["recovery"];
                Assert.True((bool)recovery["canRecover"]);
                Assert.Equal("pending", recovery["state"]);
                // Recovery uses its own stamp from the listing's recovery block, not the listing
                // stamp.
                var result = J(c.Execute("playProfileRecover", P("stamp", recovery["stamp"], "confirmed", true)));
                Assert.Equal("recovered", result["status"]);
                Assert.False((bool)result["recoveryPending"]);
                Assert.Equal(before, Files(f).Select(File.ReadAllBytes).ToArray());
                Assert.False(File.Exists(Journal(f)));
                // Throws nothing once recovery has finished.
                c.Execute("playProfileSelect", P("stamp", Stamp(c), "id", id));
            }
        }

        [Fact]
        public void RecoveryNeverOverwritesAFileChangedAfterTheCrash()
        {
            using (var f = Game())
            using (var c = f.Controller())
            {
                string id = Save(c, "冲突", null, "2.5", "ModA");
                Crash(f, c, id);
                var recovery = (Dictionary<string, object>)J(c.Execute("playProfiles", P()))["recovery"];
                // The file no longer matches what the apply wrote, so restoring the backup would
                // discard this edit.
                File.WriteAllText(Files(f)[1], "mouse.sensitivity=9\n");
                // Returned as a status, not thrown. The journal is kept and the edited file is
                // left as the user wrote it.
                Assert.Equal("recoveryRequired", J(c.Execute("playProfileRecover", P("stamp", recovery["stamp"], "confirmed", true)))["status"]);
                recovery = (Dictionary<string, object>)J(c.Execute("playProfiles", P()))["recovery"];
                Assert.Equal("conflict", recovery["state"]);
                Assert.False((bool)recovery["canRecover"]);
                Assert.Equal("mouse.sensitivity=9\n", File.ReadAllText(Files(f)[1]));
                Assert.True(File.Exists(Journal(f)));
            }
        }

        [Fact]
        public void HeapArraysRewritesOnlyTheVmArgsArraysAsForceTakeoverUsesIt()
        {
            string text = "{\r\n\t\"mainClass\": \"zombie/gameStates/MainScreenState\",\r\n\t\"vmArgs\": [\r\n\t\t\"-javaagent:buddy.jar\",\r\n\t\t\"-Dzomboid.steam=\\u0031\",\r\n\t\t\"-Xmx3072m\"\r\n\t],\r\n" +
                "\t\"windows\": { \"x64\": { \"vmArgs\": [ \"-agentlib:jdwp\" ] } }\r\n}\r\n";
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            // Unchanged arrays give back identical bytes, with no reserialization of the
            // surrounding text.
            Assert.Equal(bytes, PlayProfileJson.HeapArrays(bytes, PlayProfileJson.Object(text, 2097152, 64)));
            var root = PlayProfileJson.Object(text, 2097152, 64);
            // Drops one entry at the root and empties the nested array. Only those two array spans
            // may change in the output.
            root["vmArgs"] = ((object[])root["vmArgs"]).Cast<string>().Where(a => !a.StartsWith("-javaagent:")).ToArray();
            ((Dictionary<string, object>)((Dictionary<string, object>)root["windows"])["x64"])["vmArgs"] = new string[0];
            Assert.Equal(text.Replace("\t\t\"-javaagent:buddy.jar\",\r\n", "").Replace("[ \"-agentlib:jdwp\" ]", "[]"),
                System.Text.Encoding.UTF8.GetString(PlayProfileJson.HeapArrays(bytes, root)));
            // The tree no longer matches the arrays found in the text, so it is refused rather
            // than partly written.
            root["windows"] = new Dictionary<string, object>();
            Assert.Throws<InvalidDataException>(() => PlayProfileJson.HeapArrays(bytes, root));
            // A second root "vmArgs" key is refused at parse time.
            Assert.Throws<InvalidDataException>(() => PlayProfileJson.Object(text.Replace("\"mainClass\"", "\"vmArgs\""), 2097152, 64));
        }
    }
}
