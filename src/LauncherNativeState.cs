using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX {
// Small JSON state files (task journal, play time, feedback history, server-workshop jobs): atomic writes under a per-file lock.
internal static class LauncherNativeState {
    internal const int MaxBytes = 8 * 1048576;
    /// <summary>
    /// The serializer length limit matches the file-size cap checked on read.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 64 };
    internal static T Read<T>(string file, Func<T> missing) {
        LauncherMaintenance.NoReparse(file);
        if (!File.Exists(file)) return missing();
        if (new FileInfo(file).Length > MaxBytes) throw new InvalidDataException("状态文件超出大小限制：" + Path.GetFileName(file));
        return Json.Deserialize<T>(File.ReadAllText(file, new UTF8Encoding(false, true)));
    }
    internal static void Write<T>(string file, T value) {
        LauncherMaintenance.NoReparse(file);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
        // Temp beside the target keeps Replace/Move on one volume; Move covers the first write,
        // when no target exists.
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temp, Json.Serialize(value), new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    internal static T Locked<T>(string file, Func<T> work) {
        string key;
        // The lock name hashes the upper-cased full path, so different spellings of one path share
        // a mutex. Local\ scopes it to the session.
        using (var sha = SHA256.Create()) key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(file).ToUpperInvariant()))).Replace("-", "");
        using (var mutex = new Mutex(false, @"Local\OrangeState-" + key)) {
            bool held = false;
            try {
                // An abandoned mutex still grants ownership to this thread, so work proceeds and
                // the release still happens.
                try { held = mutex.WaitOne(5000); } catch (AbandonedMutexException) { held = true; }
                if (!held) throw new TimeoutException("状态文件正被其他任务使用，请稍后重试。");
                return work();
            } finally { if (held) mutex.ReleaseMutex(); }
        }
    }
}
}
