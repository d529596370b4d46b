using System;

namespace SYRONEX
{
    // 签名 Velopack 更新源：校验过的单包发布描述、租约请求与更新后端。
    public sealed class ApplyLeaseRequest
    {
        public string Raw { get; set; }
        public string Signature { get; set; }
        public string Root { get; set; }
        public string Current { get; set; }
        public string Package { get; set; }
        public string Updater { get; set; }
        public string Checkpoint { get; set; }
        public bool Portable { get; set; }
    }
    internal sealed class VelopackFeed
    {
        public string Version, FileName, Hash; public long Length;
        internal static VelopackFeed Verify(byte[] raw, byte[] signature, string publicKeyXml, string floorVersion) { throw new NotImplementedException(); }
    }
    internal sealed class AuthenticatedVelopackSource
    {
        internal ApplyLeaseRequest LeaseRequest(string root, string current, string packagesDir, string updateExe, bool portable) { throw new NotImplementedException(); }
    }
    public sealed class VelopackUpdateBackend : IDisposable
    {
        public Action<CoreUpdateStatus> Progress;
        public CoreUpdateStatus Status() { throw new NotImplementedException(); }
        public CoreUpdateStatus Check() { throw new NotImplementedException(); }
        public CoreUpdateStatus Download() { throw new NotImplementedException(); }
        public CoreUpdateStatus Cancel() { throw new NotImplementedException(); }
        internal string PreparedTask() { throw new NotImplementedException(); }
        internal void Apply() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
