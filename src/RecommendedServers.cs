/*
 * Downloads, validates and caches a list of recommended servers, and runs short public queries
 * against one listed server. Read holds the shared lock and loads the on-disk snapshot once. It
 * then either returns a copy of the in-memory snapshot while it is under five minutes old, or
 * downloads and parses a new one and saves it to disk; if that fails it falls back to the last
 * snapshot with a warning. Query finds a row by id in that same snapshot and queries the server
 * over UDP outside the lock, with at most four queries in flight. It then checks that the row is
 * unchanged before caching the result for ten seconds. The remaining types are plain data holders
 * for save backup and save edit results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Windows.Forms;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms.Layout;
using Velopack;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Management;
using System.Xml.XPath;

namespace SYRONEX
{
    /// <summary>
    /// Bounded read and TLS-only refresh of the recommended server list snapshot,
    /// with short-lived cached public queries of each listed server.
    /// </summary>
    public sealed class RecommendedServers
    {
        /// <summary>
        /// Upper bound shared by the response body, the parsed text, the JSON serializer and the
        /// cache file, so every path into Parse is limited to one mebibyte.
        /// </summary>
        private const int MaxBytes = 1024 * 1024;
        private static readonly Uri endpoint = new Uri(RemoteAddress.Map("https://recommendations.example/api/recommended-servers"));
        /// <summary>
        /// Query tries a slot without waiting, so a fifth query running alongside four others gets
        /// an immediate "busy" unknown result instead of queuing.
        /// </summary>
        private static readonly SemaphoreSlim querySlots = new SemaphoreSlim(4, 4);
        /// <summary>
        /// Fixed request datagram sent first to the query port; the challenge path appends the
        /// server's four challenge bytes to this same array.
        /// </summary>
        private static readonly byte[] queryRequest = new byte[]
        {
            255, 255, 255, 255, 84, 83, 111, 117, 114, 99, 101, 32, 69, 110,
            103, 105, 110, 101, 32, 81, 117, 101, 114, 121, 0
        };
        /// <summary>
        /// Guards last, freshUntil and liveCache; network work in Query happens outside it, but the
        /// Read download runs inside it.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Keyed by server id; an entry is valid only while its stamp equals the current JSON of
        /// that row and its expiry has not passed.
        /// </summary>
        private readonly Dictionary<string, LiveCache> liveCache =
            new Dictionary<string, LiveCache>(StringComparer.Ordinal);
        private readonly string directory;
        private readonly string file;
        private readonly Func<Uri, CancellationToken, string> reader;
        private RecommendedServerSnapshot last;
        /// <summary>
        /// Starts at MinValue, so the first Read after construction always attempts a download even
        /// when LoadCache found a disk snapshot.
        /// </summary>
        private DateTime freshUntil = DateTime.MinValue;

        public RecommendedServers(string data, Func<Uri, CancellationToken, string> reader = null)
        {
            if (string.IsNullOrWhiteSpace(data)) throw new ArgumentException("推荐列表缓存目录无效。");
            directory = Path.GetFullPath(data);
            file = Path.Combine(directory, "recommended-servers.json");
            // A supplied reader replaces the HTTP download entirely, so Parse and the cache logic
            // can run against any text source.
            this.reader = reader ?? Download;
        }

        /// <summary>
        /// Performs a single GET with 5-second timeouts and no redirects or cookies, and returns
        /// the body decoded as strict UTF-8. An invalid byte sequence throws instead of being
        /// replaced.
        /// </summary>
        private static string Download(Uri uri, CancellationToken token)
        {
            var web = (HttpWebRequest)WebRequest.Create(uri);
            web.Method = "GET"; web.AllowAutoRedirect = false;
            web.Timeout = 5000; web.ReadWriteTimeout = 5000;
            web.Accept = "application/json";
            web.UserAgent = "OrangeLauncher/RecommendedServers";
            web.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            web.CookieContainer = null;
            // Cancelling the token aborts the request; the resulting WebException is turned into
            // OperationCanceledException by the catch below.
            using (token.Register(web.Abort))
            {
                try
                {
                    using (var response = (HttpWebResponse)web.GetResponse())
                    {
                        // Any status other than 200 is rejected, including a 3xx left unfollowed.
                        // ContentLength is -1 when the server sends no length, so that case passes
                        // here and the loop below enforces the limit.
                        if (response.StatusCode != HttpStatusCode.OK
                            || response.ContentLength > MaxBytes)
                            throw new IOException("推荐响应无效。");
                        using (var source = response.GetResponseStream())
                        using (var output = new MemoryStream())
                        {
                            var buffer = new byte[8192]; int count;
                            while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                // Checked before writing, so with a body of 1,048,577 bytes the
                                // final chunk trips the limit and nothing past MaxBytes is
                                // buffered.
                                if (output.Length + count > MaxBytes) throw new IOException("推荐响应超过大小限制。");
                                output.Write(buffer, 0, count);
                            }
                            token.ThrowIfCancellationRequested();
                            return new UTF8Encoding(false, true).GetString(output.ToArray());
                        }
                    }
                }
                catch (WebException) { token.ThrowIfCancellationRequested(); throw; }
            }
        }

        private static JavaScriptSerializer Json()
        {
            // RecursionLimit 16 bounds nesting in untrusted JSON; a fresh serializer is built for
            // each use.
            return new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 16 };
        }

        /// <summary>
        /// Missing keys and a null dictionary both surface as FormatException, which Parse treats
        /// as a bad row or a bad document.
        /// </summary>
        private static object Required(Dictionary<string, object> value, string key)
        {
            object item;
            if (value == null || !value.TryGetValue(key, out item)) throw new FormatException();
            return item;
        }

        /// <summary>
        /// Requires a string no longer than maximum. When required, it must also not be blank.
        /// Control characters are rejected, except newline, carriage return and tab in multiline
        /// fields.
        /// </summary>
        private static string Text(Dictionary<string, object> value, string key, int maximum,
            bool required = false, bool multiline = false)
        {
            var item = Required(value, key) as string;
            if (item == null || item.Length > maximum
                || (required && string.IsNullOrWhiteSpace(item))
                || item.Any(c => char.IsControl(c)
                    && !(multiline && (c == '\n' || c == '\r' || c == '\t'))))
                throw new FormatException();
            return item;
        }

        private static int Number(Dictionary<string, object> value, string key, int minimum, int maximum)
        {
            var item = Required(value, key);
            // JavaScriptSerializer yields int only for integers that fit; decimals, larger numbers
            // and strings fail here.
            if (!(item is int) || (int)item < minimum || (int)item > maximum) throw new FormatException();
            return (int)item;
        }

        private static bool Boolean(Dictionary<string, object> value, string key)
        {
            var item = Required(value, key);
            if (!(item is bool)) throw new FormatException();
            return (bool)item;
        }

        private static string Host(string host)
        {
            // A percent sign is refused so no IPv6 scope suffix or escaped text reaches the
            // resolver.
            if (host.Length == 0 || host.Length > 253 || host.Contains("%")) throw new FormatException();
            IPAddress address;
            if (IPAddress.TryParse(host, out address)) return address.ToString();
            if (host.All(c => char.IsDigit(c) || c == '.')) throw new FormatException();
            var labels = host.Split('.');
            if (labels.Any(part => part.Length == 0 || part.Length > 63
                    || !Regex.IsMatch(part, "^[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?$")))
                throw new FormatException();
            return host.ToLowerInvariant();
        }

        /// <summary>
        /// Builds one server row. Any invalid field throws FormatException, so the whole row is
        /// dropped instead of being partly filled.
        /// </summary>
        private static RecommendedServer Record(Dictionary<string, object> value)
        {
            var id = Text(value, "id", 128, true);
            if (!Regex.IsMatch(id, "^[a-zA-Z0-9_-]+$")) throw new FormatException();
            var cover = Text(value, "cover", 2048);
            Uri coverUri;
            // An empty cover is allowed; otherwise it must be an absolute https URL with a host
            // and no user info.
            if (cover.Length > 0 && (!Uri.TryCreate(cover, UriKind.Absolute, out coverUri)
                    || coverUri.Scheme != "https" || coverUri.Host.Length == 0
                    || coverUri.UserInfo.Length > 0))
                throw new FormatException();
            var tags = Required(value, "tags") as object[];
            if (tags == null || tags.Length > 12 || tags.Any(tag => !(tag is string)
                    || ((string)tag).Length > 32 || string.IsNullOrWhiteSpace((string)tag)
                    || ((string)tag).Any(char.IsControl)))
                throw new FormatException();
            // extendedDescription and screenshots may be absent, defaulting to empty, but if
            // present they are validated like the required fields.
            var extended = value.ContainsKey("extendedDescription")
                ? Text(value, "extendedDescription", 8000, false, true) : "";
            var images = value.ContainsKey("screenshots")
                ? Required(value, "screenshots") as object[] : new object[0];
            if (images == null || images.Length > 8
                || images.Any(item => !(item is string) || ((string)item).Length > 2048
                    || !ModernHostPolicy.IsWorkshopImage((string)item)))
                throw new FormatException();
            // Duplicate tags and screenshots are removed; queryPort 0 is allowed and means "use
            // port" when Query runs.
            return new RecommendedServer
            {
                id = id, name = Text(value, "name", 120, true),
                host = Host(Text(value, "host", 253, true)),
                port = Number(value, "port", 1, 65535), queryPort = Number(value, "queryPort", 0, 65535),
                version = Text(value, "version", 80), description = Text(value, "description", 2000, false, true),
                cover = cover, extendedDescription = extended,
                screenshots = images.Cast<string>().Distinct().ToArray(),
                tags = tags.Cast<string>().Distinct().ToArray(), order = Number(value, "order", 0, 1000000),
                useSteamRelay = Boolean(value, "useSteamRelay")
            };
        }

        /// <summary>
        /// Validates the document header strictly and rows leniently. A row that throws
        /// FormatException, including a repeated id, is skipped and counted. Surviving rows are
        /// sorted by order and then by id.
        /// </summary>
        private static RecommendedServerSnapshot Parse(string content)
        {
            if (content == null || Encoding.UTF8.GetByteCount(content) > MaxBytes) throw new FormatException();
            var root = Json().DeserializeObject(content) as Dictionary<string, object>;
            if (Number(root, "schema", 1, 1) != 1) throw new FormatException();
            var revisionValue = Required(root, "revision");
            // Revision may arrive as int or long depending on its size, so both are accepted
            // before conversion.
            if (!(revisionValue is int || revisionValue is long)) throw new FormatException();
            var revision = Convert.ToInt64(revisionValue);
            if (revision < 0) throw new FormatException();
            var updated = Text(root, "updatedUtc", 80, true);
            DateTimeOffset value;
            // The timestamp must parse and be written explicitly as UTC, ending in "Z" or
            // "+00:00".
            if (!DateTimeOffset.TryParse(updated, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value)
                || (!updated.EndsWith("Z", StringComparison.Ordinal)
                    && !updated.EndsWith("+00:00", StringComparison.Ordinal)))
                throw new FormatException();
            var rows = Required(root, "servers") as object[];
            if (rows == null || rows.Length > 200)
                throw new FormatException();
            var result = new RecommendedServerSnapshot { revision = revision, updatedUtc = updated };
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int skipped = 0;
            foreach (var item in rows)
            {
                try
                {
                    var row = Record(item as Dictionary<string, object>);
                    // The first row with a given id wins; later duplicates count as skipped.
                    if (!seen.Add(row.id)) throw new FormatException();
                    result.servers.Add(row);
                }
                catch (FormatException) { skipped++; }
            }
            // An empty list is valid, but a non-empty list where every row failed rejects the
            // whole document, so Read keeps the previous snapshot.
            if (rows.Length > 0 && result.servers.Count == 0) throw new FormatException();
            result.servers = result.servers.OrderBy(row => row.order)
                .ThenBy(row => row.id, StringComparer.Ordinal).ToList();
            if (skipped > 0)
                result.warning = "部分推荐服务器信息无效，已跳过。";
            return result;
        }

        /// <summary>
        /// Walks from the full path up through each ancestor until GetDirectoryName returns null at
        /// the root, throwing if any existing entry is a reparse point.
        /// </summary>
        private static void NoReparse(string path)
        {
            for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current))
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("缓存目录包含重解析点。");
            }
        }

        /// <summary>
        /// Runs at most until a snapshot is loaded. Any failure, including a reparse point or a
        /// corrupt file, is swallowed and leaves last null.
        /// </summary>
        private void LoadCache()
        {
            if (last != null) return;
            try
            {
                NoReparse(file);
                if (!File.Exists(file) || new FileInfo(file).Length > MaxBytes) return;
                last = Parse(File.ReadAllText(file, new UTF8Encoding(false, true)));
                last.cached = true;
            }
            catch { }
        }

        /// <summary>
        /// Writes a uniquely named temporary file with CreateNew, flushes it to disk, then replaces
        /// or moves it over the target. Errors are ignored, and the finally removes a temporary
        /// that was not moved.
        /// </summary>
        private void SaveCache(RecommendedServerSnapshot snapshot)
        {
            string temporary = null;
            try
            {
                NoReparse(directory);
                Directory.CreateDirectory(directory);
                NoReparse(file);
                temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                var bytes = Encoding.UTF8.GetBytes(Json().Serialize(snapshot));
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
                }
                // Checked again just before the swap because the target may have changed while the
                // temporary was written.
                NoReparse(file);
                if (File.Exists(file)) File.Replace(temporary, file, null);
                else File.Move(temporary, file);
            }
            catch { }
            finally { if (temporary != null) try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
        }

        /// <summary>
        /// JSON round-trip gives the caller a separate object graph, so changes to a returned
        /// snapshot never reach last.
        /// </summary>
        private static RecommendedServerSnapshot Copy(RecommendedServerSnapshot snapshot)
        {
            return Json().Deserialize<RecommendedServerSnapshot>(Json().Serialize(snapshot));
        }

        /// <summary>
        /// Serves a copy of the cached snapshot while fresh unless refresh is set; otherwise
        /// downloads and replaces last, resets the five-minute window and persists it.
        /// </summary>
        public RecommendedServerSnapshot Read(bool refresh, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            lock (gate)
            {
                token.ThrowIfCancellationRequested();
                LoadCache();
                if (!refresh && last != null && DateTime.UtcNow < freshUntil) return Copy(last);
                try
                {
                    // The snapshot and freshness window change only after both the download and
                    // the parse succeed.
                    var fresh = Parse(reader(endpoint, token));
                    token.ThrowIfCancellationRequested();
                    last = fresh;
                    freshUntil = DateTime.UtcNow.AddMinutes(5);
                    SaveCache(last); return Copy(last);
                }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    token.ThrowIfCancellationRequested();
                    // Failure without any prior snapshot returns an empty one with cached false
                    // and a "try later" warning; with a prior snapshot it returns a copy marked
                    // cached with a "showing last list" warning.
                    var fallback = last == null ? new RecommendedServerSnapshot() : Copy(last);
                    fallback.cached = last != null;
                    fallback.warning = last == null
                        ? "暂时无法获取推荐服务器，请稍后刷新。" : "暂时无法刷新推荐服务器，正在显示上次保存的列表。";
                    return fallback;
                }
            }
        }

        /// <summary>
        /// Result shape for a server whose state could not be determined; checkedUtc uses the
        /// round-trip "o" format.
        /// </summary>
        private static object Unknown(string id, string description, string error)
        {
            return new
            {
                id = id, status = "unknown", name = (string)null, players = (int?)null,
                maxPlayers = (int?)null, bots = (int?)null, description = description, version = (string)null,
                checkedUtc = DateTime.UtcNow.ToString("o"), error = error
            };
        }

        /// <summary>
        /// Deep copy via JSON; the copy comes back as dictionaries and arrays, not the original
        /// types.
        /// </summary>
        private static object CopyObject(object value)
        {
            return Json().DeserializeObject(Json().Serialize(value));
        }

        /// <summary>
        /// Returns live status for one listed server, reusing a result from the last ten seconds if
        /// the row is unchanged.
        /// </summary>
        public object Query(string id, CancellationToken token)
        {
            object result;
            string stamp; RecommendedServer row;
            token.ThrowIfCancellationRequested();
            lock (gate)
            {
                LoadCache();
                row = last == null ? null : last.servers.FirstOrDefault(item => item.id == id);
                if (row == null) throw new InvalidOperationException("推荐列表已改变，请刷新后重试。");
                // The row's serialized JSON acts as its version: any field change, such as host or
                // port, makes cached and in-flight results unusable.
                stamp = Json().Serialize(row);
                LiveCache cached;
                if (liveCache.TryGetValue(row.id, out cached) && cached.stamp == stamp
                    && cached.until > DateTime.UtcNow) return CopyObject(cached.value);
            }
            // Zero wait means no blocking; a cancelled token still throws here.
            if (!querySlots.Wait(0, token)) return Unknown(row.id, row.description, "服务器查询繁忙，请稍后重试。");
            try
            {
                // One stopwatch sets a 2.5-second budget shared by DNS, the info exchange and the
                // description query.
                var clock = Stopwatch.StartNew();
                IPAddress address;
                if (!IPAddress.TryParse(row.host, out address))
                {
                    // Resolution runs on a separate task polled every 25 ms so cancellation and
                    // the budget apply; a lookup that times out is left to finish in the
                    // background.
                    var lookup = Task.Factory.StartNew(() => Dns.GetHostAddresses(row.host));
                    while (!lookup.IsCompleted && clock.ElapsedMilliseconds < 2500)
                    {
                        token.ThrowIfCancellationRequested(); Thread.Sleep(25);
                    }
                    if (!lookup.IsCompleted) throw new TimeoutException();
                    // Takes the first IPv4 or IPv6 address in the resolver's order.
                    address = lookup.Result.FirstOrDefault(item =>
                        item.AddressFamily == AddressFamily.InterNetwork
                        || item.AddressFamily == AddressFamily.InterNetworkV6);
                    if (address == null) throw new IOException("无法解析服务器地址。");
                }
                using (var udp = new UdpClient(address.AddressFamily))
                {
                    udp.Connect(address, row.queryPort == 0 ? row.port : row.queryPort);
                    udp.Send(queryRequest, queryRequest.Length);
                    bool challengeSent = false;
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        if (clock.ElapsedMilliseconds >= 2500) throw new TimeoutException();
                        // Poll waits up to 50,000 microseconds (50 ms) per pass, so the token and
                        // the budget are rechecked about twenty times a second.
                        if (udp.Client.Poll(50000, SelectMode.SelectRead))
                    {
                            IPEndPoint source = null;
                            byte[] datagram = udp.Receive(ref source);
                        // A nine-byte reply with this prefix is treated as a challenge, answered
                        // once by resending the request with its last four bytes appended. A
                        // second such reply goes to ParseInfo like any other datagram.
                        if (datagram.Length == 9
                            && datagram.Take(5).SequenceEqual(new byte[] { 255, 255, 255, 255, 65 })
                            && !challengeSent)
                        {
                            challengeSent = true;
                            byte[] challengeRequest = queryRequest.Concat(datagram.Skip(5)).ToArray();
                            udp.Send(challengeRequest, challengeRequest.Length);
                            continue;
                        }
                        result = ServerProfiles.ParseInfo(datagram, row.id, (int)clock.ElapsedMilliseconds, row.description);
                        break;
                    }
                    }
                    // Round-trips the parsed result into a dictionary so extra fields can be added
                    // whatever type ParseInfo returned.
                    var body = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(result));
                    if (Convert.ToString(body["status"]) == "online")
                    {
                        var warning = "";
                        string serverDescription = null;
                        using (var descriptionLimit = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            // Gives the description query the remaining budget, at least 1 ms. For
                            // example, after 900 ms elapsed it gets 1,600 ms.
                            descriptionLimit.CancelAfter(Math.Max(1, 2500 - (int)clock.ElapsedMilliseconds));
                            try { serverDescription = ServerPublicRules.Query(udp, descriptionLimit.Token, out warning); }
                            catch (OperationCanceledException)
                            {
                                // Only the inner timeout is absorbed; caller cancellation still
                                // propagates.
                                token.ThrowIfCancellationRequested();
                                warning = "人数已读取，公开介绍查询超时。";
                            }
                        }
                        // Falls back to the listed description and records whether the text came
                        // from the server or from the list.
                        body["description"] = serverDescription ?? row.description;
                        body["descriptionSource"] = serverDescription == null ? "admin" : "server";
                        body["descriptionWarning"] = warning; result = body;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // Any non-cancellation failure, including DNS timeout or an unparseable reply,
                // becomes an unknown status instead of an error.
                result = Unknown(row.id, row.description, "公开查询无响应或失败；服务器状态未知。");
            }
            finally { querySlots.Release(); }
            token.ThrowIfCancellationRequested();
            lock (gate)
            {
                var current = last == null
                    ? null : last.servers.FirstOrDefault(item => item.id == id);
                // If the list changed during the query, the result is discarded and the caller is
                // asked to refresh.
                if (current == null || Json().Serialize(current) != stamp)
                    throw new InvalidOperationException("推荐列表已改变，请刷新后重试。");
                // Drops entries for ids that are no longer listed, keeping the cache bounded by
                // the current list.
                foreach (var key in liveCache.Keys.ToArray().Where(key =>
                        !last.servers.Any(item => item.id == key)))
                    liveCache.Remove(key);
                liveCache[row.id] = new LiveCache
                { stamp = stamp, value = result, until = DateTime.UtcNow.AddSeconds(10) };
            }
            return CopyObject(result);
        }

        /// <summary>
        /// One cached query result with the row JSON it was computed from and its expiry time.
        /// </summary>
        private sealed class LiveCache
        {
            public object value;
            public string stamp;
            public DateTime until;
        }
    }

    /// <summary>
    /// New instances default to keeping ten archives, with an empty last-run stamp and message.
    /// </summary>
    internal sealed class SaveBackupSettings
    {
        public string directory;
        public bool afterExit;
        public int retention = 10;
        public string lastRunUtc = "";
        public string lastMessage = "";
    }

    /// <summary>
    /// Counts archives created by an automatic run and any warnings, starting with an empty warning
    /// list.
    /// </summary>
    internal sealed class SaveBackupAutomaticResult
    {
        public int created;
        internal bool enabled;
        public string[] warnings = new string[0];
    }

    // Fixed-schema local archive summary; omits source and archive paths.
    internal sealed class SaveBackupRow
    {
        public string id;
        public string label;
        public string createdUtc;
        public long bytes;
        public int fileCount;
        public bool automatic;
        public bool recovery;
    }

    /// <summary>
    /// Archive list for one save, with warnings gathered while it was built.
    /// </summary>
    internal sealed class SaveBackupHistory
    {
        public string saveId;
        public SaveBackupRow[] archives;
        public string[] warnings;
    }

    /// <summary>
    /// One save's summary line: name, mode, newest archive time and archive count.
    /// </summary>
    internal sealed class SaveBackupInventoryRow
    {
        public string id;
        public string name;
        public string mode;
        public string latestUtc;
        public int count;
    }

    internal sealed class SaveBackupInventory
    {
        public SaveBackupInventoryRow[] saves;
        public string[] warnings;
    }

    /// <summary>
    /// One file's recorded state during a world edit: relative path, hash, size and whether it was
    /// deleted.
    /// </summary>
    internal sealed class SaveWorldChange
    {
        internal string path;
        internal string hash;
        internal long bytes;
        internal bool deleted;
    }

    /// <summary>
    /// Outcome of a world edit: recovery id and whether displaced files were kept.
    /// </summary>
    internal sealed class SaveWorldEditResult
    {
        internal string recoveryId;
        internal bool retainedDisplaced;
    }

    internal sealed class SaveEditRecoveryRow
    {
        public string id;
        public string stamp;
        public string saveId;
        public string name;
        public string message;
        public bool supported;
    }

    /// <summary>
    /// Pending flag and entries for save edit recoveries, with warnings.
    /// </summary>
    internal sealed class SaveEditRecovery
    {
        public bool pending;
        public SaveEditRecoveryRow[] entries;
        public string[] warnings;
    }
}
