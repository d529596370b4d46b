using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SYRONEX {
// 页面消息与载荷的宿主校验：来源、协议、大小与每个操作允许的字段。
internal static class ModernHostPolicy {
    internal const int MaxMessage = 1048576, MaxDepth = 32;
    static readonly string[] CoreActions = { "coreUpdateStatus", "coreUpdateCheck", "coreUpdateDownload", "coreUpdateCancel", "coreUpdatePreflight", "coreUpdateApply" };
    internal static bool IsWorkshopImage(string uri) {
        Uri u;
        if (string.IsNullOrEmpty(uri) || uri.Length > 2048 || !Uri.TryCreate(uri, UriKind.Absolute, out u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort || u.UserInfo.Length != 0) return false;
        string host = u.Host.ToLowerInvariant();
        bool steam = host == "images.steamusercontent.com" || Regex.IsMatch(host, @"^steamuserimages-[a-z]\.akamaihd\.net$");
        return steam && u.AbsolutePath.StartsWith("/ugc/", StringComparison.Ordinal);
    }
    internal static Dictionary<string, object> Validate(string source, string webMessageJson) {
        Uri page;
        if (source == null || !Uri.TryCreate(source, UriKind.Absolute, out page) || page.Scheme != Uri.UriSchemeHttps || page.Host != "orange.local" || !page.IsDefaultPort || page.AbsolutePath != "/index.html")
            throw new Exception("消息来源不是启动器页面，已拒绝。");
        if (string.IsNullOrWhiteSpace(webMessageJson) || Encoding.UTF8.GetByteCount(webMessageJson) > MaxMessage) throw new Exception("页面消息为空或过大，已拒绝。");
        Dictionary<string, object> request;
        try { request = new JavaScriptSerializer { MaxJsonLength = MaxMessage, RecursionLimit = MaxDepth }.DeserializeObject(webMessageJson) as Dictionary<string, object>; }
        catch (Exception) { throw new Exception("页面消息格式无效，已拒绝。"); }
        if (request == null) throw new Exception("页面消息格式无效，已拒绝。");
        Keys(request, new[] { "id", "action", "payload" }, "protocol");
        object id = request["id"], action = request["action"], protocol;
        if (!(id is string) || !Regex.IsMatch((string)id, "^[A-Za-z0-9_.:-]{1,80}$")) throw new Exception("页面消息标识无效。");
        if (!(action is string) || !Regex.IsMatch((string)action, "^[A-Za-z][A-Za-z0-9]{0,63}$")) throw new Exception("页面操作名称无效。");
        if (!(request["payload"] is Dictionary<string, object>)) throw new Exception("页面操作参数必须为对象。");
        if (request.TryGetValue("protocol", out protocol) && !(protocol is int)) throw new Exception("页面协议版本无效。");
        return request;
    }
    internal static bool CoreAction(string action) { return CoreActions.Contains(action); }
    internal static object CorePreflight(ModernController controller, ModernDispatchQueue dispatcher, bool capture) {
        string blocked = capture ? "截图模式不执行更新操作。" : dispatcher.RestartReserved ? "正在准备重启，请稍候。" : !dispatcher.CanRestart || controller.Busy ? "本机任务仍在进行，请等待完成或取消后再更新。" : "";
        if (blocked == "") { try { controller.AssertCanRestart(); } catch (InvalidOperationException ex) { blocked = ex.Message; } }
        return new { canApply = blocked == "", message = blocked == "" ? "可以安全重启并应用更新。" : blocked };
    }
    internal static void ValidateStartupPayload(string action, Dictionary<string, object> p) {
        switch (action) {
            case "startupBegin": Keys(p, new[] { "targetKind", "targetId" }); Kind(p, "targetKind", "normal", "save", "server"); Text(p, "targetId", true); return;
            case "startupCancel": case "startupYield": case "startupResume": Keys(p, new[] { "startupId" }); Text(p, "startupId", false); return;
            case "startupStatus": Keys(p, new string[0]); return;
            default: throw new Exception("未知启动操作。");
        }
    }
    internal static string ValidatePreflightPayload(Dictionary<string, object> p) {
        Keys(p, new[] { "targetKind" }, "startupId", "targetId");
        if (p.ContainsKey("startupId")) Text(p, "startupId", false);
        if (p.ContainsKey("targetId")) Text(p, "targetId", true);
        return Kind(p, "targetKind", "normal", "save", "server");
    }
    internal static void ValidateLaunchPayload(string action, Dictionary<string, object> p) {
        if (action == "launch") { Keys(p, new[] { "startupId" }); Text(p, "startupId", false); return; }
        if (action != "profileLaunch") throw new Exception("未知启动操作。");
        Keys(p, new[] { "startupId", "kind", "id" }); Text(p, "startupId", false); Kind(p, "kind", "save", "server"); Text(p, "id", false);
    }
    internal static void ValidateMaintenancePayload(Dictionary<string, object> p) { Keys(p, new[] { "kind", "confirmed" }); Kind(p, "kind", "cache", "cacheAll", "workshop"); Confirmed(p); }
    internal static void ValidateWorkshopPayload(string action, Dictionary<string, object> p) {
        switch (action) {
            case "serverWorkshopGet": Keys(p, new[] { "id" }); Text(p, "id", false); return;
            case "serverWorkshopImport": Keys(p, new[] { "id", "stamp", "text", "confirmed" }); Text(p, "id", false); Text(p, "stamp", false); if (!(p["text"] is string) || ((string)p["text"]).Length > 262144) throw new Exception("工坊清单文本无效。"); Confirmed(p); return;
            case "serverWorkshopPrepare": Keys(p, new[] { "id", "stamp", "confirmed" }); Text(p, "id", false); Text(p, "stamp", false); Confirmed(p); return;
            case "serverWorkshopStatus": Keys(p, new string[0]); return;
            case "serverWorkshopCancel": Keys(p, new[] { "jobId" }); Text(p, "jobId", false); return;
            default: throw new Exception("未知服务器工坊操作。");
        }
    }
    internal static void ValidateSaveDeletionPayload(string action, Dictionary<string, object> p) {
        if (action == "saveDeletePreview") { Keys(p, new[] { "id" }); Text(p, "id", false); return; }
        if (action != "saveDelete") throw new Exception("未知存档删除操作。");
        Keys(p, new[] { "id", "stamp", "confirmed" }); Text(p, "id", false); Text(p, "stamp", false); Confirmed(p);
    }
    internal static bool BuddyAction(string action) { return action == "buddyPreview" || action == "buddyTakeover" || action == "buddyRecover"; }
    internal static void ValidateBuddyPayload(string action, Dictionary<string, object> p) {
        if (action == "buddyPreview") { Keys(p, new string[0]); return; }
        Keys(p, new[] { "stamp", "confirmed", "steamExitConfirmed" }); Text(p, "stamp", false);
        if (!(p["confirmed"] is bool) || !(p["steamExitConfirmed"] is bool)) throw new Exception("确认选项无效。");
    }
    internal static void ValidateAutoSortPayload(Dictionary<string, object> p) { Keys(p, new string[0], "confirmed"); if (p.ContainsKey("confirmed")) Confirmed(p); }
    static void Keys(Dictionary<string, object> p, string[] required, params string[] optional) {
        if (p == null) throw new Exception("操作参数无效。");
        string unknown = p.Keys.FirstOrDefault(k => !required.Contains(k) && !optional.Contains(k));
        if (unknown != null) throw new Exception("请求包含无关参数：" + unknown);
        string missing = required.FirstOrDefault(k => !p.ContainsKey(k));
        if (missing != null) throw new Exception("缺少参数：" + missing);
    }
    static string Text(Dictionary<string, object> p, string key, bool allowEmpty) {
        string value = p[key] as string;
        if (value == null || (!allowEmpty && value.Length == 0) || value.Length > 512 || value.Any(char.IsControl)) throw new Exception("参数无效：" + key);
        return value;
    }
    static string Kind(Dictionary<string, object> p, string key, params string[] allowed) {
        string value = Text(p, key, false);
        if (!allowed.Contains(value)) throw new Exception("参数无效：" + key);
        return value;
    }
    static void Confirmed(Dictionary<string, object> p) { object c; if (!p.TryGetValue("confirmed", out c) || !(c is bool)) throw new Exception("确认选项无效。"); }
}
}
