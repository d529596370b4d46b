/*
 * Runs a core update in two processes. The running launcher copies a verified helper executable
 * into a per-task folder, writes a handoff record describing itself, starts the helper and waits
 * for it to acknowledge through a ready file. The helper checks that record against the
 * authenticated task state and waits for the launcher to exit. It then either rolls back or
 * applies the update, while a spawned candidate launcher must confirm it is healthy.
 * CoreHealthStartup runs inside that candidate: it confirms health once the page and the bridge
 * are both ready, and until the task succeeds it blocks every action outside an allowed set.
 * Process identity throughout is pid plus start ticks plus image path, so a reused pid is not
 * taken for the original process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SYRONEX
{
    public static class CoreUpdaterProgram
    {
        /// <summary>
        /// Used with Single, so the install record must hold exactly one entry with this path, or
        /// Single throws.
        /// </summary>
        private static Func<CoreFile,bool> Helper=c=>c.path=="橙子更新助手.exe";
        /// <summary>
        /// The task id is checked before it is joined into a path; for example task "t1" and name
        /// "helper.exe" give "OrangeLauncherRuntime/CoreUpdates/t1/helper.exe".
        /// </summary>
        private static string Relative(string task,string name){if(!CoreDeployment.Id(task))throw new InvalidDataException("Invalid task identity.");return "OrangeLauncherRuntime/CoreUpdates/"+task+"/"+name;}
        /// <summary>
        /// Any exception while reading the process, such as one thrown for an exited process,
        /// yields false instead of propagating.
        /// </summary>
        private static bool SameProcess(Process process,int pid,long ticks,string path){try{return !process.HasExited&&process.Id==pid&&MonoProcessIdentity.Started(process)==ticks&&CoreDeployment.SamePath(MonoProcessIdentity.Image(process),path);}catch{return false;}}

        /// <summary>
        /// Returns false when no recovery is pending; otherwise it starts a recovery helper with
        /// the current process as the parent to wait for, and disposes the helper handle once the
        /// helper has acknowledged.
        /// </summary>
        internal static bool HandoffRecovery(string root,string key)
        {
            root=CoreDeployment.Root(root);
            string task;
            // The deployment lock is released before StartWorker, which acquires it again itself.
            using(CoreDeployment.Acquire(root))task=CoreUpdateTransaction.PendingRecovery(root,key);
            if(task==null)return false;
            var current=Process.GetCurrentProcess();
            try{using(StartWorker(root,task,current,key,true))return true;}finally{current.Dispose();}
        }

        internal static Process Start(string root,string task,Process original,string key){return StartWorker(root,task,original,key,false);}
        private static Process StartWorker(string root,string task,Process original,string key,bool recovery)
        {
            root=CoreDeployment.Root(root); string worker;CoreUpdateTaskInfo info;CoreInstallRecord record;string source;CoreFile expected;string parentPath;long ticks;byte[] bytes;Handoff handoff;string ready;DateTime until;
            using(CoreDeployment.Acquire(root)){
                info=CoreUpdateTransaction.GetTaskInfo(root,task,key);
                // Recovery skips the Staged check; a normal start refuses a task that has moved on
                // from Staged.
                if(!recovery&&info.State!="Staged")throw new IOException("Update is no longer prepared.");
                record=CoreDeployment.ReadAuthenticated(root,key);
                // For a normal start, the installed helper is verified on disk before it is used
                // as the copy source.
                if(recovery)expected=CoreUpdateTransaction.RecoveryHelper(root,task,key,out source);else{expected=record.files.Single(Helper);CoreDeployment.RequireFile(root,expected.path,expected);source=CoreReleaseProtocol.Target(root,expected.path);}
                parentPath=CoreReleaseProtocol.Target(root,"橙子启动器.exe");ticks=MonoProcessIdentity.Started(original);
                // Passing the process's own pid and ticks means this checks only that it is alive
                // and runs from the installed launcher path.
                if(!SameProcess(original,original.Id,ticks,parentPath))throw new IOException("Original launcher identity mismatch.");
                // The read caps the helper at 64 MiB, and the copy is hashed again after the
                // atomic write, so the executable started later has the hash recorded in the
                // handoff.
                worker=CoreDeployment.Safe(root,Relative(task,recovery?"recovery-helper.exe":"helper.exe"));bytes=CoreDeployment.ReadBytes(source,64*1024*1024);CoreDeployment.Atomic(root,Relative(task,recovery?"recovery-helper.exe":"helper.exe"),bytes,null);if(!CoreDeployment.Matches(worker,expected))throw new IOException("Copied helper hash mismatch.");
                handoff=new Handoff{task=task,installationId=record.installationId,nonce=info.Nonce,parentPath=parentPath,parentPid=original.Id,parentStartTicks=ticks,helperHash=expected.sha256};
                CoreDeployment.Atomic(root,Relative(task,"handoff.json"),CoreDeployment.Utf8.GetBytes(CoreDeployment.Json.Serialize(handoff)),null);
            }
            // Run accepts exactly these three arguments: mode, root and task.
            var si=new ProcessStartInfo(worker,(recovery?"--core-recover":"--core-apply")+" \""+root+"\" "+task){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=root};
            Process helper=Process.Start(si);
            // On any failure below, the helper is killed if still running, given up to 5 seconds
            // to exit, and disposed before the exception is rethrown.
            try{
                ready=CoreDeployment.Safe(root,Relative(task,"helper-ready"));until=DateTime.UtcNow.AddSeconds(10);
                // Polls every 25 ms for up to 10 seconds; the ready file must hold this helper's
                // own "pid:startTicks", such as "1234:5678", and an early exit of the helper
                // counts as a refusal.
                while(DateTime.UtcNow<until){if(helper.HasExited)throw new IOException("Update helper refused startup.");if(File.Exists(ready)&&CoreDeployment.Utf8.GetString(CoreDeployment.ReadBytes(ready,128))==helper.Id+":"+MonoProcessIdentity.Started(helper))return helper;Thread.Sleep(25);}
                throw new IOException("Update helper did not acknowledge handoff.");
            }catch{if(!helper.HasExited){helper.Kill();helper.WaitForExit(5000);}helper.Dispose();throw;}
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // Any exception becomes its message on stderr and exit code 1; Run returns 0 for
            // success or recovery and 2 for a rollback with restart.
            try{return Run(args,CoreUpdateTrust.PublicKeyXml);}catch(Exception ex){Console.Error.WriteLine(ex.Message);return 1;}
        }

        internal static int Run(string[] args,string key)
        {
            if(args.Length!=3||(args[0]!="--core-apply"&&args[0]!="--core-recover"))throw new InvalidDataException("Invalid helper arguments.");
            bool recovery=args[0]=="--core-recover";string root=CoreDeployment.Root(args[1]),task=args[2];
            var info=CoreUpdateTransaction.GetTaskInfo(root,task,key);
            // The handoff file is read with an 8 KiB cap and checked against its expected field
            // names before it is deserialized.
            var stored=CoreDeployment.ReadBytes(CoreDeployment.Safe(root,Relative(task,"handoff.json")),8192);CoreReleaseProtocol.ReadStoredObject(stored,new[]{"task","installationId","nonce","parentPath","helperHash","parentPid","parentStartTicks"});
            var handoff=CoreDeployment.Json.Deserialize<Handoff>(CoreDeployment.Utf8.GetString(stored));
            var record=CoreDeployment.ReadAuthenticated(root,key);
            string workerSource;var expected=recovery?CoreUpdateTransaction.RecoveryHelper(root,task,key,out workerSource):record.files.Single(Helper);
            var current=Process.GetCurrentProcess();
            try{
                if(!recovery&&info.State!="Staged")throw new IOException("Helper handoff identity mismatch.");
                // Every handoff field must match the current task, record and launcher path, and
                // this process must be running from the copied helper path with bytes matching the
                // expected hash.
                if(handoff.task!=task||handoff.installationId!=record.installationId||handoff.nonce!=info.Nonce||handoff.parentPid<=0||handoff.parentStartTicks<=0||!CoreDeployment.SamePath(handoff.parentPath,CoreReleaseProtocol.Target(root,"橙子启动器.exe"))||handoff.helperHash!=expected.sha256||!CoreDeployment.SamePath(MonoProcessIdentity.Image(current),CoreDeployment.Safe(root,Relative(task,recovery?"recovery-helper.exe":"helper.exe")))||!CoreDeployment.Matches(MonoProcessIdentity.Image(current),expected))throw new IOException("Helper handoff identity mismatch.");
                var parent=Process.GetProcessById(handoff.parentPid);
                try{
                    if(!SameProcess(parent,handoff.parentPid,handoff.parentStartTicks,handoff.parentPath))throw new IOException("Launcher process identity changed.");
                    // Written only after the parent passes its identity check; StartWorker
                    // compares this pid and start-ticks text with its own view of the helper.
                    CoreDeployment.Atomic(root,Relative(task,"helper-ready"),CoreDeployment.Utf8.GetBytes(current.Id+":"+MonoProcessIdentity.Started(current)),null);
                    // Waits up to 60 seconds for the launcher to exit; nothing has been installed
                    // before this point.
                    if(!MonoProcessIdentity.Exited(parent,60000))throw new IOException("Launcher did not exit; installed files unchanged.");
                }finally{parent.Dispose();}
            }finally{current.Dispose();}
            CoreUpdateDiagnostics.Write(root,task,"apply","Original launcher exited");
            // Recovery rolls back, restarts the launcher and returns 0 without spawning a
            // candidate.
            if(recovery){CoreUpdateTransaction.Recover(root,key);CoreUpdateDiagnostics.Write(root,task,"recovery","Interrupted update rolled back after original launcher exit");Process.Start(new ProcessStartInfo(CoreReleaseProtocol.Target(root,"橙子启动器.exe")){UseShellExecute=false,WorkingDirectory=root}).Dispose();return 0;}
            using(var candidate=new Candidate(root,task,key)){
                // ApplyWithRelease receives the candidate's Healthy and Release methods; a
                // RolledBack failure restarts the previous launcher once and returns 2, and any
                // other state is logged and rethrown, so Main returns 1.
                try{CoreUpdateTransaction.ApplyWithRelease(root,task,candidate.Healthy,candidate.Release,key);CoreUpdateDiagnostics.Write(root,task,"success","Healthy UI acknowledged");return 0;}
                catch(CoreUpdateException ex){CoreUpdateDiagnostics.Write(root,task,ex.State,ex.Message);if(ex.State=="RolledBack"){Process.Start(new ProcessStartInfo(CoreReleaseProtocol.Target(root,"橙子启动器.exe")){UseShellExecute=false,WorkingDirectory=root}).Dispose();CoreUpdateDiagnostics.Write(root,task,"restart","Previous launcher restarted once");return 2;}throw;}
            }
        }

        /// <summary>
        /// These field names match the names checked by ReadStoredObject in Run.
        /// </summary>
        private sealed class Handoff{public string task,installationId,nonce,parentPath,helperHash;public int parentPid;public long parentStartTicks;}
        /// <summary>
        /// Tracks the single candidate launcher; spawnAttempted and spawnRejected let Release tell
        /// "never started" apart from "start outcome unknown".
        /// </summary>
        private sealed class Candidate:IDisposable
        {
            private readonly string root,task,key;private Process process;private int pid;private long ticks;private string path;private bool spawnAttempted,spawnRejected;

            internal Candidate(string root,string task,string key){this.root=root;this.task=task;this.key=key;}
            internal bool Healthy(string exe)
            {
                // The path is stored first so Release can check identity later.
                path=exe;CoreUpdateTransaction.BeginCandidate(root,task,key);
                var si=new ProcessStartInfo(exe,CoreUpdateTransaction.HealthArguments(root,task,key)){UseShellExecute=false,WorkingDirectory=root};
                spawnAttempted=true;
                // Only a Win32Exception marks the spawn as rejected; any other failure leaves
                // process null with the attempt recorded, and Release then throws instead of
                // declaring the candidate absent.
                try{process=Process.Start(si);}
                catch(System.ComponentModel.Win32Exception){spawnRejected=true;throw;}
                pid=process.Id;ticks=MonoProcessIdentity.Started(process);
                CoreUpdateTransaction.RecordCandidate(root,task,process,key);CoreUpdateDiagnostics.Write(root,task,"restart","Candidate "+pid);
                var until=DateTime.UtcNow.AddSeconds(45);
                // Returns true only when the task records confirmation from exactly this pid,
                // start ticks and path, and the process is still that one; it polls every 50 ms
                // for up to 45 seconds, and an exit before that returns false at once.
                while(DateTime.UtcNow<until){if(process.HasExited)return false;var current=CoreUpdateTransaction.GetTaskInfo(root,task,key);if(current.HealthConfirmed&&current.HealthPid==pid&&current.HealthStartTicks==ticks&&CoreDeployment.SamePath(current.HealthPath,exe)&&CoreUpdaterProgram.SameProcess(process,pid,ticks,exe))return true;Thread.Sleep(50);}
                return false;
            }
            internal void Release(){
                // With no process, the candidate is resolved as absent only when no spawn was
                // tried or the spawn was rejected.
                if(process==null){if(spawnAttempted&&!spawnRejected)throw new IOException("Candidate spawn outcome is unknown.");CoreUpdateTransaction.ResolveCandidateAbsent(root,task,key);return;}
                if(!process.WaitForExit(0)){
                    if(!CoreUpdaterProgram.SameProcess(process,pid,ticks,path))throw new IOException("Cannot release candidate: identity changed.");
                    // Asks the window to close and waits 2 seconds, then kills and waits 5
                    // seconds; if the process is still alive, it throws instead of marking the
                    // candidate absent.
                    process.CloseMainWindow();if(!process.WaitForExit(2000)){process.Kill();if(!process.WaitForExit(5000))throw new IOException("Failed candidate remains alive; recovery requires manual inspection.");}
                }
                CoreUpdateTransaction.ResolveCandidateAbsent(root,task,key);CoreUpdateDiagnostics.Write(root,task,"candidate-exit","Verified only the spawned candidate has exited");
            }
            public void Dispose(){if(process!=null)process.Dispose();}
        }
    }

    internal sealed class CoreHealthStartup
    {
        private readonly string root,task,nonce; private bool page,bridge,confirmed;
        internal CoreHealthStartup(string[] args)
        {
            if(args.Length!=4||args[0]!="--core-update-health")throw new InvalidDataException("Invalid health startup arguments.");
            root=CoreDeployment.Root(args[1]);task=args[2];nonce=args[3];
            if(!CoreDeployment.SamePath(MonoProcessIdentity.Image(Process.GetCurrentProcess()),CoreReleaseProtocol.Target(root,"橙子启动器.exe")))throw new InvalidDataException("Health executable path differs from installation.");
            var info=CoreUpdateTransaction.GetTaskInfo(root,task);if(info.State!="PendingHealth"||info.Nonce!=nonce)throw new InvalidDataException("Health task is not pending.");
            // Retries for up to 10 seconds on IOException, every 25 ms, since Healthy records the
            // candidate only after it has started; other exception types propagate at once.
            var until=DateTime.UtcNow.AddSeconds(10);while(true){try{CoreUpdateTransaction.AssertCandidateStartup(root,task,CoreUpdateTrust.PublicKeyXml);break;}catch(IOException){if(DateTime.UtcNow>=until)throw;Thread.Sleep(25);}}
        }
        internal void PageLoaded(){page=true;TryConfirm();}
        internal void BridgeReady(){bridge=true;TryConfirm();}
        internal void AssertAction(string action){ValidateAction(action,CoreUpdateTransaction.GetTaskInfo(root,task));}
        internal static void ValidateAction(string action,CoreUpdateTaskInfo info)
        {
            // Native reads, network reads and the update control actions are always allowed; every
            // other action requires the Succeeded state.
            if(ModernController.NativeReads.Contains(action)||ModernController.NativeNetworkReads.Contains(action)||action=="cancel"||action=="coreUpdateStatus"||action=="coreUpdateCheck"||action=="coreUpdateCancel")return;
            if(info.State!="Succeeded")throw new InvalidOperationException("新版界面正在完成健康验证，完成后才能启动游戏或修改文件。");
        }
        /// <summary>
        /// Confirms once, after both the page and the bridge have reported, in either order.
        /// </summary>
        private void TryConfirm(){if(!confirmed&&page&&bridge){CoreUpdateTransaction.ConfirmHealth(root,task,nonce);confirmed=true;}}
    }

    public sealed class CoreUpdateStatus
    {
        /// <summary>
        /// Starts in Idle with protocol 1, the running version as current, and empty strings for
        /// fields not yet known.
        /// </summary>
        public int protocol=1;public string state="Idle",currentVersion=AppVersion.Current,latestVersion="",checkedUtc="",notes="",currentFile="",message="手动检查启动器更新",taskId="";
        public long revision,receivedBytes,totalBytes,speedBytes;public List<CoreUpdateResult> history=new List<CoreUpdateResult>();
    }
}
