/*
 * Prepares the folder that holds the web UI files and the WebView2 assemblies, then hooks assembly
 * resolution so the two managed WebView2 assemblies load from that folder. Prepare tries three
 * sources in order: a distribution layout when DistributionPaths.Enabled is set, an installed
 * layout checked against an authenticated record when the key resource is embedded, and otherwise
 * an embedded zip extracted into a folder named by its hash. RecommendedServer and
 * RecommendedServerSnapshot are plain data holders with public fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace SYRONEX
{
    static class ModernAssets
    {
        public static string EntryTarget(string root, string entry)
        {
            // The colon check rejects drive-qualified names such as "C:x", which a later Combine
            // could otherwise resolve outside root.
            if (string.IsNullOrEmpty(entry) || entry.IndexOf(':') >= 0 || entry.StartsWith("/") || entry.StartsWith("\\") || Path.IsPathRooted(entry)) throw new Exception("非法资源路径。");
            string fullRoot = Path.GetFullPath(root), target = Path.GetFullPath(Path.Combine(root, entry.Replace('/', Path.DirectorySeparatorChar)));
            string prefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("资源路径越界。");
            LauncherMaintenance.NoReparse(target); return target;
        }
        static byte[] Resource(string name)
        {
            using (Stream input = typeof(ModernAssets).Assembly.GetManifestResourceStream(name))
            {
                if (input == null) throw new Exception("缺少内置界面资源：" + name);
                using (MemoryStream buffer = new MemoryStream()) { input.CopyTo(buffer); return buffer.ToArray(); }
            }
        }
        /// <summary>
        /// Produces 64 uppercase hex characters. Prepare uses the first 16 so that a zip with
        /// different content lands in a new folder.
        /// </summary>
        static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }
        static void WriteOwned(string path, byte[] bytes)
        {
            LauncherMaintenance.NoReparse(path); Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Identical content is left untouched, so repeated starts do not rewrite unchanged
            // files.
            if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(bytes)) return;
            // The GUID suffix keeps concurrent or leftover temp files from colliding. The finally
            // block deletes the temp file whenever Replace or Move did not consume it.
            string temp = path + ".extract-" + Guid.NewGuid().ToString("N");
            try { File.WriteAllBytes(temp, bytes); LauncherMaintenance.NoReparse(path); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static string Prepare()
        {
            if (DistributionPaths.Enabled)
            {
                string dist = AppDomain.CurrentDomain.BaseDirectory;
                DistributionBootstrap.Read(dist, CoreUpdateTrust.PublicKeyXml);
                string distWeb = Path.Combine(dist, "Web");
                // Only the two named assemblies are redirected. Returning null for every other
                // name leaves normal probing in charge.
                AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                {
                    string n = new AssemblyName(args.Name).Name;
                    if (n=="Microsoft.Web.WebView2.Core" || n=="Microsoft.Web.WebView2.WinForms")
                        return Assembly.LoadFrom(Path.Combine(distWeb, n + ".dll"));
                    return null;
                };
                return distWeb;
            }
            if (typeof(ModernAssets).Assembly.GetManifestResourceInfo("Launcher.UpdatePublicKey.xml") != null)
            {
                string installed = AppDomain.CurrentDomain.BaseDirectory;
                CoreDeployment.AdoptPortable(installed);
                return PrepareOwned(installed);
            }
            byte[] zip = Resource("Modern.Web.zip");
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OrangeLauncherRuntime", "ui-" + Hash(zip).Substring(0,16));
            LauncherMaintenance.NoReparse(root);
            Directory.CreateDirectory(root);
            using (MemoryStream ms = new MemoryStream(zip))
            using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                // This first pass validates every entry before anything is written, so one bad
                // path aborts extraction with no files created. Entries with an empty Name are
                // directory records and are skipped.
                foreach (ZipArchiveEntry entry in archive.Entries)
                    if (entry.Name.Length > 0) EntryTarget(root, entry.FullName);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Name.Length == 0) continue;
                    using (Stream input = entry.Open())
                    using (MemoryStream output = new MemoryStream())
                    { input.CopyTo(output); WriteOwned(EntryTarget(root, entry.FullName), output.ToArray()); }
                }
            }
            // The three DLLs come from separate resources with a "Modern." prefix and are written
            // beside the extracted UI.
            foreach (string name in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
                WriteOwned(EntryTarget(root, name), Resource("Modern." + name));
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string n = new AssemblyName(args.Name).Name;
                if (n == "Microsoft.Web.WebView2.Core" || n == "Microsoft.Web.WebView2.WinForms")
                    return Assembly.LoadFrom(Path.Combine(root, n + ".dll"));
                return null;
            };
            return root;
        }
        public static string PrepareOwned(string installed) { return PrepareOwned(installed, CoreUpdateTrust.PublicKeyXml); }
        public static string PrepareOwned(string installed, string key)
        {
            var record = CoreDeployment.ReadAuthenticated(installed, key);
            // Only owned paths under "Web/" are checked, using an ordinal, case-sensitive match.
            // SingleOrDefault throws if the record lists a path twice, and a path that is missing
            // raises InvalidDataException.
            foreach (string path in CoreReleaseProtocol.OwnedPaths.Where(p => p.StartsWith("Web/", StringComparison.Ordinal)))
            {
                CoreFile expected = record.files.SingleOrDefault(f => f.path == path);
                if (expected == null) throw new InvalidDataException("Missing owned Web asset: " + path);
                CoreDeployment.RequireFile(installed, path, expected);
            }
            // The returned root is the record's Web folder, and the resolve hook points at the
            // same folder.
            string root = CoreDeployment.Safe(CoreDeployment.Root(installed), "Web");
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string n = new AssemblyName(args.Name).Name;
                if (n == "Microsoft.Web.WebView2.Core" || n == "Microsoft.Web.WebView2.WinForms")
                    return Assembly.LoadFrom(Path.Combine(root, n + ".dll"));
                return null;
            };
            return root;
        }
    }

    public sealed class RecommendedServer
    {
        public string id, name, host, version, description, cover;
        public int port, queryPort, order;
        public string[] tags;
        public bool useSteamRelay;
        /// <summary>
        /// These two fields start as empty values, so missing data reads as empty rather than null.
        /// The other strings and tags default to null.
        /// </summary>
        public string extendedDescription = "";
        public string[] screenshots = new string[0];
    }

    public sealed class RecommendedServerSnapshot
    {
        /// <summary>
        /// schema starts at 1, while revision defaults to 0 and the strings default to empty.
        /// </summary>
        public int schema = 1; public long revision; public string updatedUtc = ""; public bool cached; public string warning = "";
        public List<RecommendedServer> servers = new List<RecommendedServer>();
    }
}
