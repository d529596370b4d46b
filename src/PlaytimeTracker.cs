/*
 * Records play time for games started by the launcher, installs and removes a portable copy of the
 * launcher, and routes command-line worker modes. Start writes a launch request file named by a
 * random nonce and starts a background worker with --playtime-watch. Main routes that worker to
 * Watch, which finds the game process, samples it once a second into a shared JSON store, and then
 * runs an exit backup. Snapshot and Settings take the same file lock as Sample, so they never see
 * half a sample. Install records a hash for each file plus a runtime marker, and Uninstall deletes
 * only files whose hashes still match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Velopack;

namespace SYRONEX {
/// <summary>
/// Persisted playtime state. days maps local "yyyy-MM-dd" keys to seconds played on that date, and
/// Read rejects a store with more than 4000 entries.
/// </summary>
internal sealed class PlaytimeStore {
    public int version = 1;
    public int reminderMinutes = 60; // 0 禁用；允许 15–480 分钟
    /// <summary>
    /// The reminder threshold in minutes of today's accumulated play. Snapshot uses it only when
    /// reminderDay equals today's local date; otherwise it falls back to reminderMinutes.
    /// </summary>
    public double nextReminder = 60.0;
    public string session, reminderDay;
    public double totalSeconds, sessionSeconds;
    /// <summary>
    /// UTC ticks of the last accepted sample. Together with running, it decides whether the next
    /// interval is counted.
    /// </summary>
    public long lastTicks;
    public bool running;
    public Dictionary<string,double> days = new Dictionary<string,double>();
}
/// <summary>
/// Launch request written by Start and read by Watch and Waiting; created is in UTC ticks.
/// </summary>
internal sealed class PlaytimeRequest {
    public string game,user,data,backupIdentity,nonce;
    public long created;
    public bool managedVersion;
}
internal static class PlaytimeTracker {
    static string FileAt(string data) { return Path.Combine(data,"playtime","time.json"); }
    /// <summary>
    /// Throws instead of returning a fresh store. Every caller writes only after Read succeeds, so
    /// an invalid file is left in place rather than replaced by an empty record.
    /// </summary>
    static PlaytimeStore Read(string file) {
        var r=LauncherNativeState.Read(file,()=>new PlaytimeStore());
        if(r==null || r.version!=1 || r.days==null || r.days.Count>4000 || r.totalSeconds<0 || r.sessionSeconds<0 ||
            r.reminderMinutes<0 || r.reminderMinutes>480 || r.totalSeconds>1e10) throw new Exception("游玩计时记录无效，未覆盖。");
        return r;
    }
    public static void Sample(string data,string session,DateTime utc,bool running){
        // utc must have Kind Utc because its ticks are compared directly with the stored
        // lastTicks.
        if(!Regex.IsMatch(session??"","^[A-Za-z0-9_-]{1,64}$") || utc.Kind!=DateTimeKind.Utc) throw new Exception("游玩采样参数无效。");
        string file=FileAt(data);LauncherNativeState.Locked(file,()=>{
            var s=Read(file);
            // A new session id resets sessionSeconds and only records a baseline. The first sample
            // of a session adds no time.
            if(s.session!=session){s.session=session;s.sessionSeconds=0;s.lastTicks=utc.Ticks;s.running=running;}
            else{
                long deltaTicks=utc.Ticks-s.lastTicks;double delta=deltaTicks/(double)TimeSpan.TicksPerSecond;
                // 启动器被完全结束后，外部停止计时的最后一次采样不会到达代码；超过
                // 15 秒的心跳空洞是离线/休眠暂停，不是游戏仍在运行。不按空洞折算
                // 游玩时间，也不会把今日总量归入较早某一天。
                if(s.running && delta>0 && delta<=15){
                    // Splits the interval at each local midnight so every day key gets only its
                    // own share. Example: last sample 23:59:58 local and now 00:00:03 gives 2 s to
                    // the old date and 3 s to the new one.
                    var local=new DateTime(s.lastTicks,DateTimeKind.Utc);
                    while(local<utc){
                        var local0=local.ToLocalTime();var nextLocalTicks=local0.Date.AddDays(1).ToUniversalTime().Ticks;
                        // The next <= local fallback jumps straight to utc, so the loop always
                        // moves forward even if the local-midnight conversion does not advance.
                        var next=nextLocalTicks<=utc.Ticks?new DateTime(nextLocalTicks,DateTimeKind.Utc):utc;if(next<=local)next=utc;
                        var key=local0.ToString("yyyy-MM-dd");double chunk=(next-local).TotalSeconds;double old;
                        s.days.TryGetValue(key,out old);s.days[key]=old+chunk;s.totalSeconds+=chunk;s.sessionSeconds+=chunk;local=next;
                    }
                }
                // Runs even when a gap was not counted, so the next sample measures from here and
                // not across the gap.
                s.lastTicks=utc.Ticks;s.running=running;
            }
            LauncherNativeState.Write(file,s);return true;});
    }
    public static object Snapshot(string data) { return SnapshotAt(data,DateTime.UtcNow); }
    /// <summary>
    /// Totals are truncated to whole seconds. Taking utc as a parameter lets the same logic run at
    /// a chosen instant.
    /// </summary>
    public static object SnapshotAt(string data,DateTime utc) {
        string file=FileAt(data);return LauncherNativeState.Locked(file,()=>{
            var s=Read(file);double todayAccumulated;s.days.TryGetValue(utc.ToLocalTime().ToString("yyyy-MM-dd"),out todayAccumulated);
            // Live only when the last sample is no more than 15 s old and not in the future, which
            // is the same window Sample uses for counting.
            bool live=s.running && utc.Ticks>=s.lastTicks && utc.Ticks-s.lastTicks<=TimeSpan.FromSeconds(15).Ticks;
            double reminder=s.reminderDay==utc.ToLocalTime().ToString("yyyy-MM-dd")?s.nextReminder:s.reminderMinutes;
            // Status precedence: a live heartbeat gives running. Otherwise a pending launch
            // request gives waiting, a stored running flag with no heartbeat gives lost, and
            // anything else gives stopped.
            string status=live?"running":Waiting(data,utc)?"waiting":s.running?"lost":"stopped";
            // reminderDue compares seconds with the threshold in minutes times 60. With a
            // 60-minute interval, 3600 s today makes it due, and an interval of 0 never makes it
            // due.
            return (object)new{totalSeconds=(long)todayAccumulated,allTimeSeconds=(long)s.totalSeconds,running=live,
                sessionSeconds=(long)s.sessionSeconds,reminderMinutes=s.reminderMinutes,reminderDue=s.reminderMinutes>0&&todayAccumulated>=reminder*60,
                status=status,detail=status=="waiting"?"正在等待真实游戏进程；尚未开始计时":
                    (live?"正在按实际游戏进程记录":"仅统计从启动器发起的游戏；后台计时异常不会补算离线时长")};});
    }
    static bool Waiting(string data,DateTime utc) {
        string dir=Path.Combine(data,"playtime");LauncherMaintenance.NoReparse(dir);if(!Directory.Exists(dir))return false;
        // Looks at no more than 100 request files. Unreadable ones are skipped, and a request
        // counts only if its nonce is well formed and it was created within the last 123 s.
        foreach(var f in Directory.GetFiles(dir,"launch-*.json").Take(100)){
            try{var r=LauncherNativeState.Read<PlaytimeRequest>(f,()=>null);
                if(r!=null && Regex.IsMatch(r.nonce??"","^[a-f0-9]{32}$") && utc.Ticks>=r.created &&
                   utc.Ticks-r.created<=TimeSpan.FromSeconds(123).Ticks)return true;
            }catch{}
        }
        return false;
    }
    public static object Settings(string data,Dictionary<string,object> payload) {
        string file=FileAt(data);return LauncherNativeState.Locked(file,()=>{
            var s=Read(file);object v;
            // A dismissal must be a boxed bool true; any other value falls through to the interval
            // update.
            bool dismiss=payload.TryGetValue("dismissReminder",out v)&&v is bool&&(bool)v;
            if(dismiss){
                // Uses the local date in the same key format as days, so the lookup below reads
                // today's total.
                s.reminderDay=DateTime.Now.ToString("yyyy-MM-dd");
                double todayAccumulated;s.days.TryGetValue(s.reminderDay,out todayAccumulated);
                // Moves the threshold to the next multiple of the interval above today's total.
                // Example: interval 60 and 5400 s played gives floor(5400/3600)=1, plus 1, times
                // 60, which is 120 minutes.
                s.nextReminder=s.reminderMinutes==0?0:(Math.Floor(todayAccumulated/(60.0*s.reminderMinutes))+1)*s.reminderMinutes;
            }else{
                // Only a boxed int passes, so a double or long from the payload is rejected even
                // if its value is in range.
                if(!payload.TryGetValue("reminderMinutes",out v)||!(v is int)||((int)v!=0&&((int)v<15||(int)v>480))) throw new Exception("提醒间隔须为 0（关闭）或 15–480 分钟的整数。");
                // Clearing reminderDay makes Snapshot use the new interval right away.
                s.reminderMinutes=(int)v;s.reminderDay=null;s.nextReminder=s.reminderMinutes;
            }
            LauncherNativeState.Write(file,s);return (object)new{message=dismiss?"已关闭本次提醒；下一提醒按累计游玩时间计算。":"游玩提醒间隔已保存。"};});
    }
    static string RequestFile(string data,string nonce) {
        // Exactly 32 lowercase hex characters, which is what Guid "N" formatting produces, so the
        // nonce cannot add path separators to the file name.
        if(!Regex.IsMatch(nonce??"","^[a-f0-9]{32}$"))throw new Exception("计时会话标识无效。");
        return Path.Combine(data,"playtime","launch-"+nonce+".json");
    }
    public static string Start(Engine e) {
        if(e.TestMode)throw new Exception("测试模式禁止真实计时子进程。");
        string n=Guid.NewGuid().ToString("N"),file=RequestFile(e.Data,n);
        // If the identity cannot be read it stays null, and BackupAfterExit then returns without
        // backing up.
        string backupIdentity=null;try{backupIdentity=SaveBackups.ExitIdentity(e);}catch{}
        // created is set 3 s in the past, so Find still matches a game process that started just
        // before this line runs.
        LauncherNativeState.Write(file,new PlaytimeRequest(){game=e.Game,user=e.User,data=e.Data,backupIdentity=backupIdentity,managedVersion=e.ManagedVersion,nonce=n,
            created=DateTime.UtcNow.AddSeconds(-3).Ticks});
        // On success the worker handle is only disposed. On failure the request file is deleted so
        // Waiting stops reporting a pending launch.
        try{using(ManagedBackgroundWorker.Start("--playtime-watch",e.Data,n))return "已启动独立游玩计时；关闭启动器后仍统计本次游戏。";}
        catch{File.Delete(file);return "游戏启动请求已发送，但独立计时未启动；不会虚构游玩时间。";}
    }
    internal static void BackupAfterExit(string data,PlaytimeRequest request) {
        if(request==null || string.IsNullOrEmpty(request.user) || string.IsNullOrEmpty(request.data) || string.IsNullOrEmpty(request.backupIdentity))return;
        Engine e=null;
        try{
            // The request is honoured only if it names the same data folder as the watcher,
            // compared as full paths ignoring case.
            if(!string.Equals(Path.GetFullPath(data),Path.GetFullPath(request.data),StringComparison.OrdinalIgnoreCase))return;
            e=new Engine(request.game,request.user,request.data,false);e.ManagedVersion=request.managedVersion;
            // A changed identity throws on purpose, so the catch below reports the skipped backup.
            if(SaveBackups.ExitIdentity(e)!=request.backupIdentity)throw new IOException("安装或用户目录已被替换，已跳过本次自动备份。");
            SaveBackups.AfterExit(e,System.Threading.CancellationToken.None);
        }catch(Exception exception){
            // Errors are reported only once an Engine exists. Errors from the report itself are
            // swallowed so the watcher can still exit normally.
            if(e!=null)try{SaveBackups.ReportAutomatic(e,"自动备份未完成："+exception.Message);}catch{}
        }
    }
    /// <summary>
    /// Tries the names in array order and returns the first match found for the earliest name. Each
    /// process object that is not returned is disposed, including those that throw while being
    /// inspected.
    /// </summary>
    static Process Find(string game,long after) {
        foreach(string name in new[]{"ProjectZomboid64","ProjectZomboid32","java","javaw"}){Process found=null;
            foreach(var p in Process.GetProcessesByName(name)) try{
                // Native executables must sit directly in the game folder. Java processes are
                // accepted only when ReadJavaRole classifies them as Client.
                string expected=name.StartsWith("ProjectZomboid",StringComparison.Ordinal)?Path.Combine(Path.GetFullPath(game),name+".exe"):null;
                bool sameImage=expected!=null?string.Equals(Path.GetFullPath(p.MainModule.FileName),expected,StringComparison.OrdinalIgnoreCase):GameProcessGuard.ReadJavaRole(game,name,p.MainModule.FileName,p)==JavaProcessRole.Client;
                // Besides the image check, a match must still be running and must have started at
                // or after the request time.
                if(found==null && sameImage && !p.HasExited && p.StartTime.ToUniversalTime().Ticks>=after) found=p; else p.Dispose();
            }catch{p.Dispose();}
            if(found!=null)return found;
        }
        return null;
    }
    /// <summary>
    /// Return codes: 2 for an invalid or expired request or a bad game folder, 0 when another
    /// watcher holds the mutex or after a normal finish, 3 if no game appears within 120 s, and 1
    /// for any exception. The finally block deletes the request file on every path.
    /// </summary>
    public static int Watch(string data,string nonce) {
        string file=RequestFile(data,nonce);bool owns=false;Mutex mutex=null;
        try{
            var r=LauncherNativeState.Read<PlaytimeRequest>(file,()=>null);
            if(r==null || r.nonce!=nonce || r.created>DateTime.UtcNow.Ticks ||
               DateTime.UtcNow.Ticks-r.created>TimeSpan.FromSeconds(130).Ticks || !GameDiscovery.IsGameFolder(r.game))return 2;
            // The mutex name comes from a hash of the upper-cased full game path, so only one
            // watcher per install counts time within a session.
            mutex=new Mutex(false,@"Local\OrangePlaytime-"+DlssInstaller.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(r.game).ToUpperInvariant())));
            // An abandoned mutex means the previous owner died, but ownership is still granted to
            // this thread.
            try{owns=mutex.WaitOne(0);}catch(AbandonedMutexException){owns=true;}
            if(!owns)return 0;
            // Polls once a second for up to 120 s for a process that started after the request was
            // created.
            Process game=null;var watch=Stopwatch.StartNew();while(watch.Elapsed.TotalSeconds<120 && game==null){game=Find(r.game,r.created);if(game==null)Thread.Sleep(1000);}            if(game==null)return 3;
            using(game){
                // The first sample sets the baseline under the nonce as session id. The one-second
                // WaitForExit loop keeps gaps well inside the 15 s window, and the final sample
                // counts the last interval and clears running.
                Sample(data,nonce,DateTime.UtcNow,true);
                while(!game.WaitForExit(1000))Sample(data,nonce,DateTime.UtcNow,true);
                Sample(data,nonce,DateTime.UtcNow,false);
            }
            // Released before the backup so a new watcher for the same install can start while the
            // backup runs. Clearing owns stops the finally block from releasing it a second time.
            if(owns){mutex.ReleaseMutex();owns=false;}
            BackupAfterExit(data,r);
            return 0;
        }catch{return 1;}finally{if(owns)mutex.ReleaseMutex();if(mutex!=null)mutex.Dispose();try{LauncherMaintenance.NoReparse(file);if(File.Exists(file))File.Delete(file);}catch{}}
    }
}
/// <summary>
/// Serialized as the install manifest. Files maps each bare file name to its content hash.
/// </summary>
internal sealed class DeploymentRecord {
    public string Root,RuntimeMarker;public Dictionary<string,string> Files=new Dictionary<string,string>();
}
internal static class PortableDeployment {
    const string Manifest="orange-installation.json";
    const string Marker=".orange-installed-runtime";
    static JavaScriptSerializer Json=new JavaScriptSerializer();
    /// <summary>
    /// Rejects drive roots, very short paths, the user profile, the Windows folder and any folder
    /// holding the game executable. Example: with drive "C:", the path needs at least 5 characters,
    /// so "C:\ab" passes and "C:\a" does not.
    /// </summary>
    public static string ValidateRoot(string root) {
        string path=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);LauncherMaintenance.NoReparse(path);
        string drive=Path.GetPathRoot(path).TrimEnd(Path.DirectorySeparatorChar);
        if(path==drive || path.Length<drive.Length+3 || (!string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) && path.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),StringComparison.OrdinalIgnoreCase)) || path.Equals(Environment.GetFolderPath(Environment.SpecialFolder.Windows),StringComparison.OrdinalIgnoreCase) || File.Exists(Path.Combine(path,"ProjectZomboid64.exe"))) throw new Exception("请选择独立的工具文件夹，不能安装到盘符根目录、用户根目录、Windows 或游戏目录。");
        return path;
    }
    static string Target(string root,string name) {
        // Accepts only a bare file name, with no separators, colon, "." or "..".
        if(string.IsNullOrWhiteSpace(name) || Path.GetFileName(name)!=name || name.IndexOfAny(new[]{'/','\\',':'})>=0 || name=="." || name=="..") throw new Exception("安装清单文件名越界。");
        string path=Path.Combine(root,name);LauncherMaintenance.NoReparse(path);return path;
    }
    public static object Install(string root,Dictionary<string,byte[]> files) {
        root=ValidateRoot(root);
        // An existing non-empty folder is refused, so nothing already present can be overwritten.
        if(Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any()) throw new Exception("目标文件夹不为空。请选择新的独立目录；不会覆盖已有程序或个人文件。");
        if(files.Count==0 || !files.ContainsKey("橙子启动器.exe") || !files.ContainsKey("卸载橙子启动器.exe"))
            throw new Exception("安装资源不完整。");
        // All names and contents are validated before anything is created.
        foreach(var pair in files){Target(root,pair.Key);
            if(pair.Value==null || pair.Value.Length==0) throw new Exception("安装资源为空。");}
        // The random marker is stored both in the manifest and inside the runtime folder.
        // Uninstall deletes that folder only when the two match.
        Directory.CreateDirectory(root);var record=new DeploymentRecord(){Root=root,RuntimeMarker=Guid.NewGuid().ToString("N")};
        var done=new List<string>();
        try{
            foreach(var pair in files){
                string path=Target(root,pair.Key);
                File.WriteAllBytes(path,pair.Value);done.Add(path);
                record.Files[pair.Key]=DlssInstaller.Hash(pair.Value);
            }
            string runtime=Path.Combine(root,"OrangeLauncherRuntime");
            LauncherMaintenance.NoReparse(runtime);Directory.CreateDirectory(runtime);
            File.WriteAllText(Path.Combine(runtime,Marker),record.RuntimeMarker);
            // The manifest is written last, as UTF-8 without a BOM, after every file and the
            // marker exist.
            File.WriteAllText(Path.Combine(root,Manifest),Json.Serialize(record),new UTF8Encoding(false));
            return new{message="已安装到 "+root+"。直接打开橙子启动器.exe；卸载请运行卸载橙子启动器.exe。未写注册表。"};
        }catch{
            foreach(string path in done){
                // 安装失败时只回退首次安装已哈希确认过的公共清单文件，绝不删除
                // OrangeLauncherRuntime 或已存在的用户文件。
                if(File.Exists(path) && record.Files.ContainsKey(Path.GetFileName(path)) &&
                   DlssInstaller.HashFile(path)==record.Files[Path.GetFileName(path)])File.Delete(path);
            }
            // A bare throw rethrows the original exception with its stack after the rollback.
            throw;
        }
    }
    /// <summary>
    /// The manifest is capped at 64 KB and 16 entries. Root must equal the validated path exactly,
    /// as an ordinal string comparison.
    /// </summary>
    static DeploymentRecord Read(string root) {
        root=ValidateRoot(root);string manifest=Target(root,Manifest);
        if(!File.Exists(manifest) || new FileInfo(manifest).Length>65536)throw new Exception("找不到有效安装清单，拒绝删除任意目录。");
        var r=Json.Deserialize<DeploymentRecord>(File.ReadAllText(manifest));
        if(r==null || r.Root!=root || r.Files==null || r.Files.Count>16 || string.IsNullOrWhiteSpace(r.RuntimeMarker))throw new Exception("安装记录与当前目录不一致。");
        foreach(var pair in r.Files)Target(root,pair.Key);return r;
    }
    public static string Uninstall(string root,string runningExe=null) {
        root=ValidateRoot(root);string manifest=Target(root,Manifest);
        // A manifest containing a "schema" key is handed to CoreDeployment when the value is 2;
        // any other value throws. This probe reads manifests up to 1 MB.
        if(File.Exists(manifest) && new FileInfo(manifest).Length<=1048576){
            var raw=Json.DeserializeObject(File.ReadAllText(manifest)) as Dictionary<string,object>;
            if(raw!=null && raw.ContainsKey("schema")){
                if(Convert.ToInt32(raw["schema"])!=2)throw new InvalidDataException("Unknown installation schema.");
                return CoreDeployment.Uninstall(root,runningExe);
            }
        }
        var record=Read(root);var skipped=new List<string>();
        foreach(var pair in record.Files){
            string path=Target(root,pair.Key);
            if(File.Exists(path)){
                // Files whose hash no longer matches are kept and listed in the result.
                if(DlssInstaller.HashFile(path)!=pair.Value){skipped.Add(pair.Key+"（已修改）");continue;}
                // The running executable is left in place without being listed, so the manifest
                // can still be removed and DeleteSelfAfterExit can remove that file later.
                if(runningExe==null || !Path.GetFullPath(path).Equals(Path.GetFullPath(runningExe),StringComparison.OrdinalIgnoreCase)){
                    try{File.Delete(path);}catch{skipped.Add(pair.Key+"（文件占用）");continue;}
                }
            }
        }
        string runtime=Path.Combine(root,"OrangeLauncherRuntime"),marker=Path.Combine(runtime,Marker);
        LauncherMaintenance.NoReparse(runtime);LauncherMaintenance.NoReparse(marker);
        if(Directory.Exists(runtime) && File.Exists(marker) && File.ReadAllText(marker)==record.RuntimeMarker){
            // 完整遍历并复核运行时目录树后才删除；删除失败时保留运行缓存和安装清单。
            var files=new List<string>();var dirs=new List<string>();var queue=new Queue<string>();queue.Enqueue(runtime);
            // Breadth-first walk that collects every file and directory before anything is
            // deleted.
            while(queue.Count>0){var d=queue.Dequeue();LauncherMaintenance.NoReparse(d);dirs.Add(d);foreach(var f in Directory.GetFiles(d)){LauncherMaintenance.NoReparse(f);files.Add(f);}foreach(var sub in Directory.GetDirectories(d)){LauncherMaintenance.NoReparse(sub);queue.Enqueue(sub);}}
            // Directories are removed longest path first, so children go before parents; any
            // directory that is not empty is left.
            try{foreach(string f in files)File.Delete(f);foreach(string d in dirs.OrderByDescending(d=>d.Length))if(!Directory.EnumerateFileSystemEntries(d).Any())Directory.Delete(d);}
            catch{skipped.Add("运行缓存（占用，请关闭启动器后重试卸载）");}
        }
        // The manifest stays whenever something was skipped, so a later uninstall can read it
        // again.
        if(skipped.Count==0)File.Delete(Target(root,Manifest));
        return "卸载完成。未删除游戏、存档、工坊文件或个人设置。"+(skipped.Count==0?"":"\n保留："+string.Join("、",skipped));
    }
    /// <summary>
    /// Acts only for the uninstaller inside root. It starts a hidden PowerShell that waits for this
    /// process to exit, deletes the exe only if its hash still equals the one taken now, and then
    /// removes root if it is empty.
    /// </summary>
    public static void DeleteSelfAfterExit(string root,string exe) {
        root=ValidateRoot(root);exe=Path.GetFullPath(exe);
        if(exe!=Target(root,"卸载橙子启动器.exe"))return;
        // Single quotes are doubled because the paths are inserted into PowerShell single-quoted
        // literals.
        string safeExe=exe.Replace("'","''"),safeRoot=root.Replace("'","''"),hash=DlssInstaller.HashFile(exe);
        int parent=Process.GetCurrentProcess().Id;
        string script="$p=Get-Process -Id "+parent+" -ErrorAction SilentlyContinue; if($p){$p.WaitForExit()}; "+
            "$t='"+safeExe+"'; if((Test-Path -LiteralPath $t) -and (Get-FileHash -LiteralPath $t).Hash -eq '"+hash+"'){Remove-Item -LiteralPath $t -Force}; "+
            "$d='"+safeRoot+"'; if((Test-Path -LiteralPath $d) -and @(Get-ChildItem -LiteralPath $d -Force).Count -eq 0){Remove-Item -LiteralPath $d}";
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces.
        string encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe"),"-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand "+encoded){UseShellExecute=false,CreateNoWindow=true}).Dispose();
    }
    /// <summary>
    /// Copies an embedded resource of the Program assembly into a byte array and throws when the
    /// name is absent.
    /// </summary>
    public static byte[] Resource(string name) {
        using(var s=typeof(Program).Assembly.GetManifestResourceStream(name)){
            if(s==null)throw new Exception("安装资源缺失："+name);
            using(var m=new MemoryStream()){s.CopyTo(m);return m.ToArray();}
        }
    }
}
internal sealed class LegacyPresentationBridge {
    public const string Name="OrangeShootPresentation.jar";
    public const string ConfigName="OrangeShootPresentation.properties";
    public string LastBackup;
    public bool Enabled(Engine e) { return new PresentationBridge().Enabled(e); }
    public string Enable(Engine e,string source) { return Disable(e); }
    /// <summary>
    /// Retires the native bridge and copies its LastBackup so callers can read it from this
    /// wrapper.
    /// </summary>
    public string Disable(Engine e) { var native=new PresentationBridge();string r=native.Retire(e);LastBackup=native.LastBackup;return r; }
}
internal static class Program {
    public static bool PreviewMode;
    /// <summary>
    /// The order of checks matters. The lease worker runs before any runtime setup, and diagnostic
    /// flags are refused wherever they appear among the arguments.
    /// </summary>
    [STAThread] internal static int Main(string[] args) {
        if(args.Length==3 && args[0]=="--velopack-lease") {
            int parent;
            return int.TryParse(args[2],out parent)?ApplyLeaseWorker.Run(args[1],parent):2;
        }
        string[] diagnosticFlags={"--buddy-crash","--buddy-steam-crash",
            "--check-workshop","--subscribe-workshop","--verify-bundle","--verify-cache",
            "--prepare-dlss","--fetch-workshop","--self-test","--preview","--preview-help"};
        if(args.Any(arg=>diagnosticFlags.Contains(arg))) {
            // 生产 EXE 不包含诊断命令；这些命令只存在于单独的诊断构建中。
            Console.Error.WriteLine("Diagnostic commands require a diagnostic build.");
            return 2;
        }
        // Runs before every worker mode below, so they all share the initialized runtime.
        LauncherRuntime.Initialize();
        // Outgoing web requests in this process are limited to TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        if(args.Length==4 && args[0]=="--steam-service-worker")
            // 隔离子进程，不执行消息循环或任何启动步骤。
            return SteamLauncherServices.Worker(args[1],args[2],args[3]);
        // Argument order matches what Start hands to ManagedBackgroundWorker: the data folder,
        // then the nonce.
        if(args.Length==3 && args[0]=="--playtime-watch") return PlaytimeTracker.Watch(args[1],args[2]);
        if(args.Length==3 && args[0]=="--session-watch") return LaunchProfiles.Watch(args[1],args[2]);
        if(args.Length==4 && args[0]=="--launcher-workshop-snapshot") return LauncherWorkshopRebuild.RunSnapshot(args[1],args[2],args[3]);
        if(args.Length==4 && args[0]=="--launcher-workshop-rebuild"){
            // Same UTF-8, no-BOM, auto-flush console setup as the workshop worker below.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(),new UTF8Encoding(false)){AutoFlush=true});
            Console.SetError(new StreamWriter(Console.OpenStandardError(),new UTF8Encoding(false)){AutoFlush=true});
            return LauncherWorkshopRebuild.Run(args[1],args[2],args[3]);
        }
        if(args.Length>=3 && args[0]=="--workshop-worker") {
            // CLI 子进程不会等待父进程传送 stdout/stderr。显式按 UTF-8（不带
            // BOM）并自动 Flush，父进程才能避免 Windows pipe 缓冲阻塞和中文乱码。
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(),new UTF8Encoding(false)){AutoFlush=true});
            Console.SetError(new StreamWriter(Console.OpenStandardError(),new UTF8Encoding(false)){AutoFlush=true});
            // --force is recognised at any position after the first two arguments.
            return WorkshopWorker.Run(args[1],args[2],args.Contains("--force"));
        }
        // --native runs MainForm directly, skipping path bootstrap and the apply guard.
        if(args.Length==1 && args[0]=="--native"){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new MainForm());return 0;}
        DistributionPaths.Bootstrap(args);
        // The guard is held for the whole UI run and disposed when Run returns.
        using(NativeApplyGuard.Instance(DistributionPaths.InstallationRoot)) {
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
        return ModernBootstrap.Run(args);
        }
    }
}
internal static class Links {
    public const string Buddy="https://steamcommunity.com/sharedfiles/filedetails/?id=3619862853";
    public const string View="https://steamcommunity.com/sharedfiles/filedetails/?id=3809306528";
    public const string Models="https://steamcommunity.com/sharedfiles/filedetails/?id=3810302175";
    public const string Releases="https://github.com/zed-0xff/ZombieBuddy/releases/latest";
    /// <summary>
    /// The bundled notices path replaces the ThirdPartyNotices path. On Mono the target is passed
    /// quoted to OZL_URL_OPENER or xdg-open; elsewhere it goes to shell execute.
    /// </summary>
    public static void Open(string s) { if(string.Equals(s,Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ThirdPartyNotices"),StringComparison.OrdinalIgnoreCase))s=BundledAssets.NoticePath;Process.Start(Type.GetType("Mono.Runtime")!=null?new ProcessStartInfo(Environment.GetEnvironmentVariable("OZL_URL_OPENER")??"xdg-open","\""+s+"\""){UseShellExecute=false}:new ProcessStartInfo(s){UseShellExecute=true}); }
}
}
