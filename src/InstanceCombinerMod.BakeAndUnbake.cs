/*
 * Bakes the building pieces of one world cell into a combined cluster and later restores them, all
 * as coroutines that hold the shared processing flag while they run. BakeCellCore is the local
 * path: it waits for earlier restores to settle, builds the cluster, then saves the cluster cache,
 * the support-collider data and the GPU cache in that order, undoing every earlier step if a save
 * fails, before parking the original pieces. BakeDedicatedCellCore is the headless-server path: it
 * works on ZDOs named by a request, merges new records into the cell's list, and parks only after
 * nearby verified peers confirm the new manifest or, on timeout, rolls the record state back.
 * RebuildParkedCell and UnbakeCellCore both go through RestoreCellSafely and differ only in the
 * flags they pass and in what they do after a complete restore. The records, cacheIds, clusters
 * and pendingWorldSaveRestores dictionaries are shared by all of these paths and kept consistent
 * with one another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Every exit from this coroutine, early or normal, sets processing back to false, so a new
        /// exit path must do the same or later bakes stay blocked.
        /// </summary>
        private IEnumerator BakeCellCore(Vector2Int cell)
        {
            processing = true;
            bool restoredObjectsReady = false;
            // The flag starts false and only becomes true if the wait reports ready, so a
            // timed-out wait cancels the bake.
            yield return WaitForRestoredCellReady(cell, ready => restoredObjectsReady = ready);
            if (!restoredObjectsReady)
            {
                ShowMessage("Bake cancelled: restored objects are still loading");
                processing = false;
                yield break;
            }
            // A cell awaiting a world-save restore may be baked again even though it still has
            // records; any other cell with records is reloaded from its cache instead of rebaked.
            bool worldSaveGrace = pendingWorldSaveRestores.Contains(cell);
            if (clusters.ContainsKey(cell)) { ShowMessage("This cell is already baked"); processing = false; yield break; }
            if (records.ContainsKey(cell) && !worldSaveGrace)
            {
                if (!TryLoadClusterCache(cell)) ShowMessage("Baked cell cache is missing or corrupted");
                processing = false; yield break;
            }
            List<(ZNetView View, Piece Piece)> targets = CollectTargets(cell);
            HashSet<int> protectedSupportColliderIds = CollectProtectedSupportColliderIds(cell, targets);
            if (targets.Count == 0) { ShowMessage("No supported building pieces in this cell"); processing = false; yield break; }
            List<BakedRecord> cellRecords = CreateRecords(targets);
            // Records and a new cache id are stored before the cluster exists, which is why every
            // failure path below has to remove them again.
            records[cell] = cellRecords;
            cacheIds[cell] = Guid.NewGuid().ToString("N");
            GameObject cluster = BuildCluster(cell, targets, cellRecords, protectedSupportColliderIds, out HashSet<string> protectedSupportCollidersForCell);
            if (cluster == null)
            {
                records.Remove(cell);
                cacheIds.Remove(cell);
                ShowMessage("Failed to create cluster");
                processing = false;
                yield break;
            }
            // Rollback grows with each stage: a cluster-cache failure only destroys the cluster, a
            // support failure also deletes the cache files already written, and a GPU-cache
            // failure also drops the GPU render data and the clusters entry.
            if (!TrySaveClusterCache(cell, cluster, cellRecords))
            {
                Destroy(cluster);
                records.Remove(cell);
                cacheIds.Remove(cell);
                ShowMessage("Bake cancelled: cluster cache was not saved");
                processing = false;
                yield break;
            }
            // The dictionary entry is set before saving so memory matches what is written, and it
            // is removed again if the save fails.
            protectedSupportColliders[cell] = protectedSupportCollidersForCell;
            if (!TrySaveSupportColliders(cell, protectedSupportCollidersForCell))
            {
                Destroy(cluster);
                protectedSupportColliders.Remove(cell);
                records.Remove(cell);
                cacheIds.Remove(cell);
                DeleteCellCacheFiles(cell);
                ShowMessage("Bake cancelled: support protection was not saved");
                processing = false;
                yield break;
            }
            // Earlier failure and recovery markers for this cell are cleared only after both the
            // cluster and the support caches are on disk.
            failedCacheCells.Remove(cell);
            attemptedInvalidCacheRecoveryCells.Remove(cell);
            clusters[cell] = cluster;
            EnableGpuBakedRenderTest(cell, targets, cluster);
            if (!TrySaveGpuCache(cell, cellRecords))
            {
                RemoveGpuBakedCell(cell, true);
                Destroy(cluster);
                clusters.Remove(cell);
                protectedSupportColliders.Remove(cell);
                records.Remove(cell);
                cacheIds.Remove(cell);
                DeleteCellCacheFiles(cell);
                ShowMessage("Bake cancelled: unreadable GPU cache was not saved");
                processing = false;
                yield break;
            }
            // The cell counts as GPU-cache ready and leaves the world-save grace set only after
            // all three saves succeed.
            gpuCacheReadyCells.Add(cell);
            pendingWorldSaveRestores.Remove(cell);
            if (highlightEnabled)
            {
                if (ZNet.IsSinglePlayer) AddMaterialHighlights(cluster);
                else RefreshHighlights();
            }
            // In single player, if at least one draw group has a mesh, a material and a non-empty
            // chunk, the piece views are handed to pendingSoloBakePublications and the coroutine
            // waits one frame at a time until that entry is removed; otherwise the GPU data is
            // dropped and each piece is parked here.
            if (ZNet.IsSinglePlayer && gpuBakedGroups.TryGetValue(cell, out List<GpuDrawGroup> soloGroups) && soloGroups.Any(group => group != null && group.mesh != null && group.material != null && group.chunks.Any(chunk => chunk != null && chunk.Length != 0)))
            {
                pendingSoloBakePublications[cell] = targets.Select(target => target.View).ToList();
                while (pendingSoloBakePublications.ContainsKey(cell)) yield return null;
            }
            else
            {
                if (ZNet.IsSinglePlayer) RemoveGpuBakedCell(cell, true);
                foreach ((ZNetView View, Piece Piece) target in targets)
                {
                    Park(target.View, cell);
                }
            }
            // Pushes the parked transforms into the physics scene before the support guard window
            // starts.
            Physics.SyncTransforms();
            // Max keeps a longer guard that is already running: if the guard ends at 120 and
            // Time.time plus the grace gives 110, it stays 120.
            supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);
            SaveState();
            ShowMessage("Baked objects: " + cellRecords.Count);
            BroadcastMultiplayerManifest();
            processing = false;
            yield return null;
        }
        /// <summary>
        /// Counts as a dedicated server only when this instance is the server and has the Null
        /// graphics device, so a listen-server host with a GPU returns false.
        /// </summary>
        private static bool IsDedicatedServerRuntime()
        {
            return ZNet.instance != null && ZNet.instance.IsServer() &&
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
        }

        /// <summary>
        /// The result text starts as a failure message and is replaced only if the bake calls back;
        /// the count is ignored, and the result is sent to the requesting peer however the bake
        /// ends.
        /// </summary>
        private IEnumerator BakeDedicatedAdminCell(Vector2Int cell, List<DedicatedBakeTarget> requestedTargets, long requestingPeer)
        {
            processing = true;
            string result = "Dedicated bake failed";
            yield return BakeDedicatedCell(cell, requestedTargets ?? new List<DedicatedBakeTarget>(), (count, message) =>
            {
                result = message;
            });
            processing = false;
            SendServerAdminResult(requestingPeer, result);
        }

        private IEnumerator BakeDedicatedCellCore(Vector2Int cell, List<DedicatedBakeTarget> requestedTargets, Action<int, string> completed)
        {
            // Read before any change, because the cell is taken out of pendingWorldSaveRestores
            // below and must be put back if the bake is cancelled.
            bool resumePendingRestore = pendingWorldSaveRestores.Contains(cell);
            List<ZDO> targets = CollectDedicatedTargets(cell, requestedTargets);
            if (targets.Count == 0)
            {
                completed?.Invoke(0, records.ContainsKey(cell) ? "No new supported building pieces in this cell" : "No supported building pieces in this cell");
                yield break;
            }

            List<BakedRecord> cellRecords = CreateDedicatedRecords(targets);
            // Copied with ToList because AddRange below changes the stored list in place, and a
            // cancelled bake has to put the old contents back.
            List<BakedRecord> previousRecords = records.TryGetValue(cell, out List<BakedRecord> previousList)
                ? previousList.ToList()
                : null;
            string previousCacheId = cacheIds.TryGetValue(cell, out string previousCacheValue)
                ? previousCacheValue
                : null;
            // A pending restore replaces the cell's records outright, an already-baked cell gets
            // only new pieces appended, and any other cell starts a fresh list.
            if (resumePendingRestore)
            {
                records[cell] = cellRecords;
            }
            else if (records.TryGetValue(cell, out List<BakedRecord> existingRecords))
            {
                // Records with an empty customId always pass this filter; only non-empty ids
                // already present in the cell are dropped.
                HashSet<string> existingStableIds = new HashSet<string>(
                    existingRecords.Where(record => !string.IsNullOrEmpty(record.customId)).Select(record => record.customId),
                    StringComparer.Ordinal);
                cellRecords = cellRecords
                    .Where(record => string.IsNullOrEmpty(record.customId) || !existingStableIds.Contains(record.customId))
                    .ToList();
                if (cellRecords.Count == 0)
                {
                    completed?.Invoke(0, "All selected building pieces are already baked");
                    yield break;
                }
                existingRecords.AddRange(cellRecords);
            }
            else
            {
                records[cell] = cellRecords;
            }
            cacheIds[cell] = Guid.NewGuid().ToString("N");
            pendingWorldSaveRestores.Remove(cell);

            // Send the manifest before parking anything, wait with a bounded timeout for nearby
            // verified peers to confirm, then park the ZDOs in one final batch.
            float requestRadiusSquared = MultiplayerRequestRadius * MultiplayerRequestRadius;
            // Only verified peers that are still connected and whose reference position lies
            // within MultiplayerRequestRadius of the cell are waited for; comparing squared
            // distances avoids a square root.
            HashSet<long> waitingPeers = new HashSet<long>(
                multiplayerVerifiedPeers.Where(uid =>
                {
                    ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(uid) : null;
                    return peer != null && CellDistanceSquared(cell, peer.m_refPos) <= requestRadiusSquared;
                }));
            multiplayerPendingBakeReady[cell] = waitingPeers;
            BroadcastMultiplayerManifest();

            float prepareDeadline = Time.realtimeSinceStartup + MultiplayerReceiveTimeout;
            // The loop ends when the set is empty, when the entry disappears, or at the real-time
            // deadline, which ignores the game time scale.
            while (multiplayerPendingBakeReady.TryGetValue(cell, out HashSet<long> pendingPeers) && pendingPeers.Count > 0 &&
                Time.realtimeSinceStartup < prepareDeadline)
            {
                yield return null;
            }

            // A bake with no nearby peers starts with an empty set, skips the wait and counts as
            // ready; an entry that vanished during the wait counts as not ready.
            bool allReady = multiplayerPendingBakeReady.TryGetValue(cell, out HashSet<long> unfinishedPeers) && unfinishedPeers.Count == 0;
            multiplayerPendingBakeReady.Remove(cell);
            // Cancelling restores the previous records, cache id and pending-restore state, then
            // rebroadcasts so peers drop the manifest they were just sent.
            if (!allReady)
            {
                if (resumePendingRestore) pendingWorldSaveRestores.Add(cell);
                if (previousRecords != null) records[cell] = previousRecords;
                else records.Remove(cell);
                if (!string.IsNullOrEmpty(previousCacheId)) cacheIds[cell] = previousCacheId;
                else cacheIds.Remove(cell);
                BroadcastMultiplayerManifest();
                completed?.Invoke(0, "Bake cancelled: client physics was not ready");
                yield break;
            }

            supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);
            foreach (ZDO target in targets) ParkDedicatedZdo(target, cell);
            SaveState();
            // When pieces were appended, the cell total includes earlier records, so it can exceed
            // the count just baked.
            int cellTotal = records[cell].Count;
            BroadcastMultiplayerManifest();
            completed?.Invoke(cellRecords.Count, "Baked objects: " + cellRecords.Count + "; cell total: " + cellTotal);
            yield return null;
        }

        /// <summary>
        /// A requested target is kept only if its ZDO exists, has a prefab, is persistent and not
        /// yet baked, and still matches the requested prefab hash and position; a ZDOID that
        /// appears twice is added once.
        /// </summary>
        private List<ZDO> CollectDedicatedTargets(Vector2Int cell, List<DedicatedBakeTarget> requestedTargets)
        {
            expandedAmbiguousAssets = null;
            List<ZDO> results = new List<ZDO>();
            HashSet<ZDOID> seenTargetIds = new HashSet<ZDOID>();
            foreach (DedicatedBakeTarget requested in requestedTargets ?? new List<DedicatedBakeTarget>())
            {
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(requested.userId, requested.id)) : null;
                if (zdo == null || zdo.GetPrefab() == 0 || zdo.GetBool(BakedKey, false) || !zdo.Persistent)
                    continue;
                // The 0.01 squared limit means 0.1 units: an offset of 0.08 gives 0.0064 and
                // passes, while 0.11 gives 0.0121 and is skipped.
                if (zdo.GetPrefab() != requested.prefabHash ||
                    (zdo.GetPosition() - requested.position).sqrMagnitude > 0.01f)
                    continue;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                // Expanded static roots use their own check and must also sit in this cell; all
                // other prefabs go through IsNewBakeAllowed.
                if (IsExpandedStaticRoot(prefab))
                {
                    if (!CanBakeExpandedStatic(prefab, zdo, null, out string _)) continue;
                    if (GetCell(zdo.GetPosition()) != cell) continue;
                }
                else if (!IsNewBakeAllowed(prefab, zdo)) continue;
                if (!seenTargetIds.Add(zdo.m_uid)) continue;
                results.Add(zdo);
            }
            return results;
        }

        /// <summary>
        /// Each record gets a customId that is unique both across existing ZDOs and within this
        /// batch, so restores can match records to objects by id.
        /// </summary>
        private List<BakedRecord> CreateDedicatedRecords(List<ZDO> targets)
        {
            List<BakedRecord> results = new List<BakedRecord>(targets.Count);
            HashSet<string> restoredStableIds = new HashSet<string>(StringComparer.Ordinal);
            var existingZdoStableIds = BuildStableZdoIndex();
            CacheRestoreIdentityIndex(existingZdoStableIds);
            Dictionary<string, int> stableIdCounts = existingZdoStableIds.ToDictionary(
                entry => entry.Key,
                entry => entry.Value.Count);
            foreach (ZDO zdo in targets)
            {
                string id = zdo.GetString(CustomIdKey, "");
                // For example, if the index holds two ZDOs with id A, both count as corrupt and
                // each gets its own new id; a unique id seen twice in this batch is replaced on
                // its second use.
                bool sourceIdentityCorrupt = !string.IsNullOrEmpty(id) &&
                    stableIdCounts.TryGetValue(id, out int sourceIdCount) && sourceIdCount > 1;
                if (string.IsNullOrEmpty(id) || sourceIdentityCorrupt || !restoredStableIds.Add(id))
                {
                    id = "PUP_GRAUSTEN_" + Guid.NewGuid().ToString("N");
                    // The new id is written to the ZDO and registered, so the live object and its
                    // record share the same identity.
                    zdo.Set(CustomIdKey, id);
                    RegisterRestoreStableIdentity(zdo);
                    restoredStableIds.Add(id);
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                results.Add(new BakedRecord
                {
                    customId = id,
                    userId = zdo.m_uid.UserID,
                    id = zdo.m_uid.ID,
                    prefabHash = zdo.GetPrefab(),
                    position = zdo.GetPosition(),
                    rotation = zdo.GetRotation(),
                    scale = GetDedicatedZdoScale(zdo),
                    fractureState = CaptureFractureState(prefab, zdo),
                    wearState = CaptureWearState(prefab, zdo)
                });
            }
            return results;
        }

        /// <summary>
        /// An explicit scale vector wins; failing that, a scalar that differs from the prefab's x
        /// scale gives a uniform scale, for example prefab 1 with scalar 1.5 gives (1.5, 1.5, 1.5);
        /// otherwise the prefab scale, or one when the prefab is missing.
        /// </summary>
        private static Vector3 GetDedicatedZdoScale(ZDO zdo)
        {
            Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (scale != Vector3.zero) return scale;

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            Vector3 prefabScale = prefab != null ? prefab.transform.localScale : Vector3.one;
            float scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, prefabScale.x);
            if (!Mathf.Approximately(scalar, prefabScale.x)) return new Vector3(scalar, scalar, scalar);
            return prefabScale;
        }

        private void ParkDedicatedZdo(ZDO zdo, Vector2Int cell)
        {
            if (zdo == null) return;
            // Ownership is taken before writing, and the original transform and cell are saved
            // under their own keys so a later restore can put the piece back.
            zdo.SetOwner(ZDOMan.GetSessionID());
            Vector3 originalPosition = zdo.GetPosition();
            Quaternion originalRotation = zdo.GetRotation();
            Vector3 originalScale = GetDedicatedZdoScale(zdo);
            zdo.Set(BakedKey, true);
            zdo.Set(PositionKey, originalPosition);
            zdo.Set(RotationKey, originalRotation);
            zdo.Set(ScaleKey, originalScale);
            zdo.Set(CellXKey, cell.x);
            zdo.Set(CellZKey, cell.y);
            uint id = zdo.m_uid.ID;
            // The ZDO id picks one of 200 by 200 slots 0.05 apart from ParkingCoordinate, keeping
            // the height; id 40401 gives x offset 1 × 0.05 = 0.05 and z offset (202 % 200) × 0.05
            // = 0.1.
            float x = ParkingCoordinate + (id % 200) * 0.05f;
            float z = ParkingCoordinate + ((id / 200) % 200) * 0.05f;
            Vector3 parked = new Vector3(x, originalPosition.y, z);
            zdo.SetPosition(parked);
            ZNetView loaded = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            // A loaded instance is moved at once so its transform matches the ZDO before the next
            // sync.
            if (loaded != null) loaded.transform.position = parked;
            if (ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null)
                ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        }

        /// <summary>
        /// Waits in two phases and reports the result through the callback, never through a return
        /// value.
        /// </summary>
        private IEnumerator WaitForRestoredCellReady(Vector2Int cell, Action<bool> completed)
        {
            // The first phase polls once per real-time second for up to 180 unscaled seconds while
            // a restore-support entry exists, and shows progress only when the ready count
            // changes.
            float supportDeadline = Time.unscaledTime + 180f;
            int lastSupportReady = -1;
            while (restoreSupportCells.TryGetValue(cell, out RestoreSupportCell support))
            {
                // During a recheck the last complete count is shown, so the figure does not fall
                // back while pieces are checked again.
                int ready = support.rechecking
                    ? support.lastCompleteReadyCount
                    : support.materialized.Count;
                int total = support.materialized.Count + support.pending.Count;
                if (ready != lastSupportReady)
                {
                    ShowMessage("Waiting for restored objects: " + ready + " / " + total);
                    lastSupportReady = ready;
                }
                if (Time.unscaledTime >= supportDeadline)
                {
                    completed(false);
                    yield break;
                }
                yield return new WaitForSecondsRealtime(1f);
            }
            // No pending restored instances for the cell means there is nothing more to wait for.
            if (!pendingRestoredInstances.TryGetValue(cell, out HashSet<ZDOID> restored) || restored.Count == 0)
            {
                completed(true);
                yield break;
            }
            // IDs whose ZDO no longer exists are dropped; if none are left, the pending entry is
            // cleared and the cell is ready.
            HashSet<ZDOID> expected = new HashSet<ZDOID>(restored.Where(id => ZDOMan.instance != null && ZDOMan.instance.GetZDO(id) != null));
            if (expected.Count == 0)
            {
                pendingRestoredInstances.Remove(cell);
                completed(true);
                yield break;
            }
            // The second phase uses scaled game time, so a time scale of zero stretches both its
            // deadline and its one-second waits.
            float deadline = Time.time + 180f;
            int stableReadyChecks = 0;
            int lastReady = -1;
            while (Time.time < deadline)
            {
                int ready = 0;
                foreach (ZDOID id in expected)
                {
                    ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                    ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    if (view != null && view.IsValid() && view.gameObject.activeInHierarchy) ready++;
                }
                if (ready == expected.Count)
                {
                    // All expected views must be valid and active on two checks in a row; any
                    // shortfall resets the counter.
                    if (++stableReadyChecks >= 2)
                    {
                        pendingRestoredInstances.Remove(cell);
                        completed(true);
                        yield break;
                    }
                }
                else
                {
                    stableReadyChecks = 0;
                    if (ready != lastReady)
                    {
                        ShowMessage("Waiting for restored objects: " + ready + " / " + expected.Count);
                        lastReady = ready;
                    }
                }
                yield return new WaitForSeconds(1f);
            }
            // On timeout the pending entry is kept, so a later bake waits for the same objects
            // again.
            completed(false);
        }

        private IEnumerator RebuildParkedCell(Vector2Int cell)
        {
            // A client must never materialize a damaged server record locally.
            if (IsMultiplayerRemoteCell(cell)) yield break;
            processing = true;
            int restored = 0;
            int missing = 0;
            yield return RestoreCellSafely(cell, (restoredCount, missingCount) =>
            {
                restored = restoredCount;
                missing = missingCount;
            }, true, false, false, null);
            ShowMessage("Damaged cache removed: restored " + restored + ", missing " + missing);
            // Peers are told and acknowledgements awaited only when every record was restored;
            // with missing records the cell is neither announced nor acknowledged.
            if (missing == 0)
            {
                NotifyMultiplayerCellRemoved(cell, true);
                yield return WaitForRemoteRestoreAcks(cell, null);
            }
            processing = false;
            yield return null;
        }

        private IEnumerator UnbakeCell(Vector2Int cell)
        {
            return UnbakeCellCore(cell);
        }

        private IEnumerator UnbakeCellCore(Vector2Int cell)
        {
            // This check comes before processing is set, so rejecting the cell does not touch the
            // flag.
            if (!IsManuallyRestorableCell(cell)) { ShowMessage("Cell is not baked"); yield break; }
            processing = true;
            // In single player, highlights for the cell are suppressed during the restore so
            // outlines do not stay on pieces being moved back.
            if (ZNet.IsSinglePlayer && highlightEnabled)
            {
                highlightSuppressedCells.Add(cell);
                ClearHighlightForCell(cell);
            }
            int restored = 0, missing = 0;
            yield return RestoreCellSafely(cell, (restoredCount, missingCount) =>
            {
                restored = restoredCount;
                missing = missingCount;
            }, false, true, false, null);
            // The restore is committed only when no records are missing; otherwise the suppression
            // is lifted and highlights are refreshed so the cell that is still baked shows again.
            if (missing == 0) CommitAuthoritativeRestore(cell, true);
            else if (ZNet.IsSinglePlayer && highlightSuppressedCells.Remove(cell) && highlightEnabled) RefreshHighlights();
            ShowMessage("Restored objects: " + restored + "; missing records: " + missing);
            processing = false;
            yield return null;
        }
    }
}
