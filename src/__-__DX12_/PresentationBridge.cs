using System;

namespace SYRONEX {
// 退役旧“瞄准桥接”：OrangeShootPresentation 代理、启动参数与模组行。
internal sealed class PresentationBridge {
    public string LastBackup { get; private set; }
    public string Retire(Engine e) { throw new NotImplementedException(); }
    public string Disable(Engine e) { throw new NotImplementedException(); }
    public bool Enabled(Engine e) { throw new NotImplementedException(); }
    public bool RetirementNeeded(Engine e) { throw new NotImplementedException(); }
    internal static byte[] RemoveRow(byte[] modsFile) { throw new NotImplementedException(); }
}
}
