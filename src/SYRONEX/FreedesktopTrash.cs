using System;
using System.IO;
using System.Linq;
using System.Text;

namespace SYRONEX {
    // 存档删除在 Mono（Linux）下的回收动作（ModernForm 传给 ModernController）：Windows 经外壳移入回收站，Linux 的对应物是
    // freedesktop.org 回收站 $XDG_DATA_HOME/Trash（默认 ~/.local/share/Trash）：条目移入 files/，info/ 中同名 .trashinfo 记录原位置与删除时间。
    internal static class FreedesktopTrash {
        internal static void Move(string path) {
            path = Path.GetFullPath(path).TrimEnd('/');
            string trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash"), files = Path.Combine(trash, "files"), info = Path.Combine(trash, "info");
            Directory.CreateDirectory(files); Directory.CreateDirectory(info);
            string escaped = string.Concat(Encoding.UTF8.GetBytes(path).Select(b => b < 128 && (char.IsLetterOrDigit((char)b) || "/-_.~".IndexOf((char)b) >= 0) ? ((char)b).ToString() : "%" + b.ToString("X2")));
            byte[] record = Encoding.UTF8.GetBytes("[Trash Info]\nPath=" + escaped + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\n");
            for (int n = 1; ; n++) {
                string name = Path.GetFileName(path) + (n == 1 ? "" : "." + n), entry = Path.Combine(info, name + ".trashinfo"), target = Path.Combine(files, name);
                if (File.Exists(entry) || File.Exists(target) || Directory.Exists(target)) continue;
                try { using (var stream = new FileStream(entry, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(record, 0, record.Length); } catch (IOException) when (File.Exists(entry)) { continue; }
                try { if (Directory.Exists(path)) Directory.Move(path, target); else File.Move(path, target); } catch { File.Delete(entry); throw; }
                return;
            }
        }
    }
}
