/*
 * Gathers a bounded set of local game, launcher and JVM crash logs, reads at most a budgeted head
 * and tail of each, decodes them strictly, and turns recognised lines into deduplicated findings
 * with sanitized evidence. Read fixes the source order: the console, the launcher log, up to four
 * newest user logs, up to four newest crash logs, then the previous launcher log. Discover lists
 * candidates and Collect opens, checks and decodes each one. A single State carries the clock, the
 * shared byte and directory-entry budgets, and the findings, warnings and sources lists that each
 * step appends to. AnalyzeInto classifies lines through Timestamp, Body and Rule, and State.Finish
 * sorts, caps and renders the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace SYRONEX {
    // Bounded, local-only diagnostics for Project Zomboid and launcher logs.  This
    // file must never authenticate, fetch, upload, run game/Steam commands, or touch
    // the network.  It rejects reparse points, parses complete tail lines past a
    // sampling window, sanitizes log-derived text, and reports absence of proof
    // instead of a normal game conclusion.
    internal static class GameDiagnostics
    {
        /// <summary>
        /// Per-source byte cap; Collect reads at most this, or less when the shared budget is
        /// lower, and Analyze applies it as a character cap.
        /// </summary>
        private const int FileBytes = 256 * 1024;
        /// <summary>
        /// Shared budget across every source in one State; ReadBytes subtracts each read, so later
        /// sources get less and are skipped once under 4 bytes remain.
        /// </summary>
        private const int TotalBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Total directory entries all Discover calls together may inspect, counting entries of any
        /// name, not only log-like ones.
        /// </summary>
        private const int EntryLimit = 128;
        /// <summary>
        /// Used both as the maximum number of lines per AnalyzeInto call and as the maximum
        /// characters in one line.
        /// </summary>
        private const int LineLimit = 4096;
        private const long FileCeiling = 128L * 1024 * 1024; // fixed upper bound for declared length
        /// <summary>
        /// Every regex call here goes through Match or Replace with this limit; a timeout is
        /// absorbed by Sanitize's catch or by Collect's general catch, which marks the source
        /// unreadable.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// With flags 0 this returns the normalized path of the open handle, usually with a \\?\
        /// prefix, and returns 0 on failure or the required size when the buffer is too small.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint length, uint flags);

        /// <summary>
        /// Case-insensitive, culture-invariant match bounded by Timeout; Has and every rule pattern
        /// rely on these options.
        /// </summary>
        private static Match Match(string s, string p)
        {
            return Regex.Match(s, p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout);
        }

        private static bool Has(string s, string p)
        {
            return Match(s, p).Success;
        }

        private static string Replace(string s, string p, string r)
        {
            return Regex.Replace(s, p, r, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout);
        }

        private static string Limit(string s, int n)
        {
            return s.Length > n ? s.Substring(0, n) : s;
        }

        /// <summary>
        /// Runs the launcher's own sanitizer first, then masks bearer tokens, credential
        /// assignments, Steam-style IDs, IPv4 and IPv6-like text, and Windows and POSIX paths in
        /// that order, so earlier masks are already in place when later patterns run.
        /// </summary>
        internal static string Sanitize(string text)
        {
            // Any failure, including a regex timeout, yields a fixed placeholder rather than
            // partially masked text.
            try {
                text = LauncherJournal.Sanitize(text ?? "");
                text = Replace(text, @"\bBearer\s+[^\r\n""']+", "Bearer [已隐藏]");
                // Matches a credential key, optionally followed by escaped quotes, then = or :,
                // and replaces the key and everything after it on that line; for example
                // "access_token": "x" becomes "credential=[hidden marker].
                text = Replace(text, @"\b(?:access[_-]?token|refresh[_-]?token|api[_-]?(?:token|key)|session[_-]?token)(?:\\*[""'])?\s*[=:][^\r\n]*", "credential=[已隐藏]");
                // Any standalone 17-digit number is masked as a Steam ID, whether or not it is
                // one.
                text = Replace(text, @"\bSTEAM_[0-5]:[01]:\d+\b|\[U:[0-5]:\d+\]|\b\d{17}\b", "[Steam ID 已隐藏]");
                text = Replace(text, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", "[IP 已隐藏]");
                // Any run of two or more colon-terminated hex groups not preceded by a word
                // character is masked, so colon-separated digit groups count too.
                text = Replace(text, @"(?<![\w])(?:[0-9a-f]{0,4}:){2,}[0-9a-f:.%]*", "[IP 已隐藏]");
                // Drive or UNC paths run to the end of the line or to a quote, spaces included, so
                // "C:\Games\a b.txt is missing" loses the whole rest of the line.
                text = Replace(text, @"(?:[A-Z]:[\\/]|\\\\)[^\r\n""']*", "[本地路径已隐藏]");
                // The lookbehind skips slashes that follow a word character or colon, so "a/b" and
                // "://" are not treated as paths; the match stops at whitespace.
                return Replace(text, @"(?<![\w:])/(?:[^\s/""']+/)*[^\s""']*", "[本地路径已隐藏]");
            } catch {
                return "[内容无法安全显示]";
            }
        }

        /// <summary>
        /// Builds a candidate whose source has only id, kind and label set; status, encoding and
        /// freshness are filled in later by Collect and AnalyzeInto.
        /// </summary>
        private static Candidate At(string path, string id, string kind, string label, bool previous=false)
        {
            return new Candidate() { Path = path, Previous = previous, Source = new GameDiagnosticSource() { id = id, kind = kind, label = label } };
        }

        /// <summary>
        /// Only a null or empty payload is accepted; any key at all throws, so callers cannot pass
        /// paths or options.
        /// </summary>
        internal static void ValidatePayload(Dictionary<string, object> payload)
        {
            if (payload != null && payload.Count != 0) throw new Exception("日志诊断只接受空对象；界面不能提供路径、采集参数、修复或上传指令。");
        }

        /// <summary>
        /// Errors the helpers do not handle themselves, such as a null engine or null path parts,
        /// stop the remaining sources and leave a single collection-incomplete warning; the partial
        /// state is still finished and returned.
        /// </summary>
        public static GameDiagnosticsReport Read(Engine e)
        {
            // One State for the whole run, so the byte and entry budgets are shared by every
            // source below.
            var state = new State(DateTime.UtcNow);
            try {
                if (e == null) throw new ArgumentException();
                Collect(state, At(Path.Combine(e.User, "console.txt"), "console", "game-log", "游戏控制台"));
                Collect(state, At(Path.Combine(e.Data, "diagnostics", "launcher.log"), "launcher", "launcher-log", "启动器任务日志"));
                List<Candidate> logs = Discover(state, Path.Combine(e.User, "Logs"), "user-logs", false, "game-log", "游戏日志");
                int count = 0;
                // Newest write time first, with ordinal path order breaking ties so selection is
                // repeatable; ids follow that rank, so three logs become user-log-1 to user-log-3,
                // newest first.
                foreach (Candidate c in logs.OrderByDescending(c => c.Modified).ThenBy(c => c.Path, StringComparer.Ordinal).Take(4)) {
                    c.Source.id = "user-log-" + (++count);
                    Collect(state, c);
                }
                if (logs.Count > 4) state.Warn("collection-limit", "collection", "游戏日志超过文件数量预算，部分未读取。");

                // Crash candidates from the user and game directories are merged before ranking,
                // so the four newest are chosen across both roots.
                List<Candidate> crashes = Discover(state, e.User, "user-crashes", true, "jvm-crash", "用户目录 JVM 崩溃日志")
                    .Concat(Discover(state, e.Game, "game-crashes", true, "jvm-crash", "游戏目录 JVM 崩溃日志")).ToList();
                count = 0;
                foreach (Candidate c in crashes.OrderByDescending(c => c.Modified).ThenBy(c => c.Path, StringComparer.Ordinal).Take(4)) {
                    c.Source.id = "crash-" + (++count);
                    Collect(state, c);
                }
                if (crashes.Count > 4) state.Warn("collection-limit", "collection", "崩溃日志超过文件数量预算，部分未读取。");
                // Collected last and flagged previous, which makes every finding from it
                // historical and places it last in source ordering.
                Collect(state, At(Path.Combine(e.Data, "diagnostics", "launcher.log.previous"), "launcher-previous", "launcher-log", "启动器上一份任务日志", true));
            } catch {
                state.Warn("collection-incomplete", "collection", "部分日志读取失败，请查看日志来源和具体错误。");
            }
            return state.Finish();
        }

        /// <summary>
        /// Checks the root for reparse points, scans only its direct children, filters them by name
        /// and returns candidates with write times; a missing root returns an empty list with no
        /// warning.
        /// </summary>
        private static List<Candidate> Discover(State state, string root, string id, bool crashes, string kind, string label)
        {
            var files = new List<Candidate>();
            try {
                LauncherMaintenance.NoReparse(root);
                if (!Directory.Exists(root)) return files;
                foreach (string item in Directory.EnumerateFileSystemEntries(root)) {
                    // The post-decrement charges every entry, matching or not; once the budget is
                    // spent the counter is clamped from -1 back to 0, so later Discover calls stop
                    // at their first entry. With 128 entries left and a folder of 130, 128 are
                    // examined before the warning.
                    if (state.RemainingEntries-- <= 0) {
                        state.RemainingEntries = 0;
                        state.Warn("collection-limit", "collection", "目录发现达到累计条目上限，来源清单可能不完整。");
                        break;
                    }
                    string name = Path.GetFileName(item), ext = Path.GetExtension(name);
                    // Crash mode accepts only hs_err_pid<digits>.log names, case-insensitively
                    // through Has; other modes accept the .txt and .log extensions.
                    bool expected = crashes ? Has(name, @"^hs_err_pid[0-9]+\.log$") : ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) || ext.Equals(".log", StringComparison.OrdinalIgnoreCase);
                    if (!expected) continue;
                    try {
                        LauncherMaintenance.NoReparse(item);
                        FileInfo fi = new FileInfo(item);
                        // A directory carrying a log-like name is skipped without a warning.
                        if ((fi.Attributes & FileAttributes.Directory) != 0) continue;
                        Candidate c = At(item, id, kind, label);
                        c.Modified = fi.LastWriteTimeUtc;
                        files.Add(c);
                    } catch {
                        state.Warn("source-reparse", id, "一个候选来源未通过路径检查；未跟随该来源。");
                    }
                }
            } catch {
                state.Warn("source-reparse", id, "已知日志目录不可安全枚举，可能含重解析点或无法访问；未继续读取。");
            }
            return files;
        }

        /// <summary>
        /// Resolves the path the opened handle actually refers to and compares it
        /// case-insensitively with the requested full path; if the handle resolves elsewhere, for
        /// example through a link or a path change after the reparse check, it throws IOException,
        /// which Collect reports as unreadable.
        /// </summary>
        internal static void VerifyHandle(FileStream file, string expected)
        {
            var sb = new StringBuilder(32768);
            uint n = GetFinalPathNameByHandle(file.SafeFileHandle, sb, (uint)sb.Capacity, 0);
            // A zero return means failure, and a return at or above capacity is the required size
            // of a larger buffer; both are treated as failure.
            if (n == 0 || n >= sb.Capacity) throw new IOException();
            string actual = sb.ToString();
            // Strips the extended prefixes so the result matches GetFullPath output:
            // \\?\UNC\srv\share\x becomes \\srv\share\x, and \\?\C:\x becomes C:\x.
            if (actual.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) actual = @"\\" + actual.Substring(8);
            else if (actual.StartsWith(@"\\?\", StringComparison.Ordinal)) actual = actual.Substring(4);
            if (!string.Equals(Path.GetFullPath(expected), actual, StringComparison.OrdinalIgnoreCase)) throw new IOException();
        }

        /// <summary>
        /// Seeks to offset and loops until count bytes are filled, charging each chunk to the
        /// source and the shared budget even if the call later fails; a file that shrank since its
        /// length was taken gives a short read and an IOException.
        /// </summary>
        private static byte[] ReadBytes(State state, GameDiagnosticSource source, FileStream file, long offset, int count)
        {
            var result = new byte[count];
            file.Position = offset;
            int total = 0, n;
            while (total < count && (n = file.Read(result, total, count - total)) > 0) {
                total += n; source.bytesRead += n; state.RemainingBytes -= n;
            }
            if (total != count) throw new IOException();
            return result;
        }

        /// <summary>
        /// Registers the source, checks reparse points and the handle path, reads a head and either
        /// the whole file or a tail of complete lines, decodes, then hands text to AnalyzeInto. Any
        /// failure removes this source's findings and records the status.
        /// </summary>
        private static void Collect(State state, Candidate c)
        {
            var source = c.Source;
            // Read adds at most eleven sources, so this cap only matters for other callers; a
            // source over the cap is not listed.
            if (state.Sources.Count >= 12) { state.Warn("collection-limit", "collection", "日志来源数量超过上限，未继续读取。"); return; }
            // Added before any check so rejected and unreadable sources still appear in the
            // report.
            state.Sources.Add(source);
            try { LauncherMaintenance.NoReparse(c.Path); } catch { source.status = "rejected"; state.Warn("source-reparse", source.id, "来源路径含重解析点或无法安全核对；未读取。"); return; }

            try {
                // A missing file leaves the source listed with no status and no warning; only a
                // directory at that path is reported.
                if (!File.Exists(c.Path)) {
                    if (Directory.Exists(c.Path)) { source.status = "rejected"; state.Warn("source-unreadable", source.id, "预期文本日志位置是目录，未读取。"); }
                    return;
                }
                // Sharing allows the game to keep writing or deleting the file, which is why
                // ReadBytes insists on exact counts.
                using (var file = new FileStream(c.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    VerifyHandle(file, c.Path);
                    // The length is captured once, and every later offset is computed from it.
                    long raw = file.Length;
                    DateTime modified = File.GetLastWriteTimeUtc(c.Path);
                    source.modifiedUtc = modified.ToString("o");
                    if (raw > FileCeiling) { source.status = "rejected"; state.Warn("source-oversized", source.id, "文本来源超过安全大小上限，未读取。"); return; }

                    // With 100 KB of budget left and a 1 MB file, count becomes 100 KB and the
                    // source is marked truncated.
                    int allowed = Math.Min(FileBytes, state.RemainingBytes);
                    if (allowed < 4) { source.status = "skipped"; state.Warn("collection-limit", "collection", "已达到日志读取大小上限，部分来源未读取。"); return; }
                    int count = (int)Math.Min(raw, allowed);
                    source.truncated = raw > count;
                    // Crash logs keep an 8 KB head for their header lines; other logs read only 3
                    // bytes, enough for BOM detection.
                    var head = ReadBytes(state, source, file, 0, Math.Min(source.kind == "jvm-crash" ? 8192 : 3, count));
                    Encoding encoding; string encodingName;
                    int bom = Bom(head, out encoding, out encodingName); source.encoding = encodingName;
                    bool legacy = false;
                    // The whole file fits, so the rest after the head is read and decoded past the
                    // BOM; the legacy fallback is allowed only when no BOM was found.
                    if (!source.truncated) {
                        var rest = ReadBytes(state, source, file, head.Length, count - head.Length);
                        var bytes = head.Concat(rest).ToArray();
                        AnalyzeInto(state, source, Decode(bytes, bom, bytes.Length - bom, encoding, bom == 0, ref legacy), modified, c.Previous);
                    } else {
                        // The head counts against count, so the tail is the last count - head
                        // bytes and ends at the length captured above.
                        int payload = count - head.Length;
                        long tailOffset = raw - payload;
                        // Keeps the UTF-16 tail on a code-unit boundary relative to the BOM. With
                        // a 2-byte BOM and tailOffset 1001, (999 & 1) is 1, so reading starts at
                        // 1002 and payload shrinks by one, still ending at the file end.
                        if (source.encoding.StartsWith("utf-16", StringComparison.Ordinal) && ((tailOffset - bom) & 1) != 0) { tailOffset++; payload--; }
                        var tail = ReadBytes(state, source, file, tailOffset, payload);
                        // Text starts after the first LF and ends after the last one, dropping
                        // partial first and last lines; a tail "abc\nA\nB\npart" decodes to
                        // "A\nB\n". With no LF at all, the text is empty.
                        int lineStart = TailLineStart(tail, source.encoding);
                        if (lineStart < 0) lineStart = tail.Length;
                        int headLimit = HeadLineEnd(tail, source.encoding);
                        string tailText = Decode(tail, lineStart, Math.Max(0, headLimit - lineStart), encoding, bom == 0, ref legacy);
                        if (source.kind == "jvm-crash") {
                            // The crash head is cut at its last complete line, skipping the BOM,
                            // and its legacy flag is merged into the source's.
                            int headStop = HeadLineEnd(head, source.encoding); bool legacyHead = false;
                            string headText = Decode(head, bom, Math.Max(0, headStop - bom), encoding, bom == 0, ref legacyHead);
                            legacy |= legacyHead;
                            string[] tailLines = tailText.Split('\n');
                            // Caps tail lines so head lines plus tail lines stay within LineLimit,
                            // so AnalyzeInto's own cap cannot drop the header. A 100-line head
                            // leaves 4096 - 100 - 1 = 3995 tail lines.
                            int retain = Math.Max(0, LineLimit - headText.Split('\n').Length - 1);
                            if (tailLines.Length > retain) { tailText = string.Join("\n", tailLines.Skip(tailLines.Length - retain)); state.Warn("collection-limit", source.id, "尾部行数超过分析上限，已为崩溃头部保留分析预算。"); }
                            AnalyzeInto(state, source, headText + "\n" + tailText, modified, c.Previous);
                            state.Warn("source-truncated", source.id, "崩溃日志仅保留有界头部及尾部完整行，中间部分未分析。");
                        } else {
                            AnalyzeInto(state, source, tailText, modified, c.Previous);
                            state.Warn("source-truncated", source.id, "日志仅保留有界尾部完整行，较早内容未分析。");
                        }
                    }
                    // Set when any decode had to fall back, so the source's reported encoding is
                    // relabeled.
                    if (legacy) { source.encoding = "gb18030"; state.Warn("legacy-encoding", source.id, "非 BOM 日志不是有效 UTF-8，已严格按 GB18030 读取；请核对原始日志编码。"); }
                    source.status = "read";
                }
            } catch (DecoderFallbackException) {
                source.status = "rejected"; state.Findings.RemoveAll(f => f.source == source.id);
                state.Warn("source-encoding", source.id, "日志编码无效或为二进制，未用于结论。");
            } catch {
                source.status = "unreadable"; state.Findings.RemoveAll(f => f.source == source.id);
                state.Warn("source-unreadable", source.id, "来源无法读取或读取期间已改变；未将不可读来源视为正常。");
            }
        }

        /// <summary>
        /// Returns the BOM length: 3 for UTF-8, 2 for either UTF-16 order, or 0 with strict UTF-8
        /// assumed. Each encoding throws on invalid bytes, and a 0 result is what permits the
        /// legacy fallback in Decode.
        /// </summary>
        private static int Bom(byte[] head, out Encoding encoding, out string name)
        {
            encoding = new UTF8Encoding(false, true); name = "utf-8";
            if (head.Length >= 3 && head[0] == 0xef && head[1] == 0xbb && head[2] == 0xbf) return 3;
            if (head.Length >= 2 && head[0] == 0xff && head[1] == 0xfe) { encoding = new UnicodeEncoding(false, false, true); name = "utf-16le"; return 2; }
            if (head.Length >= 2 && head[0] == 0xfe && head[1] == 0xff) { encoding = new UnicodeEncoding(true, false, true); name = "utf-16be"; return 2; }
            return 0;
        }

        /// <summary>
        /// Strict decode first; only when fallback is allowed does it retry strictly with the code
        /// page Collect later reports as gb18030, setting legacy. Text containing NUL or any
        /// control character other than CR, LF or TAB is then treated as binary by throwing
        /// DecoderFallbackException.
        /// </summary>
        private static string Decode(byte[] data, int offset, int count, Encoding encoding, bool fallback, ref bool legacy)
        {
            string value;
            try { value = encoding.GetString(data, offset, count); }
            catch (DecoderFallbackException) {
                if (!fallback) throw;
                value = Encoding.GetEncoding(54936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(data, offset, count);
                legacy = true;
            }
            if (value.Any(c => c == '\0' || char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')) throw new DecoderFallbackException();
            return value;
        }

        /// <summary>
        /// Returns the index just past the first LF, or -1 if there is none; UTF-16 is scanned in
        /// 2-byte steps from index 0 and matches the LF unit in the detected byte order.
        /// </summary>
        private static int TailLineStart(byte[] data, string name)
        {
            if (name == "utf-16le" || name == "utf-16be") {
                for (int i = 0; i + 1 < data.Length; i += 2) if (name == "utf-16le" ? data[i] == 10 && data[i + 1] == 0 : data[i] == 0 && data[i + 1] == 10) return i + 2;
            } else for (int i = 0; i < data.Length; i++) if (data[i] == 10) return i + 1;
            return -1;
        }

        /// <summary>
        /// Returns the index just past the last LF, scanning backward, or 0 if there is none;
        /// UTF-16 scanning starts at Length - 2 in 2-byte steps.
        /// </summary>
        private static int HeadLineEnd(byte[] data, string name)
        {
            if (name == "utf-16le" || name == "utf-16be") {
                for (int i = data.Length - 2; i >= 0; i -= 2) if (name == "utf-16le" ? data[i] == 10 && data[i + 1] == 0 : data[i] == 0 && data[i + 1] == 10) return i + 2;
            } else for (int i = data.Length - 1; i >= 0; i--) if (data[i] == 10) return i + 1;
            return 0;
        }

        /// <summary>
        /// Analyzes caller-supplied text as a console source, capped to FileBytes characters; with
        /// no modification time, lines without verified stamps get an unknown date.
        /// </summary>
        internal static GameDiagnosticsReport Analyze(string text, DateTime now)
        {
            var state = new State(now);
            var source = new GameDiagnosticSource() { id = "console", kind = "game-log", label = "游戏控制台", status = "read", encoding = "utf-8" };
            state.Sources.Add(source);
            AnalyzeInto(state, source, Limit(text ?? "", FileBytes), null, false);
            return state.Finish();
        }

        /// <summary>
        /// Accepts a leading ISO-8601 stamp with an offset, or a LOG/ERROR/WARN prefix followed
        /// after '&gt;' by a local dd-MM-yyyy HH:mm:ss stamp. A line that looks dated but cannot be
        /// trusted is marked unverified with a warning and returns null.
        /// </summary>
        private static DateTime? Timestamp(State state, GameDiagnosticSource source, string line, out bool unverified)
        {
            unverified = false;
            var iso = Match(line, @"^\s*(\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(?:\.\d+)?(?:Z|[+-]\d\d:\d\d))"); DateTime dt;
            var legacy = Match(line, @"^(?:LOG|ERROR|WARN)\s*:.*?>\s*(\d\d-\d\d-\d{4} \d\d:\d\d:\d\d)");
            // A line carrying only the "t:" counter form never yields a time, so it always ends up
            // unverified.
            bool evidence = iso.Success || legacy.Success || Has(line, @"^(?:LOG|ERROR|WARN)\s*:.*?\bt:\s*\d+");
            if (iso.Success && DateTime.TryParse(iso.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt)) {
                // Stamps more than five minutes after Now are rejected and fall through to the
                // unverified path.
                if (dt <= state.Now.AddMinutes(5)) return dt;
            } else if (legacy.Success && DateTime.TryParseExact(legacy.Groups[1].Value, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) {
                // Local times skipped or repeated by a daylight-saving change cannot be mapped to
                // one UTC instant, so they are left unverified.
                if (!TimeZoneInfo.Local.IsInvalidTime(dt) && !TimeZoneInfo.Local.IsAmbiguousTime(dt)) { dt = TimeZoneInfo.ConvertTimeToUtc(dt); if (dt <= state.Now.AddMinutes(5)) return dt; }
            }
            if (evidence) { unverified = true; state.Warn("source-age-unknown", source.id, "证据时间格式无法核实、时间在未来或本地时间不明确；未沿用文件修改时间证明近期。"); }
            return null;
        }

        /// <summary>
        /// Strips the ISO stamp, the LOG/ERROR/WARN prefix up to the first '&gt;', a JVM warning
        /// prefix, and a leading local stamp, in that order, so Rule's ^-anchored patterns see the
        /// message itself.
        /// </summary>
        private static string Body(string line)
        {
            line = Replace(line, @"^\s*\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(?:\.\d+)?(?:Z|[+-]\d\d:\d\d)\s*", "");
            line = Replace(line, @"^(?:LOG|ERROR|WARN)\s*:.*?>\s*", "");
            line = Replace(line, @"^(?:OpenJDK|Java HotSpot\(TM\)) (?:64-Bit )?Server VM warning:\s*(?:INFO:\s*)?", "");
            return Replace(line, @"^\d\d-\d\d-\d{4} \d\d:\d\d:\d\d\s*", "").Trim();
        }

        /// <summary>
        /// Walks lines in order, carrying the last verified stamp forward to undated lines such as
        /// stack frames. An unverified stamp blocks both carried and file times until the next
        /// verified one, and each rule match updates one finding per rule and source.
        /// </summary>
        private static void AnalyzeInto(State state, GameDiagnosticSource source, string text, DateTime? modified, bool previous)
        {
            string[] lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (lines.Length > LineLimit) { state.Warn("collection-limit", source.id, "日志行数超过分析上限，仅分析最后的有界行。"); lines = lines.Skip(lines.Length - LineLimit).ToArray(); }
            DateTime? latestEvidence = null, currentEvidence = null; bool currentUnverified = false;
            bool currentHistorical = true; string previousBody = ""; string previousRaw = "";
            foreach (string raw in lines) {
                // An overlong line is skipped and clears the previous-line context so the next
                // line cannot pair with it.
                if (raw.Length > LineLimit) { state.Warn("collection-limit", source.id, "一行日志超过安全长度上限，已略过该行。"); previousBody = previousRaw = ""; continue; }
                bool unverified; DateTime? timestamp = Timestamp(state, source, raw, out unverified);
                if (unverified) { currentEvidence = null; currentUnverified = true; }
                else if (timestamp.HasValue) {
                    currentEvidence = timestamp;
                    currentUnverified = false;
                    if (!latestEvidence.HasValue || timestamp.Value > latestEvidence.Value) latestEvidence = timestamp;
                }
                // A stamped line uses its own time, an undated one the last verified stamp or else
                // the file time; after a verified stamp at T, a following "at ..." frame is dated
                // T.
                DateTime? eventTime = timestamp ?? (currentUnverified ? null : currentEvidence ?? modified);
                // Historical means from the previous file, undated, older than 24 hours, or more
                // than five minutes ahead of Now.
                bool historical = previous || !eventTime.HasValue || eventTime.Value < state.Now.AddHours(-24) || eventTime.Value > state.Now.AddMinutes(5);
                string body = Body(raw);
                // The previous body is passed only when both lines share a time class, so a frame
                // is never paired with a line from a different class.
                string rule = Rule(body, currentHistorical == historical ? previousBody : "", source.kind);
                // An instrumentation match made on a stack frame keeps the exception line before
                // it as evidence as well.
                bool assertion = rule == "instrumentation-failure" && Has(body, @"^at\s+");
                string[] evidence = assertion ? new[] { previousRaw, raw } : new[] { raw };
                previousBody = body; previousRaw = raw; currentHistorical = historical;
                if (rule == null) continue;
                var finding = state.Findings.FirstOrDefault(f => f.id == rule && f.source == source.id);
                if (finding == null) {
                    // At most 24 findings overall; new rules past that are dropped with a warning,
                    // but existing findings keep updating.
                    if (state.Findings.Count >= 24) { state.Warn("collection-limit", "collection", "诊断发现达到数量上限，部分附加错误未展示。"); continue; }
                    finding = Finding(rule, source.id); state.Findings.Add(finding);
                } else if (finding.historical != historical || assertion) {
                    finding.evidence = new string[0];
                }
                // Evidence is sanitized, cut to 384 characters and deduplicated, and only the
                // three latest distinct lines are kept.
                finding.evidence = (finding.evidence ?? new string[0]).Concat(evidence.Select(line => Limit(Sanitize(line), 384))).Distinct().Reverse().Take(3).Reverse().ToArray();
                finding.historical = historical;
            }
            // The source is dated by its newest verified stamp, else by the file time, unless an
            // unverified stamp was the last one seen.
            DateTime? dated = latestEvidence ?? (currentUnverified ? null : modified);
            source.newestEvidenceUtc = latestEvidence.HasValue ? latestEvidence.Value.ToString("o") : "";
            source.historical = previous || !dated.HasValue || dated.Value < state.Now.AddHours(-24) || dated.Value > state.Now.AddMinutes(5);
            source.freshness = dated == null ? "unknown" : source.historical ? "historical" : "recent";
            if (dated == null) state.Warn("source-age-unknown", source.id, "该日志没有有效时间记录，显示为时间未知。");
        }

        /// <summary>
        /// Launcher logs are matched only against the launcher patterns; other logs go through a
        /// fixed order where the first match wins, so "Caused by: java.lang.OutOfMemoryError: Java
        /// heap space" yields java-heap-exhausted.
        /// </summary>
        private static string Rule(string body, string previous, string kind)
        {
            if (kind == "launcher-log") {
                if (Has(body, @"^(?:.*?·\s*)?Steam (?:订阅状态同步超时.*phase=subscription-sync|订阅被拒绝.*phase=subscription-result|订阅确认超时)")) return "subscription-not-confirmed";
                // Matches lines where failed or partial sits between two "·" separators after some
                // leading text.
                return Has(body, @"^.+?·\s*(?:failed|partial)\s*·") ? "launcher-task-failure" : null;
            }
            if (Has(body, @"^(?:#\s*)?(?:agent library failed to init\s*:\s*instrument|Could not find agent library\s+|Error opening zip file or JAR manifest missing\s*:)")) return "agent-load-failure";
            bool assertion = Has(body, @"^\*+\s*java\.lang\.instrument\s+ASSERTION FAILED");
            // A loadAgent stack frame counts only when the previous body is a java exception or
            // error line mentioning agent.
            bool sunInstrument = Has(body, @"^at\s+(?:java\.instrument/)?sun\.instrument\.InstrumentationImpl\.loadAgent[0-9]*\(") &&
                Has(previous, @"^(?:Caused by:\s*)?java\.[\w.]+(?:Exception|Error)\b.*agent");
            if (assertion || sunInstrument) return "instrumentation-failure";
            if (Has(body, @"^(?:(?:ERROR|WARN)\s*:\s*|Caused by:\s*|Exception in thread\s+""[^""]*""\s*)?java\.lang\.OutOfMemoryError\s*:\s*(?:Java heap space|GC overhead limit exceeded)\b"))
                return "java-heap-exhausted";
            if (Has(body, @"^(?:#\s*)?(?:Native memory allocation\b.*\bfailed\b|os::commit_memory\b.*\bfailed\b|There is insufficient memory for the Java Runtime Environment\b|Could not reserve enough space for\b.*\bobject heap\b)"))
                return "native-memory-allocation";
            if (Has(body, @"^(?:(?:ERROR|WARN)\s*:\s*|Caused by:\s*|Exception in thread\s+""[^""]*""\s*)?java\.lang\.(?:ClassNotFoundException|NoClassDefFoundError)\s*:\s*\S+"))
                return "missing-java-class";
            if (Has(body, @"^(?:(?:ERROR|WARN)\s*:\s*)?(?:required mod\s+""[^""]+""\s+not found|missing required (?:mod |mod dependency|dependency)\b)")) return "missing-mod-dependency";
            if (Has(body, @"^(?:(?:ERROR|WARN)\s*:\s*)?duplicate mod(?:\s+ID)?\s*[:=]\s*\S+")) return "duplicate-mod";
            if (Has(body, @"^#\s*EXCEPTION_ACCESS_VIOLATION\s+\(0x[0-9a-f]+\)")) return "native-access-violation";
            return null;
        }

        /// <summary>
        /// Maps a rule id to fixed texts; duplicate-mod, subscription-not-confirmed and the default
        /// launcher case are warnings, every other listed rule is an error, and confidence is
        /// always confirmed. Unknown ids fall into the default.
        /// </summary>
        private static GameDiagnosticFinding Finding(string rule, string source)
        {
            string severity = "error", title, message, next;
            switch (rule) {
                case "agent-load-failure": title = "JVM 加载代理失败"; message = "日志明确记录代理初始化或载入失败；尚不能确认是哪个模组或配置导致。"; next = "人工检查启动代理参数及对应加载器文件是否匹配当前版本。"; break;
                case "instrumentation-failure": title = "Java instrumentation 错误"; message = "日志记录 instrumentation 断言或加载代理异常；旧代理、冲突或版本问题仍属可能原因。"; next = "核对最近变更和启动代理配置，保留该异常行供进一步排查。"; break;
                case "java-heap-exhausted": title = "Java 堆内存错误"; message = "日志明确记录 JVM 堆空间或 GC 开销错误；这不证明系统交换空间不足。"; next = "人工核对游戏负载、模组使用和配置的堆内存，结合系统余量判断。"; break;
                case "native-memory-allocation": title = "JVM 内存分配或提交失败"; message = "日志明确记录分配或预留失败；系统提交限制、可用内存或堆设置是待核实原因，未确认页面文件故障。"; next = "人工核对系统内存及提交用量、游戏堆设置；本工具不会修改页面文件。"; break;
                case "missing-java-class": title = "Java 类加载错误"; message = "日志明确记录类无法加载或初始化；依赖缺失或版本不匹配需进一步核对，命名空间不证明某个模组是元凶。"; next = "按异常中的类名核对依赖与兼容版本；初始化错误不等于类文件缺失。"; break;
                case "missing-mod-dependency": title = "游戏报告模组依赖未满足"; message = "游戏日志记录必需模组或依赖未找到；没有据此安装或更改任何模组。"; next = "人工核对所需模组 ID、已安装版本和加载列表。"; break;
                case "duplicate-mod": severity = "warning"; title = "游戏报告重复模组标识"; message = "日志记录重复模组 ID；这本身不证明是崩溃原因。"; next = "人工检查该标识的本地来源及加载清单，先核对再决定处理。"; break;
                case "native-access-violation": title = "JVM 原生访问冲突"; message = "崩溃日志记录原生访问冲突；驱动或原生库问题仅为可能原因，不能归因某模组或判断 GPU 性能。"; next = "保留错误签名，人工核对发生时间、版本与最近变更。"; break;
                case "subscription-not-confirmed": severity = "warning"; title = "启动器订阅确认记录未完成"; message = "记录中的启动器任务未能确认订阅标志或结果；这不证明当前账号仍未订阅，也不是游戏崩溃证据。"; next = "在 Steam 中人工刷新当前订阅及工坊状态，再核对启动器任务结果。"; break;
                default: severity = "warning"; title = "启动器任务记录失败或部分完成"; message = "启动器操作失败或部分完成，请查看对应任务记录。"; next = "人工查看对应任务及当前文件状态，再决定是否重试。"; break;
            }
            return new GameDiagnosticFinding() { id = rule, severity = severity, confidence = "confirmed", title = Sanitize(title), message = Sanitize(message), source = source, nextStep = Sanitize(next) };
        }

        /// <summary>
        /// Per-run accumulator shared by Read, Discover, Collect and AnalyzeInto; nothing here is
        /// static, so separate runs do not share budgets.
        /// </summary>
        private sealed class State
        {
            public readonly DateTime Now; // already UTC
            public readonly List<GameDiagnosticFinding> Findings = new List<GameDiagnosticFinding>();
            public readonly List<GameDiagnosticWarning> Warnings = new List<GameDiagnosticWarning>();
            public readonly List<GameDiagnosticSource> Sources = new List<GameDiagnosticSource>();
            public int RemainingBytes = TotalBytes, RemainingEntries = EntryLimit;
            /// <summary>
            /// ToUniversalTime treats Local and Unspecified kinds as local time, so age comparisons
            /// always happen in UTC.
            /// </summary>
            public State(DateTime now) { Now = now.ToUniversalTime(); }

            /// <summary>
            /// Keeps at most 16 warnings and one per id and source pair, so only the first message
            /// wins; for example, Timestamp's source-age-unknown suppresses the later one from
            /// AnalyzeInto for the same source.
            /// </summary>
            public void Warn(string id, string source, string message)
            {
                if (Warnings.Count < 16 && !Warnings.Any(w => w.id == id && w.source == source))
                    Warnings.Add(new GameDiagnosticWarning() { id = id, source = source, message = Limit(Sanitize(message), 512) });
            }

            /// <summary>
            /// Orders findings by errors first, then warnings, then source order, then ordinal id,
            /// and keeps 24. The text lists sources, findings with evidence, then warnings, capped
            /// at 48000 characters; sources with no status print an empty field.
            /// </summary>
            public GameDiagnosticsReport Finish()
            {
                var shown = Findings.OrderBy(f => f.severity == "error" ? 0 : f.severity == "warning" ? 1 : 2)
                    .ThenBy(f => Sources.FindIndex(s => s.id == f.source)).ThenBy(f => f.id, StringComparer.Ordinal).Take(24).ToArray();
                var text = new StringBuilder("OZL 游戏与启动器日志报告\n检查时间：" + Now.ToString("o") + "\n");
                foreach (var s in Sources) text.AppendLine("来源：" + s.label + " · " + s.status + " · " + s.freshness + " · " + s.encoding + " · " + s.bytesRead + " bytes" + (s.truncated ? " · 仅保留有界片段" : ""));
                foreach (var f in shown) {
                    text.AppendLine("[" + f.severity + " / " + f.confidence + (f.historical ? " / 历史记录／时间未知" : " / 近期日志") + "] " + f.title + " · " + f.source);
                    text.AppendLine(f.message);
                    foreach (var ev in f.evidence) text.AppendLine("  " + ev);
                    text.AppendLine("建议：" + f.nextStep);
                }
                foreach (var w in Warnings) text.AppendLine("提醒：" + w.source + " · " + w.message);
                return new GameDiagnosticsReport() { checkedUtc = Now.ToString("o"), findings = shown, warnings = Warnings.ToArray(), sources = Sources.ToArray(), reportText = Limit(text.ToString(), 48000) };
            }
        }

        /// <summary>
        /// Modified is used only for ranking discovered files, and Previous forces every finding
        /// from the source to be historical.
        /// </summary>
        private sealed class Candidate
        {
            public string Path;
            public GameDiagnosticSource Source;
            public DateTime Modified;
            public bool Previous;
        }
    }
}
