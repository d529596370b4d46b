using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SYRONEX {
// 读取游戏确切版本（projectzomboid.jar / zombie/core/Core.class）；未知时返回 null。
// Core 的静态初始化含 new GameVersion(major, minor, suffix)，赋给 gameVersion。
internal static class GameVersionProbe {
    /// <summary>
    /// Class files larger than 1 MiB are treated as an unknown version and are never read into
    /// memory.
    /// </summary>
    const int MaxClass = 1024 * 1024;
    internal static Version Read(string gameRoot) {
        try {
            string root = Path.GetFullPath(gameRoot), jar = Path.Combine(root, "projectzomboid.jar"), loose = Path.Combine(root, "zombie", "core", "Core.class");
            LauncherMaintenance.NoReparse(jar);
            if (File.Exists(jar)) {
                using (ZipArchive archive = ZipFile.OpenRead(jar)) {
                    ZipArchiveEntry entry = archive.GetEntry("zombie/core/Core.class");
                    if (entry != null) {
                        // The zip header length is capped here, before the (int) cast on the next
                        // line, so the cast cannot overflow.
                        if (entry.Length > MaxClass) return null;
                        using (Stream stream = entry.Open()) return Parse(ReadAll(stream, (int)entry.Length));
                    }
                }
            }
            // The loose class is read only when the jar is absent or has no Core.class entry. A
            // jar that has the entry returns its own result, even when that result is null.
            LauncherMaintenance.NoReparse(loose);
            if (!File.Exists(loose) || new FileInfo(loose).Length > MaxClass) return null;
            return Parse(File.ReadAllBytes(loose));
        } catch { return null; }
    }
    static byte[] ReadAll(Stream stream, int length) {
        var bytes = new byte[length]; int used = 0, n;
        while (used < length && (n = stream.Read(bytes, used, length - used)) > 0) used += n;
        // The stream must give exactly the declared length with nothing after it. A short or
        // overlong stream throws, and Read turns that into null.
        if (used != length || stream.ReadByte() != -1) throw new InvalidDataException();
        return bytes;
    }
    static int U2(byte[] b, int i) { return (b[i] << 8) | b[i + 1]; }
    static Version Parse(byte[] b) {
        // The class must start with the 0xCAFEBABE magic. constant_pool_count is the big-endian u2
        // at offset 8, and the pool starts at offset 10.
        if (b.Length < 10 || b[0] != 0xCA || b[1] != 0xFE || b[2] != 0xBA || b[3] != 0xBE) return null;
        int count = U2(b, 8), at = 10;
        var tags = new byte[count]; var offsets = new int[count];
        // Pool index 0 is never used. Tags 5 and 6 (long and double) take two slots, which is why
        // that case also advances i. An unknown tag stops the parse. A read past the end throws,
        // and Read catches it as null.
        for (int i = 1; i < count; i++) {
            tags[i] = b[at]; offsets[i] = at + 1;
            switch (b[at]) {
                case 1: at += 3 + U2(b, at + 1); break;
                case 7: case 8: case 16: case 19: case 20: at += 3; break;
                case 15: at += 4; break;
                case 3: case 4: case 9: case 10: case 11: case 12: case 17: case 18: at += 5; break;
                case 5: case 6: at += 9; i++; break;
                default: return null;
            }
        }
        // Each lookup returns null on an out-of-range index or a wrong tag, so a malformed
        // reference fails the match instead of picking up unrelated bytes.
        Func<int, string> utf = i => i > 0 && i < count && tags[i] == 1 ? Encoding.UTF8.GetString(b, offsets[i] + 2, U2(b, offsets[i])) : null;
        Func<int, string> className = i => i > 0 && i < count && tags[i] == 7 ? utf(U2(b, offsets[i])) : null;
        // part selects a field of the NameAndType entry: 0 is its name index and 2 is its
        // descriptor index.
        Func<int, int, string> member = (i, part) => i > 0 && i < count && (tags[i] == 9 || tags[i] == 10) && tags[U2(b, offsets[i] + 2)] == 12 ? utf(U2(b, offsets[U2(b, offsets[i] + 2)] + part)) : null;
        // The descriptor must start with two ints, matching the major and minor values read from
        // the operands.
        Func<int, bool> gameVersionInit = i => i > 0 && i < count && tags[i] == 10 && className(U2(b, offsets[i])) == "zombie/core/GameVersion" && member(i, 0) == "<init>" && (member(i, 2) ?? "").StartsWith("(II", StringComparison.Ordinal);
        var found = new List<Tuple<Version, bool>>();
        // The bytes after the pool are scanned raw for new GameVersion followed by dup. Any byte
        // offset can match, so the constant-pool checks are what narrow out false hits.
        for (int p = at; p + 9 < b.Length; p++) {
            if (b[p] != 0xBB || className(U2(b, p + 1)) != "zombie/core/GameVersion" || b[p + 3] != 0x59) continue;
            int q = p + 4, major, minor;
            if (!Int(b, ref q, tags, offsets, out major) || !Int(b, ref q, tags, offsets, out minor)) continue;
            // invokespecial is searched for within 8 bytes after the two int loads. This leaves
            // room for the instructions that load the suffix argument.
            for (int r = q; r < q + 8 && r + 2 < b.Length; r++) {
                if (b[r] != 0xB7 || !gameVersionInit(U2(b, r + 1))) continue;
                // A putstatic into a field named gameVersion right after the constructor marks the
                // instance that is actually assigned.
                bool assigned = r + 5 < b.Length && b[r + 3] == 0xB3 && member(U2(b, r + 4), 0) == "gameVersion";
                if (major > 0 && minor >= 0) found.Add(Tuple.Create(new Version(major, minor), assigned));
                break;
            }
        }
        var named = found.FindAll(x => x.Item2);
        // One assigned match wins. With no assigned match, exactly one match overall is accepted.
        // Anything else is ambiguous and gives null. For example, two constructions with only one
        // assigned returns the assigned one.
        return named.Count == 1 ? named[0].Item1 : named.Count == 0 && found.Count == 1 ? found[0].Item1 : null;
    }
    // iconst_m1..iconst_5, bipush, sipush, ldc/ldc_w of an Integer constant.
    static bool Int(byte[] b, ref int q, byte[] tags, int[] offsets, out int value) {
        value = 0;
        // The three-byte lookahead covers the longest form read here (sipush or ldc_w).
        if (q + 2 >= b.Length) return false;
        byte op = b[q];
        // iconst_m1..iconst_5 are opcodes 0x02..0x08, so value = op - 3. For example, 0x05 gives
        // 2.
        if (op >= 0x02 && op <= 0x08) { value = op - 0x03; q += 1; return true; }
        // bipush is sign-extended, so 0xFF gives -1. sipush on the next line is sign-extended
        // through short in the same way.
        if (op == 0x10) { value = (sbyte)b[q + 1]; q += 2; return true; }
        if (op == 0x11) { value = (short)U2(b, q + 1); q += 3; return true; }
        int index = op == 0x12 ? b[q + 1] : op == 0x13 ? U2(b, q + 1) : -1;
        // Only an Integer constant (tag 3) is accepted. Its four bytes are read big-endian.
        if (index <= 0 || index >= tags.Length || tags[index] != 3) return false;
        int o = offsets[index];
        value = (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
        q += op == 0x12 ? 2 : 3;
        return true;
    }
}
}
