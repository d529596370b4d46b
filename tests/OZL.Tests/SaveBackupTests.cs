using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace SYRONEX.Tests
{
    public class SaveBackupTests
    {
        // A save the game wrote: a chunk, a player file and an empty folder.
        static string Save(Fixture f, string id)
        {
            // Ids are "mode/name" with one slash; part 1 is the save folder name.
            string root = Path.Combine(f.User, "Saves", id.Split('/')[0], id.Split('/')[1]);
            f.Write(Path.Combine(root, "map", "1", "2.bin"), "chunk-" + id);
            f.Write(Path.Combine(root, "players.db"), "players");
            // An empty folder is included so the archive must keep folders without files.
            Directory.CreateDirectory(Path.Combine(root, "isoregiondata"));
            return root;
        }
        static Dictionary<string, object> Create(ModernController c, string id, string label)
        {
            return (Dictionary<string, object>)Fixture.Json(c.Execute("backupCreate", Fixture.P("id", id, "label", label)))["archive"];
        }
        static object[] Archives(ModernController c, string id)
        {
            return ((ArrayList)Fixture.Json(c.Execute("backupList", Fixture.P("id", id)))["archives"]).Cast<object>().ToArray();
        }
        static string Zip(Fixture f, string id, string backupId)
        {
            // Finds the archive in any subfolder whose path contains "/mode/name/", with
            // backslashes normalised first. Single fails on zero or several matches.
            return Directory.GetFiles(Path.Combine(f.Data, "save-backups"), backupId + ".zip", SearchOption.AllDirectories).Single(p => p.Replace('\\', '/').Contains("/" + id + "/"));
        }

        [Fact]
        public void BackupCreateArchivesTheSaveFolder()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                Save(f, "Sandbox/Town");
                var row = Create(c, "Sandbox/Town", "before raid");
                Assert.Equal("before raid", row["label"]);
                // Only files are counted, so the two folders are not.
                Assert.Equal(2, row["fileCount"]);
                // bytes is the total size of the file contents: 18 + 7 = 25.
                Assert.Equal(("chunk-Sandbox/Town" + "players").Length, row["bytes"]);
                Assert.Equal(false, row["automatic"]);
                using (var zip = ZipFile.OpenRead(Zip(f, "Sandbox/Town", (string)row["id"])))
                {
                    // Folders are stored as their own entries, including the empty isoregiondata/
                    // and the intermediate map/. The save sits under save/ next to the backup.json
                    // manifest.
                    Assert.Equal(new[] { "backup.json", "save/isoregiondata/", "save/map/", "save/map/1/", "save/map/1/2.bin", "save/players.db" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                    using (var r = new StreamReader(zip.GetEntry("save/map/1/2.bin").Open())) Assert.Equal("chunk-Sandbox/Town", r.ReadToEnd());
                }
                // Assert.Throws matches the exact type, so a missing save raises a plain Exception
                // here.
                Assert.Throws<Exception>(() => c.Execute("backupCreate", Fixture.P("id", "Sandbox/Missing", "label", "")));
                // An 81-character label is over the limit.
                Assert.Throws<InvalidOperationException>(() => c.Execute("backupCreate", Fixture.P("id", "Sandbox/Town", "label", new string('x', 81))));
            }
        }

        [Fact]
        public void BackupListShowsArchivesNewestFirstWithoutPathsAndWarnsOfBrokenOnes()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                Save(f, "Sandbox/Town");
                // An empty label is stored and then listed as "手动备份".
                string first = (string)Create(c, "Sandbox/Town", "one")["id"], second = (string)Create(c, "Sandbox/Town", "")["id"];
                // A file named like a backup but not a zip shows up as a warning headed by its
                // name, never as a row.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(Zip(f, "Sandbox/Town", first)), "20200101-000000-000-abcdef12.zip"), "not a zip");
                var reply = Fixture.Json(c.Execute("backupList", Fixture.P("id", "Sandbox/Town")));
                var rows = ((ArrayList)reply["archives"]).Cast<Dictionary<string, object>>().ToArray();
                // Newest first: the second backup lists before the first.
                Assert.Equal(new[] { second, first }, rows.Select(r => (string)r["id"]));
                Assert.Equal("手动备份", rows[0]["label"]);
                // The exact key set and order; a row never carries a path.
                Assert.Equal(new[] { "id", "label", "createdUtc", "bytes", "fileCount", "automatic", "recovery" }, rows[0].Keys);
                Assert.StartsWith("20200101-000000-000-abcdef12：", (string)((ArrayList)reply["warnings"])[0]);
                // A save with no backups, here not even on disk, lists nothing.
                Assert.Empty(Archives(c, "Survivor/Other"));
            }
        }

        [Fact]
        public void BackupInventoryCountsBackupsOfEverySave()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                Save(f, "Sandbox/Town"); Save(f, "Apocalypse/Farm");
                string id = (string)Create(c, "Sandbox/Town", "x")["id"]; Create(c, "Sandbox/Town", "y");
                var rows = ((ArrayList)Fixture.Json(c.Execute("backupInventory", Fixture.P()))["saves"]).Cast<Dictionary<string, object>>().ToArray();
                // Saves without backups are listed too, sorted by id.
                Assert.Equal(new[] { "Apocalypse/Farm", "Sandbox/Town" }, rows.Select(r => (string)r["id"]));
                // With no backups the count is 0 and latestUtc is empty.
                Assert.Equal(0, rows[0]["count"]); Assert.Equal("", rows[0]["latestUtc"]);
                Assert.Equal(2, rows[1]["count"]); Assert.Equal("Town", rows[1]["name"]); Assert.Equal("Sandbox", rows[1]["mode"]);
                // latestUtc shares the backup id's first four characters, followed by "-".
                Assert.StartsWith(id.Substring(0, 4) + "-", (string)rows[1]["latestUtc"]);
            }
        }

        [Fact]
        public void BackupRestoreBringsBackTheArchivedFilesAfterAProtectionBackup()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string root = Save(f, "Sandbox/Town");
                string id = (string)Create(c, "Sandbox/Town", "good")["id"];
                // Changes made after the backup: the restore must undo this edit and drop the
                // added chunk.
                File.WriteAllText(Path.Combine(root, "players.db"), "dead");
                f.Write(Path.Combine(root, "map", "9", "9.bin"), "new chunk");
                var reply = Fixture.Json(c.Execute("backupRestore", Fixture.P("id", "Sandbox/Town", "backupId", id, "confirmed", true)));
                Assert.Equal("players", File.ReadAllText(Path.Combine(root, "players.db")));
                Assert.Equal("chunk-Sandbox/Town", File.ReadAllText(Path.Combine(root, "map", "1", "2.bin")));
                // Anything not in the archive is removed, down to its folder.
                Assert.False(Directory.Exists(Path.Combine(root, "map", "9")));
                Assert.True(Directory.Exists(Path.Combine(root, "isoregiondata")));
                // The work folder is left empty once the restore finishes.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(f.User, "OrangeSaveWork")));
                // The restore first archives the current state; the reply names that archive.
                var protection = Archives(c, "Sandbox/Town").Cast<Dictionary<string, object>>().Single(r => (string)r["id"] == (string)reply["recoveryBackupId"]);
                Assert.Equal(true, protection["recovery"]);
                using (var zip = ZipFile.OpenRead(Zip(f, "Sandbox/Town", (string)protection["id"])))
                using (var r = new StreamReader(zip.GetEntry("save/players.db").Open())) Assert.Equal("dead", r.ReadToEnd());
            }
        }

        [Fact]
        public void BackupRestoreRefusesAWrongStampAnUnconfirmedRequestAndMultiplayer()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string root = Save(f, "Sandbox/Town"); Save(f, "Sandbox/Other"); Save(f, "Multiplayer/Server");
                string other = (string)Create(c, "Sandbox/Other", "")["id"];
                string mp = (string)Create(c, "Multiplayer/Server", "")["id"];
                File.WriteAllText(Path.Combine(root, "players.db"), "kept");
                // A backup id of another save is looked up only in this save's folder, so it is
                // not found.
                Assert.Throws<FileNotFoundException>(() => c.Execute("backupRestore", Fixture.P("id", "Sandbox/Town", "backupId", other, "confirmed", true)));
                // A backup id with a path in it is refused outright.
                Assert.Throws<InvalidOperationException>(() => c.Execute("backupRestore", Fixture.P("id", "Sandbox/Town", "backupId", "../Other/" + other, "confirmed", true)));
                // An unconfirmed restore fails with a plain Exception.
                Assert.Equal("操作需要明确确认。", Assert.Throws<Exception>(() => c.Execute("backupRestore", Fixture.P("id", "Sandbox/Other", "backupId", other, "confirmed", false))).Message);
                Assert.Equal("联机存档只读。", Assert.Throws<InvalidOperationException>(() => c.Execute("backupRestore", Fixture.P("id", "Multiplayer/Server", "backupId", mp, "confirmed", true))).Message);
                // A backup whose manifest names another save is refused as well.
                string forged = Path.Combine(Path.GetDirectoryName(Zip(f, "Sandbox/Other", other).Replace("/Other/", "/Town/")), other + ".zip");
                Directory.CreateDirectory(Path.GetDirectoryName(forged)); File.Copy(Zip(f, "Sandbox/Other", other), forged);
                Assert.Throws<InvalidDataException>(() => c.Execute("backupRestore", Fixture.P("id", "Sandbox/Town", "backupId", other, "confirmed", true)));
                // None of the refused restores touched the save.
                Assert.Equal("kept", File.ReadAllText(Path.Combine(root, "players.db")));
                // The unconfirmed restore of Other made no protection backup.
                Assert.Single(Archives(c, "Sandbox/Other"));
            }
        }

        [Fact]
        public void BackupRestoreLeavesTheSaveAloneWhenTheArchiveWasTamperedWith()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string root = Save(f, "Sandbox/Town");
                string extra = (string)Create(c, "Sandbox/Town", "")["id"], escape = (string)Create(c, "Sandbox/Town", "")["id"];
                // Adds an entry the manifest does not list.
                using (var zip = ZipFile.Open(Zip(f, "Sandbox/Town", extra), ZipArchiveMode.Update))
                using (var w = new StreamWriter(zip.CreateEntry("save/extra.txt").Open())) w.Write("x");
                using (var zip = ZipFile.Open(Zip(f, "Sandbox/Town", escape), ZipArchiveMode.Update))
                {
                    // Swaps players.db for an entry whose path climbs out of the save.
                    zip.GetEntry("save/players.db").Delete();
                    using (var w = new StreamWriter(zip.CreateEntry("save/../../escaped.db").Open())) w.Write("players");
                }
                File.WriteAllText(Path.Combine(root, "players.db"), "current");
                // The extra entry is caught as a mismatch with the manifest, and nothing is
                // restored.
                Assert.Equal("备份内容与清单不一致，未恢复。", Assert.Throws<InvalidDataException>(() => c.Execute("backupRestore", Fixture.P("id", "Sandbox/Town", "backupId", extra, "confirmed", true))).Message);
                Assert.Equal("存档文件路径越界。", Assert.Throws<IOException>(() => c.Execute("backupRestore", Fixture.P("id", "Sandbox/Town", "backupId", escape, "confirmed", true))).Message);
                Assert.Equal("current", File.ReadAllText(Path.Combine(root, "players.db")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(f.User, "OrangeSaveWork")));
                // The escaping entry was written nowhere in the fixture.
                Assert.Empty(Directory.GetFiles(f.Root, "escaped.db", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void BackupDeleteRemovesOnlyThatArchive()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                Save(f, "Sandbox/Town");
                string one = (string)Create(c, "Sandbox/Town", "1")["id"], two = (string)Create(c, "Sandbox/Town", "2")["id"];
                string path = Zip(f, "Sandbox/Town", one);
                c.Execute("backupDelete", Fixture.P("id", "Sandbox/Town", "backupId", one, "confirmed", true));
                Assert.False(File.Exists(path));
                Assert.Equal(two, ((Dictionary<string, object>)Archives(c, "Sandbox/Town").Single())["id"]);
                // Deleting the same id again finds nothing.
                Assert.Throws<FileNotFoundException>(() => c.Execute("backupDelete", Fixture.P("id", "Sandbox/Town", "backupId", one, "confirmed", true)));
            }
        }

        [Fact]
        public void BackupSettingsStartFromDefaults()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                var s = Fixture.Json(c.Execute("backupSettings", Fixture.P()));
                // The default folder is save-backups under the full data path.
                Assert.Equal(Path.Combine(Path.GetFullPath(f.Data), "save-backups"), s["directory"]);
                Assert.Equal(10, s["retention"]); Assert.Equal(false, s["afterExit"]); Assert.Equal("", s["lastRunUtc"]);
            }
        }

        [Fact]
        public void BackupSettingsSaveStoresTheChoiceAndNewBackupsGoThere()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                Save(f, "Sandbox/Town");
                string elsewhere = Path.Combine(f.Root, "elsewhere");
                c.Execute("backupSettingsSave", Fixture.P("directory", elsewhere, "retention", 3, "afterExit", true));
                // Omitting directory keeps the one saved before.
                c.Execute("backupSettingsSave", Fixture.P("retention", 4, "afterExit", true));
                var s = Fixture.Json(c.Execute("backupSettings", Fixture.P()));
                Assert.Equal(elsewhere, s["directory"]); Assert.Equal(4, s["retention"]); Assert.Equal(true, s["afterExit"]);
                string id = (string)Create(c, "Sandbox/Town", "")["id"];
                // New archives go under the new folder.
                Assert.Single(Directory.GetFiles(elsewhere, id + ".zip", SearchOption.AllDirectories));
                // A backup folder inside Saves is refused.
                Assert.Throws<InvalidOperationException>(() => c.Execute("backupSettingsSave", Fixture.P("directory", Path.Combine(f.User, "Saves", "x"), "retention", 3, "afterExit", true)));
                Assert.Throws<InvalidOperationException>(() => c.Execute("backupSettingsSave", Fixture.P("retention", 0, "afterExit", true)));
                // The refused saves left the stored retention as it was.
                Assert.Equal(4, Fixture.Json(c.Execute("backupSettings", Fixture.P()))["retention"]);
            }
        }

        [Fact]
        public void WorldEditRecoveryListsNothingPendingAndWarnsOfABrokenRecord()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                var empty = Fixture.Json(c.Execute("worldEditRecovery", Fixture.P()));
                Assert.Equal(false, empty["pending"]); Assert.Empty((ArrayList)empty["entries"]);
                // A record whose id field does not match its file name is invalid.
                f.Write(Path.Combine(f.Data, "world-edits", new string('a', 32) + ".json"), "{\"id\":\"other\"}");
                var broken = Fixture.Json(c.Execute("worldEditRecovery", Fixture.P()));
                Assert.Empty((ArrayList)broken["entries"]);
                Assert.Equal(new string('a', 32) + "：世界编辑恢复记录无效。", ((ArrayList)broken["warnings"])[0]);
                // Recovering that invalid record fails too.
                Assert.Throws<InvalidDataException>(() => c.Execute("worldEditRecover", Fixture.P("id", new string('a', 32), "stamp", "x", "confirmed", true)));
                // An id with a path in it is refused.
                Assert.Throws<InvalidOperationException>(() => c.Execute("worldEditRecover", Fixture.P("id", "../x", "stamp", "x", "confirmed", true)));
            }
        }

        // map_meta.bin as SafehouseCatalog reads it: "META", world version, one map cell, then the safehouse claims.
        static byte[] MapMeta(int x, int y, int w, int h, string owner, string title)
        {
            var m = new MemoryStream();
            // Ints are written big-endian, high byte first.
            Action<int> i = v => m.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }, 0, 4);
            // Strings are a two-byte big-endian length followed by UTF-8 bytes; "Kate" is 00 04
            // then 4 bytes.
            Action<string> t = v => { var b = Encoding.UTF8.GetBytes(v); m.WriteByte((byte)(b.Length >> 8)); m.WriteByte((byte)b.Length); m.Write(b, 0, b.Length); };
            m.Write(Encoding.ASCII.GetBytes("META"), 0, 4); i(249); i(0); i(0); i(0); i(0); i(0); i(0);
            // One claim with the given corner and size, the owner, one member "friend", the title
            // and a place name.
            i(1); i(x); i(y); i(w); i(h); t(owner); i(0); i(1); t("friend"); i(0); i(0); t(title); i(0); i(0); t("Muldraugh"); i(0);
            return m.ToArray();
        }

        [Fact]
        public void HouseCatalogListReadsTheSafehouseClaims()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string root = Save(f, "Sandbox/Town");
                File.WriteAllBytes(Path.Combine(root, "map_meta.bin"), MapMeta(100, 200, 10, 6, "Kate", ""));
                var reply = Fixture.Json(c.Execute("houseCatalogList", Fixture.P("sourceId", "Sandbox/Town")));
                Assert.Equal("detected", reply["state"]); Assert.Equal(249, reply["worldVersion"]);
                var house = (Dictionary<string, object>)((ArrayList)reply["houses"]).Cast<object>().Single();
                // With an empty title the name falls back to "Kate 的安全屋".
                Assert.Equal("Kate 的安全屋", house["name"]); Assert.Equal(new[] { "friend" }, ((ArrayList)house["members"]).Cast<string>());
                var bounds = (Dictionary<string, object>)house["bounds"];
                // Bounds are inclusive: max = min + size − 1, so 100 + 10 − 1 = 109 and 200 + 6 −
                // 1 = 205.
                Assert.Equal(new[] { 100, 200, 109, 205 }, new[] { bounds["minX"], bounds["minY"], bounds["maxX"], bounds["maxY"] }.Cast<int>());
                // A width of 0 makes the catalog unreadable.
                File.WriteAllBytes(Path.Combine(root, "map_meta.bin"), MapMeta(100, 200, 0, 6, "Kate", ""));
                Assert.Equal("unreadable", Fixture.Json(c.Execute("houseCatalogList", Fixture.P("sourceId", "Sandbox/Town")))["state"]);
            }
        }

        // WorldDictionary.bin (format 1, every table empty) and a B42 world249 chunk with a valid CRC, as SafehouseTransferFormat reads them.
        static byte[] Dictionary() { var b = new byte[43]; b[3] = 1; return b; }
        static byte[] Chunk(string text)
        {
            // A 17-byte header comes before the payload.
            var payload = Encoding.UTF8.GetBytes(text); var b = new byte[17 + payload.Length]; payload.CopyTo(b, 17);
            Action<int, int> i = (at, v) => { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; };
            // A standard reflected CRC-32 (polynomial 0xEDB88320, start all ones, inverted at the
            // end) over the payload only.
            uint crc = uint.MaxValue; for (int k = 17; k < b.Length; k++) { crc ^= b[k]; for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1; }
            // Writes 249 at offset 1, the total length at 5 and the CRC at 13, all big-endian. The
            // remaining header bytes stay zero.
            i(1, 249); i(5, b.Length); i(13, unchecked((int)~crc)); return b;
        }
        static string[] Houses(Fixture f)
        {
            // Both saves hold a chunk at the same map/12/25 with different text, so a transfer
            // overwrites the target's chunk.
            foreach (string id in new[] { "Sandbox/Source", "Sandbox/Target" })
            {
                string root = Path.Combine(f.User, "Saves", "Sandbox", id.Split('/')[1]);
                Directory.CreateDirectory(Path.Combine(root, "map", "12")); File.WriteAllBytes(Path.Combine(root, "WorldDictionary.bin"), Dictionary());
                File.WriteAllBytes(Path.Combine(root, "map", "12", "25.bin"), Chunk("house in " + id));
            }
            string source = Path.Combine(f.User, "Saves", "Sandbox", "Source");
            // Only the source has a safehouse claim.
            File.WriteAllBytes(Path.Combine(source, "map_meta.bin"), MapMeta(100, 200, 10, 6, "Kate", "Farmhouse"));
            return new[] { source, Path.Combine(f.User, "Saves", "Sandbox", "Target") };
        }
        static Dictionary<string, object> Preview(ModernController c)
        {
            var catalog = Fixture.Json(c.Execute("houseCatalogList", Fixture.P("sourceId", "Sandbox/Source")));
            string house = (string)((Dictionary<string, object>)((ArrayList)catalog["houses"])[0])["id"];
            return Fixture.Json(c.Execute("houseTransferPreview", Fixture.P("sourceId", "Sandbox/Source", "targetId", "Sandbox/Target", "houseId", house, "catalogStamp", catalog["stamp"], "marginChunks", 0)));
        }
        [Fact]
        public void HouseTransferPreviewCountsTheChunksOfTheChosenHouse()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                Houses(f);
                var view = Preview(c);
                Assert.Empty((ArrayList)view["errors"]);
                // The single chunk is copied and replaces the one existing chunk in the target.
                Assert.Equal(true, view["canTransfer"]); Assert.Equal(1, view["chunkCount"]); Assert.Equal(1, view["overwrittenChunks"]);
                Assert.StartsWith("autoHouse:", (string)view["previewStamp"]);
            }
        }
        [Fact]
        public void HouseTransferApplyMovesTheHouseAndWorldEditRecoverUndoesIt()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                var roots = Houses(f); string chunk = Path.Combine(roots[1], "map", "12", "25.bin");
                var result = Fixture.Json(c.Execute("houseTransferApply", Fixture.P("previewStamp", Preview(c)["previewStamp"], "confirmed", true)));
                // The target's chunk is now byte-for-byte the source's.
                Assert.Equal(File.ReadAllBytes(Path.Combine(roots[0], "map", "12", "25.bin")), File.ReadAllBytes(chunk));
                Assert.True(File.Exists(Path.Combine(roots[1], "WorldDictionary.bin")));
                // The apply archived the whole target first, marked as a recovery backup.
                var backup = Archives(c, "Sandbox/Target").Cast<Dictionary<string, object>>().Single();
                Assert.Equal("房屋迁移前的完整存档", backup["label"]); Assert.Equal(true, backup["recovery"]);
                var recovery = Fixture.Json(c.Execute("worldEditRecovery", Fixture.P()));
                var entry = (Dictionary<string, object>)((ArrayList)recovery["entries"])[0];
                // The entry is listed, but nothing is pending.
                Assert.Equal(result["recoveryId"], entry["id"]); Assert.Equal(true, entry["supported"]); Assert.Equal(false, recovery["pending"]);
                // A stamp other than the entry's is refused.
                Assert.Throws<InvalidOperationException>(() => c.Execute("worldEditRecover", Fixture.P("id", entry["id"], "stamp", "worldEdit:0", "confirmed", true)));
                c.Execute("worldEditRecover", Fixture.P("id", entry["id"], "stamp", entry["stamp"], "confirmed", true));
                // Chunk is deterministic, so rebuilding it gives the target's original bytes.
                Assert.Equal(Chunk("house in Sandbox/Target"), File.ReadAllBytes(chunk));
                // A recovered entry leaves the list.
                Assert.Empty((ArrayList)Fixture.Json(c.Execute("worldEditRecovery", Fixture.P()))["entries"]);
            }
        }
    }
}
