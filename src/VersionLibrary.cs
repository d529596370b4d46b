/*
 * Keeps a JSON record of local game copies that sit beside the Steam install, and lets callers
 * list, select, import or copy-preserve them. Each copy gets its own user folder. Every public
 * operation runs inside Locked, which takes a named mutex derived from the data root. Load then
 * re-validates the whole record before anything changes, and Save writes it through a temporary
 * file that replaces the old one. Preserve copies a game into a temporary sibling folder, checks
 * every file hash and that the source stayed unchanged, then renames the folder into place and
 * records it. Paths are normalised by Full and compared case-insensitively.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Management;
using System.Security.Principal;
using System.IO.Compression;

namespace SYRONEX {
 /// <summary>
 /// Only managed rows are stored. The "steam" row is built by Legacy on each call, and Load would
 /// reject it because its id is not 32 hex digits.
 /// </summary>
 internal sealed class LocalGameVersion{public string Id;public string Name;public string Version;public string GamePath;public string UserPath;public string DataPath;public bool Managed;public bool Installed;}
 /// <summary>
 /// BytesCopied accumulates across all files of one copy, and TotalBytes is the sum of file lengths
 /// from the first snapshot.
 /// </summary>
 internal sealed class VersionCopyProgress{public long BytesCopied;public long TotalBytes;public string File;}
 internal sealed class VersionLibrary {
  /// <summary>
  /// The data root, the legacy game folder, the legacy user folder and the record file path, all
  /// normalised once by the constructor.
  /// </summary>
  private readonly string data,game,user,state;
  /// <summary>
  /// A SelectedId of "steam" means the legacy install is selected.
  /// </summary>
  private sealed class Document{public int Schema=1;public string SelectedId="steam";public List<LocalGameVersion> Versions=new List<LocalGameVersion>();}
  /// <summary>
  /// Write holds last-write ticks in UTC. Hash and Length stay unset for directories.
  /// </summary>
  private sealed class Entry{public string Relative,Hash;public long Length,Write;public bool Directory;}
  /// <summary>
  /// The 1 MiB limit matches the file size check in Load.
  /// </summary>
  private static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=1048576};}
  /// <summary>
  /// Rejects blank paths or paths with control characters. Trailing separators are trimmed unless
  /// the path is a root, so "C:\" stays "C:\" but "D:\Games\PZ\" becomes "D:\Games\PZ".
  /// </summary>
  internal static string Full(string path){if(string.IsNullOrWhiteSpace(path)||path.Any(char.IsControl))throw new IOException("目录无效。");string r=Path.GetFullPath(path);return string.Equals(r,Path.GetPathRoot(r),StringComparison.OrdinalIgnoreCase)?r:r.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);}
  /// <summary>
  /// Within appends a separator to the parent before the prefix test, so "D:\Games\PZ2" is not
  /// inside "D:\Games\PZ", while equal paths count as inside.
  /// </summary>
  internal static bool Same(string a,string b){return string.Equals(Full(a),Full(b),StringComparison.OrdinalIgnoreCase);}internal static bool Within(string child,string parent){return Same(child,parent)||Full(child).StartsWith(Full(parent).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}internal static void Safe(string path){LauncherMaintenance.NoReparse(Full(path));}
  public VersionLibrary(string dataRoot,string legacyGame,string legacyUser){data=Full(dataRoot);game=Full(legacyGame);user=Full(legacyUser);state=Path.Combine(data,"version-library.json");Safe(data);}
  /// <summary>
  /// The mutex name hashes the upper-cased data root, so instances whose roots differ only in case
  /// share one lock. It waits 5 seconds, treats an abandoned mutex as acquired, and releases it
  /// only when owned.
  /// </summary>
  private T Locked<T>(Func<T> action){string name="Local\\OrangeVersionLibrary-"+DlssInstaller.Hash(Encoding.UTF8.GetBytes(data.ToUpperInvariant()));using(Mutex m=new Mutex(false,name)){bool owned=false;try{try{owned=m.WaitOne(5000);}catch(AbandonedMutexException){owned=true;}if(!owned)throw new IOException("另一个版本管理任务仍在进行。");return action();}finally{if(owned)m.ReleaseMutex();}}}
  private string UserPath(string id){return Path.Combine(data,"version-users",id);}
  /// <summary>
  /// Falls back to a fixed placeholder text when the probe returns null.
  /// </summary>
  private static string Detect(string path){var v=GameVersionProbe.Read(path);return v==null?"未知":v.ToString();}
  private LocalGameVersion Legacy(){return new LocalGameVersion{Id="steam",Name="当前 Steam 安装",Version=Detect(game),GamePath=game,UserPath=user,DataPath=data,Managed=false,Installed=GameDiscovery.IsGameFolder(game)};}
  /// <summary>
  /// Rows are returned as copies so callers cannot alter the rows held in a loaded Document.
  /// </summary>
  private static LocalGameVersion Clone(LocalGameVersion row){return new LocalGameVersion{Id=row.Id,Name=row.Name,Version=row.Version,GamePath=row.GamePath,UserPath=row.UserPath,DataPath=row.DataPath,Managed=row.Managed,Installed=row.Installed};}
  private Document Load(){
   // A missing record yields an empty document with "steam" selected.
   Safe(state);if(!File.Exists(state))return new Document();if(new FileInfo(state).Length>1048576)throw new IOException("版本库记录过大，请检查备份。");Document d;
   // Any parse failure is rethrown as IOException, and the file on disk is left unchanged.
   try{d=Json().Deserialize<Document>(File.ReadAllText(state,Encoding.UTF8));}catch(Exception ex){throw new IOException("版本库记录损坏，已保留原文件。",ex);}
   if(d==null||d.Schema!=1||d.Versions==null||d.Versions.Count>128)throw new IOException("版本库格式无效。");
   var ids=new HashSet<string>(StringComparer.Ordinal);var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(var row in d.Versions){
    // Each row needs a unique 32-character lowercase hex id, the Managed flag, and a user path of
    // exactly data\version-users\id. It also needs the current data root, a game path not used by
    // another row, and a name of 1 to 80 characters without control characters. Its game folder
    // must not overlap the data root or legacy user folder in either direction. One bad row
    // rejects the whole record.
    if(row==null||!Regex.IsMatch(row.Id??"","^[a-f0-9]{32}$")||!ids.Add(row.Id)||!row.Managed||!Same(row.UserPath,UserPath(row.Id))||!Same(row.DataPath,data)||!paths.Add(Full(row.GamePath))||string.IsNullOrWhiteSpace(row.Name)||row.Name.Length>80||row.Name.Any(char.IsControl)||Within(row.GamePath,data)||Within(data,row.GamePath)||Within(row.GamePath,user)||Within(user,row.GamePath))throw new IOException("版本记录包含无效或交叉的目录。");
    Safe(row.GamePath);Safe(row.UserPath);
   }
   // This check lets Selected use Single without a missing-row case.
   if(d.SelectedId!="steam"&&!ids.Contains(d.SelectedId??""))throw new IOException("已选版本不存在。");return d;
  }
  private void Save(Document doc){
   Safe(data);Directory.CreateDirectory(data);Safe(state);
   string tempPath=state+".new-"+Guid.NewGuid().ToString("N");
   // CreateNew plus a fresh GUID keeps concurrent temp files apart, and Flush(true) pushes the
   // bytes to disk before the swap. After a successful Replace or Move the temp file is gone, so
   // the finally block only deletes leftovers from a failure.
   try{var json=Encoding.UTF8.GetBytes(Json().Serialize(doc));using(var output=new FileStream(tempPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(json,0,json.Length);output.Flush(true);}Safe(state);if(File.Exists(state))File.Replace(tempPath,state,null);else File.Move(tempPath,state);}finally{if(File.Exists(tempPath))File.Delete(tempPath);}
  }
  /// <summary>
  /// Installed and Version are re-read from disk on a copy, so the stored row keeps its recorded
  /// values.
  /// </summary>
  private LocalGameVersion Refresh(LocalGameVersion row){var item=Clone(row);item.Installed=GameDiscovery.IsGameFolder(item.GamePath);item.Version=Detect(item.GamePath);return item;}
  /// <summary>
  /// The legacy row always comes first, followed by stored rows in record order.
  /// </summary>
  public IList<LocalGameVersion> List(){return Locked(()=>{var doc=Load();return new[]{Legacy()}.Concat(doc.Versions.Select(Refresh)).ToList();});}
  public LocalGameVersion Selected(){return Locked(()=>{var doc=Load();return doc.SelectedId=="steam"?Legacy():Refresh(doc.Versions.Single(row=>row.Id==doc.SelectedId));});}
  /// <summary>
  /// The game folder must still be complete before the selection is saved.
  /// </summary>
  public LocalGameVersion Select(string id){return Locked(()=>{var doc=Load();var row=id=="steam"?Legacy():doc.Versions.FirstOrDefault(item=>item.Id==id);if(row==null)throw new IOException("所选版本不在本地版本库。");Safe(row.GamePath);Safe(row.UserPath);if(!GameDiscovery.IsGameFolder(row.GamePath))throw new IOException("此版本的游戏文件已移动或不完整，请重新导入。");doc.SelectedId=id;Save(doc);return Refresh(row);});}
  private void ValidateGame(string path){Safe(path);if(!GameDiscovery.IsGameFolder(path))throw new IOException("请选择包含 ProjectZomboid64.exe 和启动配置的游戏目录。");foreach(string required in new[]{"ProjectZomboid64.exe","ProjectZomboid64.json"})Safe(Path.Combine(path,required));if(Within(path,data)||Within(data,path)||Within(path,user)||Within(user,path))throw new IOException("游戏目录不能与启动器数据或原存档目录交叉。");}
  /// <summary>
  /// A blank name becomes "Project Zomboid " plus the detected version. The GUID "N" format gives
  /// the 32 hex characters that Load requires.
  /// </summary>
  private LocalGameVersion NewRow(string path,string name){name=(name??"").Trim();if(name.Length==0)name="Project Zomboid "+Detect(path);if(name.Length>80||name.Any(char.IsControl))throw new IOException("版本名称最多 80 个字符。");var id=Guid.NewGuid().ToString("N");return new LocalGameVersion{Id=id,Name=name,Version=Detect(path),GamePath=path,UserPath=UserPath(id),DataPath=data,Managed=true,Installed=true};}
  private LocalGameVersion Add(Document doc,LocalGameVersion row){
   // Add changes the caller's Document, so a failed Save leaves that in-memory document changed
   // while the file keeps its old contents.
   if(doc.Versions.Count>=128)throw new IOException("本地版本已达到上限。");Safe(row.UserPath);
   // An existing user folder is refused rather than reused, so one version never inherits
   // another's data.
   if(Directory.Exists(row.UserPath)||File.Exists(row.UserPath))throw new IOException("独立用户目录已存在，未覆盖。");Directory.CreateDirectory(row.UserPath);
   // On failure the new user folder is removed only if it is still empty.
   try{doc.Versions.Add(row);Save(doc);return Clone(row);}catch{if(!Directory.EnumerateFileSystemEntries(row.UserPath).Any())Directory.Delete(row.UserPath);throw;}
  }
  /// <summary>
  /// The Steam install is refused because it changes with branch updates. Copying it belongs to
  /// Preserve.
  /// </summary>
  public LocalGameVersion Import(string gamePath,string name){return Locked(()=>{string path=Full(gamePath);ValidateGame(path);if(Same(path,game))throw new IOException("当前 Steam 安装会随分支更新，请使用“保存为独立版本”。");var doc=Load();if(doc.Versions.Any(row=>Same(row.GamePath,path)))throw new IOException("此游戏目录已在版本库中。");return Add(doc,NewRow(path,name));});}
  /// <summary>
  /// Reads in 1 MiB blocks, checks cancellation per block, and returns uppercase hex without
  /// dashes.
  /// </summary>
  private static string HashFile(string path,CancellationToken cancel){Safe(path);using(var sha=System.Security.Cryptography.SHA256.Create())using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){var buffer=new byte[1024*1024];int n;while((n=input.Read(buffer,0,buffer.Length))>0){cancel.ThrowIfCancellationRequested();sha.TransformBlock(buffer,0,n,null,0);}sha.TransformFinalBlock(new byte[0],0,0);return BitConverter.ToString(sha.Hash).Replace("-","");}}
  /// <summary>
  /// Walks the tree iteratively with a stack and hashes every file. The list is sorted
  /// case-insensitively so that two snapshots of one tree line up entry by entry for Matches.
  /// </summary>
  private static List<Entry> Snapshot(string root,CancellationToken cancel){var entries=new List<Entry>();var pending=new Stack<string>();pending.Push(root);while(pending.Count>0){string folder=pending.Pop();Safe(folder);foreach(string path in Directory.EnumerateFileSystemEntries(folder)){cancel.ThrowIfCancellationRequested();Safe(path);string relative=path.Substring(root.Length+1);bool directory=(File.GetAttributes(path)&FileAttributes.Directory)!=0;var item=new Entry{Relative=relative,Directory=directory};if(directory)pending.Push(path);else{var info=new FileInfo(path);item.Length=info.Length;item.Write=info.LastWriteTimeUtc.Ticks;item.Hash=HashFile(path,cancel);}entries.Add(item);} }return entries.OrderBy(e=>e.Relative,StringComparer.OrdinalIgnoreCase).ToList();}
  /// <summary>
  /// Any difference in count, order, type, size, write time or hash counts as a change.
  /// </summary>
  private static bool Matches(List<Entry> before,List<Entry> after){return before.Count==after.Count&&before.Zip(after,(a,b)=>a.Relative==b.Relative&&a.Directory==b.Directory&&a.Length==b.Length&&a.Write==b.Write&&a.Hash==b.Hash).All(equal=>equal);}
  private static void RemoveOwned(string path){Safe(path);if(!Directory.Exists(path))return;foreach(string child in Directory.EnumerateFileSystemEntries(path)){Safe(child);if(Directory.Exists(child))RemoveOwned(child);else File.Delete(child);}Directory.Delete(path);}
  /// <summary>
  /// Same as PreserveChecked with no hook run before publishing.
  /// </summary>
  public LocalGameVersion Preserve(string sourceGame,string destination,string name,CancellationToken cancel,Action<VersionCopyProgress> progress=null){return PreserveChecked(sourceGame,destination,name,cancel,progress,null);}
  internal LocalGameVersion PreserveChecked(string sourceGame,string destination,string name,CancellationToken cancel,Action<VersionCopyProgress> progress,Action validateBeforePublish){return Locked(()=>{cancel.ThrowIfCancellationRequested();string source=Full(sourceGame),target=Full(destination);ValidateGame(source);Safe(target);
    if(Within(target,source)||Within(source,target)||Within(target,data)||Within(data,target)||Within(target,user)||Within(user,target))throw new IOException("保留目录不能与原游戏、存档或启动器数据目录交叉。");
    if(Directory.Exists(target)||File.Exists(target))throw new IOException("目标目录已存在，请选择一个新的版本目录。");
    var doc=Load();if(doc.Versions.Any(item=>Within(target,item.GamePath)||Within(item.GamePath,target)))throw new IOException("目标目录与已有版本交叉。");
    // The partial folder sits next to the target under a GUID name, so publishing is a single
    // Directory.Move. The published flag tells cleanup whether the target folder was created by
    // this call.
    var row=NewRow(target,name);string parent=Path.GetDirectoryName(target),tempRoot=target+".partial-"+Guid.NewGuid().ToString("N");bool published=false;
    // Only files count toward total. For example, files of 3 and 5 bytes give a total of 8.
    try{var before=Snapshot(source,cancel);long total=before.Where(entry=>!entry.Directory).Sum(entry=>entry.Length),copied=0;
      Safe(parent);Directory.CreateDirectory(parent);Directory.CreateDirectory(tempRoot);
      foreach(var entry in before){cancel.ThrowIfCancellationRequested();string s=Path.Combine(source,entry.Relative),t=Path.Combine(tempRoot,entry.Relative);Safe(s);Safe(t);
        if(entry.Directory)Directory.CreateDirectory(t);
        else{Directory.CreateDirectory(Path.GetDirectoryName(t));
          // Progress is reported after each buffer written. CreateNew makes a file that already
          // exists in the partial folder an error instead of an overwrite.
          using(var input=new FileStream(s,FileMode.Open,FileAccess.Read,FileShare.Read))using(var output=new FileStream(t,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var buffer=new byte[1048576];int n;while((n=input.Read(buffer,0,buffer.Length))>0){cancel.ThrowIfCancellationRequested();output.Write(buffer,0,n);copied+=n;if(progress!=null)progress(new VersionCopyProgress{BytesCopied=copied,TotalBytes=total,File=entry.Relative});}output.Flush(true);}
          // Each copied file is re-hashed and compared with the hash taken before copying.
          if(HashFile(t,cancel)!=entry.Hash)throw new IOException("复制校验失败，未加入版本库。");
        }
      }
      cancel.ThrowIfCancellationRequested();
      // A second full snapshot of the source catches edits made during the copy, for example by a
      // running download.
      if(!Matches(before,Snapshot(source,cancel)))throw new IOException("复制期间原游戏文件发生变化，请等待 Steam 下载和游戏退出后重试。");
      ValidateGame(tempRoot);
      // The optional hook may throw to abort, and the partial folder is then removed.
      if(validateBeforePublish!=null)validateBeforePublish();
      cancel.ThrowIfCancellationRequested();
      // The target is checked again just before the move, because it may have been created while
      // copying.
      Safe(target);if(Directory.Exists(target)||File.Exists(target))throw new IOException("复制期间目标目录已被占用。");
      Directory.Move(tempRoot,target);published=true;
      // If Add fails, the catch below deletes the published target as well.
      row.Version=Detect(target);return Add(doc,row);
    }catch{
      if(Directory.Exists(tempRoot))RemoveOwned(tempRoot);
      if(published&&Directory.Exists(target))RemoveOwned(target);
      throw;}});}
  /// <summary>
  /// The default profile user folder always counts as owned. Otherwise a library over dataRoot must
  /// hold a managed row with both paths, and any exception yields false.
  /// </summary>
  internal static bool OwnsUser(string dataRoot,string gamePath,string userPath){
   try{string defaultUser=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Zomboid");if(Same(defaultUser,userPath))return true;var store=new VersionLibrary(dataRoot,gamePath,defaultUser);return store.List().Any(row=>row.Managed&&Same(row.GamePath,gamePath)&&Same(row.UserPath,userPath));}catch{return false;}
  }
 }
 /// <summary>
 /// A plain data holder for one Steam-based install job. Nothing in this file reads or writes its
 /// fields.
 /// </summary>
 internal sealed class SteamVersionInstall{
  public string Id,SourceGame,Destination,Name,Stage,Message,SteamUri,PreservedVersionId,InstalledVersionId,Branch,BuildId,DetectedVersion;
  public int ExpectedMajor;public long BytesDone,BytesTotal;
 }
}
