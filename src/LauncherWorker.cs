/*
 * Hands a signed Velopack update off from the running launcher to a separate worker copy of the
 * launcher, which runs the upstream Update.exe only after the launcher has exited.
 * VelopackApplyLease stands in for Velopack's locator and process launcher, so the SDK's request
 * to start Update.exe reaches its StartProcess. That method starts the worker and drives a private
 * named pipe through READY, ARMED and COMMIT. On the other end, ApplyLeaseWorker.Run re-checks the
 * signed feed, the paths, the package hash and the updater bytes before it answers each step.
 * ReleaseCheckpoint provides the cross-process lock and the stored minimum release version that
 * both sides use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;

namespace SYRONEX
{
    /// <summary>
    /// Worker side of the handoff, plus pipe, framing and process helpers that VelopackApplyLease
    /// also calls.
    /// </summary>
    internal static class ApplyLeaseWorker {
        /// <summary>
        /// Win32 calls that return the process id at the other end of a connected pipe; Peer uses
        /// them to bind the pipe to an expected process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);

        /// <summary>
        /// Quotes one argument for a Windows command line. A quote becomes backslash-quote and the
        /// backslashes before it are doubled. Trailing backslashes are doubled so the closing quote
        /// stays a quote: a"b becomes "a\"b", and C:\dir\ becomes "C:\dir\\". Every argument is
        /// wrapped, even when it has no spaces.
        /// </summary>
        internal static string Quote(string s) {
            return "\"" + Regex.Replace(s, @"(\\*)\""", "$1$1\\\"") + new string('\\', s.Length - s.TrimEnd('\\').Length) + "\"";
        }
        /// <summary>
        /// Runs the executable hidden, with no shell and no window, from its own folder, so
        /// relative paths resolve beside the exe.
        /// </summary>
        internal static Process Start(string file, string[] args) {
            return Process.Start(new ProcessStartInfo(file, string.Join(" ", args.Select(Quote))) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetDirectoryName(file) });
        }
        /// <summary>
        /// Reads one frame written by Write: a little-endian Int32 byte count followed by that many
        /// UTF-8 bytes.
        /// </summary>
        internal static string Read(BinaryReader reader) {
            int n = reader.ReadInt32();
            // A negative or oversized count is treated as a corrupt or foreign message before any
            // buffer is allocated.
            if (n < 0 || n > 3000000) throw new InvalidDataException("Invalid lease message.");
            byte[] b = reader.ReadBytes(n);
            // ReadBytes returns fewer bytes when the stream ends early; a short frame is rejected
            // rather than decoded partially.
            if (b.Length != n) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(b);
        }
        /// <summary>
        /// The prefix is the UTF-8 byte length, not the character count. The flush pushes the frame
        /// out now, because the peer blocks on Read until it arrives.
        /// </summary>
        internal static void Write(BinaryWriter writer, string text) {
            byte[] b = Encoding.UTF8.GetBytes(text);
            writer.Write(b.Length); writer.Write(b); writer.Flush();
        }
        /// <summary>
        /// Single-instance, asynchronous, byte-mode pipe server; asynchronous mode is needed for
        /// the BeginWaitForConnection call in StartProcess.
        /// </summary>
        internal static NamedPipeServerStream Server(string name) {
            // Mono：管道为 Unix 套接字，不支持 Windows ACL（PipeSecurity、WindowsIdentity.User）；对端进程仍由 Peer 核对。
            if (Type.GetType("Mono.Runtime") != null) return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
            PipeSecurity security = new PipeSecurity();
            // Drops inherited rules, so the one rule added below (current user, full control) is
            // the only access granted on Windows.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
        }
        /// <summary>
        /// Blocks for at most 15 seconds. On timeout it throws a message saying the update guard
        /// process did not respond and no update was started.
        /// </summary>
        internal static void Wait(System.Threading.Tasks.Task task) {
            if (!task.Wait(15000)) throw new IOException("更新保护进程响应超时，未启动更新。");
            // Rethrows the task's own exception instead of an AggregateException, so pipe errors
            // surface with their original type and message.
            task.GetAwaiter().GetResult();
        }
        /// <summary>
        /// The server side asks for the client's pid and the client side asks for the server's pid.
        /// A failed call counts the same as a wrong pid.
        /// </summary>
        internal static void Peer(PipeStream pipe, int pid, bool server) {
            uint actual;
            if (!(server ? GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out actual) : GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out actual)) || actual != pid) throw new IOException("Update lease process identity mismatch.");
        }
        /// <summary>
        /// Called by the worker to tie every path in the request to the parent process's real
        /// install. The checks cover the request's paths, the signed feed and the worker's own
        /// image.
        /// </summary>
        internal static void ValidatePaths(ApplyLeaseRequest request, Process parent, VelopackFeed feed) {
            string image = MonoProcessIdentity.Image(parent), current = Path.GetDirectoryName(image), root = Path.GetDirectoryName(current), localRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The parent's exe must have the launcher's file name. Its folder is taken as Current
            // and that folder's parent as Root, and both must equal what the request claims.
            if (Path.GetFileName(image) != "橙子启动器.exe" || !CoreDeployment.SamePath(request.Root, root) || !CoreDeployment.SamePath(request.Current, current)) throw new IOException("Update parent is not the installed launcher.");
            string localRootPath = Path.Combine(localRoot, "OrangeZomboidLauncher");
            string packages = Path.GetDirectoryName(request.Package);
            // Packages and Update.exe may sit under the install root or under
            // LocalApplicationData\OrangeZomboidLauncher. The package file name must be the one
            // named in the signed feed.
            if ((!CoreDeployment.SamePath(packages, Path.Combine(root, "packages")) && !CoreDeployment.SamePath(packages, Path.Combine(localRootPath, "packages"))) || Path.GetFileName(request.Package) != feed.FileName || (!CoreDeployment.SamePath(request.Updater, Path.Combine(root, "Update.exe")) && !CoreDeployment.SamePath(request.Updater, Path.Combine(localRootPath, "Update.exe")))) throw new IOException("Invalid framework paths.");
            // Portable mode is confirmed by the .portable marker in the root. The checkpoint must
            // be accepted-release.bin in the folder DistributionPaths.Resolve gives for that mode.
            if (request.Portable != File.Exists(Path.Combine(root, ".portable")) || !CoreDeployment.SamePath(request.Checkpoint, Path.Combine(DistributionPaths.Resolve(root, current, request.Portable, localRoot), "accepted-release.bin"))) throw new IOException("Invalid release checkpoint location.");
            string expected = typeof(ApplyLeaseWorker).Assembly.Location;
            // Single throws unless the signed distribution list for Current has exactly one entry
            // for the launcher exe.
            CoreFile stamp = DistributionBootstrap.Read(current, CoreUpdateTrust.PublicKeyXml).Single(f => f.path == "橙子启动器.exe");
            // The worker must run from BackgroundWorkers\<lower-case sha256>\launcher exe, the
            // folder named after the signed hash.
            string lease = Path.Combine(DistributionPaths.ExecutingRoot(root, localRoot), "BackgroundWorkers", stamp.sha256.ToLowerInvariant(), "橙子启动器.exe");
            // Both the running assembly's location and its contents must match the signed stamp.
            if (!CoreDeployment.SamePath(lease, expected) || !CoreDeployment.Matches(expected, stamp)) throw new IOException("Update lease image is not authenticated.");
            LauncherMaintenance.NoReparse(request.Package);
            LauncherMaintenance.NoReparse(request.Updater);
            NativeApplyGuard.Activation(current);
            NativeApplyGuard.Check(root, current, parent.Id);
        }
        /// <summary>
        /// Only this exact SDK command line is accepted, compared element by element with ordinal
        /// comparison. For example, with parent 1234 it must be --silent apply --package P
        /// --waitPid 1234 --rootDir R --packageDir &lt;folder of P&gt;. A null array is rejected.
        /// </summary>
        internal static void ValidateCommand(ApplyLeaseRequest request, int parent, string[] args) {
            string[] expected = { "--silent", "apply", "--package", request.Package, "--waitPid", parent.ToString(), "--rootDir", request.Root, "--packageDir", Path.GetDirectoryName(request.Package) };
            if (args == null || !args.SequenceEqual(expected, StringComparer.Ordinal)) throw new IOException("Unexpected SDK apply command; update stopped.");
        }
        /// <summary>
        /// Entry point for the worker started with --velopack-lease; returns 0 when Update.exe
        /// exits with 0 and 1 on any failure.
        /// </summary>
        internal static int Run(string pipeName, int parentPid) {
            string diagnostic = null;
            try {
                using (Process parent = Process.GetProcessById(parentPid))
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None)) {
                    // Connects within 10 seconds, then proves the pipe's server is the parent
                    // launcher before reading anything from it.
                    pipe.Connect(10000); Peer(pipe, parentPid, false);
                    using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
                    using (var writer = new BinaryWriter(pipe, Encoding.UTF8, true))
                    {
                        try {
                        // The request is only parsed here; nothing in it is used until the feed
                        // signature checks out.
                        var request = new JavaScriptSerializer { MaxJsonLength = 3000000 }.Deserialize<ApplyLeaseRequest>(Read(reader));
                        byte[] raw = Convert.FromBase64String(request.Raw), signature = Convert.FromBase64String(request.Signature);
                        // First verification uses the running app version.
                        VelopackFeed selected = VelopackFeed.Verify(raw, signature, CoreUpdateTrust.PublicKeyXml, AppVersion.Current);
                        ValidatePaths(request, parent, selected);
                        // The diagnostic path is known only after the paths are validated, so
                        // failures before this point leave no file behind.
                        diagnostic = Path.Combine(Path.GetDirectoryName(request.Checkpoint), "last-apply-error.txt");
                        LauncherMaintenance.NoReparse(diagnostic);
                        // A stale error from an earlier attempt is removed so the file only ever
                        // describes the latest run.
                        if (File.Exists(diagnostic)) File.Delete(diagnostic);
                        // The lock is held until Update.exe has finished, so another launcher
                        // cannot check or apply an update at the same time.
                        using (ReleaseCheckpoint.Acquire(request.Checkpoint)) {
                        // Verifies again, this time with the version floor stored in the
                        // checkpoint. For example, a checkpoint at 1.4.0 with the app at 1.2.0
                        // makes 1.4.0 the floor.
                        VelopackFeed.Verify(raw, signature, CoreUpdateTrust.PublicKeyXml, ReleaseCheckpoint.Floor(request.Checkpoint, CoreUpdateTrust.PublicKeyXml, AppVersion.Current));
                        // Both files stay open with FileShare.Read until the updater exits, which
                        // blocks writers from swapping them between the checks and the launch.
                        using (var package = new FileStream(request.Package, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var source = new FileStream(request.Updater, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                            // The package must match the signed size and hash.
                            if (package.Length != selected.Length || !string.Equals(CoreReleaseProtocol.HashFile(request.Package), selected.Hash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Leased package differs from signed release.");
                            using (var archive = new ZipArchive(package, ZipArchiveMode.Read, true)) {
                                // Exactly one entry ending in Squirrel.exe must exist, and its
                                // length and SHA-256 must equal the Update.exe on disk.
                                var updaters = archive.Entries.Where(e => e.FullName.EndsWith("Squirrel.exe", StringComparison.Ordinal)).ToArray();
                                if (updaters.Length != 1 || updaters[0].Length != source.Length) throw new IOException("Invalid signed upstream updater.");
                                using (Stream entry = updaters[0].Open())
                                using (SHA256 sha = SHA256.Create()) {
                                    string hash = BitConverter.ToString(sha.ComputeHash(entry)).Replace("-", "");
                                    if (hash != CoreReleaseProtocol.HashFile(request.Updater)) throw new IOException("Updater differs from signed package.");
                                }
                            }
                        // READY tells the host the package is authenticated; only then does the
                        // host send the command line.
                        Write(writer, "READY");
                        var command = new JavaScriptSerializer().Deserialize<string[]>(Read(reader));
                        ValidateCommand(request, parentPid, command);
                        // The guard is checked again, since time has passed while the package was
                        // hashed.
                        NativeApplyGuard.Check(request.Root, request.Current, parentPid);
                        Write(writer, "ARMED");
                        // Any reply other than COMMIT aborts before anything is launched.
                        if (Read(reader) != "COMMIT") throw new IOException("Update handoff was not committed.");
                        // The updater is started only after the launcher has exited, waiting at
                        // most 60 seconds.
                        if (!MonoProcessIdentity.Exited(parent, 60000)) throw new IOException("Launcher did not exit; update was not started.");
                        using (NativeApplyGuard.Instance(request.Root)) {
                            // After the parent has exited, no pid is passed, which is why -1 is
                            // used.
                            NativeApplyGuard.Check(request.Root, request.Current, -1);
                            using (Process update = Start(request.Updater, command)) {
                                update.WaitForExit();
                                // A non-zero exit code is reported as the official updater not
                                // finishing the update.
                                if (update.ExitCode != 0) throw new IOException("官方更新程序未完成更新，退出码：" + update.ExitCode);
                            }
                        }
                        }
                        }
                        }
                        catch (Exception ex) { try { Write(writer, "ERROR " + ex.Message); } catch { } throw; }
                    }
                }
                // Reached only after Update.exe returned 0.
                return 0;
            } catch (Exception ex) {
                // Best effort: the message is written to last-apply-error.txt next to the
                // checkpoint, and any failure while writing it is ignored.
                if (diagnostic != null) try { LauncherMaintenance.NoReparse(diagnostic); Directory.CreateDirectory(Path.GetDirectoryName(diagnostic)); File.WriteAllText(diagnostic, ex.Message); } catch { }
                return 1;
            }
        }
    }

    /// <summary>
    /// Wraps another Velopack locator and makes itself the process launcher. Every path and setting
    /// is taken from the wrapped locator, while process starts and exits are intercepted.
    /// </summary>
    internal sealed class VelopackApplyLease : IVelopackLocator, IProcessImpl {
        private readonly IVelopackLocator inner;
        /// <summary>
        /// Builds the ApplyLeaseRequest that carries the signed feed and paths to the worker.
        /// </summary>
        private readonly AuthenticatedVelopackSource source;
        /// <summary>
        /// Checked between handoff steps. Once COMMIT is sent it is no longer consulted.
        /// </summary>
        private readonly System.Threading.CancellationToken token;
        internal VelopackApplyLease(IVelopackLocator inner, AuthenticatedVelopackSource source, System.Threading.CancellationToken token) { this.inner = inner; this.source = source; this.token = token; }
        /// <summary>
        /// Runs instead of the SDK's direct launch of Update.exe. The working directory and the
        /// last flag are ignored, because the worker decides how Update.exe runs.
        /// </summary>
        public void StartProcess(string file, IEnumerable<string> args, string workingDirectory, bool _) {
            // Only Update.exe may be started through this locator.
            if (!CoreDeployment.SamePath(file, UpdateExePath)) throw new IOException("Unexpected SDK executable.");
            string[] command = args.ToArray();
            ApplyLeaseRequest request = source.LeaseRequest(RootAppDir, AppContentDir, PackagesDir, UpdateExePath, IsPortable);
            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            // The same command check the worker repeats, done here first so a bad command never
            // spawns a worker.
            ApplyLeaseWorker.ValidateCommand(request, pid, command);
            NativeApplyGuard.Check(RootAppDir, AppContentDir, pid);
            token.ThrowIfCancellationRequested();
            string image = typeof(VelopackApplyLease).Assembly.Location;
            // PrepareDistribution returns the path of the worker copy of the launcher that is
            // started below.
            string package = ManagedBackgroundWorker.PrepareDistribution(image, CoreUpdateTrust.PublicKeyXml, DistributionPaths.ExecutingRoot(RootAppDir, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
            // A fresh random name per handoff, so each worker connects only to this attempt's
            // pipe.
            string name = "OZL-Apply-" + Guid.NewGuid().ToString("N");
            // The pipe and both images are held open from before the stamp check until the handoff
            // ends.
            using (var pipe = ApplyLeaseWorker.Server(name))
            using (var local = new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var remote = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                CoreFile stamp = DistributionBootstrap.Read(AppContentDir, CoreUpdateTrust.PublicKeyXml).Single(f => f.path == "橙子启动器.exe");
                // The worker exe is checked against the signed stamp while it is already held
                // open, just before it is started.
                if (!CoreDeployment.Matches(package, stamp)) throw new IOException("Lease worker changed before launch.");
                // The worker receives the pipe name and this process's pid, which it uses for its
                // own Peer check.
                using (System.Diagnostics.Process worker = ApplyLeaseWorker.Start(package, new[] { "--velopack-lease", name, pid.ToString() })) {
                    // Waits at most 15 seconds for the worker to connect, then requires the
                    // connected client to be that exact worker.
                    ApplyLeaseWorker.Wait(System.Threading.Tasks.Task.Factory.FromAsync(pipe.BeginWaitForConnection, pipe.EndWaitForConnection, null));
                    ApplyLeaseWorker.Peer(pipe, worker.Id, true);
                    using (var reader = new BinaryReader(pipe, Encoding.UTF8, true))
                    using (var writer = new BinaryWriter(pipe, Encoding.UTF8, true)) {
                        ApplyLeaseWorker.Write(writer, new JavaScriptSerializer { MaxJsonLength = 3000000 }.Serialize(request));
                        // Reads run on a task so Wait can apply the 15-second timeout. A reply
                        // like "ERROR ..." ends up in the exception message.
                        string response = null; ApplyLeaseWorker.Wait(System.Threading.Tasks.Task.Run(() => response = ApplyLeaseWorker.Read(reader)));
                        if (response != "READY") throw new IOException("Update lease could not authenticate package: " + response);
                        token.ThrowIfCancellationRequested();
                        ApplyLeaseWorker.Write(writer, new JavaScriptSerializer().Serialize(command));
                        ApplyLeaseWorker.Wait(System.Threading.Tasks.Task.Run(() => response = ApplyLeaseWorker.Read(reader)));
                        if (response != "ARMED") throw new IOException("Update lease was not armed: " + response);
                        token.ThrowIfCancellationRequested();
                        // After COMMIT this method returns, and the worker waits up to 60 seconds
                        // for this process to exit before starting Update.exe.
                        ApplyLeaseWorker.Write(writer, "COMMIT");
                    }
                }
            }
        }
        public string AppId { get { return inner.AppId; } }
        public string RootAppDir { get { return inner.RootAppDir; } }
        public string PackagesDir { get { return inner.PackagesDir; } }
        public string AppContentDir { get { return inner.AppContentDir; } }
        public string AppTempDir { get { return inner.AppTempDir; } }
        public string UpdateExePath { get { return inner.UpdateExePath; } }
        public SemanticVersion CurrentlyInstalledVersion { get { return inner.CurrentlyInstalledVersion; } }
        public string ThisExeRelativePath { get { return inner.ThisExeRelativePath; } }
        public string Channel { get { return inner.Channel; } }
        public string AppUserModelId { get { return inner.AppUserModelId; } }
        public IVelopackLogger Log { get { return inner.Log; } }
        public bool IsPortable { get { return inner.IsPortable; } }
        /// <summary>
        /// Returns itself, so the SDK's process calls come to StartProcess and Exit here.
        /// </summary>
        public IProcessImpl Process { get { return this; } }
        public void AddLogger(IVelopackLogger logger) { inner.AddLogger(logger); }
        public List<VelopackAsset> GetLocalPackages() { return inner.GetLocalPackages(); }
        public VelopackAsset GetLatestLocalFullPackage() { return inner.GetLatestLocalFullPackage(); }
        public Guid? GetOrCreateStagedUserId() { return inner.GetOrCreateStagedUserId(); }
        /// <summary>
        /// Process identity queries are still answered by the wrapped locator's own process
        /// implementation.
        /// </summary>
        public string GetCurrentProcessPath() { return inner.Process.GetCurrentProcessPath(); }
        public uint GetCurrentProcessId() { return inner.Process.GetCurrentProcessId(); }
        /// <summary>
        /// The SDK may not end the process; the host's guarded shutdown must do it.
        /// </summary>
        public void Exit(int code) { throw new InvalidOperationException("Host owns guarded shutdown."); }
    }

    /// <summary>
    /// Exclusive lock and persisted signed feed holding the highest release accepted.
    /// </summary>
    internal static class ReleaseCheckpoint {
        /// <summary>
        /// Returns the open lock stream as the handle; disposing it releases the lock. A null path
        /// gives a no-op handle so callers can always use using.
        /// </summary>
        internal static IDisposable Acquire(string path) {
            if (path == null) return new Empty();
            string guard = Path.GetFullPath(path) + ".lock";
            LauncherMaintenance.NoReparse(guard);
            Directory.CreateDirectory(Path.GetDirectoryName(guard));
            // Retries every 25 ms while another process holds the file. After 10 seconds it throws
            // a message saying another launcher is checking or applying an update.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (true) {
                try {
                    // FileShare.None makes the open itself the lock. The file is left in place
                    // after release.
                    return new FileStream(guard, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                } catch (IOException) {
                    if (DateTime.UtcNow >= deadline) throw new IOException("另一个启动器正在检查或应用更新，请稍后重试。");
                    Thread.Sleep(25); LauncherMaintenance.NoReparse(guard);
                }
            }
        }
        /// <summary>
        /// Returns the newer of the checkpoint's signed version and current; if there is no path or
        /// no file, it returns current.
        /// </summary>
        internal static string Floor(string path, string key, string current) {
            if (path == null) return current;
            LauncherMaintenance.NoReparse(path);
            if (!File.Exists(path)) return current;
            using (var r = new BinaryReader(new MemoryStream(CoreDeployment.ReadBytes(path, 1050000)))) {
                int metadataLength = r.ReadInt32(), signatureLength = r.ReadInt32();
                // Layout: Int32 metadata length, Int32 signature length, metadata, signature.
                // Metadata may be 1 to 1048576 bytes and the signature 1 to 1024, and the total
                // must be exact, e.g. 8 + 500 + 256 = 764 bytes.
                if (metadataLength <= 0 || metadataLength > 1048576 || signatureLength <= 0 || signatureLength > 1024 || r.BaseStream.Length != 8 + metadataLength + signatureLength) throw new InvalidDataException("Invalid release checkpoint.");
                // The stored feed must still carry a valid signature; 0.0.0 imposes no version
                // floor of its own.
                VelopackFeed f = VelopackFeed.Verify(r.ReadBytes(metadataLength), r.ReadBytes(signatureLength), key, "0.0.0");
                return CoreReleaseProtocol.IsNewer(f.Version, current) ? f.Version : current;
            }
        }
        /// <summary>
        /// Writes the same layout Floor reads, first to a unique sibling file and flushed to disk,
        /// then swapped into place.
        /// </summary>
        internal static void Write(string path, byte[] raw, byte[] signature) {
            if (path == null) return;
            LauncherMaintenance.NoReparse(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N");
            try {
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new BinaryWriter(output)) { writer.Write(raw.Length); writer.Write(signature.Length); writer.Write(raw); writer.Write(signature); writer.Flush(); output.Flush(true); }
                LauncherMaintenance.NoReparse(path);
                // An existing checkpoint is replaced, and a missing one is created by a move.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// No-op handle for the no-checkpoint case.
        /// </summary>
        private sealed class Empty : IDisposable { public void Dispose() { } }
    }

    /// <summary>
    /// Pairs a process id with an executable path.
    /// </summary>
    internal sealed class RunningImage { internal int Pid; internal string Path; internal RunningImage(int pid, string path) { Pid = pid; Path = path; } }
}
