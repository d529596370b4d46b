/*
 * Previews and applies a forced takeover for one game folder and user folder. It clears the
 * current Steam account's launch options for the game, strips Java agent arguments from the game's
 * launch JSON and BAT files, removes managed ids from the default mod list, and blocks unmanaged
 * Java declarations through JavaComponents. Scan builds a Plan and a stamp that hashes every
 * input, and Apply rescans and requires the caller's stamp to match before doing anything. Apply
 * then writes before/after backups and a pending.json record, shuts Steam down, writes each slot
 * and blocks Java, saving the record's stage before each risky step. A failed run is rolled back
 * where targets still hold what was written, and otherwise pending.json remains for Recovery and
 * Recover; a busy flag and a per-user named mutex let only one operation run at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX {
/// <summary>
/// Dispose holds no resources; it only sets a flag that Ready checks, so later operations throw
/// ObjectDisposedException.
/// </summary>
internal sealed class ForceTakeover : IDisposable {
    /// <summary>
    /// Shared message for any case where files or the Steam identity no longer match what was
    /// previewed.
    /// </summary>
    const string Changed = "文件或 Steam 身份已变化，请重新预览强制接管。";
    /// <summary>
    /// The four launch files inspected in the game folder; Plan.Files is keyed by these names plus
    /// "mods".
    /// </summary>
    static readonly string[] Names = new string[]{"ProjectZomboid64.json","ProjectZomboid32.json","ProjectZomboid64.bat","ProjectZomboid32.bat"};
    /// <summary>
    /// No BOM is emitted and invalid byte sequences throw, so a malformed UTF-8 file fails rather
    /// than being rewritten with substitution characters.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    readonly Engine engine;readonly BuddyTakeoverEnvironment env;readonly Action<int,string> progress;readonly string folder,pending;
    /// <summary>
    /// busy is a 0/1 flag flipped with Interlocked; handledStamp lets a repeated Apply with an
    /// already applied stamp return "unchanged" instead of running again.
    /// </summary>
    int busy;bool disposed;string handledStamp;
    public void Dispose(){disposed=true;}
    /// <summary>
    /// A fresh serializer per call, limited to 8 MiB of JSON and nesting depth 64.
    /// </summary>
    JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=8388608,RecursionLimit=64};}
    /// <summary>
    /// Trailing separators are trimmed so "C:\Game\" and "C:\Game" normalize to the same string.
    /// </summary>
    internal static string Full(string path){return Path.GetFullPath(path).TrimEnd('\\','/');}
    /// <summary>
    /// Null or empty on either side gives false; otherwise full paths are compared
    /// case-insensitively.
    /// </summary>
    internal static bool Same(string a,string b){return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && string.Equals(Full(a),Full(b),StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// A missing file (null bytes) hashes to the literal "absent", so absence can be compared and
    /// stamped like any content.
    /// </summary>
    internal static string Hash(byte[] bytes){return bytes==null?"absent":DlssInstaller.Hash(bytes);}
    /// <summary>
    /// Record ids come from Guid "N" format: exactly 32 lowercase hex characters, so an id from
    /// pending.json cannot carry separators into Transaction's path.
    /// </summary>
    static bool Nonce(string value){return Regex.IsMatch(value??"","^[a-f0-9]{32}$");}
    /// <summary>
    /// Returns null for a missing file, throws when the file exceeds maximum (16 MiB by default),
    /// and throws Changed when fewer bytes arrive than the length seen at open, as when the file
    /// shrinks mid-read.
    /// </summary>
    internal static byte[] Read(string path,int maximum=16777216){LauncherMaintenance.NoReparse(path);if(!File.Exists(path))return null;using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(stream.Length>maximum)throw new IOException("接管文件超过安全读取大小。");byte[] data=new byte[(int)stream.Length];int offset=0,n;while(offset<data.Length && (n=stream.Read(data,offset,data.Length-offset))>0)offset+=n;if(offset!=data.Length)throw new IOException(Changed);return data;}}
    /// <summary>
    /// Recognizes UTF-8, UTF-16 LE and UTF-16 BE byte order marks; without one the text is decoded
    /// as strict UTF-8. The BOM bytes are returned so writers can prepend the same mark: EF BB BF
    /// 41 gives skip 3, text "A" and a 3-byte bom.
    /// </summary>
    internal static string Text(byte[] bytes,out Encoding encoding,out byte[] bom){int skip=0;encoding=Utf8;if(bytes.Length>=3 && bytes[0]==0xef && bytes[1]==0xbb && bytes[2]==0xbf)skip=3;else if(bytes.Length>=2 && bytes[0]==0xff && bytes[1]==0xfe){skip=2;encoding=new UnicodeEncoding(false,false,true);}else if(bytes.Length>=2 && bytes[0]==0xfe && bytes[1]==0xff){skip=2;encoding=new UnicodeEncoding(true,false,true);}bom=bytes.Take(skip).ToArray();return encoding.GetString(bytes,skip,bytes.Length-skip);}
    /// <summary>
    /// Creates or re-secures a directory so that only the current user has full control, with
    /// inheritance from the parent removed and rules inherited by children; under Mono it only
    /// creates the directory.
    /// </summary>
    internal static void Private(string path){
        LauncherMaintenance.NoReparse(path);
        if(Type.GetType("Mono.Runtime")!=null){Directory.CreateDirectory(path);return;}
        DirectorySecurity security=new DirectorySecurity();
        security.SetAccessRuleProtection(true,false);
        security.SetOwner(WindowsIdentity.GetCurrent().User);
        security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        if(Directory.Exists(path))Directory.SetAccessControl(path,security);else Directory.CreateDirectory(path,security);
    }
    /// <summary>
    /// Writes to a unique temporary sibling with CreateNew, flushes to disk, then replaces or moves
    /// it over the target; the finally removes the temporary file if the swap did not consume it.
    /// </summary>
    internal static void Durable(string path,byte[] bytes){
        LauncherMaintenance.NoReparse(path);
        string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{using(FileStream stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Works on its own copy of the engine. The backup folder is named from the first 20 characters
    /// of a hash of the uppercased game and user paths, so each game/user pair gets its own folder
    /// and pending.json.
    /// </summary>
    internal ForceTakeover(Engine e,Action<int,string> report=null,BuddyTakeoverEnvironment environment=null){
        engine=new Engine(e.Game,e.User,e.Data,e.TestMode,e.ReadSteamOptions,e.ProcessInventory){BuddySource=e.BuddySource,ViewSource=e.ViewSource,ModelsSource=e.ModelsSource,ManagedVersion=e.ManagedVersion};
        progress=report;env=environment ?? (e.TestMode?(BuddyTakeoverEnvironment)new DisabledBuddyTakeoverEnvironment():new NativeBuddyTakeoverEnvironment(engine));
        folder=Path.Combine(e.Data,"backups","force-"+Hash(Utf8.GetBytes(Full(e.Game).ToUpperInvariant()+"\n"+Full(e.User).ToUpperInvariant())).Substring(0,20));
        pending=Path.Combine(folder,"pending.json");
    }
    string Transaction(Record r){return Path.Combine(folder,r.id);}
    /// <summary>
    /// Slot i's backups live in the transaction folder as "i.before" and "i.after", e.g. "0.before"
    /// and "0.after" for the first slot.
    /// </summary>
    string Backup(Record r,int index,bool after){return Path.Combine(Transaction(r),index+(after?".after":".before"));}
    /// <summary>
    /// The stage string is the progress marker; every call durably rewrites pending.json with the
    /// whole record.
    /// </summary>
    void Save(Record r,string stage){r.stage=stage;Durable(pending,Utf8.GetBytes(Json().Serialize(r)));}
    /// <summary>
    /// Copies the final record into the transaction's receipt.json and then deletes pending.json;
    /// once pending.json is gone, no recovery is offered.
    /// </summary>
    void Finish(Record r,string stage){Save(r,stage);Durable(Path.Combine(Transaction(r),"receipt.json"),Read(pending));File.Delete(pending);}
    /// <summary>
    /// Preconditions shared by Scan and each step of writing: not disposed, game stopped, no other
    /// launch, play-profile or workshop task pending.
    /// </summary>
    void Ready(){
        if(disposed)throw new ObjectDisposedException("ForceTakeover");
        string[] required=new string[]{engine.Game,engine.User,engine.Data,engine.Config,engine.Mods,folder,pending};
        foreach(string path in required)LauncherMaintenance.NoReparse(path);
        if(!File.Exists(engine.Config))throw new IOException("游戏启动配置不存在。");
        if(env.GameRunning(engine.Game) || (!engine.TestMode && engine.RuntimeRunning(false)))throw new IOException("请先完全退出游戏，再进行强制接管。");
        if(LaunchProfiles.Pending(engine) || PlayProfileTransaction.Pending(engine))throw new IOException("请先结束当前启动或游玩配置任务。");
        if(File.Exists(Path.Combine(engine.Data,"workshop-rebuild.pending")))throw new IOException("工坊维护尚未结束，请先完成当前维护任务。");
    }
    static void Identity(BuddySteamIdentity id){
        // The identity must be a live, ready Steam process whose executable is steam.exe directly
        // under the options root.
        if(id==null || id.Options==null || !id.Options.KnownIdentity || id.Options.State!=SteamLaunchOptionsState.Ready || id.Pid<=0 || id.Birth<=0 || !Same(id.Executable,Path.Combine(id.Options.Root,"steam.exe")))throw new IOException("请打开 Steam 并登录当前账号，再预览强制接管。");
        id.Options.RequireReadable();
        LauncherMaintenance.NoReparse(id.Executable);
        if(!File.Exists(id.Executable))throw new IOException(Changed);
    }
    /// <summary>
    /// A restarted Steam has a different pid and birth, so the stamp changes even when the account
    /// and options are unchanged.
    /// </summary>
    static string IdentityStamp(BuddySteamIdentity id){return id.Options.ScopedStamp+"|"+id.Pid+"|"+id.Birth+"|"+Full(id.Executable).ToUpperInvariant();}
    /// <summary>
    /// Matches the three JVM agent flags, ignoring case.
    /// </summary>
    static bool Agent(string arg){return arg.StartsWith("-javaagent:",StringComparison.OrdinalIgnoreCase) || arg.StartsWith("-agentlib:",StringComparison.OrdinalIgnoreCase) || arg.StartsWith("-agentpath:",StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Leading backslashes are removed, then the id is matched by ordinal comparison against
    /// Engine.ModIds, three fixed ids and every viewpoint addon id.
    /// </summary>
    static bool Managed(string id){id=(id??"").TrimStart('\\');return Engine.ModIds.Concat(new[]{"ShootToThrillMultiplayer","LaoYuTranslationJava","OrangeShootPresentation"}).Concat(ViewpointAddons.All.Select(a=>a.Id)).Contains(id,StringComparer.Ordinal);}
    /// <summary>
    /// Removes agent arguments from vmArgs and recurses into each "windows" branch. It throws when
    /// vmArgs is not a sequence of strings or a branch is not an object. Example:
    /// ["-Xmx2g","-javaagent:x.jar"] becomes ["-Xmx2g"].
    /// </summary>
    static void CleanNode(Dictionary<string,object> node){
        object value;
        if(node.TryGetValue("vmArgs",out value)){
            if(value is string || !(value is System.Collections.IEnumerable) || value is System.Collections.IDictionary)throw new IOException("Java 启动参数结构无法核实。");
            object[] items=((System.Collections.IEnumerable)value).Cast<object>().ToArray();
            if(items.Any(v=>!(v is string)))throw new IOException("Java 启动参数结构无法核实。");
            node["vmArgs"]=items.Cast<string>().Where(v=>!Agent(v)).ToArray();
        }
        if(node.TryGetValue("windows",out value)){
            Dictionary<string,object> branches=value as Dictionary<string,object>;
            if(branches==null)throw new IOException("Windows 启动分支无法核实。");
            foreach(object item in branches.Values){Dictionary<string,object> branch=item as Dictionary<string,object>;if(branch==null)throw new IOException("Windows 启动分支无法核实。");CleanNode(branch);}
        }
    }
    /// <summary>
    /// Reporting only, so unexpected shapes are skipped rather than thrown; CleanNode does the
    /// strict validation.
    /// </summary>
    static void AgentLocations(Dictionary<string,object> node,List<string> locations){
        object value;
        if(node.TryGetValue("vmArgs",out value) && value is System.Collections.IEnumerable && !(value is string)){
            foreach(string arg in ((System.Collections.IEnumerable)value).OfType<string>().Where(Agent)){
                // The location is the text after the first colon up to the first '=', with quotes
                // trimmed: -javaagent:"C:\a.jar"=opt yields C:\a.jar.
                string raw=arg.Substring(arg.IndexOf(':')+1).Split('=')[0];string item=raw.Trim('"');
                if(item.Length<=1024 && !item.Any(char.IsControl))locations.Add("停用独立 Java 代理 · "+item);
            }
        }
        if(node.TryGetValue("windows",out value) && value is Dictionary<string,object>)foreach(Dictionary<string,object> branch in ((Dictionary<string,object>)value).Values.OfType<Dictionary<string,object>>())AgentLocations(branch,locations);
    }
    /// <summary>
    /// Parses with a 2 MiB and depth-64 limit and requires a top-level vmArgs before cleaning.
    /// </summary>
    static byte[] CleanJson(byte[] bytes){
        Encoding encoding;byte[] bom;string text=Text(bytes,out encoding,out bom);
        Dictionary<string,object> root=PlayProfileJson.Object(text,2097152,64);
        if(!root.ContainsKey("vmArgs"))throw new IOException("游戏启动参数缺失。");
        CleanNode(root);
        byte[] contiguous=PlayProfileJson.HeapArrays(Utf8.GetBytes(text),root);
        // The UTF-8 result of HeapArrays is converted back to the file's own encoding and prefixed
        // with its original BOM.
        return bom.Concat(encoding.GetBytes(Utf8.GetString(contiguous))).ToArray();
    }
    static byte[] CleanBat(byte[] bytes){
        Encoding encoding;byte[] bom;string text=Text(bytes,out encoding,out bom);
        // When an agent flag appears together with any if/for/else line or any parenthesis or
        // caret, the whole file is refused instead of edited line by line.
        if(Regex.IsMatch(text,@"(?i)-(javaagent|agentpath|agentlib):") && Regex.IsMatch(text,@"(?m)^[ \t]*@?(?i:if|for|else)(?:\s|$)|[()^]"))throw new IOException("备用 BAT 含独立加载代理和复杂语法，需人工检查。");
        StringBuilder result=new StringBuilder();
        // Each match is one line with its terminator kept; the final match at end of text can be
        // empty and is skipped below.
        foreach(Match logicalLine in Regex.Matches(text,@"[^\r\n]*(?:\r\n|\r|\n|$)")){
            string original=logicalLine.Value;if(original.Length==0)continue;
            string trimmed=original.TrimStart();string command=trimmed.TrimStart('@');
            // Comment lines and lines without an agent flag are copied unchanged.
            if(command.StartsWith("rem ",StringComparison.OrdinalIgnoreCase) || command.StartsWith("::") || !Regex.IsMatch(original,@"(?i)-(javaagent|agentpath|agentlib):")){result.Append(original);continue;}
            // A line carrying an agent flag is refused if it contains shell metacharacters or
            // starts with echo, if, for, call, start or cmd.
            if(original.IndexOfAny(new[]{'^','&','|','<','>','%','!','(',')'})>=0 || Regex.IsMatch(command,@"^(?i:echo|if|for|call|start|cmd)(?:\s|$)"))throw new IOException("备用 BAT 含独立加载代理和复杂语法，需人工检查。");
            // Only the line terminator is trimmed before tokenizing, so token Start and End
            // offsets still index into original.
            List<BuddyLaunchArguments.ArgumentToken> tokens=BuddyLaunchArguments.Tokens(original.TrimEnd('\r','\n'));
            BuddyLaunchArguments.ArgumentToken[] agents=tokens.Where(t=>Agent(t.Value)).ToArray();
            if(agents.Length==0)throw new IOException("备用 BAT 加载代理无法安全定位。");
            // Tokens are removed from last to first so earlier offsets stay valid; spaces after
            // each token up to the line end go with it, e.g. "java -javaagent:a.jar -cp x\r\n"
            // becomes "java -cp x\r\n".
            foreach(BuddyLaunchArguments.ArgumentToken agent in agents.Reverse()){
                int end=agent.End;
                while(end<original.Length && original[end]!='\r' && original[end]!='\n' && Char.IsWhiteSpace(original[end]))end++;
                original=original.Remove(agent.Start,end-agent.Start);
            }
            result.Append(original);
        }
        return bom.Concat(encoding.GetBytes(result.ToString())).ToArray();
    }
    /// <summary>
    /// An engine copy whose Steam options reader returns a Ready snapshot built from the captured
    /// identity's root, account and config path instead of a fresh read.
    /// </summary>
    Engine JavaEngine(BuddySteamIdentity id){return new Engine(engine.Game,engine.User,engine.Data,engine.TestMode,()=>new SteamLaunchOptionsSnapshot(id.Options.Root,id.Options.Account,id.Options.ConfigPath,SteamLaunchOptionsState.Ready,null,null,-1,0,null),engine.ProcessInventory){BuddySource=engine.BuddySource,ViewSource=engine.ViewSource,ModelsSource=engine.ModelsSource,ManagedVersion=engine.ManagedVersion};}
    JavaComponents Java(BuddySteamIdentity id,byte[] clean,string owner=null){return new JavaComponents(JavaEngine(id),progress,owner,clean);}
    /// <summary>
    /// Keys are sorted case-insensitively and uppercased, so the stamp does not depend on
    /// dictionary order or key case.
    /// </summary>
    static string EvidenceStamp(Dictionary<string,string> evidence){
        return Hash(Utf8.GetBytes(string.Join("\n",evidence.OrderBy(p=>p.Key,StringComparer.OrdinalIgnoreCase).Select(p=>p.Key.ToUpperInvariant()+"="+p.Value))));
    }
    Plan Scan(){
        // A leftover pending.json blocks any new takeover until it is recovered.
        Ready();if(File.Exists(pending))throw new IOException("上次强制接管尚未恢复，请先检查恢复状态。");
        Plan plan=new Plan{Identity=env.Capture()};Identity(plan.Identity);
        if(env.Inspect(plan.Identity)!=BuddySteamState.Unchanged)throw new IOException(Changed);
        if(BuddyTakeover.Pending(engine)){
            // An ordinary takeover's pending record is captured here so Apply can archive it and
            // rollback can restore it.
            plan.Ordinary=BuddyTakeover.ReadForForce(engine,plan.Identity);
            plan.Locations.Add("终结已验证的普通接管恢复记录 · 保留原私人备份");
        }
        SteamLaunchOptionsSnapshot options=plan.Identity.Options;
        // A steam slot exists only when the options hold the launch field; the location line is
        // listed either way.
        if(options.HasField)plan.Slots.Add(new Slot{Name="steam",Path=options.ConfigPath,Before=options.RawBytes,After=SteamLaunchOptions.Replace(options,"")});
        plan.Locations.Add("当前 Steam 账号 · App108600 · 清空全部启动选项");
        foreach(string name in Names){
            // Each file is read up to 2 MiB; a missing file is stored as null so the stamp also
            // covers its absence.
            string path=Path.Combine(engine.Game,name);byte[] bytes=Read(path,2097152);plan.Files[name]=bytes;
            if(bytes==null)continue;
            byte[] cleaned=bytes;
            try{
                if(name.EndsWith(".json",StringComparison.Ordinal)){Encoding encoding;byte[] bom;AgentLocations(PlayProfileJson.Object(Text(bytes,out encoding,out bom),2097152,64),plan.Locations);cleaned=CleanJson(bytes);}else cleaned=CleanBat(bytes);
            }catch{plan.Unresolved.Add(name+" 含无法核实的独立加载设置，已保留原文件。");}
            // CleanMain is the cleaned main JSON (or its original or null bytes) that
            // JavaComponents receives as the launch profile.
            if(name=="ProjectZomboid64.json")plan.CleanMain=cleaned;
            // A slot is created only when cleaning changed the content.
            if(Hash(bytes)!=Hash(cleaned)){plan.Slots.Add(new Slot{Name=name,Path=path,Before=bytes,After=cleaned});plan.Locations.Add(name+" · 停用 Java 加载代理");}
        }
        byte[] saveProfiles=SaveProfiles.DefaultBytes(engine);plan.Files["mods"]=saveProfiles;
        if(saveProfiles!=null){
            // Managed ids are filtered out while the order of the remaining ids is kept.
            string[] current=SaveProfiles.DefaultMods(saveProfiles),visible=current.Where(id=>!Managed(id)).ToArray();
            if(!current.SequenceEqual(visible)){
                plan.Slots.Add(new Slot{Name="mods",Path=engine.Mods,Before=saveProfiles,After=SaveProfiles.ReplaceDefaultMods(saveProfiles,visible)});
                plan.Locations.Add("本地默认模组 · 已知框架与 3D 组件停用");
            }
        }
        using(JavaComponents java=Java(plan.Identity,plan.CleanMain)){
            if(java.TakeoverHasPending)throw new IOException("Java 组件还有其他待恢复操作，请先处理该操作后再强制接管。");
            JavaComponents.TakeoverSnapshot before=java.CaptureTakeover();
            JavaComponents.Inventory inventory=before.Inventory;
            plan.Evidence=before.Evidence;
            // Only unmanaged, not yet blocked, non-startupAgent rows are queued for BlockJava.
            plan.JavaTokens=inventory.rows.Where(row=>row.managedKey=="" && !row.javaBlocked && row.sourceKind!="startupAgent").Select(row=>row.token).ToArray();
            if(inventory.incomplete)plan.Unresolved.Add("部分模组来源未读取，不能确认全部 Java 加载入口。");
            if(inventory.actionRequired!="")plan.Unresolved.Add(inventory.actionRequired);
            foreach(JavaComponents.Row row in inventory.rows.Where(row=>row.managedKey=="" && !row.javaBlocked)){
                if(row.canBlock)plan.Locations.Add(row.name+" · 屏蔽 Java 声明");else plan.Unresolved.Add(row.name+" 的独立加载来源未核实，需在组件中心检查。");
            }
        }
        // These process environment variables are only reported, not changed.
        foreach(string variable in new[]{"JAVA_TOOL_OPTIONS","_JAVA_OPTIONS","JDK_JAVA_OPTIONS"})if(!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(variable)))plan.Unresolved.Add(variable+" 仍设置了独立 Java 启动通道，需人工检查。");
        // The stamp covers both paths, the Steam identity, Java evidence, the ordinary record,
        // every file hash and each unresolved message; any change makes Apply's stamp check fail.
        List<string> stampParts=new List<string>{Full(engine.Game).ToUpperInvariant(),Full(engine.User).ToUpperInvariant(),IdentityStamp(plan.Identity),EvidenceStamp(plan.Evidence),Hash(plan.Ordinary)};
        stampParts.AddRange(plan.Files.OrderBy(p=>p.Key).Select(p=>p.Key+"="+Hash(p.Value)));
        stampParts.AddRange(plan.Unresolved);
        plan.Stamp=Hash(Utf8.GetBytes(string.Join("\n",stampParts)));
        return plan;
    }
    /// <summary>
    /// Returns a result instead of throwing: IOException messages are shown as-is, other exceptions
    /// get a generic message, and supported stays false on failure.
    /// </summary>
    public object Preview(){
        PreviewResult result=new PreviewResult();
        try{
            Plan plan=Scan();result.supported=true;result.requiresSteamExit=true;result.stamp=plan.Stamp;
            result.locations=plan.Locations.ToArray();result.unresolved=plan.Unresolved.Distinct().ToArray();
            result.warnings=new[]{"本次会备份并清空当前账号此游戏的全部 Steam 启动选项，正常退出并重新打开 Steam。","接管后从组件中心重新安装或启用；不会自动启用任何模组。"};
            result.message="强制接管会清空全部游戏启动选项并停用已确认的加载入口。";
        }catch(Exception ex){result.message=ex is IOException?ex.Message:"无法核实强制接管范围，请刷新检查。";}
        return result;
    }
    internal sealed class PreviewResult{public bool supported;public bool requiresSteamExit;public string stamp="";public string message="";public string[] locations=new string[0];public string[] warnings=new string[0];public string[] unresolved=new string[0];}
    string PathFor(Record r,Entry entry){
        if(Names.Contains(entry.name))return Path.Combine(engine.Game,entry.name);
        if(entry.name=="mods")return engine.Mods;
        if(entry.name=="steam" && r.account!=0 && Same(r.exe,Path.Combine(r.root,"steam.exe")))return Path.Combine(r.root,"userdata",r.account.ToString(CultureInfo.InvariantCulture),"config","localconfig.vdf");
        throw new IOException("接管恢复目标无效。");
    }
    /// <summary>
    /// All backups and the ordinary record copy are written before any target is touched; entry i
    /// corresponds to slot i, and the record is saved at stage "prepared".
    /// </summary>
    Record Prepare(Plan plan){
        Private(folder);BuddySteamIdentity id=plan.Identity;
        Record r=new Record{id=Guid.NewGuid().ToString("N"),game=Full(engine.Game),user=Full(engine.User),data=Full(engine.Data),root=id.Options.Root,account=id.Options.Account,pid=id.Pid,birth=id.Birth,exe=id.Executable,cleanMain=Convert.ToBase64String(plan.CleanMain),javaTokens=plan.JavaTokens,ordinaryHash=plan.Ordinary==null?null:Hash(plan.Ordinary)};
        Private(Transaction(r));
        if(plan.Ordinary!=null)Durable(Path.Combine(Transaction(r),"ordinary.before"),plan.Ordinary);
        for(int i=0;i<plan.Slots.Count;i++){Slot slot=plan.Slots[i];Durable(Backup(r,i,false),slot.Before);Durable(Backup(r,i,true),slot.After);r.entries.Add(new Entry{name=slot.Name,before=Hash(slot.Before),after=Hash(slot.After)});}
        Save(r,"prepared");return r;
    }
    Record Load(){
        Record r=Json().Deserialize<Record>(Utf8.GetString(Read(pending,8388608)));
        // Rejects a record that does not match this game, user and data folder, has a malformed
        // id, a zero account, more than six or duplicate entries, over 2000 Java tokens, or a
        // cleanMain over 2 MiB.
        if(r==null || r.version!=1 || !Nonce(r.id) || !Same(r.game,engine.Game) || !Same(r.user,engine.User) || !Same(r.data,engine.Data) || r.account==0 || r.entries==null || r.entries.Count>6 || r.entries.Select(e=>e.name).Distinct().Count()!=r.entries.Count || r.javaTokens==null || r.javaTokens.Length>2000 || Convert.FromBase64String(r.cleanMain).Length>2097152)throw new IOException("接管恢复记录无法核实。");
        // Each entry must resolve to a valid target and both of its backups must still hash to the
        // recorded values.
        for(int i=0;i<r.entries.Count;i++){PathFor(r,r.entries[i]);if(Hash(Read(Backup(r,i,false),16777216))!=r.entries[i].before || Hash(Read(Backup(r,i,true),16777216))!=r.entries[i].after)throw new IOException("接管私人备份无法核实。");}
        if(r.ordinaryHash!=null && (!Regex.IsMatch(r.ordinaryHash,"^[A-F0-9]{64}$") || Hash(Read(Path.Combine(Transaction(r),"ordinary.before"),16777216))!=r.ordinaryHash))throw new IOException("旧接管归档备份无法核实。");
        return r;
    }
    Mutex Lease(){
        // A per-user named mutex in the Local namespace; WaitOne(0) does not wait, an abandoned
        // mutex counts as acquired, and the mutex is disposed when it cannot be taken.
        Mutex mutex=new Mutex(false,"Local\\OrangeLaunch-"+Hash(Utf8.GetBytes(Full(engine.User).ToUpperInvariant())));bool owned=false;
        try{try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}if(!owned)throw new IOException("另一个配置任务正在处理，请稍后重试。");return mutex;}catch{mutex.Dispose();throw;}
    }
    void Exit(Record r,BuddySteamIdentity id,CancellationToken cancel,Result result){
        cancel.ThrowIfCancellationRequested();
        if(env.Inspect(id)!=BuddySteamState.Unchanged)throw new IOException(Changed);
        // Stage "exiting" is saved before shutdown, and steamExitRequested makes the caller's
        // finally ask Steam to reopen.
        Save(r,"exiting");env.Shutdown(id);result.steamExitRequested=true;
        AwaitExit(env,id,cancel,Changed);
    }
    // Waits up to 30 seconds for the Steam that was asked to shut down; BuddyTakeover waits through it too.
    internal static void AwaitExit(BuddyTakeoverEnvironment env,BuddySteamIdentity id,CancellationToken cancel,string changed){
        // Polls in steps of at most 100 ms on the environment's clock; a negative elapsed time is
        // treated like a timeout. At 29950 ms elapsed the next wait is 50 ms.
        long started=env.Milliseconds;
        while(true){
            cancel.ThrowIfCancellationRequested();
            BuddySteamState state=env.Inspect(id);
            if(state==BuddySteamState.Exited)return;
            if(state==BuddySteamState.Changed)throw new IOException(changed);
            long elapsed=env.Milliseconds-started;if(elapsed<0 || elapsed>=30000)throw new IOException("Steam 在 30 秒内未退出，未修改启动选项。");
            env.Wait((int)Math.Min(100,30000-elapsed));
        }
    }
    /// <summary>
    /// allowOrdinary tolerates a pending ordinary takeover only before SupersedeOrdinary has
    /// archived it.
    /// </summary>
    void VerifyStopped(BuddySteamIdentity id,bool allowOrdinary=false){
        Ready();
        if(env.Inspect(id)!=BuddySteamState.Exited || (!allowOrdinary && BuddyTakeover.Pending(engine)))throw new IOException(Changed);
    }
    static void CheckEvidence(Dictionary<string,string> expected,Dictionary<string,string> actual){
        // Both the key sets and every value must match exactly; key lookup uses actual's comparer.
        if(expected.Count!=actual.Count || expected.Any(pair=>!actual.ContainsKey(pair.Key) || actual[pair.Key]!=pair.Value))throw new IOException(Changed);
    }
    /// <summary>
    /// Consistent states: with no ordinary hash, neither the live nor the archived record exists;
    /// with one, exactly one of them exists and holds those bytes. Both present, or any mismatch,
    /// gives false.
    /// </summary>
    bool OrdinaryState(Record r){
        string current=BuddyTakeover.PendingForForce(engine);
        string archived=Path.Combine(Transaction(r),"ordinary.archived");
        string currentHash=Hash(Read(current)),archivedHash=Hash(Read(archived));
        if(r.ordinaryHash==null)return currentHash=="absent" && archivedHash=="absent";
        return (currentHash==r.ordinaryHash && archivedHash=="absent") || (currentHash=="absent" && archivedHash==r.ordinaryHash);
    }
    /// <summary>
    /// Without an ordinary hash, any pending ordinary takeover that appeared since the preview
    /// aborts the run.
    /// </summary>
    void SupersedeOrdinary(Record r,BuddySteamIdentity id){
        if(r.ordinaryHash==null){if(BuddyTakeover.Pending(engine))throw new IOException(Changed);return;}
        if(!OrdinaryState(r) || Hash(Read(BuddyTakeover.PendingForForce(engine)))!=r.ordinaryHash)throw new IOException(Changed);
        // ordinaryAttempted is saved before the move so rollback knows it must put the record
        // back.
        r.ordinaryAttempted=true;Save(r,"supersedingOrdinary");
        string current=BuddyTakeover.PendingForForce(engine);
        string archived=Path.Combine(Transaction(r),"ordinary.archived");
        // RetireOwned receives the expected bytes and reports false when the live record differs
        // from them.
        if(!env.RetireOwned(current,archived,Read(Path.Combine(Transaction(r),"ordinary.before"))))throw new IOException("旧接管记录已有其他修改，未迁移。");
        if(Hash(Read(archived))!=r.ordinaryHash || File.Exists(current))throw new IOException(Changed);
        Save(r,"ordinarySuperseded");
    }
    /// <summary>
    /// If the live record is present, OrdinaryState has already proved it matches, so nothing is
    /// moved; otherwise the archived copy is moved back and rehashed, and any exception means
    /// failure.
    /// </summary>
    bool RestoreOrdinary(Record r){
        if(r.ordinaryHash==null)return !BuddyTakeover.Pending(engine);
        if(!OrdinaryState(r))return false;
        string current=BuddyTakeover.PendingForForce(engine);
        string archived=Path.Combine(Transaction(r),"ordinary.archived");
        if(File.Exists(current))return true;
        try{env.MoveAbsent(archived,current);return Hash(Read(current))==r.ordinaryHash;}
        catch{return false;}
    }
    /// <summary>
    /// Blocks each queued token through JavaComponents under this record's id, rechecking that
    /// Steam is stopped and that evidence still matches before each one.
    /// </summary>
    void BlockJava(Record r,Plan plan,CancellationToken cancel){
        using(JavaComponents java=Java(plan.Identity,plan.CleanMain,r.id)){
            Dictionary<string,string> expected=plan.Evidence;
            CheckEvidence(expected,java.TakeoverEvidence());Save(r,"java");
            foreach(string token in r.javaTokens){
                cancel.ThrowIfCancellationRequested();VerifyStopped(plan.Identity);
                JavaComponents.TakeoverSnapshot snapshot=java.CaptureTakeover();CheckEvidence(expected,snapshot.Evidence);
                JavaComponents.Inventory inventory=snapshot.Inventory;
                JavaComponents.Row row=inventory.rows.SingleOrDefault(v=>v.token==token);
                if(row==null)throw new IOException(Changed);
                // Already blocked rows are skipped; rows that cannot be blocked become unresolved
                // and show up in Apply's result.
                if(row.javaBlocked)continue;
                if(!row.canBlock){plan.Unresolved.Add(row.name+" 的来源未核实，尚未屏蔽。");continue;}
                Dictionary<string,string> previousEvidence=snapshot.Evidence;
                JavaComponents.PreviewResult preview=(JavaComponents.PreviewResult)java.Preview(token,"block",inventory.stamp,null);
                if(!preview.supported)throw new IOException("Java 屏蔽预览已变化，请检查组件中心。");
                // javaAttempted is saved before the write so rollback knows to look for Java
                // receipts.
                r.javaAttempted=true;Save(r,"javaWriting");
                JavaComponents.Result result=(JavaComponents.Result)java.Apply(preview.previewStamp,true,cancel);
                if(result.status!="completed" && result.status!="unchanged")throw new IOException("一个 Java 屏蔽事务未完成，请检查恢复状态。");
                JavaComponents.Receipt receipt=java.TakeoverReceipts(r.id).SingleOrDefault(v=>v.id==result.receiptId);
                if(receipt!=null){
                    // The expected evidence after the write is the prior evidence with each
                    // receipt target set to its after hash; the takeover store path is taken from
                    // the fresh capture, and the capture must match everything else.
                    Dictionary<string,string> postWrite=new Dictionary<string,string>(previousEvidence,StringComparer.OrdinalIgnoreCase);
                    foreach(JavaComponents.Entry entry in receipt.entries)if(postWrite.ContainsKey(Full(entry.target)))postWrite[Full(entry.target)]=entry.after;
                    Dictionary<string,string> captured=java.TakeoverEvidence();
                    postWrite[java.TakeoverStorePath]=captured[java.TakeoverStorePath];
                    CheckEvidence(postWrite,captured);expected=captured;
                }
                Save(r,"java");
            }
            CheckEvidence(expected,java.TakeoverEvidence());
        }
    }
    /// <summary>
    /// Undoes Java changes first, then file entries, then the ordinary record. Nothing is touched
    /// if the ordinary state is inconsistent. Success finishes with "rolledBack"; otherwise
    /// pending.json remains with stage "recoveryConflict".
    /// </summary>
    bool Rollback(Record r,BuddySteamIdentity id){
        bool restored=true;
        if(!OrdinaryState(r)){Save(r,"recoveryConflict");return false;}
        try{
            if(r.javaAttempted)using(JavaComponents java=Java(id,Convert.FromBase64String(r.cleanMain),r.id)){
                // An owned Java transaction still pending is recovered first; a bare IOException
                // here only routes to the catch that marks failure.
                if(java.TakeoverPending(r.id)){JavaComponents.RecoveryResult ownedRecovery=(JavaComponents.RecoveryResult)java.Recovery();if(!ownedRecovery.supported)throw new IOException();JavaComponents.Result ownedResult=(JavaComponents.Result)java.Recover(ownedRecovery.stamp,true,CancellationToken.None);if(ownedResult.recoveryPending)throw new IOException();}
                // Receipts are restored newest first.
                foreach(JavaComponents.Receipt receipt in java.TakeoverReceipts(r.id).Reverse()){
                    VerifyStopped(id);JavaComponents.Inventory inventory=(JavaComponents.Inventory)java.List();
                    JavaComponents.PreviewResult preview=(JavaComponents.PreviewResult)java.Preview(receipt.token,"restore",inventory.stamp,receipt.id);
                    if(!preview.supported)throw new IOException();
                    JavaComponents.Result result=(JavaComponents.Result)java.Apply(preview.previewStamp,true,CancellationToken.None);
                    if(result.status!="completed" && result.status!="unchanged")throw new IOException();
                }
            }
        }catch{restored=false;}
        if(!restored){Save(r,"recoveryConflict");return false;}
        // Entries are undone in reverse order and the loop keeps going after a failure so the
        // other entries are still restored. An entry already at its before hash is skipped; one at
        // neither hash is left alone and counts as failure.
        for(int i=r.entries.Count-1;i>=0;i--){
            Entry entry=r.entries[i];if(!entry.attempted)continue;
            try{
                VerifyStopped(id);string path=PathFor(r,entry);string current=Hash(Read(path));
                if(current==entry.before)continue;
                if(current!=entry.after)throw new IOException();
                BuddyTakeover.ReplaceForTakeover(env,path,Read(Backup(r,i,true)),Read(Backup(r,i,false)),r.id);
            }catch{restored=false;}
        }
        if(restored)restored=RestoreOrdinary(r);
        if(restored)Finish(r,"rolledBack");else Save(r,"recoveryConflict");
        return restored;
    }
    /// <summary>
    /// status is one of failed, cancelled, busy, unchanged, completed, partial or recoveryRequired
    /// in Apply, and recovered in Recover.
    /// </summary>
    internal sealed class Result{public bool steamCleared;public bool cleanupCompleted;public bool recoveryPending;public bool steamExitRequested;public bool steamReopenRequested;public string status="failed";public string message="";public string receiptId="";public string[] unresolved=new string[0];}
    /// <summary>
    /// Order: lease, rescan and stamp check, backups, Steam exit, rebuild the steam slot, recheck
    /// files, archive the ordinary record, write slots, block Java, final check.
    /// </summary>
    public object Apply(string stamp,bool confirmed,CancellationToken cancel){
        Result result=new Result();
        if(!confirmed || cancel.IsCancellationRequested){result.status="cancelled";result.message="已取消，未开始强制接管。";return result;}
        if(Interlocked.CompareExchange(ref busy,1,0)!=0){result.status="busy";result.message="强制接管正在处理，请等待。";return result;}
        Mutex lease=null;Plan plan=null;Record record=null;
        try{
            // The handled-stamp check comes after taking the lease, so it runs under the mutex.
            lease=Lease();if(handledStamp==stamp){result.status="unchanged";result.message="这次预览已经处理，请刷新查看当前状态。";return result;}
            plan=Scan();if(plan.Stamp!=stamp)throw new IOException(Changed);
            cancel.ThrowIfCancellationRequested();
            record=Prepare(plan);result.receiptId=record.id;
            Exit(record,plan.Identity,cancel,result);VerifyStopped(plan.Identity,true);
            // The launch options are read again after Steam has exited; the scoped stamp must
            // still equal the preview's, and the steam slot's backups and hashes are rebuilt from
            // these raw bytes.
            SteamLaunchOptionsSnapshot latest=SteamLaunchOptions.Read(plan.Identity.Options.Root,plan.Identity.Options.Account);
            if(latest.State!=SteamLaunchOptionsState.Ready || latest.ScopedStamp!=plan.Identity.Options.ScopedStamp)throw new IOException(Changed);
            int steamSlot=plan.Slots.FindIndex(v=>v.Name=="steam");
            if(steamSlot>=0){
                plan.Slots[steamSlot].Before=latest.RawBytes;plan.Slots[steamSlot].After=SteamLaunchOptions.Replace(latest,"");
                Durable(Backup(record,steamSlot,false),plan.Slots[steamSlot].Before);Durable(Backup(record,steamSlot,true),plan.Slots[steamSlot].After);
                record.entries[steamSlot].before=Hash(plan.Slots[steamSlot].Before);record.entries[steamSlot].after=Hash(plan.Slots[steamSlot].After);Save(record,"preparedAfterExit");
            }
            // Every previewed file, absent ones included, must still hash as it did in the
            // preview.
            foreach(KeyValuePair<string,byte[]> pair in plan.Files)if(Hash(Read(pair.Key=="mods"?engine.Mods:Path.Combine(engine.Game,pair.Key)))!=Hash(pair.Value))throw new IOException(Changed);
            SupersedeOrdinary(record,plan.Identity);
            for(int i=0;i<plan.Slots.Count;i++){
                cancel.ThrowIfCancellationRequested();VerifyStopped(plan.Identity);
                Slot slot=plan.Slots[i];if(Hash(Read(slot.Path))!=Hash(slot.Before))throw new IOException(Changed);
                // Each entry is marked attempted and saved before its write, so an interruption
                // leaves rollback a record of what may have changed.
                record.entries[i].attempted=true;Save(record,"writing");
                BuddyTakeover.ReplaceForTakeover(env,slot.Path,slot.Before,slot.After,record.id);
                // Slot writing covers the first half of progress: with three slots the reports are
                // 16, 33 and 50.
                if(progress!=null)progress((i+1)*50/Math.Max(1,plan.Slots.Count),"正在停用已确认的旧加载入口");
            }
            result.steamCleared=true;
            BlockJava(record,plan,cancel);
            cancel.ThrowIfCancellationRequested();VerifyStopped(plan.Identity);
            foreach(Slot slot in plan.Slots)if(Hash(Read(slot.Path))!=Hash(slot.After))throw new IOException(Changed);
            // Clearing record keeps the catch from rolling back a finished takeover.
            Finish(record,"completed");record=null;handledStamp=stamp;
            result.unresolved=plan.Unresolved.Distinct().ToArray();result.cleanupCompleted=result.unresolved.Length==0;
            result.status=result.cleanupCompleted?"completed":"partial";
            result.message=result.cleanupCompleted?"当前游戏的全部 Steam 启动选项已清空，旧加载入口已停用；请从组件中心重新安装或启用。":"全部 Steam 启动选项已清空；部分独立来源仍需在组件中心或原安装器检查。";
        }catch(Exception exception){
            result.status=exception is IOException?"failed":exception is OperationCanceledException?"cancelled":"failed";
            result.message=exception is IOException?exception.Message:exception is OperationCanceledException?"强制接管已取消。":"强制接管未完成，请刷新检查。";
            if(record!=null){
                bool restored=false;
                try{
                    // When nothing was attempted the record is simply finished as "notApplied";
                    // otherwise a rollback is tried only if Steam is still exited, and
                    // pending.json stays for Recovery when it is not.
                    if(!record.entries.Any(e=>e.attempted) && !record.ordinaryAttempted && !record.javaAttempted){Finish(record,"notApplied");restored=true;}
                    else if(env.Inspect(plan.Identity)==BuddySteamState.Exited)restored=Rollback(record,plan.Identity);
                }catch{}
                if(!restored){result.status="recoveryRequired";result.message="接管中断，已有外部修改时不会覆盖；请检查强制接管恢复。";}
                else result.steamCleared=false;
            }
        }finally{
            // Steam is asked to reopen whenever it was asked to exit, whatever the outcome; a
            // failed reopen downgrades "completed" to "partial".
            if(result.steamExitRequested && plan!=null){
                try{result.steamReopenRequested=env.Reopen(plan.Identity);}catch{}
                if(!result.steamReopenRequested){if(result.status=="completed")result.status="partial";result.message+=" 请手动重新打开 Steam。";}
                else result.message+=" 已请求重新打开 Steam。";
            }
            // Reports whether a pending record remains for Recovery.
            result.recoveryPending=File.Exists(pending);
            if(lease!=null){lease.ReleaseMutex();lease.Dispose();}
            Interlocked.Exchange(ref busy,0);
        }
        return result;
    }
    internal sealed class RecoveryResult{public bool pending;public bool supported;public bool requiresSteamExit;public string stamp="";public string message="";}
    /// <summary>
    /// Hashes the pending record, the Steam identity, the live and archived ordinary records and
    /// the current bytes of every entry target.
    /// </summary>
    string RecoveryStamp(Record r,BuddySteamIdentity id){
        return Hash(Utf8.GetBytes(Hash(Read(pending))+"\n"+IdentityStamp(id)+"\n"+Hash(Read(BuddyTakeover.PendingForForce(engine)))+"\n"+Hash(Read(Path.Combine(Transaction(r),"ordinary.archived")))+"\n"+string.Join("\n",r.entries.Select(e=>Hash(Read(PathFor(r,e)))))));
    }
    /// <summary>
    /// Reports supported only when the record loads, the account and root match, the ordinary state
    /// is consistent, each attempted target is at its before or after hash, and each Java receipt
    /// can be restored; any exception leaves it unsupported.
    /// </summary>
    public object Recovery(){
        RecoveryResult result=new RecoveryResult{pending=File.Exists(pending),message="没有待恢复的强制接管。"};if(!result.pending)return result;
        result.message="存在未完成的强制接管；确认后只恢复本次仍匹配的改动。";
        try{
            Ready();Record r=Load();BuddySteamIdentity id=env.Capture();Identity(id);
            if(id.Options.Account!=r.account || !Same(id.Options.Root,r.root) || !OrdinaryState(r))return result;
            foreach(Entry entry in r.entries.Where(e=>e.attempted)){string current=Hash(Read(PathFor(r,entry)));if(current!=entry.before && current!=entry.after)return result;}
            if(r.javaAttempted){
                using(JavaComponents java=Java(id,Convert.FromBase64String(r.cleanMain),r.id)){
                    if(java.TakeoverPending(r.id) && !((JavaComponents.RecoveryResult)java.Recovery()).supported)return result;
                    JavaComponents.Inventory inventory=(JavaComponents.Inventory)java.List();
                    foreach(JavaComponents.Receipt receipt in java.TakeoverReceipts(r.id)){JavaComponents.Row row=inventory.rows.SingleOrDefault(v=>v.token==receipt.token);if(row==null || row.receiptId!=receipt.id || !row.canRestore)return result;}
                }
            }
            result.supported=true;result.requiresSteamExit=true;result.stamp=RecoveryStamp(r,id);
        }catch{}
        return result;
    }
    public object Recover(string stamp,bool confirmed,CancellationToken cancel){
        Result result=new Result();if(!confirmed || cancel.IsCancellationRequested){result.status="cancelled";result.message="已取消，未开始恢复。";return result;}
        if(Interlocked.CompareExchange(ref busy,1,0)!=0){result.status="busy";result.message="接管任务正在处理。";return result;}
        Mutex lease=null;BuddySteamIdentity id=null;
        try{
            // The recovery preview is recomputed under the lease and must still carry the caller's
            // stamp.
            lease=Lease();RecoveryResult current=(RecoveryResult)Recovery();if(!current.pending || !current.supported || current.stamp!=stamp)throw new IOException("恢复预览已变化，未覆盖文件。");
            Record r=Load();id=env.Capture();Identity(id);if(RecoveryStamp(r,id)!=stamp)throw new IOException(Changed);
            Exit(r,id,cancel,result);VerifyStopped(id,true);cancel.ThrowIfCancellationRequested();
            if(!Rollback(r,id))throw new IOException("部分恢复目标已有其他修改，已保留原文件与备份。");
            result.status="recovered";result.message="已恢复本次强制接管的自有改动。";
        }catch(Exception ex){result.status=ex is IOException?"recoveryRequired":ex is OperationCanceledException?"cancelled":"recoveryRequired";result.message=ex is IOException?ex.Message:"强制接管恢复未完成，备份已保留。";}
        finally{
            if(result.steamExitRequested && id!=null){
                try{result.steamReopenRequested=env.Reopen(id);}catch{}
                if(!result.steamReopenRequested){if(result.status=="recovered")result.status="partial";result.message+=" 请手动重新打开 Steam。";}
                else result.message+=" 已请求重新打开 Steam。";
            }
            result.recoveryPending=File.Exists(pending);
            if(lease!=null){lease.ReleaseMutex();lease.Dispose();}
            Interlocked.Exchange(ref busy,0);
        }
        return result;
    }
    /// <summary>
    /// before and after are content hashes of the slot; attempted marks that a write to it started.
    /// </summary>
    internal sealed class Entry{public string name;public string before;public string after;public bool attempted;}
    /// <summary>
    /// Serialized to pending.json and receipt.json; Load accepts only version 1.
    /// </summary>
    internal sealed class Record{public string id,game,user,data,root,exe,stage,cleanMain,ordinaryHash;public bool ordinaryAttempted,javaAttempted;public uint account;public int pid;public long birth;public int version=1;public List<Entry> entries=new List<Entry>();public string[] javaTokens=new string[0];}
    sealed class Slot{internal string Name,Path;internal byte[] Before,After;}
    /// <summary>
    /// Plan is built by Scan and consumed by Prepare, Apply and BlockJava; BlockJava may add to
    /// Unresolved during Apply.
    /// </summary>
    sealed class Plan{internal BuddySteamIdentity Identity;internal string Stamp;internal byte[] CleanMain,Ordinary;internal readonly List<Slot> Slots=new List<Slot>();internal Dictionary<string,string> Evidence;internal string[] JavaTokens;internal readonly Dictionary<string,byte[]> Files=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);internal readonly List<string> Locations=new List<string>();internal readonly List<string> Unresolved=new List<string>();}
}
}
