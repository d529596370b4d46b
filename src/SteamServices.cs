using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX {
    // SteamLauncherNative 的宿主侧：在隔离子进程（--steam-service-worker）中运行 Steam 操作，并解析 Steamworks 的 Windows 结构。
    internal static class SteamLauncherServices {
        /// <summary>
        /// UgcSize and ServerSize are the only byte lengths the parsers accept. LineLimit caps one
        /// JSON line on both sides of the pipe: 8 * 1024 * 1024 = 8,388,608 characters.
        /// </summary>
        const int UgcSize = 9776, ServerSize = 376, LineLimit = 8 * 1024 * 1024;
        /// <summary>
        /// Runs one Steam action in a fresh worker process and returns its decoded result. For
        /// "download", a returned workshopId is also copied to "id".
        /// </summary>
        internal static object Execute(Engine e, string action, Dictionary<string, object> payload, Action<int, string> progress = null, CancellationToken token = default(CancellationToken), Action<object> batch = null) {
            string executable = Process.GetCurrentProcess().MainModule.FileName, head = "";
            // Mono 下当前进程是 mono 本身，需要把启动器程序集作为第一个参数。
            if (Type.GetType("Mono.Runtime") != null) head = "\"" + typeof(SteamLauncherServices).Assembly.Location + "\" ";
            var result = Transport(e.Game, action, payload, progress, token, batch, executable, head);
            var values = result as Dictionary<string, object>; object workshop;
            if (action == "download" && values != null && values.TryGetValue("workshopId", out workshop)) values["id"] = workshop;
            return result;
        }
        /// <summary>
        /// The payload travels as Base64 of its UTF-8 JSON, so quotes and spaces inside values
        /// cannot split the command line. The worker answers with one JSON object per stdout line.
        /// </summary>
        internal static object Transport(string game, string action, Dictionary<string, object> payload, Action<int, string> progress, CancellationToken token, Action<object> batch, string executable, string head) {
            token.ThrowIfCancellationRequested();
            var json = new JavaScriptSerializer { MaxJsonLength = LineLimit };
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(payload ?? new Dictionary<string, object>())));
            // TrimEnd('\\') stops a trailing backslash from escaping the closing quote of the game
            // argument.
            var start = new ProcessStartInfo(executable, head + "--steam-service-worker \"" + game.TrimEnd('\\') + "\" " + action + " " + encoded) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            using (var process = new Process { StartInfo = start })
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                object result = null; bool done = false; string failure = null, line;
                // Stderr is read asynchronously and discarded, so the child never blocks on a full
                // error pipe.
                process.ErrorDataReceived += (s, a) => { };
                process.Start(); process.BeginErrorReadLine();
                // Both the caller's token and the 15-minute limit cancel this linked source, and
                // either one kills the worker through the registration below. Afterwards the
                // caller's token is checked first, to tell the two apart.
                limit.CancelAfter(TimeSpan.FromMinutes(15));
                using (limit.Token.Register(() => Stop(process, 0))) {
                    try {
                        // Protocol rules: progress may arrive at any time. A batch is accepted
                        // only for "hall" with a callback, and only before the result. After the
                        // first result or error, any further result or error, or any unknown kind,
                        // throws.
                        while ((line = process.StandardOutput.ReadLine()) != null) {
                            limit.Token.ThrowIfCancellationRequested();
                            // Lines not starting with "{" are skipped, so stray text written by
                            // native code does not break the exchange.
                            if (!line.StartsWith("{", StringComparison.Ordinal)) continue;
                            Dictionary<string, object> message; string kind;
                            try { message = json.Deserialize<Dictionary<string, object>>(line); kind = Convert.ToString(message["kind"]); }
                            catch { throw new Exception("Steam 服务子进程协议响应无效。"); }
                            if (kind == "progress") {
                                int value = Convert.ToInt32(message["value"]);
                                if (value < -1 || value > 100) throw new Exception("Steam 服务子进程协议响应无效。");
                                if (progress != null) progress(value, WorkshopWorker.SafeMessage(Convert.ToString(message["text"])));
                            } else if (kind == "batch" && action == "hall" && batch != null && !done) batch(message["batch"]);
                            else if (kind == "result" && !done && failure == null) { result = message["result"]; done = true; }
                            else if (kind == "error" && !done && failure == null) failure = WorkshopWorker.SafeMessage(Convert.ToString(message["message"]));
                            else throw new Exception("Steam 服务子进程协议响应无效。");
                        }
                        // Stdout has ended. Waiting here makes ExitCode readable below.
                        process.WaitForExit();
                    } catch {
                        // Any failure kills the worker and waits up to 5 s for it to go. Caller
                        // cancellation is reported before timeout, and other errors are rethrown
                        // unchanged.
                        Stop(process, 5000);
                        token.ThrowIfCancellationRequested();
                        if (limit.IsCancellationRequested) throw new Exception("Steam 服务子进程超时，已结束并释放游戏身份。");
                        throw;
                    }
                }
                // This point is also reached when the kill closed stdout and ReadLine returned
                // null. That is why cancellation and timeout are checked before the exit code.
                token.ThrowIfCancellationRequested();
                if (limit.IsCancellationRequested) throw new Exception("Steam 服务子进程超时，已结束并释放游戏身份。");
                if (failure != null) throw new Exception(failure);
                // A zero exit code without a result, or a result with a nonzero exit code, both
                // count as incomplete.
                if (process.ExitCode != 0 || !done) throw new Exception("Steam 服务子进程未返回完整结果。");
                return result;
            }
        }
        /// <summary>
        /// Kill errors are ignored because the process may exit between HasExited and Kill. The
        /// cancellation callback passes wait 0 so it never blocks.
        /// </summary>
        static void Stop(Process process, int wait) {
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
            if (wait > 0) process.WaitForExit(wait);
        }
        /// <summary>
        /// Worker side: a is the game path, b the action, c the Base64 payload. Stdout becomes
        /// UTF-8 without BOM and autoflushes, so each line reaches the host at once and the first
        /// one still starts with "{".
        /// </summary>
        internal static int Worker(string a, string b, string c) {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            var json = new JavaScriptSerializer { MaxJsonLength = LineLimit };
            // Progress and batch callbacks may come from other threads. The lock keeps every JSON
            // line whole.
            Action<object> write = value => { lock (json) Console.WriteLine(json.Serialize(value)); };
            // Any exception becomes a single "error" line and exit code 1, which the host turns
            // back into an exception.
            try {
                var payload = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(c))) ?? new Dictionary<string, object>();
                // The worker gets no token; the host cancels by killing this process.
                using (var native = new SteamLauncherNative(a, CancellationToken.None)) {
                    var result = native.Execute(b, payload, (value, text) => write(new { kind = "progress", value, text = WorkshopWorker.SafeMessage(text) }), b == "hall" ? (Action<object>)(value => write(new { kind = "batch", batch = value })) : null);
                    write(new { kind = "result", result });
                }
                return 0;
            } catch (Exception ex) { write(new { kind = "error", message = WorkshopWorker.SafeMessage(ex.Message) }); return 1; }
        }
        /// <summary>
        /// mutate runs only after confirmation, and only when Steam's details for the id echo the
        /// same id, a result of 1 at offset 8 and 108600 at offset 20. Any mismatch throws before
        /// mutate is called.
        /// </summary>
        internal static void DownloadVerified(ulong id, bool confirmed, Func<ulong, byte[]> details, Action<ulong> mutate) {
            if (!confirmed) throw new Exception("请先确认订阅并下载所选工坊条目。");
            if (id == 0) throw new Exception("工坊条目 ID 无效。");
            var item = details(id);
            if (item == null || item.Length != UgcSize || BitConverter.ToUInt64(item, 0) != id || BitConverter.ToInt32(item, 8) != 1 || BitConverter.ToUInt32(item, 20) != 108600) throw new Exception("Steam 未确认所选条目属于 App108600 工坊；没有请求订阅或下载。");
            mutate(id);
        }
        /// <summary>
        /// Reads a NUL-terminated UTF-8 field: it stops at the first 0, after max bytes, or at the
        /// array end, whichever comes first. Null input or an out-of-range offset gives "".
        /// </summary>
        internal static string Utf8(byte[] b, int offset, int max) {
            if (b == null || offset < 0 || offset >= b.Length) return "";
            int end = Math.Min(b.Length, offset + Math.Max(0, max)), length = 0;
            while (offset + length < end && b[offset + length] != 0) length++;
            return Encoding.UTF8.GetString(b, offset, length);
        }
        internal static string QueryCursor(byte[] completed) {
            // The cursor is the 256-byte field at offset 21 (21 + 256 = 277), so anything shorter
            // than 280 bytes is rejected.
            if (completed == null || completed.Length < 280) throw new Exception("Steam 工坊查询结果长度无效。");
            return Utf8(completed, 21, 256);
        }
        /// <summary>
        /// State bits: 1 subscribed, 4 installed, 8 needs update, 0x10 or 0x20 downloading. A
        /// preview is kept only if ModernHostPolicy accepts it as a workshop image, otherwise "".
        /// </summary>
        static object Row(byte[] item, uint state, string preview, ulong[] children, bool available) {
            // 0 means unset and becomes "". Other values are Unix seconds in ISO 8601 UTC, e.g.
            // 86400 -> 1970-01-02T00:00:00.0000000Z.
            Func<int, string> time = offset => { uint value = BitConverter.ToUInt32(item, offset); return value == 0 ? "" : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(value).ToString("o", CultureInfo.InvariantCulture); };
            // Tags are trimmed, and empty entries and exact duplicates are dropped: "a, ,b,a"
            // gives ["a","b"].
            string tags = Utf8(item, 8187, 1025);
            return new {
                id = BitConverter.ToUInt64(item, 0).ToString(CultureInfo.InvariantCulture), available, result = BitConverter.ToInt32(item, 8), fileType = BitConverter.ToInt32(item, 12),
                title = Utf8(item, 24, 129), description = Utf8(item, 153, 8000), created = time(8168), updated = time(8172), visibility = BitConverter.ToInt32(item, 8180), banned = item[8184] != 0,
                tags = tags.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(tag => tag.Trim()).Where(tag => tag.Length > 0).Distinct().ToArray(),
                fileSize = BitConverter.ToInt32(item, 9492), url = Utf8(item, 9500, 256), votesUp = BitConverter.ToUInt32(item, 9756), votesDown = BitConverter.ToUInt32(item, 9760), score = BitConverter.ToSingle(item, 9764),
                preview = preview != null && ModernHostPolicy.IsWorkshopImage(preview) ? preview : "",
                children = (children ?? new ulong[0]).Select(child => child.ToString(CultureInfo.InvariantCulture)).ToArray(),
                subscribed = (state & 1) != 0, installed = (state & 4) != 0, needsUpdate = (state & 8) != 0, downloading = (state & 0x30) != 0
            };
        }
        /// <summary>
        /// Strict form for query results: unavailable entries or entries from another app throw
        /// instead of being listed.
        /// </summary>
        internal static object ParseUgc(byte[] item, uint state, string preview, ulong[] children) {
            if (item == null || item.Length != UgcSize || BitConverter.ToUInt64(item, 0) == 0) throw new Exception("Steam 工坊条目结构无效。");
            if (BitConverter.ToInt32(item, 8) != 1 || BitConverter.ToUInt32(item, 20) != 108600) throw new Exception("Steam 返回了不可用或不属于 App108600 的工坊条目。");
            return Row(item, state, preview, children, true);
        }
        internal static object ParseSubscribedUgc(byte[] item, uint state, string preview, ulong[] children) {
            if (item == null || item.Length != UgcSize || BitConverter.ToUInt64(item, 0) == 0) throw new Exception("Steam 工坊条目结构无效。");
            // 已订阅但已删除、隐藏或不属于本游戏的条目仍列出，以便用户在 Steam 中取消订阅。
            return Row(item, state, preview, children, BitConverter.ToInt32(item, 8) == 1 && BitConverter.ToUInt32(item, 20) == 108600);
        }
        internal static int SearchOrder(string query) { return string.IsNullOrEmpty(query) ? 3 : 11; }
        internal static string ValidateCursor(string cursor, bool allowEmpty) {
            // A cursor must be 255 or fewer characters in 0x21–0x7E, with no spaces or controls.
            // 255 plus its NUL fills the 256-byte field. Empty is accepted only with allowEmpty.
            if (cursor == null || cursor.Length > 255 || (cursor.Length == 0 && !allowEmpty) || cursor.Any(ch => ch <= ' ' || ch > '~')) throw new Exception("工坊分页游标无效，请重新查询。");
            return cursor;
        }
        internal static object ParseServer(byte[] item) {
            // A malformed or foreign entry returns null, so the caller can skip it instead of
            // failing the whole list.
            if (item == null || item.Length != ServerSize || item[12] == 0 || BitConverter.ToUInt32(item, 144) != 108600) return null;
            int port = BitConverter.ToUInt16(item, 0), queryPort = BitConverter.ToUInt16(item, 2), players = BitConverter.ToInt32(item, 148), maxPlayers = BitConverter.ToInt32(item, 152), bots = BitConverter.ToInt32(item, 156);
            uint ip = BitConverter.ToUInt32(item, 4);
            if (port == 0 || ip == 0 || players < 0 || maxPlayers < 0 || bots < 0) return null;
            string host = (ip >> 24) + "." + (ip >> 16 & 255) + "." + (ip >> 8 & 255) + "." + (ip & 255);
            return new {
                id = host + ":" + port.ToString(CultureInfo.InvariantCulture), host, port, queryPort, name = Utf8(item, 172, 64), map = Utf8(item, 46, 32),
                ping = BitConverter.ToInt32(item, 8), players, maxPlayers, bots, password = item[160] != 0, secure = item[161] != 0, version = BitConverter.ToInt32(item, 168), tags = Utf8(item, 236, 128)
            };
        }
    }
}
