/*
 * Checks for, downloads and stages signed launcher updates, or forwards every public operation to
 * a native backend when the public constructor is used. CoreReleaseNetwork fetches the newest
 * release's manifest and signature through an HTTPS opener that follows redirects by hand.
 * CoreUpdateService verifies that envelope, then downloads each changed file, checks its length
 * and SHA-256, caches it and stages the set as a transaction. All state sits in one status object
 * behind a lock and is handed out only as cloned snapshots. Check must succeed before Download,
 * and Ready or Restarting blocks further work.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SYRONEX {
/// <summary>
/// Appends one JSON line per update event to a journal under the root. The static gate serializes
/// writers in this process, and Flush(true) pushes each line to disk. Any exception, including one
/// from ReadOwner, drops the entry, so logging never fails an update step.
/// </summary>
internal static class CoreUpdateDiagnostics {
    static readonly object gate=new object();
    internal static void Write(string root,string task,string phase,string message){
        try {
            CoreDeployment.ReadOwner(root); string path=CoreDeployment.Safe(root,"OrangeLauncherRuntime/CoreDiagnostics/history.jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(path)); bool locked=false;
            try{Monitor.Enter(gate,ref locked);using(var stream=new FileStream(path,FileMode.Append,FileAccess.Write,FileShare.Read))using(var writer=new StreamWriter(stream,CoreDeployment.Utf8)){writer.WriteLine(new JavaScriptSerializer().Serialize(new {tsUtc=DateTime.UtcNow.ToString("o"),taskId=task,phase,message}));writer.Flush();stream.Flush(true);}}finally{if(locked)Monitor.Exit(gate);}
        }catch{}
    }
}
internal static class CoreReleaseNetwork {
    const string Latest="https://api.github.com/repos/MelveRio/orange-zomboid-launcher/releases/latest";
    /// <summary>
    /// Accepts what CoreReleaseSources.Allowed accepts, or else HTTPS on the default port, with no
    /// user info or fragment, on one of the four listed hosts; Open repeats this check on every
    /// redirect hop.
    /// </summary>
    internal static bool Allowed(Uri uri){return CoreReleaseSources.Allowed(uri)||(uri.Scheme=="https"&&uri.IsDefaultPort&&uri.UserInfo==""&&uri.Fragment==""&&(uri.Host=="api.github.com"||uri.Host=="github.com"||uri.Host=="release-assets.githubusercontent.com"||uri.Host=="objects.githubusercontent.com"));}
    public static byte[][] Lookup(CancellationToken token){return Lookup(token,Open);}
    /// <summary>
    /// Release metadata is capped at 1 MiB. A 404 means no release and returns null, and 403 or 429
    /// switches to LatestEnvelope; any other status is rethrown. The error response is disposed
    /// here because Open never held it.
    /// </summary>
    internal static byte[][] Lookup(CancellationToken token,Func<string,CancellationToken,Stream> open){byte[] metadata;try{using(Stream stream=open(Latest,token))metadata=ReadBounded(stream,1048576,token);}catch(WebException failure){var response=failure.Response as HttpWebResponse;if(response==null)throw;int status=(int)response.StatusCode;response.Dispose();if(status==404)return null;if(status==403||status==429)return LatestEnvelope(token,open);throw;}
        var release=new JavaScriptSerializer{MaxJsonLength=1048576}.Deserialize<Dictionary<string,object>>(CoreDeployment.Utf8.GetString(metadata));
        object draft,prerelease,tag;
        // Draft and prerelease must be real JSON booleans set to false, and tag_name must be a
        // string starting with v; anything else fails the same way.
        if(release==null||!release.TryGetValue("draft",out draft)||!(draft is bool)||(bool)draft||!release.TryGetValue("prerelease",out prerelease)||!(prerelease is bool)||(bool)prerelease||!release.TryGetValue("tag_name",out tag)||!(tag is string)||!((string)tag).StartsWith("v",StringComparison.Ordinal))throw new InvalidDataException("正式发布元数据无效。");
        // The tag minus its v is the version, so v1.4.0 gives 1.4.0; ParseVersion runs before that
        // text is built into a URL.
        string version=((string)tag).Substring(1);CoreReleaseProtocol.ParseVersion(version);
        string prefix="https://github.com/MelveRio/orange-zomboid-launcher/releases/download/v"+version+"/";
        // Check relies on this order: manifest first, then signature. The signature is capped at
        // 1024 bytes, and both streams are opened before either is read.
        using(Stream manifest=open(prefix+"update-manifest.json",token))using(Stream signature=open(prefix+"update-manifest.sig",token))return new[]{ReadBounded(manifest,1048576,token),ReadBounded(signature,1024,token)};
    }
    /// <summary>
    /// Used when the API answers 403 or 429. It fetches both assets from the latest-release
    /// download path with the same size caps, and a 404 again returns null.
    /// </summary>
    static byte[][] LatestEnvelope(CancellationToken token,Func<string,CancellationToken,Stream> open){try{token.ThrowIfCancellationRequested();using(Stream manifest=open("https://github.com/MelveRio/orange-zomboid-launcher/releases/latest/download/update-manifest.json",token)){token.ThrowIfCancellationRequested();using(Stream signature=open("https://github.com/MelveRio/orange-zomboid-launcher/releases/latest/download/update-manifest.sig",token))return new[]{ReadBounded(manifest,1048576,token),ReadBounded(signature,1024,token)};}}catch(WebException failure){var response=failure.Response as HttpWebResponse;if(response==null)throw;int status=(int)response.StatusCode;response.Dispose();if(status==404)return null;throw;}}
    /// <summary>
    /// Throws once the running total would pass max. With max 1024, a 1024-byte body is kept and a
    /// 1025-byte body fails on the read that crosses the limit.
    /// </summary>
    internal static byte[] ReadBounded(Stream stream,int max,CancellationToken token){using(var memory=new MemoryStream()){byte[] buffer=new byte[16384];int read;while((read=stream.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();if(memory.Length+read>max)throw new InvalidDataException("发布响应过大。");memory.Write(buffer,0,read);}return memory.ToArray();}}
    /// <summary>
    /// Redirects are followed by hand, so each Location is resolved against the current URI and
    /// passes Allowed again. A 3xx on the fourth attempt throws. On success the caller's stream
    /// owns the response, deadline and registration.
    /// </summary>
    public static Stream Open(string url,CancellationToken token) {
        Uri uri=new Uri(url);
        for(int redirect=0;redirect<=3;redirect++){
            token.ThrowIfCancellationRequested();
            if(!Allowed(uri))throw new InvalidDataException("拒绝非可信 HTTPS 下载地址。");
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect=false;request.Timeout=uri.Host=="update-mirror.example"?8000:20000;request.ReadWriteTimeout=request.Timeout;
            request.UserAgent="OrangeLauncher/"+AppVersion.Current;request.Accept=uri.Host=="api.github.com"?"application/vnd.github+json":"application/octet-stream";
            if(uri.Host=="api.github.com")request.Headers["X-GitHub-Api-Version"]="2026-03-10";
            // The linked source aborts the request after 60 s or when the caller cancels.
            var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(60000);
            var abort=deadline.Token.Register(request.Abort);HttpWebResponse response=null;
            try{
                // GetResponse throws WebException for 4xx and 5xx responses, so only 2xx and 3xx
                // reach the checks below. The exception keeps its response, which Lookup reads.
                response=(HttpWebResponse)request.GetResponse();var status=(int)response.StatusCode;
                // Each hop releases its own response, deadline and registration before looping, so
                // every hop gets a fresh 60 s limit.
                if(status>=300&&status<=399){string location=response.Headers["Location"];response.Dispose();abort.Dispose();deadline.Dispose();if(string.IsNullOrEmpty(location)||redirect==3)throw new InvalidDataException("下载重定向无效或次数过多。");uri=new Uri(uri,location);continue;}
                if(status!=200)throw new InvalidDataException("下载响应无效。");
                // Once the headers arrive the 60 s limit is lifted, so reading the body is bounded
                // by ReadWriteTimeout and caller cancellation.
                deadline.CancelAfter(Timeout.Infinite);return new ResponseStream(response,abort,deadline);
            }catch{if(response!=null)response.Dispose();abort.Dispose();deadline.Dispose();throw;}
        }
        throw new InvalidDataException("下载重定向过多。");
    }
    /// <summary>
    /// Disposing this wrapper also releases the response, the abort registration and the deadline
    /// source.
    /// </summary>
    sealed class ResponseStream:Stream {
        readonly HttpWebResponse response;readonly Stream inner;readonly CancellationTokenSource deadline;CancellationTokenRegistration abort;
        internal ResponseStream(HttpWebResponse response,CancellationTokenRegistration abort,CancellationTokenSource deadline){this.response=response;this.abort=abort;this.deadline=deadline;inner=response.GetResponseStream();}
        public override int Read(byte[] b,int o,int n){return inner.Read(b,o,n);}
        public override bool CanRead{get{return true;}}
        public override bool CanSeek{get{return false;}}
        public override bool CanWrite{get{return false;}}
        public override long Length{get{throw new NotSupportedException();}}
        public override long Position{get{throw new NotSupportedException();}set{throw new NotSupportedException();}}
        public override void Flush(){}
        public override long Seek(long o,SeekOrigin so){throw new NotSupportedException();}
        public override void SetLength(long n){throw new NotSupportedException();}
        public override void Write(byte[] b,int o,int n){throw new NotSupportedException();}
        protected override void Dispose(bool disposing){if(disposing){inner.Dispose();response.Dispose();abort.Dispose();deadline.Dispose();}base.Dispose(disposing);}
    }
}
public sealed class CoreUpdateService:IDisposable {
    readonly string root,key;
    /// <summary>
    /// status is read and written only under gate. candidate holds the manifest from the last
    /// successful Check, and Download plans from it.
    /// </summary>
    readonly Func<CancellationToken,byte[][]> lookup;readonly Func<string,CancellationToken,Stream> open;readonly Func<string,string[]> sources;readonly object gate=new object();CoreUpdateStatus status=new CoreUpdateStatus();CoreManifest candidate;
    Task worker;CancellationTokenSource cancellation;Timer healthPoll;bool disposed;
    public Action<CoreUpdateStatus> Progress;
    readonly VelopackUpdateBackend native;
    static Func<string,string[]> DefaultSources=url=>new[] { url };
    internal bool NativeDistribution { get { return native!=null; } }
    internal void ApplyNative(){if(native==null)throw new InvalidOperationException();native.Apply();}
    public CoreUpdateService(string root){if(!DistributionPaths.Enabled)throw new InvalidDataException("Missing distribution marker.");
        // Progress is read at each event, so a handler assigned after construction still receives
        // native updates.
        this.root=root;native=new VelopackUpdateBackend();native.Progress=s=>{Action<CoreUpdateStatus> callback=Progress;if(callback!=null)callback(s);};}
    static string EmbeddedKey(){try{return CoreUpdateTrust.PublicKeyXml;}catch{return null;}}
    internal CoreUpdateService(string root,string key,Func<CancellationToken,byte[][]> lookup,Func<string,CancellationToken,Stream> open):this(root,key,lookup,open,DefaultSources){}
    internal CoreUpdateService(string root,string key,Func<CancellationToken,byte[][]> lookup,Func<string,CancellationToken,Stream> open,Func<string,string[]> sources){
        this.root=CoreDeployment.Root(root);this.key=key;this.lookup=lookup;this.open=open;this.sources=sources;
        // With no key the state stays Unavailable: history is never read, and Start does nothing.
        if(key==null){status.state="Unavailable";status.message="此旧版构建没有内置更新信任，请安装完整签名版本。";return;}
        RefreshHistory();
        if(status.state=="PendingHealth")healthPoll=new Timer(ObserveHealth,null,250,250);
    }
    /// <summary>
    /// Runs every 250 ms while the state is PendingHealth. A failed refresh becomes Conflicted, and
    /// the timer stops once the state changes. Progress is notified outside the lock, and only when
    /// the revision moved.
    /// </summary>
    void ObserveHealth(object unused){
        CoreUpdateStatus snapshot=null;bool gateHeld=false;long before;
        try{
            Monitor.Enter(gate,ref gateHeld);
            if(disposed)return;before=status.revision;
            try{RefreshHistory();}catch(Exception failure){status.state="Conflicted";status.message=failure.Message;status.revision++;}
            if(status.revision!=before)snapshot=Clone();
            if(status.state!="PendingHealth"&&healthPoll!=null){healthPoll.Dispose();healthPoll=null;}
        }finally{if(gateHeld)Monitor.Exit(gate);}
        Action<CoreUpdateStatus> notify=Progress;if(snapshot!=null&&notify!=null){try{notify(snapshot);}catch{}}
    }
    /// <summary>
    /// Change is found by comparing the JSON of the old and new history lists; only then does
    /// revision rise. The newest entry, history[0], replaces the state only while the state is one
    /// of those listed. Checking, Downloading, Ready, Available or Error stay as they are.
    /// </summary>
    void RefreshHistory(){
        if(key==null||!File.Exists(CoreDeployment.Safe(root,"orange-installation.json")))return;
        var history=CoreUpdateTransaction.History(root,key);string before=CoreDeployment.Json.Serialize(status.history);
        string afterState=CoreDeployment.Json.Serialize(history);bool changed=before!=afterState;
        status.history=history;
        if(history.Count>0&&Array.IndexOf(new[]{"Idle","PendingHealth","Applying","RollingBack","Succeeded","RolledBack","Conflicted"},status.state)>=0){
            var last=history[0];status.taskId=last.TaskId;status.state=last.State;status.latestVersion=last.Version;
            status.message=last.State=="Succeeded"?"启动器更新成功，健康验证已完成。":last.State=="RolledBack"?"更新已回退，上一版本已恢复。 "+last.Message:last.State=="Conflicted"?"更新恢复受阻，已保留恢复文件。 "+last.Message:"更新正在完成健康验证或恢复。 "+last.Message;
        }
        if(changed)status.revision++;
    }
    public CoreUpdateStatus Status(){if(native!=null)return native.Status();bool locked=false;try{Monitor.Enter(gate,ref locked);RefreshHistory();return Clone();}finally{if(locked)Monitor.Exit(gate);}}
    /// <summary>
    /// A JSON round trip gives a deep copy, so no caller holds the shared status object.
    /// </summary>
    CoreUpdateStatus Clone(){return new JavaScriptSerializer().Deserialize<CoreUpdateStatus>(new JavaScriptSerializer().Serialize(status));}
    /// <summary>
    /// Mutates the status, bumps revision and takes a snapshot under the lock, then calls the
    /// handler outside it. A slow handler never holds the lock, and its exceptions are swallowed.
    /// </summary>
    void Publish(Action<CoreUpdateStatus> change){CoreUpdateStatus snapshot;Action<CoreUpdateStatus> callback;lock(gate){change(status);status.revision++;snapshot=Clone();}callback=Progress;if(callback!=null)try{callback(snapshot);}catch{}}
    void Log(string phase,string message){CoreUpdateDiagnostics.Write(root,status.taskId,phase,message);}
    /// <summary>
    /// Clearing candidate first means a failed check leaves Download refusing to run. A null
    /// envelope ends in Unavailable, not Error.
    /// </summary>
    public CoreUpdateStatus Check(){if(native!=null)return native.Check();return Start("Checking",token=>{
        Publish(s=>{s.latestVersion="";s.notes="";s.taskId="";s.message="正在检查已签名的正式发布";});candidate=null;Log("check","Started");
        var envelope=lookup(token);token.ThrowIfCancellationRequested();
        if(envelope==null){Publish(s=>{s.state="Unavailable";s.checkedUtc=DateTime.UtcNow.ToString("o");s.message="官方更新渠道暂未发布可用版本。";});Log("check","Unavailable");return;}
        if(envelope.Length!=2)throw new InvalidDataException("Release envelope is incomplete.");
        var first=CoreReleaseProtocol.Verify(envelope[0],envelope[1],key,AppVersion.Current);
        token.ThrowIfCancellationRequested();candidate=first;
        // Available only when IsNewer holds against the running version; otherwise Latest.
        Publish(s=>{s.latestVersion=first.version;s.notes=first.notes;s.checkedUtc=DateTime.UtcNow.ToString("o");s.state=CoreReleaseProtocol.IsNewer(first.version,AppVersion.Current)?"Available":"Latest";s.message=s.state=="Available"?"可更新至 "+first.version:"已验证当前正式版本";});Log("check","Verified "+first.version);
    });}
    /// <summary>
    /// An already staged update returns at once; otherwise a verified candidate is required.
    /// </summary>
    public CoreUpdateStatus Download(){if(native!=null)return native.Download();lock(gate){if(status.state=="Ready")return Clone();if(candidate==null)throw new InvalidOperationException("请先检查并验证正式发布。");}return Start("Downloading",token=>{
        using(CoreDeployment.Acquire(root)){
        var shared=CoreUpdateTransaction.Plan(root,candidate,key);var data=new Dictionary<string,byte[]>();long completed=0;Stopwatch watch=Stopwatch.StartNew();
        Publish(s=>{s.totalBytes=shared.Bytes;s.receivedBytes=0;s.speedBytes=0;s.message="正在下载并核验启动器文件";});Log("download","Started "+shared.Bytes);
        // The cache is keyed by lowercase SHA-256, so a retry reuses files already fetched
        // whenever Matches accepts them. Cached reads are capped at 64 MiB. Fresh bytes are
        // written atomically to the cache before use.
        foreach(var file in shared.Changed){token.ThrowIfCancellationRequested();Publish(s=>s.currentFile=file.path);string cache="OrangeLauncherRuntime/CoreDownloads/"+file.sha256.ToLowerInvariant();string fullCache=CoreDeployment.Safe(root,cache);byte[] bytes;if(CoreDeployment.Matches(fullCache,file)){bytes=CoreDeployment.ReadBytes(fullCache,64*1024*1024);Log("reuse",file.path);}else{bytes=DownloadFile(file,completed,watch,token);CoreDeployment.Atomic(root,cache,bytes,null);}
            // completed adds the signed lengths of finished files, cache hits included, and is
            // where the next file's progress starts.
            token.ThrowIfCancellationRequested();data.Add(file.path,bytes);completed+=file.length;Publish(s=>s.receivedBytes=completed);Log("verify",file.path);}
        token.ThrowIfCancellationRequested();string task=CoreUpdateTransaction.Stage(root,candidate,data,key);
            Publish(s=>{s.taskId=task;s.state="Ready";s.message="下载已验证，等待确认重启";s.currentFile="";});Log("staged",task);
        }
    });}
    /// <summary>
    /// Tries the file's sources in order; by default there is only its own URL. Bytes are hashed as
    /// they arrive, and going past the signed length stops at once. Only failures that
    /// TransportFailure accepts move on to the next source. Speed divides all bytes so far by
    /// elapsed time, at least 0.1 s: 6,000,000 bytes after 3 s gives 2,000,000 B/s. The final throw
    /// happens only when the source list is empty.
    /// </summary>
    byte[] DownloadFile(CoreFile file,long completed,Stopwatch watch,CancellationToken token){var locations=sources(file.url);for(int i=0;i<locations.Length;i++){token.ThrowIfCancellationRequested();Publish(s=>s.receivedBytes=completed);Log("source",locations[i]);try{using(Stream input=open(locations[i],token))using(MemoryStream memory=new MemoryStream())using(var sha=System.Security.Cryptography.SHA256.Create()){byte[] buffer=new byte[65536];long received=0;int read;while((read=input.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();received+=read;if(received>file.length)throw new InvalidDataException("文件超出签名长度："+file.path);sha.TransformBlock(buffer,0,read,null,0);memory.Write(buffer,0,read);long value=completed+received;Publish(s=>{s.receivedBytes=value;s.speedBytes=(long)(value/Math.Max(.1,watch.Elapsed.TotalSeconds));});}sha.TransformFinalBlock(new byte[0],0,0);string hash=BitConverter.ToString(sha.Hash).Replace("-","");if(received!=file.length||!string.Equals(hash,file.sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("文件长度或哈希不符："+file.path);return memory.ToArray();}}catch(Exception failure){token.ThrowIfCancellationRequested();if(!CoreReleaseSources.TransportFailure(failure)||i==locations.Length-1)throw;CoreReleaseSources.DisposeResponse(failure);Log("fallback",file.path+": "+failure.Message);}}throw new InvalidDataException("没有可用的更新文件来源。");}
    /// <summary>
    /// Returns the current snapshot without starting anything while a task runs, while Ready or
    /// Restarting, or without a key. The new phase is not sent to Progress. Any failure after
    /// cancellation was requested reports Cancelled; other failures report Error.
    /// </summary>
    CoreUpdateStatus Start(string phase,Action<CancellationToken> action){lock(gate){if(disposed)throw new ObjectDisposedException("CoreUpdateService");if(worker!=null&&!worker.IsCompleted)return Clone();if(status.state=="Ready"||status.state=="Restarting")return Clone();if(key==null)return Clone();if(cancellation!=null)cancellation.Dispose();cancellation=new CancellationTokenSource();var token=cancellation.Token;status.state=phase;status.revision++;worker=Task.Run(()=>{try{action(token);}catch(OperationCanceledException){Log("cancel","Cancelled");Publish(s=>{s.state="Cancelled";s.message="已取消，当前启动器文件未改变。";});}catch(Exception failure){if(token.IsCancellationRequested){Log("cancel","Cancelled");Publish(s=>{s.state="Cancelled";s.message="已取消，当前启动器文件未改变。";});}else{Log("error",failure.Message);Publish(s=>{s.state="Error";s.message=failure.Message;});}}});return Clone();}}
    /// <summary>
    /// Only signals the token; the worker publishes Cancelled once it stops.
    /// </summary>
    public CoreUpdateStatus Cancel(){if(native!=null)return native.Cancel();lock(gate){if(cancellation!=null)cancellation.Cancel();return Clone();}}
    internal string PreparedTask(){if(native!=null)return native.PreparedTask();lock(gate){if(status.state!="Ready"||(worker!=null&&!worker.IsCompleted))throw new InvalidOperationException("更新尚未准备完成。");return status.taskId;}}
    /// <summary>
    /// Restarting makes Start refuse further work.
    /// </summary>
    internal void HandoffStarted(){Publish(s=>{s.state="Restarting";s.message="正在安全重启启动器";});Log("apply","Handoff");}
    /// <summary>
    /// Cancels the worker and stops the health timer without waiting. After this, Start throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose(){if(native!=null){native.Dispose();return;}lock(gate){disposed=true;if(cancellation!=null)cancellation.Cancel();if(healthPoll!=null){healthPoll.Dispose();healthPoll=null;}}}
}
}
