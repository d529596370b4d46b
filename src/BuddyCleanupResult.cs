namespace SYRONEX
{
    internal sealed class BuddyCleanupResult
    {
        internal bool Safe { get; private set; }
        internal bool Changed { get; private set; }
        internal string Text { get; private set; }
        internal int RemovedCount { get; private set; }
        internal string Summary { get; private set; }

        /// <summary>
        /// An unsafe result discards next and count: Text stays original, Changed is false and
        /// RemovedCount is zero.
        /// </summary>
        internal BuddyCleanupResult(string original, string next, int count, bool safe)
        {
            Safe = safe;
            Changed = safe && original != next;
            Text = safe ? next : original;
            RemovedCount = safe ? count : 0;
            Summary = safe ? (count == 0 ? "未发现需清理的 Buddy 参数" : "清理 " + count + " 项已识别的 Buddy 参数") : "Buddy 启动语法或自定义选项不明确，请人工检查。";
        }
    }
}
