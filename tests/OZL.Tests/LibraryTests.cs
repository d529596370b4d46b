using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SYRONEX.Tests
{
    // Mod profiles, saves, mod catalog, shaders, settings, servers, playtime and the version library,
    // each driven through ModernController.Execute over folders the test builds.
    public class LibraryTests
    {
        /// <summary>
        /// The base64 text must round-trip unchanged: it is written as bytes and expected back
        /// verbatim inside a data URL.
        /// </summary>
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
        static object[] A(params object[] items) { return items; }
        static object[] List(object value) { return ((IEnumerable)value).Cast<object>().ToArray(); }
        static Dictionary<string, object> Row(object value) { return (Dictionary<string, object>)value; }
        /// <summary>
        /// Replies go through JSON as the page sees them, so numbers are ints and lists are
        /// ArrayLists.
        /// </summary>
        static Dictionary<string, object> Run(ModernController c, string action, params object[] pairs) { return Fixture.Json(c.Execute(action, Fixture.P(pairs))); }
        /// <summary>
        /// ThrowsAny also accepts derived exceptions, so these refusals are not bound to an exact
        /// exception type.
        /// </summary>
        static string Refused(Func<object> job) { return Assert.ThrowsAny<Exception>(job).Message; }
        static string DefaultList(params string[] mods) { return "VERSION = 1,\nmods\n{\n" + string.Concat(mods.Select(m => "    mod = " + m + ",\n")) + "}\nmaps\n{\n}\n"; }
        /// <summary>
        /// Ids are captured with \w+, in file order; an id with other characters would not be
        /// matched.
        /// </summary>
        static string[] Active(string file) { return System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file), @"mod = (\w+),").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).ToArray(); }

        // A B42 game whose version the text fallback names, with user mods ModA and ModB (ModB requires ModA).
        static Fixture Mods(string defaultMods = null)
        {
            var f = new Fixture();
            // The catalog's version folder choice depends on this game version.
            f.Write(Path.Combine(f.Game, "version.txt"), "42.12.3");
            f.Write(Path.Combine(f.User, "mods", "ModA", "mod.info"), "name=Mod A\nid=ModA\n");
            // ModB requires ModA, which drives every ordering assert below.
            f.Write(Path.Combine(f.User, "mods", "ModB", "mod.info"), "name=Mod B\nid=ModB\nrequire=ModA\n");
            if (defaultMods != null) f.Write(Path.Combine(f.User, "mods", "default.txt"), defaultMods);
            return f;
        }
        static string SaveProfile(ModernController c, string name, params object[] mods)
        {
            // Every profile write needs the stamp from a fresh read.
            string stamp = (string)Run(c, "modProfiles")["stamp"];
            return (string)Run(c, "modProfileSave", "stamp", stamp, "name", name, "mods", mods)["id"];
        }

        [Fact]
        public void ModProfilesListsStoredProfilesAndTheActiveDefaultMods()
        {
            using (var f = Mods(DefaultList("ModA")))
            using (var c = f.Controller())
            {
                SaveProfile(c, "双模组", "ModA", "ModB");
                var list = Run(c, "modProfiles");
                var profile = Row(List(list["profiles"]).Single());
                Assert.Equal("双模组", profile["name"]);
                Assert.Equal(2, profile["modCount"]);
                Assert.Equal(new object[] { "ModA" }, List(list["activeMods"]));
            }
        }

        [Fact]
        public void ModProfileSaveStoresTheProfileAndRefusesAStaleStamp()
        {
            using (var f = Mods())
            using (var c = f.Controller())
            {
                string stamp = (string)Run(c, "modProfiles")["stamp"];
                var saved = Run(c, "modProfileSave", "stamp", stamp, "name", "单人", "mods", A("ModB", "ModA"));
                // Saving keeps the order given; dependency ordering happens only when the profile
                // is activated.
                Assert.Equal(new object[] { "ModB", "ModA" }, List(saved["mods"]));
                Assert.Contains((string)saved["id"], File.ReadAllText(Directory.GetFiles(Path.Combine(f.Data, "mod-profiles")).Single()));
                // Each write changes the stamp, so reusing the stamp read before the save throws.
                Assert.Contains("请刷新", Refused(() => c.Execute("modProfileSave", Fixture.P("stamp", stamp, "name", "又一个", "mods", A("ModA")))));
            }
        }

        [Fact]
        public void ModProfileGetReadsOneProfileAndRefusesAnUnknownId()
        {
            using (var f = Mods())
            using (var c = f.Controller())
            {
                string id = SaveProfile(c, "读取", "ModA");
                var profile = Run(c, "modProfileGet", "id", id);
                Assert.Equal("读取", profile["name"]);
                Assert.Equal(new object[] { "ModA" }, List(profile["mods"]));
                // An id that reaches outside the profile folder is refused.
                Assert.Contains("无效模组配置标识", Refused(() => c.Execute("modProfileGet", Fixture.P("id", "../default"))));
            }
        }

        [Fact]
        public void ModProfileDeleteRemovesTheProfileAndRefusesAStaleStamp()
        {
            using (var f = Mods())
            using (var c = f.Controller())
            {
                string id = SaveProfile(c, "删除", "ModA");
                string stamp = (string)Run(c, "modProfiles")["stamp"];
                Assert.Contains("已删除", (string)Run(c, "modProfileDelete", "id", id, "stamp", stamp)["message"]);
                Assert.Empty(List(Run(c, "modProfiles")["profiles"]));
                Assert.Contains("请刷新", Refused(() => c.Execute("modProfileDelete", Fixture.P("id", id, "stamp", stamp))));
            }
        }

        [Fact]
        public void ModProfileActivateWritesTheDefaultListInDependencyOrderAndNeedsConfirmation()
        {
            using (var f = Mods(DefaultList("ModA")))
            using (var c = f.Controller())
            {
                string id = SaveProfile(c, "启用", "ModB", "ModA");
                string stamp = (string)Run(c, "modProfiles")["stamp"];
                // Activation without confirmation throws.
                Assert.Contains("明确确认", Refused(() => c.Execute("modProfileActivate", Fixture.P("id", id, "stamp", stamp, "confirmed", false))));
                Assert.Contains("已启用", (string)Run(c, "modProfileActivate", "id", id, "stamp", stamp, "confirmed", true)["message"]);
                // ModB requires ModA, so activation writes ModA first although the profile lists
                // ModB first.
                Assert.Equal(new[] { "ModA", "ModB" }, Active(Path.Combine(f.User, "mods", "default.txt")));
                // Activation leaves exactly one mod-profile-* backup folder behind when it
                // overwrites default.txt.
                Assert.Single(Directory.GetDirectories(Path.Combine(f.Data, "backups"), "mod-profile-*"));
            }
        }

        [Fact]
        public void ModSortPutsRequiredModsFirstAndReportsAnInvalidId()
        {
            using (var f = Mods())
            using (var c = f.Controller())
            {
                var sorted = Run(c, "modSort", "mods", A("ModB", "ModA"));
                Assert.Equal(new object[] { "ModA", "ModB" }, List(sorted["mods"]));
                Assert.Equal(true, sorted["changed"]);
                // An id with a comma is reported in errors rather than thrown.
                Assert.NotEmpty(List(Run(c, "modSort", "mods", A("Mod,A"))["errors"]));
            }
        }

        [Fact]
        public void ModAutoSortReordersTheDefaultListAndRefusesUnknownKeys()
        {
            using (var f = Mods(DefaultList("ModB", "ModA")))
            using (var c = f.Controller())
            {
                var result = Run(c, "modAutoSort");
                Assert.Equal(true, result["changed"]);
                Assert.Equal(new[] { "ModA", "ModB" }, Active(Path.Combine(f.User, "mods", "default.txt")));
                // modAutoSort accepts no parameters; passing mods throws.
                Refused(() => c.Execute("modAutoSort", Fixture.P("mods", A("ModA"))));
            }
        }

        // Saves under <user>/Saves/<Mode>/<Name>.
        static Fixture Saves()
        {
            var f = Mods(DefaultList("ModA"));
            f.Write(Path.Combine(f.User, "Saves", "Sandbox", "World1", "mods.txt"), DefaultList("ModA"));
            // This multiplayer save has no mods.txt.
            Directory.CreateDirectory(Path.Combine(f.User, "Saves", "Multiplayer", "srv_16261"));
            return f;
        }

        [Fact]
        public void SavesListFindsEverySaveWithItsModCount()
        {
            using (var f = Saves())
            using (var c = f.Controller())
            {
                var rows = List(Run(c, "savesList")["profiles"]).Select(Row).ToDictionary(r => (string)r["id"]);
                // Save ids are Mode/Name with a forward slash.
                Assert.Equal(new[] { "Multiplayer/srv_16261", "Sandbox/World1" }, rows.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal(1, rows["Sandbox/World1"]["count"]);
                Assert.Equal("Sandbox", rows["Sandbox/World1"]["group"]);
                Assert.Equal(false, rows["Sandbox/World1"]["multiplayer"]); Assert.Equal(true, rows["Multiplayer/srv_16261"]["multiplayer"]);
            }
        }

        [Fact]
        public void SaveGetReadsTheSaveModsAndRefusesAPathOutsideSaves()
        {
            using (var f = Saves())
            using (var c = f.Controller())
            {
                var save = Run(c, "saveGet", "id", "Sandbox/World1");
                Assert.Equal(new object[] { "ModA" }, List(save["mods"]));
                Assert.Equal(false, save["inherited"]);
                // A save with no mods.txt is reported as inheriting its mod list.
                Assert.Equal(true, Run(c, "saveGet", "id", "Multiplayer/srv_16261")["inherited"]);
                Assert.Contains("无效存档标识", Refused(() => c.Execute("saveGet", Fixture.P("id", "../Sandbox"))));
            }
        }

        [Fact]
        public void SaveSaveWritesTheSaveModListAndKeepsMultiplayerReadOnly()
        {
            using (var f = Saves())
            using (var c = f.Controller())
            {
                string stamp = (string)Run(c, "saveGet", "id", "Sandbox/World1")["stamp"];
                var saved = Run(c, "saveSave", "id", "Sandbox/World1", "stamp", stamp, "mods", A("ModA", "ModB"), "confirmed", true);
                Assert.Equal(new object[] { "ModA", "ModB" }, List(saved["mods"]));
                Assert.Equal(new[] { "ModA", "ModB" }, Active(Path.Combine(f.User, "Saves", "Sandbox", "World1", "mods.txt")));
                string online = (string)Run(c, "saveGet", "id", "Multiplayer/srv_16261")["stamp"];
                // Multiplayer saves throw even with a valid stamp and confirmation.
                Assert.Contains("联机存档只读", Refused(() => c.Execute("saveSave", Fixture.P("id", "Multiplayer/srv_16261", "stamp", online, "mods", A("ModA"), "confirmed", true))));
            }
        }

        [Fact]
        public void SaveThumbReturnsTheGameScreenshotOrSaysThereIsNone()
        {
            using (var f = Saves())
            using (var c = f.Controller())
            {
                File.WriteAllBytes(Path.Combine(f.User, "Saves", "Sandbox", "World1", "thumb.png"), Convert.FromBase64String(Png));
                Assert.Equal("data:image/png;base64," + Png, Run(c, "saveThumb", "id", "Sandbox/World1")["dataUrl"]);
                var none = Run(c, "saveThumb", "id", "Multiplayer/srv_16261");
                Assert.Null(none["dataUrl"]);
                Assert.Contains("尚无原版存档截图", (string)none["message"]);
                // An id naming a file inside a save is refused like any path outside Saves.
                Assert.Contains("无效存档标识", Refused(() => c.Execute("saveThumb", Fixture.P("id", "Sandbox/World1/thumb.png"))));
            }
        }

        // A user mod and a workshop item <game>/../../workshop/content/108600/<id>/mods/<mod> with a cover.
        [Fact]
        public void ModCatalogListsUserAndWorkshopModsAndModCoverReturnsTheCover()
        {
            using (var f = Mods())
            using (var c = f.Controller())
            {
                // The folder name has a space; the entry id comes from mod.info, not the folder.
                string item = Path.Combine(f.Root, "steamapps", "workshop", "content", "108600", "2000000001", "mods", "Workshop Mod");
                f.Write(Path.Combine(item, "mod.info"), "name=工坊模组\nid=WsMod\nposter=poster.png\n");
                File.WriteAllBytes(Path.Combine(item, "poster.png"), Convert.FromBase64String(Png));
                var entries = List(Run(c, "modCatalog", "refresh", true)["entries"]).Select(Row).ToDictionary(r => (string)r["id"]);
                Assert.Equal(new[] { "ModA", "ModB", "WsMod" }, entries.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal("workshop", entries["WsMod"]["source"]);
                Assert.Equal("2000000001", entries["WsMod"]["workshopId"]);
                Assert.Equal(new object[] { "ModA" }, List(entries["ModB"]["requires"]));
                Assert.Equal(true, entries["WsMod"]["hasCover"]);
                var cover = Run(c, "modCover", "token", entries["WsMod"]["coverToken"]);
                Assert.Equal("data:image/png;base64," + Png, cover["data"]);
                // Covers are fetched only by the token the catalog hands out; a file name is
                // refused.
                Assert.Contains("无效封面标识", Refused(() => c.Execute("modCover", Fixture.P("token", "poster.png"))));
            }
        }

        [Fact]
        public void ModCatalogUsesTheNewestVersionFolderNotAboveTheGameAndFlagsDuplicateIds()
        {
            using (var f = Mods())
            using (var c = f.Controller())
            {
                string mod = Path.Combine(f.User, "mods", "Versioned");
                // common supplies the base fields; a version folder overrides only what it sets.
                // With the game at 42.12.3, 42.20 is above it and skipped, 42.10 is the newest not
                // above, so its name wins while author still comes from common.
                f.Write(Path.Combine(mod, "common", "mod.info"), "name=通用\nid=Versioned\nauthor=作者\n");
                f.Write(Path.Combine(mod, "42", "mod.info"), "name=42.0 版\n");
                f.Write(Path.Combine(mod, "42.10", "mod.info"), "name=42.10 版\n");
                f.Write(Path.Combine(mod, "42.20", "mod.info"), "name=42.20 版\n");
                f.Write(Path.Combine(f.Root, "steamapps", "workshop", "content", "108600", "2000000002", "mods", "ModA", "mod.info"), "name=同名\nid=ModA\n");
                var entries = List(Run(c, "modCatalog", "refresh", true)["entries"]).Select(Row).ToList();
                var versioned = entries.Single(e => (string)e["id"] == "Versioned");
                Assert.Equal("42.10 版", versioned["name"]);
                Assert.Equal("作者", versioned["author"]);
                // The same id in the user folder and the workshop lists both entries, each flagged
                // as a conflict.
                Assert.All(entries.Where(e => (string)e["id"] == "ModA"), e => Assert.Equal(true, e["conflict"]));
                Assert.Equal(2, entries.Count(e => (string)e["id"] == "ModA"));
                Assert.Equal(false, entries.Single(e => (string)e["id"] == "ModB")["conflict"]);
            }
        }

        static string ShaderZip(string path, bool shaders = true)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                using (var w = new StreamWriter(zip.CreateEntry(shaders ? "shaders/final.fsh" : "readme.txt").Open())) w.Write("void main() {}");
            return path;
        }

        [Fact]
        public void ShadersGetListsBuiltInPacksAndValidZipPacks()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                ShaderZip(Path.Combine(f.User, "viewpoint-shaderpacks", "Nice Pack.zip"));
                ShaderZip(Path.Combine(f.User, "viewpoint-shaderpacks", "Broken.zip"), false);
                f.Write(Path.Combine(f.User, "viewpoint-live.properties"), "graphics.mode=Modern\ngraphics.pack=vivid\n");
                var shaders = Run(c, "shadersGet");
                Assert.Equal("vivid", shaders["selected"]);
                var packs = List(shaders["packs"]).Select(Row).ToDictionary(p => (string)p["id"]);
                // Built-in packs are default, normal and vivid; a zip pack's id is minecraft- plus
                // its file name with spaces turned into underscores, so Nice Pack.zip becomes
                // minecraft-Nice_Pack. A zip without a shaders entry is still listed but cannot be
                // selected.
                Assert.Equal(new[] { "default", "minecraft-Broken", "minecraft-Nice_Pack", "normal", "vivid" }, packs.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal(true, packs["minecraft-Nice_Pack"]["selectable"]);
                Assert.Equal(false, packs["minecraft-Broken"]["selectable"]);
            }
        }

        [Fact]
        public void ShaderSelectWritesTheChoiceAndRefusesAStaleList()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string live = f.Write(Path.Combine(f.User, "viewpoint-live.properties"), "graphics.mode=Modern\ngraphics.pack=vivid\n");
                string stamp = (string)Run(c, "shadersGet")["stamp"];
                Assert.Contains("已选择", (string)Run(c, "shaderSelect", "stamp", stamp, "id", "default")["message"]);
                Assert.Contains("graphics.pack=default", File.ReadAllText(live));
                // The select changed the file, so the stamp read before it is stale.
                Assert.Contains("重新读取", Refused(() => c.Execute("shaderSelect", Fixture.P("stamp", stamp, "id", "normal"))));
            }
        }

        [Fact]
        public void ShaderSelectLeavesOtherRenderModesToTheGame()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string live = f.Write(Path.Combine(f.User, "viewpoint-live.properties"), "graphics.mode=Legacy\ngraphics.pack=vivid\n");
                string stamp = (string)Run(c, "shadersGet")["stamp"];
                // Selection only works in Modern mode; in any other mode it throws and the next
                // line shows the file is byte-for-byte unchanged.
                Assert.Contains("请在游戏内切换光影包", Refused(() => c.Execute("shaderSelect", Fixture.P("stamp", stamp, "id", "default"))));
                Assert.Equal("graphics.mode=Legacy\ngraphics.pack=vivid\n", File.ReadAllText(live));
            }
        }

        [Fact]
        public void ImportShaderCopiesAShaderZipAndRefusesOtherFiles()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string zip = ShaderZip(Path.Combine(f.Root, "downloads", "Eclipse.zip"));
                Assert.Contains("已导入", (string)Run(c, "importShader", "path", zip)["message"]);
                Assert.True(File.Exists(Path.Combine(f.User, "viewpoint-shaderpacks", "Eclipse.zip")));
                string text = f.Write(Path.Combine(f.Root, "downloads", "notes.txt"), "x");
                Assert.Contains("请选择光影 ZIP", Refused(() => c.Execute("importShader", Fixture.P("path", text))));
                string empty = ShaderZip(Path.Combine(f.Root, "downloads", "Empty.zip"), false);
                // A zip whose entries include no shaders folder is refused, and the message names
                // shaders.
                Assert.Contains("shaders", Refused(() => c.Execute("importShader", Fixture.P("path", empty))));
            }
        }

        [Fact]
        public void SettingsGetDescribesEachViewpointSetting()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                f.Write(Path.Combine(f.User, "viewpoint.properties"), "mouse.sensitivity=1.0\ngraphics.mode=Modern\n");
                var settings = List(Run(c, "settingsGet")["settings"]).Select(Row).ToDictionary(s => (string)s["key"]);
                // Setting keys are the file name and property joined by a bar.
                Assert.Equal("number", settings["viewpoint.properties|mouse.sensitivity"]["kind"]);
                Assert.Equal(true, settings["viewpoint.properties|mouse.sensitivity"]["editable"]);
                Assert.Equal(false, settings["viewpoint.properties|graphics.mode"]["editable"]);
            }
        }

        [Fact]
        public void SettingsSaveWritesAnEditableValueAndRefusesAReadOnlyOne()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string file = f.Write(Path.Combine(f.User, "viewpoint.properties"), "mouse.sensitivity=1.0\ngraphics.mode=Modern\n");
                string stamp = (string)Run(c, "settingsGet")["stamp"];
                // A refused save leaves the stamp valid, which is why the next save can reuse it.
                Assert.Contains("此参数请在游戏内修改", Refused(() => c.Execute("settingsSave", Fixture.P("stamp", stamp, "values", Fixture.P("viewpoint.properties|graphics.mode", "Legacy")))));
                Run(c, "settingsSave", "stamp", stamp, "values", Fixture.P("viewpoint.properties|mouse.sensitivity", "1.5"));
                Assert.Contains("mouse.sensitivity=1.5", File.ReadAllText(file));
                Assert.Contains("graphics.mode=Modern", File.ReadAllText(file));
            }
        }

        static Dictionary<string, object> Upsert(ModernController c, string name, string host, string username)
        {
            string stamp = (string)Run(c, "serverList")["stamp"];
            // An empty id creates a new server; each call reads a fresh stamp first.
            return Run(c, "serverUpsert", "stamp", stamp, "id", "", "name", name, "host", host, "port", 16261, "queryPort", 0, "username", username, "useSteamRelay", false, "description", "");
        }

        [Fact]
        public void ServerListShowsSavedServersWithoutPasswords()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                Assert.Empty(List(Run(c, "serverList")["servers"]));
                Upsert(c, "本机服", "localhost", "alice");
                var server = Row(List(Run(c, "serverList")["servers"]).Single());
                Assert.Equal("localhost", server["host"]);
                // Passwords never come back in the list; only whether one is stored.
                Assert.Equal(false, server["hasUserPassword"]);
            }
        }

        [Fact]
        public void ServerUpsertStoresAServerAndRefusesAnInvalidHost()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                var server = Row(List(Upsert(c, "本机服", "LocalHost", "alice")["servers"]).Single());
                // The host is stored lowercased, LocalHost becomes localhost.
                Assert.Equal("localhost", server["host"]);
                Assert.Equal(16261, server["port"]);
                Assert.Contains("\"localhost\"", File.ReadAllText(Path.Combine(f.Data, "server-profiles.json")));
                // A host with an underscore is refused.
                Assert.Contains("请输入 IP 或域名", Refused(() => Upsert(c, "坏地址", "bad_host", "alice")));
            }
        }

        [Fact]
        public void ServerDeleteRemovesTheServerAndRefusesAStaleStamp()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string id = (string)Row(List(Upsert(c, "本机服", "localhost", "alice")["servers"]).Single())["id"];
                string stamp = (string)Run(c, "serverList")["stamp"];
                Assert.Empty(List(Run(c, "serverDelete", "id", id, "stamp", stamp)["servers"]));
                // The delete changed the stamp, so a second delete with the old one throws.
                Assert.Contains("请刷新", Refused(() => c.Execute("serverDelete", Fixture.P("id", id, "stamp", stamp))));
            }
        }

        [Fact]
        public void ServerThumbMatchesTheMultiplayerFolderOfThatAccount()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string id = (string)Row(List(Upsert(c, "本机服", "localhost", "alice")["servers"]).Single())["id"];
                Assert.Contains("尚无最后下线截图", (string)Run(c, "serverThumb", "id", id)["message"]);
                string account;
                // The multiplayer folder is host_port_account, where account is the lowercase hex
                // MD5 of the username, e.g. localhost_16261_ followed by the MD5 of alice.
                using (var md5 = MD5.Create()) account = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes("alice"))).Replace("-", "").ToLowerInvariant();
                string folder = Path.Combine(f.User, "Saves", "Multiplayer", "localhost_16261_" + account);
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, "thumb.png"), Convert.FromBase64String(Png));
                Assert.Equal("data:image/png;base64," + Png, Run(c, "serverThumb", "id", id)["dataUrl"]);
                // A bare host is not a server id; only ids returned by the list are accepted.
                Assert.Contains("服务器标识无效", Refused(() => c.Execute("serverThumb", Fixture.P("id", "localhost"))));
            }
        }

        [Fact]
        public void PlaytimeGetReportsTodayAllTimeAndADueReminderUntilDismissed()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string today = DateTime.UtcNow.ToLocalTime().ToString("yyyy-MM-dd");
                // Days are keyed by local date in yyyy-MM-dd form, matching how today is formatted
                // above.
                f.Write(Path.Combine(f.Data, "playtime", "time.json"), "{\"version\":1,\"reminderMinutes\":30,\"nextReminder\":30,\"totalSeconds\":5000,\"sessionSeconds\":0,\"lastTicks\":0,\"running\":false,\"days\":{\"" + today + "\":1800}}");
                var time = Run(c, "playtimeGet");
                // totalSeconds is today's 1800 seconds, allTimeSeconds the stored 5000; 1800
                // seconds is 30 minutes, which equals nextReminder, and the reminder is due.
                Assert.Equal(1800, time["totalSeconds"]);
                Assert.Equal(5000, time["allTimeSeconds"]);
                Assert.Equal(true, time["reminderDue"]);
                Assert.Equal("stopped", time["status"]);
                Run(c, "playtimeSettings", "dismissReminder", true);
                // Dismissing clears the due flag without changing the stored seconds.
                Assert.Equal(false, Run(c, "playtimeGet")["reminderDue"]);
            }
        }

        [Fact]
        public void PlaytimeSettingsStoresTheReminderAndRefusesAnIntervalOutOfRange()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                Assert.Contains("已保存", (string)Run(c, "playtimeSettings", "reminderMinutes", 90)["message"]);
                Assert.Equal(90, Run(c, "playtimeGet")["reminderMinutes"]);
                // The interval must lie within 15–480 minutes; 5 is below it.
                Assert.Contains("15–480", Refused(() => c.Execute("playtimeSettings", Fixture.P("reminderMinutes", 5))));
            }
        }

        static string OtherGame(Fixture f, string name)
        {
            string game = Path.Combine(f.Root, "versions", name);
            f.Write(Path.Combine(game, "ProjectZomboid64.exe"), "exe");
            // A copy of the launcher file beside an exe is what makes the folder count as a game.
            f.Write(Path.Combine(game, "ProjectZomboid64.json"), File.ReadAllText(Path.Combine(f.Game, "ProjectZomboid64.json")));
            return game;
        }

        [Fact]
        public void VersionListShowsTheSteamInstallAsSelected()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                var list = Run(c, "versionList");
                Assert.Equal("steam", list["selectedId"]);
                var row = Row(List(list["versions"]).Single());
                // The Steam install is reported by its full path.
                Assert.Equal(Path.GetFullPath(f.Game), row["gamePath"]);
                Assert.Equal(true, row["installed"]);
                Assert.Equal(true, row["selected"]);
            }
        }

        [Fact]
        public void VersionImportAddsAnotherGameFolderAndRefusesAFolderThatIsNotAGame()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string game = OtherGame(f, "B41");
                var added = Row(Run(c, "versionImport", "path", game, "name", "B41 备用")["value"]);
                Assert.Equal("B41 备用", added["name"]);
                Assert.Equal(true, added["managed"]);
                Assert.Equal(2, List(Run(c, "versionList")["versions"]).Length);
                // An imported version gets its own user folder under data/version-users named by
                // its id.
                Assert.True(Directory.Exists(Path.Combine(f.Data, "version-users", (string)added["id"])));
                // A folder without ProjectZomboid64.exe is refused, and the message names the exe.
                Assert.Contains("ProjectZomboid64.exe", Refused(() => c.Execute("versionImport", Fixture.P("path", f.User, "name", "不是游戏"))));
            }
        }

        [Fact]
        public void VersionSelectSwitchesTheGameAndRefusesAnUnknownVersion()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                string game = OtherGame(f, "B41");
                string id = (string)Row(Run(c, "versionImport", "path", game, "name", "B41 备用")["value"])["id"];
                Assert.Contains("B41 备用", (string)Run(c, "versionSelect", "id", id)["message"]);
                Assert.Equal(id, Run(c, "versionList")["selectedId"]);
                // The selection is persisted to version-library.json.
                Assert.Contains(id, File.ReadAllText(Path.Combine(f.Data, "version-library.json")));
                Assert.Contains("不在本地版本库", Refused(() => c.Execute("versionSelect", Fixture.P("id", Guid.NewGuid().ToString("N")))));
            }
        }

        [Fact]
        public void VersionPreserveCopiesTheGameIntoANewManagedVersion()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                f.Write(Path.Combine(f.Game, "media", "lua", "shared", "a.lua"), "return 1");
                string target = Path.Combine(f.Root, "versions", "Kept");
                var added = Row(Run(c, "versionPreserve", "destination", target, "name", "保留版")["value"]);
                Assert.Equal(Path.GetFullPath(target), added["gamePath"]);
                Assert.Equal("return 1", File.ReadAllText(Path.Combine(target, "media", "lua", "shared", "a.lua")));
                // A destination inside the game folder being copied is refused.
                Assert.Contains("交叉", Refused(() => c.Execute("versionPreserve", Fixture.P("destination", Path.Combine(f.Game, "copy"), "name", "内部"))));
            }
        }
    }
}
