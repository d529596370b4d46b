using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX {
// Path guard, heap and memory settings, and multiplayer-cache maintenance shared by the launcher's jobs.
internal static class LauncherMaintenance {
    /// <summary>
    /// Walks from the full path up to the volume root. Any existing component that is a junction or
    /// symlink rejects the whole path; components that don't exist yet are skipped, so a file about
    /// to be created can be checked too.
    /// </summary>
    internal static void NoReparse(string path) {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("路径包含重解析点（联接或符号链接），已拒绝：" + current);
    }

    /// <summary>
    /// Sequential layout follows the native MEMORYSTATUSEX, and dwLength must hold the struct size
    /// before the call. As a class it is marshalled by reference, so the call fills this instance.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    sealed class MemoryStatus { public uint dwLength = (uint)Marshal.SizeOf(typeof(MemoryStatus)); public uint dwMemoryLoad; public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual; }
    [DllImport("kernel32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)] static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus buffer);
    /// <summary>
    /// A failed call throws with the Win32 error, so heap limits are never computed from an
    /// unfilled status.
    /// </summary>
    static MemoryStatus Status() { var s = new MemoryStatus(); if (!GlobalMemoryStatusEx(s)) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法读取系统物理内存。"); return s; }

    /// <summary>
    /// Total is rounded to the nearest GiB (15.9 GiB reports 16), while available is truncated by
    /// the shift, so free memory is never overstated.
    /// </summary>
    internal static LauncherMemoryInfo MemoryInfo() { MemoryStatus s = Status(); return CalculateMemoryInfo((int)Math.Round(s.ullTotalPhys / 1073741824.0), (int)(s.ullAvailPhys >> 30)); }
    // 为系统保留至少 4 GiB 或 25%；推荐值取总量一半，不超过上限。
    internal static LauncherMemoryInfo CalculateMemoryInfo(int totalGiB, int availableGiB) {
        // The reserve is max(4, ceil(total/4)). For 16 GiB: reserve 4, maximum 12, recommended 8.
        // For 32 GiB: reserve 8, maximum 24, recommended 16. For 6 GiB: maximum 2. Both values
        // stay at least 1, even for tiny totals.
        int maximum = Math.Max(1, totalGiB - Math.Max(4, (totalGiB + 3) / 4));
        return new LauncherMemoryInfo { TotalGiB = totalGiB, AvailableGiB = availableGiB, MaximumHeapGiB = maximum, RecommendedHeapGiB = Math.Max(1, Math.Min(maximum, totalGiB / 2)) };
    }
    internal static long TotalPhysicalMemoryBytes() { return (long)Status().ullTotalPhys; }

    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    static long HeapBytes(string arg) {
        // Accepts only a positive integer with an optional k/m/g suffix; no suffix means bytes. A
        // non-matching argument leaves group 1 empty, so long.Parse throws and a malformed heap is
        // never guessed.
        Match m = Regex.Match(arg, "^-Xm[xs]([1-9]\\d*)([kKmMgG]?)$");
        string unit = m.Groups[2].Value.ToLowerInvariant();
        return long.Parse(m.Groups[1].Value) * (unit == "g" ? 1073741824L : unit == "m" ? 1048576L : unit == "k" ? 1024L : 1L);
    }
    // Every -Xmx of vmArgs, windows branches included; differing values are unclear.
    internal static long? ProfileHeapBytes(byte[] configJson) {
        // The decoder is strict, so invalid UTF-8 throws. A leading BOM is trimmed before parsing.
        var cfg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Utf8.GetString(configJson).TrimStart('\uFEFF'));
        if (cfg == null) throw new InvalidDataException("启动配置不是 JSON 对象。");
        // Distinct compares byte values, so "-Xmx8g" and "-Xmx8192m" count as one heap.
        long[] heaps = LauncherLaunch.Arguments(cfg).Where(a => a.StartsWith("-Xmx", StringComparison.Ordinal)).Select(HeapBytes).Distinct().ToArray();
        if (heaps.Length > 1) throw new InvalidDataException("启动配置含多个不同的 Xmx，无法确定堆内存。");
        return heaps.Length == 0 ? (long?)null : heaps[0];
    }
    internal static int? ProfileHeapGiB(byte[] configJson) {
        long? bytes = ProfileHeapBytes(configJson);
        // Rounds to the nearest GiB with the midpoint away from zero, floor 1: 1536m → 2, 512m →
        // 1, 256m → 1.
        return bytes.HasValue ? (int?)Math.Max(1L, (long)Math.Round(bytes.Value / 1073741824.0, MidpointRounding.AwayFromZero)) : null;
    }
    static byte[] ReadConfig(Engine e) {
        NoReparse(e.Config);
        if (!File.Exists(e.Config)) throw new FileNotFoundException("找不到游戏启动配置：" + e.Config);
        // The 2 MiB cap is checked before the whole file is loaded.
        if (new FileInfo(e.Config).Length > 2L * 1024 * 1024) throw new InvalidDataException("启动配置过大，无法核实。");
        return File.ReadAllBytes(e.Config);
    }
    internal static int ReadHeapGiB(Engine e) {
        int? heap = ProfileHeapGiB(ReadConfig(e));
        if (!heap.HasValue) throw new InvalidDataException("启动配置未设置 Xmx，无法读取当前堆内存。");
        return heap.Value;
    }
    // Rewrites only the -Xmx strings (and -Xms above the new heap) so the rest of the file keeps its bytes.
    internal static byte[] PrepareProfileHeap(byte[] config, int heapGiB, Func<LauncherMemoryInfo> memory) {
        int maximum = memory().MaximumHeapGiB;
        // The range is checked against the supplied limits before the config is parsed.
        if (heapGiB < 1 || heapGiB > maximum) throw new InvalidOperationException("堆内存必须在 1–" + maximum + " GiB 之间；请为系统保留至少 4 GiB 或 25%。");
        // A config without -Xmx is refused rather than given one. This also surfaces the
        // conflicting-Xmx error before any edit.
        if (!ProfileHeapBytes(config).HasValue) throw new InvalidDataException("启动配置未设置 Xmx，未作修改。");
        string text = Utf8.GetString(config);
        var cfg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text.TrimStart('\uFEFF'));
        // Parsed -Xmx/-Xms arguments must equal the raw quoted literals in the text. Otherwise a
        // literal sits where the argument reader doesn't look, or is escaped, and the text replace
        // could change the wrong one.
        int declared = LauncherLaunch.Arguments(cfg).Count(a => a.StartsWith("-Xmx", StringComparison.Ordinal) || a.StartsWith("-Xms", StringComparison.Ordinal));
        var literals = Regex.Matches(text, "\"(-Xm[xs][^\"\\\\]*)\"");
        if (literals.Count != declared) throw new InvalidDataException("启动配置的堆内存参数位置不明确，未作修改。");
        // heapGiB is already bounded by the maximum, so the shift stays small: 12 → 12884901888.
        long target = (long)heapGiB << 30;
        string updated = Regex.Replace(text, "\"(-Xm[xs][^\"\\\\]*)\"", m => {
            string arg = m.Groups[1].Value;
            // -Xmx is rewritten whenever it differs from the target. -Xms is rewritten only when
            // it exceeds it: with target 8, "-Xms12g" becomes "-Xms8g" and "-Xms2g" is kept. The
            // first four characters keep the flag.
            return (arg.StartsWith("-Xmx", StringComparison.Ordinal) ? HeapBytes(arg) != target : HeapBytes(arg) > target) ? "\"" + arg.Substring(0, 4) + heapGiB + "g\"" : m.Value;
        });
        // The original array is returned when nothing changed, so the caller can detect a no-op by
        // content.
        if (updated == text) return config;
        byte[] after = Utf8.GetBytes(updated);
        // Re-parses the result; exactly one Xmx equal to the target must remain.
        if (ProfileHeapBytes(after) != target) throw new InvalidDataException("堆内存修改后校验失败，未作修改。");
        return after;
    }
    internal static string SetHeapGiB(Engine e, int gib) {
        // The lock spans reading, checking and replacing, so no other profile transaction writes
        // in between.
        using (PlayProfileTransaction.Lock(e, null)) {
            e.GuardHeap();
            if (!e.TestMode && e.RuntimeRunning()) throw new Exception("游戏或同目录 Java 仍在运行，请退出游戏后再保存启动内存。");
            byte[] before = ReadConfig(e);
            byte[] after = PrepareProfileHeap(before, gib, MemoryInfo);
            if (PlayProfileTransaction.Same(before, after)) return "启动内存已是 " + gib + " GiB，未作修改。";
            // The temp file sits beside the config so File.Replace stays on one volume.
            string temp = e.Config + ".heap-" + Guid.NewGuid().ToString("N");
            try {
                File.WriteAllBytes(temp, after);
                // If the file changed since `before` was read, the save is abandoned instead of
                // overwriting the other change.
                if (!PlayProfileTransaction.Same(File.ReadAllBytes(e.Config), before)) throw new IOException("启动配置在保存期间改变，未作修改。");
                File.Replace(temp, e.Config, null);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
            return "启动内存已设为 " + gib + " GiB（Xmx），下次启动游戏生效。";
        }
    }

    static string MultiplayerRoot(Engine e) { return Path.Combine(e.User, "Saves", "Multiplayer"); }
    // Walks a server folder without following links; any reparse point stops the whole job before deletion.
    static IEnumerable<string> Entries(string folder) {
        // Attributes are checked before yielding or recursing, so a link is never entered.
        foreach (string entry in Directory.GetFileSystemEntries(folder)) {
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new IOException("多人数据包含重解析点（联接或符号链接），未清理：" + entry);
            yield return entry;
            if (Directory.Exists(entry)) foreach (string child in Entries(entry)) yield return child;
        }
    }
    static string[] Servers(Engine e) {
        string root = MultiplayerRoot(e);
        NoReparse(root);
        return Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
    }
    // Map-chunk caches: B41 map_X_Y.bin / chunkdata_X_Y.bin in the server folder, B42 map/X/Y.bin and chunkdata/chunkdata_X_Y.bin.
    static bool Chunk(string server, string file) {
        // The path relative to the server folder is split on both separators, and depth picks the
        // layout: "map_3_-2.bin" (1), "chunkdata/chunkdata_3_-2.bin" (2), "map/3/-2.bin" (3).
        // Everything else is kept.
        string[] parts = file.Substring(server.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (parts.Length == 1) return Regex.IsMatch(parts[0], @"^(map|chunkdata)_-?\d+_-?\d+\.bin$", RegexOptions.IgnoreCase);
        if (parts.Length == 2) return parts[0].Equals("chunkdata", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(parts[1], @"^chunkdata_-?\d+_-?\d+\.bin$", RegexOptions.IgnoreCase);
        return parts.Length == 3 && parts[0].Equals("map", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(parts[1], @"^-?\d+$") && Regex.IsMatch(parts[2], @"^-?\d+\.bin$", RegexOptions.IgnoreCase);
    }
    internal static string ClearMultiplayerCache(Engine e) {
        e.GuardMaintenance();
        // ToList completes the whole walk first, so a reparse point anywhere aborts before the
        // first delete.
        var files = Servers(e).SelectMany(server => Entries(server).Where(entry => File.Exists(entry) && Chunk(server, entry))).ToList();
        foreach (string file in files) File.Delete(file);
        return files.Count == 0 ? "未发现多人地图区块缓存。" : "已清除 " + files.Count + " 个多人地图区块缓存文件；角色、车辆数据库与其他文件已保留。";
    }
    internal static string ClearAllMultiplayerData(Engine e) {
        e.GuardMaintenance();
        string[] servers = Servers(e);
        // Count() only drives the walk, raising on a reparse point in any server before the first
        // recursive delete.
        foreach (string server in servers) Entries(server).Count();
        foreach (string server in servers) Directory.Delete(server, true);
        return servers.Length == 0 ? "未发现多人服务器本地数据。" : "已删除 " + servers.Length + " 个服务器的全部多人本地数据（含角色与车辆数据库）。";
    }
    internal static string RebuildWorkshop(Engine e, Action<int, string> progress, CancellationToken token) { return LauncherWorkshopRebuild.Start(e, progress, token); }
}
}
