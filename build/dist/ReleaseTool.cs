// Release tool for build/dist.sh: makes the release key pair (kept outside the repo) and signs the distribution inventory
// (velopack-bootstrap.json + .sig) that DistributionBootstrap.Read verifies. Compiled and run with Mono's mcs/mono.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

static class ReleaseTool
{
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "keygen")
        {
            string priv = Path.Combine(args[1], "private.xml"), pub = Path.Combine(args[1], "public.xml");
            if (File.Exists(priv)) return 0;
            using (var rsa = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false })
            {
                File.WriteAllText(priv, rsa.ToXmlString(true));
                File.WriteAllText(pub, rsa.ToXmlString(false));
            }
            return 0;
        }
        if (args.Length == 4 && args[0] == "inventory")
        {
            // The owned list is the launcher's own (DistributionBootstrap.Owned), read from the built program.
            string current = args[2], version = File.ReadAllText(args[3]).Trim();
            var owned = (string[])Assembly.LoadFrom(Path.Combine(current, "橙子启动器.exe")).GetType("SYRONEX.DistributionBootstrap")
                .GetField("Owned", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
            var files = owned.Select(p =>
            {
                byte[] b = File.ReadAllBytes(Path.Combine(current, p.Replace('/', Path.DirectorySeparatorChar)));
                string sha; using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(b)).Replace("-", "");
                return "{\"path\":\"" + p + "\",\"length\":" + b.Length + ",\"sha256\":\"" + sha + "\",\"url\":\"\"}";
            });
            byte[] json = new UTF8Encoding(false).GetBytes("{\"schema\":1,\"version\":\"" + version + "\",\"files\":[" + string.Join(",", files) + "]}");
            File.WriteAllBytes(Path.Combine(current, "velopack-bootstrap.json"), json);
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(File.ReadAllText(args[1]));
                File.WriteAllBytes(Path.Combine(current, "velopack-bootstrap.sig"), rsa.SignData(json, CryptoConfig.MapNameToOID("SHA256")));
            }
            return 0;
        }
        Console.Error.WriteLine("usage: ReleaseTool keygen <dir> | inventory <private.xml> <current> <VERSION>");
        return 2;
    }
}
