/*
 * Stores, sanitizes and checks launcher state, and persists a task journal. The contact gate
 * allows the fixed invite page to open only for an empty payload, and never in test mode. The
 * diagnostics hook sends unhandled exceptions into the journal's rotating log. The journal keeps
 * task history in a JSON file, and every read-modify-save runs inside LauncherNativeState.Locked.
 * Each record carries its owner process's identity so later sessions can mark abandoned runs as
 * interrupted. Launch checks read the game's launch JSON, flatten its vmArgs, and return the first
 * reason that blocks launching, or an empty string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Velopack;

namespace SYRONEX {
internal static class LauncherContact {
  internal const string GroupNumber="123456789";
  internal const string InviteUrl="https://qm.qq.com/q/ExampleInvite";
  /// <summary>
  /// Only a non-null, empty payload passes, so a caller can never choose the destination. Any key
  /// at all throws.
  /// </summary>
  internal static string Resolve(Dictionary<string,object> payload){
    if(payload==null||payload.Count!=0)throw new InvalidOperationException("联系入口不接受网址或路径参数。");
    return InviteUrl;
  }
  /// <summary>
  /// Resolve runs before the test check, so a bad payload fails the same way in test mode. The open
  /// delegate is reached only outside test mode.
  /// </summary>
  internal static void Open(Dictionary<string,object> payload,bool test,Action<string> open){string url=Resolve(payload);if(test)throw new InvalidOperationException("测试模式禁止打开外部页面。");open(url);}
}

internal static class LauncherDiagnostics {
  static string directory;static bool installed;
  /// <summary>
  /// The installed flag makes repeat calls no-ops. The directory saved here is what every later
  /// Write uses.
  /// </summary>
  public static void Install(string data){if(installed)return;installed=true;directory=data;AppDomain.CurrentDomain.UnhandledException+=(s,e)=>Write("未处理异常",e.ExceptionObject as Exception);System.Windows.Forms.Application.ThreadException+=(s,e)=>Write("界面线程异常",e.Exception);Write("启动器会话开始",null);}
  /// <summary>
  /// A new journal is built per write, which also runs its interrupted-task sweep. Every exception
  /// is swallowed so a logging failure cannot escape an exception handler.
  /// </summary>
  public static void Write(string phase,Exception error){try{new LauncherJournal(directory).Diagnostic(phase+(error==null?"":" · "+error));}catch{}}
}

internal sealed class LauncherTaskEvent {
  public string at;public int progress;public string message;
}
internal sealed class LauncherTaskRecord {
  public string id;public string action;public string title;public string started;public string finished;
  /// <summary>
  /// ownerBirth holds the owner's start time in UTC ticks, so a reused PID with a different start
  /// time is not taken for the owner.
  /// </summary>
  public string status;public int progress=-1;public string message;public int ownerPid;public long ownerBirth;
  public List<LauncherTaskEvent> events=new List<LauncherTaskEvent>();
}
internal sealed class LauncherTaskStore {
  public int version=1;public List<LauncherTaskRecord> history=new List<LauncherTaskRecord>();
}
internal sealed class LauncherJournal {
  static readonly Regex SensitiveKey=new Regex("(?i)^(password|passwd|userPassword|serverPassword|token|ticket|authorization|userCipher|serverCipher)$");
  readonly string file,logFile;string activeId;
  /// <summary>
  /// Under the file lock, running tasks whose owner is gone become interrupted. The store is saved
  /// only if at least one changed.
  /// </summary>
  public LauncherJournal(string data){file=Path.Combine(data,"diagnostics","tasks.json");logFile=Path.Combine(data,"diagnostics","launcher.log");LauncherNativeState.Locked(file,()=>{LauncherTaskStore store=Read();bool changed=false;foreach(var t in store.history.Where(t=>t.status=="running")){if(!OwnerAlive(t)){t.status="interrupted";t.finished=DateTime.UtcNow.ToString("o");t.message="上次任务中断；实际文件状态请在对应页面刷新核对。";changed=true;}}if(changed)Save(store);return true;});}
  /// <summary>
  /// A store with the wrong version, null parts, more than 60 tasks or any task over 120 events
  /// throws instead of being overwritten.
  /// </summary>
  LauncherTaskStore Read(){LauncherTaskStore store=LauncherNativeState.Read(file,()=>new LauncherTaskStore());if(store==null||store.version!=1||store.history==null||store.history.Count>60||store.history.Any(t=>t==null||t.events==null||t.events.Count>120))throw new Exception("任务记录无效，未覆盖。");return store;}
  /// <summary>
  /// Any failure, such as an exited process or unreadable start time, counts as not alive.
  /// </summary>
  static bool OwnerAlive(LauncherTaskRecord r){try{using(Process process=Process.GetProcessById(r.ownerPid))return !process.HasExited&&process.StartTime.ToUniversalTime().Ticks==r.ownerBirth;}catch{return false;}}
  public static string Sanitize(string text){
    string value=ScrubText(text??"",0);
    // After scrubbing, control characters other than newline and tab are dropped and the result is
    // cut to 4000 characters.
    return new string(value.Where(c=>!char.IsControl(c)||c=='\n'||c=='\t').Take(4000).ToArray());
  }
  /// <summary>
  /// Builds a scrubbed copy. Values under sensitive keys are replaced, arrays are mapped, and
  /// strings go back through ScrubText. Past depth 8 a placeholder stands in.
  /// </summary>
  static object ScrubObject(object value,int depth){ if(depth>8)return "[深层内容已隐藏]"; var dict=value as Dictionary<string,object>; if(dict!=null){var copy=new Dictionary<string,object>();foreach(var entry in dict)copy[entry.Key]=SensitiveKey.IsMatch(entry.Key)?"[已隐藏]":ScrubObject(entry.Value,depth+1);return copy;} object[] items=value as object[]; if(items!=null)return items.Select(v=>ScrubObject(v,depth+1)).ToArray(); if(value is string)return ScrubText((string)value,depth+1);return value; }
  static string ScrubText(string text,int depth){
    if(depth>8)return "[深层内容已隐藏]";
    if(text.Length>65536)text=text.Substring(0,65536);
    // Text starting with { or [ is parsed, scrubbed structurally and re-serialized. If parsing
    // fails, the regex passes below handle it.
    string trimmed=text.TrimStart(); if(trimmed.StartsWith("{")||trimmed.StartsWith("[")){try{var serializer=new JavaScriptSerializer{MaxJsonLength=65536,RecursionLimit=24};return serializer.Serialize(ScrubObject(serializer.DeserializeObject(text),depth+1));}catch{}}
    // Hides everything after a sensitive word followed by = or :, allowing escaped quotes in
    // between, up to the end of the line. For example, "token: abc def" becomes "token=[已隐藏]".
    text=Regex.Replace(text,"(?i)(password|passwd|userPassword|serverPassword|token|ticket|authorization|userCipher|serverCipher)(?:\\\\*[\"'])?\\s*[=:][^\\r\\n]*","$1=[已隐藏]");
    // For example, "connect host pw" keeps "connect" and hides the rest of that line.
    return Regex.Replace(text,"(?i)(connect|login)\\s+[^\\r\\n]*","$1 [连接参数已隐藏]");
  }
  /// <summary>
  /// The new record goes to the front, history is cut to 50, and its id becomes this instance's
  /// activeId, which Update and Finish act on.
  /// </summary>
  public string Begin(string action,string title){return LauncherNativeState.Locked(file,()=>{LauncherTaskStore store=Read();LauncherTaskRecord r;using(Process p=Process.GetCurrentProcess())r=new LauncherTaskRecord{id=Guid.NewGuid().ToString("N"),action=Sanitize(action),title=Sanitize(title),started=DateTime.UtcNow.ToString("o"),status="running",message="正在准备",ownerPid=p.Id,ownerBirth=p.StartTime.ToUniversalTime().Ticks};store.history.Insert(0,r);store.history=store.history.Take(50).ToList();activeId=r.id;Save(store);Append(r.title+" · 开始");return r.id;});}
  /// <summary>
  /// Progress below 0 becomes -1 and above 100 becomes 100. Only the last 100 events are kept.
  /// Nothing happens without an active, still-running record.
  /// </summary>
  public void Update(int progress,string message){if(activeId==null)return;LauncherNativeState.Locked(file,()=>{LauncherTaskStore store=Read();LauncherTaskRecord r=store.history.FirstOrDefault(x=>x.id==activeId);if(r==null||r.status!="running")return false;r.progress=progress<0?-1:Math.Min(100,progress);r.message=Sanitize(message);r.events.Add(new LauncherTaskEvent{at=DateTime.UtcNow.ToString("o"),progress=r.progress,message=r.message});r.events=r.events.Skip(Math.Max(0,r.events.Count-100)).ToList();Save(store);Append(r.message);return true;});}
  /// <summary>
  /// Status is checked before activeId, so a bad status throws even with no task. completed forces
  /// 100, and other outcomes turn a 100 back to -1. activeId is cleared only if the record was
  /// found.
  /// </summary>
  public void Finish(string status,string message){if(!new[]{"completed","partial","failed","cancelled"}.Contains(status))throw new Exception("无效任务结果。");if(activeId==null)return;LauncherNativeState.Locked(file,()=>{LauncherTaskStore store=Read();LauncherTaskRecord r=store.history.FirstOrDefault(x=>x.id==activeId);if(r==null)return false;r.status=status;r.finished=DateTime.UtcNow.ToString("o");r.message=Sanitize(message);if(status=="completed")r.progress=100;else if(r.progress==100)r.progress=-1;Save(store);Append(r.title+" · "+status+" · "+r.message);activeId=null;return true;});}
  /// <summary>
  /// Drops tasks from the tail (oldest) until the serialized UTF-8 size is at most 1,400,000 bytes.
  /// With one task left it drops that task's oldest events, and throws if a single event is still
  /// too large.
  /// </summary>
  void Save(LauncherTaskStore store){while(Encoding.UTF8.GetByteCount(LauncherNativeState.Json.Serialize(store))>1400000){if(store.history.Count>1)store.history.RemoveAt(store.history.Count-1);else if(store.history.Count==1&&store.history[0].events.Count>1)store.history[0].events.RemoveAt(0);else throw new Exception("任务记录超过容量限制。");}LauncherNativeState.Write(file,store);}
  public void Diagnostic(string message){LauncherNativeState.Locked(file,()=>{Append(message);return true;});}
  /// <summary>
  /// Past 1 MiB the log moves to .previous, replacing any older one. Each line is a UTC timestamp
  /// plus the sanitized message, written as UTF-8 without a BOM.
  /// </summary>
  void Append(string message){LauncherMaintenance.NoReparse(logFile);Directory.CreateDirectory(Path.GetDirectoryName(logFile));if(File.Exists(logFile)&&new FileInfo(logFile).Length>1048576){string previous=logFile+".previous";LauncherMaintenance.NoReparse(previous);if(File.Exists(previous))File.Delete(previous);File.Move(logFile,previous);}File.AppendAllText(logFile,DateTime.UtcNow.ToString("o")+" "+Sanitize(message)+Environment.NewLine,new UTF8Encoding(false));}
  /// <summary>
  /// active is the first running task whose owner still lives. The list is capped at 40.
  /// </summary>
  public object Snapshot(){return LauncherNativeState.Locked(file,()=>{LauncherTaskStore store=Read();return new{active=store.history.FirstOrDefault(r=>r.status=="running"&&OwnerAlive(r)),tasks=store.history.Take(40).ToArray(),root=Path.GetDirectoryName(file)};});}
}

internal static class LauncherLaunch {
  /// <summary>
  /// For example, -Xmx4g gives value 4 and scale 1073741824, which passes because 4 ≤
  /// long.MaxValue/scale. Leading zeros, other units and values too large for long fail.
  /// </summary>
  static bool ValidHeap(string arg){Match m=Regex.Match(arg,"^-Xm[xs]([1-9]\\d*)([kKmMgG]?)$");long value;if(!m.Success||!long.TryParse(m.Groups[1].Value,out value))return false;string unit=m.Groups[2].Value.ToLowerInvariant();long scale=unit=="g"?1073741824L:unit=="m"?1048576L:unit=="k"?1024L:1L;return value<=long.MaxValue/scale;}
  /// <summary>
  /// This is a lazy iterator, so its exceptions appear only when enumerated. At the root it yields
  /// vmArgs, then each windows sub-object's arguments. Below the root it recurses into every nested
  /// object.
  /// </summary>
  internal static IEnumerable<string> Arguments(Dictionary<string,object> cfg,bool root=true){object raw;if(cfg.TryGetValue("vmArgs",out raw)){if(raw is string||!(raw is IEnumerable))throw new Exception("vmArgs必须是字符串数组");foreach(object o in (IEnumerable)raw){if(!(o is string))throw new Exception("vmArgs含非字符串");string a=(string)o;if(a.StartsWith("-Xmx",StringComparison.Ordinal)||a.StartsWith("-Xms",StringComparison.Ordinal)){if(!ValidHeap(a))throw new Exception("堆内存参数无效");}yield return a;}}if(root){if(cfg.TryGetValue("windows",out raw)){var branch=raw as Dictionary<string,object>;if(branch==null)throw new Exception("windows分支格式无效");foreach(var v in branch.Values){var part=v as Dictionary<string,object>;if(part==null)throw new Exception("windows分支格式无效");foreach(var i in Arguments(part,false))yield return i;}}}
    else foreach(var child in cfg.Values.OfType<Dictionary<string,object>>())foreach(var i in Arguments(child,false))yield return i;}
  public static string Reason(Engine e,bool busy,bool running){return ReasonCore(e,busy,running,false);}
  internal static string PreparationReason(Engine e,bool busy,bool running){return ReasonCore(e,busy,running,true);}
  /// <summary>
  /// Returns the first matching reason. Pending recoveries come before busy or running, and an
  /// empty string means launch is allowed.
  /// </summary>
  static string ReasonCore(Engine e,bool busy,bool running,bool preparing){
    if(PlayProfileTransaction.Pending(e))return "游玩配置应用尚未恢复；请先查看配置恢复状态并明确确认恢复。";
    if(BuddyTakeover.Pending(e))return "旧 Buddy 参数接管尚未恢复，请先检查维护页恢复状态。";
    if(busy)return "正在执行任务，请等待完成或取消后再启动。";
    if(running)return "游戏已经运行，请切回游戏或退出后再启动。";
    if(File.Exists(Path.Combine(e.Data,"workshop-rebuild.pending")))return "工坊重新下载尚未完成，不能标记为就绪。请完成重新下载。";
    if(!File.Exists(Path.Combine(e.Game,"ProjectZomboid64.exe"))||!File.Exists(e.Config))return"游戏目录不完整，请重新选择游戏目录。";
    // Any exception from reading, deserializing or enumerating arguments yields the generic parse
    // message.
    try{string j=File.ReadAllText(e.Config);if(!BuddyLaunchArguments.CleanJson(j).Safe)return"启动 JSON 存在不明确的 Buddy 参数或格式，请在组件或维护页核对。";var cfg=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(j);if(cfg==null||!cfg.ContainsKey("vmArgs")||!(cfg["vmArgs"] is IEnumerable)||cfg["vmArgs"] is string)return "启动配置无有效 vmArgs，请修复游戏启动配置。";var args=Arguments(cfg,true).ToList();
      if(args.Any(a=>a.IndexOf("-javaagent:OrangeShootPresentation",StringComparison.OrdinalIgnoreCase)>=0))return "检测到旧开镜 Java 启动插件，请先在组件页重新安装修复旧启动项。";
      // When preparing, a -javaagent this tool can prepare is let through even if it is not yet
      // owned.
      if(args.Any(a=>a.StartsWith("-javaagent:",StringComparison.OrdinalIgnoreCase)&&!GameStartupComponent.IsOwnedArgument(e,a)&&(!preparing||!GameStartupComponent.CanPrepareOwnedArgument(e,a))))return "检测到旧式或未支持的 Java 启动插件；本工具的 Buddy 使用 -agentlib:zbNative。请先重新安装基础组件或自行核对其他插件，工具未改动这些配置。";
      // Only the exact -agentlib:zbNative form is accepted. More than one Known argument counts as
      // a duplicate, and one Known argument requires both Buddy files in the game folder.
      if(args.Any(a=>!string.Equals(a,"-agentlib:zbNative",StringComparison.OrdinalIgnoreCase)&&(BuddyLaunchArguments.Classify(a)!=BuddyArgumentKind.None||a.StartsWith("-agentlib:zbNative",StringComparison.OrdinalIgnoreCase))))return "启动配置存在旧式或自定义 Buddy 参数，请在组件或维护页核对。";int known=args.Count(a=>BuddyLaunchArguments.Classify(a)==BuddyArgumentKind.Known);if(known>1)return "启动配置存在重复 Buddy 参数，请在组件页安装修复。";if(known>0&&(!File.Exists(Path.Combine(e.Game,"ZombieBuddy.jar"))||!File.Exists(Path.Combine(e.Game,"zbNative.dll"))))return "Buddy 启动文件缺失，请先安装基础组件或卸载启用配置。";}catch{return "启动配置无法解析，请修复 ProjectZomboid64.json。";}return "";}
}

internal sealed class LauncherMemoryInfo {
  public int TotalGiB;public int AvailableGiB;public int MaximumHeapGiB;public int RecommendedHeapGiB;
}
}
