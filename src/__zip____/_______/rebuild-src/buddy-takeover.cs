using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SYRONEX {
// Ordinary takeover of old Buddy launch arguments; ForceTakeover (force-takeover.cs) is its sibling.
static class BuddyTakeover {
    internal static string PendingForForce(Engine e){LauncherMaintenance.NoReparse(e.Data);return Path.Combine(Path.GetFullPath(e.Data),"buddy-takeover","pending.json");}
    internal static bool Pending(Engine e){return File.Exists(PendingForForce(e));}
    internal static void Guard(Engine e){if(Pending(e))throw new InvalidOperationException("旧 Buddy 启动参数接管尚未恢复，请先在维护页完成恢复。");}
    internal static BuddyTakeoverPreview Preview(Engine e,BuddyTakeoverEnvironment env=null){throw new NotImplementedException();}
    internal static BuddyRecoveryState Recovery(Engine e,BuddyTakeoverEnvironment env=null){throw new NotImplementedException();}
    internal static BuddyRecoveryState RecoveryStatus(Engine e){throw new NotImplementedException();}
    internal static BuddyTakeoverResult Apply(Engine e,string stamp,bool confirmed,bool steamExitConfirmed,Action<int,string> progress,CancellationToken token,BuddyTakeoverEnvironment env=null){throw new NotImplementedException();}
    internal static BuddyTakeoverResult Recover(Engine e,string stamp,bool confirmed,bool steamExitConfirmed,Action<int,string> progress,CancellationToken token,BuddyTakeoverEnvironment env=null){throw new NotImplementedException();}
    internal static byte[] ReadForForce(Engine e,BuddySteamIdentity id){throw new NotImplementedException();}
    internal static void ReplaceForTakeover(BuddyTakeoverEnvironment env,string path,byte[] expected,byte[] replacement,string owner){throw new NotImplementedException();}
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
    readonly Engine engine;
    internal NativeBuddyTakeoverEnvironment(Engine e){engine=e;}
    internal override bool GameRunning(string game){throw new NotImplementedException();}
    internal override BuddySteamIdentity Capture(){throw new NotImplementedException();}
    internal override BuddySteamState Inspect(BuddySteamIdentity id){throw new NotImplementedException();}
    internal override void Shutdown(BuddySteamIdentity id){throw new NotImplementedException();}
    internal override long Milliseconds{get{throw new NotImplementedException();}}
    internal override void Wait(int ms){throw new NotImplementedException();}
    internal override bool RetireOwned(string current,string archived,byte[] expected){throw new NotImplementedException();}
    internal override void MoveAbsent(string from,string to){throw new NotImplementedException();}
    internal override bool Reopen(BuddySteamIdentity id){throw new NotImplementedException();}
}
sealed class DisabledBuddyTakeoverEnvironment : BuddyTakeoverEnvironment {
    internal override bool GameRunning(string game){throw new NotImplementedException();}
    internal override BuddySteamIdentity Capture(){throw new NotImplementedException();}
    internal override BuddySteamState Inspect(BuddySteamIdentity id){throw new NotImplementedException();}
    internal override void Shutdown(BuddySteamIdentity id){throw new NotImplementedException();}
    internal override long Milliseconds{get{throw new NotImplementedException();}}
    internal override void Wait(int ms){throw new NotImplementedException();}
    internal override bool RetireOwned(string current,string archived,byte[] expected){throw new NotImplementedException();}
    internal override void MoveAbsent(string from,string to){throw new NotImplementedException();}
    internal override bool Reopen(BuddySteamIdentity id){throw new NotImplementedException();}
}
}
