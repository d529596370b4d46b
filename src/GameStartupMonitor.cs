/*
 * Plain data record for one observation of a game startup session: stage, log lines and issues,
 * elapsed time, process and memory figures, and completion flags.
 */
using System;

namespace SYRONEX {
    internal sealed class GameStartupSnapshot {
        public string SessionId;
        public string Stage;
        public string Message;
        public string[] Lines;
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public GameLogIssue[] Issues = new GameLogIssue[0];
        public double ElapsedSeconds;
        public long ProcessBirth;
        public int? ProcessId;
        public int? CompletedItems;
        public int? TotalItems;
        public long? WorkingSetBytes;
        public long? TotalPhysicalBytes;
        public long? HeapLimitBytes;
        internal DateTime ObservationUtc;
        internal long ObservationFloor;
        public bool Complete;
        public bool Failed;
        public bool WaitingForInput;
    }
}
