using System;

namespace SYRONEX
{
    // 硬件概况（内存、显卡、显存、驱动），供状态页与反馈使用。
    internal sealed class HardwareInfo { public double totalMemoryGiB; public string gpu; public double vramGiB; public string driver; }
    internal static class HardwareProbe
    {
        internal static HardwareInfo Cached() { throw new NotImplementedException(); }
        internal static HardwareInfo Unknown() { throw new NotImplementedException(); }
    }
}
