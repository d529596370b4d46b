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
        /// <summary>
        /// Walks up from the test binary's folder to the first folder holding the solution file.
        /// </summary>
        internal static string Repository()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "OZL.slnx"))) return d.FullName;
            throw new DirectoryNotFoundException("OZL.slnx");
        }
        /// <summary>
        /// Asserting existence turns a build that has not been run into a readable failure instead
        /// of a later file-not-found.
        /// </summary>
        internal static string Built(params string[] path)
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
                // Both pipes are drained asynchronously before waiting, so a full pipe cannot
                // stall the child.
                var error = p.StandardError.ReadToEndAsync(); var text = p.StandardOutput.ReadToEndAsync();
                // Waits up to 120 s. With confirm, Enter is sent after every second the program is
                // still running. Otherwise it only waits in 1 s steps.
                for (var until = DateTime.UtcNow.AddSeconds(120); !p.WaitForExit(confirm ? 1000 : 0) && DateTime.UtcNow < until; ) if (confirm) Enter(); else p.WaitForExit(1000);
                Assert.True(p.HasExited, "program did not exit: " + exe);
                // The parameterless wait also lets the redirected output finish before it is read.
                p.WaitForExit(); output = text.Result + error.Result;
                return p.ExitCode;
            }
        }
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, UIntPtr delay);
        /// <summary>
        /// Presses and releases Return on the default X display through XTest.
        /// </summary>
        static void Enter()
        {
            IntPtr display = XOpenDisplay(null); Assert.True(display != IntPtr.Zero, "no X display (run the tests under xvfb-run)");
            // Keysym 0xff0d is Return.
            uint code = XKeysymToKeycode(display, (UIntPtr)0xff0d);
            XTestFakeKeyEvent(display, code, true, UIntPtr.Zero); XTestFakeKeyEvent(display, code, false, UIntPtr.Zero);
            // Flushed so the events reach the server before the display closes.
            XFlush(display); XCloseDisplay(display);
        }

        // The Setup.Core.zip the setup build embeds.
        static byte[] CorePackage()
        {
            // The setup program is loaded only to read its manifest resource; nothing in it is
            // run.
            using (Stream s = Assembly.LoadFile(Built("setup", "橙子启动器安装程序.exe")).GetManifestResourceStream(InstallerInstallService.CorePackage))
            using (var memory = new MemoryStream()) { s.CopyTo(memory); return memory.ToArray(); }
        }
        // An installation as the setup program makes it: its service over that package.
        static InstallerInstallResult Install(string root)
        {
            byte[] package = CorePackage();
            // The resolver yields bytes only for the core package's name, and null for any other.
            return new InstallerInstallService(name => name == InstallerInstallService.CorePackage ? package : null, Key, AppVersion.Current).Install(root, null);
        }
        /// <summary>
        /// File.Copy does not overwrite, so the target must not already hold these files.
        /// </summary>
        internal static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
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
                // The authenticated record must own exactly the protocol's owned paths, no more
                // and no fewer.
                var owned = CoreDeployment.ReadAuthenticated(root, Key).files.Select(x => x.path).ToList();
                Assert.Equal(CoreReleaseProtocol.OwnedPaths.OrderBy(p => p), owned.OrderBy(p => p));
                // Not an owned path, so the uninstaller must leave it.
                f.Write(Path.Combine(root, "personal.txt"), "keep");
                Assert.Equal(0, Run(Path.Combine(root, "卸载橙子启动器.exe"), "", out output, true));
                // The uninstaller is excluded because it is still running at this point.
                Assert.DoesNotContain(owned, p => p != "卸载橙子启动器.exe" && File.Exists(CoreReleaseProtocol.Target(root, p)));
                // The uninstaller's copy in OrangeLauncherRuntime/CoreUninstall finishes once it has exited: itself and the record go.
                string self = Path.Combine(root, "卸载橙子启动器.exe"), record = Path.Combine(root, "orange-installation.json");
                // Polls for up to 30 s for the delayed step.
                for (var until = DateTime.UtcNow.AddSeconds(30); (File.Exists(self) || File.Exists(record)) && DateTime.UtcNow < until; ) Thread.Sleep(200);
                Assert.False(File.Exists(self) || File.Exists(record), "delayed completion did not remove the uninstaller and its record" + output);
                Assert.Equal("keep", File.ReadAllText(Path.Combine(root, "personal.txt")));
            }
        }

        [Fact]
        public void CoreUpdaterAppliesASignedUpdateOnceTheNewLauncherConfirmsHealth()
        {
            using (var f = new Fixture())
            {
                // The portable distribution carrying the core release (OrangeLauncherRuntime/CoreBootstrap), adopted as the uninstaller adopts it.
                string dist = Path.Combine(f.Root, "OrangeZomboidLauncher"), root = Path.Combine(dist, "current");
                // Copies the whole distribution, which is the parent of current.
                Copy(Path.GetDirectoryName(Path.GetDirectoryName(Built("OrangeZomboidLauncher", "current", "橙子启动器.exe"))), dist);
                using (var zip = new System.IO.Compression.ZipArchive(new MemoryStream(CorePackage())))
                    foreach (var e in zip.Entries.Where(e => e.Name.StartsWith("manifest.") || e.Name.EndsWith("助手.exe") || e.Name.StartsWith("卸载")))
                    {
                        // Manifests go to the bootstrap folder and the helper and uninstaller
                        // programs to the root, where adoption reads them.
                        string to = e.Name.StartsWith("manifest.") ? Path.Combine(root, "OrangeLauncherRuntime", "CoreBootstrap", e.Name) : Path.Combine(root, e.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(to)); using (Stream s = e.Open()) using (var o = File.Create(to)) s.CopyTo(o);
                    }
                var baseline = CoreDeployment.AdoptPortable(root, Key);
                // The next release changes the uninstaller; signed with the release key as the distribution build signs.
                var v = CoreReleaseProtocol.ParseVersion(AppVersion.Current); string next = v.Major + "." + v.Minor + "." + (v.Build + 1);
                // One extra zero byte changes the uninstaller's hash and length, making it the
                // only file that differs.
                byte[] uninstaller = File.ReadAllBytes(Path.Combine(root, "卸载橙子启动器.exe")).Concat(new byte[] { 0 }).ToArray();
                // Every other file keeps its baseline hash and length. Each URL is the release
                // base plus "v" + next, with the path's '/' turned into '.' and escaped.
                var manifest = new CoreManifest { schema = 1, version = next, platform = "win-x64", minimumUpdaterVersion = "1.0.0", notes = "",
                    files = baseline.files.Select(x => new CoreFile { path = x.path, sha256 = x.path == "卸载橙子启动器.exe" ? CoreReleaseProtocol.Hash(uninstaller) : x.sha256, length = x.path == "卸载橙子启动器.exe" ? uninstaller.Length : x.length,
                        url = CoreReleaseProtocol.ReleaseBase + "v" + next + "/" + Uri.EscapeDataString(x.path.Replace('/', '.')) }).ToList() };
                byte[] raw = CoreReleaseProtocol.SerializeManifest(manifest), sig;
                using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider { PersistKeyInCsp = false })
                {
                    // The signing key comes from OZL_RELEASE_KEY_DIR, or from ~/.ozl-release-key
                    // if that is unset.
                    rsa.FromXmlString(File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("OZL_RELEASE_KEY_DIR") ?? Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".ozl-release-key"), "private.xml")));
                    // An RSA signature over the serialized manifest with SHA-256.
                    sig = rsa.SignData(raw, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"));
                }
                // Only the changed file's bytes are supplied to staging.
                string task = CoreUpdateTransaction.Stage(root, CoreReleaseProtocol.Verify(raw, sig, Key, "0.0.0"), new Dictionary<string, byte[]> { { "卸载橙子启动器.exe", uninstaller } }, Key);
                // The running launcher hands the staged task to the updater; the new launcher it starts answers the page's status.
                string home = Path.Combine(f.Root, "home"), messages = f.Write(Path.Combine(f.Root, "messages.jsonl"), "{\"id\":\"s\",\"action\":\"coreUpdateStatus\",\"payload\":{},\"protocol\":1}");
                // Placed under the test home, so the launcher finds the fixture's game.
                f.Write(Path.Combine(home, ".local", "share", "SYRONEXManager", "game-path.txt"), f.Game);
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "橙子启动器.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = root };
                // The original launcher sees only the test home.
                start.EnvironmentVariables["HOME"] = home;
                using (var original = Process.Start(start))
                {
                    // Only the installed launcher may hand over: this process (mono-sgen too, under Mono) is refused before anything is written.
                    using (var other = Process.GetCurrentProcess()) Assert.Equal("Original launcher identity mismatch.", Assert.Throws<IOException>(() => CoreUpdaterProgram.Start(root, task, other, Key)).Message);
                    original.StandardOutput.ReadLineAsync();
                    Process helper; string[] saved = { Environment.GetEnvironmentVariable("HOME"), Environment.GetEnvironmentVariable("OZL_WEBVIEW_MESSAGES") };
                    // Its children inherit the environment: the new launcher gets the test's home and page messages (test classes run one at a time).
                    try { Environment.SetEnvironmentVariable("HOME", home); Environment.SetEnvironmentVariable("OZL_WEBVIEW_MESSAGES", messages); helper = CoreUpdaterProgram.Start(root, task, original, Key); }
                    finally { Environment.SetEnvironmentVariable("HOME", saved[0]); Environment.SetEnvironmentVariable("OZL_WEBVIEW_MESSAGES", saved[1]); }
                    using (helper)
                    {
                        // Ending the original launcher plays it closing after handing over.
                        original.Kill();
                        Assert.True(helper.WaitForExit(120000), "updater did not finish");
                        string history = Path.Combine(root, "OrangeLauncherRuntime", "CoreDiagnostics", "history.jsonl");
                        // On failure, the message carries the updater's history.
                        Assert.True(helper.ExitCode == 0, "exit " + helper.ExitCode + ": " + (File.Exists(history) ? File.ReadAllText(history) : ""));
                    }
                }
                // The task must report success, the authenticated version must be next, and the
                // uninstaller on disk must be the new one.
                Assert.Equal("Succeeded", CoreUpdateTransaction.GetTaskInfo(root, task, Key).State);
                Assert.Equal(next, CoreDeployment.ReadAuthenticated(root, Key).version);
                Assert.Equal(CoreReleaseProtocol.Hash(uninstaller), CoreReleaseProtocol.HashFile(Path.Combine(root, "卸载橙子启动器.exe")));
            }
        }
    }
}
