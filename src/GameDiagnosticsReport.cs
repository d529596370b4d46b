/*
 * Plain data classes with public fields and no methods: a report carries a check time, report text
 * and arrays of findings, warnings and sources.
 */
namespace SYRONEX
{
    internal sealed class GameDiagnosticFinding
    {
        public string id;
        public string severity;
        public string confidence;
        public string title;
        public string message;
        public string source;
        public string nextStep;
        public string[] evidence;
        public bool historical;
    }

    internal sealed class GameDiagnosticWarning
    {
        public string id;
        public string source;
        public string message;
    }

    internal sealed class GameDiagnosticSource
    {
        public string id;
        public string kind;
        public string label;
        /// <summary>
        /// The timestamps start as empty strings, not null, so an unfilled source still holds
        /// non-null values.
        /// </summary>
        public string modifiedUtc = "";
        public string newestEvidenceUtc = "";
        public string freshness = "unknown";
        public long bytesRead;
        public bool truncated;
        /// <summary>
        /// Until code sets these fields, a source reads as missing, of unknown encoding and
        /// freshness, and historical.
        /// </summary>
        public string status = "missing";
        public string encoding = "unknown";
        public bool historical = true;
    }

    internal sealed class GameDiagnosticsReport
    {
        public string checkedUtc;
        public string reportText;
        public GameDiagnosticFinding[] findings;
        public GameDiagnosticWarning[] warnings;
        public GameDiagnosticSource[] sources;
    }
}
