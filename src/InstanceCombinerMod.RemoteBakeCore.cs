using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        // The guest's remote-build core: what BuildRemoteGpuCellLocallyCore calls.
        private const string LocalBakeBackendName = "PUP_FPS background bake";
        private const int MaximumCompleteVisualSources = 50000;
        private const int MaximumLocalHardPhysicsColliderBytes = 256 * 1024 * 1024;
        private const int DedicatedMaximumWorkItemsPerChunk = 64;
        private const float DedicatedHardPhysicsRetryDelay = 30f;
        private readonly RuntimeCellBounds runtimeBounds = new RuntimeCellBounds();
        private readonly SHA256 sha = SHA256.Create();
        private readonly CancellationTokenSource bakeCts = new CancellationTokenSource();
        private readonly BakedArtifactCache bakedArtifactCache = new BakedArtifactCache();
        private readonly Dictionary<Vector2Int, int> replacedRecordCounts = new Dictionary<Vector2Int, int>();
        private readonly HashSet<Vector2Int> multiplayerBakedCells = new HashSet<Vector2Int>();
        private readonly Dictionary<Vector2Int, ReplacementEvidence> multiplayerRemoteBakeEvidence = new Dictionary<Vector2Int, ReplacementEvidence>();

        // A session reset is the physics reset that makes bakes submitted before it stale.
        private int localBakeWorkGeneration => multiplayerBuildSession;

        // Records replaced in cells whose cluster is live.
        private int totalActiveWorldSources => replacedRecordCounts.Where(entry => clusters.ContainsKey(entry.Key)).Sum(entry => entry.Value);

        private enum CellPhysicsType
        {
            NonSolid,
            StaticSolid
        }

        private sealed class RuntimeCellBounds
        {
            // A cell's column: its square on the ground, over every height a piece can stand at.
            public Bounds this[Vector2Int cell] => new Bounds(
                new Vector3((cell.x + 0.5f) * CellSize, 0f, (cell.y + 0.5f) * CellSize),
                new Vector3(CellSize, 20000f, CellSize));
        }

        // One submesh of one placed record, with its world matrix and bounds.
        private sealed class RenderCandidate
        {
            public BakedRecord Record;
            public Mesh Mesh;
            public int SubMesh;
            public Material Material;
            public Matrix4x4 Matrix;
            public Bounds Bounds;
            // Mesh, submesh and material ids, taken on the main thread so the bake can group off it.
            public string Key;
        }

        // The remote path passes no reference roots.
        private sealed class ReferenceRoot
        {
        }

        private class BakeJob
        {
            public List<BakedArtifactCache.Descriptor> Descriptors = new List<BakedArtifactCache.Descriptor>();
            // Records that own hard colliders; set by FilterMeshMaterialsForPhysics.
            public List<BakedRecord> Owners;
        }

        private sealed class BakeOutput : BakeJob
        {
            public readonly List<RenderCandidate> Candidates;
            public readonly Bounds GuardBounds;
            // One material per descriptor, so its count is the number of draw groups.
            public readonly List<Material> Materials = new List<Material>();
            public int Generation;
            public string CompleteArtifactPath;

            // Groups the candidates by mesh, submesh and material. Touches no engine object, so it
            // may run off the main thread.
            public BakeOutput(List<RenderCandidate> candidates, Bounds guardBounds)
            {
                Candidates = candidates;
                GuardBounds = guardBounds;
                var byKey = new Dictionary<string, BakedArtifactCache.Descriptor>(StringComparer.Ordinal);
                foreach (RenderCandidate candidate in candidates)
                {
                    if (!byKey.TryGetValue(candidate.Key, out BakedArtifactCache.Descriptor descriptor))
                    {
                        byKey[candidate.Key] = descriptor = new BakedArtifactCache.Descriptor
                        { Mesh = candidate.Mesh, SubMesh = candidate.SubMesh, Material = candidate.Material };
                        Descriptors.Add(descriptor);
                        Materials.Add(candidate.Material);
                    }
                    descriptor.Matrices.Add(candidate.Matrix);
                    descriptor.PrefabHashes.Add(candidate.Record.prefabHash);
                    if (!string.IsNullOrEmpty(candidate.Record.customId)) descriptor.StableIds.Add(candidate.Record.customId);
                }
            }
        }

        private static class CpuFallbackBake
        {
            // The same grouping as the background bake, on the calling thread. It has no complete
            // artifact, so it is never mistaken for one.
            public static BakeOutput Create(List<RenderCandidate> candidates, List<ReferenceRoot> references, Bounds guardBounds)
            {
                return new BakeOutput(candidates, guardBounds);
            }
        }

        private sealed class BakedArtifactCache
        {
            public sealed class Descriptor
            {
                public Mesh Mesh;
                public int SubMesh;
                public Material Material;
                public List<Matrix4x4> Matrices = new List<Matrix4x4>();
                public HashSet<string> StableIds = new HashSet<string>(StringComparer.Ordinal);
                public HashSet<int> PrefabHashes = new HashSet<int>();
            }

            private readonly Dictionary<string, (string hash, List<Descriptor> descriptors)> ready =
                new Dictionary<string, (string hash, List<Descriptor> descriptors)>(StringComparer.Ordinal);

            public bool TryGetReady(string cacheId, out string hash)
            {
                hash = ready.TryGetValue(cacheId, out var entry) ? entry.hash : null;
                return hash != null;
            }

            public void Remove(string cacheId) => ready.Remove(cacheId);

            public void Add(string cacheId, string hash, List<Descriptor> descriptors) => ready[cacheId] = (hash, descriptors);

            // Lists and sets are copied, so filtering a job for physics leaves the copy intact.
            public static List<Descriptor> CloneDescriptors(List<Descriptor> source)
            {
                return source.Select(value => new Descriptor
                {
                    Mesh = value.Mesh,
                    SubMesh = value.SubMesh,
                    Material = value.Material,
                    Matrices = new List<Matrix4x4>(value.Matrices),
                    StableIds = new HashSet<string>(value.StableIds, StringComparer.Ordinal),
                    PrefabHashes = new HashSet<int>(value.PrefabHashes)
                }).ToList();
            }
        }

        private static class StableFingerprint
        {
            // FNV-1a over the values in ordinal order, so a set gives the same value in any order.
            public static ulong Compute(IEnumerable<string> values)
            {
                ulong hash = 1469598103934665603UL;
                foreach (string value in values.OrderBy(item => item, StringComparer.Ordinal))
                {
                    foreach (char ch in value) { hash ^= ch; hash *= 1099511628211UL; }
                    hash ^= '\n';
                    hash *= 1099511628211UL;
                }
                return hash;
            }
        }

        private sealed class DedicatedBuildBudget
        {
            public float used;
        }

        private sealed class ReplacementEvidence
        {
            public readonly string Hash;
            public readonly int Materials;
            public readonly int Owners;

            public ReplacementEvidence(string hash, int materials, int owners)
            {
                Hash = hash;
                Materials = materials;
                Owners = owners;
            }
        }

        /// <summary>
        /// Turns a bake's descriptors into instanced draw groups under the build's root, then waits
        /// for the core's evidence that the cell's physics is built. It validates the root against
        /// that evidence and hands it on to be published, which retires the root and groups it
        /// replaces; anything stale or failed is dropped.
        /// </summary>
        private sealed class RemoteClusterHandle
        {
            private readonly InstanceCombinerMod mod;
            private readonly string label;
            private readonly string cacheId;
            private readonly Vector2Int cell;
            private readonly GameObject root;
            private readonly GameObject previousRoot;
            private readonly int generation;
            private readonly int physicsGeneration;
            private readonly List<GpuDrawGroup> groups = new List<GpuDrawGroup>();

            public RemoteClusterHandle(InstanceCombinerMod mod, string label, string cacheId, Vector2Int cell, GameObject root,
                GameObject previousRoot, Bounds bounds, int generation, bool reducedVisual, int physicsGeneration, bool physicsCurrent, bool provisional,
                List<BakedArtifactCache.Descriptor> descriptors)
            {
                this.mod = mod;
                this.label = label;
                this.cacheId = cacheId;
                this.cell = cell;
                this.root = root;
                this.previousRoot = previousRoot;
                this.generation = generation;
                this.physicsGeneration = physicsGeneration;
                foreach (BakedArtifactCache.Descriptor descriptor in descriptors)
                {
                    // The material is copied so enabling instancing leaves the shared asset alone.
                    // Each group takes the bake's bounds, so culling needs no pass over its matrices.
                    Material material = UnityEngine.Object.Instantiate(descriptor.Material);
                    material.enableInstancing = true;
                    var group = new GpuDrawGroup
                    {
                        mesh = descriptor.Mesh, subMesh = descriptor.SubMesh, material = material,
                        usesTessellation = material.IsKeywordEnabled("TESSELATION_ON"), tessellationEnabled = true,
                        worldBounds = bounds, hasWorldBounds = true
                    };
                    for (int i = 0; i < descriptor.Matrices.Count; i += 1023)
                        group.chunks.Add(descriptor.Matrices.GetRange(i, Math.Min(1023, descriptor.Matrices.Count - i)).ToArray());
                    group.stableIds.UnionWith(descriptor.StableIds);
                    groups.Add(group);
                }
                // Evidence left by an earlier build of the cell must not validate this one.
                mod.multiplayerRemoteBakeEvidence.Remove(cell);
                if (provisional || !physicsCurrent) Abandon("it is not a current final bake");
                else mod.StartCoroutine(HandOff(reducedVisual));
            }

            private bool IsCurrent()
            {
                return root != null && mod.clusters.TryGetValue(cell, out GameObject live) && live == root &&
                    mod.IsRemoteBuildCurrent(cell, cacheId, generation) && physicsGeneration == mod.localBakeWorkGeneration;
            }

            private IEnumerator HandOff(bool reducedVisual)
            {
                // The core records the evidence once the cell's physics is built, as it sends BAKE_READY.
                // It is looked for at the end of each frame, so the visual is handed on in the frame
                // the build ends, before anything can start another build of the cell.
                ReplacementEvidence evidence = null;
                while (IsCurrent() && !mod.multiplayerRemoteBakeEvidence.TryGetValue(cell, out evidence))
                    yield return new WaitForEndOfFrame();
                if (evidence == null || !IsCurrent())
                {
                    Abandon("the build failed or was replaced");
                    yield break;
                }
                // The root must carry every group, the ready artifact of its cache id, and colliders
                // when the evidence counts collider owners.
                if (groups.Count == 0 || evidence.Materials != groups.Count ||
                    !mod.bakedArtifactCache.TryGetReady(cacheId, out string ready) || mod.NormalizeHash(ready) != evidence.Hash ||
                    (evidence.Owners > 0 && root.GetComponentsInChildren<Collider>(true).Length == 0))
                {
                    Abandon("its root failed validation");
                    yield break;
                }
                mod.BuildRoofDepthRenderers(cell, root, groups);
                mod.validatedReplacementRoots.Add(root);
                mod.validatedReplacementCacheIds[root] = cacheId;
                mod.multiplayerBakedCells.Add(cell);
                mod.gpuBakedGroups.TryGetValue(cell, out List<GpuDrawGroup> previousGroups);
                // Published at the end of the frame, so it joins before the next draw on any parent.
                mod.PublishRemoteFinalVisual(cell, root, groups, previousRoot, previousGroups);
                // Shadow proxies follow on the handed-on root; they are skipped while the world is over
                // the complete-visual source limit.
                if (!reducedVisual && mod.records.TryGetValue(cell, out List<BakedRecord> rows))
                    yield return mod.BuildCachedShadowProxies(root, rows);
            }

            private void Abandon(string reason)
            {
                foreach (GpuDrawGroup group in groups)
                    if (group.material != null) UnityEngine.Object.Destroy(group.material);
                groups.Clear();
                mod.Logger.LogWarning($"PUP_FPS {label} dropped: {reason}.");
            }
        }

        /// <summary>
        /// Builds the merged hard colliders of a cell's jobs under the cell's root, chunk by chunk
        /// through its mesher, and reports each collider owner ready once they are all built.
        /// </summary>
        private sealed class RemoteHardPhysicsRoot
        {
            public sealed class ColliderMesher
            {
                public Action OnObjectReady;
                public IEnumerator work;

                // Steps the collider build at most maxItems times or for the given seconds; true
                // once it has ended.
                public bool ProcessChunk(int maxItems, float seconds)
                {
                    long started = System.Diagnostics.Stopwatch.GetTimestamp();
                    for (int item = 0; item < maxItems && work != null; item++)
                    {
                        if (!work.MoveNext()) work = null;
                        else if ((System.Diagnostics.Stopwatch.GetTimestamp() - started) / (double)System.Diagnostics.Stopwatch.Frequency >= seconds) break;
                    }
                    return work == null;
                }
            }

            public readonly ColliderMesher mesher = new ColliderMesher();
            private readonly InstanceCombinerMod mod;
            private readonly Vector2Int cell;
            private readonly int generation;
            private readonly string cacheId;
            private readonly ulong fingerprint;
            private readonly Bounds bounds;
            private readonly int physicsGeneration;
            private readonly bool physicsCurrent;
            private readonly HashSet<int> expectedPrefabHashes;
            private GameObject root;

            public int ExpectedOwnerCount { get; private set; }
            public bool IsReady { get; private set; }
            public bool IsReleased { get; private set; }

            public RemoteHardPhysicsRoot(InstanceCombinerMod mod, Vector2Int cell, int generation, string cacheId, ulong fingerprint,
                Bounds bounds, int physicsGeneration, bool physicsCurrent, HashSet<int> expectedPrefabHashes)
            {
                this.mod = mod;
                this.cell = cell;
                this.generation = generation;
                this.cacheId = cacheId;
                this.fingerprint = fingerprint;
                this.bounds = bounds;
                this.physicsGeneration = physicsGeneration;
                this.physicsCurrent = physicsCurrent;
                this.expectedPrefabHashes = expectedPrefabHashes;
            }

            public bool Begin(List<BakeJob> jobs)
            {
                if (!physicsCurrent || !mod.clusters.TryGetValue(cell, out root) || root == null) return false;
                List<BakedRecord> owners = jobs.Where(job => job.Owners != null).SelectMany(job => job.Owners)
                    .Where(record => expectedPrefabHashes.Contains(record.prefabHash) && bounds.Contains(record.position))
                    .Distinct().ToList();
                // The owners must cover exactly the expected hard prefabs, or the physics would be partial.
                if (StableFingerprint.Compute(owners.Select(record => record.prefabHash).Distinct()
                    .Select(hash => hash.ToString(CultureInfo.InvariantCulture))) != fingerprint) return false;
                ExpectedOwnerCount = owners.Count;
                mesher.work = mod.BuildRemoteCollidersLocally(root, owners, Completed, IsValid);
                return true;
            }

            private bool IsValid()
            {
                return !IsReleased && root != null && mod.IsRemoteBuildCurrent(cell, cacheId, generation) &&
                    physicsGeneration == mod.localBakeWorkGeneration;
            }

            // A count of -1 means a collider could not be rebuilt; the root then never becomes ready.
            private void Completed(int created)
            {
                if (created < 0) return;
                for (int owner = 0; owner < ExpectedOwnerCount; owner++)
                    mesher.OnObjectReady?.Invoke();
                IsReady = true;
            }

            public void Release()
            {
                IsReleased = true;
                Dispose();
            }

            // Stops the build and takes down the colliders made so far; their meshes stay owned by
            // the root until it goes.
            public void Dispose()
            {
                mesher.work = null;
                if (root == null) return;
                foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
                    if (collider != null) UnityEngine.Object.Destroy(collider.gameObject);
            }
        }

        private List<RenderCandidate> GetCandidates(BakedRecord record, Bounds cellBounds, bool opaqueOnly)
        {
            var candidates = new List<RenderCandidate>();
            // A record outside the cell belongs to another cell's bake.
            if (record == null || ZNetScene.instance == null || !cellBounds.Contains(record.position)) return candidates;
            GameObject prefab = ZNetScene.instance.GetPrefab(record.prefabHash);
            Component visualRoot = PrefabVisualRoot(prefab);
            if (visualRoot == null) return candidates;
            Matrix4x4 trs = Matrix4x4.TRS(record.position, record.rotation, record.scale);
            foreach (MeshFilter filter in GetRemoteGpuVisualMeshFiltersSnapshot(visualRoot, record.wearState, record.fractureState))
            {
                MeshRenderer renderer = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (renderer == null || mesh == null) continue;
                Material[] materials = renderer.sharedMaterials;
                Matrix4x4 matrix = trs * RecordRelativeMatrix(filter.transform, prefab, record.position);
                // Each draw needs a submesh and material pair; extra submeshes or materials are dropped.
                for (int subMesh = 0; subMesh < mesh.subMeshCount && subMesh < materials.Length; subMesh++)
                {
                    Material material = materials[subMesh];
                    if (material == null || (opaqueOnly && IsGpuMaterialTransparent(material))) continue;
                    candidates.Add(new RenderCandidate
                    {
                        Record = record, Mesh = mesh, SubMesh = subMesh, Material = material, Matrix = matrix,
                        Bounds = CrystalBounds(mesh, matrix),
                        Key = $"{mesh.GetInstanceID()}|{subMesh}|{material.GetInstanceID()}"
                    });
                }
            }
            return candidates;
        }

        private static Bounds CreateInitialGuardBounds(List<BakedRecord> cellRecords)
        {
            Bounds bounds = cellRecords.Count > 0 ? new Bounds(cellRecords[0].position, Vector3.zero) : new Bounds();
            foreach (BakedRecord record in cellRecords)
                bounds.Encapsulate(new Bounds(record.position, Vector3.zero));
            return bounds;
        }

        private static Bounds EncapsulateLocalBakeBounds(Bounds bounds, List<RenderCandidate> candidates)
        {
            foreach (RenderCandidate candidate in candidates)
                bounds.Encapsulate(candidate.Bounds);
            return bounds;
        }

        // Indexes the records the replacement draws, so an original is unloaded or suppressed at
        // creation only when something replaces it.
        private void BuildRemoteCandidateIndex(Vector2Int cell, List<RenderCandidate> candidates)
        {
            var index = new Dictionary<string, Queue<BakedRecord>>(StringComparer.Ordinal);
            foreach (BakedRecord record in candidates.Select(candidate => candidate.Record).Distinct())
            {
                string key = RecordPositionKey(record.prefabHash, record.position);
                if (!index.TryGetValue(key, out Queue<BakedRecord> queue)) index[key] = queue = new Queue<BakedRecord>();
                queue.Enqueue(record);
            }
            multiplayerRemoteCreationIndex[cell] = index;
        }

        private string CalculateInputHash(List<string> parts)
        {
            return NormalizeHash(BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", parts)))).Replace("-", ""));
        }

        private string NormalizeHash(string hash)
        {
            return (hash ?? "").Trim().ToLowerInvariant();
        }

        // Runs on a background task: it reads only plain data and creates no engine object.
        private BakeOutput RunBake(Vector2Int cell, List<RenderCandidate> candidates, Bounds guardBounds, bool provisional)
        {
            var output = new BakeOutput(candidates, guardBounds) { Generation = localBakeWorkGeneration };
            // The artifact is complete once every candidate is grouped. A provisional bake leaves it
            // unset, so the caller takes the CPU path.
            if (!provisional) output.CompleteArtifactPath = $"{LocalBakeBackendName}/{cell.x}_{cell.y}/{output.Generation}";
            return output;
        }

        // Prefabs with a non-trigger collider, as the server checks them when BAKE_READY arrives.
        private static HashSet<int> BuildExpectedHardPhysicsHashes(List<BakedRecord> cellRecords)
        {
            var hashes = new HashSet<int>();
            if (ZNetScene.instance == null) return hashes;
            foreach (int prefabHash in cellRecords.Select(record => record.prefabHash).Distinct())
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
                if (prefab != null && prefab.GetComponentsInChildren<Collider>(true).Any(collider => collider != null && !collider.isTrigger))
                    hashes.Add(prefabHash);
            }
            return hashes;
        }

        private static CellPhysicsType GetCellPhysicsType(List<BakedRecord> cellRecords)
        {
            return BuildExpectedHardPhysicsHashes(cellRecords).Count > 0 ? CellPhysicsType.StaticSolid : CellPhysicsType.NonSolid;
        }

        // Keeps the job's groups that draw a hard-collider prefab, and its records with one as owners.
        private static void FilterMeshMaterialsForPhysics(BakeJob job, List<BakedRecord> cellRecords)
        {
            HashSet<int> hard = BuildExpectedHardPhysicsHashes(cellRecords);
            job.Descriptors = job.Descriptors.Where(descriptor => descriptor.PrefabHashes.Overlaps(hard)).ToList();
            job.Owners = cellRecords.Where(record => hard.Contains(record.prefabHash)).ToList();
        }

        // Vertex and index bytes of every instance the jobs hold: the predicted hard physics volume.
        private static int CalculateBakedMeshMemoryBytes(List<BakeJob> jobs)
        {
            long bytes = 0;
            foreach (BakeJob job in jobs)
                foreach (BakedArtifactCache.Descriptor descriptor in job.Descriptors)
                    if (descriptor.Mesh != null)
                        bytes += descriptor.Matrices.Count * (descriptor.Mesh.vertexCount * 12L + descriptor.Mesh.GetIndexCount(descriptor.SubMesh) * 4L);
            return (int)Math.Min(int.MaxValue, bytes);
        }

        private static string FormatBytes(int bytes)
        {
            if (bytes >= 1024 * 1024) return (bytes / (1024f * 1024f)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            return bytes >= 1024 ? (bytes / 1024f).ToString("0.0", CultureInfo.InvariantCulture) + " KB" : bytes + " B";
        }

        private DedicatedBuildBudget BeginDedicatedBuildBudget()
        {
            return new DedicatedBuildBudget();
        }

        // What is left of the main-thread slice; nothing once a dedicated parent's frame budget is spent.
        private float GetDedicatedBuildSliceSeconds(DedicatedBuildBudget budget)
        {
            return DedicatedBuildBudgetExhausted() ? 0f : Mathf.Max(0f, (float)(MainThreadLoadBudgetMs / 1000.0) - budget.used);
        }

        private void AccumulateDedicatedBuildTime(DedicatedBuildBudget budget, float seconds)
        {
            budget.used += Mathf.Max(0f, seconds);
        }
    }
}
