using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using static SYRONEX.ForceTakeover;

namespace SYRONEX {
// Ordinary takeover of old Buddy launch arguments; ForceTakeover (ForceTakeover.cs) is its sibling.
static class BuddyTakeover {
    const string Changed="文件或 Steam 状态已变化，请重新扫描旧启动参数。";
    static readonly string[] Names=new string[]{"ProjectZomboid64.json","ProjectZomboid32.json","ProjectZomboid64.bat","ProjectZomboid32.bat"};
    /// <summary>
    /// throwOnInvalid is true, so decoding bytes that are not valid UTF-8 throws instead of
    /// substituting characters.
    /// </summary>
    static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
    /// <summary>
    /// The data folder is checked with NoReparse before the path is built. This file existing is
    /// what every other method treats as an unfinished takeover.
    /// </summary>
    internal static string PendingForForce(Engine e){LauncherMaintenance.NoReparse(e.Data);return Path.Combine(Path.GetFullPath(e.Data),"buddy-takeover","pending.json");}
    internal static bool Pending(Engine e){return File.Exists(PendingForForce(e));}
    internal static void Guard(Engine e){if(Pending(e))throw new InvalidOperationException("旧 Buddy 启动参数接管尚未恢复，请先在维护页完成恢复。");}
    static string Folder(Engine e){return Path.GetDirectoryName(PendingForForce(e));}
    static string Last(Engine e){return Path.Combine(Folder(e),"last.json");}
    static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=8388608,RecursionLimit=64};}
    /// <summary>
    /// In test mode the disabled environment is used; it never yields a known Steam identity, so
    /// Steam is never touched.
    /// </summary>
    static BuddyTakeoverEnvironment Env(Engine e,BuddyTakeoverEnvironment env){return env ?? (e.TestMode?(BuddyTakeoverEnvironment)new DisabledBuddyTakeoverEnvironment():new NativeBuddyTakeoverEnvironment(e));}
    static bool Known(BuddySteamIdentity id){
        // A usable identity needs a known account, a positive pid and start time, and an
        // executable that is exactly steam.exe under the options root.
        if(id==null || id.Options==null || !id.Options.KnownIdentity || id.Pid<=0 || id.Birth<=0 || !Same(id.Executable,Path.Combine(id.Options.Root,"steam.exe")))return false;
        LauncherMaintenance.NoReparse(id.Executable);
        return File.Exists(id.Executable);
    }
    /// <summary>
    /// The scoped stamp, pid, start time and executable enter the plan stamp, so a restarted Steam
    /// or another account changes it.
    /// </summary>
    static string IdentityStamp(BuddySteamIdentity id){return id==null?"unknown":id.Options.ScopedStamp+"|"+id.Pid+"|"+id.Birth+"|"+Full(id.Executable).ToUpperInvariant();}
    static void Ready(Engine e,BuddyTakeoverEnvironment env){
        foreach(string path in new[]{e.Game,e.User,e.Data,e.Config,PendingForForce(e),Last(e)})LauncherMaintenance.NoReparse(path);
        if(!File.Exists(e.Config))throw new IOException("游戏启动配置不存在。");
        if(env.GameRunning(e.Game))throw new IOException("请先完全退出游戏，再接管旧启动参数。");
    }
    static Mutex Lease(Engine e){
        // The mutex name is keyed on the hash of the upper-cased user path, so concurrent tasks on
        // one user folder exclude each other within the session. WaitOne(0) never blocks, and an
        // abandoned mutex counts as acquired.
        Mutex mutex=new Mutex(false,"Local\\OrangeLaunch-"+Hash(Utf8.GetBytes(Full(e.User).ToUpperInvariant())));bool owned=false;
        try{try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}if(!owned)throw new IOException("另一个配置任务正在处理，请稍后重试。");return mutex;}catch{mutex.Dispose();throw;}
    }
    static Plan Scan(Engine e,BuddyTakeoverEnvironment env){
        Ready(e,env);if(Pending(e))throw new IOException("上次接管尚未恢复，请先检查恢复状态。");
        Plan plan=new Plan();
        foreach(string name in Names){
            // Files is filled for every name, even when Read returns null, so the stamp always
            // covers all four names.
            string path=Path.Combine(e.Game,name);byte[] bytes=Read(path,2097152);plan.Files[name]=bytes;
            if(bytes==null)continue;
            Encoding encoding;byte[] bom;string text=Text(bytes,out encoding,out bom);
            BuddyCleanupResult clean=name.EndsWith(".json",StringComparison.Ordinal)?BuddyLaunchArguments.CleanJson(text):BuddyLaunchArguments.CleanBat(text);
            if(!clean.Safe){plan.Unresolved.Add(name+" 的 Buddy 参数不明确，已保留原文件，需人工检查。");continue;}
            if(!clean.Changed)continue;
            // The rewritten text keeps the file's original BOM and encoding.
            plan.Slots.Add(new Slot{Name=name,Path=path,Before=bytes,After=bom.Concat(encoding.GetBytes(clean.Text)).ToArray()});
            plan.Locations.Add(name+" · 移除 "+clean.RemovedCount+" 项旧 Buddy 参数");
        }
        BuddySteamIdentity id=env.Capture();
        if(Known(id) && id.Options.State==SteamLaunchOptionsState.Ready){
            plan.Identity=id;SteamLaunchOptionsSnapshot options=id.Options;
            if(options.HasField){
                BuddyCleanupResult clean=BuddyLaunchArguments.CleanCommandLine(options.LaunchOptions);
                if(!clean.Safe)plan.Unresolved.Add("当前 Steam 启动选项的 Buddy 参数不明确，已保留，需人工检查。");
                else if(clean.Changed){
                    plan.Slots.Add(new Slot{Name="steam",Path=options.ConfigPath,Before=options.RawBytes,After=SteamLaunchOptions.Replace(options,clean.Text),From=options.LaunchOptions,To=clean.Text});
                    plan.Locations.Add("当前 Steam 账号 · App108600 启动选项 · 移除 "+clean.RemovedCount+" 项旧 Buddy 参数");
                }
            }
        }else if(Known(id))plan.Unresolved.Add("当前 Steam 启动配置无法安全解析，Steam 启动选项未检查。");
        List<string> parts=new List<string>{Full(e.Game).ToUpperInvariant(),Full(e.User).ToUpperInvariant(),IdentityStamp(plan.Identity)};
        parts.AddRange(plan.Files.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Key+"="+Hash(p.Value)));
        parts.AddRange(plan.Unresolved);
        // Apply rescans and compares this stamp, so only the state the user previewed gets
        // written. The stamp covers paths, Steam identity, file hashes in ordinal name order, and
        // unresolved notes.
        plan.Stamp=Hash(Utf8.GetBytes(string.Join("\n",parts)));
        return plan;
    }
    internal static BuddyTakeoverPreview Preview(Engine e,BuddyTakeoverEnvironment env=null){
        env=Env(e,env);BuddyTakeoverPreview result=new BuddyTakeoverPreview{stamp="",message="",locations=new string[0]};
        try{
            Plan plan=Scan(e,env);
            result.supported=result.hasConflicts=plan.Slots.Count>0;result.requiresSteamExit=plan.Slots.Any(s=>s.Name=="steam");
            result.stamp=plan.Stamp;result.locations=plan.Locations.Concat(plan.Unresolved).ToArray();
            result.message=(plan.Slots.Count>0?"发现已识别的旧 Buddy 启动参数；接管只移除这些参数，保留其他参数与未知参数。":"未发现需接管的旧 Buddy 启动参数。")
                +(plan.Identity==null?" 未能核实当前 Steam 账号，Steam 启动选项未检查。":"")+(plan.Unresolved.Count>0?" 部分位置需人工检查。":"");
        }catch(Exception ex){result.message=ex is IOException?ex.Message:"无法核实旧启动参数，请刷新检查。";}
        return result;
    }
    static string Transaction(Engine e,Record r){return Path.Combine(Folder(e),r.id);}
    static string Backup(Engine e,Record r,int index,bool after){return Path.Combine(Transaction(e,r),index+(after?".after":".before"));}
    static void Save(Engine e,Record r,string stage){r.stage=stage;Durable(PendingForForce(e),Utf8.GetBytes(Json().Serialize(r)));}
    /// <summary>
    /// The receipt is written before the source record is deleted, so a record always exists on
    /// disk. last.json is kept only for completed takeovers, which makes them recoverable later.
    /// </summary>
    static void Close(Engine e,Record r,string source,string stage,bool keep){
        r.stage=stage;byte[] bytes=Utf8.GetBytes(Json().Serialize(r));
        Durable(Path.Combine(Transaction(e,r),"receipt.json"),bytes);
        if(keep)Durable(Last(e),bytes);
        File.Delete(source);
    }
    static string PathFor(Engine e,Record r,Entry entry){
        if(Names.Contains(entry.name))return Path.Combine(e.Game,entry.name);
        // Steam's target is rebuilt from the recorded root and account, and only when the recorded
        // executable is steam.exe under that root. Any other name is rejected.
        if(entry.name=="steam" && r.account!=0 && Same(r.exe,Path.Combine(r.root,"steam.exe")))return Path.Combine(r.root,"userdata",r.account.ToString(CultureInfo.InvariantCulture),"config","localconfig.vdf");
        throw new IOException("接管恢复目标无效。");
    }
    static Record Prepare(Engine e,Plan plan){
        Private(Folder(e));BuddySteamIdentity id=plan.Identity;Slot steam=plan.Slots.FirstOrDefault(s=>s.Name=="steam");
        Record r=new Record{id=Guid.NewGuid().ToString("N"),game=Full(e.Game),user=Full(e.User),data=Full(e.Data),from=steam==null?null:steam.From,to=steam==null?null:steam.To};
        if(id!=null){r.root=id.Options.Root;r.account=id.Options.Account;r.pid=id.Pid;r.birth=id.Birth;r.exe=id.Executable;}
        Private(Transaction(e,r));
        // Before and after copies of every slot are written durably ahead of the pending record,
        // so a saved record never refers to backups that are missing.
        for(int i=0;i<plan.Slots.Count;i++){Slot slot=plan.Slots[i];Durable(Backup(e,r,i,false),slot.Before);Durable(Backup(e,r,i,true),slot.After);r.entries.Add(new Entry{name=slot.Name,before=Hash(slot.Before),after=Hash(slot.After)});}
        Save(e,r,"prepared");return r;
    }
    static Record Load(Engine e,byte[] bytes){
        Record r=Json().Deserialize<Record>(Utf8.GetString(bytes));
        // A record loads only if it has version 1, a 32-hex id, and the current game, user and
        // data paths. It may hold at most five uniquely named entries (four files plus steam), and
        // a steam entry needs both from and to.
        if(r==null || r.version!=1 || !Regex.IsMatch(r.id??"","^[a-f0-9]{32}$") || !Same(r.game,e.Game) || !Same(r.user,e.User) || !Same(r.data,e.Data) || r.entries==null || r.entries.Count>5 || r.entries.Select(v=>v.name).Distinct().Count()!=r.entries.Count || (r.entries.Any(v=>v.name=="steam") && (r.from==null || r.to==null)))throw new IOException("接管恢复记录无法核实。");
        // Each backup must still hash to its recorded value, or recovery refuses to use it.
        for(int i=0;i<r.entries.Count;i++){PathFor(e,r,r.entries[i]);if(Hash(Read(Backup(e,r,i,false)))!=r.entries[i].before || Hash(Read(Backup(e,r,i,true)))!=r.entries[i].after)throw new IOException("接管私人备份无法核实。");}
        return r;
    }
    /// <summary>
    /// An unfinished takeover takes precedence over the last completed one.
    /// </summary>
    static string Source(Engine e){return Pending(e)?PendingForForce(e):File.Exists(Last(e))?Last(e):null;}
    static void Exit(BuddyTakeoverEnvironment env,BuddySteamIdentity id,CancellationToken cancel,ref bool requested){
        cancel.ThrowIfCancellationRequested();
        // Steam is shut down only if the captured process is still running unchanged. requested is
        // set before waiting, so callers reopen Steam even when the wait fails.
        if(env.Inspect(id)!=BuddySteamState.Unchanged)throw new IOException(Changed);
        env.Shutdown(id);requested=true;
        ForceTakeover.AwaitExit(env,id,cancel,Changed);
    }
    static void Reopen(BuddyTakeoverEnvironment env,BuddySteamIdentity id,BuddyTakeoverResult result,string done){
        // A failed reopen downgrades a successful status to partial and never throws.
        bool reopened=false;try{reopened=env.Reopen(id);}catch{}
        if(!reopened){if(result.status==done)result.status="partial";result.message+=" 请手动重新打开 Steam。";}
        else result.message+=" 已请求重新打开 Steam。";
    }
    /// <summary>
    /// Entries are walked in reverse write order, and only attempted ones. A target already at its
    /// before state is skipped; any other state than after is left as is and counts as a conflict.
    /// A conflict keeps pending.json, now at stage recoveryConflict.
    /// </summary>
    static bool Rollback(Engine e,BuddyTakeoverEnvironment env,Record r,BuddySteamIdentity id){
        bool restored=true;
        for(int i=r.entries.Count-1;i>=0;i--){
            Entry entry=r.entries[i];if(!entry.attempted)continue;
            try{
                if(entry.name=="steam" && (id==null || env.Inspect(id)!=BuddySteamState.Exited))throw new IOException();
                string path=PathFor(e,r,entry);string current=Hash(Read(path));
                if(current==entry.before)continue;
                if(current!=entry.after)throw new IOException();
                ReplaceForTakeover(env,path,Read(Backup(e,r,i,true)),Read(Backup(e,r,i,false)),r.id);
            }catch{restored=false;}
        }
        if(restored)Close(e,r,PendingForForce(e),"rolledBack",false);else Save(e,r,"recoveryConflict");
        return restored;
    }
    internal static BuddyTakeoverResult Apply(Engine e,string stamp,bool confirmed,bool steamExitConfirmed,Action<int,string> progress,CancellationToken token,BuddyTakeoverEnvironment env=null){
        env=Env(e,env);BuddyTakeoverResult result=new BuddyTakeoverResult{status="failed",message=""};
        if(!confirmed || token.IsCancellationRequested){result.status="cancelled";result.message="已取消，未修改任何文件。";return result;}
        Mutex lease=null;Plan plan=null;Record r=null;bool exitRequested=false;
        try{
            lease=Lease(e);plan=Scan(e,env);
            if(plan.Stamp!=stamp)throw new IOException("扫描结果已变化，请重新扫描旧启动参数后确认。");
            result.steamVerified=plan.Identity!=null;result.cleanupCompleted=plan.Unresolved.Count==0;
            if(plan.Slots.Count==0){result.status="unchanged";result.message="未发现需接管的旧 Buddy 启动参数。";return result;}
            Slot steam=plan.Slots.FirstOrDefault(s=>s.Name=="steam");
            // This returns before Prepare, so no record or backup is written without Steam
            // confirmation.
            if(steam!=null && !steamExitConfirmed){result.status="confirmationRequired";result.message="修改 Steam 启动选项前需确认正常退出并重新打开 Steam。";return result;}
            r=Prepare(e,plan);
            if(steam!=null){
                // The record is saved before Steam is asked to exit, so an interruption from here
                // on leaves a recoverable pending record.
                Save(e,r,"exiting");Exit(env,plan.Identity,token,ref exitRequested);
                SteamLaunchOptionsSnapshot latest=SteamLaunchOptions.Read(plan.Identity.Options.Root,plan.Identity.Options.Account);
                if(latest.State!=SteamLaunchOptionsState.Ready || latest.ScopedStamp!=plan.Identity.Options.ScopedStamp)throw new IOException(Changed);
                // localconfig.vdf is read again after Steam exits, because Steam may rewrite it
                // then. Before and after are rebuilt from that content, on condition that its
                // scoped stamp is unchanged.
                int index=plan.Slots.IndexOf(steam);steam.Before=latest.RawBytes;steam.After=SteamLaunchOptions.Replace(latest,steam.To);
                Durable(Backup(e,r,index,false),steam.Before);Durable(Backup(e,r,index,true),steam.After);
                r.entries[index].before=Hash(steam.Before);r.entries[index].after=Hash(steam.After);Save(e,r,"preparedAfterExit");
            }
            for(int i=0;i<plan.Slots.Count;i++){
                token.ThrowIfCancellationRequested();Slot slot=plan.Slots[i];
                if(slot.Name=="steam" && env.Inspect(plan.Identity)!=BuddySteamState.Exited)throw new IOException(Changed);
                if(Hash(Read(slot.Path))!=Hash(slot.Before))throw new IOException(Changed);
                // attempted is persisted before the write, so rollback and recovery also check a
                // write that was interrupted halfway.
                r.entries[i].attempted=true;Save(e,r,"writing");
                ReplaceForTakeover(env,slot.Path,slot.Before,slot.After,r.id);
                // With 3 slots, progress reports 33, 66, then 100.
                if(progress!=null)progress((i+1)*100/plan.Slots.Count,"正在移除已识别的旧 Buddy 参数");
            }
            foreach(Slot slot in plan.Slots)if(Hash(Read(slot.Path))!=Hash(slot.After))throw new IOException(Changed);
            // Clearing r stops the catch block from rolling back a takeover that has already
            // completed.
            Close(e,r,PendingForForce(e),"completed",true);r=null;
            result.status="completed";
            result.message=(result.steamVerified?"已移除已识别的旧 Buddy 参数，其他参数保留。":"游戏文件中已识别的旧 Buddy 参数已移除；未能核实 Steam 账号，Steam 启动选项未处理。")+(result.cleanupCompleted?"":" 部分位置需人工检查。");
        }catch(Exception ex){
            result.status=ex is OperationCanceledException?"cancelled":"failed";
            result.message=ex is IOException?ex.Message:ex is OperationCanceledException?"接管已取消。":"接管未完成，请刷新检查。";
            if(r!=null){
                bool restored=false;
                try{restored=Rollback(e,env,r,plan.Identity);}catch{}
                if(!restored){result.status="recoveryRequired";result.message="接管中断，已有外部修改时不会覆盖；请检查接管恢复。";}
            }
            result.cleanupCompleted=false;result.steamVerified=false;
        }finally{
            // Steam is reopened whenever a shutdown was requested, on success and on failure
            // alike.
            if(exitRequested)Reopen(env,plan.Identity,result,"completed");
            result.recoveryPending=Pending(e);
            if(lease!=null){lease.ReleaseMutex();lease.Dispose();}
        }
        return result;
    }
    static string Label(Entry entry){return entry.name=="steam"?"当前 Steam 账号 · App108600 启动选项":entry.name;}
    static BuddyRecoveryState State(Engine e,BuddyTakeoverEnvironment env){
        BuddyRecoveryState result=new BuddyRecoveryState{stamp="",message="没有待恢复的接管记录。",locations=new string[0]};
        try{
            string source=Source(e);if(source==null)return result;
            result.pending=true;result.message="存在接管恢复记录，但无法核实，已保留原文件与备份。";
            byte[] bytes=Read(source,8388608);Record r=Load(e,bytes);
            // Only entries that were attempted can need restoring.
            Entry[] entries=r.entries.Where(v=>v.attempted).ToArray();
            result.locations=entries.Select(Label).ToArray();result.requiresSteamExit=entries.Any(v=>v.name=="steam");
            result.message=source==Last(e)?"可恢复上次接管的改动；只恢复仍与接管结果一致的位置。":"存在未完成的接管；确认后只恢复本轮仍匹配的改动。";
            List<string> parts=new List<string>{Hash(bytes)};
            foreach(Entry entry in entries){
                if(entry.name=="steam"){
                    SteamLaunchOptionsSnapshot options=SteamLaunchOptions.Read(r.root,r.account);
                    // Steam is compared by launch-option text, not file hash, because other
                    // settings in localconfig.vdf may change legitimately.
                    if(!options.HasField || (options.LaunchOptions!=r.from && options.LaunchOptions!=r.to)){result.message="Steam 启动选项已有其他修改，未覆盖；请人工检查。";return result;}
                    // With no environment (RecoveryStatus) the account check is skipped, and only
                    // the file state is reported.
                    if(env!=null){BuddySteamIdentity id=env.Capture();if(!Known(id) || id.Options.Account!=r.account || !Same(id.Options.Root,r.root)){result.message="请打开并登录接管时的 Steam 账号，再刷新恢复状态。";return result;}}
                    parts.Add(options.ScopedStamp);continue;
                }
                string current=Hash(Read(PathFor(e,r,entry)));
                if(current!=entry.before && current!=entry.after){result.message=entry.name+" 已有其他修改，未覆盖；请人工检查。";return result;}
                parts.Add(entry.name+"="+current);
            }
            // The stamp binds the record bytes to the current state of each target. Recover
            // recomputes it and refuses if anything has moved.
            result.supported=true;result.stamp=Hash(Utf8.GetBytes(string.Join("\n",parts)));
        }catch{}
        return result;
    }
    internal static BuddyRecoveryState Recovery(Engine e,BuddyTakeoverEnvironment env=null){return State(e,Env(e,env));}
    internal static BuddyRecoveryState RecoveryStatus(Engine e){return State(e,null);}
    internal static BuddyTakeoverResult Recover(Engine e,string stamp,bool confirmed,bool steamExitConfirmed,Action<int,string> progress,CancellationToken token,BuddyTakeoverEnvironment env=null){
        env=Env(e,env);BuddyTakeoverResult result=new BuddyTakeoverResult{status="failed",message=""};
        if(!confirmed || token.IsCancellationRequested){result.status="cancelled";result.message="已取消，未开始恢复。";return result;}
        Mutex lease=null;BuddySteamIdentity id=null;bool exitRequested=false,writing=false;
        try{
            lease=Lease(e);Ready(e,env);
            BuddyRecoveryState current=State(e,env);
            if(!current.pending){result.status="unchanged";result.message=current.message;return result;}
            if(!current.supported || current.stamp!=stamp)throw new IOException("恢复预览已变化，未覆盖文件。");
            if(current.requiresSteamExit && !steamExitConfirmed){result.status="confirmationRequired";result.message="恢复 Steam 启动选项前需确认正常退出并重新打开 Steam。";return result;}
            string source=Source(e);Record r=Load(e,Read(source,8388608));
            if(current.requiresSteamExit){id=env.Capture();if(!Known(id) || id.Options.Account!=r.account || !Same(id.Options.Root,r.root))throw new IOException(Changed);Exit(env,id,token,ref exitRequested);}
            // From here on, a failure reports recoveryRequired, because files may already have
            // been rewritten.
            writing=true;bool restored=true;
            for(int i=r.entries.Count-1;i>=0;i--){
                token.ThrowIfCancellationRequested();Entry entry=r.entries[i];if(!entry.attempted)continue;
                try{
                    string path=PathFor(e,r,entry);
                    if(entry.name=="steam"){
                        if(env.Inspect(id)!=BuddySteamState.Exited)throw new IOException();
                        SteamLaunchOptionsSnapshot latest=SteamLaunchOptions.Read(r.root,r.account);
                        if(!latest.HasField)throw new IOException();
                        if(latest.LaunchOptions==r.from)continue;
                        if(latest.LaunchOptions!=r.to)throw new IOException();
                        // The replacement is built from the latest file with only the launch
                        // options set back to from. Other settings written since the takeover are
                        // kept.
                        ReplaceForTakeover(env,path,latest.RawBytes,SteamLaunchOptions.Replace(latest,r.from),r.id);continue;
                    }
                    string hash=Hash(Read(path));
                    if(hash==entry.before)continue;
                    if(hash!=entry.after)throw new IOException();
                    ReplaceForTakeover(env,path,Read(Backup(e,r,i,true)),Read(Backup(e,r,i,false)),r.id);
                }catch(IOException){restored=false;}
                if(progress!=null)progress((r.entries.Count-i)*100/r.entries.Count,"正在恢复本轮接管改动");
            }
            if(!restored)throw new IOException("部分恢复目标已有其他修改，已保留原文件与备份。");
            // Closing deletes whichever record was the source, pending.json or last.json, so the
            // same takeover cannot be recovered twice.
            Close(e,r,source,"recovered",false);
            result.status="recovered";result.message="已恢复本轮接管移除的旧 Buddy 参数。";result.steamVerified=current.requiresSteamExit;
        }catch(Exception ex){
            result.status=ex is OperationCanceledException?"cancelled":writing?"recoveryRequired":"failed";
            result.message=ex is IOException?ex.Message:ex is OperationCanceledException?"恢复已取消。":"接管恢复未完成，备份已保留。";
        }finally{
            if(exitRequested)Reopen(env,id,result,"recovered");
            result.recoveryPending=Pending(e);
            if(lease!=null){lease.ReleaseMutex();lease.Dispose();}
        }
        return result;
    }
    internal static byte[] ReadForForce(Engine e,BuddySteamIdentity id){
        byte[] bytes=Read(PendingForForce(e),8388608);if(bytes==null)throw new IOException("普通接管记录已变化。");
        Record r=Load(e,bytes);
        // An account of 0 means the record has no Steam entry, so any identity is accepted.
        if(r.account!=0 && (id==null || id.Options==null || id.Options.Account!=r.account || !Same(id.Options.Root,r.root)))throw new IOException("普通接管记录与当前 Steam 账号不一致。");
        return bytes;
    }
    /// <summary>
    /// This is a compare-and-swap. The file must hash to expected before the temp file is written,
    /// again just before File.Replace, and to replacement afterwards. The temp name carries the
    /// transaction id and is removed in every case.
    /// </summary>
    internal static void ReplaceForTakeover(BuddyTakeoverEnvironment env,string path,byte[] expected,byte[] replacement,string owner){
        if(expected==null || replacement==null || !Regex.IsMatch(owner??"","^[a-f0-9]{32}$"))throw new IOException("接管写入参数无效。");
        if(Hash(Read(path))!=Hash(expected))throw new IOException(Changed);
        string temp=path+"."+owner+".tmp";LauncherMaintenance.NoReparse(temp);
        try{
            using(FileStream stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(replacement,0,replacement.Length);stream.Flush(true);}
            if(Hash(Read(path))!=Hash(expected))throw new IOException(Changed);
            File.Replace(temp,path,null);
        }finally{if(File.Exists(temp))File.Delete(temp);}
        if(Hash(Read(path))!=Hash(replacement))throw new IOException(Changed);
    }
    internal static bool RetireOwned(string current,string archived,byte[] expected){
        LauncherMaintenance.NoReparse(current);LauncherMaintenance.NoReparse(archived);
        // Returns false instead of throwing when the archive already exists or the current file
        // differs from expected.
        if(expected==null || File.Exists(archived) || Hash(Read(current))!=Hash(expected))return false;
        File.Move(current,archived);return true;
    }
    internal static void MoveAbsent(string from,string to){
        LauncherMaintenance.NoReparse(from);LauncherMaintenance.NoReparse(to);
        if(File.Exists(to) || Directory.Exists(to))throw new IOException("目标已存在，未覆盖。");
        File.Move(from,to);
    }
    internal sealed class Entry{public string name,before,after;public bool attempted;}
    /// <summary>
    /// Fields are public because JavaScriptSerializer round-trips them; version defaults to 1,
    /// which Load requires.
    /// </summary>
    internal sealed class Record{public string id,game,user,data,root,exe,stage,from,to;public uint account;public int pid;public long birth;public int version=1;public List<Entry> entries=new List<Entry>();}
    sealed class Slot{internal string Name,Path,From,To;internal byte[] Before,After;}
    sealed class Plan{internal BuddySteamIdentity Identity;internal string Stamp;internal readonly List<Slot> Slots=new List<Slot>();internal readonly Dictionary<string,byte[]> Files=new Dictionary<string,byte[]>(StringComparer.Ordinal);internal readonly List<string> Locations=new List<string>();internal readonly List<string> Unresolved=new List<string>();}
}
sealed class BuddyTakeoverPreview {public bool supported,hasConflicts,requiresSteamExit;public string stamp,message;public string[] locations;}
sealed class BuddyTakeoverResult {public string status,message;public bool cleanupCompleted,steamVerified,recoveryPending;}
sealed class BuddyRecoveryState {public bool pending,supported,requiresSteamExit;public string stamp,message;public string[] locations;}
sealed class BuddySteamIdentity {
    public BuddySteamIdentity(SteamLaunchOptionsSnapshot options,int pid,long birth,string executable){Options=options;Pid=pid;Birth=birth;Executable=executable;}
    public SteamLaunchOptionsSnapshot Options{get;private set;}
    public int Pid{get;private set;}
    public long Birth{get;private set;}
    public string Executable{get;private set;}
    public bool Native{get;set;}
}
abstract class BuddyTakeoverEnvironment {
    internal abstract bool GameRunning(string game);
    internal abstract BuddySteamIdentity Capture();
    internal abstract BuddySteamState Inspect(BuddySteamIdentity id);
    internal abstract void Shutdown(BuddySteamIdentity id);
    internal abstract long Milliseconds{get;}
    internal abstract void Wait(int ms);
    internal abstract bool RetireOwned(string current,string archived,byte[] expected);
    internal abstract void MoveAbsent(string from,string to);
    internal abstract bool Reopen(BuddySteamIdentity id);
}
sealed class NativeBuddyTakeoverEnvironment : BuddyTakeoverEnvironment {
    readonly Engine engine;readonly Stopwatch clock=Stopwatch.StartNew();
    internal NativeBuddyTakeoverEnvironment(Engine e){engine=e;}
    internal override bool GameRunning(string game){return GameProcessGuard.IsRunning(game,engine.ProcessInventory);}
    internal override BuddySteamIdentity Capture(){return SteamLaunchOptions.NativeCurrent(engine);}
    internal override BuddySteamState Inspect(BuddySteamIdentity id){
        if(id==null || id.Pid<=0 || string.IsNullOrEmpty(id.Executable))return BuddySteamState.Changed;
        // Unchanged requires the same pid still alive, the same start time (kernel birth under
        // Mono, UTC start ticks otherwise) and the same executable. ArgumentException (no such
        // pid) and InvalidOperationException (already exited) fall through to the name scan below.
        try{using(Process p=Process.GetProcessById(id.Pid)){if(!p.HasExited && (Type.GetType("Mono.Runtime")!=null?SteamNativeEvidence.KernelBirth(p.Id):p.StartTime.ToUniversalTime().Ticks)==id.Birth && ForceTakeover.Same(p.MainModule.FileName,id.Executable))return BuddySteamState.Unchanged;}}
        catch(ArgumentException){}catch(InvalidOperationException){}catch{return BuddySteamState.Changed;}
        Process[] all=Process.GetProcessesByName("steam");
        // Any steam process from the same executable, or one that cannot be inspected, counts as
        // Changed rather than Exited.
        try{foreach(Process p in all){try{if(ForceTakeover.Same(p.MainModule.FileName,id.Executable))return BuddySteamState.Changed;}catch{return BuddySteamState.Changed;}}}
        finally{foreach(Process p in all)p.Dispose();}
        return BuddySteamState.Exited;
    }
    /// <summary>
    /// Steam is asked to close itself through -shutdown; the process is not killed.
    /// </summary>
    internal override void Shutdown(BuddySteamIdentity id){using(Process.Start(new ProcessStartInfo(id.Executable,"-shutdown"){UseShellExecute=false})){}}
    internal override long Milliseconds{get{return clock.ElapsedMilliseconds;}}
    internal override void Wait(int ms){Thread.Sleep(ms);}
    internal override bool RetireOwned(string current,string archived,byte[] expected){return BuddyTakeover.RetireOwned(current,archived,expected);}
    internal override void MoveAbsent(string from,string to){BuddyTakeover.MoveAbsent(from,to);}
    internal override bool Reopen(BuddySteamIdentity id){using(Process p=Process.Start(new ProcessStartInfo(id.Executable){UseShellExecute=false}))return p!=null;}
}
sealed class DisabledBuddyTakeoverEnvironment : BuddyTakeoverEnvironment {
    readonly Stopwatch clock=Stopwatch.StartNew();
    internal override bool GameRunning(string game){return false;}
    /// <summary>
    /// An UnknownIdentity snapshot with pid 0 never passes Known, so test mode never plans a Steam
    /// change.
    /// </summary>
    internal override BuddySteamIdentity Capture(){return new BuddySteamIdentity(new SteamLaunchOptionsSnapshot(null,0,null,SteamLaunchOptionsState.UnknownIdentity),0,0,null);}
    internal override BuddySteamState Inspect(BuddySteamIdentity id){return BuddySteamState.Changed;}
    internal override void Shutdown(BuddySteamIdentity id){throw new InvalidOperationException("测试模式不会退出 Steam。");}
    internal override long Milliseconds{get{return clock.ElapsedMilliseconds;}}
    internal override void Wait(int ms){Thread.Sleep(ms);}
    internal override bool RetireOwned(string current,string archived,byte[] expected){return BuddyTakeover.RetireOwned(current,archived,expected);}
    internal override void MoveAbsent(string from,string to){BuddyTakeover.MoveAbsent(from,to);}
    internal override bool Reopen(BuddySteamIdentity id){return false;}
}
}
