using System;
using System.Collections.Generic;

namespace SYRONEX {
// 页面消息与载荷的宿主校验：来源、协议、大小与每个操作允许的字段。
internal static class ModernHostPolicy {
    internal static bool IsWorkshopImage(string uri) { throw new NotImplementedException(); }
    internal static Dictionary<string, object> Validate(string source, string webMessageJson) { throw new NotImplementedException(); }
    internal static bool CoreAction(string action) { throw new NotImplementedException(); }
    internal static object CorePreflight(ModernController controller, ModernDispatchQueue dispatcher, bool capture) { throw new NotImplementedException(); }
    internal static void ValidateStartupPayload(string action, Dictionary<string, object> p) { throw new NotImplementedException(); }
    internal static string ValidatePreflightPayload(Dictionary<string, object> p) { throw new NotImplementedException(); }
    internal static void ValidateLaunchPayload(string action, Dictionary<string, object> p) { throw new NotImplementedException(); }
    internal static void ValidateMaintenancePayload(Dictionary<string, object> p) { throw new NotImplementedException(); }
    internal static void ValidateWorkshopPayload(string action, Dictionary<string, object> p) { throw new NotImplementedException(); }
    internal static void ValidateSaveDeletionPayload(string action, Dictionary<string, object> p) { throw new NotImplementedException(); }
    internal static bool BuddyAction(string action) { throw new NotImplementedException(); }
    internal static void ValidateBuddyPayload(string action, Dictionary<string, object> p) { throw new NotImplementedException(); }
    internal static void ValidateAutoSortPayload(Dictionary<string, object> p) { throw new NotImplementedException(); }
}
}
