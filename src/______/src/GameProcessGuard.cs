using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SYRONEX {
// 游戏进程识别：原生客户端、同目录 Java 与其角色。
internal sealed class ClientIdentity { public int Pid; public long Birth; public string Image; public bool Java; }
internal static class GameProcessGuard {
    internal static bool IsRunning(string game, Func<string, Process[]> inventory) { throw new NotImplementedException(); }
    internal static bool IsClientRunning(string game, Func<string, Process[]> inventory) { throw new NotImplementedException(); }
    internal static bool IsSessionRunning(string game, Func<string, Process[]> inventory) { throw new NotImplementedException(); }
    internal static List<ClientIdentity> Clients(string game, Func<string, Process[]> inventory) { throw new NotImplementedException(); }
    internal static bool MatchesNative(string game, string image) { throw new NotImplementedException(); }
    internal static bool MatchesJava(string game, string name, string image) { throw new NotImplementedException(); }
    internal static JavaProcessRole ReadJavaRole(string game, string name, string image, Process process) { throw new NotImplementedException(); }
}
internal sealed class ClientProcessHandle : IClientProcessHandle {
    internal static IClientProcessHandle Open(int pid, bool terminate) { throw new NotImplementedException(); }
    public long Birth { get { throw new NotImplementedException(); } }
    public string Image { get { throw new NotImplementedException(); } }
    public bool Exited { get { throw new NotImplementedException(); } }
    public bool ClientRole(string game, ClientIdentity identity) { throw new NotImplementedException(); }
    public bool TerminateAndWait() { throw new NotImplementedException(); }
    public void Dispose() { }
}
}
