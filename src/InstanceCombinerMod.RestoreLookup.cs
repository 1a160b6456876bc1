/*
 * Matches baked records to live ZDOs and puts those objects back, both for a whole batch of cells
 * and for one cell at a time on a multiplayer client. BuildRestoreLookup collects the wanted ids,
 * position keys and prefabs from the records. It then scans either the objects the cached identity
 * index already knows or a snapshot of the whole world, yielding between chunks, and fills a
 * RestoreLookup that RefreshRestoreLookup prunes before each cell uses it. On a client,
 * FinishRemoteCellVanillaRestore resolves each record under a per-frame budget, building a
 * world-wide id index only when a nearby object cannot be found, and then acknowledges the cell. A
 * support guard keyed to the current ZDOMan tracks cells being restored, keeps originals hidden
 * under GPU cover and blocks wear checks near those cells until restored supports are confirmed.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Number of work units TakeRemoteRestoreWork has granted in the current frame; it is reset
        /// on the first call of each new frame.
        /// </summary>
        int remoteRestoreWorkCount = 0;
        /// <summary>
        /// Stopwatch timestamp of the first call in the current frame, used to measure the 2 ms
        /// budget.
        /// </summary>
        long remoteRestoreWorkStarted = 0;

        /// <summary>
        /// Coroutine that fills lookup.stable (id to live ZDOs), lookup.parked (requested cell to
        /// baked ZDOs tagged with that cell, by uid) and lookup.positions (position key to unbaked
        /// ZDOs). If the application quits while it is paused at a yield, it stops and never calls
        /// completed.
        /// </summary>
        IEnumerator BuildRestoreLookup(ICollection<Vector2Int> cells, Action<RestoreLookup> completed)
        {
            RestoreLookup lookup = new RestoreLookup();
            // With no cells, completed runs at once, before any yield, with an empty lookup.
            if (cells.Count == 0) { completed(lookup); yield break; }

            HashSet<string> wantedIds = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> wantedPositions = new HashSet<string>(StringComparer.Ordinal);
            HashSet<int> wantedPrefabs = new HashSet<int>();
            float chunkStarted = Time.realtimeSinceStartup;
            int scannedSinceYield = 0;
            foreach (Vector2Int cell in cells)
            {
                // Every requested cell gets a parked dictionary even without records, so the match
                // further down accepts exactly the baked ZDOs whose stored cell is one of the
                // requested cells.
                lookup.parked[cell] = new Dictionary<ZDOID, ZDO>();
                List<BakedRecord> rows;
                if (!records.TryGetValue(cell, out rows)) { continue; }
                foreach (BakedRecord record in rows)
                {
                    if (!string.IsNullOrEmpty(record.customId)) { wantedIds.Add(record.customId); }
                    // Records without a custom id still add a position key, so they can be matched
                    // by prefab and position.
                    wantedPositions.Add(RecordPositionKey(record.prefabHash, record.position));
                    wantedPrefabs.Add(record.prefabHash);
                    // Yields after 32768 records or 2 ms of real time since the last yield,
                    // whichever comes first.
                    if (++scannedSinceYield >= 32768 || (Time.realtimeSinceStartup - chunkStarted) * 1000f >= 2f)
                    {
                        yield return null;
                        if (applicationQuitting) { yield break; }
                        scannedSinceYield = 0;
                        chunkStarted = Time.realtimeSinceStartup;
                    }
                }
            }

            // A null result means the identity index cannot answer for these cells, and the whole
            // world must be scanned.
            ZDO[] liveObjects = SnapshotKnownRestoreObjects(wantedIds, cells);
            bool fullWorldScan = liveObjects == null;
            // The identity index is rebuilt only as a by-product of a full scan.
            Dictionary<string, List<ZDO>> refreshedIdentityIndex = fullWorldScan ?
                new Dictionary<string, List<ZDO>>(StringComparer.Ordinal) : null;
            // The manager and world uid are captured before any yield, so a rebuilt index can be
            // tied to the world it was built from.
            ZDOMan scanOwner = ZDOMan.instance;
            long scanWorldUid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
            // The scan walks a fixed array, so objects created during later yields are not seen,
            // and ones removed meanwhile are filtered out below.
            if (fullWorldScan) { liveObjects = SnapshotRestoreWorld(); }
            chunkStarted = Time.realtimeSinceStartup;
            scannedSinceYield = 0;
            foreach (ZDO zdo in liveObjects)
            {
                // Compares by reference, which skips objects that were removed, and objects whose
                // uid now maps to another instance, after the snapshot was taken.
                if (zdo != null && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo)
                {
                    string customId = zdo.GetString(CustomIdKey, "");
                    if (fullWorldScan && !string.IsNullOrEmpty(customId))
                    {
                        List<ZDO> identityBucket;
                        if (!refreshedIdentityIndex.TryGetValue(customId, out identityBucket))
                        {
                            refreshedIdentityIndex[customId] = identityBucket = new List<ZDO>();
                        }
                        identityBucket.Add(zdo);
                    }
                    if (wantedIds.Contains(customId))
                    {
                        List<ZDO> matches;
                        if (!lookup.stable.TryGetValue(customId, out matches)) { lookup.stable[customId] = matches = new List<ZDO>(); }
                        matches.Add(zdo);
                    }
                    // Baked objects are matched by the cell stored on them. A missing key reads as
                    // int.MinValue, so such an object lands only in a requested cell that has
                    // exactly those coordinates.
                    if (zdo.GetBool(BakedKey, false))
                    {
                        var parkedCell = new Vector2Int(zdo.GetInt(CellXKey, int.MinValue), zdo.GetInt(CellZKey, int.MinValue));
                        Dictionary<ZDOID, ZDO> parkedByUid;
                        if (lookup.parked.TryGetValue(parkedCell, out parkedByUid)) { parkedByUid[zdo.m_uid] = zdo; }
                    }
                    else
                    {
                        int prefab = zdo.GetPrefab();
                        // Unbaked objects within 1024 units of ParkingCoordinate on x are never
                        // position-matched, so an object sitting in the parking area cannot stand
                        // in for a record.
                        if (wantedPrefabs.Contains(prefab) &&
                            Mathf.Abs(zdo.GetPosition().x - ParkingCoordinate) >= 1024f)
                        {
                            string positionKey = RecordPositionKey(prefab, zdo.GetPosition());
                            // Both the prefab and the position must give the same
                            // RecordPositionKey as some record.
                            if (wantedPositions.Contains(positionKey))
                            {
                                List<ZDO> matches;
                                if (!lookup.positions.TryGetValue(positionKey, out matches)) { lookup.positions[positionKey] = matches = new List<ZDO>(); }
                                matches.Add(zdo);
                            }
                        }
                    }
                }
                if (++scannedSinceYield >= 32768 || (Time.realtimeSinceStartup - chunkStarted) * 1000f >= 2f)
                {
                    yield return null;
                    if (applicationQuitting) { yield break; }
                    scannedSinceYield = 0;
                    chunkStarted = Time.realtimeSinceStartup;
                }
            }
            // If the world changed during the yields, the rebuilt index is discarded, but the
            // lookup is still delivered. Its stale entries are dropped by the liveness checks in
            // RefreshRestoreLookup.
            if (fullWorldScan && scanOwner == ZDOMan.instance &&
                scanWorldUid == (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0))
            {
                // Publish only the completed index paired with its ZDOMan instance.
                stableZdoIndexOwner = scanOwner;
                stableZdoIndexWorldUid = scanWorldUid;
                stableZdoIndexCache = refreshedIdentityIndex;
            }
            completed(lookup);
        }

        // Every world object at this moment; empty without a ZDOMan.
        ZDO[] SnapshotRestoreWorld()
        {
            // ToArray copies the enumeration once, so callers can yield while iterating without
            // touching a live collection.
            return ZDOMan.instance != null ? EnumerateAllWorldZdos().ToArray() : Array.Empty<ZDO>();
        }

        // The objects the current identity index knows for these ids and cells: every object of a
        // wanted id, and every indexed object parked for one of the cells. Null when the index is
        // stale, misses a wanted id, or a record in the cells has no id and so needs the position
        // match of a full world scan.
        ZDO[] SnapshotKnownRestoreObjects(HashSet<string> wantedIds, ICollection<Vector2Int> cells)
        {
            if (ZDOMan.instance == null || !HasCurrentRestoreIdentityIndex()) { return null; }
            foreach (Vector2Int cell in cells)
            {
                List<BakedRecord> rows;
                // Only records of the requested cells are checked. One record without an id is
                // enough to force the full scan.
                if (records.TryGetValue(cell, out rows) && rows.Any(row => string.IsNullOrEmpty(row.customId))) { return null; }
            }
            foreach (string id in wantedIds)
            {
                List<ZDO> known;
                // Each wanted id needs at least one indexed ZDO that is still registered and still
                // carries that id; otherwise a new object might exist that only a full scan would
                // find.
                if (!stableZdoIndexCache.TryGetValue(id, out known) ||
                    !known.Any(zdo => zdo != null && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo && zdo.GetString(CustomIdKey, "") == id)) { return null; }
            }
            HashSet<Vector2Int> cellSet = new HashSet<Vector2Int>(cells);
            HashSet<ZDOID> added = new HashSet<ZDOID>();
            List<ZDO> result = new List<ZDO>();
            // Collects every indexed ZDO of a wanted id, live or not, since BuildRestoreLookup
            // re-checks liveness. It also collects indexed baked ZDOs parked in a requested cell.
            // The added set keeps a ZDO listed under several ids from appearing twice.
            foreach (KeyValuePair<string, List<ZDO>> entry in stableZdoIndexCache)
            {
                bool wanted = wantedIds.Contains(entry.Key);
                foreach (ZDO zdo in entry.Value)
                {
                    if (zdo == null || added.Contains(zdo.m_uid)) { continue; }
                    if (wanted || (zdo.GetBool(BakedKey, false) &&
                        cellSet.Contains(new Vector2Int(zdo.GetInt(CellXKey, int.MinValue), zdo.GetInt(CellZKey, int.MinValue)))))
                    {
                        added.Add(zdo.m_uid);
                        result.Add(zdo);
                    }
                }
            }
            return result.ToArray();
        }

        // A lookup built for several cells may be used many frames later. Before one cell uses
        // it, the entries of that cell's records drop objects that are gone or carry another id
        // or pose, take objects the current identity index has gained, and parked objects found
        // that way join their cell's parked set.
        void RefreshRestoreLookup(List<BakedRecord> cellRecords, RestoreLookup lookup)
        {
            if (lookup == null || ZDOMan.instance == null) { return; }
            // The shared index is consulted only while it belongs to the current ZDOMan and world.
            Dictionary<string, List<ZDO>> index = HasCurrentRestoreIdentityIndex() ? stableZdoIndexCache : null;
            foreach (BakedRecord record in cellRecords)
            {
                if (!string.IsNullOrEmpty(record.customId))
                {
                    List<ZDO> known;
                    // Candidates are the lookup's own matches plus the index's current entries for
                    // the id. Example: the lookup holds A, the index holds A and B, and A has been
                    // destroyed, so the entry becomes [B].
                    IEnumerable<ZDO> candidates = lookup.stable.TryGetValue(record.customId, out known) ? known : Enumerable.Empty<ZDO>();
                    if (index != null && index.TryGetValue(record.customId, out known)) { candidates = candidates.Concat(known); }
                    List<ZDO> current = candidates.Distinct().Where(zdo => zdo != null &&
                        ZDOMan.instance.GetZDO(zdo.m_uid) == zdo && zdo.GetString(CustomIdKey, "") == record.customId).ToList();
                    // An id with no live match is removed, so the restore sees a miss instead of
                    // an empty list.
                    if (current.Count == 0) { lookup.stable.Remove(record.customId); }
                    else { lookup.stable[record.customId] = current; }
                    foreach (ZDO zdo in current)
                    {
                        // A baked object reached through its id joins its cell's parked set, but
                        // only when that cell was part of the lookup.
                        if (!zdo.GetBool(BakedKey, false)) { continue; }
                        Dictionary<ZDOID, ZDO> parkedByUid;
                        var parkedCell = new Vector2Int(zdo.GetInt(CellXKey, int.MinValue), zdo.GetInt(CellZKey, int.MinValue));
                        if (lookup.parked.TryGetValue(parkedCell, out parkedByUid)) { parkedByUid[zdo.m_uid] = zdo; }
                    }
                }
                string positionKey = RecordPositionKey(record.prefabHash, record.position);
                List<ZDO> matches;
                if (lookup.positions.TryGetValue(positionKey, out matches))
                {
                    // Position matches can only shrink here, because no index by position exists.
                    // An entry is dropped when it is gone, has been baked since, or its prefab or
                    // position no longer gives the same key.
                    matches.RemoveAll(zdo => zdo == null || ZDOMan.instance.GetZDO(zdo.m_uid) != zdo || zdo.GetBool(BakedKey, false) ||
                        RecordPositionKey(zdo.GetPrefab(), zdo.GetPosition()) != positionKey);
                }
            }
        }

        /// <summary>
        /// Acts only when IsOutsideRestoreSector reports the ZDO. It writes the sector index the
        /// ZDO reports back through SetRestoreSector. If that brings it in line and no view exists,
        /// Created is cleared so the object counts as not yet instantiated. Passing restoring as
        /// true skips the check for a custom id and the baked flag.
        /// </summary>
        void RepairRestoredZdoSector(ZDO zdo, bool restoring = false)
        {
            if (zdo == null || ZDOMan.instance == null) { return; }
            if (!IsOutsideRestoreSector(zdo))
            {
                return;
            }
            // Only metadata-confirmed objects are trusted.
            if (!restoring)
            {
                if (zdo.GetBool(BakedKey, false) ||
                    string.IsNullOrEmpty(zdo.GetString(CustomIdKey, ""))) { return; }
            }
            ZoneSystem.SectorIndex sector = zdo.GetSectorIndex();
            // A Sector of 0 leaves the ZDO untouched.
            if (sector.Sector == 0) { return; }
            SetRestoreSector(zdo, sector);
            if (!IsOutsideRestoreSector(zdo))
            {
                if (ZNetScene.instance == null ||
                    ZNetScene.instance.FindInstance(zdo) == null) { zdo.Created = false; }
            }
        }

        /// <summary>
        /// Reads a count and that many ZDOIDs from the package without consuming it: the finally
        /// restores the read position, even when a read throws. Only uids whose local ZDO already
        /// has a custom id are kept, paired with that id. The result is null when there are none.
        /// </summary>
        List<KeyValuePair<ZDOID, string>> CaptureRestoreSectorCandidates(ZPackage package)
        {
            int start = package.GetPos();
            List<KeyValuePair<ZDOID, string>> candidates = null;
            try
            {
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    ZDOID uid = package.ReadZDOID();
                    ZDO local = ZDOMan.instance.GetZDO(uid);
                    string customId = local != null ? local.GetString(CustomIdKey, "") : "";
                    if (string.IsNullOrEmpty(customId)) { continue; }
                    if (candidates == null) { candidates = new List<KeyValuePair<ZDOID, string>>(); }
                    candidates.Add(new KeyValuePair<ZDOID, string>(uid, customId));
                }
            }
            finally { package.SetPos(start); }
            return candidates;
        }

        /// <summary>
        /// Runs on the candidates captured from a package; a ZDO is repaired only if it still
        /// carries the same id, so a uid reused by another object is left alone.
        /// </summary>
        void RepairReceivedRestoreSectors(List<KeyValuePair<ZDOID, string>> candidates)
        {
            if (candidates == null || ZDOMan.instance == null) { return; }
            foreach (KeyValuePair<ZDOID, string> candidate in candidates)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(candidate.Key);
                if (zdo != null && zdo.GetString(CustomIdKey, "") == candidate.Value) { RepairRestoredZdoSector(zdo); }
            }
        }

        /// <summary>
        /// Builds a pipe-separated state line as prefix, cacheId and suffix, cached per record in
        /// stateText. Each half is rebuilt only when its own fields change. Example: cell (3,-2),
        /// userId 7, id 15, prefab 42 and custom id "a" give the prefix "3|-2|7|15|42|a|". After
        /// cacheId comes "|" and the twelve pose, scale, wear and fracture fields.
        /// </summary>
        string FormatStateRecord(Vector2Int cell, BakedRecord row, string cacheId)
        {
            StateText cached;
            if (!stateText.TryGetValue(row, out cached))
            {
                cached = new StateText();
                stateText.Add(row, cached);
            }
            // A null prefix marks a fresh cache entry, which forces the first build.
            if (cached.prefix == null || cached.cell != cell ||
                cached.customId != row.customId || cached.userId != row.userId ||
                cached.id != row.id || cached.prefab != row.prefabHash)
            {
                cached.cell = cell;
                cached.customId = row.customId;
                cached.userId = row.userId;
                cached.id = row.id;
                cached.prefab = row.prefabHash;
                // Invariant culture keeps negative cells and large ids formatted the same on every
                // locale. A null custom id becomes an empty field.
                cached.prefix = string.Join("|", new string[]
                {
                    cell.x.ToString(CultureInfo.InvariantCulture),
                    cell.y.ToString(CultureInfo.InvariantCulture),
                    row.userId.ToString(CultureInfo.InvariantCulture),
                    row.id.ToString(CultureInfo.InvariantCulture),
                    row.prefabHash.ToString(CultureInfo.InvariantCulture),
                    row.customId ?? ""
                }) + "|";
            }
            if (cached.suffix == null || !cached.position.Equals(row.position) ||
                !cached.rotation.Equals(row.rotation) || !cached.scale.Equals(row.scale) ||
                cached.wear != row.wearState || cached.fracture != row.fractureState)
            {
                cached.position = row.position;
                cached.rotation = row.rotation;
                cached.scale = row.scale;
                cached.wear = row.wearState;
                cached.fracture = row.fractureState;
                cached.suffix = "|" + string.Join("|", new string[]
                {
                    FormatFloat(row.position.x), FormatFloat(row.position.y), FormatFloat(row.position.z),
                    FormatFloat(row.rotation.x), FormatFloat(row.rotation.y), FormatFloat(row.rotation.z), FormatFloat(row.rotation.w),
                    FormatFloat(row.scale.x), FormatFloat(row.scale.y), FormatFloat(row.scale.z),
                    row.wearState.ToString(CultureInfo.InvariantCulture),
                    row.fractureState.ToString(CultureInfo.InvariantCulture)
                });
            }
            return cached.prefix + cacheId + cached.suffix;
        }

        // Normal paging never pays for an unrelated full scan.
        // The shared fallback index is used only while it belongs to the
        // current ZDOMan; otherwise this resolver returns null.
        ZDO ResolveStreamingRestoreRecord(BakedRecord record, Vector2Int cell)
        {
            // The first attempt passes no index.
            ZDO resolved = ResolveRemoteRecordZdo(record, cell, null);
            if (resolved != null) { return resolved; }
            if (remoteRestoreFallbackOwner != ZDOMan.instance) { return null; }
            ZDO fallback = ResolveRemoteRecordZdo(record, cell, remoteRestoreFallback);
            // Entries of the fallback index can go stale between builds, so a result must still be
            // the registered instance for its uid.
            if (fallback == null || ZDOMan.instance.GetZDO(fallback.m_uid) != fallback) { return null; }
            return fallback;
        }

        /// <summary>
        /// Builds the world-wide id index used by ResolveStreamingRestoreRecord. Concurrent callers
        /// wait while one build runs, and a finished index for the current ZDOMan is reused as it
        /// is.
        /// </summary>
        IEnumerator PrepareRemoteRestoreLookup()
        {
            while (remoteRestoreFallbackBuilding)
            {
                yield return null;
            }
            if (remoteRestoreFallback != null && remoteRestoreFallbackOwner == ZDOMan.instance) { yield break; }
            // The flag is set before the first yield, so any other caller entering now waits in
            // the loop above.
            remoteRestoreFallbackBuilding = true;
            ZDOMan owner = ZDOMan.instance;
            try
            {
                var index = new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
                ZDO[] snapshot = SnapshotRestoreWorld();
                float started = Time.realtimeSinceStartup;
                int counted = 0;
                foreach (ZDO zdo in snapshot)
                {
                    // If the manager changes mid-build, the build stops without publishing, and
                    // the finally still clears the flag.
                    if (owner != ZDOMan.instance) { yield break; }
                    if (zdo != null && owner.GetZDO(zdo.m_uid) == zdo)
                    {
                        string id = zdo.GetString(CustomIdKey, "");
                        if (!string.IsNullOrEmpty(id))
                        {
                            List<ZDO> matches;
                            if (!index.TryGetValue(id, out matches)) { index[id] = matches = new List<ZDO>(); }
                            matches.Add(zdo);
                        }
                    }
                    // Yields after MultiplayerChunkSize objects or 2 ms since the last yield.
                    if (++counted >= MultiplayerChunkSize || (Time.realtimeSinceStartup - started) * 1000f >= 2f)
                    {
                        yield return null;
                        counted = 0;
                        started = Time.realtimeSinceStartup;
                    }
                }
                remoteRestoreFallback = index;
                remoteRestoreFallbackOwner = owner;
            }
            finally
            {
                remoteRestoreFallbackBuilding = false;
            }
        }

        // Enforce the per-frame work budget here instead of relying on the
        // caller's counter.
        bool TakeRemoteRestoreWork()
        {
            // Grants at most 256 units per frame, and none once 2 ms have passed since the frame's
            // first grant. The first call in a frame is granted whatever the time. Example: at 2.5
            // ms with ten grants, the next call is refused until the next frame.
            int frame = Time.frameCount;
            if (remoteRestoreWorkFrame != frame)
            {
                remoteRestoreWorkFrame = frame;
                remoteRestoreWorkCount = 0;
                remoteRestoreWorkStarted = Stopwatch.GetTimestamp();
            }
            if (remoteRestoreWorkCount >= 256 ||
                (remoteRestoreWorkCount > 0 &&
                (Stopwatch.GetTimestamp() - remoteRestoreWorkStarted) * 1000d / Stopwatch.Frequency >= 2d))
            {
                return false;
            }
            remoteRestoreWorkCount++;
            return true;
        }

        /// <summary>
        /// True when the network or the scene is missing, or when the record's position lies in the
        /// active area around the reference position.
        /// </summary>
        static bool RestoreNeedsView(BakedRecord record)
        {
            return ZNet.instance == null ||
                ZNetScene.instance == null ||
                ZNetScene.InActiveArea(record.position, ZNet.instance.GetReferencePosition());
        }

        /// <summary>
        /// Announces the cell as removed and finalizes its state before dropping its pending
        /// acknowledgement and progress entries.
        /// </summary>
        void CommitAuthoritativeRestore(Vector2Int cell, bool saveAfter)
        {
            NotifyMultiplayerCellRemoved(cell, false);
            FinalizeRestoredCellState(cell, saveAfter);
            multiplayerPendingRestoreAcks.Remove(cell);
            multiplayerRestoreProgress.Remove(cell);
        }

        /// <summary>
        /// Client-side completion of one cell's restore. Each record is resolved under the
        /// per-frame budget. A baked ZDO is moved back to the record's pose and stripped of baked
        /// metadata, while an unbaked one only gets its sector repaired. An existing view is
        /// snapped to the record, and a missing view near the reference position is requested from
        /// the server. The cell is acknowledged at the end.
        /// </summary>
        IEnumerator FinishRemoteCellVanillaRestore(Vector2Int cell, List<BakedRecord> originals)
        {
            TrackRestoreSupport(cell, originals);
            var views = new HashSet<ZNetView>();
            bool fallbackPrepared = false;
            int resolvedCount = 0;
            int requestedCount = 0;
            foreach (BakedRecord record in originals)
            {
                while (!TakeRemoteRestoreWork()) { yield return null; }
                // Aborts if the cell left the pending set while this coroutine was waiting.
                if (!multiplayerPendingVanillaRestore.Contains(cell))
                {
                    ClearRemoteRestoreTracking(cell);
                    yield break;
                }
                ZDO zdo = ResolveStreamingRestoreRecord(record, cell);
                // The world-wide index is built at most once per call, and only when a record that
                // needs a view cannot be found.
                if (zdo == null && RestoreNeedsView(record) && !fallbackPrepared)
                {
                    // Pay the world-wide rescue only for an object
                    // that is actually near a client.
                    yield return PrepareRemoteRestoreLookup();
                    fallbackPrepared = true;
                    if (!multiplayerPendingVanillaRestore.Contains(cell))
                    {
                        ClearRemoteRestoreTracking(cell);
                        yield break;
                    }
                    zdo = ResolveStreamingRestoreRecord(record, cell);
                }
                if (zdo != null)
                {
                    resolvedCount++;
                    if (zdo.GetBool(BakedKey, false))
                    {
                        RestoreZdoPositionAndSector(zdo, record.position, cell);
                        zdo.SetRotation(record.rotation);
                        ClearBakedMetadata(zdo);
                    }
                    else { RepairRestoredZdoSector(zdo); }
                }
                ZNetView existingView = zdo != null && ZNetScene.instance != null
                    ? ZNetScene.instance.FindInstance(zdo) : null;
                // A resolved ZDO with no view is cleared as not created, so it counts as not yet
                // instantiated.
                if (zdo != null && existingView == null) { zdo.Created = false; }
                if (!string.IsNullOrEmpty(record.customId))
                {
                    multiplayerSuppressedStableCells.Remove(record.customId);
                }
                if (existingView != null)
                {
                    // Scale is set as well as pose, since the view may have been created before
                    // the record's state was applied.
                    existingView.transform.SetPositionAndRotation(record.position, record.rotation);
                    existingView.transform.localScale = record.scale;
                    views.Add(existingView);
                    ObserveRestoreSupportView(zdo, existingView);
                }
                else if (RestoreNeedsView(record) && ZDOMan.instance != null)
                {
                    // Without a resolved ZDO, the request uses the uid rebuilt from the record's
                    // userId and id.
                    ZDOMan.instance.RequestZDO(zdo != null ? zdo.m_uid : new ZDOID(record.userId, record.id));
                    requestedCount++;
                }
            }
            // A coroutine yield can interleave with an unload.
            // Never resurrect bookkeeping after that cell left this actor.
            if (!multiplayerPendingVanillaRestore.Remove(cell))
            {
                ClearRemoteRestoreTracking(cell);
                yield break;
            }
            ClearRemoteRestoreTracking(cell);
            Physics.SyncTransforms();
            // Max keeps a longer guard window that is already running.
            supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);
            // With GPU cover, the cluster and hidden originals are left in place, and the support
            // guard decides when to switch over.
            if (!HasRestoreVisualCover(cell))
            {
                DestroyRemoteCluster(cell);
                foreach (ZNetView view in views)
                {
                    if (view != null) { ShowOriginalRenderers(view); }
                }
                List<ZNetView> previouslyRestored;
                if (multiplayerRestoredViews.TryGetValue(cell, out previouslyRestored))
                {
                    foreach (ZNetView view in previouslyRestored)
                    {
                        if (view != null) { ShowOriginalRenderers(view); }
                    }
                }
            }
            multiplayerRestoredViews.Remove(cell);
            if (multiplayerPendingVanillaRestore.Count == 0)
            {
                // The fallback index is dropped once no cell is pending, so the next restore
                // builds a fresh one.
                remoteRestoreFallback = null;
                remoteRestoreFallbackOwner = null;
            }
            SendRemoteRestoreAck(cell);
            ShowMessage(string.Format("Restored objects: {0}", originals.Count));
        }

        /// <summary>
        /// Clears all restore-support state and adopts the current ZDOMan, after first showing
        /// again the originals hidden under each cell's cover.
        /// </summary>
        void ResetRestoreSupportGuard()
        {
            foreach (Vector2Int restoreCell in restoreSupportCells.Keys.ToArray())
            {
                CancelRestoreVisualCover(restoreCell);
            }
            restoreSupportCells.Clear();
            restoreSupportViews.Clear();
            restoreSupportOwner = ZDOMan.instance;
        }

        /// <summary>
        /// Starts guarding a cell. It remembers the records, their ids (null becomes empty, so any
        /// id-less object in a covered cell also counts as covered), and the cluster and GPU groups
        /// that form the cover. Cover applies only off a dedicated server, with a ready GPU cache
        /// and baked groups for the cell.
        /// </summary>
        void TrackRestoreSupport(Vector2Int cell, List<BakedRecord> originals)
        {
            if (restoreSupportOwner != ZDOMan.instance) { ResetRestoreSupportGuard(); }
            if (originals == null || originals.Count == 0) { return; }
            // Cancelling first shows originals hidden by an earlier tracking of the same cell
            // before its state is replaced.
            CancelRestoreVisualCover(cell);
            GameObject coverRoot;
            List<GpuDrawGroup> coverGroups;
            restoreSupportCells[cell] = new RestoreSupportCell()
            {
                pending = originals.ToList(),
                identities = new HashSet<string>(originals.Select(r => r.customId ?? ""), StringComparer.Ordinal),
                coverRoot = clusters.TryGetValue(cell, out coverRoot) ? coverRoot : null,
                coverGroups = gpuBakedGroups.TryGetValue(cell, out coverGroups) ? coverGroups : null,
                visualCover = (ZNet.instance == null || !ZNet.instance.IsDedicated()) &&
                    gpuCacheReadyCells.Contains(cell) && gpuBakedGroups.ContainsKey(cell)
            };
            if (HasRestoreVisualCover(cell)) { ClearHighlightForCell(cell); }
        }

        /// <summary>
        /// Remembers the view under its id, and hides its renderers when the cell it currently
        /// stands in is covered and lists that id.
        /// </summary>
        void ObserveRestoreSupportView(ZDO zdo, ZNetView view)
        {
            if (restoreSupportCells.Count == 0 || zdo == null || view == null) { return; }
            string id = zdo.GetString(CustomIdKey, "");
            if (!string.IsNullOrEmpty(id))
            {
                restoreSupportViews[id] = view;
            }
            Vector2Int cell = GetCell(view.transform.position);
            RestoreSupportCell state;
            if (restoreSupportCells.TryGetValue(cell, out state) && state.visualCover &&
                state.identities.Contains(id)) { HideOriginalRenderers(view); }
        }

        bool HasRestoreVisualCover(Vector2Int cell)
        {
            RestoreSupportCell state;
            return restoreSupportCells.TryGetValue(cell, out state) && state.visualCover;
        }

        /// <summary>
        /// Returns true, and hides the view, only for a view whose ZDO id belongs to a covered cell
        /// at the view's current position.
        /// </summary>
        bool KeepRestoringOriginalUnderCover(ZNetView view)
        {
            if (view == null || restoreSupportCells.Count == 0) { return false; }
            ZDO zdo = view.GetZDO();
            if (zdo == null) { return false; }
            Vector2Int cell = GetCell(view.transform.position);
            RestoreSupportCell state;
            if (!restoreSupportCells.TryGetValue(cell, out state) || !state.visualCover ||
                !state.identities.Contains(zdo.GetString(CustomIdKey, ""))) { return false; }
            ObserveRestoreSupportView(zdo, view);
            return true;
        }

        /// <summary>
        /// No highlight is drawn while the cell awaits a client restore or is under restore cover.
        /// </summary>
        bool ShouldDrawCellHighlight(Vector2Int cell)
        {
            return highlightEnabled && !highlightSuppressedCells.Contains(cell) &&
                   !multiplayerPendingVanillaRestore.Contains(cell) &&
                   !HasRestoreVisualCover(cell);
        }

        void CancelRestoreVisualCover(Vector2Int cell)
        {
            RestoreSupportCell state;
            if (!restoreSupportCells.TryGetValue(cell, out state) || !state.visualCover) { return; }
            // The flag is cleared before renderers are shown, so later ObserveRestoreSupportView
            // calls stop hiding them. Only views already recorded by id are shown.
            state.visualCover = false;
            foreach (string id in state.identities)
            {
                ZNetView view;
                if (restoreSupportViews.TryGetValue(id, out view) && view != null)
                {
                    ShowOriginalRenderers(view);
                }
            }
        }

        bool OwnsRestoreCover(Vector2Int cell, RestoreSupportCell state)
        {
            GameObject currentRoot; List<GpuDrawGroup> currentGroups;
            clusters.TryGetValue(cell, out currentRoot);
            gpuBakedGroups.TryGetValue(cell, out currentGroups);
            // Both the root and the group list are compared by reference, so a rebuilt cluster or
            // group list counts as a different cover. Two nulls count as a match.
            return ReferenceEquals(currentRoot, state.coverRoot) && currentGroups == state.coverGroups;
        }

        bool IsRestoreSupportBlocked(WearNTear wear)
        {
            if (restoreSupportOwner != ZDOMan.instance) { ResetRestoreSupportGuard(); }
            if (wear == null || restoreSupportCells.Count == 0) { return false; }
            Vector2Int wearCell = GetCell(wear.transform.position);

            // Blocks a wear object when its own cell or any of the eight neighbours is being
            // restored. Example: a piece in cell (5,5) is blocked by a restore of (6,4).
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (restoreSupportCells.ContainsKey(new Vector2Int(wearCell.x + dx, wearCell.y + dz)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        bool IsRestoredSupportReady(BakedRecord record, Vector2Int cell)
        {
            RestoreSupportCell state;
            if (restoreSupportCells.TryGetValue(cell, out state))
            {
                // ConfirmRestoredObjectDestroyed never records an empty id, so a record without an
                // id never takes this shortcut.
                if (state.destroyed.Contains(record.customId ?? "")) { return true; }
            }
            ZNetView view = null;
            if (!string.IsNullOrEmpty(record.customId))
            {
                restoreSupportViews.TryGetValue(record.customId, out view);
            }
            if (view == null)
            {
                ZDO zdo = ResolveRemoteRecordZdo(record, cell, HasCurrentRestoreIdentityIndex() ? stableZdoIndexCache : null);
                if (zdo != null && ZNetScene.instance != null) { view = ZNetScene.instance.FindInstance(zdo); }
            }
            if (view == null || !view.gameObject.activeInHierarchy || !view.IsValid()) { return false; }
            ZDO liveZdo = view.GetZDO();
            // The view must belong to a live, unbaked ZDO with the record's prefab and id,
            // standing within 0.1 m of the record (0.01 squared).
            if (liveZdo == null || ZDOMan.instance.GetZDO(liveZdo.m_uid) != liveZdo ||
                liveZdo.GetBool(BakedKey, false) || liveZdo.GetPrefab() != record.prefabHash ||
                liveZdo.GetString(CustomIdKey, "") != record.customId ||
                (view.transform.position - record.position).sqrMagnitude > 0.01f) { return false; }
            Collider[] colliders = view.GetComponentsInChildren<Collider>(true);
            // Registration alone is not support.
            ObserveRestoreSupportView(liveZdo, view);
            // A view without colliders counts as ready. Otherwise at least one collider must be
            // enabled, solid and active.
            if (colliders.Length == 0) { return true; }
            return colliders.Any(c => c != null && c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// Marks an id destroyed only for an unbaked object with that id in a guarded cell, when a
        /// pending or materialized record matches its id and prefab within 0.1 m.
        /// </summary>
        void ConfirmRestoredObjectDestroyed(ZDO zdo)
        {
            if (zdo == null || restoreSupportCells.Count == 0 ||
                restoreSupportOwner != ZDOMan.instance || zdo.GetBool(BakedKey, false)) { return; }
            Vector2Int cell = GetCell(zdo.GetPosition());
            RestoreSupportCell state;
            if (!restoreSupportCells.TryGetValue(cell, out state)) { return; }
            string id = zdo.GetString(CustomIdKey, "");
            if (string.IsNullOrEmpty(id) || !state.identities.Contains(id)) { return; }
            if (!state.pending.Any(r => r.customId == id && r.prefabHash == zdo.GetPrefab() &&
                (r.position - zdo.GetPosition()).sqrMagnitude <= 0.01f) &&
                !state.materialized.Any(r => r.customId == id && r.prefabHash == zdo.GetPrefab() &&
                (r.position - zdo.GetPosition()).sqrMagnitude <= 0.01f)) { return; }
            state.destroyed.Add(id);
            // Zeroing the next check time lets the support check run again on the next update.
            restoreSupportNextCheck = 0f;
        }

        /// <summary>
        /// Starts one CheckRestoreSupport coroutine at a time. It waits for restoreSupportNextCheck
        /// on unscaled time, so paused or slowed game time does not delay it.
        /// </summary>
        void UpdateRestoreSupportGuard()
        {
            if (restoreSupportOwner != ZDOMan.instance) { ResetRestoreSupportGuard(); }
            if (restoreSupportChecking || restoreSupportCells.Count == 0 ||
                Time.unscaledTime < restoreSupportNextCheck) { return; }
            StartCoroutine(CheckRestoreSupport());
        }
    }
}
