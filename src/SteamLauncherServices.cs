/*
 * Wraps the game's own steam_api64.dll through delegates bound by export name, so the launcher can
 * list subscriptions, search the Workshop, read item details, subscribe to and download items, and
 * browse public servers for app 108600. The constructor loads the library, sets the app-ID
 * environment variables, initializes the API, checks login and ownership, and switches to manual
 * callback dispatch; Dispose undoes these steps. Asynchronous calls go through WaitCall, which
 * keeps calling Pump until Steam reports completion. Pump also feeds download callbacks into the
 * shared downloads and selectedDownloads collections that Mutate reads. Execute maps an action
 * string onto one of these paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SYRONEX {
    /// <summary>
    /// One instance holds one Steam session and must be disposed to shut the API down, restore the
    /// environment variables and free the library. Pump, WaitCall and Mutate share the single pipe
    /// and the download collections without any locking.
    /// </summary>
    internal sealed class SteamLauncherNative : IDisposable {
        /// <summary>
        /// Module handle from LoadLibraryEx. Zero means nothing is loaded, and Dispose checks it
        /// before freeing.
        /// </summary>
        private nint dll;
        /// <summary>
        /// These interface pointers are obtained only after a successful init. Each is passed as
        /// the self argument to the flat API exports bound through Function.
        /// </summary>
        private nint ugc;
        private nint utils;
        private nint user;
        private nint apps;
        private nint friends;
        /// <summary>
        /// Set only after Init returns true, so Dispose calls SteamAPI_Shutdown only for a session
        /// that actually started.
        /// </summary>
        private bool initialized;
        private VoidCall shutdown;
        /// <summary>
        /// Checked at the start of Pump and inside every long loop, so waits stop with
        /// OperationCanceledException instead of running to their deadline.
        /// </summary>
        private System.Threading.CancellationToken cancel;
        /// <summary>
        /// Values of SteamAppId and SteamGameId before the constructor overwrote them. Dispose
        /// writes them back, and a null value removes the variable again.
        /// </summary>
        private string oldApp;
        private string oldGame;
        /// <summary>
        /// Full path of the selected install folder. Installed derives the expected Workshop
        /// content folder from it.
        /// </summary>
        private string game;
        /// <summary>
        /// Callback pipe from SteamAPI_GetHSteamPipe. The constructor rejects zero, and every
        /// manual-dispatch call takes this value.
        /// </summary>
        private int pipe;
        /// <summary>
        /// Manual-dispatch exports, bound once in the constructor because Pump calls them on every
        /// poll.
        /// </summary>
        private PipeCall frame;
        private PipeCall free;
        private NextCallback next;
        /// <summary>
        /// Bound once for WaitCall. One reports whether an API call has finished; the other copies
        /// its result struct out.
        /// </summary>
        private Completed completed;
        private Result result;
        /// <summary>
        /// Filled by SteamWorkshop.CaptureDownload from download callbacks seen in Pump. Mutate
        /// reads it through DownloadCompleted and RequestDownload.
        /// </summary>
        private readonly Dictionary<ulong, uint> downloads = new Dictionary<ulong, uint>();
        /// <summary>
        /// Workshop IDs that Mutate has asked for. The set is handed to CaptureDownload together
        /// with downloads on every callback.
        /// </summary>
        private readonly HashSet<ulong> selectedDownloads = new HashSet<ulong>();
        /// <summary>
        /// Every native delegate is Cdecl, and bool returns and arguments are marshalled as I1.
        /// Without I1 the marshaller would treat bool as a 4-byte Win32 BOOL and read garbage from
        /// the one-byte C bool the flat API uses.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool Init();
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate void VoidCall();
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate nint GetInterface();
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate int GetPipe();
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool BoolCall(nint self);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool OwnsApp(nint self, uint app);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate uint UIntCall(nint self);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate nint StringPointer(nint self);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate ulong ULongCall(nint self);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate void PipeCall(int pipe);
        /// <summary>
        /// Sequential with Pack 8, so on 64-bit User sits at 0, Id at 4, Data at 8 and Size at 16.
        /// This must match the native callback message that GetNextCallback fills.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
        private struct Callback { public int User; public int Id; public nint Data; public int Size; }
        /// <summary>
        /// Returns true while a callback is queued. Each callback fetched this way has to be
        /// released with the free export before the next is fetched.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool NextCallback(int pipe, out Callback callback);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool Completed(nint self, ulong call, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out bool failure);
        /// <summary>
        /// Copies the finished call's result into bytes, up to size bytes. The callback argument is
        /// the result type WaitCall expects.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool Result(nint self, ulong call, nint bytes, int size, int callback, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] out bool failure);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate uint ItemState(nint self, ulong id);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate ulong Subscribe(nint self, ulong id);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool Download(nint self, ulong id, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool highPriority);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool DownloadInfo(nint self, ulong id, out ulong done, out ulong total);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool InstallInfo(nint self, ulong id, out ulong size, nint folder, uint capacity, out uint stamp);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate uint Count(nint self, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool includeDisabled);
        /// <summary>
        /// The caller supplies the ids array; capacity (parameter index 2) tells the marshaller how
        /// many elements to copy back.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate uint Items(nint self, [System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 2)] ulong[] ids, uint capacity, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool includeDisabled);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate ulong SearchQuery(nint self, int order, int type, uint creator, uint consumer, uint page);
        /// <summary>
        /// The cursor argument is a pointer to NUL-terminated UTF-8 text. Search allocates it in
        /// unmanaged memory.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate ulong CursorQuery(nint self, int order, int type, uint creator, uint consumer, nint cursor);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate ulong DetailQuery(nint self, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 2)] ulong[] ids, uint count);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate ulong SendQuery(nint self, ulong query);
        /// <summary>
        /// Writes one result struct into the caller's buffer. ReadItem supplies a 9776-byte buffer
        /// for it.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool QueryResult(nint self, ulong query, uint index, nint bytes);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool QueryPreview(nint self, ulong query, uint index, nint buffer, uint size);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool QueryChildren(nint self, ulong query, uint index, [System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 4)] ulong[] ids, uint count);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool QueryFlag(nint self, ulong query, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] bool value);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool QueryText(nint self, ulong query, nint text);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool QueryRelease(nint self, ulong query);
        /// <summary>
        /// SetLastError is on so the constructor can report Marshal.GetLastWin32Error when loading
        /// fails.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern nint LoadLibraryEx(string path, nint file, uint flags);
        /// <summary>
        /// Export names are plain ASCII, so the ANSI form of GetProcAddress is used.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern nint GetProcAddress(nint module, string name);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(nint module);
        /// <summary>
        /// Looks the export up each time it is called and wraps the address in a delegate of type
        /// T. A missing export throws with the export's name, pointing the user at an outdated
        /// Steam or game. The cast goes through object because a class-constrained T cannot be
        /// converted directly from Delegate.
        /// </summary>
        private T Function<T>(string export) where T : class {
            var address = GetProcAddress(dll, export);
            if (address == IntPtr.Zero) throw new Exception("游戏 Steam API 缺少 " + export + "；请更新 Steam 和游戏。");
            return (T)(object)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(address, typeof(T));
        }
        /// <summary>
        /// Calls a no-argument accessor export that returns an interface pointer. A null pointer is
        /// turned into an exception naming the versioned accessor.
        /// </summary>
        private nint Interface(string name) {
            var result = Function<GetInterface>(name)();
            if (result == IntPtr.Zero) throw new Exception("Steam 接口不可用：" + name);
            return result;
        }
        /// <summary>
        /// Order matters: cancellation, 64-bit process, game folder and DLL checks all run before
        /// anything is loaded. The environment variables are set before Init, which reads the app
        /// ID from them. Dispatch setup comes last.
        /// </summary>
        public SteamLauncherNative(string gamePath, System.Threading.CancellationToken token) {
            cancel = token; cancel.ThrowIfCancellationRequested();
            game = System.IO.Path.GetFullPath(gamePath);
            // steam_api64.dll can only be loaded into a 64-bit process.
            if (!Environment.Is64BitProcess) throw new Exception("Steam 工坊需要 64 位启动器。");
            if (!GameDiscovery.IsGameFolder(game)) throw new Exception("请先选择有效的 Project Zomboid 游戏安装。");
            var runtime = System.IO.Path.Combine(game, "steam_api64.dll");
            // Rejects the DLL when it is missing or is a reparse point such as a symbolic link or
            // junction, so only a regular file inside the game folder is loaded.
            if (!System.IO.File.Exists(runtime) || (System.IO.File.GetAttributes(runtime) & System.IO.FileAttributes.ReparsePoint) != 0) throw new Exception("未找到游戏自带的 steam_api64.dll。");
            dll = LoadLibraryEx(runtime, IntPtr.Zero, 4352);
            if (dll == IntPtr.Zero) throw new Exception("无法加载游戏 Steam API，错误 " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + "。");
            // Saved before the try block so that the Dispose in its catch can restore them.
            oldApp = Environment.GetEnvironmentVariable("SteamAppId"); oldGame = Environment.GetEnvironmentVariable("SteamGameId");
            // Any failure inside this block disposes the instance and rethrows. Dispose shuts down
            // only when initialized is set, then restores the variables and frees the library.
            try {
                Environment.SetEnvironmentVariable("SteamAppId", "108600"); Environment.SetEnvironmentVariable("SteamGameId", "108600");
                // Bound before Init so that Dispose can shut the API down if a later step throws.
                shutdown = Function<VoidCall>("SteamAPI_Shutdown");
                // Uses SteamAPI_Init when the DLL exports it and otherwise falls back to
                // SteamAPI_InitSafe.
                string initName = GetProcAddress(dll, "SteamAPI_Init") != IntPtr.Zero ? "SteamAPI_Init" : "SteamAPI_InitSafe";
                if (!Function<Init>(initName)()) throw new Exception("Steam 连接失败；请在桌面 Steam 登录拥有 Project Zomboid 的账号。");
                // initialized is set right after Init succeeds, so any later failure, such as a
                // missing interface version, still shuts the API down. RequireOnline then rejects
                // an offline or non-owning account before dispatch is configured.
                initialized = true; utils = Interface("SteamAPI_SteamUtils_v010"); user = Interface("SteamAPI_SteamUser_v023"); apps = Interface("SteamAPI_SteamApps_v008"); ugc = Interface("SteamAPI_SteamUGC_v021"); friends = Interface("SteamAPI_SteamFriends_v018"); RequireOnline();
                // Switches the API to manual dispatch, so callbacks arrive only when Pump runs a
                // frame and drains the pipe.
                Function<VoidCall>("SteamAPI_ManualDispatch_Init")();
                pipe = Function<GetPipe>("SteamAPI_GetHSteamPipe")(); if (pipe == 0) throw new Exception("Steam 回调通道不可用。");
                frame = Function<PipeCall>("SteamAPI_ManualDispatch_RunFrame");
                next = Function<NextCallback>("SteamAPI_ManualDispatch_GetNextCallback");
                free = Function<PipeCall>("SteamAPI_ManualDispatch_FreeLastCallback");
                completed = Function<Completed>("SteamAPI_ISteamUtils_IsAPICallCompleted");
                result = Function<Result>("SteamAPI_ISteamUtils_GetAPICallResult");
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Three checks must all pass: the running app ID is 108600, the user is logged on, and the
        /// account owns app 108600. It runs after init, at the start of Mutate, at the end of
        /// Subscriptions and in the identity action.
        /// </summary>
        private void RequireOnline() {
            cancel.ThrowIfCancellationRequested();
            if (Function<UIntCall>("SteamAPI_ISteamUtils_GetAppID")(utils) != 108600 || !Function<BoolCall>("SteamAPI_ISteamUser_BLoggedOn")(user) || !Function<OwnsApp>("SteamAPI_ISteamApps_BIsSubscribedApp")(apps, 108600)) throw new Exception("需要 Steam 在线登录并拥有 App108600；没有请求订阅或下载。");
        }
        /// <summary>
        /// Runs one dispatch frame, then drains every queued callback. The free call sits in
        /// finally so each fetched callback is released even when cancellation or CaptureDownload
        /// throws.
        /// </summary>
        private void Pump() {
            cancel.ThrowIfCancellationRequested(); frame(pipe);
            Callback callback;
            while (next(pipe, out callback)) {
                // For callback id 3406 it reads a uint at offset 0, a ulong at 8 and a uint at 16,
                // which ends at byte 20. The Size of at least 24 guarantees these reads stay
                // inside the callback data.
                try { cancel.ThrowIfCancellationRequested(); if (callback.Id == 3406 && callback.Size >= 24) SteamWorkshop.CaptureDownload(downloads, selectedDownloads, (uint)System.Runtime.InteropServices.Marshal.ReadInt32(callback.Data, 0), (ulong)System.Runtime.InteropServices.Marshal.ReadInt64(callback.Data, 8), (uint)System.Runtime.InteropServices.Marshal.ReadInt32(callback.Data, 16)); }
                finally { free(pipe); }
            }
        }
        /// <summary>
        /// A call handle of 0 means Steam refused the request. The loop polls every 50 ms and pumps
        /// between polls so download callbacks keep being captured. With seconds = 25 that is about
        /// 500 polls before the timeout. After completion the result is copied out with the
        /// expected size and callback id, and a false return or failure flag throws.
        /// </summary>
        private byte[] WaitCall(ulong call, int size, int callback, int seconds) {
            if (call == 0) throw new Exception("Steam 未接受请求。");
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            bool failure;
            while (!completed(utils, call, out failure)) {
                Pump();
                if (DateTime.UtcNow > deadline) throw new Exception("Steam 请求超时；请重试。");
                System.Threading.Thread.Sleep(50);
            }
            if (failure) throw new Exception("Steam 网络请求失败；请重试。");
            // The native side writes into unmanaged memory. The bytes are copied into a managed
            // array, and the buffer is freed in finally.
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            try {
                if (!result(utils, call, buffer, size, callback, out failure) || failure) throw new Exception("Steam 返回的请求结果不可验证。");
                var bytes = new byte[size]; System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, size); return bytes;
            } finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// The buffer is first zeroed by copying an all-zero array into it, so any field the native
        /// call leaves untouched reads as zero. Callers read the item ID from offset 0 and the
        /// child count from offset 9768.
        /// </summary>
        private byte[] ReadItem(ulong handle, uint index) {
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(9776);
            try {
                var initial = new byte[9776];
                System.Runtime.InteropServices.Marshal.Copy(initial, 0, buffer, initial.Length);
                if (!Function<QueryResult>("SteamAPI_ISteamUGC_GetQueryUGCResult")(ugc, handle, index, buffer)) throw new Exception("无法读取工坊条目详情。");
                System.Runtime.InteropServices.Marshal.Copy(buffer, initial, 0, initial.Length); return initial;
            } finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// The first byte is zeroed so an untouched buffer decodes as empty text. A failed call
        /// returns "" instead of throwing, so a missing preview does not abort the page.
        /// </summary>
        private string Preview(ulong handle, uint index) {
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(4096);
            try {
                System.Runtime.InteropServices.Marshal.WriteByte(buffer, 0);
                if (!Function<QueryPreview>("SteamAPI_ISteamUGC_GetQueryUGCPreviewURL")(ugc, handle, index, buffer, 4096)) return "";
                var bytes = new byte[4096]; System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, bytes.Length); return SteamLauncherServices.Utf8(bytes, 0, bytes.Length);
            } finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Reads the child count from offset 9768 of the item struct and rejects counts above 1000.
        /// When the count is zero it returns an empty array without a native call; otherwise the
        /// array is sized exactly to the count.
        /// </summary>
        private ulong[] Children(ulong handle, uint index, byte[] item) {
            uint total = BitConverter.ToUInt32(item, 9768);
            if (total > 1000) throw new Exception("工坊依赖数量超出本次查询范围。");
            var children = new ulong[total];
            if (total > 0 && !Function<QueryChildren>("SteamAPI_ISteamUGC_GetQueryUGCChildren")(ugc, handle, index, children, total)) throw new Exception("Steam 未返回完整工坊依赖。");
            return children;
        }
        /// <summary>
        /// Items holds parsed rows in result order. Raw maps each item ID to its raw struct so
        /// callers can check exactly which IDs came back. Total is Steam's match count, and
        /// NextCursor comes from the result.
        /// </summary>
        private sealed class QueryPage { public readonly List<object> Items = new List<object>(); public readonly Dictionary<ulong, byte[]> Raw = new Dictionary<ulong, byte[]>(); public uint Total; public string NextCursor; }
        /// <summary>
        /// Handles 0 and ulong.MaxValue are both treated as a failed create. Long descriptions are
        /// always requested and children only when asked for. The send is awaited for up to 25 s as
        /// a 280-byte result. The result must echo the handle at offset 0 and hold 1 at offset 8,
        /// and the returned count at 12 is capped at 1000. The finally releases the handle whatever
        /// happens, after every per-item read that needs it.
        /// </summary>
        private QueryPage Query(ulong handle, bool children, bool subscriptions = false) {
            if (handle == 0 || handle == ulong.MaxValue) throw new Exception("Steam 无法创建工坊查询。");
            try {
                if (!Function<QueryFlag>("SteamAPI_ISteamUGC_SetReturnLongDescription")(ugc, handle, true)) throw new Exception("Steam 无法请求完整工坊描述。");
                if (children && !Function<QueryFlag>("SteamAPI_ISteamUGC_SetReturnChildren")(ugc, handle, true)) throw new Exception("Steam 无法请求工坊依赖。");
                var data = WaitCall(Function<SendQuery>("SteamAPI_ISteamUGC_SendQueryUGCRequest")(ugc, handle), 280, 3401, 25);
                if (BitConverter.ToUInt64(data, 0) != handle || BitConverter.ToInt32(data, 8) != 1) throw new Exception("Steam 工坊查询失败，EResult=" + BitConverter.ToInt32(data, 8) + "。");
                uint returned = BitConverter.ToUInt32(data, 12);
                if (returned > 1000) throw new Exception("Steam 工坊查询返回数量异常。");
                var page = new QueryPage { Total = BitConverter.ToUInt32(data, 16), NextCursor = SteamLauncherServices.QueryCursor(data) };
                for (uint i = 0; i < returned; i++) {
                    // Checks cancellation per item because each item costs several native calls,
                    // including the preview and children.
                    cancel.ThrowIfCancellationRequested(); var item = ReadItem(handle, i); ulong id = BitConverter.ToUInt64(item, 0);
                    uint state = Function<ItemState>("SteamAPI_ISteamUGC_GetItemState")(ugc, id);
                    // Subscription listings go through ParseSubscribedUgc with no children.
                    // Otherwise ParseUgc receives the children only when they were requested.
                    var parsed = subscriptions ? SteamLauncherServices.ParseSubscribedUgc(item, state, Preview(handle, i), new ulong[0]) : SteamLauncherServices.ParseUgc(item, state, Preview(handle, i), children ? Children(handle, i, item) : new ulong[0]);
                    page.Items.Add(parsed);
                    // Any duplicate ID fails the whole page, so Raw.Count always equals the number
                    // of distinct IDs returned.
                    if (page.Raw.ContainsKey(id)) throw new Exception("Steam 工坊查询含重复条目。");
                    page.Raw.Add(id, item);
                } return page;
            } finally { Function<QueryRelease>("SteamAPI_ISteamUGC_ReleaseQueryUGCRequest")(ugc, handle); }
        }
        /// <summary>
        /// Builds a details query for exactly the given IDs and runs it through Query, which
        /// releases the handle.
        /// </summary>
        private QueryPage Details(ulong[] ids, bool children, bool subscriptions = false) => Query(Function<DetailQuery>("SteamAPI_ISteamUGC_CreateQueryUGCDetailsRequest")(ugc, ids, (uint)ids.Length), children, subscriptions);
        /// <summary>
        /// Reads the count, including disabled items, and caps it at 10000. It then reads the ID
        /// list twice and re-reads the count. Both lists must be full, contain no zero or duplicate
        /// IDs and hold the same set, or the list is treated as changing mid-read. Details are then
        /// fetched 50 at a time. For 120 subscriptions the pages are 50, 50 and 20, and progress
        /// shows 50/120, 100/120 and 120/120.
        /// </summary>
        private object Subscriptions(Action<int, string> progress) {
            var count = Function<Count>("SteamAPI_ISteamUGC_GetNumSubscribedItems"); var items = Function<Items>("SteamAPI_ISteamUGC_GetSubscribedItems");
            uint total = count(ugc, true); if (total > 10000) throw new Exception("订阅数量超过本次完整查询的安全范围。");
            // A count of zero skips the native list calls, and both arrays stay empty.
            var first = new ulong[(int)total]; uint firstReturned = total == 0 ? 0 : items(ugc, first, total, true); var second = new ulong[(int)total]; uint secondReturned = total == 0 ? 0 : items(ugc, second, total, true);
            if (firstReturned != total || secondReturned != total || count(ugc, true) != total || first.Any(id => id == 0) || first.Distinct().Count() != first.Length || !first.OrderBy(id => id).SequenceEqual(second.OrderBy(id => id))) throw new Exception("Steam 订阅列表变化或不完整，请重试。");
            var list = new List<object>();
            for (int offset = 0; offset < first.Length; offset += 50) {
                if (progress != null) progress(-1, "正在读取已订阅条目 · " + Math.Min(first.Length, offset + 50) + " / " + first.Length);
                var page = first.Skip(offset).Take(50).ToArray(); var found = Details(page, false, true);
                // Each details page must return exactly the requested IDs, with none missing and
                // no extras.
                if (found.Raw.Count != page.Length || page.Any(id => !found.Raw.ContainsKey(id))) throw new Exception("Steam 未返回完整订阅条目详情，请重试。");
                list.AddRange(found.Items);
            } RequireOnline(); return new { items = list, message = total == 0 ? "当前 Steam 账号的 App108600 订阅列表为空。" : "已读取当前 Steam 账号的完整订阅列表。" };
        }
        /// <summary>
        /// Without a cursor it creates a page-number query. Otherwise the cursor is validated,
        /// copied as NUL-terminated UTF-8 into unmanaged memory, and freed as soon as the cursor
        /// query has been created. SearchOrder picks the sort order from the query text, and the
        /// creator and consumer app are both 108600.
        /// </summary>
        private object Search(string query, int page, string cursor) {
            ulong handle;
            if (cursor == null) handle = Function<SearchQuery>("SteamAPI_ISteamUGC_CreateQueryAllUGCRequestPage")(ugc, SteamLauncherServices.SearchOrder(query), 0, 108600, 108600, (uint)page);
            else {
                var cursorBytes = System.Text.Encoding.UTF8.GetBytes(SteamLauncherServices.ValidateCursor(cursor, false) + "\0");
                var cursorText = System.Runtime.InteropServices.Marshal.AllocHGlobal(cursorBytes.Length);
                try { System.Runtime.InteropServices.Marshal.Copy(cursorBytes, 0, cursorText, cursorBytes.Length); handle = Function<CursorQuery>("SteamAPI_ISteamUGC_CreateQueryAllUGCRequestCursor")(ugc, SteamLauncherServices.SearchOrder(query), 0, 108600, 108600, cursorText); }
                finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(cursorText); }
            }
            // Search text is applied only for a non-empty query on a valid handle. If applying it
            // fails, the handle is released here because Query never runs to release it. An
            // invalid handle falls through to Query, which throws.
            if (query.Length > 0 && handle != 0 && handle != ulong.MaxValue) {
                var bytes = System.Text.Encoding.UTF8.GetBytes(query + "\0");
                var text = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Text.Encoding.UTF8.GetByteCount(query) + 1);
                try { System.Runtime.InteropServices.Marshal.Copy(bytes, 0, text, bytes.Length); if (!Function<QueryText>("SteamAPI_ISteamUGC_SetSearchText")(ugc, handle, text)) throw new Exception("Steam 拒绝工坊搜索文本。"); }
                catch { Function<QueryRelease>("SteamAPI_ISteamUGC_ReleaseQueryUGCRequest")(ugc, handle); throw; }
                finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(text); }
            }
            // Rejects a page larger than 50 items.
            var result = Query(handle, false); if (result.Items.Count > 50) throw new Exception("Steam 工坊页超过 50 个条目。");
            // A cursor page that has items but hands back the same cursor would make no progress,
            // so it is rejected.
            if (cursor != null && result.Items.Count > 0 && result.NextCursor == cursor) throw new Exception("Steam 返回重复游标，请重新查询。");
            // In page mode, hasNext is page × 50 < Total, computed as long so it cannot overflow.
            // With Total 160, page 3 gives 150 < 160 (true) and page 4 gives 200 (false);
            // totalPages is ceil(160 / 50) = 4. In cursor mode, hasNext needs items and a
            // non-empty next cursor.
            return new { items = result.Items, page, cursor, nextCursor = result.NextCursor, hasNext = cursor == null ? (long)page * 50 < result.Total : result.Items.Count > 0 && result.NextCursor.Length > 0, totalPages = (int)Math.Ceiling(result.Total / 50.0), total = result.Total, message = "Steam App108600 工坊实时查询。" };
        }
        /// <summary>
        /// True only when Steam reports install info, the folder exists, and it equals the expected
        /// path without regard to case or trailing backslashes. For a game at X\steamapps\common\G,
        /// the expected path is X\steamapps\workshop\content\108600\&lt;id&gt;.
        /// </summary>
        private bool Installed(ulong id, out string folder) {
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(4096);
            try {
                System.Runtime.InteropServices.Marshal.WriteByte(buffer, 0); ulong size; uint stamp;
                bool found = Function<InstallInfo>("SteamAPI_ISteamUGC_GetItemInstallInfo")(ugc, id, out size, buffer, 4096, out stamp);
                // The folder text is decoded only when Steam reported the item as installed;
                // otherwise it is "".
                var bytes = new byte[4096]; System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, bytes.Length); folder = found ? SteamLauncherServices.Utf8(bytes, 0, bytes.Length) : "";
                string expected = System.IO.Path.GetFullPath(System.IO.Path.Combine(game, "..", "..", "workshop", "content", "108600", id.ToString(CultureInfo.InvariantCulture)));
                return found && System.IO.Directory.Exists(folder) && string.Equals(System.IO.Path.GetFullPath(folder).TrimEnd('\\'), expected.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            } finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Adds the ID to selectedDownloads before subscribing so that every later Pump hands it to
        /// CaptureDownload. EnsureSubscribed gets a state reader, a subscribe action, Pump and the
        /// cancellation token.
        /// </summary>
        private string Mutate(ulong id, Action<int, string> progress) {
            RequireOnline();
            var itemState = Function<ItemState>("SteamAPI_ISteamUGC_GetItemState");
            selectedDownloads.Add(id);
            SteamWorkshop.EnsureSubscribed(id, item => itemState(ugc, item), item => {
                if (progress != null) progress(-1, "正在确认所选条目的 Steam 订阅");
                var call = Function<Subscribe>("SteamAPI_ISteamUGC_SubscribeItem")(ugc, item);
                // Waits up to 30 s for a 16-byte result. The uint at 0 and the ulong at 8 go to
                // ValidateSubscription with the requested item ID.
                var subscribed = WaitCall(call, 16, 1313, 30);
                SteamWorkshop.ValidateSubscription(BitConverter.ToUInt32(subscribed, 0), BitConverter.ToUInt64(subscribed, 8), item);
            }, Pump, cancel, progress);
            string folder;
            // An existing install is reused only when no finished download has been recorded for
            // the ID, the item state passes CanReuse, and Installed confirms the folder.
            if (!SteamWorkshop.DownloadCompleted(downloads, id) && SteamWorkshop.CanReuse(itemState(ugc, id)) && Installed(id, out folder)) {
                var verified = "使用已存在的本地文件 · 已确认所选条目的订阅与安装目录。";
                if (progress != null) progress(100, verified); return verified;
            }
            // Requests a normal-priority download, then waits up to 420 s. Success needs both a
            // recorded completion and a confirmed install folder.
            SteamWorkshop.RequestDownload(downloads, id, item => Function<Download>("SteamAPI_ISteamUGC_DownloadItem")(ugc, item, false));
            var nativeDeadline = DateTime.UtcNow.AddSeconds(420);
            // Starting the clock at MinValue makes the first loop pass report progress
            // immediately.
            var progressClock = DateTime.MinValue; var query = Function<DownloadInfo>("SteamAPI_ISteamUGC_GetItemDownloadInfo");
            while (DateTime.UtcNow < nativeDeadline) {
                Pump();
                if (SteamWorkshop.DownloadCompleted(downloads, id) && Installed(id, out folder)) { var complete = "Steam 已确认下载和 App108600 安装目录。"; if (progress != null) progress(100, complete); return complete; }
                ulong done, total; bool known = query(ugc, id, out done, out total);
                // Progress is throttled to one report per 900 ms. The percentage is capped at 99,
                // so 100 is sent only on confirmed completion, and -1 is sent when the size is
                // unknown or zero. Example: 30 of 120 MB gives 25.
                if (progress != null && (DateTime.UtcNow - progressClock).TotalMilliseconds >= 900) { progress(!known || total == 0 ? -1 : (int)Math.Min(99.0, 100.0 * done / total), SteamWorkshop.FormatDownloadProgress(id, known ? done : 0, known ? total : 0)); progressClock = DateTime.UtcNow; }
                System.Threading.Thread.Sleep(100);
            } throw new Exception("Steam 下载等待超时；已确认的订阅可能保留，请在 Steam 检查进度。未激活模组。");
        }
        /// <summary>
        /// Builds in unmanaged memory what native code sees as an object: Address points to a
        /// pointer-sized cell that holds the address of a three-slot function table, in the order
        /// responded, failed, complete. The delegates live in fields so the function pointers stay
        /// valid while native code can call them.
        /// </summary>
        private sealed class ServerSink : IDisposable {
            public nint Address; private nint table;
            private ServerResponse responded, failed, complete;
            /// <summary>
            /// Stays -1 until the complete slot fires. It is volatile so the polling loop always
            /// reads the latest value.
            /// </summary>
            public volatile int Completion = -1;
            private readonly Queue<int> ready = new Queue<int>();
            public ServerSink() {
                // Accepts only indexes in [0, 30000) and stops queueing at 30000 entries. The lock
                // is shared with Drain.
                responded = (self, request, value) => { if (value >= 0 && value < 30000) lock (ready) if (ready.Count < 30000) ready.Enqueue(value); };
                failed = (self, request, value) => { };
                complete = (self, request, value) => Completion = value;
                table = System.Runtime.InteropServices.Marshal.AllocHGlobal(IntPtr.Size * 3); Address = System.Runtime.InteropServices.Marshal.AllocHGlobal(IntPtr.Size);
                System.Runtime.InteropServices.Marshal.WriteIntPtr(table, 0, System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(responded));
                System.Runtime.InteropServices.Marshal.WriteIntPtr(table, IntPtr.Size, System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(failed));
                System.Runtime.InteropServices.Marshal.WriteIntPtr(table, IntPtr.Size * 2, System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(complete));
                System.Runtime.InteropServices.Marshal.WriteIntPtr(Address, table);
            }
            /// <summary>
            /// Copies and clears the queue under one lock, so an index is never lost or returned
            /// twice.
            /// </summary>
            public int[] Drain() { lock (ready) { var values = ready.ToArray(); ready.Clear(); return values; } }
            /// <summary>
            /// Frees the cell and the table, then keeps the delegates alive until that point. In
            /// Hall the request is cancelled and released before this runs, because the using block
            /// encloses that finally.
            /// </summary>
            public void Dispose() { if (Address != IntPtr.Zero) { System.Runtime.InteropServices.Marshal.FreeHGlobal(Address); Address = IntPtr.Zero; } if (table != IntPtr.Zero) { System.Runtime.InteropServices.Marshal.FreeHGlobal(table); table = IntPtr.Zero; } GC.KeepAlive(responded); GC.KeepAlive(failed); GC.KeepAlive(complete); }
        }
        /// <summary>
        /// Passing a null filter pointer with count 0 requests an unfiltered list. The response
        /// argument is the sink's Address.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate nint ServerRequest(nint self, uint app, nint filters, uint count, nint response);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate void ServerResponse(nint self, nint request, int value);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate void ServerHandleCall(nint self, nint request);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
        private delegate bool ServerRefreshing(nint self, nint request);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate int ServerCount(nint self, nint request);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate nint ServerDetails(nint self, nint request, int index);
        /// <summary>
        /// Takes every Steam operation as a delegate, so the polling logic does not touch native
        /// code itself. While streaming, it does a full index scan every 250 ms and otherwise only
        /// checks indexes drained from the responded queue. Rows are deduplicated and sent to
        /// hallBatch, the first one immediately and then in batches of 16 or every 250 ms. It stops
        /// on completion, when refreshing ends or at the timeout, then does a final full pass to
        /// build the returned list.
        /// </summary>
        internal static object PollHall(string query, Action pump, Func<int> completion, Func<bool> refreshing, Func<int> count, Func<int, byte[]> details, Func<int[]> responded, Action<int, string> progress, System.Threading.CancellationToken cancel, Action<object> hallBatch, int timeoutMilliseconds) {
            // lastQuery starts at -250 so the first pass has 0 - (-250) = 250 elapsed and does a
            // full scan.
            var watch = Stopwatch.StartNew(); long lastQuery = -250, lastBatch = 0; bool timedOut = false, first = true;
            var sent = new HashSet<string>(StringComparer.Ordinal); var pending = new List<object>();
            // Checks cancellation before and after handing a batch to the caller, and stamps
            // lastBatch so the timed flush waits another 250 ms.
            Action flush = () => { if (pending.Count == 0) return; cancel.ThrowIfCancellationRequested(); var batch = pending.ToArray(); pending.Clear(); lastBatch = watch.ElapsedMilliseconds; hallBatch(new Dictionary<string, object> { { "servers", batch } }); cancel.ThrowIfCancellationRequested(); };
            Action<byte[], object> emit = (bytes, row) => {
                if (hallBatch == null || row == null || sent.Count >= 1000) return;
                // The dedup key joins the uint at offset 4 and the ushort at offset 0 as "a:b". A
                // row already sent is skipped, so the final pass never re-sends rows streamed
                // earlier.
                string key = BitConverter.ToUInt32(bytes, 4).ToString(CultureInfo.InvariantCulture) + ":" + BitConverter.ToUInt16(bytes, 0).ToString(CultureInfo.InvariantCulture);
                if (!sent.Add(key)) return; pending.Add(row);
                if (first) { first = false; flush(); } else if (pending.Count >= 16) flush();
            };
            while (true) {
                cancel.ThrowIfCancellationRequested(); pump();
                if (hallBatch != null && sent.Count < 1000) {
                    // The responded queue is drained on every pass, even during a full scan, so
                    // stale indexes do not pile up.
                    int total = HallCount(count); var live = responded();
                    bool fullScan = watch.ElapsedMilliseconds - lastQuery >= 250;
                    // Indexes from callbacks are kept only when they fall in [0, total), and
                    // duplicates are removed.
                    var indexes = fullScan ? Enumerable.Range(0, total) : live.Where(index => index >= 0 && index < total).Distinct();
                    if (fullScan) lastQuery = watch.ElapsedMilliseconds;
                    foreach (int index in indexes) {
                        cancel.ThrowIfCancellationRequested(); var bytes = details(index); emit(bytes, MatchedHallRow(bytes, query)); if (sent.Count >= 1000) break;
                    }
                }
                if (pending.Count > 0 && watch.ElapsedMilliseconds - lastBatch >= 250) flush();
                // Polling stops once the complete slot has fired with any value of 0 or more, or
                // once Steam stops refreshing.
                if (completion() >= 0 || !refreshing()) break;
                if (watch.ElapsedMilliseconds > timeoutMilliseconds) { timedOut = true; break; }
                System.Threading.Thread.Sleep(50);
            }
            if (hallBatch != null) flush();
            // A completion value of 1 is treated as a failed query, even after partial rows have
            // been streamed.
            if (completion() == 1) throw new Exception("Steam 公共服务器查询未成功，请重试。");
            // The final pass re-reads every index up to the final count and collects at most 1000
            // matching rows.
            int finalCount = HallCount(count); var found = new List<object>();
            for (int index = 0; index < finalCount; index++) {
                cancel.ThrowIfCancellationRequested(); var bytes = details(index); var row = MatchedHallRow(bytes, query);
                if (row != null) { found.Add(row); emit(bytes, row); if (found.Count >= 1000) break; }
            }
            if (hallBatch != null) flush();
            // A timeout is an error only when nothing matched; otherwise the partial list is
            // returned.
            if (timedOut && found.Count == 0) throw new Exception("Steam 公共服务器查询超时且尚未收到有效服务器，请重试。");
            if (progress != null) progress(-1, "Steam 公共服务器已回应 · " + found.Count + " 项");
            // Message priority is timeout first, then the 1000-row cap, then an empty result, then
            // normal completion.
            return new { servers = found, message = (timedOut ? "Steam 已返回部分有效服务器；本次查询达到 25 秒时限，可刷新重试。" : found.Count >= 1000 ? "已显示本次查询的前 1000 个有效服务器，可使用名称筛选。" : found.Count == 0 ? "Steam 本次查询没有返回匹配的有效服务器。" : "已读取 Steam App108600 公共服务器列表。") };
        }
        /// <summary>
        /// Rejects negative counts and counts above 30000, the same bound the sink uses for
        /// indexes.
        /// </summary>
        private static int HallCount(Func<int> count) { int value = count(); if (value < 0 || value > 30000) throw new Exception("Steam 服务器数量异常。"); return value; }
        /// <summary>
        /// Returns null for missing bytes or rows ParseServer rejects. An empty query matches every
        /// row; otherwise the query must appear in the name (64 bytes at offset 172) or the map (32
        /// bytes at offset 46), ignoring case.
        /// </summary>
        private static object MatchedHallRow(byte[] bytes, string query) {
            if (bytes == null) return null; var value = SteamLauncherServices.ParseServer(bytes); if (value == null) return null;
            string name = SteamLauncherServices.Utf8(bytes, 172, 64), map = SteamLauncherServices.Utf8(bytes, 46, 32);
            return query.Length == 0 || name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || map.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ? value : null;
        }
        /// <summary>
        /// Binds the matchmaking-servers exports, creates a sink and starts an internet-server
        /// request for app 108600 that reports into the sink. The 25000 ms timeout matches the
        /// 25-second wording in PollHall's message.
        /// </summary>
        private object Hall(string query, Action<int, string> progress, Action<object> hallBatch) {
            var serversApi = Interface("SteamAPI_SteamMatchmakingServers_v002"); nint request = IntPtr.Zero; var release = Function<ServerHandleCall>("SteamAPI_ISteamMatchmakingServers_ReleaseRequest"); var cancelQuery = Function<ServerHandleCall>("SteamAPI_ISteamMatchmakingServers_CancelQuery"); var refreshing = Function<ServerRefreshing>("SteamAPI_ISteamMatchmakingServers_IsRefreshing");
            using (var sink = new ServerSink()) {
                try {
                    request = Function<ServerRequest>("SteamAPI_ISteamMatchmakingServers_RequestInternetServerList")(serversApi, 108600, IntPtr.Zero, 0, sink.Address); if (request == IntPtr.Zero) throw new Exception("Steam 无法请求公共服务器列表。"); var count = Function<ServerCount>("SteamAPI_ISteamMatchmakingServers_GetServerCount"); var details = Function<ServerDetails>("SteamAPI_ISteamMatchmakingServers_GetServerDetails");
                    return PollHall(query, Pump, () => sink.Completion, () => refreshing(serversApi, request), () => count(serversApi, request), index => {
                        nint pointer = details(serversApi, request, index);
                        // A null details pointer or a zero byte at offset 12 makes the index count
                        // as no row. Otherwise 376 bytes are copied so the row is parsed from
                        // managed memory.
                        if (pointer == IntPtr.Zero || System.Runtime.InteropServices.Marshal.ReadByte(pointer, 12) == 0) return null;
                        var buffer = new byte[376]; System.Runtime.InteropServices.Marshal.Copy(pointer, buffer, 0, buffer.Length); return buffer;
                    }, sink.Drain, progress, cancel, hallBatch, 25000);
                } finally { if (request != IntPtr.Zero) { try { cancelQuery(serversApi, request); } finally { release(serversApi, request); } } }
            }
        }
        /// <summary>
        /// Dispatches on the action string and reads the needed payload keys; an unknown action
        /// throws. For identity, evidence and the Steam ID are captured before and after
        /// RequireOnline, both are validated, and they must match, so a change of account in
        /// between fails. Download lets DownloadVerified check the raw details bytes for the ID and
        /// then run Mutate, whose message becomes the outcome.
        /// </summary>
        public object Execute(string action, Dictionary<string, object> payload, Action<int, string> progress, Action<object> hallBatch = null) {
            if (action == "identity") {
                var first = SteamNativeEvidence.Observe();
                first.appId = 108600;
                first.steamId = Function<ULongCall>("SteamAPI_ISteamUser_GetSteamID")(user).ToString(CultureInfo.InvariantCulture);
                RequireOnline();
                var second = SteamNativeEvidence.Observe();
                second.appId = 108600;
                second.steamId = Function<ULongCall>("SteamAPI_ISteamUser_GetSteamID")(user).ToString(CultureInfo.InvariantCulture);
                first.Validate();
                second.Validate();
                if (!first.Same(second)) throw new InvalidOperationException("Steam identity changed");
                return second;
            }
            // The persona name is read from a native UTF-8 pointer, at most 512 bytes.
            if (action == "connection") { var pointer = Function<StringPointer>("SteamAPI_ISteamFriends_GetPersonaName")(friends); return new { steamRunning = true, persona = PointerUtf8(pointer, 512), steamId = Function<ULongCall>("SteamAPI_ISteamUser_GetSteamID")(user).ToString(CultureInfo.InvariantCulture), message = "已连接桌面 Steam；每次请求结束后释放游戏身份。" }; }
            if (action == "subscriptions") return Subscriptions(progress);
            if (action == "search") return Search(Convert.ToString(payload["query"]), Convert.ToInt32(payload["page"]), payload.ContainsKey("cursor") ? (string)payload["cursor"] : null);
            // Requests children as well and insists on exactly one returned item with the
            // requested ID.
            if (action == "details") { ulong id = ulong.Parse(Convert.ToString(payload["id"]), CultureInfo.InvariantCulture); var page = Details(new[] { id }, true); if (page.Items.Count != 1 || !page.Raw.ContainsKey(id)) throw new Exception("Steam 未返回所选工坊条目。"); return new { item = page.Items[0], message = "工坊详情来自 Steam。" }; }
            if (action == "download") { ulong id = ulong.Parse(Convert.ToString(payload["id"]), CultureInfo.InvariantCulture); string outcome = ""; SteamLauncherServices.DownloadVerified(id, (bool)payload["confirmed"], item => { var page = Details(new[] { item }, false); byte[] raw; if (page.Raw.Count != 1 || !page.Raw.TryGetValue(item, out raw)) throw new Exception("Steam 详情 ID 无法验证。"); return raw; }, item => outcome = Mutate(item, progress)); return new { workshopId = id.ToString(CultureInfo.InvariantCulture), message = outcome + " 可在模组配置中手动启用。" }; }
            if (action == "hall") return Hall(Convert.ToString(payload["query"]), progress, hallBatch);
            throw new Exception("不支持的 Steam 操作。");
        }
        /// <summary>
        /// Scans for the NUL terminator but stops after maximum bytes, then decodes the bytes
        /// before it as UTF-8. For "abc\0" the length is 3; a null pointer gives "".
        /// </summary>
        private static string PointerUtf8(nint pointer, int maximum) {
            if (pointer == IntPtr.Zero) return "";
            int length = 0; while (length < maximum && System.Runtime.InteropServices.Marshal.ReadByte(pointer, length) != 0) length++;
            var bytes = new byte[length]; System.Runtime.InteropServices.Marshal.Copy(pointer, bytes, 0, length); return System.Text.Encoding.UTF8.GetString(bytes);
        }
        /// <summary>
        /// Shuts the API down only when init succeeded. The finally still clears the flag, restores
        /// the saved environment variables and frees the library. A second call skips shutdown and
        /// FreeLibrary and only rewrites the variables.
        /// </summary>
        public void Dispose() {
            try { if (initialized && shutdown != null) shutdown(); }
            finally { initialized = false; Environment.SetEnvironmentVariable("SteamAppId", oldApp); Environment.SetEnvironmentVariable("SteamGameId", oldGame); if (dll != IntPtr.Zero) { FreeLibrary(dll); dll = IntPtr.Zero; } }
        }
    }
}
