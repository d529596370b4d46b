/*
 * Plain data holders with no behaviour of their own. GameLogInput describes one log to read, with
 * Open supplying its text reader on demand. The other classes shape the results: issues carrying
 * frames and evidence, attempts, and per-source details, all gathered in GameLogReport.
 * GameLogAnalysisStatus pairs a job's state and progress with that report.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SYRONEX {
#pragma warning disable 0649
    internal sealed class GameLogInput {
        internal string Id;
        internal string Name;
        internal string Kind;
        internal string SessionKey;
        internal string ModifiedUtc;
        internal string Encoding;
        internal string Warning;
        internal long Length;
        internal bool Truncated;
        /// <summary>
        /// Open is a delegate, so a reader is created only when it is invoked rather than held by
        /// the input object.
        /// </summary>
        internal Func<TextReader> Open;
    }

    internal sealed class GameLogEvidence {
        public string source;
        public string text;
        public int line;
    }

    internal sealed class GameLogFrame {
        public string mod;
        public string file;
        public string function;
        public int line;
    }

    internal sealed class GameLogIssue {
        public string id;
        public string type;
        public string severity;
        public string attention;
        public string impact;
        public string title;
        public string meaning;
        public string advice;
        public string phase;
        public string attemptId;
        /// <summary>
        /// These three observation fields are internal, unlike the public lowercase fields around
        /// them.
        /// </summary>
        internal long ObservationLine;
        internal DateTime ObservationUtc;
        internal string ObservationKey;
        /// <summary>
        /// The array fields start as empty arrays rather than null, so a fresh issue can be
        /// enumerated without a null check.
        /// </summary>
        public string[] mods = new string[0];
        public GameLogFrame[] frames = new GameLogFrame[0];
        public int count;
        public GameLogEvidence[] evidence = new GameLogEvidence[0];
    }

    internal sealed class GameLogAttempt {
        public string id;
        public string sessionKey;
        public string state;
        public string stage;
        public string summary;
        public int firstLine;
        public int lastLine;
    }

    internal sealed class GameLogSource {
        public string id;
        public string name;
        public string kind;
        public string encoding;
        public string status;
        public string modifiedUtc;
        public long bytesRead;
        public bool truncated;
    }

    internal sealed class GameLogReport {
        public string checkedUtc;
        public string origin;
        public string summary;
        public string state;
        public string stage;
        public string reportText;
        public bool incomplete;
        public int fileCount;
        public int errorCount;
        public int warningCount;
        public long bytesRead;
        public GameLogIssue[] issues = new GameLogIssue[0];
        public GameLogAttempt[] attempts = new GameLogAttempt[0];
        public GameLogSource[] sources = new GameLogSource[0];
        public string[] warnings = new string[0];
    }

    internal sealed class GameLogAnalysisStatus {
        public string jobId;
        public string state;
        public string message;
        public int progress;
        /// <summary>
        /// report has no initializer, so it stays null until it is assigned, unlike the array
        /// fields of GameLogReport.
        /// </summary>
        public GameLogReport report;
    }
#pragma warning restore 0649
}
