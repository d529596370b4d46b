/*
 * Decides where mutable data lives and keeps it out of the running content directory.
 * VelopackRuntime stores Resolve's result in RuntimeRoot and the install root in InstallationRoot.
 * Child joins names under RuntimeRoot, so it throws until Bootstrap has passed through
 * RunFramework to that assignment. Bootstrap requires an embedded marker resource and a verified
 * distribution inventory before the framework runs.
 */
using System.IO;
namespace SYRONEX
{
    // A portable package keeps its mutable data in a visible OrangeLauncherRuntime
    // directory beside the package; installed builds use %LocalAppData%.
    // Mutable data never resides inside the current content directory.
    internal static class DistributionPaths
    {
        internal static string RuntimeRoot;
        internal static string InstallationRoot;
        internal static string ExecutingRoot(string root,string local)
        {
            // The folder name hashes the upper-cased full root path, so each install location gets
            // its own folder under LocalApplicationData and case variants of one path share it.
            string worker=Path.Combine(local,"SYRONEXManager","WorkerImages",CoreReleaseProtocol.Hash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant())));
            if(NativeApplyGuard.Within(root,worker) || CoreDeployment.SamePath(root,worker))
                throw new IOException("启动器目录包含用户工作缓存，请将便携包移到独立目录。");
            LauncherMaintenance.NoReparse(worker);
            return worker;
        }
        internal static bool Enabled=>
            typeof(DistributionPaths).Assembly.GetManifestResourceInfo("Launcher.Distribution.Velopack")!=null;
        internal static string Resolve(string root,string current,bool portable,string local)
        {
            string resolved=Path.GetFullPath(portable?Path.Combine(root,"OrangeLauncherRuntime"):Path.Combine(local,"SYRONEXManager","Velopack"));
            string prefix=Path.GetFullPath(current).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            // A path below current and current itself are both refused; the trailing separator on
            // prefix stops a sibling such as current2 from matching.
            if(resolved.StartsWith(prefix,System.StringComparison.OrdinalIgnoreCase)||
                string.Equals(resolved,prefix.TrimEnd(Path.DirectorySeparatorChar),System.StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Mutable data cannot reside in current.");
            LauncherMaintenance.NoReparse(resolved);
            return resolved;
        }
        internal static string Child(string name)
        {
            if(RuntimeRoot==null)throw new System.InvalidOperationException("Distribution paths have not been initialized.");
            string path=Path.Combine(RuntimeRoot,name);LauncherMaintenance.NoReparse(path);return path;
        }
        internal static void Bootstrap(string[] args)
        {
            if(!Enabled)throw new InvalidDataException("Missing embedded distribution marker.");
            DistributionBootstrap.Read(System.AppDomain.CurrentDomain.BaseDirectory,CoreUpdateTrust.PublicKeyXml);
            RunFramework(args);
        }
        /// <summary>
        /// NoInlining makes the JIT compile this method on its own, on its first call after the
        /// inventory check, instead of as part of Bootstrap.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunFramework(string[] args)
        {
            VelopackRuntime.Run(args);
        }
    }
}
