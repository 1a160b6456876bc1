/*
 * Loads a baked world cell from its on-disk cache in Unity coroutines, keeping file reads on
 * background tasks and mesh, material and renderer work on the main thread.
 * FinishClusterLoadStreaming reads the GPU instancing cache, turns its groups into draw groups and
 * publishes them for the cell. In single-player fast mode it then hands colliders to a pump;
 * otherwise it sorts sub-clusters by view and distance and starts LoadRemainingSubClusters. That
 * coroutine reads every sub-cluster file, builds them in byte-sized batches per frame, and always
 * runs its cleanup when it ends. Mid-load destruction of the root GameObject is checked after each
 * wait and stops the work.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace ValheimInstanceCombiner {
public partial class InstanceCombinerMod : BaseUnityPlugin {
  IEnumerator FinishClusterLoadStreaming(Vector2Int cell, string manifestPath, GameObject root, List<Mesh> owned,
      List<SubClusterCacheEntry> entries, ulong fingerprint) {
    string gpuPath = GetGpuCachePath(cell);
    // ToList takes a separate copy of the cell's records, so the failure and rebuild paths below
    // use a fixed snapshot; a cell with no records gets an empty list.
    List<BakedRecord> cellRecords; List<BakedRecord> recoveryRecords = records.TryGetValue(cell, out cellRecords) ? cellRecords.ToList() : new List<BakedRecord>();
    if (!cacheIds.TryGetValue(cell, out string cacheId) || string.IsNullOrEmpty(cacheId)) {
      HandleGpuCacheLoadFailure(cell, recoveryRecords, "GPU cache ID missing");
      yield break;
    }
    // A read already prepared for a single-player full-GPU cell is reused when available; a null
    // result falls through to a fresh background read of the cache file.
    Task<RawGpuCache> readTask = singlePlayerFullGpuCells.Contains(cell)
        ? TakeSinglePlayerPreparedGpuRead(cell, cacheId, fingerprint)
        : null;
    if (readTask == null) readTask = Task.Run(() => ReadRawGpuCache(gpuPath, cacheId, fingerprint));
    // Polls the task once per frame; if the root was destroyed meanwhile, the load is abandoned
    // with nothing published.
    while (!readTask.IsCompleted) {
      if (root == null) yield break;
      yield return null;
    }
    if (readTask.IsFaulted) {
      string gpuReason = readTask.Exception?.GetBaseException().Message ?? "background GPU cache read failed";
      HandleGpuCacheLoadFailure(cell, recoveryRecords, gpuReason);
      yield break;
    }
    SetGpuCacheCoverage(cell, readTask.Result.fullVisual);
    bool singlePlayerFastVisual = singlePlayerFullGpuCells.Contains(cell);
    // The fast path depends on a full visual cache, so a cache that no longer covers the full
    // visual fails the cell rather than leaving gaps.
    if (singlePlayerFastVisual && !readTask.Result.fullVisual) {
      HandleGpuCacheLoadFailure(cell, recoveryRecords, "full GPU cache changed during load");
      yield break;
    }
    List<GpuDrawGroup> loaded = new List<GpuDrawGroup>();
    Dictionary<int, Material> cellMaterials = new Dictionary<int, Material>();
    yield return StartCoroutine(EnsureGpuSourceCacheStreaming());
    if (root == null) yield break;
    float started = Time.realtimeSinceStartup;
    // Each raw group must resolve to a live mesh and source material. If any one fails, groups
    // built so far are discarded; a full-visual cache then tries a rebuild from the recorded
    // snapshot, and a successful rebuild replaces the whole list and leaves the loop.
    foreach (RawGpuGroup rawGroup in readTask.Result.groups) {
      (Mesh mesh, Material sourceMaterial) = ResolveRecordedGpuSource(rawGroup, recoveryRecords);
      if (mesh == null || sourceMaterial == null) {
        // The key and its presence and ambiguity flags are only used to make the failure reason
        // precise in logs.
        string key = GetGpuSourceKey(rawGroup.meshName, rawGroup.vertexCount, rawGroup.subMeshCount,
            rawGroup.boundsSize, rawGroup.subMesh, rawGroup.materialName);
        string reason = "GPU source unavailable: " + rawGroup.meshName + "/" + rawGroup.materialName + "; "
            + $"keyPresent={gpuSourceCache.ContainsKey(key)}; ambiguous={ambiguousGpuSourceKeys.Contains(key)}; "
            + $"vertices={rawGroup.vertexCount}; subMesh={rawGroup.subMesh}; bounds={rawGroup.boundsSize.ToString("R")}";
        DiscardUnpublishedGpuGroups(loaded);
        loaded.Clear();
        if (readTask.Result.fullVisual) {
          List<GpuDrawGroup> rebuilt = null;
          yield return RebuildCachedGpuVisual(root, recoveryRecords, result => rebuilt = result);
          if (root == null) yield break;
          if (rebuilt != null) { loaded = rebuilt; break; }
        }
        HandleGpuCacheLoadFailure(cell, recoveryRecords, reason);
        yield break;
      }

      // Source materials are cloned once per cell and per source instance, with instancing turned
      // on; groups sharing a source material also share the clone.
      int materialId = sourceMaterial.GetInstanceID();
      if (!cellMaterials.TryGetValue(materialId, out Material material)) {
        material = UnityEngine.Object.Instantiate(sourceMaterial);
        material.enableInstancing = true;
        cellMaterials[materialId] = material;
      }
      GpuDrawGroup group = new GpuDrawGroup {
        mesh = mesh,
        subMesh = rawGroup.subMesh,
        material = material,
        usesTessellation = material.IsKeywordEnabled("TESSELATION_ON"),
        tessellationEnabled = true
      };
      group.chunks.AddRange(rawGroup.chunks);
      loaded.Add(group);
      // Yields after MainThreadLoadBudgetMs of work and restarts the clock, spreading large caches
      // over frames.
      if ((Time.realtimeSinceStartup - started) * 1000f >= MainThreadLoadBudgetMs) {
        yield return null;
        started = Time.realtimeSinceStartup;
      }
    }
    // Unpublished groups are discarded if the root vanished during the last yield or the rebuild.
    if (root == null) { DiscardUnpublishedGpuGroups(loaded); yield break; }
    if (loaded.Count > 0) {
      yield return BuildCachedShadowProxies(root, recoveryRecords);
      if (root == null) { DiscardUnpublishedGpuGroups(loaded); yield break; }
      BuildCrystalVisuals(root, loaded);
      // Publishing drops cached bounds and camera visibility for the cell and marks culling dirty
      // so the new groups get fresh visibility data.
      gpuBakedGroups[cell] = loaded;
      gpuCellWorldBounds.Remove(cell);
      gpuCellCameraVisible.Remove(cell);
      gpuCullVisibilityDirty = true;
      HideClusterRenderersForGpu(cell, root);
      if (!singlePlayerFastVisual) BuildRoofDepthRenderers(cell, root, loaded);
      else BuildSinglePlayerFastPrecipitationRenderers(cell, root, loaded);
    }
    // Marked ready even with zero groups, which releases waiters such as
    // BuildPriorityVisualAfterGpuIndex.
    gpuCacheReadyCells.Add(cell);
    // The fast path registers colliders directly instead of loading sub-cluster files. With no
    // local player the cell is parked at once; otherwise parking is deferred to a timed handoff.
    if (singlePlayerFastVisual) {
      RegisterSinglePlayerFastColliderEntries(cell, manifestPath, root, owned, entries);
      loadingCells.Remove(cell);
      if (Player.m_localPlayer == null) {
        ReparkBakedCell(cell);
      } else {
        singlePlayerVisualHandoffStarted[cell] = Time.realtimeSinceStartup;
        singlePlayerVisualHandoffNeedsParking.Add(cell);
      }
      suppressedVisualCells.Remove(cell);
      startupVisualBatchCells.Remove(cell);
      warmingStartupCells.Remove(cell);
      revealedStartupCells.Add(cell);
      StartSinglePlayerFastColliderPump();
      yield break;
    }
    // Without a local player the sort centres on the root and faces world forward.
    Vector3 playerPosition = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : root.transform.position;
    Vector3 viewForward = Player.m_localPlayer != null ? GetHorizontalViewForward() : Vector3.forward;
    entries = entries.OrderBy(entry => {
      // Sub-cluster indices map to 16-unit tiles and the +8 takes the tile centre; entry x=2, z=1
      // sits at root + (40, 0, 24).
      Vector3 center = root.transform.position + new Vector3(entry.x * 16f + 8f, 0f, entry.z * 16f + 8f);
      Vector3 delta = center - playerPosition;
      delta.y = 0f;
      float distance = delta.sqrMagnitude;
      // Alignment is the cosine between the flat direction to the tile and the view; a tile at the
      // player's position counts as fully in front.
      float alignment = distance > 0.001f ? Vector3.Dot(delta / Mathf.Sqrt(distance), viewForward) : 1f;
      // Sub-clusters in front of the player load first, then those to the side, then those behind;
      // within each band the nearest come first.
      float priorityBand = alignment >= 0.35f ? 0f : alignment >= -0.35f ? 1f : 2f;
      // Example: a tile ahead at squared distance 400 scores 400, while a side tile at squared
      // distance 100 scores 1,000,100 and loads later.
      return priorityBand * 1000000f + distance;
    }).ToList();
    // Started as a separate coroutine and not awaited, so this coroutine ends here.
    StartCoroutine(LoadRemainingSubClusters(cell, manifestPath, root, owned, entries));
  }
  IEnumerator LoadRemainingSubClusters(Vector2Int cell, string manifestPath, GameObject root, List<Mesh> owned,
      List<SubClusterCacheEntry> entries) {
    // Counts loads in flight; the finally block decrements it on every exit, early ones included.
    pendingSubClusterLoads++;
    try {
    if (!cacheIds.TryGetValue(cell, out string cacheId) || string.IsNullOrEmpty(cacheId)) {
      FailPreparedSubClusterLoad(cell, new InvalidDataException("Cache ID unavailable"));
      yield break;
    }
    string cacheDirectory = Path.GetDirectoryName(manifestPath);
    // All files are read and parsed on a worker thread; a header mismatch or truncated file faults
    // the task and fails the whole cell.
    Task<List<PreparedSubCluster>> prepareTask = Task.Run(() => {
      List<PreparedSubCluster> prepared = new List<PreparedSubCluster>(entries.Count);
      foreach (SubClusterCacheEntry entry in entries) {
        string file = Path.Combine(cacheDirectory, entry.fileName);
        prepared.Add(new PreparedSubCluster {
          entry = entry,
          raw = ReadRawSubCluster(file, entry, cacheId),
          sourceBytes = new FileInfo(file).Length
        });
      }
      return prepared;
    });
    while (!prepareTask.IsCompleted) {
      if (root == null) yield break;
      yield return null;
    }
    if (prepareTask.IsFaulted) {
      FailPreparedSubClusterLoad(cell, prepareTask.Exception.GetBaseException());
      yield break;
    }
    List<PreparedSubCluster> preparedEntries = prepareTask.Result;
    long totalBytes = preparedEntries.Sum(value => value.sourceBytes);
    // One batch per started megabyte, at least 1 and at most 10 or the entry count. Example: 3.5
    // MB in 8 files gives 4 batches of 917,504 bytes each.
    int batchCount = preparedEntries.Count == 0
        ? 0
        : Mathf.Clamp((int)((totalBytes + 1024 * 1024 - 1) / (1024 * 1024)),
            1, Mathf.Min(10, preparedEntries.Count));
    long bytesPerBatch = batchCount == 0
        ? 0L
        : Math.Max(1L, (totalBytes + batchCount - 1) / batchCount);
    int completedBatches = 0;
    long currentBatchBytes = 0L;

    // Mesh allocation and upload remain on the main thread. The file reads
    // above have already completed in the background.
    for (int i = 0; i < preparedEntries.Count; i++) {
      if (root == null) yield break;
      PreparedSubCluster prepared = preparedEntries[i];
      SubClusterCacheEntry entry = prepared.entry;
      // Build errors are captured and handled after the try/catch, so the cell is failed and the
      // loop stops on the first bad sub-cluster.
      Exception preparationError = null;
      try {
        BuildRawSubClusterImmediate(cell, root, owned, entry, prepared.raw);
      } catch (Exception exception) {
        preparationError = exception;
      }
      if (preparationError != null) {
        FailPreparedSubClusterLoad(cell, preparationError);
        yield break;
      }
      currentBatchBytes += prepared.sourceBytes;
      bool lastBatch = i == preparedEntries.Count - 1;
      // A batch closes when its byte share is reached, but only while more batches remain, so the
      // last batch takes any remainder; no yield follows the final entry.
      if (lastBatch || (completedBatches + 1 < batchCount && currentBatchBytes >= bytesPerBatch)) {
        completedBatches++;
        currentBatchBytes = 0L;
        if (!lastBatch) yield return null;
      }
    }
    } finally {
      // Cleanup runs however the load ends: the cell leaves the loading set and renderers are
      // hidden again if GPU groups exist.
      pendingSubClusterLoads--;
      loadingCells.Remove(cell);
      if (root != null && gpuBakedGroups.ContainsKey(cell))
        HideClusterRenderersForGpu(cell, root);
      // Max only lengthens the support guard window, never shortens one already set further out.
      supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);
      // Suppressed cells are not parked here.
      if (!suppressedVisualCells.Contains(cell)) {
        ReparkBakedCell(cell);
        StartCoroutine(EnsureLateParking(cell));
      }
      TryRevealStartupVisualBatch();
    }
  }
  /// <summary>
  /// Destroys the cell's cluster and sets the material asset cache and GPU source cache to null.
  /// </summary>
  void FailPreparedSubClusterLoad(Vector2Int cell, Exception exception) {
    // A failed subcluster load must not leave a partially built cluster.
    Logger.LogWarning($"[PUP-CACHE-LOAD] cell={cell}; stage=subcluster; error={exception.GetType().Name}: {exception.Message}");
    DestroyCluster(cell);
    materialAssetCache = null;
    gpuSourceCache = null;
  }
  /// <summary>
  /// Synchronous build of one sub-cluster. Materials are resolved first, so a missing material
  /// throws before any mesh is created.
  /// </summary>
  void BuildRawSubClusterImmediate(Vector2Int cell, GameObject root, List<Mesh> owned, SubClusterCacheEntry entry,
      RawSubCluster raw) {
    Material[] materials = new Material[raw.materialNames.Length];
    for (int i = 0; i < materials.Length; i++) {
      materials[i] = ResolveMaterialAsset(raw.materialNames[i]);
      if (materials[i] == null) throw new InvalidDataException("Material unavailable: " + raw.materialNames[i]);
    }
    Mesh mesh = CreateMesh(raw.mesh);
    // Every mesh created goes into owned, the list the caller keeps for the cluster's meshes.
    owned.Add(mesh);
    int colliderIndex = 0;
    foreach (CachedColliderData collider in raw.colliders) {
      // Colliders are tagged with their sub-cluster coordinates and their order within it,
      // counting from 0 for each sub-cluster.
      collider.subX = entry.x;
      collider.subZ = entry.z;
      collider.colliderIndex = colliderIndex++;
      if (collider.rawMesh != null) {
        collider.mesh = CreateMesh(collider.rawMesh);
        // The raw data is dropped once uploaded, leaving only the Mesh.
        collider.rawMesh = null;
        owned.Add(collider.mesh);
      }
    }
    QueueCachedColliders(root, raw.colliders);
    GameObject go = new GameObject(entry.name);
    go.transform.SetParent(root.transform, false);
    go.AddComponent<MeshFilter>().sharedMesh = mesh;
    // A sub-cluster with no materials keeps only its MeshFilter and gets no renderer.
    if (materials.Length == 0) return;
    MeshRenderer mr = go.AddComponent<MeshRenderer>();
    mr.sharedMaterials = materials;
    RegisterPrecipitationRenderer(cell, mr);
    // When the GPU path draws this cell, or the cell is suppressed, the renderer starts disabled
    // and is recorded in gpuClusterHidden so it can be found later.
    if (HasCompleteGpuVisual(cell) || suppressedVisualCells.Contains(cell)) {
      if (!gpuClusterHidden.TryGetValue(cell, out List<MeshRenderer> visualRenderers))
        gpuClusterHidden[cell] = visualRenderers = new List<MeshRenderer>();
      visualRenderers.Add(mr);
      mr.enabled = false;
    }
    if (highlightEnabled) AddMaterialHighlights(go);
  }
  /// <summary>
  /// Reparks the cell at once, after 1 s and after 5 s of real time. It stops early if the cell's
  /// records or cluster are gone, or if it has become a multiplayer remote cell.
  /// </summary>
  IEnumerator EnsureLateParking(Vector2Int cell) {
    if (IsMultiplayerRemoteCell(cell)) yield break;
    ReparkBakedCell(cell);
    yield return new WaitForSecondsRealtime(1f);
    if (!records.ContainsKey(cell) || !clusters.ContainsKey(cell)) yield break;
    if (IsMultiplayerRemoteCell(cell)) yield break;
    ReparkBakedCell(cell);
    yield return new WaitForSecondsRealtime(4f);
    if (!records.ContainsKey(cell) || !clusters.ContainsKey(cell)) yield break;
    if (IsMultiplayerRemoteCell(cell)) yield break;
    ReparkBakedCell(cell);
  }
  static RawSubCluster ReadRawSubCluster(string path, SubClusterCacheEntry entry, string expectedCacheId,
      bool includeVisualMesh = true) {
    using (BinaryReader reader = new BinaryReader(File.OpenRead(path))) return ReadRawSubCluster(reader, entry, expectedCacheId, includeVisualMesh);
  }
  /// <summary>
  /// The header must carry the expected magic string, cache ID and the entry's x and z, or the read
  /// fails. With includeVisualMesh false the visual mesh bytes are skipped, not parsed.
  /// </summary>
  static RawSubCluster ReadRawSubCluster(BinaryReader reader, SubClusterCacheEntry entry, string expectedCacheId,
      bool includeVisualMesh = true) {
    string magic = reader.ReadString();
    bool embedded = magic == "PUP_SUBCLUSTER_GRAUSTEN_3";
    if (!embedded || reader.ReadString() != expectedCacheId || reader.ReadInt32() != entry.x || reader.ReadInt32() != entry.z)
      throw new InvalidDataException("Subcluster header mismatch");
    RawSubCluster raw = new RawSubCluster();
    if (includeVisualMesh) raw.mesh = ReadRawMesh(reader); else SkipRawMesh(reader);
    int matCount = reader.ReadInt32(); raw.materialNames = new string[matCount];
    for (int i = 0; i < matCount; i++) raw.materialNames[i] = NormalizeMaterialName(reader.ReadString());
    int colliderCount = reader.ReadInt32();
    // Past the header check embedded is true, so embedded collider meshes are read.
    for (int i = 0; i < colliderCount; i++) raw.colliders.Add(ReadColliderDataRaw(reader, embedded));
    return raw;
  }
  static void SkipRawMesh(BinaryReader reader) {
    // Element sizes are in bytes: 12 per Vector3, 16 per Vector4, 8 per Vector2 and 4 per triangle
    // index.
    SkipRawArray(reader, 12, "vertices");
    SkipRawArray(reader, 12, "normals");
    SkipRawArray(reader, 16, "tangents");
    SkipRawArray(reader, 8, "uv");
    int submeshes = reader.ReadInt32();
    // Bounds the submesh count so corrupt data cannot drive a huge skip loop.
    if (submeshes < 0 || submeshes > 65536) throw new InvalidDataException("Invalid submesh count");
    for (int i = 0; i < submeshes; i++) SkipRawArray(reader, 4, "triangles");
  }
  static void SkipRawArray(BinaryReader reader, int elementBytes, string name) {
    int count = reader.ReadInt32();
    if (count < 0) throw new InvalidDataException("Invalid " + name + " count");
    // The product is taken in long so large counts cannot overflow; 1,000,000,000 elements of 16
    // bytes is 16,000,000,000.
    long bytes = (long)count * elementBytes;
    long end = reader.BaseStream.Position + bytes;
    // The skip must end inside the stream, so truncated data throws instead of seeking past the
    // end.
    if (end < reader.BaseStream.Position || end > reader.BaseStream.Length)
      throw new EndOfStreamException("Truncated " + name + " data");
    reader.BaseStream.Seek(bytes, SeekOrigin.Current);
  }
  static CachedColliderData ReadColliderDataRaw(BinaryReader reader, bool embeddedColliderMeshes) {
    CachedColliderData data = new CachedColliderData {
      type = reader.ReadByte(), layer = reader.ReadInt32(), position = ReadVector3(reader),
      rotation = ReadQuaternion(reader), scale = ReadVector3(reader), trigger = reader.ReadBoolean()
    };
    // The type byte decides which extra fields follow the shared ones; types other than 1 to 4
    // read only the shared fields.
    if (data.type == 1) { data.center = ReadVector3(reader); data.size = ReadVector3(reader); }
    else if (data.type == 2) { data.center = ReadVector3(reader); data.radius = reader.ReadSingle(); }
    else if (data.type == 3) { data.center = ReadVector3(reader); data.radius = reader.ReadSingle(); data.height = reader.ReadSingle(); data.direction = reader.ReadInt32(); }
    else if (data.type == 4) {
      data.convex = reader.ReadBoolean(); data.meshName = NormalizeMeshName(reader.ReadString());
      // Type 4 carries a flag saying whether mesh data follows, and that mesh is read only when
      // embedding is enabled.
      if (embeddedColliderMeshes && reader.ReadBoolean()) data.rawMesh = ReadRawMesh(reader);
    }
    return data;
  }
  // Mesh uploads spend a small fixed slice of each frame so the game keeps
  // updating while larger meshes are built.
  bool MeshStreamingBudgetExpired() {
    // The clock restarts on the first call of each frame, so the budget measures work since that
    // call, not since the frame began.
    if (meshStreamingBudgetFrame != Time.frameCount) {
      meshStreamingBudgetFrame = Time.frameCount;
      meshStreamingBudgetStarted = Time.realtimeSinceStartup;
    }
    return (Time.realtimeSinceStartup - meshStreamingBudgetStarted) * 1000f >= MainThreadLoadBudgetMs;
  }
  IEnumerator CreateMeshStreaming(RawMeshData raw, Action<Mesh> completed) {
    // Allow a fresh mesh upload to start in the remaining part of the current
    // frame. If startup already exhausted the budget, step once and continue.
    if (MeshStreamingBudgetExpired()) { yield return null; MeshStreamingBudgetExpired(); }
    MeshStreamingBudgetExpired();
    // A 32-bit index format lets one mesh hold more than 65,535 vertices.
    Mesh mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
    mesh.vertices = raw.vertices;
    if (MeshStreamingBudgetExpired()) { yield return null; MeshStreamingBudgetExpired(); }
    // Normals, tangents and UVs are assigned only when their counts match the vertices; any other
    // length is left out.
    if (raw.normals.Length == raw.vertices.Length) mesh.normals = raw.normals;
    if (MeshStreamingBudgetExpired()) { yield return null; MeshStreamingBudgetExpired(); }
    if (raw.tangents.Length == raw.vertices.Length) mesh.tangents = raw.tangents;
    if (raw.uv.Length == raw.vertices.Length) mesh.uv = raw.uv;
    if (MeshStreamingBudgetExpired()) { yield return null; MeshStreamingBudgetExpired(); }
    mesh.subMeshCount = raw.triangles.Length;
    for (int i = 0; i < raw.triangles.Length; i++) {
      // Bounds are not computed per submesh; RecalculateBounds below does it once for the whole
      // mesh.
      mesh.SetTriangles(raw.triangles[i], i, false);
      if (MeshStreamingBudgetExpired()) { yield return null; MeshStreamingBudgetExpired(); }
    }
    mesh.RecalculateBounds();
    completed(mesh);
  }
  /// <summary>
  /// Coroutine form of BuildRawSubClusterImmediate. A missing material clears both caches and
  /// destroys the cluster without throwing, and mesh uploads are spread over frames.
  /// </summary>
  IEnumerator BuildRawSubCluster(Vector2Int cell, GameObject root, List<Mesh> owned, SubClusterCacheEntry entry,
      RawSubCluster raw) {
    Material[] materials = new Material[raw.materialNames.Length];
    for (int i = 0; i < materials.Length; i++) {
      materials[i] = ResolveMaterialAsset(raw.materialNames[i]);
      if (materials[i] == null) { materialAssetCache = null; gpuSourceCache = null; DestroyCluster(cell); yield break; }
    }
    Mesh mesh = null;
    yield return StartCoroutine(CreateMeshStreaming(raw.mesh, value => mesh = value));
    // If the root died while the mesh streamed, the new mesh is destroyed instead of added to a
    // list nobody owns.
    if (root == null) {
      if (mesh != null) UnityEngine.Object.Destroy(mesh);
      yield break;
    }
    owned.Add(mesh);
    int colliderIndex = 0;
    foreach (CachedColliderData collider in raw.colliders) {
      collider.subX = entry.x;
      collider.subZ = entry.z;
      collider.colliderIndex = colliderIndex++;
      if (collider.rawMesh != null) {
        Mesh colliderMesh = null;
        // Iterating the nested enumerator by hand passes its yields through this coroutine instead
        // of starting a separate one.
        IEnumerator meshWork = CreateMeshStreaming(collider.rawMesh, value => colliderMesh = value);
        while (meshWork.MoveNext()) yield return meshWork.Current;
        // The root may have gone while the collider mesh streamed; the owned list is dead then,
        // so the new mesh is destroyed here.
        if (root == null) {
          if (colliderMesh != null) UnityEngine.Object.Destroy(colliderMesh);
          yield break;
        }
        collider.mesh = colliderMesh;
        owned.Add(colliderMesh);
      }
    }
    QueueCachedColliders(root, raw.colliders);
    GameObject go = new GameObject(entry.name);
    go.transform.SetParent(root.transform, false);
    go.AddComponent<MeshFilter>().sharedMesh = mesh;
    if (materials.Length == 0) yield break;
    MeshRenderer mr = go.AddComponent<MeshRenderer>();
    mr.sharedMaterials = materials;
    RegisterPrecipitationRenderer(cell, mr);
    if (HasCompleteGpuVisual(cell) || suppressedVisualCells.Contains(cell)) {
      if (!gpuClusterHidden.TryGetValue(cell, out List<MeshRenderer> visualRenderers))
        gpuClusterHidden[cell] = visualRenderers = new List<MeshRenderer>();
      visualRenderers.Add(mr);
      mr.enabled = false;
    }
    if (highlightEnabled) AddMaterialHighlights(go);
  }
  /// <summary>
  /// Builds a sub-cluster's visual only after the GPU source cache exists and the cell's GPU cache
  /// read has finished, so the hiding check at build time sees the cell's GPU state.
  /// </summary>
  IEnumerator BuildPriorityVisualAfterGpuIndex(Vector2Int cell, GameObject root, List<Mesh> owned,
      SubClusterCacheEntry entry, RawSubCluster raw) {
    yield return StartCoroutine(EnsureGpuSourceCacheStreaming());
    while (root != null && !gpuCacheReadyCells.Contains(cell)) yield return null;
    if (root == null) yield break;
    yield return StartCoroutine(BuildRawSubCluster(cell, root, owned, entry, raw));
  }
  /// <summary>
  /// Opens the sub-cluster file next to the manifest and hands the reader to LoadSubClusterReader,
  /// closing the file afterwards.
  /// </summary>
  void LoadSubClusterFile(string manifestPath, GameObject root, List<Mesh> owned, SubClusterCacheEntry entry,
      bool priority) {
    using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(Path.GetDirectoryName(manifestPath), entry.fileName)))) {
      LoadSubClusterReader(reader, root, owned, entry, priority);
    }
  }
  /// <summary>
  /// Same as LoadSubClusterFile but over bytes already in memory, through a non-writable
  /// MemoryStream.
  /// </summary>
  void LoadSubClusterBytes(byte[] bytes, GameObject root, List<Mesh> owned, SubClusterCacheEntry entry, bool priority) {
    using (MemoryStream memory = new MemoryStream(bytes, false))
    using (BinaryReader reader = new BinaryReader(memory)) LoadSubClusterReader(reader, root, owned, entry, priority);
  }
}
}
