/*
 * Maps launcher flags and the game log to one Viewpoint status line; for a running game, log
 * evidence wins over the configured and loader flags.
 */
using System;
using System.Text.RegularExpressions;

namespace SYRONEX {
    internal static class RuntimeEvidence {
        public static string Evaluate(bool configured, bool loader, string log, bool current) {
            if (current) {
                int loaded=log.LastIndexOf("[Viewpoint] loaded", StringComparison.OrdinalIgnoreCase);
                MatchCollection failures=Regex.Matches(log,@"(?im)^.*(?:required mod ""Viewpoint"" not found|\[Viewpoint\].*(?:failed|fatal|exception)).*$");
                // A failure counts only when the last one follows the last load marker; with no
                // marker, loaded is -1 and any failure counts.
                if(failures.Count>0&&failures[failures.Count-1].Index>loaded)return "加载失败 · 请查看日志或首次授权提示";
                // A loadMods call after the load marker with no Viewpoint load after it means the
                // mod list was switched.
                if(loaded>=0){int checkpoint=log.LastIndexOf("ZomboidFileSystem.loadMods(",StringComparison.Ordinal);if(checkpoint>loaded&&log.IndexOf("loading Viewpoint",checkpoint,StringComparison.OrdinalIgnoreCase)<0)return "当前模组清单已切换";return "Viewpoint 已加载 · 按 O 切换视角";}
            }
            if(!configured)return "未启用 · 下次启动不启用 3D";
            if(!loader)return "配置不完整 · 缺少 Buddy 加载文件";
            return "下次启动启用";
        }
    }
}
