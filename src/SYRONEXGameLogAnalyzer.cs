/*
 * Turns game log text into sanitized, grouped issues and a timeline of connection and world-entry
 * attempts for each session. AnalyzeCore opens each input and Read splits its characters into
 * lines. ParseLine then either records a session Event, opens a Block, or adds frames and evidence
 * to the open Block. After all input is read, Finish calls Resolve for each session to build
 * attempts from the ordered events, ties every block to an attempt and a phase, and explains it as
 * an issue. Issues are merged by GroupKey under an 80-group cap, and Export renders the text
 * report. Per-call state lives in one Analysis object; only the regex cache is shared between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Globalization;

namespace SYRONEX
{
    internal static class GameLogAnalyzer
    {
        /// <summary>
        /// Every cached regex gets this match timeout. Sanitize and the line delegate in Read catch
        /// RegexMatchTimeoutException, so a pathological line yields placeholder text or a warning
        /// instead of stalling the read.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Regex cache keyed by pattern text and shared by every call; it is reached only through
        /// Pattern, which locks it. NetworkRecord builds patterns from escaped names, so each
        /// distinct name adds one entry.
        /// </summary>
        private static readonly Dictionary<string, Regex> Patterns = new Dictionary<string, Regex>();
        /// <summary>
        /// Cap on distinct issue groups in Finish; once reached, a new group gets in only by
        /// evicting the lowest-ranked one.
        /// </summary>
        private const int MaxIssues = 80;
        /// <summary>
        /// Frames kept per block or merged issue; AddFrame silently ignores frames beyond this.
        /// </summary>
        private const int MaxFrames = 16;
        /// <summary>
        /// Evidence lines per block: Evidence drops extras and flags truncation, while
        /// EssentialEvidence overwrites the last slot instead.
        /// </summary>
        private const int MaxEvidence = 12;
        /// <summary>
        /// Characters kept per line, applied both while Read assembles a line and again inside
        /// Sanitize.
        /// </summary>
        private const int MaxLine = 8192;
        /// <summary>
        /// Per-session event cap enforced by AddEvent.
        /// </summary>
        private const int MaxEvents = 8192;
        /// <summary>
        /// Character budgets, not byte budgets: 64 Mi characters per source, checked in Read, and
        /// 256 Mi characters across all sources, checked in both AnalyzeCore and Read.
        /// </summary>
        private const long FileChars = 64L * 1024 * 1024;
        private const long TotalChars = 256L * 1024 * 1024;

        /// <summary>
        /// A state-change line (connecting, accepted, entered, loading, failures, thread exit)
        /// recorded for a session; Resolve fills in Attempt later.
        /// </summary>
        private sealed class Event
        {
            internal string Kind;
            internal string Source;
            /// <summary>
            /// Text is filled only for thread-exit events, so Resolve can attach that line as
            /// evidence to a startup block.
            /// </summary>
            internal string Text;
            internal int Line;
            /// <summary>
            /// Value of Analysis.Order when the line was parsed; it serves as the ordering whenever
            /// timestamps are missing on either side of a comparison.
            /// </summary>
            internal int Order;
            internal DateTime? Time;
            internal GameLogAttempt Attempt;
        }
        /// <summary>
        /// Collects events, blocks and attempts from every input that shares a session key, so
        /// paired logs from several files are resolved as one timeline.
        /// </summary>
        private sealed class Session
        {
            /// <summary>
            /// Sanitized form of the key; the lookup map in Analysis is keyed by the raw key.
            /// </summary>
            internal string Key;
            internal readonly List<Event> Events = new List<Event>();
            internal readonly List<Block> Blocks = new List<Block>();
            internal readonly List<GameLogAttempt> Attempts = new List<GameLogAttempt>();
        }
        /// <summary>
        /// One observed problem: the line that opened it, plus the stack frames and evidence lines
        /// that follow until ParseLine flushes it into its session.
        /// </summary>
        private sealed class Block
        {
            internal string Message;
            internal string Severity;
            internal string Type;
            internal string Source;
            /// <summary>
            /// When set, GroupKey groups on this resource identity instead of the full message, and
            /// frame lines and functions drop out of the key.
            /// </summary>
            internal string Family;
            internal int Line;
            internal int Order;
            internal DateTime? Time;
            /// <summary>
            /// Set when an entry event arrives while this block is open; Finish then reports the
            /// block's phase as runtime.
            /// </summary>
            internal bool Runtime;
            /// <summary>
            /// A non-warning line naming a required asset or resource. It makes the block primary
            /// and, in a failed attempt, blocking.
            /// </summary>
            internal bool Required;
            internal bool Fatal;
            /// <summary>
            /// Set when evidence was dropped or cut; Finish turns it into a report warning.
            /// </summary>
            internal bool EvidenceTruncated;
            internal readonly List<GameLogFrame> Frames = new List<GameLogFrame>();
            internal readonly List<GameLogEvidence> Evidence = new List<GameLogEvidence>();
        }
        /// <summary>
        /// Mutable state for a single analysis call, passed through Read, ParseLine, Resolve and
        /// Finish.
        /// </summary>
        private sealed class Analysis
        {
            /// <summary>
            /// Running character count across all sources, compared with TotalChars.
            /// </summary>
            internal long Chars;
            /// <summary>
            /// Incremented once per line before it is parsed, so events and blocks get an
            /// increasing sequence across all inputs in reading order.
            /// </summary>
            internal int Order;
            internal CancellationToken Cancellation;
            /// <summary>
            /// Optional predicate from AnalyzeStartupText; issues it accepts gain 1000 retention
            /// priority, and it changes how ties are broken at the group cap.
            /// </summary>
            internal Func<GameLogIssue, bool> Eligible;
            /// <summary>
            /// The report starts as unknown; AnalyzeCore replaces origin with the first source's
            /// kind.
            /// </summary>
            internal readonly GameLogReport Report = new GameLogReport { checkedUtc = DateTime.UtcNow.ToString("o"), origin = "imported", state = "unknown", stage = "unknown" };
            internal readonly List<GameLogSource> Sources = new List<GameLogSource>();
            internal readonly List<string> Warnings = new List<string>();
            internal readonly List<Session> Sessions = new List<Session>();
            internal readonly Dictionary<string, Session> SessionMap = new Dictionary<string, Session>();

            /// <summary>
            /// Every call marks the report incomplete, even when the text is not stored; at most 24
            /// distinct warning texts are kept.
            /// </summary>
            internal void Warn(string text)
            {
                Report.incomplete = true;
                if (Warnings.Count < 24 && !Warnings.Contains(text)) Warnings.Add(text);
            }
            /// <summary>
            /// A null key becomes the empty key. Sessions keeps first-seen order, and attempt ids
            /// use that position.
            /// </summary>
            internal Session GetSession(string key)
            {
                key = key ?? "";
                Session session;
                if (!SessionMap.TryGetValue(key, out session))
                {
                    session = new Session { Key = Sanitize(key) };
                    SessionMap[key] = session;
                    Sessions.Add(session);
                }
                return session;
            }
            internal void AddEvent(Session session, string kind, string source, int line, DateTime? time, string raw)
            {
                // Past the cap only the event is dropped; the same line can still open or extend a
                // block.
                if (session.Events.Count >= MaxEvents) { Warn("会话状态事件达到 8192 条上限。"); return; }
                session.Events.Add(new Event { Kind = kind, Source = source, Line = line, Time = time, Order = Order, Text = kind == "thread-exit" ? Limit(Sanitize(raw), 800) : "" });
            }
        }

        /// <summary>
        /// Returns the cached case-insensitive, culture-invariant regex, creating it on first use.
        /// The lock covers both the lookup and the insertion because Dictionary does not support
        /// concurrent writers.
        /// </summary>
        private static Regex Pattern(string p)
        {
            lock (Patterns)
            {
                Regex r;
                if (!Patterns.TryGetValue(p, out r))
                {
                    r = new Regex(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout);
                    Patterns[p] = r;
                }
                return r;
            }
        }
        /// <summary>
        /// Null input is matched as an empty string, so Has(null, p) returns false rather than
        /// throwing.
        /// </summary>
        private static Match Match(string s, string p) { return Pattern(p).Match(s ?? ""); }
        private static bool Has(string s, string p) { return Match(s, p).Success; }
        /// <summary>
        /// Unlike Match, this does not turn null into an empty string; its callers pass text that
        /// Limit or the line reader has already made non-null.
        /// </summary>
        private static string Replace(string s, string p, string replacement)
        { return Pattern(p).Replace(s, replacement); }
        private static bool Contains(string s, string part)
        { return s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// Null becomes empty; for example, Limit("abcdef", 4) gives "abcd".
        /// </summary>
        private static string Limit(string s, int n) { s = s ?? ""; return s.Length <= n ? s : s.Substring(0, n); }

        /// <summary>
        /// Cuts text to MaxLine, then masks credential assignments, bearer tokens, Steam IDs, IPv4
        /// and colon-separated address forms, drive, UNC and slash-rooted paths, and strips control
        /// characters except tab. A regex timeout replaces the whole text with a fixed placeholder
        /// rather than returning partly masked text.
        /// </summary>
        internal static string Sanitize(string text)
        {
            try
            {
                string s = Limit(text, MaxLine);
                // The whole rest of the line after the key is replaced, so "token: abc def"
                // becomes "credential=[已隐藏]" and nothing else on that line after the key survives.
                s = Replace(s, @"\b(?:password|passwd|userPassword|serverPassword|username|user[_-]?name|account|login|token|ticket|authorization|userCipher|serverCipher|access[_-]?token|refresh[_-]?token|api[_-]?(?:token|key)|session[_-]?token)(?:\\*[""'])?\s*[=:]\s*[^\r\n]*", "credential=[已隐藏]");
                s = Replace(s, @"\bBearer\s+[^\r\n""']+", "Bearer [已隐藏]");
                // Any standalone 17-digit number is masked as a Steam ID, whatever it actually is.
                s = Replace(s, @"\bSTEAM_[0-5]:[01]:\d+\b|\[U:[0-5]:\d+\]|\b\d{17}\b", "[Steam ID 已隐藏]");
                s = Replace(s, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", "[IP 已隐藏]");
                s = Replace(s, @"(?<![\w])(?:[0-9a-f]{0,4}:){2,}[0-9a-f:.%]*", "[IP 已隐藏]");
                s = Replace(s, @"(?:[A-Z]:[\\/]|\\\\)[^\r\n""'<>]*", "[本地路径已隐藏]");
                s = Replace(s, @"(?<![\w:])/(?:[^\s/""']+/)*[^\s""']*", "[本地路径已隐藏]");
                // Removing CR, LF and other control characters keeps each piece of evidence on one
                // line in the exported text.
                return new string(s.Where(c => !char.IsControl(c) || c == '\t').ToArray());
            }
            catch (RegexMatchTimeoutException) { return "[内容无法安全显示]"; }
        }

        /// <summary>
        /// Analyzes a single text buffer with no retention predicate.
        /// </summary>
        internal static GameLogReport AnalyzeText(string text, string origin)
        {
            return AnalyzeBuffer(text, origin, null);
        }
        /// <summary>
        /// Same as AnalyzeText, but issues accepted by eligible are favored when the 80-group cap
        /// forces eviction.
        /// </summary>
        internal static GameLogReport AnalyzeStartupText(string text, string origin, Func<GameLogIssue, bool> eligible)
        {
            return AnalyzeBuffer(text, origin, eligible);
        }
        /// <summary>
        /// Wraps the string as a single input with id and session "buffer". The reader is created
        /// from the captured string when Open is called. Cancellation is not possible here.
        /// </summary>
        private static GameLogReport AnalyzeBuffer(string text, string origin, Func<GameLogIssue, bool> eligible)
        {
            string value = text ?? "";
            var report = AnalyzeCore(new[] { new GameLogInput {
                Id = "buffer", Name = "日志片段", Kind = origin ?? "buffer", SessionKey = "buffer", Length = value.Length, Encoding = "text",
                Open = () => new StringReader(value)
            } }, CancellationToken.None, null, eligible);
            // Finish already rendered reportText using the kind, which is cut to 64 characters, so
            // the origin is reset and the text re-exported.
            report.origin = Sanitize(origin ?? "buffer");
            report.reportText = Export(report);
            return report;
        }

        /// <summary>
        /// Entry point for several inputs, with cancellation and a progress callback.
        /// </summary>
        internal static GameLogReport Analyze(IEnumerable<GameLogInput> inputs, CancellationToken cancellation, Action<int, string> progress)
        {
            return AnalyzeCore(inputs, cancellation, progress, null);
        }
        /// <summary>
        /// Inputs are read in order. Null entries are skipped and not counted, at most 128 non-null
        /// inputs are read, and reading stops once the character budget is spent. Cancellation
        /// always propagates; any other failure marks that one source unreadable and moves on.
        /// </summary>
        private static GameLogReport AnalyzeCore(IEnumerable<GameLogInput> inputs, CancellationToken cancellation, Action<int, string> progress, Func<GameLogIssue, bool> eligible)
        {
            cancellation.ThrowIfCancellationRequested();
            var a = new Analysis { Cancellation = cancellation, Eligible = eligible };
            int n = 0;
            foreach (var input in inputs ?? Enumerable.Empty<GameLogInput>())
            {
                cancellation.ThrowIfCancellationRequested();
                // The check runs before n is incremented, so the 129th non-null input triggers the
                // warning and ends the loop.
                if (n >= 128 || a.Chars >= TotalChars)
                {
                    a.Warn("输入数量或读取总量达到上限，部分日志未分析。");
                    break;
                }
                if (input == null) continue;
                n++;
                // Missing ids become "source-n", where n is the 1-based count of non-null inputs.
                string sid = Sanitize(Limit(input.Id ?? ("source-" + n), 160));
                var source = new GameLogSource
                {
                    id = sid,
                    name = Sanitize(Limit(input.Name ?? "日志", 300)),
                    kind = Sanitize(Limit(input.Kind ?? "unknown", 64)),
                    encoding = Sanitize(Limit(input.Encoding ?? "unknown", 64)),
                    modifiedUtc = Sanitize(Limit(input.ModifiedUtc, 64)),
                    status = "read",
                    truncated = input.Truncated
                };
                a.Sources.Add(source);
                // The report origin is the first non-null source's kind.
                if (n == 1) a.Report.origin = source.kind;
                if (input.Truncated) a.Warn("来源 " + source.name + " 已截断。");
                if (!String.IsNullOrWhiteSpace(input.Warning)) a.Warn(Sanitize(input.Warning));
                // The key falls back to the Id, then to "source-n", so inputs without a SessionKey
                // get separate sessions unless their ids match.
                var session = a.GetSession(input.SessionKey ?? input.Id ?? ("source-" + n));
                try
                {
                    // A null Open or a null reader both end in the IOException path, which marks
                    // the source unreadable.
                    using (var reader = input.Open == null ? null : input.Open())
                    {
                        if (reader == null) throw new IOException("没有可读内容");
                        Read(a, session, source, reader, cancellation);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    source.status = "unreadable";
                    a.Warn("来源 " + source.name + " 未能完整读取：" + Sanitize(ex.Message));
                }
                // Read counted characters, not bytes. When a fully read input declares its length,
                // that value replaces the count and the report total is corrected by the
                // difference: with 1000 characters counted and Length 1500, the total grows by 500
                // and the source shows 1500.
                if (source.status == "read" && !source.truncated && input.Length > 0)
                {
                    a.Report.bytesRead += input.Length - source.bytesRead;
                    source.bytesRead = input.Length;
                }
                // The first argument is the number of sources done, capped at 95; it is not a
                // share of the input count.
                if (progress != null) progress.Invoke(Math.Min(95, n), "已分析 " + n + " 个来源");
            }
            cancellation.ThrowIfCancellationRequested();
            return Finish(a);
        }

        /// <summary>
        /// Streams the reader in 4096-character chunks and ends a line at each '\n', discarding
        /// every '\r', so both CRLF and LF work. active, pendingHeader and preceding carry block
        /// state only within this source. The final Flush closes the last block, so a block never
        /// spans two sources.
        /// </summary>
        private static void Read(Analysis a, Session session, GameLogSource source, TextReader reader, CancellationToken cancellation)
        {
            var buffer = new char[4096];
            StringBuilder line = new StringBuilder();
            Block active = null;
            GameLogEvidence pendingHeader = null;
            List<GameLogFrame> preceding = new List<GameLogFrame>();
            int lineNumber = 1;
            long fileChars = 0;
            bool longLine = false;
            // Order is incremented before parsing, so events and blocks from this line share the
            // new value.
            Action finish = delegate()
            {
                a.Order++;
                // After a regex timeout the rest of this line's parsing is skipped, but the line
                // number still advances and the following lines parse normally.
                try { ParseLine(a, session, source.id, lineNumber, line.ToString(), ref active, preceding, ref pendingHeader); }
                catch (RegexMatchTimeoutException) { a.Warn("部分复杂日志行超过解析时间限制。"); }
                line.Length = 0; longLine = false; lineNumber++;
            };
            int read;
            bool full = false;
            while (!full && (read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                for (int k = 0; k < read; k++)
                {
                    // Also checks cancellation every 1024 characters within a chunk, so a huge
                    // chunk cannot delay cancellation.
                    if ((k & 1023) == 0) cancellation.ThrowIfCancellationRequested();
                    // Limits are checked before a character is counted. When one is hit, the rest
                    // of the reader is left unread, but the partial line is still parsed after the
                    // loop.
                    if (fileChars >= FileChars || a.Chars >= TotalChars)
                    {
                        source.truncated = true;
                        a.Warn("读取容量达到上限，来源已截断。");
                        full = true;
                        break;
                    }
                    fileChars++; a.Chars++;
                    char ch = buffer[k];
                    if (ch == '\n') finish();
                    else if (ch != '\r')
                    {
                        // Characters beyond MaxLine are dropped but still count against both
                        // budgets; the warning is raised once per long line.
                        if (line.Length < MaxLine) line.Append(ch);
                        else if (!longLine) { longLine = true; source.truncated = true; a.Warn("超过 8192 字符的日志行已截断。"); }
                    }
                }
            }
            // A last line without a trailing newline is still parsed, while a file ending in "\n"
            // produces no extra empty line.
            if (line.Length > 0) finish();
            Flush(a, session, ref active);
            // This is a character count; AnalyzeCore may later replace it with the declared
            // Length.
            source.bytesRead = fileChars;
            a.Report.bytesRead += source.bytesRead;
        }

        /// <summary>
        /// Only a leading ERROR, WARN, WARNING or FATAL followed by ':' or '[' sets a severity, and
        /// FATAL is reported as "error". LOG, INFO and DEBUG lines return an empty severity.
        /// </summary>
        private static string Severity(string line)
        {
            var m = Match(line, @"^\s*(ERROR|WARN(?:ING)?|FATAL)\s*[:\[]");
            return m.Success ? (m.Groups[1].Value.StartsWith("WARN", StringComparison.OrdinalIgnoreCase) ? "warning" : "error") : "";
        }
        /// <summary>
        /// "ERROR: General , 12&gt; Foo failed" yields "Foo failed": the level and everything up to
        /// the first '&gt;' are removed. Without a '&gt;', only the level prefix goes, so "WARN:
        /// bar" yields "bar".
        /// </summary>
        private static string Body(string line)
        {
            var m = Match(line, @"^\s*(?:ERROR|WARN(?:ING)?|FATAL|LOG|DEBUG|INFO)\s*:\s*[^>]*>\s*(.*)$");
            return m.Success ? m.Groups[1].Value.Trim() : Replace(line, @"^\s*(?:ERROR|WARN(?:ING)?|FATAL|LOG|DEBUG|INFO)\s*:\s*", "").Trim();
        }
        /// <summary>
        /// Tries a day-first date (two- or four-digit year), then a year-first ISO form. The first
        /// form parses only whole seconds or exactly three fractional digits; other fractions fall
        /// through to the second attempt, and returns null if neither parses.
        /// </summary>
        private static DateTime? Timestamp(string line)
        {
            Match m = Match(line, @"\b(\d{2}-\d{2}-(?:\d{4}|\d{2}))[ T](\d{2}:\d{2}:\d{2}(?:\.\d+)?)\b");
            DateTime d;
            if (m.Success && DateTime.TryParseExact(m.Groups[1].Value + " " + m.Groups[2].Value,
                new[] { "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy HH:mm:ss.fff", "dd-MM-yy HH:mm:ss", "dd-MM-yy HH:mm:ss.fff" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            // The ISO form may carry Z or an offset; RoundtripKind keeps that information in the
            // resulting DateTime.
            m = Match(line, @"\b\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}:\d{2}(?:\.\d+)?(?:Z|[+-]\d{2}:\d{2})?");
            if (m.Success && DateTime.TryParse(m.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)) return d;
            return null;
        }
        private static GameLogFrame Frame(string line)
        {
            var m = Match(line, @"Lua\(\(MOD:(.*?)\)\)\.(.*?)\((.*?):(\d+)\)");
            if (m.Success) return NewFrame(m.Groups[1].Value, m.Groups[3].Value, m.Groups[2].Value, m.Groups[4].Value);
            m = Match(line, @"function:\s*(.*?)\s*--\s*file:\s*(.*?)\s+line\s*#\s*(\d+)(?:\s*\|\s*MOD:\s*(.*))?");
            if (m.Success) return NewFrame(m.Groups[4].Value, m.Groups[2].Value, m.Groups[1].Value, m.Groups[3].Value);
            m = Match(line, @"(?:^|\s)(?:at\s+)?([\w.$/]+)\(([^():]+\.(?:java|lua)):(\d+)\)");
            if (m.Success) return NewFrame("", m.Groups[2].Value, m.Groups[1].Value, m.Groups[3].Value);
            return null;
        }
        /// <summary>
        /// A line number that does not parse becomes 0; each name is trimmed, cut to length and
        /// sanitized.
        /// </summary>
        private static GameLogFrame NewFrame(string mod, string file, string function, string number)
        {
            int n; int.TryParse(number, out n);
            var mName = Sanitize(Limit(mod.Trim(), 200));
            var fName = Sanitize(Limit(file.Trim(), 300));
            var fnName = Sanitize(Limit(function.Trim(), 200));
            return new GameLogFrame { mod = mName, file = fName, function = fnName, line = n };
        }
        /// <summary>
        /// Ignores null frames, full lists and exact duplicates on all four fields, keeping
        /// first-seen order.
        /// </summary>
        private static void AddFrame(List<GameLogFrame> frames, GameLogFrame frame)
        {
            if (frame == null || frames.Count >= MaxFrames || frames.Any(f => f.mod == frame.mod && f.file == frame.file && f.function == frame.function && f.line == frame.line)) return;
            frames.Add(frame);
        }
        /// <summary>
        /// Lines already recorded for the same source and line are skipped. Text over 800 sanitized
        /// characters is cut, and a thirteenth line is dropped; both cases set EvidenceTruncated.
        /// </summary>
        private static void Evidence(Block block, string source, int line, string text)
        {
            if (block.Evidence.Any(e => e.source == source && e.line == line)) return;
            string safe = Sanitize(text);
            if (safe.Length > 800) block.EvidenceTruncated = true;
            if (block.Evidence.Count < MaxEvidence) block.Evidence.Add(new GameLogEvidence { source = source, line = line, text = Limit(safe, 800) });
            else block.EvidenceTruncated = true;
        }
        /// <summary>
        /// Used for world-entry and thread-exit lines that must be visible. When the list is full,
        /// this replaces the twelfth entry instead of being dropped, and it never sets the
        /// truncation flag.
        /// </summary>
        private static void EssentialEvidence(Block block, string source, int line, string text)
        {
            if (block.Evidence.Any(e => e.source == source && e.line == line)) return;
            var evidence = new GameLogEvidence { source = source, line = line, text = Limit(Sanitize(text), 800) };
            if (block.Evidence.Count < MaxEvidence) block.Evidence.Add(evidence);
            else block.Evidence[MaxEvidence - 1] = evidence;
        }
        /// <summary>
        /// Matches preface lines: empty bodies, runs of three or more dashes or equals signs,
        /// stack-trace headings, Lua stack dump notices and "Exception thrown" lines. ParseLine
        /// holds the non-empty ones as the header of the next block.
        /// </summary>
        private static bool Header(string body)
        {
            return body.Length == 0 || Has(body, @"^(?:[-=]{3,}|STACK TRACE\s*:?|Stack trace\s*:?)$") ||
                Contains(body, "dumping Lua stack trace") || Has(body, @"(?:^|>)\s*Exception thrown\b");
        }
        /// <summary>
        /// The first matching rule wins, so order sets precedence. "java.lang.RuntimeException:
        /// attempt to index nil" is lua-null-index, and OutOfMemoryError with "heap" is java-heap,
        /// not the catch-all java-exception at the end.
        /// </summary>
        private static string Classify(string message)
        {
            if (Has(message, @"attempted index:.*(?:non-table:\s*(?:null|nil)|nil)|attempt to index.*(?:nil|null)")) return "lua-null-index";
            if (Contains(message, "Object tried to call nil") || Has(message, "attempt to call.*nil")) return "lua-call-nil";
            if (Contains(message, "__len not defined") || Has(message, "attempt to get length.*nil")) return "lua-length";
            if (Contains(message, "Cannot load world") || Contains(message, "WorldDictionaryException")) return "world-load";
            if (Contains(message, "OutOfMemoryError") && (Contains(message, "heap") || Contains(message, "GC overhead"))) return "java-heap";
            if (Has(message, @"Native memory allocation.*failed|os::commit_memory.*failed|Could not reserve enough space|insufficient memory for the Java Runtime")) return "native-memory";
            if (Has(message, @"EXCEPTION_ACCESS_VIOLATION|SIGSEGV|A fatal error has been detected by the Java Runtime")) return "native-crash";
            if (!ActualExceptionStart(message) && Has(message, @"Could not find bone index for node name\s*:")) return "asset-bone";
            if (!ActualExceptionStart(message) && Has(message, @"^Could not find icon\s*:|^AngelCodeFont failed to load page\b.*\btexture\b")) return "asset-diagnostic";
            if (Has(message, @"^require\s*\([""'][^""']+[""']\)\s+failed\b")) return "lua-require";
            if (Has(message, @"Required Animation Asset not found|NoSuchFileException|FileNotFoundException|Missing dictionary script on client|(?:required|missing) (?:animation |texture |sound )?(?:asset|resource).*(?:not found|missing)")) return "missing-resource";
            if (Has(message, @"NoClassDefFoundError|ClassNotFoundException|UnsatisfiedLinkError")) return "java-dependency";
            if (Has(message, @"required mod\b.*(?:not found|missing)|mod\b.*requires\b.*(?:missing|not found)|missing (?:required )?(?:mod|dependency)")) return "missing-dependency";
            if (Has(message, @"duplicate mod (?:ID|identifier)")) return "duplicate-mod";
            if (Has(message, @"checksum.*(?:mismatch|does not match|failed)|(?:mismatch|failed).*checksum")) return "checksum";
            if (Has(message, @"Workshop.*(?:download|item).*(?:failed|failure|error)|Workshop.*(?:failed|failure).*download")) return "workshop";
            if (Has(message, @"Error occurred during initialization of VM|agent library failed to init|Error opening zip file or JAR manifest missing|Could not find agent library")) return "jvm-startup";
            // Catch-all for any dotted identifier ending in Exception or Error.
            if (Has(message, @"\b(?:[\w$]+\.)+[\w$]*(?:Exception|Error)\b")) return "java-exception";
            return "unclassified";
        }
        /// <summary>
        /// True only when the body starts with a qualified exception type, optionally after "Caused
        /// by:", "Suppressed:", an "Exception in thread" prefix with a quoted name, or "Unhandled".
        /// "java.io.IOException: x" matches; "failed with java.io.IOException" does not.
        /// </summary>
        private static bool ActualExceptionStart(string body)
        {
            return Has(body, @"^(?:(?:Caused by|Suppressed):\s*|Exception in thread\s+[""'][^""']+[""']\s+|Unhandled\s+)?(?:[\w$]+\.)+[\w$]*(?:Exception|Error)(?::|\s|$)");
        }
        /// <summary>
        /// True when the body starts, optionally after '#', with one of the fixed fatal JVM or
        /// world statements.
        /// </summary>
        private static bool ActualFatalStatement(string body)
        {
            return Has(body, @"^(?:#\s*)?(?:Cannot load world\b|Native memory allocation\b|os::commit_memory\b|Could not reserve enough space\b|There is insufficient memory for the Java Runtime|Error occurred during initialization of VM\b|agent library failed to init\b|Error opening zip file or JAR manifest missing\b|Could not find agent library\b|EXCEPTION_ACCESS_VIOLATION\b|SIGSEGV\b|A fatal error has been detected by the Java Runtime\b)");
        }
        /// <summary>
        /// Keeps mere mentions from counting as incidents. "failed near
        /// java.lang.NullPointerException" classifies as java-exception, but it does not start with
        /// the exception, so it becomes unclassified. Lua, resource and mod-dependency types are
        /// kept wherever the phrase appears in the line.
        /// </summary>
        private static string ObservedType(string body, string severity)
        {
            string type = Classify(body);
            if (type == "unclassified") return type;
            bool actual = ActualExceptionStart(body) || ActualFatalStatement(body);
            // Explicit examples and quoted documentation must never influence health status.
            if (!actual && Has(body, @"^(?:(?:optional|test|error)\s+)*(?:example|documentation|docs|sample)\b|^(?:示例|例如)")) return "unclassified";
            bool fatal = type == "world-load" || type == "java-heap" || type == "native-memory" || type == "native-crash" ||
                type == "jvm-startup" || type == "java-dependency" || type == "java-exception";
            // Applies only to the fatal-grade types listed above.
            if (fatal && !actual) return "unclassified";
            // On WARN lines these three types are ignored outright.
            if (severity == "warning" && (type == "world-load" || type == "jvm-startup" || type == "native-crash")) return "unclassified";
            return type;
        }
        /// <summary>
        /// Matches a network state name either as the whole body (optionally after "RakNet /" and
        /// before a trailing period) or as a quoted message= value.
        /// </summary>
        private static bool NetworkRecord(string body, string name) {
            return Has(body, @"^(?:RakNet\s*/\s*)?" + Regex.Escape(name) + @"\s*\.?$") ||
                Has(body, @"\bmessage\s*=\s*[""']" + Regex.Escape(name) + @"[""']");
        }
        /// <summary>
        /// Handles one line. It strips a timestamp prefix, counts severity, classifies the line and
        /// detects any session event. It then treats the line as a header, a bare frame, a cause of
        /// the open block, a new block, or a continuation or terminator. Each of those branches
        /// returns early, so later branches only see lines the earlier ones passed over.
        /// </summary>
        private static void ParseLine(Analysis a, Session session, string source, int lineNumber, string raw, ref Block active, List<GameLogFrame> preceding, ref GameLogEvidence pendingHeader)
        {
            string content = raw;
            // A leading "[...]" under 80 characters that contains a dd-dd-dd date is removed, so
            // level detection sees "ERROR:" at the start. Timestamp still reads the raw line.
            if (raw.Length > 1 && raw[0] == '[') { int c = raw.IndexOf(']'); if (c > 0 && c < 80 && Has(raw.Substring(0, c), @"\d{2}-\d{2}-\d{2,4}")) content = raw.Substring(c + 1).TrimStart(); }
            string severity = Severity(content), body = Body(content);
            // Every ERROR, FATAL and WARN line is counted here, including ones later handled as
            // headers or frames.
            if (severity == "error") a.Report.errorCount++;
            if (severity == "warning") a.Report.warningCount++;
            DateTime? time = Timestamp(raw);
            string type = ObservedType(body, severity);
            // A frame is parsed only when the body looks like a frame and the raw line mentions
            // .lua or .java. Frames in IngameState update, render or onTick also count as evidence
            // of having entered the world.
            bool innerStackFrame = Has(body, @"^(?:Lua\(\(MOD:|function:|(?:at\s+)?[\w.$/]+\([^)]*\)\.?\s*$)");
            GameLogFrame actualFrame = innerStackFrame && (Contains(raw, ".lua") || Contains(raw, ".java")) ? Frame(raw) : null;
            string eventKind = null;
            // The first matching rule decides the event. The two network failures also override
            // the type, so the line opens its own connection-failure or connection-lost block.
            if (NetworkRecord(body, "connection-attempt-failed")) { eventKind = "connection-failed"; type = "connection-failure"; }
            else if (NetworkRecord(body, "connection-request-accepted")) eventKind = "accepted";
            else if (Has(body, @"^STATE:\s*(?:enter\s+(?:zombie\.gameStates\.)?IngameState|exit\s+(?:zombie\.gameStates\.)?GameLoadingState)\b") || (actualFrame != null && Has(actualFrame.function, @"(?:^|\.)IngameState\.(?:update|render|onTick)"))) eventKind = "entered";
            else if (type == "world-load") eventKind = "world-failed";
            else if (NetworkRecord(body, "connection-lost")) { eventKind = "disconnected"; type = "connection-lost"; }
            else if (Has(body, @"^GameThread exited\s*\.?$") || type == "jvm-startup" || type == "native-crash") eventKind = "thread-exit";
            else if (Has(body, @"^(?:STATE:\s*enter\s+(?:zombie\.gameStates\.)?GameLoadingState\b|game loading took\b)")) eventKind = "loading";
            else if (NetworkRecord(body, "connection-request") || NetworkRecord(body, "connection-attempt")) eventKind = "connecting";
            // Connecting or accepted closes the open block and drops queued frames and the header,
            // so earlier errors are not carried into a new attempt. Entering the world does this
            // only when the open block is a connection or world-load failure.
            if (eventKind == "connecting" || eventKind == "accepted" || (eventKind == "entered" && active != null && (active.Type == "connection-failure" || active.Type == "connection-lost" || active.Type == "world-load")))
            { Flush(a, session, ref active); preceding.Clear(); pendingHeader = null; }
            if (eventKind != null) a.AddEvent(session, eventKind, source, lineNumber, time, raw);
            // Otherwise, an entry while a block is open marks it as runtime and forces the entry
            // line into its evidence.
            if (active != null && eventKind == "entered")
            {
                active.Runtime = true;
                EssentialEvidence(active, source, lineNumber, raw);
            }

            // Blank lines land here too; they neither close the block nor clear queued frames. A
            // non-empty header replaces any earlier pending one, and it is attached to the open
            // block only while that block has fewer than three evidence lines.
            bool hasProgramHeader = Header(body);
            if (hasProgramHeader)
            {
                if (body.Length > 0) pendingHeader = new GameLogEvidence { source = source, line = lineNumber, text = Limit(Sanitize(raw), 800) };
                if (active != null && active.Evidence.Count < 3) Evidence(active, source, lineNumber, raw);
                return;
            }
            bool classified = type != "unclassified";
            // Detect bare stack-frame lines before the rest of the parser treats "(...java:123)" as a
            // new exception.
            bool frameOnly = (actualFrame != null) && !Contains(raw, "Exception:") && !Contains(raw, "Error:") && !Has(raw, @"(?:Exception|Error)\s*[:$]");
            // A bare frame joins the open block. Without one, it is queued (the oldest is dropped
            // past 16) and attached to the next block that opens.
            if (frameOnly) { if (active != null) { AddFrame(active.Frames, actualFrame); Evidence(active, source, lineNumber, raw); } else { if (preceding.Count >= MaxFrames) preceding.RemoveAt(0); AddFrame(preceding, actualFrame); } return; }
            if (classified)
            {
                // Cause and suppressed lines extend the open block rather than starting a new one.
                bool causeLine = Contains(body, "Caused by:") || Contains(body, "Suppressed:");
                // Same type, the open message repeated, and a qualified exception name that the
                // open message lacked: this is treated as the same incident restated with its
                // exception type.
                bool repeatedException = active != null && type == active.Type && Contains(body, active.Message) && !Has(active.Message, @"\b(?:[\w$]+\.)+[\w$]*(?:Exception|Error)\b") && Has(body, @"\b(?:[\w$]+\.)+[\w$]*(?:Exception|Error)\b");
                if (active != null && (causeLine || repeatedException))
                {
                    // A cause of a different type retypes the block and takes over its message and
                    // family. A generic java-exception does this only over asset and lua-require
                    // blocks, so more specific types keep their classification.
                    if ((type != "java-exception" || active.Type == "asset-bone" || active.Type == "asset-diagnostic" || active.Type == "lua-require") && active.Type != type) { if (type != active.Type) { active.Message = body; active.Family = null; } active.Type = type; }
                    active.Required |= severity != "warning" && Has(body, @"\brequired\s+(?:animation\s+)?(?:asset|resource)\b");
                    active.Fatal |= Has(content, @"^\s*FATAL\s*[:\[]");
                    Evidence(active, source, lineNumber, raw); return;
                }
                // Any other classified line closes the open block and starts a new one. The
                // pending header becomes its first evidence, FATAL on the line or in the header
                // marks it fatal, and queued frames are attached.
                Flush(a, session, ref active);
                active = NewBlock(body, severity, type, source, lineNumber, a.Order, time, pendingHeader);
                active.Fatal = Has(content, @"^\s*FATAL\s*[:\[]") || (pendingHeader != null && Has(pendingHeader.text, @"^\s*FATAL\s*[:\[]"));
                pendingHeader = null;
                foreach (var frame in preceding) AddFrame(active.Frames, frame);
                preceding.Clear(); Evidence(active, source, lineNumber, raw); return;
            }
            // Unclassified lines that carry a level also open a block; Attention later decides
            // whether that block counts.
            if (severity.Length > 0)
            {
                Flush(a, session, ref active);
                active = NewBlock(body, severity, "unclassified", source, lineNumber, a.Order, time, pendingHeader);
                active.Fatal = Has(content, @"^\s*FATAL\s*[:\[]") || (pendingHeader != null && Has(pendingHeader.text, @"^\s*FATAL\s*[:\[]"));
                pendingHeader = null;
                foreach (var frame in preceding) AddFrame(active.Frames, frame);
                preceding.Clear(); Evidence(active, source, lineNumber, raw); return;
            }
            // A plain line keeps the block open only if it contains "at " or "... " anywhere,
            // matched case-insensitively, or carried an event; any other line closes the block.
            if (active != null) { if (Contains(body, "at ") || Contains(body, "... ") || eventKind != null) Evidence(active, source, lineNumber, raw); else Flush(a, session, ref active); }
            // Plain non-event lines also clear queued frames and the header, so they do not attach
            // to an unrelated later error.
            if (eventKind == null) { preceding.Clear(); pendingHeader = null; }
        }
        /// <summary>
        /// Any severity other than "warning", including empty, is stored as "error". Because the
        /// header is added before the caller adds the opening line, it becomes the first piece of
        /// evidence.
        /// </summary>
        private static Block NewBlock(string body, string severity, string type, string source, int line, int order, DateTime? time, GameLogEvidence header)
        {
            var block = new Block { Message = body, Severity = severity == "warning" ? "warning" : "error", Type = type, Source = source, Line = line, Order = order, Time = time, Required = severity != "warning" && Has(body, @"\brequired\s+(?:animation\s+)?(?:asset|resource)\b") };
            // NoSuchFileException for media AnimSets or actiongroups becomes a grouped directory
            // diagnostic only when the block is not required and the header shows AdvancedAnimator
            // visitFileFailed; the family is then, for example, "animation-directory:animsets".
            Match m = Match(body, @"[\\/]media[\\/](AnimSets|actiongroups)(?:[\\/\s]|$)");
            // Missing animation directories are bounded directory-scan diagnostics, not proven proof that
            // this mod's AdvancedAnimator content failed.
            if (type == "missing-resource" && !block.Required && m.Success && header != null && Contains(header.text, "AdvancedAnimator") && Contains(header.text, "visitFileFailed") && Contains(body, "NoSuchFileException")) { block.Type = "asset-diagnostic"; block.Family = "animation-directory:" + m.Groups[1].Value.ToLowerInvariant(); }
            else if (type == "asset-bone") block.Family = "skeleton-bone";
            else if (type == "asset-diagnostic") { Match icon = Match(body, @"^Could not find icon\s*:\s*([^,\s]+)"); block.Family = icon.Success ? "icon:" + Sanitize(icon.Groups[1].Value) : "font-texture:" + Sanitize(body); }
            // The header object is added as is, so it skips the duplicate check and the truncation
            // flag in Evidence.
            if (header != null) block.Evidence.Add(header);
            return block;
        }
        /// <summary>
        /// Stores the block, or past 20000 blocks drops it with a warning, and always clears the
        /// caller's reference.
        /// </summary>
        private static void Flush(Analysis a, Session session, ref Block active)
        {
            if (active == null) return;
            if (session.Blocks.Count < 20000) session.Blocks.Add(active); else a.Warn("会话异常记录达到 20000 条上限。");
            active = null;
        }
        private static string StateSummary(string state)
        {
            switch (state) {
                case "entered": return "已进入世界";
                case "entered-with-issues": return "已进入世界，同时记录到问题";
                case "failed": return "最后一次尝试失败或被阻断";
                case "disconnected": return "游戏连接已丢失";
                default: return "进入世界状态待确认";
            }
        }
        /// <summary>
        /// Puts a session's events in order, then walks them to build attempts. If every event has
        /// a time, they are sorted by time and then by Order. If times are incomplete and several
        /// sources are involved, sources that report world state go last. A single source without
        /// full times keeps reading order.
        /// </summary>
        private static void Resolve(Analysis a, Session session)
        {
            var events = session.Events.ToList();
            if (events.Count > 0 && events.All(e => e.Time.HasValue))
                events = events.OrderBy(e => e.Time.Value).ThenBy(e => e.Order).ToList();
            else if (events.Select(e => e.Source).Distinct().Count() > 1)
            {
                // Without comparable times, events from sources that report world state are ordered last.
                var worldSources = new HashSet<string>(events.Where(e => e.Kind == "entered" || e.Kind == "world-failed" || e.Kind == "loading").Select(e => e.Source));
                events = events.OrderBy(e => worldSources.Contains(e.Source) ? 1 : 0).ThenBy(e => e.Order).ToList();
                a.Warn("配对来源缺少可比较的事件时间，尝试顺序待核对。");
            }
            // The sorted order is written back because AttemptFor and Finish search session.Events
            // with LastOrDefault and depend on this order.
            session.Events.Clear(); session.Events.AddRange(events);
            GameLogAttempt current = null;
            int n = 0;
            foreach (var e in events)
            {
                a.Cancellation.ThrowIfCancellationRequested();
                // A failed or disconnected attempt is closed; the next connecting, accepted or
                // entered event starts a new one.
                var terminal = current != null && (current.state == "failed" || current.state == "disconnected");
                // A connecting event also starts a new attempt once the current one has reached
                // any stage. For example, connecting, accepted, connection-failed, connecting
                // gives attempts 1 and 2, and ids read "attempt-<session position>-<count>".
                if (current == null || (terminal && (e.Kind == "accepted" || e.Kind == "connecting" || e.Kind == "entered")) ||
                    (e.Kind == "connecting" && current.stage != "unknown"))
                    session.Attempts.Add(current = new GameLogAttempt { id = "attempt-" + (a.Sessions.IndexOf(session)+1) + "-" + (++n), sessionKey = session.Key, state = "unknown", stage = "unknown", firstLine = e.Line });
                e.Attempt = current;
                current.lastLine = e.Line;
                switch (e.Kind)
                {
                    case "connecting": case "accepted": current.stage = "connection"; break;
                    case "connection-failed": current.state = "failed"; current.stage = "connection"; break;
                    case "entered": current.state = "entered"; current.stage = "runtime"; break;
                    case "world-failed": current.state = "failed"; current.stage = "world-loading"; break;
                    case "disconnected": current.state = "disconnected"; current.stage = "disconnection"; break;
                    // Loading never pulls an attempt that already entered back to world-loading.
                    case "loading": if (current.state != "entered") current.stage = "world-loading"; break;
                    case "thread-exit":
                        // A thread exit fails the attempt only if the same source has a
                        // startup-grade block (fatal, required, JVM startup, crash or memory) at
                        // most 80 lines earlier and not later in time or order. Stage becomes
                        // startup only if nothing else set it, and the exit line is forced into
                        // that block's evidence.
                        var startup = session.Blocks.LastOrDefault(b => (b.Fatal || b.Required || b.Type == "jvm-startup" || b.Type == "native-crash" || b.Type == "native-memory" || b.Type == "java-heap") && b.Source == e.Source && e.Line >= b.Line && e.Line - b.Line <= 80 && Before(b, e));
                        if (startup != null) { current.state = "failed"; current.stage = current.stage == "unknown" ? "startup" : current.stage; EssentialEvidence(startup, e.Source, e.Line, e.Text); }
                        break;
                }
            }
            // A session with no events still gets one unknown attempt, so AttemptFor can always
            // fall back to Attempts[0].
            if (current == null)
                session.Attempts.Add(current = new GameLogAttempt { id = "attempt-" + (a.Sessions.IndexOf(session)+1) + "-1", sessionKey = session.Key, state = "unknown", stage = "unknown", firstLine = 1, lastLine = 1 });
            foreach (var attempt in session.Attempts) attempt.summary = StateSummary(attempt.state);
        }
        /// <summary>
        /// Time is compared only when both sides have one; otherwise the global line order is used.
        /// </summary>
        private static bool Before(Block b, Event e) { return b.Time.HasValue && e.Time.HasValue ? b.Time.Value <= e.Time.Value : b.Order <= e.Order; }
        private static bool EventBefore(Event e, Block block) { return block.Time.HasValue && e.Time.HasValue ? e.Time.Value <= block.Time.Value : e.Order <= block.Order; }
        /// <summary>
        /// Prefers the event recorded on the block's own line, as with a connection failure, whose
        /// event and block share a line. Otherwise it takes the last event at or before the block
        /// in resolved order, and failing that the first attempt.
        /// </summary>
        private static GameLogAttempt AttemptFor(Session session, Block block)
        {
            var exactEvent = session.Events.LastOrDefault(e => e.Source == block.Source && e.Line == block.Line);
            if (exactEvent != null && exactEvent.Attempt != null) return exactEvent.Attempt;
            var evidenceEvent = session.Events.LastOrDefault(e => EventBefore(e, block));
            return evidenceEvent != null ? evidenceEvent.Attempt ?? session.Attempts[0] : session.Attempts[0];
        }
        /// <summary>
        /// An unclassified block is actionable only if it has frames and its message uses failure
        /// wording, in English or the Chinese words for error, failure or exception.
        /// </summary>
        private static bool UsefulFailure(Block b)
        {
            return b.Frames.Count > 0 && Has(b.Message, @"\b(?:fail(?:ed|ure)?|error|exception|invalid|cannot|unable)\b|could not|attempt to|错误|失败|异常");
        }
        /// <summary>
        /// Sorts a block into primary, review or background; fatal or required blocks are always
        /// primary, whatever their type.
        /// </summary>
        private static string Attention(Block b)
        {
            if (b.Fatal || b.Required) return "primary";
            // Resource, graphics and non-blocking UI messages are environment-dependent. Exception family
            // alone is not evidence strong enough to turn them into the primary actionable fault.
            if (b.Type == "asset-bone" || b.Type == "asset-diagnostic") return "background";
            if (b.Type == "lua-require" && b.Severity == "warning") return "review";
            if (b.Type == "unclassified") return UsefulFailure(b) ? "primary" : "review";
            // A java-exception whose message ends in "KahluaException:" followed by a single
            // identifier is set to review.
            if (b.Type == "java-exception" && Has(b.Message, @"\bKahluaException:\s*[A-Za-z_][A-Za-z0-9_]*\s*$")) return "review";
            return "primary";
        }
        /// <summary>
        /// Builds the user-facing issue. The default title prefix depends on whether any frame
        /// comes from a mod or a .lua file, and then the type picks the title, meaning and advice.
        /// </summary>
        private static GameLogIssue Explain(Block b, string phase, string attempt)
        {
            bool mod = b.Frames.Any(f => f.mod.Length > 0 || f.file.EndsWith(".lua", StringComparison.OrdinalIgnoreCase));
            string attention = Attention(b);
            // Unknown and unclassified types keep these generic texts.
            string title = (mod ? "Lua 脚本记录：" : b.Frames.Count > 0 ? "程序调用记录：" : "日志记录：") + Limit(Sanitize(b.Message), 110), meaning = "具体原因待核对。", advice = "核对相邻错误消息与调用位置。";
            switch (b.Type)
            {
                case "lua-null-index":
                    title = "Lua 脚本读取空值";
                    // "attempted index: getX of non-table: null" yields the field name getX.
                    var m = Match(b.Message, @"attempted index:\s*([^\r\n]+?)\s+of non-table");
                    meaning = "脚本从空值或非表对象读取" + (m.Success ? "字段“" + Sanitize(m.Groups[1].Value) + "”" : "字段") + "。"; advice = "按脚本、函数和行号核对 MOD 版本、依赖及加载顺序。"; break;
                case "lua-call-nil":
                    title = "Lua 调用了不存在的函数"; meaning = "脚本调用了 nil（空值），对应函数不存在或未初始化。"; advice = "核对对应脚本行、所需依赖和适用游戏版本。"; break;
                case "lua-length":
                    title = "Lua 对不支持的对象取长度"; meaning = "脚本对空值或不支持长度运算的对象取长度。"; advice = "核对堆栈首个脚本行及传入数据，检查 MOD 版本和依赖。"; break;
                case "lua-require":
                    title = "Lua 模块加载失败：" + Limit(Sanitize(b.Message), 100); meaning = "Lua 的 require 调用加载模块失败。"; advice = "核对模块路径、调用脚本、游戏版本及依赖。"; break;
                case "asset-bone":
                    title = "模型骨骼节点未匹配"; var n = Match(b.Message, @"node name:\s*[""']([^""']+)[""']"); meaning = n.Success ? "未找到节点“" + Limit(Sanitize(n.Groups[1].Value), 180) + "”的骨骼索引。" : "未找到模型节点的骨骼索引。"; advice = "核对该节点对应的模型骨架、动画资源和内容版本。"; break;
                case "asset-diagnostic":
                    // The title follows the family prefix, and the meaning then checks the chosen
                    // title, so the two must stay in step.
                    title = b.Family != null && b.Family.StartsWith("animation-directory:", StringComparison.Ordinal) ? "动画资源目录扫描提示" :
                        b.Family != null && b.Family.StartsWith("icon:", StringComparison.Ordinal) ? "图标资源未找到" : "字体纹理加载提示";
                    meaning = title == "动画资源目录扫描提示" ? "扫描动画资源时未找到目录。" : "资源加载失败：" + Limit(Sanitize(b.Message), 180) + "。";
                    advice = "核对对应资源文件及其内容版本。"; break;
                case "connection-failure": title = "连接尝试失败"; meaning = "本次连接尝试失败。"; advice = "检查服务器地址、可达性和客户端版本。"; break;
                case "connection-lost": title = "游戏连接已丢失"; meaning = "游戏与服务器的连接已丢失。"; advice = "检查网络连接、服务器状态及相邻断线消息。"; break;
                case "world-load": title = "世界加载被阻断"; meaning = "世界无法加载或世界字典发生异常。"; advice = "核对客户端、服务器与存档要求的内容版本，检查缺失字典脚本并验证游戏文件。"; break;
                case "missing-resource":
                    title = "缺少或无法读取所需资源"; meaning = "所需资源文件、动画或字典脚本缺失或无法读取。"; advice = "验证游戏文件，核对缺失资源对应的 MOD、游戏分支和服务器内容。"; break;
                case "java-heap": title = "Java 堆内存耗尽"; meaning = "Java 堆空间耗尽或垃圾回收开销超限。"; advice = "检查堆内存设置和可用内存，减少高占用内容。"; break;
                case "native-memory": title = "JVM 无法分配系统内存"; meaning = "JVM 保留、提交或分配本机内存失败。"; advice = "检查可用内存、系统提交上限和虚拟内存设置，关闭高占用程序。"; break;
                case "native-crash": title = "本机运行时崩溃"; meaning = "JVM 报告本机访问冲突或致命崩溃。"; advice = "检查 hs_err 报告中的崩溃线程与问题帧，验证游戏文件。"; break;
                case "java-dependency": title = "Java 类或本机库无法加载"; meaning = "所需 Java 类或本机库无法加载。"; advice = "验证游戏文件，核对 Java 与组件的架构、版本和依赖。"; break;
                case "missing-dependency": title = "缺少 MOD 依赖"; meaning = "所需 MOD 或依赖未找到。"; advice = "核对依赖标识、订阅内容、启用顺序及服务器要求。"; break;
                case "duplicate-mod": title = "MOD 标识重复"; meaning = "发现重复的 MOD 标识。"; advice = "核对重复内容的来源和版本，移除多余副本后检查启用列表。"; break;
                case "checksum": title = "文件校验不一致"; meaning = "文件校验值不一致。"; advice = "验证游戏文件，按服务器要求同步游戏与 MOD 版本。"; break;
                case "workshop": title = "创意工坊下载出现错误"; meaning = "创意工坊下载或条目处理失败。"; advice = "检查 Steam 下载状态、可用磁盘空间和具体条目错误。"; break;
                case "jvm-startup": title = "Java 启动或代理加载失败"; meaning = "JVM 初始化或代理加载失败。"; advice = "核对代理/JAR 文件、启动参数及组件完整性。"; break;
                case "java-exception": title = "Java 运行时异常"; meaning = "Java 抛出异常：" + Limit(Sanitize(b.Message), 180) + "。"; advice = "按异常消息和首个业务或脚本帧核对代码位置、版本、依赖及资源。"; break;
            }
            if (b.Fatal) meaning += " 日志级别为 FATAL。";
            // Blocking for fatal, world-load, JVM startup or native crash; runtime for primary
            // issues seen in the runtime phase; otherwise candidate. Finish and Merge may raise
            // this later.
            string impact = b.Fatal || b.Type == "world-load" || b.Type == "jvm-startup" || b.Type == "native-crash" ? "blocking" : attention == "primary" && phase == "runtime" ? "runtime" : "candidate";
            return new GameLogIssue
            {
                ObservationLine = b.Line,
                type = b.Type, severity = b.Severity, attention = attention, impact = impact, title = title, meaning = meaning, advice = advice, phase = phase, attemptId = attempt, count = 1,
                mods = b.Frames.Select(f => f.mod).Where(m => !String.IsNullOrEmpty(m)).Distinct().ToArray(), frames = b.Frames.ToArray(), evidence = b.Evidence.ToArray()
            };
        }
        /// <summary>
        /// Blocks with equal keys merge. Because the attempt id leads the key, the same error in
        /// different attempts stays separate.
        /// </summary>
        private static string GroupKey(Block block, GameLogIssue issue)
        {
            bool resource = !String.IsNullOrEmpty(block.Family);
            // Only the first four mod or Lua frames take part. For resource families the line and
            // function are left out, so one missing icon reached from different call sites still
            // groups together.
            string frames = String.Join("|", issue.frames.Where(f => f.mod.Length > 0 || f.file.EndsWith(".lua", StringComparison.OrdinalIgnoreCase)).Take(4).Select(f => f.mod + "/" + f.file + (resource ? "" : ":" + f.line + ":" + f.function)));
            // Example shape:
            // "attempt-1-2|lua-null-index|error|primary|normal|<message>|ModA/foo.lua:12:bar".
            return issue.attemptId + "|" + block.Type + "|" + issue.severity + "|" + issue.attention + "|" + (block.Fatal ? "fatal" : "normal") + "|" + (resource ? block.Family : Sanitize(block.Message)) + "|" + frames;
        }
        /// <summary>
        /// Folds a repeat into an existing group: the count grows and the latest observation line
        /// is kept. Evidence is de-duplicated by text alone and capped at 12 with a warning; frames
        /// and mods are each capped at 16.
        /// </summary>
        private static void Merge(Analysis a, GameLogIssue existing, GameLogIssue issue)
        {
            existing.count++;
            existing.ObservationLine = Math.Max(existing.ObservationLine, issue.ObservationLine);
            // A runtime repeat moves the whole group to runtime and raises a primary, non-blocking
            // group's impact to runtime.
            if (issue.phase == "runtime") { existing.phase = "runtime"; if (existing.attention == "primary" && existing.impact != "blocking") existing.impact = "runtime"; }
            var evidence = existing.evidence.ToList();
            foreach (var item in issue.evidence)
                if (!evidence.Any(e => e.text == item.text))
                {
                    if (evidence.Count < MaxEvidence) evidence.Add(item);
                    else a.Warn("部分分组证据超过 12 条，已采样。");
                }
            existing.evidence = evidence.ToArray();
            var frames = existing.frames.ToList();
            foreach (var f in issue.frames) AddFrame(frames, f);
            existing.frames = frames.ToArray();
            existing.mods = existing.mods.Concat(issue.mods).Distinct().Take(16).ToArray();
        }

        /// <summary>
        /// Resolves each session first, because AttemptFor and the phase lookup need events that
        /// are ordered and tied to attempts.
        /// </summary>
        private static GameLogReport Finish(Analysis a)
        {
            var all = new List<GameLogIssue>();
            var map = new Dictionary<string, GameLogIssue>();
            int omitted = 0;
            foreach (var s in a.Sessions)
            {
                Resolve(a, s);
                foreach (var block in s.Blocks)
                {
                    a.Cancellation.ThrowIfCancellationRequested();
                    var attempt = AttemptFor(s, block);
                    // A block that saw an entry is runtime. Otherwise the last earlier event of
                    // the same attempt decides: entered means runtime, and any other event takes
                    // the attempt's stage.
                    string evidencePhase = block.Runtime ? "runtime" : "unknown";
                    var lastPhase = s.Events.LastOrDefault(e => EventBefore(e, block) && ReferenceEquals(e.Attempt, attempt));
                    // An attempt whose stage is runtime but whose last earlier event was not an
                    // entry entered only later. For example, with connecting, loading, block,
                    // entered, the block gets "unknown", not "world-loading".
                    if (evidencePhase != "runtime" && lastPhase != null) evidencePhase = lastPhase.Kind == "entered" ? "runtime" : (attempt.stage == "runtime" ? "unknown" : attempt.stage);
                    var issue = Explain(block, evidencePhase, attempt.id);
                    // A required resource in an attempt that failed blocks the path.
                    if (block.Required && attempt.state == "failed") { issue.impact = "blocking"; if (issue.phase == "unknown") issue.phase = "startup"; }
                    if (block.EvidenceTruncated) a.Warn("部分证据超过每组 12 条或每条 800 字符上限，已截断。");
                    string key = GroupKey(block, issue);
                    // Without the attempt prefix, identical observations in different attempts
                    // share this key.
                    issue.ObservationKey = key.Substring(issue.attemptId.Length + 1);
                    GameLogIssue existing;
                    if (map.TryGetValue(key, out existing)) Merge(a, existing, issue);
                    else
                    {
                        // Keep the strongest actionable observations. Caps replace the weakest item rather
                        // than silently retaining whichever repeated noise happened to arrive first.
                        if (all.Count >= MaxIssues)
                        {
                            omitted++;
                            // Without a predicate, ties between the weakest candidates go to the
                            // first in the list; with one, the oldest observation line is evicted
                            // first.
                            var weakest = all.OrderBy(i => RetentionPriority(a, i)).ThenBy(i => a.Eligible == null ? 0 : i.ObservationLine).First();
                            int candidatePriority = RetentionPriority(a, issue);
                            int comparison = candidatePriority.CompareTo(RetentionPriority(a, weakest));
                            // A weaker newcomer is skipped. On a tie, it is skipped without a
                            // predicate, or with one when it is not from a later line. So 80
                            // review groups at priority 1 all yield one by one to blocking groups
                            // at 100. omitted counts both skipped and evicting groups.
                            if (comparison < 0 || (comparison == 0 && (a.Eligible == null || issue.ObservationLine <= weakest.ObservationLine))) continue;
                            all.Remove(weakest);
                            // The map is searched by value to find and remove the evicted group's
                            // key.
                            var weakestPair = map.First(p => ReferenceEquals(p.Value, weakest));
                            string weakestKey = weakestPair.Key;
                            map.Remove(weakestKey);
                        }
                        all.Add(issue); map[key] = issue;
                    }
                }
            }
            if (omitted > 0) a.Warn("分组达到 80 组上限，省略或替换 " + omitted + " 次。");
            // Ids follow insertion order and are assigned before the priority sort, so they do not
            // match output order; the stable sort keeps insertion order within equal priorities.
            for (int i = 0; i < all.Count; i++) all[i].id = "issue-" + (i + 1);
            a.Report.issues = all.OrderByDescending(i => Priority(i)).ToArray();
            a.Report.sources = a.Sources.ToArray();
            a.Report.fileCount = a.Sources.Count;
            // At most 512 attempts are exported, taken session by session.
            a.Report.attempts = a.Sessions.SelectMany(s => s.Attempts).Take(512).ToArray();
            // The overall state is set only for a single session, from its last attempt; with
            // several sessions it stays unknown.
            if (a.Sessions.Count == 1)
            {
                var last = a.Sessions[0].Attempts.Last();
                a.Report.state = last.state; a.Report.stage = last.stage;
                if (a.Report.state == "entered" && all.Any(i => i.attemptId == last.id && i.attention == "primary"))
                    a.Report.state = "entered-with-issues";
            }
            // Counts each attention class and the raw ERROR and WARN totals counted by ParseLine.
            a.Report.summary = (a.Sessions.Count > 1 ? "包含 " + a.Sessions.Count + " 个独立会话" : StateSummary(a.Report.state)) + "。可定位故障 " +
                all.Count(i => i.attention == "primary") + " 组可定位故障，待复核 " + all.Count(i => i.attention == "review") + " 组，资源背景记录 " + all.Count(i => i.attention == "background") + " 组；原始 ERROR " +
                a.Report.errorCount + " 条、WARN " + a.Report.warningCount + " 条。";
            a.Report.warnings = a.Warnings.ToArray();
            a.Report.reportText = Export(a.Report);
            return a.Report;
        }
        /// <summary>
        /// The 1000 bonus makes any eligible issue outrank every ineligible one, including blocking
        /// issues at 100.
        /// </summary>
        private static int RetentionPriority(Analysis a, GameLogIssue issue)
        {
            return Priority(issue) + (a.Eligible != null && a.Eligible(issue) ? 1000 : 0);
        }
        /// <summary>
        /// Ranks issues: blocking 100, memory 90, Lua 85, generic Java 80, other primary 70, review
        /// 1, background 0.
        /// </summary>
        internal static int Priority(GameLogIssue issue)
        {
            // Impact is checked before attention, so a blocking issue ranks 100 whatever its
            // attention.
            if (issue.impact == "blocking") return 100;
            // Environment and resource noise must never displace a genuine game/runtime defect merely
            // because a repeated diagnostic arrived later or appeared more often.
            if (issue.attention == "background") return 0;
            if (issue.attention == "review") return 1;
            if (issue.type == "java-heap" || issue.type == "native-memory") return 90;
            if ((issue.type ?? "").StartsWith("lua-", StringComparison.Ordinal)) return 85;
            // Generic Java exceptions can encompass harmless mod catches; Kahlua/Lua errors are more
            // specific and should be preserved ahead of them during the 80-group cap.
            if (issue.type == "java-exception") return 80;
            return 70;
        }

        /// <summary>
        /// Ignores null; re-sanitizes the origin and regenerates the text after a caller changes
        /// the report.
        /// </summary>
        internal static void RebuildExport(GameLogReport report)
        {
            if (report == null) return;
            report.origin = Sanitize(report.origin);
            report.reportText = Export(report);
        }

        /// <summary>
        /// Renders the header, a source table with sources cited by evidence listed first, an
        /// attempt table with attempts that have issues listed first, then issues by priority with
        /// their evidence, and finally warnings. It needs issues, sources, attempts and warnings to
        /// be non-null, which Finish ensures.
        /// </summary>
        private static string Export(GameLogReport r)
        {
            var b = new StringBuilder();
            b.AppendLine("检查时间：" + r.checkedUtc).AppendLine("来源：" + r.origin).AppendLine(r.summary);
            b.AppendLine().AppendLine("来源文件（证据中的来源 ID 对照）：");
            // len marks where the table starts, so the 12000-character limit counts only table
            // text; the line that would exceed it is replaced by a notice.
            int len = b.Length;
            // Source ids cited by any evidence line; OrderByDescending lists these sources first.
            var usedSources = new HashSet<string>(r.issues.SelectMany(i => i.evidence).Select(e => e.source));
            foreach (var s in r.sources.OrderByDescending(s => usedSources.Contains(s.id)))
            {
                string line = "  " + Sanitize(s.id) + " → " + Limit(Sanitize(s.name), 200) + " | 编码 " + Limit(Sanitize(s.encoding), 40) + " | 状态 " + Limit(Sanitize(s.status), 40) + (s.truncated ? " | 已截断" : "");
                if (b.Length + line.Length - len > 12000) { b.AppendLine("  来源表达到 12000 字符上限。"); break; }
                b.AppendLine(line);
            }
            b.AppendLine().AppendLine("会话与尝试：");
            len = b.Length;
            var usedAttempts = new HashSet<string>(r.issues.Select(i => i.attemptId));
            // Attempts referenced by issues sort first, and the table stops at 10000 characters
            // the same way.
            foreach (var attempt in r.attempts.OrderByDescending(t => usedAttempts.Contains(t.id)))
            {
                string line = "  " + Sanitize(attempt.id) + " | 会话 " + Limit(Sanitize(attempt.sessionKey), 120) + " | 阶段 " + Limit(Sanitize(attempt.stage), 32) + " | " + Limit(Sanitize(attempt.summary), 160) + " (" + Limit(Sanitize(attempt.state), 32) + ")";
                if (b.Length + line.Length - len > 10000) { b.AppendLine("  尝试表达到 10000 字符上限。"); break; }
                b.AppendLine(line);
            }
            foreach (var i in r.issues.OrderByDescending(i => Priority(i)))
            {
                b.AppendLine().AppendLine("[" + i.attention + " / " + i.severity + " / " + i.phase + " / " + i.impact + "] " + i.title + " ×" + i.count + " · 尝试 " + i.attemptId)
                    .AppendLine(i.meaning).AppendLine("建议：" + i.advice);
                if (i.mods.Length > 0) b.AppendLine("堆栈涉及 MOD：" + String.Join("、", i.mods));
                // Evidence is written as "source:line text"; the source table above maps those ids
                // to names.
                foreach (var e in i.evidence) b.AppendLine("  " + e.source + ":" + e.line + " " + e.text);
            }
            foreach (var warning in r.warnings) b.AppendLine("提示：" + warning);
            // Output over 120000 characters is cut to 119800 plus a notice. That notice is also
            // added to the report's warnings and the report is marked incomplete, so this method
            // changes the report it renders.
            if (b.Length > 120000)
            {
                string notice = "导出达到 120000 字符上限，后续证据未写入。";
                r.incomplete = true; r.warnings = r.warnings.Concat(new[] { notice }).Distinct().ToArray();
                return b.ToString(0, 119800) + Environment.NewLine + "提示：" + notice;
            }
            return b.ToString();
        }
    }
}
