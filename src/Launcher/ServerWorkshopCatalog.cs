/*
 * Keeps one list of workshop IDs per server as a JSON file under the data folder's server-workshop
 * directory, named by a hash of the server's host:port. Parse turns text into unique positive IDs,
 * and Read reloads a stored record and checks it again. Get, Import, Resolve, Revision and Capture
 * each do their reading and writing inside LauncherNativeState.Locked on that file. Stamp builds a
 * token from the endpoint, the server target and the stored record. Import and Resolve refuse a
 * caller's stamp that no longer matches, so a caller needs a fresh stamp from Get first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SYRONEX;
using IO = System.IO;

namespace SYRONEX {
    /// <summary>
    /// Stored record: stamp is a 32-character GUID, source is "connection" or "imported", and ids
    /// keeps Parse's first-seen order.
    /// </summary>
    internal sealed class ServerWorkshopManifest {
        public string endpoint;
        public string stamp;
        public string source;
        public string capturedUtc;
        public string[] ids;
    }

    internal sealed class ServerWorkshopCatalog {
        private readonly Engine engine;
        private readonly ServerProfiles servers;
        public ServerWorkshopCatalog(Engine engine, ServerProfiles servers) { this.engine = engine; this.servers = servers; }
        internal static string Endpoint(ServerLaunchTarget target) { return target.Host + ":" + target.Port; }
        /// <summary>
        /// The file name comes from a hash of the endpoint, not from the endpoint text itself.
        /// </summary>
        private static string FilePath(string data, string endpoint) { return IO.Path.Combine(data, "server-workshop", DlssInstaller.Hash(Encoding.UTF8.GetBytes(endpoint)) + ".json"); }
        /// <summary>
        /// Example: "WorkshopItems=123;456,123" loses its 14-character prefix, is split on ';', ','
        /// or line breaks, and gives ["123","456"]. An empty piece such as "1;;2", a trailing
        /// separator, or "1 2" fails the per-ID pattern and throws.
        /// </summary>
        public static string[] Parse(string text) {
            if (text == null || text.Length > 65536) throw new Exception("清单为空或超过 65536 字符。");
            text = text.Trim();
            if (text.StartsWith("WorkshopItems=", StringComparison.Ordinal)) text = text.Substring(14).Trim();
            if (text.Length == 0 || !Regex.IsMatch(text, "^[0-9\\s;,]+$")) throw new Exception("仅接受 WorkshopItems 一行或正整数工坊 ID 列表。");
            string[] parts = Regex.Split(text, "\\r\\n|[;,\\r\\n]");
            List<string> ids = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            foreach (string part in parts) {
                string raw = part.Trim(); ulong number;
                if (!Regex.IsMatch(raw, "^[1-9][0-9]{0,19}$")) throw new Exception("工坊 ID 格式无效。");
                // Twenty digits can exceed ulong's maximum, so TryParse also rejects values that
                // overflow.
                if (!ulong.TryParse(raw, out number) || number == 0) throw new Exception("工坊 ID 超出范围。");
                // Duplicates are dropped silently, and the limit is checked after each add, so the
                // 2001st unique ID throws.
                if (seen.Add(raw)) ids.Add(raw);
                if (ids.Count > 2000) throw new Exception("清单最多包含 2000 个项目。");
            }
            return ids.ToArray();
        }
        private static ServerWorkshopManifest Read(string file, string endpoint) {
            ServerWorkshopManifest manifest = LauncherNativeState.Read<ServerWorkshopManifest>(file, delegate { return null; });
            if (manifest != null) {
                // Parsing the joined IDs again and requiring the same sequence rejects duplicates
                // and badly formed entries. An invalid record throws instead of returning null, so
                // Import and Capture never overwrite it.
                if (manifest.endpoint != endpoint || manifest.ids == null || manifest.ids.Length == 0 || manifest.ids.Length > 2000 ||
                    manifest.stamp == null || manifest.stamp.Length != 32 || !new[] {"connection","imported"}.Contains(manifest.source) ||
                    string.IsNullOrEmpty(manifest.capturedUtc) || !Parse(string.Join(";", manifest.ids)).SequenceEqual(manifest.ids)) throw new Exception("服务器清单记录无效，未覆盖。");
            }
            return manifest;
        }
        /// <summary>
        /// The token changes when the endpoint, the server's target stamp or the record's stamp
        /// changes; with no record, "none" stands in for the record stamp.
        /// </summary>
        private string Stamp(string id, string endpoint, ServerWorkshopManifest manifest) { return DlssInstaller.Hash(Encoding.UTF8.GetBytes(endpoint + "\n" + servers.TargetStamp(id) + "\n" + (manifest == null ? "none" : manifest.stamp))); }
        public object Get(string id) { ServerLaunchTarget target = servers.PublicTarget(id); string endpoint = Endpoint(target), file = FilePath(engine.Data, endpoint); return LauncherNativeState.Locked(file, () => View(id, endpoint, Read(file, endpoint))); }
        private object View(string id, string endpoint, ServerWorkshopManifest manifest) {
            // Titles are looked up only when a record exists, and up to three distinct titles per
            // workshop ID are joined with " / ".
            Dictionary<string, string> titles = manifest == null ? new Dictionary<string, string>() : SaveProfiles.DisplaySnapshot(engine).Entries.Where(e => !string.IsNullOrEmpty(e.workshopId)).GroupBy(e => e.workshopId).ToDictionary(g => g.Key, g => string.Join(" / ", g.Select(e => e.title).Distinct().Take(3)));
            // installed is true when the item's source directory from InstallWorkflow.Source
            // exists.
            return new { id, endpoint, stamp = Stamp(id, endpoint, manifest), source = manifest == null ? "none" : manifest.source, capturedUtc = manifest == null ? null : manifest.capturedUtc, ids = (manifest == null ? new string[0] : manifest.ids).Select(item => new { item, title = titles.ContainsKey(item) ? titles[item] : "", installed = IO.Directory.Exists(InstallWorkflow.Source(engine, ulong.Parse(item))) }).ToArray(), message = manifest == null ? "尚无完整清单，可导入服主提供的工坊 ID。" : "上次记录的工坊清单；服务器可能已更新，不代表模组加载顺序。" };
        }
        public object Import(string id, string stamp, string text) {
            // The text is parsed before taking the lock, so bad input throws without reading the
            // file.
            string[] ids = Parse(text); ServerLaunchTarget target = servers.PublicTarget(id); string endpoint = Endpoint(target), file = FilePath(engine.Data, endpoint);
            // The stamp is compared inside the lock, so a change made between Get and Import is
            // caught.
            return LauncherNativeState.Locked(file, () => { ServerWorkshopManifest old = Read(file, endpoint); if (stamp != Stamp(id, endpoint, old)) throw new Exception("服务器或清单已变化，请刷新后重试。"); ServerWorkshopManifest next = New(endpoint, ids, "imported"); LauncherNativeState.Write(file, next); return View(id, endpoint, next); });
        }
        public ServerWorkshopManifest Resolve(string id, string stamp) {
            ServerLaunchTarget target = servers.PublicTarget(id); string endpoint = Endpoint(target), file = FilePath(engine.Data, endpoint);
            // Requires an existing record, and returns a new object with a copied ID array.
            return LauncherNativeState.Locked(file, () => { ServerWorkshopManifest manifest = Read(file, endpoint); if (manifest == null || stamp != Stamp(id, endpoint, manifest)) throw new Exception("完整清单不可用或已变化，请刷新后重试。"); return new ServerWorkshopManifest { endpoint = endpoint, stamp = stamp, source = manifest.source, capturedUtc = manifest.capturedUtc, ids = manifest.ids.ToArray() }; });
        }
        /// <summary>
        /// Guid "N" format gives the 32 characters that Read's length check expects, and "o" gives
        /// a round-trip UTC time.
        /// </summary>
        private static ServerWorkshopManifest New(string endpoint, string[] ids, string source) { return new ServerWorkshopManifest { endpoint = endpoint, stamp = Guid.NewGuid().ToString("N"), source = source, capturedUtc = DateTime.UtcNow.ToString("o"), ids = ids }; }
        /// <summary>
        /// Returns the value that Capture compares against expectedRevision.
        /// </summary>
        internal static string Revision(string data, string endpoint) { string file = FilePath(data, endpoint); return LauncherNativeState.Locked(file, () => { ServerWorkshopManifest manifest = Read(file, endpoint); return manifest == null ? "none" : manifest.stamp; }); }
        public static bool Capture(string data, string endpoint, string nonce, string path, string expectedRevision = null) {
            LauncherMaintenance.NoReparse(path); if (!IO.File.Exists(path)) return false; string raw; using (IO.FileStream stream = new IO.FileStream(path, IO.FileMode.Open, IO.FileAccess.Read, IO.FileShare.Read | IO.FileShare.Write | IO.FileShare.Delete)) {
                // Reading at most 65537 bytes shows whether the file is over 65536. Strict UTF-8
                // decoding throws on invalid bytes instead of returning false.
                byte[] bytes = new byte[65537]; int size = 0, count; while (size < bytes.Length && (count = stream.Read(bytes, size, bytes.Length - size)) > 0) size += count; if (size > 65536) return false; raw = new UTF8Encoding(false, true).GetString(bytes, 0, size);
            }
            // Expected layout: header, nonce, endpoint, count N, N ID lines, then "END". That
            // makes N+5 lines, for example 7 lines when N is 2.
            string normalized = raw.Replace("\r\n", "\n").TrimEnd('\n'); string[] lines = normalized.Split('\n'); int count2; if (lines.Length < 6 || lines[0] != "ORANGE_WORKSHOP_1" || lines[1] != nonce || lines[2] != endpoint || !int.TryParse(lines[3], out count2) || count2 < 1 || count2 > 2000 || lines.Length != count2 + 5 || lines[lines.Length - 1] != "END") return false;
            // Duplicates shrink the parsed list below N, so the capture is rejected.
            string[] ids; try { ids = Parse(string.Join(";", lines.Skip(4).Take(count2))); } catch { return false; } if (ids.Length != count2) return false;
            // With no expectedRevision the write only happens when no record exists. Otherwise the
            // current stamp, or "none", must equal expectedRevision.
            string file = FilePath(data, endpoint); return LauncherNativeState.Locked(file, () => { ServerWorkshopManifest old = Read(file, endpoint); if (expectedRevision == null ? old != null : expectedRevision != (old == null ? "none" : old.stamp)) return false; LauncherNativeState.Write(file, New(endpoint, ids, "connection")); return true; });
        }
    }
}
