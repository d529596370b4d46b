/*
 * Holds a fixed catalogue of optional add-ons and finds, checks and switches them on or off.
 * Resolve looks for the add-on's downloaded "mods" folder. It merges key=value metadata from a
 * shared common file and the best matching version subfolder, and keeps any declared Java archive
 * inside that folder. Preload then reads the archive's manifest. Switch serializes edits under a
 * named mutex. SwitchUnlocked rewrites the single "mods { }" block through BuildDefault, keeps a
 * backup, and replaces the list only if no one changed it since it was read. SettingInfo checks
 * setting values by kind, range, choice list and key-name grammar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Management;
using System.IO.Compression;
using System.Media;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Web;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Velopack;
using Velopack.Sources;

namespace SYRONEX {
internal static class ViewpointAddons {
 public static readonly ViewpointAddon[] All = new ViewpointAddon[]{
  new ViewpointAddon("shelves",3815931973,"ProjectViewpointShelves","KK 动态货架","按库存显示空、少量和满货架；兼容 6244 模型。",""),
  new ViewpointAddon("surface",3814398576,"ViewpointSurface","Surface Fix · 表面修复","修复墙面、窗户和天花板贴图。",""),
  new ViewpointAddon("door",3812151347,"ViewpointDoor","Door Fix · 门修复","修复门两侧光照、贴图与开关外观。",""),
  new ViewpointAddon("roofs",3814178814,"ViewpointTileFix","Complete Roofs · 完整屋顶","补齐缺失屋顶、山墙与拐角。","多人仍为实验。移除前按作者说明关闭 Complete the roofs 并访问曾加载区域；可能有已保存的标记瓦片。"),
  new ViewpointAddon("foraging",3814994364,"ViewpointForaging","Viewpoint 搜寻与追踪","3D 搜寻标记、踪迹、搜索范围与拾取提示。","开启 3D 搜寻界面，显示标记与追踪信息。"),
  new ViewpointAddon("fishing",3814560827,"FishingView","Viewpoint 钓鱼","鱼线、浮漂、视线抛竿与水面鱼点。","包含水面效果，可与当前光影搭配调整。"),
  new ViewpointAddon("weather",3813908957,"ViewpointTrueWeathers","True Weathers · 天气与光照","仅视觉模块；不安装 Gameplay，不改服务器。","作者可能自动选用专用光影；请在模组选项保留其他光影。服务器共享积雪与玩法需服务端配合，不在本预设中。"),
  new ViewpointAddon("trees",3813172420,"ProjectViewpointNearVegetation","KK 动态季节树木","3D 树冠、风动、落叶与积雪；先用 Medium 密度。","树木密集时可降低密度，减少渲染开销。")};
 /// <summary>
 /// Throws instead of returning null, so BuildDefault and SwitchUnlocked reject an unknown key
 /// before touching any file. The first entry whose Key matches wins.
 /// </summary>
 public static ViewpointAddon Get(string key){var x=System.Linq.Enumerable.FirstOrDefault(All,z=>z.Key==key);if(x==null)throw new Exception("未知可选扩展。");return x;}
 public static Dictionary<string,string> Metadata(string path){
  // A missing file gives an empty dictionary, not an error. Files over 256 KiB throw.
  LauncherMaintenance.NoReparse(path);if(!File.Exists(path))return new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  if(new FileInfo(path).Length>262144)throw new Exception("模组元数据过大。");var r=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  // Splits at the first '=' only, so "id = a=b" gives key "id" and value "a=b". Lines with no '='
  // or a leading '=' are skipped, and a later duplicate key overwrites an earlier one.
  foreach(var line in File.ReadAllLines(path)){int i=line.IndexOf('=');if(i>0)r[line.Substring(0,i).Trim()]=line.Substring(i+1).Trim();}return r;}
 /// <summary>
 /// If the game version can't be read, 42.0 is assumed. Then only subfolders named "42" or "42.0"
 /// can be chosen.
 /// </summary>
 public static AddonFiles Find(Engine e,ViewpointAddon a){return Resolve(e,a,GameVersionProbe.Read(e.Game)??new Version(42,0));}
 internal static AddonFiles Find(Engine e,ViewpointAddon a,LaunchReadBudget budget){return Resolve(e,a,GameVersionProbe.Read(e.Game)??new Version(42,0),budget);}
 internal static Dictionary<string,string> Metadata(string path,LaunchReadBudget budget){
  if(budget==null)return Metadata(path);
  // The budget supplies the bytes, capped at 256 KiB, and null data gives an empty map. Splitting
  // on '\n' leaves a trailing '\r', which Trim removes.
  var data=budget.Read(path,256*1024);var r=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);if(data==null)return r;
  foreach(var line in Encoding.UTF8.GetString(data).TrimStart('\uFEFF').Split('\n')){int i=line.IndexOf('=');if(i>0)r[line.Substring(0,i).Trim()]=line.Substring(i+1).Trim();}return r;}
 internal static AddonFiles Resolve(Engine e,ViewpointAddon a,Version version){return Resolve(e,a,version,null);}
 internal static AddonFiles Resolve(Engine e,ViewpointAddon a,Version version,LaunchReadBudget budget){
  var root=Path.Combine(InstallWorkflow.Source(e,a.Item,budget),"mods");LauncherMaintenance.NoReparse(root);if(!Directory.Exists(root))throw new Exception("扩展尚未下载。");
  // Turns undefined build and revision parts (-1) into 0. Without this, 42.5 would compare lower
  // than a folder parsed as 42.5.0.0.
  var contractVersion=new Version(version.Major,version.Minor,Math.Max(0,version.Build),Math.Max(0,version.Revision));
  var versionCandidates=new List<AddonFiles>();
  foreach(var folder in budget==null?Directory.GetDirectories(root):budget.Directories(root)){
   LauncherMaintenance.NoReparse(folder);
   // Values start from common/mod.info. With no version subfolder, the folder itself stands in at
   // version 0.0.0.0.
   var common=Path.Combine(folder,"common","mod.info");var values=Metadata(common,budget);var direct=folder;var directVersion=new Version(0,0,0,0);
   foreach(var child in budget==null?Directory.GetDirectories(folder):budget.Directories(folder)){LauncherMaintenance.NoReparse(child);Version folderVersion;
    // A name without a dot gets ".0" added, because Version.TryParse needs two parts: "42" becomes
    // 42.0. Only major version 42 is considered.
    if(Version.TryParse(Path.GetFileName(child).Contains(".")?Path.GetFileName(child):Path.GetFileName(child)+".0",out folderVersion)&&folderVersion.Major==42){
     var supported=new Version(folderVersion.Major,folderVersion.Minor,Math.Max(0,folderVersion.Build),Math.Max(0,folderVersion.Revision));
     // Picks the highest subfolder not newer than the game. Example: game 42.5 with folders 42,
     // 42.3 and 42.8 selects 42.3.
     if(supported<=contractVersion&&supported>directVersion){direct=child;directVersion=supported;}}}
   // Skips a folder that has a common file but no usable version subfolder and no mod.info of its
   // own.
   if(direct==folder&&File.Exists(common)&&!File.Exists(Path.Combine(folder,"mod.info")))continue;
   // Version-specific keys override the common ones.
   var directInfo=Path.Combine(direct,"mod.info");if(File.Exists(directInfo))foreach(var kv in Metadata(directInfo,budget))values[kv.Key]=kv.Value;
   // Only folders whose merged id equals a.Id become candidates. Info records the file that wins,
   // the version one if present.
   string info=File.Exists(directInfo)?directInfo:common;string id;if(!values.TryGetValue("id",out id)||id!=a.Id)continue;
   string jar=null;string rel;if(values.TryGetValue("javaJarFile",out rel)){
    // Rejects rooted paths and any ".." segment before combining.
    if(Path.IsPathRooted(rel)||rel.Split(new[]{'/','\\'}).Any(x=>x=="..")) throw new Exception("Java 扩展路径越界。");
    foreach(var basePath in new[]{direct,Path.Combine(folder,"common")}.Distinct()){
     // The prefix includes a trailing separator, so a sibling such as "folder2" can't pass for
     // "folder". The version folder is tried before common.
     var candidate=Path.GetFullPath(Path.Combine(basePath,rel));if(!candidate.StartsWith(Path.GetFullPath(folder)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("Java 扩展路径越界。");
     LauncherMaintenance.NoReparse(candidate);
     if(File.Exists(candidate)){jar=candidate;break;}}
    // The archive must exist and end in .jar, and its relative path must not go through a "server"
    // directory.
    if(jar==null||!jar.EndsWith(".jar",StringComparison.OrdinalIgnoreCase)||rel.Replace('\\','/').Contains("/server/")) throw new Exception("客户端 Java 文件缺失或无效。");
   }versionCandidates.Add(new AddonFiles{Folder=folder,Info=info,Jar=jar,Metadata=values});
  }
  // Zero matches and several matches both fail, so no folder is ever picked at random.
  if(versionCandidates.Count!=1)throw new Exception("扩展来源缺失或重复，不能确认加载文件。");
  return versionCandidates[0];}
 /// <summary>
 /// Looks for a "mod = Id," line anywhere in the list, with an optional backslash before the id.
 /// The match is case-sensitive.
 /// </summary>
 public static bool Enabled(Engine e,ViewpointAddon a){return File.Exists(e.Mods)&&Regex.IsMatch(File.ReadAllText(e.Mods),@"(?m)^\s*mod\s*=\s*\\?"+Regex.Escape(a.Id)+@"\s*,");}
 public static bool Preload(AddonFiles files){
  // Preload needs two things: metadata javaPreload=true, case-insensitive, and a manifest line
  // "ZB-Preload: true".
  if(files.Jar==null)return false;string value;if(!files.Metadata.TryGetValue("javaPreload",out value)||!value.Equals("true",StringComparison.OrdinalIgnoreCase))return false;
  // A missing or over-64 KiB manifest, or any read error, gives false.
  try{using(var z=ZipFile.OpenRead(files.Jar)){var m=z.GetEntry("META-INF/MANIFEST.MF");if(m==null||m.Length>64*1024)return false;using(var r=new StreamReader(m.Open()))return Regex.IsMatch(r.ReadToEnd(),@"(?im)^ZB-Preload:\s*true\s*$");}}catch{return false;}}
 internal static bool Preload(AddonFiles files,LaunchReadBudget budget){
  if(budget==null)return Preload(files);
  if(files.Jar==null)return false;string value;if(!files.Metadata.TryGetValue("javaPreload",out value)||!value.Equals("true",StringComparison.OrdinalIgnoreCase))return false;
  try{
   LauncherMaintenance.NoReparse(files.Jar);
   using(var s=new FileStream(files.Jar,FileMode.Open,FileAccess.Read,FileShare.Read)){
    // Charges the archive size (cap 128 MiB) and then the manifest size (cap 64 KiB) to the
    // budget. An oversized manifest or an exception calls budget.Unknown() before returning false.
    budget.Charge(s.Length,128*1024*1024);
    using(var z=new ZipArchive(s,ZipArchiveMode.Read)){var m=z.GetEntry("META-INF/MANIFEST.MF");if(m==null)return false;if(m.Length>64*1024){budget.Unknown();return false;}
     budget.Charge(m.Length,64*1024);
     using(var r=new StreamReader(m.Open()))return Regex.IsMatch(r.ReadToEnd(),@"(?im)^ZB-Preload:\s*true\s*$");}}
  }catch{budget.Unknown();return false;}}
 public static string BuildDefault(string text,string key,bool on){
  // [^}]* means the body can't hold a '}'. Exactly one mods block must exist, or the method
  // throws.
  var addon=Get(key);var matches=Regex.Matches(text,@"\bmods\s*\{(?<body>[^}]*)\}");
  if(matches.Count!=1)throw new Exception("模组清单格式无法识别。");var m=matches[0];var body=m.Groups["body"].Value;
  // Removes every existing line for this id, along with the rest of that line and its line break.
  var clean=Regex.Replace(body,@"(?m)^[ \t]*mod\s*=\s*\\?"+Regex.Escape(addon.Id)+@"\s*,[^\r\n]*(?:\r?\n|$)","");
  if(!on)return text.Substring(0,m.Groups["body"].Index)+clean+text.Substring(m.Groups["body"].Index+body.Length);
  // If the entry is already present, the text comes back unchanged, so SwitchUnlocked reports no
  // change.
  if(Regex.IsMatch(body,@"(?m)^\s*mod\s*=\s*\\?"+Regex.Escape(addon.Id)+@"\s*,"))return text;
  // Adds the entry at the end of the body, just before '}', using the file's own line ending.
  string nl=text.Contains("\r\n")?"\r\n":"\n";clean=clean+"    mod = "+addon.Id+","+nl;
  return text.Substring(0,m.Groups["body"].Index)+clean+text.Substring(m.Groups["body"].Index+body.Length);}
 public static string Switch(Engine e,string key,bool on){
  // Hashes the upper-cased full user path, so different spellings of one path share a lock.
  // "Local\" limits the mutex to the current session.
  var name="Local\\OrangeLaunch-"+DlssInstaller.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(e.User).ToUpperInvariant()));
  using(var mutex=new Mutex(false,name)){
   bool acquired=false;
   // Waits up to 5 s. An abandoned mutex still counts as acquired, so a crashed holder doesn't
   // block later edits.
   try{try{acquired=mutex.WaitOne(5000);}catch(AbandonedMutexException){acquired=true;}if(!acquired)throw new Exception("其他启动或配置写入正在处理，请稍后重试。");return SwitchUnlocked(e,key,on);}
   finally{if(acquired)mutex.ReleaseMutex();}
  }}
 static string SwitchUnlocked(Engine e,string key,bool on){
  // Enabling requires the base to be ready and Find to succeed. Disabling skips both, so an add-on
  // whose files are gone can still be switched off.
  e.Guard();var a=Get(key);if(on){if(!ShootClient.BaseReady(e))throw new Exception("请先安装 Viewpoint 与 Buddy。");Find(e,a);}
  LauncherMaintenance.NoReparse(e.Mods);if(!File.Exists(e.Mods))throw new Exception("本地模组清单尚未生成。");
  // The strict UTF-8 decoder throws on invalid bytes instead of silently replacing them.
  var original=File.ReadAllBytes(e.Mods);var text=new UTF8Encoding(false,true).GetString(original).TrimStart('\uFEFF');var next=BuildDefault(text,key,on);if(next==text)return "扩展状态未改变。";
  // The original bytes go into a fresh backup folder before any write.
  var backup=Path.Combine(e.Data,"backups","addon-"+Guid.NewGuid().ToString("N"));LauncherMaintenance.NoReparse(backup);Directory.CreateDirectory(backup);File.WriteAllBytes(Path.Combine(backup,"default.txt"),original);
  string tmp=e.Mods+".addon-"+Guid.NewGuid().ToString("N");
  // After the temp file is written, the list is read again and compared with the original bytes. A
  // change made meanwhile aborts the switch; otherwise File.Replace puts the temp file in place.
  // The finally block removes a leftover temp file.
  try{File.WriteAllText(tmp,next,new UTF8Encoding(false));e.Guard();if(!original.SequenceEqual(File.ReadAllBytes(e.Mods)))throw new Exception("清单在安装期间改变，未覆盖。");File.Replace(tmp,e.Mods,null);}
  finally{if(File.Exists(tmp))File.Delete(tmp);}
  // Appends the add-on's warning text to the status message.
  return(on?"已启用，下次启动应用。":"已停用本地清单，下载文件保留。服务器强制加载不由此开关控制。")+"\r\n"+a.Warning;}
}
internal sealed class SettingInfo {
 public string Name,Group,Description,Kind;public string[] Choices;public double? Minimum,Maximum;
 /// <summary>
 /// Choices come from a '|'-separated string. Null means there is no list.
 /// </summary>
 public SettingInfo(string name,string group,string description,string kind,string choices=null){Name=name;Group=group;Description=description;Kind=kind;Choices=choices==null?null:choices.Split('|');}
 public void Validate(string value){
  if(Kind=="bool"&&value!="true"&&value!="false")throw new Exception(Name+" 必须是 true 或 false。");
  // Numbers must be finite and non-negative. "integer" also needs int.TryParse, so "3.0" fails.
  // Minimum and Maximum are checked only when set.
  if((Kind=="number"||Kind=="integer")){double d;int i;if(!double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out d)||double.IsNaN(d)||double.IsInfinity(d)||d<0||(Kind=="integer"&&!int.TryParse(value,NumberStyles.Integer,CultureInfo.InvariantCulture,out i)))throw new Exception(Name+" 必须是非负的有效"+(Kind=="integer"?"整数":"数值")+"。");if((Minimum.HasValue&&d<Minimum.Value)||(Maximum.HasValue&&d>Maximum.Value))throw new Exception(Name+" 超出作者当前范围："+Minimum+"—"+Maximum);}
  if(Choices!=null&&!System.Linq.Enumerable.Contains(Choices,value))throw new Exception(Name+" 必须选择列出的有效值。");
  if(Kind=="key"){
   // An empty string passes this check, which unbinds the key.
   if(!Regex.IsMatch(value,@"^[A-Z0-9_+, ]*$"))throw new Exception("快捷键使用英文大写名称，例如 O、SHIFT+O；空值表示解绑。");
   // Splits on '+' and ','. "SHIFT+O, F5" checks SHIFT, O and F5 separately, and F1 to F24 are
   // accepted.
   var known=System.Linq.Enumerable.Select(value.Split(new[]{'+',','},StringSplitOptions.RemoveEmptyEntries),s=>s.Trim());
   foreach(var k in known)if(!Regex.IsMatch(k,@"^(?:[A-Z]|[0-9]|F(?:[1-9]|1[0-9]|2[0-4])|SHIFT|CTRL|ALT|LSHIFT|RSHIFT|LCONTROL|RCONTROL|LMENU|RMENU|SPACE|TAB|RETURN|ESCAPE|INSERT|DELETE|HOME|END|PRIOR|NEXT|UP|DOWN|LEFT|RIGHT|BACK|CAPITAL|NUMPAD[0-9]|ADD|SUBTRACT|MULTIPLY|DIVIDE|DECIMAL)$"))throw new Exception("未识别的按键名称："+k+"。请核对游戏里的实际键名。");}}}}
