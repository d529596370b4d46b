using System;
using System.Collections.Generic;
using System.Threading;

namespace SYRONEX
{
    // Java 组件中心：盘点模组、创意工坊条目与代理参数中的 Java 入口，并以预览戳、收据与恢复记录屏蔽或恢复第三方入口。
    internal sealed class JavaComponents : IDisposable
    {
        internal sealed class Row { public string token, name, managedKey, sourceKind, receiptId; public bool javaBlocked, canBlock, canRestore; }
        internal sealed class Inventory { public List<Row> rows = new List<Row>(); public bool incomplete; public string actionRequired = "", stamp; }
        internal sealed class PreviewResult { public bool supported; public string previewStamp, message; }
        internal sealed class Result { public string status, message, receiptId; public bool recoveryPending; }
        internal sealed class RecoveryResult { public bool supported; public string stamp, message; }
        internal sealed class Entry { public string target, after; }
        internal sealed class Receipt { public string id, token; public List<Entry> entries = new List<Entry>(); }
        internal sealed class TakeoverSnapshot { public Inventory Inventory; public Dictionary<string, string> Evidence; }
        readonly Engine engine; readonly Action<int, string> progress; readonly string owner; readonly byte[] cleanMain;
        internal JavaComponents(Engine e, Action<int, string> progress, string owner = null, byte[] cleanMain = null) { engine = e; this.progress = progress; this.owner = owner; this.cleanMain = cleanMain; }
        internal object List() { throw new NotImplementedException(); }
        internal object Preview(string token, string operation, string stamp, string receiptId) { throw new NotImplementedException(); }
        internal object Apply(string previewStamp, bool confirmed, CancellationToken cancel) { throw new NotImplementedException(); }
        internal object Recovery() { throw new NotImplementedException(); }
        internal object Recover(string stamp, bool confirmed, CancellationToken cancel) { throw new NotImplementedException(); }
        internal object InspectDownloaded(ulong workshopId) { throw new NotImplementedException(); }
        internal bool TakeoverHasPending { get { throw new NotImplementedException(); } }
        internal bool TakeoverPending(string owner) { throw new NotImplementedException(); }
        internal TakeoverSnapshot CaptureTakeover() { throw new NotImplementedException(); }
        internal Dictionary<string, string> TakeoverEvidence() { throw new NotImplementedException(); }
        internal string TakeoverStorePath { get { throw new NotImplementedException(); } }
        internal IEnumerable<Receipt> TakeoverReceipts(string owner) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
