/*
 * Runs a two-step forced close of game client processes. Preview finds the clients for a
 * normalized game path, keeps their identities and issues a random stamp that is valid for 60
 * seconds. Close accepts only a payload that confirms that stamp. It then opens each recorded
 * process, checks its identity again, terminates it and reports a result per process. The clock,
 * discovery and process opening are replaceable delegates. A successful gate clears the stamp, so
 * each preview allows at most one close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SYRONEX {
    // Process control is isolated from WebView/WinForms plumbing so the
    // full preview/confirm lifecycle can be tested without a real game.
    internal sealed class ClientClosePreview {
        /// <summary>
        /// Empty when Preview found nothing, and null after Invalidate or after Close accepts it;
        /// Close rejects both states.
        /// </summary>
        private string stamp;
        private string game;
        private DateTime expires;
        private List<ClientIdentity> identities;

        internal Func<DateTime> Now = () => DateTime.UtcNow;
        /// <summary>
        /// Passes the full game path and null to GameProcessGuard.Clients.
        /// </summary>
        internal Func<string, List<ClientIdentity>> Discover =
            g => GameProcessGuard.Clients(g, null);
        internal Func<int, IClientProcessHandle> Open =
            pid => ClientProcessHandle.Open(pid, true);

        /// <summary>
        /// Any stamp handed out earlier stops matching, so a pending confirmation fails.
        /// </summary>
        internal void Invalidate() { stamp = null; identities = null; }

        internal object Preview(string selected) {
            // The path is normalized so Close can compare it ignoring case: a relative path and an
            // absolute path to the same folder match.
            game = Path.GetFullPath(selected);
            identities = Discover(game);
            // The empty stamp makes Close fail its IsNullOrEmpty check, even if the client sends
            // back an empty string.
            stamp = identities.Count == 0
                ? "" : Guid.NewGuid().ToString("N");
            // Each call replaces the earlier snapshot and stamp, so older stamps no longer match.
            expires = Now().AddSeconds(60);
            return new {
                processes = identities.Select(
                    x => new { pid = x.Pid, name = Path.GetFileName(x.Image) })
                    .ToArray(),
                stamp = stamp,
                message = identities.Count == 0
                    ? "未找到当前游戏客户端进程"
                    : "请确认关闭这些游戏客户端；未保存进度会丢失。"
            };
        }

        internal object Close(string selected,
            Dictionary<string, object> payload, CancellationToken token,
            Action<ClientIdentity> stopped = null) {
            object confirmed, snapshot;
            // Exactly two keys are required: confirmed as boolean true and stamp as a string. A
            // third key fails this check.
            if (payload == null || payload.Count != 2
                || !payload.TryGetValue("confirmed", out confirmed)
                || !(confirmed is bool) || !(bool)confirmed
                || !payload.TryGetValue("stamp", out snapshot)
                || !(snapshot is string)) {
                throw new InvalidOperationException(
                    "强制关闭需要预览和明确确认。");
            }
            // When Now equals expires the check still passes; the stamp is rejected only once Now
            // is later.
            if (string.IsNullOrEmpty(stamp) || (string)snapshot != stamp
                || Now() > expires
                || !string.Equals(Path.GetFullPath(selected), game,
                    StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException(
                    "游戏进程预览已变化或过期，请重新确认。");
            }
            // The stamp is cleared before any process is touched, so a second Close with the same
            // stamp fails above, even if this call throws partway.
            stamp = null;
            var processes = new List<object>();
            int closed = 0, failed = 0;
            foreach (var identity in identities) {
                token.ThrowIfCancellationRequested();
                try {
                    using (var p = Open(identity.Pid)) {
                        // An exited process counts as neither closed nor failed.
                        if (p.Exited) {
                            processes.Add(new {
                                pid = identity.Pid,
                                status = "alreadyExited",
                                message = "进程已退出"
                            });
                            continue;
                        }
                        // The PID/birth/image/role must all still match
                        // the identity acknowledged by this preview.
                        if (p.Birth != identity.Birth
                            || !string.Equals(p.Image, identity.Image,
                                StringComparison.OrdinalIgnoreCase)
                            || !p.ClientRole(game, identity)) {
                            throw new InvalidOperationException(
                                "进程身份已变化，未关闭。");
                        }
                        // Checked again just before termination, after the identity passed.
                        token.ThrowIfCancellationRequested();
                        if (!p.TerminateAndWait()) {
                            throw new InvalidOperationException(
                                "进程未在等待时间内退出。");
                        }
                        closed++;
                        // The callback runs only after a confirmed termination.
                        if (stopped != null) stopped(identity);
                        processes.Add(new {
                            pid = identity.Pid,
                            status = "closed",
                            message = "已关闭"
                        });
                    }
                } catch (OperationCanceledException) {
                    // Cancellation ends the whole call and discards the results gathered so far,
                    // rather than being recorded as a failure.
                    throw;
                } catch (Exception ex) {
                    // Any other exception, such as an identity mismatch or Open failing, becomes a
                    // failed entry, and the loop moves on.
                    failed++;
                    processes.Add(new {
                        pid = identity.Pid,
                        status = "failed",
                        message = ex.Message
                    });
                }
            }
            // For example, three identities with one exited, one closed and one failed give closed
            // 1, failed 1 and the failure note.
            return new {
                processes = processes.ToArray(),
                closed = closed,
                failed = failed,
                message = "已关闭 " + closed + " 个游戏进程"
                    + (failed > 0
                        ? "；" + failed + " 个未能关闭，请查看结果。"
                        : "。")
            };
        }
    }
}
