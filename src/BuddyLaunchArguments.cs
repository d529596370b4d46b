/*
 * Finds and removes specific Java agent options (a -javaagent jar, an -agentlib library and an
 * -agentpath DLL, each with a fixed file name) from a raw command line, from the "vmArgs" arrays
 * of a JSON launch configuration, or from a Windows batch script. Each input is split with
 * Windows-style quoting by Tokens, and each token is sorted by Classify into None, Known or
 * Unknown. CleanTokens then cuts Known tokens out of the original text by their recorded character
 * spans. Any doubt, such as an Unknown match, an unparsable line, shell operators near a match or
 * batch control flow, raises FormatException. Each public entry point catches it and returns the
 * input unchanged, marked as failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Velopack;
using Velopack.Sources;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web;

namespace SYRONEX {
    internal static class BuddyLaunchArguments {
        /// <summary>
        /// Upper bound in characters for any input string: Tokens, CleanJson and CleanBat reject
        /// anything longer, and the JSON reader uses it as its MaxJsonLength.
        /// </summary>
        private const int Limit = 2 * 1024 * 1024;
        /// <summary>
        /// Returns None when the argument is not one of the three agent forms naming the expected
        /// file. Returns Known when it names that file plainly, and Unknown when it is related but
        /// has a shape that can't be removed with confidence, such as an option value after '=',
        /// expansion characters or a relative directory prefix.
        /// </summary>
        internal static BuddyArgumentKind Classify(string argument) {
            if (String.IsNullOrWhiteSpace(argument)) return BuddyArgumentKind.None;
            string value = argument.Trim();
            // Quoted input is unwrapped through Tokens so a quoted path compares the same as the
            // bare form. If quoting yields more than one word or fails to parse, the looser
            // Candidate regex decides between Unknown and None.
            bool wrapped = value.IndexOf('"') >= 0;
            if (wrapped) {
                try {
                    List<ArgumentToken> words = Tokens(value);
                    if (words.Count != 1) { return Candidate(value) ? BuddyArgumentKind.Unknown : BuddyArgumentKind.None; }
                    value = words[0].Value;
                }
                catch { return Candidate(value) ? BuddyArgumentKind.Unknown : BuddyArgumentKind.None; }
            }
            string path, expected;
            bool agentLibrary;
            // The substring offsets 11, 10 and 11 are the lengths of the three option prefixes.
            if (value.StartsWith("-javaagent:", StringComparison.OrdinalIgnoreCase)) {
                path = value.Substring(11); expected = "ZombieBuddy.jar"; agentLibrary = false;
            }
            else if (value.StartsWith("-agentlib:", StringComparison.OrdinalIgnoreCase)) {
                // For -agentlib the value is a library name rather than a path, so the whole file
                // part must equal it; the other two forms compare only the last path segment.
                path = value.Substring(10); expected = "zbNative"; agentLibrary = true;
            }
            else if (value.StartsWith("-agentpath:", StringComparison.OrdinalIgnoreCase)) {
                path = value.Substring(11); expected = "zbNative.dll"; agentLibrary = false;
            }
            else return BuddyArgumentKind.None;
            // Text after the first '=' is the agent's option string. A trailing '=' with nothing
            // after it still passes the check below, because valueIndex then equals path.Length -
            // 1.
            int valueIndex = path.IndexOf('=');
            string file = valueIndex < 0 ? path : path.Substring(0, valueIndex);
            // Both separators are normalised to '/', so "C:\a/b\zbNative.dll" yields the basename
            // "zbNative.dll".
            string basename = file.Replace('\\', '/').Split('/').Last();
            if (!String.Equals(agentLibrary ? file : basename, expected, StringComparison.OrdinalIgnoreCase)) return BuddyArgumentKind.None;
            if (valueIndex >= 0 && valueIndex < path.Length - 1) return BuddyArgumentKind.Unknown;
            // '%' and '!' would let batch variable expansion change the path at run time, and line
            // breaks or NUL would split the line, so such paths are reported as Unknown instead of
            // being removed.
            if (file.IndexOfAny(new[] { '%', '!', '\r', '\n', '\0' }) >= 0) return BuddyArgumentKind.Unknown;
            // A path longer than the bare file name must be absolute: a drive letter plus
            // separator, or a \\server\share\ prefix. For example "lib\ZombieBuddy.jar" becomes
            // Unknown, while "D:/lib/ZombieBuddy.jar" is Known.
            if (!agentLibrary && !String.Equals(file, expected, StringComparison.OrdinalIgnoreCase) &&
                !Regex.IsMatch(file, @"^(?:[A-Za-z]:[\\/]|\\\\[^\\]+\\[^\\]+\\)")) return BuddyArgumentKind.Unknown;
            return BuddyArgumentKind.Known;
        }
        /// <summary>
        /// Loose text check used when exact parsing is not possible. It strips batch escape carets,
        /// then looks anywhere for one of the three options naming the expected file, followed by
        /// whitespace, a quote, '=', a shell operator or the end of the text.
        /// </summary>
        private static bool Candidate(string value) {
            string text = (value ?? "").Replace("^", "");
            return Regex.IsMatch(text,
                @"(?i)-(?:javaagent:""?(?:[^""\r\n]*[\\/])?ZombieBuddy\.jar|agentlib:zbNative|agentpath:""?(?:[^""\r\n]*[\\/])?zbNative\.dll)(?=[\s""=&|<>()]|$)");
        }
        /// <summary>
        /// One parsed word. Start and End are offsets into the original line, with End exclusive
        /// and just past any closing quote; Value is the word after quote and backslash processing.
        /// </summary>
        internal sealed class ArgumentToken {
            internal int Start;
            internal int End;
            internal string Value;
        }

        /// <summary>
        /// Splits a line on unquoted whitespace, following the Windows argument rules for quotes
        /// and backslashes. Throws FormatException for null, overlong or NUL-containing input, for
        /// an unclosed quote, and for more than 65536 words.
        /// </summary>
        internal static List<ArgumentToken> Tokens(string line) {
            if (line == null || line.Length > Limit || line.IndexOf('\0') >= 0) throw new FormatException();
            List<ArgumentToken> output = new List<ArgumentToken>();
            int i = 0;
            while (i < line.Length) {
                while (i < line.Length && Char.IsWhiteSpace(line[i])) i++;
                if (i == line.Length) break;
                int start = i;
                bool quoted = false;
                StringBuilder value = new StringBuilder();
                while (i < line.Length && (quoted || !Char.IsWhiteSpace(line[i]))) {
                    char c = line[i++];
                    // A quote toggles quoting and is not copied, so a"b c"d is one word whose
                    // value is ab cd.
                    if (c == '"') quoted = !quoted;
                    else if (c == '\\') {
                        int slashStart = i - 1;
                        while (i < line.Length && line[i] == '\\') i++;
                        // Backslashes only matter before a quote. A run of 2n backslashes yields n
                        // backslashes and the quote toggles quoting; 2n+1 yields n backslashes and
                        // a literal quote. For example, three backslashes then a quote give one
                        // backslash and a quote character. Without a following quote, the run is
                        // copied as it is.
                        int count = i - slashStart;
                        if (i < line.Length && line[i] == '"') {
                            value.Append('\\', count / 2);
                            if (count % 2 == 0) quoted = !quoted; else value.Append('"');
                            i++;
                        }
                        else value.Append('\\', count);
                    }
                    else value.Append(c);
                }
                // An unbalanced quote leaves the end of the last word uncertain, so the whole line
                // is rejected.
                if (quoted) throw new FormatException();
                output.Add(new ArgumentToken { Start = start, End = i, Value = value.ToString() });
                if (output.Count > 65536) throw new FormatException();
            }
            return output;
        }

        /// <summary>
        /// Removes Known agent tokens from a single command line. Shell operators, carets and line
        /// breaks are rejected, because a shell might not run the token spans as recorded. Any
        /// exception returns the input unchanged with success false.
        /// </summary>
        internal static BuddyCleanupResult CleanCommandLine(string commandLine) {
            try {
                List<ArgumentToken> tokens = Tokens(commandLine);
                if (commandLine.IndexOfAny(new[] { '&', '|', '<', '>', '^', '\r', '\n' }) >= 0) throw new FormatException();
                return CleanTokens(commandLine, tokens);
            }
            catch { return new BuddyCleanupResult(commandLine, commandLine, 0, false); }
        }

        private static BuddyCleanupResult CleanTokens(string commandLine, IEnumerable<ArgumentToken> tokens) {
            // Every Known token is removed together with the whitespace after it. A single Unknown
            // token anywhere makes the whole clean fail.
            ArgumentToken[] matches = tokens.Where(t => Classify(t.Value) != BuddyArgumentKind.None).ToArray();
            if (matches.Any(t => Classify(t.Value) == BuddyArgumentKind.Unknown)) throw new FormatException();
            string expected = commandLine;
            // Deleting from the last match backwards keeps the Start/End offsets of earlier tokens
            // valid after each Remove.
            foreach (ArgumentToken token in matches.Reverse()) {
                int deleteStart = token.Start, deleteEnd = token.End;
                while (deleteEnd < expected.Length && char.IsWhiteSpace(expected[deleteEnd])) deleteEnd++;
                // When the token was last on the line, the whitespace before it is removed
                // instead, so "java -javaagent:ZombieBuddy.jar" becomes "java" with no trailing
                // space.
                if (deleteEnd == expected.Length) while (deleteStart > 0 && char.IsWhiteSpace(expected[deleteStart - 1])) deleteStart--;
                expected = expected.Remove(deleteStart, deleteEnd - deleteStart);
            }
            return new BuddyCleanupResult(commandLine, expected, matches.Length, true);
        }

        /// <summary>
        /// True if any token starts with -Duser.home, contains config_dir, is a -D property
        /// containing "prefix=", or is any of the three agent options whatever file it names. A
        /// line that fails to tokenize also counts as true.
        /// </summary>
        internal static bool HasAuthorizationOverride(string commandLine) {
            try {
                return Tokens(commandLine ?? "").Any(t =>
                    t.Value.StartsWith("-Duser.home", StringComparison.OrdinalIgnoreCase) ||
                    t.Value.IndexOf("config_dir", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (t.Value.StartsWith("-D", StringComparison.OrdinalIgnoreCase) && t.Value.IndexOf("prefix=", StringComparison.OrdinalIgnoreCase) >= 0) ||
                    t.Value.StartsWith("-javaagent:", StringComparison.OrdinalIgnoreCase) ||
                    t.Value.StartsWith("-agentlib:", StringComparison.OrdinalIgnoreCase) ||
                    t.Value.StartsWith("-agentpath:", StringComparison.OrdinalIgnoreCase));
            }
            catch { return true; }
        }

        /// <summary>
        /// Cleans the root "vmArgs" array and every "vmArgs" found under the optional "windows"
        /// object. When nothing is removed, the original text is returned exactly as given;
        /// otherwise the re-serialized object is returned.
        /// </summary>
        internal static BuddyCleanupResult CleanJson(string json) {
            try {
                if (json == null || json.Length > Limit) throw new FormatException();
                // A structural pre-check that rejects duplicate keys and trailing content, which
                // the serializer would otherwise accept without complaint.
                new JsonKeys(json).Validate();
                JavaScriptSerializer reader = new JavaScriptSerializer { MaxJsonLength = Limit, RecursionLimit = 64 };
                Dictionary<string, object> root = reader.Deserialize<Dictionary<string, object>>(json);
                if (root == null || !root.ContainsKey("vmArgs")) throw new FormatException();
                int count = 0;
                bool normal = false;
                CleanArray(root, true, ref normal, ref count);
                object branch;
                if (root.TryGetValue("windows", out branch)) {
                    Dictionary<string, object> platforms = branch as Dictionary<string, object>;
                    if (platforms == null) throw new FormatException();
                    // Every value under "windows" must itself be an object; each one is walked
                    // recursively by CleanBranches.
                    foreach (object platformValue in platforms.Values) {
                        Dictionary<string, object> platform = platformValue as Dictionary<string, object>;
                        if (platform == null) throw new FormatException();
                        CleanBranches(platform, ref normal, ref count);
                    }
                }
                return new BuddyCleanupResult(json, count == 0 ? json : reader.Serialize(root), count, true);
            }
            catch { return new BuddyCleanupResult(json, json, 0, false); }
        }

        /// <summary>
        /// A recursive-descent scanner over the raw JSON with a single cursor, at. It checks
        /// braces, brackets, commas, colons, key uniqueness per object and nesting depth up to 64,
        /// and leaves scalar literals to the serializer.
        /// </summary>
        private sealed class JsonKeys {
            private readonly string text; private int at;
            internal JsonKeys(string value) { text = value; }
            internal void Validate() { Value(0); Space(); if (at != text.Length) throw new FormatException(); }
            private void Space() { while (at < text.Length && Char.IsWhiteSpace(text[at])) at++; }
            private void Need(char c) { Space(); if (at >= text.Length || text[at++] != c) throw new FormatException(); }
            /// <summary>
            /// Reads a quoted string and skips the character after each backslash, so an escaped
            /// quote doesn't end it. It then decodes the raw slice so escaped keys compare by their
            /// real text.
            /// </summary>
            private string Str() {
                Space(); int start = at; Need('"'); bool closed = false;
                while (at < text.Length) {
                    char c = text[at++]; if (c == '\\') { if (at == text.Length) throw new FormatException(); at++; }
                    else if (c == '"') { closed = true; break; }
                }
                if (!closed) throw new FormatException(); return new JavaScriptSerializer().Deserialize<string>(text.Substring(start, at - start));
            }
            private void Value(int depth) {
                if (depth > 64) throw new FormatException(); Space(); if (at == text.Length) throw new FormatException();
                char c = text[at];
                if (c == '{') {
                    // Keys are compared ignoring case, so {"vmArgs":[],"VMARGS":[]} is rejected.
                    at++; HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase); Space();
                    if (at < text.Length && text[at] == '}') { at++; return; }
                    while (true) { if (!keys.Add(Str())) throw new FormatException(); Need(':'); Value(depth + 1); Space(); if (at < text.Length && text[at] == '}') { at++; return; } Need(','); }
                }
                if (c == '[') {
                    at++; Space(); if (at < text.Length && text[at] == ']') { at++; return; }
                    while (true) { Value(depth + 1); Space(); if (at < text.Length && text[at] == ']') { at++; return; } Need(','); }
                }
                if (c == '"') { Str(); return; }
                // Any other value is taken as a bare run up to whitespace or a delimiter; only an
                // empty run is rejected here.
                int start = at;
                while (at < text.Length && !Char.IsWhiteSpace(text[at]) && ",]}".IndexOf(text[at]) < 0) at++;
                if (at == start) throw new FormatException();
            }
        }

        /// <summary>
        /// Cleans this object's "vmArgs" as a non-root array, so the single kept agentlib entry
        /// never applies here. It then recurses into every nested object value; objects inside
        /// arrays are not visited.
        /// </summary>
        private static void CleanBranches(Dictionary<string, object> node, ref bool normal, ref int count) {
            if (node.ContainsKey("vmArgs")) CleanArray(node, false, ref normal, ref count);
            foreach (Dictionary<string, object> child in node.Values.OfType<Dictionary<string, object>>()) CleanBranches(child, ref normal, ref count);
        }

        /// <summary>
        /// Replaces node["vmArgs"] with the entries to keep. The value must be an enumerable that
        /// is neither a string nor a dictionary, and every item must be a string. An Unknown entry
        /// aborts the whole JSON clean.
        /// </summary>
        private static void CleanArray(Dictionary<string, object> node, bool root, ref bool normal, ref int count) {
            object raw = node["vmArgs"];
            var items = raw as System.Collections.IEnumerable;
            if (items == null || raw is string || raw is System.Collections.IDictionary) throw new FormatException();
            List<string> kept = new List<string>();
            foreach (object item in items) {
                string value = item as string;
                if (value == null) throw new FormatException();
                BuddyArgumentKind kind = Classify(value);
                if (kind == BuddyArgumentKind.Unknown) throw new FormatException();
                if (kind == BuddyArgumentKind.None) kept.Add(value);
                else if (root && !normal && String.Equals(value, "-agentlib:zbNative", StringComparison.OrdinalIgnoreCase)) {
                    normal = true; kept.Add(value);
                }
                else count++;
            }
            node["vmArgs"] = kept.ToArray();
        }

        /// <summary>
        /// True for REM in any case followed by whitespace or the end, and for lines starting with
        /// '::', after leading whitespace and one optional '@'.
        /// </summary>
        private static bool BatComment(string line) {
            string text = line.TrimStart();
            if (text.StartsWith("@")) text = text.Substring(1);
            return Regex.IsMatch(text, @"^(?i:rem)(?:\s|$)") || text.StartsWith("::");
        }

        /// <summary>
        /// Walks the arguments after the java executable up to the main class or -jar, and throws
        /// on any option shape it does not know. Only agent options are collected, and CleanTokens
        /// then removes the Known ones by their spans in text.
        /// </summary>
        private static BuddyCleanupResult CleanJavaInvocation(string text, List<ArgumentToken> tokens) {
            int main = -1;
            List<ArgumentToken> kept = new List<ArgumentToken>();
            for (int i = 1; i < tokens.Count; i++) {
                string token = tokens[i].Value;
                if (token == "-jar") {
                    // -jar must be followed by a non-empty jar argument; scanning stops there
                    // because later tokens are the program's own arguments.
                    if (i + 1 >= tokens.Count || tokens[i + 1].Value.Length == 0) throw new FormatException();
                    main = i; break;
                }
                if (token == "-cp" || token == "-classpath" || token == "--class-path") {
                    i++;
                    // The classpath value is skipped. An empty value or an @argfile is rejected,
                    // since either would hide what is really passed.
                    if (i >= tokens.Count || tokens[i].Value.Length == 0 || tokens[i].Value.StartsWith("@")) throw new FormatException();
                    continue;
                }
                if ((token.StartsWith("--class-path=", StringComparison.Ordinal) && token.Length > 13) ||
                    (token.StartsWith("-D", StringComparison.Ordinal) && token.Length > 2) ||
                    token.StartsWith("-XX:", StringComparison.Ordinal) ||
                    Regex.IsMatch(token, @"^-Xm[sx][0-9]+[kKmMgG]?$")) continue;
                if (token.StartsWith("-javaagent:", StringComparison.Ordinal) || token.StartsWith("-agentlib:", StringComparison.Ordinal) ||
                    token.StartsWith("-agentpath:", StringComparison.Ordinal)) { kept.Add(tokens[i]); continue; }
                if (new[] { "-server", "-client", "-ea", "-da", "-esa", "-dsa",
                    "-enableassertions", "-disableassertions", "-enablesystemassertions",
                    "-disablesystemassertions" }.Contains(token)) continue;
                // A bare dotted identifier such as com.example.Main is taken as the main class; a
                // .java source file is not accepted.
                if (!token.EndsWith(".java", StringComparison.Ordinal) &&
                    Regex.IsMatch(token, "^[\\p{L}_$][\\p{L}\\p{N}_$]*(?:\\.[\\p{L}_$][\\p{L}\\p{N}_$]*)*$")) { main = i; break; }
                throw new FormatException();
            }
            // Without a main class or -jar, the launch form is not understood and the command
            // fails.
            if (main < 0) throw new FormatException();
            return CleanTokens(text, kept);
        }

        /// <summary>
        /// Splits a batch line on the '&amp;' and '|' marked by BatSyntax, so "a &amp;&amp; b"
        /// yields "a ", "" and " b". Throws on an unclosed quote.
        /// </summary>
        private static List<string> BatCommands(string text) {
            var commands = new List<string>(); bool quote = false; int start = 0;
            string syntax = BatSyntax(text);
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (c == '^' && !quote) { if (i + 1 < text.Length) i++; }
                else if (c == '"') quote = !quote;
                else if ((syntax[i] == '&' || syntax[i] == '|')) { commands.Add(text.Substring(start, i - start)); start = i + 1; }
            }
            if (quote) throw new FormatException();
            commands.Add(text.Substring(start)); return commands;
        }

        /// <summary>
        /// True if any character in [start, start + length) lies inside a redirected or piped group
        /// in the context map; a null map means no such group.
        /// </summary>
        private static bool BatInOutput(bool[] context, int start, int length) {
            if (context == null) return false;
            for (int i = start; i < context.Length && i < start + length; i++) if (context[i]) return true;
            return false;
        }

        /// <summary>
        /// A single-command line is cleaned normally. With several commands nothing may be removed,
        /// so any command that would lose an agent token makes the line fail.
        /// </summary>
        private static BuddyCleanupResult CleanBatLine(string text, bool[] context = null, int offset = 0) {
            List<string> commands = BatCommands(text);
            if (commands.Count == 1) return CleanBatCommand(text, BatInOutput(context, offset, text.Length));
            int at = 0;
            foreach (string command in commands) {
                bool piped = BatInOutput(context, offset + at, command.Length);
                at += command.Length;
                // A single '|' (not '||') right after the command means its output feeds a pipe,
                // which changes how CleanBatCommand treats echo.
                bool sends = at < text.Length && text[at] == '|' && (at + 1 == text.Length || text[at + 1] != '|');
                // Steps over the operator character, matching the start = i + 1 split in
                // BatCommands.
                ++at;
                if (!BatComment(command) && CleanBatCommand(command, sends || piped).RemovedCount != 0) throw new FormatException();
            }
            return new BuddyCleanupResult(text, text, 0, true);
        }

        /// <summary>
        /// True if an unquoted, unescaped '&lt;' or '&gt;' appears.
        /// </summary>
        private static bool BatHasRedirection(string text) {
            bool quote = false;
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (c == '^' && !quote) { if (i + 1 < text.Length) i++; continue; }
                if (c == '"') quote = !quote;
                else if (!quote && (c == '<' || c == '>')) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a string as long as text in which each unquoted, unescaped ( ) &lt; &gt; | &amp;
        /// keeps its character and all else is a space, so positions map one to one. An '&amp;'
        /// right after '&lt;' or '&gt;', as in 2&gt;&amp;1, is blanked, and a trailing lone caret
        /// is kept to mark continuation.
        /// </summary>
        private static string BatSyntax(string text) {
            var output = new string(' ', text.Length).ToCharArray();
            bool quote = false;
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (c == '^' && !quote) { if (i + 1 < text.Length) i++; else output[i] = c; }
                else if (c == '"') quote = !quote;
                else if (!(c == '&' && i > 0 && (output[i - 1] == '>' || output[i - 1] == '<')) && !quote && "()<>|&".IndexOf(c) >= 0) output[i] = c;
            }
            return new string(output);
        }

        /// <summary>
        /// From a parenthesis at position at, scans left (prefix) or right for the nearest
        /// operator. A redirection means the group is redirected, while '&amp;' or another
        /// parenthesis means it is not. Scanning right, a single '|' also counts, because the
        /// group's output goes into a pipe.
        /// </summary>
        private static bool BatGroupRedirection(string syntax, int at, bool prefix) {
            for (int i = at + (prefix ? -1 : 1); i >= 0 && i < syntax.Length;) {
                char c = syntax[i];
                if (c == '<' || c == '>') return true;
                if (c == '&' || c == '(' || c == ')') return false;
                if (c == '|') return !prefix && (i + 1 == syntax.Length || syntax[i + 1] != '|');
                i += prefix ? -1 : 1;
            }
            return false;
        }

        /// <summary>
        /// Joins caret-continued physical lines into logical lines and records each physical line's
        /// offset in the joined text. It then marks every character inside a parenthesised group
        /// whose output is redirected or piped. Groups may span lines through the shared stack, and
        /// the marks come from a difference array.
        /// </summary>
        private static bool[] BatOutputContexts(string[] lines, out List<BatLogicalLine> logical, out int[] offsets) {
            logical = new List<BatLogicalLine>(); offsets = new int[lines.Length];
            int output = 0;
            for (int i = 0; i < lines.Length; i++) {
                int first = i; StringBuilder logicalText = new StringBuilder(); bool continues;
                do {
                    offsets[i] = output + logicalText.Length; string raw = lines[i].TrimEnd('\r', '\n');
                    // A line continues only when it is not a comment, is not the last line, and
                    // ends with an unescaped caret; that caret is dropped before appending.
                    string syntax = BatSyntax(raw); continues = !BatComment(raw) && i + 1 < lines.Length && syntax.Length > 0 && syntax[syntax.Length - 1] == '^';
                    logicalText.Append(continues ? raw.Substring(0, raw.Length - 1) : raw);
                    if (continues) i++;
                } while (continues);
                string text = logicalText.ToString();
                logical.Add(new BatLogicalLine { First = first, Last = i, Offset = output, Text = text, Syntax = BatComment(text) ? "" : BatSyntax(text) });
                output += text.Length;
            }
            bool[] pipedByte = new bool[output]; int[] adjustment = new int[output + 1];
            var groups = new Stack<BatOutputGroup>();
            foreach (BatLogicalLine line in logical) {
                BatOutputGroup lastClosed = null;
                for (int i = 0; i < line.Syntax.Length; i++) {
                    if (line.Syntax[i] == '&' || line.Syntax[i] == '|') { lastClosed = null; continue; }
                    if (line.Syntax[i] == '(') {
                        // A group opened after a closed group, with no '&' or '|' between them,
                        // inherits that group's start and redirect flag, so both are marked as one
                        // span.
                        groups.Push(new BatOutputGroup { First = lastClosed == null ? line.Offset + i : lastClosed.First,
                            Redirected = BatGroupRedirection(line.Syntax, i, true) || lastClosed != null && lastClosed.Redirected });
                        lastClosed = null;
                        continue;
                    }
                    if (line.Syntax[i] != ')' || groups.Count == 0) continue;
                    BatOutputGroup group = groups.Pop();
                    group.Redirected = group.Redirected || BatGroupRedirection(line.Syntax, i, false);
                    if (group.Redirected) {
                        // Adds +1 at the group start and -1 just past the ')', so the running sum
                        // below is positive exactly inside redirected groups. For example, a group
                        // spanning offsets 4 to 9 gets adjustment[4]++ and adjustment[10]--.
                        adjustment[group.First]++;
                        adjustment[line.Offset + i + 1]--;
                    }
                    lastClosed = group;
                }
            }
            // Redirected groups still open at the end of the script are marked from their start to
            // the end of the text.
            foreach (BatOutputGroup group in groups) if (group.Redirected) adjustment[group.First]++;
            int active = 0;
            for (int i = 0; i < output; i++) {
                active += adjustment[i];
                pipedByte[i] = active > 0;
            }
            return pipedByte;
        }

        /// <summary>
        /// First and Last are the indexes of the physical lines joined, and Offset is the start in
        /// the joined text. Syntax is empty for comments, so they open or close no groups.
        /// </summary>
        private sealed class BatLogicalLine {
            internal int First;
            internal int Last;
            internal int Offset;
            internal string Text;
            internal string Syntax;
        }

        private sealed class BatOutputGroup {
            internal int First;
            internal bool Redirected;
        }

        /// <summary>
        /// Handles one command: a set assignment, a java launch, an echo, or anything else. Removal
        /// is only done for the four Java option variables and for java invocations; any other
        /// command that mentions an agent makes the clean fail.
        /// </summary>
        private static BuddyCleanupResult CleanBatCommand(string text, bool pipedOutput = false) {
            Match assign = Regex.Match(text, "^(?<prefix>\\s*@?(?i:set)\\s+)(?<quote>\"?)(?<name>[A-Za-z_][A-Za-z0-9_]*)=(?<value>.*)$");
            if (assign.Success) {
                string value = assign.Groups["value"].Value, quote = assign.Groups["quote"].Value;
                // For set "NAME=value" the closing quote must end the line. It is stripped before
                // tokenizing and appended again afterwards.
                if (quote.Length > 0) {
                    if (!value.EndsWith("\"")) throw new FormatException();
                    value = value.Substring(0, value.Length - 1);
                }
                List<ArgumentToken> words = Tokens(value);
                if (!words.Any(t => Classify(t.Value) != BuddyArgumentKind.None)) return new BuddyCleanupResult(text, text, 0, true);
                if (!new[] { "_JAVA_OPTIONS", "JAVA_TOOL_OPTIONS", "JDK_JAVA_OPTIONS", "JAVA_OPTS" }.Contains(assign.Groups["name"].Value, StringComparer.OrdinalIgnoreCase)) throw new FormatException();
                BuddyCleanupResult cleaned = CleanTokens(value, words);
                // The prefix through '=' is kept as written and only the value is replaced,
                // because the cleaned spans are relative to the value string.
                return new BuddyCleanupResult(text, text.Substring(0, assign.Groups["value"].Index) + cleaned.Text + quote, cleaned.RemovedCount, true);
            }
            List<ArgumentToken> tokens = Tokens(text);
            if (tokens.Count > 0) {
                // The program name is the last path segment of the first token, with any leading
                // '@' dropped.
                string program = tokens[0].Value.TrimStart('@').Replace('\\', '/').Split('/').Last();
                if (new[] { "java", "java.exe", "javaw", "javaw.exe" }.Contains(program, StringComparer.OrdinalIgnoreCase)) {
                    // If the invocation doesn't parse but no token mentions an agent, the line is
                    // kept unchanged; otherwise the FormatException propagates.
                    try { return CleanJavaInvocation(text, tokens); }
                    catch (FormatException) when (!tokens.Any(t => Classify(t.Value) != BuddyArgumentKind.None || Candidate(t.Value))) { return new BuddyCleanupResult(text, text, 0, true); }
                }
                if (string.Equals(tokens[0].Value.TrimStart('@'), "echo", StringComparison.OrdinalIgnoreCase)) {
                    // Echo text only fails when its output goes to a file or a pipe and mentions
                    // an agent; plain echo text is kept.
                    if (pipedOutput || BatHasRedirection(text)) {
                        if (tokens.Any(t => Candidate(t.Value))) throw new FormatException();
                    }
                    return new BuddyCleanupResult(text, text, 0, true);
                }
            }
            if (tokens.Any(t => Classify(t.Value) != BuddyArgumentKind.None || Candidate(t.Value))) throw new FormatException();
            return new BuddyCleanupResult(text, text, 0, true);
        }

        /// <summary>
        /// Returns the script with Known agent tokens removed line by line, keeping each original
        /// line ending. Any doubtful line makes the whole script fail, and the input is returned
        /// unchanged.
        /// </summary>
        internal static BuddyCleanupResult CleanBat(string bat) {
            if (bat == null || bat.Length > Limit) return new BuddyCleanupResult(bat, bat, 0, false);
            int count = 0; StringBuilder output = new StringBuilder();
            try {
                // Splits the script into physical lines, each keeping its \r\n, \r or \n ending;
                // the empty match at the end is dropped.
                string[] lines = (from Match m in Regex.Matches(bat, @"[^\r\n]*(?:\r\n|\r|\n|$)") where m.Length > 0 select m.Value).ToArray();
                // hasControl is set when any non-comment line has parentheses or carets, or starts
                // with if, for or else; in such scripts any removal fails.
                bool hasControl = lines.Where(line => !BatComment(line)).Any(
                    line => line.IndexOfAny(new[] { '(', ')', '^' }) >= 0 || Regex.IsMatch(line, @"^\s*@?(?i:if|for|else)(?:\s|$)"));
                List<BatLogicalLine> logical; int[] offsets;
                bool[] pipedByte = BatOutputContexts(lines, out logical, out offsets);
                // Continued logical lines are checked whole first, because the per-line pass below
                // only sees fragments of them; any removal in a joined line fails.
                foreach (BatLogicalLine line in logical)
                    if (line.Last > line.First && !BatComment(line.Text) && CleanBatLine(line.Text, pipedByte, line.Offset).RemovedCount != 0) throw new FormatException();
                for (int i = 0; i < lines.Length; i++) {
                    string whole = lines[i]; string text = whole.TrimEnd('\r', '\n'); string ending = whole.Substring(text.Length);
                    if (BatComment(text)) { output.Append(whole); continue; }
                    BuddyCleanupResult line = CleanBatLine(text, pipedByte, offsets[i]);
                    // A removal is only accepted on simple lines with no expansion, escape,
                    // operator or grouping characters.
                    if (line.RemovedCount > 0 && (hasControl || text.IndexOfAny(new[] { '%', '!', '^', '&', '|', '<', '>', '(', ')' }) >= 0)) throw new FormatException();
                    output.Append(line.Text).Append(ending); count += line.RemovedCount;
                }
                return new BuddyCleanupResult(bat, output.ToString(), count, true);
            }
            catch { return new BuddyCleanupResult(bat, bat, 0, false); }
        }
    }
}
