/*
 * Turns log lines from one launch session into a startup stage, a user-facing message and a
 * deduplicated list of log issues. ObservedLine keeps each line in a bounded raw buffer and in a
 * sanitized display tail. It moves the stage forward on recognised loading lines or on startup
 * signals tagged with the session. Issues come from running the startup log analyzer over the raw
 * buffer, either just before that buffer is trimmed or, throttled, when Snapshot is called.
 * Snapshot also applies the optional timeout and returns a copy of the state.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.RegularExpressions;
namespace SYRONEX {
internal sealed class GameStartupReducer {
 /// <summary>
 /// Matches one log record: a LOG: or DEBUG: severity, a category word, an f: number with optional
 /// t: or st: numbers, an optional "at caller(args)" part, then "&gt;" and the body.
 /// </summary>
 static readonly Regex Record=new Regex(@"^(?<severity>LOG\s*:|DEBUG:)\s*(?<category>[A-Za-z]+)\s+f:[0-9]+(?:\s+(?:t|st):[0-9.]+)*(?:\s+at\s+(?<caller>[A-Za-z0-9_.$]+)(?:\([^\r\n)]{1,100}\))?)?\s*>\s?(?<body>.*)$",RegexOptions.CultureInvariant);
 readonly string target; readonly string session; readonly DateTime started; readonly bool legacyTimeout;
 readonly Queue<string> lines=new Queue<string>();
 readonly Queue<string> rawLines=new Queue<string>(); readonly Queue<DateTime> rawObserved=new Queue<DateTime>(); readonly List<GameLogIssue> issues=new List<GameLogIssue>();
 /// <summary>
 /// rawVersion counts every line ever observed, and analyzedVersion holds the count last analysed.
 /// observationFloor is the rawVersion of the first menu-ready line and stays 0 until one is seen.
 /// </summary>
 int rawBytes; long rawVersion,analyzedVersion,observationFloor; DateTime analyzedUtc=DateTime.MinValue; bool analyzedTerminal;
 internal string Stage,Message; internal bool Complete,Failed,WaitingForInput; internal long ProcessBirth; internal int? ProcessId; internal long? WorkingSetBytes,TotalPhysicalBytes,HeapLimitBytes;
 /// <summary>
 /// legacyTimeout is true here, which enables the switch to the manual stage in Snapshot.
 /// </summary>
 internal GameStartupReducer(GameStartupLaunch launch):this(launch,true){}
 internal GameStartupReducer(GameStartupLaunch launch,bool legacyTimeout){this.legacyTimeout=legacyTimeout;target=launch.TargetKind;session=launch.SessionId;started=launch.StartedUtc;Stage=launch.Stage??"preparing";Message=GameDiagnostics.Sanitize(launch.Message??"正在准备游戏启动");}
 internal void Submitted(){if(Failed||Complete)return;Stage="submitted";Message="启动请求已提交，等待本次游戏进程与加载日志";}
 internal void Fail(string message){if(Complete||Failed)return;Failed=true;WaitingForInput=false;Stage="failed";Message=GameDiagnostics.Sanitize(message??"游戏启动失败");}
 internal void Line(string line){ObservedLine(line,DateTime.UtcNow);}
 internal void ObservedLine(string line,DateTime observedUtc){
  string raw=line??"";if(raw.Length>4096)raw=raw.Substring(0,4096);
  // The +1 counts the newline that joins the lines before analysis.
  int rawLineBytes=System.Text.Encoding.UTF8.GetByteCount(raw)+1;
  // The full buffer is analysed before trimming, so lines about to be dropped still yield issues.
  // Trimming then keeps at most 16 lines and 8192 bytes; for example, reaching 160 lines shrinks
  // the buffer to 16 before the new line is added.
  if(rawLines.Count>=160||rawBytes+rawLineBytes>65536){CollectProblems(observedUtc);while(rawLines.Count>16||rawBytes>8192){string forgotten=rawLines.Dequeue();rawObserved.Dequeue();rawBytes-=System.Text.Encoding.UTF8.GetByteCount(forgotten)+1;}}
  rawLines.Enqueue(raw);rawObserved.Enqueue(observedUtc);rawBytes+=rawLineBytes;rawVersion++;
  if(observationFloor==0 && IsMenuReady(line,session))observationFloor=rawVersion;
  string display=GameDiagnostics.Sanitize(raw);if(display.Length>4096)display=display.Substring(0,4096);
  lines.Enqueue(display);while(lines.Count>80)lines.Dequeue();
  // After ready, failed or manual, lines are still buffered for display and analysis but no longer
  // change the stage.
  if(Complete||Failed||Stage=="manual")return;
  Match match=Record.Match(line??"");if(!match.Success)return;
  string body=match.Groups["body"].Value,category=match.Groups["category"].Value;
  // Menu-ready completes only normal or unspecified targets. For other targets the line falls
  // through and, being in the Lua category, stops at the General check below.
  if(IsMenuReady(line,session)&&(target==null||target=="normal")){Complete=true;WaitingForInput=false;Stage="ready";Message="游戏主菜单已就绪";return;}
  if(IsSignal(line,session,"input-required")){WaitingForInput=true;Stage="authorization";Message="请在游戏中完成确认";return;}
  if(IsSignal(line,session,"target-submitted")||IsSignal(line,session,"target-failed")){Manual("请在游戏中继续所选目标；加载画面已交还控制");return;}
  // Loading progress is taken only from General LOG records that have no caller.
  if(category!="General"||match.Groups["severity"].Value=="DEBUG:"||match.Groups["caller"].Success)return;
  if(body=="Waiting for Java mods approval…"||body=="Waiting for Java mods approval...") {WaitingForInput=true;Stage="authorization";Message="请在游戏的 Java 模组授权窗口中确认；此窗口不会抢占焦点";return;}
  string stage=null,message=null;
  if(body=="Loading Mods"){stage="mods";message="正在加载模组";}
  else if(body=="Loading Scripts"){stage="scripts";message="正在加载游戏脚本";}
  else if(body=="Loading Lua"||body=="Reloading Lua"){stage="lua";message="正在加载 Lua 与游戏界面";}
  else if(body=="Loading Clothing"){stage="clothing";message="正在加载服装资源";}
  else if(body=="Loading models and animations"){stage="models";message="正在加载模型与动画";}
  else if(Regex.IsMatch(body,@"^Loading [A-Za-z0-9_.-]{1,128} texture pack$",RegexOptions.CultureInvariant)){stage="textures";message="正在加载贴图资源";}
  else if(body=="Game booting"){stage="booting";message="游戏正在完成初始化；等待主菜单就绪证据";}
  if(stage!=null){Stage=stage;Message=message;WaitingForInput=false;}
 }
 /// <summary>
 /// Requires a session of 32 lowercase hex characters and a non-DEBUG Lua record with no caller,
 /// whose body is exactly the marker followed by that session.
 /// </summary>
 internal static bool IsMenuReady(string line,string session){if(session==null||!Regex.IsMatch(session,@"\A[a-f0-9]{32}\z",RegexOptions.CultureInvariant))return false;Match m=Record.Match(line??"");return m.Success&&m.Groups["severity"].Value!="DEBUG:"&&m.Groups["category"].Value=="Lua"&&!m.Groups["caller"].Success&&m.Groups["body"].Value=="[OZL-STARTUP] menu-ready "+session;}
 /// <summary>
 /// Rewrites the signal token into the menu-ready token and reuses IsMenuReady, so a signal needs
 /// the same record shape and the same session suffix.
 /// </summary>
 internal static bool IsSignal(string line,string session,string signal){return (line??"").Contains("[OZL-STARTUP] "+signal+" ")&&IsMenuReady((line??"").Replace("[OZL-STARTUP] "+signal+" ","[OZL-STARTUP] menu-ready "),session);}
 internal void Manual(string message){if(Complete||Failed||Stage=="manual")return;Stage="manual";WaitingForInput=false;Message=message;}
 static string Safe(string value,int limit){string v=GameDiagnostics.Sanitize(value??"");return v.Length<=limit?v:v.Substring(0,limit);}
 /// <summary>
 /// Builds a sanitized copy with capped text lengths, at most 8 mods, 8 frames and 6 evidence
 /// entries, and null entries removed. The count is at least 1 and line numbers are at least 0.
 /// IssueKey relies on the non-null arrays this produces.
 /// </summary>
 internal static GameLogIssue DisplayIssue(GameLogIssue value){return value==null?null:new GameLogIssue{ObservationLine=value.ObservationLine,ObservationUtc=value.ObservationUtc,ObservationKey=value.ObservationKey,id=Safe(value.id,128),type=Safe(value.type,128),severity=Safe(value.severity,24),attention=Safe(value.attention,24),impact=Safe(value.impact,256),title=Safe(value.title,160),meaning=Safe(value.meaning,768),advice=Safe(value.advice,768),phase=Safe(value.phase,64),attemptId=Safe(value.attemptId,64),count=Math.Max(1,value.count),mods=(value.mods??new string[0]).Take(8).Select(x=>Safe(x,160)).ToArray(),frames=(value.frames??new GameLogFrame[0]).Where(x=>x!=null).Take(8).Select(x=>new GameLogFrame{mod=Safe(x.mod,160),file=Safe(x.file,160),function=Safe(x.function,160),line=Math.Max(0,x.line)}).ToArray(),evidence=(value.evidence??new GameLogEvidence[0]).Where(x=>x!=null).Take(6).Select(x=>new GameLogEvidence{source=Safe(x.source,96),line=Math.Max(0,x.line),text=Safe(x.text,512)}).ToArray()};}
 static int IssuePriority(GameLogIssue value){return GameLogAnalyzer.Priority(value);}
 static string IssueKey(GameLogIssue value){return value.ObservationKey??(value.type+"|"+value.title+"|"+string.Join("|",value.mods)+"|"+(value.evidence.Length==0?"":value.evidence[0].text));}
 /// <summary>
 /// Skips when no new line has arrived since the last pass. Otherwise it runs at most once per 500
 /// ms, except that the first call after the state becomes ready or failed runs at once.
 /// </summary>
 void AnalyzeProblems(DateTime now){bool terminalState=Complete||Failed;if(rawVersion==analyzedVersion)return;if(analyzedUtc!=DateTime.MinValue&&(now-analyzedUtc).TotalMilliseconds<500&&(!terminalState||analyzedTerminal))return;analyzedUtc=now;analyzedTerminal=terminalState;CollectProblems(now);}
 void CollectProblems(DateTime now){
  // The version is marked before the try, so a pass that throws is not repeated until a new line
  // arrives.
  if(rawVersion==analyzedVersion)return;analyzedVersion=rawVersion;
  try{
   var eligibility=new GameStartupSnapshot{ObservationUtc=now,ObservationFloor=observationFloor};
   DateTime[] observed=rawObserved.ToArray();
   Func<GameLogIssue,GameLogIssue> observe=item=>{GameLogIssue safe=DisplayIssue(item);if(safe==null)return null;safe.ObservationLine=rawVersion-rawLines.Count+item.ObservationLine;safe.ObservationUtc=observed[(int)item.ObservationLine-1];return safe;};
   var report=GameLogAnalyzer.AnalyzeStartupText(string.Join("\n",rawLines.ToArray()),"本次启动",item=>GameStartupComponent.Eligible(eligibility,observe(item)));
   foreach(GameLogIssue item in report.issues??new GameLogIssue[0]){
    GameLogIssue safe=observe(item);
    if(safe==null)continue;string key=IssueKey(safe);
    int index=issues.FindIndex(x=>IssueKey(x)==key||(x.ObservationLine==safe.ObservationLine&&x.type==safe.type));
    // On a match the higher count is kept. The existing entry stays when the new one is no later,
    // no higher in priority and adds no mods or frames; otherwise the new one replaces it.
    if(index>=0){var previous=issues[index];safe.count=Math.Max(safe.count,previous.count);if(safe.ObservationLine<=previous.ObservationLine&&IssuePriority(safe)<=IssuePriority(previous)&&safe.mods.All(m=>previous.mods.Contains(m))&&safe.frames.All(f=>previous.frames.Any(p=>p.mod==f.mod&&p.file==f.file&&p.line==f.line&&p.function==f.function)))continue;issues.RemoveAt(index);}
    // Above 24 entries, ineligible issues are evicted first, then lower-priority ones, then those
    // on earlier lines.
    issues.Add(safe);while(issues.Count>24)issues.Remove(issues.OrderBy(x=>GameStartupComponent.Eligible(eligibility,x)?1:0).ThenBy(IssuePriority).ThenBy(x=>x.ObservationLine).First());
   }
  }catch{}
 }
 internal GameStartupSnapshot Snapshot(DateTime now){
  // With the legacy timeout, an unfinished start turns manual after 90 seconds once a process id
  // is known, and after 180 seconds otherwise.
  if(legacyTimeout&&!Complete&&!Failed&&Stage!="manual"&&(now-started).TotalSeconds>=(ProcessId.HasValue?90:180))Manual("尚未确认游戏就绪，请在游戏窗口继续检查；自动加载画面已结束");
  AnalyzeProblems(now);
  // Issues are ordered by priority, with the newest line first among equals. Each is copied again
  // through DisplayIssue, so callers get new issue objects rather than the stored ones.
  var snapshot=new GameStartupSnapshot{ObservationUtc=now,ObservationFloor=observationFloor,SessionId=session,Stage=Stage,Message=Message,Lines=lines.ToArray(),Issues=issues.OrderByDescending(IssuePriority).ThenByDescending(x=>x.ObservationLine).Select(DisplayIssue).ToArray(),ElapsedSeconds=Math.Max(0,(now-started).TotalSeconds),ProcessId=ProcessId,ProcessBirth=ProcessBirth,WorkingSetBytes=WorkingSetBytes,TotalPhysicalBytes=TotalPhysicalBytes,HeapLimitBytes=HeapLimitBytes,Complete=Complete,Failed=Failed,WaitingForInput=WaitingForInput,CompletedItems=null,TotalItems=null};
  return snapshot;
 }
}}
