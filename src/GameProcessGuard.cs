using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SYRONEX {
// 游戏进程识别：原生客户端、同目录 Java 与其角色。
internal sealed class ClientIdentity { public int Pid; public long Birth; public string Image; public bool Java; }
internal static class GameProcessGuard {
    /// <summary>
    /// The java and javaw names are scanned as well, because the game can run under its bundled
    /// JRE. MatchesJava then filters out other Java programs by path.
    /// </summary>
    static readonly string[] Names = { "ProjectZomboid64", "ProjectZomboid32", "java", "javaw" };
    static bool Java(string name) { return string.Equals(name, "java", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "javaw", StringComparison.OrdinalIgnoreCase); }
    static bool Same(string image, params string[] expected) {
        if (string.IsNullOrWhiteSpace(image)) return false;
        // Paths are normalised with GetFullPath and compared case-insensitively. A blank image
        // never matches.
        string actual = Path.GetFullPath(image);
        foreach (string path in expected) if (string.Equals(actual, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    internal static bool MatchesNative(string game, string image) {
        try { string root = Path.GetFullPath(game); return Same(image, Path.Combine(root, "ProjectZomboid64.exe"), Path.Combine(root, "ProjectZomboid32.exe")); }
        catch { return false; }
    }
    internal static bool MatchesJava(string game, string name, string image) {
        try {
            if (!Java(name)) return false;
            string root = Path.GetFullPath(game), exe = name.ToLowerInvariant() + ".exe";
            // Only java.exe or javaw.exe under the game's jre64\bin or jre\bin count, so a Java
            // installed elsewhere never matches.
            return Same(image, Path.Combine(root, "jre64", "bin", exe), Path.Combine(root, "jre", "bin", exe));
        } catch { return false; }
    }
    // Main class from the command line (WMI Win32_Process.CommandLine); Unknown when unreadable or not the game's Java.
    internal static JavaProcessRole ReadJavaRole(string game, string name, string image, Process process) {
        if (process == null || !MatchesJava(game, name, image)) return JavaProcessRole.Unknown;
        try {
            string line = null;
            // Reads the command line through WMI. If several rows come back, the last one wins.
            using (var search = new System.Management.ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id))
            using (var found = search.Get())
                foreach (System.Management.ManagementBaseObject o in found) using (o) line = o["CommandLine"] as string;
            // An exited process yields Unknown, because the line just read may no longer describe
            // it.
            if (string.IsNullOrEmpty(line) || process.HasExited) return JavaProcessRole.Unknown;
            // Slashes become dots, so zombie/gameStates/MainScreenState matches the same way as
            // the dotted class name.
            string text = line.Replace('/', '.');
            bool client = text.Contains("zombie.gameStates.MainScreenState"), server = text.Contains("zombie.network.GameServer");
            // Both markers present, or neither, gives Unknown.
            return client == server ? JavaProcessRole.Unknown : client ? JavaProcessRole.Client : JavaProcessRole.Server;
        } catch { return JavaProcessRole.Unknown; }
    }
    // Calls found(name, image, process) for each live process of the game; stops when it returns true.
    static bool Scan(Func<string, Process[]> inventory, Func<string, string, Process, bool> found) {
        inventory = inventory ?? Process.GetProcessesByName;
        bool hit = false;
        foreach (string name in Names) {
            // A null inventory result is treated as no processes.
            foreach (Process process in inventory(name) ?? new Process[0]) {
                // After the first hit, the remaining processes are only disposed, not inspected. A
                // process whose MainModule cannot be read is skipped silently. Every Process is
                // disposed.
                try { if (!hit && !process.HasExited) hit = found(name, process.MainModule.FileName, process); }
                catch { }
                finally { process.Dispose(); }
            }
        }
        return hit;
    }
    internal static bool IsRunning(string game, Func<string, Process[]> inventory) {
        return Scan(inventory, (name, image, p) => MatchesNative(game, image) || MatchesJava(game, name, image));
    }
    internal static bool IsClientRunning(string game, Func<string, Process[]> inventory) {
        // && binds tighter than ||. A native image always counts, and the game's Java counts
        // unless it is positively identified as a server, so Unknown is treated as a client.
        return Scan(inventory, (name, image, p) => MatchesNative(game, image) || MatchesJava(game, name, image) && ReadJavaRole(game, name, image, p) != JavaProcessRole.Server);
    }
    internal static bool IsSessionRunning(string game, Func<string, Process[]> inventory) { return IsClientRunning(game, inventory); }
    internal static List<ClientIdentity> Clients(string game, Func<string, Process[]> inventory) {
        var clients = new List<ClientIdentity>();
        Scan(inventory, (name, image, p) => {
            bool java = Java(name);
            // Stricter than IsClientRunning: Java needs a confirmed Client role. ReadJavaRole also
            // performs the path check.
            if (java ? ReadJavaRole(game, name, image, p) == JavaProcessRole.Client : MatchesNative(game, image))
                clients.Add(new ClientIdentity { Pid = p.Id, Birth = p.StartTime.ToUniversalTime().Ticks, Image = Path.GetFullPath(image), Java = java });
            // Returning false keeps the scan going, so every client is collected.
            return false;
        });
        return clients;
    }
}
// One OS handle held from check to kill, so the PID cannot be reused in between.
internal sealed class ClientProcessHandle : IClientProcessHandle {
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder text, ref int size);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool TerminateProcess(IntPtr process, uint code);
    [DllImport("kernel32.dll", SetLastError = true)] static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr handle);
    const int QueryLimited = 0x1000, Synchronize = 0x100000, Terminate = 0x0001;
    IntPtr handle;
    readonly int pid;
    ClientProcessHandle(IntPtr handle, int pid) { this.handle = handle; this.pid = pid; }
    internal static IClientProcessHandle Open(int pid, bool terminate) {
        // Always requests limited query and synchronize access; terminate access is added only
        // when asked for.
        IntPtr h = OpenProcess(QueryLimited | Synchronize | (terminate ? Terminate : 0), false, pid);
        if (h == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法打开游戏进程 " + pid + "。");
        return new ClientProcessHandle(h, pid);
    }
    public long Birth {
        get {
            long creation, exit, kernel, user;
            if (!GetProcessTimes(handle, out creation, out exit, out kernel, out user)) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法读取进程启动时间。");
            // Creation time as UTC ticks, matching ClientIdentity.Birth.
            return DateTime.FromFileTimeUtc(creation).Ticks;
        }
    }
    public string Image {
        get {
            // 32,768 characters fits extended-length paths. size goes in as the buffer length and
            // comes back as the number of characters written.
            var text = new StringBuilder(32768); int size = text.Capacity;
            if (!QueryFullProcessImageName(handle, 0, text, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法读取进程路径。");
            return text.ToString(0, size);
        }
    }
    /// <summary>
    /// 0 is WAIT_OBJECT_0: the handle is signalled, so the process has ended. A zero timeout never
    /// blocks, and a timeout or failure reads as still running.
    /// </summary>
    public bool Exited { get { return WaitForSingleObject(handle, 0) == 0; } }
    public bool ClientRole(string game, ClientIdentity identity) {
        string image = Image;
        if (!identity.Java) return GameProcessGuard.MatchesNative(game, image);
        string name = Path.GetFileNameWithoutExtension(image);
        // ReadJavaRole needs a Process object, and GetProcessById throws if the PID is gone.
        using (Process process = Process.GetProcessById(pid))
            return GameProcessGuard.MatchesJava(game, name, image) && GameProcessGuard.ReadJavaRole(game, name, image, process) == JavaProcessRole.Client;
    }
    public bool TerminateAndWait() {
        // A failed TerminateProcess is ignored when the process has already exited.
        if (!TerminateProcess(handle, 1) && !Exited) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法结束游戏进程。");
        // Waits at most 10 seconds. false means the process is still alive.
        return WaitForSingleObject(handle, 10000) == 0;
    }
    /// <summary>
    /// Repeated calls close the handle only once.
    /// </summary>
    public void Dispose() { if (handle != IntPtr.Zero) { CloseHandle(handle); handle = IntPtr.Zero; } }
}
}
