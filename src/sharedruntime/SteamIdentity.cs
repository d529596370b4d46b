/*
 * Reads the per-account Steam launch options for app 108600 from
 * userdata\<account>\config\localconfig.vdf and can splice a replacement value into the file's raw
 * bytes. The Steam identity is observed before and after the file read, either from registry and
 * process checks (Current) or from the native "identity" service cross-checked against them
 * (Probe, NativeCurrent). Any disagreement yields an UnknownIdentity snapshot instead of data.
 * Read finds the field with a small VDF parser that records character offsets, then turns them
 * into byte offsets so Replace can rewrite only that field's bytes and keep the rest of the file
 * byte for byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SYRONEX {
    /// <summary>
    /// Immutable result of one read: the byte array is copied on construction and again on every
    /// RawBytes access, so callers cannot alter the stored contents.
    /// </summary>
    internal sealed class SteamLaunchOptionsSnapshot {
        private readonly byte[] raw;
        internal string Root { get; private set; }
        internal uint Account { get; private set; }
        internal string ConfigPath { get; private set; }
        internal SteamLaunchOptionsState State { get; private set; }
        internal bool KnownIdentity { get { return Account != 0 && !string.IsNullOrEmpty(Root) && State != SteamLaunchOptionsState.UnknownIdentity; } }
        /// <summary>
        /// FieldStart stays -1 when the file parsed but has no LaunchOptions key, so a Ready
        /// snapshot may still lack a field.
        /// </summary>
        internal bool HasField { get { return State == SteamLaunchOptionsState.Ready && FieldStart >= 0; } }
        internal string LaunchOptions { get; private set; }
        internal int FieldStart { get; private set; }
        internal int FieldLength { get; private set; }
        internal Encoding Encoding { get; private set; }
        internal byte[] RawBytes { get { return raw == null ? null : (byte[])raw.Clone(); } }
        internal SteamLaunchOptionsSnapshot(string root, uint account, string path, SteamLaunchOptionsState state, byte[] bytes = null, Encoding encoding = null, int start = -1, int length = 0, string value = null) {
            Root = root; Account = account; ConfigPath = path; State = state;
            raw = bytes == null ? null : (byte[])bytes.Clone();
            Encoding = encoding; FieldStart = start; FieldLength = length; LaunchOptions = value;
        }
        internal string ScopedStamp {
            get {
                // Root is upper-cased so paths that differ only in case give the same stamp,
                // matching the case-insensitive path comparisons elsewhere. Only the field's bytes
                // are hashed, so edits elsewhere in the file leave the stamp unchanged.
                string head = string.Concat((Root ?? "").ToUpperInvariant(), "\n", Account, "\n", State, "\n", HasField ? "present" : "absent");
                byte[] field = HasField ? raw.Skip(FieldStart).Take(FieldLength).ToArray() : new byte[0];
                return DlssInstaller.Hash(Encoding.UTF8.GetBytes(head).Concat(field).ToArray());
            }
        }
        /// <summary>
        /// Ready and Unavailable pass; only the two failure states throw.
        /// </summary>
        internal void RequireReadable() {
            if (State == SteamLaunchOptionsState.UnknownIdentity) throw new Exception("未能核实当前 Steam 账号，未读取或修改账号启动配置。");
            if (State == SteamLaunchOptionsState.Invalid) throw new Exception("当前游戏 Steam 启动配置无法安全解析，请检查配置后重试。");
        }
    }
    internal sealed class SteamNativeEvidence {
        /// <summary>
        /// Lower-case public fields let JavaScriptSerializer map the service response onto them by
        /// name.
        /// </summary>
        public string root, exe, steamId; public int pid; public long birth; public uint appId;
        internal uint registryAccount, registryPid;
        /// <summary>
        /// Parses steamId as a 64-bit id: the top 8 bits, the next 4 bits and the next 20 bits must
        /// each equal 1, and the low 32 bits, returned as the account, must be nonzero; anything
        /// else throws, so Same and Validate can throw too.
        /// </summary>
        internal uint Account { get { ulong v; if (!ulong.TryParse(steamId, out v) || v >> 56 != 1 || (v >> 52 & 15) != 1 || (v >> 32 & 0xFFFFF) != 1 || (uint)v == 0) throw new InvalidOperationException("Steam account evidence invalid"); return (uint)v; } }
        internal void Validate() {
            // Registry values of 0 mean "not recorded" and skip their comparison; otherwise they
            // must agree with the account and pid. The exe must resolve exactly to root\steam.exe.
            if ((registryAccount != 0 && registryAccount != Account) || (registryPid != 0 && (int)registryPid != pid) || appId != 108600 || Account == 0 || pid <= 0 || birth <= 0
                || !Path.IsPathRooted(root) || !string.Equals(Path.GetFullPath(exe), Path.Combine(Path.GetFullPath(root), "steam.exe"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Steam client evidence invalid");
            LauncherMaintenance.NoReparse(root); LauncherMaintenance.NoReparse(exe);
        }
        /// <summary>
        /// Registry fields and steamId text are not compared directly; Account, derived from
        /// steamId, stands in for the id.
        /// </summary>
        internal bool Same(SteamNativeEvidence b) { return b != null && pid == b.pid && birth == b.birth && Account == b.Account && appId == b.appId && string.Equals(root, b.root, StringComparison.OrdinalIgnoreCase) && string.Equals(exe, b.exe, StringComparison.OrdinalIgnoreCase); }
        internal static SteamNativeEvidence Observe()
        {
            // Registry DWORDs come back as int and are reinterpreted as uint. steamId and appId
            // are left unset here and filled in by Probe.
            uint account = 0, regPid = 0; string reg;
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) {
                reg = key == null ? null : key.GetValue("SteamPath") as string;
                if (key != null) using (var active = key.OpenSubKey("ActiveProcess")) if (active != null) { object a = active.GetValue("ActiveUser"), p = active.GetValue("pid"); if (a is int) account = (uint)(int)a; if (p is int) regPid = (uint)(int)p; }
            }
            if (string.IsNullOrEmpty(reg) || !Path.IsPathRooted(reg)) throw new InvalidOperationException();
            reg = Path.GetFullPath(reg).TrimEnd('\\', '/'); LauncherMaintenance.NoReparse(reg);
            Process[] all = Process.GetProcessesByName("steam");
            try {
                // Zero or several "steam" processes both abort, since the matching process could
                // not be told apart.
                if (all.Length != 1) throw new InvalidOperationException();
                Process p = all[0]; string exe = p.MainModule.FileName;
                if (p.HasExited || !string.Equals(Path.GetFullPath(exe), Path.Combine(reg, "steam.exe"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException();
                // Birth time plus pid identifies one process instance, so a restarted client with
                // a reused pid still compares as different.
                SteamNativeEvidence e = new SteamNativeEvidence { root = reg, exe = exe, pid = p.Id, birth = Type.GetType("Mono.Runtime") != null ? KernelBirth(p.Id) : p.StartTime.ToUniversalTime().Ticks, registryAccount = account, registryPid = regPid };
                return e;
            } finally { foreach (Process p in all) p.Dispose(); }
        }
        // Mono 在每个进程里由开机时长推算 StartTime，不同进程得到的值相差约 1 毫秒；Linux 下读内核记录的启动时刻（/proc/stat 的 btime 加 /proc/<pid>/stat 第 22 项，单位 1/100 秒），各进程一致。
        internal static long KernelBirth(int pid) {
            string stat = File.ReadAllText("/proc/" + pid + "/stat");
            // Cutting after the last ')' skips the command name, which may hold spaces or
            // parentheses; the remainder begins at stat field 3, so index 19 is field 22, the
            // start time.
            long ticks = long.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[19], CultureInfo.InvariantCulture);
            long boot = long.Parse(File.ReadAllLines("/proc/stat").First(l => l.StartsWith("btime ", StringComparison.Ordinal)).Substring(6), CultureInfo.InvariantCulture);
            // Example: btime 1,000,000 and start time 250 give the Unix epoch plus 1,000,000 s,
            // plus 250 × 100,000 = 25,000,000 ticks (2.5 s).
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(boot).Ticks + ticks * (TimeSpan.TicksPerSecond / 100);
        }
        /// <summary>
        /// Brackets the service call with two local observations; steamId and appId are copied from
        /// the response into both so they can be validated, which also checks the registry account
        /// against the service's account.
        /// </summary>
        internal static SteamNativeEvidence Probe(Engine e) {
            SteamNativeEvidence a = Observe();
            var js = new JavaScriptSerializer();
            // The serialize/deserialize round trip converts whatever object the service returns
            // into evidence fields matched by name.
            SteamNativeEvidence response = js.Deserialize<SteamNativeEvidence>(js.Serialize(SteamLauncherServices.Execute(e, "identity", new Dictionary<string, object>())));
            response.Validate(); SteamNativeEvidence b = Observe();
            a.steamId = b.steamId = response.steamId; a.appId = b.appId = response.appId; a.Validate(); b.Validate();
            // Pid, birth, root and exe must agree across all three observations, or the probe
            // throws.
            if (!a.Same(response) || !b.Same(response)) throw new InvalidOperationException();
            return response;
        }
    }
    internal static class SteamLaunchOptions {
        /// <summary>
        /// 16 MiB cap on the file size, on the replacement's character count and on the rebuilt
        /// file.
        /// </summary>
        private const int Limit = 16 * 1024 * 1024;
        internal static BuddySteamIdentity NativeCurrent(Engine e)
        {
            // Any failure, including a changed identity, collapses into an UnknownIdentity result
            // with pid 0 and birth 0.
            try { return NativeCurrent(() => SteamNativeEvidence.Probe(e), Read); }
            catch { return new BuddySteamIdentity(new SteamLaunchOptionsSnapshot(null, 0, null, SteamLaunchOptionsState.UnknownIdentity), 0, 0, null); }
        }
        internal static BuddySteamIdentity NativeCurrent(Func<SteamNativeEvidence> probe, Func<string, uint, SteamLaunchOptionsSnapshot> read) {
            // The config is read only between two identity probes; if anything changed in between,
            // the read is thrown away.
            SteamNativeEvidence before = probe(); before.Validate(); SteamLaunchOptionsSnapshot snapshot = read(before.root, before.Account);
            SteamNativeEvidence after = probe(); after.Validate(); if (!before.Same(after)) throw new InvalidOperationException("Steam identity changed");
            return new BuddySteamIdentity(snapshot, before.pid, before.birth, before.exe) { Native = true };
        }
        internal static SteamLaunchOptionsSnapshot Unavailable() { return new SteamLaunchOptionsSnapshot(null, 0, null, SteamLaunchOptionsState.Unavailable); }
        internal static SteamLaunchOptionsSnapshot Current() {
            return Current(ClientIdentity, ProcessPath);
        }

        /// <summary>
        /// Unavailable is returned only when the Steam registry key is missing; every other failure
        /// gives UnknownIdentity, keeping the root once it is known.
        /// </summary>
        internal static SteamLaunchOptionsSnapshot Current(Func<Tuple<string, uint, uint?>> discover, Func<uint, string> processPath)
        {
            string rootCandidate = null;
            try {
                var first = discover();
                if (first == null) return Unavailable();
                rootCandidate = first.Item1;
                if (string.IsNullOrWhiteSpace(rootCandidate) || !Path.IsPathRooted(rootCandidate))
                    return new SteamLaunchOptionsSnapshot(null, 0, null, SteamLaunchOptionsState.UnknownIdentity);
                rootCandidate = Path.GetFullPath(rootCandidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                LauncherMaintenance.NoReparse(rootCandidate);
                string exe = Path.Combine(rootCandidate, "steam.exe");
                LauncherMaintenance.NoReparse(exe);
                // A zero account or a missing pid means no signed-in client is running.
                if (!File.Exists(exe) || first.Item2 == 0 || first.Item3 == null || first.Item3.Value == 0)
                    return new SteamLaunchOptionsSnapshot(rootCandidate, 0, null, SteamLaunchOptionsState.UnknownIdentity);
                uint pid = first.Item3.Value;
                if (!string.Equals(Path.GetFullPath(processPath(pid)), exe, StringComparison.OrdinalIgnoreCase))
                    return new SteamLaunchOptionsSnapshot(rootCandidate, 0, null, SteamLaunchOptionsState.UnknownIdentity);
                // Read may return Invalid; that result is still handed back when the identity
                // stays stable.
                var snapshot = Read(rootCandidate, first.Item2);
                var second = discover();
                // The second discovery must report the same account, pid and normalised root, so a
                // switch of user or client during the read is detected.
                if (second == null || second.Item2 != first.Item2 || second.Item3 != pid || !string.Equals(Path.GetFullPath(second.Item1).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), rootCandidate, StringComparison.OrdinalIgnoreCase))
                    return new SteamLaunchOptionsSnapshot(rootCandidate, 0, null, SteamLaunchOptionsState.UnknownIdentity);
                if (!string.Equals(Path.GetFullPath(processPath(pid)), exe, StringComparison.OrdinalIgnoreCase))
                    return new SteamLaunchOptionsSnapshot(rootCandidate, 0, null, SteamLaunchOptionsState.UnknownIdentity);
                return snapshot;
            } catch {
                return new SteamLaunchOptionsSnapshot(rootCandidate, 0, null, SteamLaunchOptionsState.UnknownIdentity);
            }
        }

        private static Tuple<string, uint, uint?> ClientIdentity()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) {
                if (key == null) return null;
                string root = key.GetValue("SteamPath") as string;
                using (var active = key.OpenSubKey("ActiveProcess")) {
                    object wire = active == null ? null : active.GetValue("pid");
                    // The pid is null when ActiveProcess or its pid value is absent, which Current
                    // treats as unknown identity.
                    return Tuple.Create(root, active == null ? 0u : Number(active.GetValue("ActiveUser")), wire == null ? (uint?)null : Number(wire));
                }
            }
        }

        private static string ProcessPath(uint pid) {
            // The checked cast throws for pids above int.MaxValue; Current catches that.
            using (var p = Process.GetProcessById(checked((int)pid))) return p.MainModule.FileName;
        }
        /// <summary>
        /// Values of any other type count as 0, which callers treat as absent.
        /// </summary>
        private static uint Number(object value) { return value is int ? unchecked((uint)(int)value) : value is uint ? (uint)value : 0u; }
        /// <summary>
        /// A zero account returns without touching disk; every later failure gives Invalid, keeping
        /// the path once it is computed.
        /// </summary>
        internal static SteamLaunchOptionsSnapshot Read(string root, uint account) {
            string path = null;
            if (account == 0) return new SteamLaunchOptionsSnapshot(root, 0, null, SteamLaunchOptionsState.UnknownIdentity);
            try {
                if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root)) throw new FormatException();
                root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                LauncherMaintenance.NoReparse(root);
                path = Path.Combine(root, "userdata", account.ToString(CultureInfo.InvariantCulture), "config", "localconfig.vdf");
                LauncherMaintenance.NoReparse(path);
                if (!File.Exists(path)) throw new FormatException();
                byte[] raw;
                using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (s.Length > Limit) throw new FormatException();
                    raw = new byte[(int)s.Length]; int n = 0, r;
                    while (n < raw.Length && (r = s.Read(raw, n, raw.Length - n)) > 0) n += r;
                    if (n != raw.Length) throw new FormatException();
                }
                int bom; Encoding enc = Detect(raw, out bom);
                // The BOM bytes are skipped before decoding; the strict encoders from Detect throw
                // on malformed bytes, which ends as Invalid.
                string text = enc.GetString(raw, bom, raw.Length - bom);
                var parser = new Vdf(text);
                List<Node> nodes = parser.Parse();
                Node match = null;
                // Walks the key path one level at a time: duplicate keys at any level are rejected
                // as ambiguous, the root key is required, and a missing later key means "no field"
                // while the state stays Ready.
                foreach (string part in new[] { "UserLocalConfigStore", "Software", "Valve", "Steam", "apps", "108600", "LaunchOptions" }) {
                    Node[] hits = nodes.Where(n => string.Equals(n.Key, part, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (hits.Length > 1 || (part == "UserLocalConfigStore" && hits.Length == 0)) throw new FormatException();
                    if (hits.Length == 0) { match = null; break; }
                    match = hits[0];
                    if (part != "LaunchOptions") {
                        if (match.Children == null) throw new FormatException();
                        nodes = match.Children;
                    } else if (match.Children != null) throw new FormatException();
                }
                // Start and End are character indexes covering the value with its quotes. Byte
                // start is BOM length plus the encoded prefix, e.g. a UTF-8 BOM and a prefix of 10
                // ASCII characters plus "é" give 3 + 12 = 15.
                int start = match == null ? -1 : bom + enc.GetByteCount(text.Substring(0, match.Start));
                // The length covers the value exactly as written in the file, escapes and both
                // quotes included.
                int length = match == null ? 0 : enc.GetByteCount(text.Substring(match.Start, match.End - match.Start));
                return new SteamLaunchOptionsSnapshot(root, account, path, SteamLaunchOptionsState.Ready, raw, enc, start, length, match == null ? null : match.Value);
            } catch {
                return new SteamLaunchOptionsSnapshot(root, account, path, SteamLaunchOptionsState.Invalid);
            }
        }
        /// <summary>
        /// Returns new file bytes and writes nothing; the caller owns persisting them.
        /// </summary>
        internal static byte[] Replace(SteamLaunchOptionsSnapshot snapshot, string replacement) {
            if (snapshot == null || !snapshot.KnownIdentity || !snapshot.HasField || replacement == null) throw new InvalidOperationException("没有可安全替换的当前游戏启动字段。");
            if (replacement.Length > Limit || replacement.IndexOf('\0') >= 0) throw new FormatException("启动选项无效。");
            // Uses the same escapes the parser accepts, so the result reads back as the original
            // string: a"b becomes "a\"b".
            string escaped = "\"" + replacement.Replace("\\", @"\\").Replace("\"", "\\\"").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t") + "\"";
            byte[] raw = snapshot.RawBytes, encoded = snapshot.Encoding.GetBytes(escaped);
            // The check runs after encoding, since the byte size depends on the file's encoding.
            if (raw.Length - snapshot.FieldLength + encoded.Length > Limit) throw new FormatException("Steam 配置过大。");
            return raw.Take(snapshot.FieldStart).Concat(encoded).Concat(raw.Skip(snapshot.FieldStart + snapshot.FieldLength)).ToArray();
        }
        /// <summary>
        /// UTF-8 and both UTF-16 byte orders are recognised by BOM; files without a BOM are decoded
        /// as strict UTF-8.
        /// </summary>
        private static Encoding Detect(byte[] raw, out int bom) {
            bom = 0;
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF) { bom = 3; return new UTF8Encoding(false, true); }
            if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE) { bom = 2; return new UnicodeEncoding(false, false, true); }
            if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF) { bom = 2; return new UnicodeEncoding(true, false, true); }
            return new UTF8Encoding(false, true);
        }
        /// <summary>
        /// Children is null for string values and non-null for objects; Start and End are set only
        /// for string values.
        /// </summary>
        internal sealed class Node { internal string Key, Value; internal int Start, End; internal List<Node> Children; }
        internal sealed class Vdf {
            /// <summary>
            /// at is the cursor into text; count totals nodes across the whole parse for the size
            /// limit.
            /// </summary>
            private readonly string text; private int at, count;
            internal Vdf(string source) { text = source; }
            /// <summary>
            /// The top level is read as an object with no closing brace, and anything other than
            /// whitespace or comments after it is an error.
            /// </summary>
            internal List<Node> Parse() { var n = Object(0, false); Space(); if (at != text.Length) throw new FormatException(); return n; }
            private void Space() { while (at < text.Length) { if (char.IsWhiteSpace(text[at])) at++; else if (at + 1 < text.Length && text[at] == '/' && text[at + 1] == '/') { at += 2; while (at < text.Length && text[at] != '\n') at++; } else if (at + 1 < text.Length && text[at] == '/' && text[at + 1] == '*') { int e = text.IndexOf("*/", at + 2, StringComparison.Ordinal); if (e < 0) throw new FormatException(); at = e + 2; } else break; } }
            private List<Node> Object(int depth, bool closing) {
                // Caps nesting depth so hostile files cannot exhaust the stack.
                if (depth > 64) throw new FormatException();
                List<Node> result = new List<Node>();
                while (true) {
                    Space();
                    if (at == text.Length) { if (closing) throw new FormatException(); return result; }
                    // The closing flag tells nested objects, which need a '}', from the top level,
                    // which must end at end of text.
                    if (text[at] == '}') { if (!closing) throw new FormatException(); at++; return result; }
                    if (++count > 250000) throw new FormatException();
                    Node n = new Node { Key = Quoted() }; Space();
                    if (at < text.Length && text[at] == '{') { at++; n.Children = Object(depth + 1, true); }
                    else { n.Start = at; n.Value = Quoted(); n.End = at; }
                    result.Add(n);
                }
            }
            private string Quoted() {
                // Keys and values must both be quoted; bare tokens are rejected.
                Space(); if (at >= text.Length || text[at++] != '"') throw new FormatException();
                StringBuilder sb = new StringBuilder();
                while (at < text.Length) {
                    char c = text[at++];
                    if (c == '"') return sb.ToString();
                    // Control characters other than tab, CR and LF are rejected inside strings.
                    if (c < 0x20 && c != '\t' && c != '\r' && c != '\n') throw new FormatException();
                    if (c == '\\') {
                        if (at == text.Length) throw new FormatException(); c = text[at++];
                        // Only \", \\, \n, \r and \t are accepted, the same set Replace produces.
                        switch (c) { case '"': case '\\': break; case 'n': c = '\n'; break; case 'r': c = '\r'; break; case 't': c = '\t'; break; default: throw new FormatException(); }
                    }
                    sb.Append(c);
                }
                // Reaching end of text inside a string means an unterminated quote.
                throw new FormatException();
            }
        }
    }
}
