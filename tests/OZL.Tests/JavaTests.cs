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
        static string Sha(byte[] b) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        static string Workshop(Fixture f) { return Path.GetFullPath(Path.Combine(f.Game, "..", "..", "workshop", "content", "108600")); }
        static object[] Rows(object list) { return ((IEnumerable)Fixture.Json(list)["rows"]).Cast<object>().ToArray(); }
        static System.Collections.Generic.Dictionary<string, object> Row(object list, string name) { return Rows(list).Cast<System.Collections.Generic.Dictionary<string, object>>().Single(r => ((string)r["name"]).StartsWith(name)); }

        [Fact]
        public void JavaListReadsEnabledManagedJarsAndTheApprovalStore()
        {
            using (var f = new Fixture())
            {
                var config = Path.Combine(f.Root, "buddy-config");
                File.WriteAllText(Path.Combine(f.Game, "ProjectZomboid64.json"), "{\"vmArgs\":[\"-Xmx4g\",\"-agentlib:zbNative=config_dir=" + config + "\"]}");
                var mod = Path.Combine(Workshop(f), "3809306528", "mods", "Viewpoint");
                f.Write(Path.Combine(mod, "mod.info"), "name=Viewpoint\nid=Viewpoint\nauthor=KK\njavaJarFile=media/java/client/vp.jar\n");
                f.Write(Path.Combine(mod, "media", "java", "client", "vp.jar"), "jar-bytes");
                f.Write(Path.Combine(f.User, "mods", "default.txt"), "VERSION = 1,\nmods\n{\n    mod = Viewpoint,\n}\nmaps\n{\n}\n");
                var sha = Sha(File.ReadAllBytes(Path.Combine(mod, "media", "java", "client", "vp.jar")));
                using (var c = f.Controller())
                {
                    var list = Fixture.Json(c.Execute("javaList", Fixture.P()));
                    Assert.True((bool)list["supported"]);
                    var jar = (System.Collections.Generic.Dictionary<string, object>)((ArrayList)list["jars"])[0];
                    Assert.Equal("Viewpoint", jar["id"]); Assert.Equal("3809306528", jar["workshopId"]); Assert.Equal(sha, jar["sha256"]); Assert.Equal("KK", jar["author"]); Assert.Null(jar["decision"]);
                    f.Write(Path.Combine(config, "mod_approvals.json"), "{\"formatVersion\":2,\"mods\":[{\"id\":\"Viewpoint\",\"jar_hash\":\"" + sha + "\",\"decision\":false}]}");
                    var stored = Fixture.Json(c.Execute("javaList", Fixture.P()));
                    Assert.Equal(false, ((System.Collections.Generic.Dictionary<string, object>)((ArrayList)stored["jars"])[0])["decision"]);
                    Assert.NotEqual(list["stamp"], stored["stamp"]);
                    Assert.Contains("授权快照无效", Assert.Throws<Exception>(() => c.Execute("javaSave", Fixture.P("stamp", "stale", "hash", sha, "decision", true))).Message);
                    f.Write(Path.Combine(config, "mod_approvals.json"), "{\"formatVersion\":1,\"mods\":[]}");
                    var old = Fixture.Json(c.Execute("javaList", Fixture.P()));
                    Assert.False((bool)old["supported"]); Assert.Contains("v2", (string)((ArrayList)old["notes"])[0]);
                }
            }
        }
    }
}
