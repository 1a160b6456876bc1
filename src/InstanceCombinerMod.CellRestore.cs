/*
 * Returns a baked grid cell of merged objects to individual world objects, keeping ZDO metadata,
 * live scene views, the merged cluster GameObject and the saved per-cell state in step.
 * RestoreCellSafelyCore is the main coroutine. It first tries a direct return from metadata stored
 * on the ZDOs. Otherwise it checks every record, moves the objects back with their renderers
 * hidden, checks again, clears the baked markers, and only then shows the originals and retires
 * the cluster. The records, cacheIds, failedCacheCells and pendingRestoredInstances collections
 * are shared with the retirement coroutines, and deferStateRemoval leaves their cleanup to the
 * caller. Cluster retirement waits two fixed updates and destroys only the cluster instance
 * captured at restore time, while recovery of a cell whose cache failed to load is gated so only
 * one runs at a time.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Each exit path reports through completed as (returned, unresolved), so callers can wait
        /// on the callback instead of inspecting state. When the caller passes a restoreLookup, its
        /// parked and stable indexes are reused rather than rebuilt.
        /// </summary>
        private IEnumerator RestoreCellSafelyCore(Vector2Int cell, Action<int, int> completed, bool saveAfter = true, bool deferStateRemoval = false, bool allowSinglePlayerMetadataRestore = false, RestoreLookup restoreLookup = null)
        {
            // Cells for which IsMultiplayerRemoteCell is true end at once with (0, 0), and no ZDO
            // is touched.
            if (IsMultiplayerRemoteCell(cell))
            {
                completed?.Invoke(0, 0);
                yield break;
            }
            if (restoreLookup == null)
            {
                // The callback assigns the captured local, so the null check below tells whether
                // building produced a lookup.
                yield return BuildRestoreLookup(new[] { cell }, value => restoreLookup = value);
            }
            if (restoreLookup == null)
            {
                // Without a lookup no record can be resolved, so the whole cell is reported as (0,
                // 1) rather than as a per-record count.
                completed?.Invoke(0, 1);
                yield break;
            }
            // Copies the stored list, so removing records[cell] later does not change the list
            // being iterated; an unknown cell gives an empty list.
            var cellRecords = records.TryGetValue(cell, out var recordsInState) ? recordsInState.ToList() : new List<BakedRecord>();
            TrackRestoreSupport(cell, cellRecords);
            RefreshRestoreLookup(cellRecords, restoreLookup);
            // When the metadata path handles the cell, it reports its own count with nothing
            // unresolved, and none of the passes below run.
            if (ReturnCellToVanillaFromZdoMetadata(cell, cellRecords, saveAfter, out var authoritativeReturned, deferStateRemoval, restoreLookup))
            {
                completed?.Invoke(authoritativeReturned, 0);
                yield break;
            }

            // First pass: a record counts only if its ZDO resolves, still carries the baked flag
            // and still has the recorded prefab hash; anything else is missing. Nothing is moved
            // in this pass.
            var missing = 0;
            var parked = new List<ZDO>(cellRecords.Count);
            var stableIndex = restoreLookup.stable;
            var yieldFrameStart = Time.realtimeSinceStartup;
            foreach (var record in cellRecords)
            {
                var resolvedZdo = ResolveRecordZdo(record, cell, stableIndex, true);
                if (resolvedZdo == null || !resolvedZdo.GetBool(BakedKey, false) || resolvedZdo.GetPrefab() != record.prefabHash)
                {
                    missing++;
                }
                else
                {
                    parked.Add(resolvedZdo);
                }
                // In single player the pass yields after about 2 ms of real time since the last
                // yield, spreading large cells over frames; in multiplayer it finishes in one
                // frame.
                if (ZNet.IsSinglePlayer && (Time.realtimeSinceStartup - yieldFrameStart) * 1000.0 >= 2.0)
                {
                    yield return null;
                    yieldFrameStart = Time.realtimeSinceStartup;
                }
            }
            // An empty record list or any missing record skips the move. The cell is then
            // confirmed as already restored, finalized with absent records, or left parked with
            // its records kept.
            if (cellRecords.Count == 0 || missing != 0 || parked.Count != cellRecords.Count)
            {
                var verifiedReturned = 0;
                var unresolvedRecords = missing;
                // The callback overwrites verifiedReturned and unresolvedRecords, and those values
                // are reused by the incomplete branch below if confirmation fails.
                if (cellRecords.Count != 0 && TryForgetConfirmedRestoredCell(
                    cell, cellRecords, out _, deferStateRemoval, restoreLookup,
                    (verified, unresolved) =>
                    {
                        verifiedReturned = verified;
                        unresolvedRecords = unresolved;
                    }))
                {
                    completed?.Invoke(cellRecords.Count, 0);
                    yield break;
                }
                var finalizedAbsent = false;
                yield return FinalizeRestoreWithAbsentRecords(cell, cellRecords, value => finalizedAbsent = value);
                if (finalizedAbsent)
                {
                    // After finalization, records still stored for the cell count as restored and
                    // the rest as absent. For example, 10 records with 7 left in records[cell]
                    // report 7 restored and 3 absent.
                    verifiedReturned = records.TryGetValue(cell, out var remainingRecords) ? remainingRecords.Count : 0;
                    unresolvedRecords = cellRecords.Count - verifiedReturned;
                    ShowMessage($"Restored: {verifiedReturned}; absent: {unresolvedRecords} (recovery records retained)");
                    completed?.Invoke(verifiedReturned, unresolvedRecords);
                }
                else
                {
                    // Do not silently wait in the background for physical
                    // originals.
                    ShowMessage("Restore incomplete: unresolved records retained; no background wait");
                    // If TryForgetConfirmedRestoredCell called back, its numbers are reported;
                    // otherwise it is 0 restored and the first-pass missing count.
                    completed?.Invoke(verifiedReturned, unresolvedRecords);
                }
                yield break;
            }

            // Prevent cached-disk validation from opening a gravity/load window
            // while we are still putting the vanilla GameObjects back.
            supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);

            // Second pass moves each ZDO to its stored transform, falling back to the record's
            // values when a key is absent. It does the same to any live view, whose renderers stay
            // hidden until the baked flag is cleared.
            var index = 0;
            while (index < cellRecords.Count)
            {
                yieldFrameStart = Time.realtimeSinceStartup;
                var touches = 0;
                // A batch handles up to 256 touched records or about 2 ms, then yields a frame.
                // The do/while handles at least one record per batch, so a slow frame still makes
                // progress.
                do
                {
                    var record = cellRecords[index++];
                    var zdo = ResolveRecordZdo(record, cell, stableIndex, true);
                    // An object removed or changed since the first pass is skipped here; the check
                    // before commit counts it and parks the cell again.
                    if (zdo == null) continue;
                    var position = zdo.GetVec3(PositionKey, record.position);
                    var rotation = zdo.GetQuaternion(RotationKey, record.rotation);
                    var scale = zdo.GetVec3(ScaleKey, record.scale);
                    RestoreZdoPositionAndSector(zdo, position, cell);
                    zdo.SetRotation(rotation);
                    var netView = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    if (netView != null)
                    {
                        netView.transform.position = position;
                        netView.transform.rotation = rotation;
                        netView.transform.localScale = scale;
                        HideOriginalRenderers(netView);
                    }
                    touches++;
                } while (index < cellRecords.Count && touches < 256 && (Time.realtimeSinceStartup - yieldFrameStart) * 1000.0 < 2.0);
                yield return null;
            }

            // Multiplayer only: waits up to 180 seconds of game time until every record has a live
            // view placed with hidden renderers. Each record is tracked by its ZDO uid, or by a
            // ZDOID rebuilt from the record when the ZDO does not resolve.
            var loaded = new HashSet<ZDOID>();
            if (!ZNet.IsSinglePlayer)
            {
                var deadline = Time.time + 180.0f;
                while (loaded.Count < cellRecords.Count && Time.time < deadline)
                {
                    yieldFrameStart = Time.realtimeSinceStartup;
                    foreach (var record in cellRecords)
                    {
                        var zdo = ResolveRecordZdo(record, cell, stableIndex, true);
                        // A record whose ZDO does not resolve never gets a view, so its id is
                        // never added and the wait runs until the deadline.
                        var candidate = zdo != null ? zdo.m_uid : new ZDOID(record.userId, record.id);
                        if (loaded.Contains(candidate))
                        {
                            continue;
                        }
                        var netView = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                        if (netView != null)
                        {
                            var position = zdo.GetVec3(PositionKey, record.position);
                            var rotation = zdo.GetQuaternion(RotationKey, record.rotation);
                            var scale = zdo.GetVec3(ScaleKey, record.scale);
                            netView.transform.position = position;
                            netView.transform.rotation = rotation;
                            netView.transform.localScale = scale;
                            HideOriginalRenderers(netView);
                            loaded.Add(candidate);
                        }
                        // The 2 ms check breaks only the inner scan. The outer loop then yields
                        // and rescans from the first record, skipping ids already loaded.
                        if ((Time.realtimeSinceStartup - yieldFrameStart) * 1000.0 >= 2.0)
                        {
                            break;
                        }
                    }
                    if (loaded.Count < cellRecords.Count)
                    {
                        yield return null;
                    }
                }
            }
            // On timeout the cell is parked again and the records without a view are reported
            // unresolved, with nothing returned. In single player loaded stays empty, but the
            // check does not apply there.
            if (!ZNet.IsSinglePlayer && loaded.Count != cellRecords.Count)
            {
                ReparkBakedCell(cell);
                Physics.SyncTransforms();
                completed?.Invoke(0, cellRecords.Count - loaded.Count);
                yield break;
            }

            // Repeats the first-pass test just before the baked flag is cleared, to catch objects
            // removed or changed while the coroutine yielded. Any failure reparks the whole cell.
            var commitMissing = 0;
            yieldFrameStart = Time.realtimeSinceStartup;
            foreach (var record in cellRecords)
            {
                var finalCheckZdo = ResolveRecordZdo(record, cell, stableIndex, true);
                if (finalCheckZdo == null || !finalCheckZdo.GetBool(BakedKey, false) ||
                    finalCheckZdo.GetPrefab() != record.prefabHash)
                {
                    commitMissing++;
                }
                if (ZNet.IsSinglePlayer && (Time.realtimeSinceStartup - yieldFrameStart) * 1000.0 >= 2.0)
                {
                    yield return null;
                    yieldFrameStart = Time.realtimeSinceStartup;
                }
            }
            if (commitMissing != 0)
            {
                ReparkBakedCell(cell);
                Physics.SyncTransforms();
                completed?.Invoke(0, commitMissing);
                yield break;
            }

            // Commit: each resolved ZDO takes local session ownership and loses its baked
            // metadata. On a server it is also force-sent so peers see the change, and its uid is
            // collected for the later renderer and cluster handoff.
            var restoredIds = new HashSet<ZDOID>();
            yieldFrameStart = Time.realtimeSinceStartup;
            foreach (var record in cellRecords)
            {
                var zdo = ResolveRecordZdo(record, cell, stableIndex, false);
                if (zdo != null && ZDOMan.instance != null)
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                }
                if (zdo != null) ClearBakedMetadata(zdo);
                if (zdo != null && ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null)
                {
                    ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                }
                if (zdo != null)
                {
                    restoredIds.Add(zdo.m_uid);
                }
                if (ZNet.IsSinglePlayer && (Time.realtimeSinceStartup - yieldFrameStart) * 1000.0 >= 2.0)
                {
                    yield return null;
                    yieldFrameStart = Time.realtimeSinceStartup;
                }
            }
            // The retirement coroutines read this set to find the views to reveal. With
            // deferStateRemoval, the records, cache id and failure flags stay in place for the
            // caller to remove.
            pendingRestoredInstances[cell] = restoredIds;
            if (!deferStateRemoval)
            {
                records.Remove(cell);
                cacheIds.Remove(cell);
                failedCacheCells.Remove(cell);
                attemptedInvalidCacheRecoveryCells.Remove(cell);
            }

            // Pushes the moved transforms into physics before the originals' renderers are shown
            // again.
            Physics.SyncTransforms();
            var restoredIndex = restoreLookup.stable;
            yieldFrameStart = Time.realtimeSinceStartup;
            foreach (var record in cellRecords)
            {
                var finalZdo = ResolveRecordZdo(record, cell, restoredIndex, false);
                var netView = finalZdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(finalZdo) : null;
                if (netView != null)
                {
                    ShowOriginalRenderers(netView);
                }
                if (ZNet.IsSinglePlayer && (Time.realtimeSinceStartup - yieldFrameStart) * 1000.0 >= 2.0)
                {
                    yield return null;
                    yieldFrameStart = Time.realtimeSinceStartup;
                }
            }
            // The cluster is captured now so later destruction can compare against it. When
            // HasRestoreVisualCover is true, the cluster is left untouched here.
            var restoredCluster = clusters.TryGetValue(cell, out var foundRestoredCluster) ? foundRestoredCluster : null;
            if (!HasRestoreVisualCover(cell))
            {
                if (ZNet.IsSinglePlayer)
                {
                    StartCoroutine(RetireSoloRestoredClusterWhenReady(cell, restoredCluster));
                }
                else
                {
                    HideClusterVisuals(restoredCluster);
                    if (restoredCluster == null)
                    {
                        DestroyCluster(cell);
                    }
                    else
                    {
                        // Two fixed updates pass before destruction, so physics has processed the
                        // moved colliders while the hidden cluster still exists.
                        yield return new WaitForFixedUpdate();
                        Physics.SyncTransforms();
                        yield return new WaitForFixedUpdate();
                        // If the piece was removed/damaged and PrepareCell already
                        // replaced the cluster, leave the replacement alone.
                        if (clusters.TryGetValue(cell, out var currentCluster) && currentCluster == restoredCluster)
                        {
                            DestroyCluster(cell);
                        }
                    }
                }
            }
            // Cache files are deleted only when state is removed here; deferred callers keep them.
            if (!deferStateRemoval)
            {
                DeleteCellCacheFiles(cell);
            }
            // Multiplayer refreshes highlights here; the single-player path refreshes them inside
            // its retirement coroutine.
            if (!ZNet.IsSinglePlayer && highlightEnabled)
            {
                RefreshHighlights();
            }
            // Extends the guard again from the current time, because the restore may have spanned
            // many frames since the first extension.
            supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);
            // Saving waits for the caller when state removal is deferred, so the saved state never
            // shows a half-removed cell.
            if (saveAfter && !deferStateRemoval)
            {
                SaveState();
            }
            completed?.Invoke(cellRecords.Count, 0);
        }

        /// <summary>
        /// Single-player retirement. It hides the returned originals, hides the cluster and shows
        /// the originals again all before the first yield, so both sets swap within one frame. The
        /// cluster is destroyed two fixed updates later.
        /// </summary>
        private IEnumerator RetireSoloRestoredClusterWhenReady(Vector2Int cell, GameObject restoredCluster)
        {
            if (HasRestoreVisualCover(cell))
            {
                yield break;
            }
            // With no captured cluster, DestroyCluster runs for the cell at once and highlights
            // refresh without any physics wait.
            if (restoredCluster == null)
            {
                DestroyCluster(cell);
                if (highlightEnabled)
                {
                    RefreshHighlights();
                }
                yield break;
            }
            var viewsToShow = new List<ZNetView>();
            if (restoredCluster != null &&
                pendingRestoredInstances.TryGetValue(cell, out var frameRestoredIds))
            {
                foreach (var frameRestoredId in frameRestoredIds)
                {
                    var frameRestoredZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(frameRestoredId) : null;
                    var frameRestoredView = frameRestoredZdo != null && ZNetScene.instance != null
                        ? ZNetScene.instance.FindInstance(frameRestoredZdo) : null;
                    if (frameRestoredView == null) continue;
                    HideOriginalRenderers(frameRestoredView);
                    viewsToShow.Add(frameRestoredView);
                }
            }
            HideClusterVisuals(restoredCluster);
            foreach (var viewToShow in viewsToShow)
            {
                if (viewToShow != null) ShowOriginalRenderers(viewToShow);
            }
            Physics.SyncTransforms();
            yield return new WaitForFixedUpdate();
            Physics.SyncTransforms();
            yield return new WaitForFixedUpdate();
            // Destroy only the same physical cluster handed back here.
            if (clusters.TryGetValue(cell, out var currentCluster) && currentCluster == restoredCluster)
            {
                DestroyCluster(cell);
            }
            // Highlight suppression for the cell ends only after the swap and the physics wait.
            highlightSuppressedCells.Remove(cell);
            if (highlightEnabled) RefreshHighlights();
        }

        /// <summary>
        /// Returns true when the cell was handled, with returned set to the number of ZDOs moved
        /// back. Candidates are ZDOs flagged baked whose stored cell coordinates match, taken from
        /// the lookup's parked set for the cell or, when there is none, from every world ZDO. All
        /// keys are built from MetadataScope.
        /// </summary>
        private bool ReturnCellToVanillaFromZdoMetadata(Vector2Int cell, List<BakedRecord> cellRecords, bool saveAfter, out int returned, bool deferStateRemoval = false, RestoreLookup restoreLookup = null)
        {
            returned = 0;
            // Remote cells count as handled with nothing returned, matching the early exit in
            // RestoreCellSafelyCore.
            if (IsMultiplayerRemoteCell(cell))
            {
                return true;
            }
            if (ZDOMan.instance == null)
            {
                return false;
            }

            supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);

            var scope = MetadataScope;
            var bakedKey = "PUP_SAFE_Baked_" + scope;
            var positionKey = "PUP_SAFE_Position_" + scope;
            var rotationKey = "PUP_SAFE_Rotation_" + scope;
            var scaleKey = "PUP_SAFE_Scale_" + scope;
            var cellXKey = "PUP_SAFE_CellX_" + scope;
            var cellZKey = "PUP_SAFE_CellZ_" + scope;

            var byUid = new Dictionary<ZDOID, ZDO>();
            // Without a parked entry for the cell, every world ZDO is scanned, so the cost grows
            // with world size.
            if (restoreLookup == null || !restoreLookup.parked.TryGetValue(cell, out var returnParked))
            {
                foreach (var zdo in EnumerateAllWorldZdos())
                {
                    // The GetZDO comparison keeps only ZDO objects that are the current registered
                    // instance for their uid.
                    if (zdo != null && zdo.GetBool(bakedKey, false) &&
                        zdo.GetInt(cellXKey, int.MinValue) == cell.x &&
                        zdo.GetInt(cellZKey, int.MinValue) == cell.y &&
                        ZDOMan.instance.GetZDO(zdo.m_uid) == zdo)
                    {
                        byUid[zdo.m_uid] = zdo;
                    }
                }
            }
            else
            {
                foreach (var zdo in returnParked.Values)
                {
                    if (zdo != null && zdo.GetBool(bakedKey, false) &&
                        zdo.GetInt(cellXKey, int.MinValue) == cell.x &&
                        zdo.GetInt(cellZKey, int.MinValue) == cell.y &&
                        ZDOMan.instance.GetZDO(zdo.m_uid) == zdo)
                    {
                        byUid[zdo.m_uid] = zdo;
                    }
                }
            }
            if (byUid.Count == 0)
            {
                return false;
            }

            foreach (var zdo in byUid.Values)
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                // Missing keys fall back to the ZDO's current position and rotation and to unit
                // scale.
                var position = zdo.GetVec3(positionKey, zdo.GetPosition());
                var rotation = zdo.GetQuaternion(rotationKey, zdo.GetRotation());
                var scale = zdo.GetVec3(scaleKey, Vector3.one);
                RestoreZdoPositionAndSector(zdo, position, cell);
                zdo.SetRotation(rotation);
                zdo.RemoveInt(bakedKey);
                zdo.RemoveVec3(positionKey);
                zdo.RemoveQuaternion(rotationKey);
                zdo.RemoveVec3(scaleKey);
                zdo.RemoveInt(cellXKey);
                zdo.RemoveInt(cellZKey);
                if (ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null)
                {
                    ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                }

                var netView = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                if (netView != null)
                {
                    netView.transform.SetPositionAndRotation(position, rotation);
                    netView.transform.localScale = scale;
                    ShowOriginalRenderers(netView);
                }
                returned++;
            }

            // When fewer ZDOs are found than records, the found ones are already moved and
            // unmarked before false is returned. The caller's record-by-record path then runs over
            // the full record list.
            if (cellRecords.Count != 0 && byUid.Count < cellRecords.Count)
            {
                return false;
            }

            if (byUid.Count != 0)
            {
                // Lets RetireRestoredClusterAfterPhysics find the returned views and reveal them
                // before the cluster is hidden.
                pendingRestoredInstances[cell] = new HashSet<ZDOID>(byUid.Keys);
            }
            if (!deferStateRemoval)
            {
                records.Remove(cell);
                cacheIds.Remove(cell);
                failedCacheCells.Remove(cell);
                attemptedInvalidCacheRecoveryCells.Remove(cell);
                staleCleanupPending.Remove(cell);
            }
            // Retirement runs as a separate coroutine, so this method returns and may save before
            // the cluster is gone.
            var restoredCluster = clusters.TryGetValue(cell, out var cachedCluster) ? cachedCluster : null;
            // Do not leave the merged cluster visible while the original prefab
            // comes back. It is destroyed at the end of a later fixed update
            // after Unity has processed the moved colliders/renderers.
            StartCoroutine(RetireRestoredClusterAfterPhysics(cell, restoredCluster));
            if (!deferStateRemoval)
            {
                DeleteCellCacheFiles(cell);
            }
            Physics.SyncTransforms();
            if (saveAfter && !deferStateRemoval)
            {
                SaveState();
            }
            ShowMessage($"Cell restored: {returned}; cache removed");
            return true;
        }

        /// <summary>
        /// Starts recovery at most once per cell. attemptedInvalidCacheRecoveryCells blocks repeats
        /// until it is cleared, and invalidCacheRecoveryCells blocks overlapping starts. Before the
        /// coroutine starts, the cell is marked failed and its loading and single-player handoff
        /// entries are dropped.
        /// </summary>
        private void BeginInvalidSinglePlayerCellRecovery(Vector2Int cell, List<BakedRecord> cellRecords, string reason)
        {
            if (attemptedInvalidCacheRecoveryCells.Contains(cell))
            {
                return;
            }

            if (!invalidCacheRecoveryCells.Add(cell))
            {
                return;
            }

            Logger.LogWarning($"[PUP-CACHE-RECOVERY] cell={cell}; records={cellRecords.Count}; reason={reason}");
            attemptedInvalidCacheRecoveryCells.Add(cell);
            failedCacheCells.Add(cell);
            loadingCells.Remove(cell);
            singlePlayerPreparedGpuReads.Remove(cell);
            singlePlayerVisualHandoffNeedsParking.Remove(cell);
            singlePlayerVisualHandoffStarted.Remove(cell);
            StartCoroutine(RecoverInvalidSinglePlayerCell(cell, cellRecords));
        }

        /// <summary>
        /// Outside strict single-player fast mode, the cell is marked failed and its cluster
        /// destroyed, with no restore attempt.
        /// </summary>
        private void HandleGpuCacheLoadFailure(Vector2Int cell, List<BakedRecord> cellRecords, string reason)
        {
            Logger.LogWarning($"[PUP-CACHE-LOAD] cell={cell}; records={cellRecords.Count}; reason={reason}");
            // Local singleplayer returns the cell to vanilla (same as a user
            // restore) instead of leaving the merged support broken.
            if (IsStrictSinglePlayerFastMode())
            {
                // Passes a copy, so later changes to the caller's list do not affect the recovery
                // coroutine.
                BeginInvalidSinglePlayerCellRecovery(cell, cellRecords.ToList(), reason);
                return;
            }
            failedCacheCells.Add(cell);
            DestroyCluster(cell);
        }

        /// <summary>
        /// Destroys each distinct non-null material referenced by the groups, and Distinct ensures
        /// a shared material is destroyed only once. Nothing else held by the groups is released
        /// here.
        /// </summary>
        private void DiscardUnpublishedGpuGroups(IEnumerable<GpuDrawGroup> groups)
        {
            if (groups == null)
            {
                return;
            }
            foreach (var material in groups
                .Where(group => group != null && group.material != null)
                .Select(group => group.material)
                .Distinct())
            {
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
        }

        /// <summary>
        /// Runs one recovery at a time through invalidRecoveryRunning. If ZDOMan.instance changes
        /// while this one waits, it quits without restoring. ownsRecovery makes sure only the run
        /// that set the flag clears it, and finally always drops the cell from
        /// invalidCacheRecoveryCells.
        /// </summary>
        private IEnumerator RecoverInvalidSinglePlayerCell(Vector2Int cell, List<BakedRecord> cellRecords)
        {
            var owner = ZDOMan.instance;
            var ownsRecovery = false;
            try
            {
                while (invalidRecoveryRunning && owner == ZDOMan.instance)
                {
                    yield return null;
                }
                if (owner != ZDOMan.instance)
                {
                    yield break;
                }
                invalidRecoveryRunning = true;
                ownsRecovery = true;
                if (owner == null || !IsStrictSinglePlayerFastMode())
                {
                    // Do not restore in a main menu / dedicated instance. Keep the
                    // failed-cell guard until a confirmed singleplayer owner exists.
                    yield break;
                }

                var restored = 0;
                // Starts as fully unresolved, so a restore that never calls back cannot count as
                // success.
                var missing = cellRecords.Count;
                var completed = false;
                yield return RestoreCellSafely(cell, (returned, unresolved) =>
                {
                    restored = returned;
                    missing = unresolved;
                    completed = true;
                }, false, true, false, null);
                // Restoring yields, so the owner and the mode are checked again before any state
                // is committed.
                if (owner != ZDOMan.instance || !IsStrictSinglePlayerFastMode())
                {
                    yield break;
                }

                singlePlayerStartupCurtainCells.Remove(cell);
                // Only a completed restore with nothing unresolved is committed. Otherwise, unless
                // a world-save restore is pending for the cell, it stays marked failed and state
                // is saved.
                if (completed && missing == 0)
                {
                    CommitAuthoritativeRestore(cell, true);
                }
                else if (!pendingWorldSaveRestores.Contains(cell))
                {
                    failedCacheCells.Add(cell);
                    SaveState();
                }
            }
            finally
            {
                if (ownsRecovery)
                {
                    invalidRecoveryRunning = false;
                }
                invalidCacheRecoveryCells.Remove(cell);
            }
        }

        /// <summary>
        /// Disables renderers on the cluster and on all children, inactive ones included. Colliders
        /// and the GameObject itself stay until the cluster is destroyed.
        /// </summary>
        private static void HideClusterVisuals(GameObject cluster)
        {
            if (cluster == null)
            {
                return;
            }

            var renderers = cluster.GetComponentsInChildren<Renderer>(true);
            for (var index = 0; index < renderers.Length; index++)
            {
                var renderer = renderers[index];
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Retirement for the metadata path. The returned originals are shown before the cluster is
        /// hidden, so the two overlap for a frame instead of leaving a gap. The cluster is
        /// destroyed two fixed updates later, and only if it is still the one stored for the cell.
        /// </summary>
        private IEnumerator RetireRestoredClusterAfterPhysics(Vector2Int cell, GameObject restoredCluster)
        {
            if (HasRestoreVisualCover(cell))
            {
                yield break;
            }

            if (restoredCluster == null)
            {
                DestroyCluster(cell);
                if (highlightEnabled)
                {
                    RefreshHighlights();
                }
                yield break;
            }

            if (restoredCluster != null &&
                pendingRestoredInstances.TryGetValue(cell, out var restoredIds))
            {
                foreach (var id in restoredIds)
                {
                    var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                    var netView = zdo != null && ZNetScene.instance != null
                        ? ZNetScene.instance.FindInstance(zdo)
                        : null;
                    if (netView == null)
                    {
                        continue;
                    }
                    ShowOriginalRenderers(netView);
                }
            }
            HideClusterVisuals(restoredCluster);
            Physics.SyncTransforms();
            yield return new WaitForFixedUpdate();
            Physics.SyncTransforms();
            yield return new WaitForFixedUpdate();
            if (clusters.TryGetValue(cell, out var currentCluster) && currentCluster == restoredCluster)
            {
                DestroyCluster(cell);
            }
            if (highlightEnabled)
            {
                RefreshHighlights();
            }
        }

        /// <summary>
        /// Marks the cell as waiting for a world save and sets its cache id to
        /// RestorePendingCacheId. It also clears the failure and stale flags and deletes the cache
        /// files, then broadcasts the manifest. records[cell] is kept, which is what
        /// RollbackUnconfirmedRestore puts back.
        /// </summary>
        private void FinalizeRestoredCellState(Vector2Int cell, bool saveAfter)
        {
            pendingWorldSaveRestores.Add(cell);
            cacheIds[cell] = RestorePendingCacheId;
            failedCacheCells.Remove(cell);
            attemptedInvalidCacheRecoveryCells.Remove(cell);
            staleCleanupPending.Remove(cell);
            DeleteCellCacheFiles(cell);
            if (saveAfter)
            {
                SaveState();
            }
            BroadcastMultiplayerManifest();
        }

        /// <summary>
        /// Undoes a pending restore: it puts the records back, parks each ZDO that still resolves
        /// against a freshly built stable index, then saves and broadcasts the manifest.
        /// </summary>
        private void RollbackUnconfirmedRestore(Vector2Int cell, List<BakedRecord> restoreRecords)
        {
            pendingWorldSaveRestores.Remove(cell);
            records[cell] = restoreRecords;
            // A new id, 32 hex digits in the "N" format, is created only when the cell has no
            // cache id at all.
            if (!cacheIds.ContainsKey(cell))
            {
                cacheIds[cell] = Guid.NewGuid().ToString("N");
            }

            var stableIndex = BuildStableZdoIndex();
            foreach (var record in restoreRecords)
            {
                var zdo = ResolveRecordZdo(record, cell, stableIndex, false);
                if (zdo != null)
                {
                    ParkDedicatedZdo(zdo, cell);
                }
            }
            SaveState();
            BroadcastMultiplayerManifest();
        }

        /// <summary>
        /// Both coordinates default to int.MinValue, so an unset coordinate fails the match unless
        /// the cell coordinate itself is int.MinValue.
        /// </summary>
        private static bool IsZdoOwnedByCell(ZDO zdo, Vector2Int cell)
        {
            return zdo != null &&
                zdo.GetBool(BakedKey, false) &&
                zdo.GetInt(CellXKey, int.MinValue) == cell.x &&
                zdo.GetInt(CellZKey, int.MinValue) == cell.y;
        }
    }
}
