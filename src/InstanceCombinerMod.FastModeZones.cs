/*
 * Runs single-player fast mode: it streams cached cell visuals in near the player, starts
 * background GPU cache reads, holds a curtain during portal trips, and puts idle cells to sleep
 * with least-recently-used eviction. It also captures and reads building wear states and the
 * physics checks tied to baked objects. Bake and restore work is wrapped in a zone guard. The
 * guard raises a per-cell transition count, sends a ticketed barrier to verified clients and waits
 * for their acks before the work runs, then undoes all of this in a finally block. Counters such
 * as zoneGuardRevision let readiness caches see when this shared state changes.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Coroutine that loads cached clusters for the cells around the player, one at a time, and
        /// stops early if strict fast mode ends.
        /// </summary>
        private IEnumerator StartSinglePlayerFastVisibleCells(Vector3 player, bool worldLoad)
        {
            // Stops a second pipeline from starting while one runs; the flag is cleared at the
            // end, including after the early break, and by ClearAllSinglePlayerFastState.
            if (singlePlayerInitialVisualPipelineRunning)
                yield break;
            singlePlayerInitialVisualPipelineRunning = true;
            var playerCell = GetCell(player);
            Vector2s zone = ZoneSystem.GetZone(player);
            // Clamped to at least 1, so a zero or negative near simulation distance still covers
            // the player's own zone.
            int activeArea = Mathf.Max(1, ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance);
            int remaining = records.Keys.Count(c => !pendingWorldSaveRestores.Contains(c) && CellOverlapsValheimArea(c, zone, activeArea));
            // Only cells with a complete, current GPU cache and no pending world-save restore
            // qualify. The player's own cell comes first, then the rest by squared distance.
            var cells = records.Keys.Where(c => !pendingWorldSaveRestores.Contains(c) &&
                CellOverlapsValheimArea(c, zone, activeArea) &&
                HasCurrentFullGpuVisualCache(c))
                .OrderBy(c => c == playerCell ? 0 : 1)
                .ThenBy(c => CellDistanceSquared(c, player)).ToList();
            int index = 0;
            while (index < cells.Count)
            {
                var cell = cells[index];
                // Prefetches the current cell and the next one, so the next disk read overlaps the
                // wait on this one; a repeat call for an already prepared cell does nothing.
                PrepareSinglePlayerGpuRead(cell);
                if (index + 1 < cells.Count)
                    PrepareSinglePlayerGpuRead(cells[index + 1]);
                // A cell that is already built or loading will not use the prefetched read here,
                // so its entry is dropped.
                if (clusters.ContainsKey(cell) || loadingCells.Contains(cell))
                    singlePlayerPreparedGpuReads.Remove(cell);
                else
                {
                    // The cell is marked suppressed only while its load is attempted; when
                    // TryLoadClusterCache returns false, both the mark and the prefetched read are
                    // removed.
                    suppressedVisualCells.Add(cell);
                    if (!TryLoadClusterCache(cell))
                    {
                        suppressedVisualCells.Remove(cell);
                        singlePlayerPreparedGpuReads.Remove(cell);
                    }
                    while (loadingCells.Contains(cell) && IsStrictSinglePlayerFastMode()) yield return null;
                    if (!IsStrictSinglePlayerFastMode()) break;
                }
                index++;
            }
            singlePlayerInitialVisualPipelineRunning = false;
        }

        /// <summary>
        /// Starts a thread-pool read of a cell's raw GPU cache and stores it with the cache id and
        /// fingerprint in use at that moment. It does nothing if a read is already prepared or if
        /// the cell has no non-empty cache id or no records.
        /// </summary>
        private void PrepareSinglePlayerGpuRead(Vector2Int cell)
        {
            if (singlePlayerPreparedGpuReads.ContainsKey(cell) ||
                !cacheIds.TryGetValue(cell, out string cacheId) ||
                string.IsNullOrEmpty(cacheId) ||
                !records.TryGetValue(cell, out List<BakedRecord> cellRecords))
                return;
            // The fingerprint and path are worked out on the calling thread; only ReadRawGpuCache
            // runs inside Task.Run.
            ulong fingerprint = GetCellFingerprint(cellRecords);
            string gpuPath = GetGpuCachePath(cell);
            singlePlayerPreparedGpuReads[cell] = new PreparedGpuRead
            {
                cacheId = cacheId,
                fingerprint = fingerprint,
                task = Task.Run(() => ReadRawGpuCache(gpuPath, cacheId, fingerprint))
            };
        }

        /// <summary>
        /// Hands a prepared read to a loader exactly once: the entry and its handoff flag are
        /// removed even when the read is stale.
        /// </summary>
        private Task<RawGpuCache> TakeSinglePlayerPreparedGpuRead(Vector2Int cell,
            string cacheId, ulong fingerprint)
        {
            if (!singlePlayerPreparedGpuReads.TryGetValue(cell, out PreparedGpuRead prepared))
                return null;
            singlePlayerPreparedGpuReads.Remove(cell);
            singlePlayerVisualHandoffStarted.Remove(cell);
            // The read is stale if the cache id or fingerprint has changed since it was prepared;
            // null tells the caller to read the cache itself.
            if (prepared.cacheId != cacheId || prepared.fingerprint != fingerprint)
                return null;
            return prepared.task;
        }

        /// <summary>
        /// True only when the cell has a non-empty cache id and records, and a full GPU visual
        /// cache exists that matches the current fingerprint.
        /// </summary>
        private bool HasCurrentFullGpuVisualCache(Vector2Int cell)
        {
            return cacheIds.TryGetValue(cell, out string cacheId) && !string.IsNullOrEmpty(cacheId) &&
                records.TryGetValue(cell, out List<BakedRecord> cellRecords) &&
                HasFullGpuVisualCache(GetGpuCachePath(cell), cacheId,
                    GetCellFingerprint(cellRecords));
        }

        /// <summary>
        /// Raises the portal curtain with an infinite release time, so it stays up until
        /// FinishSinglePlayerPortalCurtain sets a deadline. This holds even when the target cell
        /// has no usable cache and the method returns early.
        /// </summary>
        private void BeginSinglePlayerFastPortal(Vector3 target)
        {
            if (!IsStrictSinglePlayerFastMode())
                return;
            singlePlayerPortalCurtainActive = true;
            singlePlayerPortalCurtainReleaseAt = float.PositiveInfinity;
            var cell = GetCell(target);
            if (!records.ContainsKey(cell) || !HasCurrentFullGpuVisualCache(cell))
                return;
            // Keeps the target cell focused and retained for MultiplayerChunkAckTimeout seconds,
            // so it is not put to sleep while the arrival settles.
            singlePlayerFastFocus[cell] = target;
            singlePlayerFastRetainUntil[cell] =
                Time.realtimeSinceStartup + MultiplayerChunkAckTimeout;
            WakeSinglePlayerFastCell(cell);
            if (!clusters.ContainsKey(cell) && !loadingCells.Contains(cell))
            {
                suppressedVisualCells.Add(cell);
                if (!TryLoadClusterCache(cell))
                    suppressedVisualCells.Remove(cell);
            }
            StartSinglePlayerFastColliderPump();
        }

        /// <summary>
        /// Releases the curtain 0.25 s after this call; it does nothing when no curtain is up.
        /// </summary>
        private void FinishSinglePlayerPortalCurtain()
        {
            if (!singlePlayerPortalCurtainActive)
                return;
            singlePlayerPortalCurtainReleaseAt =
                Time.realtimeSinceStartup + 0.25f;
        }

        /// <summary>
        /// The curtain holds while the local player is teleporting or the release time is still
        /// ahead. The first call after both have passed clears the flag; outside strict fast mode
        /// it returns false and leaves the flag as it is.
        /// </summary>
        private bool ShouldHoldSinglePlayerPortalCurtain()
        {
            if (!IsStrictSinglePlayerFastMode() || !singlePlayerPortalCurtainActive)
                return false;
            if (Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting())
                return true;
            if (Time.realtimeSinceStartup < singlePlayerPortalCurtainReleaseAt)
                return true;
            singlePlayerPortalCurtainActive = false;
            return false;
        }

        /// <summary>
        /// A cell with no retain entry is not retained; an expired entry stays until
        /// RemoveExpiredSinglePlayerFastFocus drops it.
        /// </summary>
        private bool ShouldRetainSinglePlayerFastCell(Vector2Int cell)
        {
            return singlePlayerFastRetainUntil.TryGetValue(cell, out float until) &&
                Time.realtimeSinceStartup < until;
        }

        /// <summary>
        /// Puts a cell to sleep only in strict fast mode and only when its GPU visuals are full and
        /// ready. Its collider flag is set false, which IsZoneReplacementReady treats as not ready.
        /// </summary>
        private void SleepSinglePlayerFastCell(Vector2Int cell)
        {
            if (!IsStrictSinglePlayerFastMode() ||
                !singlePlayerFullGpuCells.Contains(cell) ||
                !gpuCacheReadyCells.Contains(cell))
                return;
            // HashSet.Add returns false for a cell that is already dormant, so its last-used time
            // is not stamped again.
            if (!singlePlayerDormantCells.Add(cell))
                return;
            singlePlayerFastLastUsed[cell] = Time.realtimeSinceStartup;
            colliderCellActive[cell] = false;
            gpuCullVisibilityDirty = true;
            TrimSinglePlayerFastDormantCells();
        }

        /// <summary>
        /// The last-used time is stamped even for cells that were not asleep. Visibility and the
        /// collider pump are updated only when the cell really was dormant.
        /// </summary>
        private void WakeSinglePlayerFastCell(Vector2Int cell)
        {
            singlePlayerFastLastUsed[cell] = Time.realtimeSinceStartup;
            if (!singlePlayerDormantCells.Remove(cell))
                return;
            gpuCullVisibilityDirty = true;
            StartSinglePlayerFastColliderPump();
        }

        /// <summary>
        /// Evicts dormant cells, least recently used first, until the limit holds. Example: limit 2
        /// with A used at 10, B at 5 and C at 20 destroys B. A cell with no timestamp sorts as
        /// float.MinValue and goes first.
        /// </summary>
        private void TrimSinglePlayerFastDormantCells()
        {
            while (singlePlayerDormantCells.Count > SinglePlayerDormantCellLimit)
            {
                // The cast to Vector2Int? makes an empty candidate set give null rather than the
                // (0,0) cell.
                var victim = singlePlayerDormantCells
                    .Where(cell => !ShouldRetainActorCollisionCell(cell))
                    .OrderBy(cell => singlePlayerFastLastUsed.TryGetValue(cell, out float used)
                        ? used : float.MinValue)
                    .Select(cell => (Vector2Int?)cell).FirstOrDefault();
                // When every remaining dormant cell is kept for actor collision, the loop stops
                // and the count may stay above the limit.
                if (!victim.HasValue)
                    break;
                var victimCell = victim.Value;
                singlePlayerDormantCells.Remove(victimCell);
                singlePlayerFastLastUsed.Remove(victimCell);
                DestroyCluster(victimCell);
            }
        }

        private void RemoveExpiredSinglePlayerFastFocus()
        {
            // The keys are copied with ToList so entries can be removed while looping. Focus and
            // retain entries are removed together once their time is reached.
            foreach (var cell in singlePlayerFastRetainUntil.Keys.ToList())
            {
                if (Time.realtimeSinceStartup >= singlePlayerFastRetainUntil[cell])
                {
                    singlePlayerFastRetainUntil.Remove(cell);
                    singlePlayerFastFocus.Remove(cell);
                }
            }
        }

        /// <summary>
        /// Clears the fast-mode bookkeeping for one cell; records, clusters and cache ids are left
        /// as they are.
        /// </summary>
        private void ClearSinglePlayerFastState(Vector2Int cell)
        {
            singlePlayerFullGpuCells.Remove(cell);
            fastColliderCells.Remove(cell);
            fastLoadedSubclusters.Remove(cell);
            singlePlayerFastFocus.Remove(cell);
            singlePlayerFastRetainUntil.Remove(cell);
            singlePlayerDormantCells.Remove(cell);
            singlePlayerFastLastUsed.Remove(cell);
            singlePlayerPreparedGpuReads.Remove(cell);
        }

        /// <summary>
        /// Destroys the material only after the current frame's end plus one more frame. The Unity
        /// null check skips a material that is already destroyed.
        /// </summary>
        private IEnumerator DestroySinglePlayerFastMaterialDeferred(Material material)
        {
            yield return new WaitForEndOfFrame();
            yield return null;
            if (material != null)
                UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// Resets all fast-mode state, including both curtains and the pipeline flag, so a new
        /// visible-cell pipeline can start.
        /// </summary>
        private void ClearAllSinglePlayerFastState()
        {
            singlePlayerFullGpuCells.Clear();
            fastColliderCells.Clear();
            fastLoadedSubclusters.Clear();
            singlePlayerFastFocus.Clear();
            singlePlayerFastRetainUntil.Clear();
            singlePlayerDormantCells.Clear();
            singlePlayerPortalCurtainActive = false;
            singlePlayerPortalCurtainReleaseAt = 0;
            singlePlayerStartupCurtainActive = false;
            singlePlayerStartupCurtainStarted = 0;
            singlePlayerStartupCurtainCells.Clear();
            singlePlayerVisualHandoffNeedsParking.Clear();
            singlePlayerReparkRunning.Clear();
            invalidCacheRecoveryCells.Clear();
            singlePlayerFastLastUsed.Clear();
            singlePlayerPreparedGpuReads.Clear();
            singlePlayerVisualHandoffStarted.Clear();
            singlePlayerInitialVisualPipelineRunning = false;
        }

        /// <summary>
        /// Parks every view waiting on this cell's solo bake, then drops the entry; it does nothing
        /// when none is pending.
        /// </summary>
        private void PublishSoloBakeAfterDraw(Vector2Int cell)
        {
            if (!pendingSoloBakePublications.TryGetValue(cell, out var views))
                return;
            foreach (var view in views)
                Park(view, cell);
            pendingSoloBakePublications.Remove(cell);
        }

        /// <summary>
        /// Treats null, or an unnamed material with exactly 0.6 dynamic and static friction, zero
        /// bounciness and Average combine modes, as the default. The comparisons use exact float
        /// equality.
        /// </summary>
        internal static bool IsDefaultStaticPhysicsMaterial(PhysicsMaterial material)
        {
            return material == null ||
                (string.IsNullOrEmpty(material.name) &&
                 material.dynamicFriction == 0.6f &&
                 material.staticFriction == 0.6f &&
                 material.bounciness == 0f &&
                 material.frictionCombine == PhysicsMaterialCombine.Average &&
                 material.bounceCombine == PhysicsMaterialCombine.Average);
        }

        /// <summary>
        /// Two different non-default materials count as different even if all their values match;
        /// only the same reference, or two defaults, match.
        /// </summary>
        private static bool SameStaticPhysicsMaterial(PhysicsMaterial a, PhysicsMaterial b)
        {
            return a == b ||
                (IsDefaultStaticPhysicsMaterial(a) && IsDefaultStaticPhysicsMaterial(b));
        }

        /// <summary>
        /// Time.frameCount is never -1, so the next WearDataPending call rebuilds its per-cell
        /// cache.
        /// </summary>
        private void InvalidateWearDataReadiness()
        {
            wearReadinessFrame = -1;
        }

        /// <summary>
        /// Tells whether a WearNTear object should wait because replacement data near it is still
        /// loading. The answer per centre cell is cached for the frame; it is true only for an
        /// owned, valid, unbaked ZDO.
        /// </summary>
        private bool WearDataPending(WearNTear wear)
        {
            // With nothing tracked anywhere, no wear can be waiting.
            if (wear == null || ZNet.instance == null ||
                (records.Count == 0 && multiplayerRemoteCells.Count == 0 &&
                 loadingCells.Count == 0))
                return false;
            // The cache is rebuilt when the frame changes or any tracked count or revision differs
            // from its snapshot.
            if (wearReadinessFrame != Time.frameCount ||
                wearReadinessRecords != records.Count ||
                wearReadinessRemotes != multiplayerRemoteCells.Count ||
                wearReadinessPhysics != multiplayerRemotePhysicsReady.Count ||
                wearReadinessClusters != clusters.Count ||
                wearReadinessLoading != loadingCells.Count ||
                wearReadinessPlants != plantSupports.Count ||
                wearReadinessManifest != multiplayerLastReceivedManifestRevision ||
                wearReadinessCoverage != collisionCoverageRevision ||
                wearReadinessZones != zoneGuardRevision)
            {
                wearLoadingReadiness.Clear();
                wearReadinessFrame = Time.frameCount;
                wearReadinessRecords = records.Count;
                wearReadinessRemotes = multiplayerRemoteCells.Count;
                wearReadinessPhysics = multiplayerRemotePhysicsReady.Count;
                wearReadinessClusters = clusters.Count;
                wearReadinessLoading = loadingCells.Count;
                wearReadinessPlants = plantSupports.Count;
                wearReadinessManifest = multiplayerLastReceivedManifestRevision;
                wearReadinessCoverage = collisionCoverageRevision;
                wearReadinessZones = zoneGuardRevision;
            }
            Vector2Int center = GetCell(wear.transform.position);
            if (!wearLoadingReadiness.TryGetValue(center, out bool loading))
            {
                // Plant support comes first; the 3x3 scan stops as soon as any neighbour is found
                // to be loading.
                loading = PlantSupportPending(wear.transform.position);
                for (int x = -1; x <= 1 && !loading; x++)
                    for (int z = -1; z <= 1 && !loading; z++)
                    {
                        var c = center + new Vector2Int(x, z);
                        // Cells waiting on a world-save restore are skipped and never count as
                        // loading.
                        if (pendingWorldSaveRestores.Contains(c))
                            continue;
                        // A remote cell is loading unless its vanilla restore is pending or its
                        // physics is ready with a current replacement. A local cell, off dedicated
                        // servers, is loading until its cluster is active in the hierarchy.
                        if (loadingCells.Contains(c))
                            loading = true;
                        else if (multiplayerRemoteCells.TryGetValue(c, out RemoteCellManifest manifest))
                            loading = !multiplayerPendingVanillaRestore.Contains(c) &&
                                      (!multiplayerRemotePhysicsReady.Contains(c) ||
                                       !HasCurrentRemoteReplacement(c, manifest.cacheId));
                        else if (records.ContainsKey(c) && !ZNet.instance.IsDedicated())
                            loading = !(clusters.TryGetValue(c, out GameObject cluster) &&
                                        cluster != null && cluster.activeInHierarchy);
                    }
                // Other wear objects in the same cell this frame reuse this result.
                wearLoadingReadiness[center] = loading;
            }
            if (!loading)
                return false;
            ZNetView view = wear.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner() && !view.GetZDO().GetBool(BakedKey, false);
        }

        /// <summary>
        /// Accepts only the four stored wear states, 0 to 3; anything else is corrupt data.
        /// </summary>
        private static byte ReadWearState(int value)
        {
            if (value < 0 || value > 3) throw new InvalidDataException("Invalid baked wear state");
            return (byte)value;
        }

        /// <summary>
        /// Gives 0 when there is no wear component or ZDO; otherwise it maps saved health over
        /// maximum health to 1, 2 or 3. Example: 50 of 100 is 0.5, above .25 but not above .75, so
        /// state 2. A maximum of 0 counts as ratio 1, state 1.
        /// </summary>
        private static byte CaptureWearState(GameObject root, ZDO zdo)
        {
            WearNTear wear = root != null ? root.GetComponent<WearNTear>() : null;
            if (wear == null || zdo == null) return 0;
            float health = SnapshotWearHealth(wear, zdo);
            float ratio = wear.m_health > 0 ? health / wear.m_health : 1;
            if (ratio > .75f) return 1;
            if (ratio > .25f) return 2;
            return 3;
        }

        private static float SnapshotWearHealth(WearNTear wear, ZDO zdo)
        {
            // A saved value of -1 is read as full health.
            float saved = zdo.GetFloat(ZDOVars.s_health, wear.m_health);
            return saved == -1f ? wear.m_health : saved;
        }

        /// <summary>
        /// State 3 picks the broken branch, 2 the worn branch, and any other state, 0 and 1
        /// included, the new branch.
        /// </summary>
        private static GameObject SelectedWearBranch(WearNTear wear, byte state)
        {
            if (wear == null) return null;
            switch (state)
            {
                case 3: return wear.m_broken;
                case 2: return wear.m_worn;
                default: return wear.m_new;
            }
        }

        /// <summary>
        /// Wear state 0 takes the hierarchy as it stands. Any other state shows only its own wear
        /// branch, whatever the active flags of the branches are in the source; every other node
        /// between the child and the root must be active.
        /// </summary>
        private static bool IsReplacementBranchForState(Transform child, GameObject root, byte wearState)
        {
            // With state 0, or with no WearNTear on the root, visibility comes from the generic
            // VisibleBranch check.
            WearNTear wear = wearState != 0 ? root.GetComponent<WearNTear>() : null;
            if (wear == null)
                return ExperimentalStaticEligibility.VisibleBranch(child, root.transform);
            GameObject selected = SelectedWearBranch(wear, wearState);
            // Walks from the child up to, but not including, the root. A node that is one of the
            // three wear branches passes only if it is the selected one, active or not; any other
            // node must be activeSelf.
            for (Transform node = child; node != null && node != root.transform; node = node.parent)
            {
                GameObject branch = node.gameObject;
                if (branch == wear.m_new || branch == wear.m_worn || branch == wear.m_broken)
                {
                    if (branch != selected)
                        return false;
                }
                else if (!branch.activeSelf)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the falling flag through the reflected WorldBuildingFalling accessor; if that
        /// accessor is null, nothing counts as stationary.
        /// </summary>
        internal static bool IsStationaryWorldBuilding(StaticPhysics physics)
        {
            return physics != null && WorldBuildingFalling != null &&
                !(bool)WorldBuildingFalling.GetValue(physics);
        }

        /// <summary>
        /// Physics is allowed unless a valid ZNetView's ZDO is marked baked; a missing instance or
        /// view allows it.
        /// </summary>
        private static bool AllowWorldBuildingPhysics(StaticPhysics physics)
        {
            if (Instance == null || physics == null) return true;
            var view = physics.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return true;
            return !view.GetZDO().GetBool(BakedKey, false);
        }

        /// <summary>
        /// Client side of the zone barrier. It is taken only from the server peer while this side
        /// is a multiplayer guest, and it reads ticket, begin flag, x and y in the order
        /// SendZoneBarrier writes them.
        /// </summary>
        private void RpcReceiveZoneBarrier(long sender, ZPackage package)
        {
            var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server == null || server.m_uid != sender || !IsMultiplayerGuest()) return;
            long ticket = package.ReadLong();
            bool begin = package.ReadBool();
            var cell = new Vector2Int(package.ReadInt(), package.ReadInt());
            // A repeated begin for a known ticket does not count the cell twice, but it is still
            // acked below, so the server's wait can finish.
            if (begin && !remoteZoneTickets.ContainsKey(ticket))
            {
                remoteZoneTickets[ticket] = cell;
                zoneTransitions.TryGetValue(cell, out int previous);
                zoneTransitions[cell] = previous + 1;
                zoneGuardRevision++;
                // Zone body guards are stepped right after the count rises, so they react to the
                // new transition at once.
                foreach (var body in zoneBodies)
                    if (body != null) body.Step();
            }
            else if (!begin && remoteZoneTickets.TryGetValue(ticket, out Vector2Int active))
            {
                remoteZoneTickets.Remove(ticket);
                if (zoneTransitions.TryGetValue(active, out int count))
                {
                    if (count <= 1) zoneTransitions.Remove(active);
                    else zoneTransitions[active] = count - 1;
                }
                zoneGuardRevision++;
            }
            if (begin)
            {
                var ack = new ZPackage();
                ack.Write(ticket);
                multiplayerRpc.InvokeRoutedRPC(sender, RpcZoneBarrierAck, ack);
            }
        }

        /// <summary>
        /// Server side: only verified peers can clear themselves from a ticket's waiting set, and
        /// acks for finished or unknown tickets are ignored.
        /// </summary>
        private void RpcReceiveZoneAck(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                !multiplayerVerifiedPeers.Contains(sender)) return;
            if (zoneAcks.TryGetValue(package.ReadLong(), out HashSet<long> waiting))
                waiting.Remove(sender);
        }

        /// <summary>
        /// Builds a separate package for each peer; it does nothing while the RPC channel is
        /// missing.
        /// </summary>
        private void SendZoneBarrier(long ticket, Vector2Int cell, bool begin,
            IEnumerable<long> peers)
        {
            if (multiplayerRpc == null) return;
            foreach (long peer in peers)
            {
                ZPackage package = new ZPackage();
                package.Write(ticket);
                package.Write(begin);
                package.Write(cell.x);
                package.Write(cell.y);
                multiplayerRpc.InvokeRoutedRPC(peer, RpcZoneBarrier, package);
            }
        }

        /// <summary>
        /// Runs the dedicated bake inside a zone guard for the cell.
        /// </summary>
        private IEnumerator BakeDedicatedCell(Vector2Int cell,
            List<DedicatedBakeTarget> requestedTargets,
            Action<int, string> completed)
        {
            return GuardZoneTransition(cell,
                BakeDedicatedCellCore(cell, requestedTargets, completed), "dedicated-bake");
        }

        /// <summary>
        /// Runs the restore inside a zone guard for the cell.
        /// </summary>
        private IEnumerator RestoreCellSafely(Vector2Int cell, Action<int, int> completed,
            bool saveAfter = true, bool deferStateRemoval = false,
            bool allowSinglePlayerMetadataRestore = false,
            RestoreLookup restoreLookup = null)
        {
            return GuardZoneTransition(cell,
                RestoreCellSafelyCore(cell, completed, saveAfter, deferStateRemoval,
                    allowSinglePlayerMetadataRestore, restoreLookup), "restore");
        }

        /// <summary>
        /// Wraps work in a zone transition. Counts nest: two guards on one cell give 2, and the
        /// cell entry is removed only after both finish. The finally block runs whether the work
        /// ends normally, through the early yield break, or by an exception.
        /// </summary>
        private IEnumerator GuardZoneTransition(Vector2Int cell, IEnumerator work, string reason)
        {
            zoneTransitions.TryGetValue(cell, out int currentCount);
            zoneTransitions[cell] = currentCount + 1;
            zoneGuardRevision++;
            foreach (var body in zoneBodies)
                if (body != null) body.Step();
            // Each guard gets a new ticket, so begin and end messages pair up even for the same
            // cell.
            long ticket = ++zoneTicket;
            activeZoneTickets[ticket] = cell;
            var notified = new HashSet<long>();
            try
            {
                // Only the server sends barriers, and it waits until every verified peer has
                // acked. Peers that disconnect are dropped from the wait, so they cannot stall it.
                if (ZNet.instance != null && ZNet.instance.IsServer() && multiplayerRpc != null)
                {
                    foreach (long peer in multiplayerVerifiedPeers)
                        notified.Add(peer);
                    var waiting = new HashSet<long>(notified);
                    zoneAcks[ticket] = waiting;
                    SendZoneBarrier(ticket, cell, true, notified);
                    float deadline = Time.realtimeSinceStartup +
                        MultiplayerChunkAckTimeout;
                    while (waiting.Count != 0)
                    {
                        waiting.RemoveWhere(peer => !multiplayerVerifiedPeers.Contains(peer));
                        // If the acks don't arrive within MultiplayerChunkAckTimeout, the work is
                        // skipped, processing is cleared and the player is told; the finally block
                        // still sends the end barrier.
                        if (waiting.Count != 0 && Time.realtimeSinceStartup >= deadline)
                        {
                            processing = false;
                            ShowMessage("Operation cancelled: waiting for client zone protection");
                            yield break;
                        }
                        if (waiting.Count != 0)
                            yield return null;
                    }
                }
                // Unity runs the nested enumerator to completion before this coroutine resumes.
                yield return work;
            }
            finally
            {
                zoneAcks.Remove(ticket);
                activeZoneTickets.Remove(ticket);
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    notified.UnionWith(multiplayerVerifiedPeers);
                SendZoneBarrier(ticket, cell, false, notified);
                if (zoneTransitions.TryGetValue(cell, out int count))
                {
                    if (count <= 1) zoneTransitions.Remove(cell);
                    else zoneTransitions[cell] = count - 1;
                }
                zoneGuardRevision++;
            }
        }

        /// <summary>
        /// True when a cell with an active transition or restore support lies within radius of the
        /// point, measured to the nearest edge of the cell's square. Example: a radius equal to
        /// CellSize gives ring 2, a 5x5 block of cells.
        /// </summary>
        private bool IsZoneTransitionNear(Vector3 point, float radius)
        {
            Vector2Int center = GetCell(point);
            int ring = Mathf.CeilToInt(radius / CellSize) + 1;
            for (int x = -ring; x <= ring; x++)
                for (int z = -ring; z <= ring; z++)
                {
                    Vector2Int cell = center + new Vector2Int(x, z);
                    if (!zoneTransitions.ContainsKey(cell) &&
                        !restoreSupportCells.ContainsKey(cell))
                        continue;
                    // Each Max picks the gap before the cell's low edge, past its high edge, or 0
                    // when the point lies within the cell on that axis.
                    float nearestX = Mathf.Max(cell.x * CellSize - point.x, 0f,
                        point.x - (cell.x + 1) * CellSize);
                    float nearestZ = Mathf.Max(cell.y * CellSize - point.z, 0f,
                        point.z - (cell.y + 1) * CellSize);
                    if (nearestX * nearestX + nearestZ * nearestZ <= radius * radius)
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Tells whether every replacement cell within radius of the point is fully in place. Only
        /// the 3x3 block around the point's cell is examined.
        /// </summary>
        private bool IsZoneReplacementReady(Vector3 point, float radius)
        {
            if (ZNet.instance == null)
                return true;
            // A server needs its loaded state to match the current ZNet. A client needs the
            // manifest to have arrived or been rejected.
            if (ZNet.instance.IsServer()
                    ? loadedZNet != ZNet.instance
                    : !multiplayerManifestReceived && !multiplayerRejected)
                return false;
            Vector2Int center = GetCell(point);
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    Vector2Int cell = center + new Vector2Int(x, z);
                    float nearestX = Mathf.Max(cell.x * CellSize - point.x, 0f,
                        point.x - (cell.x + 1) * CellSize);
                    float nearestZ = Mathf.Max(cell.y * CellSize - point.z, 0f,
                        point.z - (cell.y + 1) * CellSize);
                    if (nearestX * nearestX + nearestZ * nearestZ > radius * radius)
                        continue;
                    if (restoreSupportCells.ContainsKey(cell))
                        return false;
                    bool remote = multiplayerRemoteCells.TryGetValue(cell,
                        out RemoteCellManifest remoteManifest);
                    // Cells with no baked data are ready. Cells waiting on a world-save restore
                    // are skipped before any other check, the collider flag check included.
                    if (!records.ContainsKey(cell) && !remote)
                        continue;
                    if (pendingWorldSaveRestores.Contains(cell))
                        continue;
                    if (multiplayerPendingVanillaRestore.Contains(cell))
                        return false;
                    if (remote)
                    {
                        if (!multiplayerRemotePhysicsReady.Contains(cell) ||
                            !HasCurrentRemoteReplacement(cell, remoteManifest.cacheId))
                            return false;
                    }
                    else if (ZNet.instance.IsDedicated())
                    {
                        // On a dedicated server only the prepared collision counts, and the
                        // collider flag is not consulted.
                        if (!HasPreparedDedicatedCollision(cell, point, radius))
                            return false;
                        continue;
                    }
                    else if (fastColliderCells.TryGetValue(cell,
                                 out FastColliderCellState fastState))
                    {
                        // A fast collider cell is ready only when its root is active, its cache id
                        // is current and every required subcluster has been loaded.
                        if (fastState.root == null || !fastState.root.activeInHierarchy ||
                            !cacheIds.TryGetValue(cell, out string currentCacheId) ||
                            fastState.cacheId != currentCacheId ||
                            !fastLoadedSubclusters.TryGetValue(cell,
                                out HashSet<string> loadedSubclusters))
                            return false;
                        foreach (string required in fastState.required)
                            if (!loadedSubclusters.Contains(required))
                                return false;
                    }
                    else if (!clusters.TryGetValue(cell, out GameObject singleCluster) ||
                             singleCluster == null || !singleCluster.activeInHierarchy ||
                             loadingCells.Contains(cell) ||
                             (queuedColliderCount > 0 && HasPendingCollidersForCell(cell)))
                        return false;
                    // A cell whose collider flag was set false, for example by
                    // SleepSinglePlayerFastCell, is not ready.
                    if (colliderCellActive.TryGetValue(cell, out bool active) && !active)
                        return false;
                }
            return true;
        }

        /// <summary>
        /// Adds, or reuses, a guard for the root's rigidbodies. It skips anything with a Player
        /// above or below it and bodies that belong to another ZNetView. It returns null when no
        /// body qualifies.
        /// </summary>
        private ZoneBodyGuard AttachZoneBodyGuard(GameObject root)
        {
            if (root == null || root.GetComponentInParent<Player>() != null ||
                root.GetComponentInChildren<Player>(true) != null)
                return null;
            var existing = root.GetComponent<ZoneBodyGuard>();
            if (existing != null)
                return existing;
            ZNetView rootView = root.GetComponent<ZNetView>();
            var bodies = root.GetComponentsInChildren<Rigidbody>(true).Where(body =>
                body.GetComponentInParent<Player>(true) == null &&
                body.GetComponentInParent<ZNetView>(true) == rootView).ToArray();
            if (bodies.Length == 0)
                return null;
            var guard = root.AddComponent<ZoneBodyGuard>();
            guard.Initialize(this, bodies);
            return guard;
        }

        /// <summary>
        /// A body counts as held only if a guard above it recorded the body as dynamic.
        /// </summary>
        private static bool IsZoneHeldDynamicBody(Rigidbody body)
        {
            var guard = body.GetComponentInParent<ZoneBodyGuard>(true);
            return guard != null && guard.WasDynamic(body);
        }

        /// <summary>
        /// Releases every guard and clears all transition, ticket and ack tables. The revision is
        /// bumped so caches keyed on it, such as WearDataPending's, are rebuilt.
        /// </summary>
        private void ReleaseZoneBodyGuards()
        {
            foreach (var guard in zoneBodies)
                if (guard != null)
                    guard.ReleaseWithReason("session-reset");
            zoneTransitions.Clear();
            remoteZoneTickets.Clear();
            activeZoneTickets.Clear();
            zoneAcks.Clear();
            zoneGuardRevision++;
        }
    }
}
