/*
 * Runs the installer, choosing a core installation service when the assembly embeds a
 * Setup.Core.zip resource and a legacy one otherwise. With --verify-setup as the sole argument it
 * installs into a fresh temp folder, checks the extracted files, then uninstalls and confirms that
 * a user file survives. Otherwise it asks a destination policy for a recommended folder and opens
 * the installer form with callbacks that install, start the launcher and create a desktop
 * shortcut. A failure while setting up is shown in a message box and the program exits with 1.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace SYRONEX
{
    internal static class InstallerProgram
    {
        // 含核心包时执行已认证核心安装；兼容安装器继续嵌小型启动器。
        private static bool IsCore { get { return typeof(InstallerProgram).Assembly.GetManifestResourceInfo("Setup.Core.zip") != null; } }
        /// <summary>
        /// A new service is built on each call; core mode also passes the update public key and
        /// current version so the service can authenticate the package.
        /// </summary>
        private static InstallerInstallService Service() { return IsCore ? new InstallerInstallService(PortableDeployment.Resource, CoreUpdateTrust.PublicKeyXml, AppVersion.Current) : InstallerInstallService.Legacy(PortableDeployment.Resource, AppVersion.Current); }
        internal static void Install(string root) { Service().Install(root, null); }
        static int Verify()
        {
            try
            {
                // A GUID-named folder under the temp path keeps each verification run apart from
                // earlier ones.
                string root = Path.Combine(Path.GetTempPath(), "orange-setup-" + Guid.NewGuid().ToString("N"));
                Install(root);
                if (IsCore)
                {
                    var rec = CoreDeployment.Read(root);
                    // Each file listed in the deployment record goes through RequireFile before
                    // the schema and version are compared.
                    foreach (var f in rec.files) CoreDeployment.RequireFile(root, f.path, f);
                    // Only schema 2 with exactly the running application's version is accepted.
                    if (rec.schema != 2 || rec.version != AppVersion.Current) throw new Exception("Installation version mismatch");
                }
                else if (DlssInstaller.HashFile(Path.Combine(root, "橙子启动器.exe")) != DlssInstaller.Hash(PortableDeployment.Resource("Setup.Launcher.exe"))) throw new Exception("Installed launcher differs");
                // This file is planted before uninstalling to show that the uninstall leaves files
                // the installer did not write.
                File.WriteAllText(Path.Combine(root, "personal.txt"), "keep");
                PortableDeployment.Uninstall(root, null);
                // Passing needs both the launcher and uninstaller executables gone and
                // personal.txt still holding "keep".
                if (File.Exists(Path.Combine(root, "橙子启动器.exe")) || File.Exists(Path.Combine(root, "卸载橙子启动器.exe")) || File.ReadAllText(Path.Combine(root, "personal.txt")) != "keep")
                    throw new Exception("Scoped uninstall incomplete");
                Console.WriteLine("PASS: packed installer exact extraction and owned uninstall; schema=" + (IsCore ? "2" : "legacy"));
                return 0;
            }
            catch (Exception e) { Console.WriteLine(e.Message); return 1; }
        }
        [STAThread]
        public static int Main(string[] args)
        {
            LauncherRuntime.Initialize();
            // The verify path returns before visual styles are enabled or any form is created, and
            // reports only to the console.
            if (args.Length == 1 && args[0] == "--verify-setup") return Verify();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                var service = Service();
                InstallerDestination recommendation = InstallerDestinationPolicy.Recommend(
                    InstallerPlatform.ReadDriveFacts(),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Application.ExecutablePath,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
                    InstallerPlatform.ProbeRecommendation);
                // The second callback starts the launcher from the service's start info and
                // disposes the Process handle at once; in legacy mode the third returns a
                // not-created result whose message asks the user to create the shortcut by hand.
                using (InstallerForm form = new InstallerForm(recommendation, service.Install, result =>
                {
                    using (Process.Start(service.LauncherStartInfo(result))) { }
                }, result => IsCore ? InstallerShortcut.Create(result)
                                    : new InstallerShortcutResult(false, "", "兼容版安装器不支持创建已认证的桌面快捷方式，请手动创建。")))
                {
                    Application.Run(form);
                    // The exit code is whatever the form set once its message loop ended.
                    return form.ExitCode;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("安装器无法初始化：" + e.Message + "\n未开始安装，请保留原目录供排查。", "安装未完成", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
    /// <summary>
    /// Result of a shortcut attempt, fixed at construction; a null path or message is stored as an
    /// empty string.
    /// </summary>
    internal sealed class InstallerShortcutResult
    {
        internal bool Created { get; private set; }
        internal string Path { get; private set; }
        internal string Message { get; private set; }
        internal InstallerShortcutResult(bool created, string path, string message)
        { Created = created; Path = path ?? ""; Message = message ?? ""; }
    }
}
