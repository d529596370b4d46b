/*
 * Previews and applies a copy of a rectangular region of saved map chunks from one save to
 * another. Preview builds a Plan inside SaveBackups.StoppedWorldPair: it maps the tile rectangle
 * to 8-tile chunks, hashes every input file it depends on, converts each chunk through
 * SafehouseTransferFormat to count items, and issues a stamp whose Plan stays in memory for 15
 * minutes. Apply consumes that stamp once and rebuilds the Plan from the files on disk. It
 * proceeds only if the rebuilt fingerprint matches, then lets SaveBackups.EditWorld run Patch to
 * stage the converted chunks and Verify to check that the inputs are unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX
{
    sealed class SafehouseTransfer : IDisposable
    {
        /// <summary>
        /// Guards the disposed flag and the previews dictionary, which Preview, Apply and Dispose
        /// can touch from different threads.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Issued previews keyed by their stamp string; Apply removes an entry before using it, so
        /// each stamp works once.
        /// </summary>
        private readonly Dictionary<string, Plan> previews = new Dictionary<string, Plan>(StringComparer.Ordinal);
        /// <summary>
        /// Cancelled by Dispose; every Preview and Apply links its token with this one, so
        /// disposing cancels work already in flight.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly Engine e;
        /// <summary>
        /// Full paths captured at construction; Owner compares them with the engine's current
        /// values to detect a switch of version or user directory.
        /// </summary>
        private readonly string game;
        private readonly string user;
        private readonly string data;
        private bool disposed;

        internal SafehouseTransfer(Engine engine)
        {
            e = engine;
            game = Path.GetFullPath(e.Game);
            user = Path.GetFullPath(e.User);
            data = Path.GetFullPath(e.Data);
        }

        /// <summary>
        /// Idempotent: a second call returns early, so the token source is cancelled only once.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                previews.Clear();
                lifetime.Cancel();
            }
        }

        /// <summary>
        /// Runs before work starts and again between steps, so a preview built for one set of
        /// directories cannot be applied after the engine's Game, User or Data path changes. The
        /// comparison ignores case.
        /// </summary>
        private void Owner()
        {
            lock (gate)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("SafehouseTransfer");
                }
            }
            if (!string.Equals(game, Path.GetFullPath(e.Game), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(user, Path.GetFullPath(e.User), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(data, Path.GetFullPath(e.Data), StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("所选版本或用户目录已变化，请重新预览。");
            }
        }

        private static JavaScriptSerializer Json()
        {
            // Raises the length limit to int.MaxValue so large profile objects and fingerprint
            // payloads serialize without hitting the serializer's default cap.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        private static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                // Lower-case hex without dashes, the same format Inspect produces, so the hashes
                // in Build can be compared as strings.
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static void Safe(string path)
        {
            LauncherMaintenance.NoReparse(path);
        }

        /// <summary>
        /// Floor division by 8 that rounds negative tiles down instead of toward zero: -1 gives -1,
        /// -8 gives -1, -9 gives -2, and 15 gives 1. The long arithmetic keeps int.MinValue from
        /// overflowing on negation.
        /// </summary>
        private static int Floor8(int tile)
        {
            return tile < 0 ? (int)(-((-(long)tile + 7L) / 8L)) : tile / 8;
        }

        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string MapPath(int x, int y)
        {
            return "map/" + Number(x) + "/" + Number(y) + ".bin";
        }

        private static string CachePath(int x, int y)
        {
            return "isoregiondata/datachunk_" + Number(x) + "_" + Number(y) + ".bin";
        }

        /// <summary>
        /// Resolves a save-relative path with forward slashes under root. It throws if the result
        /// does not start with root plus a separator, so ".." segments cannot escape the save, and
        /// it also rejects root itself. The result is passed to NoReparse before it is returned.
        /// </summary>
        private static string At(string root, string relative)
        {
            var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("迁移文件路径越界。");
            }
            Safe(full);
            return full;
        }

        /// <summary>
        /// Normalizes two corners in any order into min and max, so (20,5,10,15) becomes minX 10,
        /// minY 5, maxX 20, maxY 15.
        /// </summary>
        private static SafehouseTransferBounds Bounds(int x1, int y1, int x2, int y2)
        {
            return new SafehouseTransferBounds
            {
                minX = Math.Min(x1, x2),
                minY = Math.Min(y1, y2),
                maxX = Math.Max(x1, x2),
                maxY = Math.Max(y1, y2)
            };
        }

        /// <summary>
        /// Returns a view even on failure: any exception other than cancellation is turned into
        /// errors with canTransfer false. Only a transferable view gets a previewStamp.
        /// </summary>
        public SafehouseTransferPreview Preview(string sourceId, string targetId, int minX, int minY, int maxX, int maxY, int marginChunks, CancellationToken cancellation)
        {
            Owner();
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
            {
                var view = new SafehouseTransferPreview
                {
                    sourceId = sourceId,
                    targetId = targetId,
                    requestedBounds = Bounds(minX, minY, maxX, maxY),
                    marginChunks = marginChunks
                };
                try
                {
                    // Only margins 0 and 1 are accepted. The margin widens the chunk range on
                    // every side.
                    if (marginChunks != 0 && marginChunks != 1)
                    {
                        throw new IOException("区域外扩请选择 0 或 1 个区块。");
                    }
                    var plan = SaveBackups.StoppedWorldPair(
                        e,
                        sourceId,
                        targetId,
                        linked.Token,
                        (captured, source, target) => Build(sourceId, targetId, view.requestedBounds, marginChunks, source, target, linked.Token));
                    // The view is replaced by the one Build filled in, so the error path below
                    // also reports the computed bounds and counts.
                    view = plan.view;
                    // Re-checked after the long build, because the engine's directories may have
                    // changed while it ran.
                    Owner();
                    if (view.canTransfer)
                    {
                        var stamp = "housePreview:" + Guid.NewGuid().ToString("N");
                        lock (gate)
                        {
                            if (disposed)
                            {
                                throw new ObjectDisposedException("SafehouseTransfer");
                            }
                            // Expired entries are removed first; if 16 are still live, every
                            // earlier preview is dropped and their stamps stop working.
                            foreach (var expired in previews.Where(pair => DateTime.UtcNow - pair.Value.created > TimeSpan.FromMinutes(15)).Select(pair => pair.Key).ToArray())
                            {
                                previews.Remove(expired);
                            }
                            if (previews.Count >= 16)
                            {
                                previews.Clear();
                            }
                            previews.Add(stamp, plan);
                        }
                        view.previewStamp = stamp;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation reaches the caller instead of being reported as a
                    // preview error.
                    throw;
                }
                catch (Exception error)
                {
                    view.canTransfer = false;
                    view.errors = new[] { error.Message };
                }
                return view;
            }
        }

        /// <summary>
        /// Throws rather than returning an error view. The stamp is removed before the world is
        /// touched, so any failure after that point needs a new preview.
        /// </summary>
        public SafehouseTransferResult Apply(string previewStamp, bool confirmed, CancellationToken cancellation)
        {
            Owner();
            if (!confirmed)
            {
                throw new IOException("迁移需要确认当前预览中的覆盖范围和物品处理结果。");
            }
            Plan issued;
            lock (gate)
            {
                // A null stamp is looked up as an empty string, so it fails as unknown instead of
                // throwing on a null key.
                if (!previews.TryGetValue(previewStamp ?? "", out issued)
                    || DateTime.UtcNow - issued.created > TimeSpan.FromMinutes(15))
                {
                    throw new IOException("迁移预览未由当前窗口签发或已失效，请重新预览。");
                }
                previews.Remove(previewStamp);
            }
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
            {
                return SaveBackups.StoppedWorldPair(e, issued.view.sourceId, issued.view.targetId, linked.Token, (captured, source, target) =>
                {
                    var requested = issued.view.requestedBounds;
                    // Rebuilds from the files as they are now, with the stored ids, bounds and
                    // margin. The fingerprint covers every input's hash and identity, so any
                    // change to a chunk, dictionary, mods file or cache since the preview rejects
                    // the apply.
                    var fresh = Build(issued.view.sourceId, issued.view.targetId, requested, issued.view.marginChunks, source, target, linked.Token);
                    if (!fresh.view.canTransfer || fresh.fingerprint != issued.fingerprint)
                    {
                        throw new IOException("预览后的来源、目标或模组/字典文件已变化，请重新预览。");
                    }
                    Owner();
                    // Patch writes the converted chunks into the stage directory and returns the
                    // change list. The second callback runs Verify against the roots passed to it,
                    // after Owner is checked again.
                    var edit = SaveBackups.EditWorld(e, fresh.view.sourceId, fresh.view.targetId, "房屋迁移前的完整存档", (sourceRoot, stage, ct) => Patch(fresh, sourceRoot, stage, ct), (sourceRoot, targetRoot, ct) =>
                    {
                        Owner();
                        Verify(fresh, sourceRoot, targetRoot, ct);
                    }, linked.Token);
                    return new SafehouseTransferResult
                    {
                        sourceId = fresh.view.sourceId,
                        targetId = fresh.view.targetId,
                        recoveryId = edit.recoveryId,
                        chunkCount = fresh.view.chunkCount,
                        itemCountKnown = fresh.view.itemCountKnown,
                        itemCount = fresh.view.itemCount,
                        itemsTransferred = fresh.view.itemsTransferred,
                        itemsRemoved = fresh.view.itemsRemoved,
                        missingTypes = fresh.view.missingTypes,
                        droppedTypes = fresh.view.droppedTypes,
                        message = (fresh.view.itemCountKnown
                            ? "已迁移 " + fresh.view.chunkCount + " 个区块、" + fresh.view.itemsTransferred + " 件物品；跳过 " + fresh.view.itemsRemoved + " 件目标缺失物品。"
                            : "已迁移 " + fresh.view.chunkCount + " 个区块，区块已按原始内容完整迁移；物品数量未统计。")
                            + (edit.retainedDisplaced ? "迁移前完整备份和原目录均已保留。" : "迁移前完整备份已保留。")
                    };
                });
            }
        }

        /// <summary>
        /// Builds a Plan and its view, and throws on conditions that make the transfer impossible:
        /// no chunks, an unsupported dictionary, or files changing during the build. Conversion
        /// failures of single chunks are collected as errors instead. Each file read is recorded in
        /// plan.inputs so that Verify and the fingerprint can detect later changes.
        /// </summary>
        private Plan Build(string sourceId, string targetId, SafehouseTransferBounds requested, int margin, string source, string target, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var plan = new Plan
            {
                identity = SaveBackups.ExitIdentity(e),
                sourceIdentity = SaveBackups.PathIdentity(source),
                targetIdentity = SaveBackups.PathIdentity(target),
                created = DateTime.UtcNow,
                view = new SafehouseTransferPreview
                {
                    sourceId = sourceId,
                    targetId = targetId,
                    requestedBounds = requested,
                    marginChunks = margin
                }
            };
            var view = plan.view;
            // Chunk range with margin. For minX 10, maxX 20 and margin 1, Floor8 gives 1 and 2, so
            // left is 0 and right is 3. The checked arithmetic makes extreme coordinates throw
            // instead of wrapping.
            int left = checked(Floor8(requested.minX) - margin), top = checked(Floor8(requested.minY) - margin);
            int right = checked(Floor8(requested.maxX) + margin), bottom = checked(Floor8(requested.maxY) + margin);
            // Tile bounds of the whole chunk range: left 0 and right 3 become minX 0 and maxX 31,
            // the last tile of chunk 3.
            view.actualBounds = new SafehouseTransferBounds
            {
                minX = checked(left * 8), minY = checked(top * 8),
                maxX = checked(right * 8 + 7), maxY = checked(bottom * 8 + 7)
            };
            plan.chunks = Chunks(source, left, top, right, bottom, token);
            view.chunkCount = plan.chunks.Count;
            // Chunk slots in the range that have no saved file. A 4 by 4 range with 10 files
            // reports 6 missing.
            view.missingChunks = checked(((long)right - left + 1L) * ((long)bottom - top + 1L) - plan.chunks.Count);
            if (plan.chunks.Count == 0)
            {
                throw new IOException("所选区域没有已保存的 B42 地图区块。");
            }

            Capture(plan, "source", "mods.txt", source, token);
            Capture(plan, "target", "mods.txt", target, token);
            // The global scope hashes e.Mods itself rather than a path under a save root; Inspect
            // and Verify handle the "global" scope specially.
            Capture(plan, "global", "", e.Mods, token);
            // A serialize and deserialize round trip turns the profile object into a string-keyed
            // dictionary, so Array can read "mods" and "maps" by key.
            var sourceIni = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(SaveProfiles.Read(e, sourceId)));
            var targetIni = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(SaveProfiles.Read(e, targetId)));
            view.sourceMods = Array(sourceIni, "mods");
            view.targetMods = Array(targetIni, "mods");
            view.sourceOnlyMods = view.sourceMods.Except(view.targetMods, StringComparer.Ordinal).ToArray();
            view.targetOnlyMods = view.targetMods.Except(view.sourceMods, StringComparer.Ordinal).ToArray();
            // Lists mods present in both saves whose position differs. For example, a mod at index
            // 2 in the source and index 4 in the target is listed, while mods found only in the
            // source get targetIndex -1 and are filtered out.
            view.orderChanges = view.sourceMods.Select((id, index) => new SafehouseTransferOrder { id = id, sourceIndex = index, targetIndex = System.Array.IndexOf(view.targetMods, id) })
                .Where(row => row.targetIndex >= 0 && row.sourceIndex != row.targetIndex).ToArray();
            var warnings = new List<string>();
            if (view.sourceOnlyMods.Length > 0 || view.targetOnlyMods.Length > 0 || view.orderChanges.Length > 0)
            {
                warnings.Add("两个存档的模组及顺序有差异；目标模组清单保持原样。");
            }
            if (!Array(sourceIni, "maps").SequenceEqual(Array(targetIni, "maps")))
            {
                warnings.Add("两个存档的地图清单或顺序有差异，请核对相同世界坐标。");
            }

            var sourceDict = SafehouseTransferFormat.Load(At(source, "WorldDictionary.bin"));
            var targetDict = SafehouseTransferFormat.Load(At(target, "WorldDictionary.bin"));
            // Hashed after loading, then compared with the hash the loader reports, to catch a
            // dictionary rewritten between the two reads.
            Capture(plan, "source", "WorldDictionary.bin", source, token);
            Capture(plan, "target", "WorldDictionary.bin", target, token);
            if (plan.inputs.Single(input => input.scope == "source" && input.path == "WorldDictionary.bin").hash != sourceDict.Hash
                || plan.inputs.Single(input => input.scope == "target" && input.path == "WorldDictionary.bin").hash != targetDict.Hash)
            {
                throw new IOException("字典在读取期间变化，请重试。");
            }
            plan.dictionary = SafehouseTransferFormat.Plan(sourceDict, targetDict);
            if (!plan.dictionary.Supported)
            {
                throw new IOException(plan.dictionary.UnsupportedReason);
            }

            var errors = new List<string>();
            var dropped = new HashSet<string>(StringComparer.Ordinal);
            foreach (var chunk in plan.chunks)
            {
                token.ThrowIfCancellationRequested();
                // The chunk is hashed by Capture, then read again in full and rehashed, so the
                // bytes converted here are the same bytes recorded in the inputs.
                var input = Capture(plan, "source", chunk.relative, source, token);
                var bytes = Read(At(source, chunk.relative), token);
                if (Hash(bytes) != input.hash)
                {
                    throw new IOException("来源区块在分析期间变化。");
                }
                var converted = SafehouseTransferFormat.TransformChunk(bytes, plan.dictionary);
                // A chunk the converter rejects makes the item count unknown and is recorded as an
                // error; the loop goes on to collect every failing chunk.
                if (converted.Bytes == null || !string.IsNullOrEmpty(converted.UnsupportedReason))
                {
                    view.itemCountKnown = false;
                    errors.Add("区块 " + chunk.x + "," + chunk.y + "：" + converted.UnsupportedReason);
                    continue;
                }
                view.bytes = checked(view.bytes + bytes.LongLength);
                if (converted.ItemCountKnown)
                {
                    view.itemCount = checked(view.itemCount + converted.ItemQuantity);
                    view.itemsTransferred = checked(view.itemsTransferred + converted.ItemsTransferred);
                }
                else
                {
                    view.itemCountKnown = false;
                }
                view.itemsRemoved = checked(view.itemsRemoved + converted.ItemsRemoved);
                dropped.UnionWith(converted.DroppedTypes);
                // Records whether the target already has this chunk, which decides overwritten
                // versus added and is checked again by Verify.
                var targetInput = Capture(plan, "target", MapPath(chunk.x, chunk.y), target, token);
                if (targetInput.exists) view.overwrittenChunks++; else view.addedChunks++;
            }
            if (!view.itemCountKnown)
            {
                // -1 marks the item totals as unknown instead of leaving partial sums in the view.
                view.itemCount = -1;
                view.itemsTransferred = -1;
                if (errors.Count == 0)
                {
                    warnings.Add("区块会按原始内容完整迁移；物品数量未统计。");
                }
            }

            // Each chunk and its eight neighbours, deduplicated. Patch deletes these target cache
            // files, and their current state is captured now, so a cache that appears or changes
            // after the preview invalidates it.
            plan.caches = Neighbors(plan.chunks);
            foreach (var chunk in plan.caches)
            {
                Capture(plan, "target", CachePath(chunk.x, chunk.y), target, token);
            }
            var headerInput = Capture(plan, "target", "isoregiondata/RegionHeader.bin", target, token);
            if (headerInput.exists)
            {
                // Passing null only validates the header's length; a malformed header fails the
                // preview here instead of during Patch.
                RegionHeader(Read(At(target, headerInput.path), token), null);
            }
            if (view.itemsRemoved > 0)
            {
                warnings.Add("目标缺少部分物品类型；当前预览列明的物品数量将跳过，其他可识别物品继续迁移。");
            }
            view.droppedTypes = dropped.OrderBy(value => value, StringComparer.Ordinal).ToArray();
            // Only dictionary-missing types that actually occurred in the converted chunks are
            // reported.
            view.missingTypes = plan.dictionary.MissingTypes.Intersect(dropped, StringComparer.Ordinal).ToArray();
            view.warnings = warnings.ToArray();
            view.errors = errors.ToArray();
            view.canTransfer = errors.Count == 0;
            // Runs right after capture, so a file that changed during the build fails the preview
            // now instead of at apply time.
            Verify(plan, source, target, token);
            // Hashes a JSON snapshot of environment and directory identities, ids, requested
            // bounds, margin, mod lists and every input. The inputs are sorted by scope and path
            // so the order of capture does not change the value. The created time is left out, so
            // a rebuild of unchanged files gives the same fingerprint.
            plan.fingerprint = Hash(Encoding.UTF8.GetBytes(Json().Serialize(new
            {
                environment = plan.identity,
                sourceIdentity = plan.sourceIdentity,
                targetIdentity = plan.targetIdentity,
                sourceId = sourceId,
                targetId = targetId,
                requested = requested,
                margin = margin,
                sourceMods = view.sourceMods,
                targetMods = view.targetMods,
                inputs = plan.inputs.OrderBy(input => input.scope, StringComparer.Ordinal).ThenBy(input => input.path, StringComparer.Ordinal)
                    .Select(input => new { input.scope, input.path, input.exists, input.identity, input.hash, input.bytes }).ToArray()
            })));
            return plan;
        }

        private static string[] Array(Dictionary<string, object> values, string key)
        {
            // Indexing throws KeyNotFoundException when the key is absent; Preview reports that as
            // an error. Each element is converted with Convert.ToString.
            return ((System.Collections.IEnumerable)values[key]).Cast<object>().Select(Convert.ToString).ToArray();
        }

        private static Input Capture(Plan plan, string scope, string relative, string root, CancellationToken token)
        {
            var input = Inspect(scope, relative, root, token);
            plan.inputs.Add(input);
            return input;
        }

        /// <summary>
        /// A missing file is recorded with hash "missing" and an empty identity, so its later
        /// creation shows up as a change. The path identity is taken before and after hashing, and
        /// the bytes hashed are compared with the file length, to detect a file replaced or resized
        /// while it is read.
        /// </summary>
        private static Input Inspect(string scope, string relative, string root, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // For the global scope, root is the file itself and is not resolved through At.
            var full = scope == "global" ? root : At(root, relative);
            Safe(full);
            if (Directory.Exists(full))
            {
                throw new IOException("迁移所需文件位置是目录。");
            }
            if (!File.Exists(full))
            {
                return new Input { scope = scope, path = relative, exists = false, hash = "missing", identity = "" };
            }
            using (var file = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                string firstIdentity = SaveBackups.PathIdentity(full);
                using (var sha = SHA256.Create())
                {
                    var buffer = new byte[128 * 1024];
                    long total = 0;
                    int read;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        total += read;
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    if (total != file.Length || SaveBackups.PathIdentity(full) != firstIdentity)
                    {
                        throw new IOException("迁移输入文件在读取期间变化。");
                    }
                    return new Input { scope = scope, path = relative, exists = true, bytes = total, identity = firstIdentity, hash = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() };
                }
            }
        }

        /// <summary>
        /// Reads the whole file into memory. Files larger than int.MaxValue are rejected because
        /// the result is a single byte array, and a read shorter than the length throws.
        /// </summary>
        private static byte[] Read(string path, CancellationToken token)
        {
            Safe(path);
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (file.Length > int.MaxValue)
                {
                    throw new IOException("单个二进制区块超过当前转换器可表示范围。");
                }
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[128 * 1024];
                    int read;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                    }
                    if (output.Length != file.Length)
                    {
                        throw new IOException("二进制文件未完整读取。");
                    }
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Scans map/&lt;x&gt;/&lt;y&gt;.bin under root and keeps entries whose coordinates lie in
        /// the inclusive chunk range. Names in range must be written exactly as Number writes them,
        /// so "05" or "+5" throws instead of being read as 5. Names that do not parse or lie out of
        /// range are skipped. The result is sorted by x, then y, so Verify can compare two scans in
        /// sequence.
        /// </summary>
        private static List<Chunk> Chunks(string root, int left, int top, int right, int bottom, CancellationToken token)
        {
            var map = At(root, "map");
            var result = new List<Chunk>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // No map directory means no chunks; Build then reports the region as empty.
            if (!Directory.Exists(map)) return result;
            foreach (var xPath in Directory.EnumerateDirectories(map))
            {
                token.ThrowIfCancellationRequested();
                int x;
                if (!int.TryParse(Path.GetFileName(xPath), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out x) || x < left || x > right)
                {
                    continue;
                }
                Safe(xPath);
                if (Path.GetFileName(xPath) != Number(x))
                {
                    throw new IOException("来源区块目录坐标名称不规范。");
                }
                foreach (var yPath in Directory.EnumerateFiles(xPath, "*.bin"))
                {
                    token.ThrowIfCancellationRequested();
                    int y;
                    if (!int.TryParse(Path.GetFileNameWithoutExtension(yPath), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out y) || y < top || y > bottom)
                    {
                        continue;
                    }
                    Safe(yPath);
                    if (Path.GetFileName(yPath) != (Number(y) + ".bin") || !seen.Add(Number(x) + "," + Number(y)))
                    {
                        throw new IOException("来源区块坐标重复或名称不规范。");
                    }
                    result.Add(new Chunk { x = x, y = y, relative = MapPath(x, y) });
                }
            }
            return result.OrderBy(chunk => chunk.x).ThenBy(chunk => chunk.y).ToList();
        }

        /// <summary>
        /// For one chunk at (5,5) this yields the 9 chunks from (4,4) to (6,6); for neighbouring
        /// chunks the overlapping cells are listed once.
        /// </summary>
        private static List<Chunk> Neighbors(IEnumerable<Chunk> chunks)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<Chunk>();
            foreach (var chunk in chunks)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int x = checked(chunk.x + dx), y = checked(chunk.y + dy);
                        if (seen.Add(Number(x) + "," + Number(y)))
                        {
                            result.Add(new Chunk { x = x, y = y });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Checks the environment and directory identities, rescans the source chunk set within the
        /// plan's chunk bounds, and re-inspects every captured input. Any difference in existence,
        /// hash, identity or size throws.
        /// </summary>
        private void Verify(Plan plan, string source, string target, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (SaveBackups.ExitIdentity(e) != plan.identity
                || SaveBackups.PathIdentity(source) != plan.sourceIdentity
                || SaveBackups.PathIdentity(target) != plan.targetIdentity)
            {
                throw new IOException("来源、目标或所选版本目录身份已变化。");
            }
            // Converting actualBounds back with Floor8 gives the same chunk range Build used,
            // margin included.
            var actual = Chunks(source, Floor8(plan.view.actualBounds.minX), Floor8(plan.view.actualBounds.minY), Floor8(plan.view.actualBounds.maxX), Floor8(plan.view.actualBounds.maxY), token);
            if (!actual.Select(chunk => chunk.relative).SequenceEqual(plan.chunks.Select(chunk => chunk.relative)))
            {
                throw new IOException("来源区域的区块集合已变化。");
            }
            foreach (var input in plan.inputs)
            {
                // Inputs resolve against the roots passed in, so during apply the same check runs
                // against whatever roots EditWorld supplies.
                var root = input.scope == "source" ? source : input.scope == "target" ? target : e.Mods;
                var current = Inspect(input.scope, input.path, root, token);
                if (input.exists != current.exists || input.hash != current.hash || input.identity != current.identity || input.bytes != current.bytes)
                {
                    throw new IOException("预览后的来源、目标或模组/字典文件已变化。");
                }
            }
        }

        /// <summary>
        /// Writes into the stage directory only and returns each change for the caller. Chunks are
        /// reconverted from source, and a rejected chunk throws. Existing neighbour cache files are
        /// deleted, and the region header is rewritten without their entries.
        /// </summary>
        private SaveWorldChange[] Patch(Plan plan, string source, string stage, CancellationToken token)
        {
            var changes = new List<SaveWorldChange>();
            foreach (var chunk in plan.chunks)
            {
                token.ThrowIfCancellationRequested();
                var bytes = Read(At(source, chunk.relative), token);
                var converted = SafehouseTransferFormat.TransformChunk(bytes, plan.dictionary);
                if (converted.Bytes == null || !string.IsNullOrEmpty(converted.UnsupportedReason))
                {
                    throw new IOException(converted.UnsupportedReason);
                }
                var relative = MapPath(chunk.x, chunk.y);
                Write(stage, relative, converted.Bytes);
                changes.Add(new SaveWorldChange { path = relative, hash = Hash(converted.Bytes), bytes = converted.Bytes.LongLength });
                if (e.Progress != null)
                {
                    e.Progress(-1, "迁移区块：" + chunk.x + "," + chunk.y);
                }
            }
            foreach (var chunk in plan.caches)
            {
                token.ThrowIfCancellationRequested();
                var relative = CachePath(chunk.x, chunk.y);
                var candidate = At(stage, relative);
                if (File.Exists(candidate))
                {
                    Safe(candidate);
                    File.Delete(candidate);
                    changes.Add(new SaveWorldChange { path = relative, deleted = true });
                }
            }
            const string headerPath = "isoregiondata/RegionHeader.bin";
            var header = At(stage, headerPath);
            if (File.Exists(header))
            {
                // Each cache cell is packed as (y << 16) ^ x to match the header's entries; for x
                // 3 and y 2 that gives 131075.
                var removed = new HashSet<int>(plan.caches.Select(cache => (cache.y << 16) ^ cache.x));
                var converted = RegionHeader(Read(header, token), removed);
                Write(stage, headerPath, converted);
                changes.Add(new SaveWorldChange { path = headerPath, hash = Hash(converted), bytes = converted.LongLength });
            }
            return changes.ToArray();
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, and Flush(true) asks the OS to write through
        /// to disk before the stream closes.
        /// </summary>
        private static void Write(string stage, string relative, byte[] bytes)
        {
            var path = At(stage, relative);
            Safe(Path.GetDirectoryName(path));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Safe(path);
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
        }

        private static int Int(byte[] bytes, int offset)
        {
            // Reads a big-endian 32-bit value from four bytes at offset.
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        /// <summary>
        /// Writes value as four big-endian bytes, the reverse of the reader above.
        /// </summary>
        private static void Int(Stream output, int value)
        {
            output.WriteByte((byte)(value >> 24));
            output.WriteByte((byte)(value >> 16));
            output.WriteByte((byte)(value >> 8));
            output.WriteByte((byte)value);
        }

        /// <summary>
        /// The header is a leading int, a count, then count big-endian ints, and the length must
        /// equal exactly 8 + 4 × count; a count of 3 requires 20 bytes. With removed set to null
        /// the bytes are only validated and returned as they are. Otherwise the rebuilt header
        /// keeps the leading int and lists only the entries not in removed.
        /// </summary>
        private static byte[] RegionHeader(byte[] bytes, HashSet<int> removed)
        {
            if (bytes.Length < 8)
            {
                throw new IOException("IsoRegion 缓存索引已截断。");
            }
            int count = Int(bytes, 4);
            if (count < 0 || (8L + 4L * count) != bytes.LongLength)
            {
                throw new IOException("IsoRegion 缓存索引长度无效。");
            }
            if (removed == null) return bytes;
            var cells = new List<int>();
            for (int i = 0; i < count; i++)
            {
                int value = Int(bytes, 8 + i * 4);
                if (!removed.Contains(value))
                {
                    cells.Add(value);
                }
            }
            using (var output = new MemoryStream())
            {
                Int(output, Int(bytes, 0));
                Int(output, cells.Count);
                foreach (var value in cells)
                {
                    Int(output, value);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// One recorded file check: the scope chooses the root (source, target or global), and the
        /// remaining fields are what Verify compares.
        /// </summary>
        private sealed class Input
        {
            internal string scope;
            internal string path;
            internal string identity;
            internal string hash;
            internal bool exists;
            internal long bytes;
        }

        /// <summary>
        /// Chunk coordinates in 8-tile units. relative is set only for source chunks; neighbour
        /// cache entries leave it null.
        /// </summary>
        private sealed class Chunk
        {
            internal int x;
            internal int y;
            internal string relative;
        }

        /// <summary>
        /// Everything needed to apply a preview: the view, the captured inputs, the source chunks,
        /// the neighbour caches, the dictionary plan and the fingerprint. created is used only for
        /// the 15-minute expiry.
        /// </summary>
        private sealed class Plan
        {
            internal SafehouseTransferPreview view;
            internal List<Input> inputs = new List<Input>();
            internal List<Chunk> chunks = new List<Chunk>();
            internal List<Chunk> caches = new List<Chunk>();
            internal string fingerprint;
            internal string identity;
            internal string sourceIdentity;
            internal string targetIdentity;
            internal SafehouseTransferPlan dictionary;
            internal DateTime created;
        }
    }
}
