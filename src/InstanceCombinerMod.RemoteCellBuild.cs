/*
 * Runs the guest side of a cell-replacement protocol and the server's check of a guest's bake
 * report. A manifest RPC lists each cell's cache id, record count and fingerprint. The guest
 * reconciles its tracked cells against it: cells that are gone or no longer match are torn down,
 * and cached visuals near the player are started. ProcessRemoteCellQueue then handles one cell at
 * a time, either reusing matching disk-cached records or asking the server for them.
 * BuildRemoteGpuCellLocally bakes the records into a cluster root and builds hard physics in frame
 * slices, then reports readiness. A follow-up coroutine hides or unloads the original networked
 * instances and suppresses their ZDOs; all of this shares cell-keyed maps and a per-cell build
 * generation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Handles the server's manifest on a guest. The package is read in a fixed order:
        /// protocol, version and schema strings, world UID, revision, dedicated flag, a count, then
        /// count entries of cell x, cell y, cache id, record count and fingerprint. An early return
        /// leaves the rest unread. A mismatch in the protocol triple or the world UID goes to
        /// RpcMultiplayerReject with a reason, and nothing is applied.
        /// </summary>
        void RpcMultiplayerManifest(long sender, ZPackage package)
        {
            if (!IsMultiplayerGuest())
                return;
            string protocol = package.ReadString();
            string version = package.ReadString();
            string schema = package.ReadString();
            if (protocol != MultiplayerProtocol || version != MultiplayerVersion || schema != CacheSchema)
            {
                RpcMultiplayerReject(sender, CreateReasonPackage("PUP FPS multiplayer protocol mismatch"));
                return;
            }
            long worldUid = package.ReadLong();
            if (worldUid != ZNet.instance.GetWorldUID())
            {
                RpcMultiplayerReject(sender, CreateReasonPackage("PUP FPS world identity mismatch"));
                return;
            }
            long revision = package.ReadLong();
            bool serverDedicated = package.ReadBool();
            // Older revisions are dropped. An equal revision is dropped only once a manifest has
            // already been accepted. For example, with last revision 5 and nothing received yet, a
            // second revision 5 still applies.
            if (revision < multiplayerLastReceivedManifestRevision)
                return;
            if (revision == multiplayerLastReceivedManifestRevision && multiplayerManifestReceived)
                return;
            // Captured before multiplayerManifestReceived is set further down. This lets the first
            // manifest on a connection load the whole matching cache and seed provisional visuals
            // from disk.
            bool firstManifestForConnection = !multiplayerManifestReceived;
            multiplayerLastReceivedManifestRevision = revision;
            // A change in the server's dedicated flag invalidates the stable ZDO index, which
            // EnsureRemoteLateOriginalsHidden builds only when the server is not dedicated.
            if (multiplayerRemoteServerDedicated != serverDedicated)
            {
                InvalidateStableZdoIndex();
            }
            multiplayerRemoteServerDedicated = serverDedicated;
            int count = package.ReadInt();
            Dictionary<Vector2Int, RemoteCellManifest> received =
                new Dictionary<Vector2Int, RemoteCellManifest>();
            for (int i = 0; i < count; i++)
            {
                RemoteCellManifest entry = new RemoteCellManifest();
                entry.cell = new Vector2Int(package.ReadInt(), package.ReadInt());
                entry.cacheId = package.ReadString();
                entry.recordCount = package.ReadInt();
                entry.fingerprint = package.ReadULong();
                // Entries are keyed by cell, so if a cell appears twice in the package only its
                // last entry is kept.
                received[entry.cell] = entry;
            }
            // A cell counts as changed when it is new or when its cache id, record count or
            // fingerprint differs from the tracked entry. This is computed before the tracked map
            // is overwritten below.
            HashSet<Vector2Int> changedVisualCells = new HashSet<Vector2Int>(
                received.Values.Where(
                    delegate(RemoteCellManifest entry)
                    {
                        RemoteCellManifest existing;
                        return !multiplayerRemoteCells.TryGetValue(entry.cell, out existing) ||
                            existing.cacheId != entry.cacheId ||
                            existing.recordCount != entry.recordCount ||
                            existing.fingerprint != entry.fingerprint;
                    }
                ).Select(
                    delegate(RemoteCellManifest entry) { return entry.cell; }
                ));
            // Tracked cells that the manifest no longer lists begin a vanilla restore.
            foreach (Vector2Int removedCell in multiplayerRemoteCells.Keys.Where(delegate(Vector2Int cell) { return !received.ContainsKey(cell); }).ToList())
                BeginRemoteCellVanillaRestore(removedCell);
            // A provisional visual built from disk records survives only if the manifest still
            // lists the cell and the disk records match its record count and fingerprint.
            // Otherwise its cluster is destroyed and the cell stops being provisional.
            foreach (Vector2Int visualCell in multiplayerProvisionalVisualCells.ToList())
            {
                RemoteCellManifest updated;
                List<BakedRecord> compatibleRecords;
                if (!received.TryGetValue(visualCell, out updated) ||
                    !multiplayerDiskCachedRecords.TryGetValue(visualCell, out compatibleRecords) ||
                    updated.recordCount != compatibleRecords.Count ||
                    updated.fingerprint != GetCellFingerprint(compatibleRecords))
                {
                    DestroyRemoteCluster(visualCell);
                    multiplayerProvisionalVisualCells.Remove(visualCell);
                }
            }
            foreach (RemoteCellManifest entry in received.Values)
            {
                // A listed cell that still has a vanilla restore pending is removed before the new
                // entry is stored.
                if (multiplayerPendingVanillaRestore.Contains(entry.cell))
                    RemoveRemoteCell(entry.cell);
                RemoteCellManifest existing;
                // Only a change of cache id invalidates the replacement revision; a count or
                // fingerprint change alone does not. The entry is overwritten either way.
                if (multiplayerRemoteCells.TryGetValue(entry.cell, out existing) &&
                    existing.cacheId != entry.cacheId)
                {
                    InvalidateRemoteReplacementRevision(entry.cell);
                }
                multiplayerRemoteCells[entry.cell] = entry;
            }
            // The first manifest passes null for the changed-cell set; later manifests pass only
            // the cells that differ.
            LoadMatchingMultiplayerClientCache(
                received,
                firstManifestForConnection ? null : changedVisualCells);
            multiplayerManifestReceived = true;
            zoneGuardRevision++;
            // Only on the first manifest, each disk-cached cell that the manifest declares gets a
            // provisional visual immediately, whatever its distance. The cell must have no cluster
            // and no remote or provisional build running.
            if (firstManifestForConnection)
            {
                foreach (KeyValuePair<Vector2Int, List<BakedRecord>> disk in
                    multiplayerDiskCachedRecords.ToList())
                {
                    RemoteCellManifest declared;
                    if (!clusters.ContainsKey(disk.Key) &&
                        !multiplayerRemoteBuildsInProgress.Contains(disk.Key) &&
                        !multiplayerProvisionalBuildsInProgress.Contains(disk.Key) &&
                        received.TryGetValue(disk.Key, out declared))
                    {
                        multiplayerProvisionalVisualCells.Add(disk.Key);
                        StartProvisionalCachedVisual(declared, disk.Value);
                    }
                }
            }
            StartNearbyManifestCachedVisuals();
        }

        /// <summary>
        /// Starts provisional visuals from disk-cached records for declared cells within 192 units
        /// of the player (compared squared, 36864), in forward-priority order. Against a dedicated
        /// server it waits for vanilla streaming, allows at most two provisional builds at a time,
        /// and starts at most one per call and never two in the same frame. Otherwise every
        /// eligible cell starts in the same call.
        /// </summary>
        void StartNearbyManifestCachedVisuals()
        {
            if (!multiplayerManifestReceived || Player.m_localPlayer == null)
                return;
            if (multiplayerRemoteServerDedicated)
            {
                if (!IsDedicatedVanillaStreamingReady())
                    return;
                if (multiplayerProvisionalBuildsInProgress.Count >= 2 ||
                    multiplayerDedicatedLastProvisionalStartFrame == Time.frameCount)
                    return;
            }
            Vector3 point = Player.m_localPlayer.transform.position;
            float provisionalRadiusSquared = 192f * 192f;
            Vector2Int playerCell = GetCell(point);
            Vector3 forward = GetHorizontalViewForward();
            // The filter runs once, and the result is materialized as a list sorted ascending by
            // GetForwardZonePriority, so lower values start first.
            foreach (KeyValuePair<Vector2Int, List<BakedRecord>> cached in multiplayerDiskCachedRecords.Where(
                delegate(KeyValuePair<Vector2Int, List<BakedRecord>> pair)
                {
                    return !clusters.ContainsKey(pair.Key) &&
                        !multiplayerRemoteBuildsInProgress.Contains(pair.Key) &&
                        !multiplayerProvisionalBuildsInProgress.Contains(pair.Key) &&
                        multiplayerRemoteCells.ContainsKey(pair.Key) &&
                        CellDistanceSquared(pair.Key, point) <= provisionalRadiusSquared;
                }
            ).OrderBy(
                delegate(KeyValuePair<Vector2Int, List<BakedRecord>> pair)
                {
                    return GetForwardZonePriority(
                        pair.Key,
                        playerCell,
                        point,
                        forward);
                }).ToList())
            {
                // The conditions are checked again for each item because the list was built before
                // any start in this loop. TryGetValue also fetches the declared entry that the
                // start needs.
                RemoteCellManifest declared;
                if (clusters.ContainsKey(cached.Key) ||
                    multiplayerRemoteBuildsInProgress.Contains(cached.Key) ||
                    multiplayerProvisionalBuildsInProgress.Contains(cached.Key) ||
                    !multiplayerRemoteCells.TryGetValue(cached.Key, out declared) ||
                    CellDistanceSquared(cached.Key, point) > provisionalRadiusSquared)
                    continue;
                multiplayerProvisionalVisualCells.Add(cached.Key);
                StartProvisionalCachedVisual(
                    declared,
                    cached.Value);
                if (multiplayerRemoteServerDedicated)
                {
                    multiplayerDedicatedLastProvisionalStartFrame =
                        Time.frameCount;
                    break;
                }
            }
        }

        /// <summary>
        /// Wraps a single reason string in a new package for the reject handler.
        /// </summary>
        static ZPackage CreateReasonPackage(string reason)
        {
            ZPackage package = new ZPackage();
            package.Write(reason);
            return package;
        }

        /// <summary>
        /// Returns the declared cell inside MultiplayerRequestRadius that has the lowest forward
        /// priority and still needs a replacement, or null. A cell qualifies if it has no current
        /// replacement for its cache id, is only shown provisionally, or has a retry time recorded.
        /// It is skipped while its retry time lies in the future, or, against a dedicated server,
        /// while vanilla streaming for it is not ready.
        /// </summary>
        RemoteCellManifest SelectRemoteCellToRequest(Vector3 player)
        {
            float radiusSquared = MultiplayerRequestRadius * MultiplayerRequestRadius;
            Vector2Int playerCell = GetCell(player);
            Vector3 forward = GetHorizontalViewForward();
            RemoteCellManifest selected = null;
            float selectedPriority = 0f;
            foreach (RemoteCellManifest entry in multiplayerRemoteCells.Values)
            {
                if (!HasCurrentRemoteReplacement(entry.cell, entry.cacheId) ||
                    multiplayerProvisionalVisualCells.Contains(entry.cell) ||
                    replacementRetryAt.ContainsKey(entry.cell))
                {
                    float retryAt;
                    if (replacementRetryAt.TryGetValue(entry.cell, out retryAt) &&
                        Time.realtimeSinceStartup < retryAt)
                        continue;
                    if (multiplayerRemoteServerDedicated &&
                        !IsDedicatedVanillaStreamingReady(entry.cell))
                        continue;
                }
                else
                    continue;
                // Cells already requested, pending load, or in a provisional or remote build are
                // never picked twice.
                if (multiplayerRequestedCells.Contains(entry.cell) ||
                    multiplayerPendingLoadCells.Contains(entry.cell) ||
                    multiplayerProvisionalBuildsInProgress.Contains(entry.cell) ||
                    multiplayerRemoteBuildsInProgress.Contains(entry.cell))
                    continue;
                if (CellDistanceSquared(entry.cell, player) > radiusSquared)
                    continue;
                float priority = GetForwardZonePriority(entry.cell, playerCell, player, forward);
                // A strict less-than keeps the first cell seen on a tie, so dictionary order
                // decides between equal priorities.
                if (selected == null || priority.CompareTo(selectedPriority) < 0)
                {
                    selected = entry;
                    selectedPriority = priority;
                }
            }
            return selected;
        }
        /// <summary>
        /// Takes at most one step per call. Nothing happens before a manifest arrives, while a
        /// transfer or a request is outstanding, before the throttle time, or without a local
        /// player. Against a dedicated server it also waits for vanilla streaming and for fewer
        /// than two executing remote builds.
        /// </summary>
        void ProcessRemoteCellQueue()
        {
            if (!multiplayerManifestReceived || multiplayerIncomingTransfer != null ||
                multiplayerOutstandingRequest.HasValue || Player.m_localPlayer == null ||
                Time.realtimeSinceStartup < nextMultiplayerCellRequestAllowed)
                return;
            if (multiplayerRemoteServerDedicated &&
                (!IsDedicatedVanillaStreamingReady() ||
                 multiplayerRemoteBuildsExecuting.Count >= 2))
                return;
            Vector3 player = Player.m_localPlayer.transform.position;
            RemoteCellManifest selected = SelectRemoteCellToRequest(player);
            if (selected == null)
                return;
            List<BakedRecord> cachedRecords;
            // Disk records whose count and fingerprint match the manifest are used directly and no
            // request is sent. They become the cell's records and cache id, the creation index is
            // dropped so TrySuppressRemoteOriginalCreation rebuilds it, and a GPU build starts.
            // The next pick is allowed after 0.1 s.
            if (multiplayerDiskCachedRecords.TryGetValue(selected.cell, out cachedRecords) &&
                cachedRecords.Count == selected.recordCount &&
                GetCellFingerprint(cachedRecords) == selected.fingerprint)
            {
                InvalidateWearDataReadiness();
                records[selected.cell] = cachedRecords;
                cacheIds[selected.cell] = selected.cacheId;
                multiplayerRemoteCreationIndex.Remove(selected.cell);
                StartRemoteGpuBuild(selected, cachedRecords, "validated-local-cache");
                nextMultiplayerCellRequestAllowed = Time.realtimeSinceStartup + 0.1f;
                return;
            }
            // The cell is marked requested and outstanding before the server peer is looked up. If
            // there is no server peer, both marks are undone so the cell can be picked again.
            multiplayerRequestedCells.Add(selected.cell);
            multiplayerOutstandingRequest = selected.cell;
            multiplayerOutstandingRequestStarted = Time.realtimeSinceStartup;
            ZPackage package = new ZPackage();
            package.Write(selected.cell.x);
            package.Write(selected.cell.y);
            package.Write(selected.cacheId);
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null)
            {
                multiplayerRequestedCells.Remove(selected.cell);
                multiplayerOutstandingRequest = null;
                return;
            }
            multiplayerRpc.InvokeRoutedRPC(server.m_uid, RpcRequestCell, package);
        }

        /// <summary>
        /// Wraps the core build in GuardZoneTransition for the cell, labelled remote-build. The
        /// returned enumerator has to be run as a coroutine.
        /// </summary>
        IEnumerator BuildRemoteGpuCellLocally(
            RemoteCellManifest remote,
            List<BakedRecord> cellRecords)
        {
            return GuardZoneTransition(
                remote.cell,
                BuildRemoteGpuCellLocallyCore(remote, cellRecords),
                "remote-build");
        }

        /// <summary>
        /// Collects render candidates for every record within the cell's runtime bounds and indexes
        /// them, bakes them on a worker task, then builds hard physics in frame-sliced steps. It
        /// requires runtimeBounds to contain the cell. On success it reports to the server and
        /// starts the hide coroutine. On failure it restores the displaced root and rolls back the
        /// cell's bookkeeping.
        /// </summary>
        IEnumerator BuildRemoteGpuCellLocallyCore(
            RemoteCellManifest remote,
            List<BakedRecord> cellRecords)
        {
            List<RenderCandidate> candidates = new List<RenderCandidate>();
            foreach (BakedRecord record in cellRecords)
            {
                foreach (RenderCandidate candidate in GetCandidates(
                    record,
                    runtimeBounds[remote.cell],
                    true))
                {
                    candidates.Add(candidate);
                }
            }
            // Guard bounds start from the records and grow to cover every candidate. The same
            // value is later compared with the task result, so a bake made for other bounds is
            // rejected.
            Bounds guardBounds = EncapsulateLocalBakeBounds(
                CreateInitialGuardBounds(cellRecords),
                candidates);
            BuildRemoteCandidateIndex(remote.cell, candidates);
            GameObject clusterRoot = null, previousRoot = null;
            List<BakeJob> jobs = null;
            int materialCount = 0;
            // Captured at submit so later checks can tell whether local bake work moved to a new
            // generation while this build ran.
            int physicsGenerationAtSubmit = localBakeWorkGeneration;
            RemoteClusterHandle bakeResult = null;
            // Each build takes the cell's next generation, so IsRemoteBuildCurrent holds for it
            // until a newer build, a removal or a reset for the cell.
            int buildGeneration = NextRemoteBuildGeneration(remote.cell);
            // The generated hash combines a hash of the cache id with a fixed tag. A different
            // cache id or tag gives a different hash, which replaces any stored artifact entry
            // further down.
            string sourceHash = Convert.ToBase64String(
                sha.ComputeHash(Encoding.UTF8.GetBytes(remote.cacheId)));
            string generatedHash = CalculateInputHash(new List<string>
            {
                sourceHash,
                "BAKE_GENERATED|GPU_DISTANT_STATIC|v5"
            });
            // If this generation is no longer current, no root, bake or physics is made. jobs
            // stays null and the hard-physics loop is skipped.
            if (IsRemoteBuildCurrent(remote.cell, remote.cacheId, buildGeneration))
            {
                clusterRoot = new GameObject($"PUP_FPS_Client_{remote.cell.x}_{remote.cell.y}");
                clusterRoot.transform.position = Vector3.zero;
                // The root is registered before the bake is awaited, so selection and provisional
                // checks treat the cell as occupied while the bake runs. The root it displaces is
                // kept, to be retired by the handoff or put back if the build fails.
                clusters.TryGetValue(remote.cell, out previousRoot);
                clusters[remote.cell] = clusterRoot;
                // The bake runs on the thread pool under bakeCts's token. The coroutine checks
                // once per frame until the task finishes, so the main thread does not block.
                Task<BakeOutput> task = Task.Run(() => RunBake(remote.cell, candidates, guardBounds, false), bakeCts.Token);
                while (!task.IsCompleted)
                    yield return null;
                BakeOutput output;
                bool baked = false;
                // Faults are logged here. Every unusable result falls back to the CPU bake: a
                // fault, a cancellation, null output, an empty artifact path, a changed
                // localBakeWorkGeneration or different guard bounds. The CPU result counts as
                // baked only when it is not null.
                if (task.IsFaulted)
                    LogMessage(LogLevel.Warning, $"{LocalBakeBackendName} failed for PUP_FPS cell {remote.cell}: {task.Exception.GetBaseException().Message}. Attempting CPU fallback.");
                if (!task.IsCompleted || task.IsFaulted || task.IsCanceled || task.Result == null || string.IsNullOrEmpty(task.Result.CompleteArtifactPath) || task.Result.Generation != localBakeWorkGeneration || task.Result.GuardBounds != guardBounds)
                {
                    output = CpuFallbackBake.Create(candidates, new List<ReferenceRoot>(), guardBounds);
                    baked = output != null;
                }
                else
                {
                    output = task.Result;
                    baked = true;
                }
                if (baked)
                {
                    materialCount = output.Materials.Count;
                    // Only a StaticSolid cell gets hard physics. For any other cell jobs stays
                    // null, and built falls to the guest/dedicated rule below.
                    if (GetCellPhysicsType(cellRecords) == CellPhysicsType.StaticSolid)
                        jobs = new List<BakeJob> { output };
                    bakeResult = new RemoteClusterHandle(
                        this,
                        $"client cell {remote.cell} bake",
                        remote.cacheId,
                        remote.cell,
                        clusterRoot,
                        previousRoot,
                        EncapsulateLocalBakeBounds(guardBounds, output.Candidates),
                        buildGeneration,
                        totalActiveWorldSources > MaximumCompleteVisualSources,
                        physicsGenerationAtSubmit,
                        physicsGenerationAtSubmit == localBakeWorkGeneration,
                        false,
                        BakedArtifactCache.CloneDescriptors(output.Descriptors));
                }
            }
            // Hard-physics state lives outside the loop. hardPhysicsStarted is -1 until a root is
            // created, which disables the timeout release.
            RemoteHardPhysicsRoot hardRoot = null;
            int generatedColliderOwners = 0;
            float hardPhysicsStarted = -1f;
            HashSet<int> expectedHardPrefabHashes = BuildExpectedHardPhysicsHashes(cellRecords);
            // Each pass is one frame of hard-physics work. The loop ends when the build is
            // superseded, jobs is null or empty, or physics is complete or released.
            while (IsRemoteBuildCurrent(remote.cell, remote.cacheId, buildGeneration) && jobs != null)
            {
                if (jobs.Count == 0)
                    break;
                DedicatedBuildBudget budget = BeginDedicatedBuildBudget();
                bool startedHardPhysics = false;
                // Hard physics is set up only once. Materials are filtered for physics, then the
                // baked mesh size is checked against MaximumLocalHardPhysicsColliderBytes. Over
                // the limit, only a warning is logged and hardRoot stays null, so the pass counts
                // as complete.
                if (hardRoot == null)
                {
                    foreach (BakeJob job in jobs)
                        FilterMeshMaterialsForPhysics(job, cellRecords);
                    int actualHardBakedBytes = CalculateBakedMeshMemoryBytes(jobs);
                    if (actualHardBakedBytes <= MaximumLocalHardPhysicsColliderBytes)
                    {
                        hardPhysicsStarted =
                            Time.realtimeSinceStartup;
                        hardRoot = new RemoteHardPhysicsRoot(
                            this,
                            remote.cell,
                            buildGeneration,
                            remote.cacheId,
                            StableFingerprint.Compute(expectedHardPrefabHashes.Select(
                                delegate(int value)
                                {
                                    return value.ToString(CultureInfo.InvariantCulture);
                                })),
                            runtimeBounds[remote.cell],
                            physicsGenerationAtSubmit,
                            physicsGenerationAtSubmit ==
                                localBakeWorkGeneration,
                            expectedHardPrefabHashes);
                        // Each object the mesher reports ready increments generatedColliderOwners,
                        // which is compared with ExpectedOwnerCount below.
                        if (hardRoot != null)
                            hardRoot.mesher.OnObjectReady =
                                delegate { generatedColliderOwners++; };
                        // A root that fails to begin is disposed and set to null, which ends the
                        // loop with no hard physics.
                        if (hardRoot != null && !hardRoot.Begin(jobs))
                        {
                            hardRoot.Dispose();
                            hardRoot = null;
                        }
                        startedHardPhysics = hardRoot != null;
                    }
                    else
                    {
                        LogMessage(LogLevel.Warning,
                            $"PUP_FPS client {remote.cell} predicted {FormatBytes(actualHardBakedBytes)} of local hard physics volume, above the {FormatBytes(MaximumLocalHardPhysicsColliderBytes)} band.");
                    }
                }
                // This inner loop runs at most one chunk, because both paths break after recording
                // the elapsed time. A chunk is half of DedicatedMaximumWorkItemsPerChunk, at least
                // 1 (16 gives 8, 1 gives 1), limited by the remaining slice time.
                while (GetDedicatedBuildSliceSeconds(budget) > 0f)
                {
                    bool hardBudget = hardRoot != null && !hardRoot.IsReady &&
                        generatedColliderOwners < hardRoot.ExpectedOwnerCount;
                    if (!hardBudget)
                        break;
                    float hardBudgetStarted = Time.realtimeSinceStartup;
                    if (hardRoot.mesher.ProcessChunk(
                        Mathf.Max(1, DedicatedMaximumWorkItemsPerChunk / 2),
                        GetDedicatedBuildSliceSeconds(budget)))
                    {
                        AccumulateDedicatedBuildTime(
                            budget,
                            Time.realtimeSinceStartup - hardBudgetStarted);
                        break;
                    }
                    AccumulateDedicatedBuildTime(
                        budget,
                        Time.realtimeSinceStartup - hardBudgetStarted);
                    break;
                }
                // Complete means either no hard root, or a ready root whose reported owner count
                // equals the expected count.
                bool complete = hardRoot == null ||
                    (hardRoot.IsReady && generatedColliderOwners ==
                        hardRoot.ExpectedOwnerCount);
                // A root still incomplete after DedicatedHardPhysicsRetryDelay seconds is
                // released, and the pass is treated as complete.
                if (!complete && hardRoot != null && !hardRoot.IsReleased &&
                    hardPhysicsStarted >= 0f &&
                    Time.realtimeSinceStartup - hardPhysicsStarted >
                        DedicatedHardPhysicsRetryDelay)
                {
                    LogMessage(LogLevel.Info,
                        $"Releasing unbounded PUP_FPS hard physics for cell {remote.cell} after {generatedColliderOwners}/{hardRoot.ExpectedOwnerCount} owners; retrying the complete record.");
                    hardRoot.Release();
                    complete = true;
                }
                // A pass that started hard physics yields once, and an incomplete pass yields
                // again, so a fresh start waits two frames before its next chunk.
                if (startedHardPhysics)
                    yield return null;
                if (!complete)
                    yield return null;
                else
                    break;
            }
            // With a hard root, success is its readiness. Without one, success holds for a
            // non-guest and for a guest of a dedicated server, and fails for a guest of a listen
            // server.
            bool built = hardRoot != null
                ? hardRoot.IsReady
                : (!IsMultiplayerGuest() || multiplayerRemoteServerDedicated);
            // A ready artifact entry with a different hash is removed before the entry is added
            // with an empty descriptor list. This also happens on failure; the failure branch then
            // removes it.
            if (bakedArtifactCache.TryGetReady(remote.cacheId, out string existingGeneratedHash) && NormalizeHash(existingGeneratedHash) != generatedHash)
                bakedArtifactCache.Remove(remote.cacheId);
            bakedArtifactCache.Add(remote.cacheId, generatedHash, new List<BakedArtifactCache.Descriptor>());
            replacedRecordCounts[remote.cell] = cellRecords.Count;
            // The evidence and the ready report carry the material count as groups and the owner
            // count as colliders. The server rejects zero groups, and zero colliders when a prefab
            // has solid colliders.
            if (built)
            {
                int ownerCount = hardRoot != null ? hardRoot.ExpectedOwnerCount : 0;
                multiplayerRemoteBakeEvidence[remote.cell] =
                    new ReplacementEvidence(generatedHash, materialCount, ownerCount);
                SendRemoteBakeReady(
                    remote.cell,
                    remote.cacheId,
                    materialCount,
                    ownerCount,
                    cellRecords.Count);
                // Hiding the originals runs as its own coroutine, tied to this build generation.
                StartCoroutine(EnsureRemoteLateOriginalsHidden(remote, cellRecords, buildGeneration));
            }
            // A failed build undoes the cluster, the replaced record count, the artifact, the cache id and
            // the baked-cell mark. The retry is cleared only when the manifest still matches these
            // exact records.
            if (clusterRoot != null && !built)
            {
                RestoreDisplacedClusterRoot(remote.cell, clusterRoot, previousRoot);
                DestroyRemoteBuildRoot(clusterRoot);
                clusterRoot = null;
                if (hardRoot != null)
                {
                    hardRoot.Dispose();
                    hardRoot = null;
                }
                replacedRecordCounts.Remove(remote.cell);
                bakedArtifactCache.Remove(remote.cacheId);
                cacheIds.Remove(remote.cell);
                multiplayerBakedCells.Remove(remote.cell);
                RemoteCellManifest failed;
                if (multiplayerRemoteCells.TryGetValue(remote.cell, out failed) &&
                    failed.recordCount == cellRecords.Count &&
                    GetCellFingerprint(cellRecords) == failed.fingerprint)
                    ClearRemoteReplacementRetry(remote.cell);
                LogMessage(LogLevel.Warning, $"Discarding incomplete remote PUP_FPS cell {remote.cell} bake {remote.cacheId}.");
            }
            yield break;
        }

        /// <summary>
        /// Reports only from a guest that has a server peer with a nonzero uid. The write order
        /// must match the reads in RpcMultiplayerBakeReady: cell x, cell y, cache id, groups,
        /// colliders, record count. A null cache id is sent as an empty string.
        /// </summary>
        void SendRemoteBakeReady(
            Vector2Int cell,
            string cacheId,
            int groups,
            int colliders,
            int recordCount)
        {
            if (!IsMultiplayerGuest() || multiplayerRpc == null ||
                ZNet.instance == null)
                return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || server.m_uid == 0)
                return;
            ZPackage package = new ZPackage();
            package.Write(cell.x);
            package.Write(cell.y);
            package.Write(cacheId ?? "");
            package.Write(groups);
            package.Write(colliders);
            package.Write(recordCount);
            multiplayerRpc.InvokeRoutedRPC(
                server.m_uid,
                RpcBakeReady,
                package);
        }

        /// <summary>
        /// On the server, records a guest's bake as ready by removing that peer from the cell's
        /// pending set. The report is ignored unless the peer is verified, the cache id equals the
        /// server's current one for the cell, groups and record count are positive, and colliders
        /// is not negative. The record count must also equal the server's own record count for the
        /// cell.
        /// </summary>
        void RpcMultiplayerBakeReady(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            Vector2Int cell = new Vector2Int(package.ReadInt(), package.ReadInt());
            string cacheId = package.ReadString();
            int groups = package.ReadInt();
            int colliders = package.ReadInt();
            int recordCount = package.ReadInt();
            bool verified = multiplayerVerifiedPeers.Contains(sender);
            bool sameLease = cacheIds.TryGetValue(cell, out string serverCacheId) &&
                serverCacheId == cacheId;
            bool pending = multiplayerPendingBakeReady.TryGetValue(
                cell,
                out HashSet<long> readyPeers) && readyPeers.Contains(sender);
            bool hasSourceRecords = records.TryGetValue(cell, out List<BakedRecord> sourceRecords) &&
                sourceRecords.Count == recordCount;
            // True when any distinct prefab of the records is unknown to the scene or has a
            // non-trigger collider among its children; a report of zero colliders is then
            // rejected. It is also true without matching source records, but that case is rejected
            // anyway.
            bool prefabsResolve = !hasSourceRecords ||
                sourceRecords.Select(delegate(BakedRecord value) { return value.prefabHash; })
                    .Distinct().Any(
                        delegate(int prefabHash)
                        {
                            GameObject prefab = ZNetScene.instance != null ?
                                ZNetScene.instance.GetPrefab(prefabHash) : null;
                            return prefab == null || prefab.GetComponentsInChildren<Collider>(true)
                                .Any(delegate(Collider collider)
                                {
                                    return collider != null && !collider.isTrigger;
                                });
                        });
            if (!verified || !sameLease || groups <= 0 || colliders < 0 ||
                (prefabsResolve && colliders == 0) || recordCount <= 0 ||
                !hasSourceRecords)
                return;
            // readyPeers holds a value only when pending is true, so this check must come before
            // the Remove.
            if (!pending)
                return;
            readyPeers.Remove(sender);
        }

        /// <summary>
        /// Retries hiding a built cell's originals over up to 13 passes. The first two passes wait
        /// one frame each, the rest wait 0.25 to 8 s of real time, about 55.75 s in all. It stops
        /// when the build is superseded. It finishes early once every record resolves to a
        /// committed ZDO with a live view, which clears the cell from suppressedVisualCells.
        /// </summary>
        IEnumerator EnsureRemoteLateOriginalsHidden(
            RemoteCellManifest remote,
            List<BakedRecord> cellRecords,
            int buildGeneration)
        {
            float[] delays =
            {
                0f, 0f, 0.25f, 0.5f, 1f, 2f, 4f, 8f, 8f, 8f, 8f, 8f, 8f
            };
            for (int pass = 0; pass < delays.Length; pass++)
            {
                if (delays[pass] == 0f)
                    yield return null;
                else
                    yield return new WaitForSecondsRealtime(delays[pass]);
                if (!IsRemoteBuildCurrent(remote.cell, remote.cacheId, buildGeneration))
                    yield break;

                HashSet<ZNetView> views = new HashSet<ZNetView>();
                int missingZdo = 0;
                int missingInstance = 0;
                int uncommitted = 0;
                // Work pauses while the dedicated build budget is exhausted. The check runs here
                // and every 32 records or views, when the counter's low five bits are zero (0, 32,
                // 64, and so on).
                while (DedicatedBuildBudgetExhausted())
                    yield return null;
                // Against a dedicated server an empty index is passed instead of building the
                // stable ZDO index.
                Dictionary<string, List<ZDO>> stableIndex =
                    multiplayerRemoteServerDedicated
                        ? new Dictionary<string, List<ZDO>>(StringComparer.Ordinal)
                        : BuildStableZdoIndex();
                Dictionary<string, Queue<ZNetView>> liveViewIndex =
                    BuildRemoteLiveViewIndex();
                int scanIndex = 0;
                foreach (BakedRecord record in cellRecords)
                {
                    if ((scanIndex++ & 31) == 0)
                    {
                        while (DedicatedBuildBudgetExhausted())
                            yield return null;
                    }
                    ZDO zdo = ResolveRemoteRecordZdo(
                        record,
                        remote.cell,
                        stableIndex);
                    ZNetView view = zdo != null && ZNetScene.instance != null
                        ? ZNetScene.instance.FindInstance(zdo)
                        : null;
                    // If the ZDO has no scene instance, or no ZDO was found, a live view is taken
                    // from the prefab-and-position index, which can also supply the ZDO.
                    if (view == null)
                        TryTakeRemoteLiveView(record, liveViewIndex, out zdo, out view);
                    if (zdo == null || view == null)
                    {
                        if (zdo == null)
                            missingZdo++;
                        else
                            missingInstance++;
                        continue;
                    }
                    // A resolved ZDO without BakedKey counts as uncommitted. Its view is still
                    // hidden, but the passes go on.
                    if (!zdo.GetBool(BakedKey, false))
                        uncommitted++;
                    views.Add(view);
                }
                int restored = 0;
                // Views restored earlier for this cell are added so they are hidden again.
                // restored counts only those not already found.
                if (multiplayerRestoredViews.TryGetValue(remote.cell, out List<ZNetView> restoredForCell))
                {
                    foreach (ZNetView restoredView in restoredForCell)
                    {
                        if (restoredView != null && views.Add(restoredView))
                            restored++;
                    }
                }
                int enabledRenderers = 0;
                int enabledLods = 0;
                int unloadedInstances = 0;
                Dictionary<ZDOID, BakedRecord> recordById =
                    new Dictionary<ZDOID, BakedRecord>();
                // Records are indexed by a ZDOID built from userId and id; on a duplicate id the
                // first record wins.
                foreach (BakedRecord baked in cellRecords)
                {
                    ZDOID bakedUid = new ZDOID(baked.userId, baked.id);
                    if (!recordById.ContainsKey(bakedUid))
                        recordById.Add(bakedUid, baked);
                }
                int viewIndex = 0;
                foreach (ZNetView view in views)
                {
                    if ((viewIndex++ & 31) == 0)
                    {
                        while (DedicatedBuildBudgetExhausted())
                            yield return null;
                    }
                    enabledRenderers += view.GetComponentsInChildren<MeshRenderer>(true)
                        .Count(delegate(MeshRenderer renderer)
                        {
                            return renderer != null && renderer.enabled;
                        });
                    enabledLods += view.GetComponentsInChildren<LODGroup>(true)
                        .Count(delegate(LODGroup group)
                        {
                            return group != null && group.enabled;
                        });
                    HideOriginalRenderers(view);
                    ZDO liveZdo = view.GetZDO();
                    BakedRecord matchedRecord = null;
                    if (liveZdo != null)
                    {
                        recordById.TryGetValue(liveZdo.m_uid, out matchedRecord);
                    }
                    // Without an id match, a record matches on prefab hash and a position within
                    // 0.1 units of the view (0.01 squared). A missing live ZDO matches nothing.
                    if (matchedRecord == null)
                    {
                        matchedRecord = cellRecords.FirstOrDefault(
                            delegate(BakedRecord record)
                            {
                                int? prefab = liveZdo?.GetPrefab();
                                return record.prefabHash == prefab.GetValueOrDefault() &&
                                    prefab.HasValue &&
                                    (record.position - view.transform.position).sqrMagnitude <= 0.01f;
                            });
                    }
                    // Unloading is tried for every view. With no matched record it returns false,
                    // and the view stays only hidden.
                    if (UnloadRemoteOriginalInstance(matchedRecord, liveZdo, view))
                        unloadedInstances++;
                }
                // Only a pass with no uncommitted and no unresolved records lifts suppression and
                // marks GPU culling dirty. If every pass runs out first, the cell stays
                // suppressed.
                if (uncommitted == 0 && missingZdo == 0 &&
                    missingInstance == 0)
                {
                    suppressedVisualCells.Remove(remote.cell);
                    gpuCullVisibilityDirty = true;
                    break;
                }
            }
            // Restored views are forgotten only while this build is still current; a superseding
            // build leaves them in place.
            if (IsRemoteBuildCurrent(
                remote.cell, remote.cacheId, buildGeneration))
            {
                multiplayerRestoredViews.Remove(remote.cell);
            }
        }

        /// <summary>
        /// On a guest, drops a persistent original from the scene's instance map (read through
        /// ZNetSceneInstancesField), detaches its ZDO, suppresses the ZDO and destroys its
        /// GameObject. It returns false with no change when an input is missing, the ZDO is not
        /// persistent, CanHideRemoteOriginal refuses the record's cell, or the map cannot be read.
        /// </summary>
        bool UnloadRemoteOriginalInstance(BakedRecord record, ZDO zdo, ZNetView view)
        {
            if (!IsMultiplayerGuest() || record == null || zdo == null ||
                view == null || ZNetScene.instance == null || !zdo.Persistent)
                return false;
            if (!CanHideRemoteOriginal(GetCell(record.position)))
                return false;
            Dictionary<ZDO, ZNetView> instances =
                ZNetSceneInstancesField?.GetValue(ZNetScene.instance)
                    as Dictionary<ZDO, ZNetView>;
            if (instances == null)
                return false;

            ZDOID uid = zdo.m_uid;
            // Hidden-renderer and LOD entries for the uid are dropped because the view is
            // destroyed below.
            hiddenRenderers.Remove(uid);
            hiddenLodGroups.Remove(uid);
            view.ResetZDO();
            instances.Remove(zdo);
            SuppressRemoteZdo(zdo, GetCell(record.position));
            Destroy(view.gameObject);
            return true;
        }

        /// <summary>
        /// Marks the ZDO created, records the cell for its stable id, and tracks it by uid. If the
        /// uid is already tracked, the first ZDO object is kept, but the flag and stable cell are
        /// still set.
        /// </summary>
        void SuppressRemoteZdo(ZDO zdo, Vector2Int cell)
        {
            if (zdo == null)
                return;
            zdo.Created = true;
            string stableId = zdo.GetString(CustomIdKey, "");
            if (!string.IsNullOrEmpty(stableId))
                multiplayerSuppressedStableCells[stableId] = cell;
            if (multiplayerSuppressedRemoteZdos.ContainsKey(zdo.m_uid))
                return;
            multiplayerSuppressedRemoteZdos[zdo.m_uid] = zdo;
        }

        /// <summary>
        /// Lifts suppression from every tracked ZDO, or from those in one cell. A ZDO's cell is the
        /// one recorded for its stable id when there is one, otherwise its stored position, so the
        /// cell where it was suppressed takes precedence. Without a cell, the whole stable-id map
        /// is cleared at the end.
        /// </summary>
        void ReleaseSuppressedRemoteZdos(Vector2Int? cell = null)
        {
            foreach (KeyValuePair<ZDOID, ZDO> pair in
                multiplayerSuppressedRemoteZdos.ToList())
            {
                ZDO zdo = pair.Value;
                if (zdo == null)
                {
                    multiplayerSuppressedRemoteZdos.Remove(pair.Key);
                    continue;
                }
                Vector3 position = zdo.GetVec3(PositionKey, zdo.GetPosition());
                string stableId = zdo.GetString(CustomIdKey, "");
                Vector2Int suppressedCell;
                Vector2Int zdoCell = !string.IsNullOrEmpty(stableId) &&
                    multiplayerSuppressedStableCells.TryGetValue(stableId, out suppressedCell)
                    ? suppressedCell
                    : GetCell(position);
                if (cell.HasValue && zdoCell != cell.Value)
                    continue;
                // A live server instance is the resolved authority for its
                // ZDO. Releasing its creation flag would allow ZNetScene to
                // instantiate the same grass, plant, rock, or structure a
                // second time during a later dirty-row refresh.
                if (ZNetScene.instance == null ||
                    ZNetScene.instance.FindInstance(zdo) == null)
                    zdo.Created = false;
                // The ZDO now registered under the same uid may be a different object. It is also
                // released when its stable id matches and it has no live instance.
                ZDO current = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(pair.Key) : null;
                if (current != null && current.GetString(CustomIdKey, "") == stableId)
                {
                    if (ZNetScene.instance == null ||
                        ZNetScene.instance.FindInstance(current) == null)
                        current.Created = false;
                }
                if (!string.IsNullOrEmpty(stableId))
                    multiplayerSuppressedStableCells.Remove(stableId);
                multiplayerSuppressedRemoteZdos.Remove(pair.Key);
            }
            if (!cell.HasValue)
                multiplayerSuppressedStableCells.Clear();
        }

        /// <summary>
        /// For a guest of a dedicated server, suppresses a ZDO whose prefab and position match a
        /// disk record in an already replaced cell. The cell must have ready physics, a ready GPU
        /// cache, a cluster and disk records, and no pending vanilla restore. The per-cell index of
        /// records by prefab and position is built on first use and cached until dropped.
        /// </summary>
        bool TrySuppressRemoteOriginalCreation(ZDO zdo)
        {
            if (!IsMultiplayerGuest() || !multiplayerRemoteServerDedicated ||
                zdo == null)
                return false;
            Vector3 position = zdo.GetVec3(PositionKey, zdo.GetPosition());
            Vector2Int cell = GetCell(position);
            List<BakedRecord> cachedRecords;
            if (multiplayerPendingVanillaRestore.Contains(cell) ||
                !multiplayerRemotePhysicsReady.Contains(cell) ||
                !gpuCacheReadyCells.Contains(cell) || !clusters.ContainsKey(cell) ||
                !multiplayerDiskCachedRecords.TryGetValue(
                    cell, out cachedRecords))
                return false;
            Dictionary<string, Queue<BakedRecord>> creationIndex;
            if (!multiplayerRemoteCreationIndex.TryGetValue(
                cell, out creationIndex))
            {
                creationIndex = new Dictionary<string, Queue<BakedRecord>>(
                    StringComparer.Ordinal);
                foreach (BakedRecord record in cachedRecords)
                {
                    string positionKey = RecordPositionKey(
                        record.prefabHash,
                        record.position);
                    Queue<BakedRecord> queue;
                    if (!creationIndex.TryGetValue(positionKey, out queue))
                    {
                        creationIndex[positionKey] = queue =
                            new Queue<BakedRecord>();
                    }
                    queue.Enqueue(record);
                }
                multiplayerRemoteCreationIndex[cell] = creationIndex;
            }
            // Only the presence of the key is checked and records are not dequeued, so every ZDO
            // with the same prefab and position key is suppressed.
            if (!creationIndex.ContainsKey(RecordPositionKey(
                zdo.GetPrefab(),
                position)))
                return false;
            SuppressRemoteZdo(zdo, cell);
            return true;
        }

        /// <summary>
        /// For a guest of a dedicated server whose zone at the point is loaded, returns true when
        /// every sector object with a known nonzero prefab has a scene instance or is the exact ZDO
        /// object suppressed here. Any other uninstantiated object, or a missing manager, gives
        /// false.
        /// </summary>
        bool IsRemoteAreaReadyIgnoringSuppressed(Vector3 point)
        {
            if (!IsMultiplayerGuest() || !multiplayerRemoteServerDedicated ||
                ZoneSystem.instance == null || ZNetScene.instance == null ||
                ZDOMan.instance == null || !ZoneSystem.instance.IsZoneLoaded(point))
                return false;
            List<ZDO> sectorObjects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(
                ZoneSystem.GetZone(point),
                new SimulationDistance(1, 0, false),
                sectorObjects,
                null);
            foreach (ZDO zdo in sectorObjects)
            {
                if (zdo == null || zdo.GetPrefab() == 0 ||
                    ZNetScene.instance.GetPrefab(zdo.GetPrefab()) == null)
                    continue;
                if (ZNetScene.instance.FindInstance(zdo) != null)
                    continue;
                ZDO suppressed;
                // ReferenceEquals rejects a different ZDO object registered under the same uid.
                if (!multiplayerSuppressedRemoteZdos.TryGetValue(zdo.m_uid, out suppressed) ||
                    !ReferenceEquals(suppressed, zdo))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Groups every live scene instance by a key made from its ZDO prefab and current transform
        /// position. Each key holds a queue, so several instances can share one key. Returns an
        /// empty index when the scene or its instance map is unavailable.
        /// </summary>
        static Dictionary<string, Queue<ZNetView>> BuildRemoteLiveViewIndex()
        {
            Dictionary<string, Queue<ZNetView>> index =
                new Dictionary<string, Queue<ZNetView>>();
            Dictionary<ZDO, ZNetView> instances = ZNetScene.instance != null
                ? ZNetSceneInstancesField?.GetValue(ZNetScene.instance) as
                    Dictionary<ZDO, ZNetView>
                : null;
            if (instances == null)
                return index;
            foreach (KeyValuePair<ZDO, ZNetView> pair in instances)
            {
                if (pair.Key == null || pair.Value == null)
                    continue;
                string key = RecordPositionKey(
                    pair.Key.GetPrefab(),
                    pair.Value.transform.position);
                Queue<ZNetView> queue;
                if (!index.TryGetValue(key, out queue))
                    index[key] = queue = new Queue<ZNetView>();
                queue.Enqueue(pair.Value);
            }
            return index;
        }

    }
}
