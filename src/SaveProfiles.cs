/*
 * Lists, reads, checks and rewrites the mod list that each save keeps in a mods.txt under the
 * user's Saves folder, and builds the mod catalog by scanning mod folders for mod.info files. The
 * save methods share one path: ResolveSave keeps a group/folder id inside the Saves tree, Load
 * falls back to the default mods file when a save has none, and Parse requires exactly one mods
 * block and turns its mod = lines into the list. Save takes a named mutex and then the
 * PlayProfileTransaction lock before SaveLocked checks the caller's stamp, writes a temp file,
 * checks the stamp again and swaps the file in. Catalog methods run through Collect and Add, which
 * pick the highest version folder not above the game version. In display mode they build full
 * entries; for launch preflight they record raw candidates, which PreflightCatalog.Select then
 * expands along dependencies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Drawing;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;
using System.IO.Compression;
using System.Drawing.Imaging;

namespace SYRONEX {
    internal static class SaveProfiles {
        /// <summary>
        /// The second constructor argument makes decoding throw on invalid UTF-8, so Decode rejects
        /// malformed files instead of silently replacing bytes; the first stops GetBytes from
        /// adding a BOM, which is why the splice code adds the BOM back by hand.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Byte limits: 1 MiB for config and mod.info text, 512 KiB for cover images.
        /// </summary>
        private const int MaxText = 1048576, MaxCover = 524288;
        /// <summary>
        /// Block is the single mods-block match; its Groups[1] is the body between the braces, and
        /// its Index and Length are what the rewrite methods splice around.
        /// </summary>
        private sealed class Document {
            public byte[] Bytes; public bool Bom; public string Text; public Match Block; public string[] Mods, Maps;
        }
        /// <summary>
        /// Every path is passed through LauncherMaintenance.NoReparse before use; Dirs treats a
        /// throw from it on a child as a reason to skip that child.
        /// </summary>
        private static void Safe(string path) { LauncherMaintenance.NoReparse(path); }
        /// <summary>
        /// Returns subdirectories, read through the budget when one is given. Each child that fails
        /// Safe is dropped on its own with a warning. Any other failure returns an empty array and
        /// warns, and also calls budget.Unknown.
        /// </summary>
        private static string[] Dirs(string path, List<string> warnings, LaunchReadBudget budget = null) {
            try {
                Safe(path);
                if (!Directory.Exists(path)) return new string[0];
                var all = budget == null ? Directory.GetDirectories(path) : budget.Directories(path);
                return all.Where(p => {
                    try { Safe(p); return true; }
                    catch { if (budget != null) budget.Unknown(); warnings.Add("已跳过联接或重解析目录。"); return false; }
                }).ToArray();
            }
            catch (Exception exception) { if (budget != null) budget.Unknown(); warnings.Add(exception.Message); return new string[0]; }
        }
        /// <summary>
        /// With a budget, the read and its size limit are left entirely to budget.Read. Otherwise
        /// the length is checked before allocation, and the loop is needed because Stream.Read may
        /// return fewer bytes than asked. A file that ends before its reported length throws
        /// instead of returning a zero-padded array.
        /// </summary>
        private static byte[] Bytes(string path, LaunchReadBudget budget = null, int maximum = MaxText) {
            if (budget != null) return budget.Read(path, maximum);
            Safe(path);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (stream.Length > maximum) throw new Exception("模组配置超出大小或预检读取预算限制。");
                var bytes = new byte[(int)stream.Length]; int offset = 0, read;
                while (offset < bytes.Length && (read = stream.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
                if (offset != bytes.Length) throw new Exception("模组配置读取未完成。");
                return bytes;
            }
        }
        /// <summary>
        /// Strips a UTF-8 BOM (EF BB BF) and reports whether it was present. A NUL character in the
        /// decoded text is rejected, so UTF-16 text, whose ASCII characters carry zero bytes, fails
        /// here instead of being misparsed.
        /// </summary>
        private static string Decode(byte[] b, out bool bom) { bom = b.Length >= 3 && b[0] == 239 && b[1] == 187 && b[2] == 191; var s = Utf8.GetString(b, bom ? 3 : 0, b.Length - (bom ? 3 : 0)); if (s.IndexOf('\0') >= 0) throw new Exception("不支持的配置编码。"); return s; }
        private static Document Parse(byte[] bytes) {
            bool bom; string text = Decode(bytes, out bom);
            // Multiline and singleline mode: the block must start a line, and its body must
            // contain no braces. Example: "mods\n{\n    mod = A,\n    mod = B,\n}" yields one
            // match, whose body gives Mods ["A","B"].
            var matches = Regex.Matches(text, @"(?ms)^\s*mods\s*\{([^{}]*)\}");
            // Zero or several mods blocks both throw, so no caller ever edits an ambiguous file.
            if (matches.Count != 1) throw new Exception("配置需包含唯一的 mods 块；未知语法未修改。");
            // A mod line must end in a comma followed by the end of the line, and its value can
            // contain no comma or line break. Lines that do not match are ignored here; callers
            // detect them separately with the residual check.
            var mods = Regex.Matches(matches[0].Groups[1].Value, @"(?m)^\s*mod\s*=\s*([^,\r\n]+)\s*,\s*$").Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToArray();
            // Unlike mods, maps are gathered from every maps block, and their values may contain
            // commas up to the final one.
            var maps = Regex.Matches(text, @"(?ms)^\s*maps\s*\{([^{}]*)\}").Cast<Match>().SelectMany(m => Regex.Matches(m.Groups[1].Value, @"(?m)^\s*map\s*=\s*(.*?)\s*,\s*$").Cast<Match>().Select(v => v.Groups[1].Value.Trim())).ToArray();
            return new Document { Bytes = bytes, Bom = bom, Text = text, Block = matches[0], Mods = mods, Maps = maps };
        }
        /// <summary>
        /// Lowercase hex SHA-256, always 64 characters; Cover expects exactly this format for cover
        /// tokens.
        /// </summary>
        private static string Hash(byte[] b) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        public static string ResolveSave(Engine e, string id) {
            // An id is "group/folder"; backslashes and colons are refused up front so that only
            // '/' can separate the two parts.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 260 || id.Contains('\\') || id.Contains(':')) throw new Exception("无效存档标识。");
            // Exactly two segments are required. Each must be non-empty, not "." or "..", must not
            // end in a dot or space, and must hold no invalid file-name characters.
            var parts = id.Split('/'); if (parts.Length != 2 || parts.Any(part => part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new Exception("无效存档标识。");
            var saves = Path.GetFullPath(Path.Combine(e.User, "Saves")); var path = Path.GetFullPath(Path.Combine(saves, parts[0], parts[1]));
            // The separator is appended before the prefix test, so a path equal to Saves itself,
            // or a sibling such as "Saves2", fails. Example: "Sandbox/World1" resolves to
            // <User>\Saves\Sandbox\World1 and passes.
            if (!path.StartsWith(saves + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("存档路径越界。"); Safe(path);
            if (!Directory.Exists(path)) throw new Exception("存档不存在，请刷新。"); return path;
        }
        private static Document Load(Engine e, string path, out bool inherited) {
            // inherited is true when the save has no mods.txt of its own. The text then comes from
            // the default file e.Mods, or from a built-in template with empty mods and maps blocks
            // when that file is also missing.
            var file = Path.Combine(path, "mods.txt"); Safe(file); inherited = !File.Exists(file);
            return Parse(inherited ? (File.Exists(e.Mods) ? Bytes(e.Mods, null, MaxText) : Utf8.GetBytes("VERSION = 1,\nmods\n{\n}\nmaps\n{\n}\n")) : Bytes(file, null, MaxText));
        }
        /// <summary>
        /// The stamp changes if either the loaded bytes or the current default file change, or if
        /// the save gains or loses its own file. SaveLocked compares it against the caller's copy
        /// to detect edits made since the caller's Read.
        /// </summary>
        private static string Stamp(Engine e, Document d, bool inherited) { return (inherited ? "inherited:" : "file:") + Hash(d.Bytes) + ":" + Hash(DefaultBytes(e) ?? new byte[0]); }
        public static object Read(Engine e, string id) {
            var path = ResolveSave(e, id); bool inherited; var d = Load(e, path, out inherited);
            // The stamp returned here is what the client must send back to Save; the notice is
            // only added when the list was inherited.
            return new { id, folder = Path.GetFileName(path), group = id.Split('/')[0], stamp = Stamp(e, d, inherited), mods = LaunchProfiles.PersistentMods(e, d.Mods), maps = d.Maps, inherited, notices = inherited ? new[] { "存档缺少 mods.txt，当前显示实际默认模组；确认后才创建存档配置。" } : new string[0] };
        }
        /// <summary>
        /// The preflight variant: every read goes through the budget. A null from budget.Read falls
        /// through to the default file and then to an empty template.
        /// </summary>
        internal static string[] LaunchMods(Engine e, string id, LaunchReadBudget budget) {
            var file = Path.Combine(ResolveSave(e, id), "mods.txt");
            var confirmed = budget.Read(file, MaxText);
            var document = Parse(confirmed ?? budget.Read(e.Mods, MaxText) ?? Utf8.GetBytes("mods\n{\n}\nmaps\n{\n}\n"));
            var ids = ModConfigurations.ValidatePreflightMods(document.Mods);
            // Deleting every recognised mod line leaves only what the parser did not understand.
            // Example: a body line "mod = A;" has no trailing comma, survives the replace, and
            // makes the block count as unknown syntax.
            string residual = Regex.Replace(document.Block.Groups[1].Value, @"(?m)^\s*mod\s*=\s*([^,\r\n]+)\s*,\s*$", "");
            if (!string.IsNullOrWhiteSpace(residual)) throw new Exception("当前存档 mods 块含未知语法，请在游戏内核实。");
            return ids;
        }
        public static void ValidateForLaunch(Engine e, string id) {
            // Reads directly, not through a budget, and applies the same id, duplicate and
            // residual rules that SaveLocked applies before writing.
            bool inherited; var document = Load(e, ResolveSave(e, id), out inherited);
            // Duplicates are found by comparing the ordinal-distinct count with the full count.
            // For example, ["A","A"] gives 1 against 2 and throws.
            if (document.Mods.Any(m => !Id(m)) || document.Mods.Distinct(StringComparer.Ordinal).Count() != document.Mods.Length) throw new Exception("当前存档包含无效或重复模组 ID。");
            string residual = Regex.Replace(document.Block.Groups[1].Value, @"(?m)^\s*mod\s*=\s*([^,\r\n]+)\s*,\s*$", "");
            if (!string.IsNullOrWhiteSpace(residual)) throw new Exception("当前存档 mods 块含未知语法，请在游戏内核实。");
            var ordered = ModConfigurations.SortForSave(e, document.Mods);
            // Sort errors and ordering violations are joined into one multi-line message.
            if (ordered.errors.Length > 0 || ordered.violations.Length > 0) throw new Exception(string.Join("\n", ordered.errors.Concat(ordered.violations).ToArray()));
        }
        public static object List(Engine e) {
            var warnings = new List<string>(); var result = new List<object>();
            // Walks exactly two levels, Saves/<group>/<folder>, which matches the two-segment ids
            // that ResolveSave accepts.
            foreach (var root in Dirs(Path.Combine(e.User, "Saves"), warnings)) foreach (var child in Dirs(root, warnings)) {
                var id = Path.GetFileName(root) + "/" + Path.GetFileName(child);
                    // Each save is resolved and loaded again through the same checks that Read
                    // uses. A failure becomes a warning tagged with the save id instead of
                    // aborting the whole list. The multiplayer flag uses the same case-insensitive
                    // group test that makes SaveLocked refuse writes.
                    try { bool inherited; var d = Load(e, ResolveSave(e, id), out inherited); result.Add(new { id, folder = Path.GetFileName(child), group = Path.GetFileName(root), updated = Directory.GetLastWriteTimeUtc(child).ToString("o"), count = d.Mods.Length, multiplayer = Path.GetFileName(root).Equals("Multiplayer", StringComparison.OrdinalIgnoreCase) }); }
                    catch (Exception exception) { warnings.Add(id + "：" + exception.Message); }
            }
            return new { profiles = result, warnings };
        }
        /// <summary>
        /// Besides length and control characters, this refuses ',' and ';', which Edges splits on
        /// and which end a mod line, and '=', '{' and '}', which belong to the config syntax; a
        /// refused id could not be written back as a single "mod = X," line.
        /// </summary>
        internal static bool Id(string s) { return !string.IsNullOrWhiteSpace(s) && s.Length <= 200 && !s.Any(c => char.IsControl(c) || c == ',' || c == ';' || c == '=' || c == '{' || c == '}'); }
        /// <summary>
        /// Null, rather than an empty array, marks a missing default file; DefaultMods and
        /// ReplaceDefaultMods then use the template.
        /// </summary>
        internal static byte[] DefaultBytes(Engine e) { Safe(e.Mods); return File.Exists(e.Mods) ? Bytes(e.Mods, null, MaxText) : null; }
        internal static string[] DefaultMods(byte[] bytes) { return Parse(bytes ?? Utf8.GetBytes("VERSION = 1,\nmods\n{\n}\nmaps\n{\n}\n")).Mods; }
        /// <summary>
        /// Rebuilds only the body of the mods block and keeps the text before and after it
        /// unchanged. The newline style is CRLF if the text contains any CRLF, otherwise LF.
        /// Example: mods ["A","B"] with LF become "\n    mod = A,\n    mod = B,\n". A BOM is
        /// restored if the input had one. Unlike SaveLocked, it neither sorts nor merges.
        /// </summary>
        internal static byte[] ReplaceDefaultMods(byte[] bytes, string[] mods) { var d = Parse(bytes ?? Utf8.GetBytes("VERSION = 1,\nmods\n{\n}\nmaps\n{\n}\n")); string block = d.Block.Groups[1].Value, residual = Regex.Replace(block, @"(?m)^\s*mod\s*=\s*([^,\r\n]+)\s*,\s*$", ""); if (!string.IsNullOrWhiteSpace(residual)) throw new Exception("mods 块含未知语法，未修改。"); string nl = d.Text.Contains("\r\n") ? "\r\n" : "\n", body = nl + string.Concat(mods.Select(m => "    mod = " + m + "," + nl).ToArray()); int show = d.Block.Groups[1].Index; byte[] bytes2 = Utf8.GetBytes(d.Text.Substring(0, show) + body + d.Text.Substring(show + block.Length)); return d.Bom ? new byte[] { 239, 187, 191 }.Concat(bytes2).ToArray() : bytes2; }
        public static object Save(Engine e, string id, string stamp, string[] mods, bool confirmed) {
            e.GuardContent(false); var initialPath = ResolveSave(e, id);
            // The mutex name comes from the hash of the uppercased full path of the target
            // mods.txt, so every caller saving the same save, in any process, contends for one
            // mutex. The "Local\" prefix scopes the mutex to the current session.
            var configuration = "Local\\OrangeSaveProfiles-" + Hash(Utf8.GetBytes(Path.GetFullPath(Path.Combine(initialPath, "mods.txt")).ToUpperInvariant()));
            using (var mutex = new Mutex(false, configuration)) {
                bool owned = false; try {
                    // Waits up to 5 seconds. An abandoned mutex is still acquired by this thread,
                    // so it is treated as owned.
                    try { owned = mutex.WaitOne(5000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new Exception("存档配置正被其他窗口修改，请稍后重试。");
                    // The transaction lock is taken inside the mutex, and both are held for the
                    // whole read-check-write sequence.
                    using (PlayProfileTransaction.Lock(e)) return SaveLocked(e, id, stamp, mods, confirmed, initialPath);
                } finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
        private static object SaveLocked(Engine e, string id, string stamp, string[] mods, bool confirmed, string path) {
            // Multiplayer-group saves are rejected before anything is read.
            e.GuardContent(false); Safe(path); if (id.Split('/')[0].Equals("Multiplayer", StringComparison.OrdinalIgnoreCase)) throw new Exception("联机存档只读。"); bool inherited; var d = Load(e, path, out inherited);
            if (Stamp(e, d, inherited) != stamp) throw new Exception("配置已被其他程序修改，请刷新。");
            // Trimming keeps null entries as null, so that Id rejects them on the next line.
            if (mods != null) mods = mods.Select(m => m == null ? null : m.Trim()).ToArray();
            // At most 2000 entries, each a valid id, with no ordinal duplicates.
            if (mods == null || mods.Length > 2000 || mods.Any(m => !Id(m)) || mods.Distinct(StringComparer.Ordinal).Count() != mods.Length) throw new Exception("无效或重复的模组 ID。");
            mods = ModConfigurations.Merge(e, mods, DefaultMods(DefaultBytes(e)));
            // Without confirmation, a save may only gain mods. Creating its own file from
            // inherited defaults, or dropping any mod it listed before, needs confirmed to be
            // true.
            if (!confirmed && (inherited || d.Mods.Except(mods).Any())) throw new Exception("创建独立配置或移除模组需要明确确认。");
            string block = d.Block.Groups[1].Value, residual = Regex.Replace(block, @"(?m)^\s*mod\s*=\s*([^,\r\n]+)\s*,\s*$", ""); if (!string.IsNullOrWhiteSpace(residual)) throw new Exception("mods 块含未知语法，未修改。");
            var ordered = ModConfigurations.SortForSave(e, mods); if (ordered.errors.Length > 0 || ordered.violations.Length > 0) throw new Exception(string.Join("\n", ordered.errors.Concat(ordered.violations).ToArray()));
            mods = ordered.mods;
            string nl = d.Text.Contains("\r\n") ? "\r\n" : "\n", body = nl + string.Concat(mods.Select(m => "    mod = " + m + "," + nl).ToArray());
            // show is the offset of the block body, so the replacement keeps "mods {" and "}" and
            // everything else in the file byte-for-byte apart from re-encoding.
            int show = d.Block.Groups[1].Index; string next = d.Text.Substring(0, show) + body + d.Text.Substring(show + block.Length); byte[] bytes = Utf8.GetBytes(next); if (d.Bom) bytes = new byte[] { 239, 187, 191 }.Concat(bytes).ToArray();
            // The temp file sits in the same folder as the target, which File.Replace needs, and
            // the GUID keeps concurrent temp names apart.
            string target = Path.Combine(path, "mods.txt"), temp = target + ".orange-" + Guid.NewGuid().ToString("N") + ".tmp";
            // The stamp is checked a second time after the temp file is written, just before the
            // swap, which narrows the window for an unseen external edit. A new file is moved into
            // place, and Move fails if a target appeared in the meantime. An existing file is
            // swapped with File.Replace, without a backup.
            try { Safe(temp); File.WriteAllBytes(temp, bytes); e.GuardContent(false); Safe(target); bool still; var latest = Load(e, path, out still); if (Stamp(e, latest, still) != stamp) throw new Exception("配置已被其他程序修改，请刷新。"); if (inherited) File.Move(temp, target); else File.Replace(temp, target, null); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            // Reading the save back gives the caller the new stamp for any further save.
            return Read(e, id);
        }
        /// <summary>
        /// Each id must map to exactly one entry, and each of its requirements must be in ids at an
        /// earlier index. Example: ids [A,B] where B requires A pass (0 &lt; 1); if A requires B,
        /// order[B] = 1 &gt;= 0 throws, which also catches cycles.
        /// </summary>
        private static void Validate(string[] ids, List<Entry> entries) {
            var byId = entries.GroupBy(m => m.id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal); var order = ids.Select((id, i) => new { id, i }).ToDictionary(x => x.id, x => x.i, StringComparer.Ordinal);
            foreach (var id in ids) { if (!byId.ContainsKey(id) || byId[id].Length != 1) throw new Exception("模组缺失或 ID 冲突：" + id); foreach (var need in byId[id][0].requires) { if (!order.ContainsKey(need)) throw new Exception("缺少依赖：" + id + " → " + need); if (order[need] >= order[id]) throw new Exception("依赖顺序或循环错误：" + id + " → " + need); } }
        }
        /// <summary>
        /// JavaScriptSerializer serialises the public fields into the catalog JSON; the internal
        /// posterRoot and poster are left out, so no file paths reach the client. requires and
        /// require hold the same array.
        /// </summary>
        internal sealed class Entry {
            public string id, name, title, author, description, version, source, workshopId, item, cover = "", coverToken;
            public string[] requires, require, loadAfter, loadBefore, conflicts;
            public Dictionary<string, string> metadata; public bool conflict, map, hasCover, componentManaged; internal string posterRoot, poster;
        }
        /// <summary>
        /// Entries keeps every scanned entry, for cover lookups; Catalog holds only the
        /// size-bounded part sent for display.
        /// </summary>
        internal sealed class CatalogSnapshot { internal List<Entry> Entries; internal object Catalog; }
        internal static void InvalidateDisplay(Engine e) { DisplayCache.Invalidate(e); }
        internal static CatalogSnapshot DisplaySnapshot(Engine e) {
            // The snapshot is built once through DisplayCache under the key "catalog" and reused
            // until InvalidateDisplay is called.
            return DisplayCache.Read<CatalogSnapshot>(e, "catalog", delegate {
                var warnings = new List<string>(); var entries = Entries(e, warnings);
                // Leading backslashes are stripped before asking ModConfigurations which ids are
                // managed, and again when each entry is checked.
                var managed = new HashSet<string>(ModConfigurations.Managed(entries.Select(entry => entry.id.TrimStart('\\')).ToArray()), StringComparer.Ordinal);
                var serializer = new JavaScriptSerializer { MaxJsonLength = 2097152 }; var bounded = new List<Entry>(); int size = 0;
                // Adds up each entry's serialised length and stops at the first entry that would
                // take the total past 1,400,000 characters. Later entries are left out of the
                // display but stay in Entries, so their covers can still be looked up.
                foreach (var entry in entries) { entry.componentManaged = managed.Contains(entry.id.TrimStart('\\')); int estimate = serializer.Serialize(entry).Length; if (size + estimate > 1400000) { warnings.Add("模组目录超过单次显示限制；部分条目未显示。"); break; } bounded.Add(entry); size += estimate; }
                // Warnings are cut to 512 characters, deduplicated, and capped at 100.
                return new CatalogSnapshot { Entries = entries, Catalog = new { entries = bounded, warnings = warnings.Select(s => Bound(s, 512)).Distinct(StringComparer.Ordinal).Take(100).ToArray() } };
            });
        }
        public static object Catalog(Engine e) { return DisplaySnapshot(e).Catalog; }
        private static string Bound(string text, int length) { return text.Length <= length ? text : text.Substring(0, length); }
        public static object Cover(Engine e, string token) {
            // The token must have exactly the 64-lowercase-hex form that Hash produces.
            if (token == null || !System.Text.RegularExpressions.Regex.IsMatch(token, "^[a-f0-9]{64}$")) throw new Exception("无效封面标识。");
            // Exactly one entry must carry the token; a duplicate token, or none, asks the user to
            // refresh.
            var selected = DisplaySnapshot(e).Entries.Where(x => x.coverToken == token).ToArray(); if (selected.Length != 1) throw new Exception("封面不存在或标识冲突，请刷新目录。");
            var entry = selected[0]; var warnings = new List<string>();
            return new { token, data = ReadCover(entry.posterRoot, entry.poster, warnings) };
        }
        private static Dictionary<string, string> Info(string path, LaunchReadBudget budget = null) {
            Safe(path);
            // With a budget the limit drops to 256 KiB per file. Keys are case-insensitive, and a
            // later line overwrites an earlier one with the same key.
            var v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); bool bom; string text = Decode(Bytes(path, budget, budget == null ? MaxText : 262144), out bom);
            // Splits on the first '=' only, so values may contain '='. Lines with no '=', or with
            // '=' at position 0, are ignored. Trim also removes the '\r' left by CRLF line
            // endings.
            foreach (var l in text.Split('\n')) { int i = l.IndexOf('='); if (i > 0) v[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim(); }
            return v;
        }
        private static string Value(Dictionary<string, string> v, string k) { string value; return v.TryGetValue(k, out value) ? value : ""; }
        private static Version Current(Engine e, List<string> w) {
            // The probe result is used only when its major version is 41 or 42.
            var api = GameVersionProbe.Read(e.Game); if (api != null && (api.Major == 41 || api.Major == 42)) return api;
            // Tries each file in turn and returns the first version token with major 41 or 42. A
            // file that cannot be read adds a warning and the search moves on to the next file.
            foreach (var f in new[] { "game-version.txt", "version.txt", "media/version.txt" }) { var p = Path.Combine(e.Game, f); try { if (File.Exists(p)) { bool bom; string text = Decode(Bytes(p, null, MaxText), out bom); var match = Regex.Match(text, @"\b((?:41|42)\.\d+(?:\.\d+)?)\b"); if (match.Success) { Version version; if (Version.TryParse(match.Value, out version)) { return version; } } } } catch { w.Add("游戏版本文件无法安全读取。"); } }
            // When nothing is found, version 42.0 is assumed, with a warning.
            w.Add("未读取到游戏小版本，使用 B42 通用目录。"); return new Version(42, 0);
        }
        internal static List<Entry> Entries(Engine e, List<string> w, bool knownPathsOnly = false, LaunchReadBudget budget = null) {
            return Collect(e, w, knownPathsOnly, budget, null);
        }
        internal static PreflightCatalog PreflightEntries(Engine e, string[] mods, List<string> warnings, LaunchReadBudget budget) {
            // The default budget covers 16 MiB of reads in total.
            budget = budget ?? new LaunchReadBudget(16 * 1024 * 1024);
            var catalog = new PreflightCatalog();
            Collect(e, warnings, true, budget, catalog);
            catalog.Select(mods ?? new string[0]);
            return catalog;
        }
        /// <summary>
        /// KnownIds holds every id found on disk, Candidates holds their raw mod.info bytes, and
        /// Entries holds only the candidates reached from the requested ids.
        /// </summary>
        internal sealed class PreflightCatalog {
            internal readonly List<Entry> Entries = new List<Entry>();
            internal readonly HashSet<string> KnownIds = new HashSet<string>(StringComparer.Ordinal);
            internal readonly List<Candidate> Candidates = new List<Candidate>();
            private readonly HashSet<string> expanded = new HashSet<string>(StringComparer.Ordinal);
            private readonly HashSet<Candidate> materialized = new HashSet<Candidate>();
            /// <summary>
            /// A breadth-first walk over the requested ids and their requires. expanded stops an id
            /// from being processed twice, so dependency cycles end.
            /// </summary>
            internal void Select(IEnumerable<string> ids) {
                var queue = new Queue<string>(ids);
                while (queue.Count > 0) {
                    string id = queue.Dequeue();
                    if (!expanded.Add(id)) continue;
                    var matches = Candidates.Where(c => c.Id == id).ToArray();
                    // When no candidate has the exact id and ModConfigurations reports the id as
                    // managed, the lookup is retried with leading backslashes removed.
                    if (matches.Length == 0 && ModConfigurations.Managed(new[] { id }).Length > 0)
                        matches = Candidates.Where(c => c.Id == id.TrimStart('\\')).ToArray();
                    foreach (var candidate in matches) {
                        if (!materialized.Add(candidate)) continue;
                        // Common metadata is loaded first and the active layout's keys override
                        // it, the same precedence Add uses for display entries.
                        var metadata = ParseInfo(candidate.Common);
                        foreach (var pair in ParseInfo(candidate.Active)) metadata[pair.Key] = pair.Value;
                        // Every matching candidate is materialised, so duplicate ids all appear in
                        // Entries. presentation is false, so no metadata is kept and hasCover
                        // stays false.
                        var entry = MakeEntry(candidate.Root, candidate.Source, candidate.Workshop, candidate.Layout, candidate.CommonRoot, metadata, new List<string>(), false);
                        Entries.Add(entry);
                        foreach (var dependency in entry.requires) queue.Enqueue(dependency);
                    }
                }
            }
        }
        internal sealed class Candidate {
            internal string Id, Root, Source, Workshop, Layout, CommonRoot;
            internal byte[] Common, Active;
        }
        /// <summary>
        /// Unlike Dirs, no per-child Safe check is made, and the budget must not be null.
        /// </summary>
        private static string[] IdentityDirs(string path, List<string> warnings, LaunchReadBudget budget) {
            try { return budget.Directories(path); }
            catch (Exception exception) { budget.Unknown(); warnings.Add(exception.Message); return new string[0]; }
        }
        /// <summary>
        /// Same key=value rules as Info, applied to bytes already read through the budget; null
        /// bytes give an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ParseInfo(byte[] bytes) {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (bytes == null) return result;
            bool bom; string text = Decode(bytes, out bom);
            foreach (var line in text.Split('\n')) { int i = line.IndexOf('='); if (i > 0) result[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim(); }
            return result;
        }
        /// <summary>
        /// Returns the value of the last "id" line, matched case-insensitively, or null if there is
        /// none.
        /// </summary>
        private static string Identity(byte[] bytes) {
            if (bytes == null) return null;
            bool bom; string found = null, text = Decode(bytes, out bom);
            foreach (var line in text.Split('\n')) { int i = line.IndexOf('='); if (i > 0 && line.Substring(0, i).Trim().Equals("id", StringComparison.OrdinalIgnoreCase)) found = line.Substring(i + 1).Trim(); }
            return found;
        }
        private static List<Entry> Collect(Engine e, List<string> w, bool knownPathsOnly, LaunchReadBudget budget, PreflightCatalog selection) {
            // The version is read once, so every mod folder in one scan is judged against the same
            // version.
            var current = Current(e, w);
            // In preflight, a check is registered with budget.Expect that throws IOException if
            // the game version read later differs from this one.
            if (selection != null) budget.Expect(() => { if (Current(e, new List<string>()) != current) throw new IOException("游戏版本在检查期间改变，请重新启动。"); });
            // A budget is kept only in known-paths mode, and one is created there if missing; the
            // display scan always reads directly.
            var result = new List<Entry>(); budget = knownPathsOnly ? budget ?? new LaunchReadBudget(16 * 1024 * 1024) : null;
            var roots = new List<string> { e.Workshop }; var selectedSources = new List<string> { e.BuddySource, e.ViewSource, e.ModelsSource }.Where(s => !string.IsNullOrEmpty(s)).ToList();
            if (knownPathsOnly) {
                // Preflight tells the budget about this file even if it is absent, through
                // ObserveMissing.
                var paths = Path.Combine(e.Data, "workshop-paths.json"); Safe(paths); if (selection != null) budget.ObserveMissing(paths);
                if (File.Exists(paths)) {
                    // Running out of budget here is not fatal: the scan continues without the
                    // recorded paths and adds a warning.
                    byte[] bytes = null; try { bytes = Bytes(paths, budget, MaxText); } catch (LaunchReadBudget.Exhausted) { w.Add("工坊来源记录未在累计读取预算内核实；已保留可安全检查的已知目录。"); }
                    if (bytes != null) {
                        var serializer = new JavaScriptSerializer { MaxJsonLength = MaxText, RecursionLimit = 8 }; Dictionary<string, string> sources;
                        try { sources = serializer.Deserialize<Dictionary<string, string>>(Utf8.GetString(bytes)); }
                        catch (ArgumentException) { throw new Exception("已记录工坊来源数据格式无效，无法完成模组依赖检查。"); }
                        catch (InvalidOperationException) { throw new Exception("已记录工坊来源数据格式无效，无法完成模组依赖检查。"); }
                        // The recorded sources are rejected as a whole if there are more than 2000
                        // of them or if any is blank or relative; only the values are used.
                        if (sources == null || sources.Count > 2000 || sources.Values.Any(p => string.IsNullOrWhiteSpace(p) || !Path.IsPathRooted(p))) throw new Exception("已记录工坊来源无效或超出数量限制。");
                        selectedSources.AddRange(sources.Values);
                    }
                }
            }
            // The display scan takes its workshop roots from GameDiscovery instead of the single
            // e.Workshop.
            if (!knownPathsOnly) roots = GameDiscovery.WorkshopSources(e, w).Roots;
            Func<string, string[]> dirs = p => selection == null ? Dirs(p, w, budget) : IdentityDirs(p, w, budget); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The workshop layout is <root>/<item>/mods/<mod>, and the item folder name becomes
            // the workshop id. seen removes duplicates by full path, so a folder reachable from
            // several roots keeps the first source in scan order: workshop, then user, then
            // selected.
            foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase)) foreach (var item in dirs(root)) foreach (var modsRoot in dirs(Path.Combine(item, "mods"))) Add(modsRoot, "workshop", Path.GetFileName(item), current, result, w, seen, budget, selection);
            foreach (var modsRoot in dirs(Path.Combine(e.User, "mods"))) Add(modsRoot, "user", "", current, result, w, seen, budget, selection);
            // Each selected source is tried as a mod folder itself and also through its mods
            // subfolder.
            foreach (var source in selectedSources.Distinct(StringComparer.OrdinalIgnoreCase)) { Add(source, "selected", "", current, result, w, seen, budget, selection); foreach (var modsRoot in dirs(Path.Combine(source, "mods"))) Add(modsRoot, "selected", "", current, result, w, seen, budget, selection); }
            // Any id found more than once marks all of its entries as conflicting. In preflight
            // Add never fills result; the data lands in the catalog instead.
            foreach (var duplicate in result.GroupBy(m => m.id, StringComparer.Ordinal).Where(g => g.Count() > 1)) foreach (var item in duplicate) item.conflict = true;
            return result;
        }
        private static void Add(string root, string source, string workshop, Version current, List<Entry> result, List<string> w, HashSet<string> seen, LaunchReadBudget budget = null, PreflightCatalog selection = null) {
            try {
                if (selection == null) Safe(root);
                // In preflight the Safe and Exists checks are skipped and reads go through the
                // budget. The seen check runs for both modes, so each folder is processed once.
                if ((selection == null && !Directory.Exists(root)) || !seen.Add(Path.GetFullPath(root))) return; var children = selection == null ? Dirs(root, w, budget) : IdentityDirs(root, w, budget);
                // A "common" folder is only used when the game's major version is 42 or higher.
                string common = current.Major >= 42 ? children.FirstOrDefault(d => Path.GetFileName(d).Equals("common", StringComparison.OrdinalIgnoreCase)) : null;
                // A folder named "42" counts as 42.0; other names must parse as a Version with at
                // least two parts. A folder is kept only if its major equals the game's major and
                // it is not above the game version. Example: game 42.5 with folders 42, 42.3 and
                // 42.7 keeps 42.0 and 42.3.
                var versions = new List<KeyValuePair<Version, string>>(); foreach (var item in children) { var name = Path.GetFileName(item); Version version; if (name == "42") version = new Version(42, 0); else if (!Version.TryParse(name, out version)) continue; if (current.Major >= 42 && version.Major == current.Major && version <= current) versions.Add(new KeyValuePair<Version, string>(version, item)); }
                // The highest kept version becomes the active layout; in the example above that is
                // 42.3.
                var active = versions.OrderByDescending(c => c.Key).Select(c => c.Value).FirstOrDefault();
                // A folder with common but no usable version folder is skipped; without either,
                // the mod root itself is the layout.
                if (active == null && common != null) return; if (active == null) active = root;
                var mi = Path.Combine(active, "mod.info");
                if (selection != null) {
                    var commonBytes = common == null ? null : budget.Read(Path.Combine(common, "mod.info"), 262144);
                    var activeBytes = budget.Read(mi, 262144);
                    // The id in the active mod.info wins; the common one is used only when the
                    // active file has none.
                    var identifier = Identity(activeBytes) ?? Identity(commonBytes);
                    if (identifier == null) return;
                    if (!Id(identifier)) { w.Add("已跳过无效 mod.info ID。"); return; }
                    selection.KnownIds.Add(identifier);
                    selection.Candidates.Add(new Candidate { Id = identifier, Root = root, Source = source, Workshop = workshop, Layout = active, CommonRoot = common, Common = commonBytes, Active = activeBytes });
                    return;
                }
                // Common mod.info values are read first, then overridden by the active file's
                // values.
                var values = common != null && File.Exists(Path.Combine(common, "mod.info")) ? Info(Path.Combine(common, "mod.info"), budget) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string posterRoot = common ?? active;
                // Covers come from the active folder only when its own mod.info names a poster. A
                // missing active mod.info is accepted only if common supplied values.
                if (File.Exists(mi)) { var p = Info(mi, budget); if (p.ContainsKey("poster")) posterRoot = active; foreach (var pair in p) values[pair.Key] = pair.Value; } else if (values.Count == 0) return;
                var id = Value(values, "id"); if (!Id(id)) { w.Add("已跳过无效 mod.info ID。"); return; } result.Add(MakeEntry(root, source, workshop, active, common, values, w, true, posterRoot));
            } catch (Exception exception) { w.Add("模组目录已跳过：" + exception.Message); }
        }
        private static Entry MakeEntry(string root, string source, string workshop, string active, string common, Dictionary<string, string> values, List<string> w, bool presentation, string posterRoot = null) {
            // posterRoot defaults to common when present, otherwise the active folder.
            var id = Value(values, "id"); posterRoot = posterRoot ?? common ?? active; var require = Edges(values, new[] { "require" }); string poster = Value(values, "poster");
            string name = Bound(Value(values, "name") == "" ? id : Value(values, "name"), 200); Dictionary<string, string> metadata = null;
            if (presentation) {
                metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Keeps the first 64 pairs, with keys cut to 100 characters and values to 256; a
                // warning notes when anything was cut.
                foreach (var pair in values.Take(64)) metadata[Bound(pair.Key, 100)] = Bound(pair.Value, 256);
                if (values.Count > 64 || values.Any(p => p.Key.Length > 100 || p.Value.Length > 256)) w.Add("作者元数据超过显示限制；目录保留有界原文摘要。");
            }
            // version prefers modversion over version. The cover token hashes the uppercased full
            // root, the id, the uppercased active folder and the source, so it differs for each
            // folder, layout and source. map is set when media/maps exists in either the active or
            // the common folder.
            return new Entry { id = id, name = name, title = name, author = Bound(Value(values, "author"), 200), description = Bound(Value(values, "description"), 512), version = Bound(Value(values, "modversion") == "" ? Value(values, "version") : Value(values, "modversion"), 100), source = source, workshopId = workshop, item = workshop, posterRoot = posterRoot, poster = poster, hasCover = presentation && PosterPath(posterRoot, poster, w) != null, coverToken = Hash(Utf8.GetBytes(Path.GetFullPath(root).ToUpperInvariant() + "\n" + id + "\n" + active.ToUpperInvariant() + "\n" + source)), requires = require, require = require, loadAfter = Edges(values, new[] { "loadAfter", "loadModAfter" }), loadBefore = Edges(values, new[] { "loadBefore", "loadModBefore" }), conflicts = Edges(values, new[] { "conflicts" }), metadata = metadata, conflict = false, map = Directory.Exists(Path.Combine(active, "media/maps")) || (common != null && Directory.Exists(Path.Combine(common, "media/maps"))) };
        }
        /// <summary>
        /// Values are split on ',' or ';', trimmed, stripped of leading backslashes, and
        /// deduplicated. Example: "\A, B;A" gives ["A","B"].
        /// </summary>
        private static string[] Edges(Dictionary<string, string> values, params string[] keys) { return keys.SelectMany(key => Value(values, key).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)).Select(s => s.Trim().TrimStart('\\')).Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).ToArray(); }
        private static string PosterPath(string root, string poster, List<string> w) {
            if (poster == "") return null;
            try {
                // The poster must be a bare file name: rooted paths, any separator or colon, and
                // ".." are refused.
                if (Path.IsPathRooted(poster) || poster.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || poster == "..") throw new Exception("封面路径无效。");
                var selected = Path.Combine(root, poster); Safe(selected);
                // When the file is missing and the root is a version folder (named "42" or
                // parseable as a version), the sibling common folder is tried instead.
                if (!File.Exists(selected)) { Version version; if (Path.GetFileName(root) == "42" || Version.TryParse(Path.GetFileName(root), out version)) { selected = Path.Combine(Path.GetDirectoryName(root), "common", poster); Safe(selected); } if (!File.Exists(selected)) return null; }
                return selected;
            } catch (Exception exception) { w.Add(exception.Message); return null; }
        }
        private static string ReadCover(string root, string poster, List<string> w) {
            try {
                var selected = PosterPath(root, poster, w); if (selected == null) return "";
                // The size is checked on disk before reading and again after, since the file could
                // change in between; empty files are refused.
                var size = new FileInfo(selected).Length; if (size == 0 || size > MaxCover) throw new Exception("封面超出大小限制。");
                var bytes = File.ReadAllBytes(selected); if (bytes.Length > MaxCover) throw new Exception("封面超出大小限制。");
                string mime;
                // The type comes from the leading bytes, not the file name: the PNG signature or
                // the JPEG start marker.
                if (bytes.Length >= 8 && bytes.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) mime = "image/png";
                else if (bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255) mime = "image/jpeg";
                else throw new Exception("封面格式无效。");
                // Loading the image with validation on makes GDI+ parse it, rejecting data that
                // only looks like an image, and the size check refuses anything wider or taller
                // than 4096 pixels.
                using (var stream = new MemoryStream(bytes)) using (var image = Image.FromStream(stream, false, true)) if (image.Width > 4096 || image.Height > 4096) throw new Exception("封面尺寸过大。");
                // The result is a data URL; any failure instead returns an empty string and adds a
                // warning.
                return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
            } catch (Exception exception) { w.Add(exception.Message); return ""; }
        }
    }
}
