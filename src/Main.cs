/*
 * Works out, for each launcher component, whether its installed Steam Workshop sources have
 * changed since they were last applied and whether newer Workshop content exists. A component key
 * maps to Workshop item ids. Each item's installed manifest comes from the workshop .acf file, and
 * its code files are hashed into one fingerprint. Record stores that fingerprint as a JSON
 * receipt. DecorateFresh compares a fresh fingerprint against the receipt to annotate a component
 * card. CheckUpdates asks the Steam Web API for each item's current content id and compares it
 * with the local manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;

namespace SYRONEX
{
    internal static class ComponentEvidence
    {
        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 4194304 }; }
        /// <summary>
        /// An empty remote value yields "unknown" even when there is no local value. For example,
        /// local "" with remote "7" gives "missing", and "7" with "7" gives "latest".
        /// </summary>
        public static string Compare(string local, string remote)
        {
            if (string.IsNullOrEmpty(remote)) return "unknown";
            if (string.IsNullOrEmpty(local)) return "missing";
            return local == remote ? "latest" : "available";
        }
        /// <summary>
        /// Any key not listed here is resolved through ViewpointAddons.Get, as a single item.
        /// </summary>
        public static ulong[] Items(string key)
        {
            if (key == "buddy") return new ulong[] { 3619862853UL };
            if (key == "viewpoint") return new ulong[] { 3809306528UL };
            if (key == "base") return InstallWorkflow.Requested(false);
            if (key == "models") return new ulong[] { 3810302175UL };
            if (key == "shoot") return new ulong[] { 3813032735UL };
            if (key == "chinese") return new ulong[] { 3810637496UL };
            return new ulong[] { ViewpointAddons.Get(key).Item };
        }
        public static string Manifest(Engine e, ulong item)
        {
            // The .acf file is looked for two directory levels above e.Workshop.
            string acf = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(e.Workshop)), "appworkshop_108600.acf");
            try { LauncherMaintenance.NoReparse(acf); if (!File.Exists(acf) || new FileInfo(acf).Length > 4194304) return "";
                // The search is narrowed to the WorkshopItemsInstalled block, so a manifest under
                // WorkshopItemDetails is not picked up; if that block is not found, the whole file
                // is searched.
                string t = File.ReadAllText(acf); var installed = System.Text.RegularExpressions.Regex.Match(t, "\\\"WorkshopItemsInstalled\\\"\\s*\\{(?<body>.*?)\\}\\s*\\\"WorkshopItemDetails", System.Text.RegularExpressions.RegexOptions.Singleline);
                string section = installed.Success ? installed.Groups["body"].Value : t;
            // Matches the quoted item id, then its brace block up to the first closing brace, and
            // takes the digits of its "manifest" value. A missing file, a file over 4194304 bytes,
            // no match or any exception all give "".
            var m = System.Text.RegularExpressions.Regex.Match(section, "\\\"" + item + "\\\"\\s*\\{[^}]*\\\"manifest\\\"\\s*\\\"(\\d+)\\\"");
                return m.Success ? m.Groups[1].Value : "";
            }
            catch { return ""; }
        }
        /// <summary>
        /// Recursively yields mod.info, .jar, .dll and .lua files, so mod.info files in nested
        /// folders are included too.
        /// </summary>
        private static IEnumerable<string> SafeFiles(string root)
        {
            LauncherMaintenance.NoReparse(root); if(!Directory.Exists(root))yield break;string[] files=Directory.GetFiles(root);
            foreach(string f in files){string ext=Path.GetExtension(f);if(Path.GetFileName(f)=="mod.info"||ext==".jar"||ext==".dll"||ext==".lua"){LauncherMaintenance.NoReparse(f);yield return f;}}
            string[] dirs=Directory.GetDirectories(root);foreach(string d in dirs){LauncherMaintenance.NoReparse(d);foreach(string f in SafeFiles(d))yield return f;}
        }
        private static IEnumerable<string> CodeFiles(string source)
        {
            string mods=Path.Combine(source,"mods");LauncherMaintenance.NoReparse(mods);if(!Directory.Exists(mods))yield break;
            foreach(string package in Directory.GetDirectories(mods)){
                LauncherMaintenance.NoReparse(package);
                // Scans the package folder itself plus subfolders named "common" or a version like
                // "41", "42" or "42.0.1"; "43" or "41a" are skipped.
                foreach(string at in new[]{package}.Concat(Directory.GetDirectories(package).Where(p=>Path.GetFileName(p)=="common"||Regex.IsMatch(Path.GetFileName(p),@"^4[12](?:\.\d+)*$")))){
                    LauncherMaintenance.NoReparse(at);
                    var info=Path.Combine(at,"mod.info");if(File.Exists(info)){LauncherMaintenance.NoReparse(info);yield return info;}
                    foreach(string branch in new[]{"media/lua","media/java","libs"}){
                        var source2=Path.Combine(at,branch);
                        foreach(string file in SafeFiles(source2))yield return file;
                    }
                }
            }
        }
        public static string Fingerprint(Engine e, string key)
        {
            // If any item's source folder is missing, the fingerprint is "", which DecorateFresh
            // reports as "missing".
            var names = new List<string>(); foreach (ulong item in Items(key)) { string source = InstallWorkflow.Source(e, item); if (!Directory.Exists(source)) return ""; names.AddRange(CodeFiles(source)); }
            if (names.Count > 10000) throw new Exception("扩展代码文件数量超过限制。");
            // Sorting the paths makes the hash independent of enumeration order. Each entry is
            // "path=fileHash", and the entries are joined by "|". The items' manifests are
            // appended as well, so a manifest change alters the fingerprint even when the files
            // are unchanged.
            return DlssInstaller.Hash(Encoding.UTF8.GetBytes(string.Join("|", names.OrderBy(x => x).Select(p => p + "=" + DlssInstaller.HashFile(p))) +
                string.Join("|", Items(key).Select(i => Manifest(e, i)))));
        }
        private static string Receipt(Engine e, string key) { Items(key); return Path.Combine(e.Data, "component-receipts", key + ".json"); }
        /// <summary>
        /// The receipt is written to a uniquely named temp file and then swapped in with
        /// File.Replace or File.Move. The finally block removes the temp file if the swap did not
        /// happen.
        /// </summary>
        public static void Record(Engine e, string key) { string marker = Fingerprint(e, key), path = Receipt(e, key); LauncherMaintenance.NoReparse(path); Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp = path + ".new-" + Guid.NewGuid().ToString("N"); try { File.WriteAllText(temp, Json().Serialize(new { hash = marker, appliedUtc = DateTime.UtcNow.ToString("o") }), new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); } }
        /// <summary>
        /// The serialized card is part of the DisplayCache key, so a change in any card field gets
        /// its own entry. The result is always a new dictionary, built by deserializing the JSON
        /// text.
        /// </summary>
        public static Dictionary<string, object> Decorate(Engine e, string key, object card) { string card_json=Json().Serialize(card);string text=DisplayCache.Read(e,"component:"+key+":"+card_json,()=>Json().Serialize(DecorateFresh(e,key,card)));return Json().Deserialize<Dictionary<string,object>>(text); }
        private static Dictionary<string, object> DecorateFresh(Engine e, string key, object card)
        {
            // Round-tripping through JSON gives a mutable copy, so the caller's card object is
            // never changed.
            var d = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(card));
            try {
                // A receipt over 8192 bytes, or one missing "hash" or "appliedUtc", throws and
                // ends up in the catch as "unknown".
                string now = Fingerprint(e, key),receipt=Receipt(e,key);LauncherMaintenance.NoReparse(receipt);string saved = "", at = ""; if(File.Exists(receipt)){if(new FileInfo(receipt).Length>8192)throw new Exception();var r=Json().Deserialize<Dictionary<string,string>>(File.ReadAllText(receipt));saved=r["hash"];at=r["appliedUtc"];}
                // Buddy and viewpoint without their own receipt fall back to the "base" receipt.
                // Only its time and a warning are shown, and saved stays "", so the state remains
                // "unrecorded".
                if((key=="buddy"||key=="viewpoint")&&saved==""){string legacyPath=Receipt(e,"base");LauncherMaintenance.NoReparse(legacyPath);if(File.Exists(legacyPath)&&new FileInfo(legacyPath).Length<=8192){var legacy=Json().Deserialize<Dictionary<string,string>>(File.ReadAllText(legacyPath));if(legacy.TryGetValue("appliedUtc",out string legacyAt)){d["legacyAppliedUtc"]=legacyAt;d["legacyEvidenceWarning"]="此前为合并组件记录；独立组件尚未重新核对。";}}}
                // The card must carry a boolean "enabled", or the cast throws into the catch. The
                // state order is: no fingerprint gives "missing", no receipt gives "unrecorded",
                // otherwise "same" or "changed".
                bool configured = (bool)d["enabled"]; d["sourceFingerprint"] = now; d["sourceState"] = now == "" ? "missing" : saved == "" ? "unrecorded" : now == saved ? "same" : "changed"; d["appliedUtc"] = at;
                d["runtimeState"] = configured ? "下次启动启用" : "当前本地清单未启用";
                d["manifests"] = Items(key).Select(i => new { id = i.ToString(), manifest = Manifest(e, i) }).ToArray();
                if (key == "base" || key == "buddy")
                {
                    bool runtimeDrift = false;
                    foreach (string name in new[] { "ZombieBuddy.jar", "zbNative.dll" })
                    {
                        string source = Path.Combine(e.BuddyLib, name), target = Path.Combine(e.Game, name);
                        // The runtime has drifted when a library file exists in BuddyLib but its
                        // copy in the game folder is absent or has a different hash. A file
                        // missing from BuddyLib is ignored.
                        if (File.Exists(source) && (!File.Exists(target) || DlssInstaller.HashFile(source) != DlssInstaller.HashFile(target))) runtimeDrift = true;
                    }
                    // Reapply is only flagged for enabled components, and a missing receipt alone
                    // never triggers it.
                    d["needsReapply"] = configured && (runtimeDrift || (saved != "" && now != saved));
                }
                else d["needsReapply"] = configured && saved != "" && now != saved;
            } catch (Exception ex) { d["sourceState"] = "unknown"; d["evidenceWarning"] = "无法完整核对来源：" + ex.Message; }

            // This check sits outside the try, so for "shoot" it can force needsReapply to true
            // even after the evidence check failed.
            if(key=="shoot"){bool retired=new PresentationBridge().RetirementNeeded(e);d["bridgeRetirementNeeded"]=retired;if(retired){d["needsReapply"]=true;d["bridgeRetirementMessage"]="检测到已退役的启动器瞄准桥接；明确重新应用枪械组件时清理，保留作者控制与校准。";}}return d;
        }
        public static object CheckUpdates(Engine e, CancellationToken token)
        {
            // Distinct removes ids shared between the base set and the fixed or addon lists, so
            // each item is queried once.
            var ids = Items("base").Concat(new ulong[] { 3810302175UL, 3813032735UL, 3810637496UL }).Concat(ViewpointAddons.All.Select(a => a.Item)).Distinct().ToArray();
            var rows = new List<object>(); var remote = new Dictionary<ulong, string>(); string queryWarning = "";
            // The form body lists every id as publishedfileids[n] together with itemcount. The
            // token aborts the request while it is in flight. The body is read in 4096-character
            // chunks and rejected once it passes 4194304 characters.
            try { var req=(HttpWebRequest)WebRequest.Create(RemoteAddress.Map("https://api.steampowered.com/ISteamRemoteStorage/GetPublishedFileDetails/v1/"));req.Method="POST";req.ContentType="application/x-www-form-urlencoded";req.Timeout=15000;req.ReadWriteTimeout=15000;byte[] body=Encoding.ASCII.GetBytes("itemcount="+ids.Length+string.Concat(ids.Select((id,n)=>"&publishedfileids%5B"+n+"%5D="+id)));using(token.Register(()=>req.Abort())){token.ThrowIfCancellationRequested();using(var s=req.GetRequestStream())s.Write(body,0,body.Length);using(var response=req.GetResponse())using(var reader=new StreamReader(response.GetResponseStream())){char[] buffer=new char[4096];var text=new StringBuilder();int n;while((n=reader.Read(buffer,0,buffer.Length))>0){text.Append(buffer,0,n);if(text.Length>4194304)throw new Exception("工坊响应过大。");}var obj = Json().Deserialize<Dictionary<string, object>>(text.ToString());var inner = (Dictionary<string, object>)obj["response"];
                // A remote content id is kept only if the entry was requested, reports result 1
                // and the expected app id, and has an hcontent_file that is a positive integer
                // without leading zeros.
                foreach (var entry in (System.Collections.IEnumerable)inner["publishedfiledetails"]) { var d = (Dictionary<string, object>)entry; if (ulong.TryParse(Convert.ToString(d["publishedfileid"]), out ulong id) && ids.Contains(id) && Convert.ToString(d["result"]) == "1" && Convert.ToString(d["consumer_app_id"]) == "108600" && d.TryGetValue("hcontent_file",out object h) && Regex.IsMatch(Convert.ToString(h),"^[1-9][0-9]*$")) remote[id] = Convert.ToString(h); }}}}
            catch (Exception ex) { if(token.IsCancellationRequested)throw new OperationCanceledException(); queryWarning="工坊版本查询失败，不能判定最新："+ex.Message; }
            // Each requested id always gets a row. When no remote value exists, detail carries the
            // query failure if there was one, or else a generic "metadata unavailable" message.
            foreach (ulong id in ids) { remote.TryGetValue(id, out var latest); string local = Manifest(e, id); rows.Add(new { id = id.ToString(), local, latest = latest ?? "", status = Compare(local, latest), detail = remote.ContainsKey(id) ? "" : queryWarning == "" ? "条目元数据暂不可用。" : queryWarning }); }
            return new { at = DateTime.UtcNow.ToString("o"), items = rows.ToArray(), message = "更新检查完成，结果已显示在组件卡片。" };
        }
    }
}
