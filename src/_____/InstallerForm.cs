using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace SYRONEX
{
    // 安装程序：推荐目录、安装服务与安装窗口。
    internal sealed class InstallerInstallResult { public string Root, Version, InstallationId, LauncherPath; }
    internal sealed class InstallerDestination { public string Path, Reason; }
    internal sealed class InstallerDriveFact { public string Root; public bool Ready, System, Fixed; public long FreeBytes; }
    internal static class InstallerDestinationPolicy
    {
        internal static InstallerDestination Recommend(IList<InstallerDriveFact> drives, string windowsDir, string installerExe, string localAppDataPrograms, Func<string, bool> probe) { throw new NotImplementedException(); }
    }
    internal static class InstallerPlatform
    {
        internal static IList<InstallerDriveFact> ReadDriveFacts() { throw new NotImplementedException(); }
        internal static bool ProbeRecommendation(string path) { throw new NotImplementedException(); }
    }
    internal sealed class InstallerInstallService
    {
        internal InstallerInstallService(Func<string, byte[]> resource, string publicKeyXml, string version) { throw new NotImplementedException(); }
        internal static InstallerInstallService Legacy(Func<string, byte[]> resource, string version) { throw new NotImplementedException(); }
        internal InstallerInstallResult Install(string root, Action<InstallerPhase, InstallerProgressUnit, long, long> progress) { throw new NotImplementedException(); }
        internal ProcessStartInfo LauncherStartInfo(InstallerInstallResult result) { throw new NotImplementedException(); }
    }
    internal sealed class InstallerForm : Form
    {
        internal InstallerForm(InstallerDestination recommendation, Func<string, Action<InstallerPhase, InstallerProgressUnit, long, long>, InstallerInstallResult> install, Action<InstallerInstallResult> launch, Func<InstallerInstallResult, InstallerShortcutResult> createShortcut) { throw new NotImplementedException(); }
        internal int ExitCode { get { throw new NotImplementedException(); } }
    }
}
