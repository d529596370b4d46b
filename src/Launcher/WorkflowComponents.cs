/*
 * Asks a game server over UDP for its rules reply and pulls a description text out of it. Query
 * sends a request, answers one challenge by copying four bytes into the request and resending it,
 * and accepts either a single-packet reply or one rebuilt from numbered fragments. Each candidate
 * goes to Description, which reads NUL-terminated key/value pairs. Description returns a whole
 * description value or joins numbered parts. Failures give null plus a warning; only cancellation
 * propagates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SYRONEX {
internal static class ServerPublicRules {
    /// <summary>
    /// Any malformed input returns null, because every error is caught below.
    /// </summary>
    public static string Description(byte[] bytes) {
        try {
            if (bytes == null || bytes.Length < 7 || bytes.Length > 262144 ||
                !bytes.Take(5).SequenceEqual(new byte[] {255, 255, 255, 255, 69})) return null;
            // The pair count is little-endian, so bytes 3 and 1 give 3 + 256 = 259.
            int count = bytes[5] | (bytes[6] << 8);
            if (count > 2048) return null;
            int offset = 7;
            Dictionary<string, string> rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < count; i++) {
                string key = Read(bytes, ref offset), value = Read(bytes, ref offset);
                // Keys compare case-insensitively, and a repeated key rejects the whole reply.
                if (rules.ContainsKey(key)) return null;
                rules[key] = value;
            }
            // Bytes left over after the counted pairs also reject the reply.
            if (offset != bytes.Length) return null;
            // A whole description key wins over numbered parts.
            string whole; if (rules.TryGetValue("description", out whole) || rules.TryGetValue("PublicDescription", out whole)) return whole;
            SortedDictionary<int, string> parts = new SortedDictionary<int, string>();
            int total = 0;
            foreach (KeyValuePair<string, string> item in rules) {
                // Parts such as description:1/2 and description:2/2 are joined in index order.
                // Every part must name the same total, no index may repeat, and none may be
                // missing.
                Match m = Regex.Match(item.Key, "^description:(\\d+)/(\\d+)$", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                int index = int.Parse(m.Groups[1].Value), count2 = int.Parse(m.Groups[2].Value);
                if (count2 < 1 || count2 > 256 || index < 1 || index > count2 || (total != 0 && total != count2) || parts.ContainsKey(index)) return null;
                total = count2; parts[index] = item.Value;
            }
            if (total == 0 || parts.Count != total) return null;
            string transcoded = string.Concat(parts.Values);
            return transcoded.Length <= 65536 ? transcoded : null;
        } catch { return null; }
    }
    /// <summary>
    /// Reads up to a NUL and moves past it. A missing terminator, more than 65536 bytes or invalid
    /// UTF-8 throws, and Description catches it.
    /// </summary>
    private static string Read(byte[] b, ref int at) {
        int start = at; while (at < b.Length && b[at] != 0) at++;
        if (at >= b.Length || at - start > 65536) throw new Exception();
        string value = new UTF8Encoding(false, true).GetString(b, start, at - start); at++; return value;
    }

    public static string Query(System.Net.Sockets.UdpClient udp, CancellationToken token, out string warning) {
        warning = "";
        try {
            byte[] playerChallenge = new byte[] {255, 255, 255, 255, 86, 255, 255, 255, 255};
            udp.Send(playerChallenge, playerChallenge.Length);
            Stopwatch timer = Stopwatch.StartNew();
            bool challengeHandled = false;
            uint? fragmentKey = null;
            int fragmentCount = 0;
            Dictionary<int, byte[]> fragments = new Dictionary<int, byte[]>();
            // Total wait is 1400 ms, and each poll lasts 50 ms, so cancellation is checked often.
            while (timer.ElapsedMilliseconds < 1400) {
                token.ThrowIfCancellationRequested();
                if (!udp.Client.Poll(50000, System.Net.Sockets.SelectMode.SelectRead)) continue;
                System.Net.IPEndPoint from = null;
                byte[] packet = udp.Receive(ref from);
                if (packet.Length < 5) continue;
                // Only the first challenge is answered.
                if (packet.Length == 9 && packet.Take(5).SequenceEqual(new byte[] {255, 255, 255, 255, 65}) && !challengeHandled) {
                    challengeHandled = true;
                    Array.Copy(packet, 5, playerChallenge, 5, 4);
                    udp.Send(playerChallenge, playerChallenge.Length);
                } else if (packet.Take(4).All(x => x == 255)) {
                    string rule = Description(packet);
                    // A reply that does not parse is ignored, and the loop keeps waiting.
                    if (rule != null) return rule;
                } else if (packet.Length >= 12 && packet.Take(4).SequenceEqual(new byte[] {254, 255, 255, 255})) {
                    // A set high bit in the split id marks compressed data, so the method gives up
                    // with a warning.
                    uint key = BitConverter.ToUInt32(packet, 4);
                    if ((key & 0x80000000) != 0) { warning = "服务器介绍使用压缩包，当前不支持；人数仍可读取。"; return null; }
                    int total = packet[8], index = packet[9];
                    // Every fragment must share the same id and total; a conflicting repeat or
                    // more than 262144 bytes in all throws.
                    if (total < 1 || total > 64 || index >= total || (fragmentKey.HasValue && fragmentKey.Value != key) || (fragmentCount != 0 && fragmentCount != total)) throw new Exception();
                    fragmentKey = key; fragmentCount = total;
                    byte[] part = packet.Skip(12).ToArray();
                    if (fragments.ContainsKey(index) && !fragments[index].SequenceEqual(part)) throw new Exception();
                    fragments[index] = part;
                    if (fragments.Values.Sum(x => x.Length) > 262144) throw new Exception();
                    if (fragments.Count != total) continue;
                    byte[] assembled = Enumerable.Range(0, total).SelectMany(i => fragments[i]).ToArray();
                    // Drops a leading four-byte single-packet header when the rebuilt payload
                    // begins with eight 0xFF bytes.
                    if (assembled.Length >= 9 && assembled.Take(8).All(x => x == 255)) assembled = assembled.Skip(4).ToArray();
                    string rule = Description(assembled);
                    if (rule != null) return rule;
                    throw new Exception();
                }
            }
            // Reached only when time ran out without a usable description.
            warning = "人数查询成功，但介绍规则未返回或不完整。";
        } catch (OperationCanceledException) { throw; } catch { warning = "服务器介绍规则格式不支持或未完整返回。"; }
        return null;
    }

}
}
