/*
 * Decides when a cell's baked cache can be dropped, and picks which live objects in a cell may be
 * baked. TryForgetConfirmedRestoredCell matches each cached BakedRecord to a world ZDO, first by
 * stable id and then by custom id or prefab-and-position. It moves still-parked objects back to
 * their stored pose and clears cell state and cache files only when every record resolved.
 * CleanupStaleCellWhenOriginalsLoad retries that every two real-time seconds. CollectTargets and
 * CollectProtectedSupportColliderIds choose bake targets and the target colliders that touch
 * non-target pieces, using GetMaterialGroup's material-name groups for renderer checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
namespace ValheimInstanceCombiner;

public partial class InstanceCombinerMod : BaseUnityPlugin
{
    /// <summary>
    /// Returns true only when every record resolves to a distinct ZDO. With a restoreLookup, its
    /// dictionaries are used as given and no world scan runs, so restoredById stays empty and the
    /// custom-id fallback never finds anything. result receives (verified, unresolved) before any
    /// state is removed. deferStateRemoval keeps records, cache ids and files and skips SaveState.
    /// </summary>
    private bool TryForgetConfirmedRestoredCell(Vector2Int cell, List<BakedRecord> cellRecords, out string message, bool deferStateRemoval = false, RestoreLookup restoreLookup = null, Action<int, int> result = null)
    {
        message = "";
        // Null or empty records, or no ZDO manager, fail with an empty message and touch nothing.
        if (cellRecords == null || cellRecords.Count == 0 || ZDOMan.instance == null)
            return false;
        Dictionary<string, ZDO> restoredById = new Dictionary<string, ZDO>(StringComparer.Ordinal);
        Dictionary<string, List<ZDO>> byPosition = (restoreLookup != null ? restoreLookup.positions : null) ?? new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
        Dictionary<string, List<ZDO>> byStableId = (restoreLookup != null ? restoreLookup.stable : null) ?? new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
        // With a lookup supplied the loop below runs zero times, so the supplied dictionaries are
        // read but not extended.
        IEnumerable<ZDO> worldZdos = restoreLookup != null ? Array.Empty<ZDO>() : EnumerateAllWorldZdos();
        foreach (ZDO zdo in worldZdos)
        {
            if (zdo == null)
            {
                continue;
            }
            // Every ZDO with a custom id is indexed here, whether baked, parked or restored.
            string stableId = zdo.GetString(CustomIdKey, "");
            if (!string.IsNullOrEmpty(stableId))
            {
                if (!byStableId.TryGetValue(stableId, out List<ZDO> stableList))
                    byStableId[stableId] = stableList = new List<ZDO>();
                stableList.Add(zdo);
            }
            // Only unbaked ZDOs whose x lies at least 1024 from ParkingCoordinate count as
            // restored. For a repeated id, restoredById keeps the first one seen, while the
            // position lists keep all of them.
            if (!zdo.GetBool(BakedKey, false) && !(Mathf.Abs(zdo.GetPosition().x - ParkingCoordinate) < 1024f))
            {
                string restoredId = zdo.GetString(CustomIdKey, "");
                if (!string.IsNullOrEmpty(restoredId) && !restoredById.ContainsKey(restoredId))
                    restoredById[restoredId] = zdo;
                string positionKey = RecordPositionKey(zdo.GetPrefab(), zdo.GetPosition());
                if (!byPosition.TryGetValue(positionKey, out List<ZDO> positionList))
                    byPosition[positionKey] = positionList = new List<ZDO>();
                positionList.Add(zdo);
            }
        }
        int verified = 0;
        int unresolved = 0;
        int changedPose = 0;
        HashSet<ZDOID> used = new HashSet<ZDOID>();
        List<(BakedRecord, ZDO)> parked = new List<(BakedRecord, ZDO)>();
        foreach (BakedRecord record in cellRecords)
        {
            ZDO foundZdo = ResolveRecordZdo(record, cell, byStableId, false);
            // The ZDO counts as owned or parked when it has the record's prefab and either
            // IsZdoOwnedByCell accepts it for this cell, or it is unbaked within 1024 of
            // ParkingCoordinate on both x and z. Such objects are moved back in the second loop.
            bool ownedOrParked = foundZdo != null
                        && (IsZdoOwnedByCell(foundZdo, cell)
                            || (!foundZdo.GetBool(BakedKey, false)
                                && Mathf.Abs(foundZdo.GetPosition().x - ParkingCoordinate) < 1024f
                                && Mathf.Abs(foundZdo.GetPosition().z - ParkingCoordinate) < 1024f))
                        && foundZdo.GetPrefab() == record.prefabHash;
            // An object back in the world under the record's custom id still counts even if it was
            // moved afterwards. Such moves are only tallied in changedPose.
            bool returnedIdentity = IsReturnedRecordIdentity(foundZdo, record);
            if (returnedIdentity && !MatchesRestoredRecord(foundZdo, record))
                changedPose++;
            // First fallback: look up the custom id among restored ZDOs, accepting it only when
            // its pose matches the record.
            if (!ownedOrParked && !returnedIdentity && !MatchesRestoredRecord(foundZdo, record) && !string.IsNullOrEmpty(record.customId))
            {
                restoredById.TryGetValue(record.customId, out ZDO byId);
                foundZdo = MatchesRestoredRecord(byId, record) ? byId : null;
            }
            // Second fallback: the first not-yet-claimed ZDO under the same prefab-and-position
            // key whose pose matches.
            if (!ownedOrParked && !returnedIdentity && !MatchesRestoredRecord(foundZdo, record))
            {
                string recordKey = RecordPositionKey(record.prefabHash, record.position);
                foundZdo = null;
                if (byPosition.TryGetValue(recordKey, out List<ZDO> candidates))
                    foundZdo = candidates.FirstOrDefault(candidate => !used.Contains(candidate.m_uid) && MatchesRestoredRecord(candidate, record));
            }
            if (!ownedOrParked && foundZdo == null)
            {
                // The counter here is verified + 1, not the record's index. For example, after 2
                // verified and 1 unresolved record, the next failure reports 3/N. Later records
                // may overwrite this message.
                message = $"missing safe parked/restored match {verified + 1}/{cellRecords.Count}";
                unresolved++;
            }
            else if (!used.Add(foundZdo.m_uid))
            {
                message = "one object matched more than one cache record";
                unresolved++;
            }
            else
            {
                // Only owned or parked matches need moving back; returned and restored matches are
                // already in place.
                if (ownedOrParked)
                    parked.Add((record, foundZdo));
                verified++;
            }
        }
        // Mathf.Max keeps a later existing deadline. This runs, and parked objects are moved, even
        // when some records stayed unresolved.
        supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);
        foreach (var (parkedRecord, zdo) in parked)
        {
            // The stored pose comes from the ZDO's own position, rotation and scale keys, falling
            // back to the record's values when a key is absent.
            Vector3 position = zdo.GetVec3(PositionKey, parkedRecord.position);
            Quaternion rotation = zdo.GetQuaternion(RotationKey, parkedRecord.rotation);
            Vector3 scale = zdo.GetVec3(ScaleKey, parkedRecord.scale);
            RestoreZdoPositionAndSector(zdo, position, cell);
            zdo.SetRotation(rotation);
            ClearBakedMetadata(zdo);
            // Only the server pushes the changed ZDO to peers.
            if (ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null)
            {
                ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            }
            // When the object is loaded, its transform is set directly, including scale, which is
            // not written to the ZDO here.
            ZNetView zNetView = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (zNetView != null)
            {
                zNetView.transform.position = position;
                zNetView.transform.rotation = rotation;
                zNetView.transform.localScale = scale;
                ShowOriginalRenderers(zNetView);
            }
        }
        // Pushes the moved transforms into the physics scene now, so colliders are at their new
        // places before the cluster may be destroyed.
        Physics.SyncTransforms();
        result?.Invoke(verified, unresolved);
        // Any unresolved record keeps records, cache ids and files so the cell can be retried.
        if (unresolved != 0)
        {
            message = $"returned parked={parked.Count}; verified={verified}; unresolved={unresolved}; recovery records retained";
            return false;
        }
        // The cluster for the cell is destroyed only when HasRestoreVisualCover reports nothing
        // covering the restore.
        if (!HasRestoreVisualCover(cell))
            DestroyCluster(cell);
        failedCacheCells.Remove(cell);
        attemptedInvalidCacheRecoveryCells.Remove(cell);
        if (!deferStateRemoval)
        {
            records.Remove(cell);
            cacheIds.Remove(cell);
            DeleteCellCacheFiles(cell);
            SaveState();
        }
        message = $"verified {verified}/{cellRecords.Count}; restored parked={parked.Count}; returnedWithChangedPose={changedPose}; " + (deferStateRemoval ? "state retained until world save" : "cache removed");
        return true;
    }

    /// <summary>
    /// Retries every two real-time seconds while the game is not quitting and the cell still has
    /// records, and stops after the first success. The finally block clears staleCleanupPending for
    /// the cell whenever the loop ends.
    /// </summary>
    private IEnumerator CleanupStaleCellWhenOriginalsLoad(Vector2Int cell, List<BakedRecord> cellRecords)
    {
        try
        {
            while (!applicationQuitting && records.ContainsKey(cell))
            {
                if (TryForgetConfirmedRestoredCell(cell, cellRecords, out string _))
                {
                    ShowMessage("Old cache removed; original objects restored");
                    yield break;
                }
                yield return new WaitForSecondsRealtime(2f);
            }
        }
        finally
        {
            staleCleanupPending.Remove(cell);
        }
    }

    /// <summary>
    /// True for an unbaked ZDO outside the parking band on x that carries the record's non-empty
    /// custom id and prefab. Pose is not compared, so a moved object still qualifies.
    /// </summary>
    private static bool IsReturnedRecordIdentity(ZDO zdo, BakedRecord record)
    {
        return zdo != null
               && record != null
               && !string.IsNullOrEmpty(record.customId)
               && zdo.GetString(CustomIdKey, "") == record.customId
               && zdo.GetPrefab() == record.prefabHash
               && !zdo.GetBool(BakedKey, false)
               && Mathf.Abs(zdo.GetPosition().x - ParkingCoordinate) >= 1024f;
    }

    /// <summary>
    /// Position must lie within 0.02 units, since 0.02 squared is 0.0004. For example, an offset of
    /// 0.015 gives 0.000225 and passes, while 0.03 gives 0.0009 and fails. Rotation passes within
    /// 0.5 degrees by Quaternion.Angle, or else when each Euler axis differs by at most 0.501
    /// degrees.
    /// </summary>
    private static bool MatchesRestoredRecord(ZDO zdo, BakedRecord record)
    {
        if (zdo == null || record == null || zdo.GetBool(BakedKey, false) || zdo.GetPrefab() != record.prefabHash) return false;
        Vector3 position = zdo.GetPosition();
        if (Mathf.Abs(position.x - ParkingCoordinate) < 1024f || (position - record.position).sqrMagnitude > 0.0004f) return false;
        Quaternion rotation = zdo.GetRotation();
        if (Quaternion.Angle(rotation, record.rotation) <= 0.5f) return true;
        Vector3 recordEuler = record.rotation.eulerAngles;
        Vector3 currentEuler = rotation.eulerAngles;
        return Mathf.Abs(Mathf.DeltaAngle(recordEuler.x, currentEuler.x)) <= 0.501f && Mathf.Abs(Mathf.DeltaAngle(recordEuler.y, currentEuler.y)) <= 0.501f && Mathf.Abs(Mathf.DeltaAngle(recordEuler.z, currentEuler.z)) <= 0.501f;
    }

    /// <summary>
    /// Deletes every file in the cache directory whose name starts with the cell's cache file name,
    /// so files with any suffix go too. Remote multiplayer cells are skipped, and delete errors are
    /// swallowed so one locked file does not stop the rest.
    /// </summary>
    private void DeleteCellCacheFiles(Vector2Int cell)
    {
        if (IsMultiplayerRemoteCell(cell)) return;
        string cachePath = GetCachePath(cell);
        string directoryName = Path.GetDirectoryName(cachePath);
        string fileName = Path.GetFileName(cachePath);
        if (string.IsNullOrEmpty(directoryName) || string.IsNullOrEmpty(fileName) || !Directory.Exists(directoryName)) return;
        foreach (string file in Directory.GetFiles(directoryName, fileName + "*", SearchOption.TopDirectoryOnly))
        {
            string fullPath = Path.GetFullPath(file);
            // Only files whose resolved full path lies under the cache directory are deleted.
            if (fullPath.StartsWith(Path.GetFullPath(directoryName) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(fullPath); } catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Clears expandedAmbiguousAssets, then scans every loaded ZNetView. Views with an unregistered
    /// prefab are skipped.
    /// </summary>
    private List<(ZNetView, Piece)> CollectTargets(Vector2Int cell)
    {
        expandedAmbiguousAssets = null;
        List<(ZNetView, Piece)> targets = new List<(ZNetView, Piece)>();
        foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (view == null || !view.IsValid() || view.GetZDO() == null || !ZNetScene.instance.HasPrefab(view.GetZDO().GetPrefab())) continue;
            Piece piece = view.GetComponent<Piece>();
            // Expanded static roots are placed in a cell by their transform position and need no
            // Piece. They are added with a null piece when CanBakeExpandedStatic accepts them.
            if (IsExpandedStaticRoot(view.gameObject))
            {
                if (!view.gameObject.activeInHierarchy || GetCell(view.transform.position) != cell) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
                if (CanBakeExpandedStatic(prefab, view.GetZDO(), view.gameObject, out string _))
                {
                    targets.Add((view, null));
                }
                continue;
            }
            // Pieces are placed in a cell by their renderer-bounds center rather than their pivot.
            // They must be active, have WearNTear and not be an excluded damage prefab.
            if (!piece.gameObject.activeInHierarchy || GetCell(GetPieceCenter(piece)) != cell || piece.GetComponent<WearNTear>() == null || IsExcludedDamagePrefab(view)) continue;
            bool hasPrimaryGroup = HasMaterialGroup(piece, 1);
            bool targetedUnreadable = IsTargetedUnreadablePiece(view);
            GameObject piecePrefab = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
            bool auditedEmptyLod = piecePrefab != null && HasAuditedEmptyLod(piecePrefab.name);
            bool safeStatic = IsSafeStaticPiece(piece, targetedUnreadable, auditedEmptyLod);
            bool supportedRenderer = HasSupportedRenderer(piece);
            bool explicitSupported = IsExplicitSupportedPrefab(view);
            // A piece with material group 1 qualifies on materials alone; otherwise it must be
            // safe-static and have either a supported renderer or an explicitly supported prefab.
            // Multiplayer guests skip IsNewBakeAllowed.
            if ((hasPrimaryGroup || safeStatic) && (hasPrimaryGroup || supportedRenderer || explicitSupported) && (IsMultiplayerGuest() || IsNewBakeAllowed(piecePrefab, view.GetZDO())))
                targets.Add((view, piece));
        }
        return targets;
    }

    /// <summary>
    /// Finds the target colliders that nearly touch colliders of non-target pieces. Target
    /// colliders are first hashed into 4-unit XZ buckets; for example, bounds spanning x 3.5 to 9
    /// fall into x buckets 0 to 2.
    /// </summary>
    private HashSet<int> CollectProtectedSupportColliderIds(Vector2Int cell, List<(ZNetView view, Piece piece)> targets)
    {
        HashSet<ZDOID> targetIds = new HashSet<ZDOID>(targets.Where(target => target.view != null && target.view.GetZDO() != null).Select(target => target.view.GetZDO().m_uid));
        HashSet<int> protectedIds = new HashSet<int>();
        Dictionary<long, List<Collider>> buckets = new Dictionary<long, List<Collider>>();
        foreach (Collider targetCollider in targets.SelectMany(target => TargetRoot(target.view, target.piece).GetComponentsInChildren<Collider>(false)))
        {
            if (targetCollider == null || !targetCollider.enabled || targetCollider.isTrigger)
            {
                continue;
            }

            Bounds bounds = targetCollider.bounds;
            int minX = Mathf.FloorToInt(bounds.min.x / 4f);
            int maxX = Mathf.FloorToInt(bounds.max.x / 4f);
            int minZ = Mathf.FloorToInt(bounds.min.z / 4f);
            int maxZ = Mathf.FloorToInt(bounds.max.z / 4f);
            for (int x = minX; x <= maxX; x++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    // x fills the high 32 bits and z, taken as uint, the low 32, so each integer
                    // pair yields its own key, negatives included.
                    long key = ((long)x << 32) ^ (uint)z;
                    if (!buckets.TryGetValue(key, out var list))
                    {
                        list = new List<Collider>();
                        buckets[key] = list;
                    }
                    list.Add(targetCollider);
                }
            }
        }
        // Candidates are active, non-target views that have a Piece or a WearNTear.
        foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (view == null || !view.IsValid() || view.GetZDO() == null || targetIds.Contains(view.GetZDO().m_uid))
            {
                continue;
            }
            Piece checkPiece = view.GetComponent<Piece>();
            WearNTear damageTarget = view.GetComponent<WearNTear>();
            if (checkPiece == null && damageTarget == null)
            {
                continue;
            }
            if (!view.gameObject.activeInHierarchy)
            {
                continue;
            }
            foreach (Collider candidate in view.GetComponentsInChildren<Collider>(false))
            {
                if (candidate == null || !candidate.enabled || candidate.isTrigger)
                {
                    continue;
                }
                Bounds candidateBounds = candidate.bounds;
                // The candidate is widened by 0.24 for the bucket lookup and targets by 0.12 for
                // the overlap test, so near-touching pairs are caught.
                candidateBounds.Expand(0.24f);
                HashSet<Collider> nearbyTargetColliders = new HashSet<Collider>();
                for (int bx = Mathf.FloorToInt(candidateBounds.min.x / 4f); bx <= Mathf.FloorToInt(candidateBounds.max.x / 4f); bx++)
                {
                    for (int bz = Mathf.FloorToInt(candidateBounds.min.z / 4f); bz <= Mathf.FloorToInt(candidateBounds.max.z / 4f); bz++)
                    {
                        long key = ((long)bx << 32) ^ (uint)bz;
                        if (buckets.TryGetValue(key, out var list))
                        {
                            nearbyTargetColliders.UnionWith(list);
                        }
                    }
                }

                List<(Collider target, float distance)> distances = new List<(Collider, float)>();
                foreach (Collider targetCollider in nearbyTargetColliders)
                {
                    Bounds targetBounds = targetCollider.bounds;
                    targetBounds.Expand(0.12f);
                    if (!targetBounds.Intersects(candidateBounds))
                    {
                        continue;
                    }
                    // Approximates the gap as the closest point on the target to the candidate's
                    // center, then the closest point on the candidate to that point. Pairs within
                    // 0.2 are kept.
                    Vector3 near = SafeClosestPoint(targetCollider, candidate.bounds.center);
                    Vector3 far = SafeClosestPoint(candidate, near);
                    float distance = Vector3.Distance(near, far);
                    if (distance <= 0.2f)
                    {
                        distances.Add((targetCollider, distance));
                    }
                }

                // Per candidate collider, only the four nearest target colliders are protected,
                // recorded by Unity instance id.
                foreach (var pair in distances.OrderBy(value => value.distance).Take(4))
                {
                    protectedIds.Add(pair.target.GetInstanceID());
                }
            }
        }
        return protectedIds;
    }

    /// <summary>
    /// Collider.ClosestPoint only supports convex mesh colliders among mesh colliders, so
    /// non-convex ones fall back to their bounding box, which can report a smaller gap. A null
    /// collider returns the input point.
    /// </summary>
    private static Vector3 SafeClosestPoint(Collider collider, Vector3 position)
    {
        if (collider == null)
        {
            return position;
        }

        if (collider is MeshCollider meshCollider && !meshCollider.convex)
        {
            return collider.bounds.ClosestPoint(position);
        }
        return collider.ClosestPoint(position);
    }

    /// <summary>
    /// Finds active views whose ZDO is flagged baked and whose stored cell coordinates equal this
    /// cell. The int.MinValue default keeps ZDOs without cell keys from matching. The piece may be
    /// null.
    /// </summary>
    private List<(ZNetView, Piece)> CollectMarkedTargets(Vector2Int cell)
    {
        List<(ZNetView, Piece)> list = new List<(ZNetView, Piece)>();
        foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                continue;
            }
            ZDO zdo = view.GetZDO();
            if (zdo.GetBool(BakedKey, false) && zdo.GetInt(CellXKey, int.MinValue) == cell.x && zdo.GetInt(CellZKey, int.MinValue) == cell.y)
            {
                Piece piece = view.GetComponent<Piece>();
                if (view.gameObject.activeInHierarchy)
                {
                    list.Add((view, piece));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Centers on the union of active renderer bounds; with no renderer it falls back to the
    /// transform position.
    /// </summary>
    private static Vector3 GetPieceCenter(Component piece)
    {
        var renderers = piece.GetComponentsInChildren<Renderer>(false);
        if (renderers.Length == 0)
        {
            return piece.transform.position;
        }
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            bounds.Encapsulate(renderers[i].bounds);
        }
        return bounds.center;
    }

    /// <summary>
    /// Normalizes the name, then tests the lists in order, and the first match wins; a null or
    /// unlisted material yields 0. Names under DarkWood_ or AshWood_ that contain door or gate skip
    /// groups 3 and 4 and return 0, since no later list holds them. For example, Grausten_mat_worn
    /// starts with Grausten_mat and gets group 1.
    /// </summary>
    private static int GetMaterialGroup(Material material)
    {
        if (material == null)
        {
            return 0;
        }

        string materialName = NormalizeMaterialName(material.name);
        if (materialName.Equals("Scaledwall_mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("Scaledwall_broken_mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("woodwall_67_mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("woodwall_67_worn_mat", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (materialName.Equals("ice", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("stonefence_mat", StringComparison.OrdinalIgnoreCase))
        {
            return 7;
        }

        if (materialName.StartsWith("Grausten_mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.StartsWith("Grausten_Broken_mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("Grausten_RoofSlab_mat", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (materialName.Equals("itemstand", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("woodpole", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("woodpole2", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("woodpole2_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("woodpole_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("woodwall", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("woodwall_lowlod", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("woodwall_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("woodwall_worn_lowlod", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("stake", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("stake_old", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (materialName.StartsWith("DarkWood_", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("DarkWood_mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("RoofShingles", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("RoofShingles_worn", StringComparison.OrdinalIgnoreCase))
        {
            if (materialName.IndexOf("door", StringComparison.OrdinalIgnoreCase) < 0 &&
                materialName.IndexOf("gate", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return 3;
            }
        }

        if (materialName.StartsWith("AshWood_", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("BlackWood_Worn_mat", StringComparison.OrdinalIgnoreCase))
        {
            if (materialName.IndexOf("door", StringComparison.OrdinalIgnoreCase) < 0 &&
                materialName.IndexOf("gate", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return 4;
            }
        }

        if (materialName.Equals("logwall", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("logwall_broken", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("logwall_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("finewood_log", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("roundlog_new", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("roundlog", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("roundlog_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("roundlog_broken", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("finewood_log_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("finewood_log_broken", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("logwall_67_mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("logwall_67_worn_mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("logwall_67_broken_mat", StringComparison.OrdinalIgnoreCase))
        {
            return 5;
        }

        if (materialName.Equals("straw_roof", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("straw_roof_alpha", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("straw_roof_corner_alpha", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("straw_roof_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("straw_roof_worn_alpha", StringComparison.OrdinalIgnoreCase))
        {
            return 6;
        }

        if (materialName.Equals("stone_mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("stone_mat_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("stone_mat_4x2", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("stonefloor", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("stonefloor_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("stonefloor_2x2", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("stonefloor_2x2_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("stone_stairs", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("stone_stairs_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("stone", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("metalwall", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("metalwall_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("Ironbeam_mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("Ironbeam_Worn_mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("dvergr_metal_furnmiture", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("dvergr_metal_furnmiture_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("DvergrTownPieces_Mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("DvergrTownPiecesWorn_Mat", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("DvergrTownPiecesWornCreep_Mat", StringComparison.OrdinalIgnoreCase))
        {
            return 7;
        }

        if (materialName.Equals("blackmarble", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("blackmarble_worn", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("blackmarble_creep", StringComparison.OrdinalIgnoreCase))
        {
            return 8;
        }

        if (materialName.Equals("dvergr_copper", StringComparison.OrdinalIgnoreCase))
        {
            return 9;
        }

        if (materialName.Equals("flametalbeam_mat", StringComparison.OrdinalIgnoreCase))
        {
            return 10;
        }

        if (materialName.Equals("crystal_window", StringComparison.OrdinalIgnoreCase) ||
            materialName.Equals("crystal_window_lod", StringComparison.OrdinalIgnoreCase))
        {
            return 11;
        }

        return 0;
    }

    /// <summary>
    /// True when any active MeshRenderer has any material in a nonzero group; other renderer types
    /// are not considered.
    /// </summary>
    private static bool HasSupportedRenderer(Piece piece)
    {
        return piece.GetComponentsInChildren<MeshRenderer>(false).Any(renderer =>
            renderer.sharedMaterials.Any(material => GetMaterialGroup(material) != 0));
    }
}
