using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace SYRONEX.Tests
{
    // The setup program, the uninstaller and the core updater as users start them: the distribution build (build/dist.sh)
    // under Mono, on folders the tests build.
    public class ProgramTests
    {
        static string Repository()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "OZL.slnx"))) return d.FullName;
            throw new DirectoryNotFoundException("OZL.slnx");
        }
        static string Built(params string[] path)
        {
            string file = Path.Combine(new[] { Repository(), "dist" }.Concat(path).ToArray());
            Assert.True(File.Exists(file), "run build/dist.sh first (the README's command does): " + file);
            return file;
        }
        static string Key { get { return File.ReadAllText(Built("OrangeZomboidLauncher", "current", "release-public-key.xml")); } }

        // Runs a program of the build under Mono; confirms each of its message boxes with Enter (their OK button is the default).
        static int Run(string exe, string args, out string output, bool confirm = false)
        {
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            using (var p = Process.Start(start))
            {
                var error = p.StandardError.ReadToEndAsync(); var text = p.StandardOutput.ReadToEndAsync();
                for (var until = DateTime.UtcNow.AddSeconds(120); !p.WaitForExit(confirm ? 1000 : 0) && DateTime.UtcNow < until; ) if (confirm) Enter(); else p.WaitForExit(1000);
                Assert.True(p.HasExited, "program did not exit: " + exe);
                p.WaitForExit(); output = text.Result + error.Result;
                return p.ExitCode;
            }
        }
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, UIntPtr delay);
        static void Enter()
        {
            IntPtr display = XOpenDisplay(null); Assert.True(display != IntPtr.Zero, "no X display (run the tests under xvfb-run)");
            uint code = XKeysymToKeycode(display, (UIntPtr)0xff0d);
            XTestFakeKeyEvent(display, code, true, UIntPtr.Zero); XTestFakeKeyEvent(display, code, false, UIntPtr.Zero);
            XFlush(display); XCloseDisplay(display);
        }

        // An installation as the setup program makes it: its service over the Setup.Core.zip the setup build embeds.
        static InstallerInstallResult Install(string root)
        {
            byte[] package;
            using (Stream s = Assembly.LoadFile(Built("setup", "橙子启动器安装程序.exe")).GetManifestResourceStream(InstallerInstallService.CorePackage))
            using (var memory = new MemoryStream()) { s.CopyTo(memory); package = memory.ToArray(); }
            return new InstallerInstallService(name => name == InstallerInstallService.CorePackage ? package : null, Key, AppVersion.Current).Install(root, null);
        }

        [Fact]
        public void SetupProgramVerifiesItsEmbeddedCorePackage()
        {
            string output;
            Assert.Equal(0, Run(Built("setup", "橙子启动器安装程序.exe"), "--verify-setup", out output));
            Assert.Contains("PASS: packed installer exact extraction and owned uninstall; schema=2", output);
        }

        [Fact]
        public void UninstallerRemovesTheInstalledLauncherAndKeepsPersonalFiles()
        {
            using (var f = new Fixture())
            {
                string root = Path.Combine(f.Root, "OZL"), output;
                var installed = Install(root);
                var owned = CoreDeployment.ReadAuthenticated(root, Key).files.Select(x => x.path).ToList();
                Assert.Equal(CoreReleaseProtocol.OwnedPaths.OrderBy(p => p), owned.OrderBy(p => p));
                f.Write(Path.Combine(root, "personal.txt"), "keep");
                Assert.Equal(0, Run(Path.Combine(root, "卸载橙子启动器.exe"), "", out output, true));
                Assert.DoesNotContain(owned, p => p != "卸载橙子启动器.exe" && File.Exists(CoreReleaseProtocol.Target(root, p)));
                // The uninstaller's copy in OrangeLauncherRuntime/CoreUninstall finishes once it has exited: itself and the record go.
                string self = Path.Combine(root, "卸载橙子启动器.exe"), record = Path.Combine(root, "orange-installation.json");
                for (var until = DateTime.UtcNow.AddSeconds(30); (File.Exists(self) || File.Exists(record)) && DateTime.UtcNow < until; ) Thread.Sleep(200);
                Assert.False(File.Exists(self) || File.Exists(record), "delayed completion did not remove the uninstaller and its record");
                Assert.Equal("keep", File.ReadAllText(Path.Combine(root, "personal.txt")));
            }
        }
    }
}
