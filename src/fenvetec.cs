/*
 * Keeps named play profiles (launch target, ordinary mods, heap size, shader and viewpoint
 * settings) in one JSON store per launcher key, and applies a chosen profile to the live game
 * files through a preview-then-confirm step. Each call that changes the store loads a Snapshot,
 * checks the caller's stamp against it, edits the in-memory Store and writes back only if the file
 * still holds the bytes it was loaded from. Preview builds a plan and fingerprints every file it
 * read. Apply rebuilds that plan under lock and runs it only when the fingerprint matches a
 * preview token this instance issued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Velopack;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace SYRONEX{
/// <summary>
/// Works on its own Engine copy so the paths used for the store file and identity are absolute,
/// whatever form the caller's engine held.
/// </summary>
internal sealed class PlayProfiles{
/// <summary>
/// MaxStore (1 MiB) caps the store file, settings files and mods files; MaxShare (128 KiB) caps
/// exported and imported share JSON.
/// </summary>
internal const int MaxStore=1048576,MaxShare=131072;
readonly Engine e;readonly string file,identity;
readonly Func<bool> running;readonly Func<LauncherMemoryInfo> memory;
readonly Action<string,int> boundary;
/// <summary>
/// Preview tokens issued by this instance, keyed "playPreview:&lt;guid&gt;"; emptied by Persist, by
/// Recover, and whenever 16 are held and a new one is added.
/// </summary>
readonly Dictionary<string,PlayProfilePlan> previews=new Dictionary<string,PlayProfilePlan>();
/// <summary>
/// Recovery stamps this instance has reported to the caller; Recover accepts only these.
/// </summary>
readonly HashSet<string> recoveries=new HashSet<string>();
/// <summary>
/// Handed to the transaction Apply; the default never asks to cancel.
/// </summary>
internal Func<bool> CancelRequested=delegate{return false;};
internal PlayProfiles(Engine engine,Func<bool> running,Func<LauncherMemoryInfo> memory,Action<string,int> boundary){
e=new Engine(engine.Game,Path.GetFullPath(engine.User),Path.GetFullPath(engine.Data),
engine.TestMode,engine.ReadSteamOptions,engine.ProcessInventory);
e.BuddySource=engine.BuddySource;e.ViewSource=engine.ViewSource;e.ModelsSource=engine.ModelsSource;e.Progress=engine.Progress;
this.running=running;this.memory=memory;
// The default boundary only reports indeterminate progress (-1) at the "beforeWrite" phase; other
// phases pass silently.
this.boundary=boundary??delegate(string phase,int index){
if(phase=="beforeWrite"&&e.Progress!=null)
e.Progress(-1,"正在应用已确认的游玩配置；尚未完成全部文件。");};
file=Path.Combine(e.Data,"play-profiles",LaunchProfiles.Key(e)+".json");
// Upper-casing game, user and data paths makes case variants of one install hash alike; this
// identity is folded into every snapshot stamp, so a stamp from another install never matches.
identity=PlayProfileTransaction.Hash(Encoding.UTF8.GetBytes(e.Game.ToUpperInvariant()+"|"+e.User.ToUpperInvariant()+"|"+e.Data.ToUpperInvariant()));}
internal static bool Action(string action){return new[]{"playProfiles","playProfileCapture","playProfileSave","playProfileDelete","playProfileSelect","playProfilePreview","playProfileApply","playProfileExport","playProfileImport","playProfileRecover"}.Contains(action);}
internal static string Text(Dictionary<string,object> p,string key,int limit=512){
// Throws unless the key exists, holds a string and fits the limit; an empty string is accepted.
object v;if(!p.TryGetValue(key,out v)||!(v is string)||((string)v).Length>limit)throw new Exception("缺少有效文本字段："+key);return (string)v;}
/// <summary>
/// Checks key sets per action; for all but "playProfiles", every field other than the structured
/// ones must also be bounded text, and "playProfileSave" additionally runs the full Profile parse.
/// </summary>
internal static void ValidatePayload(string action,Dictionary<string,object> p){
switch(action){
case "playProfiles":PlayProfileJson.Keys(p);return;
case "playProfileCapture":PlayProfileJson.Keys(p,"stamp","name","targetKind","targetId");break;
case "playProfileSave":PlayProfileJson.Keys(p,"stamp","id","name","targetKind","targetId","mods","heapGiB","shaderId","settings");Profile(p,false);break;
case "playProfileDelete":case "playProfileSelect":case "playProfilePreview":case "playProfileExport":PlayProfileJson.Keys(p,"stamp","id");break;
case "playProfileApply":PlayProfileJson.Keys(p,"id","previewStamp","confirmed");break;
case "playProfileImport":PlayProfileJson.Keys(p,"stamp","json","confirmed");Text(p,"json",MaxShare);break;
case "playProfileRecover":PlayProfileJson.Keys(p,"stamp","confirmed");break;
default:throw new Exception("未知游玩配置操作。");}
// "json" may reach MaxShare; every other text field is held to 512 characters.
foreach(string key in p.Keys.Except(new[]{"mods","heapGiB","settings","confirmed"}))Text(p,key,key=="json"?MaxShare:512);
// A present "confirmed" must be boolean true; an absent one passes here, and Apply, Import and
// Recover check their own flag.
object confirmed;if(p.TryGetValue("confirmed",out confirmed)&&(!(confirmed is bool)||!(bool)confirmed))throw new Exception("操作需要明确确认。");}
static string Name(string s){
s=s.Trim();
if(s.Length==0||s.Length>100||((IEnumerable<char>)s).Any(char.IsControl)||PathLike(s)||Regex.IsMatch(s,@"(?i)[A-Z]:[\\/]|\\\\|file://"))
throw new Exception("配置名称需为 1 至 100 个可显示字符，不能是路径。");
return s;}
internal static bool Id(string s){return s!=null&&Regex.IsMatch(s,"^[a-f0-9]{32}$");}
static bool PathLike(string s){
// A single leading backslash is allowed only when no other backslash follows: "\Foo" passes,
// "\Foo\Bar" is path-like; any "." or ".." segment also counts.
return s.StartsWith("/",StringComparison.Ordinal)||s.StartsWith(@"\\",StringComparison.Ordinal)||
s.StartsWith(@"\",StringComparison.Ordinal)&&s.Substring(1).Contains('\\')||
Regex.IsMatch(s,@"^[A-Za-z]:[\\/]")||s.Split('/','\\').Any(p=>p=="."||p=="..");}
static string[] Mods(object raw){
// Strings and dictionaries are enumerable too, so they are excluded explicitly before treating the
// value as an array.
if(raw is string||!(raw is System.Collections.IEnumerable)||raw is System.Collections.IDictionary)throw new Exception("mods 必须为数组。");
// Taking 2001 items detects an over-2000 list without enumerating the whole input.
var values=((System.Collections.IEnumerable)raw).Cast<object>().Take(2001).ToArray();
if(values.Length>2000||values.Any(x=>!(x is string)))throw new Exception("模组清单超出限制或类型无效。");
string[] ids=ModConfigurations.ValidatePreflightMods(values.Cast<string>().ToArray()).Where(id=>id!="OrangeShootPresentation").ToArray();
// Managed components are matched without their leading backslash and are refused here, so profiles
// only carry ordinary mods.
if(ids.Any(PathLike)||ModConfigurations.Managed(ids.Select(id=>id.TrimStart('\\')).ToArray()).Length>0)
throw new Exception("模组 ID 含路径或客户端组件；组件由全局安装管理。");
return ids;}
/// <summary>
/// Returns the entries of active that are managed, keeping their original spelling, including any
/// leading backslash.
/// </summary>
static string[] Managed(string[] active){var known=new HashSet<string>(ModConfigurations.Managed(active.Select(id=>id.TrimStart('\\')).ToArray()),StringComparer.Ordinal);return active.Where(id=>known.Contains(id.TrimStart('\\'))).ToArray();}
static PlayProfile Profile(Dictionary<string,object> p,bool portable){
// portable=true (imports) forces a "normal" target with empty target and id, since share JSON
// carries neither.
string kind=portable?"normal":Text(p,"targetKind",20),target=portable?"":Text(p,"targetId",260);
if(!new[]{"normal","save","server"}.Contains(kind)||kind=="normal"&&target!="")throw new Exception("启动目标类型或标识无效。");
string shader=Text(p,"shaderId",200);
if(((IEnumerable<char>)shader).Any(char.IsControl)||PathLike(shader)||shader.Contains('\\')||shader.Contains('/'))throw new Exception("光影 ID 无效。");
// heapGiB may be null (keep current heap); otherwise it must be an int of at least 1.
object heap;if(!p.TryGetValue("heapGiB",out heap)||heap!=null&&(!(heap is int)||(int)heap<1))throw new Exception("heapGiB 必须为正整数或 null。");
object mods;if(!p.TryGetValue("mods",out mods))throw new Exception("缺少 mods。");
string[] ids=Mods(mods);if(kind=="server"&&ids.Length>0)throw new Exception("服务器游玩配置不能含普通单人模组。");
object raw;if(!p.TryGetValue("settings",out raw)||!(raw is Dictionary<string,object>))throw new Exception("settings 必须为设置对象。");
var source=(Dictionary<string,object>)raw;if(source.Count>512)throw new Exception("设置超出数量限制。");
var settings=new Dictionary<string,string>();
foreach(KeyValuePair<string,object> pair in source){
if(!(pair.Value is string)||((string)pair.Value).Length>128)throw new Exception("设置值必须为有界文本。");
// Keys must be "file|setting"; "a|b|c" splits into three parts and is rejected.
string[] parts=pair.Key.Split('|');
if(parts.Length!=2||!ViewpointSettings.Files.Contains(parts[0]))throw new Exception("设置文件不在允许范围。");
ViewpointSettings.ValidateEditable(parts[1],(string)pair.Value);settings.Add(pair.Key,(string)pair.Value);}
return new PlayProfile{id=portable?"":Text(p,"id",32),name=Name(Text(p,"name",100)),targetKind=kind,targetId=target,
mods=ids,heapGiB=(int?)heap,shaderId=shader,settings=settings};}
sealed class Store{public int version=1;public string selectedId="";public List<PlayProfile> profiles=new List<PlayProfile>();}
/// <summary>
/// Bytes keeps the exact file contents loaded, used as the expected prior contents when writing
/// back.
/// </summary>
sealed class Snapshot{internal byte[] Bytes;internal Store Store;internal string Stamp;}
Snapshot Load(){
// A missing store file yields an empty version-1 store rather than an error.
byte[] b=PlayProfileTransaction.Read(file,MaxStore);var store=new Store();
if(b!=null){try{
var r=PlayProfileJson.Object(PlayProfileJson.Utf8.GetString(b),MaxStore,12);
PlayProfileJson.Keys(r,"version","selectedId","profiles");
if(!(r["version"] is int)||(int)r["version"]!=1||!(r["selectedId"] is string)||!(r["profiles"] is object[]))throw new Exception();
object[] raws=(object[])r["profiles"];if(raws.Length>100)throw new Exception();
store.selectedId=(string)r["selectedId"];
foreach(object raw in raws){
Dictionary<string,object> row=raw as Dictionary<string,object>;
PlayProfileJson.Keys(row,"id","name","targetKind","targetId","mods","heapGiB","shaderId","settings","updated");
PlayProfile p=Profile(row,false);DateTime parsed;
// Stored profiles must have 32-hex ids, a parseable "updated" value and no duplicate ids.
if(!Id(p.id)||!DateTime.TryParse(Text(row,"updated",64),out parsed)||store.profiles.Any(x=>x.id==p.id))throw new Exception();
p.updated=(string)row["updated"];store.profiles.Add(p);}
if(store.selectedId!=""&&!store.profiles.Any(x=>x.id==store.selectedId))throw new Exception();
}catch{throw new Exception("游玩配置集合损坏或版本不支持；原文件未重置。");}}
// The stamp changes whenever any byte of the store changes, because it hashes the raw bytes
// together with the identity.
return new Snapshot{Bytes=b,Store=store,Stamp="playProfiles:"+
PlayProfileTransaction.Hash(Encoding.UTF8.GetBytes(identity+"|"+PlayProfileTransaction.Hash(b)))};}
static PlayProfile Find(Snapshot s,string id){
if(!Id(id))throw new Exception("游玩配置标识无效。");
PlayProfile p=s.Store.profiles.SingleOrDefault(x=>x.id==id);if(p==null)throw new Exception("游玩配置不存在，请刷新。");return p;}
static void Stamp(Snapshot s,string stamp){
// An empty stamp is always refused, so callers must first read one from List or an earlier result.
if(string.IsNullOrEmpty(stamp)||stamp!=s.Stamp)throw new Exception("游玩配置集合已变化，请刷新后重试。");}
T Locked<T>(Func<T> work,bool launch=false){
// launch=true passes a null file to the lock; the mutating methods take this outer lock first and
// then the file lock inside it.
using(PlayProfileTransaction.Lock(e,launch?null:file))return work();}
void StorageGuard(){LauncherMaintenance.NoReparse(file);
// Writes are refused while an interrupted apply awaits recovery, so the store cannot move on from
// an unresolved transaction.
if(PlayProfileTransaction.Pending(e))throw new Exception("游玩配置应用尚未恢复；请先查看配置恢复状态并明确确认恢复。");}
void Persist(Snapshot s){
StorageGuard();byte[] b=PlayProfileJson.Utf8.GetBytes(PlayProfileJson.Serializer().Serialize(s.Store));
if(b.Length>MaxStore)throw new Exception("游玩配置集合超出大小限制。");
// The delegate runs inside the write: it reloads and rechecks the stamp, so a change made after
// this snapshot was loaded aborts the write.
PlayProfileTransaction.WriteOwnedData(file,s.Bytes,b,delegate{StorageGuard();Stamp(Load(),s.Stamp);});
// Existing previews embed the old store stamp and can no longer pass Apply's checks.
previews.Clear();}
void Target(PlayProfile p){
if(p.targetKind=="save"){
SaveProfiles.ResolveSave(e,p.targetId);
// The first path segment decides: a targetId like "Multiplayer/World1" is refused whatever its
// case.
if(p.targetId.Split('/')[0].Equals("Multiplayer",StringComparison.OrdinalIgnoreCase))throw new Exception("联机存档只读。");
}else if(p.targetKind=="server"){
new ServerProfiles(e.Data).TargetStamp(p.targetId);}}
void RememberRecovery(PlayProfileRecovery state){
if(!state.canRecover)return;
// At 16 stamps the set is emptied before adding, so older recovery stamps stop being accepted.
if(recoveries.Count>=16)recoveries.Clear();recoveries.Add(state.stamp);}
object RememberResult(object result){
PlayProfileResult action=result as PlayProfileResult;
if(action!=null)RememberRecovery(action.pendingRecovery);return result;}
object Recovery(){
PlayProfileRecovery state=PlayProfileTransaction.Recovery(e,running);RememberRecovery(state);return state;}
/// <summary>
/// Reads without a lock; the returned recovery state also registers its stamp for Recover.
/// </summary>
public object List(){
Snapshot s=Load();return new{stamp=s.Stamp,selectedId=s.Store.selectedId,
profiles=s.Store.profiles.Select(p=>p.Summary()).ToArray(),
selected=s.Store.selectedId==""?null:Find(s,s.Store.selectedId).View(),
recovery=Recovery(),portableWarnings=new string[0]};}
object Saved(PlayProfile profile,IEnumerable<string> warnings){
// Reloads after persisting so the caller receives the stamp of the store just written.
return new{stamp=Load().Stamp,profile=profile.View(),summary=profile.Summary(),
warnings=warnings.ToArray()};}
public object Save(Dictionary<string,object> payload){
ValidatePayload("playProfileSave",payload);
// Parsing happens before any lock; only storage checks and target resolution run under it.
PlayProfile requested=Profile(payload,false);
return Locked(delegate{return Locked<object>(delegate{
StorageGuard();Snapshot s=Load();Stamp(s,Text(payload,"stamp",512));
Target(requested);
requested.mods=LaunchProfiles.PersistentMods(e,requested.mods);
PlayProfile p;
if(requested.id==""){if(s.Store.profiles.Count>=100)throw new Exception("游玩配置数量已达上限。");
// "N" format yields 32 lowercase hex digits, matching the Id check used by Load and Find.
requested.id=Guid.NewGuid().ToString("N");s.Store.profiles.Add(requested);
}else{p=Find(s,requested.id);s.Store.profiles[s.Store.profiles.IndexOf(p)]=requested;}
requested.updated=DateTime.UtcNow.ToString("o");Persist(s);
return Saved(requested,new string[0]);});},true);}
/// <summary>
/// Builds a profile from the live config, settings files and mods file, recording each file read so
/// it can confirm afterwards that none changed.
/// </summary>
public object Capture(Dictionary<string,object> payload){
ValidatePayload("playProfileCapture",payload);
return Locked(delegate{return Locked<object>(delegate{
StorageGuard();Snapshot s=Load();Stamp(s,Text(payload,"stamp",512));
PlayProfile p=new PlayProfile{id=Guid.NewGuid().ToString("N"),name=Name(Text(payload,"name",100)),
targetKind=Text(payload,"targetKind",20),targetId=Text(payload,"targetId",260),
settings=new Dictionary<string,string>(),shaderId="",updated=DateTime.UtcNow.ToString("o")};
if(!new[]{"normal","save","server"}.Contains(p.targetKind)||p.targetKind=="normal"&&p.targetId!="")
throw new Exception("启动目标无效。");
Target(p);
var inputs=new Dictionary<string,byte[]>();Func<string,int,byte[]> read=delegate(string path,int max){
// Missing files are recorded as null too, so a file created during capture is also detected.
byte[] d=PlayProfileTransaction.Read(path,max);inputs[path]=d;return d;};
byte[] config=read(e.Config,0x200000);if(config==null)throw new Exception("启动配置不存在。");
p.heapGiB=LauncherMaintenance.ProfileHeapGiB(config);
var warnings=new List<string>();
if(!p.heapGiB.HasValue)warnings.Add("当前未设置 Xmx；应用时保留当前堆内存。");
foreach(string file in ViewpointSettings.Files){
byte[] record=read(Path.Combine(e.User,file),MaxStore);if(record==null)continue;
var document=new PropertyDocument(record);
foreach(var pair in document.Values){
var setting=SettingsCatalog.Find(pair.Key);
// Unknown and read-only settings are skipped rather than captured.
if(setting==null||setting.Kind=="readonly")continue;
ViewpointSettings.ValidateEditable(pair.Key,pair.Value);
p.settings[file+"|"+pair.Key]=pair.Value;}
string selected;
if(file=="viewpoint-live.properties"&&document.Values.TryGetValue("graphics.pack",out selected))
p.shaderId=selected;}
if(p.shaderId=="")warnings.Add("当前没有实际光影选择；应用时保留当前光影。");
else{try{ShaderChoice(p.shaderId);}catch{warnings.Add("当前光影选择未安装或无法核实；应用前需重新核对。");}}
byte[] mods=null;
if(p.targetKind!="server"){
string modsFile=p.targetKind=="save"?Path.Combine(SaveProfiles.ResolveSave(e,p.targetId),"mods.txt"):e.Mods;
mods=read(modsFile,MaxStore);
// A save without its own mods.txt falls back to the global mods file.
if(p.targetKind=="save"&&mods==null)mods=read(e.Mods,MaxStore);}
// Managed components are removed to satisfy Mods, which rejects them on later load.
p.mods=p.targetKind=="server"?new string[0]:LaunchProfiles.PersistentMods(e,
SaveProfiles.DefaultMods(mods)).Except(Managed(SaveProfiles.DefaultMods(mods)),StringComparer.Ordinal).ToArray();
// Round-tripping through JSON and Profile puts the captured profile through the same checks as a
// saved one; "updated" is set again because Profile does not set it.
var normalized=PlayProfileJson.Object(PlayProfileJson.Serializer().Serialize(p.View()),MaxStore,12);
p=Profile(normalized,false);
p.updated=DateTime.UtcNow.ToString("o");
if(s.Store.profiles.Count>=100)throw new Exception("游玩配置数量已达上限。");
// Each read is repeated with the same limit as before, 2 MiB for the config.
foreach(KeyValuePair<string,byte[]> before in inputs)
if(!PlayProfileTransaction.Same(before.Value,PlayProfileTransaction.Read(before.Key,
before.Key==e.Config?0x200000:MaxStore)))throw new Exception("捕获期间配置改变，请重试。");
s.Store.profiles.Add(p);Persist(s);
return Saved(p,warnings);});},true);}
public object Delete(string id,string stamp){
// Deleting the selected profile also clears the selection.
return Locked(delegate{StorageGuard();Snapshot s=Load();Stamp(s,stamp);s.Store.profiles.Remove(Find(s,id));
if(s.Store.selectedId==id)s.Store.selectedId="";Persist(s);
return new{stamp=Load().Stamp,selectedId=s.Store.selectedId,notice="已删除 launcher 游玩配置；游戏文件未修改。"};});}
public object Select(string id,string stamp){
// An empty id clears the selection; any other id must exist.
return Locked(delegate{StorageGuard();Snapshot s=Load();Stamp(s,stamp);PlayProfile p=id==""?null:Find(s,id);s.Store.selectedId=id;
Persist(s);return new{stamp=Load().Stamp,selectedId=id,selected=p==null?null:p.View(),
notice="已选择游玩配置；应用需先预览并明确确认。"};});}
public object Export(string id,string stamp){
// Read-only, so no lock is taken; the stamp still has to match.
Snapshot s=Load();Stamp(s,stamp);PlayProfile p=Find(s,id);
// The share format leaves out id, target and timestamp.
string json=PlayProfileJson.Serializer().Serialize(new{format="OrangePlayProfile",version=1,name=p.name,mods=p.mods,
heapGiB=p.heapGiB,shaderId=p.shaderId,settings=p.settings});
if(PlayProfileJson.Utf8.GetByteCount(json)>MaxShare)throw new Exception("分享 JSON 超出大小限制。");
return new{json=json,warnings=new[]{"分享不含本机目标、路径、凭据、Java 授权或组件安装决定。"}};}
public object Import(string json,string stamp,bool confirmed){
if(!confirmed)throw new Exception("导入需明确确认；不会自动应用。");
Dictionary<string,object> d=PlayProfileJson.Object(json,MaxShare,12);
PlayProfileJson.Keys(d,"format","version","name","mods","heapGiB","shaderId","settings");
if(!(d["version"] is int)||(int)d["version"]!=1||Text(d,"format",32)!="OrangePlayProfile")
throw new Exception("分享格式或版本不支持。");
PlayProfile p=Profile(d,true);
return Locked(delegate{return Locked<object>(delegate{
StorageGuard();
Snapshot s=Load();Stamp(s,stamp);
p.mods=LaunchProfiles.PersistentMods(e,p.mods);
if(s.Store.profiles.Count>=100)throw new Exception("游玩配置数量已达上限。");
p.id=Guid.NewGuid().ToString("N");p.updated=DateTime.UtcNow.ToString("o");
s.Store.profiles.Add(p);Persist(s);
return Saved(p,new[]{"已导入到普通本地配置；原目标关联已清除，尚未选择或应用。"});});},true);}
/// <summary>
/// Caps the shader folder at 256 zips (257 taken to detect overflow) and 64 MiB each before
/// scanning packs, then requires one valid pack with the requested id.
/// </summary>
ShaderSelection ShaderChoice(string id){
LauncherMaintenance.NoReparse(e.ShaderDir);
string[] files=Directory.Exists(e.ShaderDir)
?Directory.EnumerateFiles(e.ShaderDir,"*.zip").Take(257).ToArray():new string[0];
if(files.Length>256)throw new Exception("光影目录超出数量限制。");
foreach(string path in files){
LauncherMaintenance.NoReparse(path);
if(new FileInfo(path).Length>67108864L)throw new Exception("光影包超出大小限制。");}
var probe=new ShaderSelection(e.User,Path.Combine(e.Data,"backups"));
ShaderChoice selected=probe.Packs.SingleOrDefault(p=>p.Id==id);
if(selected==null||!selected.Valid)throw new Exception("光影未安装、无效或 ID 冲突。");
return probe;}
/// <summary>
/// Returns the byte-level slots to write and the change list to show, and fingerprints everything
/// the plan depends on: identity, store stamp, profile, each file read (path and hash), shader pack
/// hashes, the mod graph and total memory.
/// </summary>
PlayProfilePlan Plan(Snapshot snapshot,PlayProfile p){
Target(p);var issued=new PlayProfilePlan{Id=p.id,Kind=p.targetKind,Target=p.targetId,Heap=p.heapGiB,Stamp=snapshot.Stamp};
var prints=new List<string>{identity,snapshot.Stamp,PlayProfileJson.Serializer().Serialize(p.View())};
Func<string,int,byte[]> read=delegate(string path,int max){byte[] b=PlayProfileTransaction.Read(path,max);prints.Add(path.ToUpperInvariant()+":"+PlayProfileTransaction.Hash(b));return b;};
byte[] config=read(e.Config,0x200000);if(config==null)throw new Exception("启动 JSON 不存在。");
LauncherMaintenance.ProfileHeapGiB(config);
if(p.heapGiB.HasValue){
// A config slot is added only when the heap change actually alters the bytes.
byte[] after=LauncherMaintenance.PrepareProfileHeap(config,p.heapGiB.Value,memory);
if(!PlayProfileTransaction.Same(config,after)){
issued.Slots.Add(new PlayProfileTransaction.Slot{target="config",before=config,after=after});
issued.Changes.Add(new{group="heap",key="heapGiB",before=(object)LauncherMaintenance.ProfileHeapGiB(config),after=(object)p.heapGiB});}}
var docs=new Dictionary<string,PropertyDocument>();
var bytes=new Dictionary<string,byte[]>();
foreach(string file in ViewpointSettings.Files){
byte[] data=read(Path.Combine(e.User,file),MaxStore);bytes[file]=data;
if(data!=null)docs[file]=new PropertyDocument(data);}
var desired=new Dictionary<string,Dictionary<string,string>>();
foreach(var pair in p.settings){
string[] parts=pair.Key.Split('|');PropertyDocument document;
// Settings only overwrite keys already present in the live file; they never add new keys.
if(!docs.TryGetValue(parts[0],out document)||!document.Values.ContainsKey(parts[1]))
throw new Exception("实际设置文件缺少参数："+pair.Key);
ViewpointSettings.ValidateEditable(parts[1],pair.Value);
if(document.Values[parts[1]]!=pair.Value){
if(!desired.ContainsKey(parts[0]))desired[parts[0]]=new Dictionary<string,string>();
desired[parts[0]][parts[1]]=pair.Value;
issued.Changes.Add(new{group="setting",key=pair.Key,before=(object)document.Values[parts[1]],after=(object)pair.Value});}}
if(p.shaderId!=""){
ShaderSelection shaders=ShaderChoice(p.shaderId);
PropertyDocument live;if(!docs.TryGetValue("viewpoint-live.properties",out live))live=new PropertyDocument(new byte[0]);
string mode;bool hadMode=live.Values.TryGetValue("graphics.mode",out mode);
// An existing mode other than "Modern" blocks the plan; a missing mode is added as "Modern".
if(hadMode&&mode!="Modern")throw new Exception("当前渲染模式请在游戏内调整。");
if(!hadMode)issued.Changes.Add(new{group="setting",key="viewpoint-live.properties|graphics.mode",before=(object)null,after=(object)"Modern"});
if(!desired.ContainsKey("viewpoint-live.properties"))desired["viewpoint-live.properties"]=new Dictionary<string,string>();
desired["viewpoint-live.properties"]["graphics.pack"]=p.shaderId;
desired["viewpoint-live.properties"]["graphics.mode"]="Modern";
if(shaders.Selected!=p.shaderId)issued.Changes.Add(new{group="shader",key="shaderId",before=(object)shaders.Selected,after=(object)p.shaderId});
long consumed=0;
foreach(ShaderChoice pack in shaders.Packs.Where(x=>x.File!=null)){
consumed+=new FileInfo(pack.File).Length;
// Shader packs are hashed under a cumulative 128 MiB budget.
if(consumed>134217728L)throw new Exception("光影累计读取预算不足。");
prints.Add(pack.Id+":"+DlssInstaller.HashFile(pack.File));}}
foreach(KeyValuePair<string,Dictionary<string,string>> pair in desired){
PropertyDocument document;if(!docs.TryGetValue(pair.Key,out document))document=new PropertyDocument(new byte[0]);
byte[] after=ShaderSelection.PreparedProperties(document,pair.Value);
// A settings file that does not exist has null before-bytes, so writing it counts as a change.
if(!PlayProfileTransaction.Same(bytes[pair.Key],after))
issued.Slots.Add(new PlayProfileTransaction.Slot{target=pair.Key,before=bytes[pair.Key],after=after});}
if(p.targetKind!="server"){
string modsFile=p.targetKind=="save"?Path.Combine(SaveProfiles.ResolveSave(e,p.targetId),"mods.txt"):e.Mods;
byte[] mods=read(modsFile,MaxStore);
byte[] inherited=mods;
if(p.targetKind=="save"&&mods==null){
// The save inherits the global list; the slot then creates its own mods.txt.
inherited=read(e.Mods,MaxStore);issued.Warnings.Add("所选存档继承默认模组；确认应用后才创建独立 mods.txt。");}
string[] before=ModConfigurations.ValidatePreflightMods(SaveProfiles.DefaultMods(inherited));
// Managed components are always taken from the global mods file and carried into the target list.
string[] activeManaged=Managed(SaveProfiles.DefaultMods(read(e.Mods,MaxStore)));
if(p.targetKind=="save"){
byte[] global=read(e.Mods,MaxStore);
// For save targets, the global mods file is re-read at write boundaries because its contents
// shaped this plan but it is not itself written.
issued.ValidateSources=delegate{
if(!PlayProfileTransaction.Same(global,PlayProfileTransaction.Read(e.Mods,MaxStore)))
throw new IOException("组件状态已被其他程序修改，请重新预览。");};}
string[] next=LaunchProfiles.PersistentMods(e,activeManaged.Concat(p.mods));
ModConfigurations.SortResult order=ModConfigurations.SortForPlayProfile(e,next,out string graph);
// Any sort error blocks the plan; sort warnings are only shown.
if(order.errors.Length>0)throw new Exception(string.Join("\n",order.errors));
next=order.mods;
prints.Add(graph);issued.Warnings.AddRange(order.warnings);
byte[] after=SaveProfiles.ReplaceDefaultMods(inherited,next);
if(!PlayProfileTransaction.Same(mods,after)){
issued.Slots.Add(new PlayProfileTransaction.Slot{target=p.targetKind=="save"?"saveMods":"defaultMods",before=mods,after=after});
issued.Changes.Add(new{group="mods",key=p.targetKind=="save"?"saveMods":"defaultMods",before=(object)before,after=(object)next});}
}else prints.Add(new ServerProfiles(e.Data).TargetStamp(p.targetId));
if(p.heapGiB.HasValue){
LauncherMemoryInfo memoryBefore=memory();LauncherMemoryInfo memoryAfter=LauncherMaintenance.CalculateMemoryInfo(memoryBefore.TotalGiB,memoryBefore.AvailableGiB);
// Total memory is fingerprinted so a change in installed memory invalidates the preview.
prints.Add("total:"+memoryAfter.TotalGiB);}
if(issued.Slots.Any(slot=>slot.after.Length>(slot.target=="config"?0x200000:MaxStore)))throw new Exception("应用后的配置超出单文件大小限制。");
issued.Fingerprint=PlayProfileTransaction.Hash(Encoding.UTF8.GetBytes(string.Join("\n",prints)));
return issued;}
/// <summary>
/// Runs without a lock; the plan is built twice, the second time from a fresh load, and differing
/// fingerprints mean files changed while reading.
/// </summary>
public object Preview(string id,string stamp){
Snapshot s=Load();Stamp(s,stamp);PlayProfile p=Find(s,id);
var warnings=new List<string>();PlayProfilePlan issued=null;
try{if(PlayProfileTransaction.Pending(e))throw new Exception("游玩配置应用尚未恢复；请先查看配置恢复状态并明确确认恢复。");
e.GuardContent(false);issued=Plan(s,p);
if(issued.Fingerprint!=Plan(Load(),Find(Load(),id)).Fingerprint)throw new Exception("读取期间配置改变，请重新预览。");
}catch(Exception ex){warnings.Add(LauncherJournal.Sanitize(ex.Message));}
string stamp2="";
if(issued!=null&&warnings.Count==0){
if(previews.Count>=16)previews.Clear();
stamp2="playPreview:"+Guid.NewGuid().ToString("N");previews[stamp2]=issued;}
return new{stamp=s.Stamp,previewStamp=stamp2,profile=p.View(),preflight=warnings.Count==0,
changes=issued==null?new object[0]:issued.Changes.ToArray(),
warnings=issued==null?new string[0]:issued.Warnings.Take(100).ToArray(),
blockers=warnings.ToArray(),recovery=Recovery()};}
/// <summary>
/// The token must come from this instance and name the same id; under locks the plan is rebuilt and
/// must match the previewed fingerprint.
/// </summary>
public object Apply(string id,string previewStamp,bool confirmed){
PlayProfilePlan issued;
if(!confirmed)throw new Exception("应用需要当前预览和明确确认。");
if(!previews.TryGetValue(previewStamp??"",out issued)||issued.Id!=id)throw new Exception("应用预览未由本机签发或已失效。");
return Locked(delegate{return Locked<object>(delegate{
StorageGuard();
e.GuardContent(false);
Snapshot before=Load();Stamp(before,issued.Stamp);
PlayProfilePlan fresh=Plan(before,Find(before,id));
if(fresh.Fingerprint!=issued.Fingerprint)throw new Exception("预览后文件或目标已改变，请重新预览。");
// The token is consumed before applying, so it cannot be used for a second apply.
previews.Remove(previewStamp);
return RememberResult(PlayProfileTransaction.Apply(e,fresh,running,memory,delegate(string phase,int index){
boundary(phase,index);
// Source checks run at "beforeWrite" and "beforeReplace", after the caller's boundary callback.
if(fresh.ValidateSources!=null&&(phase=="beforeWrite"||phase=="beforeReplace"))fresh.ValidateSources();},CancelRequested));});},true);}
public object Recover(string stamp,bool confirmed){
if(!confirmed)throw new Exception("恢复需要明确确认。");
// Only stamps this instance reported through List, Preview or an apply result are accepted.
if(!recoveries.Contains(stamp??""))throw new Exception("恢复凭据未由当前本机服务签发，请刷新恢复状态。");
return Locked(delegate{
object value=PlayProfileTransaction.Recover(e,stamp,running,boundary);
// Previews are emptied because recovery changes the files their fingerprints cover.
recoveries.Remove(stamp);previews.Clear();return RememberResult(value);},true);}
}
}
