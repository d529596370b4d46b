/*
 * Checks the distribution's own files before the application framework starts. Read verifies an
 * RSA signature over a JSON inventory, confirms its schema and version match the running build,
 * requires one entry per owned path, and hashes each file on disk through Require. Target maps an
 * inventory name to a full path only when the name is in Owned. Asset reverifies the inventory and
 * returns a file's bytes only if they still match the recorded length and SHA-256. VelopackRuntime
 * then runs the Velopack framework, checks the installed app id and version, and fills the shared
 * static roots in DistributionPaths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
namespace SYRONEX
{
    // Files owned by the Velopack distribution are checked against a signed
    // inventory before the framework is started.
    internal static class DistributionBootstrap
    {
        /// <summary>
        /// Owned is the release protocol's path set minus two executables, plus the Velopack and
        /// JSON library files and their notices; Read demands that the inventory list exactly these
        /// paths, so changing a name here changes which inventories are accepted.
        /// </summary>
        internal static readonly string[] Owned=CoreReleaseProtocol.OwnedPaths
            .Where(p=>p!="橙子更新助手.exe"&&p!="卸载橙子启动器.exe")
            .Concat(new[]{"Velopack.dll","Newtonsoft.Json.dll","ThirdPartyNotices/Velopack.txt","ThirdPartyNotices/Newtonsoft.Json.txt"})
            .ToArray();
        internal static string Target(string root,string name)
        {
            if(!Owned.Contains(name))throw new InvalidDataException("Unknown distribution file.");
            // Forward slashes in inventory names become the platform separator, and GetFullPath
            // normalizes the result before NoReparse is applied to it.
            string path=Path.GetFullPath(Path.Combine(root,name.Replace('/',Path.DirectorySeparatorChar)));
            LauncherMaintenance.NoReparse(path);return path;
        }
        internal static List<CoreFile> Read(string root,string key)
        {
            string meta=Path.Combine(root,"velopack-bootstrap.json"),sig=Path.Combine(root,"velopack-bootstrap.sig");
            LauncherMaintenance.NoReparse(meta);LauncherMaintenance.NoReparse(sig);
            byte[] data=CoreDeployment.ReadBytes(meta,1<<20),signature=CoreDeployment.ReadBytes(sig,1024);
            using(var rsa=new RSACryptoServiceProvider())
            { rsa.PersistKeyInCsp=false;rsa.FromXmlString(key);
                // Keys under 2048 bits are refused even when the signature verifies; verification
                // covers the raw inventory bytes before anything is parsed.
                if(rsa.KeySize<2048||!rsa.VerifyData(data,CryptoConfig.MapNameToOID("SHA256"),signature))throw new CryptographicException("Bootstrap signature is invalid."); }
            var root_=CoreReleaseProtocol.ReadStoredObject(data,new[]{"schema","version","files"});
            if(!(root_["schema"] is long) || (long)root_["schema"]!=1L || !Equals(root_["version"],AppVersion.Current))throw new InvalidDataException("Bootstrap version mismatch.");
            var list=CoreReleaseProtocol.Files(root_["files"]);
            // Both the count and the case-insensitive distinct count must equal Owned.Length, so a
            // pair such as Velopack.dll and velopack.dll fails here.
            if(list.Count!=Owned.Length || list.Select(f=>f.path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=Owned.Length)throw new InvalidDataException("Incomplete bootstrap inventory.");
            foreach(var f in list)
            {
                // Each entry needs a length from 1 byte to 2^30 bytes and an empty url, and its
                // file is checked on disk; one bad entry rejects the whole inventory.
                if(f.length<=0 || f.length>(1<<30) || f.url!="" ||
                    !Owned.Contains(f.path)) throw new InvalidDataException("Invalid bootstrap file.");
                Require(root,f);
            }
            return list;
        }
        internal static void Require(string root,CoreFile file)
        {
            string path=Target(root,file.path);
            if(!File.Exists(path)||new FileInfo(path).Length!=file.length||!string.Equals(CoreReleaseProtocol.HashFile(path),file.sha256,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Distribution file verification failed: "+file.path);
        }
        internal static byte[] Asset(string name)
        {
            string root=AppDomain.CurrentDomain.BaseDirectory;
            // The inventory is verified again on every call, and Single throws when name is not
            // listed.
            CoreFile f=Read(root,CoreUpdateTrust.PublicKeyXml).Single(x=>x.path==name);
            using(var s=new FileStream(Target(root,name),FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                // Reading continues until the recorded length is filled or the stream ends, and
                // the hash is taken over the bytes actually returned, so a file swapped after
                // Read's check is still caught.
                byte[] b=new byte[(int)f.length];int n=0,r;
                while(n<b.Length && (r=s.Read(b,n,b.Length-n))>0)n+=r;
                if(n!=b.Length || !string.Equals(CoreReleaseProtocol.Hash(b),f.sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Asset changed while reading.");
                return b;
            }
        }
    }
    internal static class VelopackRuntime
    {
        internal static void Run(string[] args)
        {
            var app=Velopack.VelopackApp.Build().SetArgs(args).SetAutoApplyOnStartup(false);
            if(System.Type.GetType("Mono.Runtime")!=null)app.SetLocator(Velopack.Locators.VelopackLocator.CreateDefaultForPlatform(new MonoProcess(),null));
            app.Run();
            var locator=Velopack.Locators.VelopackLocator.Current;
            // Startup stops when no installed version is found, the app id differs, or the version
            // string is not AppVersion.Current.
            if(locator.CurrentlyInstalledVersion==null||locator.AppId!="OrangeZomboidLauncher"||
                locator.CurrentlyInstalledVersion.ToString()!=AppVersion.Current)throw new System.InvalidOperationException(
                "此版本需要完整 Velopack 安装或便携分发包。");
            DistributionPaths.RuntimeRoot=DistributionPaths.Resolve(locator.RootAppDir,locator.AppContentDir,locator.IsPortable,
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData));
            DistributionPaths.InstallationRoot=locator.RootAppDir;
            // The returned path is discarded; the call is kept for its checks, which throw when
            // the worker cache lies inside the install root.
            DistributionPaths.ExecutingRoot(locator.RootAppDir,
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData));
        }
        // Under Mono the process image is mono-sgen; Velopack must locate the launcher by its entry assembly instead.
        sealed class MonoProcess:Velopack.Locators.IProcessImpl
        {
            readonly Velopack.Locators.DefaultProcessImpl inner=new Velopack.Locators.DefaultProcessImpl(null);
            public string GetCurrentProcessPath(){return System.Reflection.Assembly.GetEntryAssembly().Location;}
            public uint GetCurrentProcessId(){return inner.GetCurrentProcessId();}
            public void StartProcess(string exePath,System.Collections.Generic.IEnumerable<string> args,string workDir,bool showWindow){inner.StartProcess(exePath,args,workDir,showWindow);}
            public void Exit(int exitCode){inner.Exit(exitCode);}
        }
    }
}
