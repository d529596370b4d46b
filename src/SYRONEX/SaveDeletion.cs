/*
 * Moves one game save to the Windows Recycle Bin only if a fresh fingerprint still matches the one
 * handed out by Preview. The stamp hashes the save's full paths, folder identities and every
 * entry's attributes, times and size. Delete needs confirmation and that stamp, takes the
 * play-profile lock and a per-save named mutex, re-verifies, then calls a recycle action. In
 * production that action runs the shell's IFileOperation on an STA thread and verifies again
 * before each item goes. Afterwards the path must be gone and the sink must report a recycled
 * item, or an exception is thrown.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace SYRONEX {
    internal static class SaveDeletion {
        /// <summary>
        /// Caps for the fingerprint walk: entries counted over the whole tree, recursion depth, and
        /// total characters of metadata text.
        /// </summary>
        const int MaxEntries = 100000, MaxDepth = 64, MaxMetadata = 16 * 1024 * 1024;
        /// <summary>
        /// Record filled by GetFileInformationByHandle; Identity reads only the attributes, volume
        /// and the two index fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct FileInfoNative { internal uint attributes; internal System.Runtime.InteropServices.ComTypes.FILETIME creation, access, write; internal uint volume, sizeHigh, sizeLow, links, indexHigh, indexLow; }
        /// <summary>
        /// COM maps these methods by declaration order, so none may be removed or reordered even
        /// though only four of them are called here.
        /// </summary>
        [ComImport,Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFileOperation {
            void Advise(IntPtr sink,out uint cookie);
            void Unadvise(uint cookie);
            void SetOperationFlags(uint flags);
            void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)]string message);
            void SetProgressDialog(IntPtr dialog);
            void SetProperties(IntPtr properties);
            void SetOwnerWindow(IntPtr owner);
            void ApplyPropertiesToItem([MarshalAs(UnmanagedType.Interface)]object item);
            void ApplyPropertiesToItems([MarshalAs(UnmanagedType.Interface)]object items);
            void RenameItem([MarshalAs(UnmanagedType.Interface)]object item,[MarshalAs(UnmanagedType.LPWStr)]string name,IntPtr sink);
            void RenameItems([MarshalAs(UnmanagedType.Interface)]object items,[MarshalAs(UnmanagedType.LPWStr)]string name);
            void MoveItem([MarshalAs(UnmanagedType.Interface)]object item,[MarshalAs(UnmanagedType.Interface)]object destination,[MarshalAs(UnmanagedType.LPWStr)]string name,IntPtr sink);
            void MoveItems([MarshalAs(UnmanagedType.Interface)]object items,[MarshalAs(UnmanagedType.Interface)]object destination);
            void CopyItem([MarshalAs(UnmanagedType.Interface)]object item,[MarshalAs(UnmanagedType.Interface)]object destination,[MarshalAs(UnmanagedType.LPWStr)]string name,IntPtr sink);
            void CopyItems([MarshalAs(UnmanagedType.Interface)]object items,[MarshalAs(UnmanagedType.Interface)]object destination);
            void DeleteItem([MarshalAs(UnmanagedType.Interface)]object item,IFileOperationProgressSink sink);
            void DeleteItems([MarshalAs(UnmanagedType.Interface)]object items);
            void NewItem([MarshalAs(UnmanagedType.Interface)]object destination,uint attributes,[MarshalAs(UnmanagedType.LPWStr)]string name,[MarshalAs(UnmanagedType.LPWStr)]string template,IntPtr sink);
            /// <summary>
            /// PreserveSig keeps the HRESULT as a return value, so cancellation codes reach
            /// CheckRecycleResult instead of being thrown.
            /// </summary>
            [PreserveSig]int PerformOperations();
            void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)]out bool aborted);
        }
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
        [DllImport("kernel32.dll",SetLastError=true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle handle,out FileInfoNative info);
        [DllImport("shell32.dll",CharSet=CharSet.Unicode)]
        static extern int SHCreateItemFromParsingName(string path,IntPtr bind,ref Guid iid,[MarshalAs(UnmanagedType.Interface)]out object item);
        /// <summary>
        /// An id must be exactly two '/'-separated segments: "Multiplayer/World1" passes, while
        /// "a/b/c", "a/..", "a\b" or a segment ending in a dot or space fail.
        /// </summary>
        internal static bool ValidId(string id) { if(string.IsNullOrWhiteSpace(id)||id.Length>260||id.Contains('\\')||id.Contains(':'))return false;string[] parts=id.Split('/');return parts.Length==2&&parts.All(p=>p.Length>0&&p!="."&&p!=".."&&!p.EndsWith(".")&&!p.EndsWith(" ")&&p.IndexOfAny(Path.GetInvalidFileNameChars())<0&&!p.Any(char.IsControl));} 
        /// <summary>
        /// Accepts only the prefix followed by 64 lowercase hex characters; an upper-case hash
        /// fails, which is why Read lowercases it.
        /// </summary>
        internal static bool ValidStamp(string stamp)=>stamp!=null&&Regex.IsMatch(stamp,@"\AsaveDelete:[a-f0-9]{64}\z");
        static string Resolve(Engine e,string id) { if(!ValidId(id))throw new InvalidOperationException("无效存档标识。");return SaveProfiles.ResolveSave(e,id); }
        /// <summary>
        /// Rejects reparse points on each managed root and on the rebuild marker, runs the engine's
        /// own guard, and blocks deletion while the marker exists as a file or a folder.
        /// </summary>
        static void Guard(Engine e) { string rebuild=Path.Combine(e.Data,"workshop-rebuild.pending");foreach(string p in new[]{e.Game,e.Config,e.User,e.Mods,e.Data,rebuild})LauncherMaintenance.NoReparse(p);e.Guard();if(File.Exists(rebuild)||Directory.Exists(rebuild))throw new InvalidOperationException("工坊维护尚未恢复，请先完成恢复。");}
        static string Stamp(Engine e,string path)=>new Snapshot().Read(e,path);
        /// <summary>
        /// Returns "volume:indexHigh:indexLow", so a different folder swapped in under the same
        /// name yields a different stamp; attribute bit 0x400 on the opened handle is refused even
        /// after the NoReparse path check.
        /// </summary>
        internal static string Identity(string path) { LauncherMaintenance.NoReparse(path);using(SafeFileHandle h=CreateFile(path,0,7,IntPtr.Zero,3,0x02200000,IntPtr.Zero)){FileInfoNative i;if(h.IsInvalid||!GetFileInformationByHandle(h,out i))throw new Win32Exception(Marshal.GetLastWin32Error(),"无法核实存档目录身份。");if((i.attributes&0x400)!=0)throw new IOException("拒绝重解析存档目录。");return i.volume+":"+i.indexHigh+":"+i.indexLow;} }
        /// <summary>
        /// Single-use accumulator: text and entries are never reset, so each stamp needs a new
        /// instance, which Stamp creates.
        /// </summary>
        sealed class Snapshot { readonly StringBuilder text=new StringBuilder();int entries;
        /// <summary>
        /// Header lines tie the stamp to the upper-cased full paths of User, Saves and the save
        /// plus the identities of Saves and the save, so moving or replacing either changes the
        /// hash.
        /// </summary>
        internal string Read(Engine e,string path) { Add(Path.GetFullPath(e.User).ToUpperInvariant());Add(Path.GetFullPath(Path.Combine(e.User,"Saves")).ToUpperInvariant());Add(Path.GetFullPath(path).ToUpperInvariant());Add(Identity(Path.Combine(e.User,"Saves")));Add(Identity(path));Walk(path,"",0);return "saveDelete:"+DlssInstaller.Hash(Encoding.UTF8.GetBytes(text.ToString())).ToLowerInvariant(); }
        /// <summary>
        /// The +1 counts the newline; checking before appending keeps the text from ever passing
        /// MaxMetadata.
        /// </summary>
        void Add(string line) { if(text.Length+line.Length+1>MaxMetadata)throw new IOException("存档元数据超过安全核对限制。");text.Append(line).Append('\n'); }
        /// <summary>
        /// Each entry adds kind, slash-joined relative path (empty for the root), attributes,
        /// creation and write ticks, and length for files. Children are sorted ordinally so the
        /// same tree always yields the same text, and Take reads one more than the remaining budget
        /// so an overflow is detected without listing a huge folder.
        /// </summary>
        void Walk(string path,string relative,int depth) { if(depth>MaxDepth||++entries>MaxEntries)throw new IOException("存档层级或条目超过安全核对限制。");LauncherMaintenance.NoReparse(path);FileAttributes attributes=File.GetAttributes(path);bool directory=(attributes&FileAttributes.Directory)!=0;FileSystemInfo item=directory?(FileSystemInfo)new DirectoryInfo(path):new FileInfo(path);item.Refresh();if(!item.Exists)throw new IOException("存档核对期间已变化。");Add((directory?"D|":"F|")+relative+"|"+(int)attributes+"|"+item.CreationTimeUtc.Ticks+"|"+item.LastWriteTimeUtc.Ticks+(directory?"":"|"+((FileInfo)item).Length));if(!directory)return;string[] children=Directory.EnumerateFileSystemEntries(path).Take(MaxEntries-entries+1).ToArray();if(children.Length>MaxEntries-entries)throw new IOException("存档条目超过安全核对限制。");Array.Sort(children,StringComparer.Ordinal);foreach(string child in children)Walk(child,relative.Length==0?Path.GetFileName(child):relative+"/"+Path.GetFileName(child),depth+1); }
        }
        /// <summary>
        /// The returned stamp is what Delete later requires; kind is the id's first segment.
        /// </summary>
        public static object Preview(Engine e,string id) { string path=Resolve(e,id);return new{id,name=Path.GetFileName(path),kind=id.Split('/')[0],path,stamp=Stamp(e,path)}; }
        public static object Delete(Engine e,string id,string stamp,bool confirmed)=>Delete(e,id,stamp,confirmed,CancellationToken.None);
        /// <summary>
        /// Production overload: test mode is rejected so tests must pass their own recycle action,
        /// and the real one re-resolves and re-hashes the save before the shell operation and again
        /// per item.
        /// </summary>
        internal static object Delete(Engine e,string id,string stamp,bool confirmed,CancellationToken cancellation) { cancellation.ThrowIfCancellationRequested();if(e.TestMode)throw new InvalidOperationException("测试模式禁止调用真实回收站。");return Delete(e,id,stamp,confirmed,p=>Recycle(p,()=>Verify(e,id,p,stamp,cancellation)),cancellation); }
        internal static object Delete(Engine e,string id,string stamp,bool confirmed,Action<string> recycle)=>Delete(e,id,stamp,confirmed,recycle,CancellationToken.None);
        internal static object Delete(Engine e,string id,string stamp,bool confirmed,Action<string> recycle,CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();
            // The mutex name hashes the upper-cased full path of the save's mods.txt, so two
            // deletions of the same save contend for one mutex while different saves do not.
            if(!confirmed)throw new InvalidOperationException("删除存档需要明确确认。");if(!ValidStamp(stamp))throw new InvalidOperationException("删除预览凭据无效，请重新核对。");if(recycle==null)throw new ArgumentNullException(nameof(recycle));Guard(e);string path=Resolve(e,id);string mutexName="Local\\OrangeSaveProfiles-"+DlssInstaller.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(Path.Combine(path,"mods.txt")).ToUpperInvariant())).ToLowerInvariant();
            // An abandoned mutex counts as acquired. Verification runs only once both locks are
            // held, and any file or folder left at the path afterwards is a failure even if
            // recycle returned normally; the mutex is released only when it was entered.
            using(PlayProfileTransaction.Lock(e,null)) using(Mutex mutex=new Mutex(false,mutexName)){bool entered=false;try{try{entered=mutex.WaitOne(5000);} catch(AbandonedMutexException) { entered=true;} if(!entered)throw new IOException("存档配置正被其他窗口修改，请稍后重试。");Verify(e,id,path,stamp,cancellation);cancellation.ThrowIfCancellationRequested();recycle(path);if(Directory.Exists(path)||File.Exists(path))throw new IOException("回收站操作未完成；存档仍在原位置。");return new {status="completed",id,message=id.Split('/')[0].Equals("Multiplayer",StringComparison.OrdinalIgnoreCase)?"本地多人缓存已移到 Windows 回收站；服务器世界和远程角色未修改。":"存档已移到 Windows 回收站。"};} finally{if(entered)mutex.ReleaseMutex();}}
        }
        /// <summary>
        /// Fails if the id now resolves to another path (compared case-insensitively) or the fresh
        /// stamp differs; Guard runs again after hashing so changes to the roots during the walk
        /// are caught.
        /// </summary>
        static void Verify(Engine e,string id,string expectedPath,string stamp,CancellationToken cancellation) { cancellation.ThrowIfCancellationRequested();Guard(e);string path=Resolve(e,id);if(!string.Equals(path,expectedPath,StringComparison.OrdinalIgnoreCase)||Stamp(e,path)!=stamp)throw new InvalidOperationException("存档已变化，请重新核对后删除。");cancellation.ThrowIfCancellationRequested();Guard(e);LauncherMaintenance.NoReparse(path); }
        static void Recycle(string path,Action verify) {
            // Runs the COM work on its own STA thread and rethrows any captured exception on the
            // caller with its original stack. verify runs before any shell object exists, so a
            // stale save fails early; COM objects are released on that same thread.
            Exception error=null;Thread thread=new Thread(()=>{IFileOperation op=null;object item=null;try{verify();op=(IFileOperation)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("3ad05575-8857-4850-9277-11b85bdb8e09")));op.SetOperationFlags(0x180414);Guid iid=new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(path,IntPtr.Zero,ref iid,out item));var sink=new RecycleSink(verify);op.DeleteItem(item,sink);int hr=op.PerformOperations();bool aborted;op.GetAnyOperationsAborted(out aborted);CheckRecycleResult(hr,aborted,sink);} catch(Exception ex){error=ex;} finally{if(item!=null&&Marshal.IsComObject(item))Marshal.ReleaseComObject(item);if(op!=null)Marshal.ReleaseComObject(op);}});
            thread.SetApartmentState(ApartmentState.STA);thread.Start();thread.Join();if(error!=null)ExceptionDispatchInfo.Capture(error).Throw();
        }
        /// <summary>
        /// These two HRESULTs are read as cancellation rather than as errors.
        /// </summary>
        static bool Cancellation(int result)=>result==unchecked((int)0x800704C7)||result==unchecked((int)0x80004004);
        /// <summary>
        /// Order matters: a sink refusal or stored verify exception wins over any HRESULT, then
        /// real failures, then cancellation, and only a clean run with a recycled item succeeds. A
        /// verify failure returns an abort code from the sink, yet the caller sees the verify
        /// exception.
        /// </summary>
        static void CheckRecycleResult(int result,bool aborted,RecycleSink sink) { if(sink.Refused)throw new IOException("该存档无法移到回收站；已拒绝永久删除。");if(sink.Error!=null)throw sink.Error;if(result<0 && !Cancellation(result))Marshal.ThrowExceptionForHR(result); if(sink.Result<0 && !Cancellation(sink.Result))Marshal.ThrowExceptionForHR(sink.Result); if(aborted||Cancellation(result)||Cancellation(sink.Result))throw new OperationCanceledException("回收站操作已取消。"); if(!sink.Recycled)throw new IOException("Windows 未确认存档已移入回收站。"); }
    }
    /// <summary>
    /// Sink handed to DeleteItem; it only records what the shell reports, and CheckRecycleResult
    /// judges the outcome after PerformOperations returns.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None),ComVisible(true)]
    public sealed class RecycleSink:IFileOperationProgressSink {
        readonly Action verify;internal bool Refused,Recycled;internal int Result;internal Exception Error;
        internal RecycleSink(Action verify) { this.verify=verify; }
        /// <summary>
        /// With flag 0x80 absent the item is refused and the abort code returned. Otherwise verify
        /// runs once more; its exception is stored in Error and the same abort code returned
        /// instead of being thrown into the shell.
        /// </summary>
        public int PreDeleteItem(uint flags,IntPtr item) { if((flags&0x80)==0) { Refused=true;return unchecked((int)0x80004004); } try { verify();return 0; } catch(Exception ex) { Error=ex;return unchecked((int)0x80004004); } }
        /// <summary>
        /// Recycled needs both a success result and a non-null created item; success without one
        /// leaves it false and Delete fails.
        /// </summary>
        public int PostDeleteItem(uint flags,IntPtr item,int result,IntPtr created) { Result=result;Recycled=result>=0 && created!=IntPtr.Zero;return 0; }
        public int StartOperations() { return 0; }
        /// <summary>
        /// Only a failing finish result overwrites Result, so success here cannot mask an earlier
        /// PostDeleteItem failure.
        /// </summary>
        public int FinishOperations(int result) { if(result<0)Result=result;return 0; }
        /// <summary>
        /// DeleteItem is the only operation this code queues, so these callbacks just return 0.
        /// </summary>
        public int PreRenameItem(uint f,IntPtr i,IntPtr n)=>0;public int PostRenameItem(uint f,IntPtr i,IntPtr n,int r,IntPtr c)=>0;public int PreMoveItem(uint f,IntPtr i,IntPtr d,IntPtr n)=>0;public int PostMoveItem(uint f,IntPtr i,IntPtr d,IntPtr n,int r, IntPtr c)=>0;public int PreCopyItem(uint f,IntPtr i,IntPtr d,IntPtr n)=>0;public int PostCopyItem(uint f,IntPtr i,IntPtr d,IntPtr n,int r,IntPtr c)=>0;public int PreNewItem(uint f,IntPtr d,IntPtr n)=>0;public int PostNewItem(uint f,IntPtr d,IntPtr n,IntPtr t,uint a,int r,IntPtr c)=>0;public int UpdateProgress(uint t,uint d)=>0;public int ResetTimer()=>0;public int PauseTimer()=>0;public int ResumeTimer()=>0;
    }
}
