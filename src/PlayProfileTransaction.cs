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
    internal static void WriteOwnedData(string file, byte[] expectedBefore, byte[] after, Action validate) { throw new NotImplementedException(); }
    internal static PlayProfileRecovery Recovery(Engine e, Func<bool> running) { throw new NotImplementedException(); }
    internal static object Apply(Engine e, PlayProfilePlan plan, Func<bool> running, Func<LauncherMemoryInfo> memory, Action<string, int> boundary, Func<bool> cancel) { throw new NotImplementedException(); }
    internal static object Recover(Engine e, string stamp, Func<bool> running, Action<string, int> boundary) { throw new NotImplementedException(); }
}
sealed class PlayProfilePlan {
    public string Id, Kind, Target, Stamp, Fingerprint; public int? Heap;
    public List<PlayProfileTransaction.Slot> Slots = new List<PlayProfileTransaction.Slot>();
    public List<object> Changes = new List<object>();
    public List<string> Warnings = new List<string>();
    public Action ValidateSources;
}
sealed class PlayProfile {
    public string id, name, targetKind, targetId; public string[] mods; public int? heapGiB; public string shaderId; public Dictionary<string, string> settings; public string updated;
    internal object View() { throw new NotImplementedException(); }
    internal object Summary() { throw new NotImplementedException(); }
}
static class PlayProfileJson {
    internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    internal static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1048576, RecursionLimit = 64 }; }
    internal static Dictionary<string, object> Object(string json, int maxBytes, int depth) { throw new NotImplementedException(); }
    internal static void Keys(Dictionary<string, object> o, params string[] names) { throw new NotImplementedException(); }
    internal static byte[] HeapArrays(byte[] originalUtf8, Dictionary<string, object> root) { throw new NotImplementedException(); }
}
}
