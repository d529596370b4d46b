using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SYRONEX
{
    // 安装程序：推荐目录、安装服务与安装窗口。
    internal sealed class InstallerInstallResult { public string Root, Version, InstallationId, LauncherPath; }
    internal sealed class InstallerDestination { public string Path, Reason; }
    internal sealed class InstallerDriveFact { public string Root; public bool Ready, System, Fixed; public long FreeBytes; }
    // 每用户安装、不写注册表：优先剩余空间最多的非系统固定盘，否则 %LocalAppData%\Programs。
    internal static class InstallerDestinationPolicy
    {
        internal const string Folder = "OrangeZomboidLauncher";
        /// <summary>
        /// 1 GiB. A drive with less free space is never recommended.
        /// </summary>
        internal const long MinimumFreeBytes = 1024L * 1024 * 1024;
        static bool Within(string path, string parent)
        {
            if (string.IsNullOrEmpty(parent)) return false;
            // Trailing separators are trimmed and the prefix test appends one, so C:\WindowsApps
            // is not treated as inside C:\Windows.
            string p = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar), d = System.IO.Path.GetFullPath(parent).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            return p.Equals(d, StringComparison.OrdinalIgnoreCase) || p.StartsWith(d + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        static bool Acceptable(string path, string windowsDir, string installerExe, Func<string, bool> probe)
        {
            try
            {
                // If ValidateRoot rejects the path, or anything else throws, the path is
                // unacceptable.
                string full = PortableDeployment.ValidateRoot(path), installer = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(installerExe));
                // Rejects paths inside Windows, inside the installer's folder, or containing it.
                // The probe runs last because it creates and removes folders.
                return !Within(full, windowsDir) && !Within(full, installer) && !Within(installer, full) && probe(full);
            }
            catch (Exception) { return false; }
        }
        internal static InstallerDestination Recommend(IList<InstallerDriveFact> drives, string windowsDir, string installerExe, string localAppDataPrograms, Func<string, bool> probe)
        {
            // Considers only ready, fixed, non-system drives with at least MinimumFreeBytes free,
            // the most free space first.
            foreach (InstallerDriveFact drive in drives.Where(d => d.Ready && d.Fixed && !d.System && d.FreeBytes >= MinimumFreeBytes).OrderByDescending(d => d.FreeBytes))
            {
                string candidate = System.IO.Path.Combine(drive.Root, Folder);
                if (Acceptable(candidate, windowsDir, installerExe, probe)) return new InstallerDestination { Path = System.IO.Path.GetFullPath(candidate), Reason = "非系统盘 " + drive.Root + " 剩余空间最多，游戏与系统盘互不占用。" };
            }
            string fallback = System.IO.Path.Combine(localAppDataPrograms, Folder);
            if (Acceptable(fallback, windowsDir, installerExe, probe)) return new InstallerDestination { Path = System.IO.Path.GetFullPath(fallback), Reason = "当前用户的程序目录，无需管理员权限。" };
            // The fallback is returned even when it failed the checks, so the window always has a
            // path; the reason text asks the user to pick another.
            return new InstallerDestination { Path = System.IO.Path.GetFullPath(fallback), Reason = "推荐目录不可用（不为空或不可写），请选择一个新的空文件夹。" };
        }
    }
    internal static class InstallerPlatform
    {
        internal static IList<InstallerDriveFact> ReadDriveFacts()
        {
            // The system drive root, e.g. C:\ for C:\Windows\system32. It is null when unknown,
            // and then no drive is marked as system.
            string system = string.IsNullOrEmpty(Environment.SystemDirectory) ? null : Path.GetPathRoot(Environment.SystemDirectory);
            var facts = new List<InstallerDriveFact>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // DriveInfo.Name has the same "D:\" form as GetPathRoot, so the comparison works.
                var fact = new InstallerDriveFact { Root = drive.Name, Fixed = drive.DriveType == DriveType.Fixed, System = string.Equals(drive.Name, system, StringComparison.OrdinalIgnoreCase) };
                // IsReady or AvailableFreeSpace can throw; such drives count as not ready.
                // AvailableFreeSpace is the space usable by the current user.
                try { fact.Ready = drive.IsReady; if (fact.Ready) fact.FreeBytes = drive.AvailableFreeSpace; }
                catch (IOException) { fact.Ready = false; }
                catch (UnauthorizedAccessException) { fact.Ready = false; }
                facts.Add(fact);
            }
            return facts;
        }
        // 可创建、可写且为空；探测时只删除本次新建的目录。
        internal static bool ProbeRecommendation(string path)
        {
            string full = Path.GetFullPath(path); var created = new List<string>();
            try
            {
                // An existing folder must be empty. An existing empty folder is left in place.
                if (Directory.Exists(full)) { if (Directory.EnumerateFileSystemEntries(full).Any()) return false; }
                else for (string p = full; p != null && !Directory.Exists(p); p = Path.GetDirectoryName(p)) created.Add(p);
                Directory.CreateDirectory(full);
                // A random name with CreateNew never touches an existing file, and DeleteOnClose
                // removes the file when the stream closes.
                using (new FileStream(Path.Combine(full, ".ozl-probe-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            finally { foreach (string dir in created) try { Directory.Delete(dir); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
    internal sealed class InstallerInstallService
    {
        internal const string CorePackage = "Setup.Core.zip", LegacyLauncher = "Setup.Launcher.exe", LegacyUninstaller = "Setup.Uninstaller.exe";
        readonly Func<string, byte[]> resource; readonly string key, version; readonly bool core;
        InstallerInstallService(Func<string, byte[]> resource, string publicKeyXml, string version, bool core) { this.resource = resource; key = publicKeyXml; this.version = version; this.core = core; }
        internal InstallerInstallService(Func<string, byte[]> resource, string publicKeyXml, string version) : this(resource, publicKeyXml, version, true) { }
        /// <summary>
        /// Legacy mode has no key and installs the two embedded executables without a signed
        /// manifest.
        /// </summary>
        internal static InstallerInstallService Legacy(Func<string, byte[]> resource, string version) { return new InstallerInstallService(resource, null, version, false); }
        static void Report(Action<InstallerPhase, InstallerProgressUnit, long, long> progress, InstallerPhase phase, InstallerProgressUnit unit, long done, long total) { if (progress != null) progress(phase, unit, done, total); }
        internal InstallerInstallResult Install(string root, Action<InstallerPhase, InstallerProgressUnit, long, long> progress)
        {
            return core ? InstallCore(root, progress) : InstallLegacy(root, progress);
        }
        // Setup.Core.zip：根目录 manifest.json / manifest.sig（CoreReleaseProtocol 签名清单），其余条目为清单内的启动器文件。
        InstallerInstallResult InstallCore(string root, Action<InstallerPhase, InstallerProgressUnit, long, long> progress)
        {
            Report(progress, InstallerPhase.ValidatePackage, InstallerProgressUnit.None, 0, 0);
            CoreManifest manifest; var files = new Dictionary<string, byte[]>(); long total, done = 0;
            // The whole package is held in memory.
            using (var archive = new ZipArchive(new MemoryStream(resource(CorePackage)), ZipArchiveMode.Read))
            {
                // The manifest and its signature are checked before any file entry is read. The
                // signature entry is capped at 1024 bytes.
                manifest = CoreReleaseProtocol.Verify(Entry(archive, "manifest.json", CoreReleaseProtocol.MaxManifestBytes), Entry(archive, "manifest.sig", 1024), key, version);
                if (manifest.version != version) throw new InvalidDataException("安装包版本与安装程序版本不一致。");
                // Progress totals come from the manifest lengths, which also cap each entry's
                // size.
                total = manifest.files.Sum(f => f.length);
                foreach (CoreFile file in manifest.files)
                {
                    Report(progress, InstallerPhase.ReadArchive, InstallerProgressUnit.Bytes, done, total);
                    // Dictionary.Add throws on a repeated path, so a manifest listing a file twice
                    // fails here.
                    files.Add(file.path, Entry(archive, file.path, file.length));
                    done += file.length;
                }
                Report(progress, InstallerPhase.ReadArchive, InstallerProgressUnit.Bytes, total, total);
            }
            Report(progress, InstallerPhase.Deploy, InstallerProgressUnit.Files, 0, files.Count);
            CoreInstallRecord record = CoreDeployment.Install(root, manifest, files, key);
            Report(progress, InstallerPhase.Deploy, InstallerProgressUnit.Files, files.Count, files.Count);
            // Re-reads the record from disk with the key instead of relying on the returned one,
            // then checks every file against it.
            record = CoreDeployment.ReadAuthenticated(record.root, key);
            // Progress is reported before each check, so verification shows at most n-1 of n until
            // Complete.
            for (int i = 0; i < record.files.Count; i++) { Report(progress, InstallerPhase.VerifyInstalledFiles, InstallerProgressUnit.Files, i, record.files.Count); CoreDeployment.RequireFile(record.root, record.files[i].path, record.files[i]); }
            if (record.version != version) throw new InvalidDataException("已安装版本与安装程序版本不一致。");
            Report(progress, InstallerPhase.Complete, InstallerProgressUnit.Files, record.files.Count, record.files.Count);
            return new InstallerInstallResult { Root = record.root, Version = record.version, InstallationId = record.installationId, LauncherPath = CoreReleaseProtocol.Target(record.root, "橙子启动器.exe") };
        }
        static byte[] Entry(ZipArchive archive, string name, long max)
        {
            ZipArchiveEntry entry = archive.GetEntry(name);
            // Entries that are empty or larger than max are rejected using the size in the zip
            // header.
            if (entry == null || entry.Length <= 0 || entry.Length > max) throw new InvalidDataException("安装包条目缺失或大小无效：" + name);
            using (Stream stream = entry.Open()) using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                // The decompressed size must equal the header size.
                if (memory.Length != entry.Length) throw new InvalidDataException("安装包条目不完整：" + name);
                return memory.ToArray();
            }
        }
        InstallerInstallResult InstallLegacy(string root, Action<InstallerPhase, InstallerProgressUnit, long, long> progress)
        {
            Report(progress, InstallerPhase.ValidatePackage, InstallerProgressUnit.None, 0, 0);
            // The root is validated before anything is written.
            root = PortableDeployment.ValidateRoot(root);
            Report(progress, InstallerPhase.ReadArchive, InstallerProgressUnit.Files, 0, 2);
            var files = new Dictionary<string, byte[]> { { "橙子启动器.exe", resource(LegacyLauncher) }, { "卸载橙子启动器.exe", resource(LegacyUninstaller) } };
            Report(progress, InstallerPhase.Deploy, InstallerProgressUnit.Files, 0, files.Count);
            PortableDeployment.Install(root, files);
            int checkedFiles = 0;
            foreach (var pair in files)
            {
                Report(progress, InstallerPhase.VerifyInstalledFiles, InstallerProgressUnit.Files, checkedFiles++, files.Count);
                // Each written file is hashed and compared with its embedded resource.
                if (DlssInstaller.HashFile(Path.Combine(root, pair.Key)) != DlssInstaller.Hash(pair.Value)) throw new IOException("已安装文件与安装资源不一致：" + pair.Key);
            }
            Report(progress, InstallerPhase.Complete, InstallerProgressUnit.Files, files.Count, files.Count);
            // The installation id is read from the runtime marker file under
            // OrangeLauncherRuntime.
            return new InstallerInstallResult { Root = root, Version = version, InstallationId = File.ReadAllText(Path.Combine(root, "OrangeLauncherRuntime", ".orange-installed-runtime")), LauncherPath = Path.Combine(root, "橙子启动器.exe") };
        }
        internal ProcessStartInfo LauncherStartInfo(InstallerInstallResult result)
        {
            string launcher = Path.Combine(result.Root, "橙子启动器.exe");
            if (core)
            {
                CoreInstallRecord record = CoreDeployment.ReadAuthenticated(result.Root, key);
                // Single throws unless the record lists the launcher exactly once.
                CoreFile file = record.files.Single(f => f.path == "橙子启动器.exe");
                launcher = CoreReleaseProtocol.Target(record.root, file.path);
                // The launcher starts only if the installation id matches this result and the file
                // still matches its record entry.
                if (record.installationId != result.InstallationId || !CoreDeployment.Matches(launcher, file)) throw new IOException("已安装的启动器与安装记录不一致，未启动。");
            }
            else if (!CoreDeployment.SamePath(launcher, result.LauncherPath)) throw new IOException("安装结果路径无效，未启动。");
            return new ProcessStartInfo(launcher) { UseShellExecute = false, WorkingDirectory = result.Root };
        }
    }
    // 推荐目录可浏览修改；安装在后台线程执行，按阶段报告进度；完成后可启动并创建桌面快捷方式。
    internal sealed class InstallerForm : Form
    {
        readonly Func<string, Action<InstallerPhase, InstallerProgressUnit, long, long>, InstallerInstallResult> install;
        readonly Action<InstallerInstallResult> launch;
        readonly Func<InstallerInstallResult, InstallerShortcutResult> createShortcut;
        readonly TextBox path = new TextBox();
        readonly Label reason = new Label(), status = new Label();
        readonly CheckBox shortcut = new GoldCheckBox { Text = "创建桌面快捷方式", Checked = true }, start = new GoldCheckBox { Text = "安装完成后启动橙子启动器", Checked = true };
        readonly Button browse = new GoldButton { Text = "浏览…" }, action = new GoldButton { Text = "安装" }, cancel = new GoldButton { Text = "取消" };
        readonly OrangeProgress progress = new OrangeProgress();
        InstallerInstallResult result; bool busy;
        /// <summary>
        /// 2 means the window was closed without installing. Success sets 0 and failure sets 1.
        /// </summary>
        int exitCode = 2;
        internal int ExitCode { get { return exitCode; } }
        internal InstallerForm(InstallerDestination recommendation, Func<string, Action<InstallerPhase, InstallerProgressUnit, long, long>, InstallerInstallResult> install, Action<InstallerInstallResult> launch, Func<InstallerInstallResult, InstallerShortcutResult> createShortcut)
        {
            this.install = install; this.launch = launch; this.createShortcut = createShortcut;
            Text = "安装橙子启动器"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(560, 300); BackColor = Color.FromArgb(23, 27, 33); ForeColor = Color.FromArgb(236, 239, 244); Font = new Font("Microsoft YaHei UI", 9f);
            var title = new Label { Text = "安装位置（独立的新文件夹，不写注册表）", Location = new Point(20, 18), AutoSize = true };
            path.Text = recommendation.Path; path.SetBounds(20, 44, 420, 26);
            browse.SetBounds(450, 42, 90, 28); browse.Click += delegate { Browse(); };
            reason.Text = recommendation.Reason; reason.SetBounds(20, 76, 520, 36); reason.ForeColor = Color.FromArgb(170, 178, 189);
            shortcut.SetBounds(20, 116, 260, 24); start.SetBounds(20, 144, 260, 24);
            progress.SetBounds(20, 180, 520, 10); progress.Maximum = 1000;
            status.Text = "准备安装"; status.SetBounds(20, 198, 520, 44);
            // The same button installs first; once a result exists, it launches or closes.
            action.SetBounds(340, 252, 96, 32); action.Click += delegate { if (result == null) Install(); else Finish(); };
            cancel.SetBounds(444, 252, 96, 32); cancel.Click += delegate { Close(); };
            AcceptButton = action; CancelButton = cancel;
            Controls.AddRange(new Control[] { title, path, browse, reason, shortcut, start, progress, status, action, cancel });
            start.CheckedChanged += delegate { if (result != null) action.Text = start.Checked ? "启动" : "完成"; };
            // Closing is blocked while an install is running.
            FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        }
        void Browse()
        {
            using (var dialog = new FolderBrowserDialog { Description = "选择一个新的空文件夹作为安装位置", ShowNewFolderButton = true })
            {
                // Browsing starts in the typed folder, or in its parent when the folder does not
                // exist yet.
                string current = path.Text.Trim(), parent = Directory.Exists(current) ? current : Path.GetDirectoryName(current);
                if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent)) dialog.SelectedPath = parent;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string chosen = dialog.SelectedPath;
                // 选择了非空目录时安装到其中的独立子文件夹，不覆盖已有文件。
                path.Text = Directory.Exists(chosen) && Directory.EnumerateFileSystemEntries(chosen).Any() ? Path.Combine(chosen, InstallerDestinationPolicy.Folder) : chosen;
                reason.Text = "已选择自定义位置。";
            }
        }
        static string Describe(InstallerPhase phase)
        {
            switch (phase)
            {
                case InstallerPhase.ValidatePackage: return "正在校验安装包签名";
                case InstallerPhase.ReadArchive: return "正在读取安装包";
                case InstallerPhase.Deploy: return "正在安装文件";
                case InstallerPhase.VerifyInstalledFiles: return "正在核验已安装文件";
                default: return "安装完成";
            }
        }
        void Report(InstallerPhase phase, InstallerProgressUnit unit, long done, long total)
        {
            // Called from the install thread. BeginInvoke moves the update to the UI thread
            // without waiting, and reports arriving after the window is gone are dropped.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                // Bytes are shown as MB with one decimal, e.g. 5,242,880 of 10,485,760 reads "5.0
                // / 10.0 MB".
                string detail = unit == InstallerProgressUnit.Bytes ? "（" + (done / 1048576.0).ToString("0.0") + " / " + (total / 1048576.0).ToString("0.0") + " MB）" : unit == InstallerProgressUnit.Files ? "（" + done + " / " + total + " 个文件）" : "";
                status.Text = Describe(phase) + detail;
                // Each phase owns a 200-wide band of the 1000-step bar, starting at its enum value
                // × 200. done is clamped to total, and a zero total adds 0. For example, a phase
                // with value 3 at 3 of 4 files gives 600 + 150 = 750.
                int span = total > 0 ? (int)(200 * Math.Min(done, total) / total) : 0;
                // Complete fills its whole band.
                progress.Value = (int)phase * 200 + (phase == InstallerPhase.Complete ? 200 : span);
            }));
        }
        async void Install()
        {
            string root = path.Text.Trim();
            // Relative paths are refused before any control is disabled.
            if (root.Length == 0 || !Path.IsPathRooted(root)) { status.Text = "请填写完整的安装路径。"; return; }
            busy = true; path.Enabled = browse.Enabled = action.Enabled = cancel.Enabled = shortcut.Enabled = start.Enabled = false; progress.Value = 0;
            try
            {
                // The install runs on the thread pool, with Report passed as the progress
                // callback.
                result = await Task.Run(() => install(root, Report));
                exitCode = 0;
                string message = "已安装到 " + result.Root + "（版本 " + result.Version + "）。";
                if (shortcut.Checked) message += "\r\n" + createShortcut(result).Message;
                status.Text = message; action.Text = start.Checked ? "启动" : "完成"; cancel.Text = "关闭";
            }
            catch (Exception error) { exitCode = 1; status.Text = "安装未完成：" + error.Message + "\r\n请选择新的空文件夹后重试。"; path.Enabled = browse.Enabled = shortcut.Enabled = true; }
            finally { busy = false; action.Enabled = cancel.Enabled = true; start.Enabled = true; }
        }
        void Finish()
        {
            if (start.Checked)
            {
                try { launch(result); }
                catch (Exception error) { status.Text = "已安装，但未能启动：" + error.Message; start.Checked = false; action.Text = "完成"; return; }
            }
            Close();
        }
    }
}
