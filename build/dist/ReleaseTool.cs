// Release tool for build/dist.sh: makes the release key pair (kept outside the repo) and signs the distribution inventory
// (velopack-bootstrap.json + .sig) that DistributionBootstrap.Read verifies, and packs the setup program's Setup.Core.zip
// (manifest.json + manifest.sig as CoreReleaseProtocol.Verify reads them, and every owned file), and zips the next release's
// update package. Compiled and run with Mono's mcs/mono.
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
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
            // Re-running keygen never replaces an existing private.xml, so the key pair stays the
            // same across builds; public.xml is not rewritten either.
            if (File.Exists(priv)) return 0;
            // PersistKeyInCsp=false keeps the generated key out of the machine key store, so the
            // XML files are its only copy.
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
            // The owned list is read by reflection from the built program, so inventory and
            // launcher agree on which files count; the field may be public or not.
            var owned = (string[])Assembly.LoadFrom(Path.Combine(current, "橙子启动器.exe")).GetType("SYRONEX.DistributionBootstrap")
                .GetField("Owned", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
            var files = owned.Select(p =>
            {
                byte[] b = File.ReadAllBytes(Path.Combine(current, p.Replace('/', Path.DirectorySeparatorChar)));
                // Uppercase hex with the dashes removed: 32 hash bytes become 64 characters.
                string sha; using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(b)).Replace("-", "");
                return "{\"path\":\"" + p + "\",\"length\":" + b.Length + ",\"sha256\":\"" + sha + "\",\"url\":\"\"}";
            });
            // UTF-8 without a BOM. The signature covers these exact bytes, so the JSON file is
            // written from the same array that is signed.
            byte[] json = new UTF8Encoding(false).GetBytes("{\"schema\":1,\"version\":\"" + version + "\",\"files\":[" + string.Join(",", files) + "]}");
            File.WriteAllBytes(Path.Combine(current, "velopack-bootstrap.json"), json);
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(File.ReadAllText(args[1]));
                // RSACryptoServiceProvider.SignData gives a PKCS#1 v1.5 signature over the SHA-256
                // of the JSON bytes.
                File.WriteAllBytes(Path.Combine(current, "velopack-bootstrap.sig"), rsa.SignData(json, CryptoConfig.MapNameToOID("SHA256")));
            }
            return 0;
        }
        if (args.Length == 5 && args[0] == "setup")
        {
            // The manifest is the launcher's own CoreManifest, serialized by CoreReleaseProtocol.SerializeManifest of the built program;
            // release asset names are flat (a folder's '/' becomes '.'), as CoreReleaseProtocol.ValidateUrl requires.
            string files = args[2], version = File.ReadAllText(args[3]).Trim();
            var program = Assembly.LoadFrom(Path.Combine(files, "橙子启动器.exe"));
            Type protocol = program.GetType("SYRONEX.CoreReleaseProtocol"), manifestType = program.GetType("SYRONEX.CoreManifest"), fileType = program.GetType("SYRONEX.CoreFile");
            var owned = (System.Collections.Generic.IEnumerable<string>)protocol.GetField("OwnedPaths").GetValue(null);
            string release = (string)protocol.GetField("ReleaseBase").GetValue(null) + "v" + version + "/";
            var list = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(fileType));
            // ToDictionary throws on a duplicate owned path, which stops the build rather than
            // packing one file twice.
            var content = owned.ToDictionary(p => p, p => File.ReadAllBytes(Path.Combine(files, p.Replace('/', Path.DirectorySeparatorChar))));
            foreach (var pair in content)
            {
                object file = Activator.CreateInstance(fileType);
                string sha; using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(pair.Value)).Replace("-", "");
                fileType.GetField("path").SetValue(file, pair.Key); fileType.GetField("sha256").SetValue(file, sha);
                // The asset name flattens folders and is then URL-escaped: "lib/a.dll" becomes
                // ReleaseBase + "v1.2.3/lib.a.dll".
                fileType.GetField("length").SetValue(file, (long)pair.Value.Length); fileType.GetField("url").SetValue(file, release + Uri.EscapeDataString(pair.Key.Replace('/', '.')));
                list.Add(file);
            }
            object manifest = Activator.CreateInstance(manifestType);
            manifestType.GetField("schema").SetValue(manifest, 1); manifestType.GetField("version").SetValue(manifest, version);
            manifestType.GetField("platform").SetValue(manifest, "win-x64"); manifestType.GetField("minimumUpdaterVersion").SetValue(manifest, "1.0.0");
            manifestType.GetField("notes").SetValue(manifest, ""); manifestType.GetField("files").SetValue(manifest, list);
            byte[] raw = (byte[])protocol.GetMethod("SerializeManifest").Invoke(null, new[] { manifest }), sig;
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(File.ReadAllText(args[1]));
                sig = rsa.SignData(raw, CryptoConfig.MapNameToOID("SHA256"));
            }
            // ZipArchiveMode.Create will not open an existing file, so an old zip is removed
            // first; File.Delete does nothing when the file is absent.
            File.Delete(args[4]);
            using (var zip = ZipFile.Open(args[4], ZipArchiveMode.Create))
            {
                // The manifest and its signature are added only after signing, so they never
                // appear in the manifest's own file list. An owned path equal to either name would
                // make Add throw.
                content.Add("manifest.json", raw); content.Add("manifest.sig", sig);
                foreach (var pair in content) using (Stream s = zip.CreateEntry(pair.Key).Open()) s.Write(pair.Value, 0, pair.Value.Length);
            }
            return 0;
        }
        if (args.Length == 3 && args[0] == "package")
        {
            // The next release's Velopack full package: the folder's files (the nuspec, lib/app/…) at their relative paths.
            File.Delete(args[2]); ZipFile.CreateFromDirectory(args[1], args[2]);
            return 0;
        }
        // Any other argument shape prints usage and returns 2.
        Console.Error.WriteLine("usage: ReleaseTool keygen <dir> | inventory <private.xml> <current> <VERSION> | setup <private.xml> <files> <VERSION> <Setup.Core.zip> | package <folder> <nupkg>");
        return 2;
    }
}
