/*
 * Saves and reloads each cell's combined sub-cluster meshes and colliders on disk, and builds
 * in-memory indexes that map mesh and material signatures back to prefab assets.
 * TrySaveClusterCache writes one .sub file for each active PUP_SubCluster_ child, then a manifest
 * that lists those files with the cell's record count and a fingerprint from GetCellFingerprint.
 * TryLoadClusterCache reads the manifest back in the same field order and checks it against the
 * cell's current records. It then builds the colliders of the sub-cluster nearest the player or
 * focus point at once and passes the remaining entries to FinishClusterLoadStreaming. Every cache
 * file is first written under a .tmp name and only moved into place after all of them exist. The
 * GPU source and material dictionaries are shared fields, filled either by the streaming coroutine
 * or lazily by ResolveMaterialAsset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace ValheimInstanceCombiner { public partial class InstanceCombinerMod : BaseUnityPlugin {
        /// <summary>
        /// Coroutine that fills gpuSourceCache and materialAssetCache from every MeshFilter under
        /// the ZNetScene prefabs. If a build is already running, a second caller only waits until
        /// the flag clears and then returns, without checking whether that build succeeded.
        /// </summary>
        private IEnumerator EnsureGpuSourceCacheStreaming() {
            if (gpuSourceCacheBuilding) { while (gpuSourceCacheBuilding) yield return null; yield break; }
            if (gpuSourceCache != null && materialAssetCache != null) yield break;
            // The flag is reset in the finally block, so an exception during indexing does not
            // leave later callers waiting forever.
            gpuSourceCacheBuilding = true;
            try {
                // Both fields become non-null here, before any yield. ResolveMaterialAsset can
                // therefore see a partly filled material dictionary during a build, and it falls
                // back to its own scan for names not indexed yet.
                gpuSourceCache = new Dictionary<string, (Mesh mesh, Material material)>(StringComparer.Ordinal);
                ambiguousGpuSourceKeys.Clear();
                materialAssetCache = new Dictionary<string, Material>(StringComparer.Ordinal);
                // Without a ZNetScene both caches end up empty but non-null, so later calls return
                // early at the null check above.
                GameObject[] prefabs = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs.Where(value => value != null).ToArray() : Array.Empty<GameObject>();
                float lastYield = Time.realtimeSinceStartup;
                int filtersIndexed = 0;
                foreach (GameObject prefab in prefabs) {
                    foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true)) {
                        if (filter == null || filter.sharedMesh == null) continue;
                        Mesh source = filter.sharedMesh; MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                        if (renderer == null) continue;
                        // Submeshes and materials are paired by index, and the surplus on either
                        // side is ignored. For example, a mesh with 3 submeshes and 2 materials
                        // indexes only submeshes 0 and 1.
                        int count = Mathf.Min(source.subMeshCount, renderer.sharedMaterials.Length);
                        for (int subMesh = 0; subMesh < count; subMesh++) {
                            Material material = renderer.sharedMaterials[subMesh];
                            if (material == null) continue;
                            string materialName = NormalizeMaterialName(material.name);
                            // The first material found for a normalized name is kept, and later
                            // duplicates are skipped.
                            if (!materialAssetCache.ContainsKey(materialName)) materialAssetCache[materialName] = material;
                            // The key combines mesh name, vertex count, submesh count, bounds
                            // size, submesh index and material name. This lets two meshes that
                            // share a name but differ in shape get separate entries.
                            IndexGpuSource(GetGpuSourceKey(NormalizeMeshName(source.name), source.vertexCount, source.subMeshCount, source.bounds.size, subMesh, materialName), source, material);
                        }
                        filtersIndexed++;
                    }
                    // The time budget is checked only after a whole prefab has been processed, so
                    // one prefab with many filters can run past MainThreadLoadBudgetMs. Elapsed
                    // seconds are multiplied by 1000 to compare in milliseconds.
                    if (((Time.realtimeSinceStartup - lastYield) * 1000.0) >= MainThreadLoadBudgetMs) { yield return null; lastYield = Time.realtimeSinceStartup; }
                }
            }
            finally { gpuSourceCacheBuilding = false; }
        }
        /// <summary>
        /// Finds a material by its normalized name. On first use it seeds the cache from every
        /// loaded Material, including assets not placed in any scene.
        /// </summary>
        private static Material ResolveMaterialAsset(string name) {
            if (materialAssetCache == null) {
                materialAssetCache = new Dictionary<string, Material>(StringComparer.Ordinal);
                foreach (Material material in Resources.FindObjectsOfTypeAll<Material>()) { if (material == null) continue; string materialName = NormalizeMaterialName(material.name); if (!materialAssetCache.ContainsKey(materialName)) materialAssetCache[materialName] = material; }
            }
            // The Unity null check treats a cached material that has since been destroyed as a
            // miss.
            if (materialAssetCache.TryGetValue(name, out Material cached) && cached != null) return cached;
            // A miss scans every loaded material again. Only a successful result is cached, so a
            // name that never resolves repeats this scan on every call.
            Material fallback = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(material => material != null && NormalizeMaterialName(material.name).Equals(name, StringComparison.Ordinal));
            if (fallback != null) materialAssetCache[name] = fallback;
            return fallback;
        }
        /// <summary>
        /// 64-bit FNV-1a over one text line per record. Sorting by customId makes the hash
        /// independent of record order, and float fields go through FormatFloat for a stable text form.
        /// </summary>
        private static ulong GetCellFingerprint(IEnumerable<BakedRecord> cellRecords) {
            // The hash starts at the FNV offset basis, and each character is multiplied by the FNV
            // prime below.
            ulong hash = 1469598103934665603UL;
            // OrderBy is a stable sort, so records that share a customId keep their input order,
            // and that order still affects the hash.
            foreach (BakedRecord record in cellRecords.OrderBy(value => value.customId, StringComparer.Ordinal)) {
                string line = record.customId + "|" + FormatFloat(record.position.x) + "|" + FormatFloat(record.position.y) + "|" + FormatFloat(record.position.z) + "|" + FormatFloat(record.rotation.x) + "|" + FormatFloat(record.rotation.y) + "|" + FormatFloat(record.rotation.z) + "|" + FormatFloat(record.rotation.w) + "|" + FormatFloat(record.scale.x) + "|" + FormatFloat(record.scale.y) + "|" + FormatFloat(record.scale.z) + "|" + record.prefabHash.ToString(CultureInfo.InvariantCulture);
                // A zero fracture or wear state adds no suffix, so a record with a zero state
                // hashes the same as one whose line never had that field.
                if (record.fractureState != 0L) line += "|fracture=" + record.fractureState.ToString(CultureInfo.InvariantCulture);
                if (record.wearState != 0) line += "|wear=" + record.wearState.ToString(CultureInfo.InvariantCulture);
                // Each UTF-16 code unit is XORed in as a whole 16-bit value, not byte by byte. The
                // multiplication wraps modulo 2^64.
                foreach (char ch in line) { hash ^= ch; hash *= 1099511628211UL; }
            }
            return hash;
        }
        /// <summary>
        /// Returns false without changing any final file when the cell has no cache id, when there
        /// are no active sub-cluster children, or when any step throws. Exceptions are logged in
        /// the catch.
        /// </summary>
        private bool TrySaveClusterCache(Vector2Int cell, GameObject root, List<BakedRecord> cellRecords) {
            if (!cacheIds.TryGetValue(cell, out string cacheId) || string.IsNullOrEmpty(cacheId)) return false;
            string path = GetCachePath(cell);
            string tempManifestPath = path + ".tmp";
            try {
                var children = root.GetComponentsInChildren<MeshFilter>(false)
                    .Where(value => value != null && value.sharedMesh != null && value.gameObject.name.StartsWith("PUP_SubCluster_", StringComparison.Ordinal))
                    .OrderBy(value => value.gameObject.name, StringComparer.Ordinal).ToList();
                if (children.Count == 0) return false;
                var colliders = root.GetComponentsInChildren<Collider>(false).ToArray();
                var entries = new List<SubClusterCacheEntry>();
                ulong fingerprint = GetCellFingerprint(cellRecords);
                foreach (MeshFilter child in children) {
                    // Names are expected in the form PUP_SubCluster_X_Z. Any other form throws
                    // here, and the catch returns false before any .tmp file is promoted.
                    string[] parts = child.gameObject.name.Split('_');
                    int subX = int.Parse(parts[2], CultureInfo.InvariantCulture);
                    int subZ = int.Parse(parts[3], CultureInfo.InvariantCulture);
                    // The file name depends only on the cache id and the sub-cluster coordinates,
                    // so saving the same cell again replaces the same files.
                    string fileName = $"p_{cacheId}_{subX}_{subZ}.sub";
                    string subPath = Path.Combine(Path.GetDirectoryName(path), fileName);
                    string tempSubPath = subPath + ".tmp";
                    var renderer = child.GetComponent<MeshRenderer>();
                    using (var subWriter = new BinaryWriter(File.Open(tempSubPath, FileMode.Create, FileAccess.Write, FileShare.None))) {
                        // The file holds, in order: a format tag, cacheId, subX, subZ, the mesh,
                        // the material count and names, then the collider count and the colliders.
                        subWriter.Write("PUP_SUBCLUSTER_GRAUSTEN_3"); subWriter.Write(cacheId); subWriter.Write(subX); subWriter.Write(subZ);
                        WriteMesh(subWriter, child.sharedMesh);
                        var mats = renderer != null ? renderer.sharedMaterials : Array.Empty<Material>();
                        subWriter.Write(mats.Length);
                        // A null material slot is written as the normalized form of an empty name,
                        // so slot positions still line up with submesh indexes.
                        foreach (Material material in mats) subWriter.Write(NormalizeMaterialName(material != null ? material.name : ""));
                        // A collider named PUP_Collider_X_Z belongs to the sub-cluster with those
                        // numbers and never falls through to the position test. Any other collider
                        // is placed by its root-space position in 16-unit squares clamped to 0..3.
                        // For example, local (40, y, -3) gives floor(2.5)=2 and floor(-0.19)=-1,
                        // which is clamped to 0, so it belongs to (2,0). A collider whose square
                        // has no sub-cluster child goes into no file.
                        var owned = colliders.Where(collider => {
                            if (collider.gameObject.name.StartsWith("PUP_Collider_", StringComparison.Ordinal)) {
                                string[] nameParts = collider.gameObject.name.Split('_');
                                if (nameParts.Length >= 4 && int.TryParse(nameParts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int px) && int.TryParse(nameParts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pz)) return px == subX && pz == subZ;
                            }
                            Vector3 local = root.transform.InverseTransformPoint(collider.transform.position);
                            return Mathf.Clamp(Mathf.FloorToInt(local.x / 16f), 0, 3) == subX && Mathf.Clamp(Mathf.FloorToInt(local.z / 16f), 0, 3) == subZ;
                        }).ToArray();
                        subWriter.Write(owned.Length);
                        foreach (Collider collider in owned) WriteCollider(subWriter, root.transform, collider);
                    }
                    entries.Add(new SubClusterCacheEntry { x = subX, z = subZ, name = child.gameObject.name, fileName = fileName });
                }
                using (var writer = new BinaryWriter(File.Open(tempManifestPath, FileMode.Create, FileAccess.Write, FileShare.None))) {
                    // Manifest layout: tag, cacheId, cell x, cell y, record count, fingerprint,
                    // entry count, then x, z, name and fileName for each entry.
                    // TryLoadClusterCache reads these fields in exactly this order.
                    writer.Write("PUP_CLUSTER_MANIFEST_2");
                    writer.Write(cacheId); writer.Write(cell.x); writer.Write(cell.y); writer.Write(cellRecords.Count); writer.Write(fingerprint);
                    writer.Write(entries.Count);
                    foreach (var entry in entries) {
                        writer.Write(entry.x); writer.Write(entry.z); writer.Write(entry.name); writer.Write(entry.fileName);
                    }
                }
                // Temp files are promoted only after every file has been fully written, with
                // sub-cluster files first and the manifest last. File.Replace keeps the previous
                // file as a .bak copy.
                foreach (var entry in entries) {
                    string final = Path.Combine(Path.GetDirectoryName(path), entry.fileName);
                    string tmp = final + ".tmp";
                    if (File.Exists(final)) File.Replace(tmp, final, final + ".bak"); else File.Move(tmp, final);
                }
                if (File.Exists(path)) File.Replace(tempManifestPath, path, path + ".bak"); else File.Move(tempManifestPath, path);
                return true;
            }
            catch (Exception e) { Logger.LogWarning($"[PUP-CACHE-IO] cell={cell}; stage=manifest write; error={e.GetType().Name}: {e.Message}"); return false; }
        }
        /// <summary>
        /// Returns true when it has taken charge of the cell, which includes starting recovery or
        /// returning the cell to vanilla. Returns false when no usable cache applies. For a remote
        /// multiplayer cell it only reports whether a cluster already exists.
        /// </summary>
        private bool TryLoadClusterCache(Vector2Int cell) {
            if (IsMultiplayerRemoteCell(cell)) return clusters.ContainsKey(cell);
            if (!records.TryGetValue(cell, out var vanillaRecords)) return false;
            string path = GetCachePath(cell);
            if (!File.Exists(path)) return false;
            // A missing cache id or records that fail validation lead either to single-player
            // recovery or to a vanilla rebuild from ZDO metadata. Both paths return true, so the
            // caller does not also load the cache.
            if (!cacheIds.TryGetValue(cell, out string cacheId) || string.IsNullOrEmpty(cacheId)) {
                if (ZNet.instance != null && ZNet.IsSinglePlayer) { BeginInvalidSinglePlayerCellRecovery(cell, vanillaRecords.ToList(), "cache id missing"); return true; }
                ReturnCellToVanillaFromZdoMetadata(cell, vanillaRecords.ToList(), true, out _, false, null);
                return true;
            }
            if (!ValidateCellRecords(cell, out string failure)) {
                if (ZNet.instance != null && ZNet.IsSinglePlayer) { BeginInvalidSinglePlayerCellRecovery(cell, vanillaRecords.ToList(), failure); return true; }
                ReturnCellToVanillaFromZdoMetadata(cell, vanillaRecords.ToList(), true, out _, false, null);
                return true;
            }
            try {
                var subRecords = new List<SubClusterCacheEntry>();
                ulong manifestFingerprint;
                using (var reader = new BinaryReader(File.OpenRead(path))) {
                    // Each check short-circuits in write order, and the first mismatch returns
                    // false. Returning inside the using block still closes the reader.
                    if (reader.ReadString() != "PUP_CLUSTER_MANIFEST_2" || reader.ReadString() != cacheId || reader.ReadInt32() != cell.x || reader.ReadInt32() != cell.y) return false;
                    int expectedCount = reader.ReadInt32(); ulong storedFingerprint = reader.ReadUInt64(); manifestFingerprint = storedFingerprint;
                    if (expectedCount != vanillaRecords.Count) return false;
                    ulong expectedFingerprint = GetCellFingerprint(vanillaRecords);
                    // A fingerprint that differs from the one computed now rejects the manifest
                    // only when ValidateCellRecords fails for the cell.
                    if (storedFingerprint != expectedFingerprint && !ValidateCellRecords(cell, out _)) return false;
                    int subCount = reader.ReadInt32();
                    for (int index = 0; index < subCount; index++) subRecords.Add(new SubClusterCacheEntry { x = reader.ReadInt32(), z = reader.ReadInt32(), name = reader.ReadString(), fileName = reader.ReadString() });
                }
                // Fast visuals require single player and a GPU cache with the full-format tag, the
                // same cache id and fingerprint, and at least one group. In that case the priority
                // sub-cluster skips BuildPriorityVisualAfterGpuIndex.
                bool fastVisual = ZNet.instance != null && ZNet.IsSinglePlayer && HasFullGpuVisualCache(GetGpuCachePath(cell), cacheId, manifestFingerprint);
                if (fastVisual) singlePlayerFullGpuCells.Add(cell);
                LoadSupportColliders(cell);
                GameObject root = new GameObject($"PUP_SafeCluster_{cell.x}_{cell.y}");
                root.transform.position = new Vector3(cell.x * CellSize, 0, cell.y * CellSize);
                // The mesh list and root are registered under the cell before any sub-cluster file
                // is read, so meshes created below are already tracked for this cell.
                var meshes = new List<Mesh>(); generatedMeshes[cell] = meshes; clusters[cell] = root;
                // -1024 is far outside the grid, so unless a player or focus sets a real position
                // below, no entry matches and every sub-cluster is streamed.
                int priorityX = -1024, priorityZ = -1024;
                // A focus stored for this cell wins. Without a local player, the focus closest to
                // this cell is used. Otherwise the player position is used, or the root if there
                // is no player.
                Vector3 priorityPosition = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : root.transform.position;
                if (singlePlayerFastFocus.TryGetValue(cell, out Vector3 focus)) priorityPosition = focus;
                else if (Player.m_localPlayer == null && singlePlayerFastFocus.Count > 0) priorityPosition = singlePlayerFastFocus.Values.OrderBy(value => CellDistanceSquared(cell, value)).First();
                if (Player.m_localPlayer != null || singlePlayerFastFocus.Count > 0) {
                    Vector3 local = priorityPosition - root.transform.position;
                    // Converts the position to 16-unit sub-cluster coordinates relative to the
                    // root. For example, a local offset of (20, y, 35) gives sub-cluster (1,2).
                    priorityX = Mathf.FloorToInt(local.x / 16f); priorityZ = Mathf.FloorToInt(local.z / 16f);
                }
                // Load the priority sub-cluster at once; the remaining ones stream in afterwards.
                foreach (SubClusterCacheEntry subRecord in subRecords.Where(value => value.x == priorityX && value.z == priorityZ).OrderBy(value => Mathf.Abs(value.x - priorityX) + Mathf.Abs(value.z - priorityZ)).ToList()) {
                    RawSubCluster raw;
                    using (var fileReader = new BinaryReader(File.OpenRead(Path.Combine(Path.GetDirectoryName(path), subRecord.fileName))))
                        raw = ReadRawSubCluster(fileReader, subRecord, cacheId, !fastVisual);
                    int localIndex = 0, readyColliders = 0;
                    foreach (var data in raw.colliders) {
                        // Each collider is tagged with its sub-cluster and its position in the
                        // file, which CreateCachedCollider receives through data.
                        data.subX = subRecord.x; data.subZ = subRecord.z; data.colliderIndex = localIndex++;
                        // The raw mesh is turned into a Mesh, tracked in meshes, and then dropped.
                        if (data.rawMesh != null) { data.mesh = CreateMesh(data.rawMesh); data.rawMesh = null; meshes.Add(data.mesh); }
                        if (CreateCachedCollider(root, data)) readyColliders++;
                    }
                    raw.colliders.Clear();
                    // Pushes the new collider transforms to the physics engine so queries see them
                    // before the next simulation step.
                    Physics.SyncTransforms();
                    if (!fastVisual) StartCoroutine(BuildPriorityVisualAfterGpuIndex(cell, root, meshes, subRecord, raw));
                    else MarkSinglePlayerFastColliderLoaded(cell, subRecord.x, subRecord.z, readyColliders);
                    subRecords.Remove(subRecord);
                }
                // Max keeps any later guard deadline that is already set, instead of shortening
                // it.
                supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);
                // The cell is marked as loading, and the entries not loaded above are handed to
                // the coroutine together with the manifest fingerprint.
                loadingCells.Add(cell); StartCoroutine(FinishClusterLoadStreaming(cell, path, root, meshes, subRecords, manifestFingerprint));
                return true;
            }
            catch (Exception e) { Logger.LogWarning($"[PUP-CACHE-IO] cell={cell}; stage=manifest read; error={e.GetType().Name}: {e.Message}"); DestroyCluster(cell); return false; }
        }
        /// <summary>
        /// A missing file yields an empty cache with fullVisual false. A wrong format, cache id or
        /// fingerprint throws InvalidDataException, which the caller must handle. Both format tags
        /// are accepted, but only the full one sets fullVisual.
        /// </summary>
        private static RawGpuCache ReadRawGpuCache(string path, string cacheId, ulong fingerprint) {
            var cache = new RawGpuCache();
            if (!File.Exists(path)) return cache;
            using (var reader = new BinaryReader(File.OpenRead(path))) {
                string format = reader.ReadString(); cache.fullVisual = format == "PUP_GPU_FULL_CACHE_3";
                if (!cache.fullVisual && format != "PUP_GPU_UNREADABLE_CACHE_2") throw new InvalidDataException("GPU cache format mismatch");
                if (reader.ReadString() != cacheId) throw new InvalidDataException("GPU cache ID mismatch");
                ulong cachedFingerprint = reader.ReadUInt64();
                if (cachedFingerprint != fingerprint) throw new InvalidDataException($"GPU cache fingerprint mismatch: stored={cachedFingerprint:X16}; expected={fingerprint:X16}");
                int groupCount = reader.ReadInt32();
                for (int i = 0; i < groupCount; i++) {
                    // Object initializers run in textual order, so these reads follow the field
                    // order in the file.
                    var group = new RawGpuGroup { meshName = NormalizeMeshName(reader.ReadString()), vertexCount = reader.ReadInt32(), subMeshCount = reader.ReadInt32(), boundsSize = ReadVector3(reader), subMesh = reader.ReadInt32(), materialName = NormalizeMaterialName(reader.ReadString()) };
                    int transformCount = reader.ReadInt32();
                    // Transforms are split into arrays of at most 1023. For example, 2500
                    // transforms become arrays of 1023, 1023 and 454.
                    for (int offset = 0; offset < transformCount; offset += 1023) {
                        int chunkCount = Math.Min(1023, transformCount - offset); Matrix4x4[] chunk = new Matrix4x4[chunkCount];
                        // The 16 floats fill the matrix through Unity's integer indexer, which is
                        // column-major.
                        for (int j = 0; j < chunkCount; j++) { Matrix4x4 matrix = default; for (int element = 0; element < 16; element++) matrix[element] = reader.ReadSingle(); chunk[j] = matrix; }
                        group.chunks.Add(chunk);
                    }
                    cache.groups.Add(group);
                }
            }
            return cache;
        }
        /// <summary>
        /// A cheap header check that reads only the tag, id, fingerprint and group count, and
        /// requires at least one group. Any read error returns false instead of throwing.
        /// </summary>
        private static bool HasFullGpuVisualCache(string path, string cacheId, ulong fingerprint) {
            if (!File.Exists(path)) return false;
            try { using var reader = new BinaryReader(File.OpenRead(path)); return reader.ReadString() == "PUP_GPU_FULL_CACHE_3" && reader.ReadString() == cacheId && reader.ReadUInt64() == fingerprint && reader.ReadInt32() > 0; }
            catch { return false; }
        }
    } }
