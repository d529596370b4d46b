/*
 * Uninstalls the launcher from the folder holding the running uninstaller, with a second process
 * that finishes a core uninstall once the first has exited. After confirmation, core mode adopts
 * the portable layout, uninstalls, removes owned shortcuts, then copies the running uninstaller to
 * a worker path keyed by installation id. It starts that worker with the root, id, expected hash,
 * and its own pid and start stamp. The worker rechecks its own path and hash, the authenticated
 * record and the parent's identity, waits for the parent to exit, then completes the uninstall.
 * MonoProcessIdentity gives image paths, start stamps and exit waits that also work under Mono.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace SYRONEX
{
    internal static class UninstallerProgram
    {
        internal static string UninstallCore(string root, string self)
        {
            return UninstallCore(root, self, CoreUpdateTrust.PublicKeyXml,
                InstallerShortcut.RemoveOwned, () => ScheduleCompletion(root, self));
        }
        /// <summary>
        /// Steps run as adopt, uninstall, remove shortcut, schedule, so the worker starts only if
        /// the earlier steps did not throw; a non-empty shortcut message is appended on its own
        /// line.
        /// </summary>
        internal static string UninstallCore(string root, string self, string key,
            Func<string, string> removeShortcut, Action schedule)
        {
            CoreDeployment.AdoptPortable(root, key);
            string result = CoreDeployment.Uninstall(root, self);
            string shortcut = removeShortcut(root);
            schedule();
            return result + (String.IsNullOrEmpty(shortcut) ? "" : "\r\n" + shortcut);
        }
        /// <summary>
        /// The worker lives under the normalized root at
        /// OrangeLauncherRuntime/CoreUninstall/&lt;id&gt;.exe, with the path passed through
        /// CoreDeployment.Safe.
        /// </summary>
        static string Worker(string root, string id) { return CoreDeployment.Safe(CoreDeployment.Root(root), "OrangeLauncherRuntime/CoreUninstall/" + id + ".exe"); }
        internal static void ScheduleCompletion(string root, string self)
        {
            var rec = CoreDeployment.ReadAuthenticated(root);
            // Single throws unless exactly one recorded file has the uninstaller's path.
            var u = rec.files.Single(f => f.path == "卸载橙子启动器.exe");
            CoreDeployment.RequireFile(root, u.path, u);
            // The running uninstaller must be the recorded one in this root before it may schedule
            // completion.
            if (!CoreDeployment.SamePath(self, CoreReleaseProtocol.Target(root, u.path))) throw new IOException("Uninstaller path mismatch.");
            string worker = Worker(root, rec.installationId);
            Directory.CreateDirectory(Path.GetDirectoryName(worker));
            // An existing worker is reused, but the hash check below rejects it if its content
            // differs from the recorded uninstaller.
            if (!File.Exists(worker)) File.Copy(self, worker);
            if (CoreReleaseProtocol.HashFile(worker) != u.sha256) throw new IOException("Uninstall worker conflict.");
            using (Process current = Process.GetCurrentProcess())
            {
                // The argument order matches Complete: flag, quoted root, id, hash, pid, start
                // stamp, six in all, which Main checks for.
                var s = new ProcessStartInfo(worker,
                    "--complete-core-uninstall \"" + root + "\" " + rec.installationId + " " + u.sha256 + " " +
                    current.Id + " " + MonoProcessIdentity.Started(current));
                s.UseShellExecute = false; s.CreateNoWindow = true;
                Process.Start(s).Dispose();
            }
        }
        static int Complete(string[] args)
        {
            string root = CoreDeployment.Root(args[1]); string id = args[2]; string expected = args[3];
            if (!CoreDeployment.Id(id)) throw new IOException("Invalid uninstall identity.");
            string worker = MonoProcessIdentity.Image(Process.GetCurrentProcess());
            // The worker accepts only its own expected path and the hash it was given.
            if (!CoreDeployment.SamePath(worker, Worker(root, id)) || CoreReleaseProtocol.HashFile(worker) != expected)
                throw new IOException("Unexpected uninstall worker.");
            var rec = CoreDeployment.ReadAuthenticated(root);
            var u = rec.files.Single(f => f.path == "卸载橙子启动器.exe");
            // The record is re-read; a changed id or uninstaller hash means the folder's ownership
            // changed since scheduling.
            if (rec.installationId != id || u.sha256 != expected) throw new IOException("Uninstall ownership changed.");
            int pid = int.Parse(args[4]); long start = long.Parse(args[5]);
            // An already exited parent makes GetProcessById throw ArgumentException, which is
            // treated as nothing to wait for.
            Process parent = null; try { parent = Process.GetProcessById(pid); } catch (ArgumentException) { }
            if (parent != null) using (parent)
            {
                var started = parent.StartTime;
                // Because a pid can be reused, the start stamp and image path must both match the
                // scheduling uninstaller before the unbounded wait.
                if (MonoProcessIdentity.Started(parent) != start ||
                    !CoreDeployment.SamePath(MonoProcessIdentity.Image(parent), CoreReleaseProtocol.Target(root, u.path)))
                    throw new IOException("Uninstaller parent identity changed.");
                MonoProcessIdentity.Exited(parent, System.Threading.Timeout.Infinite);
            }
            CoreDeployment.CompleteUninstall(root, id, expected);
            return 0;
        }
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // The worker invocation is recognised first, before any UI is set up.
                if (args.Length == 6 && args[0] == "--complete-core-uninstall") return Complete(args);
                Application.EnableVisualStyles();
                string self = MonoProcessIdentity.Image(Process.GetCurrentProcess());
                string root = Path.GetDirectoryName(self);
                if (MessageBox.Show("卸载当前目录的 OZL？\n保留个人文件与更新诊断，不删除游戏、存档或工坊模组。\n请先退出 OZL。", "卸载 OZL",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return 0;
                // Core mode is chosen when the embedded update public key resource is present.
                bool core = typeof(UninstallerProgram).Assembly.GetManifestResourceInfo("Launcher.UpdatePublicKey.xml") != null;
                string r = core ? UninstallCore(root, self) : PortableDeployment.Uninstall(root, self);
                // In legacy mode, once the installation record is gone, the uninstaller arranges
                // its own deletion after exit.
                if (!core && !File.Exists(Path.Combine(root, "orange-installation.json")))
                    PortableDeployment.DeleteSelfAfterExit(root, self);
                MessageBox.Show(r, "卸载结果");
                return 0;
            }
            catch (Exception e)
            {
                // Any argument means a non-interactive run, so the error goes to stderr instead of
                // a dialog.
                if (args.Length > 0) { Console.Error.WriteLine(e.Message); return 1; }
                MessageBox.Show(e.Message, "未完成卸载", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
    // Under Mono every managed program's process image is mono-sgen, StartTime moves by fractions of a millisecond between
    // readings, and another program's exit cannot be waited for: there a process is its program (the entry assembly, or the first argument mono was given) and its start
    // as the kernel records it (/proc). Elsewhere MainModule and StartTime, unchanged.
    internal static class MonoProcessIdentity
    {
        static readonly bool Mono = Type.GetType("Mono.Runtime") != null;
        internal static string Image(Process p)
        {
            if (!Mono) return p.MainModule.FileName;
            if (p.Id == Process.GetCurrentProcess().Id) return System.Reflection.Assembly.GetEntryAssembly().Location;
            // cmdline is NUL-separated; argv[0] and dash options are skipped, so
            // "mono\0--debug\0app.exe\0" yields "app.exe".
            string program = File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0').Skip(1).First(a => !a.StartsWith("-"));
            if (Path.IsPathRooted(program)) return program;
            // readlink does not NUL-terminate, so only the n returned bytes are decoded as the
            // working directory.
            byte[] cwd = new byte[4096]; int n = readlink("/proc/" + p.Id + "/cwd", cwd, cwd.Length);
            return Path.GetFullPath(Path.Combine(System.Text.Encoding.UTF8.GetString(cwd, 0, n), program));
        }
        // A relative program argument is relative to that process's working directory (Linux: /proc/<pid>/cwd).
        [System.Runtime.InteropServices.DllImport("libc")] static extern int readlink(string path, byte[] buffer, int size);
        internal static long Started(Process p)
        {
            // Off Mono the stamp is the start time as UTC ticks.
            return Mono ? SteamNativeEvidence.KernelBirth(p.Id) : p.StartTime.ToUniversalTime().Ticks;
        }
        // Mono's WaitForExit returns at once for a process this one did not start; HasExited does follow it.
        internal static bool Exited(Process p, int milliseconds)
        {
            if (!Mono) return p.WaitForExit(milliseconds);
            // Polls HasExited every 50 ms; a negative timeout such as Timeout.Infinite never ends
            // the wait early.
            for (var until = DateTime.UtcNow.AddMilliseconds(milliseconds); !p.HasExited; System.Threading.Thread.Sleep(50))
                if (milliseconds >= 0 && DateTime.UtcNow >= until) return false;
            return true;
        }
    }
}
