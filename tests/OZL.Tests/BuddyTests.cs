using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SYRONEX.Tests
{
    // A Steam client the test controls: steam.exe and localconfig.vdf in a folder, exit and reopen on request.
    sealed class TestSteam : BuddyTakeoverEnvironment
    {
        /// <summary>
        /// Must match the userdata folder in the vdf path, or reading the launch options finds
        /// nothing.
        /// </summary>
        public const uint Account = 12345;
        public readonly string Root, Vdf;
        /// <summary>
        /// Stuck makes Shutdown count the request but leave Steam running.
        /// </summary>
        public bool Running = true, Stuck;
        public int Shutdowns, Reopens;
        /// <summary>
        /// Simulated time: Wait advances Clock instead of sleeping, so a 30-second timeout finishes
        /// instantly.
        /// </summary>
        public long Clock;
        public int Exits;
        /// <summary>
        /// Called from Inspect each time Steam is seen exited, with a running count. Tests use it
        /// to change files between takeover stages. Exits only counts while a handler is set.
        /// </summary>
        public Action<int> OnExited;
        public TestSteam(Fixture f, string options)
        {
            Root = Path.Combine(f.Root, "Steam"); Vdf = Path.Combine(Root, "userdata", "12345", "config", "localconfig.vdf");
            f.Write(Path.Combine(Root, "steam.exe"), "exe");
            // The friends block lives outside apps/108600. Tests check it survives edits to
            // LaunchOptions.
            f.Write(Vdf, "\"UserLocalConfigStore\"\n{\n\t\"Software\"\n\t{\n\t\t\"Valve\"\n\t\t{\n\t\t\t\"Steam\"\n\t\t\t{\n\t\t\t\t\"apps\"\n\t\t\t\t{\n\t\t\t\t\t\"108600\"\n\t\t\t\t\t{\n\t\t\t\t\t\t\"LaunchOptions\"\t\t\"" + options + "\"\n\t\t\t\t\t}\n\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n\t\"friends\"\n\t{\n\t\t\"name\"\t\t\"me\"\n\t}\n}\n");
        }
        public string Options { get { return SteamLaunchOptions.Read(Root, Account).LaunchOptions; } }
        /// <summary>
        /// The game is never reported running, so takeover is never blocked by it.
        /// </summary>
        internal override bool GameRunning(string game) { return false; }
        internal override BuddySteamIdentity Capture() { return new BuddySteamIdentity(SteamLaunchOptions.Read(Root, Account), 4242, 99, Path.Combine(Root, "steam.exe")); }
        internal override BuddySteamState Inspect(BuddySteamIdentity id) { if (!Running && OnExited != null) OnExited(++Exits); return Running ? BuddySteamState.Unchanged : BuddySteamState.Exited; }
        internal override void Shutdown(BuddySteamIdentity id) { Shutdowns++; if (!Stuck) Running = false; }
        internal override long Milliseconds { get { return Clock; } }
        internal override void Wait(int ms) { Clock += ms; }
        /// <summary>
        /// The file operations are the real ones; only the Steam process is faked.
        /// </summary>
        internal override bool RetireOwned(string current, string archived, byte[] expected) { return BuddyTakeover.RetireOwned(current, archived, expected); }
        internal override void MoveAbsent(string from, string to) { BuddyTakeover.MoveAbsent(from, to); }
        /// <summary>
        /// Reopening always succeeds and marks Steam running again.
        /// </summary>
        internal override bool Reopen(BuddySteamIdentity id) { Reopens++; Running = true; return true; }
    }

    public class BuddyTests
    {
        /// <summary>
        /// -Xmx16g and -Dkeep=1 must survive removal of the ZombieBuddy agent.
        /// </summary>
        const string OldJson = "{\"mainClass\":\"zombie/gameStates/MainScreenState\",\"classpath\":[\"projectzomboid.jar\"],\"vmArgs\":[\"-javaagent:ZombieBuddy.jar\",\"-Xmx16g\",\"-Dkeep=1\"]}";
        /// <summary>
        /// CRLF line ends must be kept byte for byte through takeover and recovery.
        /// </summary>
        const string OldBat = "@echo off\r\njava -javaagent:ZombieBuddy.jar -Xmx4g zombie.gameStates.MainScreenState\r\n";

        static ModernController Controller(Fixture f, BuddyTakeoverEnvironment env) { return new ModernController(f.Game, f.User, f.Data, true, null, null, env); }
        static string Config(Fixture f) { return File.ReadAllText(Path.Combine(f.Game, "ProjectZomboid64.json")); }
        static string Bat(Fixture f) { return File.ReadAllText(Path.Combine(f.Game, "ProjectZomboid64.bat")); }
        static Fixture OldBuddy()
        {
            var f = new Fixture();
            f.Write(Path.Combine(f.Game, "ProjectZomboid64.json"), OldJson);
            f.Write(Path.Combine(f.Game, "ProjectZomboid64.bat"), OldBat);
            return f;
        }
        // The page reads the recovery stamp from status.buddyRecovery, which is BuddyTakeover.RecoveryStatus (the rest of status is other groups' work).
        static Dictionary<string, object> Recovery(Fixture f) { return Fixture.Json(BuddyTakeover.RecoveryStatus(new Engine(f.Game, f.User, f.Data, true))); }

        [Fact]
        public void BuddyTakeoverRemovesOldArgumentsFromGameFilesAndSteamThenRecovers()
        {
            using (var f = OldBuddy())
            {
                var steam = new TestSteam(f, "-javaagent:ZombieBuddy.jar -Dsteam=1");
                // The vdf bytes are saved here so recovery can be checked as an exact restore.
                byte[] vdf = File.ReadAllBytes(steam.Vdf);
                using (var c = Controller(f, steam))
                {
                    var preview = Fixture.Json(c.Execute("buddyPreview", null));
                    Assert.True((bool)preview["supported"]); Assert.True((bool)preview["hasConflicts"]); Assert.True((bool)preview["requiresSteamExit"]);
                    Assert.Equal(3, ((System.Collections.ArrayList)preview["locations"]).Count);
                    var done = Fixture.Json(c.Execute("buddyTakeover", Fixture.P("stamp", preview["stamp"], "confirmed", true, "steamExitConfirmed", true)));
                    Assert.Equal("completed", done["status"]); Assert.True((bool)done["steamVerified"]); Assert.True((bool)done["cleanupCompleted"]); Assert.False((bool)done["recoveryPending"]);
                    Assert.DoesNotContain("ZombieBuddy", Config(f)); Assert.Contains("-Dkeep=1", Config(f));
                    Assert.Equal("@echo off\r\njava -Xmx4g zombie.gameStates.MainScreenState\r\n", Bat(f));
                    Assert.Equal("-Dsteam=1", steam.Options);
                    // Only the launch options change; the rest of the vdf is kept.
                    Assert.Contains("\"friends\"", File.ReadAllText(steam.Vdf));
                    Assert.Equal(1, steam.Shutdowns); Assert.Equal(1, steam.Reopens);

                    var state = Recovery(f);
                    Assert.True((bool)state["pending"]); Assert.True((bool)state["supported"]); Assert.True((bool)state["requiresSteamExit"]);
                    var back = Fixture.Json(c.Execute("buddyRecover", Fixture.P("stamp", state["stamp"], "confirmed", true, "steamExitConfirmed", true)));
                    Assert.Equal("recovered", back["status"]);
                    Assert.Equal(OldJson, Config(f)); Assert.Equal(OldBat, Bat(f)); Assert.Equal(vdf, File.ReadAllBytes(steam.Vdf));
                    // Recovery also stops Steam and reopens it, which is the second reopen.
                    Assert.Equal(2, steam.Reopens);
                    Assert.False((bool)Recovery(f)["pending"]);
                }
            }
        }

        [Fact]
        public void UnconfirmedStaleOrSteamUnconfirmedRequestsChangeNothing()
        {
            using (var f = OldBuddy())
            {
                var steam = new TestSteam(f, "-javaagent:ZombieBuddy.jar");
                using (var c = Controller(f, steam))
                {
                    var stamp = Fixture.Json(c.Execute("buddyPreview", null))["stamp"];
                    // Declining the confirmation cancels, an unconfirmed Steam exit asks again,
                    // and an edit after the preview makes the stamp stale. None of these stops
                    // Steam.
                    Assert.Equal("cancelled", Fixture.Json(c.Execute("buddyTakeover", Fixture.P("stamp", stamp, "confirmed", false, "steamExitConfirmed", true)))["status"]);
                    Assert.Equal("confirmationRequired", Fixture.Json(c.Execute("buddyTakeover", Fixture.P("stamp", stamp, "confirmed", true, "steamExitConfirmed", false)))["status"]);
                    File.AppendAllText(Path.Combine(f.Game, "ProjectZomboid64.bat"), "rem edited\r\n");
                    Assert.Equal("failed", Fixture.Json(c.Execute("buddyTakeover", Fixture.P("stamp", stamp, "confirmed", true, "steamExitConfirmed", true)))["status"]);
                    Assert.Equal(OldJson, Config(f)); Assert.Equal("-javaagent:ZombieBuddy.jar", steam.Options); Assert.Equal(0, steam.Shutdowns);

                    // A fresh preview is needed because the bat edit invalidated the old stamp.
                    stamp = Fixture.Json(c.Execute("buddyPreview", null))["stamp"];
                    Assert.Equal("completed", Fixture.Json(c.Execute("buddyTakeover", Fixture.P("stamp", stamp, "confirmed", true, "steamExitConfirmed", true)))["status"]);
                    var recovery = Recovery(f)["stamp"];
                    Assert.Equal("cancelled", Fixture.Json(c.Execute("buddyRecover", Fixture.P("stamp", recovery, "confirmed", false, "steamExitConfirmed", true)))["status"]);
                    // Rewriting the bat after takeover makes recovery unsupported. The refused
                    // recover leaves the takeover result and does not stop Steam again.
                    File.WriteAllText(Path.Combine(f.Game, "ProjectZomboid64.bat"), "rem mine\r\n");
                    Assert.False((bool)Recovery(f)["supported"]);
                    var refused = Fixture.Json(c.Execute("buddyRecover", Fixture.P("stamp", recovery, "confirmed", true, "steamExitConfirmed", true)));
                    Assert.Equal("failed", refused["status"]);
                    Assert.Equal("rem mine\r\n", Bat(f)); Assert.DoesNotContain("ZombieBuddy", Config(f)); Assert.Equal("", steam.Options); Assert.Equal(1, steam.Shutdowns);
                }
            }
        }

        [Fact]
        public void WithoutAVerifiedSteamClientOnlyClearGameFilesChange()
        {
            using (var f = OldBuddy())
            {
                // A conditional java line is not a clear launch line, so it must stay untouched.
                string unclear = "if exist x java -javaagent:ZombieBuddy.jar -Xmx4g zombie.gameStates.MainScreenState\r\n";
                f.Write(Path.Combine(f.Game, "ProjectZomboid32.bat"), unclear);
                using (var c = f.Controller())
                {
                    var preview = Fixture.Json(c.Execute("buddyPreview", null));
                    Assert.True((bool)preview["supported"]); Assert.False((bool)preview["requiresSteamExit"]);
                    Assert.Contains("Steam", (string)preview["message"]);
                    // Without a verified client, Steam is neither stopped nor edited. The takeover
                    // still completes but reports cleanup as incomplete.
                    var done = Fixture.Json(c.Execute("buddyTakeover", Fixture.P("stamp", preview["stamp"], "confirmed", true, "steamExitConfirmed", false)));
                    Assert.Equal("completed", done["status"]); Assert.False((bool)done["steamVerified"]); Assert.False((bool)done["cleanupCompleted"]);
                    Assert.DoesNotContain("ZombieBuddy", Config(f)); Assert.DoesNotContain("ZombieBuddy", Bat(f));
                    Assert.Equal(unclear, File.ReadAllText(Path.Combine(f.Game, "ProjectZomboid32.bat")));
                }
            }
        }

        [Fact]
        public void SteamThatDoesNotExitWithinThirtySecondsLeavesEverythingAndIsReopened()
        {
            using (var f = OldBuddy())
            {
                // Shutdown never stops Steam. After 30000 ms of simulated waiting the takeover
                // gives up, reopens Steam and changes no file.
                var steam = new TestSteam(f, "-javaagent:ZombieBuddy.jar") { Stuck = true };
                using (var c = Controller(f, steam))
                {
                    var stamp = Fixture.Json(c.Execute("buddyPreview", null))["stamp"];
                    var done = Fixture.Json(c.Execute("buddyTakeover", Fixture.P("stamp", stamp, "confirmed", true, "steamExitConfirmed", true)));
                    Assert.Equal("failed", done["status"]); Assert.Contains("30", (string)done["message"]); Assert.False((bool)done["recoveryPending"]);
                    Assert.Equal(30000, steam.Clock); Assert.Equal(1, steam.Reopens);
                    Assert.Equal(OldJson, Config(f)); Assert.Equal(OldBat, Bat(f)); Assert.Equal("-javaagent:ZombieBuddy.jar", steam.Options);
                }
            }
        }

        [Fact]
        public void InterruptedTakeoverKeepsAJournalThatBlocksOtherJobsUntilRecovered()
        {
            using (var f = OldBuddy())
            {
                var steam = new TestSteam(f, "-javaagent:ZombieBuddy.jar -Dsteam=1");
                // On the second exited check, another program rewrites the json mid-takeover. The
                // takeover stops with a journal, before the bat or Steam are edited.
                steam.OnExited = n => { if (n == 2) File.WriteAllText(Path.Combine(f.Game, "ProjectZomboid64.json"), "{\"vmArgs\":[\"-Dother=1\"]}"); };
                using (var c = Controller(f, steam))
                {
                    var stamp = Fixture.Json(c.Execute("buddyPreview", null))["stamp"];
                    var done = Fixture.Json(c.Execute("buddyTakeover", Fixture.P("stamp", stamp, "confirmed", true, "steamExitConfirmed", true)));
                    Assert.Equal("recoveryRequired", done["status"]); Assert.True((bool)done["recoveryPending"]);
                    Assert.Equal(OldBat, Bat(f)); Assert.Equal("-javaagent:ZombieBuddy.jar -Dsteam=1", steam.Options);
                    // While the journal exists, other jobs such as maintenance are refused.
                    var blocked = Assert.ThrowsAny<Exception>(() => c.Execute("maintenance", Fixture.P("kind", "cache", "confirmed", true)));
                    Assert.Contains("接管尚未恢复", blocked.Message);
                    Assert.False((bool)Recovery(f)["supported"]);

                    // Restoring the json the journal expects is what makes recovery supported
                    // again.
                    File.WriteAllText(Path.Combine(f.Game, "ProjectZomboid64.json"), OldJson);
                    var state = Recovery(f);
                    Assert.True((bool)state["supported"]);
                    var back = Fixture.Json(c.Execute("buddyRecover", Fixture.P("stamp", state["stamp"], "confirmed", true, "steamExitConfirmed", true)));
                    Assert.Equal("recovered", back["status"]); Assert.False((bool)back["recoveryPending"]);
                    Assert.False(BuddyTakeover.Pending(new Engine(f.Game, f.User, f.Data, true)));
                }
            }
        }

        const string BridgeJson = "{\"mainClass\":\"zombie/gameStates/MainScreenState\",\"vmArgs\":[\"-Xmx16g\",\"-javaagent:OrangeShootPresentation.jar\"]}";
        /// <summary>
        /// ZombieBuddy and ShootToThrillMultiplayer must stay listed when only the bridge retires.
        /// </summary>
        const string BridgeMods = "VERSION = 1,\r\n\r\nmods\r\n{\r\n    mod = ZombieBuddy,\r\n    mod = ShootToThrillMultiplayer,\r\n    mod = OrangeShootPresentation,\r\n}\r\n";
        static Fixture OldBridge(string json)
        {
            var f = new Fixture();
            f.Write(Path.Combine(f.Game, "ProjectZomboid64.json"), json);
            f.Write(Path.Combine(f.Game, "OrangeShootPresentation.jar"), "jar");
            f.Write(Path.Combine(f.Game, "OrangeShootPresentation.properties"), "shoot.jar=x\n");
            f.Write(Path.Combine(f.User, "mods", "default.txt"), BridgeMods);
            return f;
        }

        [Fact]
        public void ReticleSaveRetiresTheOldAimingBridgeOnce()
        {
            using (var f = OldBridge(BridgeJson))
            using (var c = f.Controller())
            {
                Assert.True((bool)Fixture.Json(c.Execute("reticleGet", null))["available"]);
                var message = (string)Fixture.Json(c.Execute("reticleSave", null))["message"];
                Assert.DoesNotContain("[待清理]", message);
                Assert.DoesNotContain("OrangeShootPresentation", Config(f)); Assert.Contains("-Xmx16g", Config(f));
                string mods = File.ReadAllText(Path.Combine(f.User, "mods", "default.txt"));
                Assert.DoesNotContain("OrangeShootPresentation", mods); Assert.Contains("mod = ShootToThrillMultiplayer,", mods);
                Assert.False(File.Exists(Path.Combine(f.Game, "OrangeShootPresentation.jar")));
                // The retired jar is moved into a presentation-* backup folder, and the message
                // names that folder.
                string backup = Directory.GetDirectories(Path.Combine(f.Data, "backups"), "presentation-*")[0];
                Assert.Contains(backup, message);
                Assert.Equal("jar", File.ReadAllText(Path.Combine(backup, "OrangeShootPresentation.jar")));
                // The second save finds nothing left to retire, so its message is empty.
                Assert.Equal("", Fixture.Json(c.Execute("reticleSave", null))["message"]);
            }
        }

        [Fact]
        public void AnUnclearLaunchConfigIsLeftForCleanupWhileTheOtherRemnantsRetire()
        {
            // A second vmArgs key differing only in case makes the config unclear. It is left byte
            // for byte and flagged, while the mod list and properties still retire.
            string duplicate = "{\"vmArgs\":[\"-javaagent:OrangeShootPresentation.jar\"],\"VMARGS\":[]}";
            using (var f = OldBridge(duplicate))
            using (var c = f.Controller())
            {
                var message = (string)Fixture.Json(c.Execute("reticleSave", null))["message"];
                Assert.Contains("[待清理]", message);
                Assert.Equal(duplicate, Config(f));
                Assert.DoesNotContain("OrangeShootPresentation", File.ReadAllText(Path.Combine(f.User, "mods", "default.txt")));
                Assert.False(File.Exists(Path.Combine(f.Game, "OrangeShootPresentation.properties")));
            }
        }

        [Fact]
        public void UninstallingTheShootComponentAlsoRetiresTheAimingBridge()
        {
            using (var f = OldBridge(BridgeJson))
            using (var c = f.Controller())
            {
                var reply = Fixture.Json(c.Execute("componentsAction", Fixture.P("component", "shoot", "operation", "uninstall")));
                Assert.Equal("completed", reply["status"]);
                string mods = File.ReadAllText(Path.Combine(f.User, "mods", "default.txt"));
                // Uninstalling shoot removes its own mod and the bridge but keeps ZombieBuddy.
                Assert.DoesNotContain("ShootToThrillMultiplayer", mods); Assert.DoesNotContain("OrangeShootPresentation", mods); Assert.Contains("mod = ZombieBuddy,", mods);
                Assert.DoesNotContain("OrangeShootPresentation", Config(f));
                Assert.Contains("旧启动器瞄准桥接已退役", (string)reply["message"]);
            }
        }

        [Fact]
        public void ForceTakeoverClearsAllSteamOptionsAndJavaAgents()
        {
            using (var f = OldBuddy())
            {
                var steam = new TestSteam(f, "-javaagent:ZombieBuddy.jar -Dsteam=1");
                using (var c = Controller(f, steam))
                {
                    var preview = Fixture.Json(c.Execute("forceTakeoverPreview", null));
                    Assert.True((bool)preview["supported"], (string)preview["message"]);
                    var done = Fixture.Json(c.Execute("forceTakeoverApply", Fixture.P("stamp", preview["stamp"], "confirmed", true)));
                    Assert.Equal("completed", done["status"]); Assert.False((bool)done["recoveryPending"]);
                    // Force takeover clears every Steam option, including -Dsteam=1, and every
                    // java agent, not only ZombieBuddy.
                    Assert.Equal("", steam.Options); Assert.Contains("\"friends\"", File.ReadAllText(steam.Vdf));
                    Assert.DoesNotContain("javaagent", Config(f)); Assert.Contains("-Dkeep=1", Config(f)); Assert.DoesNotContain("javaagent", Bat(f));
                    Assert.Equal(1, steam.Shutdowns); Assert.Equal(1, steam.Reopens);
                    Assert.False((bool)Fixture.Json(c.Execute("forceTakeoverRecovery", null))["pending"]);
                }
            }
        }

        [Fact]
        public void InterruptedForceTakeoverOverAnOrdinaryJournalRecoversBothItsFilesAndTheJournal()
        {
            using (var f = OldBuddy())
            {
                var steam = new TestSteam(f, "-javaagent:ZombieBuddy.jar");
                steam.OnExited = n => { if (n == 2) File.WriteAllText(Path.Combine(f.Game, "ProjectZomboid64.json"), "{\"vmArgs\":[\"-Dother=1\"]}"); };
                var e = new Engine(f.Game, f.User, f.Data, true);
                using (var c = Controller(f, steam))
                {
                    var stamp = Fixture.Json(c.Execute("buddyPreview", null))["stamp"];
                    Assert.Equal("recoveryRequired", Fixture.Json(c.Execute("buddyTakeover", Fixture.P("stamp", stamp, "confirmed", true, "steamExitConfirmed", true)))["status"]);
                    // The ordinary journal's bytes are saved so the force recovery can be checked
                    // to bring it back exactly.
                    byte[] journal = File.ReadAllBytes(BuddyTakeover.PendingForForce(e));
                    var preview = Fixture.Json(c.Execute("forceTakeoverPreview", null));
                    Assert.True((bool)preview["supported"], (string)preview["message"]);
                    Assert.Contains(((System.Collections.ArrayList)preview["locations"]).Cast<string>(), l => l.Contains("普通接管"));
                    // Steam is started again just before the .bat is written: the force takeover stops with its Steam edit in place.
                    steam.Exits = 0; steam.OnExited = n => { if (n == 4) steam.Running = true; };
                    var done = Fixture.Json(c.Execute("forceTakeoverApply", Fixture.P("stamp", preview["stamp"], "confirmed", true)));
                    Assert.Equal("recoveryRequired", done["status"]); Assert.True((bool)done["recoveryPending"]);
                    // The force takeover takes over the ordinary journal, so it is no longer
                    // pending on its own.
                    Assert.Equal("", steam.Options); Assert.Equal(OldBat, Bat(f)); Assert.False(BuddyTakeover.Pending(e));
                    // The handler is cleared so the recovery runs without interference.
                    steam.OnExited = null;
                    var recovery = Fixture.Json(c.Execute("forceTakeoverRecovery", null));
                    Assert.True((bool)recovery["supported"], (string)recovery["message"]);
                    Assert.Equal("recovered", Fixture.Json(c.Execute("forceTakeoverRecover", Fixture.P("stamp", recovery["stamp"], "confirmed", true)))["status"]);
                    Assert.Equal("-javaagent:ZombieBuddy.jar", steam.Options);
                    // Force recovery restores Steam's options and the ordinary journal it
                    // replaced.
                    Assert.Equal(journal, File.ReadAllBytes(BuddyTakeover.PendingForForce(e)));
                }
            }
        }
    }
}
