/*
 * Checks and parses signed release manifests for the launcher, and maps their file entries to
 * install paths. Verify checks the manifest and signature sizes and the RSA SHA-256 signature over
 * the exact raw bytes. Only then does it parse the bytes with the strict JSON reader and run
 * Validate, which checks metadata, version ordering, file count, lengths, hashes and download
 * URLs. Finally it attaches the raw bytes, the signature and a key fingerprint to the manifest.
 * Target turns a listed relative path into an absolute path under an install root, and Hash and
 * HashFile give uppercase hex SHA-256 digests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SYRONEX
{
    public static class CoreReleaseProtocol
    {
        /// <summary>
        /// Limits enforced during parsing and validation: at most 32 file entries, each file at
        /// most 64 MiB and all files together at most 128 MiB.
        /// </summary>
        public const int MaxManifestBytes = 1024 * 1024, MaxFiles = 32;
        public const long MaxFileBytes = 64L * 1024 * 1024, MaxTotalBytes = 128L * 1024 * 1024;
        public const string UpdaterVersion = "1.0.0";
        public const string ReleaseBase = "https://github.com/MelveRio/orange-zomboid-launcher/releases/download/";
        /// <summary>
        /// No byte-order mark is emitted, and invalid bytes throw instead of being replaced, so
        /// malformed UTF-8 fails decoding rather than reaching the parser.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Manifest paths must appear here exactly (ordinal, case-sensitive, forward slashes),
        /// which limits updates to this fixed set of files.
        /// </summary>
        public static readonly System.Collections.ObjectModel.ReadOnlyCollection<string> OwnedPaths = Array.AsReadOnly(new[]{
            "橙子启动器.exe","橙子更新助手.exe","卸载橙子启动器.exe","VERSION","CHANGELOG.md","使用说明.txt","release-public-key.xml",
            "Web/index.html","Web/app.js","Web/app.css","Web/home.png","Web/orange-app.ico","Web/WebView2-LICENSE.txt",
            "Web/Microsoft.Web.WebView2.Core.dll","Web/Microsoft.Web.WebView2.WinForms.dll","Web/WebView2Loader.dll",
            "Assets/OrangeShootPresentation.jar","Assets/OrangeLaunchBridge.lua","Assets/OrangeStartup.jar"});

        /// <summary>
        /// The regex requires exactly three dot-separated decimal parts with no leading zeros or
        /// surrounding text, so "1.02.0" fails; the loop then caps each part at 65534, so
        /// "1.70000.0" also fails.
        /// </summary>
        internal static Version ParseVersion(string value)
        {
            if (value == null || !Regex.IsMatch(value, @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\z")) throw new InvalidDataException("Invalid release version.");
            var parts = value.Split('.'); var numbers = new int[3];
            for (var i = 0; i < 3; i++) if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]) || numbers[i] > 65534) throw new InvalidDataException("Release version component out of range.");
            return new Version(numbers[0], numbers[1], numbers[2]);
        }
        /// <summary>
        /// The comparison is strict, so an equal version is not newer.
        /// </summary>
        public static bool IsNewer(string candidate, string currentVersion) { return ParseVersion(candidate) > ParseVersion(currentVersion); }
        public static CoreManifest Verify(byte[] raw, byte[] signature, string publicKeyXml, string currentVersion)
        {
            if (raw == null || raw.Length == 0 || raw.Length > MaxManifestBytes) throw new InvalidDataException("Manifest size is invalid.");
            if (signature == null || signature.Length == 0 || signature.Length > 1024) throw new InvalidDataException("Signature size is invalid.");
            // The copies mean later changes to the caller's arrays cannot alter the bytes that
            // were verified, parsed and attached.
            raw = (byte[])raw.Clone(); signature = (byte[])signature.Clone();
            string fingerprint;
            using (var candidateKey = new RSACryptoServiceProvider())
            {
                // The imported public key is not saved to a key container.
                candidateKey.PersistKeyInCsp = false;
                candidateKey.FromXmlString(publicKeyXml);
                // Keys smaller than 2048 bits are rejected before the signature is trusted.
                if (candidateKey.KeySize < 2048 || !candidateKey.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Release signature is invalid.");
                // The fingerprint is the SHA-256 of the key's public-only XML, which identifies
                // which key validated this manifest.
                fingerprint = Hash(Utf8.GetBytes(candidateKey.ToXmlString(false)));
            }
            // Parsing happens only after the signature check, so unsigned bytes never reach the
            // JSON reader.
            var manifest = ParseManifest(raw); Validate(manifest, currentVersion); manifest.AttachProof(raw, signature, fingerprint); return manifest;
        }
        /// <summary>
        /// Reads a stored document with the same size limit; unlike manifest parsing, its reader
        /// accepts null literals, and the object must have exactly the given fields.
        /// </summary>
        internal static Dictionary<string,object> ReadStoredObject(byte[] raw,params string[] fields)
        {
            if (raw == null || raw.Length == 0 || raw.Length > MaxManifestBytes) throw new InvalidDataException("Stored document size is invalid.");
            return Object(new StrictJson(Utf8.GetString(raw), true).Read(), fields);
        }
        public static CoreManifest ParseManifest(byte[] raw)
        {
            if (raw == null || raw.Length == 0 || raw.Length > MaxManifestBytes) throw new InvalidDataException("Manifest size is invalid.");
            // The top level must be an object with exactly these six keys; null is not accepted
            // anywhere in a manifest.
            var o = Object(new StrictJson(Utf8.GetString(raw)).Read(), "schema","version","platform","minimumUpdaterVersion","notes","files");
            return new CoreManifest{schema=Int(o["schema"]),version=String(o["version"]),platform=String(o["platform"]),minimumUpdaterVersion=String(o["minimumUpdaterVersion"]),notes=String(o["notes"]),files=Files(o["files"])};
        }
        public static byte[] SerializeManifest(CoreManifest manifest)
        {
            // Validate runs with "0.0.0" as the current version, so any well-formed version passes
            // the replay check. The size limit is checked again on the serialized output.
            Validate(manifest, "0.0.0"); var bytes = Utf8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
            if (bytes.Length > MaxManifestBytes) throw new InvalidDataException("Manifest is too large.");
            return bytes;
        }
        public static void Validate(CoreManifest manifest, string currentVersion)
        {
            // Notes may be empty but not null.
            if (manifest == null || manifest.schema != 1 || manifest.platform != "win-x64" || manifest.notes == null) throw new InvalidDataException("Invalid manifest metadata.");
            // An equal version is accepted and only an older one is rejected: with current 1.2.0,
            // 1.1.9 fails and 1.2.0 passes.
            if (ParseVersion(manifest.version) < ParseVersion(currentVersion)) throw new InvalidDataException("Older release replay rejected.");
            // The release's minimum updater version must not exceed this updater's own version,
            // 1.0.0.
            if (ParseVersion(manifest.minimumUpdaterVersion) > ParseVersion(UpdaterVersion)) throw new InvalidDataException("This release requires a newer updater.");
            if (manifest.files == null || manifest.files.Count == 0 || manifest.files.Count > MaxFiles) throw new InvalidDataException("Invalid file count.");
            // Duplicates are detected case-insensitively, and the running total accumulates only
            // lengths that already passed the per-file checks, because of short-circuit
            // evaluation.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (var file in manifest.files)
            {
                if (file == null) throw new InvalidDataException("Missing file metadata.");
                Owned(file.path);
                if (!seen.Add(file.path)) throw new InvalidDataException("Duplicate release path.");
                // Example: two 64 MiB files total exactly 128 MiB and pass, but any further byte
                // pushes the total over the limit.
                if (file.length <= 0 || file.length > MaxFileBytes || (total += file.length) > MaxTotalBytes) throw new InvalidDataException("Invalid release file length.");
                // Either hex case is accepted here, whereas Hash returns uppercase.
                if (file.sha256 == null || !Regex.IsMatch(file.sha256, @"\A[0-9A-Fa-f]{64}\z")) throw new InvalidDataException("Invalid SHA256.");
                // Each URL is tied to this manifest's own version, so it cannot point into another
                // release's folder.
                ValidateUrl(file.url, manifest.version);
            }
        }
        internal static void ValidateUrl(string value, string version)
        {
            // For version 1.2.3, the prefix is ReleaseBase followed by "v1.2.3/", and everything
            // after it is taken as the asset name.
            var prefix = ReleaseBase + "v" + version + "/"; if (value == null || !value.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("Untrusted release URL.");
            var name = value.Substring(prefix.Length); Uri uri;
            // The full URL must also parse as an absolute HTTPS URI on the default port, with no
            // user info, query or fragment, and the asset name must be non-empty.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "github.com" || !uri.IsDefaultPort || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" || name.Length == 0) throw new InvalidDataException("Invalid release asset URL.");
            // The decoded name must be one plain file name, and re-escaping it must reproduce the
            // original text exactly, so only one spelling is accepted. For example, "a%2Fb"
            // decodes to a slash and "%41" re-escapes to "A"; both fail.
            var decoded = Uri.UnescapeDataString(name); if (decoded == "." || decoded == ".." || decoded.IndexOfAny(new[]{'/','\\',':','?','#','%','\0'}) >= 0 || decoded.Trim()!=decoded || decoded.EndsWith(".", StringComparison.Ordinal) || decoded.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Uri.EscapeDataString(decoded)!=name) throw new InvalidDataException("Unsafe release asset name.");
        }
        /// <summary>
        /// Only exact, case-sensitive matches against OwnedPaths pass.
        /// </summary>
        static void Owned(string path) { if (path == null || !OwnedPaths.Contains(path)) throw new InvalidDataException("Path is not launcher-owned."); }
        public static string Target(string root, string relative)
        {
            // The relative path is checked against the allowed list first; the root must be
            // non-blank and rooted.
            Owned(relative); if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root)) throw new InvalidDataException("Installation root must be absolute.");
            var rootFull = Path.GetFullPath(root);
            // Comparing path roots rejects drive-relative roots such as "C:foo" (root "C:" versus
            // "C:\") and rooted-but-driveless ones such as "\foo". Device prefixes are rejected
            // outright.
            if (!string.Equals(Path.GetPathRoot(root), Path.GetPathRoot(rootFull), StringComparison.OrdinalIgnoreCase) || root.StartsWith(@"\\?\", StringComparison.Ordinal) || root.StartsWith(@"\\.\", StringComparison.Ordinal)) throw new InvalidDataException("Installation root must be fully qualified and not a device path.");
            var full = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling folder such as "C:\AppOther" from passing as
            // inside "C:\App".
            if (!full.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path escapes installation root.");
            // Walks from the target up through every ancestor to the drive root and rejects any
            // existing component that is a reparse point. Components that do not exist yet are
            // skipped, and the loop ends when GetDirectoryName returns null at the root.
            for (var probe = full; probe != null; probe = Path.GetDirectoryName(probe))
                try { if ((File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse points are not permitted in release targets."); }
                catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
            return full;
        }
        /// <summary>
        /// Returns 64 uppercase hex characters with no separators.
        /// </summary>
        public static string Hash(byte[] data) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data)); }
        public static string HashFile(string path)
        {
            // The file is hashed as a stream rather than loaded into memory first.
            using (var file = File.OpenRead(path)) using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(file));
        }
        static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }
        static Dictionary<string,object> Object(object value,params string[] names)
        {
            // Requiring an equal count and every listed key means the object has exactly these
            // fields, neither more nor fewer.
            var o = value as Dictionary<string,object>; if (o == null || o.Count != names.Length) throw new InvalidDataException("Unexpected JSON fields.");
            foreach(var name in names) if(!o.ContainsKey(name)) throw new InvalidDataException("Missing JSON field: "+name);
            return o;
        }
        static string String(object value) { var s = value as string; if (s == null) throw new InvalidDataException("Expected JSON string."); return s; }
        /// <summary>
        /// The reader produces numbers only as long, so any other JSON type fails here.
        /// </summary>
        static long Long(object value) { if(!(value is long)) throw new InvalidDataException("Expected JSON integer."); return (long)value; }
        static int Int(object value) { var number=Long(value); if(number<int.MinValue||number>int.MaxValue)throw new InvalidDataException("Integer out of range."); return (int)number; }
        internal static List<CoreFile> Files(object value)
        {
            var list = value as List<object>; if (list == null || list.Count>MaxFiles) throw new InvalidDataException("Expected bounded file list.");
            // Each entry must be an object with exactly path, sha256, url and length; the reader
            // has already capped the array length as well.
            var files=new List<CoreFile>(); foreach(var item in list){var o=Object(item,"path","sha256","url","length"); files.Add(new CoreFile{path=String(o["path"]),sha256=String(o["sha256"]),url=String(o["url"]),length=Long(o["length"])});}
            return files;
        }

        // Small strict reader to reject duplicates, trailing data, and non-JSON tokens.
        sealed class StrictJson
        {
            /// <summary>
            /// at is the read cursor into text; allowNull enables the null literal, which only
            /// ReadStoredObject uses.
            /// </summary>
            readonly string text; readonly bool allowNull; int at;
            internal StrictJson(string text,bool allowNull=false){this.text=text;this.allowNull=allowNull;}
            /// <summary>
            /// After the top-level value, only whitespace may remain; any trailing data is
            /// rejected.
            /// </summary>
            internal object Read(){ var value=Value(0); Space(); if(at!=text.Length) Bad(); return value; }
            void Bad(){throw new InvalidDataException("Invalid or ambiguous release JSON.");}
            void Space(){while(at<text.Length && (text[at]==' '||text[at]=='\t'||text[at]=='\r'||text[at]=='\n'))at++;}
            bool Take(char c){Space(); if(at<text.Length&&text[at]==c){at++;return true;}return false;}
            void Need(char c){if(!Take(c))Bad();}
            object Value(int depth)
            {
                // Nesting is limited: a value at depth 9 fails.
                if(depth>8)Bad(); Space(); if(at>=text.Length)Bad();
                // Only null is recognized as a literal; true and false fall through to the number
                // branch and are rejected.
                if(allowNull && at+4<=text.Length && text.Substring(at,4)=="null"){at+=4;return null;}
                if(text[at]=='"')return Text();
                // Duplicate keys are detected case-insensitively, so "path" and "Path" together
                // fail, but stored keys stay ordinal, so lookups need the exact case.
                if(Take('{')){var o=new Dictionary<string,object>(StringComparer.Ordinal); var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); if(Take('}'))return o; while(true){Space(); if(at>=text.Length||text[at]!='"')Bad(); var name=Text(); if(!names.Add(name))Bad(); Need(':'); o.Add(name,Value(depth+1)); if(Take('}'))return o; Need(',');}}
                // Every array, at any depth, is capped at MaxFiles elements.
                if(Take('[')){var array=new List<object>(); if(Take(']'))return array; while(true){array.Add(Value(depth+1)); if(array.Count>MaxFiles)Bad(); if(Take(']'))return array; Need(',');}}
                // Only integers are accepted: a leading "0" is consumed alone, so in "01", "1.5"
                // or "1e3" the leftover characters cause a failure. "-0" reads as 0.
                var start=at; if(text[at]=='-')at++; if(at>=text.Length||text[at]<'0'||text[at]>'9')Bad(); if(text[at]=='0')at++; else while(at<text.Length&&text[at]>='0'&&text[at]<='9')at++;
                // Values outside the long range fail TryParse and are rejected.
                long number; if(!long.TryParse(text.Substring(start,at-start),NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out number))Bad(); return number;
            }
            string Text()
            {
                Need('"'); var builder=new StringBuilder(); bool closed=false;
                while(at<text.Length)
                {
                    // Raw control characters below 0x20 inside strings are rejected.
                    var c=text[at++]; if(c=='"'){closed=true;break;} if(c<0x20)Bad();
                    if(c=='\\'){if(at>=text.Length)Bad(); c=text[at++]; switch(c){case'"':case'/':case'\\':break;case'b':c='\b';break;case'f':c='\f';break;case'n':c='\n';break;case'r':c='\r';break;case't':c='\t';break;case'u':
                        int value;if(at+4>text.Length||!int.TryParse(text.Substring(at,4),NumberStyles.AllowHexSpecifier,CultureInfo.InvariantCulture,out value)){Bad();return null;}c=(char)value;at+=4;break;default:Bad();break;}}
                    builder.Append(c);
                }
                if(!closed)Bad();
                var value2=builder.ToString();
                try{Utf8.GetByteCount(value2);}catch(EncoderFallbackException){Bad();}
                return value2;
            }
        }
    }
}
