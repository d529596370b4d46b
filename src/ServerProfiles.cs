/*
 * Keeps server profiles in one JSON file, encrypting passwords with Windows ProtectedData for the
 * current user, and probes servers over UDP for live status. Every read validates the whole file
 * under the in-process lock. Edits go through Mutate, which holds a session-wide named mutex plus
 * that lock and requires the stamp (the SHA-256 of the file bytes) returned by List. Stale edits
 * are thereby rejected, and the file is replaced via a temporary file. Query resolves the host,
 * sends a fixed request with at most one challenge retry, parses the reply, and caches results per
 * profile for ten seconds, keyed by stamp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SYRONEX
{
    /// <summary>
    /// PublicTarget fills only Id, Host and Port; Target also fills the username, the decrypted
    /// passwords and the relay flag.
    /// </summary>
    public sealed class ServerLaunchTarget
    {
        public string Id;
        public string Host;
        public int Port;
        public string Username;
        public string UserPassword;
        public string ServerPassword;
        public bool UseSteamRelay;
    }

    public sealed class ServerProfiles
    {
        /// <summary>
        /// Guards file reads and the cache within this instance; cross-process exclusion comes from
        /// the named mutex.
        /// </summary>
        private readonly object gate = new object();
        private readonly string data;
        private readonly string file;
        /// <summary>
        /// The name hashes the upper-cased full path, so every instance pointing at the same file
        /// shares one mutex within the Windows session.
        /// </summary>
        private readonly string mutexName;
        private readonly Dictionary<string, Cache> cache = new Dictionary<string, Cache>();
        /// <summary>
        /// Static, so at most two queries run at once across all instances; extra callers are told
        /// the query is busy rather than waiting.
        /// </summary>
        private static readonly SemaphoreSlim queries = new SemaphoreSlim(2, 2);
        /// <summary>
        /// Sent as the first datagram; a challenge retry resends these bytes followed by the
        /// challenge payload.
        /// </summary>
        private static readonly byte[] request = new byte[] { 255, 255, 255, 255, 84, 83, 111, 117, 114, 99, 101, 32, 69, 110, 103, 105, 110, 101, 32, 81, 117, 101, 114, 121, 0 };
        /// <summary>
        /// Passed to both Protect and Unprotect; stored ciphers decrypt only with this same value
        /// and Windows user.
        /// </summary>
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("OrangeLauncher.ServerProfiles.v1");
        public ServerProfiles(string data)
        {
            if (string.IsNullOrWhiteSpace(data)) throw new Exception("服务器配置目录无效。");
            this.data = Path.GetFullPath(data);
            file = Path.Combine(this.data, "server-profiles.json");
            mutexName = "Local\\OrangeServerProfiles-" + Hash(Encoding.UTF8.GetBytes(file.ToUpperInvariant()));
        }
        private static string Hash(byte[] b) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// A missing file reads as an empty array. Files over 1 MiB are refused, matching the
        /// serializer limit and the write limit.
        /// </summary>
        private byte[] Bytes() { LauncherMaintenance.NoReparse(file); if (!File.Exists(file)) return new byte[0]; if (new FileInfo(file).Length > 1048576) throw new Exception("服务器配置超过大小限制。"); return File.ReadAllBytes(file); }
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 12 }; }
        /// <summary>
        /// An empty cipher means no password is stored; queryPort 0 means queries use the game
        /// port.
        /// </summary>
        public sealed class Record { public string id; public string name; public string host; public int port; public int queryPort; public string username; public string userCipher; public string serverCipher; public bool useSteamRelay; public string description; }
        public sealed class Store { public int version = 1; public List<Record> servers = new List<Record>(); }
        private sealed class Cache { public DateTime until; public object value; public string stamp; }
        /// <summary>
        /// Accepts only 32 hex digits in GUID "N" form and returns them lowercased, so an uppercase
        /// id still finds its record.
        /// </summary>
        private static string Id(string id) { Guid parsed; if (id == null || id.Length != 32 || !Guid.TryParseExact(id, "N", out parsed)) throw new Exception("服务器标识无效。"); return id.ToLowerInvariant(); }
        /// <summary>
        /// A missing optional key yields "". A missing required key, a non-string value, overlong
        /// text or any control character throws. No trimming happens here.
        /// </summary>
        private static string Text(Dictionary<string, object> p, string key, int limit, bool optional)
        {
            object v;
            if (!p.TryGetValue(key, out v))
            {
                if (optional) return "";
                throw new Exception("缺少服务器字段：" + key);
            }
            if (!(v is string)) throw new Exception("服务器字段类型无效：" + key);
            string s = (string)v;
            if (s.Length > limit || s.Any(char.IsControl)) throw new Exception("服务器字段长度或字符无效：" + key);
            return s;
        }
        /// <summary>
        /// The value must already be a boxed int; zero is allowed only when the flag is set, which
        /// is done for queryPort.
        /// </summary>
        private static int Number(Dictionary<string, object> p, string key, bool zero)
        {
            object v;
            if (!p.TryGetValue(key, out v) || !(v is int)) throw new Exception("端口必须是整数。");
            var n = (int)v;
            if (n < (zero ? 0 : 1) || n > 65535) throw new Exception("端口范围无效。");
            return n;
        }
        private static string Host(string s)
        {
            s = s.Trim();
            if (s.Length == 0 || s.Length > 253 || s.Contains("%")) throw new Exception("服务器地址无效。");
            IPAddress address;
            if (IPAddress.TryParse(s, out address)) return address.ToString();
            if (s.All(c => char.IsDigit(c) || c == '.')) throw new Exception("服务器地址无效。");
            string[] labels = s.Split(new[] { '.' });
            if (labels.Any(label => label.Length == 0 || label.Length > 63 || !Regex.IsMatch(label, "^[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?$"))) throw new Exception("请输入 IP 或域名。");
            return s.ToLowerInvariant();
        }
        private Store Read(byte[] bytes)
        {
            // Only an absent file counts as an empty store; an existing empty file fails parsing
            // and is reported as corrupt.
            if (bytes.Length == 0 && !File.Exists(file)) return new Store();
            try
            {
                string text = new UTF8Encoding(false, true).GetString(bytes);
                var root = Json().DeserializeObject(text) as Dictionary<string, object>;
                object version, servers;
                // The raw shape is checked first, with version exactly the int 1 and servers an
                // array, before the typed deserialisation.
                if (root == null || !root.TryGetValue("version", out version) || !(version is int) || (int)version != 1 || !root.TryGetValue("servers", out servers) || !(servers is object[])) throw new Exception();
                Store s = Json().Deserialize<Store>(text);
                if (s == null || s.version != 1 || s.servers == null || s.servers.Count > 200) throw new Exception();
                var ids = new HashSet<string>();
                foreach (var r in s.servers)
                {
                    // Ids must be unique and already lowercase-canonical, and hosts already
                    // normalised. Any failure here, including exceptions thrown by Id or Host,
                    // becomes the single generic corruption error below.
                    if (r == null || !ids.Add(Id(r.id)) || r.id != Id(r.id) || Host(r.host) != r.host || r.port < 1 || r.port > 65535 || r.queryPort < 0 || r.queryPort > 65535 || r.name == null || r.name.Length > 120 || r.username == null || r.username.Length > 128 || r.description == null || r.description.Length > 2000 || r.userCipher == null || r.serverCipher == null || r.userCipher.Length > 12000 || r.serverCipher.Length > 12000) throw new Exception();
                }
                return s;
            }
            catch { throw new Exception("服务器配置损坏或版本不支持；未修改文件。"); }
        }
        private static Record Find(Store s, string id) { id = Id(id); var r = s.servers.FirstOrDefault(x => x.id == id); if (r == null) throw new Exception("服务器配置不存在，请刷新。"); return r; }
        /// <summary>
        /// An empty string stays empty, meaning no password. Otherwise the UTF-8 bytes are
        /// encrypted and Base64-encoded, and the plain bytes are zeroed afterwards.
        /// </summary>
        private static string Protect(string s)
        {
            if (s == "") return "";
            byte[] raw = Encoding.UTF8.GetBytes(s);
            try { return Convert.ToBase64String(ProtectedData.Protect(raw, entropy, DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(raw, 0, raw.Length); }
        }
        /// <summary>
        /// Wrong user, bad Base64 and invalid UTF-8 all surface as the same message; the decrypted
        /// bytes are zeroed in every case.
        /// </summary>
        private static string Unprotect(string s) { if (s == "") return ""; byte[] raw = null; try { raw = ProtectedData.Unprotect(Convert.FromBase64String(s), entropy, DataProtectionScope.CurrentUser); return new UTF8Encoding(false, true).GetString(raw); } catch { throw new Exception("无法解密密码；请使用保存配置的 Windows 用户或重新输入密码。"); } finally { if (raw != null) Array.Clear(raw, 0, raw.Length); } }
        /// <summary>
        /// Exposes only whether each password exists, never the ciphers.
        /// </summary>
        private static object View(Record r) { return new { r.id, r.name, r.host, r.port, r.queryPort, r.username, hasUserPassword = r.userCipher.Length > 0, hasServerPassword = r.serverCipher.Length > 0, r.useSteamRelay, r.description }; }
        /// <summary>
        /// The stamp hashes the exact bytes parsed, so a client editing what it saw passes this
        /// stamp back to Upsert or Delete.
        /// </summary>
        public object List() { lock (gate) { byte[] bytes = Bytes(); return new { stamp = Hash(bytes), servers = Read(bytes).servers.Select(View).ToArray() }; } }
        /// <summary>
        /// Takes the mutex for up to 5 seconds, treating an abandoned mutex as acquired. Inside the
        /// lock it checks the stamp, applies the change, and writes a uniquely named temporary
        /// file. It re-reads the file and replaces it only if the bytes are unchanged.
        /// </summary>
        private object Mutate(string stamp, Action<Store> change)
        {
            using (var m = new Mutex(false, mutexName))
            {
                bool owned = false;
                try { owned = m.WaitOne(5000); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new Exception("服务器配置正被其他窗口修改。");
                try
                {
                    lock (gate)
                    {
                        byte[] before = Bytes();
                        if (stamp != Hash(before)) throw new Exception("服务器配置已改变，请刷新后重试。");
                        Store store = Read(before);
                        change(store);
                        LauncherMaintenance.NoReparse(data);
                        Directory.CreateDirectory(data);
                        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                            byte[] raw = Encoding.UTF8.GetBytes(Json().Serialize(store));
                            if (raw.Length > 1048576) throw new Exception("服务器配置超过大小限制。");
                            // CreateNew fails instead of overwriting if the temporary name already
                            // exists.
                            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                output.Write(raw, 0, raw.Length);
                                output.Flush(true);
                            }
                            // Catches writers that changed the file between the first read and now
                            // without taking the mutex.
                            if (!before.SequenceEqual(Bytes())) throw new Exception("服务器配置已改变，请刷新后重试。");
                            LauncherMaintenance.NoReparse(file);
                            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
                            // Cached results hold the old stamp and could never match again, so
                            // they are dropped.
                            cache.Clear();
                        }
                        finally { if (File.Exists(temp)) File.Delete(temp); }
                        // Returns the fresh stamp; re-entering gate is allowed because C# locks
                        // are reentrant.
                        return List();
                    }
                }
                finally { if (owned) m.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// All input is validated and passwords are encrypted before the mutex is taken. An empty
        /// id creates a record. An absent password key keeps the stored cipher, while an empty
        /// string clears it. The name is trimmed, but the username is not.
        /// </summary>
        public object Upsert(Dictionary<string, object> p)
        {
            if (p == null) throw new Exception("服务器配置无效。");
            string stamp = Text(p, "stamp", 64, false), id = Text(p, "id", 32, false), name = Text(p, "name", 120, false).Trim(), host = Host(Text(p, "host", 253, false)), username = Text(p, "username", 128, false), description = Text(p, "description", 2000, true);
            int port = Number(p, "port", false), queryPort = Number(p, "queryPort", true); object relay;
            if (name.Length == 0 || !p.TryGetValue("useSteamRelay", out relay) || !(relay is bool)) throw new Exception("服务器标题或中继选项无效。");
            string user = p.ContainsKey("userPassword") ? Protect(Text(p, "userPassword", 1024, false)) : null, server = p.ContainsKey("serverPassword") ? Protect(Text(p, "serverPassword", 1024, false)) : null;
            return Mutate(stamp, s =>
            {
                Record r;
                // New records get a fresh lowercase id and empty ciphers, and the list is capped
                // at 200.
                if (id == "") { if (s.servers.Count >= 200) throw new Exception("最多保存 200 个服务器。"); r = new Record { id = Guid.NewGuid().ToString("N"), userCipher = "", serverCipher = "" }; s.servers.Add(r); }
                else r = Find(s, id);
                r.name = name; r.host = host; r.port = port; r.queryPort = queryPort; r.username = username; r.useSteamRelay = (bool)relay; r.description = description;
                if (user != null) r.userCipher = user;
                if (server != null) r.serverCipher = server;
            });
        }
        public object Delete(string id, string stamp) { id = Id(id); return Mutate(stamp, s => s.servers.Remove(Find(s, id))); }
        /// <summary>
        /// Skips decryption, so it works even when the stored ciphers cannot be decrypted by this
        /// user.
        /// </summary>
        internal ServerLaunchTarget PublicTarget(string id)
        {
            lock (gate)
            {
                Record r = Find(Read(Bytes()), id);
                return new ServerLaunchTarget { Id = r.id, Host = r.host, Port = r.port };
            }
        }
        /// <summary>
        /// Decrypts both passwords and throws if either fails.
        /// </summary>
        public ServerLaunchTarget Target(string id) { lock (gate) { Record r = Find(Read(Bytes()), id); return new ServerLaunchTarget { Id = r.id, Host = r.host, Port = r.port, Username = r.username, UserPassword = Unprotect(r.userCipher), ServerPassword = Unprotect(r.serverCipher), UseSteamRelay = r.useSteamRelay }; } }
        /// <summary>
        /// Confirms the id exists and returns the stamp of the bytes it read.
        /// </summary>
        internal string TargetStamp(string id) { lock (gate) { byte[] bytes = Bytes(); Find(Read(bytes), id); return Hash(bytes); } }
        private static object Unknown(string id, string note, string error) { return new { id, status = "unknown", name = (string)null, players = (int?)null, maxPlayers = (int?)null, latencyMs = (int?)null, note, version = (string)null, checkedUtc = DateTime.UtcNow.ToString("o"), error }; }
        /// <summary>
        /// Replaces control characters with spaces, then truncates to max characters.
        /// </summary>
        private static string Clean(string s, int max) { return new string(s.Select(c => char.IsControl(c) ? ' ' : c).Take(max).ToArray()); }
        /// <summary>
        /// Requires the four 255 header bytes, the expected type byte and a plausible datagram
        /// size. Fields are then read in fixed order. The name and version are kept, and players
        /// must not exceed the maximum. If bytes remain, a flags byte decides which optional fields
        /// are skipped; unknown flag bits or leftover bytes mark the reply invalid. Any failure
        /// yields an unknown status.
        /// </summary>
        internal static object ParseInfo(byte[] bytes, string id, int latency, string note)
        {
            try
            {
                if (bytes == null || bytes.Length < 6 || bytes.Length > 65507 || bytes[0] != 255 || bytes[1] != 255 || bytes[2] != 255 || bytes[3] != 255 || bytes[4] != 0x49) throw new Exception();
                Packet p = new Packet(bytes); p.Byte(); string name = Clean(p.Str(), 256); p.Str(); p.Str(); p.Str(); p.Skip(2);
                int players = p.Byte(), max = p.Byte(); p.Byte(); p.Byte(); p.Byte(); p.Byte(); p.Byte();
                string version = Clean(p.Str(), 128);
                if (players > max) throw new Exception();
                if (p.More) { byte flags = p.Byte(); if ((flags & 0x80) != 0) p.Skip(2); if ((flags & 0x10) != 0) p.Skip(8); if ((flags & 0x40) != 0) { p.Skip(2); p.Str(); } if ((flags & 0x20) != 0) p.Str(); if ((flags & 0x01) != 0) p.Skip(8); if ((flags & 0x0e) != 0 || p.More) throw new Exception(); }
                return new { id, status = "online", name, players = (int?)players, maxPlayers = (int?)max, latencyMs = (int?)latency, note, version = (string)version, checkedUtc = DateTime.UtcNow.ToString("o"), error = (string)null };
            }
            catch { return Unknown(id, note, "查询响应无效或不支持该数据包格式。"); }
        }

        /// <summary>
        /// A forward-only cursor over a reply, starting just past the 5-byte header; each read
        /// throws on overrun.
        /// </summary>
        private sealed class Packet
        {
            private readonly byte[] b;
            private int i;
            public Packet(byte[] b) { this.b = b; i = 5; }
            public byte Byte() { if (i >= b.Length) throw new Exception(); return b[i++]; }
            public void Skip(int count) { if (i + count > b.Length) throw new Exception(); i += count; }
            /// <summary>
            /// Reads up to a NUL within 2048 bytes as strict UTF-8 and steps past the terminator. A
            /// missing terminator throws.
            /// </summary>
            public string Str() { int start = i; while (i < b.Length && b[i] != 0 && i - start <= 2048) i++; if (i >= b.Length || i - start > 2048) throw new Exception(); string s = new UTF8Encoding(false, true).GetString(b, start, i - start); i++; return s; }
            public bool More { get { return i < b.Length; } }
        }

        /// <summary>
        /// The profile and stamp are read under gate, and the cache is checked there, before any
        /// network use.
        /// </summary>
        public object Query(string id, CancellationToken token)
        {
            byte[] bytes; string stamp; Record r;
            lock (gate)
            {
                bytes = Bytes(); stamp = Hash(bytes); r = Find(Read(bytes), id);
                if (token.IsCancellationRequested) return Unknown(r.id, r.description, "查询已取消。");
                // A hit needs the same file stamp and an unexpired entry.
                Cache c; if (cache.TryGetValue(r.id, out c) && c.stamp == stamp && c.until > DateTime.UtcNow) return c.value;
            }
            bool gateOwned = false; object result;
            try
            {
                // Wait(0) never blocks. A cancelled token throws here and is reported as
                // cancelled, with the semaphore left unreleased because it was never taken.
                if (!queries.Wait(0, token)) return Unknown(r.id, r.description, "查询繁忙，请稍后重试。");
                gateOwned = true;
                var watch = Stopwatch.StartNew();
                IPAddress address;
                if (!IPAddress.TryParse(r.host, out address))
                {
                    // DNS runs on a task polled every 25 ms, so cancellation and the shared 2500
                    // ms budget apply. On timeout the lookup is simply left running.
                    Task<IPAddress[]> task = Task.Factory.StartNew(() => Dns.GetHostAddresses(r.host));
                    while (!task.IsCompleted && watch.ElapsedMilliseconds < 2500) { token.ThrowIfCancellationRequested(); Thread.Sleep(25); }
                    if (!task.IsCompleted) throw new TimeoutException();
                    address = task.Result.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork || a.AddressFamily == AddressFamily.InterNetworkV6);
                    if (address == null) throw new Exception();
                }
                using (var udp = new UdpClient(address.AddressFamily))
                {
                    // A queryPort of 0 sends the query to the game port.
                    udp.Connect(address, r.queryPort == 0 ? r.port : r.queryPort); udp.Send(request, request.Length);
                    byte[] final = null; bool signed = false;
                    while (true)
                    {
                        token.ThrowIfCancellationRequested(); if (watch.ElapsedMilliseconds >= 2500) throw new TimeoutException();
                        // Polls in 100 ms slices so the deadline and cancellation are checked
                        // between waits.
                        if (udp.Client.Poll(100000, SelectMode.SelectRead))
                        {
                            IPEndPoint remote = null; byte[] reply = udp.Receive(ref remote);
                            // Only a 9-byte reply with the header and type byte 65 is treated as a
                            // challenge, and only once. Its last four bytes are appended to the
                            // request, making a 29-byte retry. Any other reply, or a second
                            // challenge, is parsed as final.
                            if (reply.Length != 9 || reply[0] != 255 || reply[1] != 255 || reply[2] != 255 || reply[3] != 255 || reply[4] != 65 || signed) { final = reply; break; }
                            signed = true;
                            byte[] challenged = request.Concat(reply.Skip(5)).ToArray(); udp.Send(challenged, challenged.Length);
                        }
                    }
                    result = ParseInfo(final, r.id, (int)watch.ElapsedMilliseconds, r.description);
                    // Round-trips through JSON to turn the anonymous result into a dictionary that
                    // can take extra fields.
                    var player = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(result));
                    if (Convert.ToString(player["status"]) == "online")
                    {
                        // Reuses the connected socket. A null rule falls back to the stored
                        // description and is marked as coming from the note.
                        string warning; string rule = ServerPublicRules.Query(udp, token, out warning);
                        player["description"] = rule ?? r.description;
                        player["descriptionSource"] = rule == null ? "note" : "server";
                        player["descriptionWarning"] = warning;
                        result = player;
                    }
                }
            }
            catch (OperationCanceledException) { result = Unknown(r.id, r.description, "查询已取消。"); }
            catch { result = Unknown(r.id, r.description, "公开查询无响应或失败；服务器状态未知。"); }
            finally { if (gateOwned) queries.Release(); }
            // The stamp read at the start is stored with the entry, and unknown results are cached
            // too. Nothing is cached after cancellation.
            if (!token.IsCancellationRequested) lock (gate) cache[r.id] = new Cache { until = DateTime.UtcNow.AddSeconds(10), value = result, stamp = stamp };
            return result;
        }
    }
}
