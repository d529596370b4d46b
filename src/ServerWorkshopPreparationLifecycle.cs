/*
 * Runs one background job that prepares a server's workshop items one at a time through a
 * caller-supplied download function. It keeps a shared snapshot of progress, publishes a copy on
 * each change, and saves it to a per-job file under server-workshop-jobs. The constructor reloads
 * the newest saved job and marks an orphaned running job as interrupted. Start builds and saves
 * the snapshot, then runs Run on a long-running task; Cancel and Drain signal its token, and
 * Dispose blocks new jobs, drains, then releases the token source. Every snapshot change made
 * after construction happens under the gate lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace SYRONEX
{
    internal sealed class ServerWorkshopPreparation : IDisposable
    {
        sealed class Item
        {
            public string id;
            /// <summary>
            /// Moves from pending to running, then to completed or failed, or to cancelled if the
            /// job is cancelled while this item runs.
            /// </summary>
            public string state = "pending";
            public string message = "";
        }

        sealed class Snapshot
        {
            /// <summary>
            /// The constructor rejects any saved record whose protocol is not 1.
            /// </summary>
            public int protocol = 1;
            public int revision;
            /// <summary>
            /// -1 means no known percentage; other values come from the progress callback, capped
            /// at 100.
            /// </summary>
            public int progress = -1;
            public string state = "running";
            public string jobId;
            public string serverId;
            public string endpoint;
            public string manifestStamp;
            public int totalItems;
            public int completedItems;
            public string currentItem = "";
            public string message = "正在准备";
            public Item[] items;
        }

        sealed class Saved
        {
            /// <summary>
            /// The owner's PID and its start time in UTC ticks identify the saving process
            /// together, so a reused PID with a different start time does not count as the owner.
            /// </summary>
            public int ownerPid;
            public long ownerBirth;
            public Snapshot snapshot;
        }

        readonly object gate = new object();
        readonly string data;
        readonly Action<object> publish;
        Snapshot snapshot;
        CancellationTokenSource cancellation;
        Task worker;
        bool disposed;

        public ServerWorkshopPreparation(string data, Action<object> publish)
        {
            this.data = data;
            this.publish = publish;
            string root = Path.Combine(data, "server-workshop-jobs");
            LauncherMaintenance.NoReparse(root);
            if (!Directory.Exists(root))
                return;
            // Only the most recently written record is considered; older job files are ignored.
            string path = Directory.GetFiles(root, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            if (path == null)
                return;
            var saved = LauncherNativeState.Read(path, () => null as Saved);
            // Any failed check throws, so a malformed newest record makes construction fail. The
            // job id must be 32 lowercase hex characters and match the file name, the state must
            // be one of the known values, and totalItems must equal the item count, with at most
            // 2000 items.
            if (saved == null || saved.snapshot == null || saved.snapshot.protocol != 1 || saved.snapshot.items == null ||
                saved.snapshot.items.Length > 2000 || !Regex.IsMatch(saved.snapshot.jobId ?? "", "^[a-f0-9]{32}$") ||
                Path.GetFileNameWithoutExtension(path) != saved.snapshot.jobId || !new[] { "running", "completed", "partial", "failed", "cancelled", "interrupted" }.Contains(saved.snapshot.state) ||
                saved.snapshot.totalItems != saved.snapshot.items.Length)
                throw new Exception("准备任务记录无效。");
            bool alive = false;
            // Any failure here, such as no process with that PID, leaves alive false and the owner
            // is treated as gone.
            try
            {
                using (var owner = Process.GetProcessById(saved.ownerPid))
                    alive = !owner.HasExited && owner.StartTime.ToUniversalTime().Ticks == saved.ownerBirth;
            }
            catch { }
            // A job still owned by a live process is left alone, so snapshot stays null and Status
            // returns null.
            if (saved.snapshot.state == "running" && alive) return;
            snapshot = saved.snapshot;
            // A running job whose owner is gone cannot still be progressing, so it is marked
            // interrupted and resaved under the current process.
            if (snapshot.state == "running")
            {
                snapshot.state = "interrupted";
                snapshot.progress = -1;
                snapshot.message = "上次准备任务中断，请重新核实清单后准备。";
                snapshot.revision++;
                Save();
            }
        }

        void Save()
        {
            using (var owner = Process.GetCurrentProcess())
                LauncherNativeState.Write(Path.Combine(data, "server-workshop-jobs", snapshot.jobId + ".json"), new Saved { ownerPid = owner.Id, ownerBirth = owner.StartTime.ToUniversalTime().Ticks, snapshot = snapshot });
        }

        public bool Active { get { lock (gate) return worker != null && !worker.IsCompleted; } }
        object Copy()
        {
            // Serializing and deserializing yields a detached dictionary tree, so callers and
            // publish never hold the live snapshot.
            return snapshot == null ? null : (object)new JavaScriptSerializer().DeserializeObject(new JavaScriptSerializer().Serialize(snapshot));
        }

        public object Status()
        {
            lock (gate) return Copy();
        }

        /// <summary>
        /// Callers hold the gate, so publish runs inside the lock; its exceptions are swallowed so
        /// a failing listener cannot break the job.
        /// </summary>
        void Changed()
        {
            snapshot.revision++;
            if (publish != null)
                try { publish(Copy()); }
                catch { }
        }

        public object Start(string serverId, ServerWorkshopManifest manifest, Func<string, Action<int, string>, CancellationToken, object> download)
        {
            lock (gate)
            {
                if (disposed)
                    throw new ObjectDisposedException("ServerWorkshopPreparation");
                if (worker != null && !worker.IsCompleted)
                {
                    // A repeated Start for the same server and manifest stamp returns the running
                    // job's status instead of starting another.
                    if (snapshot.serverId == serverId && snapshot.manifestStamp == manifest.stamp)
                        return Copy();
                    throw new Exception("已有服务器准备任务，请先取消或等待完成。");
                }
                // The old token source is disposed only once no worker is running.
                if (cancellation != null)
                    cancellation.Dispose();
                cancellation = new CancellationTokenSource();
                CancellationToken token = cancellation.Token;
                var journal = new LauncherJournal(data);
                string jobId = journal.Begin("serverWorkshopPrepare", "服务器工坊准备");
                snapshot = new Snapshot { jobId = jobId, serverId = serverId, endpoint = manifest.endpoint,
                    manifestStamp = manifest.stamp, totalItems = manifest.ids.Length,
                    items = manifest.ids.Select(id => new Item { id = id }).ToArray() };
                // The record is written before the worker starts; if that fails, the journal entry
                // is closed as failed and the error propagates with no task started.
                try { Save(); }
                catch (Exception e) { snapshot.state = "failed"; snapshot.message = e.Message; journal.Finish("failed", e.Message); throw; }
                Changed();
                // CancellationToken.None makes sure Run always starts, since Run itself turns
                // cancellation into the cancelled state and saves it.
                worker = Task.Factory.StartNew(() => Run(download, journal, token), CancellationToken.None,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default);
                return Copy();
            }
        }

        void Run(Func<string, Action<int, string>, CancellationToken, object> download, LauncherJournal journal,
            CancellationToken token)
        {
            try
            {
                // Items run in order, and a failing item does not stop the loop.
                foreach (Item item in snapshot.items)
                {
                    token.ThrowIfCancellationRequested();
                    lock (gate)
                    {
                        snapshot.currentItem = item.id;
                        snapshot.progress = -1;
                        item.state = "running";
                        snapshot.message = "正在处理工坊项目 " + item.id;
                        Changed();
                    }
                    try
                    {
                        Action<int, string> progress = delegate(int value, string text)
                        {
                            // Throwing here lets a download that reports progress be cut off as
                            // soon as cancellation is requested.
                            token.ThrowIfCancellationRequested();
                            journal.Update(value, text);
                            lock (gate)
                            {
                                snapshot.progress = value < 0 ? -1 : Math.Min(value, 100);
                                snapshot.message = LauncherJournal.Sanitize(text);
                                Changed();
                            }
                        };
                        object raw = download(item.id, progress, token);
                        token.ThrowIfCancellationRequested();
                        // The result is round-tripped into a dictionary and must carry a string
                        // "id" equal to this item's id, or the item is marked failed.
                        var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new JavaScriptSerializer().Serialize(raw));
                        object id;
                        if (result == null || !result.TryGetValue("id", out id) || !(id is string) || (string)id != item.id)
                            throw new Exception("Steam 未返回已核实的项目结果。");
                        lock (gate)
                        {
                            item.state = "completed";
                            item.message = "订阅与安装已核实";
                            snapshot.completedItems++;
                            Changed();
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e)
                    {
                        lock (gate)
                        {
                            item.state = "failed";
                            item.message = LauncherJournal.Sanitize(e.Message);
                            snapshot.message = item.message;
                            Changed();
                        }
                        journal.Update(-1, item.id + " · " + e.Message);
                    }
                }
                token.ThrowIfCancellationRequested();
                lock (gate)
                {
                    // With 3 items: 3 completed gives completed with progress 100, 1 gives
                    // partial, 0 gives failed. An empty manifest gives 0 == 0 and so completed.
                    snapshot.state = snapshot.completedItems == snapshot.totalItems ? "completed" :
                        (snapshot.completedItems == 0 ? "failed" : "partial");
                    snapshot.currentItem = "";
                    snapshot.progress = snapshot.state == "completed" ? 100 : -1;
                    snapshot.message = snapshot.state == "completed" ? "所有项目订阅与安装已核实。" : "部分项目未完成，请检查各项结果。";
                }
            }
            catch (OperationCanceledException)
            {
                lock (gate)
                {
                    snapshot.state = "cancelled";
                    snapshot.message = "已取消；已完成的订阅和文件保留。";
                    snapshot.progress = -1;
                    // Only the item in progress becomes cancelled; items not reached stay pending.
                    foreach (Item item in snapshot.items.Where(i => i.state == "running"))
                        item.state = "cancelled";
                }
            }
            catch (Exception e)
            {
                lock (gate)
                {
                    snapshot.state = "failed";
                    snapshot.progress = -1;
                    snapshot.message = LauncherJournal.Sanitize(e.Message);
                }
            }
            finally
            {
                // Saving, closing the journal and publishing run on every exit path; a failure in
                // either write turns the state into failed but is not rethrown.
                try { lock (gate) Save(); }
                catch (Exception e) { lock (gate) { snapshot.state = "failed"; snapshot.message = "任务快照写入失败：" + LauncherJournal.Sanitize(e.Message); } }
                try { journal.Finish(snapshot.state, snapshot.message); }
                catch (Exception e) { lock (gate) { snapshot.state = "failed"; snapshot.message = "任务记录写入失败：" + LauncherJournal.Sanitize(e.Message); } }
                // This single publish carries the final state, since the terminal states set above
                // are not published on their own.
                lock (gate) Changed();
            }
        }

        public object Cancel(string jobId)
        {
            lock (gate)
            {
                // The job id must match the current snapshot, so a stale request cannot cancel a
                // newer job.
                if (snapshot == null || snapshot.jobId != jobId)
                    throw new Exception("准备任务已变化，请刷新。");
                // Cancelling a job that has already finished only returns its status.
                if (worker != null && !worker.IsCompleted)
                    cancellation.Cancel();
                return Copy();
            }
        }

        public void Drain()
        {
            Task active;
            lock (gate)
            {
                // The task is captured under the lock but awaited outside it, because Run needs
                // the gate to finish and would otherwise deadlock.
                active = worker;
                if (active != null && !active.IsCompleted)
                    cancellation.Cancel();
            }
            // Waits at most 10 seconds; on timeout it throws and the task keeps running.
            if (active != null && !active.Wait(10000))
                throw new Exception("工坊准备尚未释放，请稍后重试。");
        }

        public void Dispose()
        {
            // Setting disposed first makes Start refuse new jobs while the current one drains.
            lock (gate) disposed = true;
            Drain();
            lock (gate)
            {
                // If Drain throws, this disposal is skipped.
                if (cancellation != null)
                    cancellation.Dispose();
            }
        }
    }
}
