/*
 * Plain data carriers for the update flow: a plan of changed and removed files with a byte total,
 * a staged task record with health-check fields, a result summary, and an IOException carrying a
 * state name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
namespace SYRONEX {
public sealed class CoreUpdatePlan{
 public List<CoreFile> Changed;public List<CoreFile> Removed;public long Bytes;public CoreInstallRecord Baseline;
}
public sealed class CoreUpdateTaskInfo{
 public string TaskId,Root,Directory,InstallationId,Version,State,Nonce,Error;public bool HealthConfirmed;
 public int HealthPid;public long HealthStartTicks;public string HealthPath;
}
public sealed class CoreUpdateResult{
 public string TaskId,State,Message,Version,UpdatedUtc;
}
public sealed class CoreUpdateException:IOException{
 public string State{get;private set;}
 internal CoreUpdateException(string state,string message,Exception inner=null):base(message,inner){State=state;}
}
}
