/*
 * Runs one log-analysis job at a time on a background task, using either log files found under the
 * user folder or paths a player imports, and turns them into a GameLogReport. Start, Status and
 * Cancel take the gate lock and return copies of a shared snapshot. The background task writes
 * progress, completion, cancellation or failure into that snapshot only while its job id still
 * matches and the service is not disposed. A nested Batch holds per-run state: bytes read,
 * accepted file count, visited paths, content digests and warnings. Batch reads files and ZIP
 * members within those budgets and passes decoded text to GameLogAnalyzer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SYRONEX {
  // Owns a serialized local/import analysis task. It never launches the game
  // or deletes logs.
  internal sealed class GameLogAnalysisService : IDisposable {
    /// <summary>
    /// The 64 MiB cap applies to each plain file, to each ZIP archive and to each ZIP entry.
    /// BatchLimit caps the total bytes read in one run at 256 MiB.
    /// </summary>
    internal const long FileLimit = 64L * 1024 * 1024;
    internal const long BatchLimit = 256L * 1024 * 1024;
    /// <summary>
    /// Counts inputs that Make accepted after removing duplicates, not paths visited.
    /// </summary>
    private const int FileCountLimit = 128;
    private const int ZipEntryLimit = 512;
    /// <summary>
    /// gate guards snapshot, cancellation and disposed, and the background task's callbacks lock it
    /// as well.
    /// </summary>
    private readonly object gate = new object();
    private readonly string user;
    private readonly string game;
    /// <summary>
    /// snapshot is always replaced whole and never changed in place, so a copy taken under the lock
    /// is consistent.
    /// </summary>
    private GameLogAnalysisStatus snapshot = new GameLogAnalysisStatus {
      jobId = string.Empty,
      state = "idle",
      message = "选择本机日志，或导入玩家发来的日志。",
      progress = 0
    };
    private CancellationTokenSource cancellation;
    private bool disposed;

    internal GameLogAnalysisService(string user, string game) {
      this.user = user;
      this.game = game;
    }

    /// <summary>
    /// Field values are copied, but the report object is shared by reference and not cloned.
    /// </summary>
    internal GameLogAnalysisStatus Status() {
      lock (gate) return Copy(snapshot);
    }

    private static GameLogAnalysisStatus Copy(GameLogAnalysisStatus value) {
      return new GameLogAnalysisStatus {
        jobId = value.jobId,
        state = value.state,
        message = value.message,
        progress = value.progress,
        report = value.report
      };
    }

    internal GameLogAnalysisStatus StartLocal() {
      return Start(null, "local");
    }

    internal GameLogAnalysisStatus StartImport(string[] paths) {
      if (paths == null || paths.Length == 0) throw new InvalidOperationException("请先选择日志。");
      // The array is cloned so that a caller changing it after this call cannot affect the
      // background task.
      return Start((string[])paths.Clone(), "imported");
    }

    private GameLogAnalysisStatus Start(string[] paths, string origin) {
      lock (gate) {
        if (disposed) throw new ObjectDisposedException("GameLogAnalysisService");
        // Only one job may run. Cancel leaves the state "running" until the task sees the token,
        // so calling Start again right after Cancel still throws here.
        if (snapshot.state == "running") throw new InvalidOperationException("日志正在分析，请等待完成或先取消。");
        // State is not "running", so the job that owned this source has already finished and its
        // source can be disposed.
        if (cancellation != null) cancellation.Dispose();
        cancellation = new CancellationTokenSource();
        CancellationToken token = cancellation.Token;
        // The id lets the task check that snapshot is still its own. A later Start replaces the
        // id, and any writes from the older task are then dropped.
        string id = Guid.NewGuid().ToString("N");
        snapshot = new GameLogAnalysisStatus {
          jobId = id,
          state = "running",
          message = "正在发现日志并核对来源…",
          progress = 0
        };
        // Start returns the "running" snapshot at once. Every outcome of the task ends up in
        // snapshot, and no exception escapes the task.
        Task.Run(delegate {
          try {
            token.ThrowIfCancellationRequested();
            // null paths means local discovery, which runs on the background thread.
            string[] selected = paths ?? DiscoverLocal(user, game, token);
            GameLogReport result = AnalyzePaths(selected, origin, token, delegate(int value, string text) {
              lock (gate) {
                if (disposed || snapshot.jobId != id) return;
                snapshot = new GameLogAnalysisStatus {
                  jobId = id,
                  state = "running",
                  message = text,
                  progress = Math.Max(0, Math.Min(99, value))
                };
              }
            });
            // A cancel that arrives while the analysis finishes still ends as "cancelled" instead
            // of a report.
            token.ThrowIfCancellationRequested();
            lock (gate) {
              if (!disposed && snapshot.jobId == id) snapshot = new GameLogAnalysisStatus {
                jobId = id,
                state = "completed",
                message = "分析完成。",
                progress = 100,
                report = result
              };
            }
          } catch (OperationCanceledException) {
            lock (gate) {
              if (!disposed && snapshot.jobId == id) snapshot = new GameLogAnalysisStatus {
                jobId = id,
                state = "cancelled",
                message = "已取消分析。",
                progress = 0
              };
            }
          } catch {
            lock (gate) {
              if (!disposed && snapshot.jobId == id) snapshot = new GameLogAnalysisStatus {
                jobId = id,
                state = "failed",
                message = "日志分析未完成。请确认文件仍可读取，或尝试单独导入日志。",
                progress = 0
              };
            }
          }
        });
        return Copy(snapshot);
      }
    }

    /// <summary>
    /// Only requests cancellation: the message changes and progress stays, and the task later
    /// writes "cancelled". With no job running, the current snapshot is returned unchanged.
    /// </summary>
    internal GameLogAnalysisStatus Cancel() {
      lock (gate) {
        if (cancellation != null && snapshot.state == "running") {
          cancellation.Cancel();
          snapshot = new GameLogAnalysisStatus {
            jobId = snapshot.jobId,
            state = "running",
            message = "正在取消分析…",
            progress = snapshot.progress
          };
        }
        return Copy(snapshot);
      }
    }

    /// <summary>
    /// Cancels any running job. After this, task writes are ignored and Start throws; a second call
    /// does nothing.
    /// </summary>
    public void Dispose() {
      lock (gate) {
        if (disposed) return;
        disposed = true;
        if (cancellation != null) {
          cancellation.Cancel();
          cancellation.Dispose();
          cancellation = null;
        }
      }
    }

    /// <summary>
    /// Matches the whole name and requires a .txt or .log extension. For example, "console (2).txt"
    /// and "X_DebugLog.log" match, but "console.old.txt" does not. A regex timeout throws.
    /// </summary>
    private static bool KnownName(string name) {
      return Regex.IsMatch(name,
        @"\A(?:console(?:[ ()0-9]+)?|coop-console(?:[ ()0-9]+)?|server-console(?:[ ()0-9]+)?|hs_err_pid[0-9]+|.*_DebugLog|.*_connections|log_[0-9]+)\.(?:txt|log)\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// Returns the first token shaped like dddd-dd-dd_dd-dd, or an empty string, in which case Make
    /// builds a key from the content digest.
    /// </summary>
    private static string Session(string name) {
      Match match = Regex.Match(name, @"\d{4}-\d\d-\d\d_\d\d-\d\d",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
      return match.Success ? match.Value : string.Empty;
    }

    /// <summary>
    /// "connections" is checked before the hs_err_pid prefix, and every other name is a game log.
    /// </summary>
    private static string Kind(string name) {
      if (name.IndexOf("connections", StringComparison.OrdinalIgnoreCase) >= 0) return "connections";
      if (name.StartsWith("hs_err_pid", StringComparison.OrdinalIgnoreCase)) return "jvm-crash";
      return "game-log";
    }

    /// <summary>
    /// Used as a guard that throws. Callers treat an exception from it as a reason to skip the
    /// path.
    /// </summary>
    private static void Safe(string path) {
      LauncherMaintenance.NoReparse(Path.GetFullPath(path));
    }

    // Preserve one live DebugLog/connections family rather than mixing one
    // history session's connection log into another session.
    internal static string[] DiscoverLocal(string user, string game, CancellationToken token) {
      // console.txt is added first, so later "selected.Count == 0" means there is no console log.
      List<string> selected = new List<string>();
      string console = Path.Combine(user, "console.txt");
      Safe(console);
      if (File.Exists(console)) selected.Add(console);

      var debugLogs = new List<string>();
      string root = Path.Combine(user, "Logs");
      Safe(root);
      if (Directory.Exists(root)) {
        var directories = new List<string> { root };
        // Counts DebugLog files across all folders. Once more than 256 have been seen, each
        // folder's loop stops at its first file, so no more are added.
        int depth = 0;
        // Only the 16 most recently written subfolders are checked, and only those named logs_*
        // are kept. Logs itself is always searched.
        foreach (string dir in Directory.EnumerateDirectories(root)
                 .OrderByDescending(Directory.GetLastWriteTimeUtc).Take(16)) {
          token.ThrowIfCancellationRequested();
          try {
            Safe(dir);
            if (Path.GetFileName(dir).StartsWith("logs_", StringComparison.OrdinalIgnoreCase))
              directories.Add(dir);
          } catch { }
        }
        foreach (string dir in directories) {
          foreach (string file in Directory.EnumerateFiles(dir, "*_DebugLog.txt")) {
            token.ThrowIfCancellationRequested();
            if (++depth > 256) break;
            try {
              Safe(file);
              debugLogs.Add(file);
            } catch { }
          }
        }
        // Newest DebugLog may be a connection-only continuation. Pair with the
        // newest console only when tails demonstrably belong to one process.
        string matchedDebug = null;
        // Newest first, with ties broken by ordinal path so the choice is deterministic.
        foreach (string debug in debugLogs.OrderByDescending(File.GetLastWriteTimeUtc)
                 .ThenBy(p => p, StringComparer.Ordinal)) {
          token.ThrowIfCancellationRequested();
          // With no console, the newest DebugLog is taken. Otherwise the newest one whose tail
          // matches the console is taken. If none matches, only the console is analyzed.
          if (selected.Count == 0 || Batch.MatchingTail(console, debug)) {
            matchedDebug = debug;
            break;
          }
        }
        if (matchedDebug != null) {
          if (selected.Count == 0) selected.Add(matchedDebug);
          // Swaps the suffix, so "a_DebugLog.txt" becomes "a_connections.txt", which is added only
          // if it exists.
          string connection = matchedDebug.Substring(0,
            matchedDebug.Length - "_DebugLog.txt".Length) + "_connections.txt";
          Safe(connection);
          if (File.Exists(connection)) selected.Add(connection);
        }
      }
      return selected.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static GameLogReport AnalyzePaths(string[] paths, string origin,
                                               CancellationToken token,
                                               Action<int, string> progress) {
      // The local flag turns on console-to-DebugLog session pairing in Inputs.
      var batch = new Batch(token, progress, origin == "local");
      // Inputs is a lazy iterator, so files are read only as Analyze enumerates it. Bytes and
      // Warnings are therefore read afterwards.
      GameLogReport report = GameLogAnalyzer.Analyze(batch.Inputs(paths ?? new string[0]), token, progress);
      report.origin = origin;
      report.bytesRead = batch.Bytes;
      // Merges warnings from the analyzer and the batch, removes duplicates and keeps at most 64.
      report.warnings = (report.warnings ?? new string[0]).Concat(batch.Warnings).Distinct()
        .Take(64).ToArray();
      // Any batch warning marks the report as incomplete.
      report.incomplete |= batch.Warnings.Count > 0;
      // Called after origin, bytes and warnings have been changed on the report.
      GameLogAnalyzer.RebuildExport(report);
      return report;
    }

    private sealed class Batch {
      /// <summary>
      /// Grows as bytes are read, so it includes content that Make later drops as a duplicate.
      /// </summary>
      internal long Bytes;
      private readonly CancellationToken token;
      private readonly Action<int, string> progress;
      private readonly bool local;
      /// <summary>
      /// SHA-256 hex of the content, so a log reached both through a folder and through a ZIP
      /// counts once.
      /// </summary>
      private readonly HashSet<string> digests = new HashSet<string>(StringComparer.Ordinal);
      /// <summary>
      /// Full paths compared case-insensitively, so a path given twice is handled once.
      /// </summary>
      private readonly HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      private int count;
      /// <summary>
      /// Directory entries scanned across all Find calls in this batch, capped at 4096.
      /// </summary>
      private int entries;
      /// <summary>
      /// When set, console.txt takes its paired DebugLog's session key so both are grouped as one
      /// session.
      /// </summary>
      private string consoleSession = string.Empty;
      internal readonly List<string> Warnings = new List<string>();

      internal Batch(CancellationToken token, Action<int, string> progress, bool local) {
        this.token = token;
        this.progress = progress;
        this.local = local;
      }

      private void Warn(string value) {
        // At most 64 distinct warning messages are kept.
        if (Warnings.Count < 64 && !Warnings.Contains(value)) Warnings.Add(value);
      }

      private static string Label(string path) { return GameDiagnostics.Sanitize(Path.GetFileName(path)); }

      internal IEnumerable<GameLogInput> Inputs(string[] paths) {
        if (paths.Length == 0) Warn("未找到本次游戏日志。请先运行游戏，或手动导入日志。");
        if (local) {
          string consolePath = paths.FirstOrDefault(p => Path.GetFileName(p).Equals("console.txt", StringComparison.OrdinalIgnoreCase));
          string debugPath = paths.FirstOrDefault(p => p.EndsWith("_DebugLog.txt", StringComparison.OrdinalIgnoreCase));
          string connectionPath = paths.FirstOrDefault(p => p.EndsWith("_connections.txt", StringComparison.OrdinalIgnoreCase));
          // If only a connections log was given, the DebugLog path is derived from it for the tail
          // comparison.
          if (debugPath == null && connectionPath != null)
            debugPath = connectionPath.Substring(0, connectionPath.Length - "_connections.txt".Length) + "_DebugLog.txt";
          // Pairing needs both paths and matching tails. Otherwise console.txt keeps a key from
          // its own name or digest.
          if (consolePath != null && debugPath != null && Batch.MatchingTail(consolePath, debugPath))
            consoleSession = Session(Path.GetFileName(debugPath));
        }
        foreach (string path in paths) {
          token.ThrowIfCancellationRequested();
          string full = null;
          try {
            full = Path.GetFullPath(path);
            Safe(full);
          } catch { Warn("已跳过不安全、不可访问或含联接的来源。"); }
          if (full == null) continue;
          // Anything that is not a directory, including a missing path, goes to FileInputs, where
          // a failed read becomes a warning.
          if (Directory.Exists(full)) {
            foreach (string file in Find(full, 0))
              foreach (GameLogInput input in FileInputs(file)) yield return input;
          } else {
            foreach (GameLogInput input in FileInputs(full)) yield return input;
          }
        }
      }

      private IEnumerable<string> Find(string root, int depth) {
        // Depth 0 is the selected folder. Folders deeper than 4 levels are ignored with a warning.
        if (depth > 4) { Warn("日志目录超过 4 层，较深来源未分析。"); yield break; }
        string[] children = null;
        try {
          Safe(root);
          // Taking 1025 shows whether a folder has more than 1024 entries without enumerating all
          // of it.
          children = Directory.EnumerateFileSystemEntries(root).Take(1025).ToArray();
        } catch { Warn("部分日志目录无法安全读取。"); }
        if (children == null) yield break;
        if (children.Length > 1024) {
          Warn("一个目录超过发现预算，部分条目未扫描。");
          children = children.Take(1024).ToArray();
        }
        foreach (string child in children) {
          token.ThrowIfCancellationRequested();
          if (++entries > 4096) {
            Warn("目录发现达到条目预算，未继续扫描。");
            yield break;
          }
          bool safe = true;
          try { Safe(child); } catch { safe = false; Warn("已跳过联接、重解析或不可访问的来源。"); }
          if (!safe) continue;
          if (Directory.Exists(child)) {
            string name = Path.GetFileName(child);
            // Saves, mods and Workshop subfolders are never searched.
            if (name.Equals("Saves", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("mods", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Workshop", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (string inner in Find(child, depth + 1)) yield return inner;
          } else if (KnownName(Path.GetFileName(child)) ||
                     Path.GetFileName(child).Equals("logs.zip", StringComparison.OrdinalIgnoreCase)) {
            yield return child;
          }
        }
      }

      private IEnumerable<GameLogInput> FileInputs(string path) {
        token.ThrowIfCancellationRequested();
        // The visited check comes first, so a repeated path is dropped before any other check.
        if (!visited.Add(path)) yield break;
        string extension = Path.GetExtension(path).ToLowerInvariant();
        string label = Label(path);
        if (!new[] { ".txt", ".log", ".zip" }.Contains(extension)) {
          Warn("已跳过不支持的文件类型；只支持 TXT、LOG、ZIP。");
          yield break;
        }
        // Budgets are checked before reading. A file can still be refused below if it exceeds the
        // bytes left.
        if (count >= FileCountLimit || Bytes >= BatchLimit) {
          Warn("分析达到 128 个文件或 256 MiB 批次预算，剩余来源未分析。");
          yield break;
        }
        if (extension == ".zip") {
          List<GameLogInput> zip = null;
          // Cancellation is rethrown to end the job. Any other ZIP failure drops the whole archive
          // with one warning, because ReadZip builds its full list before anything is yielded.
          try { zip = ReadZip(path); } catch (OperationCanceledException) { throw; }
          catch { Warn("日志 ZIP 无法读取、格式无效或超出安全预算。"); }
          if (zip == null) yield break;
          foreach (GameLogInput input in zip) yield return input;
          yield break;
        }

        GameLogInput item = null;
        try {
          Safe(path);
          using (FileStream file = OpenFile(path)) {
            long length = file.Length;
            // For example, with 250 MiB already read, a 10 MiB file exceeds the 6 MiB left and is
            // skipped.
            if (length > FileLimit || length > BatchLimit - Bytes) {
              Warn("一个文本日志超过 64 MiB 或剩余批次预算，未读取。");
            } else {
              byte[] bytes = Read(file, length);
              Bytes += bytes.Length;
              string itemSession = Session(Path.GetFileName(path));
              // The console session override applies only in local runs.
              if (local && Path.GetFileName(path).Equals("console.txt", StringComparison.OrdinalIgnoreCase) && consoleSession.Length > 0)
                itemSession = consoleSession;
              item = Make(bytes, label, Kind(Path.GetFileName(path)), itemSession, File.GetLastWriteTimeUtc(path));
              // If the file grew during the read, only the first length bytes were used.
              if (file.Length != length) Warn("读取期间日志发生变化，末尾可能不完整；可以稍后重新分析。");
            }
          }
        } catch (OperationCanceledException) { throw; }
        catch { Warn("一个文本日志无法读取、编码无效或不是文本；未用于正常结论。"); }
        if (item != null) yield return item;
      }

      private static FileStream OpenFile(string path) {
        Safe(path);
        // Sharing read, write and delete lets the game keep writing to or removing the log while
        // it is read here.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read,
          FileShare.ReadWrite | FileShare.Delete);
        try {
          // If the handle check fails, the stream is disposed before the rethrow so the handle is
          // not leaked.
          GameDiagnostics.VerifyHandle(file, path);
          return file;
        } catch {
          file.Dispose();
          throw;
        }
      }

      /// <summary>
      /// Compares up to the last 16 normalized lines and needs at least 3 on each side. For
      /// example, with 20 console lines and 5 debug lines, the last 5 of each are compared. Any
      /// error returns false.
      /// </summary>
      internal static bool MatchingTail(string console, string debug) {
        try {
          string[] left = Tail(console);
          string[] right = Tail(debug);
          int available = Math.Min(16, Math.Min(left.Length, right.Length));
          return available >= 3 &&
                 left.Skip(left.Length - available).SequenceEqual(
                   right.Skip(right.Length - available), StringComparer.Ordinal);
        } catch { return false; }
      }

      private static string[] Tail(string path) {
        const int window = 64 * 1024;
        using (FileStream file = OpenFile(path)) {
          // Reads at most the final 64 KiB.
          int length = (int)Math.Min(window, file.Length);
          file.Position = file.Length - length;
          byte[] bytes = new byte[length];
          int received = 0;
          while (received < length) {
            int read = file.Read(bytes, received, length - received);
            if (read <= 0) break;
            received += read;
          }
          string text = Encoding.UTF8.GetString(bytes, 0, received);
          string[] lines = text.Split('\n');
          // When the window starts partway into the file, its first line is partial and is
          // dropped. A bracketed prefix of 1–64 characters and trailing dots are removed, so "[x]
          // Loaded." equals "Loaded".
          return lines.Skip(length < file.Length ? 1 : 0)
            .Select(l => Regex.Replace(l.Trim(), @"^\[[^\]\r\n]{1,64}\]\s*", string.Empty,
              RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).TrimEnd('.'))
            .Where(l => l.Length > 0).ToArray();
        }
      }

      private byte[] Read(Stream source, long length) {
        // Demands exactly length bytes and throws EndOfStreamException if the stream ends early.
        // It reads in 64 KiB chunks and checks cancellation between them.
        if (length < 0 || length > FileLimit) throw new InvalidDataException();
        byte[] bytes = new byte[(int)length];
        int offset = 0;
        while (offset < bytes.Length) {
          token.ThrowIfCancellationRequested();
          int read = source.Read(bytes, offset, Math.Min(64 * 1024, bytes.Length - offset));
          if (read <= 0) throw new EndOfStreamException();
          offset += read;
        }
        return bytes;
      }

      private List<GameLogInput> ReadZip(string path) {
        var results = new List<GameLogInput>();
        using (FileStream archiveFile = OpenFile(path)) {
          if (archiveFile.Length > FileLimit) throw new InvalidDataException();
          using (var archive = new System.IO.Compression.ZipArchive(archiveFile,
                 System.IO.Compression.ZipArchiveMode.Read, false)) {
            if (archive.Entries.Count > ZipEntryLimit) throw new InvalidDataException();
            long total = 0;
            // The first pass checks every entry before any is read. It rejects rooted,
            // drive-qualified or dot-segment names, entries over the size caps and large entries
            // with a compression ratio above 200. For example, a 2 MiB entry compressed to 8 KiB
            // has ratio 256 and is rejected, which fails the whole archive.
            foreach (var entry in archive.Entries) {
              token.ThrowIfCancellationRequested();
              string normalized = entry.FullName.Replace('\\', '/');
              if (normalized.StartsWith("/", StringComparison.Ordinal) || normalized.Contains(":") ||
                  normalized.Split('/').Any(p => p == ".." || p == "."))
                throw new InvalidDataException();
              if (entry.Length > FileLimit || entry.Length > BatchLimit - total)
                throw new InvalidDataException();
              total += entry.Length;
              if (entry.Length > 1024 * 1024 && (entry.CompressedLength <= 0 ||
                  entry.Length / (double)entry.CompressedLength > 200.0)) throw new InvalidDataException();
            }
            // The second pass reads only members whose file name, with folders ignored, is a known
            // log name.
            foreach (var entry in archive.Entries) {
              token.ThrowIfCancellationRequested();
              string name = Path.GetFileName(entry.FullName.Replace('\\', '/'));
              if (!KnownName(name)) continue;
              // The budget uses the declared entry length, and reading stops at the first member
              // that does not fit.
              if (count >= FileCountLimit || entry.Length > BatchLimit - Bytes) {
                Warn("日志 ZIP 达到文件数或批次预算，部分成员未分析。");
                break;
              }
              try {
                using (Stream stream = entry.Open()) {
                  byte[] bytes = Read(stream, entry.Length);
                  // Bytes beyond the declared length mean the declared size was wrong, so the
                  // member is rejected.
                  if (stream.ReadByte() != -1) throw new InvalidDataException();
                  Bytes += bytes.Length;
                  GameLogInput made = Make(bytes, GameDiagnostics.Sanitize(Path.GetFileName(path))
                    + " · " + GameDiagnostics.Sanitize(name), Kind(name), Session(name),
                    entry.LastWriteTime.UtcDateTime);
                  // null means the content duplicates an input already accepted.
                  if (made != null) results.Add(made);
                }
              } catch (OperationCanceledException) { throw; }
              catch { Warn("ZIP 内一个日志无法解码或读取，已跳过。"); }
            }
          }
        }
        // Warns only when nothing was found and the whole batch so far has no warnings.
        if (results.Count == 0 && Warnings.Count == 0)
          Warn("ZIP 中没有可识别的游戏日志成员，或内容均与已选日志重复。");
        return results;
      }

      private GameLogInput Make(byte[] bytes, string name, string kind, string session,
                                DateTime modified) {
        string digest;
        using (System.Security.Cryptography.SHA256 sha =
               System.Security.Cryptography.SHA256.Create()) {
          digest = BitConverter.ToString(sha.ComputeHash(bytes));
        }
        // Duplicate content is refused before decoding and is not counted.
        if (!digests.Add(digest)) return null;
        string encoding;
        string text = Decode(bytes, out encoding);
        // Incremented only after a successful decode, so a Decode exception leaves count
        // unchanged.
        count++;
        // Three points per file, capped at 90; the 10th file reports 30.
        if (progress != null) progress(Math.Min(90, count * 3), "正在分析第 " + count + " 份日志…");
        return new GameLogInput {
          Id = "source-" + count,
          Name = name,
          Kind = kind,
          SessionKey = string.IsNullOrEmpty(session) ? "file-" + digest.Substring(0, 17).Replace("-", "") : session,
          Length = bytes.Length,
          ModifiedUtc = modified.ToString("o", CultureInfo.InvariantCulture),
          Encoding = encoding,
          Open = () => new StringReader(text)
        };
      }

      private static string Decode(byte[] bytes, out string encoding) {
        // Strict decoders throw on invalid bytes instead of substituting characters.
        Encoding utf8 = new UTF8Encoding(false, true);
        int offset = 0;
        encoding = "utf-8";
        // A UTF-8 BOM is skipped and decoding stays UTF-8. FF FE and FE FF select UTF-16
        // little-endian and big-endian.
        if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf) offset = 3;
        else if (bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe) {
          offset = 2;
          utf8 = new UnicodeEncoding(false, false, true);
          encoding = "utf-16le";
        } else if (bytes.Length >= 2 && bytes[0] == 0xfe && bytes[1] == 0xff) {
          offset = 2;
          utf8 = new UnicodeEncoding(true, false, true);
          encoding = "utf-16be";
        }
        string value;
        try { value = utf8.GetString(bytes, offset, bytes.Length - offset); }
        catch (DecoderFallbackException) {
          // With a BOM, a decode failure is final. Only text without a BOM falls back to GB18030,
          // which is also strict.
          if (offset > 0) throw;
          var gb18030 = Encoding.GetEncoding(54936, EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback);
          value = gb18030.GetString(bytes);
          encoding = "gb18030";
        }
        // Rejects NUL and control characters other than CR, LF and tab, so binary files that
        // happen to decode are refused as text.
        if (value.Any(c => c == 0 || (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')))
          throw new DecoderFallbackException();
        return value;
      }
    }
  }
}
