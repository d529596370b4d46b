using System;
using System.Linq;

namespace SYRONEX {
// 远程地址设置：环境变量 OZL_REMOTE 列出“原地址前缀=替换前缀”（以分号分隔），未设置时使用代码中的正式地址。
internal static class RemoteAddress {
    internal const string Setting = "OZL_REMOTE";
    internal static string Map(string url) {
        string setting = Environment.GetEnvironmentVariable(Setting);
        if (string.IsNullOrWhiteSpace(setting)) return url;
        // The longest matching prefix wins. Entries without "=" or with a blank prefix are
        // ignored. E.g. "p=q" maps "p/x" to "q/x".
        var rule = setting.Split(';').Select(r => r.Split(new[] { '=' }, 2)).Where(r => r.Length == 2 && r[0].Trim().Length > 0 && url.StartsWith(r[0].Trim(), StringComparison.Ordinal))
            .OrderByDescending(r => r[0].Trim().Length).FirstOrDefault();
        return rule == null ? url : rule[1].Trim() + url.Substring(rule[0].Trim().Length);
    }
}
}
