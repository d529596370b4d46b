/*
 * Starts a hidden background watcher process from a copy of the running launcher stored under a
 * BackgroundWorkers folder named by the lowercased sha256 of a signed file record, and separately
 * decides whether a local add-on may be loaded client-side. Start validates the arguments,
 * confirms this assembly is the process image, and then takes either the distribution path or the
 * installed path. Each path verifies both source and copy against the record while read handles
 * stay open, then calls Launch. The copy is only written when absent, through a temporary file or
 * CoreDeployment.Atomic. ClientOnlyReason returns an empty string for allowed add-ons and a reason
 * message otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace SYRONEX
{
    internal static class ManagedBackgroundWorker
    {
        /// <summary>
        /// Executable name used both as the file to copy and as the path key looked up in
        /// authenticated records.
        /// </summary>
        private const string Launcher = "橙子启动器.exe";

        /// <summary>
        /// Role must be one of two flags, second a 32-character lowercase hex id, and first either
        /// a 64-character uppercase hex id or a normalized rooted directory, depending on role.
        /// </summary>
        internal static Process Start(string role, string first, string second)
        {
            Validate(role, first, second);
            var source = Path.GetFullPath(typeof(ManagedBackgroundWorker).Assembly.Location);
            // Under Mono the main module is the runtime rather than this program, so the entry
            // assembly location is compared instead; any mismatch throws before anything is copied
            // or started.
            using (var current = Process.GetCurrentProcess()) if (!CoreDeployment.SamePath(source, Type.GetType("Mono.Runtime") != null ? System.Reflection.Assembly.GetEntryAssembly()?.Location : current.MainModule.FileName)) throw new IOException("后台监控程序来源与当前进程不一致。");
            if (DistributionPaths.Enabled) return StartDistribution(source, role, first, second);
            // An embedded public key resource switches on trusted copying; without it the key
            // stays null and Prepare decides whether running the source directly is allowed.
            var isolated = typeof(ManagedBackgroundWorker).Assembly.GetManifestResourceInfo("Launcher.UpdatePublicKey.xml") != null;
            var key = isolated ? CoreUpdateTrust.PublicKeyXml : null;
            var image = Prepare(source, key);
            string root = Path.GetDirectoryName(source);
            // When a separate copy is used, the install lock is taken and both the launcher and
            // the copy are opened with FileShare.Read, which denies other writers, so the files
            // rechecked below stay unchanged until the process starts.
            if (!CoreDeployment.SamePath(image, source)) using (CoreDeployment.Acquire(root)) {
                var record = LauncherRecord(root, key);
                using (var previous = new FileStream(CoreDeployment.Safe(root, Launcher), FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var copy = new FileStream(CoreDeployment.Safe(root, Relative(record)), FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (!CoreDeployment.Matches(source, record) || !CoreDeployment.Matches(image, record)) throw new IOException("后台监控程序校验失败。");
                    return Launch(image, root, role, first, second);
                }
            }
            // Reached when Prepare returned the source path itself.
            return Launch(image, root, role, first, second);
        }

        private static Process StartDistribution(string source, string role, string first, string second) {
            const string relativePath = "橙子启动器.exe";
            var image = PrepareDistribution(source, CoreUpdateTrust.PublicKeyXml, DistributionPaths.ExecutingRoot(DistributionPaths.InstallationRoot, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
            string directory = Path.GetDirectoryName(source);
            // Single throws unless exactly one record has the launcher path.
            var record = DistributionBootstrap.Read(directory, CoreUpdateTrust.PublicKeyXml).Single(f => f.path == relativePath);
            using (new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                DistributionBootstrap.Require(directory, record);
                if (!CoreDeployment.Matches(image, record)) throw new IOException("后台监控缓存校验失败。");
                // The working directory here is the copy's folder, whereas the installed path uses
                // the install root.
                return Launch(image, Path.GetDirectoryName(image), role, first, second);
            }
        }

        internal static string PrepareDistribution(string source, string key, string runtimeRoot) {
            const string relativePath = "橙子启动器.exe";
            if (Path.GetFileName(source) != relativePath) throw new IOException("后台监控源不是自有启动器程序。");
            string sourceDir = Path.GetDirectoryName(source);
            var record = DistributionBootstrap.Read(sourceDir, key).Single(f => f.path == relativePath);
            // For a record hash "AB12…" the image is runtimeRoot/BackgroundWorkers/ab12…/launcher,
            // so identical content reuses one folder and new content gets a new one.
            string image = Path.Combine(runtimeRoot, "BackgroundWorkers", record.sha256.ToLowerInvariant(), relativePath);
            LauncherMaintenance.NoReparse(image);
            using (var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // The source stays open for shared read while it is checked and copied, so it
                // cannot be rewritten in between.
                DistributionBootstrap.Require(sourceDir, record);
                Directory.CreateDirectory(Path.GetDirectoryName(image));
                if (!File.Exists(image)) {
                    // A random suffix keeps concurrent preparers apart; CreateNew fails rather
                    // than reusing an existing temp file.
                    string temp = image + "." + Guid.NewGuid().ToString("N");
                    try {
                        using (var copy = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.CopyTo(copy); copy.Flush(true); }
                        if (!CoreDeployment.Matches(temp, record)) throw new IOException("后台监控副本校验失败。");
                        // File.Move throws if another process created the image first; the finally
                        // block then deletes the temp file and the exception propagates.
                        File.Move(temp, image);
                    } finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                // Runs for both fresh and pre-existing copies, so a stale or altered cache is
                // never launched.
                if (!CoreDeployment.Matches(image, record)) throw new IOException("后台监控缓存校验失败。");
            }
            // Mono：Windows 替代库的 dllmap 配置与库文件随程序副本一起放置。
            if (Type.GetType("Mono.Runtime") != null) foreach (string extra in new[] { relativePath + ".config", "libozlwin32.so" }) if (File.Exists(Path.Combine(sourceDir, extra))) File.Copy(Path.Combine(sourceDir, extra), Path.Combine(Path.GetDirectoryName(image), extra), true);
            return image;
        }

        private static Process Launch(string image, string root, string role, string first, string second) {
            // Windows argument parsing treats backslashes before a closing quote as escapes, so
            // trailing ones are doubled: C:\data\ becomes "C:\data\\" and parses back to C:\data\.
            // Validate bans quotes in the path, and second is hex, so no other escaping is needed.
            int trailing = first.Length - first.TrimEnd('\\').Length;
            var info = new ProcessStartInfo(image, role + " \"" + first + new string('\\', trailing) + "\" " + second) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = root };
            return Process.Start(info);
        }

        private static void Validate(string role, string first, string second)
        {
            if (role != "--playtime-watch" && role != "--session-watch") throw new ArgumentException("未知后台监控角色。");
            if (!Regex.IsMatch(second ?? "", "\\A[a-f0-9]{32}\\z")) throw new ArgumentException("后台监控会话标识无效。");
            // A playtime directory must equal its own full path ignoring case, so C:\a\..\b
            // (normalizing to C:\b) and relative paths are rejected.
            if (role == "--session-watch") { if (!Regex.IsMatch(first ?? "", "\\A[A-F0-9]{64}\\z")) throw new ArgumentException("启动会话标识无效。"); }
            else if (String.IsNullOrWhiteSpace(first) || first.Any(c => c < 32 || c == 127 || c == '"') || !Path.IsPathRooted(first) || !String.Equals(Path.GetFullPath(first), first, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("计时数据目录无效。");
        }

        private static CoreFile LauncherRecord(string root, string key)
        {
            // SingleOrDefault throws on duplicate launcher records; a missing record becomes an
            // IOException.
            CoreFile record = CoreDeployment.ReadAuthenticated(root, key).files.SingleOrDefault(f => f.path == Launcher);
            if (record == null) throw new IOException("已认证安装缺少启动器程序记录。");
            return record;
        }

        private static string Relative(CoreFile file)
        {
            // Same hash-keyed layout as the distribution path, relative to the install root and
            // resolved through CoreDeployment.Safe.
            return "OrangeLauncherRuntime/BackgroundWorkers/" + file.sha256.ToLowerInvariant() + "/橙子启动器.exe";
        }

        internal static string Prepare(string source, string key)
        {
            source = Path.GetFullPath(source);
            string root = CoreDeployment.Root(Path.GetDirectoryName(source));
            string safeSource = CoreDeployment.Safe(root, Path.GetFileName(source));
            // Any of the three markers, present as file or directory, counts as a managed
            // installation.
            bool installed = File.Exists(CoreDeployment.Safe(root, "orange-installation.json")) || Directory.Exists(CoreDeployment.Safe(root, "orange-installation.json")) || File.Exists(CoreDeployment.Safe(root, "OrangeLauncherRuntime/.orange-core-owner")) || Directory.Exists(CoreDeployment.Safe(root, "OrangeLauncherRuntime/.orange-core-owner")) || File.Exists(CoreDeployment.Safe(root, "OrangeLauncherRuntime/CoreBootstrap")) || Directory.Exists(CoreDeployment.Safe(root, "OrangeLauncherRuntime/CoreBootstrap"));
            if (key == null)
            {
                // A managed installation without a key refuses to start; an unmanaged one runs the
                // source program itself.
                if (installed) throw new IOException("受管安装缺少可信更新密钥；后台监控未启动。");
                return safeSource;
            }
            if (Path.GetFileName(source) != Launcher) throw new IOException("后台监控源不是自有启动器程序。");
            CoreDeployment.AdoptPortable(root, key);
            using (CoreDeployment.Acquire(root))
            {
                CoreFile record = LauncherRecord(root, key);
                string relative = Relative(record);
                string image = CoreDeployment.Safe(root, relative);
                using (var stream = new FileStream(CoreDeployment.Safe(root, Launcher), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (!CoreDeployment.Matches(source, record)) throw new IOException("后台监控源程序校验失败。");
                    if (Directory.Exists(image)) throw new IOException("后台监控缓存被目录占用。");
                    if (!File.Exists(image))
                    {
                        // Byte arrays are limited to int length, so larger records are refused
                        // before allocation.
                        if (record.length > int.MaxValue) throw new IOException("后台监控源程序异常过大。");
                        byte[] payload = new byte[(int)record.length];
                        int offset = 0, read;
                        while (offset < payload.Length && (read = stream.Read(payload, offset, payload.Length - offset)) > 0) offset += read;
                        if (offset != payload.Length || !String.Equals(CoreReleaseProtocol.Hash(payload), record.sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("后台监控源程序读取校验失败。");
                        // The callback given to Atomic throws when the target file already exists,
                        // leaving a concurrently created copy untouched.
                        CoreDeployment.Atomic(root, relative, payload, delegate { if (File.Exists(CoreDeployment.Safe(root, relative))) throw new IOException("后台监控缓存已被并发创建。"); });
                    }
                    if (!CoreDeployment.Matches(CoreDeployment.Safe(root, relative), record)) throw new IOException("后台监控缓存校验失败；未覆盖现有文件。");
                    return image;
                }
            }
        }
    }

    internal static class LocalAddon
    {
        /// <summary>
        /// Empty string means allowed; Compare throws for a non-numeric bound, and that exception
        /// is not caught here.
        /// </summary>
        public static string ClientOnlyReason(string infoPath, string jarPath, string gameVersion, string buddyVersion)
        {
            if (!File.Exists(infoPath) || !File.Exists(jarPath)) return "文件未下载，无法确认纯客户端支持。";
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(infoPath))
            {
                int equals = line.IndexOf('=');
                // Keys are case-insensitive, lines without '=' or starting with it are skipped,
                // and a later duplicate key overwrites an earlier one.
                if (equals > 0) values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            string jarFile;
            if (!values.TryGetValue("javaJarFile", out jarFile) || !jarFile.Replace('\\', '/').StartsWith("media/java/client/", StringComparison.Ordinal)) return "不是声明的客户端 Java 扩展。";
            if (!Numeric(gameVersion) || !Numeric(buddyVersion)) return "无法确认游戏或 Buddy 版本，未开放安装。";
            string bound;
            if (values.TryGetValue("versionMin", out bound) && Compare(gameVersion, bound, false) < 0) return "游戏版本低于作者最低要求：" + bound;
            // Only the maximum game version compares by prefix: bound 41 with game 41.78 checks
            // just the first part and passes, while the other bounds pad with zeros, so 1.2 equals
            // 1.2.0.
            if (values.TryGetValue("versionMax", out bound) && Compare(gameVersion, bound, true) > 0) return "游戏版本超过作者支持范围：" + bound;
            if (values.TryGetValue("ZBVersionMin", out bound) && Compare(buddyVersion, bound, false) < 0) return "Buddy 版本低于作者最低要求：" + bound;
            if (values.TryGetValue("ZBVersionMax", out bound) && Compare(buddyVersion, bound, false) > 0) return "Buddy 版本超过作者支持范围：" + bound;
            // A manifest line ZB-Preload: true (any case) makes the result depend on javaPreload
            // being true; a missing manifest or line falls through, and any zip or read error
            // returns the corruption message.
            try { using (var zip = ZipFile.OpenRead(jarPath)) { var entry = zip.GetEntry("META-INF/MANIFEST.MF"); if (entry != null) using (var text = new StreamReader(entry.Open())) { string manifest = text.ReadToEnd(); if (Regex.IsMatch(manifest, "(?im)^ZB-Preload:\\s*true\\s*$")) { string authored; return values.TryGetValue("javaPreload", out authored) && authored.Equals("true", StringComparison.OrdinalIgnoreCase) ? "" : "作者 mod.info 未声明 javaPreload，不能配置保留加载。"; } } } } catch { return "JAR 文件损坏，无法确认本地预加载。"; }
            return "作者当前 JAR 未声明 ZB-Preload；不能确认服务器不安装时保留加载。本工具不改写作者 JAR。";
        }

        private static bool Numeric(string value) { return value != null && Regex.IsMatch(value, "^\\d+(?:\\.\\d+)*$"); }
        private static int Compare(string actual, string bound, bool prefix) {
            if (!Numeric(bound)) throw new Exception("作者版本条件无法识别，未开放安装。");
            // Shorter versions are padded with zeros: comparing 1.10 with 1.9 gives 10 against 9,
            // so 1.10 is newer.
            int[] a = actual.Split('.').Select(int.Parse).ToArray(), b = bound.Split('.').Select(int.Parse).ToArray();
            int length = prefix ? b.Length : Math.Max(a.Length, b.Length);
            for (int i = 0; i < length; ++i) {
                int left = i < a.Length ? a[i] : 0, right = i < b.Length ? b[i] : 0;
                if (left != right) return left.CompareTo(right);
            }
            return 0;
        }
    }
}
