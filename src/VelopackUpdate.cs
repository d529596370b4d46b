using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace SYRONEX
{
    // 签名 Velopack 更新源：校验过的单包发布描述、租约请求与更新后端。
    public sealed class ApplyLeaseRequest
    {
        /// <summary>
        /// Raw and Signature hold Base64 of the verified feed bytes and signature, so the lease
        /// process can check them again.
        /// </summary>
        public string Raw { get; set; }
        public string Signature { get; set; }
        public string Root { get; set; }
        public string Current { get; set; }
        public string Package { get; set; }
        public string Updater { get; set; }
        public string Checkpoint { get; set; }
        public bool Portable { get; set; }
    }
    // 签名描述：{"schema":1,"packageId":"OrangeZomboidLauncher","version":"x.y.z","fileName":"OrangeZomboidLauncher-x.y.z-full.nupkg","length":n,"sha256":"…"}
    internal sealed class VelopackFeed
    {
        internal const string PackageId = "OrangeZomboidLauncher";
        /// <summary>
        /// 512L * 1024 * 1024 = 536,870,912 bytes.
        /// </summary>
        internal const long MaxPackageBytes = 512L * 1024 * 1024;
        public string Version, FileName, Hash; public long Length;
        /// <summary>
        /// Size checks, then the signature over the exact bytes, then parsing. Fields are trusted
        /// only after the signature matches.
        /// </summary>
        internal static VelopackFeed Verify(byte[] raw, byte[] signature, string publicKeyXml, string floorVersion)
        {
            if (raw == null || raw.Length == 0 || raw.Length > CoreReleaseProtocol.MaxManifestBytes) throw new InvalidDataException("Release feed size is invalid.");
            if (signature == null || signature.Length == 0 || signature.Length > 1024) throw new InvalidDataException("Signature size is invalid.");
            // The copies make the verified bytes and the parsed bytes the same, even if the caller
            // later changes its arrays.
            raw = (byte[])raw.Clone(); signature = (byte[])signature.Clone();
            using (var candidateKey = new RSACryptoServiceProvider())
            {
                // Importing the public key leaves no persisted key container.
                candidateKey.PersistKeyInCsp = false;
                candidateKey.FromXmlString(publicKeyXml);
                // Keys under 2048 bits are rejected as well as bad signatures.
                if (candidateKey.KeySize < 2048 || !candidateKey.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Release signature is invalid.");
            }
            var o = CoreReleaseProtocol.ReadStoredObject(raw, "schema", "packageId", "version", "fileName", "length", "sha256");
            var feed = new VelopackFeed { Version = o["version"] as string, FileName = o["fileName"] as string, Hash = o["sha256"] as string, Length = o["length"] is long ? (long)o["length"] : 0 };
            if (!(o["schema"] is long) || (long)o["schema"] != 1L || !Equals(o["packageId"], PackageId)) throw new InvalidDataException("Invalid release feed metadata.");
            // Only an older version is refused; the floor version itself passes.
            if (CoreReleaseProtocol.ParseVersion(feed.Version) < CoreReleaseProtocol.ParseVersion(floorVersion)) throw new InvalidDataException("Older release replay rejected.");
            // E.g. version 1.2.3 must be named PackageId + "-1.2.3-full.nupkg".
            if (feed.FileName != PackageId + "-" + feed.Version + "-full.nupkg") throw new InvalidDataException("Unexpected release package name.");
            if (feed.Length <= 0 || feed.Length > MaxPackageBytes) throw new InvalidDataException("Invalid release package length.");
            // Exactly 64 hex digits, in either case.
            if (feed.Hash == null || !Regex.IsMatch(feed.Hash, @"\A[0-9A-Fa-f]{64}\z")) throw new InvalidDataException("Invalid SHA256.");
            return feed;
        }
    }
    // 只提供一个已验证的完整包；下载经可信网络通道，长度与哈希须与签名一致。
    internal sealed class AuthenticatedVelopackSource : IUpdateSource
    {
        internal const string FeedName = "velopack-release.json", SignatureName = "velopack-release.sig";
        readonly string address, key, checkpoint; readonly CancellationToken token;
        byte[] raw, signature; VelopackFeed feed;
        internal AuthenticatedVelopackSource(string address, string key, string checkpoint, CancellationToken token)
        { this.address = address.EndsWith("/", StringComparison.Ordinal) ? address : address + "/"; this.key = key; this.checkpoint = checkpoint; this.token = token; }
        /// <summary>
        /// Set only after GetReleaseFeed has verified a feed. Before that, every use throws.
        /// </summary>
        internal VelopackFeed Feed { get { var f = feed; if (f == null) throw new InvalidOperationException("请先检查并验证正式发布。"); return f; } }
        internal static Stream Open(string url, CancellationToken token)
        {
            Uri uri = new Uri(url);
            if (!uri.IsLoopback) return CoreReleaseNetwork.Open(url, token);
            // 本机测试源（OZL_REMOTE 指向 127.0.0.1）：只走回环地址，内容仍须通过签名校验。
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // No redirects, no proxy and 20 s timeouts keep the test source on the loopback
            // address.
            request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 20000; request.Proxy = null;
            var abort = token.Register(request.Abort); HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                if ((int)response.StatusCode != 200) throw new InvalidDataException("下载响应无效。");
                // The registration is released once the body is handed over. On any failure the
                // response and the registration are disposed before rethrowing.
                Stream body = response.GetResponseStream(); abort.Dispose(); return body;
            }
            catch { if (response != null) response.Dispose(); abort.Dispose(); throw; }
        }
        /// <summary>
        /// Feed and signature are read with size caps. The floor read, verification and checkpoint
        /// write share one checkpoint lock. raw, signature and feed change only after verification
        /// succeeds.
        /// </summary>
        public Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel, Guid? stagingId = null, VelopackAsset latestLocalRelease = null)
        {
            if (appId != VelopackFeed.PackageId) throw new InvalidDataException("Unexpected application identity.");
            byte[] body, sig;
            using (Stream stream = Open(address + FeedName, token)) body = CoreReleaseNetwork.ReadBounded(stream, CoreReleaseProtocol.MaxManifestBytes, token);
            token.ThrowIfCancellationRequested();
            using (Stream stream = Open(address + SignatureName, token)) sig = CoreReleaseNetwork.ReadBounded(stream, 1024, token);
            token.ThrowIfCancellationRequested();
            VelopackFeed verified;
            using (ReleaseCheckpoint.Acquire(checkpoint))
            {
                verified = VelopackFeed.Verify(body, sig, key, ReleaseCheckpoint.Floor(checkpoint, key, AppVersion.Current));
                ReleaseCheckpoint.Write(checkpoint, body, sig);
            }
            raw = body; signature = sig; feed = verified;
            var asset = new VelopackAsset { PackageId = VelopackFeed.PackageId, Version = SemanticVersion.Parse(verified.Version), Type = VelopackAssetType.Full, FileName = verified.FileName, SHA256 = verified.Hash.ToUpperInvariant(), Size = verified.Length };
            return Task.FromResult(new VelopackAssetFeed { Assets = new[] { asset } });
        }
        /// <summary>
        /// Streams to disk while hashing and stops as soon as the data exceeds the signed length.
        /// Progress is reported only when the percent changes: Length 200, received 50 -&gt; 25.
        /// </summary>
        public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken)
        {
            VelopackFeed f = Feed;
            if (releaseEntry == null || releaseEntry.FileName != f.FileName) throw new InvalidDataException("Unexpected release package.");
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancelToken))
            using (Stream input = Open(address + Uri.EscapeDataString(f.FileName), linked.Token))
            using (var output = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sha = SHA256.Create())
            {
                byte[] buffer = new byte[65536]; long received = 0; int read, reported = -1;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    linked.Token.ThrowIfCancellationRequested();
                    received += read; if (received > f.Length) throw new InvalidDataException("更新包超出签名长度。");
                    sha.TransformBlock(buffer, 0, read, null, 0); output.Write(buffer, 0, read);
                    int percent = (int)(received * 100 / f.Length); if (percent != reported && progress != null) { reported = percent; progress(percent); }
                }
                // Data is flushed to disk before the length and hash decide whether the file is
                // accepted.
                sha.TransformFinalBlock(new byte[0], 0, 0); output.Flush(true);
                if (received != f.Length || !string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), f.Hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包长度或哈希与签名不符。");
            }
            return Task.FromResult(0);
        }
        /// <summary>
        /// Uses the Feed verified by the last check. The checkpoint path is built the same way as
        /// in the backend constructor.
        /// </summary>
        internal ApplyLeaseRequest LeaseRequest(string root, string current, string packagesDir, string updateExe, bool portable)
        {
            VelopackFeed f = Feed;
            return new ApplyLeaseRequest { Root = root, Current = current, Package = Path.Combine(packagesDir, f.FileName), Updater = updateExe, Portable = portable,
                Checkpoint = Path.Combine(DistributionPaths.Resolve(root, current, portable, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), "accepted-release.bin"),
                Raw = Convert.ToBase64String(raw), Signature = Convert.ToBase64String(signature) };
        }
    }
    // Velopack 分发的启动器更新：与 CoreUpdateService 旧路径相同的状态名与 API。
    public sealed class VelopackUpdateBackend : IDisposable
    {
        internal const string DefaultFeed = "https://github.com/MelveRio/orange-zomboid-launcher/releases/latest/download/";
        readonly IVelopackLocator locator; readonly string key, feedAddress, checkpoint;
        /// <summary>
        /// gate guards status, worker and cancellation.
        /// </summary>
        readonly object gate = new object(); CoreUpdateStatus status = new CoreUpdateStatus();
        AuthenticatedVelopackSource source; UpdateInfo update; Task worker; CancellationTokenSource cancellation; bool disposed;
        public Action<CoreUpdateStatus> Progress;
        public VelopackUpdateBackend() : this(VelopackLocator.Current, CoreUpdateTrust.PublicKeyXml, RemoteAddress.Map(DefaultFeed)) { }
        internal VelopackUpdateBackend(IVelopackLocator locator, string key, string feedAddress)
        {
            this.locator = locator; this.key = key; this.feedAddress = feedAddress;
            checkpoint = Path.Combine(DistributionPaths.Resolve(locator.RootAppDir, locator.AppContentDir, locator.IsPortable, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), "accepted-release.bin");
            string failure = Path.Combine(Path.GetDirectoryName(checkpoint), "last-apply-error.txt");
            LauncherMaintenance.NoReparse(failure);
            // A leftover error file means the last apply did not finish, so status starts as Error
            // with that text.
            if (File.Exists(failure)) { status.state = "Error"; status.message = "上次更新未完成，当前版本保持不变：" + File.ReadAllText(failure); }
        }
        /// <summary>
        /// The JSON round trip hands callers a copy detached from status.
        /// </summary>
        CoreUpdateStatus Clone() { return new JavaScriptSerializer().Deserialize<CoreUpdateStatus>(new JavaScriptSerializer().Serialize(status)); }
        /// <summary>
        /// The change and the revision bump happen under the lock. The callback runs outside it
        /// with a snapshot, and its exceptions are ignored so they cannot fail the task.
        /// </summary>
        void Publish(Action<CoreUpdateStatus> change) { CoreUpdateStatus snapshot; lock (gate) { change(status); status.revision++; snapshot = Clone(); } Action<CoreUpdateStatus> callback = Progress; if (callback != null) try { callback(snapshot); } catch { } }
        public CoreUpdateStatus Status() { lock (gate) return Clone(); }
        public CoreUpdateStatus Check()
        {
            return Start("Checking", token =>
            {
                // source and update are replaced only after the check finishes without
                // cancellation.
                Publish(s => { s.latestVersion = ""; s.notes = ""; s.taskId = ""; s.message = "正在检查已签名的正式发布"; }); update = null;
                var checking = new AuthenticatedVelopackSource(feedAddress, key, checkpoint, token);
                UpdateInfo found = new UpdateManager(checking, null, locator).CheckForUpdates();
                token.ThrowIfCancellationRequested();
                VelopackFeed f = checking.Feed; source = checking; update = found;
                Publish(s => { s.latestVersion = f.Version; s.checkedUtc = DateTime.UtcNow.ToString("o"); s.state = found != null ? "Available" : "Latest"; s.message = found != null ? "可更新至 " + f.Version : "已验证当前正式版本"; });
            });
        }
        public CoreUpdateStatus Download()
        {
            // In Ready the current status is returned and nothing is downloaded again. Without a
            // successful Check this throws.
            lock (gate) { if (status.state == "Ready") return Clone(); if (update == null) throw new InvalidOperationException("请先检查并验证正式发布。"); }
            return Start("Downloading", token =>
            {
                VelopackFeed f = source.Feed; Stopwatch watch = Stopwatch.StartNew();
                Publish(s => { s.totalBytes = f.Length; s.receivedBytes = 0; s.speedBytes = 0; s.currentFile = f.FileName; s.message = "正在下载并核验启动器更新包"; });
                // Velopack reports percent, so bytes are estimated from the signed length:
                // 1,000,000 at 40 -> 400,000. Speed divides by at least 0.1 s.
                new UpdateManager(source, null, locator).DownloadUpdatesAsync(update, p => { long value = f.Length * p / 100; Publish(s => { s.receivedBytes = value; s.speedBytes = (long)(value / Math.Max(.1, watch.Elapsed.TotalSeconds)); }); }, token).GetAwaiter().GetResult();
                token.ThrowIfCancellationRequested();
                string package = Path.Combine(locator.PackagesDir, f.FileName);
                // The package on disk is checked once more against the signed length and hash
                // before Ready.
                if (!CoreDeployment.Matches(package, new CoreFile { path = f.FileName, sha256 = f.Hash, length = f.Length })) throw new InvalidDataException("更新包长度或哈希与签名不符。");
                Publish(s => { s.taskId = f.Version; s.state = "Ready"; s.receivedBytes = f.Length; s.currentFile = ""; s.message = "下载已验证，等待确认重启"; });
            });
        }
        /// <summary>
        /// Runs one task at a time. While a task runs, or in Ready or Restarting, the current
        /// status is returned and nothing starts. Each run gets a new token.
        /// </summary>
        CoreUpdateStatus Start(string phase, Action<CancellationToken> action)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("VelopackUpdateBackend");
                if (worker != null && !worker.IsCompleted) return Clone();
                if (status.state == "Ready" || status.state == "Restarting") return Clone();
                if (cancellation != null) cancellation.Dispose();
                cancellation = new CancellationTokenSource(); var token = cancellation.Token; status.state = phase; status.revision++;
                worker = Task.Run(() =>
                {
                    try { action(token); }
                    catch (Exception failure)
                    {
                        // A cancellation exception or a cancelled token both count as Cancelled;
                        // everything else becomes Error with its message.
                        if (failure is OperationCanceledException || token.IsCancellationRequested) Publish(s => { s.state = "Cancelled"; s.message = "已取消，当前启动器文件未改变。"; });
                        else Publish(s => { s.state = "Error"; s.message = failure.Message; });
                    }
                });
                return Clone();
            }
        }
        public CoreUpdateStatus Cancel() { lock (gate) { if (cancellation != null) cancellation.Cancel(); return Clone(); } }
        /// <summary>
        /// taskId holds the prepared version.
        /// </summary>
        internal string PreparedTask() { lock (gate) { if (status.state != "Ready" || (worker != null && !worker.IsCompleted)) throw new InvalidOperationException("更新尚未准备完成。"); return status.taskId; } }
        // 经更新租约交给官方 Update.exe：Velopack 生成的 apply 命令由后台租约进程复核后在启动器退出后执行。
        internal void Apply()
        {
            // Allowed only from Ready with no task running. The lease gets a fresh token, and
            // Restarting is published after the handoff returns.
            CancellationToken token;
            lock (gate)
            {
                if (status.state != "Ready" || (worker != null && !worker.IsCompleted)) throw new InvalidOperationException("更新尚未准备完成。");
                if (cancellation != null) cancellation.Dispose();
                cancellation = new CancellationTokenSource(); token = cancellation.Token;
            }
            var lease = new VelopackApplyLease(locator, source, token);
            new UpdateManager(source, null, lease).WaitExitThenApplyUpdates(update.TargetFullRelease, true, true, null);
            Publish(s => { s.state = "Restarting"; s.message = "正在安全重启启动器"; });
        }
        /// <summary>
        /// Cancels any running task; Start throws after this.
        /// </summary>
        public void Dispose() { lock (gate) { disposed = true; if (cancellation != null) cancellation.Cancel(); } }
    }
}
