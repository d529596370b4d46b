using System;

namespace SYRONEX
{
    // 硬件概况（内存、显卡、显存、驱动），供状态页与反馈使用。
    internal sealed class HardwareInfo { public double totalMemoryGiB; public string gpu; public double vramGiB; public string driver; }
    internal static class HardwareProbe
    {
        /// <summary>
        /// Probe runs at most once per process, even with concurrent callers.
        /// </summary>
        static readonly Lazy<HardwareInfo> cached = new Lazy<HardwareInfo>(Probe, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        internal static HardwareInfo Cached() { return cached.Value; }
        internal static HardwareInfo Unknown() { return new HardwareInfo { totalMemoryGiB = 0, gpu = "未检测", vramGiB = 0, driver = "未检测" }; }
        // 显卡沿用 MainForm.ProbeGpu（nvidia-smi，失败时 WMI）；内存来自 GlobalMemoryStatusEx。
        static HardwareInfo Probe()
        {
            var info = Unknown();
            // For example, 17,179,869,184 bytes / 1,073,741,824 = 16.0 GiB. On failure the value
            // stays 0.
            try { info.totalMemoryGiB = Math.Round(LauncherMaintenance.TotalPhysicalMemoryBytes() / 1073741824.0, 1); } catch { }
            Tuple<string, double> gpu = MainForm.ProbeGpu();
            // Only the first line is parsed: field 0 is the name and field 2 the driver. Item2 is
            // divided by 1024, so 8192 becomes 8.0.
            string[] parts = gpu.Item1.Split('\n')[0].Split(',');
            if (gpu.Item2 > 0 && parts.Length >= 3) { info.gpu = parts[0].Trim(); info.vramGiB = Math.Round(gpu.Item2 / 1024, 1); info.driver = parts[2].Trim(); }
            else info.gpu = gpu.Item1.Replace("\n", " / ");
            return info;
        }
    }
}
