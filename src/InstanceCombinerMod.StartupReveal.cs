/*
 * Manages what each world cell shows once building pieces are combined. It builds hidden
 * per-instance renderers that are handed to the precipitation registry, tears down GPU-baked cell
 * state, and decides each update which cells to wake, load, sleep or destroy from the player's
 * zone and near simulation distance. New cells in range are suppressed and queued into a startup
 * batch. Once nothing is loading, TryRevealStartupVisualBatch starts WarmAndRevealStartupCell for
 * one cell at a time, guarded by visualWarmupRunning. Each warm-up chains back into
 * TryRevealStartupVisualBatch until every batch cell is revealed. All shared state lives in
 * collections keyed by cell.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner {
    public partial class InstanceCombinerMod : BaseUnityPlugin {
        /// <summary>
        /// Crystal visuals and network masks are built first. Then every instance matrix of each
        /// qualifying group gets its own child on layer 10. Only sub-mesh 0 groups qualify, and the
        /// child gets a single material, which a MeshRenderer applies to sub-mesh 0. A group with
        /// three chunks of 100 matrices yields 300 children.
        /// </summary>
        private void BuildRoofDepthRenderers(Vector2Int cell, GameObject root, IEnumerable<GpuDrawGroup> groups) {
            if (root == null || groups == null) return;
            BuildCrystalVisuals(root, groups);
            BuildNetworkPrecipitationMasks(cell, root, groups);
            var roofCount = 0;
            // Taken once before the loop. Multiplying it by a world matrix gives the pose relative
            // to root, so a child parented with worldPositionStays false ends at the same world
            // pose as the instance.
            var inverse = root.transform.worldToLocalMatrix;
            foreach (var group in groups) {
                if (group == null || group.mesh == null || group.material == null || group.subMesh != 0) continue;
                if (!NeedsGpuPrecipitationMask(group.material.name, group.mesh.isReadable)) continue;
                foreach (var chunk in group.chunks) {
                    foreach (var worldMatrix in chunk) {
                        var local = inverse * worldMatrix;
                        var child = new GameObject("PUP_DarkwoodDepth") { layer = 10 };
                        child.transform.SetParent(root.transform, false);
                        // Translation comes from column 3, rotation and scale from Unity's matrix
                        // decomposition of the root-local matrix.
                        child.transform.localPosition = local.GetColumn(3);
                        child.transform.localRotation = local.rotation;
                        child.transform.localScale = local.lossyScale;
                        child.AddComponent<MeshFilter>().sharedMesh = group.mesh;
                        var renderer = child.AddComponent<MeshRenderer>();
                        renderer.sharedMaterial = group.material;
                        renderer.shadowCastingMode = ShadowCastingMode.Off;
                        renderer.receiveShadows = false;
                        // Both switches keep the child out of normal camera rendering. The
                        // renderer exists only to be handed to RegisterPrecipitationRenderer for
                        // this cell.
                        renderer.forceRenderingOff = true;
                        renderer.enabled = false;
                        RegisterPrecipitationRenderer(cell, renderer);
                        roofCount++;
                    }
                }
            }
        }

        /// <summary>
        /// The name is normalized first, and comparisons ignore case. RoofShingles qualifies
        /// whether or not its mesh is readable. The four wood and stone materials qualify only on
        /// non-readable meshes. For example, DarkWood_mat on a readable mesh returns false, but on
        /// a non-readable one it returns true.
        /// </summary>
        private static bool NeedsGpuPrecipitationMask(string materialName, bool readable) {
            var name = NormalizeMaterialName(materialName);
            if (name.Equals("RoofShingles", StringComparison.OrdinalIgnoreCase)) return true;
            return !readable && (
                name.Equals("woodwall_67_mat", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("DarkWood_mat", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("AshWood_mat", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("stonefence_mat", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unlike the roof path, this works from live pieces rather than baked groups. It makes one
        /// hidden child per visual MeshFilter of each composite Ashwood prefab. Each child copies
        /// the source renderer's full material array, so all sub-meshes keep their materials.
        /// Filters without a mesh, renderer or any material are skipped.
        /// </summary>
        private void BuildCompositeAshwoodDepthRenderers(Vector2Int cell, GameObject root, IEnumerable<(ZNetView zNetView, Piece piece)> targets) {
            if (root == null || targets == null) return;
            var inverse = root.transform.worldToLocalMatrix;
            foreach (var target in targets) {
                if (!IsCompositeAshwoodPrefab(target.zNetView)) continue;
                foreach (var filter in GetVisualMeshFilters(target.zNetView, target.piece)) {
                    if (filter == null || filter.sharedMesh == null) continue;
                    var sourceRenderer = filter.GetComponent<MeshRenderer>();
                    if (sourceRenderer == null || sourceRenderer.sharedMaterials.Length == 0) continue;
                    // The filter's current world matrix is converted into root space so the child
                    // lines up with the live piece at build time.
                    var local = inverse * filter.transform.localToWorldMatrix;
                    var child = new GameObject("PUP_AshwoodDepth") { layer = 10 };
                    child.transform.SetParent(root.transform, false);
                    child.transform.localPosition = local.GetColumn(3);
                    child.transform.localRotation = local.rotation;
                    child.transform.localScale = local.lossyScale;
                    child.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    var renderer = child.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = sourceRenderer.sharedMaterials;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.forceRenderingOff = true;
                    renderer.enabled = false;
                    RegisterPrecipitationRenderer(cell, renderer);
                }
            }
        }

        /// <summary>
        /// Keys are copied with ToList because RemoveGpuBakedCell removes entries from
        /// gpuBakedGroups while the loop runs. Passing true re-enables every renderer that was
        /// hidden for each cell.
        /// </summary>
        private void DisableGpuRenderTest() {
            foreach (var cell in gpuBakedGroups.Keys.ToList()) {
                RemoveGpuBakedCell(cell, true);
            }
        }

        /// <summary>
        /// Partial-visual and hidden-renderer state is cleared even when the cell has no baked
        /// groups. Renderers are re-enabled only when restoreRenderers is set, and destroyed
        /// renderers are skipped. The remaining cleanup runs only if baked groups exist: crystal
        /// visuals go first, then materials, then the per-cell bounds and visibility entries.
        /// Setting gpuCullVisibilityDirty last signals that the cull visibility data must be
        /// redone.
        /// </summary>
        private void RemoveGpuBakedCell(Vector2Int cell, bool restoreRenderers) {
            partialGpuVisualCells.Remove(cell);
            if (gpuClusterHidden.TryGetValue(cell, out var hidden)) {
                if (restoreRenderers) {
                    foreach (var renderer in hidden) if (renderer != null) renderer.enabled = true;
                }
                gpuClusterHidden.Remove(cell);
            }
            if (gpuBakedGroups.TryGetValue(cell, out var groups)) {
                DestroyCrystalVisuals(groups);
                // Deferred destruction is used only for single-player full-GPU cells while the
                // plugin's object is active and the application is not quitting. The activity
                // checks matter because Unity refuses StartCoroutine on an inactive object. In
                // every other case the material goes to retiredGpuMaterials instead.
                var destroyFastMaterial = ZNet.instance != null && ZNet.IsSinglePlayer && singlePlayerFullGpuCells.Contains(cell) && isActiveAndEnabled && gameObject.activeInHierarchy && !applicationQuitting;
                // Distinct ensures a material shared by several groups is scheduled or retired
                // only once.
                foreach (var material in groups.Where(group => group != null && group.material != null).Select(group => group.material).Distinct()) {
                    if (material != null) {
                        if (destroyFastMaterial) StartCoroutine(DestroySinglePlayerFastMaterialDeferred(material));
                        else retiredGpuMaterials.Add(material);
                    }
                }
                gpuBakedGroups.Remove(cell);
                gpuCellWorldBounds.Remove(cell);
                gpuCellCameraVisible.Remove(cell);
                gpuCullVisibilityDirty = true;
            }
        }

        /// <summary>
        /// Floor rather than truncation keeps negative coordinates in the correct cell. For
        /// example, x = -0.5 gives FloorToInt(-0.5 / CellSize) = -1, where a cast would give 0.
        /// World z maps to the cell's y component.
        /// </summary>
        private static Vector2Int GetCell(Vector3 position) {
            return new Vector2Int(Mathf.FloorToInt(position.x / CellSize), Mathf.FloorToInt(position.z / CellSize));
        }

        /// <summary>
        /// Runs four phases in order. It first marks newly in-range cells for the startup batch,
        /// then wakes dormant single-player cells that are now needed. Next it sleeps or destroys
        /// clusters that fell out of range. Finally it starts at most one new load, and it does
        /// that only when no load or collider work is still pending.
        /// </summary>
        private void UpdateVisibleClusters() {
            if (Player.m_localPlayer == null || ZoneSystem.instance == null) return;
            var playerPosition = Player.m_localPlayer.transform.position;
            var playerCell = GetCell(playerPosition);
            var viewForward = GetHorizontalViewForward();
            var zone = ZoneSystem.GetZone(playerPosition);
            const int minArea = 1;
            var simulationDistance = ZNet.instance.GetSyncedSimulationDistance();
            // The area is measured in zone rings around the player's zone and never falls below
            // one ring.
            var activeArea = Mathf.Max(minArea, simulationDistance.NearSimulationDistance);
            UpdateStartupVisualBatch(playerPosition, zone, activeArea);
            if (ZNet.IsSinglePlayer) {
                foreach (var cell in singlePlayerDormantCells.ToList()) {
                    // Dormant single-player cells wake if they are back in the active area or
                    // needed to prewarm a portal.
                    if (CellOverlapsValheimArea(cell, zone, activeArea) || ShouldRetainPortalPrewarmCell(cell)) WakeSinglePlayerFastCell(cell);
                }
            }
            foreach (var cell in clusters.Keys.ToList()) {
                // Loading uses activeArea, but eviction waits until a cell is outside activeArea +
                // 1. A player pacing along the boundary therefore does not load and unload the
                // same cell repeatedly. Portal-prewarm and actor-collision cells are also kept.
                if (CellOverlapsValheimArea(cell, zone, activeArea + 1) || ShouldRetainPortalPrewarmCell(cell) || ShouldRetainActorCollisionCell(cell)) continue;
                // Single-player full-GPU cells with a ready cache are put to sleep so they can be
                // woken cheaply. Every other out-of-range cluster is destroyed.
                if (ZNet.IsSinglePlayer && singlePlayerFullGpuCells.Contains(cell) && gpuCacheReadyCells.Contains(cell)) SleepSinglePlayerFastCell(cell);
                else DestroyCluster(cell);
            }
            // Only one cell is loaded at a time. Any in-flight cache load, sub-cluster load,
            // collider work or initial single-player pipeline defers new loads to a later call.
            if (loadingCells.Count != 0 || pendingSubClusterLoads != 0 || queuedColliderCount != 0 || activeColliderLoads != 0 || (ZNet.IsSinglePlayer && singlePlayerInitialVisualPipelineRunning)) return;
            Vector2Int? next = null;
            var bestPriority = float.MaxValue;
            // Picks the eligible record with the lowest forward-zone priority. The strict
            // comparison at the next test means ties keep whichever cell the dictionary enumerates
            // first.
            foreach (var cell in records.Keys) {
                if (IsMultiplayerRemoteCell(cell) || pendingWorldSaveRestores.Contains(cell) || clusters.ContainsKey(cell) || loadingCells.Contains(cell) || failedCacheCells.Contains(cell) || !CellOverlapsValheimArea(cell, zone, activeArea)) continue;
                var priority = GetForwardZonePriority(cell, playerCell, playerPosition, viewForward);
                if (priority >= bestPriority) continue;
                bestPriority = priority;
                next = cell;
            }
            // With nothing left to load, this pass turns to revealing queued startup cells
            // instead.
            if (!next.HasValue) {
                TryRevealStartupVisualBatch();
                return;
            }
            // The cached cluster is tried first. If that returns false, the cell is rebuilt in a
            // coroutine.
            if (!TryLoadClusterCache(next.Value)) StartCoroutine(RebuildParkedCell(next.Value));
        }

        /// <summary>
        /// Cells in range that are already full-GPU with a ready cache skip the batch entirely:
        /// they are unsuppressed and counted as revealed at once. Any other in-range cell is queued
        /// once, and HashSet.Add returning false skips repeats. Each newly queued cell is
        /// suppressed and resets startupVisualBatchRevealed, so the batch is no longer complete.
        /// </summary>
        private void UpdateStartupVisualBatch(Vector3 playerPosition, Vector2s valheimZone, int activeArea) {
            foreach (var cell in records.Keys) {
                if (pendingWorldSaveRestores.Contains(cell)) continue;
                if (!CellOverlapsValheimArea(cell, valheimZone, activeArea)) continue;
                if (singlePlayerFullGpuCells.Contains(cell) && gpuCacheReadyCells.Contains(cell)) {
                    suppressedVisualCells.Remove(cell);
                    revealedStartupCells.Add(cell);
                    continue;
                }
                if (!startupVisualBatchCells.Add(cell)) continue;
                suppressedVisualCells.Add(cell);
                startupVisualBatchRevealed = false;
            }
        }

        /// <summary>
        /// Does nothing while another warm-up runs. Otherwise it picks the best-priority batch cell
        /// that is loaded, cache-ready, not loading, free of pending colliders, and not already
        /// revealed or warming.
        /// </summary>
        private void TryRevealStartupVisualBatch() {
            if (startupVisualBatchCells.Count == 0 || visualWarmupRunning) return;
            // Without a local player, priority is measured from the world origin looking along
            // world forward.
            var playerPosition = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            var playerCell = GetCell(playerPosition);
            var viewForward = Player.m_localPlayer != null ? GetHorizontalViewForward() : Vector3.forward;
            // The cast to a nullable Vector2Int lets FirstOrDefault return null when nothing
            // qualifies. A plain default would be (0, 0), which is itself a valid cell.
            var next = startupVisualBatchCells
                .Where(cell => !revealedStartupCells.Contains(cell) && !warmingStartupCells.Contains(cell) && gpuCacheReadyCells.Contains(cell) && clusters.ContainsKey(cell) && !loadingCells.Contains(cell) && !HasPendingCollidersForCell(cell))
                .OrderBy(cell => GetForwardZonePriority(cell, playerCell, playerPosition, viewForward))
                .Cast<Vector2Int?>()
                .FirstOrDefault();
            if (!next.HasValue) return;
            visualWarmupRunning = true;
            warmingStartupCells.Add(next.Value);
            StartCoroutine(WarmAndRevealStartupCell(next.Value));
        }

        /// <summary>
        /// Prepares a cell before it becomes visible. Each distinct material gets SetPass once, and
        /// every baked group and cluster sub-mesh is drawn once at a matrix far below the parking
        /// coordinate. The cell is then drawn through the invisible prepass. After a frame boundary
        /// the cell's readiness is checked again, and only then is it reparked, unsuppressed and
        /// marked revealed.
        /// </summary>
        private IEnumerator WarmAndRevealStartupCell(Vector2Int cell) {
            var warmedMaterials = new HashSet<int>();
            var offscreen = Matrix4x4.TRS(new Vector3(ParkingCoordinate, -1000f, ParkingCoordinate), Quaternion.identity, Vector3.one);
            var offscreenInstance = new[] { offscreen };
            var frameStarted = Time.realtimeSinceStartup;
            if (gpuBakedGroups.TryGetValue(cell, out var groups)) {
                foreach (var group in groups) {
                    if (group == null || group.mesh == null || group.material == null) continue;
                    // warmedMaterials is shared by both loops, so a material used by both a baked
                    // group and a cluster renderer gets SetPass only once.
                    if (warmedMaterials.Add(group.material.GetInstanceID())) group.material.SetPass(0);
                    Graphics.DrawMeshInstanced(group.mesh, group.subMesh, group.material, offscreenInstance, 1, null, ShadowCastingMode.Off, false, 0);
                    // The work is time-sliced. Once 2 ms of real time have passed since the slice
                    // began, the coroutine yields a frame and restarts the clock. The check runs
                    // after each group, so one slice can overrun by one draw.
                    if ((Time.realtimeSinceStartup - frameStarted) * 1000f >= 2d) {
                        yield return null;
                        frameStarted = Time.realtimeSinceStartup;
                    }
                }
            }
            if (clusters.TryGetValue(cell, out var singlePlayerCluster) && singlePlayerCluster != null) {
                foreach (var renderer in singlePlayerCluster.GetComponentsInChildren<MeshRenderer>(true)) {
                    if (renderer == null || renderer.gameObject.name == "PUP_DarkwoodDepth") continue;
                    var filter = renderer.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null) continue;
                    var materials = renderer.sharedMaterials;
                    var subMeshCount = Mathf.Min(filter.sharedMesh.subMeshCount, materials.Length);
                    for (var subMesh = 0; subMesh < subMeshCount; subMesh++) {
                        var material = materials[subMesh];
                        if (material == null) continue;
                        if (warmedMaterials.Add(material.GetInstanceID())) material.SetPass(0);
                        // Each sub-mesh is drawn up to the smaller of its mesh's sub-mesh count
                        // and its renderer's material count, so extra materials or extra
                        // sub-meshes are ignored.
                        Graphics.DrawMesh(filter.sharedMesh, offscreen, material, 0, null, subMesh, null, ShadowCastingMode.Off, false);
                    }
                    if ((Time.realtimeSinceStartup - frameStarted) * 1000f >= 2d) {
                        yield return null;
                        frameStarted = Time.realtimeSinceStartup;
                    }
                }
            }

            // The prepass is awaited completely before the end-of-frame wait and the extra frame
            // that follow.
            yield return StartCoroutine(RenderStartupCellInvisible(cell));

            yield return new WaitForEndOfFrame();
            yield return null;
            // Loading or colliders may have changed the cell during all these yields. If it is no
            // longer ready, the warm-up lock is released without marking the cell revealed, so it
            // stays eligible, and the next candidate is tried.
            if (!gpuCacheReadyCells.Contains(cell) || !clusters.ContainsKey(cell) || loadingCells.Contains(cell) || HasPendingCollidersForCell(cell)) {
                warmingStartupCells.Remove(cell);
                visualWarmupRunning = false;
                TryRevealStartupVisualBatch();
                yield break;
            }
            ReparkBakedCell(cell);
            suppressedVisualCells.Remove(cell);
            StartCoroutine(EnsureLateParking(cell));
            // When the GPU visual is incomplete, the cluster's own renderers are switched on.
            // Depth children and shadow-only renderers keep their current state.
            if (!HasCompleteGpuVisual(cell) && clusters.TryGetValue(cell, out var cluster) && cluster != null) {
                foreach (var renderer in cluster.GetComponentsInChildren<MeshRenderer>(true)) if (renderer != null && renderer.gameObject.name != "PUP_DarkwoodDepth" && renderer.gameObject.name != "PUP_AshwoodDepth" && renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly) renderer.enabled = true;
            }
            revealedStartupCells.Add(cell);
            warmingStartupCells.Remove(cell);
            // The flag becomes true only when every queued batch cell is in revealedStartupCells.
            startupVisualBatchRevealed = startupVisualBatchCells.All(revealedStartupCells.Contains);
            visualWarmupRunning = false;
            TryRevealStartupVisualBatch();
        }

        /// <summary>
        /// Renders the cell into a temporary HDR target that is never shown. A virtual camera sits
        /// at the main camera's position, turned horizontally toward the cell centre, and uses the
        /// main camera's projection. Draws are flushed in batches of 64 with a frame yield between
        /// batches.
        /// </summary>
        private IEnumerator RenderStartupCellInvisible(Vector2Int cell) {
            var sourceCamera = Camera.main;
            if (sourceCamera == null) yield break;
            var horizontalToCell = new Vector3((cell.x + 0.5f) * CellSize, sourceCamera.transform.position.y, (cell.y + 0.5f) * CellSize) - sourceCamera.transform.position;
            horizontalToCell.y = 0f;
            var horizontalViewForward = sourceCamera.transform.forward;
            horizontalViewForward.y = 0f;
            // If either horizontal vector is shorter than about 0.1 m, alignment counts as 1, so
            // the cell is treated as straight ahead.
            var viewAlignment = horizontalToCell.sqrMagnitude > 0.01f && horizontalViewForward.sqrMagnitude > 0.01f ? Vector3.Dot(horizontalToCell.normalized, horizontalViewForward.normalized) : 1f;
            // && binds tighter than ||. The cell gets full resolution if the player stands in it,
            // or if it lies within about 69.5 degrees of the view direction (dot ≥ 0.35).
            var fullResolutionCone = Player.m_localPlayer != null && cell == GetCell(Player.m_localPlayer.transform.position) || viewAlignment >= 0.35f;
            var width = fullResolutionCone ? Mathf.Max(1, Screen.width) : Mathf.Min(640, Mathf.Max(1, Screen.width));
            // Off-cone targets are capped at 640 by 360 and keep the screen aspect. For 1920x1080,
            // width is 640 and height is min(360, round(640 × 0.5625)) = 360. For 3440x1440,
            // height is round(640 × 0.4186) = 268.
            var height = fullResolutionCone ? Mathf.Max(1, Screen.height) : Mathf.Min(360, Mathf.Max(1, Mathf.RoundToInt(width * (Screen.height / (float)Mathf.Max(1, Screen.width)))));
            var target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.DefaultHDR, RenderTextureReadWrite.Default);
            var command = new CommandBuffer { name = "PUP Invisible Cell Prepass" };
            var draws = 0;
            var batchDraws = 0;
            try {
                command.SetRenderTarget(target);
                command.ClearRenderTarget(true, true, Color.clear);
                var position = sourceCamera.transform.position;
                var directionToCell = new Vector3((cell.x + 0.5f) * CellSize, position.y, (cell.y + 0.5f) * CellSize) - position;
                directionToCell.y = 0f;
                // With the camera right above the cell centre there is no horizontal direction, so
                // the camera's own forward is used.
                if (directionToCell.sqrMagnitude < 0.01f) directionToCell = sourceCamera.transform.forward;
                var virtualRotation = Quaternion.LookRotation(directionToCell.normalized, Vector3.up);
                // SetViewProjectionMatrices expects the matrix that transforms world space into view
                // space, i.e. the camera's world matrix inverted with Z negated, as view space looks
                // down -Z.
                var virtualWorldToView = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(position, virtualRotation, Vector3.one).inverse;
                command.SetViewProjectionMatrices(virtualWorldToView, sourceCamera.projectionMatrix);
                if (gpuBakedGroups.TryGetValue(cell, out var groups)) {
                    foreach (var group in groups) {
                        if (group == null || group.mesh == null || group.material == null) continue;
                        foreach (var chunk in group.chunks) {
                            if (chunk == null || chunk.Length == 0) continue;
                            command.DrawMeshInstanced(group.mesh, group.subMesh, group.material, 0, chunk, chunk.Length);
                            draws++;
                            // Clearing the buffer drops its target and matrices, so both are set
                            // again before the next batch.
                            if (++batchDraws >= 64) {
                                Graphics.ExecuteCommandBuffer(command);
                                command.Clear();
                                command.SetRenderTarget(target);
                                command.SetViewProjectionMatrices(virtualWorldToView, sourceCamera.projectionMatrix);
                                batchDraws = 0;
                                yield return null;
                            }
                        }
                    }
                }
                if (clusters.TryGetValue(cell, out var cluster) && cluster != null) {
                    foreach (var renderer in cluster.GetComponentsInChildren<MeshRenderer>(true)) {
                        // This pass also skips shadow-only renderers, and it draws at each
                        // renderer's real world matrix rather than the offscreen one.
                        if (renderer == null || renderer.gameObject.name == "PUP_DarkwoodDepth" || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                        var filter = renderer.GetComponent<MeshFilter>();
                        if (filter == null || filter.sharedMesh == null) continue;
                        var materials = renderer.sharedMaterials;
                        var subMeshCount = Mathf.Min(filter.sharedMesh.subMeshCount, materials.Length);
                        for (var subMesh = 0; subMesh < subMeshCount; subMesh++) {
                            var material = materials[subMesh];
                            if (material == null) continue;
                            command.DrawMesh(filter.sharedMesh, renderer.localToWorldMatrix, material, subMesh);
                            draws++;
                            if (++batchDraws >= 64) {
                                Graphics.ExecuteCommandBuffer(command);
                                command.Clear();
                                command.SetRenderTarget(target);
                                command.SetViewProjectionMatrices(virtualWorldToView, sourceCamera.projectionMatrix);
                                batchDraws = 0;
                                yield return null;
                            }
                        }
                    }
                }
                // Flushes the final partial batch. A batch of exactly 64 has already been flushed
                // inside the loop.
                if (batchDraws != 0) Graphics.ExecuteCommandBuffer(command);
                // Waiting for the end of the frame first means the finally block releases the
                // buffer and texture only after this frame's work.
                yield return new WaitForEndOfFrame();
            } finally {
                command.Release();
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// The area spans from (centre − rings) × CellSize − 32 to (centre + rings) × CellSize + 32
        /// on both axes. The test is inclusive, so a cell that only touches an edge counts. With
        /// rings = 1 and centre x = 0, a cell at x = -2 has its max edge at -CellSize, which is
        /// within the -CellSize − 32 bound, so it overlaps.
        /// </summary>
        private static bool CellOverlapsValheimArea(Vector2Int cell, Vector2s centerZone, int rings) {
            // Keep a 32 m conservative allowance per edge so a cluster is not parked or evicted merely because
            // its cached bounds extend slightly beyond the area.
            const float conservativeBoundsMargin = 32f;
            var cellMinX = cell.x * CellSize;
            var cellMaxX = cellMinX + CellSize;
            var cellMinZ = cell.y * CellSize;
            var cellMaxZ = cellMinZ + CellSize;
            var areaMinX = (centerZone.x - rings) * CellSize - conservativeBoundsMargin;
            var areaMaxX = (centerZone.x + rings) * CellSize + conservativeBoundsMargin;
            var areaMinZ = (centerZone.y - rings) * CellSize - conservativeBoundsMargin;
            var areaMaxZ = (centerZone.y + rings) * CellSize + conservativeBoundsMargin;
            return cellMaxX >= areaMinX && cellMinX <= areaMaxX && cellMaxZ >= areaMinZ && cellMinZ <= areaMaxZ;
        }

        /// <summary>
        /// Hands BakeCellCore's enumerator, the cell and the "bake" label to GuardZoneTransition,
        /// and returns that result so the caller runs it as a coroutine.
        /// </summary>
        private IEnumerator BakeCell(Vector2Int cell) {
            return GuardZoneTransition(cell, BakeCellCore(cell), "bake");
        }
    }
}
