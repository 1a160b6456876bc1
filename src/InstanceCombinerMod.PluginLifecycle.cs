/*
 * Runs the plugin's lifecycle and per-frame work, plus helpers for GPU source lookup, velocity on
 * held bodies and the last step of a restore. Awake opens the shared config file, binds hotkeys,
 * hooks camera callbacks, applies the Harmony patches and adds the stream block component, and
 * OnDestroy undoes that setup. Update runs maintenance every frame, runs throttled checks, and
 * turns hotkeys into local coroutines or, for multiplayer guests, into numbered admin commands.
 * The restore coroutine matches baked records to live ZDOs, appends the unmatched ones to an
 * unresolved file and only then commits. Metadata keys carry a solo or multiplayer suffix worked
 * out on each access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Finds the mesh and material behind a recorded GPU group. The direct lookup by mesh name,
        /// vertex count, submesh count, bounds, submesh and material is used when its key is not
        /// marked ambiguous and both parts resolve. Otherwise each record in the cell is rebuilt
        /// into world matrices for its visual filters, and a filter counts only if its key matches
        /// and its matrix approximately equals the first stored instance matrix. If two different
        /// meshes qualify, the result is (null, null).
        /// </summary>
        private static (Mesh Mesh, Material Material) ResolveRecordedGpuSource(RawGpuGroup raw, List<BakedRecord> cellRecords)
        {
            (Mesh Mesh, Material Material) primary = ResolveGpuSource(
                raw.meshName,
                raw.vertexCount,
                raw.subMeshCount,
                raw.boundsSize,
                raw.subMesh,
                raw.materialName);
            string primaryKey = GetGpuSourceKey(
                raw.meshName,
                raw.vertexCount,
                raw.subMeshCount,
                raw.boundsSize,
                raw.subMesh,
                raw.materialName);
            if (!ambiguousGpuSourceKeys.Contains(primaryKey) &&
                primary.Mesh != null &&
                primary.Material != null)
            {
                return primary;
            }

            // Reconstruct the source transform for the stored chunk, and require it to
            // resolve to one unique renderer.
            Matrix4x4[] firstChunk = raw.chunks.FirstOrDefault(chunk => chunk != null && chunk.Length > 0);
            // The fallback needs at least one stored instance matrix and a loaded scene to compare
            // against; without them it returns nothing.
            if (firstChunk == null || ZNetScene.instance == null) return (null, null);
            (Mesh Mesh, Material Material) found = (null, null);
            foreach (var record in cellRecords)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(record.prefabHash);
                Component root = PrefabVisualRoot(prefab);
                if (root == null) continue;
                var baseMatrix = Matrix4x4.TRS(record.position, record.rotation, record.scale);
                foreach (var filter in GetRemoteGpuVisualMeshFiltersSnapshot(
                    root,
                    record.wearState,
                    record.fractureState))
                {
                    Mesh mesh = filter != null ? filter.sharedMesh : null;
                    MeshRenderer renderer = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                    // The submesh index has to fit both the mesh's submeshes and the renderer's
                    // material array, because the material is picked by that same index.
                    if (mesh == null || renderer == null || raw.subMesh < 0 ||
                        raw.subMesh >= mesh.subMeshCount ||
                        raw.subMesh >= renderer.sharedMaterials.Length) continue;
                    Material recorded = renderer.sharedMaterials[raw.subMesh];
                    if (recorded == null) continue;
                    // The key is built from the live mesh with the same name normalization used
                    // for the stored fields, so it compares like for like with primaryKey.
                    string key = GetGpuSourceKey(
                        NormalizeMeshName(mesh.name), mesh.vertexCount, mesh.subMeshCount,
                        mesh.bounds.size, raw.subMesh, NormalizeMaterialName(recorded.name));
                    if (key != primaryKey) continue;
                    Matrix4x4 localMatrix = RecordRelativeMatrix(
                        filter.transform,
                        prefab,
                        record.position);
                    // baseMatrix * localMatrix is this filter's world transform for the record,
                    // and it must approximately match the first stored instance matrix.
                    if (!Approximately(baseMatrix * localMatrix, firstChunk[0])) continue;
                    // A later match on the same mesh overwrites the material; a match on a
                    // different mesh makes the result ambiguous, so both parts come back null.
                    if (found.Mesh != null && found.Mesh != mesh)
                        return (null, null);
                    found = (mesh, recorded);
                }
            }
            return found;
        }

        /// <summary>
        /// A kinematic body does not get the velocity directly. The value goes to the nearest
        /// ZoneBodyGuard on it or a parent (inactive ones included), with false marking it as
        /// linear. With no guard, the value is dropped.
        /// </summary>
        private static void SetHeldLinearVelocity(Rigidbody body, Vector3 value)
        {
            if (body != null && body.isKinematic)
            {
                var guard = body.GetComponentInParent<ZoneBodyGuard>(true);
                if (guard != null) guard.DeferVelocity(body, value, false);
                return;
            }
            body.linearVelocity = value;
        }

        /// <summary>
        /// Same routing as the linear setter, but the guard call passes true to mark the value as
        /// angular.
        /// </summary>
        private static void SetHeldAngularVelocity(Rigidbody body, Vector3 value)
        {
            if (body != null && body.isKinematic)
            {
                var guard = body.GetComponentInParent<ZoneBodyGuard>(true);
                if (guard != null) guard.DeferVelocity(body, value, true);
                return;
            }
            body.angularVelocity = value;
        }

        /// <summary>
        /// The settings live in PUP_FPS.cfg in the loader's config folder, named like the PUP_FPS
        /// cache folder rather than after the plugin id. The file is written when it is opened,
        /// and again as each new key is bound.
        /// </summary>
        private static ConfigFile OpenPupConfiguration()
        {
            return new ConfigFile(Path.Combine(Paths.ConfigPath, "PUP_FPS.cfg"), true);
        }

        /// <summary>
        /// The default keys here must stay the same as the fallback keys that Update passes to
        /// HotkeyDown, so the behaviour matches whether or not a binding exists.
        /// </summary>
        private void ConfigureHotkeys(ConfigFile config)
        {
            bakeKey = config.Bind(
                "Keyboard",
                "Bake",
                KeyCode.LeftBracket,
                "Bake the current cell. Use a single Unity KeyCode name, for example F6, F7, Alpha8 or B. None disables this action. Restart the game after editing the file.");
            unbakeKey = config.Bind(
                "Keyboard",
                "Unbake",
                KeyCode.RightBracket,
                "Restore the nearest baked cell. Use a single Unity KeyCode name, for example F6, F7, Alpha8 or B. None disables this action. Restart the game after editing the file.");
            highlightKey = config.Bind(
                "Keyboard",
                "Highlight",
                KeyCode.Backslash,
                "Toggle baked-cell highlighting. Use a single Unity KeyCode name, for example F6, F7, Alpha8 or B. None disables this action. Restart the game after editing the file.");
            restoreAllKey = config.Bind(
                "Keyboard",
                "RestoreAll",
                KeyCode.F8,
                "Restore all parked PUP FPS objects. Use a single Unity KeyCode name, for example F6, F7, Alpha8 or B. None disables this action. Restart the game after editing the file.");
        }

        /// <summary>
        /// The fallback is used only when the entry is null. KeyCode.None turns the action off.
        /// Input is read through BepInEx's UnityInput abstraction.
        /// </summary>
        private static bool HotkeyDown(ConfigEntry<KeyCode> binding, KeyCode fallback)
        {
            KeyCode key = binding != null ? binding.Value : fallback;
            return key != KeyCode.None && BepInEx.UnityInput.Current.GetKeyDown(key);
        }

        /// <summary>
        /// Snaps a position into 0.02-unit cells using floor, so negative values round down. For
        /// example, x = 0.05 gives 2.5, which becomes bucket 2, and x = -0.01 gives -0.5, which
        /// becomes bucket -1.
        /// </summary>
        private static Vector3Int RestorePositionBucket(Vector3 position)
        {
            const float bucketSize = 0.02f;
            return new Vector3Int(
                Mathf.FloorToInt(position.x / bucketSize),
                Mathf.FloorToInt(position.y / bucketSize),
                Mathf.FloorToInt(position.z / bucketSize));
        }

        /// <summary>
        /// Server-only coroutine that checks a cell's baked records against the live world before
        /// committing the restore. The callback gets false at once, so any early exit leaves false
        /// as its last value; true comes only after the unresolved file is written and the state is
        /// committed. First it indexes a world snapshot by custom id and by prefab plus position
        /// bucket. Then it matches each record, and any conflict or non-discardable missing record
        /// stops the whole run.
        /// </summary>
        private IEnumerator FinalizeRestoreWithAbsentRecords(
            Vector2Int cell,
            List<BakedRecord> source,
            Action<bool> completed)
        {
            completed(false);
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || source == null) yield break;
            if (source.Count == 0) yield break;
            var owner = ZDOMan.instance;
            ZDO[] snapshot = SnapshotRestoreWorld();
            if (snapshot.Length == 0) yield break;
            // A null custom id becomes "", which also matches ZDOs with no id stored, since
            // GetString defaults to "".
            var wanted = new HashSet<string>(source.Select(row => row.customId ?? ""));
            var prefabs = new HashSet<int>(source.Select(row => row.prefabHash));
            var stable = new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
            var positions = new Dictionary<(int Prefab, Vector3Int Bucket), List<ZDO>>();
            float slice = Time.realtimeSinceStartup;
            int count = 0;
            for (int index = 0; index < snapshot.Length; index++)
            {
                ZDO zdo = snapshot[index];
                // Snapshot entries that are no longer the instance registered under their uid are
                // skipped.
                if (zdo != null && owner.GetZDO(zdo.m_uid) == zdo)
                {
                    string customId = zdo.GetString(CustomIdKey, "");
                    if (wanted.Contains(customId))
                    {
                        if (!stable.TryGetValue(customId, out var row)) stable[customId] = row = new List<ZDO>();
                        row.Add(zdo);
                    }
                    int prefab = zdo.GetPrefab();
                    if (prefabs.Contains(prefab))
                    {
                        var key = (prefab, RestorePositionBucket(zdo.GetPosition()));
                        if (!positions.TryGetValue(key, out var row)) positions[key] = row = new List<ZDO>();
                        row.Add(zdo);
                    }
                }
                count++;
                // Indexing yields after 256 entries or 2 ms of real time. After resuming, a
                // replaced ZDOMan instance ends the coroutine, so it never works on another
                // world's objects.
                if (count >= 256 || (Time.realtimeSinceStartup - slice) * 1000f >= 2f)
                {
                    yield return null;
                    if (owner != ZDOMan.instance) yield break;
                    count = 0;
                    slice = Time.realtimeSinceStartup;
                }
            }

            var absent = new List<BakedRecord>();
            var restored = new List<BakedRecord>();
            var used = new HashSet<ZDOID>();
            foreach (var record in source)
            {
                var positionMatches = new List<ZDO>();
                var bucket = RestorePositionBucket(record.position);
                // Searches the 27 buckets around the record's bucket, so small drift across a
                // bucket edge still matches. For example, a record at x = 0.039 is in bucket 1 and
                // a ZDO at x = 0.041 is in bucket 2.
                for (int xOffset = -1; xOffset <= 1; xOffset++)
                    for (int yOffset = -1; yOffset <= 1; yOffset++)
                        for (int zOffset = -1; zOffset <= 1; zOffset++)
                            if (positions.TryGetValue(
                                (record.prefabHash, bucket + new Vector3Int(xOffset, yOffset, zOffset)),
                                out var candidates)) positionMatches.AddRange(candidates);
                // Matching tries the stable id first. If that result is neither a returned
                // identity nor a restored match, a unique unused candidate from the position
                // buckets is tried instead.
                ZDO matched = ResolveRecordZdo(record, cell, stable, false);
                if (!IsReturnedRecordIdentity(matched, record) &&
                    !MatchesRestoredRecord(matched, record))
                    matched = FindUniqueReturnedPendingRecord(positionMatches, record, used);
                if (matched != null)
                {
                    // A match must still be live, not flagged as baked, and not already claimed by
                    // an earlier record. Failing any of these stops the run before anything is
                    // written.
                    if (owner.GetZDO(matched.m_uid) != matched ||
                        matched.GetBool(BakedKey, false) || !used.Add(matched.m_uid)) yield break;
                    restored.Add(record);
                }
                else
                {
                    // A record with no match can be dropped only when
                    // CanDiscardAbsentPendingRecord allows it; otherwise the restore is left
                    // unfinished.
                    if (!CanDiscardAbsentPendingRecord(record, stable, positionMatches)) yield break;
                    absent.Add(record);
                }
                count++;
                // The matching pass does more work per item, so it yields after 64 records instead
                // of 256, with the same 2 ms limit.
                if (count >= 64 || (Time.realtimeSinceStartup - slice) * 1000f >= 2f)
                {
                    yield return null;
                    if (owner != ZDOMan.instance) yield break;
                    count = 0;
                    slice = Time.realtimeSinceStartup;
                }
            }
            // Last check that the world is unchanged before any file or state is touched.
            if (owner != ZDOMan.instance) yield break;
            try
            {
                // Lines are joined with pipes and formatted with the invariant culture. A new file
                // starts with StateHeader, and lines already present are not added again, so
                // repeating a run does not grow the file.
                string path = GetStatePath() + ".unresolved.txt";
                List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string> { StateHeader };
                // The cause comes from cacheIds for this cell and is left empty when there is
                // none.
                cacheIds.TryGetValue(cell, out string cause);
                foreach (var record in absent)
                {
                    string line = string.Join("|", new[]
                    {
                        cell.x.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        cell.y.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        record.userId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        record.id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        record.prefabHash.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        record.customId ?? "", cause ?? "", FormatFloat(record.position.x), FormatFloat(record.position.y),
                        FormatFloat(record.position.z), FormatFloat(record.rotation.x), FormatFloat(record.rotation.y),
                        FormatFloat(record.rotation.z), FormatFloat(record.rotation.w), FormatFloat(record.scale.x), FormatFloat(record.scale.y), FormatFloat(record.scale.z) });
                    if (!lines.Contains(line)) lines.Add(line);
                }
                // The new content goes to a .tmp file, is read back and compared, and then
                // replaces or becomes the real file. A readback mismatch or any exception ends the
                // coroutine before the in-memory state changes.
                string tempPath = path + ".tmp";
                File.WriteAllLines(tempPath, lines);
                // Require an exact readback before replacing the existing file.
                if (!File.ReadAllLines(tempPath).SequenceEqual(lines)) yield break;
                if (File.Exists(path)) File.Replace(tempPath, path, null);
                else File.Move(tempPath, path);
            }
            catch (Exception) { yield break; }
            // The cell keeps only the matched records, and the ZDO ids they claimed are stored as
            // its pending restored instances.
            records[cell] = restored;
            pendingRestoredInstances[cell] = used;
            // Absent records are also removed from the cell's restore support, from both its
            // pending list and its identity map.
            if (restoreSupportCells.TryGetValue(cell, out var support))
            {
                support.pending.RemoveAll(row => absent.Contains(row));
                foreach (var row in absent) support.identities.Remove(row.customId ?? "");
            }
            CommitAuthoritativeRestore(cell, true);
            // The cluster is destroyed only when nothing else is still covering the cell visually.
            if (!HasRestoreVisualCover(cell)) DestroyCluster(cell);
            completed(true);
        }

        /// <summary>
        /// Recomputed on every access, so the keys below follow the current connection state.
        /// </summary>
        private static string MetadataScope => GetWorldMetadataScope();

        /// <summary>
        /// A dedicated server uses "multiplayer". Single player and a hosting server use "solo". A
        /// client uses "multiplayer" only when the remote server is flagged as dedicated. For
        /// example, on such a client BakedKey becomes PUP_SAFE_Baked_multiplayer.
        /// </summary>
        private static string GetWorldMetadataScope()
        {
            if (IsDedicatedServerRuntime()) return "multiplayer";
            if (ZNet.IsSinglePlayer || (ZNet.instance != null && ZNet.instance.IsServer()))
                return "solo";
            return Instance != null && Instance.multiplayerRemoteServerDedicated ? "multiplayer" : "solo";
        }

        private static string BakedKey => $"PUP_SAFE_Baked_{MetadataScope}";
        private static string PositionKey => $"PUP_SAFE_Position_{MetadataScope}";
        private static string RotationKey => $"PUP_SAFE_Rotation_{MetadataScope}";
        private static string ScaleKey => $"PUP_SAFE_Scale_{MetadataScope}";
        private static string CellXKey => $"PUP_SAFE_CellX_{MetadataScope}";
        private static string CellZKey => $"PUP_SAFE_CellZ_{MetadataScope}";
        private static string CustomIdKey => $"PUP_GRAUSTEN_ID_{MetadataScope}";

        /// <summary>
        /// Instance is set first so later setup code can reach the plugin. One ConfigFile is shared
        /// by the hotkeys, the bake filters, the expanded static settings and the stream block.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            ConfigFile pupConfig = OpenPupConfiguration();
            ConfigureHotkeys(pupConfig);
            ConfigureBakeFilters(pupConfig);
            ConfigureExpandedStatic(pupConfig);
            Camera.onPreCull += OnCameraPreCull;
            Camera.onPostRender += OnCameraPostRender;
            harmony.PatchAll();
            InitializeMultiplayerSync();
            gameObject.AddComponent<ServerZoneStreamBlock>()
                .Setup(pupConfig, Logger);
        }

        /// <summary>
        /// Reverses Awake. The camera callbacks are unhooked and the patches removed, GPU and
        /// precipitation resources are released, and hidden renderers and LOD groups are turned
        /// back on. Coordinates are restored for the vanilla save before the collider queues and
        /// counters are cleared.
        /// </summary>
        private void OnDestroy()
        {
            ReleasePlayerBoundaryCollision();
            ReleaseCartCollisionHolds();
            ReleaseZoneBodyGuards();
            Camera.onPreCull -= OnCameraPreCull;
            Camera.onPostRender -= OnCameraPostRender;
            DisposeCrystalGroupedRendering();
            if (singlePlayerPrecipitationCubeMesh != null)
                Destroy(singlePlayerPrecipitationCubeMesh);
            singlePlayerPrecipitationCubeMesh = null;
            RestoreCoordinatesForVanillaSave("plugin unload");
            pendingColliders.Clear();
            queuedColliderCount = 0;
            loadedQueuedColliders = 0;
            activeColliderLoads = 0;
            foreach (var cell in plantSupports.Keys.ToList()) ReleasePlantSupportCell(cell);
            Instance = null;
            harmony.UnpatchSelf();
            // The keys are copied first, so the loop is unaffected if DestroyCluster changes the
            // dictionary.
            foreach (var cell in clusters.Keys.ToList()) DestroyCluster(cell);
            foreach (Material material in retiredGpuMaterials)
                if (material != null) Destroy(material);
            retiredGpuMaterials.Clear();
            foreach (Material copy in materialCopies.Values)
                if (copy != null) Destroy(copy);
            foreach (Material material in highlightMaterials.Values)
                if (material != null) Destroy(material);
            foreach (List<MeshRenderer> renderers in hiddenRenderers.Values)
                foreach (MeshRenderer renderer in renderers)
                    if (renderer != null) renderer.enabled = true;
            hiddenRenderers.Clear();
            foreach (List<LODGroup> groups in hiddenLodGroups.Values)
                foreach (LODGroup group in groups)
                    if (group != null) group.enabled = true;
            hiddenLodGroups.Clear();
            DisableGpuRenderTest();
        }

        /// <summary>
        /// Marks the quit and runs the same coordinate restore as plugin unload, so it happens
        /// whichever path runs.
        /// </summary>
        private void OnApplicationQuit()
        {
            applicationQuitting = true;
            RestoreCoordinatesForVanillaSave("application quit");
        }

        /// <summary>
        /// Crystal rendering is shown for each camera before culling and hidden again after it
        /// renders. Only the main camera commits visual handoffs. Only the camera named
        /// SkyAlphaCamera gets its saved renderer state restored and the precipitation masks drawn.
        /// </summary>
        private void OnCameraPreCull(Camera camera)
        {
            MaintainCrystalSceneTracking();
            SetCrystalCameraVisibility(camera, true);
            if (camera != null && camera == Camera.main)
                CommitRemoteVisualHandoffsBeforeMainCameraCull();
            if (camera == null || camera.name != "SkyAlphaCamera") return;
            RestoreSkyAlphaRendererState();
            DrawSinglePlayerPrecipitationMasks(camera);
        }

        /// <summary>
        /// After the sky alpha pass, the saved renderer state is restored again, which also covers
        /// changes made during that pass.
        /// </summary>
        private void OnCameraPostRender(Camera camera)
        {
            SetCrystalCameraVisibility(camera, false);
            if (camera == null || camera.name != "SkyAlphaCamera") return;
            RestoreSkyAlphaRendererState();
        }

        /// <summary>
        /// Puts back each renderer's saved enabled flag, layer and shadow mode, skipping renderers
        /// that were destroyed, then clears all three maps so each state is restored once.
        /// </summary>
        private void RestoreSkyAlphaRendererState()
        {
            foreach (var item in skyAlphaPreviousEnabled)
                if (item.Key != null)
                {
                    item.Key.enabled = item.Value;
                    if (skyAlphaPreviousLayer.TryGetValue(item.Key, out int layer))
                        item.Key.gameObject.layer = layer;
                    if (skyAlphaPreviousShadowMode.TryGetValue(item.Key, out var shadowMode))
                        item.Key.shadowCastingMode = shadowMode;
                }
            skyAlphaPreviousEnabled.Clear();
            skyAlphaPreviousLayer.Clear();
            skyAlphaPreviousShadowMode.Clear();
        }

        /// <summary>
        /// Draws only for the given camera on layer 10, with no shadows cast or received and no
        /// light probes. When there are more submeshes than materials, the last material is reused:
        /// 3 submeshes and 2 materials give submesh 2 materials[1].
        /// </summary>
        private void DrawSinglePlayerPrecipitationMasks(Camera camera)
        {
            // Redraw each precipitation mesh into the sky alpha camera pass.
            foreach (var renderers in precipitationRenderers.Values)
                foreach (MeshRenderer renderer in renderers)
                {
                    if (renderer == null) continue;
                    RainDrawData draw = GetRainDrawData(renderer);
                    MeshFilter filter = draw.filter;
                    Mesh mesh = filter != null ? filter.sharedMesh : null;
                    List<Material> materials = draw.materials;
                    if (mesh == null || materials.Count == 0) continue;
                    Matrix4x4 matrix = draw.transform.localToWorldMatrix;
                    for (int subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
                    {
                        Material material = materials[Mathf.Min(subMesh, materials.Count - 1)];
                        if (material == null) continue;
                        Graphics.DrawMesh(
                            mesh, matrix, material, 10, camera, subMesh, null,
                            UnityEngine.Rendering.ShadowCastingMode.Off, false, null,
                            UnityEngine.Rendering.LightProbeUsage.Off, null);
                    }
                }
        }

        /// <summary>
        /// Maintenance and multiplayer updates run every frame, and collider activation runs every
        /// 0.2 s. Hotkeys need a local player. Guests send commands 1 (bake), 2 (unbake), 3
        /// (restore all) and 4 (highlight). A host starts coroutines only when nothing is
        /// processing and no cells are loading; highlighting is exempt from both checks.
        /// </summary>
        private void Update()
        {
            MaintainCrystalSceneTracking();
            if (Time.time >= nextColliderActivationCheck)
            {
                nextColliderActivationCheck = Time.time + 0.2f;
                UpdateColliderActivation();
                MaintainDedicatedCollisionLoading();
            }
            MaintainPlantSupports();
            MaintainCollisionReadiness();
            MultiplayerUpdate();
            UpdateRestoreSupportGuard();
            // Everything above this line still runs with no local player or network instance.
            if (Player.m_localPlayer == null || ZNet.instance == null) return;

            if (HotkeyDown(bakeKey, KeyCode.LeftBracket) && !processing)
            {
                if (IsMultiplayerGuest())
                    SendServerAdminCommand(1);
                else if (loadingCells.Count != 0)
                    ShowMessage("Please wait for streamed zone loading");
                else StartCoroutine(BakeCell(GetCell(Player.m_localPlayer.transform.position)));
            }

            if (HotkeyDown(unbakeKey, KeyCode.RightBracket) && !processing)
            {
                if (IsMultiplayerGuest())
                    SendServerAdminCommand(2);
                else if (loadingCells.Count != 0)
                    ShowMessage("Please wait for streamed zone loading");
                else
                {
                    // Only baked cells within ColliderDisableRadius of the player are considered.
                    Vector2Int? nearest = FindNearestBakedCell(Player.m_localPlayer.transform.position, ColliderDisableRadius);
                    if (nearest.HasValue) StartCoroutine(UnbakeCell(nearest.Value));
                    else ShowMessage("Cell is not baked");
                }
            }

            if (HotkeyDown(highlightKey, KeyCode.Backslash))
            {
                if (IsMultiplayerGuest())
                    SendServerAdminCommand(4);
                else
                {
                    highlightEnabled = !highlightEnabled;
                    RefreshHighlights();
                    ShowMessage(highlightEnabled ? "Cluster highlighting enabled" : "Cluster highlighting disabled");
                }
            }

            if (HotkeyDown(restoreAllKey, KeyCode.F8) && !processing)
            {
                if (IsMultiplayerGuest())
                    SendServerAdminCommand(3);
                else if (loadingCells.Count != 0)
                    ShowMessage("Please wait for streamed zone loading");
                else StartCoroutine(RestoreAllParked());
            }

            DrawGpuRenderTest();
            ProcessPendingColliders();
            UpdateTravelPrediction();
            UpdateCacheLoadingProgress();

            if (!processing && Time.time >= nextCellCheck)
            {
                nextCellCheck = Time.time + 0.5f;
                UpdateVisibleClusters();
            }
        }

        /// <summary>
        /// Tracks cache loading for record cells that overlap the near simulation area. Cells
        /// waiting on a save restore are excluded, and so are failed cells unless they are in
        /// recovery. A cell counts as done when it has a cluster, its GPU cache is ready, it is not
        /// loading and it is not suppressed. For example, 3 done of 4 gives 3/4, which is shown
        /// only after 2 s of continuous work.
        /// </summary>
        private void UpdateCacheLoadingProgress()
        {
            if (Player.m_localPlayer == null || ZoneSystem.instance == null)
            {
                ResetCacheLoadingProgress();
                return;
            }

            if (IsMultiplayerGuest())
            {
                UpdateMultiplayerCacheLoadingProgress();
                return;
            }

            if (records.Count == 0)
            {
                ResetCacheLoadingProgress();
                return;
            }

            Vector2s valheimZone = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
            // Clamped to at least 1, so the player's own zone always counts.
            int activeArea = Mathf.Max(1, ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance);
            List<Vector2Int> activeArrivalCells = records.Keys
                .Where(cell => !pendingWorldSaveRestores.Contains(cell) &&
                    (!failedCacheCells.Contains(cell) || invalidCacheRecoveryCells.Contains(cell)) &&
                    CellOverlapsValheimArea(cell, valheimZone, activeArea)).ToList();
            int targetCells = activeArrivalCells.Count;
            int completedCells = activeArrivalCells.Count(cell =>
                clusters.ContainsKey(cell) && gpuCacheReadyCells.Contains(cell) &&
                !loadingCells.Contains(cell) && !suppressedVisualCells.Contains(cell));
            // Work stays active while sub-cluster loads, colliders or visual warmup are pending,
            // even when every cell is done.
            bool activeCacheWork = targetCells > 0 && (completedCells < targetCells ||
                loadingCells.Count != 0 || pendingSubClusterLoads != 0 ||
                queuedColliderCount != 0 || activeColliderLoads != 0 || visualWarmupRunning);
            if (!activeCacheWork)
            {
                ResetCacheLoadingProgress();
                return;
            }

            // The start time is recorded once per run, so the 2 s display delay counts from the
            // first frame that had work.
            if (!cacheLoadingProgressActive)
            {
                cacheLoadingProgressActive = true;
                cacheLoadingProgressStarted = Time.realtimeSinceStartup;
            }

            cacheLoadingProgressCompleted = Mathf.Clamp(completedCells, 0, targetCells);
            cacheLoadingProgressTotal = targetCells;
            cacheLoadingProgressVisible =
                Time.realtimeSinceStartup - cacheLoadingProgressStarted >= 2f;
        }
    }
}
