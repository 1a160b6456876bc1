/*
 * Saves, loads and reconciles per-world records of combined objects, each keyed by a grid cell and
 * carrying a ZDO id, prefab hash, stable custom id, transform and optional wear and fracture
 * states. LoadState resets all per-world state once per ZNet instance, parses the state file,
 * drops duplicate custom ids per cell, remaps stored ids onto the current ZDOs, and resumes
 * restores for cells whose cache id is the pending marker. Matching goes through a custom-id index
 * of world ZDOs that is cached per ZDOMan and world UID and shared by remapping, restoring and
 * later registrations. SaveState writes through a temporary file and keeps the previous file as a
 * backup. Helpers also attach hidden precipitation mask renderers to colliders and look up loaded
 * meshes by normalized name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// A MeshCollider's mask goes on the holder itself and uses the collider's own mesh. A
        /// BoxCollider gets a child on layer 10 that is placed at the box center and scaled to the
        /// box size, so the shared unit cube fills the box exactly. Any other collider type gets no
        /// mask. The renderer is created both disabled and with forced rendering off, and is then
        /// handed to RegisterPrecipitationRenderer under the given cell.
        /// </summary>
        private void AttachColliderPrecipitationMask(
            Vector2Int cell,
            GameObject holder,
            Collider collider,
            Material maskMaterial)
        {
            // Trigger colliders block nothing, so they get no mask.
            if (holder == null || collider == null || collider.isTrigger || maskMaterial == null) return;
            var maskObject = holder;
            Mesh maskMesh = null;
            if (collider is MeshCollider meshCollider)
            {
                maskMesh = meshCollider.sharedMesh;
            }
            else if (collider is BoxCollider boxCollider)
            {
                const string childName = "PUP_PrecipitationBox";
                // An existing child means this box already has a mask, so a repeated call adds
                // nothing.
                if (holder.transform.Find(childName) != null) return;
                maskObject = new GameObject(childName) { layer = 10 };
                maskObject.transform.SetParent(holder.transform, false);
                maskObject.transform.localPosition = boxCollider.center;
                maskObject.transform.localScale = boxCollider.size;
                maskMesh = GetSinglePlayerPrecipitationCubeMesh();
            }
            else
            {
                return;
            }
            // A holder that already has a MeshRenderer is left untouched, so its own visuals are
            // never overwritten, and a repeated call adds no second renderer.
            if (maskMesh == null || maskObject.GetComponent<MeshRenderer>() != null) return;
            // An existing MeshFilter is reused because a GameObject can hold only one.
            var filter = maskObject.GetComponent<MeshFilter>();
            if (filter == null) filter = maskObject.AddComponent<MeshFilter>();
            filter.sharedMesh = maskMesh;
            var renderer = maskObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = maskMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Both switches are set, so the mask stays undrawn until other code changes them.
            renderer.forceRenderingOff = true;
            renderer.enabled = false;
            RegisterPrecipitationRenderer(cell, renderer);
        }

        /// <summary>
        /// Builds the reusable single-player rain/snow stop-volume mesh.
        /// </summary>
        private Mesh GetSinglePlayerPrecipitationCubeMesh()
        {
            // The cube is built once and shared by every box mask; later calls return the cached
            // instance.
            if (singlePlayerPrecipitationCubeMesh != null) return singlePlayerPrecipitationCubeMesh;
            // HideAndDontSave keeps the mesh out of the hierarchy and out of saved scenes, and
            // stops Resources.UnloadUnusedAssets from freeing it.
            var mesh = new Mesh
            {
                name = "PUP_PrecipitationCube",
                hideFlags = HideFlags.HideAndDontSave
            };
            // The eight corners of a unit cube centered on the origin span -0.5 to 0.5 on each
            // axis, so a local scale of (2, 1, 3) yields a 2 by 1 by 3 box.
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, -0.5f),
                new Vector3(0.5f, -0.5f, -0.5f),
                new Vector3(0.5f, 0.5f, -0.5f),
                new Vector3(-0.5f, 0.5f, -0.5f),
                new Vector3(-0.5f, -0.5f, 0.5f),
                new Vector3(0.5f, -0.5f, 0.5f),
                new Vector3(0.5f, 0.5f, 0.5f),
                new Vector3(-0.5f, 0.5f, 0.5f)
            };
            // Twelve triangles, two per face, giving 36 indices. No normals or UVs are set,
            // because the renderer is never meant to be lit.
            mesh.triangles = new[]
            {
                0, 2, 1, 0, 3, 2, // back
                1, 2, 6, 1, 6, 5, // right
                5, 6, 7, 5, 7, 4, // front
                4, 7, 3, 4, 3, 0, // left
                3, 7, 6, 3, 6, 2, // top
                4, 0, 1, 4, 1, 5  // bottom
            };
            singlePlayerPrecipitationCubeMesh = mesh;
            singlePlayerPrecipitationCubeMesh.RecalculateBounds();
            return singlePlayerPrecipitationCubeMesh;
        }

        /// <summary>
        /// Removes every occurrence of each suffix in turn and then trims the result. For example,
        /// "Rock (Clone) (Instance)" loses " (Instance)" and then " (Clone)", which leaves "Rock".
        /// </summary>
        private static string NormalizeMeshName(string name)
        {
            return name.Replace(" (Instance)", "")
                .Replace("(Instance)", "")
                .Replace(" (Clone)", "")
                .Replace("(Clone)", "")
                .Trim();
        }

        /// <summary>
        /// Builds a static cache of every loaded Mesh on the first call with a non-empty name. Each
        /// normalized name maps to the first mesh found with it. The cache is never refreshed here,
        /// so meshes loaded later are not found. The lookup is ordinal and uses the name exactly as
        /// passed, so callers must pass a name that is already normalized.
        /// </summary>
        private static Mesh ResolveMeshAsset(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (meshAssetCache == null)
            {
                meshAssetCache = new Dictionary<string, Mesh>(StringComparer.Ordinal);
                foreach (var mesh in Resources.FindObjectsOfTypeAll<Mesh>())
                {
                    if (mesh == null)
                    {
                        continue;
                    }
                    string key = NormalizeMeshName(mesh.name);
                    // Later meshes that normalize to an existing key are ignored.
                    if (!meshAssetCache.ContainsKey(key))
                    {
                        meshAssetCache[key] = mesh;
                    }
                }
            }

            meshAssetCache.TryGetValue(name, out var asset);
            return asset;
        }

        /// <summary>
        /// Besides building the path, this refreshes the worldName and worldUid fields and creates
        /// the directory. It returns an empty string when there is no ZNet, and callers treat that
        /// as "do not save or load".
        /// </summary>
        private string GetStatePath()
        {
            if (ZNet.instance == null)
            {
                return "";
            }
            worldName = ZNet.instance.GetWorldName();
            worldUid = ZNet.instance.GetWorldUID();
            string directory = Path.Combine(Paths.ConfigPath, "PUPSafeGraustenCombiner");
            Directory.CreateDirectory(directory);
            // A null world name becomes "world", and each invalid file-name character becomes '_'.
            // For example, "a/b" with UID 42 gives "SafeState_a_b_42_c14_" followed by the
            // authority scope and ".txt".
            string safeName = new string((worldName ?? "world")
                .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)
                .ToArray());
            return Path.Combine(directory, "SafeState_" + safeName + "_" + worldUid.ToString(CultureInfo.InvariantCulture) + "_c14_" + GetAuthorityCacheScope() + ".txt");
        }

        private void SaveState()
        {
            // Multiplayer guests never write a state file.
            if (IsMultiplayerGuest()) return;
            // Bring stored IDs in line with the current ZDOs before writing.
            RemapRecordsToCurrentZdos();
            string path = GetStatePath();
            if (string.IsNullOrEmpty(path)) return;
            // The full content is written to a sibling .tmp file first, so an interrupted write
            // cannot truncate the existing state file.
            string tempPath = path + ".tmp";
            var lines = new List<string> { StateHeader };
            foreach (var pair in records)
            {
                // Every record line carries its cell's cache id, which is null when the cell has
                // none.
                cacheIds.TryGetValue(pair.Key, out string cacheId);
                foreach (var record in pair.Value) lines.Add(FormatStateRecord(pair.Key, record, cacheId));
            }
            File.WriteAllLines(tempPath, lines);
            // File.Replace swaps in the new file and keeps the previous one as .bak. On the first
            // save, a plain move is used instead.
            if (File.Exists(path)) File.Replace(tempPath, path, path + ".bak");
            else File.Move(tempPath, path);
        }
        private void LoadState()
        {
            // Wear readiness is invalidated on every call, including the repeated calls that
            // return just below.
            InvalidateWearDataReadiness();
            string currentWorldName = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            // Load only once per ZNet instance.
            if (ReferenceEquals(loadedZNet, ZNet.instance)) return;
            // Because the guard compares references, a call while ZNet.instance is null also
            // returns when the last load happened with no ZNet either.
            loadedZNet = ZNet.instance;
            // Highlighting is forced off whenever a single-player world loads.
            if (ZNet.IsSinglePlayer && highlightEnabled)
            {
                highlightEnabled = false;
                ClearHighlightOverlay();
            }
            // Clusters and plant supports are torn down through their own release paths, over a
            // snapshot of the keys, before the collections are cleared.
            foreach (var cell in clusters.Keys.ToList()) DestroyCluster(cell);
            clusters.Clear();
            generatedMeshes.Clear();
            foreach (var support in plantSupports.Keys.ToList()) ReleasePlantSupportCell(support);
            records.Clear();
            cacheIds.Clear();
            pendingWorldSaveRestores.Clear();
            pendingRestoredInstances.Clear();
            protectedSupportColliders.Clear();
            failedCacheCells.Clear();
            attemptedInvalidCacheRecoveryCells.Clear();
            gpuCacheReadyCells.Clear();
            suppressedVisualCells.Clear();
            startupVisualBatchCells.Clear();
            warmingStartupCells.Clear();
            revealedStartupCells.Clear();
            startupVisualBatchRevealed = false;
            visualWarmupRunning = false;
            // Collider loading counters restart at zero so that progress from the previous world
            // does not carry over.
            ClearAllSinglePlayerFastState();
            pendingColliders.Clear();
            queuedColliderCount = 0;
            loadedQueuedColliders = 0;
            activeColliderLoads = 0;
            // World identity is stored even for guests, who return right after the reset without
            // reading any file.
            worldName = currentWorldName;
            worldUid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            if (IsMultiplayerGuest()) return;
            string path = GetStatePath();
            if (File.Exists(path))
            {
                string[] allLines = File.ReadAllLines(path);
                // Four headers are accepted. An empty file or any other header shows a message and
                // returns, which leaves the records empty and skips the remap and restore steps.
                bool legacyStreamState = allLines.Length != 0 && allLines[0] == LegacyStateHeader;
                bool priorHeader = allLines.Length != 0 && allLines[0] == PriorStateHeader;
                if (allLines.Length == 0 || (allLines[0] != StateHeader && allLines[0] != WearStateHeader && !priorHeader && !legacyStreamState))
                {
                    ShowMessage("State file is incompatible; automatic loading disabled");
                    return;
                }
                foreach (string line in allLines.Skip(1))
                {
                    string[] fields = line.Split('|');
                    // Field layout: 0-1 cell x and z, 2-3 ZDO user id and id, 4 prefab hash, 5
                    // custom id, 6 cache id (missing in legacy files), then ten floats. Non-legacy
                    // lines therefore have 17 fields, or 18 with wear state, or 19 with fracture
                    // state as well. Legacy lines have exactly 16 fields. Lines of any other
                    // length are skipped.
                    if (!legacyStreamState && fields.Length != 17 && fields.Length != 18 && fields.Length != 19) continue;
                    if (legacyStreamState && fields.Length != 16) continue;
                    // A line whose cell, id or prefab fields do not parse is dropped silently.
                    if (!int.TryParse(fields[0], out int x) || !int.TryParse(fields[1], out int z) || !long.TryParse(fields[2], out long userId) || !uint.TryParse(fields[3], out uint id) || !int.TryParse(fields[4], out int prefab)) continue;
                    float[] values = new float[10];
                    bool valid = true;
                    // The ten floats are position (3), rotation quaternion x, y, z, w (4) and
                    // scale (3). They start at field 7, or at field 6 in legacy files, and are
                    // parsed with invariant culture.
                    int numericOffset = legacyStreamState ? 6 : 7;
                    for (int i = 0; i < values.Length; i++) valid &= float.TryParse(fields[i + numericOffset], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
                    byte wearState = 0;
                    long fractureState = 0L;
                    if (fields.Length == 19 && !long.TryParse(fields[18], NumberStyles.Integer, CultureInfo.InvariantCulture, out fractureState))
                    {
                        valid = false;
                    }
                    // Wear state must parse as a byte in the range 0 to 3, otherwise the whole
                    // line is rejected.
                    if (fields.Length >= 18 && (!byte.TryParse(fields[17], out wearState) || wearState > 3)) valid = false;
                    if (!valid) continue;
                    var position = new Vector3(values[0], values[1], values[2]);
                    var cell = new Vector2Int(x, z);
                    if (!records.ContainsKey(cell)) records[cell] = new List<BakedRecord>();
                    // The first non-empty cache id seen for a cell is kept. If a later line of the
                    // same cell disagrees, the cell's cache id becomes empty and stays empty.
                    // Empty cache-id fields leave the value unchanged.
                    if (!legacyStreamState && !string.IsNullOrEmpty(fields[6]))
                    {
                        if (cacheIds.TryGetValue(cell, out string existingCacheId) && existingCacheId != fields[6]) cacheIds[cell] = "";
                        else cacheIds[cell] = fields[6];
                    }
                    records[cell].Add(new BakedRecord
                    {
                        customId = fields[5],
                        userId = userId,
                        id = id,
                        prefabHash = prefab,
                        position = position,
                        rotation = new Quaternion(values[3], values[4], values[5], values[6]),
                        scale = new Vector3(values[7], values[8], values[9]),
                        wearState = wearState,
                        fractureState = fractureState
                    });
                }
            }
            // Within each cell, only the first record for each non-empty custom id is kept, while
            // records with no custom id are all kept. For example, ids A, "", A, B keep A, "" and
            // B, and count one removal.
            int removedDuplicateRecords = 0;
            foreach (var cell in records.Keys.ToList())
            {
                var cellRecords = records[cell];
                var seenCustomIds = new HashSet<string>(StringComparer.Ordinal);
                var unique = new List<BakedRecord>(cellRecords.Count);
                foreach (var record in cellRecords)
                {
                    string customId = record.customId ?? "";
                    if (!string.IsNullOrEmpty(customId) && seenCustomIds.Add(customId))
                    {
                        unique.Add(record);
                    }
                    else if (string.IsNullOrEmpty(customId))
                    {
                        unique.Add(record);
                    }
                    else
                    {
                        removedDuplicateRecords++;
                    }
                }
                records[cell] = unique;
            }
            // Stored ZDO ids are realigned before any restore, so pending restores resolve against
            // the current world.
            RemapRecordsToCurrentZdos();
            var restorableCells = cacheIds
                .Where(entry => entry.Value == RestorePendingCacheId)
                .Select(entry => entry.Key)
                .ToList();
            // The shared index is fetched only when some cell is marked pending, and all of those
            // cells then reuse it.
            Dictionary<string, List<ZDO>> sharedStableIndex = restorableCells.Count != 0
                ? GetStableZdoIndex()
                : null;
            foreach (var cell in restorableCells)
            {
                pendingWorldSaveRestores.Add(cell);
                ResumePendingWorldSaveRestore(cell, records[cell], sharedStableIndex);
            }
            // The file is rewritten only when duplicates were dropped, so the next load starts
            // clean.
            if (removedDuplicateRecords > 0)
            {
                SaveState();
            }
        }

        /// <summary>
        /// Works in two passes. First every record must resolve to a distinct ZDO of its prefab,
        /// unless it may be discarded. Any failure returns false before a single ZDO is modified.
        /// Only then are the resolved ZDOs moved back and stripped of baked metadata. Returns true
        /// once the restore pass has run, even if nothing needed moving.
        /// </summary>
        private bool ResumePendingWorldSaveRestore(
            Vector2Int cell,
            List<BakedRecord> cellRecords,
            Dictionary<string, List<ZDO>> sharedStableIndex = null)
        {
            if (ZDOMan.instance == null || cellRecords == null || cellRecords.Count == 0)
                return false;

            // Discarding requires single player or server authority, the cell still marked pending
            // with the pending cache id, and at least one ZDO in the world. That last check means
            // an empty or not-yet-loaded world never discards records.
            bool discardAllowed =
                ZNet.instance != null &&
                (ZNet.IsSinglePlayer || ZNet.instance.IsServer()) &&
                pendingWorldSaveRestores.Contains(cell) &&
                cacheIds.TryGetValue(cell, out var cacheId) &&
                cacheId == RestorePendingCacheId &&
                EnumerateAllWorldZdos().Any();
            // Without a shared index, a fresh one is built for this call only and is not cached.
            var stableIndex = sharedStableIndex ?? BuildStableZdoIndex();
            var resolved = new List<(BakedRecord Record, ZDO Zdo)>();
            var discardable = new List<BakedRecord>();
            var targetUids = new HashSet<ZDOID>();
            foreach (var record in cellRecords)
            {
                // Baked ownership by this cell is not required here, because a pending object may
                // already have been un-baked.
                var zdo = ResolveRecordZdo(record, cell, stableIndex, false);
                if (zdo == null)
                {
                    // Fall back to an unused object in the record's zone that
                    // matches the saved record.
                    var candidates = new List<ZDO>();
                    ZDOMan.instance.FindSectorObjects(
                        ZoneSystem.GetZone(record.position),
                        new SimulationDistance(1, 0, false),
                        candidates);
                    // The targetUids set stops a ZDO already claimed by an earlier record in this
                    // cell from being picked again.
                    zdo = FindUniqueReturnedPendingRecord(candidates, record, targetUids);
                    if (zdo == null && discardAllowed &&
                        CanDiscardAbsentPendingRecord(record, stableIndex, candidates))
                    {
                        // Only a record with no matching object anywhere may
                        // be discarded.
                        discardable.Add(record);
                        continue;
                    }
                }
                // A prefab mismatch, or two records reaching the same ZDO, aborts the whole cell.
                if (zdo == null || zdo.GetPrefab() != record.prefabHash ||
                    !targetUids.Add(zdo.m_uid))
                    return false;
                resolved.Add((record, zdo));
            }

            int restored = 0;
            int startupMoved = 0;
            foreach (var (record, zdo) in resolved)
            {
                // A baked ZDO returns to the transform stored in its baked metadata, falling back
                // to the record's values. A single-player ZDO that is not baked but lies within
                // 1024 units of the parking coordinate on both x and z is treated as parked during
                // startup, and returns to the record's transform.
                bool wasBaked = zdo.GetBool(BakedKey, false);
                Vector3 storedPosition = zdo.GetPosition();
                bool wasStartupParked =
                    ZNet.instance != null &&
                    ZNet.IsSinglePlayer &&
                    !wasBaked &&
                    Mathf.Abs(storedPosition.x - ParkingCoordinate) < 1024f &&
                    Mathf.Abs(storedPosition.z - ParkingCoordinate) < 1024f;
                if (wasBaked || wasStartupParked)
                {
                    Vector3 position = wasBaked
                        ? zdo.GetVec3(PositionKey, record.position)
                        : record.position;
                    Quaternion rotation = wasBaked
                        ? zdo.GetQuaternion(RotationKey, record.rotation)
                        : record.rotation;
                    RestoreZdoPositionAndSector(zdo, position, cell);
                    zdo.SetRotation(rotation);
                    ClearBakedMetadata(zdo);
                    restored++;
                    if (wasStartupParked) startupMoved++;
                }
                // On a server every resolved ZDO is pushed to clients, moved or not.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            }

            // Discarded records are removed from the cell's list. A cell left empty is dropped
            // from records, cache ids and the pending set, and the result is saved.
            if (discardable.Count != 0)
            {
                foreach (var record in discardable)
                    cellRecords.Remove(record);
                if (cellRecords.Count == 0)
                {
                    records.Remove(cell);
                    cacheIds.Remove(cell);
                    pendingWorldSaveRestores.Remove(cell);
                }
                SaveState();
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the stored records from the baked metadata on the world's
        /// ZDOs. Custom IDs that occur more than once in a cell are skipped.
        /// Returns the number of cells whose records changed.
        /// </summary>
        private int ReconcileStateFromZdoMetadata()
        {
            // Runs in two passes. The first collects baked ZDOs that carry cell coordinates and a
            // custom id, keyed per cell by custom id. The second merges them into the stored
            // records.
            if (ZDOMan.instance == null) return 0;
            var metadata = new Dictionary<Vector2Int, Dictionary<string, ZDO>>();
            var duplicateIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var zdo in EnumerateAllWorldZdos())
            {
                if (zdo == null || !zdo.GetBool(BakedKey, false)) continue;
                int cellX = zdo.GetInt(CellXKey, int.MinValue);
                int cellZ = zdo.GetInt(CellZKey, int.MinValue);
                string customId = zdo.GetString(CustomIdKey, "");
                if (cellX == int.MinValue || cellZ == int.MinValue || string.IsNullOrEmpty(customId))
                    continue;
                var cell = new Vector2Int(cellX, cellZ);
                // Park baked objects that are not parked yet.
                if (Mathf.Abs(zdo.GetPosition().x - ParkingCoordinate) >= 1024f)
                {
                    ParkDedicatedZdo(zdo, cell);
                    ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                }
                if (!metadata.TryGetValue(cell, out var byId))
                {
                    byId = new Dictionary<string, ZDO>(StringComparer.Ordinal);
                    metadata[cell] = byId;
                }
                // A custom id seen twice in one cell goes into a single set shared by all cells,
                // and is then ignored in every cell during the merge, including its first
                // occurrence.
                if (byId.ContainsKey(customId))
                {
                    duplicateIds.Add(customId);
                    continue;
                }
                byId[customId] = zdo;
            }

            int recovered = 0;
            // Cells are visited if they have stored records, metadata, or both. Stored records
            // without matching metadata are kept as they are.
            foreach (var cell in records.Keys.Union(metadata.Keys).ToList())
            {
                var currentById = metadata.TryGetValue(cell, out var found)
                    ? found
                    : new Dictionary<string, ZDO>(StringComparer.Ordinal);
                // The stored list is changed in place, and originalRecords is a copy kept only for
                // the change comparison.
                var cellRecords = records.TryGetValue(cell, out var stored)
                    ? stored
                    : new List<BakedRecord>();
                var originalRecords = cellRecords.ToList();
                var recordsById = originalRecords
                    .Where(record => record != null && !string.IsNullOrEmpty(record.customId))
                    .GroupBy(record => record.customId, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
                foreach (var metadataEntry in currentById)
                {
                    if (duplicateIds.Contains(metadataEntry.Key)) continue;
                    var zdo = metadataEntry.Value;
                    // Metadata with no matching stored record creates a new record, so objects
                    // baked by earlier sessions are recovered.
                    if (!recordsById.TryGetValue(metadataEntry.Key, out var record))
                    {
                        record = new BakedRecord { customId = metadataEntry.Key };
                        cellRecords.Add(record);
                        recordsById[metadataEntry.Key] = record;
                    }
                    // Existing records are updated in place from the ZDO. Baked position, rotation
                    // and scale are preferred, with the live transform and dedicated scale as
                    // fallbacks.
                    record.userId = zdo.m_uid.UserID;
                    record.id = zdo.m_uid.ID;
                    record.prefabHash = zdo.GetPrefab();
                    record.position = zdo.GetVec3(PositionKey, zdo.GetPosition());
                    record.rotation = zdo.GetQuaternion(RotationKey, zdo.GetRotation());
                    record.scale = zdo.GetVec3(ScaleKey, GetDedicatedZdoScale(zdo));
                }
                // A cell counts as changed only when its record count or its set of custom ids
                // differs. Field updates alone do not count.
                bool cellRecordsChanged = originalRecords.Count != cellRecords.Count ||
                    !new HashSet<string>(originalRecords.Select(record => record.customId), StringComparer.Ordinal)
                        .SetEquals(cellRecords.Select(record => record.customId));
                if (cellRecordsChanged) recovered++;
                // A cell with no records after the merge is skipped and gets no cache id.
                if (cellRecords.Count == 0)
                {
                    if (originalRecords.Count != 0)
                    {
                        records.Remove(cell);
                        cacheIds.Remove(cell);
                        DeleteCellCacheFiles(cell);
                    }
                    continue;
                }
                records[cell] = cellRecords;
                // A cell keeps its non-empty cache id when its records are unchanged. Otherwise it
                // gets a new 32-digit hex GUID.
                if (!cellRecordsChanged &&
                    cacheIds.TryGetValue(cell, out string existingId) &&
                    !string.IsNullOrEmpty(existingId)) continue;
                cacheIds[cell] = Guid.NewGuid().ToString("N");
            }
            return recovered;
        }

        /// <summary>
        /// Reconcile by stable custom identity, updating a record's stored UID
        /// when it no longer matches the baked ZDO it resolves to.
        /// </summary>
        private int RemapRecordsToCurrentZdos()
        {
            // Every record is resolved with baked ownership by its cell required. The first record
            // to claim a ZDO reserves it, and later records resolving to the same ZDO are left
            // unchanged. Returns how many records had their stored id rewritten.
            if (ZDOMan.instance == null || records.Count == 0) return 0;
            var stableIndex = GetStableZdoIndex();
            int recovered = 0;
            var reservedUids = new HashSet<ZDOID>();
            foreach (var bucket in records)
            {
                foreach (var record in bucket.Value)
                {
                    var matched = ResolveRecordZdo(record, bucket.Key, stableIndex, true);
                    if (matched == null || reservedUids.Contains(matched.m_uid)) continue;
                    reservedUids.Add(matched.m_uid);

                    // Records that already point at the matched ZDO are not counted.
                    if (record.userId == matched.m_uid.UserID && record.id == matched.m_uid.ID) continue;
                    record.userId = matched.m_uid.UserID;
                    record.id = matched.m_uid.ID;
                    recovered++;
                }
            }
            return recovered;
        }

        /// <summary>
        /// A record may be discarded only when no ZDO carries its stable ID and
        /// no nearby ZDO has its prefab at its saved position.
        /// </summary>
        private static bool CanDiscardAbsentPendingRecord(
            BakedRecord record,
            Dictionary<string, List<ZDO>> stableIndex,
            IEnumerable<ZDO> nearby)
        {
            // A record without a custom id is never discarded.
            if (record == null || string.IsNullOrEmpty(record.customId)) return false;
            if (stableIndex.TryGetValue(record.customId, out var stableMatches) &&
                stableMatches.Any(zdo => zdo != null)) return false;
            // The 0.0004 squared-distance limit means any same-prefab ZDO within 0.02 units of the
            // saved position keeps the record.
            return !nearby.Any(zdo => zdo != null &&
                zdo.GetPrefab() == record.prefabHash &&
                (zdo.GetPosition() - record.position).sqrMagnitude <= 0.0004f);
        }

        /// <summary>
        /// Returns the first unused candidate that matches the saved record.
        /// </summary>
        private static ZDO FindUniqueReturnedPendingRecord(
            IEnumerable<ZDO> candidates,
            BakedRecord record,
            HashSet<ZDOID> used)
        {
            // The first candidate that passes wins; later matches are not checked for ambiguity.
            foreach (var zdo in candidates)
            {
                if (zdo == null || used.Contains(zdo.m_uid) ||
                    !MatchesRestoredRecord(zdo, record)) continue;
                return zdo;
            }
            return null;
        }

        private static Dictionary<string, List<ZDO>> BuildStableZdoIndex()
        {
            // Every ZDO with a non-empty custom id is indexed, baked or not. An id carried by
            // several ZDOs gets a list with all of them, in enumeration order.
            var result = new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
            foreach (var zdo in EnumerateAllWorldZdos())
            {
                if (zdo == null) continue;
                string customId = zdo.GetString(CustomIdKey, "");
                if (string.IsNullOrEmpty(customId)) continue;
                if (!result.TryGetValue(customId, out var list))
                {
                    list = new List<ZDO>();
                    result[customId] = list;
                }
                list.Add(zdo);
            }
            return result;
        }

        /// <summary>
        /// Rebuilds when forced, or when the cached index belongs to another ZDOMan or world UID.
        /// Otherwise it returns the shared cached dictionary, which may also hold entries added
        /// later through RegisterRestoreStableIdentity.
        /// </summary>
        private Dictionary<string, List<ZDO>> GetStableZdoIndex(bool rebuild = false)
        {
            if (rebuild || !HasCurrentRestoreIdentityIndex())
                CacheRestoreIdentityIndex(BuildStableZdoIndex());
            return stableZdoIndexCache;
        }

        private void InvalidateStableZdoIndex()
        {
            // Clearing the owner, world UID and cache together makes the next GetStableZdoIndex
            // rebuild.
            stableZdoIndexOwner = null;
            stableZdoIndexWorldUid = 0L;
            stableZdoIndexCache = null;
        }

        /// <summary>
        /// Publishes an index that was just built from the whole world as the shared identity
        /// index, owned by the current ZDOMan and world.
        /// </summary>
        private void CacheRestoreIdentityIndex(Dictionary<string, List<ZDO>> index)
        {
            stableZdoIndexOwner = ZDOMan.instance;
            stableZdoIndexWorldUid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            stableZdoIndexCache = index;
        }

        /// <summary>
        /// True while the cached index belongs to the current ZDOMan and world.
        /// </summary>
        private bool HasCurrentRestoreIdentityIndex()
        {
            return stableZdoIndexCache != null && stableZdoIndexOwner == ZDOMan.instance &&
                stableZdoIndexWorldUid == (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L);
        }

        /// <summary>
        /// Adds an object under the id it carries now, so the shared index finds an id written
        /// after the index was built. A stale index is left alone; its next user rebuilds it.
        /// </summary>
        private void RegisterRestoreStableIdentity(ZDO zdo)
        {
            if (zdo == null || !HasCurrentRestoreIdentityIndex()) return;
            string customId = zdo.GetString(CustomIdKey, "");
            if (string.IsNullOrEmpty(customId)) return;
            if (!stableZdoIndexCache.TryGetValue(customId, out var list))
            {
                list = new List<ZDO>();
                stableZdoIndexCache[customId] = list;
            }
            // The contains check keeps a repeated registration from listing the same ZDO twice
            // under one id.
            if (!list.Contains(zdo)) list.Add(zdo);
        }

        private void PrepareSinglePlayerStableIndexDuringWorldLoad()
        {
            // Only builds the identity index; nothing in the world is changed.
            if (ZNet.instance == null || !ZNet.IsSinglePlayer ||
                ZDOMan.instance == null) return;
            // The rebuild is forced, so any index left from a previous world or ZDOMan is
            // replaced.
            GetStableZdoIndex(rebuild: true);
        }

        private static ZDO ResolveRecordZdo(
            BakedRecord record,
            Vector2Int cell,
            Dictionary<string, List<ZDO>> stableIndex,
            bool requireBaked)
        {
            // A record with no custom id, or with an id missing from the index, resolves to
            // nothing.
            if (record == null || string.IsNullOrEmpty(record.customId) ||
                stableIndex == null || !stableIndex.TryGetValue(record.customId, out var candidates))
                return null;
            // With a single candidate, only the prefab and, when required, ownership by the cell
            // are checked. The saved position is not compared.
            if (candidates.Count == 1)
            {
                ZDO single = candidates[0];
                if (single == null || single.GetPrefab() != record.prefabHash ||
                    (requireBaked && !IsZdoOwnedByCell(single, cell))) return null;
                return single;
            }
            int matches = 0;
            int exactPositionMatches = 0;
            ZDO match = null;
            ZDO exactPositionMatch = null;
            foreach (var zdo in candidates)
            {
                if (zdo == null || zdo.GetPrefab() != record.prefabHash) continue;
                if (requireBaked && !IsZdoOwnedByCell(zdo, cell)) continue;
                match = zdo;
                matches++;

                // Compare the saved position so that one of several
                // candidates can still be picked out.
                if ((zdo.GetVec3(PositionKey, zdo.GetPosition()) - record.position).sqrMagnitude <= 0.0004f)
                {
                    exactPositionMatch = zdo;
                    exactPositionMatches++;
                }
            }
            // Several qualifying candidates are accepted only when exactly one sits at the saved
            // position. For example, three same-prefab candidates with one within 0.02 units
            // return that one, while two within range return null.
            if (matches != 1)
            {
                // With several candidates, accept one exact saved-position
                // match; otherwise leave the record unresolved.
                if (matches > 1 && exactPositionMatches == 1) return exactPositionMatch;
                return null;
            }
            return match;
        }
    }
}
