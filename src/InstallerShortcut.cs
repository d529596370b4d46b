/*
 * Creates a desktop .lnk that points at the installed launcher and records it in a receipt under
 * the install root, then later deletes that link only if the receipt, the link's bytes and the
 * authenticated install record still agree. Creation and removal both run on an STA thread. Each
 * holds DirectoryLease handles on the root, the runtime folder and the desktop, and takes
 * CoreDeployment.Acquire(root) before reading the install record with the public key. Link bytes
 * are built and parsed by the shell's ShellLink COM object over an in-memory IStream, and the hash
 * stored in the receipt binds removal to exactly those bytes. InstallWorkflow separately resolves
 * workshop item folders, fetches missing ones and then switches the engine on.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace SYRONEX
{
    internal sealed class InstallerShortcut {
        /// <summary>
        /// Path relative to the install root. CreateCore refuses to run if it already exists, and
        /// RemoveCore treats its absence as "nothing to delete" and returns an empty string.
        /// </summary>
        internal const string Receipt = "OrangeLauncherRuntime/desktop-shortcut.json";
        /// <summary>
        /// Size caps for Bytes: a link may be 1..1048576 bytes and a receipt 1..16384 bytes, so an
        /// empty file is rejected as well as an oversized one.
        /// </summary>
        const int MaxLink = 1048576, MaxReceipt = 16384;
        /// <summary>
        /// Standard CreateFile values. OpenReparse is always added by Handle so a reparse point is
        /// opened itself rather than followed. BackupSemantics is what lets DirectoryLease open
        /// directory handles.
        /// </summary>
        const uint ReadAccess = 0x80000000, DeleteAccess = 0x00010000, ShareRead = 1, ShareWrite = 2, OpenExisting = 3,
            OpenReparse = 0x00200000, BackupSemantics = 0x02000000;
        /// <summary>
        /// Called afresh on every Desktop() call, so a test can supply any folder.
        /// </summary>
        readonly Func<string> desktop;
        readonly string key;
        /// <summary>
        /// Link writer; it must return the hash of the bytes it wrote, because CreateCore compares
        /// that hash with the file it reads back.
        /// </summary>
        readonly Func<string, InstallerShortcutLink, string> write;
        internal InstallerShortcut(Func<string> knownDesktop, string publicKey, Func<string, InstallerShortcutLink, string> writeLink = null) {
            desktop = knownDesktop; key = publicKey; write = writeLink ?? new Func<string, InstallerShortcutLink, string>(WriteLink);
        }
        /// <summary>
        /// Entry point with the real desktop folder and the embedded public key. Any exception,
        /// including one from the STA thread, becomes a warning result with success false and an
        /// empty path.
        /// </summary>
        internal static InstallerShortcutResult Create(InstallerInstallResult result) {
            try { return new InstallerShortcut(delegate { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }, CoreUpdateTrust.PublicKeyXml).CreateOwned(result); }
            catch (Exception error) { return Warning(error); }
        }
        /// <summary>
        /// Returns a message: an empty string when no receipt exists, otherwise a deletion or
        /// "kept" message. Exceptions are turned into the kept message.
        /// </summary>
        internal static string RemoveOwned(string root) {
            try { return new InstallerShortcut(delegate { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }, CoreUpdateTrust.PublicKeyXml).Remove(root); }
            catch (Exception error) { return "桌面快捷方式保留：" + error.Message; }
        }
        static InstallerShortcutResult Warning(Exception error) { return new InstallerShortcutResult(false, "", "桌面快捷方式未创建：" + error.Message); }
        /// <summary>
        /// Runs the action inline when the caller is already STA. Otherwise it starts a dedicated
        /// STA thread for the ShellLink COM object and blocks until it ends.
        /// </summary>
        static T Sta<T>(Func<T> action) {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) return action();
            T result = default(T);
            Exception failure = null;
            Thread thread = new Thread(delegate() { try { result = action(); } catch (Exception error) { failure = error; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // An exception caught on the worker thread is rethrown here on the caller's thread, so
            // callers see failures the same way in both paths.
            if (failure != null) throw failure;
            return result;
        }
        internal InstallerShortcutResult CreateOwned(InstallerInstallResult result) {
            return Sta(delegate { return CreateCore(result); });
        }
        /// <summary>
        /// Steps run in order: lease directories, take the deployment lock, verify the record and
        /// files, pick a free name, write, read back and verify, re-verify the record, and only
        /// then write the receipt.
        /// </summary>
        InstallerShortcutResult CreateCore(InstallerInstallResult result) {
            string root = null;
            bool wrote = false;
            InstallerShortcutResult outcome;
            try {
                if (result == null) throw new InvalidDataException("安装结果不存在。");
                root = CoreDeployment.Root(result.Root);
                // The root lease is taken before the runtime lease and released after it, through
                // the nested finally blocks.
                DirectoryLease rootLease = new DirectoryLease(root);
                try {
                    DirectoryLease runtimeLease = new DirectoryLease(CoreDeployment.Safe(root, "OrangeLauncherRuntime"));
                    try {
                        using (CoreDeployment.Acquire(root)) {
                            CoreInstallRecord record = CoreDeployment.ReadAuthenticated(root, key);
                            // Checks that the caller's result matches the authenticated record,
                            // then checks each file the record lists, before anything touches the
                            // desktop.
                            RequireResult(result, root, record);
                            foreach (CoreFile file in record.files) CoreDeployment.RequireFile(root, file.path, file);
                            // From here on the outcome is logged under the root, including
                            // failures, because the install has been shown to be genuine.
                            wrote = true;
                            // Ownership is recorded last. A pre-existing receipt is never overwritten.
                            if (File.Exists(CoreDeployment.Safe(root, Receipt)) || Directory.Exists(CoreDeployment.Safe(root, Receipt)))
                                throw new IOException("已有快捷方式所有权记录，未重复创建。");
                            string desktopPath = Desktop();
                            using (DirectoryLease desktopLease = new DirectoryLease(desktopPath)) {
                                InstallerShortcutLink expect = Expected(root);
                                string path = null;
                                string hash = null;
                                // Tries "OZL.lnk", then "OZL (2).lnk" through "OZL (100).lnk",
                                // skipping names that already exist as a file or a folder.
                                for (int index = 1; index <= 100; index++) {
                                    string candidate = Child(desktopPath, index == 1 ? "OZL.lnk" : "OZL (" + index + ").lnk");
                                    if (File.Exists(candidate) || Directory.Exists(candidate)) continue;
                                    try { hash = write(candidate, expect); path = candidate; break; }
                                    catch (IOException collision) {
                                        // CreateNew never succeeds by replacing an existing name or reparse point.
                                        int error = collision.HResult & 0xffff;
                                        if ((error == 80 || error == 183) && (File.Exists(candidate) || Directory.Exists(candidate))) continue;
                                        throw;
                                    }
                                }
                                if (path == null) throw new IOException("桌面上 100 个快捷方式名称均已占用。");
                                // Reopens the new link through Handle, which refuses reparse
                                // points, and checks both the hash and the parsed fields. The
                                // receipt therefore describes what is on disk, not only what was
                                // intended.
                                using (FileStream link = OpenFile(path, false)) {
                                    byte[] bytes = Bytes(link, MaxLink);
                                    if (CoreReleaseProtocol.Hash(bytes) != hash) throw new IOException("创建后的快捷方式字节已变化，未记录所有权。");
                                    RequireLink(Parse(bytes), expect);
                                    // Re-reads the record and files after writing, so a change to
                                    // the install while the link was being made stops the receipt
                                    // from being written.
                                    CoreInstallRecord latest = CoreDeployment.ReadAuthenticated(root, key);
                                    RequireResult(result, root, latest); foreach (CoreFile file in latest.files) CoreDeployment.RequireFile(root, file.path, file);
                                    // The receipt's hash is taken from the bytes just read back,
                                    // which were already shown to equal the writer's hash.
                                    ShortcutReceipt receipt = new ShortcutReceipt { schema = 1, installationId = record.installationId, path = path,
                                        target = expect.Target, workingDirectory = expect.WorkingDirectory, arguments = "", icon = expect.Icon, sha256 = CoreReleaseProtocol.Hash(bytes) };
                                    // If this write throws, the link stays on the desktop without
                                    // a receipt, and RemoveCore will then leave it in place.
                                    CoreDeployment.WriteNew(root, Receipt, CoreDeployment.Utf8.GetBytes(CoreDeployment.Json.Serialize(receipt)));
                                }
                                outcome = new InstallerShortcutResult(true, path, "桌面快捷方式已创建：" + path);
                            }
                        }
                    } finally { runtimeLease.Dispose(); }
                } finally { rootLease.Dispose(); }
            } catch (Exception error) { outcome = Warning(error); }
            // Logs the final message whether it reports success or a warning, but only when
            // verification got past the file checks.
            if (wrote) Evidence(root, "desktop-shortcut-result.log", outcome.Message);
            return outcome;
        }
        internal string Remove(string root) {
            return Sta(delegate { return RemoveCore(root); });
        }
        /// <summary>
        /// Mirrors CreateCore. It validates the receipt against the current install and desktop,
        /// reopens the link with delete access, re-checks its hash and fields, and marks that same
        /// handle for deletion.
        /// </summary>
        string RemoveCore(string root) {
            bool decided = false;
            string outcome;
            try {
                root = CoreDeployment.Root(root);
                DirectoryLease rootLease = new DirectoryLease(root);
                try {
                    DirectoryLease runtimeLease = new DirectoryLease(CoreDeployment.Safe(root, "OrangeLauncherRuntime"));
                    try {
                        using (CoreDeployment.Acquire(root)) {
                            CoreInstallRecord record = CoreDeployment.ReadAuthenticated(root, key);
                            // Set once the record is authenticated. The two early returns below
                            // leave the method directly, so they write no uninstall log.
                            decided = true;
                            string rp = CoreDeployment.Safe(root, Receipt);
                            if (!File.Exists(rp) && !Directory.Exists(rp)) return "";
                            byte[] rb;
                            using (FileStream file = OpenFile(rp, false)) rb = Bytes(file, MaxReceipt);
                            // Passes the receipt bytes and the eight field names it must carry to
                            // CoreReleaseProtocol.ReadStoredObject before deserializing.
                            CoreReleaseProtocol.ReadStoredObject(rb, new[] { "schema", "installationId", "path", "target", "workingDirectory", "arguments", "icon", "sha256" });
                            ShortcutReceipt rec = CoreDeployment.Json.Deserialize<ShortcutReceipt>(CoreDeployment.Utf8.GetString(rb));
                            InstallerShortcutLink expect = Expected(root);
                            string desktopPath = Desktop();
                            using (DirectoryLease desktopLease = new DirectoryLease(desktopPath)) {
                            // The receipt must be schema 1 for this installation, name a direct
                            // child of the current desktop with an owned name, and hold a
                            // 64-hex-digit hash. For example, "D:\Desk\OZL (3).lnk" passes when
                            // the desktop is "D:\Desk".
                            if (rec == null || rec.schema != 1 || rec.installationId != record.installationId || string.IsNullOrEmpty(rec.path)
                                || rec.path != Child(desktopPath, Path.GetFileName(rec.path)) || !OwnedName(Path.GetFileName(rec.path)) || rec.sha256 == null
                                || !System.Text.RegularExpressions.Regex.IsMatch(rec.sha256, "\\A[0-9A-Fa-f]{64}\\z"))
                                throw new InvalidDataException("所有权记录与当前安装或当前用户桌面不匹配。");
                            // The recorded target, working directory, arguments and icon must
                            // equal the values recomputed from the root now.
                            RequireLink(new InstallerShortcutLink { Target = rec.target, WorkingDirectory = rec.workingDirectory, Arguments = rec.arguments, Icon = rec.icon }, expect);
                            if (!File.Exists(rec.path) && !Directory.Exists(rec.path)) return "桌面快捷方式已不存在。";
                            // Opened with DELETE access and read-only sharing, so the bytes hashed
                            // below belong to the very handle that gets deleted, and no writer can
                            // open it meanwhile.
                            using (FileStream link = OpenFile(rec.path, true)) {
                                byte[] bytes = Bytes(link, MaxLink);
                                if (CoreReleaseProtocol.Hash(bytes) != rec.sha256) throw new IOException("快捷方式已被修改或替换。");
                                RequireLink(Parse(bytes), expect);
                                // A last identity check right before deletion, inside the same
                                // lock.
                                if (CoreDeployment.ReadAuthenticated(root, key).installationId != rec.installationId) throw new IOException("安装身份已变化。");
                                // Class 4 is FileDispositionInfo. The file is removed when this
                                // handle closes at the end of the using block.
                                InstallerShortcut.FileDisposition disposition = new InstallerShortcut.FileDisposition { Delete = true };
                                if (!SetFileInformationByHandle(link.SafeFileHandle, 4, ref disposition, Marshal.SizeOf(typeof(InstallerShortcut.FileDisposition))))
                                    throw new Win32Exception(Marshal.GetLastWin32Error());
                            }
                            outcome = "已删除本次安装的桌面快捷方式：" + rec.path;
                            }
                        }
                    } finally { runtimeLease.Dispose(); }
                } finally { rootLease.Dispose(); }
            } catch (Exception error) { outcome = "桌面快捷方式保留：" + error.Message; }
            if (decided) Evidence(root, "desktop-shortcut-uninstall.log", outcome);
            return outcome;
        }
        /// <summary>
        /// Writes a new log file under the runtime folder. Every error is swallowed, so logging
        /// never changes the returned outcome.
        /// </summary>
        static void Evidence(string root, string name, string text) {
            try { CoreDeployment.WriteNew(root, "OrangeLauncherRuntime/" + name, CoreDeployment.Utf8.GetBytes(text)); } catch { }
        }
        /// <summary>
        /// Installation id and version must match exactly, and the launcher path must match the
        /// expected target through CoreDeployment.SamePath.
        /// </summary>
        static void RequireResult(InstallerInstallResult result, string root, CoreInstallRecord record) {
            if (result.InstallationId != record.installationId || result.Version != record.version || !CoreDeployment.SamePath(result.LauncherPath, Expected(root).Target))
                throw new InvalidDataException("安装结果与认证安装身份不一致。");
        }
        /// <summary>
        /// The link is fully determined by the root: the target from CoreReleaseProtocol.Target,
        /// the working directory set to the root, no arguments, and an icon string such as
        /// "D:\Apps\OZ\x.exe,0".
        /// </summary>
        static InstallerShortcutLink Expected(string root) {
            string target = CoreReleaseProtocol.Target(root, "橙子启动器.exe");
            return new InstallerShortcutLink { Target = target, WorkingDirectory = root, Arguments = "", Icon = target + ",0" };
        }
        /// <summary>
        /// An ordinal field-by-field equality. A null parse result fails as well.
        /// </summary>
        static void RequireLink(InstallerShortcutLink actual, InstallerShortcutLink expected) {
            if (actual == null || actual.Target != expected.Target || actual.WorkingDirectory != expected.WorkingDirectory || actual.Arguments != expected.Arguments || actual.Icon != expected.Icon)
                throw new InvalidDataException("快捷方式目标、工作目录、参数或图标不匹配。");
        }
        /// <summary>
        /// Requires a rooted path that is already in full form apart from trailing separators, and
        /// that exists. For example, "D:\Desk\" becomes "D:\Desk", while "D:\Desk\..\Desk" is
        /// rejected because GetFullPath changes it.
        /// </summary>
        string Desktop() {
            string value = desktop();
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value) || Path.GetFullPath(value).TrimEnd('\\', '/') != value.TrimEnd('\\', '/'))
                throw new IOException("当前用户桌面目录无效。");
            value = Path.GetFullPath(value).TrimEnd('\\', '/');
            if (!Directory.Exists(value)) throw new IOException("当前用户桌面目录不可用。");
            return value;
        }
        /// <summary>
        /// The name must be a bare file name with no separators, colon or NUL. The combined path's
        /// parent must equal the directory string exactly, which matches the trimmed form Desktop
        /// returns.
        /// </summary>
        static string Child(string directory, string name) {
            if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name || name.IndexOfAny(new[] { '/', '\\', ':', '\0' }) >= 0)
                throw new IOException("快捷方式必须是桌面直接子文件。");
            string path = Path.Combine(directory, name);
            if (Path.GetDirectoryName(path) != directory) throw new IOException("快捷方式路径越界。");
            return path;
        }
        /// <summary>
        /// Accepts two stems, each bare or numbered 2..100. For example, "OZL (7).lnk" is accepted,
        /// while "OZL (1).lnk" and "OZL (101).lnk" are not. CreateCore itself only produces OZL
        /// names.
        /// </summary>
        static bool OwnedName(string name) {
            foreach (string stem in new[] { "OZL", "橙子启动器" }) {
                if (name == stem + ".lnk") return true;
                for (int index = 2; index <= 100; index++) if (name == stem + " (" + index + ").lnk") return true;
            }
            return false;
        }
        /// <summary>
        /// Opens an existing path without following reparse points. It then rejects the handle if
        /// attribute 0x400 (reparse point) is set, or if the directory bit 16 does not match the
        /// expected kind.
        /// </summary>
        static SafeFileHandle Handle(string path, uint access, uint share, uint flags, bool directory) {
            SafeFileHandle handle = CreateFile(path, access, share, IntPtr.Zero, OpenExisting, flags | OpenReparse, IntPtr.Zero);
            if (handle.IsInvalid) { handle.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
            FileInfo info;
            if (!GetFileInformationByHandle(handle, out info) || (info.Attributes & 0x400u) != 0 || ((info.Attributes & 16) == 0) == directory) {
                handle.Dispose(); throw new IOException("拒绝重解析点或不匹配的文件类型。");
            }
            return handle;
        }
        /// <summary>
        /// Read access plus optional DELETE, shared for reading only, so other writers and deleters
        /// are blocked while the stream is open.
        /// </summary>
        static FileStream OpenFile(string path, bool delete) {
            return new FileStream(Handle(path, ReadAccess | (delete ? DeleteAccess : 0), ShareRead, 0, false), FileAccess.Read);
        }
        /// <summary>
        /// Reads exactly the file's length in a loop, since Read may return fewer bytes than asked.
        /// Hitting the end early throws instead of returning a short buffer.
        /// </summary>
        static byte[] Bytes(FileStream file, int max) {
            if (file.Length < 1 || file.Length > max) throw new InvalidDataException("快捷方式或所有权记录大小无效。");
            byte[] bytes = new byte[(int)file.Length]; int offset = 0; int read;
            while (offset < bytes.Length && (read = file.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
            if (offset != bytes.Length) throw new EndOfStreamException();
            return bytes;
        }
        /// <summary>
        /// Builds the link in memory through IShellLink, serializes it with IPersistStream.Save,
        /// then writes it with CreateNew so an existing file is never replaced.
        /// </summary>
        internal static string WriteLink(string path, InstallerShortcutLink value) {
            object raw = new ShellLink();
            try {
                IShellLink link = (IShellLink)raw;
                link.SetPath(value.Target); link.SetWorkingDirectory(value.WorkingDirectory); link.SetArguments(value.Arguments);
                // Splits at the last comma, so "C:\a,b\x.exe,0" gives the path "C:\a,b\x.exe" and
                // the index 0. A string without a comma fails at Substring.
                int comma = value.Icon.LastIndexOf(','); link.SetIconLocation(value.Icon.Substring(0, comma), int.Parse(value.Icon.Substring(comma + 1)));
                ComStream stream = new ComStream();
                ((IPersistStream)raw).Save(stream, true);
                byte[] bytes = stream.Data.ToArray();
                if (bytes.Length < 1 || bytes.Length > MaxLink) throw new IOException("快捷方式大小无效。");
                // No sharing while writing, and Flush(true) pushes the data to disk before the
                // hash is returned.
                using (FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    file.Write(bytes, 0, bytes.Length); file.Flush(true);
                }
                return CoreReleaseProtocol.Hash(bytes);
            } finally { Marshal.FinalReleaseComObject(raw); }
        }
        internal static InstallerShortcutLink ReadLink(string path) {
            using (FileStream file = OpenFile(path, false)) return Parse(Bytes(file, MaxLink));
        }
        /// <summary>
        /// Loads the bytes into a fresh ShellLink and reads each field into 32768-character
        /// buffers. GetPath flag 4 (SLGP_RAWPATH) returns the stored path without expanding it.
        /// </summary>
        static InstallerShortcutLink Parse(byte[] bytes) {
            object raw = new ShellLink();
            try {
                ((IPersistStream)raw).Load(new ComStream(bytes));
                IShellLink link = (IShellLink)raw;
                StringBuilder target = new StringBuilder(32768), work = new StringBuilder(32768), args = new StringBuilder(32768), icon = new StringBuilder(32768);
                link.GetPath(target, target.Capacity, IntPtr.Zero, 4); link.GetWorkingDirectory(work, work.Capacity); link.GetArguments(args, args.Capacity);
                int index; link.GetIconLocation(icon, icon.Capacity, out index);
                // Rebuilds the icon as "path,index" so it compares directly with the Expected
                // format.
                return new InstallerShortcutLink { Target = target.ToString(), WorkingDirectory = work.ToString(), Arguments = args.ToString(), Icon = icon + "," + index };
            } finally { Marshal.FinalReleaseComObject(raw); }
        }
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")] class ShellLink { }
        /// <summary>
        /// The method order must match the native IShellLinkW vtable exactly, so unused methods
        /// stay declared in place.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] interface IShellLink {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, IntPtr find, uint flags);
            void GetIDList(out IntPtr id); void SetIDList(IntPtr id);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int max); void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max); void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string path);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max); void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short key); void SetHotkey(short key);
            void GetShowCmd(out int command); void SetShowCmd(int command);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, out int index); void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved); void Resolve(IntPtr window, uint flags); void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
        }
        [ComImport, Guid("00000109-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] interface IPersistStream {
            void GetClassID(out Guid id); [PreserveSig] int IsDirty(); void Load(IStream input);
            void Save(IStream output, [MarshalAs(UnmanagedType.Bool)] bool clear); void GetSizeMax(out long size);
        }
        /// <summary>
        /// Minimal IStream over a MemoryStream, enough for Save and Load: only Read, Write, Seek,
        /// SetSize and Stat do real work. STREAM_SEEK origins 0..2 line up numerically with
        /// SeekOrigin.
        /// </summary>
        sealed class ComStream : IStream {
            internal readonly MemoryStream Data;
            internal ComStream(byte[] bytes = null) { Data = bytes == null ? new MemoryStream() : new MemoryStream(bytes); }
            public void Read(byte[] buffer, int count, IntPtr read) { int done = Data.Read(buffer, 0, count); if (read != IntPtr.Zero) Marshal.WriteInt32(read, done); }
            public void Write(byte[] buffer, int count, IntPtr written) { Data.Write(buffer, 0, count); if (written != IntPtr.Zero) Marshal.WriteInt32(written, count); }
            public void Seek(long offset, int origin, IntPtr position) { long value = Data.Seek(offset, (SeekOrigin)origin); if (position != IntPtr.Zero) Marshal.WriteInt64(position, value); }
            public void SetSize(long size) { Data.SetLength(size); } public void Commit(int flags) { }
            /// <summary>
            /// Type 2 is STGTY_STREAM, and the size reported is the current buffer length.
            /// </summary>
            public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, int flags) { stat = new System.Runtime.InteropServices.ComTypes.STATSTG { type = 2, cbSize = Data.Length }; }
            public void CopyTo(IStream target, long count, IntPtr read, IntPtr written) { throw new NotSupportedException(); }
            public void Revert() { throw new NotSupportedException(); } public void LockRegion(long offset, long count, int type) { throw new NotSupportedException(); }
            public void UnlockRegion(long offset, long count, int type) { throw new NotSupportedException(); } public void Clone(out IStream clone) { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Opens a handle on the directory and on each ancestor, outermost first, each checked by
        /// Handle to be a real directory. For example, "D:\Apps\OZ" gives handles on "D:\",
        /// "D:\Apps" and "D:\Apps\OZ". Without delete sharing, renaming or deleting those folders
        /// fails while the lease is held.
        /// </summary>
        sealed class DirectoryLease : IDisposable {
            readonly System.Collections.Generic.List<SafeFileHandle> handles = new System.Collections.Generic.List<SafeFileHandle>();
            internal DirectoryLease(string directory) {
                try {
                    System.Collections.Generic.Stack<string> chain = new System.Collections.Generic.Stack<string>();
                    for (string cursor = directory; cursor != null; cursor = Path.GetDirectoryName(cursor)) chain.Push(cursor);
                    foreach (string item in chain) handles.Add(Handle(item, 0, ShareRead | ShareWrite, BackupSemantics, true));
                } catch { Dispose(); throw; }
            }
            /// <summary>
            /// The list is cleared after closing, so calling Dispose twice is harmless.
            /// </summary>
            public void Dispose() {
                foreach (SafeFileHandle handle in handles) handle.Dispose();
                handles.Clear();
            }
        }
        /// <summary>
        /// Serialized by CoreDeployment.Json. The field names must match the list given to
        /// ReadStoredObject.
        /// </summary>
        internal sealed class ShortcutReceipt { public int schema; public string installationId, path, target, workingDirectory, arguments, icon, sha256; }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern SafeFileHandle CreateFile(
            string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInfo info);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetFileInformationByHandle(SafeFileHandle file, int type, ref FileDisposition value, int size);
        /// <summary>
        /// Layout of BY_HANDLE_FILE_INFORMATION. Only Attributes is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct FileInfo { internal uint Attributes; internal System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written; internal uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
        /// <summary>
        /// FILE_DISPOSITION_INFO, whose BOOL is marshaled as 4 bytes, which is the size passed to
        /// SetFileInformationByHandle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct FileDisposition { [MarshalAs(UnmanagedType.Bool)] internal bool Delete; }
    }

    internal static class InstallWorkflow {
        /// <summary>
        /// True when the models were selected, or when the mods file has a line such as "mod =
        /// PZVoxelStudioViewpoint,". Because &amp;&amp; binds tighter than ||, the file is only
        /// read when nothing was selected.
        /// </summary>
        public static bool KeepModels(Engine engine, bool selected) { return selected || File.Exists(engine.Mods) && System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(engine.Mods), @"(?m)^\s*mod\s*=\s*PZVoxelStudioViewpoint\s*,"); }
        /// <summary>
        /// Looks up the id's decimal string in workshop-paths.json and uses that folder's full path
        /// if it exists. Any read or parse error is ignored, and the fallback is
        /// engine.Workshop\id.
        /// </summary>
        public static string Source(Engine engine, ulong id) {
            string map = Path.Combine(engine.Data, "workshop-paths.json");
            try {
                if (File.Exists(map)) {
                    System.Collections.Generic.Dictionary<string, string> paths = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(map)); string source;
                    if (paths.TryGetValue(id.ToString(), out source) && Directory.Exists(source)) return Path.GetFullPath(source);
                }
            } catch { }
            return Path.Combine(engine.Workshop, id.ToString());
        }
        /// <summary>
        /// The budgeted variant reads at most 1048576 bytes through the budget, strips a BOM and
        /// caps depth at 8 and the map at 2000 entries. A listed entry must be rooted and pass
        /// NoReparse. Any exception calls budget.Unknown and is rethrown rather than swallowed.
        /// </summary>
        internal static string Source(Engine engine, ulong id, LaunchReadBudget budget) {
            if (budget == null) return Source(engine, id);
            try {
                byte[] bytes = budget.Read(Path.Combine(engine.Data, "workshop-paths.json"), 1048576);
                if (bytes != null) {
                    System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 8 };
                    System.Collections.Generic.Dictionary<string, string> paths = serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(
                        Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
                    if (paths == null || paths.Count > 2000) throw new IOException("工坊来源记录超出预检限制。");
                    string source;
                    if (paths.TryGetValue(id.ToString(), out source)) {
                        if (string.IsNullOrWhiteSpace(source) || !Path.IsPathRooted(source)) throw new IOException("工坊来源记录无效。");
                        LauncherMaintenance.NoReparse(source);
                        if (Directory.Exists(source)) return Path.GetFullPath(source);
                    }
                }
                // Reached when the map is absent, the id is unlisted or the listed folder does not
                // exist.
                return Path.Combine(engine.Workshop, id.ToString());
            } catch { budget.Unknown(); throw; }
        }
        /// <summary>
        /// Two ids are always requested, and the third is added only when models are wanted.
        /// </summary>
        public static ulong[] Requested(bool models) { return models ? new[] { (ulong)3619862853UL, 3809306528, 3810302175 } : new[] { (ulong)3619862853UL, 3809306528 }; }
        /// <summary>
        /// Copies each returned folder onto its engine property. Ids missing from the map leave
        /// that property unchanged.
        /// </summary>
        public static void Apply(Engine engine, System.Collections.Generic.Dictionary<ulong, string> paths) {
            string value;
            if (paths.TryGetValue(3619862853, out value)) engine.BuddySource = value; if (paths.TryGetValue(3809306528, out value)) engine.ViewSource = value;
            if (paths.TryGetValue(3810302175, out value)) engine.ModelsSource = value;
        }
        // fetch returns workshop-id → downloaded item folder for the ids requested.
        public static string Enable(Engine engine, bool models, Func<ulong[], System.Collections.Generic.Dictionary<ulong, string>> fetch) {
            // Engine.Guard runs before anything is checked or fetched.
            engine.Guard();
            // Fetches only when the view, either ZombieBuddy library file, or the requested models
            // are missing. Otherwise the existing sources are kept.
            if (!engine.HasView || !File.Exists(Path.Combine(engine.BuddyLib, "ZombieBuddy.jar")) || !File.Exists(Path.Combine(engine.BuddyLib, "zbNative.dll")) || models && !engine.HasModels) {
                System.Collections.Generic.Dictionary<ulong, string> got = fetch(Requested(models));
                Apply(engine, got);
            }
            // Switch is called whether or not a fetch happened, and its message is returned.
            return engine.Switch(true, models);
        }
    }
}
