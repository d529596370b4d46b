/*
 * Runs a core update as a journaled transaction on disk. A task is built in a preparing folder
 * with the signed manifest, the new file bytes, backups of the present baseline files and a Staged
 * journal, then moved into the updates folder in one directory move. Apply rechecks everything and
 * advances the journal through Applying and PendingHealth to Succeeded, replacing files and then
 * the installation record and calling the supplied health check. Any failure releases a candidate
 * process if one was used, then rolls back from the backups or marks the task Conflicted. Plan,
 * Stage, Apply and Recover hold the CoreDeployment.Acquire lock, and any non-terminal task blocks
 * planning and staging until Recover settles it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace SYRONEX
{
    // Durable cross-process update and rollback transaction.  After the destructive phase
    // begins, startup health is mandatory.
    public static class CoreUpdateTransaction
    {
        /// <summary>
        /// Succeeded and RolledBack are the only states that EnsureNoPending, PendingRecovery and
        /// Recover skip. Conflicted is not terminal, so a conflicted task keeps blocking new work
        /// and is retried by Recover.
        /// </summary>
        static bool Terminal(string state) { return state == "Succeeded" || state == "RolledBack"; }

        /// <summary>
        /// Persisted as journal.json in the task folder. Its field names are the JSON keys, so they
        /// must stay in step with the key list that Load passes to ReadStoredObject.
        /// </summary>
        internal sealed class Journal
        {
            /// <summary>
            /// baselineRecord and targetRecord hold exact installation-record bytes as Base64, so
            /// later checks compare bytes, not parsed values. baselineRecord is null when no record
            /// existed at staging time.
            /// </summary>
            public string root, installationId, taskId, nonce, state, baselineRecord, targetRecord, error;
            /// <summary>
            /// Load accepts only 0 or 1. It becomes 1 just before the first file write, and from
            /// then on Rollback restores files instead of only verifying them.
            /// </summary>
            public int started;
            /// <summary>
            /// 1 only when Apply ran with a releaseCandidate callback. A spawned candidate's
            /// outcome must then be settled in candidate.json before recovery can continue.
            /// </summary>
            public int candidateExpected;
            /// <summary>
            /// Baseline paths that were present at staging and copied under old/. Load requires at
            /// most 32 entries, uniqueness ignoring case, and a baseline entry for each one.
            /// </summary>
            public List<string> existed;
        }

        /// <summary>
        /// Every task-relative path is built here, so a task id that CoreDeployment.Id rejects
        /// throws before any path exists.
        /// </summary>
        static string Rel(string task, string tail)
        {
            if (!CoreDeployment.Id(task)) throw new InvalidDataException("Invalid update task ID.");
            return "OrangeLauncherRuntime/CoreUpdates/" + task + "/" + tail;
        }
        static string PathAt(string root, string task, string tail) { return CoreDeployment.Safe(root, Rel(task, tail)); }
        /// <summary>
        /// Rewrites the whole journal. Callers change state and error first and then save, so a
        /// step counts as durable only once this write returns.
        /// </summary>
        static void Save(string root, Journal journal) { CoreDeployment.Atomic(root, Rel(journal.taskId, "journal.json"), CoreDeployment.Utf8.GetBytes(CoreDeployment.Json.Serialize(journal))); }

        static CoreInstallRecord Baseline(string root, Journal j)
        {
            // Null means a fresh install. Otherwise the record bytes captured at staging are
            // decoded and parsed again on each call.
            return j.baselineRecord == null ? null : CoreDeployment.ReadRecord(root, Convert.FromBase64String(j.baselineRecord));
        }
        static CoreInstallRecord TargetRecord(string root, Journal j, CoreManifest manifest)
        {
            // Built once at staging and serialized into targetRecord. Later code compares against
            // those stored bytes, not against a fresh serialization.
            return new CoreInstallRecord { schema = 2, root = root, installationId = j.installationId, version = manifest.version, files = manifest.files };
        }
        static byte[] RecordBytes(CoreInstallRecord record) { return CoreDeployment.Utf8.GetBytes(CoreDeployment.Json.Serialize(record)); }

        /// <summary>
        /// Re-verifies the manifest and signature saved in the task folder rather than any
        /// in-memory copy. The baseline version, or 0.0.0 with no baseline, is passed as the
        /// version argument. Reads are capped at 1 MiB and 4 KiB.
        /// </summary>
        static CoreManifest VerifyStored(string root, Journal j, string key)
        {
            var baseline = Baseline(root, j);
            return CoreReleaseProtocol.Verify(
                CoreDeployment.ReadBytes(PathAt(root, j.taskId, "manifest.json"), 1024 * 1024),
                CoreDeployment.ReadBytes(PathAt(root, j.taskId, "manifest.sig"), 4096), key,
                baseline == null ? "0.0.0" : baseline.version);
        }
        /// <summary>
        /// The .owner marker must read "&lt;installation id&gt;:&lt;task&gt;" before the journal is
        /// even read. Then the stored keys, identity fields, state name, 0/1 flags and existed list
        /// are all checked. Any mismatch throws rather than returning a partial journal.
        /// </summary>
        static Journal Load(string root, string task)
        {
            var installation = CoreDeployment.ReadOwner(root);
            var owner = CoreDeployment.Utf8.GetString(CoreDeployment.ReadBytes(PathAt(root, task, ".owner"), 100));
            if (owner != installation + ":" + task) throw new InvalidDataException("Task ownership marker mismatch.");
            var bytes = CoreDeployment.ReadBytes(PathAt(root, task, "journal.json"), 1024 * 1024);
            // Called for its key validation of the stored JSON. The result is not used, and the
            // journal is deserialized separately below.
            CoreReleaseProtocol.ReadStoredObject(bytes, "root", "installationId", "taskId", "nonce",
                "state", "baselineRecord", "targetRecord", "error", "existed", "started", "candidateExpected");
            var j = CoreDeployment.Json.Deserialize<Journal>(CoreDeployment.Utf8.GetString(bytes));
            // Root, task id and installation id must all equal the caller's values. A journal
            // belonging to another task or installation is therefore refused even if it parses.
            if (j == null || j.root != root || j.taskId != task || j.installationId != installation ||
                !CoreDeployment.Id(j.nonce) || j.existed == null || j.existed.Count > 32 ||
                j.existed.Distinct(StringComparer.OrdinalIgnoreCase).Count() != j.existed.Count ||
                !new[] { "Staged", "Applying", "PendingHealth", "Succeeded", "RollingBack", "RolledBack", "Conflicted" }.Contains(j.state))
                throw new InvalidDataException("Invalid transaction journal.");
            var baseline = Baseline(root, j);
            if (j.started != 0 && j.started != 1) throw new InvalidDataException("Invalid apply phase.");
            if (j.candidateExpected != 0 && j.candidateExpected != 1) throw new InvalidDataException("Invalid candidate phase.");
            // With no baseline, any existed entry is invalid, because there was nothing on disk to
            // back up.
            foreach (var path in j.existed)
                if (baseline == null || !baseline.files.Any(f => f.path == path)) throw new InvalidDataException("Invalid backup ownership.");
            return j;
        }

        /// <summary>
        /// Throws with the blocking task's state. A task whose journal fails to load also throws,
        /// from Load, so an unreadable task blocks work as well.
        /// </summary>
        internal static void EnsureNoPending(string root)
        {
            foreach (var task in TaskIds(root)) { var j = Load(root, task); if (!Terminal(j.state)) throw new CoreUpdateException(j.state, "An unfinished update requires recovery before another operation."); }
        }
        /// <summary>
        /// Returns an empty list before the updates folder first exists. A subfolder whose name is
        /// not a valid id aborts the listing instead of being skipped.
        /// </summary>
        static IEnumerable<string> TaskIds(string root)
        {
            var updates = CoreDeployment.Safe(root, "OrangeLauncherRuntime/CoreUpdates");
            if (!Directory.Exists(updates)) return new string[0];
            var ids = Directory.GetDirectories(updates).Select(Path.GetFileName).ToArray();
            foreach (var id in ids) { if (!CoreDeployment.Id(id)) throw new InvalidDataException("Unknown folder in owned update tasks."); PathAt(root, id, ".owner"); }
            return ids;
        }

        public static CoreUpdatePlan Plan(string root, CoreManifest target) { return Plan(root, target, CoreUpdateTrust.PublicKeyXml); }
        /// <summary>
        /// Under the lock: refuses while any task is unfinished, authenticates the target manifest
        /// against the key and the current record's version, then plans from disk.
        /// </summary>
        public static CoreUpdatePlan Plan(string root, CoreManifest target, string publicKeyXml)
        {
            root = CoreDeployment.Root(root);
            using (CoreDeployment.Acquire(root))
            {
                EnsureNoPending(root);
                var baseline = CoreDeployment.Read(root);
                return PlanLocked(root, CoreDeployment.Authenticate(target, publicKeyXml, baseline.version), baseline);
            }
        }

        /// <summary>
        /// Pure planning with no writes. It is also rerun inside StageLocked and ApplyLocked so the
        /// plan always reflects the files on disk at that moment.
        /// </summary>
        static CoreUpdatePlan PlanLocked(string root, CoreManifest target, CoreInstallRecord baseline)
        {
            // An authenticated corrupt owned record must never degrade into an empty list,
            // which would schedule deletion of every managed file.
            if (baseline != null) CoreDeployment.ValidateBaseline(root, baseline);
            // With no baseline, every target file counts as new and nothing is removed.
            var old = baseline == null ? new List<CoreFile>() : baseline.files;
            var changed = new List<CoreFile>();
            foreach (var file in target.files)
            {
                var full = CoreReleaseProtocol.Target(root, file.path);
                var former = old.SingleOrDefault(f => f.path == file.path);
                // A directory at a target path, or an existing file the baseline does not list,
                // stops planning rather than being overwritten. For example, a stray file already
                // sitting at a path that is new in the target throws here.
                if (Directory.Exists(full) || (former == null && File.Exists(full))) throw new IOException("Unowned target is occupied: " + file.path);
                // Files that already match their target entry are left out, so Bytes counts only
                // data that must be downloaded.
                if (!CoreDeployment.Matches(full, file)) changed.Add(file);
            }
            // Paths are compared with ordinal ==, so a case-only rename shows up as one removal
            // plus one addition.
            return new CoreUpdatePlan
            {
                Changed = changed,
                Removed = old.Where(f => !target.files.Any(t => t.path == f.path)).ToList(),
                Bytes = changed.Sum(f => f.length), Baseline = baseline
            };
        }

        /// <summary>
        /// Requires the same count and, for each planned path, an entry whose length and SHA-256
        /// (compared ignoring case) match the signed metadata. With distinct planned paths, the
        /// count check also rules out extra keys.
        /// </summary>
        internal static void ValidateDownloads(IEnumerable<CoreFile> required, IDictionary<string, byte[]> files)
        {
            var expected = required.ToList();
            if (files == null || files.Count != expected.Count) throw new InvalidDataException("Downloaded file set does not match the update plan.");
            foreach (var file in expected)
            {
                byte[] data;
                if (!files.TryGetValue(file.path, out data) || data == null || data.LongLength != file.length ||
                    !String.Equals(CoreReleaseProtocol.Hash(data), file.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Downloaded bytes do not match signed metadata: " + file.path);
            }
        }

        public static string Stage(string root, CoreManifest target, IDictionary<string, byte[]> changed)
        {
            return Stage(root, target, changed, CoreUpdateTrust.PublicKeyXml);
        }
        public static string Stage(string root, CoreManifest target, IDictionary<string, byte[]> changed, string publicKeyXml)
        {
            return Stage(root, target, changed, null, publicKeyXml);
        }
        /// <summary>
        /// Under the lock: refuses while a task is pending, authenticates the manifest, and stages
        /// with the current record's installation id. checkpoint receives named progress points.
        /// </summary>
        public static string Stage(string root, CoreManifest target, IDictionary<string, byte[]> changed, Action<string> checkpoint,
                                   string publicKeyXml)
        {
            root = CoreDeployment.Root(root);
            using (CoreDeployment.Acquire(root))
            {
                EnsureNoPending(root);
                var baseline = CoreDeployment.Read(root);
                var verified = CoreDeployment.Authenticate(target, publicKeyXml, baseline.version);
                return StageLocked(root, verified, changed, baseline, baseline.installationId, checkpoint);
            }
        }
        /// <summary>
        /// Builds the whole task in a private preparing folder and moves it into the updates area
        /// only at the end. Returns the new task id, which Apply, GetTaskInfo and the health calls
        /// take.
        /// </summary>
        internal static string StageLocked(string root, CoreManifest target, IDictionary<string, byte[]> changed,
                                           CoreInstallRecord baseline, string installationId, Action<string> checkpoint = null)
        {
            // Replans here instead of trusting a plan the caller obtained earlier outside this
            // lock.
            var plan = PlanLocked(root, target, baseline);
            ValidateDownloads(plan.Changed, changed);
            // Clone gives each array its own copy of the bytes. The second check validates exactly
            // the arrays that will be written, so the caller changing its arrays after the first
            // check has no effect on the staged files.
            var copied = changed.ToDictionary(x => x.Key, x => (byte[])x.Value.Clone());
            ValidateDownloads(plan.Changed, copied);
            // The task id and the nonce are two independent random GUIDs in 32-digit "N" form. The
            // nonce is what health and candidate receipts must carry.
            var task = Guid.NewGuid().ToString("N");
            var preparing = "OrangeLauncherRuntime/CorePreparing/" + task;
            Func<string, string> R = tail => preparing + "/" + tail;
            // baselineRecord stores the raw record file bytes, not a reserialized object, so later
            // byte comparisons catch any edit to the file.
            var j = new Journal
            {
                root = root, installationId = installationId, taskId = task, nonce = Guid.NewGuid().ToString("N"),
                state = "Staged", existed = new List<string>(),
                baselineRecord = baseline == null ? null : Convert.ToBase64String(CoreDeployment.ReadBytes(CoreDeployment.Safe(root, "orange-installation.json"), 1024 * 1024))
            };
            // The owner marker is written first, in the "<installation id>:<task>" form that Load
            // insists on.
            CoreDeployment.WriteNew(root, R(".owner"), CoreDeployment.Utf8.GetBytes(installationId + ":" + task));
            Checkpoint(checkpoint, "staging-started");
            CoreDeployment.WriteNew(root, R("manifest.json"), target.VerifiedEnvelope.Raw);
            CoreDeployment.WriteNew(root, R("manifest.sig"), target.VerifiedEnvelope.Signature);
            // New bytes are kept under new/ with their relative paths. Apply and rollback copy
            // from them rather than moving them, so they stay available.
            foreach (var f in copied) CoreDeployment.WriteNew(root, R("new/" + f.Key), f.Value);
            if (baseline != null)
                foreach (var file in baseline.files)
                {
                    var path = CoreReleaseProtocol.Target(root, file.path);
                    // Baseline files already missing on disk get no backup and stay out of
                    // existed. Rollback then deletes anything that appears there instead of
                    // restoring it.
                    if (File.Exists(path))
                    {
                        CoreDeployment.RequireFile(root, file.path, file);
                        // Reads are capped at 64 MiB per file, the same cap ReplaceReleaseFile
                        // uses when reading backups back.
                        var bytes = CoreDeployment.ReadBytes(path, 64 * 1024 * 1024);
                        CoreDeployment.WriteNew(root, R("old/" + file.path), bytes);
                        // The separate backup pass must prove it backed up the same baseline.
                        if (!CoreDeployment.Matches(CoreDeployment.Safe(root, R("old/" + file.path)), file))
                            throw new IOException("Baseline changed during backup.");
                        j.existed.Add(file.path);
                    }
                }
            // Serialized once here; Apply writes exactly these bytes as the new record, and
            // ValidateInstalled compares against them.
            j.targetRecord = Convert.ToBase64String(RecordBytes(TargetRecord(root, j, target)));
            // Saved inside the preparing folder, so the journal is not visible as a task until the
            // directory move below.
            CoreDeployment.Atomic(root, R("journal.json"), CoreDeployment.Utf8.GetBytes(CoreDeployment.Json.Serialize(j)));
            Checkpoint(checkpoint, "staging-ready");
            Directory.CreateDirectory(CoreDeployment.Safe(root, "OrangeLauncherRuntime/CoreUpdates"));
            // A concurrent process either sees no task at all or a fully validated task.
            Directory.Move(CoreDeployment.Safe(root, preparing), CoreDeployment.Safe(root, "OrangeLauncherRuntime/CoreUpdates/" + task));
            return task;
        }

        public static CoreUpdateTaskInfo GetTaskInfo(string root, string taskId) { return GetTaskInfo(root, taskId, CoreUpdateTrust.PublicKeyXml); }
        /// <summary>
        /// Takes no lock. It reloads the journal and re-verifies the manifest and target record,
        /// and it reads health-confirmed only in PendingHealth or Succeeded.
        /// </summary>
        public static CoreUpdateTaskInfo GetTaskInfo(string root, string taskId, string publicKeyXml)
        {
            root = CoreDeployment.Root(root);
            var journal = Load(root, taskId);
            var target = VerifyStored(root, journal, publicKeyXml);
            ValidateTargetRecord(root, journal, target);
            var receiptPath = PathAt(root, taskId, "health-confirmed");
            HealthReceipt receipt = null;
            if (journal.state == "PendingHealth" || journal.state == "Succeeded")
                if (File.Exists(receiptPath))
                {
                    var receiptBytes = CoreDeployment.ReadBytes(receiptPath, 8192);
                    CoreReleaseProtocol.ReadStoredObject(receiptBytes, "nonce", "path", "pid", "startTicks");
                    receipt = CoreDeployment.Json.Deserialize<HealthReceipt>(CoreDeployment.Utf8.GetString(receiptBytes));
                }
            // A receipt counts only if its nonce matches the journal's, pid and start ticks are
            // positive, and the image path is rooted. Otherwise the result reports not confirmed,
            // with pid and ticks 0 and a null path.
            bool receiptValid = receipt != null && receipt.nonce == journal.nonce &&
                                receipt.pid > 0 && receipt.startTicks > 0 && Path.IsPathRooted(receipt.path);
            return new CoreUpdateTaskInfo
            {
                TaskId = taskId, Root = root, Directory = CoreDeployment.Safe(root, "OrangeLauncherRuntime/CoreUpdates/" + taskId),
                InstallationId = journal.installationId, Version = target.version, State = journal.state, Nonce = journal.nonce, Error = journal.error,
                HealthConfirmed = receiptValid, HealthPid = receiptValid ? receipt.pid : 0,
                HealthStartTicks = receiptValid ? receipt.startTicks : 0, HealthPath = receiptValid ? receipt.path : null
            };
        }

        /// <summary>
        /// Compares the stored target record field by field with the re-verified manifest: schema
        /// 2, root (ignoring case), installation id, version, and the file list pairwise on path,
        /// sha256, url and length. A journal whose target record strays from the signed release is
        /// rejected.
        /// </summary>
        static void ValidateTargetRecord(string root, Journal j, CoreManifest target)
        {
            var values = CoreReleaseProtocol.ReadStoredObject(Convert.FromBase64String(j.targetRecord),
                "schema", "root", "installationId", "version", "files");
            var files = CoreReleaseProtocol.Files(values["files"]);
            // The Zip comparison is order-sensitive, so the same files listed in a different order
            // fail.
            if (!(values["schema"] is long) || (long)values["schema"] != 2 ||
                !String.Equals(values["root"] as string, root, StringComparison.OrdinalIgnoreCase) ||
                values["installationId"] as string != j.installationId || values["version"] as string != target.version ||
                files.Count != target.files.Count || !files.Zip(target.files, (a, b) => a.path == b.path && a.sha256 == b.sha256 && a.url == b.url && a.length == b.length).All(b => b))
                throw new InvalidDataException("Journal target record differs from signed release.");
        }
        public static string HealthArguments(string root, string taskId) { return HealthArguments(root, taskId, CoreUpdateTrust.PublicKeyXml); }
        /// <summary>
        /// Returns the command line for the health startup: the flag, the quoted root, the task id
        /// and the nonce. It is allowed only while the task is Staged, Applying or PendingHealth.
        /// </summary>
        public static string HealthArguments(string root, string taskId, string publicKeyXml)
        {
            var info = GetTaskInfo(root, taskId, publicKeyXml);
            if (info.State != "Staged" && info.State != "Applying" && info.State != "PendingHealth")
                throw new InvalidDataException("Task is not awaiting health startup.");
            return "--core-update-health \"" + info.Root + "\" " + taskId + " " + info.Nonce;
        }

        public static void ConfirmHealth(string root, string taskId, string nonce) { ConfirmHealth(root, taskId, nonce, CoreUpdateTrust.PublicKeyXml); }
        /// <summary>
        /// Runs in the started process and takes no lock. It requires PendingHealth and the
        /// journal's nonce, checks installed files and record against the target, then stores this
        /// process's id, start ticks and image path as the receipt.
        /// </summary>
        public static void ConfirmHealth(string root, string taskId, string nonce, string publicKeyXml)
        {
            root = CoreDeployment.Root(root);
            var journal = Load(root, taskId);
            var target = VerifyStored(root, journal, publicKeyXml);
            ValidateTargetRecord(root, journal, target);
            if (journal.state != "PendingHealth" || journal.nonce != nonce) throw new InvalidDataException("Health task or nonce is not pending.");
            ValidateInstalled(root, journal, target);
            using (var current = Process.GetCurrentProcess())
            {
                var receipt = new HealthReceipt
                {
                    nonce = nonce, pid = current.Id,
                    startTicks = MonoProcessIdentity.Started(current),
                    path = MonoProcessIdentity.Image(current)
                };
                CoreDeployment.Atomic(root, Rel(taskId, "health-confirmed"), CoreDeployment.Utf8.GetBytes(CoreDeployment.Json.Serialize(receipt)));
            }
        }

        /// <summary>
        /// Stored as health-confirmed; its keys must match the list GetTaskInfo passes to
        /// ReadStoredObject.
        /// </summary>
        sealed class HealthReceipt { public string nonce, path; public int pid; public long startTicks; }
        /// <summary>
        /// Stored as candidate.json. The state goes from Starting to Started when the spawned
        /// process is recorded, or to Absent when the spawn is settled as not running.
        /// </summary>
        sealed class CandidateReceipt { public string nonce, path, state; public int pid; public long startTicks; }

        public static CoreUpdateResult Apply(string root, string taskId, Func<string, bool> health, Action<string> checkpoint = null)
        {
            return Apply(root, taskId, health, checkpoint, CoreUpdateTrust.PublicKeyXml);
        }
        /// <summary>
        /// Takes the lock and applies a Staged task. health receives the installed launcher path
        /// and must return true for the task to reach Succeeded.
        /// </summary>
        public static CoreUpdateResult Apply(string root, string taskId, Func<string, bool> health,
                                             Action<string> checkpoint, string publicKeyXml)
        {
            root = CoreDeployment.Root(root);
            using (CoreDeployment.Acquire(root)) return ApplyLocked(root, taskId, health, checkpoint, publicKeyXml);
        }
        /// <summary>
        /// Like Apply, but a candidate process is expected: candidateExpected becomes 1 at
        /// PendingHealth, and on failure releaseCandidate runs before any rollback.
        /// </summary>
        internal static CoreUpdateResult ApplyWithRelease(string root, string taskId, Func<string, bool> health,
                                                          Action releaseCandidate, string key)
        {
            root = CoreDeployment.Root(root);
            using (CoreDeployment.Acquire(root)) return ApplyLocked(root, taskId, health, null, key, releaseCandidate);
        }
        /// <summary>
        /// Records spawn intent before a candidate starts: state Starting, the journal nonce, the
        /// expected launcher path, and pid and ticks left at 0. It requires PendingHealth with a
        /// candidate expected.
        /// </summary>
        internal static void BeginCandidate(string root, string task, string key)
        {
            var j = Load(root, task); VerifyStored(root, j, key);
            if (j.state != "PendingHealth" || j.candidateExpected != 1) throw new IOException("Candidate is not pending.");
            CoreDeployment.WriteNew(root, Rel(task, "candidate.json"), CoreDeployment.Utf8.GetBytes(CoreDeployment.Json.Serialize(
                new CandidateReceipt { nonce = j.nonce, path = CoreReleaseProtocol.Target(root, "橙子启动器.exe"), state = "Starting" })));
        }
        /// <summary>
        /// After the spawn, upgrades the Starting receipt to Started with the child's pid and start
        /// ticks. This happens only when the child's image path matches the recorded intent.
        /// </summary>
        internal static void RecordCandidate(string root, string task, Process child, string key)
        {
            var j = Load(root, task); VerifyStored(root, j, key);
            var receipt = ReadCandidate(root, j);
            if (receipt == null || receipt.state != "Starting") throw new IOException("Candidate spawn intent missing.");
            if (!CoreDeployment.SamePath(MonoProcessIdentity.Image(child), receipt.path)) throw new IOException("Candidate executable differs from intent.");
            receipt.pid = child.Id; receipt.startTicks = MonoProcessIdentity.Started(child); receipt.state = "Started";
            CoreDeployment.Atomic(root, Rel(task, "candidate.json"), CoreDeployment.Utf8.GetBytes(CoreDeployment.Json.Serialize(receipt)));
        }
        /// <summary>
        /// Settles the candidate as not running. It does nothing when no candidate was expected.
        /// Otherwise it writes an Absent receipt with zero pid and ticks, creating one from the
        /// nonce and launcher path if the file is missing, which unblocks RequireCandidateAbsent.
        /// </summary>
        internal static void ResolveCandidateAbsent(string root, string task, string key)
        {
            var j = Load(root, task); ValidateTargetRecord(root, j, VerifyStored(root, j, key));
            if (j.candidateExpected == 0) return;
            if (j.state != "PendingHealth") throw new IOException("Candidate resolution is not pending.");
            var receipt = File.Exists(PathAt(root, task, "candidate.json"))
                ? ReadCandidate(root, j)
                : new CandidateReceipt { nonce = j.nonce, path = CoreReleaseProtocol.Target(root, "橙子启动器.exe") };
            receipt.state = "Absent"; receipt.pid = 0; receipt.startTicks = 0;
            CoreDeployment.Atomic(root, Rel(task, "candidate.json"), CoreDeployment.Utf8.GetBytes(CoreDeployment.Json.Serialize(receipt)));
        }
        static CandidateReceipt ReadCandidate(string root, Journal j)
        {
            var path = PathAt(root, j.taskId, "candidate.json");
            // A missing receipt is accepted, as null, only when no candidate was expected.
            // Otherwise the outcome is unknown and recovery stays blocked.
            if (!File.Exists(path)) { if (j.candidateExpected != 0) throw new IOException("Candidate spawn outcome is unresolved; recovery is blocked."); return null; }
            var bytes = CoreDeployment.ReadBytes(path, 8192);
            CoreReleaseProtocol.ReadStoredObject(bytes, "nonce", "path", "pid", "startTicks", "state");
            var receipt = CoreDeployment.Json.Deserialize<CandidateReceipt>(CoreDeployment.Utf8.GetString(bytes));
            // Two shapes pass: Starting or Absent with pid and ticks both 0, or Started with both
            // positive. For example, Started with pid 0 throws, and so does Absent with pid 12.
            // The nonce and launcher path must also match.
            if (receipt == null || receipt.nonce != j.nonce || !CoreDeployment.SamePath(receipt.path, CoreReleaseProtocol.Target(root, "橙子启动器.exe")) ||
                ((receipt.state != "Starting" && receipt.state != "Absent") || receipt.pid != 0 || receipt.startTicks != 0) &&
                (receipt.state != "Started" || receipt.pid <= 0 || receipt.startTicks <= 0)) throw new IOException("Invalid durable candidate ownership.");
            return receipt;
        }

        /// <summary>
        /// Called from the candidate process. Its own pid, start ticks and image path must all
        /// equal the Started receipt, so only the recorded process passes.
        /// </summary>
        internal static void AssertCandidateStartup(string root, string task, string key)
        {
            var j = Load(root, task); VerifyStored(root, j, key);
            var receipt = ReadCandidate(root, j);
            using (var current = Process.GetCurrentProcess())
                if (receipt == null || receipt.state != "Started" || receipt.pid != current.Id ||
                    receipt.startTicks != MonoProcessIdentity.Started(current) ||
                    !CoreDeployment.SamePath(receipt.path, MonoProcessIdentity.Image(current))) throw new IOException("Candidate identity is not durably recorded.");
        }

        /// <summary>
        /// Returns when no receipt exists, the receipt is Absent, the pid is gone, the process has
        /// exited, or the pid now belongs to a process with other start ticks (a reused pid). A
        /// Starting receipt, or a live process with the recorded ticks, blocks recovery.
        /// </summary>
        static void RequireCandidateAbsent(string root, Journal j)
        {
            var receipt = ReadCandidate(root, j);
            if (receipt == null || receipt.state == "Absent") return;
            if (receipt.state != "Started") throw new IOException("Candidate spawn outcome is unresolved; recovery is blocked.");
            Process process;
            try { process = Process.GetProcessById(receipt.pid); }
            catch (ArgumentException) { return; }
            using (process)
            {
                if (process.HasExited) return;
                DateTime start = process.StartTime;
                if (MonoProcessIdentity.Started(process) != receipt.startTicks) return;
            }
            throw new IOException("Recorded candidate is still alive or cannot be safely released; recovery is blocked.");
        }

        /// <summary>
        /// Two phases. The preflight writes nothing except a Conflicted journal on failure. The
        /// destructive phase, from Applying onward, answers any failure with candidate release and
        /// rollback.
        /// </summary>
        internal static CoreUpdateResult ApplyLocked(string root, string taskId, Func<string, bool> health,
                                                     Action<string> checkpoint, string key, Action releaseCandidate = null)
        {
            if (health == null) throw new ArgumentNullException("health");
            var j = Load(root, taskId);
            // Only a Staged task may be applied; anything further along must go through Recover.
            if (j.state != "Staged") throw new CoreUpdateException(j.state, "This task cannot be applied again.");
            CoreManifest target; CoreUpdatePlan plan; CoreInstallRecord baseline;
            try
            {
                target = VerifyStored(root, j, key); ValidateTargetRecord(root, j, target);
                baseline = Baseline(root, j); ValidateOriginalRecord(root, j);
                // Every baseline or target path must still be in its staging-time state: existed
                // paths matching the baseline, all others empty. This also holds for target files
                // planned as unchanged.
                foreach (var path in (baseline == null ? Enumerable.Empty<string>() : baseline.files.Select(f => f.path)).Union(target.files.Select(f => f.path)))
                    RequireOriginal(root, j, baseline, path);
                // Replanning from the verified disk state gives the files to write and remove.
                plan = PlanLocked(root, target, baseline);
                ValidateBackup(root, j, baseline);
                // Both the backups and the staged new bytes must still match their metadata before
                // anything is replaced.
                foreach (var file in plan.Changed) if (!CoreDeployment.Matches(PathAt(root, taskId, "new/" + file.path), file)) throw new InvalidDataException("Staged bytes changed: " + file.path);
            }
            catch (Exception ex)
            {
                // Preflight failures leave files untouched but mark the task Conflicted with a
                // "Preflight:" error, so it blocks further work until Recover. If that save also
                // fails, both exceptions are wrapped together.
                j.state = "Conflicted"; j.error = "Preflight: " + ex.Message;
                try { Save(root, j); }
                catch (Exception saveEx) { throw new CoreUpdateException("Conflicted", j.error + "; diagnostic journal could not be saved: " + saveEx.Message, new AggregateException(ex, saveEx)); }
                throw new CoreUpdateException("Conflicted", j.error, ex);
            }
            try
            {
                Checkpoint(checkpoint, "staged");
                // started is saved before the first write, so from here a crash or error leads
                // Rollback to restore files, not just check them.
                j.state = "Applying"; j.started = 1; Save(root, j);
                foreach (var file in plan.Changed)
                {
                    RequireOriginal(root, j, baseline, file.path);
                    // The path is checked before the copy and again inside the prepared hook,
                    // after the copy exists and right before the swap. A change made at either
                    // point stops the update.
                    ReplaceReleaseFile(root, j, "new", file, () => { Checkpoint(checkpoint, "prepared:" + file.path); RequireOriginal(root, j, baseline, file.path); });
                    Checkpoint(checkpoint, "replaced:" + file.path);
                }
                foreach (var file in plan.Removed)
                {
                    RequireOriginal(root, j, baseline, file.path);
                    var path = CoreReleaseProtocol.Target(root, file.path);
                    // Removed files are deleted only after the same check; a removed file already
                    // missing is skipped.
                    if (File.Exists(path)) File.Delete(path);
                    Checkpoint(checkpoint, "replaced:" + file.path);
                }
                ValidateOriginalRecord(root, j);
                // The record is replaced last. The staging-time record must still be
                // byte-identical before the write and inside its prepared hook.
                CoreDeployment.Atomic(root, "orange-installation.json", Convert.FromBase64String(j.targetRecord),
                    () => { Checkpoint(checkpoint, "record-prepared"); ValidateOriginalRecord(root, j); });
                Checkpoint(checkpoint, "record-committed");
                // PendingHealth is saved before health runs, so a crash during the health check
                // leaves a non-terminal task that Recover rolls back.
                j.state = "PendingHealth"; j.candidateExpected = releaseCandidate == null ? 0 : 1; Save(root, j);
                ValidateInstalled(root, j, target);
                if (!health(CoreReleaseProtocol.Target(root, "橙子启动器.exe")))
                    throw new IOException("Updated launcher did not confirm healthy startup.");
                // Installed state is checked both before and after the health callback, and a
                // false result takes the rollback path.
                ValidateInstalled(root, j, target);
                j.state = "Succeeded"; Save(root, j);
                return Result(j);
            }
            catch (Exception ex)
            {
                j.error = ex.Message;
                // A possibly running candidate is released first. If release throws, the installed
                // files are kept and the task becomes Conflicted instead of rolling back
                // underneath it.
                if (releaseCandidate != null) { try { releaseCandidate(); } catch (Exception releaseEx) { j.state = "Conflicted"; j.error = "Candidate release failed; installed files retained: " + releaseEx.Message; Save(root, j); throw new CoreUpdateException("Conflicted", j.error, releaseEx); } }
                try { Rollback(root, j, target, checkpoint); }
                catch (Exception rollbackEx)
                {
                    j.state = "Conflicted"; j.error = "Apply: " + ex.Message + "; recovery: " + rollbackEx.Message;
                    try { Save(root, j); } catch (Exception) {}
                    throw new CoreUpdateException("Conflicted", j.error, rollbackEx);
                }
                // Even a successful rollback reaches the caller as a CoreUpdateException, with
                // state RolledBack and the original cause attached.
                throw new CoreUpdateException("RolledBack", "Update failed; previous installation restored. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Optional progress hook. An exception thrown from it aborts the current step like any
        /// other failure, which is how callers interrupt at named points such as
        /// "prepared:&lt;path&gt;".
        /// </summary>
        static void Checkpoint(Action<string> action, string name) { if (action != null) action(name); }
        static CoreUpdateResult Result(Journal j) { return new CoreUpdateResult { TaskId = j.taskId, State = j.state, Message = j.error }; }
        /// <summary>
        /// With no baseline record, any file or directory at the record path is a conflict.
        /// Otherwise the file must equal the captured bytes exactly.
        /// </summary>
        static void ValidateOriginalRecord(string root, Journal j)
        {
            var path = CoreDeployment.Safe(root, "orange-installation.json");
            if (j.baselineRecord == null) { if (File.Exists(path) || Directory.Exists(path)) throw new IOException("An independent installation record appeared."); return; }
            // A valid replacement is still independent interference; a checkpoint cannot adopt it.
            if (!File.Exists(path) || !CoreDeployment.ReadBytes(path, 1024 * 1024).SequenceEqual(Convert.FromBase64String(j.baselineRecord))) throw new IOException("Installation record changed independently.");
        }
        /// <summary>
        /// Checks one relative path against its staging-time state. An existed path must match its
        /// baseline entry; any other path must hold neither a file nor a directory. For example, a
        /// new target file that something else already wrote makes this throw.
        /// </summary>
        static void RequireOriginal(string root, Journal j, CoreInstallRecord baseline, string relative)
        {
            var path = CoreReleaseProtocol.Target(root, relative);
            var old = baseline == null ? null : baseline.files.SingleOrDefault(f => f.path == relative);
            if (j.existed.Contains(relative))
            {
                if (old == null || !CoreDeployment.Matches(path, old)) throw new IOException("Baseline changed: " + relative);
            }
            else if (File.Exists(path) || Directory.Exists(path)) throw new IOException("Previously absent file appeared: " + relative);
        }
        static void ValidateBackup(string root, Journal j, CoreInstallRecord baseline)
        {
            // Load guarantees each existed path is in the baseline, so Single locates its entry
            // for the backup comparison.
            foreach (var path in j.existed)
                if (!CoreDeployment.Matches(PathAt(root, j.taskId, "old/" + path), baseline.files.Single(f => f.path == path)))
                    throw new IOException("Rollback backup changed: " + path);
        }
        /// <summary>
        /// Copies a stored file from area new/ or old/ into a fresh move-&lt;guid&gt; file in the
        /// task folder, runs the prepared hook, then swaps the copy into place. File.Replace is
        /// used over an existing file and File.Move otherwise. The stored copy itself stays in
        /// place.
        /// </summary>
        static void ReplaceReleaseFile(string root, Journal j, string area, CoreFile file, Action prepared = null)
        {
            var backup = PathAt(root, j.taskId, area + "/" + file.path);
            if (!CoreDeployment.Matches(backup, file)) throw new IOException("Stored file changed: " + file.path);
            var staged = Rel(j.taskId, "move-" + Guid.NewGuid().ToString("N"));
            var bytes = CoreDeployment.ReadBytes(backup, 64 * 1024 * 1024);
            // Hashing the bytes actually read catches a change between the Matches check and the
            // read.
            if (bytes.LongLength != file.length || !String.Equals(CoreReleaseProtocol.Hash(bytes), file.sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Stored file changed while reading.");
            CoreDeployment.WriteNew(root, staged, bytes);
            if (prepared != null) prepared();
            var path = CoreReleaseProtocol.Target(root, file.path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            path = CoreReleaseProtocol.Target(root, file.path);
            if (Directory.Exists(path)) throw new IOException("Directory occupies release target.");
            if (File.Exists(path)) File.Replace(CoreDeployment.Safe(root, staged), path, null);
            else File.Move(CoreDeployment.Safe(root, staged), path);
        }
        /// <summary>
        /// Every target file must be present and matching, every baseline path dropped by the
        /// target must be empty, and the record must equal targetRecord byte for byte.
        /// </summary>
        static void ValidateInstalled(string root, Journal j, CoreManifest target)
        {
            foreach (var file in target.files) CoreDeployment.RequireFile(root, file.path, file);
            var baseline = Baseline(root, j);
            if (baseline != null)
                foreach (var file in baseline.files.Where(f => !target.files.Any(n => n.path == f.path)))
                {
                    var path = CoreReleaseProtocol.Target(root, file.path);
                    if (File.Exists(path) || Directory.Exists(path)) throw new IOException("Removed file unexpectedly exists.");
                }
            if (!CoreDeployment.ReadBytes(CoreDeployment.Safe(root, "orange-installation.json"), 1024 * 1024).SequenceEqual(Convert.FromBase64String(j.targetRecord)))
                throw new IOException("Committed record changed.");
        }
        /// <summary>
        /// During rollback a path may hold its baseline version (if it existed) or its target
        /// version, or nothing. Any other file, or a directory, is a conflict.
        /// </summary>
        static void ValidateRollbackFile(string root, Journal j, string relative, CoreFile old, CoreFile next)
        {
            var path = CoreReleaseProtocol.Target(root, relative);
            bool expectedPrevious = j.existed.Contains(relative) && old != null && CoreDeployment.Matches(path, old);
            bool stagedTarget = next != null && CoreDeployment.Matches(path, next);
            if (Directory.Exists(path) || (File.Exists(path) && !expectedPrevious && !stagedTarget)) throw new IOException("Rollback conflict: " + relative);
        }
        /// <summary>
        /// Accepts a missing record, or one whose bytes equal either the baseline or the target
        /// record; comparing Base64 strings compares the bytes.
        /// </summary>
        static void ValidateRollbackRecord(string root, Journal j)
        {
            var path = CoreDeployment.Safe(root, "orange-installation.json");
            if (Directory.Exists(path)) throw new IOException("Rollback record is a directory.");
            if (File.Exists(path))
            {
                var current = Convert.ToBase64String(CoreDeployment.ReadBytes(path, 1024 * 1024));
                if (current != j.baselineRecord && current != j.targetRecord)
                    throw new IOException("Rollback installation record conflict.");
            }
        }
        /// <summary>
        /// Refuses while a candidate may be live. With started 0 nothing was touched, so it only
        /// verifies the staging-time state and marks RolledBack. Otherwise it validates every path
        /// and the record, saves RollingBack, restores or deletes each path, then restores or
        /// deletes the record.
        /// </summary>
        static void Rollback(string root, Journal j, CoreManifest target, Action<string> checkpoint = null)
        {
            RequireCandidateAbsent(root, j);
            var baseline = Baseline(root, j); ValidateBackup(root, j, baseline);
            var old = baseline == null ? new List<CoreFile>() : baseline.files;
            var paths = old.Select(f => f.path).Union(target.files.Select(f => f.path)).ToArray();
            if (j.started == 0)
            {
                ValidateOriginalRecord(root, j);
                foreach (var path in paths) RequireOriginal(root, j, baseline, path);
                j.state = "RolledBack"; Save(root, j); return;
            }
            // All paths are validated before RollingBack is saved, so a conflict found here leaves
            // the journal state for the caller to mark Conflicted.
            foreach (var renamed in paths)
                ValidateRollbackFile(root, j, renamed, old.SingleOrDefault(f => f.path == renamed), target.files.SingleOrDefault(f => f.path == renamed));
            ValidateRollbackRecord(root, j);
            j.state = "RollingBack"; Save(root, j);
            foreach (var relative in paths)
            {
                var path = CoreReleaseProtocol.Target(root, relative);
                var prior = old.SingleOrDefault(f => f.path == relative);
                var expected = target.files.SingleOrDefault(f => f.path == relative);
                ValidateRollbackFile(root, j, relative, prior, expected);
                // Files already matching the baseline are skipped, so a rerun after an interrupted
                // rollback only repeats the remaining work.
                if (j.existed.Contains(relative)) { if (!CoreDeployment.Matches(path, prior)) ReplaceReleaseFile(root, j, "old", prior, () => { Checkpoint(checkpoint, "rollback-prepared:" + relative); ValidateRollbackFile(root, j, relative, prior, expected); }); }
                else if (File.Exists(path)) File.Delete(CoreReleaseProtocol.Target(root, relative));
            }
            ValidateRollbackRecord(root, j);
            // With no baseline record, the record file is deleted. Otherwise the captured bytes
            // are written back and rechecked inside the write hook.
            if (j.baselineRecord == null) { if (File.Exists(CoreDeployment.Safe(root, "orange-installation.json"))) File.Delete(CoreDeployment.Safe(root, "orange-installation.json")); }
            else CoreDeployment.Atomic(root, "orange-installation.json", Convert.FromBase64String(j.baselineRecord), () => { Checkpoint(checkpoint, "rollback-record-prepared"); ValidateRollbackRecord(root, j); });
            j.state = "RolledBack"; Save(root, j);
        }

        public static List<CoreUpdateResult> Recover(string root) { return Recover(root, CoreUpdateTrust.PublicKeyXml); }

        /// <summary>
        /// Takes no lock. It lists up to 20 tasks that had a baseline, newest first by journal
        /// write time, after re-verifying each one, so one invalid task makes the whole call throw.
        /// </summary>
        internal static List<CoreUpdateResult> History(string root, string key)
        {
            root = CoreDeployment.Root(root);
            CoreDeployment.ReadAuthenticated(root, key);
            var all = new List<CoreUpdateResult>();
            foreach (var task in TaskIds(root))
            {
                var j = Load(root, task);
                // Tasks staged without a prior record are left out of history.
                if (j.baselineRecord == null) continue;
                var manifest = VerifyStored(root, j, key);
                ValidateTargetRecord(root, j, manifest);
                CoreDeployment.AuthenticateRecord(root, Baseline(root, j), key);
                all.Add(new CoreUpdateResult { TaskId = task, State = j.state, Version = manifest.version,
                    Message = j.error ?? "", UpdatedUtc = File.GetLastWriteTimeUtc(PathAt(root, task, "journal.json")).ToString("o") });
            }
            // The round-trip "o" strings of UTC times sort chronologically under ordinal
            // comparison.
            return all.OrderByDescending(r => r.UpdatedUtc, StringComparer.Ordinal).Take(20).ToList();
        }

        /// <summary>
        /// Takes no lock. It returns the first non-terminal task, after verifying it and confirming
        /// no candidate is live, or null when every task is terminal.
        /// </summary>
        internal static string PendingRecovery(string root, string key)
        {
            foreach (var task in TaskIds(root))
            {
                var j = Load(root, task);
                if (Terminal(j.state)) continue;
                ValidateTargetRecord(root, j, VerifyStored(root, j, key));
                RequireCandidateAbsent(root, j);
                return task;
            }
            return null;
        }

        /// <summary>
        /// For a pending task, returns the baseline entry for the helper executable, with source
        /// set to its old/ backup path. It throws if the task is terminal, a candidate may be live,
        /// there is no baseline, authentication fails, or the backup does not match.
        /// </summary>
        internal static CoreFile RecoveryHelper(string root, string task, string key, out string source)
        {
            var j = Load(root, task); ValidateTargetRecord(root, j, VerifyStored(root, j, key));
            if (Terminal(j.state)) throw new IOException("Recovery is no longer pending.");
            RequireCandidateAbsent(root, j);
            var baseline = Baseline(root, j);
            if (baseline == null) throw new IOException("Recovery has no previous installed helper.");
            CoreDeployment.AuthenticateRecord(root, baseline, key);
            var helper = baseline.files.Single(f => f.path == "橙子更新助手.exe");
            source = PathAt(root, task, "old/" + helper.path);
            if (!CoreDeployment.Matches(source, helper)) throw new IOException("Recovery helper backup is not authenticated.");
            return helper;
        }

        /// <summary>
        /// Under the lock, rolls back each non-terminal task, including Conflicted ones, in
        /// directory order. The first failure marks that task Conflicted and throws, leaving later
        /// tasks unprocessed.
        /// </summary>
        public static List<CoreUpdateResult> Recover(string root, string publicKeyXml)
        {
            root = CoreDeployment.Root(root);
            using (CoreDeployment.Acquire(root))
            {
                var records = new List<CoreUpdateResult>();
                foreach (var task in TaskIds(root))
                {
                    var j = Load(root, task);
                    if (Terminal(j.state)) continue;
                    try
                    {
                        var target = VerifyStored(root, j, publicKeyXml); ValidateTargetRecord(root, j, target);
                        // A default message is set only when the journal has none, so an earlier
                        // failure cause is kept.
                        if (String.IsNullOrEmpty(j.error)) j.error = "Update was interrupted before durable success; previous version restored.";
                        Rollback(root, j, target);
                    }
                    catch (Exception ex)
                    {
                        j.state = "Conflicted"; j.error = ex.Message;
                        try { Save(root, j); } catch {}
                        records.Add(Result(j));
                        throw new CoreUpdateException("Conflicted", "Recovery conflict; retained owned backups. " + ex.Message, ex);
                    }
                    records.Add(Result(j));
                }
                return records;
            }
        }
    }
}
