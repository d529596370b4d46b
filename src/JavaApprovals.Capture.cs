using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SYRONEX
{
    static partial class JavaApprovals
    {
        // 读取授权快照：Buddy 配置目录中的 v2 授权文件、已启用托管模组的 Java 文件与全部读取证据。
        static Snapshot Capture(Engine e, bool preflight)
        {
            // Preflight shares one 16 MiB budget (16 × 1024 × 1024 = 16,777,216 bytes) across
            // every read in this snapshot. Normal captures have no budget and are limited only per
            // file.
            var s = new Snapshot { Preflight = preflight, Budget = preflight ? new LaunchReadBudget(16L * 1024 * 1024) : null };
            s.File = Path.Combine(ConfigDirectory(e, s), "mod_approvals.json");
            LoadStore(s);
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase); Inventory(e, s, folders);
            var sources = Sources(s, folders);
            // Profile entries are trimmed and lose leading backslashes before the ordinal match,
            // so "\Viewpoint" counts as Viewpoint.
            var enabled = new HashSet<string>(SaveProfiles.DefaultMods(Read(s, e.Mods)).Select(x => x.Trim().TrimStart('\\')), StringComparer.Ordinal);
            foreach (var id in Managed)
            {
                List<string> list; if (!enabled.Contains(id) || !sources.TryGetValue(id, out list)) continue;
                // Sorted folder order keeps the jar list, and which duplicate is seen first, the
                // same from run to run.
                foreach (var folder in list.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    foreach (var parent in new[] { "", "common", "42" })
                    {
                        var info = Metadata(s, Path.Combine(folder, parent, "mod.info")); string found, rel;
                        // The key lookup ignores case, but the id value itself must match the
                        // managed id exactly.
                        if (!info.TryGetValue("id", out found) || found != id || !info.TryGetValue("javaJarFile", out rel) || rel == "") continue;
                        // An escaping jar path aborts the whole capture instead of skipping only
                        // this mod.
                        if (Path.IsPathRooted(rel) || rel.Split('/', '\\').Contains("..")) throw new Exception("Java 扩展路径越界。");
                        // The jar is looked for beside this mod.info first, then under common.
                        // Distinct drops the repeat when the parent already is common. Every
                        // candidate passes NoReparse before the existence check.
                        var jar = new[] { Path.Combine(folder, parent), Path.Combine(folder, "common") }.Distinct().Select(x => Path.GetFullPath(Path.Combine(x, rel))).FirstOrDefault(x => { LauncherMaintenance.NoReparse(x); return File.Exists(x); });
                        // A jar reached through several parents or folders is listed once,
                        // compared without case.
                        if (jar == null || s.Jars.Any(x => string.Equals(x.path, jar, StringComparison.OrdinalIgnoreCase))) continue;
                        var sha = HashFile(jar, s); s.Evidence.Add(jar + "=" + sha);
                        // The first stored row for this hash decides. LoadStore already rejects
                        // rows that give one hash two different decisions.
                        var row = s.Entries.FirstOrDefault(x => (string)x["jar_hash"] == sha); string value;
                        s.Jars.Add(new Jar { id = id, name = info.TryGetValue("name", out value) ? value : id, author = info.TryGetValue("author", out value) ? value : "", workshopId = WorkshopId(e, s, folder), path = jar, sha256 = sha, decision = row == null ? (bool?)null : (bool)row["decision"], warning = list.Count > 1 ? "存在多个同名来源，请确认实际加载的文件。" : "" });
                    }
            }
            // Evidence is sorted before hashing, so the stamp depends on what was read and its
            // content, not on read order. Save compares stamps to detect changes.
            s.Stamp = Hash(Encoding.UTF8.GetBytes(string.Join("\n", s.Evidence.OrderBy(x => x, StringComparer.Ordinal))));
            return s;
        }
        static string WorkshopId(Engine e, Snapshot s, string folder)
        {
            var item = Path.GetDirectoryName(Path.GetDirectoryName(folder)); var name = Path.GetFileName(item); ulong id;
            // Only the layout <numeric item>/mods/<folder> can yield a workshop id.
            if (!ulong.TryParse(name, out id) || !string.Equals(Path.GetFileName(Path.GetDirectoryName(folder)), "mods", StringComparison.OrdinalIgnoreCase)) return "";
            if (string.Equals(Path.GetDirectoryName(item), e.Workshop, StringComparison.OrdinalIgnoreCase)) return name;
            // Outside the workshop directory, the item folder must be the install source of one of
            // Items.
            return Items.Any(x => string.Equals(Path.GetFullPath(InstallWorkflow.Source(e, x, s.Budget)), item, StringComparison.OrdinalIgnoreCase)) ? name : "";
        }
        // 供 Java 组件中心复用的模组目录遍历与 mod.info 读取；证据格式为“完整路径=值”。
        internal static string[] ModFolders(Engine e, List<string> evidence)
        {
            // No budget here, so only the per-file size limits apply.
            var s = new Snapshot(); var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Inventory(e, s, folders); evidence.AddRange(s.Evidence);
            return folders.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        internal static Dictionary<string, string> ModMetadata(string file, List<string> evidence)
        {
            var s = new Snapshot(); var result = Metadata(s, file); evidence.AddRange(s.Evidence); return result;
        }
        internal static IEnumerable<string> ManagedIds { get { return Managed; } }
    }
}
