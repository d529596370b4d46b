using System;
using System.IO;
using System.Threading;

namespace SYRONEX {
// Path guard, heap and memory settings, and multiplayer-cache maintenance shared by the launcher's jobs.
internal static class LauncherMaintenance {
    internal static void NoReparse(string path) {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("路径包含重解析点（联接或符号链接），已拒绝：" + current);
    }
    internal static LauncherMemoryInfo MemoryInfo() { throw new NotImplementedException(); }
    internal static LauncherMemoryInfo CalculateMemoryInfo(int totalGiB, int availableGiB) { throw new NotImplementedException(); }
    internal static long TotalPhysicalMemoryBytes() { throw new NotImplementedException(); }
    internal static int ReadHeapGiB(Engine e) { throw new NotImplementedException(); }
    internal static string SetHeapGiB(Engine e, int gib) { throw new NotImplementedException(); }
    internal static int? ProfileHeapGiB(byte[] configJson) { throw new NotImplementedException(); }
    internal static long? ProfileHeapBytes(byte[] configJson) { throw new NotImplementedException(); }
    internal static byte[] PrepareProfileHeap(byte[] config, int heapGiB, Func<LauncherMemoryInfo> memory) { throw new NotImplementedException(); }
    internal static string ClearMultiplayerCache(Engine e) { throw new NotImplementedException(); }
    internal static string ClearAllMultiplayerData(Engine e) { throw new NotImplementedException(); }
    internal static string RebuildWorkshop(Engine e, Action<int, string> progress, CancellationToken token) { throw new NotImplementedException(); }
}
}
