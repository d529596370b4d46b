/*
 * Lists the claimed areas recorded in a save's map_meta.bin, and re-checks one chosen area before
 * a transfer. List finds the save folder, reads the whole file once within size limits and hashes
 * it with SHA-256 to get a stamp. It then walks a big-endian layout with a bounds-checked Reader,
 * skipping per-cell data, and gathers each claim's bounds and text into a SafehouseCatalogResult
 * whose state says missing, unsupported, unreadable, none or detected. Resolve runs List again and
 * accepts a house only if the stamp still matches and the house id is found. WithSelectionLease
 * does the same while holding a read-only share, so other opens that ask for write access fail
 * until the caller disposes the handle.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Text;

namespace SYRONEX
{
    /// <summary>
    /// Display summary of one claim; bounds is the inclusive rectangle taken from x, y, width and
    /// height.
    /// </summary>
    internal sealed class SafehouseCatalogHouse
    {
        public string id;
        public string name;
        public string title;
        public string owner;
        public string location;
        public string[] members;
        public int x;
        public int y;
        public int width;
        public int height;
        public SafehouseTransferBounds bounds;
    }

    /// <summary>
    /// The defaults describe an unreadable result with manual fallback and no houses, so every
    /// failure path returns this state unless it overwrites state and message.
    /// </summary>
    internal sealed class SafehouseCatalogResult
    {
        public string sourceId;
        public bool detected;
        public bool readable;
        public int worldVersion;
        public string state = "unreadable";
        public string message = "";
        /// <summary>
        /// Lowercase hex SHA-256 of the whole file; it stays empty until the file has been read in
        /// full.
        /// </summary>
        public string stamp = "";
        public bool manualFallback = true;
        public SafehouseCatalogHouse[] houses = new SafehouseCatalogHouse[0];
    }

    internal static class SafehouseCatalog
    {
        private const int MaximumBytes = 64 * 1024 * 1024;
        private const int MaximumCells = 1000000;
        private const int MaximumClaims = 1024;
        private const int MaximumMembers = 1024;
        private const int MaximumText = 256 * 1024;
        /// <summary>
        /// The second constructor argument makes decoding throw on invalid bytes, and Reader.Text
        /// relies on that throw to reject bad text.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);

        private sealed class Unsupported : Exception
        {
            internal Unsupported() : base("不支持的安全屋元数据版本。") { }
        }

        /// <summary>
        /// Produces 64 lowercase hex characters with the dashes from BitConverter removed.
        /// </summary>
        private static string Hash(byte[] value)
        {
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(hash.ComputeHash(value)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Files smaller than 28 bytes or larger than 64 MiB are rejected. The loop is needed
        /// because one Read may return fewer bytes than asked. If the file grows or shrinks while
        /// it is read, the short total or the changed length raises IOException.
        /// </summary>
        private static byte[] Read(string path)
        {
            LauncherMaintenance.NoReparse(path);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length < 28 || stream.Length > MaximumBytes)
                {
                    throw new InvalidDataException("安全屋元数据大小无效或超过读取预算。");
                }
                var bytes = new byte[stream.Length];
                int total = 0;
                int current;
                while (total < bytes.Length && (current = stream.Read(bytes, total, bytes.Length - total)) > 0) total += current;
                if (total != bytes.Length || stream.Length != bytes.Length)
                {
                    throw new IOException("安全屋元数据在读取期间变化，请刷新。");
                }
                return bytes;
            }
        }

        /// <summary>
        /// The stream is opened before validation, so the bytes that Resolve hashes are the ones
        /// under the share lock. On success the caller owns the returned stream and must dispose it
        /// to release the lock. On any failure the stream is disposed and the exception is
        /// rethrown.
        /// </summary>
        public static IDisposable WithSelectionLease(Engine e, string sourceId, string stamp, string houseId)
        {
            if (e == null) throw new ArgumentNullException("e");
            string save = SaveProfiles.ResolveSave(e, sourceId);
            string path = Path.Combine(save, "map_meta.bin");
            LauncherMaintenance.NoReparse(path);
            // 获得安全屋选择前必须证明登记指纹与被选择房屋可在相同读取约束下复现。
            // 迁移完成前持有只读租约：正在运行的游戏与另一个启动器实例都不能改变选择所依据的登记。
            var lease = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                Resolve(e, sourceId, stamp, houseId);
                return lease;
            }
            catch
            {
                lease.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Throws IOException when List found nothing readable or no houses, when the stamp differs
        /// because the file changed since it was listed, or when no house has the given id. On a
        /// match it returns a new bounds object built from that house.
        /// </summary>
        public static SafehouseTransferBounds Resolve(Engine e, string sourceId, string stamp, string houseId)
        {
            var result = List(e, sourceId);
            if (!result.readable || !result.detected)
            {
                throw new IOException("此存档没有可核实的安全屋登记，请刷新或手动选择房屋范围。");
            }
            if (!string.Equals(stamp, result.stamp, StringComparison.Ordinal))
            {
                throw new IOException("安全屋登记已变化，请刷新并重新选择安全屋。");
            }
            foreach (var house in result.houses)
            {
                if (string.Equals(house.id, houseId, StringComparison.Ordinal))
                {
                    return new SafehouseTransferBounds
                    {
                        minX = house.bounds.minX,
                        minY = house.bounds.minY,
                        maxX = house.bounds.maxX,
                        maxY = house.bounds.maxY,
                    };
                }
            }
            throw new IOException("安全屋选择已失效，请刷新并重新选择安全屋。");
        }

        /// <summary>
        /// Expected I/O and format failures are caught and recorded in state and message. Only a
        /// null engine and exception types outside the filter below escape to the caller.
        /// </summary>
        public static SafehouseCatalogResult List(Engine e, string sourceId)
        {
            if (e == null) throw new ArgumentNullException("e");
            var output = new SafehouseCatalogResult { sourceId = sourceId };
            try
            {
                string save = SaveProfiles.ResolveSave(e, sourceId);
                string path = Path.Combine(save, "map_meta.bin");
                LauncherMaintenance.NoReparse(path);
                // A missing file is a normal outcome with manual fallback, not an error.
                if (!File.Exists(path))
                {
                    output.state = "missing";
                    output.message = "此存档没有安全屋登记文件，可手动选择房屋范围。";
                    return output;
                }
                // 此快照同时作为索引、指纹和读取源。不会遍历世界文件，也不会再按名称重新
                // 查找 map_meta.bin。
                var bytes = Read(path);
                // The stamp covers the raw bytes, skipped cell data included. Each house id is the
                // first 32 hex characters of SHA-256 over sourceId, stamp and index joined by
                // newlines, so changing any byte changes every id and voids earlier selections.
                output.stamp = Hash(bytes);
                var reader = new Reader(bytes);
                if (reader.Byte() != 77 || reader.Byte() != 69 || reader.Byte() != 84 || reader.Byte() != 65)
                {
                    throw new InvalidDataException("安全屋元数据头部无效。");
                }
                // Only versions 247 and 249 are read. Any other version goes to the Unsupported
                // catch, whose message shows the version that was read.
                output.worldVersion = reader.Int();
                if (output.worldVersion != 247 && output.worldVersion != 249)
                {
                    throw new Unsupported();
                }
                int minX = reader.Int();
                int minY = reader.Int();
                int maxX = reader.Int();
                int maxY = reader.Int();
                // Widths are computed in long so extreme bounds cannot wrap. For example, minX
                // int.MinValue and maxX int.MaxValue give 4294967296, which is rejected. The area
                // must not exceed 1,000,000 cells: 1000 by 1000 passes, 1001 by 1000 fails.
                long width = unchecked((long)maxX - minX + 1);
                long height = unchecked((long)maxY - minY + 1);
                if (width < 1 || height < 1 || width > MaximumCells || height > MaximumCells || width * height > MaximumCells)
                {
                    throw new InvalidDataException("安全屋元数据的地图单元范围无效或超过读取预算。");
                }
                // Each cell holds two counted runs of fixed-size records, 10 and 23 bytes each,
                // which are skipped. The checked multiply, at most 23,000,000, fits in an int, and
                // Skip's Need check stops any jump past the end.
                for (long cell = 0; cell < width * height; cell++)
                {
                    reader.Skip(checked(reader.Count(MaximumCells) * 10));
                    reader.Skip(checked(reader.Count(MaximumCells) * 23));
                }
                int count = reader.Count(MaximumClaims);
                var houses = new List<SafehouseCatalogHouse>();
                for (int index = 0; index < count; index++)
                {
                    int x = reader.Int();
                    int y = reader.Int();
                    int claimWidth = reader.Int();
                    int claimHeight = reader.Int();
                    // Computes the inclusive far edge, so x 10 with width 5 gives right 14. Using
                    // long means a claim whose last cell falls outside the int range is rejected
                    // instead of wrapping.
                    long right = unchecked((long)x + claimWidth - 1);
                    long bottom = unchecked((long)y + claimHeight - 1);
                    if (claimWidth < 1 || claimHeight < 1 || claimWidth > MaximumCells || claimHeight > MaximumCells ||
                        right > int.MaxValue || right < int.MinValue || bottom > int.MaxValue || bottom < int.MinValue)
                    {
                        throw new InvalidDataException("安全屋登记的房屋边界无效。");
                    }
                    string owner = reader.Text();
                    // Fixed gaps between fields are skipped without being read.
                    reader.Skip(4);
                    int members = reader.Count(MaximumMembers);
                    var list = new string[members];
                    for (int item = 0; item < members; item++) list[item] = reader.Text();
                    reader.Skip(8);
                    // A non-empty title becomes the display name. Otherwise the name uses the
                    // owner, or a 1-based label when there is no owner, so index 0 gets number 1.
                    string title = reader.Text();
                    reader.Skip(8);
                    string location = reader.Text();
                    // Extended entries are read only to move the position forward, and they still
                    // count against the text budgets.
                    int extended = reader.Count(MaximumClaims);
                    for (int item = 0; item < extended; item++) reader.Text();
                    // 只保留经过校验的摘要；房屋 ID 仅来自有读取门禁的声明索引，从不作为路径传入。
                    houses.Add(new SafehouseCatalogHouse
                    {
                        id = Hash(Utf8.GetBytes(sourceId + "\n" + output.stamp + "\n" + index)).Substring(0, 32),
                        name = title.Length > 0 ? title : (string.IsNullOrEmpty(owner) ? ("安全屋 " + (index + 1)) : (owner + " 的安全屋")),
                        title = title,
                        owner = owner,
                        location = location,
                        members = list,
                        x = x,
                        y = y,
                        width = claimWidth,
                        height = claimHeight,
                        bounds = new SafehouseTransferBounds { minX = x, minY = y, maxX = (int)right, maxY = (int)bottom },
                    });
                }
                // readable is set only after every claim has parsed. Zero claims leaves
                // manualFallback true and state none. Bytes after the last claim are not checked.
                output.houses = houses.ToArray();
                output.readable = true;
                output.detected = houses.Count > 0;
                output.manualFallback = !output.detected;
                output.state = output.detected ? "detected" : "none";
                output.message = output.detected
                    ? ("已从存档登记中找到 " + houses.Count + " 处安全屋，请选择要迁移的房屋。")
                    : "此存档没有安全屋登记。普通单人存档通常不会登记安全屋，可手动选择房屋范围。";
            }
            catch (Unsupported)
            {
                output.state = "unsupported";
                output.message = "暂不支持此存档的安全屋登记版本（" + output.worldVersion + "），可手动选择房屋范围。";
            }
            catch (Exception error)
            {
                // The listed types, and plain Exception itself, are recorded as unreadable.
                // Subclasses such as ArgumentNullException or ObjectDisposedException match
                // through their base types, and any other type is rethrown.
                if (!(error is IOException) && !(error is InvalidDataException) && !(error is UnauthorizedAccessException) &&
                    !(error is ArgumentException) && !(error is OverflowException) && !(error is System.Security.SecurityException) &&
                    !(error is InvalidOperationException) && error.GetType() != typeof(Exception))
                {
                    throw;
                }
                output.state = "unreadable";
                output.message = "无法安全读取此存档的安全屋登记，请确认存档已保存并退出游戏；也可手动选择房屋范围。";
            }
            return output;
        }

        /// <summary>
        /// A forward-only cursor over the snapshot; every read goes through Need, so position never
        /// passes the end of the array.
        /// </summary>
        private sealed class Reader
        {
            private readonly byte[] bytes;
            internal int position;
            /// <summary>
            /// Both counters add up across the whole file, capped at 16,384 text entries and
            /// 262,144 decoded characters.
            /// </summary>
            internal int textCharacters;
            internal int textCount;
            internal Reader(byte[] value) { bytes = value; }
            internal void Need(int count)
            {
                // The check is written as count against Length minus position, so position plus
                // count is never computed and cannot overflow.
                if (count < 0 || position < 0 || count > bytes.Length - position) throw new InvalidDataException("安全屋元数据已截断或长度越界。");
            }
            internal int Byte() { Need(1); return bytes[position++]; }
            /// <summary>
            /// Reads big-endian, so bytes 00 00 01 00 give 256; a first byte of 0x80 or more gives
            /// a negative value.
            /// </summary>
            internal int Int() { return (Byte() << 24) | (Byte() << 16) | (Byte() << 8) | Byte(); }
            internal void Skip(int count) { Need(count); position += count; }
            /// <summary>
            /// Because Int can come out negative, rejecting values below zero also turns away
            /// counts with the high bit set.
            /// </summary>
            internal int Count(int maximum)
            {
                int value = Int();
                if (value < 0 || value > maximum) throw new InvalidDataException("安全屋元数据条目数量无效或超过读取预算。");
                return value;
            }
            internal string Text()
            {
                if (++textCount > 16 * 1024) throw new InvalidDataException("安全屋姓名及文本条目超过显示预算。");
                // 长度按有符号 short 读取；负长度应予拒绝，而非转换为巨大的无符号跳跃。
                int length;
                // Bytes 00 05 give 5, and 80 00 give -32768; so the longest text is 32767 bytes.
                unchecked { length = (short)((Byte() << 8) | Byte()); }
                if (length < 0) throw new InvalidDataException("安全屋文本长度无效。");
                Need(length);
                string value;
                try { value = Utf8.GetString(bytes, position, length); }
                catch (System.Text.DecoderFallbackException error) { throw new InvalidDataException("安全屋文本不是有效 UTF-8。", error); }
                position += length;
                // The checked add is a guard before the total is compared with MaximumText.
                textCharacters = checked(textCharacters + value.Length);
                if (textCharacters > MaximumText) throw new InvalidDataException("安全屋文本超过显示预算。");
                return value;
            }
        }
    }
}
