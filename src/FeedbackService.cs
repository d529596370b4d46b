/*
 * Collects a user's problem report, with optional redacted log tails and system details, and
 * uploads it only after the user has previewed and confirmed it. Validate checks the parameters
 * for each action. Preview reads the logs, builds and size-checks the JSON body, and stores it as
 * the single pending Prepared entry under a random token. Send must follow a Preview: it matches
 * that token within ten minutes, posts the stored bytes through the transport delegate, checks the
 * receipt and records it in a history file of at most twenty entries. One lock guards the pending
 * preview and the sending and disposed flags, while the upload itself runs outside the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace SYRONEX
{
    /// <summary>
    /// Persisted shape of the history file; History rejects any file whose schema is not 1 or that
    /// holds more than 20 entries.
    /// </summary>
    internal sealed class FeedbackHistory
    {
        public int schema = 1;
        public List<FeedbackReceipt> history = new List<FeedbackReceipt>();
    }
    internal sealed class FeedbackService : IDisposable
    {
        internal const string Endpoint = "https://launcher.example/api/feedback";
        /// <summary>
        /// Each log is read from its last 32 KiB, and Clean caps its output at twice this many
        /// characters (65,536).
        /// </summary>
        private const int TailBytes = 32 * 1024;
        /// <summary>
        /// The same 256 KiB ceiling is checked again inside FeedbackUpload.Send.
        /// </summary>
        private const int MaximumBody = 256 * 1024;
        private readonly Engine engine;
        /// <summary>
        /// The transport, hardware and clock delegates can be injected; when null, the constructor
        /// falls back to Upload, SystemInfo and UtcNow.
        /// </summary>
        private readonly Func<byte[], Dictionary<string, object>> transport;
        private readonly Func<Dictionary<string, object>> hardware;
        private readonly Func<DateTime> clock;
        /// <summary>
        /// Guards preview, sending and disposed; Send releases it during the network call.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Cancelled by Dispose; its token is linked into FeedbackUpload.Send, so an upload in
        /// progress is aborted.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 16 };
        /// <summary>
        /// Holds only the latest preview, so a new Preview invalidates every earlier token.
        /// </summary>
        private Prepared preview;
        /// <summary>
        /// While true, a second Send and any new Preview are refused.
        /// </summary>
        private bool sending;
        private bool disposed;
        internal FeedbackService(Engine engine,
            Func<byte[], Dictionary<string, object>> transport = null,
            Func<Dictionary<string, object>> hardware = null,
            Func<DateTime> clock = null)
        {
            this.engine = engine;
            this.transport = transport ?? Upload;
            this.hardware = hardware ?? SystemInfo;
            this.clock = clock ?? (() => DateTime.UtcNow);
        }
        internal static bool Action(string action)
        {
            return action == "feedbackStatus" || action == "feedbackPreview" || action == "feedbackSend";
        }
        /// <summary>
        /// Each action needs an exact key count, so one extra key fails. The send token must be 32
        /// lowercase hex characters, matching Preview's Guid "N" tokens, and confirmed must be the
        /// boolean true.
        /// </summary>
        internal static void Validate(string action, Dictionary<string, object> p)
        {
            if (p == null) throw new InvalidOperationException("反馈参数无效。");
            if (action == "feedbackStatus")
            {
                if (p.Count != 0) throw new InvalidOperationException("反馈记录不接受采集参数。");
                return;
            }
            if (action == "feedbackSend")
            {
                object token;
                if (p.Count != 2 || !p.TryGetValue("token", out token) || !(token is string) || !Regex.IsMatch((string)token, "\\A[a-f0-9]{32}\\z") ||
                    !p.TryGetValue("confirmed", out token) || !(token is bool) || !(bool)token)
                    throw new InvalidOperationException("请预览内容并勾选同意发送。");
                return;
            }
            // An unknown action name also ends here, with the description message.
            if (action != "feedbackPreview" || p.Count != 4)
                throw new InvalidOperationException("请填写问题描述，最多 2000 字。");
            object value;
            if (!p.TryGetValue("description", out value) || !(value is string) ||
                string.IsNullOrWhiteSpace((string)value) || ((string)value).Length > 2000)
                throw new InvalidOperationException("请填写问题描述，最多 2000 字。");
            // These three booleans and the description make up the four keys required above.
            foreach (string name in new[] { "gameLog", "launcherLog", "system" })
                if (!p.TryGetValue(name, out value) || !(value is bool))
                    throw new InvalidOperationException("请选择要发送的资料。");
        }
        private string HistoryPath { get { return Path.Combine(engine.Data, "feedback", "history.json"); } }
        /// <summary>
        /// A missing file yields an empty history through the default factory, but any malformed
        /// entry or count over 20 throws, so both Status and Send's recording step fail on such a
        /// file.
        /// </summary>
        private FeedbackHistory History()
        {
            FeedbackHistory value = LauncherNativeState.Read(HistoryPath, () => new FeedbackHistory());
            if (value == null || value.schema != 1 || value.history == null || value.history.Count > 20 ||
                value.history.Any(x => x == null || !Id(x.id) || x.status != "received" || !ValidDate(x.receivedUtc)))
                throw new IOException("反馈发送记录无法读取。");
            return value;
        }
        private static bool Id(string value) { return Regex.IsMatch(value ?? "", "\\A[a-f0-9]{32}\\z"); }
        /// <summary>
        /// Length is capped at 64 before parsing is attempted.
        /// </summary>
        private static bool ValidDate(string text)
        {
            DateTimeOffset value;
            return text != null && text.Length <= 64 && DateTimeOffset.TryParse(text, out value);
        }
        /// <summary>
        /// Any exception, including a failed reparse check, counts as unavailable rather than
        /// propagating.
        /// </summary>
        private bool Available(string file)
        {
            try { LauncherMaintenance.NoReparse(file); return File.Exists(file); } catch { return false; }
        }
        /// <summary>
        /// Receipts come out newest first, because Send inserts each new one at index 0.
        /// </summary>
        internal object Status()
        {
            lock (gate) return new
            {
                receipts = History().history.ToArray(),
                available = new { gameLog = Available(Path.Combine(engine.User, "console.txt")),
                    launcherLog = Available(Path.Combine(engine.Data, "diagnostics", "launcher.log")) },
                endpoint = Endpoint
            };
        }
        /// <summary>
        /// Hides chat lines and their continuation lines. For example, "Chat: hi" starts a block, a
        /// following "more text" without a marker is hidden too, and a later "LOG: x" ends the
        /// block and is sanitized. The user and machine names are then masked case-insensitively on
        /// every line, placeholders included.
        /// </summary>
        private static string Clean(string text)
        {
            StringBuilder output = new StringBuilder();
            using (StringReader reader = new StringReader(text ?? ""))
            {
                string line;
                bool chatBlock = false;
                while ((line = reader.ReadLine()) != null)
                {
                    // A marker is a line starting with LOG, WARN, ERROR or DEBUG followed by a
                    // colon, or with a yyyy-mm-ddT timestamp; each regex has a 100 ms timeout.
                    bool marker = Regex.IsMatch(line, "^\\s*(?:(?:LOG|WARN|ERROR|DEBUG)\\s*:|[0-9]{4}-[0-9]{2}-[0-9]{2}T)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                    if (Regex.IsMatch(line, "(?i)\\bchatmessage\\b|\\bchat message\\b|\\bwhisper\\b|(?:^|[\\s:>])chat\\s*[:>]", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                    {
                        chatBlock = true;
                        line = "[聊天内容已隐藏]";
                    }
                    else if (chatBlock && !marker)
                    {
                        line = "[聊天内容已隐藏]";
                    }
                    else
                    {
                        if (marker) chatBlock = false;
                        line = GameLogAnalyzer.Sanitize(line);
                    }
                    foreach (string name in new[] { Environment.UserName, Environment.MachineName })
                        if (!string.IsNullOrEmpty(name))
                            line = Regex.Replace(line, Regex.Escape(name), "[已隐藏]",
                                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                    output.Append(line).Append('\n');
                    // Reading stops after the first line that pushes output past 60,000
                    // characters, and the final Substring trims it to 65,536.
                    if (output.Length > 60000) break;
                }
            }
            return output.ToString().Substring(0, Math.Min(output.Length, TailBytes * 2));
        }
        /// <summary>
        /// For a 100,000-byte file, start is 67,232 and 32,768 bytes are read. The text up to the
        /// first newline is dropped, because it likely begins mid-line and possibly mid-character;
        /// if the tail has no newline, nothing is kept.
        /// </summary>
        private string ReadTail(string file)
        {
            LauncherMaintenance.NoReparse(file);
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Runs against the opened handle before any bytes are read.
                GameDiagnostics.VerifyHandle(stream, file);
                long start = Math.Max(0, stream.Length - TailBytes);
                stream.Seek(start, SeekOrigin.Begin);
                // A file shorter than TailBytes is read whole, with start at 0, so no partial
                // first line is dropped.
                byte[] bytes = new byte[(int)Math.Min(TailBytes, Math.Min(stream.Length, int.MaxValue))];
                int total = 0, got;
                while (total < bytes.Length && (got = stream.Read(bytes, total, bytes.Length - total)) > 0) total += got;
                string text = Encoding.UTF8.GetString(bytes, 0, total);
                if (start > 0)
                {
                    int newline = text.IndexOf('\n');
                    text = newline < 0 ? "" : text.Substring(newline + 1);
                }
                return Clean(text);
            }
        }
        /// <summary>
        /// Validation runs before the lock. Every call replaces the stored preview, and any failure
        /// in it throws before the old preview is overwritten.
        /// </summary>
        internal object Preview(Dictionary<string, object> p)
        {
            Validate("feedbackPreview", p);
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("FeedbackService");
                if (sending) throw new InvalidOperationException("反馈正在发送，请稍候。");
                var files = new List<Dictionary<string, object>>();
                var selected = new List<string>();
                foreach (string name in new[] { "gameLog", "launcherLog" })
                    if ((bool)p[name])
                    {
                        string source = name == "gameLog" ? "console.txt" : "launcher.log";
                        string file = name == "gameLog" ? Path.Combine(engine.User, source) : Path.Combine(engine.Data, "diagnostics", source);
                        string text;
                        // Any read failure becomes an IOException that names which log to
                        // deselect.
                        try { text = ReadTail(file); }
                        catch { throw new IOException("无法读取" + (name == "gameLog" ? "游戏日志" : "启动器日志") + "，请取消该项后重试。"); }
                        selected.Add(name);
                        files.Add(new Dictionary<string, object> { { "name", source }, { "text", text } });
                    }
                Dictionary<string, object> system = null;
                if ((bool)p["system"])
                {
                    selected.Add("system");
                    // The hardware delegate's result must have exactly the eight keys that
                    // ValidateSystem requires.
                    system = hardware();
                    ValidateSystem(system);
                }
                // requestId travels in the body and must come back in the receipt, while the token
                // is returned only to the caller to authorize Send.
                string requestId = Guid.NewGuid().ToString("N"), token = Guid.NewGuid().ToString("N");
                // The description goes through the same redaction as the logs, which can lengthen
                // it with placeholders or change it, so the length and emptiness are checked again
                // afterwards.
                string description = Clean((string)p["description"]).Trim();
                if (description.Length > 2000) description = description.Substring(0, 2000);
                if (description.Length == 0) throw new InvalidOperationException("请填写问题描述。");
                DateTime created = clock().ToUniversalTime();
                string version = AppVersion.Current;
                var request = new
                {
                    schema = 1, requestId, clientTimeUtc = created.ToString("o"), launcherVersion = version,
                    description, sections = selected.ToArray(), files = files.ToArray(), system
                };
                // The limit applies to the UTF-8 bytes of the whole serialized request, not to the
                // raw logs.
                byte[] body = Encoding.UTF8.GetBytes(json.Serialize(request));
                if (body.Length > MaximumBody) throw new InvalidOperationException("所选资料过大，请减少勾选后重试。");
                // The view shows the same description, sections, files and system data as the
                // body, plus the token and per-file and total byte counts.
                var view = new
                {
                    token, requestId, createdUtc = created.ToString("o"),
                    description, sections = selected.ToArray(),
                    files = files.Select(f => new { name = (string)f["name"], text = (string)f["text"], bytes = Encoding.UTF8.GetByteCount((string)f["text"]) }).ToArray(),
                    system, totalBytes = body.Length
                };
                // Send uploads exactly these stored bytes, so what the user previewed is what is
                // sent.
                preview = new Prepared { Id = requestId, Token = token, Created = created, Body = body, View = view };
                return view;
            }
        }
        /// <summary>
        /// The sending flag is set inside the lock, and the transport is called outside it, so
        /// Status and Dispose are not blocked during the network call.
        /// </summary>
        internal object Send(Dictionary<string, object> p)
        {
            Validate("feedbackSend", p);
            Prepared current;
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("FeedbackService");
                current = preview;
                // The ten-minute window is measured from the preview's creation time using the
                // injected clock.
                if (current == null || current.Token != (string)p["token"] ||
                    clock().ToUniversalTime() - current.Created > TimeSpan.FromMinutes(10))
                    throw new InvalidOperationException("预览已失效，请重新预览并确认。");
                // A preview that has already been sent returns its stored receipt without
                // uploading again, so repeating the confirmation is harmless.
                if (current.Receipt != null) return new { id = current.Receipt.id, receivedUtc = current.Receipt.receivedUtc, status = "received", message = "反馈已发送" };
                if (sending) throw new InvalidOperationException("反馈正在发送，请稍候。");
                sending = true;
            }
            // The finally block clears sending whether the upload, receipt check or history write
            // succeeds or throws.
            try
            {
                Dictionary<string, object> result = transport(current.Body);
                object id, received, status;
                // The receipt must have exactly three keys: an id equal to this preview's
                // requestId, a parseable receivedUtc and a status of "received".
                if (result == null || result.Count != 3 || !result.TryGetValue("id", out id) || !(id is string) || (string)id != current.Id ||
                    !result.TryGetValue("receivedUtc", out received) || !(received is string) || !ValidDate((string)received) ||
                    !result.TryGetValue("status", out status) || !Equals(status, "received"))
                    throw new IOException("服务器未返回有效回执，请重试。");
                var receipt = new FeedbackReceipt { id = (string)id, receivedUtc = (string)received };
                // The history is rewritten under the file lock. An entry with the same id is
                // removed, the new one goes first, and the list is cut to 20, so with 20 stored
                // entries the oldest is dropped.
                LauncherNativeState.Locked(HistoryPath, () =>
                {
                    FeedbackHistory value = History();
                    value.history.RemoveAll(x => x.id == receipt.id);
                    value.history.Insert(0, receipt);
                    value.history = value.history.Take(20).ToList();
                    LauncherNativeState.Write(HistoryPath, value);
                    return true;
                });
                // Receipt is set only after the history write succeeds.
                lock (gate) current.Receipt = receipt;
                return new { id = receipt.id, receivedUtc = receipt.receivedUtc, status = "received", message = "反馈已发送" };
            }
            finally { lock (gate) sending = false; }
        }
        private static void ValidateSystem(Dictionary<string, object> value)
        {
            string[] required = { "os", "architecture", "cpu", "logicalProcessors", "totalMemoryGiB", "gpu", "vramGiB", "driver" };
            // Exactly these eight keys are required; a missing or extra key fails.
            if (value == null || value.Count != required.Length || required.Any(k => !value.ContainsKey(k))) throw new IOException("电脑信息读取失败。");
        }
        private Dictionary<string, object> SystemInfo()
        {
            // In test mode the probe's unknown values are used instead of the cached ones.
            HardwareInfo info = engine.TestMode ? HardwareProbe.Unknown() : HardwareProbe.Cached();
            return new Dictionary<string, object>
            {
                { "os", Environment.OSVersion.VersionString },
                { "architecture", Environment.Is64BitOperatingSystem ? "X64" : "X86" },
                { "cpu", SafeHardware(Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"), 256) },
                { "logicalProcessors", Environment.ProcessorCount },
                { "totalMemoryGiB", info.totalMemoryGiB }, { "gpu", SafeHardware(info.gpu, 256) },
                { "vramGiB", info.vramGiB }, { "driver", SafeHardware(info.driver, 128) }
            };
        }
        /// <summary>
        /// Sanitizes the text first, then truncates it, so the length cap applies to the sanitized
        /// text.
        /// </summary>
        private static string SafeHardware(string value, int length)
        {
            value = GameLogAnalyzer.Sanitize(value ?? "");
            return value.Substring(0, Math.Min(value.Length, length));
        }
        private Dictionary<string, object> Upload(byte[] body)
        {
            // Test mode refuses here, so only an injected transport can complete a send in tests.
            if (engine.TestMode) throw new InvalidOperationException("测试模式不发送真实反馈。");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(RemoteAddress.Map(Endpoint));
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.ContentLength = body.Length;
            request.UserAgent = "OrangeLauncher/" + AppVersion.Current;
            // 15,000 ms is the largest deadline FeedbackUpload.Send accepts.
            return FeedbackUpload.Send(request, body, cancel.Token, 15000);
        }
        /// <summary>
        /// disposed is set under the lock, so a second call returns early. The token is cancelled
        /// inside the lock, but the source is disposed only after the lock is released.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                cancel.Cancel();
                preview = null;
            }
            cancel.Dispose();
        }
        /// <summary>
        /// Receipt stays null until a Send for this preview has succeeded and been recorded.
        /// </summary>
        private sealed class Prepared
        {
            internal string Token, Id;
            internal DateTime Created;
            internal byte[] Body;
            internal object View;
            internal FeedbackReceipt Receipt;
        }
    }
    internal static class FeedbackUpload
    {
        /// <summary>
        /// The arguments must stay within range: a deadline of 1 to 15000 ms and a body of at most
        /// 256 KiB.
        /// </summary>
        internal static Dictionary<string, object> Send(HttpWebRequest request, byte[] body, CancellationToken token, int milliseconds)
        {
            if (milliseconds < 1 || milliseconds > 15000 || body == null || body.Length > 256 * 1024)
                throw new ArgumentException("反馈发送参数无效。");
            // A redirect response is not followed, so it fails the 200/201 status check below.
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = milliseconds;
            // The linked source fires on either the service's Dispose or this deadline. Its
            // registration aborts the request, which surfaces as a WebException.
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                deadline.CancelAfter(milliseconds);
                using (CancellationTokenRegistration registration = deadline.Token.Register(request.Abort))
                    try
                    {
                        using (Stream stream = request.GetRequestStream())
                        {
                            deadline.Token.ThrowIfCancellationRequested();
                            stream.Write(body, 0, body.Length);
                        }
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            if (response.StatusCode != HttpStatusCode.Created && response.StatusCode != HttpStatusCode.OK)
                                throw new IOException("反馈发送未完成，请重试。");
                            using (Stream stream = response.GetResponseStream())
                            using (MemoryStream buffer = new MemoryStream())
                            {
                                byte[] chunk = new byte[4096];
                                int got;
                                while ((got = stream.Read(chunk, 0, chunk.Length)) > 0)
                                {
                                    deadline.Token.ThrowIfCancellationRequested();
                                    // The reply is capped at 16 KiB, which matches the
                                    // deserializer's MaxJsonLength.
                                    if (buffer.Length + got > 16 * 1024) throw new IOException("反馈回执过大。");
                                    buffer.Write(chunk, 0, got);
                                }
                                deadline.Token.ThrowIfCancellationRequested();
                                return new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 8 }
                                    .Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(buffer.ToArray()));
                            }
                        }
                    }
                    catch (WebException error)
                    {
                        // Status 429 and 413 get their own messages; any other failure, including
                        // an abort, gets the generic network message. Cancellation thrown by
                        // ThrowIfCancellationRequested is not a WebException, so it is not caught
                        // here.
                        HttpWebResponse response = error.Response as HttpWebResponse;
                        int code = response == null ? 0 : (int)response.StatusCode;
                        if (response != null) response.Dispose();
                        throw new IOException(code == 429 ? "反馈发送频繁，请稍后重试。" : code == 413 ? "反馈资料过大，请减少勾选后重试。" : "反馈发送未完成，请检查网络后重试。");
                    }
            }
        }
    }
}
