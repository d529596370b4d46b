using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX {
// Journaled apply of a play profile (fenvetec.cs); the journal lives at <Data>/play-profiles/apply/pending.json.
static class PlayProfileTransaction {
    internal sealed class Slot { public string target; public byte[] before, after; }
    internal static string Journal(Engine e) { return Path.Combine(Path.GetFullPath(e.Data), "play-profiles", "apply", "pending.json"); }
    internal static string Identity(Engine e) { return Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(e.Game).ToUpperInvariant() + "|" + Path.GetFullPath(e.User).ToUpperInvariant() + "|" + Path.GetFullPath(e.Data).ToUpperInvariant())); }
    internal static bool Pending(Engine e) { string j = Journal(e); LauncherMaintenance.NoReparse(j); return File.Exists(j); }
    internal static bool HasOwnJournal(Engine e) {
        byte[] b = Read(Journal(e), 16 * 1048576); if (b == null) return false;
        try { var d = PlayProfileJson.Serializer().Deserialize<Dictionary<string, object>>(PlayProfileJson.Utf8.GetString(b)); object id; return d != null && d.TryGetValue("identity", out id) && id as string == Identity(e); }
        catch (Exception) { return false; }
    }
    internal static string Hash(byte[] b) { if (b == null) return "absent"; using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
    internal static bool Same(byte[] a, byte[] b) { return a == null ? b == null : b != null && a.SequenceEqual(b); }
    internal static byte[] Read(string path, int max) {
        LauncherMaintenance.NoReparse(path);
        if (!File.Exists(path)) return null;
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            if (f.Length > max) throw new InvalidDataException("文件超出大小限制：" + Path.GetFileName(path));
            var b = new byte[f.Length]; int n = 0, r;
            while (n < b.Length && (r = f.Read(b, n, b.Length - n)) > 0) n += r;
            if (n != b.Length || f.ReadByte() != -1) throw new IOException("文件在读取时发生变化：" + Path.GetFileName(path));
            return b;
        }
    }
    sealed class Held : IDisposable {
        Mutex mutex; internal Held(Mutex m) { mutex = m; }
        public void Dispose() { if (mutex == null) return; mutex.ReleaseMutex(); mutex.Dispose(); mutex = null; }
    }
    internal static IDisposable Lock(Engine e, string file = null) {
        string key = file == null ? Path.GetFullPath(e.User) : Path.GetFullPath(file);
        var mutex = new Mutex(false, (file == null ? @"Local\OrangeLaunch-" : @"Local\OrangeStore-") + DlssInstaller.Hash(Encoding.UTF8.GetBytes(key.ToUpperInvariant())));
        bool held = false;
        try { held = mutex.WaitOne(5000); } catch (AbandonedMutexException) { held = true; }
        if (!held) { mutex.Dispose(); throw new Exception("另一个启动或配置任务正在运行，请稍后重试。"); }
        return new Held(mutex);
    }
    const int MaxFile = 16 * 1048576;
    static string Temp(string path, byte[] bytes) {
        LauncherMaintenance.NoReparse(path); Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); } }
        catch { if (File.Exists(temp)) File.Delete(temp); throw; }
        return temp;
    }
    static void Commit(string temp, string path) { LauncherMaintenance.NoReparse(path); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
    static void Durable(string path, byte[] bytes) { string temp = Temp(path, bytes); try { Commit(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    // Compare-and-swap write of a launcher-owned store: temp first, then validate, then replace only if the bytes are still the expected ones.
    internal static void WriteOwnedData(string file, byte[] expectedBefore, byte[] after, Action validate) {
        string temp = Temp(file, after);
        try {
            validate();
            if (!Same(Read(file, MaxFile), expectedBefore)) throw new IOException("游玩配置集合已被其他程序修改，未覆盖；请刷新后重试。");
            Commit(temp, file);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    internal sealed class Entry { public string target, before, after; public bool attempted; }
    internal sealed class Record { public int version = 1; public string id, identity, stage, profileId, kind, targetId; public List<Entry> entries = new List<Entry>(); }
    static string Backup(Engine e, Record r, int index, bool after) { return Path.Combine(Path.GetDirectoryName(Journal(e)), r.id, index + (after ? ".after" : ".before")); }
    static void Save(Engine e, Record r, string stage) { r.stage = stage; Durable(Journal(e), PlayProfileJson.Utf8.GetBytes(PlayProfileJson.Serializer().Serialize(r))); }
    static void Finish(Engine e, Record r) {
        File.Delete(Journal(e));
        try { Directory.Delete(Path.Combine(Path.GetDirectoryName(Journal(e)), r.id), true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    static string Target(Engine e, Record r, string target) {
        if (target == "config") return e.Config;
        if (target == "defaultMods") return e.Mods;
        if (target == "saveMods" && r.kind == "save") return Path.Combine(SaveProfiles.ResolveSave(e, r.targetId), "mods.txt");
        if (ViewpointSettings.Files.Contains(target)) return Path.Combine(e.User, target);
        throw new IOException("游玩配置恢复目标无效。");
    }
    static string Location(Record r, string target) {
        return target == "config" ? "游戏启动 JSON · 堆内存" : target == "defaultMods" ? "本地默认模组清单" : target == "saveMods" ? "存档模组清单 · " + r.targetId : "Viewpoint 设置 · " + target;
    }
    static Record Load(Engine e, out byte[] bytes) {
        bytes = Read(Journal(e), MaxFile);
        Record r = bytes == null ? null : PlayProfileJson.Serializer().Deserialize<Record>(PlayProfileJson.Utf8.GetString(bytes));
        if (r == null || r.version != 1 || !PlayProfiles.Id(r.id) || r.identity == null || r.entries == null || r.entries.Count > 8 ||
            r.entries.Any(x => x == null || x.target == null) || r.entries.Select(x => x.target).Distinct().Count() != r.entries.Count) throw new IOException("游玩配置恢复记录无法核实。");
        for (int i = 0; i < r.entries.Count; i++)
            if (Hash(Read(Backup(e, r, i, false), MaxFile)) != r.entries[i].before || Hash(Read(Backup(e, r, i, true), MaxFile)) != r.entries[i].after) throw new IOException("游玩配置私人备份无法核实。");
        return r;
    }
    static Record Prepare(Engine e, PlayProfilePlan plan) {
        var r = new Record { id = Guid.NewGuid().ToString("N"), identity = Identity(e), profileId = plan.Id, kind = plan.Kind, targetId = plan.Target };
        for (int i = 0; i < plan.Slots.Count; i++) {
            Slot slot = plan.Slots[i]; Target(e, r, slot.target);
            if (slot.before != null) Durable(Backup(e, r, i, false), slot.before);
            Durable(Backup(e, r, i, true), slot.after);
            r.entries.Add(new Entry { target = slot.target, before = Hash(slot.before), after = Hash(slot.after) });
        }
        Save(e, r, "prepared"); return r;
    }
    // Puts back the before bytes of every attempted file still at its after bytes; any other content is left alone and keeps the journal.
    static bool Rollback(Engine e, Record r, Action<string, int> boundary) {
        bool restored = true;
        for (int i = r.entries.Count - 1; i >= 0; i--) {
            Entry entry = r.entries[i]; string temp = null;
            if (!entry.attempted) continue;
            try {
                string path = Target(e, r, entry.target), current = Hash(Read(path, MaxFile));
                if (current == entry.before) continue;
                if (current != entry.after) throw new IOException();
                byte[] before = Read(Backup(e, r, i, false), MaxFile);
                boundary("beforeWrite", i);
                if (before != null) temp = Temp(path, before);
                boundary("beforeReplace", i);
                if (Hash(Read(path, MaxFile)) != entry.after) throw new IOException();
                if (before == null) File.Delete(path); else { Commit(temp, path); temp = null; }
            } catch (Exception) { restored = false; }
            finally { if (temp != null && File.Exists(temp)) File.Delete(temp); }
        }
        if (restored) Finish(e, r); else Save(e, r, "recoveryConflict");
        return restored;
    }
    static PlayProfileResult Done(Engine e, PlayProfileResult result, Func<bool> running) {
        result.pendingRecovery = Recovery(e, running); result.recoveryPending = result.pendingRecovery.pending;
        if (result.recoveryPending && result.status == "failed") result.status = "recoveryRequired";
        return result;
    }
    internal static PlayProfileRecovery Recovery(Engine e, Func<bool> running) {
        var state = new PlayProfileRecovery { pending = Pending(e) };
        if (!state.pending) return state;
        state.state = "pending";
        try {
            byte[] bytes; Record r = Load(e, out bytes);
            if (r.identity != Identity(e)) { state.state = "otherGame"; state.warnings = new[] { "恢复记录属于另一个游戏或用户目录；请先切换到该游戏再恢复。" }; return state; }
            state.locations = r.entries.Select(x => Location(r, x.target)).ToArray();
            var current = new List<string>();
            foreach (Entry entry in r.entries) {
                string hash = Hash(Read(Target(e, r, entry.target), MaxFile)); current.Add(hash);
                if (entry.attempted && hash != entry.before && hash != entry.after) { state.state = "conflict"; state.warnings = new[] { "部分文件在应用中断后已被其他程序修改；恢复不会覆盖，请人工检查。" }; return state; }
            }
            if (running()) { state.warnings = new[] { "游戏正在运行，请完全退出后再恢复。" }; return state; }
            state.canRecover = true;
            state.stamp = "playRecovery:" + Hash(PlayProfileJson.Utf8.GetBytes(Hash(bytes) + "|" + Identity(e) + "|" + string.Join("|", current)));
        } catch (Exception) { state.state = "conflict"; state.warnings = new[] { "恢复记录或私人备份无法核实；已保留原文件，请人工检查。" }; }
        return state;
    }
    internal static object Apply(Engine e, PlayProfilePlan plan, Func<bool> running, Func<LauncherMemoryInfo> memory, Action<string, int> boundary, Func<bool> cancel) {
        var result = new PlayProfileResult { status = "failed", profileId = plan.Id };
        Record r = null; string temp = null;
        try {
            if (running()) throw new IOException("游戏正在运行，请完全退出后再应用游玩配置。");
            if (plan.Heap.HasValue && plan.Heap.Value > memory().MaximumHeapGiB) throw new IOException("堆内存超过本机当前允许的上限，请重新预览。");
            if (cancel()) { result.status = "cancelled"; result.message = "已取消，未修改任何文件。"; return Done(e, result, running); }
            if (plan.Slots.Count == 0) { result.status = "unchanged"; result.message = "当前文件已符合所选游玩配置，无需修改。"; return Done(e, result, running); }
            r = Prepare(e, plan);
            for (int i = 0; i < plan.Slots.Count; i++) {
                Slot slot = plan.Slots[i]; string path = Target(e, r, slot.target);
                boundary("beforeWrite", i);
                if (cancel()) throw new OperationCanceledException();
                if (!Same(Read(path, MaxFile), slot.before)) throw new IOException("文件已被其他程序修改，请重新预览。");
                temp = Temp(path, slot.after);
                r.entries[i].attempted = true; Save(e, r, "writing");
                boundary("beforeReplace", i);
                if (!Same(Read(path, MaxFile), slot.before)) throw new IOException("文件已被其他程序修改，请重新预览。");
                Commit(temp, path); temp = null;
            }
            for (int i = 0; i < plan.Slots.Count; i++)
                if (!Same(Read(Target(e, r, plan.Slots[i].target), MaxFile), plan.Slots[i].after)) throw new IOException("应用后核对失败，文件已被其他程序修改。");
            Finish(e, r); r = null;
            result.status = "completed"; result.message = "已应用游玩配置，共修改 " + plan.Slots.Count + " 个文件。";
        } catch (Exception ex) {
            if (temp != null && File.Exists(temp)) File.Delete(temp);
            bool cancelled = ex is OperationCanceledException;
            result.status = cancelled ? "cancelled" : "failed";
            result.message = cancelled ? "游玩配置应用已取消。" : ex.Message;
            if (r != null) {
                bool restored = false;
                try { restored = Rollback(e, r, delegate { }); } catch (Exception) { }
                if (restored) { if (r.entries.Any(x => x.attempted)) result.message += " 已恢复应用前的文件。"; }
                else { result.status = "recoveryRequired"; result.message = "应用中断，部分文件已有外部修改，未覆盖；请检查游玩配置恢复。"; }
            }
        }
        return Done(e, result, running);
    }
    internal static object Recover(Engine e, string stamp, Func<bool> running, Action<string, int> boundary) {
        var result = new PlayProfileResult { status = "failed" };
        try {
            if (running()) throw new IOException("游戏正在运行，请完全退出后再恢复。");
            PlayProfileRecovery state = Recovery(e, running);
            if (!state.pending) { result.status = "unchanged"; result.message = "没有待恢复的游玩配置应用。"; }
            else {
                if (!state.canRecover || state.stamp != stamp) throw new IOException("恢复状态已变化，未覆盖文件；请刷新恢复状态。");
                byte[] bytes; Record r = Load(e, out bytes); result.profileId = r.profileId;
                if (!Rollback(e, r, boundary)) throw new IOException("部分恢复目标已有其他修改，已保留原文件与备份。");
                result.status = "recovered"; result.message = "已恢复游玩配置应用前的文件。";
            }
        } catch (Exception ex) { result.message = ex is IOException ? ex.Message : "游玩配置恢复未完成，备份已保留。"; }
        return Done(e, result, running);
    }
}
sealed class PlayProfilePlan {
    public string Id, Kind, Target, Stamp, Fingerprint; public int? Heap;
    public List<PlayProfileTransaction.Slot> Slots = new List<PlayProfileTransaction.Slot>();
    public List<object> Changes = new List<object>();
    public List<string> Warnings = new List<string>();
    public Action ValidateSources;
}
// The nine stored fields only: the store is serialized as is and loaded with exactly these keys.
sealed class PlayProfile {
    public string id, name, targetKind, targetId; public string[] mods; public int? heapGiB; public string shaderId; public Dictionary<string, string> settings; public string updated;
    internal object View() { return new { id, name, targetKind, targetId, mods, heapGiB, shaderId, settings, updated }; }
    internal object Summary() { return new { id, name, targetKind, targetId, heapGiB, shaderId, modCount = mods.Length, settingCount = settings.Count, updated }; }
}
}
