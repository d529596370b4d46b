using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace SYRONEX.Tests
{
    // A small game/user/data tree and the controller over it, driven as ModernForm drives it.
    sealed class Fixture : IDisposable
    {
        public readonly string Root, Game, User, Data;
        public Fixture()
        {
            // Each fixture gets its own uniquely named temp root, so tests never share folders and
            // Dispose can delete the whole tree.
            Root = Path.Combine(Path.GetTempPath(), "ozl-test-" + Guid.NewGuid().ToString("N"));
            // Game sits under steamapps/common so that two levels up plus workshop/content
            // resolves inside Root, where the workshop tests put their items.
            Game = Path.Combine(Root, "steamapps", "common", "ProjectZomboid");
            User = Path.Combine(Root, "Zomboid");
            Data = Path.Combine(Root, "data");
            Directory.CreateDirectory(Game); Directory.CreateDirectory(User); Directory.CreateDirectory(Data);
            File.WriteAllText(Path.Combine(Game, "ProjectZomboid64.exe"), "exe");
            // Default launcher file with vmArgs; tests that need other arguments overwrite it.
            File.WriteAllText(Path.Combine(Game, "ProjectZomboid64.json"), "{\"mainClass\":\"zombie/gameStates/MainScreenState\",\"classpath\":[\"projectzomboid.jar\"],\"vmArgs\":[\"-Xms16g\",\"-Xmx16g\",\"-Djava.awt.headless=true\"]}");
        }
        public string Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); return path; }
        public ModernController Controller() { return new ModernController(Game, User, Data, true); }
        public static Dictionary<string, object> P(params object[] pairs)
        {
            var d = new Dictionary<string, object>();
            // Arguments alternate key then value; an odd count throws on the missing value, and a
            // repeated key keeps the last value.
            for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
            return d;
        }
        // The page sees the reply as JSON; read fields the same way.
        public static Dictionary<string, object> Json(object value) { var js = new JavaScriptSerializer(); return js.Deserialize<Dictionary<string, object>>(js.Serialize(value)); }
        /// <summary>
        /// Only IOException from the cleanup is swallowed, so a file still held open does not fail
        /// the test; other exceptions still surface.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }
}
