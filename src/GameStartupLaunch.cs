/*
 * Plain data record for one game launch session: its paths, target kind, stage, message and UTC
 * start time.
 */
using System;

namespace SYRONEX {
    internal sealed class GameStartupLaunch {
        public string SessionId;
        public string GamePath;
        public string UserPath;
        public string DataPath;
        public string TargetKind;
        public string Stage;
        public string Message;
        public DateTime StartedUtc;
    }
}
