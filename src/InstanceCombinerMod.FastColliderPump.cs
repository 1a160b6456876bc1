/*
 * Manages baked collider clusters through frame-sliced coroutines and helpers. A restore-support
 * check walks tracked cells nearest-first and moves each entry from pending to materialized once
 * it passes a readiness test. It releases a cell only after a timed recheck. A roof retry briefly
 * re-enables nearby disabled baked colliders, found through a 16-unit bin index, around a native
 * roof check. Ruin helpers rebuild the seeded Y rotation of qualifying pieces. A single-player
 * pump reads sub-cluster collider files on worker tasks, picks the best pending entry by distance
 * and priority, and builds colliders in 2 ms slices; curtain and parking checks then consult which
 * sub-clusters have loaded.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Coroutine that advances restore-support cells toward release. The flag set here is
        /// cleared in the finally block, which also schedules the next check 0.5 s of unscaled time
        /// later.
        /// </summary>
        private IEnumerator CheckRestoreSupport()
        {
            restoreSupportChecking = true;
            // The manager instance is captured so that, if ZDOMan.instance is replaced while the
            // coroutine is suspended, the loop stops at its next check instead of continuing.
            ZDOMan owner = ZDOMan.instance;
            try
            {
                // Work budget per frame: at most 256 inspected entries or 1 ms of real time,
                // whichever comes first.
                int inspected = 0;
                float frameStarted = Time.realtimeSinceStartup;
                Vector3 reference = ZNet.instance != null
                    ? ZNet.instance.GetReferencePosition() : Vector3.zero;
                // Cells are visited nearest-first by squared distance from cell centre to the
                // reference point; the centre uses the reference's own y, so only XZ counts. For
                // cell (2,-1) the centre is (2.5·CellSize, y, -0.5·CellSize). ToArray takes a
                // snapshot because cells are removed from the dictionary inside the loop, and a
                // Dictionary cannot be modified while it is enumerated.
                foreach (KeyValuePair<Vector2Int, RestoreSupportCell> pair in restoreSupportCells
                    .OrderBy(p => (new Vector3(
                        (p.Key.x + .5f) * CellSize, reference.y,
                        (p.Key.y + .5f) * CellSize) - reference).sqrMagnitude).ToArray())
                {
                    RestoreSupportCell state = pair.Value;
                    RemoteCellManifest replacement;
                    // Handoff case: the cell shows a visual cover this state does not own, and a
                    // remote manifest for the cell is physics-ready with a current replacement.
                    // Tracking is dropped and zoneGuardRevision is bumped so dependents see the
                    // change.
                    if (state.visualCover
                        && !OwnsRestoreCover(pair.Key, state)
                        && multiplayerRemoteCells.TryGetValue(
                            pair.Key, out replacement)
                        && multiplayerRemotePhysicsReady.Contains(pair.Key)
                        && HasCurrentRemoteReplacement(pair.Key, replacement.cacheId))
                    {
                        state.visualCover = false;
                        restoreSupportCells.Remove(pair.Key);
                        ++zoneGuardRevision;
                        continue;
                    }
                    // On a non-dedicated client, a cell with pending work is deferred when none of
                    // its four ground corners, sampled at y = 0, lies in the active area around
                    // the reference point.
                    if (ZNet.instance != null && !ZNet.instance.IsDedicated()
                        && GraphicsSettingsManager.Instance != null
                        && state.pending.Count > 0
                        && !ZNetScene.InActiveArea(new Vector3(
                               pair.Key.x * CellSize, 0f, pair.Key.y * CellSize), reference)
                        && !ZNetScene.InActiveArea(new Vector3(
                               (pair.Key.x + 1) * CellSize, 0f, pair.Key.y * CellSize), reference)
                        && !ZNetScene.InActiveArea(new Vector3(
                               pair.Key.x * CellSize, 0f, (pair.Key.y + 1) * CellSize), reference)
                        && !ZNetScene.InActiveArea(new Vector3(
                               (pair.Key.x + 1) * CellSize, 0f, (pair.Key.y + 1) * CellSize),
                               reference))
                    {
                        continue;
                    }
                    // Once the settle time set below has passed, every materialized entry is moved
                    // back to pending, so each one is verified again before the cell can be
                    // released.
                    if (state.readyAfter != 0f && Time.unscaledTime >= state.readyAfter)
                    {
                        state.lastCompleteReadyCount = state.materialized.Count;
                        state.rechecking = true;
                        state.pending.AddRange(state.materialized);
                        state.materialized.Clear();
                    }
                    // Walks backwards so RemoveAt(i) never shifts entries that have not been
                    // visited yet.
                    for (int i = state.pending.Count - 1; i >= 0; --i)
                    {
                        // After any yield the world manager may have changed, or the cell may be
                        // gone or replaced by a new state object. The whole coroutine then ends,
                        // and the finally block still runs.
                        if (!ReferenceEquals(owner, ZDOMan.instance)
                            || !restoreSupportCells.TryGetValue(pair.Key, out RestoreSupportCell current)
                            || !ReferenceEquals(current, state))
                        {
                            yield break;
                        }
                        if (IsRestoredSupportReady(state.pending[i], pair.Key))
                        {
                            state.materialized.Add(state.pending[i]);
                            state.pending.RemoveAt(i);
                        }
                        // Yields after 256 inspections or 1 ms of real time, then resets both
                        // counters for the next frame.
                        if (++inspected >= 256
                            || Time.realtimeSinceStartup - frameStarted >= 0.001f)
                        {
                            yield return null;
                            inspected = 0;
                            frameStarted = Time.realtimeSinceStartup;
                        }
                    }
                    // Repeats the ownership test because the last loop iteration may have yielded,
                    // and the cell could have changed during that frame.
                    if (!ReferenceEquals(owner, ZDOMan.instance)
                        || !restoreSupportCells.TryGetValue(pair.Key, out RestoreSupportCell stillCurrent)
                        || !ReferenceEquals(stillCurrent, state))
                    {
                        yield break;
                    }
                    state.rechecking = false;
                    state.lastCompleteReadyCount = state.materialized.Count;
                    if (state.pending.Count > 0)
                    {
                        state.readyAfter = 0f;
                    }
                    else if (state.readyAfter == 0f)
                    {
                        // 0 means no timer is set, so the stored time is kept above zero even when
                        // unscaledTime is exactly 0.
                        state.readyAfter = Mathf.Max(Time.unscaledTime, float.Epsilon);
                    }
                    else if (Time.unscaledTime >= state.readyAfter)
                    {
                        // Extends the support guard window by the grace period from now, never
                        // shortening a window already set further ahead.
                        supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);
                        if (state.visualCover)
                        {
                            // Only the state that owns the cover tears down the cover and the
                            // remote cluster; otherwise the flag is just cleared.
                            if (OwnsRestoreCover(pair.Key, state))
                            {
                                CancelRestoreVisualCover(pair.Key);
                                DestroyRemoteCluster(pair.Key);
                            }
                            else
                            {
                                state.visualCover = false;
                            }
                        }
                        restoreSupportCells.Remove(pair.Key);
                        ++zoneGuardRevision;
                    }
                }
            }
            finally
            {
                restoreSupportChecking = false;
                restoreSupportNextCheck = Time.unscaledTime + 0.5f;
                // The view list is cleared only once no restore-support cells remain.
                if (restoreSupportCells.Count == 0)
                    restoreSupportViews.Clear();
            }
        }

        /// <summary>
        /// Maps a point to a 16-unit XZ bin; FloorToInt keeps negative sides right, so (33, y, -1)
        /// falls in bin (2, -1).
        /// </summary>
        private static Vector2Int RoofQueryBin(Vector3 point)
        {
            return new Vector2Int(Mathf.FloorToInt(point.x / 16f),
                                  Mathf.FloorToInt(point.z / 16f));
        }

        /// <summary>
        /// Adds a collider to a roof query index. Disabled, inactive, trigger and "leaky"-tagged
        /// colliders are not indexed.
        /// </summary>
        private static void IndexRoofQueryShape(
            RoofQueryIndex index, Collider collider)
        {
            if (!collider.enabled || !collider.gameObject.activeInHierarchy
                || collider.isTrigger
                || collider.gameObject.CompareTag("leaky"))
                return;
            Bounds bounds = collider.bounds;
            // Grows the box size by 0.2 on each axis, so shapes touching a bin edge still match
            // queries near it.
            bounds.Expand(0.2f);
            RoofQueryShape shape = new RoofQueryShape
            {
                collider = collider,
                bounds = bounds
            };
            Vector2Int minBin = RoofQueryBin(bounds.min);
            Vector2Int maxBin = RoofQueryBin(bounds.max);
            // Counts the bins the box spans, in long so very large bounds cannot overflow. Boxes
            // over 64 bins go to the large list, which every query scans. Example: x from 0 to 130
            // gives bins 0..8 (9 wide); with 8 bins in z that is 72, so the shape goes to the
            // large list.
            long area = ((long)maxBin.x - minBin.x + 1) *
                        ((long)maxBin.y - minBin.y + 1);
            if (area > 64L)
            {
                index.large.Add(shape);
                return;
            }
            // A shape goes into every bin it overlaps, so one shape object can appear in several
            // bin lists.
            for (int x = minBin.x; x <= maxBin.x; ++x)
                for (int z = minBin.y; z <= maxBin.y; ++z)
                {
                    Vector2Int key = new Vector2Int(x, z);
                    List<RoofQueryShape> cellShapes;
                    if (!index.bins.TryGetValue(key, out cellShapes))
                        index.bins[key] = cellShapes =
                            new List<RoofQueryShape>();
                    cellShapes.Add(shape);
                }
        }

        /// <summary>
        /// Turns on indexed colliders that are currently disabled but active in the hierarchy and
        /// sit over the origin. Every collider it enables is recorded in roofQueryEnabled so the
        /// caller can turn it back off.
        /// </summary>
        private void EnableRoofQueryShapes(
            List<RoofQueryShape> shapes, Vector3 origin)
        {
            foreach (RoofQueryShape shape in shapes)
            {
                Collider collider = shape.collider;
                if (collider == null || collider.enabled
                    || !collider.gameObject.activeInHierarchy)
                    continue;
                Vector3 min = shape.bounds.min;
                Vector3 max = shape.bounds.max;
                // Keeps a shape only if the origin is inside its XZ footprint, the origin is not
                // above its top, and its bottom is at most 100 units above the origin. This picks
                // geometry overhead in a column above the point.
                if (origin.x < min.x || origin.x > max.x
                    || origin.z < min.z || origin.z > max.z
                    || origin.y > max.y
                    || origin.y + 100f < min.y)
                    continue;
                roofQueryEnabled.Add(collider);
                collider.enabled = true;
            }
        }

        /// <summary>
        /// Retries the native roof check for a piece with baked colliders from inactive
        /// neighbouring cells switched on for the duration of the check. While the flag is set, any
        /// nested call returns false at once.
        /// </summary>
        private bool RetryInactiveBakedRoof(WearNTear wear)
        {
            if (retryingRoofCheck || wear == null
                || ZNet.instance == null)
                return false;
            Vector3 origin = wear.transform.position +
                             Vector3.up * RoofCheckOffset(wear);
            Vector2Int cell = GetCell(wear.transform.position);
            Vector2Int localBin = RoofQueryBin(origin);
            retryingRoofCheck = true;
            try
            {
                // Scans the 3x3 block of cells around the piece. A cell is used only if it has an
                // inactive roof index, is marked inactive, has no pending restore, and its live,
                // active cluster is the same object the index was built for.
                for (int dx = -1; dx <= 1; ++dx)
                    for (int dz = -1; dz <= 1; ++dz)
                    {
                        Vector2Int key = cell + new Vector2Int(dx, dz);
                        RoofQueryIndex index;
                        bool active;
                        if (!inactiveRoofQueries.TryGetValue(key, out index)
                            || !colliderCellActive.TryGetValue(key, out active)
                            || active || pendingWorldSaveRestores.Contains(key)
                            || multiplayerPendingVanillaRestore.Contains(key)
                            || !clusters.TryGetValue(key, out GameObject cluster)
                            || cluster == null
                            || cluster != index.root
                            || !cluster.activeInHierarchy)
                            continue;
                        List<RoofQueryShape> shapes;
                        // Only the bin holding the check origin is queried, plus the large shapes
                        // that were never binned.
                        if (index.bins.TryGetValue(localBin, out shapes))
                            EnableRoofQueryShapes(shapes, origin);
                        EnableRoofQueryShapes(index.large, origin);
                    }
                // When nothing was enabled the native check is skipped, because the result would
                // be the same as before.
                if (roofQueryEnabled.Count == 0)
                    return false;
                // Syncs transforms into the physics scene so the check sees the colliders just
                // enabled.
                Physics.SyncTransforms();
                return NativeRoofCheck(wear);
            }
            finally
            {
                // Runs even if the check throws, so no baked collider is left enabled after the
                // query.
                foreach (Collider collider in roofQueryEnabled)
                    if (collider != null) collider.enabled = false;
                roofQueryEnabled.Clear();
                retryingRoofCheck = false;
            }
        }

        /// <summary>
        /// Resolves the root's source prefab through its ZDO prefab hash when it has one, otherwise
        /// uses the root itself, and checks the prefab name against RotatedRuinNames.
        /// </summary>
        private static bool IsRotatedRuinRoot(GameObject root)
        {
            ZNetView view = root.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            GameObject sourcePrefab = zdo != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab())
                : root;
            return sourcePrefab != null &&
                   RotatedRuinNames.Contains(sourcePrefab.name);
        }

        /// <summary>
        /// A rotation qualifies only on a rotated-ruin root, not on the root itself, and only as a
        /// Y-only rotation in 4 steps.
        /// </summary>
        internal static bool IsQualifiedRuinRotation(
            RandomPieceRotation rotation, GameObject root)
        {
            if (rotation == null || root == null
                || !IsRotatedRuinRoot(root)
                || rotation.transform == root.transform
                || rotation.m_rotateX || !rotation.m_rotateY
                || rotation.m_rotateZ || rotation.m_stepsY != 4)
                return false;
            // Every node from the rotation up to the root must have a local position exactly zero
            // (Vector3.Equals is exact, unlike ==). No node above the rotation's own may carry
            // another RandomPieceRotation, so the seeded angle is the only extra turn in the
            // chain.
            for (Transform node = rotation.transform;
                 node != root.transform; node = node.parent)
            {
                if (node == null
                    || !node.localPosition.Equals(Vector3.zero)
                    || (node != rotation.transform
                        && node.GetComponent<RandomPieceRotation>() != null))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reproduces the seeded quarter-turn for a position and restores the global Random state
        /// afterwards, so other users of UnityEngine.Random see no change.
        /// </summary>
        private static Quaternion RuinRotationAt(Vector3 position)
        {
            Random.State state = Random.state;
            try
            {
                // Each factor is truncated to int before multiplying. For (12.7, 3.25, 5.5) the
                // seed is 12 · 32 · 550 = 211200. If any factor truncates to 0, the seed is 0.
                Random.InitState(
                    (int)position.x * (int)(position.y * 10.0f) *
                    (int)(position.z * 100.0f));
                // The integer Range excludes its upper bound, so the angle is 0, 90, 180 or 270
                // degrees.
                return Quaternion.Euler(
                    0f, Random.Range(0, 4) * 90f, 0f);
            }
            finally { Random.state = state; }
        }

        /// <summary>
        /// Returns the child's transform relative to the prefab root. Other prefabs use the current
        /// world matrices directly. For rotated ruins the chain is rebuilt node by node, and
        /// qualifying nodes get the rotation seeded from the given position instead of their
        /// current one.
        /// </summary>
        private static Matrix4x4 RecordRelativeMatrix(
            Transform child, GameObject prefab, Vector3 position)
        {
            if (!RotatedRuinNames.Contains(prefab.name))
                return prefab.transform.worldToLocalMatrix *
                       child.localToWorldMatrix;
            Matrix4x4 result = Matrix4x4.identity;
            for (Transform node = child; node != null && node != prefab.transform;
                 node = node.parent)
            {
                Quaternion rotation = IsQualifiedRuinRotation(
                        node.GetComponent<RandomPieceRotation>(), prefab)
                    ? RuinRotationAt(position) : node.localRotation;
                // Each parent's local matrix is multiplied on the left, so the result maps child
                // space up to prefab space. If the child is not under the prefab, the walk runs to
                // the scene root.
                result = Matrix4x4.TRS(
                    node.localPosition, rotation, node.localScale) * result;
            }
            return result;
        }

        private static bool IsStrictSinglePlayerFastMode()
        {
            return ZNet.instance != null && ZNet.IsSinglePlayer;
        }
        /// <summary>
        /// Sub-cluster key such as "2:3"; support collider ids are matched on the longer prefix
        /// "2:3:".
        /// </summary>
        private static string FastSubclusterKey(int x, int z)
        {
            return x + ":" + z;
        }
        /// <summary>
        /// True for the 3x3 block of sub-clusters around the focus, in global sub-cluster
        /// coordinates.
        /// </summary>
        private static bool IsPriorityPhysicsSubcluster(int x, int z, int focusX, int focusZ)
        {
            return Math.Abs(x - focusX) <= 1 && Math.Abs(z - focusZ) <= 1;
        }
        /// <summary>
        /// Records a sub-cluster as loaded for its cell and bumps the coverage revision so readers
        /// notice.
        /// </summary>
        private void MarkSinglePlayerFastColliderLoaded(Vector2Int cell, int x, int z, int colliderCount)
        {
            HashSet<string> loaded;
            if (!fastLoadedSubclusters.TryGetValue(cell, out loaded))
            {
                loaded = new HashSet<string>(StringComparer.Ordinal);
                fastLoadedSubclusters[cell] = loaded;
            }
            loaded.Add(FastSubclusterKey(x, z));
            ++collisionCoverageRevision;
        }
        /// <summary>
        /// Replaces any earlier state for the cell. Required lists every sub-cluster in the
        /// manifest, while pending holds only those not yet marked loaded, so a re-register skips
        /// finished work.
        /// </summary>
        private void RegisterSinglePlayerFastColliderEntries(
            Vector2Int cell, string manifestPath, GameObject root,
            List<Mesh> owned, List<SubClusterCacheEntry> entries)
        {
            FastColliderCellState state = new FastColliderCellState
            {
                directory = Path.GetDirectoryName(manifestPath),
                cacheId = cacheIds[cell], root = root, owned = owned
            };
            HashSet<string> loaded;
            if (!fastLoadedSubclusters.TryGetValue(cell, out loaded))
            {
                loaded = new HashSet<string>(StringComparer.Ordinal);
                fastLoadedSubclusters[cell] = loaded;
            }
            foreach (SubClusterCacheEntry entry in entries)
            {
                state.required.Add(FastSubclusterKey(entry.x, entry.z));
                if (!loaded.Contains(FastSubclusterKey(entry.x, entry.z)))
                    state.pending.Add(entry);
            }
            fastColliderCells[cell] = state;
        }
        /// <summary>
        /// Starts at most one pump; the flag is cleared when the pump's loop ends, because
        /// single-player fast mode no longer holds.
        /// </summary>
        private void StartSinglePlayerFastColliderPump()
        {
            if (!IsStrictSinglePlayerFastMode() || fastColliderPumpRunning ||
                !isActiveAndEnabled || !gameObject.activeInHierarchy) return;
            fastColliderPumpRunning = true;
            StartCoroutine(SinglePlayerFastColliderPump());
        }
        /// <summary>
        /// Loads one pending sub-cluster per iteration while single-player fast mode holds.
        /// </summary>
        private IEnumerator SinglePlayerFastColliderPump()
        {
            while (IsStrictSinglePlayerFastMode())
            {
                RemoveExpiredSinglePlayerFastFocus();
                Vector2Int cell;
                FastColliderCellState state;
                SubClusterCacheEntry entry;
                if (!TrySelectFastColliderEntry(out cell, out state, out entry))
                {
                    // Nothing eligible: waits 0.1 s of real time, so the wait holds even when the
                    // game's time scale is changed.
                    yield return new WaitForSecondsRealtime(0.1f); continue;
                }
                // Removed before the read so the selector cannot pick the same entry while its
                // file is in flight.
                state.pending.Remove(entry);
                if (state.root == null) { fastColliderCells.Remove(cell); continue; }
                string path = Path.Combine(state.directory, entry.fileName);
                // File reading and parsing run on a worker task; the coroutine polls each frame
                // and stops waiting if the root is destroyed.
                Task<RawSubCluster> readTask = Task.Run(() => ReadRawSubCluster(
                    path, entry, state.cacheId, false));
                while (!readTask.IsCompleted)
                {
                    if (state.root == null) break;
                    yield return null;
                }
                // A destroyed root or a faulted read abandons the entry; it was already removed
                // from pending.
                if (state.root == null || readTask.IsFaulted) continue;
                if (singlePlayerDormantCells.Contains(cell))
                {
                    // Keep the entry queued while the cell is dormant.
                    state.pending.Add(entry);
                    continue;
                }
                // Each collider is tagged with its sub-cluster and index, and its mesh is built by
                // a streaming enumerator whose yields are passed straight through. Created meshes
                // go into the cell's owned list.
                RawSubCluster raw = readTask.Result;
                int colliderIndex = 0;
                int created = 0;
                float sliceStarted = Time.realtimeSinceStartup;
                foreach (CachedColliderData collider in raw.colliders)
                {
                    if (state.root == null) break;
                    collider.subX = entry.x;
                    collider.subZ = entry.z;
                    collider.colliderIndex = colliderIndex++;
                    if (collider.rawMesh != null)
                    {
                        Mesh colliderMesh = null;
                        IEnumerator meshWork = CreateMeshStreaming(
                            collider.rawMesh,
                            value => colliderMesh = value);
                        while (meshWork.MoveNext()) yield return meshWork.Current;
                        collider.rawMesh = null;
                        collider.mesh = colliderMesh;
                        if (colliderMesh != null) state.owned.Add(colliderMesh);
                    }
                    if (CreateCachedCollider(state.root, collider)) ++created;
                    // Yields once 2 ms of real time have been used in the current slice, then
                    // starts a new slice.
                    if ((Time.realtimeSinceStartup - sliceStarted) * 1000.0d >= 2.0d)
                    {
                        yield return null;
                        sliceStarted = Time.realtimeSinceStartup;
                    }
                }
                Physics.SyncTransforms();
                // A sub-cluster counts as loaded only if at least one collider was created, which
                // is what the curtain and parking checks read.
                if (created > 0)
                    MarkSinglePlayerFastColliderLoaded(cell, entry.x, entry.z, created);
                supportGuardUntil = Mathf.Max(supportGuardUntil,
                    Time.time + SupportGuardGraceSeconds);
            }
            fastColliderPumpRunning = false;
        }
        /// <summary>
        /// Picks the pending sub-cluster with the lowest score. It returns false when there is no
        /// local player or nothing qualifies.
        /// </summary>
        private bool TrySelectFastColliderEntry(
            out Vector2Int selectedCell, out FastColliderCellState selectedState,
            out SubClusterCacheEntry selectedEntry)
        {
            selectedCell = default(Vector2Int);
            selectedState = null;
            selectedEntry = null;
            if (Player.m_localPlayer == null) return false;
            Vector3 playerPosition = Player.m_localPlayer.transform.position;
            Vector3 predictedPosition = GetPredictedPlayerPosition();
            Vector2Int playerCell = GetCell(playerPosition);
            float localX = playerPosition.x - playerCell.x * CellSize;
            float localZ = playerPosition.z - playerCell.y * CellSize;
            // The player's sub-cluster index inside their cell, 16 units per step and clamped to
            // 0..3; a local x of 37 gives 2.
            int focusX = Mathf.Clamp(Mathf.FloorToInt(localX / 16.0f), 0, 3);
            int focusZ = Mathf.Clamp(Mathf.FloorToInt(localZ / 16.0f), 0, 3);
            // During the startup curtain or initial visual load, only the 3x3 sub-clusters around
            // the player are eligible.
            bool curtainPriority =
                singlePlayerInitialVisualPipelineRunning || singlePlayerStartupCurtainActive;
            float selectedScore = float.MaxValue;
            bool waitingBodyQueried = false;
            foreach (KeyValuePair<Vector2Int, FastColliderCellState> pair in
                     fastColliderCells.ToList())
            {
                if (singlePlayerDormantCells.Contains(pair.Key)) continue;
                if (pair.Value.root == null)
                {
                    fastColliderCells.Remove(pair.Key);
                    continue;
                }
                foreach (SubClusterCacheEntry candidate in pair.Value.pending)
                {
                    if (curtainPriority && !IsPriorityPhysicsSubcluster(
                            pair.Key.x * 4 + candidate.x,
                            pair.Key.y * 4 + candidate.z,
                            playerCell.x * 4 + focusX,
                            playerCell.y * 4 + focusZ)) continue;
                    Vector3 sample = pair.Value.root.transform.position +
                        new Vector3(candidate.x * 16f + 8f, playerPosition.y,
                                    candidate.z * 16f + 8f);
                    // Distance is taken from the sub-cluster centre, at player height, to the
                    // nearest of the current position, the predicted position and any retained
                    // focus point for that cell.
                    float distanceSquared = Mathf.Min(
                        (sample - playerPosition).sqrMagnitude,
                        (sample - predictedPosition).sqrMagnitude);
                    Vector3 retainedSample;
                    if (singlePlayerFastFocus.TryGetValue(pair.Key, out retainedSample))
                        distanceSquared = Mathf.Min(distanceSquared,
                            (sample - retainedSample).sqrMagnitude);
                    bool support = IsFastSupportSubcluster(
                        pair.Key, candidate.x, candidate.z);
                    // Non-support sub-clusters farther than 36 units are skipped unless their cell
                    // is one a zone body guard is waiting on. That set is gathered at most once
                    // per call, on first need.
                    if (!support && distanceSquared > 36f * 36f)
                    {
                        if (!waitingBodyQueried)
                        {
                            fastWaitingBodyCells.Clear();
                            foreach (ZoneBodyGuard guard in zoneBodies)
                                if (guard != null)
                                    guard.AddWaitingCells(fastWaitingBodyCells);
                            waitingBodyQueried = true;
                        }
                        if (!fastWaitingBodyCells.Contains(pair.Key)) continue;
                    }
                    // Tiers: the player's own cell or within 20 units subtracts 2e8, support
                    // sub-clusters subtract 1e8, others use raw distance. A support sub-cluster at
                    // 50 units (2500 − 1e8) beats a plain one at 30 units (900). On equal scores
                    // the first candidate found is kept.
                    float score = pair.Key == GetCell(playerPosition) || distanceSquared <= 20.0f * 20.0f
                        ? distanceSquared - 200000000.0f :
                        (support ? distanceSquared - 100000000.0f :
                        distanceSquared);
                    if (score >= selectedScore) continue;
                    selectedScore = score;
                    selectedCell = pair.Key;
                    selectedState = pair.Value;
                    selectedEntry = candidate;
                }
            }
            return selectedEntry != null;
        }
        /// <summary>
        /// A "*" entry marks every sub-cluster of the cell as support; otherwise any id starting
        /// with "x:z:" matches.
        /// </summary>
        private bool IsFastSupportSubcluster(Vector2Int cell, int x, int z)
        {
            HashSet<string> supported;
            if (!protectedSupportColliders.TryGetValue(cell, out supported) ||
                supported.Count == 0) return false;
            if (supported.Contains("*")) return true;
            string prefix = x + ":" + z + ":";
            return supported.Any(value => value.StartsWith(prefix, StringComparison.Ordinal));
        }
        private bool HasPendingSinglePlayerFastSupportColliders()
        {
            foreach (KeyValuePair<Vector2Int, FastColliderCellState> pair in fastColliderCells)
                if (pair.Value.pending.Any(entry =>
                        IsFastSupportSubcluster(pair.Key, entry.x, entry.z))) return true;
            return false;
        }
        /// <summary>
        /// Clears any earlier startup curtain state before starting the visible-cell load at the
        /// player's position.
        /// </summary>
        private void BeginSinglePlayerFastInitialLoad()
        {
            if (!IsStrictSinglePlayerFastMode() || Player.m_localPlayer == null ||
                ZoneSystem.instance == null || records.Count == 0) return;
            singlePlayerStartupCurtainActive = false;
            singlePlayerStartupCurtainStarted = 0f;
            singlePlayerStartupCurtainCells.Clear();
            BeginSinglePlayerFastInitialLoadAt(
                Player.m_localPlayer.transform.position, false);
        }

        /// <summary>
        /// Prewarms around the logout point, or else the custom spawn point; with neither, nothing
        /// starts. The spawn cell is pinned as a focus until MultiplayerHandshakeTimeout seconds of
        /// real time from now.
        /// </summary>
        private void BeginSinglePlayerFastWorldLoadPrewarm()
        {
            if (!IsStrictSinglePlayerFastMode() || Game.instance == null ||
                ZoneSystem.instance == null || records.Count == 0) return;
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null) return;
            Vector3 spawnPosition;
            if (profile.HaveLogoutPoint()) spawnPosition = profile.GetLogoutPoint();
            else if (profile.HaveCustomSpawnPoint()) spawnPosition = profile.GetCustomSpawnPoint();
            else return;
            Vector2Int spawnCell = GetCell(spawnPosition);
            singlePlayerFastFocus[spawnCell] = spawnPosition;
            singlePlayerFastRetainUntil[spawnCell] =
                Time.realtimeSinceStartup + MultiplayerHandshakeTimeout;
            BeginSinglePlayerFastInitialLoadAt(spawnPosition, true);
        }

        private void BeginSinglePlayerFastInitialLoadAt(
            Vector3 position, bool worldLoad)
        {
            // Nothing starts while an initial visual pipeline is already running.
            if (!IsStrictSinglePlayerFastMode() || ZoneSystem.instance == null ||
                records.Count == 0 || singlePlayerInitialVisualPipelineRunning) return;
            StartCoroutine(StartSinglePlayerFastVisibleCells(position, worldLoad));
        }
        /// <summary>
        /// Returns true while the startup curtain must stay up. Visual and cache checks apply only
        /// if the player's cell is a curtain cell with a record. Release comes when the visual,
        /// cache and physics checks pass, or 20 s after the curtain started; release also starts
        /// the collider pump.
        /// </summary>
        private bool ShouldHoldSinglePlayerStartupCurtain()
        {
            if (!IsStrictSinglePlayerFastMode() || !singlePlayerStartupCurtainActive)
                return false;
            Vector2Int playerCell = Player.m_localPlayer != null
                ? GetCell(Player.m_localPlayer.transform.position)
                : default(Vector2Int);
            bool requiredVisual = singlePlayerStartupCurtainCells.Contains(playerCell) &&
                records.ContainsKey(playerCell);
            // A real cache miss is a true warmup, not a fail-open exemption. A
            // corrupt cache also keeps the wall until recovery replaces it.
            bool visualReady = !requiredVisual ||
                (gpuCacheReadyCells.Contains(playerCell) &&
                 gpuBakedGroups.ContainsKey(playerCell) &&
                 !loadingCells.Contains(playerCell));
            bool cacheRecovered = !requiredVisual ||
                !invalidCacheRecoveryCells.Contains(playerCell);
            bool physicsReady = visualReady && cacheRecovered &&
                IsSinglePlayerStartupPhysicsReady();
            bool timedOut = Time.realtimeSinceStartup -
                singlePlayerStartupCurtainStarted > 20f;
            if (physicsReady || timedOut)
            {
                singlePlayerStartupCurtainActive = false;
                singlePlayerStartupCurtainCells.Clear();
                StartSinglePlayerFastColliderPump();
                return false;
            }
            return true;
        }

        /// <summary>
        /// With no record or no curtain entry for the player's cell there is nothing to wait for,
        /// so physics counts as ready.
        /// </summary>
        private bool IsSinglePlayerStartupPhysicsReady()
        {
            if (Player.m_localPlayer == null) return false;
            Vector3 player = Player.m_localPlayer.transform.position;
            Vector2Int cell = GetCell(player);
            if (!records.ContainsKey(cell) ||
                !singlePlayerStartupCurtainCells.Contains(cell)) return true;
            return IsSinglePlayerPhysicsReadyAt(player, cell);
        }
        /// <summary>
        /// Ready means the 16-unit sub-cluster directly under the player has been marked loaded for
        /// that cell.
        /// </summary>
        private bool IsSinglePlayerPhysicsReadyAt(Vector3 player, Vector2Int cell)
        {
            float localX = player.x - cell.x * CellSize;
            float localZ = player.z - cell.y * CellSize;
            int x = Mathf.Clamp(Mathf.FloorToInt(localX / 16.0f), 0, 3);
            int z = Mathf.Clamp(Mathf.FloorToInt(localZ / 16.0f), 0, 3);
            string key = FastSubclusterKey(x, z);
            HashSet<string> loaded;
            return fastLoadedSubclusters.TryGetValue(cell, out loaded) &&
                loaded.Contains(key);
        }
        /// <summary>
        /// Any cell but the player's may be parked, and so may any cell when there is no local
        /// player. The player's own cell may be parked only once the sub-cluster under them is
        /// loaded.
        /// </summary>
        private bool CanParkSinglePlayerCell(Vector2Int cell)
        {
            if (Player.m_localPlayer == null || cell != GetCell(
                Player.m_localPlayer.transform.position)) return true;
            Vector3 player = Player.m_localPlayer.transform.position;
            return IsSinglePlayerPhysicsReadyAt(player, cell);
        }
        private bool ShouldDelaySinglePlayerVisualParking(Vector2Int cell)
        {
            // Fail closed: without player state, parking is delayed.
            if (Player.m_localPlayer == null) return true;
            Vector3 player = Player.m_localPlayer.transform.position;
            Vector2Int playerCell = GetCell(player);
            // The player's current square is never parked early.
            if (cell == playerCell) return true;
            Vector3 toCellCenter = new Vector3(
                (cell.x + 0.5f) * CellSize, player.y,
                (cell.y + 0.5f) * CellSize) - player;
            toCellCenter.y = 0f;
            // Cells whose centre is more than 256 units away horizontally are never delayed.
            if (toCellCenter.sqrMagnitude > 256.0f * 256.0f) return false;
            Vector3 toForward = GetHorizontalViewForward();
            // Delay only cells that are not behind the player.
            return toCellCenter.sqrMagnitude < 0.01f ||
                Vector3.Dot(toCellCenter.normalized, toForward) >= -0.15f;
        }
    }
}
