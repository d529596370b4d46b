using System;
using System.Collections.Generic;
using System.Threading;

namespace SYRONEX {
    // SteamLauncherNative 的宿主侧：在隔离子进程（--steam-service-worker）中运行 Steam 操作，并解析 Steamworks 的 Windows 结构。
    internal static class SteamLauncherServices {
        internal static object Execute(Engine e, string action, Dictionary<string, object> payload, Action<int, string> progress = null, CancellationToken token = default(CancellationToken), Action<object> batch = null) { throw new NotImplementedException(); }
        internal static int Worker(string a, string b, string c) { throw new NotImplementedException(); }
        internal static void DownloadVerified(ulong id, bool confirmed, Func<ulong, byte[]> details, Action<ulong> mutate) { throw new NotImplementedException(); }
        internal static string Utf8(byte[] b, int offset, int max) { throw new NotImplementedException(); }
        internal static string QueryCursor(byte[] completed) { throw new NotImplementedException(); }
        internal static object ParseUgc(byte[] item, uint state, string preview, ulong[] children) { throw new NotImplementedException(); }
        internal static object ParseSubscribedUgc(byte[] item, uint state, string preview, ulong[] children) { throw new NotImplementedException(); }
        internal static int SearchOrder(string query) { throw new NotImplementedException(); }
        internal static string ValidateCursor(string cursor, bool allowEmpty) { throw new NotImplementedException(); }
        internal static object ParseServer(byte[] item) { throw new NotImplementedException(); }
    }
}
