/*
 * Turns a loader agent and its mod-list entries on or off in a game install, and guards the other
 * operations around it. The guards check, in order: a pending play-profile transaction, the
 * takeover state, the launch JSON, running processes, legacy launcher BAT files and Steam launch
 * options. Switch rewrites the "mods" block of default.txt and the JSON vmArgs, then copies or
 * deletes the loader files and installs shader preset ZIPs. Before it writes anything, it
 * snapshots every touched file into a timestamped backup folder with a manifest, a changes report
 * and a manual guide. It then checks the result and, on any failure, restores the snapshot.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Threading;

namespace SYRONEX {
    sealed class Engine {
        public string Game, User, Data, BuddySource, ViewSource, ModelsSource, PresetSource=BundledAssets.PresetPath;
        public bool ManagedVersion;
        public Action<int,string> Progress;
        public string LastBackup;
        public bool TestMode;
        readonly Func<SteamLaunchOptionsSnapshot> steamOptions;
        internal readonly Func<string,System.Diagnostics.Process[]> ProcessInventory;
        /// <summary>
        /// Any value other than 100 is reported as -1, so the handler sees only an indeterminate
        /// state or completion. For example, Step(40,…) reports -1.
        /// </summary>
        void Step(int value,string text){ if(Progress!=null) Progress(value==100 ? 100 : -1, text); }
        public string ShaderDir { get { return Path.Combine(User,"viewpoint-shaderpacks"); } }
        public static void ValidateShader(string zip){
            // Backslashes are normalized first, so an entry stored as "shaders\x" still counts.
            // Any one entry under shaders/ is enough.
            using(var a=ZipFile.OpenRead(zip)) if(!a.Entries.Any(e=>e.FullName.Replace('\\','/').StartsWith("shaders/"))) throw new Exception("光影 ZIP 根目录必须包含 shaders 文件夹："+Path.GetFileName(zip));
        }
        public Engine(string game,string user,string data,bool test=false):this(game,user,data,test,null){}
        internal Engine(string game,string user,string data,bool test,Func<SteamLaunchOptionsSnapshot> options):this(game,user,data,test,options,null) { }
        /// <summary>
        /// Game is made absolute so that path comparisons and the Workshop lookup work from a fixed
        /// root. In test mode, Steam options default to Unavailable. The process lookup can be
        /// replaced; otherwise it searches processes by name.
        /// </summary>
        internal Engine(string game,string user,string data,bool test,Func<SteamLaunchOptionsSnapshot> options,
            Func<string,System.Diagnostics.Process[]> inventory) {
            Game=Path.GetFullPath(game);
            User=user; Data=data; TestMode=test;
            steamOptions = options ?? (test ? (Func<SteamLaunchOptionsSnapshot>)SteamLaunchOptions.Unavailable
                : SteamLaunchOptions.Current);
            ProcessInventory = inventory ?? System.Diagnostics.Process.GetProcessesByName;
        }
        /// <summary>
        /// clientOnly selects the narrower check used before a launch. The wider check used by
        /// maintenance also covers other game-related processes.
        /// </summary>
        internal bool RuntimeRunning(bool clientOnly=false) {
            return clientOnly ? GameProcessGuard.IsClientRunning(Game, ProcessInventory)
                : GameProcessGuard.IsRunning(Game, ProcessInventory);
        }
        internal SteamLaunchOptionsSnapshot ReadSteamOptions() { return steamOptions(); }
        public string Config { get { return Path.Combine(Game,"ProjectZomboid64.json"); } }
        public string Mods { get { return Path.Combine(User,"mods","default.txt"); } }
        /// <summary>
        /// Goes two folders up from the game directory. For example, X\steamapps\common\G becomes
        /// X\steamapps\workshop\content\108600.
        /// </summary>
        public string Workshop { get { return Path.GetFullPath(Path.Combine(Game,"..","..","workshop","content","108600")); } }
        public string BuddyLib { get { return Path.Combine(BuddySource ?? Path.Combine(Workshop,"3619862853"),"mods","ZombieBuddy","libs"); } }
        /// <summary>
        /// Requires the folder to exist and any mod.info below it to hold a line that is exactly
        /// "id = Viewpoint". Every mod.info found is read.
        /// </summary>
        public bool HasView { get { string v=ViewSource ?? Path.Combine(Workshop,"3809306528"); return Directory.Exists(v) && Directory.EnumerateFiles(v,"mod.info",SearchOption.AllDirectories).Any(p=>Regex.IsMatch(File.ReadAllText(p),@"(?m)^id\s*=\s*Viewpoint\s*$")); } }
        /// <summary>
        /// Only checks that the directory exists, not what it contains.
        /// </summary>
        public bool HasModels { get { return Directory.Exists(ModelsSource ?? Path.Combine(Workshop,"3810302175")); } }
        static System.Web.Script.Serialization.JavaScriptSerializer Json=new System.Web.Script.Serialization.JavaScriptSerializer();
        public static readonly string[] ModIds=new[]{"ZombieBuddy","Viewpoint","PZVoxelStudioViewpoint"};
        /// <summary>
        /// Counts an argument only when it is classified Known; other kinds are left alone by every
        /// vmArgs rewrite.
        /// </summary>
        static bool Agent(string s) { return BuddyLaunchArguments.Classify(s) == BuddyArgumentKind.Known; }
        Dictionary<string,object> ReadConfig(){ return Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Config)); }
        /// <summary>
        /// Throws if "vmArgs" is missing or is not enumerable; the callers decide whether to catch.
        /// </summary>
        static string[] Args(Dictionary<string,object>c)=>((System.Collections.IEnumerable)c["vmArgs"]).Cast<object>().Select(o=>o.ToString()).ToArray();
        /// <summary>
        /// Both the agent argument and a "mod = Viewpoint," line must be present; any read or parse
        /// error makes this false.
        /// </summary>
        public bool Enabled { get { try { return Args(ReadConfig()).Any(Agent) && File.Exists(Mods)&&Regex.IsMatch(File.ReadAllText(Mods),@"(?m)^\s*mod\s*=\s*Viewpoint\s*,"); } catch { return false; } } }
        // The agent is the runtime contract.  Mod-list entries are compatibility
        // compliance, and their failure must not hide a healthy Viewpoint load.
        internal bool FrameworkConfigured { get { try { return Args(ReadConfig()).Any(Agent); } catch { return false; } } }
        /// <summary>
        /// Full check: the pending transaction, the BAT files and the Steam options.
        /// </summary>
        public void Guard() { GuardCore(false); }
        /// <summary>
        /// Rejects reparse points on the five core paths before anything else, then skips the BAT
        /// and Steam checks.
        /// </summary>
        internal void GuardContent(bool ownProfileTransaction=false){
            foreach(var path in new[]{Game,Config,User,Mods,Data}) LauncherMaintenance.NoReparse(path);
            GuardCore(ownProfileTransaction,false,false,true);
        }
        /// <summary>
        /// Checks the BAT files but skips Steam.
        /// </summary>
        internal void GuardHeap() { GuardCore(false,false,false,false); }
        /// <summary>
        /// Skips the BAT files, refuses to run while the client runs, and tolerates a Steam
        /// identity that cannot be resolved.
        /// </summary>
        public void GuardLaunch() { GuardCore(false,true); }
        /// <summary>
        /// Skips Steam, and afterwards refuses to run while any related runtime holds files, not
        /// just the client.
        /// </summary>
        internal void GuardMaintenance() {
            GuardCore(false,false);
            if (!TestMode && RuntimeRunning()) { throw new Exception("客户端、同目录专用服务器或 Java 仍占用文件，请结束占用后清理缓存或重建工坊。"); }
        }
        /// <summary>
        /// Skips the pending-transaction check because the caller owns that transaction.
        /// </summary>
        internal void GuardPlayProfile() { GuardCore(true); }
        void GuardCore(bool ownProfileTransaction = false, bool launch = false, bool checkSteam = true,
            bool content = false) {
            if (!ownProfileTransaction && PlayProfileTransaction.Pending(this)) {
                throw new Exception("游玩配置应用尚未恢复；请先查看配置恢复状态并明确确认恢复。");
            }
            BuddyTakeover.Guard(this);
            // Config existence is the only check that the folder really is a game install.
            if(!File.Exists(Config))throw new Exception("所选文件夹不是游戏安装目录：找不到 ProjectZomboid64.json。");
            if(launch && !TestMode && RuntimeRunning(true)) throw new Exception("客户端或无法核实用途的游戏 Java 进程仍在运行，请退出后再启动。");
            if(!launch && !content) {
                foreach(var name in new[]{"ProjectZomboid64.bat","ProjectZomboid32.bat"}) {
                    var path=Path.Combine(Game,name);
                    LauncherMaintenance.NoReparse(path);
                    if(!File.Exists(path))continue;
                    // Files over 2 MiB are rejected before they are read.
                    if(new FileInfo(path).Length>2*1024*1024)throw new Exception("备用启动 BAT 过大，无法核实。");
                    var clean=BuddyLaunchArguments.CleanBat(File.ReadAllText(path));
                    // Safe=false means the parser could not tell the arguments apart. Changed=true
                    // means legacy agent arguments are present; either one blocks the operation.
                    if(!clean.Safe)throw new Exception("备用启动 BAT 参数不明确，请人工检查 Buddy 启动语法。");
                    if(clean.Changed)throw new Exception("备用启动 BAT 有旧 Buddy 参数，请先接管旧启动参数后继续。");
                }
            }
            if (checkSteam) {
                var options = ReadSteamOptions();
                // Outside a launch, an unknown identity is re-read through the native lookup
                // before it is required to be readable.
                if (!launch && !TestMode && options.State == SteamLaunchOptionsState.UnknownIdentity) {
                    options = SteamLaunchOptions.NativeCurrent(this).Options;
                }
                // At launch an UnknownIdentity snapshot skips RequireReadable, so a launch is not
                // blocked by it.
                if (!launch || options.State != SteamLaunchOptionsState.UnknownIdentity) {
                    options.RequireReadable();
                }
                if (options.HasField) {
                    var clean = BuddyLaunchArguments.CleanCommandLine(options.LaunchOptions);
                    if (!clean.Safe) throw new Exception("当前游戏 Steam 启动选项不明确，请人工检查 Buddy 参数。");
                    if (clean.Changed) throw new Exception("当前游戏 Steam 启动选项有旧 Buddy 参数，请先接管旧启动参数后继续。");
                }
            }
        }
        /// <summary>
        /// Returns null when the key is missing or the value is not a string.
        /// </summary>
        public static string FindSteam(){using(var k=Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))return k==null?null:k.GetValue("SteamPath") as string;}
        public static string DetectGame(){ return GameDiscovery.Detect(); }
        internal void ValidateSwitchJson(){if(!BuddyLaunchArguments.CleanJson(File.ReadAllText(Config)).Safe)throw new Exception("启动 JSON 含不明确的 Buddy 参数，未作修改，请人工检查。");}
        /// <summary>
        /// The lock is released by using even when the switch throws. SwitchUnlocked assumes this
        /// lock is already held.
        /// </summary>
        public string Switch(bool on,bool models) { using(PlayProfileTransaction.Lock(this,null)) return SwitchUnlocked(on,models); }
        internal string SwitchComponent(string component,bool on) { using(PlayProfileTransaction.Lock(this,null)) return SwitchUnlocked(on,false,component); }
        /// <summary>
        /// component is "base", "viewpoint" or "buddy".
        /// </summary>
        string SwitchUnlocked(bool on,bool models,string component="base") {
            // `viewpoint` is false only for component "viewpoint"; it gates the loader files, the
            // JSON rewrite and the ZombieBuddy mod line. `buddy` is false only for "buddy"; it
            // gates the Viewpoint mod line and the presets.
            bool viewpoint=component!="viewpoint"; bool buddy=component!="buddy";
            Step(0,"检查启动配置");
            Guard();
            ValidateSwitchJson();
            // Only turning base off retires the bridge, and this happens before the other steps. A
            // non-empty result is added to the success message or the error message.
            string bridgePending = on || component!="base" ? "" : new PresentationBridge().Retire(this);
            try {
            // This runs before backups are taken, so the rollback below does not undo it.
            if(!on && component=="base") new DlssInstaller(Game,Data,TestMode).Disable();
            var c=ReadConfig();
            Step(10,"检查已下载模组与光影预设");
            // Dependencies are checked only when enabling. The loader jar and DLL are needed when
            // `viewpoint` is set, and the framework must already be ready when it is not.
            if(on && ((buddy && !HasView) || (viewpoint && (!File.Exists(Path.Combine(BuddyLib,"ZombieBuddy.jar"))||!File.Exists(Path.Combine(BuddyLib,"zbNative.dll"))))
                || (!viewpoint && !CoreComponents.FrameworkReady(this)))) throw new Exception("尚未下载完整依赖。请在“更新与下载”订阅 ZombieBuddy 和 Viewpoint，等待 Steam 完成下载后重试。");
            if(on && models && !HasModels) throw new Exception("可选 3D 物件包尚未下载，请先订阅或取消勾选。");
            // A missing list file is replaced by a skeleton with empty mods and maps blocks.
            string text=File.Exists(Mods)?File.ReadAllText(Mods):"VERSION = 1,\r\n\r\nmods\r\n{\r\n}\r\n\r\nmaps\r\n{\r\n}\r\n";
            // [^}]* stops at the first closing brace, so only a flat mods block is matched.
            var body=Regex.Match(text,@"\bmods\s*\{(?<body>[^}]*)\}");
            if(!body.Success) throw new Exception("客户端模组文件格式无法识别，未作修改。");
            string mods=body.Groups["body"].Value;
            // These are the ids whose lines are stripped. Base on strips the three ModIds; base
            // off adds two more. "viewpoint" strips only Viewpoint. "buddy" strips ZombieBuddy
            // when on and all five when off.
            var selected=component=="base" ? ModIds.Concat(on?new string[0]:new[]{"ShootToThrillMultiplayer","LaoYuTranslationJava"}).ToArray()
                : component=="viewpoint" ? new[]{"Viewpoint"} : on ? new[]{"ZombieBuddy"}
                : ModIds.Concat(new[]{"ShootToThrillMultiplayer","LaoYuTranslationJava"}).ToArray();
            // Disabling also strips every addon id, and disabling "viewpoint" strips two more.
            // Distinct removes the overlaps.
            if(!on) selected=selected.Concat(ViewpointAddons.All.Select(a=>a.Id)).Concat(component=="viewpoint"
                ? new[]{"PZVoxelStudioViewpoint","ShootToThrillMultiplayer"} : new string[0]).Distinct().ToArray();
            // Removes each whole line "mod = id," along with its line break, with an optional
            // leading backslash. This keeps a re-enable from adding duplicates.
            foreach(var id in selected) mods=Regex.Replace(mods,@"(?m)^[ \t]*mod\s*=\s*\\?"+Regex.Escape(id)+@"\s*,[^\r\n]*(?:\r?\n|$)","");
            // Enabled entries go first, then the old body without its leading line breaks. For
            // example, "\r\n    mod = X,\r\n" becomes ZombieBuddy, Viewpoint, then X.
            if(on) mods="\r\n"
                +(viewpoint?"    mod = ZombieBuddy,\r\n":"")+(buddy?"    mod = Viewpoint,\r\n":"")
                +(models?"    mod = PZVoxelStudioViewpoint,\r\n":"")+mods.TrimStart(new[]{'\r','\n'});
            // Splicing by group index leaves all text outside the mods block byte-for-byte
            // unchanged.
            var updated=text.Substring(0,body.Groups["body"].Index)+mods+text.Substring(body.Groups["body"].Index+body.Groups["body"].Length);
            // All Known agent arguments are removed, then one -agentlib:zbNative is added when
            // enabling. Other arguments keep their order.
            c["vmArgs"]=Args(c).Where(a=>!Agent(a)).Concat(on ? new[]{"-agentlib:zbNative"} : new string[0]).ToArray();
            // Per-version vmArgs under "windows" are only ever stripped, never given the agent.
            if(c.ContainsKey("windows")) { var w=c["windows"] as Dictionary<string,object>; if(w!=null) foreach(var o in w.Values) { var v=o as Dictionary<string,object>; if(v!=null && v.ContainsKey("vmArgs")) v["vmArgs"]=Args(v).Where(a=>!Agent(a)).ToArray(); } }
            string src=PresetSource; var presets=on && buddy && Directory.Exists(src)?Directory.GetFiles(src,"*.zip"):new string[0];
            // Every preset is validated before anything is written. Presets whose destination name
            // already exists are skipped rather than overwritten.
            var copy=new List<string>(); foreach(var p in presets) { ValidateShader(p); string d=Path.Combine(ShaderDir,Path.GetFileName(p)); if(!File.Exists(d))copy.Add(p); }
            // The index layout is 0 Config, 1 Mods, 2 jar, 3 DLL, 4 jar.new, then the shader
            // destinations. Later steps address these indices directly.
            var files=new[]{Config,Mods,Path.Combine(Game,"ZombieBuddy.jar"),Path.Combine(Game,"zbNative.dll"),Path.Combine(Game,"ZombieBuddy.jar.new")}
                .Concat(copy.Select(p=>Path.Combine(ShaderDir,Path.GetFileName(p)))).ToArray();
            // A millisecond timestamp plus 6 GUID hex characters keeps folders from colliding
            // within the same millisecond.
            string backup=Path.Combine(Data, "backups", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));
            Directory.CreateDirectory(backup); LastBackup=backup;
            Step(25,"备份原始文件，生成人工恢复说明");
            // Component "viewpoint" touches only the mod list and new presets, so only those are
            // snapshotted.
            var transaction=!viewpoint?new[]{Mods}.Concat(copy.Select(p=>Path.Combine(ShaderDir,Path.GetFileName(p)))).ToArray():files;
            var originals=new Dictionary<string,byte[]>();
            // A null value records that the file was absent. The index prefix keeps two backups
            // with the same file name apart.
            for(int i=0;i<transaction.Length;i++){var p=transaction[i]; originals[p] = File.Exists(p)?File.ReadAllBytes(p):null; if(originals[p]!=null)File.WriteAllBytes(Path.Combine(backup,i+"-"+Path.GetFileName(p)),originals[p]);}
            File.WriteAllText(Path.Combine(backup,"manifest.json"),Json.Serialize(transaction));
            var changes=transaction.Select((p,i)=> new Dictionary<string,object>{{"path",p},{"backup",originals[p]==null?null:Path.Combine(backup,i+"-"+Path.GetFileName(p))},{"existedBefore",originals[p]!=null},{"operation",p==Config||p==Mods?"修改配置":p==Path.Combine(Game,"ZombieBuddy.jar.new")?"清理待更新加载器":on?"安装/更新文件":"停用加载器"},{"beforeSHA256",originals[p]==null?null:Hash(originals[p])}}).ToArray();
            SaveReport(backup,changes,"准备操作");
            // Written with a BOM; each entry pairs a path with its backup, or notes that the file
            // was newly created.
            File.WriteAllText(Path.Combine(backup,"人工关闭3D.txt"),ManualGuide()+"\r\n\r\n此次文件与备份对应：\r\n"+string.Join("\r\n",changes.Select(ch=>ch["path"]+"\r\n  原文件备份："+((object)ch["backup"]??"原先不存在；撤销安装时可移走此文件"))),new System.Text.UTF8Encoding(true));
            try {
                Step(40, viewpoint ? (on?"复制 ZombieBuddy 加载器":"停用 ZombieBuddy 加载器") : "保留 ZombieBuddy 加载器");
                if(viewpoint){
                    if(on){
                        File.Copy(Path.Combine(BuddyLib,"ZombieBuddy.jar"),files[2],true);
                        File.Copy(Path.Combine(BuddyLib,"zbNative.dll"),files[3],true);
                    } else {
                        // Deletes the jar, the DLL and the pending jar.new.
                        foreach(var p in files.Skip(2).Take(3))
                            if(File.Exists(p))File.Delete(p);
                    }
                    // A leftover jar.new is removed after install.
                    if(on&&File.Exists(files[4])) File.Delete(files[4]);
                }
                Step(60,"写入启动参数，保留内存和其他参数");
                // The JSON is rewritten only when `viewpoint` is set, which matches the
                // transaction list above.
                if(viewpoint)Atomic(Config,Json.Serialize(c));
                Step(72,"更新客户端默认模组列表");
                Atomic(Mods,updated);
                Step(82,on && buddy?"创建 Viewpoint 光影目录并安装随附预设":"保留光影包，方便下次使用");
                if(on){
                    if(buddy){
                        Directory.CreateDirectory(ShaderDir);
                        foreach(var p in copy) File.Copy(p,Path.Combine(ShaderDir,Path.GetFileName(p)));
                    }
                }
                Step(94,"校验启用状态与修改记录");
                // Re-reads the real state for the component; a mismatch throws into the rollback
                // below.
                if((component=="base" ? Enabled : component=="buddy" ? CoreComponents.FrameworkReady(this) : CoreComponents.ViewpointConfigured(this))!=on) throw new Exception("切换后校验失败。");
                foreach(var ch in changes){var p=(string)ch["path"];ch["afterSHA256"]=File.Exists(p)?Hash(File.ReadAllBytes(p)):null;}
                SaveReport(backup,changes,"已完成");
                // Bridge files still marked for cleanup keep the progress from reporting 100.
                Step(bridgePending.Contains("[待清理]") ? -1 : 100,
                    component!="base" ? ((component=="buddy"?"ZombieBuddy":"Viewpoint")+(on ? " 已启用，下次启动生效" : " 已停用"))
                    : on ? "3D 与 Buddy 已启用，下次启动生效" : bridgePending.Contains("[待清理]") ? "3D 与 Buddy 已关闭；旧瞄准桥接仍有待清理文件" : "3D 与 Buddy 已关闭");
                return (component=="base"?(on?"3D 和 ZombieBuddy 已启用，下次启动应用。":"已关闭 3D 和 ZombieBuddy，加载器已移入备份。"):((component=="buddy"?"ZombieBuddy":"Viewpoint")+(on?" 已启用，下次启动应用。":" 已停用，下载文件保留。")))
                    +(on?"":"\r\n依赖 Viewpoint 的扩展、物件和瞄准组件已同步停用。")
                    +"\r\n备份："+backup+"\r\n下次启动应用。已有存档可在存档管理中调整模组列表。"+(bridgePending==""?"":"\r\n"+bridgePending);
            } catch(Exception ex) {
                // Every snapshotted file is handled, even after one fails: files absent before are
                // deleted, and the others are rewritten from memory. All errors are collected.
                Step(0,"操作失败，正在恢复本阶段原文件");
                var failures=new List<string>();
                foreach(var pair in originals) {
                    try {
                        if(pair.Value==null) { if(File.Exists(pair.Key))File.Delete(pair.Key); }
                        else { Directory.CreateDirectory(Path.GetDirectoryName(pair.Key)); File.WriteAllBytes(pair.Key,pair.Value); }
                    } catch(Exception rollback) { failures.Add(pair.Key+": "+rollback.Message); }
                }
                // A failure to write the report is swallowed so that the original error still
                // propagates.
                try { SaveReport(backup,changes,failures.Count==0?"失败，已回滚":"失败，回滚不完整："+string.Join("; ",failures)); } catch {}
                throw new Exception(ex.Message+"\r\n"+(failures.Count==0?"已恢复本阶段原文件。":"部分文件未恢复："+string.Join("; ",failures))
                    +(!on ? "\r\n此前已停用的开镜 / DLSS / 汉化组件不在本阶段回滚范围，需核对状态后重新安装。" : "")
                    +"\r\n人工恢复说明："+Path.Combine(backup,"人工关闭3D.txt"),ex);
            }
            } catch(Exception failed) {
                // Adds the bridge-retirement text to the error message. A cancellation keeps its
                // type and token.
                if(bridgePending=="") throw;
                string message=failed.Message+"\r\n"+bridgePending;
                var canceled=failed as OperationCanceledException;
                if(canceled!=null) throw new OperationCanceledException(message,failed,canceled.CancellationToken);
                throw new Exception(message,failed);
            }
        }
        /// <summary>
        /// Returns uppercase hex without separators.
        /// </summary>
        static string Hash(byte[] bytes) { using(SHA256 s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-",""); }
        /// <summary>
        /// Overwrites changes.json at each stage, so it holds only the latest state.
        /// </summary>
        void SaveReport(string backup,Dictionary<string,object>[] changes,string state) { File.WriteAllText(Path.Combine(backup,"changes.json"),Json.Serialize(new Dictionary<string,object>{{"state",state},{"game",Game},{"time",DateTime.Now.ToString("o")},{"files",changes}})); }
        /// <summary>
        /// Embeds the current Config, Mods, Game and ShaderDir paths, so the guide matches this
        /// install.
        /// </summary>
        public string ManualGuide() {
            return "人工关闭 3D / ZombieBuddy（先完全退出游戏）\r\n\r\n"
                +"1. 打开 "+Config+"\r\n   在 vmArgs 及 windows 下各版本 vmArgs 中移除 -agentlib:zbNative 或 -javaagent:ZombieBuddy.jar 对应项，保持 JSON 逗号正确。不要改内存参数。\r\n"
                +"2. 打开 "+Mods+"\r\n   仅移除 mod = ZombieBuddy, / mod = Viewpoint, / mod = PZVoxelStudioViewpoint, 三项，保留其他模组。\r\n"
                +"3. 从 "+Game+" 移走 ZombieBuddy.jar、zbNative.dll、ZombieBuddy.jar.new（如有），建议移动到备份文件夹而非直接删除。\r\n"
                +"4. 检查 Steam 游戏属性的启动选项，以及 ProjectZomboid64.bat 中的 _JAVA_OPTIONS，移除独立的 Buddy agent 参数。维护页“扫描旧启动参数”可只读检查，确认范围后接管已识别的旧 Buddy 参数；涉及当前账号 App108600 Steam 启动项时需另行确认一次性正常退出并重新打开 Steam。未知目录、未知选项和复杂 BAT 保留并人工处理；中断时用明确的恢复操作，仅恢复本轮自有改动。不要分享私有备份或整份覆盖更新后的 VDF。\r\n"
                +"5. 已有存档若有独立模组列表，在游戏内存档模组设置中停用以上三项；服务器要求的模组请与管理员确认。\r\n"
                +"6. 光影目录 "+ShaderDir+" 保留即可，关闭 3D 后不会生效。重启游戏。\r\n\r\n"
                +"完整恢复某次备份会覆盖后来的设置，请优先按以上步骤只移除 3D 项。备份编号与原路径见 changes.json / manifest.json。";
        }
        /// <summary>
        /// The temporary file sits beside the target, so Replace or Move stays on one volume.
        /// Content is UTF-8 without a BOM. The finally block removes the temporary file if the swap
        /// failed.
        /// </summary>
        static void Atomic(string p,string t) {
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            string d=p+".syronex-"+Guid.NewGuid().ToString("N");
            try { File.WriteAllText(d,t,new System.Text.UTF8Encoding(false)); if(File.Exists(p)) File.Replace(d,p,null); else File.Move(d,p); }
            finally { if(File.Exists(d)) File.Delete(d); }
        }
        /// <summary>
        /// Refuses to overwrite a same-named pack; validation happens before the directory is
        /// created.
        /// </summary>
        public string Import(string zip) {
            string dir=ShaderDir;ValidateShader(zip);Directory.CreateDirectory(dir);string dest=Path.Combine(dir,Path.GetFileName(zip));
            if(File.Exists(dest)) throw new Exception("已有同名光影包，请先重命名或自行移走旧包。");
            File.Copy(zip,dest);return "已导入："+dest+"\r\n进入游戏按 Delete 选择；Iris 兼容属于实验功能。";
        }
    }
}
