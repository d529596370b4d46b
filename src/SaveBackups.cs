using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX
{
    // 存档备份、自动备份、世界编辑（房屋迁移）与其恢复记录。
    // 备份：<备份位置>\<用户目录指纹>\<模式>\<存档>\<id>.zip（save/ 下为存档文件，backup.json 为清单）。
    // 设置：<Data>\save-backup-settings.json；世界编辑恢复记录：<Data>\world-edits\<id>.json；暂存：<User>\OrangeSaveWork\<guid>。
    internal static class SaveBackups
    {
        const string Entry = "save/", Manifest = "backup.json";
        const int MaxEntries = 200000, MaxDepth = 64;
        static readonly Regex BackupId = new Regex(@"\A\d{8}-\d{6}-\d{3}-[a-f0-9]{8}\z"), EditId = new Regex(@"\A[a-f0-9]{32}\z");
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
        sealed class Record { public int version; public string saveId, label, createdUtc; public long bytes; public int fileCount; public bool automatic, recovery; }
        sealed class EditRecord { public string id, saveId, sourceId, label, archiveId, createdUtc, state, work, directory; public bool retained; }
        static SaveBackupSettings Origin(EditRecord r) { return new SaveBackupSettings { directory = r.directory }; }
        sealed class Locks : IDisposable { internal readonly List<IDisposable> held = new List<IDisposable>(); public void Dispose() { for (int i = held.Count - 1; i >= 0; i--) held[i].Dispose(); held.Clear(); } }
        sealed class Owned : IDisposable { readonly Mutex mutex; internal Owned(Mutex m) { mutex = m; } public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); } }

        static void Safe(string path) { LauncherMaintenance.NoReparse(path); }
        static string Hash(string text) { return DlssInstaller.Hash(Encoding.UTF8.GetBytes(text)).ToLowerInvariant(); }
        static string SettingsFile(Engine e) { return Path.Combine(Path.GetFullPath(e.Data), "save-backup-settings.json"); }
        static string EditFile(Engine e, string id) { return Path.Combine(Path.GetFullPath(e.Data), "world-edits", id + ".json"); }
        static string WorkRoot(Engine e) { return Path.Combine(Path.GetFullPath(e.User), "OrangeSaveWork"); }
        static string SavePath(Engine e, string id) {
            if (!SaveDeletion.ValidId(id)) throw new InvalidOperationException("无效存档标识。");
            string[] parts = id.Split('/'); string path = Path.GetFullPath(Path.Combine(e.User, "Saves", parts[0], parts[1])); Safe(path); return path;
        }
        static void Writable(string id) { if (id.Split('/')[0].Equals("Multiplayer", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("联机存档只读。"); }
        static void Stopped(Engine e, string what) { if (!e.TestMode && e.RuntimeRunning()) throw new InvalidOperationException("游戏或同目录 Java 仍在运行，请退出游戏后再" + what + "。"); }
        static string Folder(Engine e, SaveBackupSettings s, string id) {
            SavePath(e, id); string[] parts = id.Split('/');
            string path = Path.Combine(Path.GetFullPath(s.directory), Hash(Path.GetFullPath(e.User).ToUpperInvariant()).Substring(0, 16), parts[0], parts[1]); Safe(path); return path;
        }
        static string ArchivePath(Engine e, SaveBackupSettings s, string saveId, string backupId) {
            if (backupId == null || !BackupId.IsMatch(backupId)) throw new InvalidOperationException("备份标识无效，请刷新后重试。");
            return Path.Combine(Folder(e, s, saveId), backupId + ".zip");
        }
        static IDisposable Hold(Engine e, params string[] ids) {
            var locks = new Locks();
            try {
                locks.held.Add(PlayProfileTransaction.Lock(e, null));
                foreach (string name in ids.Select(id => "Local\\OrangeSaveProfiles-" + Hash(Path.Combine(SavePath(e, id), "mods.txt").ToUpperInvariant())).Distinct().OrderBy(n => n, StringComparer.Ordinal)) {
                    var mutex = new Mutex(false, name); bool entered = false;
                    try { entered = mutex.WaitOne(5000); } catch (AbandonedMutexException) { entered = true; }
                    if (!entered) { mutex.Dispose(); throw new IOException("存档正被其他窗口修改，请稍后重试。"); }
                    locks.held.Add(new Owned(mutex));
                }
                return locks;
            } catch { locks.Dispose(); throw; }
        }
        // 存档树：目录与文件的相对路径（/ 分隔），拒绝联接/重解析点。
        static void Walk(string root, string relative, int depth, List<string> files, List<string> dirs) {
            if (depth > MaxDepth || files.Count + dirs.Count > MaxEntries) throw new IOException("存档层级或条目超过备份限制。");
            string path = relative.Length == 0 ? root : Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)); Safe(path);
            string[] children = Directory.GetFileSystemEntries(path); Array.Sort(children, StringComparer.Ordinal);
            foreach (string child in children) {
                string name = (relative.Length == 0 ? "" : relative + "/") + Path.GetFileName(child); Safe(child);
                if (Directory.Exists(child)) { dirs.Add(name); Walk(root, name, depth + 1, files, dirs); } else files.Add(name);
            }
        }
        static string At(string root, string relative) {
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (relative.Length == 0 || !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new IOException("存档文件路径越界。");
            Safe(full); return full;
        }
        static long Copy(Stream input, Stream output, CancellationToken token) {
            var buffer = new byte[128 * 1024]; long total = 0; int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); total += read; }
            return total;
        }
        static SaveBackupRow Row(string id, Record r) { return new SaveBackupRow { id = id, label = r.label, createdUtc = r.createdUtc, bytes = r.bytes, fileCount = r.fileCount, automatic = r.automatic, recovery = r.recovery }; }
        static Record Read(string archive, string saveId) {
            Safe(archive); if (!File.Exists(archive)) throw new FileNotFoundException("备份不存在或已删除，请刷新。");
            using (var zip = ZipFile.OpenRead(archive)) {
                var entry = zip.GetEntry(Manifest); if (entry == null || entry.Length > 65536) throw new InvalidDataException("备份清单缺失或无效。");
                Record r; using (var reader = new StreamReader(entry.Open(), new UTF8Encoding(false, true))) r = Json.Deserialize<Record>(reader.ReadToEnd());
                if (r == null || r.version != 1 || r.saveId != saveId || r.fileCount < 0 || r.bytes < 0 || r.createdUtc == null) throw new InvalidDataException("备份清单与存档不符。");
                return r;
            }
        }
        static SaveBackupRow[] Rows(Engine e, SaveBackupSettings s, string saveId, List<string> warnings) {
            string folder = Folder(e, s, saveId); var rows = new List<SaveBackupRow>();
            if (!Directory.Exists(folder)) return rows.ToArray();
            foreach (string file in Directory.GetFiles(folder, "*.zip")) {
                string id = Path.GetFileNameWithoutExtension(file); if (!BackupId.IsMatch(id)) continue;
                try { rows.Add(Row(id, Read(file, saveId))); } catch (Exception ex) { warnings.Add(id + "：" + ex.Message); }
            }
            return rows.OrderByDescending(r => r.createdUtc, StringComparer.Ordinal).ThenByDescending(r => r.id, StringComparer.Ordinal).ToArray();
        }
        static SaveBackupRow Archive(Engine e, SaveBackupSettings s, string saveId, string root, string label, bool automatic, bool recovery, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            string folder = Folder(e, s, saveId); Directory.CreateDirectory(folder);
            DateTime now = DateTime.UtcNow; string id = now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string target = Path.Combine(folder, id + ".zip"), temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp"; Safe(target); Safe(temp);
            var files = new List<string>(); var dirs = new List<string>(); Walk(root, "", 0, files, dirs);
            var record = new Record { version = 1, saveId = saveId, label = label, createdUtc = now.ToString("o", CultureInfo.InvariantCulture), automatic = automatic, recovery = recovery };
            try {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create)) {
                    foreach (string dir in dirs) zip.CreateEntry(Entry + dir + "/");
                    foreach (string file in files) {
                        token.ThrowIfCancellationRequested();
                        using (var input = new FileStream(At(root, file), FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var output = zip.CreateEntry(Entry + file, CompressionLevel.Optimal).Open()) record.bytes += Copy(input, output, token);
                        record.fileCount++;
                        if (e.Progress != null) e.Progress(-1, "正在备份存档 · " + file);
                    }
                    using (var writer = new StreamWriter(zip.CreateEntry(Manifest).Open(), new UTF8Encoding(false))) writer.Write(Json.Serialize(record));
                }
                File.Move(temp, target);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
            return Row(id, record);
        }
        static void Extract(string archive, Record record, string stage, CancellationToken token) {
            long bytes = 0; int count = 0;
            using (var zip = ZipFile.OpenRead(archive))
                foreach (var entry in zip.Entries) {
                    token.ThrowIfCancellationRequested();
                    string name = entry.FullName.Replace('\\', '/');
                    if (name == Manifest) continue;
                    if (!name.StartsWith(Entry, StringComparison.Ordinal)) throw new InvalidDataException("备份包含未知条目，未恢复。");
                    string relative = name.Substring(Entry.Length).TrimEnd('/'); string full = At(stage, relative);
                    if (name.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(full); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    using (var input = entry.Open()) using (var output = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None)) bytes += Copy(input, output, token);
                    count++;
                }
            if (count != record.fileCount || bytes != record.bytes) throw new InvalidDataException("备份内容与清单不一致，未恢复。");
        }
        // 在 <User>\OrangeSaveWork 中准备新目录，再以两次同卷改名换入；原目录随后删除，删除失败时保留并返回 true。
        static bool Replace(string root, Action<string> fill, string work, CancellationToken token) {
            string stage = Path.Combine(work, "stage"), displaced = Path.Combine(work, "displaced"); bool retained = false;
            Safe(stage); Directory.CreateDirectory(stage);
            try {
                fill(stage); token.ThrowIfCancellationRequested(); Safe(root);
                if (!Directory.Exists(root)) { Directory.Move(stage, root); return false; }
                Directory.Move(root, displaced);
                try { Directory.Move(stage, root); } catch { Directory.Move(displaced, root); throw; }
                try { Directory.Delete(displaced, true); } catch (Exception) { retained = true; }
                return retained;
            } finally { if (!retained) try { Directory.Delete(work, true); } catch (Exception) { } }
        }
        static string NewWork(Engine e) { string work = Path.Combine(WorkRoot(e), Guid.NewGuid().ToString("N")); Safe(work); return work; }
        static DateTime Latest(string root) {
            var files = new List<string>(); var dirs = new List<string>(); Walk(root, "", 0, files, dirs);
            return files.Select(f => File.GetLastWriteTimeUtc(At(root, f))).Concat(dirs.Select(d => Directory.GetLastWriteTimeUtc(At(root, d)))).Concat(new[] { Directory.GetLastWriteTimeUtc(root) }).Max();
        }
        static IEnumerable<string> Saves(Engine e) {
            string saves = Path.Combine(Path.GetFullPath(e.User), "Saves"); Safe(saves);
            if (!Directory.Exists(saves)) return new string[0];
            return Directory.GetDirectories(saves).SelectMany(mode => Directory.GetDirectories(mode).Select(save => Path.GetFileName(mode) + "/" + Path.GetFileName(save)))
                .Where(SaveDeletion.ValidId).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        internal static SaveBackupInventory Inventory(Engine e) {
            var s = Settings(e); var warnings = new List<string>(); var rows = new List<SaveBackupInventoryRow>();
            foreach (string id in Saves(e))
                try {
                    string folder = Folder(e, s, id); string[] ids = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.zip").Select(Path.GetFileNameWithoutExtension).Where(x => BackupId.IsMatch(x)).OrderBy(x => x, StringComparer.Ordinal).ToArray() : new string[0];
                    rows.Add(new SaveBackupInventoryRow { id = id, mode = id.Split('/')[0], name = id.Split('/')[1], count = ids.Length,
                        latestUtc = ids.Length == 0 ? "" : DateTime.SpecifyKind(DateTime.ParseExact(ids.Last().Substring(0, 19), "yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture), DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture) });
                } catch (Exception ex) { warnings.Add(id + "：" + ex.Message); }
            return new SaveBackupInventory { saves = rows.ToArray(), warnings = warnings.ToArray() };
        }
        internal static SaveBackupHistory List(Engine e, string saveId) {
            var warnings = new List<string>(); var rows = Rows(e, Settings(e), saveId, warnings);
            return new SaveBackupHistory { saveId = saveId, archives = rows, warnings = warnings.ToArray() };
        }
        internal static object Create(Engine e, string saveId, string label, CancellationToken token) {
            label = (label ?? "").Trim(); if (label.Length > 80) throw new InvalidOperationException("备份说明不能超过 80 个字符。");
            Stopped(e, "备份存档"); string root = SaveProfiles.ResolveSave(e, saveId); var s = Settings(e);
            using (Hold(e, saveId)) {
                var row = Archive(e, s, saveId, root, label.Length == 0 ? "手动备份" : label, false, false, token);
                return new { message = "存档已备份：" + row.fileCount + " 个文件。", saveId, archive = row };
            }
        }
        internal static object Restore(Engine e, string saveId, string backupId, bool confirmed, CancellationToken token) {
            if (!confirmed) throw new InvalidOperationException("恢复存档需要明确确认。");
            Stopped(e, "恢复存档"); e.GuardContent(false); string root = SaveProfiles.ResolveSave(e, saveId); Writable(saveId);
            var s = Settings(e); string archive = ArchivePath(e, s, saveId, backupId);
            using (Hold(e, saveId)) {
                var record = Read(archive, saveId);
                var protection = Archive(e, s, saveId, root, "恢复前的自动保护备份", false, true, token);
                Replace(root, stage => Extract(archive, record, stage, token), NewWork(e), token);
                return new { message = "存档已恢复到所选备份；恢复前的存档已另存为保护备份。", saveId, recoveryBackupId = protection.id };
            }
        }
        internal static object Delete(Engine e, string saveId, string backupId, bool confirmed) {
            if (!confirmed) throw new InvalidOperationException("删除备份需要明确确认。");
            var s = Settings(e); string archive = ArchivePath(e, s, saveId, backupId);
            using (Hold(e, saveId)) {
                Read(archive, saveId); File.Delete(archive);
                return new { message = "备份已删除。", saveId, backupId };
            }
        }
        internal static SaveBackupSettings Settings(Engine e) {
            var s = LauncherNativeState.Read(SettingsFile(e), () => new SaveBackupSettings());
            if (s == null || s.retention < 1 || s.retention > 100) throw new InvalidDataException("存档备份设置无效，未覆盖。");
            if (string.IsNullOrWhiteSpace(s.directory)) s.directory = Path.Combine(Path.GetFullPath(e.Data), "save-backups");
            s.lastRunUtc = s.lastRunUtc ?? ""; s.lastMessage = s.lastMessage ?? "";
            return s;
        }
        internal static object SaveSettings(Engine e, string directory, int retention, bool afterExit) {
            if (retention < 1 || retention > 100) throw new InvalidOperationException("自动备份保留份数须为 1–100。");
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory)) throw new InvalidOperationException("备份位置无效。");
            string full = Path.GetFullPath(directory), probe = full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; Safe(full);
            foreach (string owned in new[] { Path.Combine(e.User, "Saves"), e.Game }.Select(p => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                if (probe.StartsWith(owned, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("备份位置不能位于存档或游戏目录内。");
            Directory.CreateDirectory(full);
            string file = SettingsFile(e);
            return LauncherNativeState.Locked(file, () => {
                var s = Settings(e); s.directory = full; s.retention = retention; s.afterExit = afterExit;
                LauncherNativeState.Write(file, s);
                return (object)new { message = "存档备份设置已保存；已有备份不会移动。", settings = s };
            });
        }
        internal static SaveEditRecovery EditRecovery(Engine e) {
            var rows = new List<SaveEditRecoveryRow>(); var warnings = new List<string>(); bool pending = false;
            string dir = Path.GetDirectoryName(EditFile(e, "x")); Safe(dir);
            if (Directory.Exists(dir))
                foreach (string file in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal)) {
                    string id = Path.GetFileNameWithoutExtension(file); if (!EditId.IsMatch(id)) continue;
                    try {
                        var r = Edit(e, id); bool supported = File.Exists(ArchivePath(e, Origin(r), r.saveId, r.archiveId));
                        pending |= r.state == "staged";
                        rows.Add(new SaveEditRecoveryRow { id = id, stamp = EditStamp(e, r), saveId = r.saveId, name = r.saveId.Split('/')[1], supported = supported,
                            message = (r.state == "staged" ? "世界编辑未完成；" : "") + r.label + "（" + r.createdUtc + "）" + (supported ? "，可撤销到编辑前。" : "，保护备份已不存在，无法撤销。") });
                    } catch (Exception ex) { warnings.Add(id + "：" + ex.Message); }
                }
            return new SaveEditRecovery { pending = pending, entries = rows.ToArray(), warnings = warnings.ToArray() };
        }
        static EditRecord Edit(Engine e, string id) {
            var r = LauncherNativeState.Read<EditRecord>(EditFile(e, id), () => null);
            if (r == null) throw new FileNotFoundException("世界编辑恢复记录不存在，请刷新。");
            if (r.id != id || !SaveDeletion.ValidId(r.saveId) || r.archiveId == null || !BackupId.IsMatch(r.archiveId) || r.work == null || !EditId.IsMatch(r.work) || string.IsNullOrEmpty(r.directory) || !Path.IsPathRooted(r.directory) || (r.state != "staged" && r.state != "applied")) throw new InvalidDataException("世界编辑恢复记录无效。");
            return r;
        }
        // 凭据覆盖恢复记录、保护备份与目标存档当前内容；任一变化都需重新核对。
        static string EditStamp(Engine e, EditRecord r) {
            var text = new StringBuilder(Json.Serialize(r)).Append('\n');
            string archive = ArchivePath(e, Origin(r), r.saveId, r.archiveId), root = SavePath(e, r.saveId);
            if (File.Exists(archive)) text.Append(new FileInfo(archive).Length).Append('|').Append(File.GetLastWriteTimeUtc(archive).Ticks).Append('\n');
            if (Directory.Exists(root)) {
                var files = new List<string>(); var dirs = new List<string>(); Walk(root, "", 0, files, dirs);
                foreach (string f in files) { var info = new FileInfo(At(root, f)); text.Append("F|").Append(f).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append('\n'); }
                foreach (string d in dirs) text.Append("D|").Append(d).Append('\n');
            }
            return "worldEdit:" + Hash(text.ToString());
        }
        internal static object RecoverEdit(Engine e, string id, string stamp, bool confirmed, CancellationToken token) {
            if (!confirmed) throw new InvalidOperationException("撤销世界编辑需要明确确认。");
            if (id == null || !EditId.IsMatch(id)) throw new InvalidOperationException("无效的世界编辑恢复记录。");
            Stopped(e, "撤销世界编辑"); e.GuardContent(false);
            var r = Edit(e, id); Writable(r.saveId);
            using (Hold(e, r.saveId)) {
                if (EditStamp(e, r) != stamp) throw new InvalidOperationException("存档或恢复记录已变化，请刷新后重新确认。");
                var s = Settings(e); string archive = ArchivePath(e, Origin(r), r.saveId, r.archiveId), root = SavePath(e, r.saveId);
                var record = Read(archive, r.saveId);
                if (Directory.Exists(root)) Archive(e, s, r.saveId, root, "撤销世界编辑前的自动保护备份", false, true, token);
                Replace(root, stage => Extract(archive, record, stage, token), NewWork(e), token);
                string work = Path.Combine(WorkRoot(e), r.work); Safe(work);
                if (Directory.Exists(work)) try { Directory.Delete(work, true); } catch (Exception) { }
                File.Delete(EditFile(e, id));
                return new { message = "已撤销世界编辑，存档已恢复到编辑前的完整备份。", saveId = r.saveId };
            }
        }
        internal static string ExitIdentity(Engine e) {
            string game = Path.GetFullPath(e.Game), user = Path.GetFullPath(e.User), data = Path.GetFullPath(e.Data);
            return "exit:" + Hash(game.ToUpperInvariant() + "\n" + user.ToUpperInvariant() + "\n" + data.ToUpperInvariant() + "\n" + PathIdentity(game) + "\n" + PathIdentity(user));
        }
        internal static SaveBackupAutomaticResult AfterExit(Engine e, CancellationToken token) {
            var s = Settings(e); var result = new SaveBackupAutomaticResult { enabled = s.afterExit };
            if (!s.afterExit) return result;
            Stopped(e, "自动备份"); var warnings = new List<string>();
            foreach (string id in Saves(e).Where(id => !id.Split('/')[0].Equals("Multiplayer", StringComparison.OrdinalIgnoreCase))) {
                token.ThrowIfCancellationRequested();
                try {
                    string root = SaveProfiles.ResolveSave(e, id);
                    using (Hold(e, id)) {
                        var rows = Rows(e, s, id, warnings);
                        if (rows.Length > 0 && Latest(root) <= DateTime.Parse(rows[0].createdUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)) continue;
                        Archive(e, s, id, root, "退出游戏后的自动备份", true, false, token); result.created++;
                        foreach (var old in Rows(e, s, id, warnings).Where(r => r.automatic && !r.recovery).Skip(s.retention)) File.Delete(ArchivePath(e, s, id, old.id));
                    }
                } catch (OperationCanceledException) { throw; } catch (Exception ex) { warnings.Add(id + "：" + ex.Message); }
            }
            result.warnings = warnings.ToArray();
            ReportAutomatic(e, (result.created == 0 ? "退出游戏后没有需要备份的存档变化。" : "退出游戏后已自动备份 " + result.created + " 个存档。") + (warnings.Count == 0 ? "" : "部分存档未备份：" + string.Join("；", warnings.Take(3))));
            return result;
        }
        internal static void ReportAutomatic(Engine e, string message) {
            string file = SettingsFile(e);
            LauncherNativeState.Locked(file, () => {
                var s = Settings(e); s.lastRunUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); s.lastMessage = message ?? "";
                LauncherNativeState.Write(file, s); return true;
            });
        }
        internal static string PathIdentity(string path) { return SaveDeletion.Identity(path); }
        internal static T StoppedWorldPair<T>(Engine e, string sourceId, string targetId, CancellationToken token, Func<string, string, string, T> work) {
            token.ThrowIfCancellationRequested(); Stopped(e, "迁移房屋"); e.GuardContent(false);
            string source = SaveProfiles.ResolveSave(e, sourceId), target = SaveProfiles.ResolveSave(e, targetId);
            if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("来源与目标不能是同一个存档。");
            Writable(targetId);
            using (Hold(e, sourceId, targetId)) return work(ExitIdentity(e), source, target);
        }
        internal static SaveWorldEditResult EditWorld(Engine e, string sourceId, string targetId, string label, Func<string, string, CancellationToken, SaveWorldChange[]> patch, Action<string, string, CancellationToken> verify, CancellationToken token) {
            Stopped(e, "修改世界"); string source = SaveProfiles.ResolveSave(e, sourceId), target = SaveProfiles.ResolveSave(e, targetId); Writable(targetId);
            var s = Settings(e);
            using (Hold(e, sourceId, targetId)) {
                var backup = Archive(e, s, targetId, target, label, false, true, token);
                string work = NewWork(e);
                var record = new EditRecord { id = Guid.NewGuid().ToString("N"), saveId = targetId, sourceId = sourceId, label = label, archiveId = backup.id,
                    createdUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), state = "staged", work = Path.GetFileName(work), directory = Path.GetFullPath(s.directory) };
                string file = EditFile(e, record.id); bool written = false;
                try {
                    record.retained = Replace(target, stage => {
                        var files = new List<string>(); var dirs = new List<string>(); Walk(target, "", 0, files, dirs);
                        foreach (string d in dirs) Directory.CreateDirectory(At(stage, d));
                        foreach (string f in files) { token.ThrowIfCancellationRequested(); File.Copy(At(target, f), At(stage, f)); }
                        var changes = patch(source, stage, token);
                        if (changes == null) throw new IOException("世界编辑未返回修改清单。");
                        foreach (var change in changes) {
                            string full = At(stage, change.path);
                            if (change.deleted ? File.Exists(full) || Directory.Exists(full) : !File.Exists(full) || new FileInfo(full).Length != change.bytes || DlssInstaller.HashFile(full).ToLowerInvariant() != change.hash)
                                throw new IOException("世界编辑结果与修改清单不一致：" + change.path);
                        }
                        verify(source, target, token);
                        LauncherNativeState.Write(file, record); written = true;
                    }, work, token);
                } catch { if (written) try { File.Delete(file); } catch (Exception) { } throw; }
                record.state = "applied"; LauncherNativeState.Write(file, record);
                return new SaveWorldEditResult { recoveryId = record.id, retainedDisplaced = record.retained };
            }
        }
    }
}
