/*
 * Reads a big-endian dictionary file into an item registry and per-category fingerprints. It then
 * pairs two such dictionaries into an item ID mapping and uses that mapping to rewrite item IDs
 * inside a map chunk. Load reads the file, and Parse walks it once through the Reader cursor,
 * failing on any bound, duplicate or trailing-byte violation. Plan requires every non-item
 * category hash to match and maps items by their module-qualified type. TransformChunk checks the
 * chunk header and CRC; Census then finds item frames by byte-pattern scanning, proves them
 * consistent, patches each ID in a copy and rewrites the CRC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SYRONEX
{
    /// <summary>
    /// Every multi-byte value read or written here is big-endian; outside code reaches only Load,
    /// Plan and TransformChunk.
    /// </summary>
    internal static class SafehouseTransferFormat
    {
        /// <summary>
        /// One registry row. Type is the module and name joined by a dot and is unique within a
        /// dictionary; flag values 4 and 8 are the bits that Plan and InfoSignature inspect.
        /// </summary>
        internal sealed class Item
        {
            internal short Id;
            internal string Type;
            internal byte Flags;
        }
        /// <summary>
        /// Marks item data whose layout is recognized but not handled; Prefix turns it into a frame
        /// error instead of letting it escape.
        /// </summary>
        private sealed class Unsupported : Exception
        {
            internal Unsupported(string value) : base(value) { }
        }
        /// <summary>
        /// Forward-only big-endian cursor limited to Position..End; every read goes through Need,
        /// so overruns become InvalidDataException rather than index errors.
        /// </summary>
        private sealed class Reader
        {
            internal readonly byte[] Bytes;
            internal int Position;
            internal int End;
            internal Reader(byte[] bytes, int start = 0, int end = -1)
            {
                Bytes = bytes;
                Position = start;
                End = end < 0 ? bytes.Length : end;
                // Need(0) validates the constructor's start and end, so a start past End or an end
                // past the array throws at once.
                Need(0);
            }
            /// <summary>
            /// Rejects negative requests and any request for more bytes than remain before End.
            /// </summary>
            internal void Need(int n)
            {
                if (n < 0 || Position < 0 || End > Bytes.Length || Position > End || n > End - Position)
                    throw new InvalidDataException("二进制数据截断或长度越界。");
            }
            internal byte U8() { Need(1); return Bytes[Position++]; }
            internal int I8() { return (sbyte)U8(); }
            /// <summary>
            /// C# evaluates operands left to right, so the first byte read becomes the high byte;
            /// the cast sign-extends, so bytes FF FE give -2.
            /// </summary>
            internal short I16() { return (short)((U8() << 8) | U8()); }
            internal int I32() { return (U8() << 24) | (U8() << 16) | (U8() << 8) | U8(); }
            /// <summary>
            /// Each half is widened through uint so the low word's sign bit cannot spread into the
            /// high 32 bits.
            /// </summary>
            internal long I64() { return ((long)(uint)I32() << 32) | (uint)I32(); }
            internal void Skip(int n) { Need(n); Position += n; }
            /// <summary>
            /// Reads a 32-bit count and enforces 0..maximum, which caps allocations and loops
            /// driven by file contents.
            /// </summary>
            internal int Count(int maximum = 100000)
            {
                int count = I32();
                if (count < 0 || count > maximum)
                    throw new InvalidDataException("字典或表条目数量无效。");
                return count;
            }
            /// <summary>
            /// Strings carry a signed 16-bit byte length, so they hold at most 32767 bytes. The
            /// UTF-8 decoder is built to throw, so malformed bytes become invalid data instead of
            /// replacement characters.
            /// </summary>
            internal string Text()
            {
                int length = I16();
                if (length < 0) throw new InvalidDataException("文本长度无效。");
                Need(length);
                string text;
                try { text = new UTF8Encoding(false, true).GetString(Bytes, Position, length); }
                catch (DecoderFallbackException ex) { throw new InvalidDataException("文本编码无效。", ex); }
                Position += length;
                return text;
            }
        }
        /// <summary>
        /// Returns the SHA-256 digest as 64 lowercase hex characters.
        /// </summary>
        private static string Hash(byte[] b)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Each row is prefixed with its UTF-8 length as four big-endian bytes, so rows "ab","c"
        /// and "a","bc" give different digests; an empty sequence hashes the empty input.
        /// </summary>
        private static string HashText(IEnumerable<string> rows)
        {
            using (var ms = new MemoryStream())
            {
                foreach (string row in rows)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(row);
                    ms.WriteByte((byte)(bytes.Length >> 24)); ms.WriteByte((byte)(bytes.Length >> 16));
                    ms.WriteByte((byte)(bytes.Length >> 8)); ms.WriteByte((byte)bytes.Length);
                    ms.Write(bytes, 0, bytes.Length);
                }
                return Hash(ms.ToArray());
            }
        }
        /// <summary>
        /// Reads a counted table of at most 65536 strings; Parse uses it for the mod and module
        /// name tables that Index refers into.
        /// </summary>
        private static string[] Strings(Reader r)
        {
            int count = r.Count(65536);
            var result = new string[count];
            for (int i = 0; i < count; i++) result[i] = r.Text();
            return result;
        }
        /// <summary>
        /// The index width follows the table size: with 127 or fewer names one signed byte is read,
        /// otherwise two bytes. For example, 200 modules make every module index two bytes wide. An
        /// empty table rejects every index.
        /// </summary>
        private static int Index(Reader r, int count)
        {
            int index = count > 127 ? r.I16() : r.I8();
            if (index < 0 || index >= count) throw new InvalidDataException("字典名称索引越界。");
            return index;
        }
        /// <summary>
        /// Reads one registry. Each row holds an ID, a module index, a name and a flags byte,
        /// followed by optional mod indices that are range-checked but not kept.
        /// </summary>
        private static Dictionary<short, Item> Infos(Reader r, string[] mods, string[] modules)
        {
            int count = r.Count(65536);
            var result = new Dictionary<short, Item>();
            var types = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                short id = r.I16();
                string module = modules[Index(r, modules.Length)];
                string name = r.Text();
                byte flags = r.U8();
                // The top two flag bits must be clear, and both the module and the name must be
                // non-empty.
                if ((flags & 0xC0) != 0 || module.Length == 0 || name.Length == 0)
                    throw new InvalidDataException("字典条目标志或名称无效。");
                string type = module + "." + name;
                // Both the numeric ID and the joined type must be unique, which lets Plan build a
                // by-type lookup without duplicate keys.
                if (result.ContainsKey(id) || !types.Add(type)) throw new InvalidDataException("字典包含重复注册 ID 或类型。");
                result.Add(id, new Item { Id = id, Type = type, Flags = flags });
                // Flag 1 carries one mod index. Flag 16 carries a list of them, whose length is a
                // signed byte when flag 32 is set and otherwise fixed at 1.
                if ((flags & 1) != 0) Index(r, mods.Length);
                if ((flags & 16) != 0)
                {
                    int override_count = (flags & 32) != 0 ? r.I8() : 1;
                    if (override_count < 0) throw new InvalidDataException("模组覆盖数量无效。");
                    for (int j = 0; j < override_count; j++) Index(r, mods.Length);
                }
            }
            return result;
        }
        /// <summary>
        /// Fingerprints a registry by ID, type and only flag values 4 and 8, ordered by ID, so mod
        /// indices and the other flag bits do not affect the result.
        /// </summary>
        private static string InfoSignature(Dictionary<short, Item> rows)
        {
            return HashText(rows.OrderBy(p => p.Key).Select(p => p.Key + "|" + p.Value.Type + "|" + (p.Value.Flags & 12)));
        }
        /// <summary>
        /// Hashes a group of named registers. Each register is a length-delimited section read by
        /// its own Reader, so a row cannot run past it. The section's leading 16-bit value is
        /// skipped and not hashed. Each row holds flags, an ID, a 64-bit value (only when scripts
        /// is true) and text.
        /// </summary>
        private static string Registers(Reader r, bool scripts)
        {
            int count = r.Count(1024);
            var names = new SortedDictionary<string, string>(StringComparer.Ordinal);
            for (int n = 0; n < count; n++)
            {
                string name = r.Text();
                if (name.Length == 0 || names.ContainsKey(name)) throw new InvalidDataException("字典注册表名称重复或为空。");
                // Section length is capped at 32 MiB, and the checked addition turns an
                // overflowing end position into invalid data.
                int byte_length = r.Count(32 * 1024 * 1024);
                int end;
                try { end = checked(r.Position + byte_length); }
                catch (OverflowException) { throw new InvalidDataException("字典注册表长度无效。"); }
                r.Need(byte_length);
                var section = new Reader(r.Bytes, r.Position, end);
                section.I16();
                int rows = section.Count(65536);
                var values = new SortedDictionary<short, string>();
                for (int i = 0; i < rows; i++)
                {
                    byte flags = section.U8();
                    // Only the two low flag bits may be set.
                    if ((flags & ~3) != 0) throw new InvalidDataException("字典注册表标志无效。");
                    short id = section.I16();
                    long offset = scripts ? section.I64() : 0L;
                    string text = section.Text();
                    if (values.ContainsKey(id) || text.Length == 0) throw new InvalidDataException("字典注册表 ID 或文本无效。");
                    // Rows are kept sorted by ID, so the hash does not depend on their order in
                    // the file.
                    values.Add(id, flags + "|" + text + "|" + offset);
                }
                // The section must be consumed exactly; leftover bytes inside the declared length
                // are rejected rather than skipped.
                if (section.Position != end) throw new InvalidDataException("字典注册表含未知尾部数据。");
                r.Position = end;
                // Each register's rows are hashed first; the returned hash then covers name|hash
                // pairs in ordinal name order.
                names.Add(name, HashText(values.Select(p => p.Key + "|" + p.Value)));
            }
            return HashText(names.Select(p => p.Key + "|" + p.Value));
        }
        /// <summary>
        /// Calls LauncherMaintenance.NoReparse on the path, reads the whole file into memory, and
        /// hands the bytes to Parse.
        /// </summary>
        public static SafehouseTransferDictionary Load(string path)
        {
            LauncherMaintenance.NoReparse(path);
            byte[] b;
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Below 11 bytes, even the fixed fields Parse reads first (4+2+1+4) cannot fit;
                // files over 32 MiB are refused before allocating.
                if (s.Length < 11 || s.Length > 32 * 1024 * 1024) throw new InvalidDataException("WorldDictionary 大小无效。");
                b = new byte[(int)s.Length];
                // Stream.Read may return fewer bytes than requested, so reading loops until the
                // buffer is full or the stream ends.
                int total = 0, now;
                while (total < b.Length && (now = s.Read(b, total, b.Length - total)) > 0) total += now;
                if (total != b.Length) throw new InvalidDataException("WorldDictionary 未完整读取。");
            }
            return Parse(b);
        }
        /// <summary>
        /// Walks the file strictly in order: version, fixed fields, mod and module tables, item
        /// registry, a second registry fingerprinted as entities, tile names, sprite names, then
        /// string and script registers. Only the item registry is kept row by row; every other
        /// section is reduced to a hash in categories.
        /// </summary>
        private static SafehouseTransferDictionary Parse(byte[] b)
        {
            var r = new Reader(b);
            int version = r.I32();
            if (version != 1) throw new InvalidDataException("不支持的 WorldDictionary 格式：" + version);
            // These fields are read only to advance the cursor; their values are not checked.
            r.I16(); r.U8(); r.I32();
            var mods = Strings(r); var modules = Strings(r);
            Dictionary<short, Item> items = Infos(r, mods, modules);
            var categories = new Dictionary<string, string>();
            // The second registry uses the same row format and the same name tables as the items,
            // but only its signature is kept.
            Dictionary<short, Item> rows = Infos(r, mods, modules); categories.Add("实体", InfoSignature(rows));
            int tiles = r.Count(256);
            var tileRows = new SortedDictionary<int, string>();
            // Tile IDs are one signed byte, so they lie in -128..127, which is why the count is
            // capped at 256. Duplicate IDs and empty names are rejected.
            for (int i = 0; i < tiles; i++) { int id = r.I8(); string name = r.Text(); if (tileRows.ContainsKey(id) || name.Length == 0) throw new InvalidDataException("物体字典无效。"); tileRows.Add(id, name); }
            categories.Add("物体", HashText(tileRows.Select(p => p.Key + "|" + p.Value)));
            int sprites = r.Count(1000000);
            var spriteRows = new SortedDictionary<int, string>();
            // Sprite IDs are full 32-bit values, with up to a million rows.
            for (int i = 0; i < sprites; i++) { int id = r.I32(); string name = r.Text(); if (spriteRows.ContainsKey(id) || name.Length == 0) throw new InvalidDataException("贴图字典无效。"); spriteRows.Add(id, name); }
            categories.Add("贴图", HashText(spriteRows.Select(p => p.Key + "|" + p.Value)));
            // String registers have no 64-bit column; script registers do.
            categories.Add("字符串", Registers(r, false));
            categories.Add("脚本", Registers(r, true));
            // The file must end exactly where the script registers end.
            if (r.Position != b.Length) throw new InvalidDataException("WorldDictionary 含未知尾部数据。");
            return new SafehouseTransferDictionary
            {
                FormatVersion = version,
                ItemCount = items.Count,
                Hash = Hash(b),
                Items = items,
                Categories = categories,
                NonItemSignature = HashText(categories.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "|" + p.Value))
            };
        }
        /// <summary>
        /// Builds the source-to-target item ID mapping. The plan becomes unsupported as soon as any
        /// source category is absent from the target or hashes differently. When both whole-file
        /// hashes match, every ID maps to itself; otherwise items are matched by type.
        /// </summary>
        public static SafehouseTransferPlan Plan(SafehouseTransferDictionary source, SafehouseTransferDictionary target)
        {
            if (source == null || target == null) throw new ArgumentNullException();
            var plan = new SafehouseTransferPlan { Source = source, Target = target, Mapping = new Dictionary<short, short>(), Missing = new HashSet<short>() };
            foreach (KeyValuePair<string, string> category in source.Categories)
                if (!target.Categories.ContainsKey(category.Key) || target.Categories[category.Key] != category.Value)
                { plan.UnsupportedReason = "来源与目标的" + category.Key + "字典不同，当前版本不能安全转换这类引用。"; return plan; }
            if (!string.IsNullOrEmpty(source.Hash) && source.Hash == target.Hash)
            {
                foreach (Item item in source.Items.Values) plan.Mapping.Add(item.Id, item.Id);
                plan.Supported = true;
                return plan;
            }
            // Infos makes types unique per dictionary, so ToDictionary cannot meet a duplicate
            // key.
            var targetByType = target.Items.Values.ToDictionary(i => i.Type, StringComparer.Ordinal);
            var missingTypes = new List<string>();
            foreach (Item item in source.Items.Values)
            {
                Item targetItem; short targetId;
                // A source type counts as missing when the target lacks it or the target row has
                // flag value 4 or 8 set. Missing items map to -1 and are recorded by source ID in
                // Missing.
                if (!targetByType.TryGetValue(item.Type, out targetItem) || (targetItem.Flags & 12) != 0)
                { targetId = -1; missingTypes.Add(item.Type); plan.Missing.Add(item.Id); }
                else targetId = targetItem.Id;
                plan.Mapping.Add(item.Id, targetId);
                // Missing items also add to ChangedMappings, unless their source ID was itself -1.
                if (targetId != item.Id) plan.ChangedMappings++;
            }
            plan.MissingTypes = missingTypes.OrderBy(n => n, StringComparer.Ordinal).ToArray();
            // -1 is the mapped ID for missing items, so it must not be a real target ID whenever
            // anything is missing.
            if (missingTypes.Count > 0 && target.Items.ContainsKey(-1)) { plan.UnsupportedReason = "目标字典占用了保留的 -1 ID，无法安全跳过缺失物品。"; return plan; }
            plan.Supported = true;
            return plan;
        }
        /// <summary>
        /// Unchecked big-endian readers, used only at positions the callers have already
        /// bounds-checked.
        /// </summary>
        private static short Short(byte[] b, int offset) { return (short)((b[offset] << 8) | b[offset + 1]); }
        private static int Int(byte[] b, int offset) { return (b[offset] << 24) | (b[offset + 1] << 16) | (b[offset + 2] << 8) | b[offset + 3]; }
        /// <summary>
        /// Standard reflected CRC-32 (polynomial 0xEDB88320, initial value all ones, final
        /// complement) over every byte from start to the end of the array.
        /// </summary>
        private static uint Crc(byte[] b, int start)
        {
            uint value = uint.MaxValue;
            for (int i = start; i < b.Length; i++) { value ^= b[i]; for (int bit = 0; bit < 8; bit++) value = (value & 1) != 0 ? (value >> 1) ^ 0xEDB88320 : value >> 1; }
            return ~value;
        }
        /// <summary>
        /// One candidate item frame. Offset points at the four-byte length field, and End is Offset
        /// + 4 + that length. The item ID sits at Offset + 4 and the prefix starts at Offset + 11.
        /// PrefixEnd stays 0 until Prefix succeeds; Extra holds the positions of further two-byte
        /// item IDs.
        /// </summary>
        private sealed class Frame
        {
            internal int Offset; internal int End; internal int PrefixEnd; internal int ExtendedFlags; internal int ByteDataLength; internal int Quantity; internal Frame Parent; internal string Error; internal bool Removed;
            internal List<int> Extra = new List<int>();
        }
        /// <summary>
        /// A candidate container list: a 16-bit count at Start, followed by quantity-prefixed
        /// frames. Complete means every announced frame was read with no sign of truncation.
        /// </summary>
        private sealed class ListFrame
        {
            internal int Start; internal int End; internal bool Complete; internal bool TruncatedMarker;
            internal List<Frame> Frames = new List<Frame>();
        }
        /// <summary>
        /// Structural test for a frame at offset: past the 17-byte chunk header, a length of at
        /// least 8 that fits in the buffer, and 0xFF at offset + 6. For example, a length of 20 at
        /// offset 100 gives end 124.
        /// </summary>
        private static bool Basic(byte[] b, int offset, out int end)
        {
            end = 0;
            if (offset < 17 || offset > b.Length - 12) return false;
            int length = Int(b, offset);
            if (length < 8 || length > b.Length - offset - 4 || b[offset + 6] != 0xFF) return false;
            end = offset + 4 + length; return true;
        }
        /// <summary>
        /// Tries every offset after the header as the start of a list, so candidates overlap and
        /// some are coincidental; Canonical and Census filter them.
        /// </summary>
        private static List<ListFrame> Lists(byte[] b)
        {
            var result = new List<ListFrame>();
            for (int offset = 17; offset < b.Length - 12; offset++)
            {
                int expected = Short(b, offset);
                if (expected < 1) continue;
                int pos = offset + 2; var list = new ListFrame { Start = offset };
                for (int i = 0; i < expected; i++)
                {
                    // Each entry starts with a quantity of 1..1000000, and its frame's 0xFF marker
                    // must sit at pos + 10. Failing this ends the list without marking truncation.
                    if (pos > b.Length - 11 || Int(b, pos) < 1 || Int(b, pos) > 1000000 || b[pos + 10] != 0xFF) break;
                    // A plausible quantity and marker followed by a frame that fails Basic marks
                    // the list truncated, if it is a lone item or the list already has frames.
                    int quantity = Int(b, pos), end; if (!Basic(b, pos + 4, out end)) { list.TruncatedMarker = quantity == 1 || list.Frames.Count > 0; break; }
                    // A stack of quantity n is followed by n - 1 four-byte values after its frame.
                    // For example, quantity 3 with a frame ending at 200 puts the next entry at
                    // 208. The long arithmetic avoids overflow.
                    long next = end + (quantity - 1L) * 4;
                    if (next > b.Length) { list.TruncatedMarker = list.Frames.Count > 0; break; }
                    list.Frames.Add(new Frame { Offset = pos + 4, End = end, Quantity = quantity }); pos = (int)next;
                }
                // Lists without frames are kept only when marked truncated, so Census can still
                // reject them.
                if (list.Frames.Count != 0 || list.TruncatedMarker) { list.End = pos; list.Complete = list.Frames.Count == expected && !list.TruncatedMarker; result.Add(list); }
            }
            return result;
        }
        /// <summary>
        /// Drops a list whose frames all reappear, with the same offset, end and quantity, in a
        /// complete list that starts earlier and ends no earlier. This stops a later byte pair
        /// inside a real list that happens to parse as a count from becoming a second list. Lists
        /// without frames are always kept.
        /// </summary>
        private static List<ListFrame> Canonical(List<ListFrame> lists)
        {
            var complete = lists.Where(l => l.Complete).ToArray();
            return lists.Where(candidate => !complete.Any(cover => candidate.Frames.Count > 0 && candidate.Start > cover.Start && candidate.End <= cover.End && candidate.Frames.All(frame => cover.Frames.Any(other => other.Offset == frame.Offset && other.End == frame.End && other.Quantity == frame.Quantity)))).ToList();
        }
        /// <summary>
        /// Finds loose item frames by the bytes just before them: the values 1 and 6 at 22 and 21
        /// bytes back, then five plausible floats in the last 20 bytes. Starting at 39 puts offset
        /// - 22 at byte 17, the first byte after the header. A match that fails Basic is still
        /// yielded with an error, so Census rejects the chunk.
        /// </summary>
        private static IEnumerable<Frame> WorldItems(byte[] b)
        {
            for (int offset = 39; offset <= b.Length - 7; offset++)
            {
                int end;
                if (b[offset + 6] != 0xFF || b[offset - 22] != 1 || b[offset - 21] != 6 || !IsVector(b, offset - 20)) continue;
                if (Basic(b, offset, out end)) yield return new Frame { Offset = offset, End = end, Quantity = 1 };
                else yield return new Frame { Offset = offset, End = b.Length, Quantity = 1, Error = "地面物品帧长度无效或被截断。" };
            }
        }
        /// <summary>
        /// Accepts five consecutive big-endian floats only if each is finite and within ±1024.
        /// Reversing each group lets BitConverter read the big-endian value on a little-endian
        /// host.
        /// </summary>
        private static bool IsVector(byte[] b, int offset)
        {
            for (int i = 0; i < 5; i++)
            {
                byte[] raw = b.Skip(offset + i * 4).Take(4).Reverse().ToArray();
                float value = BitConverter.ToSingle(raw, 0);
                if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 1024.0f) return false;
            }
            return true;
        }
        /// <summary>
        /// Walks a key-value table without keeping it. Nesting deeper than 32 is refused, and so
        /// are counts above half the remaining bytes, since each pair needs at least two tag bytes.
        /// </summary>
        private static void Table(Reader r, int depth)
        {
            if (depth > 32) throw new Unsupported("物品 ModData 表嵌套超过支持范围。");
            int count = r.Count(100000);
            if (count > (r.End - r.Position) / 2) throw new Unsupported("物品 ModData 表长度无效。");
            for (int i = 0; i < count; i++) { Value(r, depth); Value(r, depth); }
        }
        /// <summary>
        /// Reads one tagged value: 0 is a string, 1 a fixed 8-byte value, 2 a nested table, 3 a
        /// boolean byte that must be 0 or 1; any other tag is unsupported.
        /// </summary>
        private static void Value(Reader r, int depth)
        {
            int kind = r.U8();
            if (kind == 0) { r.Text(); return; }
            if (kind == 1) { r.Skip(8); return; }
            if (kind == 2) { Table(r, depth + 1); return; }
            if (kind == 3) { if (r.U8() > 1) throw new Unsupported("物品 ModData 布尔值无效。"); return; }
            throw new Unsupported("不支持的物品 ModData 类型：" + kind);
        }
        /// <summary>
        /// Skips an appearance block. It holds a flags byte limited to the low five bits, three
        /// strings, optional fixed-size fields and a string selected by the flags, then six blobs
        /// each prefixed by a one-byte length.
        /// </summary>
        private static void Visual(Reader r)
        {
            int flags = r.U8(); if ((flags & ~31) != 0) throw new Unsupported("不支持的物品外观标志。");
            for (int i = 0; i < 3; i++) r.Text();
            if ((flags & 1) != 0) r.Skip(3);
            if ((flags & 2) != 0) r.Skip(1);
            if ((flags & 4) != 0) r.Skip(1);
            if ((flags & 8) != 0) r.Skip(4);
            if ((flags & 16) != 0) r.Text();
            for (int i = 0; i < 6; i++) r.Skip(r.U8());
        }
        /// <summary>
        /// Parses the prefix from Offset + 11 up to End, only to learn its length, its extended
        /// flags, any embedded byte-data length and where extra item IDs sit. Errors are stored in
        /// frame.Error rather than thrown, leaving PrefixEnd at 0.
        /// </summary>
        private static void Prefix(byte[] b, Frame frame)
        {
            try
            {
                var r = new Reader(b, frame.Offset + 11, frame.End);
                int flags = r.U8(); if ((flags & 0x80) != 0) throw new Unsupported("不支持的物品前缀标志。");
                if ((flags & 1) != 0) r.Skip(4);
                if ((flags & 4) != 0) r.Skip(1); if ((flags & 8) != 0) Visual(r);
                if ((flags & 16) != 0) r.Skip(4); if ((flags & 32) != 0) r.Skip(4);
                if ((flags & 64) != 0)
                {
                    int extended = r.I32(); frame.ExtendedFlags = extended;
                    // Extended bit 1 is a table, bit 4 two bytes, and bit 8 a string.
                    if ((extended & 1) != 0) Table(r, 0); if ((extended & 4) != 0) r.Skip(2); if ((extended & 8) != 0) r.Text();
                    // Bit 16 is a length-prefixed byte blob; its length is kept so Census can
                    // refuse such items.
                    if ((extended & 16) != 0) { frame.ByteDataLength = r.Count(32 * 1024 * 1024); r.Skip(frame.ByteDataLength); }
                    // Bit 32 lists two-byte item IDs; only their positions are stored, so Census
                    // can check them and remap them in place.
                    if ((extended & 32) != 0) { int count = r.Count(); if (count > (r.End - r.Position) / 2) throw new Unsupported("物品额外引用数量无效。"); for (int i = 0; i < count; i++) { frame.Extra.Add(r.Position); r.Skip(2); } }
                }
                frame.PrefixEnd = r.Position;
            }
            catch (InvalidDataException ex) { frame.Error = "已识别的物品前缀无法完整解析：" + ex.Message; }
            catch (Unsupported ex) { frame.Error = ex.Message; }
        }
        /// <summary>
        /// True when child lies wholly inside parent's successfully parsed prefix, starting at
        /// least 7 bytes in, so it is prefix data that merely looks like a frame. For example, a
        /// parent at 100 with PrefixEnd 160 hides a candidate spanning 120..150.
        /// </summary>
        private static bool Opaque(Frame child, Frame parent)
        {
            return child.Offset > parent.Offset && parent.PrefixEnd > 0 && child.Offset >= parent.Offset + 7 && child.End <= parent.PrefixEnd;
        }
        /// <summary>
        /// Throws on a corrupt header or CRC; otherwise returns either a rewritten copy or a result
        /// with null Bytes and a reason. As checked here, byte 0 must be 0, bytes 1..4 hold the
        /// version, 5..8 the total length, 9..12 zero, and 13..16 the CRC of all later bytes.
        /// </summary>
        public static SafehouseTransferChunk TransformChunk(byte[] raw, SafehouseTransferPlan plan)
        {
            if (raw == null || plan == null) throw new ArgumentNullException();
            if (raw.Length < 17 || Int(raw, 5) != raw.Length) throw new InvalidDataException("地图区块头部或内部长度无效。");
            uint checksum = Crc(raw, 17);
            if (Int(raw, 9) != 0 || Int(raw, 13) != unchecked((int)checksum)) throw new InvalidDataException("地图区块 CRC 校验失败。");
            var result = new SafehouseTransferChunk { WorldVersion = Int(raw, 1) };
            if (!plan.Supported) return Reject(result, plan.UnsupportedReason);
            if (result.WorldVersion != 249) return Reject(result, "当前仅支持 B42 world249 区块，来源版本为 " + result.WorldVersion + "。");
            if (raw[0] != 0) return Reject(result, "当前不支持调试格式地图区块。");
            if (raw.Length > 32 * 1024 * 1024) return Reject(result, "地图区块超过当前转换大小限制。");
            // An identity plan changes no byte, so if Census cannot prove the item layout, the
            // chunk is still copied unchanged, only without item counts.
            bool identity = plan.ChangedMappings == 0 && plan.MissingTypes.Length == 0 && plan.Missing.Count == 0 && !string.IsNullOrEmpty(plan.Source.Hash) && plan.Source.Hash == plan.Target.Hash;
            SafehouseTransferChunk found = Census(raw, plan, result);
            if (identity && found.Bytes == null) return new SafehouseTransferChunk { Bytes = (byte[])raw.Clone(), WorldVersion = result.WorldVersion, ItemCountKnown = false, CountUnknownReason = "区块已原样保留，物品数量未统计：" + found.UnsupportedReason };
            return found;
        }
        /// <summary>
        /// Clears Bytes and records the reason; counters already added to the result are left as
        /// they are.
        /// </summary>
        private static SafehouseTransferChunk Reject(SafehouseTransferChunk result, string reason) { result.Bytes = null; result.UnsupportedReason = reason; return result; }
        /// <summary>
        /// Collects candidate frames, proves that each is accounted for and consistent, and only
        /// then patches IDs into a copy. Every failed check rejects the whole chunk, so a partly
        /// rewritten chunk is never returned.
        /// </summary>
        private static SafehouseTransferChunk Census(byte[] raw, SafehouseTransferPlan plan, SafehouseTransferChunk result)
        {
            List<ListFrame> lists = Canonical(Lists(raw));
            var all = new Dictionary<int, Frame>();
            bool conflict = false;
            // Frames from complete lists come before loose frames. When two candidates share an
            // offset the first is kept, and a differing end or quantity marks the chunk ambiguous.
            foreach (Frame found in lists.Where(l => l.Complete).SelectMany(l => l.Frames).Concat(WorldItems(raw)))
            {
                Frame previous;
                if (all.TryGetValue(found.Offset, out previous)) { if (previous.End != found.End || previous.Quantity != found.Quantity) conflict = true; }
                else all.Add(found.Offset, found);
            }
            // Candidates that already carry an error are not parsed; that error is reported if
            // they survive filtering.
            foreach (Frame candidate in all.Values) if (candidate.Error == null) Prefix(raw, candidate);
            // Candidates inside another candidate's parsed prefix are dropped, and the rest are
            // ordered by offset.
            var frames = all.Values.Where(child => !all.Values.Any(parent => Opaque(child, parent))).OrderBy(f => f.Offset).ToList();
            if (conflict) return Reject(result, "物品帧数量存在歧义，已拒绝转换。");
            // An incomplete list is tolerated only when it starts inside some frame's parsed
            // prefix, where it is just prefix bytes.
            foreach (ListFrame broken in lists.Where(l => !l.Complete))
                if (!all.Values.Any(parent => parent.PrefixEnd > 0 && broken.Start >= parent.Offset + 7 && broken.Start < parent.PrefixEnd))
                    return Reject(result, "识别到不完整的容器物品列表，已拒绝整个区块。");
            if (frames.Count == 0) return Reject(result, "无法证明区块中的物品引用已完整解析，当前不能跨字典转换。");
            foreach (Frame f in frames)
            {
                if (f.Error != null) return Reject(result, f.Error);
                short source = Short(raw, f.Offset + 4);
                if (!plan.Source.Items.ContainsKey(source)) return Reject(result, "已识别物品的源注册 ID 不在来源字典中：" + source);
                // Every other kept frame that strictly contains this frame's start must also
                // contain its end and have its prefix end at or before it. The shortest such frame
                // becomes the parent; for example, frames 100..400 and 150..300 around 200..250
                // give parent 150..300.
                foreach (Frame parent in frames)
                    if (!ReferenceEquals(parent, f) && parent.Offset < f.Offset && f.Offset < parent.End)
                    {
                        if (f.End > parent.End) return Reject(result, "物品帧发生部分重叠，不能安全转换。");
                        if (f.Offset < parent.PrefixEnd) return Reject(result, "物品帧与已解析前缀边界冲突。");
                        if (f.Parent == null || parent.End - parent.Offset < f.Parent.End - f.Parent.Offset) f.Parent = parent;
                    }
            }
            foreach (Frame f in frames)
            {
                // Frames with embedded byte data, extended flag bits above 64, or bytes left after
                // the parsed prefix are refused.
                if (f.ByteDataLength > 0) return Reject(result, "物品包含内嵌对象数据（例如尸体及其物品），当前不能安全跨字典转换。");
                if ((f.ExtendedFlags & ~127) != 0) return Reject(result, "物品包含尚未完整解析的附加字段，当前不能安全跨字典转换。");
                if (f.PrefixEnd != f.End) return Reject(result, "物品包含尚未完整解析的子类或嵌套数据（例如武器配件或容器），当前不能安全跨字典转换。");
            }
            // Every offset that passes Basic must be the start of a kept frame; any other
            // frame-shaped bytes reject the chunk.
            for (int offset = 17; offset <= raw.Length - 12; offset++)
            {
                int unused;
                if (Basic(raw, offset, out unused) && !frames.Any(frame => frame.Offset == offset))
                    return Reject(result, "发现尚未识别所属物体结构的物品帧（例如陷阱中的武器），当前不能安全跨字典转换。");
            }
            // A complete list that starts inside a frame must not run past that frame's end.
            foreach (ListFrame list in lists.Where(l => l.Complete))
                if (frames.Any(parent => list.Start > parent.Offset && list.Start < parent.End && list.End > parent.End))
                    return Reject(result, "嵌套容器列表超出所属物品边界。");
            foreach (Frame f in frames)
            {
                // A frame that has a parent is accepted only when the parent holds exactly one
                // unit.
                if (f.Parent != null) { result.NestedRecords++; if (f.Parent.Quantity != 1) return Reject(result, "带内容的堆叠容器数量结构暂未支持。"); }
                // A frame is marked removed when its own source ID or any ancestor's is missing in
                // the target.
                for (Frame p = f; p != null; p = p.Parent) if (plan.Missing.Contains(Short(raw, p.Offset + 4))) f.Removed = true;
                // Extra IDs must be known to the source dictionary and not missing, since there is
                // no rule for dropping them.
                foreach (int at in f.Extra)
                {
                    short id = Short(raw, at);
                    if (!plan.Source.Items.ContainsKey(id)) return Reject(result, "物品额外引用的源 ID 不在字典中：" + id);
                    if (plan.Missing.Contains(id)) return Reject(result, "物品额外引用包含目标缺失类型，暂不支持安全删除这类引用：" + plan.Source.Items[id].Type);
                }
            }
            var dropped = new HashSet<string>(StringComparer.Ordinal);
            // Patches a copy, so raw stays intact and every source ID below is still read from the
            // original bytes.
            byte[] output = (byte[])raw.Clone();
            foreach (Frame f in frames)
            {
                short source = Short(raw, f.Offset + 4), target = plan.Mapping[source];
                // Removed frames stay in place, and the ID written is their mapping. For a missing
                // type that is -1, bytes FF FF, which Plan keeps unused in the target. A child
                // removed only because of an ancestor keeps its own mapped ID but counts as
                // removed.
                output[f.Offset + 4] = (byte)(target >> 8); output[f.Offset + 5] = (byte)target;
                result.RecordCount++; result.ItemQuantity += f.Quantity;
                if (f.Removed) { result.ItemsRemoved += f.Quantity; dropped.Add(plan.Source.Items[source].Type); }
                else { result.ItemsTransferred += f.Quantity; if (source == target) result.ItemsUnchanged += f.Quantity; }
                // Extra IDs were checked against Missing above, so each maps to a real target ID.
                foreach (int at in f.Extra) { short extra = plan.Mapping[Short(raw, at)]; output[at] = (byte)(extra >> 8); output[at + 1] = (byte)extra; result.ExtraReferences++; }
            }
            // The new CRC covers the patched bytes from 17 onward and is stored big-endian at
            // 13..16, matching the check in TransformChunk.
            uint outputChecksum = Crc(output, 17);
            output[13] = (byte)(outputChecksum >> 24); output[14] = (byte)(outputChecksum >> 16); output[15] = (byte)(outputChecksum >> 8); output[16] = (byte)outputChecksum;
            result.DroppedTypes = dropped.OrderBy(t => t, StringComparer.Ordinal).ToArray(); result.Bytes = output; result.ItemCountKnown = true; return result;
        }
    }
}
