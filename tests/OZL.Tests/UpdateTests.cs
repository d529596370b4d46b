using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Velopack.Locators;
using Xunit;

namespace SYRONEX.Tests
{
    // Self-update (Velopack feed, source, backend) and the installer group, on folders and a loopback feed the tests build.
    public class UpdateTests
    {
        /// <summary>
        /// One key pair serves the whole class. It is not persisted to a key container. Key is its
        /// public half as XML, and Sign locks because the instance is shared.
        /// </summary>
        static readonly RSACryptoServiceProvider Release = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        static readonly string Key = Release.ToXmlString(false);
        static byte[] Sign(byte[] data) { lock (Release) return Release.SignData(data, CryptoConfig.MapNameToOID("SHA256")); }
        static byte[] Feed(string version, byte[] package)
        {
            // fileName must match the key Publish stores the package under, or the download gets a
            // 404. The hash is lowercased, so Verify's hash is compared ignoring case.
            return Encoding.UTF8.GetBytes("{\"schema\":1,\"packageId\":\"OrangeZomboidLauncher\",\"version\":\"" + version + "\",\"fileName\":\"OrangeZomboidLauncher-" + version + "-full.nupkg\",\"length\":" + package.Length + ",\"sha256\":\"" + CoreReleaseProtocol.Hash(package).ToLowerInvariant() + "\"}");
        }
        static byte[] Package(string version)
        {
            using (var memory = new MemoryStream())
            {
                // The archive is created with leaveOpen true and disposed before ToArray.
                // Disposing writes the central directory, and without it the bytes are not a
                // readable zip.
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(zip.CreateEntry("lib/app/橙子启动器.exe").Open())) writer.Write("launcher " + version);
                return memory.ToArray();
            }
        }

        // A feed server on 127.0.0.1 with a free port; paths map to bytes, anything else is 404.
        sealed class FeedServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener(); public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(); public readonly string Address;
            public ManualResetEvent Hold; // when set up, a package is sent half, then waits
            public FeedServer()
            {
                // Port 0 makes the OS pick a free port. The probe is stopped so HttpListener can
                // bind that port.
                var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
                Address = "http://127.0.0.1:" + port + "/feed/"; listener.Prefixes.Add(Address); listener.Start();
                // Requests are served one at a time on this thread, so a held package blocks every
                // other request until Hold is set. GetContext throws once Dispose closes the
                // listener, and the catch ends the loop. The thread is a background thread so it
                // never keeps the test process alive.
                new Thread(() => { try { while (true) Serve(listener.GetContext()); } catch (Exception) { } }) { IsBackground = true }.Start();
            }
            void Serve(HttpListenerContext context)
            {
                // The path after /feed/ is unescaped, so escaped names match the dictionary keys
                // as they were published.
                byte[] body; string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring("/feed/".Length));
                lock (Files) Files.TryGetValue(name, out body);
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                {
                    // ContentLength64 announces the full length before any bytes go out, so the
                    // client keeps waiting after the first half. Only .nupkg bodies are split, so
                    // feed and signature requests never block. A one-byte body gives half 0 and is
                    // sent whole.
                    context.Response.ContentLength64 = body.Length; int half = Hold != null && name.EndsWith(".nupkg") ? body.Length / 2 : 0;
                    // Flush pushes the first half to the client so its receivedBytes turns nonzero
                    // while this thread waits on Hold.
                    if (half > 0) { context.Response.OutputStream.Write(body, 0, half); context.Response.OutputStream.Flush(); Hold.WaitOne(); }
                    context.Response.OutputStream.Write(body, half, body.Length - half);
                }
                context.Response.Close();
            }
            public void Publish(string version, byte[] package, byte[] feed = null, byte[] signature = null)
            {
                feed = feed ?? Feed(version, package);
                // The three entries are replaced under one lock, so Serve never sees a feed
                // without its signature. Packages from earlier Publish calls stay servable.
                lock (Files) { Files["velopack-release.json"] = feed; Files["velopack-release.sig"] = signature ?? Sign(feed); Files["OrangeZomboidLauncher-" + version + "-full.nupkg"] = package; }
            }
            public void Dispose() { listener.Close(); }
        }
        // An installed portable Velopack layout at version 1.0.0 (the build's VERSION), so mutable data stays in <root>/OrangeLauncherRuntime.
        static IVelopackLocator Installed(string root)
        {
            Directory.CreateDirectory(Path.Combine(root, "current")); Directory.CreateDirectory(Path.Combine(root, "packages"));
            return new PortableLocator(root);
        }
        sealed class PortableLocator : TestVelopackLocator, IProcessImpl
        {
            // The real id, as Velopack's DefaultProcessImpl gives it (the test locator's 0 makes Velopack drop --waitPid).
            uint IProcessImpl.GetCurrentProcessId() { return (uint)System.Diagnostics.Process.GetCurrentProcess().Id; }
            public PortableLocator(string root) : base("OrangeZomboidLauncher", AppVersion.Current, Path.Combine(root, "packages"), Path.Combine(root, "current"), root, Path.Combine(root, "Update.exe")) { }
            public override bool IsPortable { get { return true; } }
        }
        static CoreUpdateStatus Settle(VelopackUpdateBackend backend)
        {
            // The ceiling is 600 × 50 ms, about 30 s. Checking and Downloading are the only
            // transient states. Any other state is returned at once, and Error is among them.
            for (int i = 0; i < 600; i++) { var s = backend.Status(); if (s.state != "Checking" && s.state != "Downloading") return s; Thread.Sleep(50); }
            throw new TimeoutException();
        }

        [Fact]
        public void FeedVerificationAcceptsOnlyASignedFeedAtOrAboveTheFloor()
        {
            byte[] package = Package("1.2.0"), raw = Feed("1.2.0", package), signature = Sign(raw);
            var feed = VelopackFeed.Verify(raw, signature, Key, "1.0.0");
            Assert.Equal("1.2.0", feed.Version); Assert.Equal("OrangeZomboidLauncher-1.2.0-full.nupkg", feed.FileName);
            Assert.Equal(package.Length, feed.Length); Assert.Equal(CoreReleaseProtocol.Hash(package), feed.Hash, StringComparer.OrdinalIgnoreCase);
            // This flips one bit inside the quoted sha256 value. The JSON still parses, so the
            // failure must come from the signature check.
            byte[] tampered = (byte[])raw.Clone(); tampered[tampered.Length - 3] ^= 1;
            Assert.Throws<CryptographicException>(() => VelopackFeed.Verify(tampered, signature, Key, "1.0.0"));
            // An empty signature is rejected as malformed data (InvalidDataException) before any
            // RSA check runs.
            Assert.Throws<InvalidDataException>(() => VelopackFeed.Verify(raw, new byte[0], Key, "1.0.0"));
            using (var other = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
                Assert.Throws<CryptographicException>(() => VelopackFeed.Verify(raw, other.SignData(raw, CryptoConfig.MapNameToOID("SHA256")), Key, "1.0.0"));
            // A correctly signed 1.2.0 feed is refused when the floor is 1.3.0.
            Assert.Equal("Older release replay rejected.", Assert.Throws<InvalidDataException>(() => VelopackFeed.Verify(raw, signature, Key, "1.3.0")).Message);
            // The renamed feed carries a valid signature, so its rejection shows the file name is
            // checked on its own, apart from the signature.
            byte[] renamed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(raw).Replace("-full.nupkg", "-full.exe"));
            Assert.Throws<InvalidDataException>(() => VelopackFeed.Verify(renamed, Sign(renamed), Key, "1.0.0"));
        }

        // The distribution's launcher as users start it: page messages from a file and from standard input, OZL_REMOTE for it alone.
        static Process Launcher(Fixture f, string current, string remote, string messages, bool close)
        {
            f.Write(Path.Combine(f.Root, "home", ".local", "share", "SYRONEXManager", "game-path.txt"), f.Game);
            var start = new ProcessStartInfo("mono", "橙子启动器.exe") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = current };
            start.EnvironmentVariables["HOME"] = Path.Combine(f.Root, "home"); start.EnvironmentVariables["OZL_WEBVIEW_MESSAGES"] = messages; start.EnvironmentVariables[RemoteAddress.Setting] = remote;
            if (close) start.EnvironmentVariables["OZL_WEBVIEW_CLOSE"] = "1";
            // Standard error is drained in the background so a full pipe cannot stall the child.
            // Standard output is left for Reply.
            var launcher = Process.Start(start); launcher.StandardError.ReadToEndAsync(); return launcher;
        }
        // The next reply to <id> on the launchers' standard output; pushes and other replies are passed over.
        static Dictionary<string, object> Reply(Process launcher, string id)
        {
            while (true)
            {
                // A null line means standard output closed before the reply came. Each line gets
                // 120 s.
                var line = launcher.StandardOutput.ReadLineAsync(); Assert.True(line.Wait(120000) && line.Result != null, "no reply to " + id);
                // The prefix match depends on the reply serializing id first and ok second.
                if (line.Result.StartsWith("{\"id\":\"" + id + "\",\"ok\"")) return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(line.Result);
            }
        }
        /// <summary>
        /// When ok is false, the reply's error text becomes the assertion message.
        /// </summary>
        static string State(Dictionary<string, object> reply, string field) { Assert.True(Equals(reply["ok"], true), Convert.ToString(reply.ContainsKey("error") ? reply["error"] : null)); return (string)((Dictionary<string, object>)reply["value"])[field]; }

        [Fact]
        public void BackendChecksAndDownloadsASignedUpdateAndTheLauncherAppliesIt()
        {
            using (var f = new Fixture())
            using (var server = new FeedServer())
            {
                string root = Path.Combine(f.Root, "app"); byte[] package = Package("1.0.1");
                server.Publish("1.0.1", package);
                using (var backend = new VelopackUpdateBackend(Installed(root), Key, server.Address))
                {
                    var seen = new List<string>(); backend.Progress = s => { lock (seen) seen.Add(s.state); };
                    // Download is refused until a check has found an available release.
                    Assert.Throws<InvalidOperationException>(() => backend.Download());
                    backend.Check(); var status = Settle(backend);
                    Assert.Equal("Available", status.state); Assert.Equal("1.0.1", status.latestVersion);
                    // A successful check records the accepted release under OrangeLauncherRuntime.
                    Assert.True(File.Exists(Path.Combine(root, "OrangeLauncherRuntime", "accepted-release.bin")));
                    Assert.Throws<InvalidOperationException>(() => backend.PreparedTask());
                    backend.Download(); status = Settle(backend);
                    Assert.Equal("Ready", status.state);
                    Assert.Equal(package, File.ReadAllBytes(Path.Combine(root, "packages", "OrangeZomboidLauncher-1.0.1-full.nupkg")));
                    Assert.Equal(package.Length, status.receivedBytes); Assert.Equal("1.0.1", backend.PreparedTask());
                    lock (seen) Assert.Contains("Ready", seen);
                    // Velopack's apply command must pass the lease's own check; from this process, not the distribution's launcher, the handoff
                    // fails and leaves the verified download ready.
                    File.WriteAllText(Path.Combine(root, "Update.exe"), "updater");
                    // Any exception is accepted here except the SDK-command guard's own message.
                    // State must stay Ready afterwards.
                    var e = Record.Exception(() => backend.Apply());
                    Assert.NotNull(e); Assert.NotEqual("Unexpected SDK apply command; update stopped.", e.Message); Assert.Equal("Ready", backend.Status().state);
                }
                // The launcher applies an update from its start (README: examples/update.jsonl): a copy of build/dist.sh's distribution
                // against stubs/remote's feed, which serves the next release build/dist.sh built, signed with the release key.
                string app = Path.Combine(f.Root, "OrangeZomboidLauncher"), current = Path.Combine(app, "current"), failure = Path.Combine(app, "OrangeLauncherRuntime", "last-apply-error.txt");
                ProgramTests.Copy(Path.GetDirectoryName(ProgramTests.Built("OrangeZomboidLauncher", "Update.exe")), app);
                string example = Path.Combine(ProgramTests.Repository(), "examples", "update.jsonl"), launcherHash = CoreReleaseProtocol.HashFile(Path.Combine(current, "橙子启动器.exe"));
                var v = CoreReleaseProtocol.ParseVersion(AppVersion.Current); string next = v.Major + "." + v.Minor + "." + (v.Build + 1), nupkg = Path.Combine(app, "packages", "OrangeZomboidLauncher-" + next + "-full.nupkg");
                using (var remote = new RemoteTests.StandIn(Path.Combine(f.Root, "remote")))
                {
                    // A package changed after its verified download: the lease refuses it before anything is replaced, and the launcher stays.
                    string[] download = File.ReadAllLines(example).Where(l => !l.Contains("coreUpdatePreflight") && !l.Contains("coreUpdateApply")).ToArray();
                    using (var launcher = Launcher(f, current, remote.Remote("github.com"), f.Write(Path.Combine(f.Root, "download.jsonl"), string.Join("\n", download)), false))
                    {
                        // Status replies keep arriving while the download runs. The loop reads
                        // until the state leaves Downloading.
                        string state; do state = State(Reply(launcher, "ds"), "state"); while (state == "Downloading");
                        Assert.Equal("Ready", state);
                        // This flips the last byte in place after the verified download finished.
                        // The length stays the same, so only the lease's hash check can see the
                        // change.
                        using (var downloaded = new FileStream(nupkg, FileMode.Open, FileAccess.ReadWrite)) { downloaded.Seek(-1, SeekOrigin.End); int last = downloaded.ReadByte(); downloaded.Seek(-1, SeekOrigin.End); downloaded.WriteByte((byte)(last ^ 1)); }
                        launcher.StandardInput.WriteLine("{\"id\":\"a\",\"action\":\"coreUpdateApply\",\"payload\":{},\"protocol\":1}"); launcher.StandardInput.Flush();
                        Assert.Contains("Leased package differs from signed release.", (string)Reply(launcher, "a")["error"]);
                        // The refused apply leaves the launcher running, and without
                        // OZL_WEBVIEW_CLOSE it would not exit on its own.
                        Assert.False(launcher.HasExited); launcher.Kill(); launcher.WaitForExit();
                    }
                    Assert.Equal("Leased package differs from signed release.", File.ReadAllText(failure));
                    Assert.Equal(launcherHash, CoreReleaseProtocol.HashFile(Path.Combine(current, "橙子启动器.exe"))); Assert.Equal(AppVersion.Current, File.ReadAllText(Path.Combine(current, "VERSION")).Trim());
                    // With the altered download removed (Velopack keeps a package it finds there), the signed package: the launcher closes,
                    // Velopack's Update.exe (stubs/velopack) replaces current/ with the package's lib/app/, and the next release starts from
                    // there with the same page messages: its status shows its version, and it has nothing to apply.
                    File.Delete(nupkg);
                    using (var launcher = Launcher(f, current, remote.Remote("github.com"), example, true))
                    {
                        // The message still carries the earlier refusal, which was kept in
                        // last-apply-error.txt.
                        var status = Reply(launcher, "s"); Assert.Equal(AppVersion.Current, State(status, "currentVersion")); Assert.Contains("上次更新未完成", State(status, "message"));
                        Assert.Equal("Restarting", State(Reply(launcher, "a"), "state"));
                        Assert.True(launcher.WaitForExit(60000), "launcher did not close");
                        // The replies read after the exit report the next version, so they come
                        // from the release Velopack started.
                        status = Reply(launcher, "s"); Assert.Equal(next, State(status, "currentVersion")); Assert.Equal("Idle", State(status, "state"));
                        Assert.Equal(false, Reply(launcher, "a")["ok"]); Assert.True(launcher.StandardOutput.ReadToEndAsync().Wait(120000), "the new launcher did not close");
                    }
                }
                // After a successful apply, the failure file from the altered-package run is gone.
                Assert.Equal(next, File.ReadAllText(Path.Combine(current, "VERSION")).Trim()); Assert.False(File.Exists(failure));
                // Apply leaves a copy of Update.exe in current/ under the name Squirrel.exe.
                Assert.Equal(File.ReadAllBytes(Path.Combine(app, "Update.exe")), File.ReadAllBytes(Path.Combine(current, "Squirrel.exe")));
            }
        }

        [Fact]
        public void CancelStopsADownloadWithoutKeepingThePackage()
        {
            using (var f = new Fixture())
            using (var server = new FeedServer())
            using (server.Hold = new ManualResetEvent(false))
            {
                string root = Path.Combine(f.Root, "app"); server.Publish("1.0.1", Package("1.0.1"));
                using (var backend = new VelopackUpdateBackend(Installed(root), Key, server.Address))
                {
                    backend.Check(); Assert.Equal("Available", Settle(backend).state);
                    backend.Download();
                    // This waits up to 10 s (200 × 50 ms) for the first half to arrive.
                    for (int i = 0; i < 200 && backend.Status().receivedBytes == 0; i++) Thread.Sleep(50);
                    // Cancel answers while the server is still holding the second half. Set then
                    // releases the server thread so that connection can finish.
                    Assert.Equal("Downloading", backend.Cancel().state); server.Hold.Set();
                    Assert.Equal("Cancelled", Settle(backend).state);
                    // The pattern *.nupkg* also matches partial or temporary download files.
                    Assert.Empty(Directory.GetFiles(Path.Combine(root, "packages"), "*.nupkg*"));
                }
            }
        }

        [Fact]
        public void BackendRefusesUnsignedFeedsReplaysBelowTheCheckpointAndAlteredPackages()
        {
            using (var f = new Fixture())
            using (var server = new FeedServer())
            {
                string root = Path.Combine(f.Root, "app"), checkpoint = Path.Combine(root, "OrangeLauncherRuntime", "accepted-release.bin");
                var locator = Installed(root);
                // An apply error left from an earlier run shows in Status right after
                // construction.
                f.Write(Path.Combine(root, "OrangeLauncherRuntime", "last-apply-error.txt"), "官方更新程序未完成更新，退出码：5");
                using (var backend = new VelopackUpdateBackend(locator, Key, server.Address)) Assert.Contains("退出码：5", backend.Status().message);
                File.Delete(Path.Combine(root, "OrangeLauncherRuntime", "last-apply-error.txt"));
                // A zero-filled signature fails verification, so the check ends in Error and no
                // checkpoint is written.
                byte[] current = Package("1.0.0"); server.Publish("1.0.0", current, signature: new byte[256]);
                using (var backend = new VelopackUpdateBackend(locator, Key, server.Address))
                {
                    backend.Check(); Assert.Equal("Error", Settle(backend).state); Assert.False(File.Exists(checkpoint));
                    // The signed feed at the installed version reports Latest, not Available.
                    server.Publish("1.0.0", current); backend.Check(); Assert.Equal("Latest", Settle(backend).state);
                    server.Publish("1.0.2", Package("1.0.2")); backend.Check(); Assert.Equal("Available", Settle(backend).state);
                }
                // This uses a fresh backend on the same root. The checkpoint left on disk by the
                // accepted 1.0.2 feed makes 1.0.1 a replay, so the floor outlives a single backend
                // instance.
                server.Publish("1.0.1", Package("1.0.1"));
                using (var backend = new VelopackUpdateBackend(locator, Key, server.Address))
                {
                    backend.Check(); var status = Settle(backend);
                    Assert.Equal("Error", status.state); Assert.Equal("Older release replay rejected.", status.message);
                }
                byte[] signed = Package("1.0.3"); server.Publish("1.0.3", signed);
                // These are bytes of another package, cut to the signed length. The length check
                // passes, so only the SHA-256 comparison can reject the download.
                lock (server.Files) server.Files["OrangeZomboidLauncher-1.0.3-full.nupkg"] = Package("1.0.4").Take(signed.Length).ToArray();
                using (var backend = new VelopackUpdateBackend(locator, Key, server.Address))
                {
                    backend.Check(); Assert.Equal("Available", Settle(backend).state);
                    backend.Download(); Assert.Equal("Error", Settle(backend).state);
                    Assert.False(File.Exists(Path.Combine(root, "packages", "OrangeZomboidLauncher-1.0.3-full.nupkg")));
                    Assert.Throws<InvalidOperationException>(() => backend.PreparedTask());
                }
            }
        }

        // Setup.Core.zip as the setup build embeds it: manifest.json/.sig at the top, every listed file at its path.
        static byte[] CorePackage(string version, RSACryptoServiceProvider signer, Dictionary<string, byte[]> files)
        {
            var manifest = new CoreManifest { schema = 1, version = version, platform = "win-x64", minimumUpdaterVersion = "1.0.0", notes = "",
                files = files.Select(p => new CoreFile { path = p.Key, sha256 = CoreReleaseProtocol.Hash(p.Value), length = p.Value.Length, url = CoreReleaseProtocol.ReleaseBase + "v" + version + "/" + Uri.EscapeDataString(p.Key) }).ToList() };
            byte[] raw = CoreReleaseProtocol.SerializeManifest(manifest);
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    // Dictionary's Add throws if files already holds manifest.json or
                    // manifest.sig, so callers must not use those names.
                    var entries = new Dictionary<string, byte[]>(files) { { "manifest.json", raw }, { "manifest.sig", signer.SignData(raw, CryptoConfig.MapNameToOID("SHA256")) } };
                    foreach (var pair in entries) using (Stream s = zip.CreateEntry(pair.Key).Open()) s.Write(pair.Value, 0, pair.Value.Length);
                }
                return memory.ToArray();
            }
        }
        static Dictionary<string, byte[]> Launcher() { return new Dictionary<string, byte[]> { { "橙子启动器.exe", Encoding.UTF8.GetBytes("launcher") }, { "卸载橙子启动器.exe", Encoding.UTF8.GetBytes("uninstaller") }, { "VERSION", Encoding.UTF8.GetBytes(AppVersion.Current) } }; }
        /// <summary>
        /// Any resource name other than the expected one throws, which shows the service asks only
        /// for that name.
        /// </summary>
        static Func<string, byte[]> Resources(string name, byte[] bytes) { return n => { if (n != name) throw new Exception("安装资源缺失：" + n); return bytes; }; }

        [Fact]
        public void CoreInstallDeploysTheSignedPackageAndTheUninstallerRemovesIt()
        {
            using (var f = new Fixture())
            {
                string root = Path.Combine(f.Root, "OZL"); var phases = new List<InstallerPhase>();
                var service = new InstallerInstallService(Resources("Setup.Core.zip", CorePackage(AppVersion.Current, Release, Launcher())), Key, AppVersion.Current);
                var result = service.Install(root, (phase, unit, done, total) => { phases.Add(phase); Assert.True(done <= total); });
                var record = CoreDeployment.ReadAuthenticated(root, Key);
                Assert.Equal(2, record.schema); Assert.Equal(AppVersion.Current, result.Version); Assert.Equal(record.installationId, result.InstallationId);
                Assert.Equal(Path.Combine(root, "橙子启动器.exe"), result.LauncherPath); Assert.Equal("launcher", File.ReadAllText(result.LauncherPath));
                // Distinct keeps first-seen order, so this checks the order of the phases as well
                // as which ones ran.
                Assert.Equal(new[] { InstallerPhase.ValidatePackage, InstallerPhase.ReadArchive, InstallerPhase.Deploy, InstallerPhase.VerifyInstalledFiles, InstallerPhase.Complete }, phases.Distinct().ToArray());
                Assert.Equal(result.LauncherPath, service.LauncherStartInfo(result).FileName);
                File.WriteAllText(Path.Combine(root, "personal.txt"), "keep");
                string self = Path.Combine(root, "卸载橙子启动器.exe"), selfHash = CoreReleaseProtocol.HashFile(self); bool scheduled = false;
                // The running uninstaller cannot delete itself. It stays, removal is scheduled,
                // and CompleteUninstall later removes it after matching its hash.
                UninstallerProgram.UninstallCore(root, self, Key, r => "", () => scheduled = true);
                Assert.True(scheduled); Assert.False(File.Exists(result.LauncherPath)); Assert.False(File.Exists(Path.Combine(root, "VERSION"))); Assert.True(File.Exists(self));
                CoreDeployment.CompleteUninstall(root, result.InstallationId, selfHash);
                Assert.False(File.Exists(self)); Assert.False(File.Exists(Path.Combine(root, "orange-installation.json")));
                Assert.Equal("keep", File.ReadAllText(Path.Combine(root, "personal.txt")));
                File.WriteAllText(result.LauncherPath, "changed");
                // Once the launcher's content changes, LauncherStartInfo refuses to build a start
                // for it.
                Assert.ThrowsAny<Exception>(() => service.LauncherStartInfo(result));
            }
        }

        [Fact]
        public void CoreInstallRefusesForeignSignaturesOtherVersionsAndOccupiedFolders()
        {
            using (var f = new Fixture())
            using (var other = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
            {
                string root = Path.Combine(f.Root, "OZL");
                Assert.Throws<CryptographicException>(() => new InstallerInstallService(Resources("Setup.Core.zip", CorePackage(AppVersion.Current, other, Launcher())), Key, AppVersion.Current).Install(root, null));
                // A package at a version other than the expected one is refused, and nothing is
                // left in root.
                Assert.Throws<InvalidDataException>(() => new InstallerInstallService(Resources("Setup.Core.zip", CorePackage("9.0.0", Release, Launcher())), Key, AppVersion.Current).Install(root, null));
                Assert.False(Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any());
                f.Write(Path.Combine(root, "mine.txt"), "mine");
                // A folder that already holds other files is refused, and its contents are
                // untouched.
                Assert.Throws<IOException>(() => new InstallerInstallService(Resources("Setup.Core.zip", CorePackage(AppVersion.Current, Release, Launcher())), Key, AppVersion.Current).Install(root, null));
                Assert.Equal(new[] { Path.Combine(root, "mine.txt") }, Directory.GetFileSystemEntries(root));
            }
        }

        [Fact]
        public void LegacyInstallWritesTheEmbeddedProgramsAndUninstallKeepsPersonalFiles()
        {
            using (var f = new Fixture())
            {
                string root = Path.Combine(f.Root, "OZL");
                var resources = new Dictionary<string, byte[]> { { "Setup.Launcher.exe", Encoding.UTF8.GetBytes("legacy launcher") }, { "Setup.Uninstaller.exe", Encoding.UTF8.GetBytes("legacy uninstaller") } };
                var service = InstallerInstallService.Legacy(n => resources[n], AppVersion.Current);
                var result = service.Install(root, null);
                Assert.Equal("legacy launcher", File.ReadAllText(result.LauncherPath)); Assert.Equal("legacy uninstaller", File.ReadAllText(Path.Combine(root, "卸载橙子启动器.exe")));
                Assert.Equal(result.LauncherPath, service.LauncherStartInfo(result).FileName);
                File.WriteAllText(Path.Combine(root, "personal.txt"), "keep");
                PortableDeployment.Uninstall(root, null);
                Assert.Equal(new[] { Path.Combine(root, "personal.txt") }, Directory.GetFileSystemEntries(root));
            }
        }

        [Fact]
        public void DestinationPolicyPrefersTheRoomiestDataDriveAndFallsBackToLocalPrograms()
        {
            using (var f = new Fixture())
            {
                // Each "drive" is a folder under the fixture. Its root ends in a separator, like a
                // real drive root.
                Func<string, string> drive = n => Directory.CreateDirectory(Path.Combine(f.Root, n)).FullName + Path.DirectorySeparatorChar;
                string system = drive("C"), small = drive("D"), big = drive("E"), usb = drive("F"), programs = Path.Combine(f.Root, "local", "Programs"), setup = Path.Combine(f.Root, "Downloads", "setup.exe");
                // FreeBytes are in GiB (900L << 30 is 900 GiB). The system drive and the removable
                // F are passed over even though they have the most space.
                var drives = new List<InstallerDriveFact> {
                    new InstallerDriveFact { Root = system, Ready = true, Fixed = true, System = true, FreeBytes = 900L << 30 },
                    new InstallerDriveFact { Root = small, Ready = true, Fixed = true, FreeBytes = 20L << 30 },
                    new InstallerDriveFact { Root = big, Ready = true, Fixed = true, FreeBytes = 200L << 30 },
                    new InstallerDriveFact { Root = usb, Ready = true, Fixed = false, FreeBytes = 500L << 30 } };
                Func<string, bool> probe = InstallerPlatform.ProbeRecommendation;
                Assert.Equal(Path.Combine(big, "OrangeZomboidLauncher"), InstallerDestinationPolicy.Recommend(drives, system, setup, programs, probe).Path);
                // Recommend creates nothing.
                Assert.False(Directory.Exists(Path.Combine(big, "OrangeZomboidLauncher")));
                f.Write(Path.Combine(big, "OrangeZomboidLauncher", "old.txt"), "x");
                // Once E's folder holds a file, the real probe rejects it and the next-largest
                // data drive wins.
                Assert.Equal(Path.Combine(small, "OrangeZomboidLauncher"), InstallerDestinationPolicy.Recommend(drives, system, setup, programs, probe).Path);
                // With a probe that accepts everything, E comes back, so it was the probe that
                // ruled E out.
                Assert.Equal(Path.Combine(big, "OrangeZomboidLauncher"), InstallerDestinationPolicy.Recommend(drives, system, setup, programs, p => true).Path);
                string insideSetup = Path.Combine(small, "OrangeZomboidLauncher", "setup.exe");
                // With E removed, a setup running inside D's candidate folder leaves only the
                // per-user Programs folder.
                var result = InstallerDestinationPolicy.Recommend(drives.Where(d => d.Root != big).ToList(), system, insideSetup, programs, probe);
                Assert.Equal(Path.Combine(programs, "OrangeZomboidLauncher"), result.Path); Assert.Contains("无需管理员权限", result.Reason);
                Assert.False(Directory.Exists(Path.Combine(f.Root, "local")));
                // When the probe rejects every candidate, the reason asks the user to choose a
                // folder.
                Assert.Contains("请选择", InstallerDestinationPolicy.Recommend(drives, system, setup, programs, p => false).Reason);
                // When the only drive is the system drive, the per-user Programs folder is
                // recommended.
                Assert.Equal(Path.Combine(programs, "OrangeZomboidLauncher"), InstallerDestinationPolicy.Recommend(drives.Where(d => d.Root == small).ToList(), small, setup, programs, probe).Path);
            }
        }
    }
}
