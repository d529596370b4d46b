/*
 * Routes launch stage updates to one startup monitor per session. A "preparing" stage for a new
 * session disposes any running monitor and starts a fresh one. Later stages reach the monitor only
 * when their session matches. The monitor's snapshots are turned into issue writes for that
 * session, with repeats skipped.
 */
using System;

namespace SYRONEX {
internal sealed class GameStartupObserver : IDisposable {
 readonly Func<GameStartupLaunch,Action<GameStartupSnapshot>,IGameStartupMonitor> factory;
 readonly object gate=new object(); IGameStartupMonitor monitor; volatile string session; volatile bool disposed;
 internal GameStartupObserver():this((launch,changed)=>new GameStartupMonitor(launch,changed,false)){}
 internal GameStartupObserver(Func<GameStartupLaunch,Action<GameStartupSnapshot>,IGameStartupMonitor> factory){this.factory=factory;}
 /// <summary>
 /// The launch is copied, so the monitor keeps its own values. lastIssue advances only when
 /// WriteIssues returns true, so a failed write is tried again on the next snapshot with the same
 /// identity. Snapshots from a replaced session, or arriving after disposal, are dropped.
 /// </summary>
 internal void Handle(GameStartupLaunch launch){if(launch==null)return;lock(gate){if(disposed)return;if(launch.Stage=="preparing"){if(session==launch.SessionId)return;Clear();session=launch.SessionId;var active=new GameStartupLaunch{SessionId=launch.SessionId,StartedUtc=launch.StartedUtc,GamePath=launch.GamePath,UserPath=launch.UserPath,DataPath=launch.DataPath,TargetKind=launch.TargetKind,Stage=launch.Stage,Message=launch.Message};string lastIssue=null;monitor=factory(active,snapshot=>{if(snapshot==null||disposed||session!=active.SessionId||snapshot.SessionId!=active.SessionId)return;string id=GameStartupComponent.IssueIdentity(snapshot);if(id==lastIssue)return;if(GameStartupComponent.WriteIssues(active,snapshot))lastIssue=id;});monitor.Start();}
 else if(session==launch.SessionId && monitor!=null){if(launch.Stage=="submitted")monitor.Submitted();else if(launch.Stage=="failed"){monitor.Fail(launch.Message);Clear();}else if(launch.Stage=="cancelled")Clear();}}}
 /// <summary>
 /// The session and the monitor field are cleared before Dispose, so the disposed monitor is no
 /// longer reachable through this observer.
 /// </summary>
 void Clear(){session=null;var value=monitor;monitor=null;if(value!=null)value.Dispose();}
 public void Dispose(){lock(gate){if(disposed)return;disposed=true;Clear();}}
}}
