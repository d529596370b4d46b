/*
 * Keeps named local mod profiles for an engine in one JSON store file and can apply one of them to
 * the engine's default mod list. It also reorders mod ids so that declared dependencies load
 * first. Each public change takes a named mutex through Locked, then calls Load, which reads the
 * store and computes a stamp from both the store and the default mod file. The caller's stamp is
 * compared with it, the change is made, and the result is written through Atomic, which reloads
 * and rechecks the stamp just before swapping the file in. Order does the sorting for every entry
 * point: it builds an edge graph from catalog entries and sorts it topologically, keeping the
 * input order wherever it can.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX {
    static class ModConfigurations {
        /// <summary>
        /// One saved profile: id is 32 lowercase hex characters, name is already trimmed, updated
        /// is a parseable date, and mods is a validated id list. Load rejects the whole store if
        /// any of these do not hold.
        /// </summary>
        sealed class Profile {
            public string id;
            public string name;
            public string updated;
            public string[] mods;
        }
        /// <summary>
        /// Root object of the store file; Load accepts only version 1 with a non-null list of at
        /// most MaxProfiles entries.
        /// </summary>
        sealed class Store {
            public int version;
            public List<Profile> profiles;
        }
        /// <summary>
        /// Result of one Load: Bytes is null when the store file does not exist, Default is null
        /// when no default mod bytes are returned, and Stamp fingerprints both.
        /// </summary>
        sealed class Snapshot {
            public string File;
            public string Stamp;
            public byte[] Bytes;
            public byte[] Default;
            public Store Store;
        }
        /// <summary>
        /// Output of Order: mods is the new order only when errors is empty; otherwise it is the
        /// validated input order.
        /// </summary>
        internal sealed class SortResult {
            public string[] mods;
            public string[] warnings;
            public string[] errors;
            public string[] violations;
            public bool changed;
        }
        /// <summary>
        /// MaxStore is a byte limit applied both when reading and when writing the store file.
        /// </summary>
        const int MaxStore = 1048576, MaxProfiles = 200;
        /// <summary>
        /// No BOM is emitted and invalid byte sequences throw, so an undecodable store file ends up
        /// as the corrupt-store error in Load.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        static JavaScriptSerializer Json() {
            return new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 20 };
        }
        /// <summary>
        /// Lowercasing keeps the stamp text in one case.
        /// </summary>
        static string Hash(byte[] bytes) { return DlssInstaller.Hash(bytes).ToLowerInvariant(); }
        static void Safe(string path) { LauncherMaintenance.NoReparse(path); }
        static string StoreFile(Engine e) {
            // The StartsWith test includes the trailing separator, so a key that escapes the
            // folder (for example through "..") or lands on the folder itself is rejected.
            string root = Path.GetFullPath(Path.Combine(e.Data, "mod-profiles")), file = Path.GetFullPath(Path.Combine(root, LaunchProfiles.Key(e) + ".json"));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("模组配置路径越界。");
            Safe(file); return file;
        }
        /// <summary>
        /// Matches the format produced by Guid.ToString("N") in Save; uppercase hex is rejected.
        /// </summary>
        static bool Opaque(string id) { return id != null && Regex.IsMatch(id, "^[a-f0-9]{32}$"); }
        static string Name(string name) {
            name = (name ?? "").Trim();
            // For example, "  Survival  " is returned as "Survival". Load compares Name(p.name)
            // with p.name, so stored names must already be trimmed.
            if (name.Length == 0 || name.Length > 100 || name.Any(char.IsControl)) throw new Exception("配置名称需为 1 至 100 个可显示字符。");
            return name;
        }
        /// <summary>
        /// Rejects null or more than 2000 entries, trims each id, requires SaveProfiles.Id to
        /// accept it, and rejects duplicates after trimming. For example, "A" and " A" count as the
        /// same id.
        /// </summary>
        static string[] Mods(string[] mods) {
            if (mods == null || mods.Length > 2000) throw new Exception("无效模组清单或超出数量限制。");
            string[] values = mods.Select(s => s == null ? null : s.Trim()).ToArray();
            if (values.Any(s => !SaveProfiles.Id(s)) || values.Distinct(StringComparer.Ordinal).Count() != values.Length) throw new Exception("无效或重复的模组 ID。");
            return values;
        }
        internal static string[] ValidatePreflightMods(string[] mods) {
            string[] values = Mods(mods);
            // Only whole path segments are checked, so "a/../b" is rejected while "..b" passes.
            if (values.Any(id => id.Split('/', '\\').Any(part => part == "." || part == ".."))) throw new Exception("模组 ID 不能含路径遍历片段。");
            return values;
        }
        static Snapshot Load(Engine e) {
            string file = StoreFile(e); byte[] raw = null; Store store = new Store { version = 1, profiles = new List<Profile>() };
            if (File.Exists(file)) {
                // The size is checked again after reading because the file can grow between the
                // length check and the read.
                if (new FileInfo(file).Length > MaxStore) throw new Exception("模组配置集合超出大小限制。");
                raw = File.ReadAllBytes(file);
                if (raw.Length > MaxStore) throw new Exception("模组配置集合超出大小限制。");
                try {
                    store = Json().Deserialize<Store>(Utf8.GetString(raw));
                    if (store == null || store.version != 1 || store.profiles == null || store.profiles.Count > MaxProfiles) throw new Exception();
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (Profile p in store.profiles) {
                        DateTime _;
                        // Mods(p.mods).SequenceEqual(p.mods) fails whenever stored ids are
                        // untrimmed, invalid or duplicated, because Mods would change or reject
                        // them.
                        if (p == null || !Opaque(p.id) || !seen.Add(p.id) || Name(p.name) != p.name || !DateTime.TryParse(p.updated, out _) || !Mods(p.mods).SequenceEqual(p.mods)) throw new Exception();
                    }
                } catch { throw new Exception("模组配置集合损坏或格式无效；未重置，请核对原文件。"); }
            }
            byte[] def = SaveProfiles.DefaultBytes(e);
            string defaultHash = def == null ? "absent" : Hash(def);
            // The stamp hashes "storeHash|defaultHash", using "absent" for a missing file, so a
            // change to either file produces a different stamp.
            return new Snapshot { File = file, Bytes = raw, Default = def, Store = store, Stamp = "profiles:" + Hash(Utf8.GetBytes((raw == null ? "absent" : Hash(raw)) + "|" + defaultHash)) };
        }
        static Profile Find(Snapshot snapshot, string id) {
            if (!Opaque(id)) throw new Exception("无效模组配置标识。");
            Profile profile = snapshot.Store.profiles.FirstOrDefault(p => p.id == id);
            if (profile == null) throw new Exception("模组配置不存在，请刷新。");
            return profile;
        }
        static object Dto(Profile p, string stamp) {
            // Managed ids are removed from the mods shown to the caller.
            return new { id = p.id, name = p.name, stamp = stamp, mods = Ordinary(p.mods) };
        }
        static void CheckStamp(Snapshot s, string stamp) {
            // A null or empty stamp never matches, so callers must have loaded before they can
            // change anything.
            if (string.IsNullOrEmpty(stamp) || stamp != s.Stamp) throw new Exception("模组配置或默认清单已被其他程序修改，请刷新。");
        }
        static void StorageGuard(Engine e) { Safe(e.Data); Safe(StoreFile(e)); }
        static void Guard(Engine e) {
            // Checks every engine path and then the engine's content guard; Activate uses this in
            // place of the narrower StorageGuard.
            foreach (string p in new[] { e.Game, e.Config, e.User, e.Mods, e.Data }) Safe(p);
            e.GuardContent(false);
        }
        /// <summary>
        /// Serialises work across processes on one mutex per user folder. The name hashes the full
        /// path in upper case, so spellings that differ only in case share a lock.
        /// </summary>
        static T Locked<T>(Engine e, Func<T> work, Action guard = null) {
            string name = "Local\\OrangeLaunch-" + DlssInstaller.Hash(Utf8.GetBytes(Path.GetFullPath(e.User).ToUpperInvariant()));
            using (var mutex = new Mutex(false, name)) {
                bool held = false;
                try {
                    // An abandoned mutex is still owned by this thread once WaitOne throws, so it
                    // is treated as acquired and released in finally.
                    try { held = mutex.WaitOne(5000); } catch (AbandonedMutexException) { held = true; }
                    if (!held) throw new Exception("另一个启动或配置任务正在运行，请稍后重试。");
                    // The guard runs after the lock is taken, so the paths are checked with no
                    // other launcher task running.
                    if (guard == null) StorageGuard(e); else guard();
                    return work();
                } finally { if (held) mutex.ReleaseMutex(); }
            }
        }
        public static object List(Engine e) {
            // activeMods comes from the default mod file after PersistentMods, with managed ids
            // removed.
            return Locked(e, () => { var s = Load(e); return (object)new { stamp = s.Stamp, profiles = s.Store.profiles.Select(p => new { p.id, p.name, modCount = Ordinary(p.mods).Length, p.updated }).ToArray(), activeMods = Ordinary(LaunchProfiles.PersistentMods(e, SaveProfiles.DefaultMods(s.Default))) }; });
        }
        /// <summary>
        /// Takes no lock itself. Save calls it while still holding its lock, so the returned stamp
        /// reflects the file it has just written.
        /// </summary>
        public static object Read(Engine e, string id) { var s = Load(e); return Dto(Find(s, id), s.Stamp); }
        static string Field(Dictionary<string, object> payload, string key, bool optional = false) {
            // A missing or null key returns null only when optional is set; any non-string value
            // throws.
            object value; if (payload == null || !payload.TryGetValue(key, out value) || value == null) { if (optional) return null; throw new Exception("配置参数缺少 " + key + "。"); }
            if (!(value is string)) throw new Exception("配置参数 " + key + " 必须为文本。"); return (string)value;
        }
        static string[] PayloadMods(Dictionary<string, object> payload) {
            // A string is rejected explicitly because it is also IEnumerable and would otherwise
            // be read as a list of characters.
            object value; if (payload == null || !payload.TryGetValue("mods", out value) || value is string || !(value is IEnumerable)) throw new Exception("mods 必须为模组 ID 数组。");
            object[] items = ((IEnumerable)value).Cast<object>().ToArray(); if (items.Any(item => !(item is string))) throw new Exception("mods 仅支持文本 ID。");
            return Mods(items.Cast<string>().ToArray());
        }
        public static object Save(Engine e, Dictionary<string, object> payload) {
            // Payload validation runs before the mutex is taken, so malformed requests never wait
            // on the lock.
            string id = Field(payload, "id", true), name = Name(Field(payload, "name")), expected = Field(payload, "stamp");
            string[] mods = PayloadMods(payload);
            return Locked(e, () => {
                Snapshot s = Load(e); CheckStamp(s, expected);
                Profile p;
                // An empty id creates a new profile, subject to MaxProfiles; any other id must
                // already exist.
                if (string.IsNullOrEmpty(id)) {
                    if (s.Store.profiles.Count >= MaxProfiles) throw new Exception("模组配置数量已达上限。");
                    p = new Profile { id = Guid.NewGuid().ToString("N") }; s.Store.profiles.Add(p);
                } else p = Find(s, id);
                // Stored mods pass through PersistentMods and then Ordinary, so managed ids are
                // never saved into a profile. The "o" format gives a round-trip UTC timestamp that
                // Load can parse.
                p.name = name; p.mods = Ordinary(LaunchProfiles.PersistentMods(e, mods)); p.updated = DateTime.UtcNow.ToString("o");
                Persist(e, s, expected);
                return Read(e, p.id);
            });
        }
        public static object Delete(Engine e, string id, string stamp) {
            // Only the profile entry is removed; the default mod file is not written.
            return Locked(e, () => { Snapshot s = Load(e); CheckStamp(s, stamp); s.Store.profiles.Remove(Find(s, id)); Persist(e, s, stamp); return new { message = "已删除本地模组配置；存档与默认清单未修改。" }; });
        }
        static void Persist(Engine e, Snapshot snapshot, string stamp) {
            // The size is checked on the encoded bytes so the written file stays loadable under
            // the same MaxStore limit.
            byte[] output = Utf8.GetBytes(Json().Serialize(snapshot.Store));
            if (output.Length > MaxStore) throw new Exception("模组配置集合超出大小限制。");
            // The reload inside beforeReplace aborts the write if another process changed the
            // store or the default file since the stamp was first checked.
            Atomic(snapshot.File, output, delegate {
                StorageGuard(e);
                CheckStamp(Load(e), stamp);
            });
        }
        /// <summary>
        /// Writes to a randomly named temp file beside the target, flushes it to disk, runs
        /// beforeReplace, and only then swaps it in. If any step throws, the original file stays as
        /// it was, and finally removes the leftover temp file.
        /// </summary>
        static void Atomic(string file, byte[] output, Action beforeReplace) {
            Safe(file);
            string parent = Path.GetDirectoryName(file); Safe(parent); Directory.CreateDirectory(parent);
            string temp = file + ".orange-" + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                Safe(temp);
                // CreateNew fails rather than overwrite an existing file at the temp path.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(output, 0, output.Length); stream.Flush(true); }
                beforeReplace();
                Safe(file);
                // File.Replace needs an existing destination, so the first write uses Move
                // instead.
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            } finally { Safe(temp); if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Returns the active ids, in their original spelling, whose name matches a managed id
        /// after leading backslashes are stripped. For example, "\\ShootToThrillMultiplayer" is
        /// returned as is.
        /// </summary>
        internal static string[] Managed(string[] active) {
            var managed = new HashSet<string>(Engine.ModIds.Concat(new[] { "ShootToThrillMultiplayer", "LaoYuTranslationJava", "OrangeShootPresentation" }).Concat(ViewpointAddons.All.Select(a => a.Id)), StringComparer.Ordinal);
            return active.Where(id => id != null && managed.Contains(id.TrimStart('\\'))).ToArray();
        }
        internal static string[] Ordinary(IEnumerable<string> ids) {
            // Both spellings of a managed id are removed, because the set holds exactly the
            // strings that Managed returned.
            string[] values = ids.ToArray(); var managed = new HashSet<string>(Managed(values), StringComparer.Ordinal);
            return values.Where(id => !managed.Contains(id)).ToArray();
        }
        internal static string[] Merge(Engine e, IEnumerable<string> ids, string[] active) {
            // Managed ids from the active list come first, then the ordinary ids. After
            // PersistentMods, duplicates are dropped and the first occurrence is kept.
            return LaunchProfiles.PersistentMods(e, Managed(active).Concat(Ordinary(ids))).Distinct(StringComparer.Ordinal).ToArray();
        }
        static HashSet<string> LoaderIds(Engine e, string[] active) {
            var result = new HashSet<string>(StringComparer.Ordinal);
            // Without a ZombieBuddy entry in active, the set stays empty and Order reports the
            // loader as missing if it has no catalog entry.
            if (active == null || !active.Any(id => id.TrimStart('\\') == "ZombieBuddy")) return result;
            try {
                Safe(e.Config);
                string jar = Path.Combine(e.Game, "ZombieBuddy.jar"), dll = Path.Combine(e.Game, "zbNative.dll");
                Safe(jar); Safe(dll);
                // The active spellings are added only when the framework is ready and both files
                // exist; any exception while checking leaves the set empty.
                if (CoreComponents.FrameworkReady(e) && File.Exists(jar) && File.Exists(dll)) result.UnionWith(active.Where(id => id.TrimStart('\\') == "ZombieBuddy"));
            } catch { }
            return result;
        }
        public static object Activate(Engine e, string id, string stamp, bool confirmed) {
            // Refuses to run without explicit confirmation, because the default mod list is
            // rewritten.
            if (!confirmed) throw new Exception("启用模组配置需要明确确认默认清单变化。");
            return Locked(e, delegate {
                Snapshot s = Load(e); CheckStamp(s, stamp); Profile profile = Find(s, id); string[] active = SaveProfiles.DefaultMods(s.Default), managed = Managed(active);
                // The merged list keeps the current managed ids and replaces every ordinary id
                // with the profile's list, then passes it through Mods so invalid ids stop here.
                string[] merged = Mods(Merge(e, profile.mods, active));
                var dependencyIssues = new List<string>();
                var dependencyEntries = SaveProfiles.Entries(e, dependencyIssues);
                // Only managed active ids are passed to LoaderIds, since only these carry over
                // into merged.
                SortResult sort = Order(merged, dependencyEntries, dependencyIssues, LoaderIds(e, managed));
                if (sort.errors.Length > 0) throw new Exception(string.Join("\n", sort.errors));
                merged = sort.mods;
                byte[] output = SaveProfiles.ReplaceDefaultMods(s.Default, merged);
                // Each activation gets its own backup folder under Data\backups, and the folder is
                // created only after the guard and the stamp check pass.
                string backup = Path.Combine(e.Data, "backups", "mod-profile-" + Guid.NewGuid().ToString("N"));
                Safe(backup);
                Guard(e);
                CheckStamp(Load(e), stamp);
                Directory.CreateDirectory(backup);
                // default.txt is written only when a default file existed; restore.txt records
                // which case applies.
                if (s.Default != null) File.WriteAllBytes(Path.Combine(backup, "default.txt"), s.Default);
                File.WriteAllText(Path.Combine(backup, "restore.txt"), "核对备份后可恢复默认模组文件：\r\n" + e.Mods + "\r\n原文件" + (s.Default == null ? "不存在；恢复时仅移走此次创建的文件。" : "已保存为 default.txt；整份恢复会覆盖后续修改。"), Utf8);
                Atomic(e.Mods, output, delegate {
                    Guard(e);
                    CheckStamp(Load(e), stamp);
                });
                e.LastBackup = backup;
                // Lists the active ids that the merge dropped; the message shows the first 40 and
                // adds an ellipsis beyond that.
                string[] removed = active.Except(merged, StringComparer.Ordinal).ToArray();
                return new { message = "已启用本地模组配置，下次启动生效。" + (managed.Length > 0 ? " 已保留现有 Viewpoint 客户端组件。" : "") + (removed.Length > 0 ? " 已移除普通模组：" + string.Join("、", removed.Take(40)) + (removed.Length > 40 ? "…" : "") + "。" : "") + " 原清单备份：" + backup };
            }, delegate { Guard(e); });
        }
        public static object AutoSortDefault(Engine e, bool confirmed) {
            if (!confirmed) throw new Exception("自动排序需要明确确认默认清单变化。");
            return Locked(e, () => {
                byte[] original = SaveProfiles.DefaultBytes(e);
                // The current list is validated before sorting, so a path-traversal or duplicate
                // id stops the sort.
                string[] mods = ValidatePreflightMods(SaveProfiles.DefaultMods(original));
                SaveProfiles.ReplaceDefaultMods(original, mods);
                SortResult result = SortForPreflight(e, mods);
                if (result.errors.Length > 0) throw new Exception(string.Join("\n", result.errors));
                // Nothing is written when the order is already correct.
                if (!result.changed) return (object)new { message = "默认模组顺序已符合已知依赖，无需修改。", changed = false, mods = result.mods };
                byte[] output = SaveProfiles.ReplaceDefaultMods(original, result.mods);
                Atomic(e.Mods, output, delegate {
                    byte[] current = SaveProfiles.DefaultBytes(e);
                    // Concurrency is checked by comparing the raw default bytes, not a stamp, and
                    // a file created or deleted in between also aborts.
                    if (original == null ? current != null : (current == null || !original.SequenceEqual(current))) throw new Exception("默认模组清单已被其他程序修改，请刷新后重新排序。");
                });
                return (object)new { message = "已按已知依赖自动排序默认模组；启用的模组未增减。", changed = true, mods = result.mods };
            }, delegate { Safe(e.User); Safe(e.Mods); });
        }
        /// <summary>
        /// Does not take the mutex and never throws; any failure is returned as the single error in
        /// the SortResult.
        /// </summary>
        public static object Sort(Engine e, string[] mods) {
            var issues = new List<string>();
            try {
                string[] active = SaveProfiles.DefaultMods(SaveProfiles.DefaultBytes(e));
                string[] ordinary = Ordinary(ValidatePreflightMods(mods));
                SortResult result = Order(Merge(e, ordinary, active), SaveProfiles.Entries(e, issues), issues, LoaderIds(e, active));
                result.mods = Ordinary(result.mods);
                // changed compares against the caller's ordinary ids, not against the merged list.
                result.changed = !result.mods.SequenceEqual(Ordinary(mods));
                return result;
            } catch (Exception ex) { return new SortResult { mods = mods ?? new string[0], errors = new[] { ex.Message }, warnings = Bound(issues), violations = new string[0] }; }
        }
        internal static SortResult SortForSave(Engine e, string[] mods) {
            var issues = new List<string>();
            return Order(mods, SaveProfiles.Entries(e, issues), issues, LoaderIds(e, mods));
        }
        internal static SortResult SortForPlayProfile(Engine e, string[] mods, out string evidence) {
            // Catalog reads are capped at 16 MiB in total.
            var budget = new LaunchReadBudget(16L * 1024 * 1024);
            var warnings = new List<string>();
            List<SaveProfiles.Entry> entries = SaveProfiles.Entries(e, warnings, true, budget);
            HashSet<string> allowed = LoaderIds(e, mods);
            // evidence is assigned before the budget check, so it is set even when the method then
            // throws.
            evidence = Json().Serialize(entries.Select(x => new { x.id, x.coverToken, x.requires, x.loadAfter, x.loadBefore, x.conflicts }).ToArray()) + "|" + string.Join("|", allowed.OrderBy(x => x));
            // Unlike SortPreflight, an incomplete read here is an error rather than a warning.
            if (budget.Incomplete) throw new Exception("模组来源未在有界读取预算内完整核实，暂不应用。");
            return Order(ValidatePreflightMods(mods), entries, warnings, allowed);
        }
        internal static SortResult SortForPreflight(Engine e, string[] mods, LaunchReadBudget budget = null) {
            budget = budget ?? new LaunchReadBudget(16L * 1024 * 1024);
            var warnings = new List<string>();
            SaveProfiles.PreflightCatalog preflightCatalog = SaveProfiles.PreflightEntries(e, mods, warnings, budget);
            return SortPreflight(e, mods, budget, preflightCatalog, warnings);
        }
        internal static SortResult SortPreflight(Engine e, string[] mods, LaunchReadBudget budget, SaveProfiles.PreflightCatalog catalog, List<string> warnings) {
            var entries = catalog.Entries; HashSet<string> allowed = LoaderIds(e, mods), known = catalog.KnownIds;
            if (mods != null) {
                // Ids missing from the catalog's known ids are added to allowed so they do not
                // count as errors, and a warning is raised instead.
                string[] ambiguous = mods.Where(id => id != null && !known.Contains(id) && !allowed.Contains(id)).ToArray();
                if (ambiguous.Length > 0) { allowed.UnionWith(ambiguous); warnings.Add("部分启用模组来源未在已知目录中核实；未扫描未记录的 Steam 库，不能断言文件缺失。"); }
            }
            if (budget.Incomplete) warnings.Add("部分扩展或元数据未在累计读取预算内核实。");
            return Order(mods, entries, warnings, allowed);
        }
        internal static SortResult SortSavedPreflight(Engine e, string[] mods, SaveProfiles.PreflightCatalog catalog, List<string> warnings) {
            return Order(mods, catalog.Entries, warnings, LoaderIds(e, mods));
        }
        static SortResult Order(string[] input, List<SaveProfiles.Entry> entries, List<string> warnings, HashSet<string> allowedMissing) {
            // Input that fails Mods is returned unchanged with that single error.
            string[] ids; try { ids = Mods(input); } catch (Exception ex) { return new SortResult { mods = input ?? new string[0], warnings = Bound(warnings), errors = new[] { ex.Message }, violations = new string[0], changed = false }; }
            List<string> errors = new List<string>(), violations = new List<string>();
            // resolve returns dep when it is selected; otherwise it returns a selected managed id
            // whose stripped form equals dep, and otherwise dep itself. For example, a requirement
            // "ZombieBuddy" resolves to a selected "\\ZombieBuddy".
            var selected = new HashSet<string>(ids, StringComparer.Ordinal); Func<string, string> resolve = dep => selected.Contains(dep) ? dep : ids.FirstOrDefault(value => value.TrimStart('\\') == dep && Managed(new[] { value }).Length > 0) ?? dep;
            var positions = ids.Select((id, index) => new { id, index }).ToDictionary(p => p.id, p => p.index, StringComparer.Ordinal);
            var map = entries.GroupBy(m => m.id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
            var edges = ids.ToDictionary(id => id, _ => new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal); var indegree = ids.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
            // edges holds each pair only once, so indegree is not double counted. A violation is
            // recorded when the current order puts the "before" id at or after the "after" id.
            Action<string, string> edge = (before, after) => { if (edges[before].Add(after)) { indegree[after] = indegree[after] + 1; if (positions[before] >= positions[after]) violations.Add("加载顺序：" + before + " → " + after + "（前者必须先加载）"); } };
            foreach (string id in ids) {
                SaveProfiles.Entry[] records;
                // Lookup tries the exact id, then the backslash-stripped id for managed ids. Ids
                // that are still missing are skipped when allowed, and otherwise they are errors.
                if (!map.TryGetValue(id, out records) && (Managed(new[] { id }).Length <= 0 || !map.TryGetValue(id.TrimStart('\\'), out records))) { if (allowedMissing.Contains(id)) continue; errors.Add("模组未下载或本地目录缺失：" + id); continue; }
                if (records.Length != 1) { errors.Add("模组 ID 存在多个来源冲突：" + id); continue; }
                var entry = records[0];
                // A missing requirement is an error, while loadAfter and loadBefore targets that
                // are not selected are ignored. A selected conflict is an error.
                foreach (string req in entry.requires) { string dep = resolve(req); if (!SaveProfiles.Id(dep)) errors.Add("无效依赖 ID：" + id); else if (!selected.Contains(dep)) errors.Add("缺少依赖：" + id + " → " + dep); else edge(dep, id); }
                foreach (string req in entry.loadAfter) { string dep = resolve(req); if (!SaveProfiles.Id(dep)) errors.Add("无效 loadAfter ID：" + id); else if (selected.Contains(dep)) edge(dep, id); }
                foreach (string req in entry.loadBefore) { string dep = resolve(req); if (!SaveProfiles.Id(dep)) errors.Add("无效 loadBefore ID：" + id); else if (selected.Contains(dep)) edge(id, dep); }
                foreach (string req in entry.conflicts) { string dep = resolve(req); if (!SaveProfiles.Id(dep)) errors.Add("无效冲突 ID：" + id); else if (selected.Contains(dep)) errors.Add("作者声明模组冲突：" + id + " ↔ " + dep); }
            }
            var output = new List<string>(); var complete = new HashSet<string>(StringComparer.Ordinal);
            // Each round takes the first ready id in input order, so independent ids keep their
            // relative order. For example, with [B, A] where B requires A, A is emitted first,
            // giving [A, B]; changed is true and one violation is recorded.
            while (output.Count < ids.Length) {
                // When no id is ready, the remaining ids form or depend on a cycle, and up to 40
                // of them are listed.
                string id = ids.FirstOrDefault(candidate => !complete.Contains(candidate) && indegree[candidate] == 0); if (id == null) { errors.Add("依赖或加载顺序存在循环：" + string.Join("、", ids.Where(candidate => !complete.Contains(candidate)).Take(40))); break; }
                complete.Add(id); output.Add(id); foreach (string next in edges[id]) indegree[next] = indegree[next] - 1;
            }
            // Any error, including a missing mod or a conflict, returns the validated input order
            // unsorted.
            bool sorted = errors.Count == 0; string[] result = sorted ? output.ToArray() : ids;
            return new SortResult { mods = result, warnings = Bound(warnings), errors = Bound(errors), violations = Bound(violations), changed = sorted && !result.SequenceEqual(input) };
        }
        /// <summary>
        /// Cuts each message to 512 characters, removes duplicates and keeps at most 100, so the
        /// lists returned to callers stay bounded.
        /// </summary>
        static string[] Bound(IEnumerable<string> values) { return values.Select(s => s.Length <= 512 ? s : s.Substring(0, 512)).Distinct(StringComparer.Ordinal).Take(100).ToArray(); }
    }
}
