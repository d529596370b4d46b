using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using static SYRONEX.ForceTakeover;

namespace SYRONEX {
// 退役旧“瞄准桥接”：OrangeShootPresentation 代理、启动参数与模组行。
internal sealed class PresentationBridge {
    /// <summary>
    /// Substring test, case-insensitive: any argument that contains this text counts as the agent,
    /// whatever precedes or follows it.
    /// </summary>
    const string Agent="-javaagent:OrangeShootPresentation";
    static readonly Encoding Latin1=Encoding.GetEncoding(28591);
    /// <summary>
    /// Matches a whole mod row for the agent module, case-insensitively, with an optional backslash
    /// before the name and an optional trailing comma. It also consumes the line break, so removing
    /// the row leaves no blank line. (?m) lets ^ match at the start of each line.
    /// </summary>
    static readonly Regex Row=new Regex(@"(?im)^[ \t]*mod[ \t]*=[ \t]*\\?OrangeShootPresentation[ \t]*,?[ \t]*(?:\r\n|\n|\r|$)");
    static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=2097152,RecursionLimit=64};
    public string LastBackup { get; private set; }
    static string[] Files(Engine e) { return new[]{Path.Combine(e.Game,LegacyPresentationBridge.Name),Path.Combine(e.Game,LegacyPresentationBridge.ConfigName)}; }
    static bool IsAgent(string argument) { return argument.IndexOf(Agent,StringComparison.OrdinalIgnoreCase)>=0; }
    /// <summary>
    /// Yields the root and every nested "windows" variant that carries vmArgs, depth first. If
    /// vmArgs is not a list of strings, or a windows value is not an object, it throws, so a config
    /// of unknown shape is never rewritten.
    /// </summary>
    static IEnumerable<Dictionary<string,object>> Branches(Dictionary<string,object> node) {
        object value;
        if(node.TryGetValue("vmArgs",out value)) {
            if(value is string || !(value is IEnumerable) || ((IEnumerable)value).Cast<object>().Any(v=>!(v is string)))throw new IOException("vmArgs 必须是字符串数组。");
            yield return node;
        }
        if(!node.TryGetValue("windows",out value))yield break;
        var container=value as Dictionary<string,object>;
        if(container==null)throw new IOException("windows 启动分支格式无效。");
        foreach(object item in container.Values) {
            var variant=item as Dictionary<string,object>;
            if(variant==null)throw new IOException("windows 启动分支格式无效。");
            foreach(var nested in Branches(variant))yield return nested;
        }
    }
    static byte[] Detached(byte[] original,out bool found) {
        // The strict decoder throws on invalid UTF-8 instead of substituting characters. A leading
        // BOM is dropped before the search and the parse.
        string text=new UTF8Encoding(false,true).GetString(original).TrimStart('\uFEFF');
        found=text.IndexOf(Agent,StringComparison.OrdinalIgnoreCase)>=0;
        if(!found)return original;
        // Duplicate or ambiguous fields are refused before the text is deserialized.
        if(!BuddyLaunchArguments.CleanJson(text).Safe)throw new IOException("游戏启动配置存在重复或不明确字段。");
        var config=Json.Deserialize<Dictionary<string,object>>(text);
        if(config==null || !config.ContainsKey("vmArgs"))throw new IOException("游戏启动配置缺少 vmArgs。");
        var branches=Branches(config).ToArray();
        // Recomputed from the parsed arguments: the agent text may appear only outside vmArgs, and
        // then nothing is rewritten.
        found=branches.Any(b=>((IEnumerable)b["vmArgs"]).Cast<string>().Any(IsAgent));
        if(!found)return original;
        // Every branch is filtered, not only the one that matched. The remaining arguments keep
        // their order.
        foreach(var branch in branches)branch["vmArgs"]=((IEnumerable)branch["vmArgs"]).Cast<string>().Where(a=>!IsAgent(a)).ToArray();
        // Output is re-serialized UTF-8 with no BOM, so the original formatting is not kept.
        return new UTF8Encoding(false).GetBytes(Json.Serialize(config));
    }
    /// <summary>
    /// Three independent steps. A failure in one goes into left and the others still run. Returns
    /// "" only when nothing was found and nothing failed.
    /// </summary>
    public string Retire(Engine e) {
        LastBackup=null;
        var done=new List<string>();var left=new List<string>();
        try {
            byte[] before=Read(e.Config);bool found;
            if(before!=null){byte[] after=Detached(before,out found);if(found){Durable(e.Config,after);done.Add("已移除旧瞄准桥接启动参数");}}
        } catch(Exception ex) { left.Add("启动参数："+ex.Message); }
        try {
            byte[] before=Read(e.Mods);byte[] after=before==null?null:RemoveRow(before);
            // Called even when the mods file is absent (both arrays null) or unchanged. A non-null
            // record is written to the journal either way.
            byte[] record=LaunchProfiles.RetirePresentationRecord(e,before,after);
            if(before!=null && !before.SequenceEqual(after)){Durable(e.Mods,after);done.Add("已从默认模组列表移除旧瞄准桥接");}
            if(record!=null){Durable(LaunchProfiles.Journal(e),record);done.Add("已同步本次启动会话的恢复记录");}
        } catch(Exception ex) { left.Add("模组列表："+ex.Message); }
        string[] present=Files(e).Where(p=>{LauncherMaintenance.NoReparse(p);return File.Exists(p);}).ToArray();
        if(present.Length>0) {
            try {
                // A timestamp plus eight hex digits of a new GUID keeps two runs in the same
                // second from sharing a folder.
                string backup=Path.Combine(e.Data,"backups","presentation-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
                LauncherMaintenance.NoReparse(backup);Directory.CreateDirectory(backup);LastBackup=backup;
                // Files are moved, not deleted. If a move fails partway, the rest stay in place
                // and are reported under left.
                foreach(string path in present)File.Move(path,Path.Combine(backup,Path.GetFileName(path)));
                done.Add("旧瞄准桥接文件已移入备份："+backup);
            } catch(Exception ex) { left.Add("代理文件："+ex.Message); }
        }
        if(done.Count==0 && left.Count==0)return "";
        return "旧启动器瞄准桥接已退役"+(done.Count>0?"："+string.Join("；",done):"。")+(left.Count>0?"\r\n[待清理] 旧瞄准桥接仍有残留，请人工检查："+string.Join("；",left):"");
    }
    public string Disable(Engine e) { return Retire(e); }
    public bool Enabled(Engine e) { return RetirementNeeded(e); }
    public bool RetirementNeeded(Engine e) {
        if(Files(e).Any(p=>{LauncherMaintenance.NoReparse(p);return File.Exists(p);}))return true;
        byte[] config=Read(e.Config);
        // Non-strict decoding here, so detection never throws on bytes that Detached would reject.
        if(config!=null && new UTF8Encoding(false).GetString(config).IndexOf(Agent,StringComparison.OrdinalIgnoreCase)>=0)return true;
        byte[] mods=Read(e.Mods);
        return mods!=null && Row.IsMatch(Latin1.GetString(mods));
    }
    internal static byte[] RemoveRow(byte[] modsFile) {
        string text=Latin1.GetString(modsFile);
        // Returns the same array when no row matches. Retire relies on SequenceEqual to detect
        // that case.
        return Row.IsMatch(text)?Latin1.GetBytes(Row.Replace(text,"")):modsFile;
    }
}
}
