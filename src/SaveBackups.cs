using System;
using System.Threading;

namespace SYRONEX
{
    // 存档备份、自动备份、世界编辑（房屋迁移）与其恢复记录。
    internal static class SaveBackups
    {
        internal static SaveBackupInventory Inventory(Engine e) { throw new NotImplementedException(); }
        internal static SaveBackupHistory List(Engine e, string saveId) { throw new NotImplementedException(); }
        internal static object Create(Engine e, string saveId, string label, CancellationToken token) { throw new NotImplementedException(); }
        internal static object Restore(Engine e, string saveId, string backupId, bool confirmed, CancellationToken token) { throw new NotImplementedException(); }
        internal static object Delete(Engine e, string saveId, string backupId, bool confirmed) { throw new NotImplementedException(); }
        internal static SaveBackupSettings Settings(Engine e) { throw new NotImplementedException(); }
        internal static object SaveSettings(Engine e, string directory, int retention, bool afterExit) { throw new NotImplementedException(); }
        internal static SaveEditRecovery EditRecovery(Engine e) { throw new NotImplementedException(); }
        internal static object RecoverEdit(Engine e, string id, string stamp, bool confirmed, CancellationToken token) { throw new NotImplementedException(); }
        internal static string ExitIdentity(Engine e) { throw new NotImplementedException(); }
        internal static SaveBackupAutomaticResult AfterExit(Engine e, CancellationToken token) { throw new NotImplementedException(); }
        internal static void ReportAutomatic(Engine e, string message) { throw new NotImplementedException(); }
        internal static string PathIdentity(string path) { throw new NotImplementedException(); }
        internal static T StoppedWorldPair<T>(Engine e, string sourceId, string targetId, CancellationToken token, Func<string, string, string, T> work) { throw new NotImplementedException(); }
        internal static SaveWorldEditResult EditWorld(Engine e, string sourceId, string targetId, string label, Func<string, string, CancellationToken, SaveWorldChange[]> patch, Action<string, string, CancellationToken> verify, CancellationToken token) { throw new NotImplementedException(); }
    }
}
