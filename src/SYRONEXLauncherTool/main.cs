/*
 * Guards the in-place update of the launcher directory. Check runs Layout, which allows only the
 * expected subdirectories and executables, then takes a snapshot of running processes and refuses
 * to continue if any process other than the allowed parent runs from inside the root. Activation
 * checks the installed sq.version metadata against the running build. Canonical makes paths
 * comparable by expanding short names and stripping extended prefixes, and that canonical form
 * feeds both the process check and the per-directory mutex from Instance.
 */
using System;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text;
using System.Threading;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Xml;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.Principal;
using System.Management;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace SYRONEX {
static class NativeApplyGuard {
    [DllImport("kernel32.dll", EntryPoint="GetFullPathName", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern uint GetFullPathName(string path, uint size, StringBuilder result, IntPtr filePart);
    [DllImport("kernel32.dll", EntryPoint="GetLongPathName", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern uint GetLongPathName(string path, StringBuilder result, uint size);
    [DllImport("kernel32.dll", EntryPoint="OpenProcess", SetLastError=true)] static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll", EntryPoint="QueryFullProcessImageName", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder text, ref int size);
    [DllImport("kernel32.dll", EntryPoint="CloseHandle")] static extern bool CloseHandle(IntPtr h);
    /// <summary>
    /// The appended separator stops prefix matches between sibling folders: with root C:\App,
    /// C:\App2\x.exe is rejected and C:\App\x.exe is accepted. A path equal to the root itself
    /// returns false.
    /// </summary>
    internal static bool Within(string root, string path) { return Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd('\\','/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Requires current to be root\current, and the root must not be a drive root.
    /// </summary>
    internal static void Layout(string root, string current) {
        LauncherMaintenance.NoReparse(root);
        if(!CoreDeployment.SamePath(Path.Combine(root,"current"), current) || CoreDeployment.SamePath(root, Path.GetPathRoot(root))) throw new IOException("更新需要独立的启动器目录；请将便携包完整解压到专用文件夹。");
        foreach(string directory in Directory.GetDirectories(root)) {
            LauncherMaintenance.NoReparse(directory);
            // Names are compared case-insensitively.
            if(!new[]{"current","packages","OrangeLauncherRuntime"}.Contains(Path.GetFileName(directory), StringComparer.OrdinalIgnoreCase) ) throw new IOException("启动器目录包含其他目录，已阻止更新以保护游戏和其他程序：" + directory);
        }
        // Uses an explicit stack instead of recursion, and the counter spans the whole tree, so
        // the 100001st entry anywhere throws.
        var pending=new Stack<string>(); pending.Push(root); int entries=0;
        while(pending.Count>0) {
            string directory=pending.Pop();
            foreach(string entry in Directory.EnumerateFileSystemEntries(directory)) {
                if(++entries>100000) throw new IOException("启动器目录内容过多，无法确认安全更新范围。");
                // Each entry goes through NoReparse before it is pushed, so the walk descends only
                // after that check.
                LauncherMaintenance.NoReparse(entry);
                if(Directory.Exists(entry)) pending.Push(entry);
                else if(Path.GetExtension(entry).Equals(".exe",StringComparison.OrdinalIgnoreCase) && !new[]{Path.Combine(root,"Update.exe"),Path.Combine(root,"OrangeZomboidLauncher.exe"),Path.Combine(root,"橙子启动器.exe"),Path.Combine(current,"橙子启动器.exe"),Path.Combine(current,"Squirrel.exe"),Path.Combine(current,"OrangeZomboidLauncher_ExecutionStub.exe"),Path.Combine(current,"橙子启动器_ExecutionStub.exe")}.Any(x=>CoreDeployment.SamePath(x,entry))) throw new IOException("更新目录包含其他可执行程序，请先移出专用启动器目录：" + entry);
            }
        }
    }
    internal static void Activation(string current) {
        // DTDs are prohibited, no resolver is set, and ReadBytes is given a limit of 1048576
        // bytes.
        string file=Path.Combine(current,"sq.version"); LauncherMaintenance.NoReparse(file); var document=new XmlDocument{XmlResolver=null};
        using(var stream=new MemoryStream(CoreDeployment.ReadBytes(file,1048576))) using(var reader=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null})) document.Load(reader);
        // The two arrays pair by index; version must equal AppVersion.Current exactly.
        string[] names={"id","version","channel","mainExe"}, expected={"OrangeZomboidLauncher",AppVersion.Current,"win","橙子启动器.exe"};
        // local-name() matches in any namespace. Each element must occur exactly once, be a direct
        // child of metadata, and hold a single text or CDATA node equal to the expected value; a
        // second id anywhere gives Count 2 and throws.
        for(int i=0;i<names.Length;i++){ var nodes=document.SelectNodes("//*[local-name()='"+names[i]+"']"); if(nodes.Count!=1 || nodes[0].ParentNode.LocalName!="metadata" || nodes[0].ChildNodes.Count!=1 || (nodes[0].FirstChild.NodeType!=XmlNodeType.Text && nodes[0].FirstChild.NodeType!=XmlNodeType.CDATA) || nodes[0].InnerText!=expected[i]) throw new InvalidDataException("当前安装的框架启动信息不匹配，请重新完整安装："+names[i]); }
    }
    /// <summary>
    /// Strips extended prefixes: \\?\UNC\srv\share\x becomes \\srv\share\x, and \\?\C:\x becomes
    /// C:\x.
    /// </summary>
    static string DosPath(string path){return path.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase)?@"\\"+path.Substring(8):path.StartsWith(@"\\?\",StringComparison.Ordinal)?path.Substring(4):path;}
    internal static string Canonical(string path) {
        if(Path.DirectorySeparatorChar=='/') return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path??"")).TrimEnd('/'); // POSIX (Mono): no drive letters or short names
        string value=DosPath(Environment.ExpandEnvironmentVariables(path??"").Replace('/','\\'));
        // Because && binds tighter than ||, a path throws if it contains a null character, or if
        // it is neither drive-absolute (X:\) nor a UNC path; device paths starting with \\.\ are
        // rejected.
        if(value.IndexOf('\0')>=0 || (value.Length<3 || !char.IsLetter(value[0]) || value[1]!=':' || value[2]!='\\') && (!value.StartsWith(@"\\") || value.StartsWith(@"\\.\"))) throw new IOException("无法确认更新进程的绝对路径："+path);
        var full=new StringBuilder(32768);
        uint length=GetFullPathName(value,(uint)full.Capacity,full,IntPtr.Zero);
        // Zero means failure, and a result at or above capacity means the buffer was too small.
        if(length==0 || length>=(uint)full.Capacity) throw new IOException("无法规范更新进程路径："+path);
        value=DosPath(full.ToString());
        // The extended prefix lets GetLongPathName handle paths beyond MAX_PATH. That call expands
        // 8.3 short names and fails for paths that do not exist.
        string extended=value.StartsWith(@"\\")?@"\\?\UNC\"+value.Substring(2):@"\\?\"+value;
        var long_=new StringBuilder(32768);
        length=GetLongPathName(extended,long_,(uint)long_.Capacity);
        if(length==0 || length>=(uint)long_.Capacity) throw new IOException("无法确认更新进程路径别名，请稍后重试："+path);
        // Trailing separators are trimmed, so C:\ becomes C:, which lets callers add a single
        // backslash.
        return DosPath(long_.ToString()).TrimEnd('\\');
    }
    internal static bool ImageWithin(string root, string image) {
        // Both sides are canonicalized, so short-name or differently cased spellings of the same
        // folder still match.
        string b=Canonical(image), a=Canonical(root); return b.StartsWith(a+"\\",StringComparison.OrdinalIgnoreCase);
    }
    internal static void CheckInventory(string root,int allowedPid,IEnumerable<RunningImage> inventory) {
        // allowedPid is the one process permitted to run from the root; Check passes the parent
        // launcher's PID here.
        foreach(RunningImage item in inventory) if(item.Pid!=allowedPid && ImageWithin(root,item.Path)) throw new IOException("请先关闭启动器目录内的其他进程，更新不会结束它们："+item.Path+" (PID "+item.Pid+")");
    }
    internal static void Check(string root,string current,int parentPid) {
        Layout(root,current);
        // Layout runs before the process snapshot, so a bad layout throws without enumerating
        // processes.
        CheckInventory(root,parentPid,Inventory());
    }
    internal static List<RunningImage> Inventory() {
        var result=new List<RunningImage>();
        foreach(Process process in Process.GetProcesses()) using(process) {
            // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION. Processes that cannot be opened are
            // skipped and never appear in the inventory.
            IntPtr handle=OpenProcess(0x1000,false,process.Id); if(handle==IntPtr.Zero) continue;
            try { var path=new StringBuilder(32768); int size=path.Capacity; if(QueryFullProcessImageName(handle,0,path,ref size))result.Add(new RunningImage(process.Id,path.ToString()));}
            finally { CloseHandle(handle); }
        }
        return result;
    }
    /// <summary>
    /// The caller must dispose the result to release the lock.
    /// </summary>
    internal static IDisposable Instance(string root) { return new InstanceLock(root); }
    sealed class InstanceLock : IDisposable {
        readonly Mutex mutex; bool held;
        internal InstanceLock(string root) {
            // Hashing the upper-cased canonical root gives every spelling of one directory the
            // same mutex name; Local\ limits it to the current session.
            mutex=new Mutex(false,@"Local\OZL-Instance-" + CoreReleaseProtocol.Hash(Encoding.UTF8.GetBytes(NativeApplyGuard.Canonical(root).ToUpperInvariant())));
            try {
                // Waits up to 10 seconds. An abandoned mutex counts as acquired, because its
                // previous owner ended without releasing it.
                try { held=mutex.WaitOne(10000); } catch(AbandonedMutexException) { held=true; }
                if(!held) throw new IOException("另一个启动器窗口或更新正在使用此目录，请关闭后重试。");
            } catch { mutex.Dispose(); throw; }
        }
        /// <summary>
        /// ReleaseMutex must run on the thread that acquired the lock. held is cleared first, so a
        /// second Dispose does nothing.
        /// </summary>
        public void Dispose() { if(held) { held=false; mutex.ReleaseMutex(); mutex.Dispose(); } }
    }
}
}
