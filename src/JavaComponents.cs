using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using static SYRONEX.ForceTakeover;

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
        sealed class Change { public string target, before, after; public bool attempted; }
        sealed class Journal { public int version = 1; public string id, owner, token, operation, name, of, stage; public List<Change> entries = new List<Change>(); }
        sealed class Stored { public string id, owner, token, operation, name, of, time; public bool restored; public List<Change> entries = new List<Change>(); }
        sealed class Store { public int version = 1; public List<Stored> receipts = new List<Stored>(); }
        sealed class Plan { public string stamp, token, operation, receiptId; }
        sealed class Scan { public Inventory Inventory = new Inventory(); public Dictionary<string, string> Evidence = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); public Dictionary<string, List<string>> Targets = new Dictionary<string, List<string>>(StringComparer.Ordinal); public Store Store; }
        const string Changed = "Java 组件文件已变化，请刷新后重新预览。";
        static readonly Regex Declaration = new Regex(@"(?im)^([ \t]*)(javaJarFile|javaPkgName)([ \t]*=)"), Blocked = new Regex(@"(?im)^[ \t]*ozlBlocked_java(?:JarFile|PkgName)[ \t]*=");
        readonly Engine engine; readonly Action<int, string> progress; readonly string owner; readonly byte[] cleanMain;
        readonly string folder, pending; readonly Dictionary<string, Plan> previews = new Dictionary<string, Plan>(StringComparer.Ordinal); readonly HashSet<string> handled = new HashSet<string>(StringComparer.Ordinal);
        int busy; bool disposed;
        internal JavaComponents(Engine e, Action<int, string> progress, string owner = null, byte[] cleanMain = null) { engine = e; this.progress = progress; this.owner = owner; this.cleanMain = cleanMain; folder = Path.Combine(Path.GetFullPath(e.Data), "java-components"); pending = Path.Combine(folder, "pending.json"); }
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 8 << 20, RecursionLimit = 64 }; }
        static string Hash(byte[] bytes) { return bytes == null ? "missing" : DlssInstaller.Hash(bytes).ToLowerInvariant(); }
        internal string TakeoverStorePath { get { return Full(Path.Combine(folder, "receipts.json")); } }
        string Backup(string id, int index, bool after) { return Path.Combine(folder, id, index + (after ? ".after" : ".before")); }
        /// <summary>
        /// A change is only trusted if its path is rooted, its file name is exactly mod.info
        /// (case-sensitive), and both hashes are 64 lowercase hex digits. Hash returns "missing"
        /// for a null read, so a recorded change can never describe an absent file.
        /// </summary>
        static bool Target(Change c) { return c != null && Path.IsPathRooted(c.target ?? "") && Path.GetFileName(c.target) == "mod.info" && Regex.IsMatch(c.before ?? "", "^[a-f0-9]{64}$") && Regex.IsMatch(c.after ?? "", "^[a-f0-9]{64}$"); }
        Store LoadStore()
        {
            var bytes = Read(TakeoverStorePath, 8 << 20); if (bytes == null) return new Store();
            var store = Json().Deserialize<Store>(Encoding.UTF8.GetString(bytes));
            if (store == null || store.version != 1 || store.receipts == null || store.receipts.Any(r => r == null || !Regex.IsMatch(r.id ?? "", "^[a-f0-9]{32}$") || r.entries == null || r.entries.Any(c => !Target(c)))) throw new IOException("Java 组件收据无法核实。");
            return store;
        }
        Journal LoadJournal()
        {
            var j = Json().Deserialize<Journal>(Encoding.UTF8.GetString(Read(pending, 8 << 20)));
            if (j == null || j.version != 1 || !Regex.IsMatch(j.id ?? "", "^[a-f0-9]{32}$") || j.entries == null || j.entries.Count == 0 || j.entries.Any(c => !Target(c))) throw new IOException("Java 组件恢复记录无法核实。");
            // The on-disk backups must match the hashes in the journal before Rollback is allowed
            // to copy them back. One tampered or truncated backup makes the whole journal
            // unusable.
            for (int i = 0; i < j.entries.Count; i++) if (Hash(Read(Backup(j.id, i, false))) != j.entries[i].before || Hash(Read(Backup(j.id, i, true))) != j.entries[i].after) throw new IOException("Java 组件备份无法核实。");
            return j;
        }
        static void Evidence(Dictionary<string, string> map, string line)
        {
            // JavaApprovals 的证据为“路径=哈希”或“目录=子目录|…”。
            for (int i = line.IndexOf('='); i >= 0; i = line.IndexOf('=', i + 1))
            {
                string key = line.Substring(0, i), value = line.Substring(i + 1);
                if (value == "missing" || Regex.IsMatch(value, "^[a-f0-9]{64}$")) { map[key] = value; return; }
                if (value == "" || value.StartsWith(key + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { map[key] = "dir:" + Hash(Encoding.UTF8.GetBytes(value)); return; }
            }
            throw new IOException("Java 组件读取证据无法核实。");
        }
        HashSet<string> ManagedIds() { return new HashSet<string>(Engine.ModIds.Concat(JavaApprovals.ManagedIds).Concat(ViewpointAddons.All.Select(a => a.Id)), StringComparer.Ordinal); }
        static IEnumerable<string> Agents(Dictionary<string, object> node)
        {
            foreach (var item in node)
            {
                // vmArgs arrays are read at any depth of nested objects; non-string elements are
                // skipped. Values inside arrays are not descended into.
                if (item.Key == "vmArgs" && item.Value is IEnumerable && !(item.Value is string))
                    foreach (var arg in ((IEnumerable)item.Value).OfType<string>()) if (arg.StartsWith("-javaagent:", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("-agentlib:", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("-agentpath:", StringComparison.OrdinalIgnoreCase)) yield return arg;
                var child = item.Value as Dictionary<string, object>;
                if (child != null) foreach (var nested in Agents(child)) yield return nested;
            }
        }
        Scan Capture()
        {
            var scan = new Scan(); var lines = new List<string>(); var managed = ManagedIds(); var inv = scan.Inventory;
            scan.Store = LoadStore(); scan.Evidence[TakeoverStorePath] = Hash(Read(TakeoverStorePath, 8 << 20));
            // When cleanMain is given, it is hashed and parsed in place of the file on disk, under
            // the config path's evidence key.
            var config = cleanMain ?? Read(engine.Config); scan.Evidence[Full(engine.Config)] = Hash(config);
            if (config == null) throw new IOException("游戏启动配置不存在。");
            var root = Json().Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(config).TrimStart('\uFEFF')); if (root == null) throw new IOException("Java 启动配置无效。");
            foreach (var arg in Agents(root).Distinct(StringComparer.Ordinal))
            {
                // The target is the text after the first ':' up to the first '=', with quotes
                // trimmed. For example, -javaagent:"C:\x\a.jar"=opt gives C:\x\a.jar.
                var target = arg.Substring(arg.IndexOf(':') + 1).Split('=')[0].Trim('"');
                // Owned arguments map to "OrangeStartup", and zbNative or ZombieBuddy.jar map to
                // "ZombieBuddy". Anything else is third-party. Agent rows never set canBlock, so
                // they are only reported.
                var key = GameStartupComponent.IsOwnedArgument(engine, arg) ? "OrangeStartup" : arg.StartsWith("-agentlib:zbNative", StringComparison.Ordinal) || string.Equals(Path.GetFileName(target), "ZombieBuddy.jar", StringComparison.OrdinalIgnoreCase) ? "ZombieBuddy" : "";
                inv.rows.Add(new Row { token = Hash(Encoding.UTF8.GetBytes("agent\n" + arg)), name = "启动代理 · " + target, managedKey = key, sourceKind = "startupAgent", receiptId = "" });
                if (key == "") inv.actionRequired = "启动参数含第三方 Java 代理，组件中心不能屏蔽，请使用强制接管或原安装器停用。";
            }
            var localMods = Full(Path.Combine(engine.User, "mods")) + Path.DirectorySeparatorChar;
            foreach (var mod in JavaApprovals.ModFolders(engine, lines))
            {
                try
                {
                    string id = null, name = null; var active = new List<string>(); var blocked = false;
                    foreach (var parent in new[] { "", "common", "42" })
                    {
                        var file = Path.GetFullPath(Path.Combine(mod, parent, "mod.info"));
                        var info = JavaApprovals.ModMetadata(file, lines); string value;
                        if (id == null && info.TryGetValue("id", out value)) id = value;
                        if (name == null && info.TryGetValue("name", out value) && value != "") name = value;
                        // A file with a non-empty declaration counts as active even if it also
                        // holds blocked lines.
                        if (info.Any(x => (x.Key.Equals("javaJarFile", StringComparison.OrdinalIgnoreCase) || x.Key.Equals("javaPkgName", StringComparison.OrdinalIgnoreCase)) && x.Value != "")) active.Add(file);
                        else if (File.Exists(file) && Blocked.IsMatch(Encoding.UTF8.GetString(Read(file, 256 << 10)))) blocked = true;
                    }
                    if (active.Count == 0 && !blocked) continue;
                    // The token derives from the upper-cased mod path, so case differences in the
                    // path yield the same row.
                    var token = Hash(Encoding.UTF8.GetBytes("mod\n" + mod.ToUpperInvariant()));
                    // The newest unrestored block receipt for this mod is the one used.
                    var receipt = scan.Store.receipts.LastOrDefault(r => r.token == token && r.operation == "block" && !r.restored);
                    var row = new Row { token = token, name = (name ?? id ?? Path.GetFileName(mod)) + (id != null && name != null && name != id ? " (" + id + ")" : ""), managedKey = id != null && managed.Contains(id) ? id : "", sourceKind = mod.StartsWith(localMods, StringComparison.OrdinalIgnoreCase) ? "localMod" : "workshop", javaBlocked = active.Count == 0, receiptId = receipt == null ? "" : receipt.id };
                    row.canBlock = row.managedKey == "" && !row.javaBlocked;
                    // Restore is offered only while every target still hashes to its post-block
                    // content. Any edit made since blocking disables it.
                    row.canRestore = row.javaBlocked && receipt != null && receipt.entries.All(c => Hash(Read(c.target, 256 << 10)) == c.after);
                    scan.Targets[token] = active; inv.rows.Add(row);
                }
                catch (Exception) { inv.incomplete = true; }
            }
            foreach (var line in lines) Evidence(scan.Evidence, line);
            // A pending journal disables both block and restore on every row until recovery clears
            // it.
            if (File.Exists(pending)) { inv.actionRequired = "Java 组件有未完成的操作，请先在恢复中处理。"; foreach (var row in inv.rows) { row.canBlock = false; row.canRestore = false; } }
            // Incomplete scans disable blocking only; restore still depends on the receipt checks.
            if (inv.incomplete) foreach (var row in inv.rows) row.canBlock = false;
            // The stamp covers every evidence key and hash, plus the pending journal's hash. Keys
            // are upper-cased and sorted case-insensitively, so path casing alone never changes
            // the stamp. A change to the config, the receipt store, the read evidence or
            // pending.json does change it.
            inv.stamp = Hash(Encoding.UTF8.GetBytes(string.Join("\n", scan.Evidence.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => p.Key.ToUpperInvariant() + "=" + p.Value)) + "\npending=" + Hash(Read(pending, 8 << 20))));
            return scan;
        }
        internal object List()
        {
            try { return Capture().Inventory; }
            catch (Exception ex) { return new Inventory { incomplete = true, actionRequired = ex.Message, stamp = "" }; }
        }
        internal object Preview(string token, string operation, string stamp, string receiptId)
        {
            var result = new PreviewResult { previewStamp = "", message = Changed };
            try
            {
                if (operation != "block" && operation != "restore") throw new IOException("未知 Java 组件操作。");
                var scan = Capture(); var row = scan.Inventory.rows.SingleOrDefault(r => r.token == token);
                // A stale or empty stamp, or an unknown token, returns unsupported with the
                // "changed" message.
                if (string.IsNullOrEmpty(stamp) || scan.Inventory.stamp != stamp || row == null) return result;
                if (operation == "block" && !row.canBlock) { result.message = row.managedKey != "" ? "启动器管理的组件请在组件页停用。" : "该 Java 入口当前不能屏蔽。"; return result; }
                if (operation == "restore" && (!row.canRestore || row.receiptId != receiptId)) { result.message = "该屏蔽记录已变化或无法安全恢复。"; return result; }
                // The preview stamp binds the scan stamp, token, operation, receipt id and owner.
                // Identical inputs give the same stamp and replace the cached plan.
                result.previewStamp = Hash(Encoding.UTF8.GetBytes(stamp + "\n" + token + "\n" + operation + "\n" + (receiptId ?? "") + "\n" + (owner ?? "")));
                // At 64 entries the whole cache is cleared, so older previews then fail as
                // expired.
                lock (previews) { if (previews.Count >= 64) previews.Clear(); previews[result.previewStamp] = new Plan { stamp = stamp, token = token, operation = operation, receiptId = receiptId }; }
                result.supported = true;
                result.message = operation == "block" ? "将屏蔽 " + row.name + " 的 Java 声明（" + scan.Targets[token].Count + " 个 mod.info），并留下可恢复的收据。" : "将按收据恢复 " + row.name + " 的原 Java 声明。";
            }
            catch (Exception ex) { result.message = ex.Message; }
            return result;
        }
        Mutex Lease(string name)
        {
            var mutex = new Mutex(false, name); var owned = false;
            // The lease is tried with a zero timeout, and an abandoned mutex counts as acquired.
            // Ownership is thread-bound, so Locked releases it on the thread that took it. On
            // failure the handle is disposed before rethrowing.
            try { try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new IOException("另一个配置任务正在处理，请稍后重试。"); return mutex; }
            catch { mutex.Dispose(); throw; }
        }
        void Ready()
        {
            if (disposed) throw new ObjectDisposedException("JavaComponents");
            engine.GuardContent(false);
            if (!engine.TestMode && engine.RuntimeRunning(false)) throw new IOException("请先完全退出游戏，再管理 Java 模组。");
            if (File.Exists(Path.Combine(engine.Data, "workshop-rebuild.pending"))) throw new IOException("工坊维护尚未结束，请先完成当前维护任务。");
        }
        T Locked<T>(Func<T> body)
        {
            // The launch lease is taken before the component lease and released after it. Both
            // names come from upper-cased full paths, so differently cased spellings of one path
            // map to the same mutex.
            using (var launch = Lease("Local\\OrangeLaunch-" + DlssInstaller.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(engine.User).ToUpperInvariant()))))
            using (var own = Lease("Local\\OrangeJavaComponents-" + Hash(Encoding.UTF8.GetBytes(TakeoverStorePath.ToUpperInvariant()))))
                try { return body(); } finally { own.ReleaseMutex(); launch.ReleaseMutex(); }
        }
        void Save(Journal j, string stage) { j.stage = stage; Durable(pending, new UTF8Encoding(false).GetBytes(Json().Serialize(j))); }
        bool Rollback(Journal j)
        {
            var restored = true;
            // Targets are walked in reverse write order.
            for (int i = j.entries.Count - 1; i >= 0; i--)
            {
                var c = j.entries[i]; if (!c.attempted) continue;
                // A target still at its before hash is left alone. A target at its after hash is
                // restored from the before backup. Any other content is left untouched and marks
                // the rollback as incomplete.
                try { var current = Hash(Read(c.target, 256 << 10)); if (current == c.before) continue; if (current != c.after) throw new IOException(Changed); Durable(c.target, Read(Backup(j.id, i, false), 256 << 10)); }
                catch { restored = false; }
            }
            // pending.json is removed only when every attempted target is back at its before hash.
            // Otherwise the journal stays and blocks further Apply calls.
            if (restored) File.Delete(pending);
            return restored;
        }
        internal object Apply(string previewStamp, bool confirmed, CancellationToken cancel)
        {
            var result = new Result { status = "failed", message = "", receiptId = "" };
            if (!confirmed || cancel.IsCancellationRequested) { result.status = "cancelled"; result.message = "已取消，未修改 Java 组件。"; return result; }
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) { result.status = "busy"; result.message = "Java 组件正在处理，请等待。"; return result; }
            Journal j = null; var committed = false;
            try
            {
                return Locked(() =>
                {
                    // handled is checked before the plan lookup. A repeated Apply with an already
                    // used preview stamp therefore reports "unchanged" instead of "expired" and
                    // never writes twice.
                    Plan plan; lock (previews) { if (handled.Contains(previewStamp ?? "")) { result.status = "unchanged"; result.message = "这次预览已经处理，请刷新查看当前状态。"; return result; } previews.TryGetValue(previewStamp ?? "", out plan); }
                    if (plan == null) throw new IOException("Java 组件预览已失效，请重新预览。");
                    Ready(); if (File.Exists(pending)) throw new IOException("Java 组件有未完成的操作，请先恢复。");
                    var scan = Capture(); var row = scan.Inventory.rows.SingleOrDefault(r => r.token == plan.token);
                    // The inventory is captured again under both leases. Any change since the
                    // preview (stamp, row, permission or receipt) aborts before backups are made.
                    if (scan.Inventory.stamp != plan.stamp || row == null || (plan.operation == "block" ? !row.canBlock : !row.canRestore || row.receiptId != plan.receiptId)) throw new IOException(Changed);
                    j = new Journal { id = Guid.NewGuid().ToString("N"), owner = owner, token = plan.token, operation = plan.operation, name = row.name };
                    var after = new List<byte[]>(); var before = new List<byte[]>();
                    if (plan.operation == "block")
                        foreach (var target in scan.Targets[plan.token])
                        {
                            // The first three bytes are kept verbatim when they are a UTF-8 BOM.
                            // Decoding uses throwOnInvalid, so a mod.info that is not valid UTF-8
                            // aborts the block before anything is written.
                            var bytes = Read(target, 256 << 10); var bom = bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf ? 3 : 0;
                            var text = new UTF8Encoding(false, true).GetString(bytes, bom, bytes.Length - bom);
                            // The declaration is renamed rather than removed, keeping its
                            // indentation, spacing and value. For example, "  javaJarFile = a.jar"
                            // becomes "  ozlBlocked_javaJarFile = a.jar", which the Blocked
                            // pattern later detects.
                            before.Add(bytes); after.Add(bytes.Take(bom).Concat(new UTF8Encoding(false).GetBytes(Declaration.Replace(text, "$1ozlBlocked_$2$3"))).ToArray());
                            j.entries.Add(new Change { target = target, before = Hash(bytes), after = Hash(after[after.Count - 1]) });
                        }
                    else
                    {
                        // A restore writes back the block's before backups after re-verifying
                        // their hashes. The new entry's before hash is the file's current hash.
                        var block = scan.Store.receipts.Single(r => r.id == plan.receiptId); j.of = block.id;
                        for (int i = 0; i < block.entries.Count; i++)
                        {
                            var original = Read(Backup(block.id, i, false), 256 << 10); if (Hash(original) != block.entries[i].before) throw new IOException("屏蔽前的备份无法核实，未恢复。");
                            var bytes = Read(block.entries[i].target, 256 << 10);
                            before.Add(bytes); after.Add(original); j.entries.Add(new Change { target = block.entries[i].target, before = Hash(bytes), after = block.entries[i].before });
                        }
                    }
                    // Order matters here. Backups are written durably first, then the journal is
                    // saved as "prepared", and only then are targets touched. A crash at any point
                    // leaves a journal whose backups LoadJournal can verify.
                    Directory.CreateDirectory(Path.Combine(folder, j.id));
                    for (int i = 0; i < j.entries.Count; i++) { Durable(Backup(j.id, i, false), before[i]); Durable(Backup(j.id, i, true), after[i]); }
                    Save(j, "prepared");
                    for (int i = 0; i < j.entries.Count; i++)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Each target is rehashed just before its write, so edits made during the
                        // operation are not overwritten.
                        if (Hash(Read(j.entries[i].target, 256 << 10)) != j.entries[i].before) throw new IOException(Changed);
                        // attempted is persisted before the write, so Rollback knows which targets
                        // may have changed. A crash between the save and the write leaves the
                        // target at its before hash, which Rollback skips.
                        j.entries[i].attempted = true; Save(j, "writing"); Durable(j.entries[i].target, after[i]);
                        // Writes report up to 90%; with three targets this is 30, 60, 90.
                        if (progress != null) progress((i + 1) * 90 / j.entries.Count, plan.operation == "block" ? "正在屏蔽 Java 声明" : "正在恢复 Java 声明");
                    }
                    var store = LoadStore(); if (j.of != null) store.receipts.Single(r => r.id == j.of).restored = true;
                    store.receipts.Add(new Stored { id = j.id, owner = owner, token = j.token, operation = j.operation, name = j.name, of = j.of, time = DateTime.UtcNow.ToString("o"), entries = j.entries });
                    // committed is set only once the receipt store is durable. If deleting
                    // pending.json fails afterwards, the result still reports completed, and
                    // recoveryPending shows the leftover journal.
                    Durable(TakeoverStorePath, new UTF8Encoding(false).GetBytes(Json().Serialize(store))); committed = true;
                    File.Delete(pending);
                    lock (previews) { previews.Remove(previewStamp); handled.Add(previewStamp); }
                    result.status = "completed"; result.receiptId = j.id;
                    result.message = plan.operation == "block" ? "已屏蔽 " + j.name + " 的 Java 声明；可在组件中心按收据恢复。" : "已恢复 " + j.name + " 的原 Java 声明。";
                    return result;
                });
            }
            catch (Exception ex)
            {
                result.status = ex is OperationCanceledException ? "cancelled" : "failed";
                result.message = ex is OperationCanceledException ? "Java 组件操作已取消。" : ex.Message;
                // Once the store is written the operation counts as done, whatever failed after
                // that point.
                if (committed) { result.status = "completed"; result.receiptId = j.id; result.message = "已完成 Java 组件操作。"; }
                else if (j != null && File.Exists(pending))
                {
                    // Rollback runs only if a journal was saved. A failure before Save leaves no
                    // pending.json and no target changes. Errors thrown by Rollback are treated as
                    // not restored.
                    var restored = false; try { restored = Rollback(j); } catch { }
                    if (!restored) { result.status = "recoveryRequired"; result.message = "Java 组件操作中断，已有外部修改时不会覆盖；请检查 Java 组件恢复。"; }
                }
                return result;
            }
            finally { result.recoveryPending = File.Exists(pending); Interlocked.Exchange(ref busy, 0); }
        }
        /// <summary>
        /// The recovery stamp binds the journal bytes to the current hashes of all journal targets.
        /// </summary>
        string RecoveryStamp(Journal j) { return Hash(Encoding.UTF8.GetBytes(Hash(Read(pending, 8 << 20)) + "\n" + string.Join("\n", j.entries.Select(c => Hash(Read(c.target, 256 << 10)))))); }
        internal object Recovery()
        {
            var result = new RecoveryResult { stamp = "", message = "没有待恢复的 Java 组件操作。" }; if (!File.Exists(pending)) return result;
            result.message = "存在未完成的 Java 组件操作；确认后只恢复仍匹配的改动。";
            try
            {
                var j = LoadJournal();
                // Recovery refuses if any attempted target matches neither its before nor its
                // after hash.
                foreach (var c in j.entries.Where(c => c.attempted)) { var current = Hash(Read(c.target, 256 << 10)); if (current != c.before && current != c.after) { result.message = "部分目标已有其他修改，不能自动恢复：" + c.target; return result; } }
                result.supported = true; result.stamp = RecoveryStamp(j);
            }
            catch (Exception ex) { result.message = ex.Message; }
            return result;
        }
        internal object Recover(string stamp, bool confirmed, CancellationToken cancel)
        {
            var result = new Result { status = "failed", message = "", receiptId = "" };
            if (!confirmed || cancel.IsCancellationRequested) { result.status = "cancelled"; result.message = "已取消，未开始恢复。"; return result; }
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) { result.status = "busy"; result.message = "Java 组件正在处理，请等待。"; return result; }
            try
            {
                return Locked(() =>
                {
                    if (disposed) throw new ObjectDisposedException("JavaComponents");
                    // The recovery preview is recomputed under the leases and must match the stamp
                    // the caller confirmed.
                    var current = (RecoveryResult)Recovery(); if (!current.supported || current.stamp != stamp) throw new IOException("恢复预览已变化，未覆盖文件。");
                    var j = LoadJournal(); if (RecoveryStamp(j) != stamp) throw new IOException(Changed);
                    cancel.ThrowIfCancellationRequested();
                    if (!Rollback(j)) throw new IOException("部分恢复目标已有其他修改，已保留原文件与备份。");
                    result.status = "recovered"; result.receiptId = j.id; result.message = "已恢复未完成的 Java 组件操作。";
                    return result;
                });
            }
            catch (Exception ex) { result.status = ex is OperationCanceledException ? "cancelled" : "recoveryRequired"; result.message = ex is OperationCanceledException ? "Java 组件恢复已取消。" : ex.Message; return result; }
            finally { result.recoveryPending = File.Exists(pending); Interlocked.Exchange(ref busy, 0); }
        }
        internal object InspectDownloaded(ulong workshopId)
        {
            var root = Path.Combine(InstallWorkflow.Source(engine, workshopId), "mods"); LauncherMaintenance.NoReparse(root);
            if (!Directory.Exists(root)) return new { workshopId = workshopId.ToString(), downloaded = false, mods = new object[0], message = "工坊条目尚未下载。" };
            var game = GameVersionProbe.Read(engine.Game); var buddy = CoreComponents.Version(engine); var mods = new List<object>();
            foreach (var mod in Directory.GetDirectories(root).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                LauncherMaintenance.NoReparse(mod);
                foreach (var parent in new[] { "", "common", "42" })
                {
                    var info = Path.Combine(mod, parent, "mod.info"); var values = ViewpointAddons.Metadata(info); string rel, id, name;
                    if (!values.TryGetValue("javaJarFile", out rel) || rel == "") continue;
                    // Rooted paths and any ".." segment are rejected before the jar path is built.
                    if (Path.IsPathRooted(rel) || rel.Split('/', '\\').Contains("..")) throw new IOException("Java 扩展路径越界。");
                    // The jar is looked up beside that mod.info first, then under common. If
                    // neither exists, the path under the declaring folder is reported.
                    var jar = new[] { Path.Combine(mod, parent), Path.Combine(mod, "common") }.Distinct().Select(x => Path.GetFullPath(Path.Combine(x, rel))).FirstOrDefault(x => { LauncherMaintenance.NoReparse(x); return File.Exists(x); }) ?? Path.GetFullPath(Path.Combine(mod, parent, rel));
                    var reason = LocalAddon.ClientOnlyReason(info, jar, game == null ? null : game.ToString(), buddy);
                    mods.Add(new { id = values.TryGetValue("id", out id) ? id : Path.GetFileName(mod), name = values.TryGetValue("name", out name) ? name : Path.GetFileName(mod), javaJarFile = rel, clientOnly = reason == "", reason });
                }
            }
            return new { workshopId = workshopId.ToString(), downloaded = true, mods, message = mods.Count == 0 ? "该工坊条目没有声明 Java 扩展。" : "已读取 " + mods.Count + " 个 Java 声明。" };
        }
        internal bool TakeoverHasPending { get { return File.Exists(pending); } }
        /// <summary>
        /// An unreadable journal throws here rather than returning false.
        /// </summary>
        internal bool TakeoverPending(string owner) { return File.Exists(pending) && LoadJournal().owner == owner; }
        internal TakeoverSnapshot CaptureTakeover() { var scan = Capture(); return new TakeoverSnapshot { Inventory = scan.Inventory, Evidence = scan.Evidence }; }
        internal Dictionary<string, string> TakeoverEvidence() { return Capture().Evidence; }
        internal IEnumerable<Receipt> TakeoverReceipts(string owner)
        {
            return LoadStore().receipts.Where(r => r.owner == owner && r.operation == "block" && !r.restored).Select(r => new Receipt { id = r.id, token = r.token, entries = r.entries.Select(c => new Entry { target = c.target, after = c.after }).ToList() }).ToList();
        }
        /// <summary>
        /// Only sets a flag. Apply checks it through Ready and Recover checks it directly; List and
        /// Preview do not check it.
        /// </summary>
        public void Dispose() { disposed = true; }
    }
}
