/*
 * Builds a catalog of known settings and reads and writes Java-style properties files in place.
 * SettingsCatalog maps each property key to its display name, group, description and value kind,
 * and falls back to prefix rules for keys it doesn't list. PropertyDocument parses one file's
 * text, keeping decoded values and the character span of each entry, so edits replace only those
 * spans. ViewpointSettings loads the three files, exposes their values under "file|key" names, and
 * refuses to save if the files changed on disk since loading. Before writing, it backs up the
 * originals, writes through temp files, and rolls back its own writes if a later step fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace SYRONEX
{
    /// <summary>
    /// Items is built once, when the type is first used, and later lookups read that same
    /// dictionary.
    /// </summary>
    internal static class SettingsCatalog
    {
        public static readonly Dictionary<string, SettingInfo> Items = Create();

        private static Dictionary<string, SettingInfo> Create()
        {
            var d = new Dictionary<string, SettingInfo>();
            // Each call stores a SettingInfo through the indexer, so registering a key a second
            // time replaces the earlier entry; the fifth SettingInfo argument is always null here.
            Action<string, string, string, string, string> a = (key, name, group, desc, kind) => { d[key] = new SettingInfo(name, group, desc, kind, null); };
            a("view.verticalFov", "第一人称垂直视野角", "视角", "值越大视野越宽，透视拉伸更明显；这里是垂直角度，不是水平角度。适合逐步调整。", "number");
            a("view.thirdPersonVerticalFov", "第三人称垂直视野角", "视角", "影响肩后视角的视野宽度；不是相机距离。", "number");
            a("camera.headMovement", "头部晃动强度", "视角", "控制头部移动的视觉幅度；减小通常更适合容易晕 3D 的玩家。", "number");
            a("mouse.sensitivity", "鼠标灵敏度", "操作", "调整转动视角的响应幅度；不是 Windows 鼠标速度。", "number");
            a("mouse.invertY", "反转鼠标纵向", "操作", "true 反转上下看，false 使用常规方向。", "bool");
            a("mouse.readBeforeDrawing", "绘制前读取鼠标", "操作", "调整输入读取时机，影响视角操作延迟。", "bool");
            // Each triple gives the id, display name and description, producing keys such as
            // "keys.firstPerson" of kind "key" with a shared note appended to every description.
            foreach (var e in new[]{new[]{"firstPerson","开启／关闭第一人称","切换 Viewpoint 视角。默认 O。"},new[]{"thirdPerson","第一／第三人称切换","视角开启后，在眼睛视角和肩后视角间切换。默认 SHIFT+O。"},new[]{"settings","打开／关闭设置窗","打开 Viewpoint 自己的设置和光影界面。默认 DELETE。"},new[]{"screenshot","Viewpoint 截图","使用模组截图功能。默认 F9。"},new[]{"freeCamera","自由镜头","进入自由相机。默认 INSERT+O；联机请遵守服务器规则。"},new[]{"physicalCamera","物理自由镜头","模组的 Physical Free Cam 模式。默认 SHIFT+INSERT+O。"},new[]{"cameraForward","自由镜头前进","自由镜头飞行时向前。默认 W。"},new[]{"cameraBack","自由镜头后退","自由镜头飞行时向后。默认 S。"},new[]{"cameraLeft","自由镜头向左","默认 A。"},new[]{"cameraRight","自由镜头向右","默认 D。"},new[]{"cameraUp","自由镜头上升","默认 SPACE 或 E；逗号分隔备选按键。"},new[]{"cameraDown","自由镜头下降","默认 LSHIFT 或 Q。"},new[]{"cameraFast","自由镜头加速","按住此键加速飞行。LMENU 表示左 Alt。"},new[]{"cameraHome","自由镜头归位","NEXT 是 Page Down 的内部键名；使用前确认模组内绑定说明。"},new[]{"lootTake","拾取当前目标","模组准星拾取菜单的操作键，默认 F。"},new[]{"lootTakeAll","拾取全部","模组拾取菜单的全部拾取键，默认 R。"},new[]{"lootWindow","打开拾取窗口","模组拾取窗口操作，默认 TAB。"}})
                a("keys." + e[0], e[1], "快捷键", e[2] + " 空值解绑；+ 表示组合键。不要与其他操作设置相同组合。", "key");
            // The array holds pairs: an even index is the key suffix and the next index is its
            // display name, so i=0 yields "corpses.models". The loop reads i+1, so the array
            // length must stay even.
            string[] items = {"models","尸体立体模型","shadows","尸体阴影","inView","尸体视野筛选","tint","尸体色调处理"};
            for (int i=0;i<items.Length;i+=2) a("corpses." + items[i], items[i+1], "尸体显示", "控制对应的尸体显示效果，影响尸体密集场景的视觉质量和渲染开销。", "bool");
            a("corpses.limit", "尸体数量限制", "尸体显示", "限制尸体显示相关预算；降低可能减少尸体密集场景的工作量，也可能减少显示内容。", "integer");
            a("corpses.posesPerFrame", "每帧尸体姿态预算", "尸体显示", "每帧更新的尸体姿态数量；越高单帧工作越多，越低更新可能更滞后。", "integer");
            a("far.workers", "远景工作线程", "远景与性能", "控制远景构建使用的后台线程数量。", "integer");
            a("far.budgetMs", "远景每帧时间预算", "远景与性能", "远景处理的毫秒预算；调高可能加快更新，但增加单帧时间。", "number");
            a("floors.texelsPerTile", "地面每格纹理精度", "纹理", "数值越大地面细节通常越丰富，同时增加纹理和显存开销。", "integer");
            a("floors.detailChunks", "高精度地面区块范围", "纹理", "更多高精度区块会增加内存与渲染开销。", "integer");
            // The nested loops register every effect for each of the three packs, for example
            // "pack.vivid.bloom"; 13 effects times 3 packs gives 39 bool entries.
            foreach (var p in new[] { "default", "normal", "vivid" })
            foreach (var e in new[]{new[]{"bloom","泛光","亮部向周边扩散，增强明亮物体的光晕。"},new[]{"motionBlur","运动模糊","运动时增加模糊；关闭可能更清晰、减轻眩晕，并减少相关后处理。"},new[]{"depthOfField","景深","焦点外画面变模糊；并非游戏分辨率降低。"},new[]{"sunShadows","太阳阴影","太阳照射产生阴影；增加阴影渲染工作。"},new[]{"lampShadows","灯光阴影","局部灯光产生阴影；多灯场景可能开销较高。"},new[]{"flashlightShadow","手电筒阴影","手电筒的动态阴影。"},new[]{"godrays","光束效果","遮挡与光照形成的光束后处理。"},new[]{"volumetrics","体积效果","体积光／雾相关效果；通常增加 GPU 工作量。"},new[]{"lensFlare","镜头光晕","模拟强光照射镜头的光斑。"},new[]{"clouds","云层","云层显示与处理。"},new[]{"puddles","水洼效果","水洼相关视觉效果。"},new[]{"farShadows","远景阴影","为远景提供阴影；可能增加远景工作量。"},new[]{"bounceLight","间接反弹光","模拟间接照明，改善环境亮度。"}})
                a("pack." + p + "." + e[0], e[1], "内置光影／" + p, e[2] + " 仅影响这个光影包，其他包有独立参数。", "bool");
            // The same three packs get 7 strength values each, giving 21 number entries such as
            // "pack.normal.exposure".
            foreach (var p in new[] { "default", "normal", "vivid" })
            foreach (var e in new[]{new[]{"exposure","曝光"},new[]{"contrast","对比度"},new[]{"saturation","饱和度"},new[]{"vibrance","鲜艳度"},new[]{"motionBlurStrength","运动模糊强度"},new[]{"dofStrength","景深强度"},new[]{"lensFlareStrength","镜头光晕强度"}})
                a("pack." + p + "." + e[0], e[1], "内置光影／" + p, "只调整当前命名光影包的效果强度；", "number");
            a("packs.PZVoxelStudioViewpoint", "启用额外物件模型包", "物件模型", "启用已安装的额外物件模型包。", "bool");
            a("gameFps", "游戏帧率上限", "帧率", "限制游戏帧率；开启无限帧率后此项不生效。", "integer");
            a("gameUncapped", "游戏不限制帧率", "帧率", "true 取消限制，false 使用 gameFps。无限制可能增加功耗和温度。", "bool");
            a("menuFramerateIndex", "菜单帧率选项编号", "帧率", "1 跟随游戏，2 无上限；3 起依次：500、430、400、360、330、300、244、240、165、144、120、95、90、75、60、55、45、30、24。17 对应 60 FPS。", "integer");
            a("graphics.mode", "渲染模式", "画质与光影", "模组当前渲染模式。Modern 为现代渲染模式；具体模式切换和兼容约束请在游戏设置内操作，外部暂只读。", "readonly");
            a("graphics.pack", "当前光影包", "画质与光影", "vivid 为鲜艳风格，default 为默认效果，normal 为基础风格；其他名称对应光影包。请在“光影”页切换光影包。", "readonly");
            a("graphics.preset", "当前画质预设", "画质与光影", "如 Ultra 表示极高画质预设。请在游戏内切换整套画质预设。", "readonly");
            foreach (var e in new[]{new[]{"corpseMiB","尸体模型内存池"},new[]{"cpuCacheMiB","CPU 缓存池"},new[]{"farMiB","远景内存池"},new[]{"floorMiB","地面纹理池"},new[]{"lightAtlasMiB","灯光图集池"},new[]{"minecraftMiB","Minecraft 光影资源池"},new[]{"modelMeshMiB","模型网格池"},new[]{"nearMeshMiB","近景网格池"},new[]{"packMiB","模型包资源池"},new[]{"shellMiB","远景外壳池"}})
                a("memory." + e[0], e[1], "内存池（只读）", "对应资源池的预算，单位 MiB。请在游戏内调整。", "readonly");
            foreach (var e in new[]{new[]{"floors.filter","地面纹理过滤"},new[]{"models.filter","模型纹理过滤"},new[]{"sprites.filter","平面物件纹理过滤"}})
                a(e[0], e[1], "纹理", "纹理采样过滤方式；Anisotropic 表示各向异性过滤，Lanczos 是重采样过滤方式。请在游戏内选择过滤方式。", "readonly");
            // This runs on the finished dictionary before it is returned, so any change it makes
            // is what Items holds.
            SettingsChinese.Apply(d);
            return d;
        }
        /// <summary>
        /// Returns null for keys the catalog doesn't list, and Group and Description use that null
        /// to pick a fallback.
        /// </summary>
        public static SettingInfo Find(string key) { SettingInfo i; return Items.TryGetValue(key, out i) ? i : null; }
        /// <summary>
        /// Unlisted keys are grouped by prefix: "minecraft.a.b" goes to a group named after "a",
        /// and any other key goes to a group named after its first dot-separated segment.
        /// </summary>
        public static string Group(string key)
        {
            var info = Find(key); if (info != null) return info.Group;
            if (key.StartsWith("minecraft.")) { var p = key.Split('.'); return "Minecraft 光影／" + (p.Length > 1 ? p[1] : "未识别"); }
            if (key.StartsWith("memory.")) return "内存池（只读）"; if (key.StartsWith("keys.")) return "调试快捷键（只读）"; return "其他／" + key.Split('.')[0];
        }
        public static string Description(string key)
        {
            var info = Find(key); if (info != null) return info.Description;
            if (key.StartsWith("memory.")) return "模组内存池参数，单位 MiB。请在游戏内调整。";
            if (key.StartsWith("minecraft.")) return "光影包参数，请在游戏内的光影设置中调整。"; return "高级参数，请在游戏内调整。";
        }
    }
    /// <summary>
    /// Values holds decoded text per key, and spans records where each entry sits in Text so
    /// Updated can rewrite it without touching comments or other lines.
    /// </summary>
    internal sealed class PropertyDocument
    {
        /// <summary>
        /// Original keeps the exact loaded bytes, which are used for change hashing, BOM detection
        /// and backups.
        /// </summary>
        public byte[] Original; public string Text;
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        /// <summary>
        /// Each span is start offset in Text, length covering every physical line of the entry
        /// including its last terminator, and that terminator string.
        /// </summary>
        readonly Dictionary<string, Tuple<int, int, string>> spans = new Dictionary<string, Tuple<int, int, string>>();
        public PropertyDocument(byte[] bytes)
        {
            // The strict decoder throws on invalid UTF-8, so a file in another encoding fails
            // here. A leading BOM is removed so that span offsets count from the first real
            // character.
            Original = bytes; Text = new UTF8Encoding(false, true).GetString(bytes);
            if (Text.Length > 0 && Text[0] == '\uFEFF') Text = Text.Substring(1);
            int offset = 0;
            // Each match is one physical line with its terminator; the empty match at the end of
            // the text is skipped below.
            var matches = Regex.Matches(Text, @"[^\r\n]*(?:\r\n|\r|\n|$)");
            for (int idx = 0; idx < matches.Count; idx++)
            {
                string raw = matches[idx].Value; if (raw.Length == 0) continue;
                int start = offset; offset += raw.Length; string logical = raw.TrimEnd('\r', '\n');
                string trimmed = logical.TrimStart(' ', '\t', '\f');
                // Blank and comment lines are skipped before the continuation check, so a comment
                // ending in a backslash does not pull in the next line.
                if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == '!') continue;
                // An odd number of trailing backslashes marks a continuation, while "\\\\" is an
                // escaped backslash. One backslash is dropped, the next line is appended with its
                // leading whitespace removed, and offset grows so the span covers both lines.
                while (Regex.Match(logical, @"\\+$").Length % 2 == 1 && idx + 1 < matches.Count)
                {
                    logical = logical.Substring(0, logical.Length - 1);
                    raw = matches[++idx].Value; offset += raw.Length;
                    logical += raw.TrimStart(' ', '\t', '\f').TrimEnd('\r', '\n');
                }
                string line = logical.TrimStart(' ', '\t', '\f');
                if (line.Length == 0 || line[0] == '#' || line[0] == '!') continue;
                // The key is a run of escaped characters or characters other than backslash,
                // separators and whitespace. The separator is whitespace with an optional = or :.
                // For "x = 5" this gives key "x" and value "5"; for "a b=c" it gives key "a" and
                // value "b=c".
                var m = Regex.Match(line, @"^(?<key>(?:\\.|[^\\:=\s])*)(?<sep>\s*[=:]?\s*)(?<value>.*)$");
                if (!m.Success) continue;
                // If a key appears twice, the later entry wins in both Values and spans.
                string key = PropertyDocument.Decode(m.Groups["key"].Value);
                Values[key] = PropertyDocument.Decode(m.Groups["value"].Value);
                // This is the terminator of the entry's last physical line, or empty when that
                // line ends the file without one.
                string newline = raw.EndsWith("\r\n") ? "\r\n" : raw.EndsWith("\n") ? "\n" : raw.EndsWith("\r") ? "\r" : "";
                spans[key] = Tuple.Create(start, offset - start, newline);
            }
        }
        public static string Decode(string raw)
        {
            return Regex.Replace(raw, @"\\(u[0-9a-fA-F]{4}|.)", m => { string v = m.Groups[1].Value; if (v[0]=='u' && v.Length==5) return ((char)int.Parse(v.Substring(1), System.Globalization.NumberStyles.HexNumber)).ToString(); return v=="n"?"\n":v=="r"?"\r":v=="t"?"\t":v=="f"?"\f":v; });
        }
        static string Escape(string s, bool key)
        {
            var sb = new StringBuilder();
            for (int i=0;i<s.Length;i++)
            {
                char c=s[i]; if (c=='\\') sb.Append("\\\\"); else if (c=='\n') sb.Append("\\n"); else if (c=='\r') sb.Append("\\r"); else if (c=='\t') sb.Append("\\t"); else if (c>126) sb.Append("\\u" + ((int)c).ToString("X4"));
                else if ((key && " :=#!".Contains(c)) || (!key && i==0 && c==' ')) sb.Append('\\').Append(c); else sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Every changed key must already have a span, or the lookup throws. Each span is replaced
        /// by "key=value" plus its original terminator, so a continued entry collapses to one line.
        /// </summary>
        public byte[] Updated(Dictionary<string,string> changes)
        {
            string output = Text;
            // Replacing from the highest start offset down keeps the offsets of the spans still to
            // be edited valid.
            foreach (var p in changes.OrderByDescending(p => spans[p.Key].Item1))
            {
                var span = spans[p.Key];
                output = output.Remove(span.Item1, span.Item2).Insert(span.Item1, Escape(p.Key, true) + "=" + Escape(p.Value, false) + span.Item3);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(output);
            // The BOM stripped while parsing is restored only if the loaded bytes began with one.
            if (Original.Length >= 3 && Original[0]==0xEF && Original[1]==0xBB && Original[2]==0xBF) bytes = new byte[]{0xEF,0xBB,0xBF}.Concat(bytes).ToArray();
            return bytes;
        }
    }
    internal sealed class ViewpointSettings
    {
        /// <summary>
        /// Values from different files never overwrite each other, because every name is prefixed
        /// with its file.
        /// </summary>
        public static readonly string[] Files = { "viewpoint-live.properties", "viewpoint-framecap.properties", "viewpoint.properties" };
        private readonly string root; private readonly string backupRoot;
        public Dictionary<string, string> Values { get; private set; }
        readonly Dictionary<string, PropertyDocument> docs = new Dictionary<string, PropertyDocument>();
        public ViewpointSettings(string root, string backup)
        {
            this.root = root; this.backupRoot = backup; Values = new Dictionary<string, string>();
            foreach (var name in Files)
            {
                string path = Path.Combine(root, name);
                if (!File.Exists(path)) continue;
                byte[] bytes;
                // The share flags let other processes keep writing or deleting the file while it
                // is read into memory.
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var copy = new MemoryStream()) { input.CopyTo(copy); bytes = copy.ToArray(); }
                var doc = new PropertyDocument(bytes); docs[name] = doc;
                // Names look like "viewpoint.properties|mouse.sensitivity"; a file missing at load
                // has no entries.
                foreach (var p in doc.Values) Values[name + "|" + p.Key] = p.Value;
            }
        }
        static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(bytes)); }
        /// <summary>
        /// Reports a change if a file appeared or disappeared since loading, or if its current
        /// bytes hash differently from the bytes that were loaded.
        /// </summary>
        public bool Changed()
        {
            foreach (var name in Files)
            {
                string path = Path.Combine(root, name);
                if (File.Exists(path) != docs.ContainsKey(name)) return true;
                if (docs.ContainsKey(name) && Hash(File.ReadAllBytes(path)) != Hash(docs[name].Original)) return true;
            }
            return false;
        }
        /// <summary>
        /// Only catalog keys that are not read-only pass, and each value goes through the setting's
        /// own Validate first. The menu index 1–21 matches the described list, where 17 is 60 FPS.
        /// FOV must be above 0 and below 180, and the sensitivity must be above 0. Both are parsed
        /// with invariant culture, so a dot is the decimal mark.
        /// </summary>
        internal static void ValidateEditable(string key, string value)
        {
            var info = SettingsCatalog.Find(key); if (info == null || info.Kind == "readonly") throw new Exception("此参数请在游戏内修改。");
            info.Validate(value);
            if (key == "menuFramerateIndex" && (int.Parse(value) < 1 || int.Parse(value) > 21)) throw new Exception("菜单帧率编号必须在 1 至 21 之间。");
            if ((key == "mouse.sensitivity" || key.StartsWith("view.")) && double.Parse(value, System.Globalization.CultureInfo.InvariantCulture) <= 0) throw new Exception("灵敏度和视野角必须大于 0。");
            if (key.StartsWith("view.") && double.Parse(value, System.Globalization.CultureInfo.InvariantCulture) >= 180) throw new Exception("垂直视野角必须小于 180 度。");
        }
        public string Save(Dictionary<string,string> changes, bool gameRunning)
        {
            if (Changed()) throw new Exception("设置已在游戏或其他程序中改变，请重新读取并核对，不会覆盖新设置。");
            var grouped = new Dictionary<string, Dictionary<string, string>>();
            foreach (var kv in changes)
            {
                // Only names already loaded can be saved. Splitting at the first '|' gives the
                // file name and a property key that keeps any later '|'.
                if (!Values.ContainsKey(kv.Key)) throw new Exception("参数不在当前文件中，拒绝新增未知参数。");
                var parts = kv.Key.Split(new[] { '|' }, 2);
                ValidateEditable(parts[1], kv.Value);
                // Values equal to the loaded ones are still validated but skipped, so an edit set
                // with no real changes writes nothing.
                if (kv.Value == Values[kv.Key]) continue;
                if (!grouped.ContainsKey(parts[0])) grouped[parts[0]] = new Dictionary<string, string>();
                grouped[parts[0]][parts[1]] = kv.Value;
            }
            if (grouped.Count == 0) return "没有需要保存的修改。";
            // All new file contents are computed before anything touches the disk, so a missing
            // span fails before the backup or any write.
            var finalBytes = grouped.ToDictionary(p => p.Key, p => docs[p.Key].Updated(p.Value));
            // The folder name uses local time to the millisecond plus six hex digits of a GUID, so
            // two saves within the same millisecond still get separate folders.
            string backup = Path.Combine(backupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-settings-" + Guid.NewGuid().ToString("N").Substring(0,6));
            Directory.CreateDirectory(backup);
            // Only files that will be rewritten are backed up, using the bytes held since loading
            // rather than a fresh read.
            foreach (var kv in finalBytes) File.WriteAllBytes(Path.Combine(backup, kv.Key), docs[kv.Key].Original);
            // The instructions file is written as UTF-8 with a BOM and lists every requested
            // change, including values that were skipped as unchanged.
            File.WriteAllText(Path.Combine(backup, "人工恢复设置.txt"), "退出游戏后，把此目录内对应 properties 文件复制回：\r\n" + root + "\r\n只恢复需要撤销的文件；恢复整份备份会覆盖之后的游戏设置。\r\n修改：\r\n" + string.Join("\r\n", changes.Select(p => p.Key + "=" + p.Value)), new UTF8Encoding(true));
            var written = new List<string>();
            try
            {
                foreach (var kv in finalBytes)
                {
                    string path = Path.Combine(root, kv.Key);
                    // Each file is re-hashed just before its write, so a change by another program
                    // after the first check stops the save.
                    if (Hash(File.ReadAllBytes(path)) != Hash(docs[kv.Key].Original)) throw new Exception("保存期间文件发生变化，停止写入。");
                    // The new bytes go to a temp file beside the target and File.Replace swaps it
                    // in; the finally block removes the temp file if it is still there.
                    string tmp = path + ".orange-" + Guid.NewGuid().ToString("N") + ".tmp";
                    try { File.WriteAllBytes(tmp, kv.Value); File.Replace(tmp, path, null); written.Add(kv.Key); }
                    finally { if (File.Exists(tmp)) File.Delete(tmp); }
                }
            }
            catch (Exception ex)
            {
                // Rollback covers only files already replaced. A file is restored to its original
                // only while it still holds exactly what was written; otherwise, or if reading
                // fails, it is listed for manual recovery.
                var conflicts = new List<string>();
                foreach (var name in written)
                {
                    try
                    {
                        string path = Path.Combine(root, name);
                        if (Hash(File.ReadAllBytes(path)) == Hash(finalBytes[name])) File.WriteAllBytes(path, docs[name].Original);
                        else conflicts.Add(name + "（后续变化，未覆盖）");
                    }
                    catch { conflicts.Add(name); }
                }
                // The rethrown message carries the backup path and either the conflict list or a
                // note that the writes were undone, with the first error kept as the inner
                // exception.
                throw new Exception(ex.Message + "\r\n备份：" + backup + (conflicts.Count > 0 ? "\r\n需人工恢复：" + string.Join(", ", conflicts) : "\r\n已撤销本次写入。"), ex);
            }
            return "设置已保存，下次启动游戏读取。\r\n备份：" + backup;
        }
    }
    /// <summary>
    /// Holds a map from ulong keys to path strings and a list of needed ulong values; this class
    /// holds no logic.
    /// </summary>
    internal sealed class WorkshopPlan { public readonly Dictionary<ulong,string> Paths=new Dictionary<ulong,string>(); public readonly List<ulong> Needed=new List<ulong>(); }
}
