/*
 * Builds cached render data for baked building rows and keeps physics waiting until the collision
 * data around actors and structures is ready. Baked rows become shadow-only box meshes in a 4×4
 * grid under the cluster root, instanced draw groups keyed by mesh, submesh and material, and
 * crystal window batches with per-pane bounds and reflection regions. On the collision side, mobs
 * are held kinematic, structural support is recomputed only once nearby exact collision is
 * prepared, and recently used cells keep their colliders enabled. OnDisable undoes every hold so
 * no body stays frozen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// BuildExpandedStaticShadows always runs first; the box proxies are skipped when the root
        /// already has a PUP_ShadowProxy_ child, so calling this twice adds no duplicate proxies.
        /// Box templates are cached per (prefab hash, wear state, fracture state). A prefab without
        /// a Piece caches an empty list, so every later row with that key adds no boxes.
        /// </summary>
        private IEnumerator BuildCachedShadowProxies(GameObject root, List<BakedRecord> rows)
        {
            BuildExpandedStaticShadows(root, rows);
            if (root == null || rows == null || (from child in root.transform.Cast<Transform>()
                        where child.name.StartsWith("PUP_ShadowProxy_")
                        select child).Any()) yield break;
            var boxes = new Dictionary<Vector2Int, List<Matrix4x4>>(); var templates = new Dictionary<(int, byte, long), List<Matrix4x4>>(); Material shadowMaterial = null;
            var toRoot = root.transform.worldToLocalMatrix; int scanned = 0;
            foreach (var row in rows)
            {
                if (root == null) yield break;
                if (!templates.TryGetValue((row.prefabHash, row.wearState, row.fractureState), out var templateBoxes))
                {
                    templateBoxes = new List<Matrix4x4>(); templates[(row.prefabHash, row.wearState, row.fractureState)] = templateBoxes;
                    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(row.prefabHash) : null;
                    if (prefab != null && prefab.GetComponent<Piece>() == null) continue;
                    if (prefab != null)
                    {
                        // Each non-trigger BoxCollider becomes a unit cube scaled to the collider
                        // size, placed by its transform and expressed in prefab-local space.
                        // Multiplying this by a row's world TRS places the box in the world.
                        foreach (var collider in ReplacementCollidersSnapshot(prefab, row.wearState, row.fractureState).OfType<BoxCollider>())
                            if (!collider.isTrigger) templateBoxes.Add(prefab.transform.worldToLocalMatrix * collider.transform.localToWorldMatrix * Matrix4x4.TRS(collider.center, Quaternion.identity, collider.size));
                        // The shadow material is taken once, from the first visual mesh filter of
                        // the first Piece prefab that has one, and it is then shared by every
                        // proxy.
                        if (shadowMaterial == null)
                        {
                            var visual = PrefabVisualRoot(prefab);
                            var filter = visual != null ? GetRemoteGpuVisualMeshFiltersSnapshot(visual, row.wearState, row.fractureState).FirstOrDefault() : null;
                            if (filter != null) shadowMaterial = filter.GetComponent<MeshRenderer>()?.sharedMaterial;
                        }
                    }
                }
                var world = Matrix4x4.TRS(row.position, row.rotation, row.scale);
                foreach (var local in templateBoxes)
                {
                    // Because the template scales a unit cube, the determinant is the box's world
                    // volume. For example, a 0.1×2×0.5 box has a volume of 0.1 and is dropped as
                    // too thin to cast a useful shadow.
                    var matrix = world * local; if (Mathf.Abs(matrix.determinant) < .2f) continue;
                    Vector3 point = matrix.GetColumn(3);
                    // Cells are 16-unit squares measured from the root's world position, with
                    // rotation ignored, and clamped to 0..3 on each axis. An offset of x=40 falls
                    // in column 2, x=-5 is clamped to 0, and x=70 is clamped to 3, so there are at
                    // most 16 batches.
                    var cell = new Vector2Int(Mathf.Clamp(Mathf.FloorToInt((point.x - root.transform.position.x) / 16f), 0, 3), Mathf.Clamp(Mathf.FloorToInt((point.z - root.transform.position.z) / 16f), 0, 3));
                    if (!boxes.TryGetValue(cell, out var batch)) boxes[cell] = batch = new List<Matrix4x4>();
                    // Boxes are stored in root-local space because each proxy is parented with an
                    // identity local transform.
                    batch.Add(toRoot * matrix);
                }
                // The coroutine yields once every 256 rows that reach this line.
                if ((++scanned & 255) == 0) yield return null;
            }
            // If no Piece prefab supplied a material, no proxies are created even though boxes
            // were collected.
            if (root == null || shadowMaterial == null) yield break;
            foreach (var pair in boxes)
            {
                if (root == null) break;
                var mesh = BuildRemoteBoxMesh(pair.Value); mesh.name = "PUP_SimpleShadowBoxes"; OwnRemoteColliderMesh(root, mesh);
                var proxy = new GameObject($"PUP_ShadowProxy_{pair.Key.x}_{pair.Key.y}"); proxy.transform.SetParent(root.transform, false);
                proxy.AddComponent<MeshFilter>().sharedMesh = mesh;
                // ShadowsOnly keeps the box meshes invisible while they still cast shadows.
                var renderer = proxy.AddComponent<MeshRenderer>(); renderer.sharedMaterial = shadowMaterial; renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly; renderer.receiveShadows = false;
                yield return null;
            }
        }
        /// <summary>
        /// Any one bad row aborts the whole rebuild without calling completed. A bad row is a
        /// prefab with no visual root or ZNetView, a submesh with no material, or a row that yields
        /// no draw sources. Callers therefore receive either groups for every row or nothing.
        /// </summary>
        private IEnumerator RebuildCachedGpuVisual(GameObject root, List<BakedRecord> rows, Action<List<GpuDrawGroup>> completed)
        {
            if (root == null || rows == null) yield break;
            if (rows.Count == 0) yield break;
            // Instances with the same mesh, submesh and material share one list of matrices, plus
            // the set of custom ids of the rows that fed it.
            var sources = new Dictionary<(Mesh mesh, int sub, Material material), (List<Matrix4x4> matrices, HashSet<string> ids)>();
            float startedAt = Time.realtimeSinceStartup;
            foreach (var row in rows)
            {
                if (root == null) yield break;
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(row.prefabHash) : null;
                var visual = PrefabVisualRoot(prefab);
                if (visual == null || prefab.GetComponent<ZNetView>() == null) yield break;
                int sourceCount = 0;
                var world = Matrix4x4.TRS(row.position, row.rotation, row.scale);
                foreach (var filter in GetRemoteGpuVisualMeshFiltersSnapshot(visual, row.wearState, row.fractureState))
                {
                    var mesh = filter != null ? filter.sharedMesh : null;
                    var renderer = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                    if (mesh == null || renderer == null) continue;
                    var materials = renderer.sharedMaterials;
                    // A filter whose materials are all crystal_window_lod is skipped. A renderer
                    // with an empty material array is not skipped here.
                    if (materials.Length != 0 && materials.All(m => m != null && NormalizeMaterialName(m.name).Equals("crystal_window_lod", StringComparison.OrdinalIgnoreCase))) continue;
                    // The filter's matrix relative to the record is combined with the row's world
                    // TRS, so each instance gets a full world matrix.
                    var matrix = world * RecordRelativeMatrix(filter.transform, prefab, row.position);
                    for (int sub = 0; sub < mesh.subMeshCount; sub++)
                    {
                        if (sub >= materials.Length || materials[sub] == null) yield break;
                        var key = (mesh, sub, materials[sub]);
                        if (!sources.TryGetValue(key, out var source)) sources[key] = source = (new List<Matrix4x4>(), new HashSet<string>(StringComparer.Ordinal));
                        source.matrices.Add(matrix);
                        if (!string.IsNullOrEmpty(row.customId)) source.ids.Add(row.customId);
                        sourceCount++;
                    }
                }
                if (sourceCount == 0) yield break;
                // The loop yields whenever about 2 ms of real time has passed since the last
                // yield, which spreads large rebuilds over several frames.
                if ((Time.realtimeSinceStartup - startedAt) * 1000f >= 2f) { yield return null; startedAt = Time.realtimeSinceStartup; }
            }
            if (root == null) yield break;
            var groups = new List<GpuDrawGroup>();
            foreach (var source in sources)
            {
                // The material is cloned so that turning on instancing leaves the shared prefab
                // material unchanged.
                var instancedMaterial = UnityEngine.Object.Instantiate(source.Key.material);
                instancedMaterial.enableInstancing = true;
                var group = new GpuDrawGroup { mesh = source.Key.mesh, subMesh = source.Key.sub, material = instancedMaterial, usesTessellation = instancedMaterial.IsKeywordEnabled("TESSELATION_ON"), tessellationEnabled = true };
                // Matrices are split into chunks of at most 1023, the instance limit per call of
                // Unity's Graphics.DrawMeshInstanced. For example, 2500 matrices give chunks of
                // 1023, 1023 and 454.
                for (int start = 0; start < source.Value.matrices.Count; start += 1023)
                    group.chunks.Add(source.Value.matrices.Skip(start).Take(1023).ToArray());
                group.stableIds.UnionWith(source.Value.ids);
                groups.Add(group);
            }
            completed(groups);
        }
        /// <summary>
        /// Each live cart guard is released and its revision is reset to -1.
        /// </summary>
        private static void ReleaseCartCollisionHolds()
        {
            foreach (var guard in cartCollisionGuards)
                if (guard != null) { guard.Release(); guard.revision = -1; }
        }
        /// <summary>
        /// The session check runs after the wait, so a bake started in one connection is never sent
        /// after a reconnect. The finally block only touches pendingClientRebakes when the same
        /// ZNet instance is still active.
        /// </summary>
        private IEnumerator ResumeClientBakeAfterRestore(Vector2Int cell, ZNet session)
        {
            try
            {
                bool ready = false;
                yield return WaitForRestoredCellReady(cell, value => ready = value);
                if (!ReferenceEquals(session, ZNet.instance) || !IsMultiplayerGuest()) yield break;
                if (!ready) { ShowMessage("Bake cancelled: restored objects are still loading"); yield break; }
                if (Player.m_localPlayer == null || GetCell(Player.m_localPlayer.transform.position) != cell) { ShowMessage("Bake cancelled: player left the selected cell"); yield break; }
                SendServerAdminCommand(1);
            }
            finally { if (ReferenceEquals(session, ZNet.instance)) pendingClientRebakes.Remove(cell); }
        }
        /// <summary>
        /// A cell is retained while a body uses it or until its retention deadline, stored in
        /// unscaled time, passes.
        /// </summary>
        private bool ShouldRetainActorCollisionCell(Vector2Int cell) => activeBodyCollisionCells.Contains(cell) || (actorCollisionRetention.TryGetValue(cell, out float until) && Time.unscaledTime < until);
        /// <summary>
        /// This succeeds only for a verified remote replacement whose physics is ready, whose root
        /// is active, and which is not waiting on a vanilla or save restore. Each success pushes
        /// the retention deadline 2 seconds forward.
        /// </summary>
        private bool RetainCompleteReplacementCollision(Vector2Int cell)
        {
            if (!verifiedRemoteReplacements.Contains(cell) || !multiplayerRemotePhysicsReady.Contains(cell) ||
                !clusters.TryGetValue(cell, out var root) || root == null || !root.activeInHierarchy ||
                multiplayerPendingVanillaRestore.Contains(cell) || pendingWorldSaveRestores.Contains(cell)) return false;
            actorCollisionRetention[cell] = Time.unscaledTime + 2f;
            // Colliders are re-enabled, and Physics.SyncTransforms is called, only when the cell
            // is recorded as inactive. A cell with no entry is simply marked active.
            if (colliderCellActive.TryGetValue(cell, out bool active) && !active)
            {
                foreach (var collider in root.GetComponentsInChildren<Collider>(true)) if (collider != null) collider.enabled = true;
                Physics.SyncTransforms();
            }
            colliderCellActive[cell] = true;
            return true;
        }
        private void BuildNetworkPrecipitationMasks(Vector2Int cell, GameObject root, IEnumerable<GpuDrawGroup> groups)
        {
            // Runs only on multiplayer clients and listen hosts; it does nothing in single player
            // or on a dedicated server.
            if (ZNet.instance == null || ZNet.IsSinglePlayer || ZNet.instance.IsDedicated()) return;
            // The first draw group material whose RenderType tag is not Transparent is used for
            // every collider's mask.
            var material = groups.Select(g => g == null ? null : g.material).FirstOrDefault(m => m != null &&
                !string.Equals(m.GetTag("RenderType", false, ""), "Transparent", StringComparison.OrdinalIgnoreCase));
            if (material == null) return;
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
                AttachColliderPrecipitationMask(cell, collider.gameObject, collider, material);
            // Renderers that Unity has already destroyed are removed from this cell's list.
            if (precipitationRenderers.TryGetValue(cell, out var renderers)) renderers.RemoveAll(m => m == null);
        }
        /// <summary>
        /// A server waits until the collision data was loaded for the current ZNet instance. A
        /// client waits until the manifest arrives or is rejected. With no ZNet instance, nothing
        /// is pending.
        /// </summary>
        private bool CollisionMetadataPending() => ZNet.instance != null &&
            (ZNet.instance.IsServer() ? !ReferenceEquals(loadedZNet, ZNet.instance) : !multiplayerManifestReceived && !multiplayerRejected);
        /// <summary>
        /// Collision counts as ready only when plant support at the point is settled and none of
        /// the 3×3 cells around it is still in restoreSupportCells. The radius is passed on only to
        /// PreparePlantSupport.
        /// </summary>
        private bool PrepareExactCollision(Vector3 point, float radius)
        {
            if (CollisionMetadataPending()) return false;
            PreparePlantSupport(point, radius, false, true, null);
            bool pending = PlantSupportPending(point); var center = GetCell(point);
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                    pending = pending || restoreSupportCells.ContainsKey(center + new Vector2Int(x, z));
            return !pending;
        }
        /// <summary>
        /// Looks for data in the 3×3 cells around the point: a live cluster, local records not
        /// awaiting restore, or, on a client with an accepted manifest, a remote cell not awaiting
        /// restore.
        /// </summary>
        private bool HasNearbyBakedSupportData(Vector3 point)
        {
            var center = GetCell(point);
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    var cell = center + new Vector2Int(x, z);
                    if (clusters.ContainsKey(cell) || (records.ContainsKey(cell) && !pendingWorldSaveRestores.Contains(cell) && !multiplayerPendingVanillaRestore.Contains(cell)) ||
                        (ZNet.instance != null && !ZNet.instance.IsServer() && multiplayerManifestReceived && !multiplayerRejected &&
                         multiplayerRemoteCells.ContainsKey(cell) && !pendingWorldSaveRestores.Contains(cell) && !multiplayerPendingVanillaRestore.Contains(cell))) return true;
                }
            return false;
        }
        /// <summary>
        /// Runs only for an owned, unbaked, no-support-wear piece that currently lacks support and
        /// has baked data nearby. repairingStructuralSupport blocks re-entry for the duration, and
        /// the finally block always clears it.
        /// </summary>
        private void RepairDependentSupport(WearNTear wear)
        {
            if (repairingStructuralSupport || wear == null || !wear.m_noSupportWear || ZNet.instance == null || NativeHasSupport(wear)) return;
            var view = wear.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetBool(BakedKey, false) ||
                hiddenRenderers.ContainsKey(view.GetZDO().m_uid) || ShouldBlockSupportUpdate() || IsRestoreSupportBlocked(wear)) return;
            if (!HasNearbyBakedSupportData(wear.transform.position)) return;
            repairingStructuralSupport = true;
            try
            {
                bool checkedAny = false;
                // Install exact collision data around each directly supported
                // collider before vanilla support evaluates it.
                foreach (var collider in wear.GetComponentsInChildren<Collider>(true))
                {
                    // The world bounds of a box collider come from its local box. checkedAny is
                    // overwritten for each collider and the method returns at the first unready
                    // one, so after the loop it is true only if at least one collider was checked
                    // and all were ready.
                    if (collider == null || collider.isTrigger || !collider.enabled) continue; if (collider is BoxCollider localBox) checkedAny = PrepareExactCollision((TransformSupportBounds(new Bounds(localBox.center, localBox.size), localBox.transform.localToWorldMatrix)).center, (TransformSupportBounds(new Bounds(localBox.center, localBox.size), localBox.transform.localToWorldMatrix)).extents.magnitude + .1f); else { var bounds = collider.bounds; checkedAny = PrepareExactCollision(bounds.center, bounds.extents.magnitude + .1f); } if (!checkedAny) return;
                }
                // A piece with no enabled, non-trigger collider leaves checkedAny false and is not
                // re-evaluated.
                if (!checkedAny) return;
                // Old support is cleared before it is recomputed, so the result reflects only the
                // collision data prepared above.
                NativeClearSupport(wear); NativeUpdateSupport(wear);
                if (!NativeHasSupport(wear))
                {
                    // If support is still missing, a second pass prepares plant support with
                    // different flags and counts what it added. Support is recomputed again only
                    // if something was added.
                    int supplemented = 0;
                    foreach (var collider in wear.GetComponentsInChildren<Collider>(true))
                    {
                        if (collider == null || collider.isTrigger || !collider.enabled) continue; var bounds = collider is BoxCollider box ? TransformSupportBounds(new Bounds(box.center, box.size), box.transform.localToWorldMatrix) : collider.bounds;
                        supplemented += PreparePlantSupport(bounds.center, bounds.extents.magnitude + .1f, false, false, null);
                    }
                    if (supplemented > 0) { NativeClearSupport(wear); NativeUpdateSupport(wear); }
                }
            }
            finally { repairingStructuralSupport = false; }
        }
        /// <summary>
        /// Reports true when a piece that would need support sits near baked data and is owned and
        /// unbaked, but its plant support or the exact collision around any collider is not ready
        /// yet.
        /// </summary>
        private bool DependentCollisionPending(WearNTear wear)
        {
            if (wear == null || !wear.m_noSupportWear || NativeHasSupport(wear) ||
                !HasNearbyBakedSupportData(wear.transform.position)) return false;
            var view = wear.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetBool(BakedKey, false)) return false;
            if (PlantSupportPending(wear.transform.position)) return true;
            foreach (var collider in wear.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || collider.isTrigger || !collider.enabled) continue;
                var bounds = collider is BoxCollider box ? TransformSupportBounds(new Bounds(box.center, box.size), box.transform.localToWorldMatrix) : collider.bounds;
                if (!PrepareExactCollision(bounds.center, bounds.extents.magnitude + 0.1f)) return true;
            }
            return false;
        }
        /// <summary>
        /// Players use boundary collision. A zone body guard, when one is attached, decides through
        /// Step. Without a guard, only a dedicated server runs the per-mob hold logic, and other
        /// peers return true.
        /// </summary>
        private bool PrepareMobCollision(Character character)
        {
            if (character is Player player) return PreparePlayerBoundaryCollision(player);
            if (character == null || ZNet.instance == null) return true;
            var guard = AttachZoneBodyGuard(character.gameObject);
            if (guard != null) return guard.Step();
            return !ZNet.instance.IsDedicated() || PrepareDedicatedMobCollision(character);
        }
        private bool PrepareDedicatedMobCollision(Character character)
        {
            if (character is Player player) return PreparePlayerBoundaryCollision(player);
            if (character == null || ZNet.instance == null) return true;
            // Each character gets one state that persists across calls until
            // MaintainCollisionReadiness or OnDisable removes it.
            if (!mobCollisionStates.TryGetValue(character, out var state)) mobCollisionStates[character] = state = new MobCollisionState();
            var position = character.transform.position;
            // A held mob is retried no more often than every 0.1 s.
            if (state.held && Time.unscaledTime < state.nextCheck) return false;
            // A pass is reused for up to 0.5 s while the coverage revision is unchanged and the
            // mob has moved less than 2 units (squared distance below 4).
            if (!state.held && state.revision == collisionCoverageRevision && Time.unscaledTime < state.nextCheck && (position - state.position).sqrMagnitude < 4f) return true;
            if (!PrepareExactCollision(position, 16f))
            {
                state.nextCheck = Time.unscaledTime + 0.1f;
                if (!state.held)
                {
                    // The rigidbody's original isKinematic value is saved only on the first hold,
                    // so repeated failures do not overwrite it with true.
                    state.body = character.GetComponent<Rigidbody>(); state.wasKinematic = state.body != null && state.body.isKinematic;
                    if (state.body != null) state.body.isKinematic = true;
                    state.held = true;
                }
                return false;
            }
            if (state.held || state.revision < 0) ReleaseMobCollisionHold(state);
            state.position = position; state.revision = collisionCoverageRevision; state.nextCheck = Time.unscaledTime + 0.5f; return true;
        }
        /// <summary>
        /// Restores the saved kinematic flag only when a hold with a body exists, so calling this
        /// on an unheld state just clears held.
        /// </summary>
        private static void ReleaseMobCollisionHold(MobCollisionState state)
        {
            if (state.held && state.body != null) state.body.isKinematic = state.wasKinematic;
            state.held = false;
        }
        /// <summary>
        /// Every hold is released before states are cleared, so no rigidbody is left kinematic
        /// after the plugin is disabled.
        /// </summary>
        private void OnDisable() { ResetCrystalSubmission(); ReleasePlayerBoundaryCollision(); ReleaseCartCollisionHolds(); ReleaseZoneBodyGuards(); foreach (var state in mobCollisionStates.Values) ReleaseMobCollisionHold(state); mobCollisionStates.Clear(); actorCollisionRetention.Clear(); }
        private void MaintainCollisionReadiness()
        {
            // Cleanup runs at most once every SupportGuardGraceSeconds.
            if (Time.unscaledTime < nextCollisionDiagnostic) return;
            nextCollisionDiagnostic = Time.unscaledTime + SupportGuardGraceSeconds;
            // Keys are copied to arrays so entries can be removed while looping. Destroyed or
            // inactive characters get their bodies restored before their state is dropped.
            foreach (var character in mobCollisionStates.Keys.ToArray())
                if (character == null || !character.gameObject.activeInHierarchy)
                { ReleaseMobCollisionHold(mobCollisionStates[character]); mobCollisionStates.Remove(character); }
            foreach (var cell in actorCollisionRetention.Keys.ToArray())
                if (!ShouldRetainActorCollisionCell(cell)) actorCollisionRetention.Remove(cell);
        }
        /// <summary>
        /// Once loaded, the shader's isSupported decides. Otherwise the embedded PUP.CrystalShader
        /// bundle is read into memory and loaded, and a missing resource or bundle returns false.
        /// </summary>
        private bool EnsureCrystalGroupedShader()
        {
            if (crystalGroupedShader != null) return crystalGroupedShader.isSupported;
            using (var stream = typeof(InstanceCombinerMod).Assembly.GetManifestResourceStream("PUP.CrystalShader"))
            {
                if (stream == null) return false;
                using (var mem = new MemoryStream()) { stream.CopyTo(mem); crystalShaderBundle = AssetBundle.LoadFromMemory(mem.ToArray()); }
            }
            if (crystalShaderBundle == null) return false;
            crystalGroupedShader = crystalShaderBundle.LoadAsset<Shader>("Assets/C124CrystalSimpleLight.shader");
            crystalSinglePassShader = crystalShaderBundle.LoadAsset<Shader>("Assets/C124CrystalSimpleLight.shader");
            return crystalGroupedShader != null && crystalGroupedShader.isSupported;
        }
        /// <summary>
        /// Gives the axis-aligned box of the mesh bounds after the matrix is applied. The centre is
        /// transformed, and each world extent sums the absolute linear terms times the local
        /// extents. For a 90° turn about y with extents (2,1,0.5), the x extent becomes 0.5 and the
        /// z extent becomes 2. The result is doubled because Bounds takes a size.
        /// </summary>
        private static Bounds CrystalBounds(Mesh mesh, Matrix4x4 matrix)
        {
            var b = mesh.bounds; var e = b.extents;
            return new Bounds(matrix.MultiplyPoint3x4(b.center),
                new Vector3(Mathf.Abs(matrix.m00)*e.x+Mathf.Abs(matrix.m01)*e.y+Mathf.Abs(matrix.m02)*e.z,
                Mathf.Abs(matrix.m10)*e.x+Mathf.Abs(matrix.m11)*e.y+Mathf.Abs(matrix.m12)*e.z,
                Mathf.Abs(matrix.m20)*e.x+Mathf.Abs(matrix.m21)*e.y+Mathf.Abs(matrix.m22)*e.z)*2f);
        }
        private void BuildCrystalVisuals(GameObject root, IEnumerable<GpuDrawGroup> groups)
        {
            // Without a supported grouped shader, the legacy crystal path handles every group.
            if (!EnsureCrystalGroupedShader()) { BuildLegacyCrystalVisuals(root, groups); return; }
            foreach (GpuDrawGroup group in groups)
            {
                // Only crystal window groups are batched, and a group that already has a batch is
                // left unchanged.
                if (!IsCrystalWindowGroup(group) || crystalBatches.ContainsKey(group)) continue;
                var matrices = group.chunks.SelectMany(chunk => chunk).ToArray();
                // Both materials are copies of the group material with the shader replaced, so
                // group.material keeps its own shader.
                var state = new CrystalBatchState { root = root, source = group, matrices = matrices, bounds = matrices.Select(m => CrystalBounds(group.mesh, m)).ToArray(),
                    reflectionRegion = new int[matrices.Length], paneReflectionKeys = new string[matrices.Length],
                    material = new Material(group.material) { shader = crystalGroupedShader },
                    singlePassMaterial = crystalSinglePassShader != null ? new Material(group.material) { shader = crystalSinglePassShader } : null };
                var regions = new Dictionary<Vector2Int, int>();
                for (int i = 0; i < matrices.Length; i++)
                {
                    Bounds pane = state.bounds[i];
                    if (i == 0) state.combinedBounds = pane; else state.combinedBounds.Encapsulate(pane);
                    // Panes share a reflection region per 16-unit square, the sub-cluster grid.
                    var key = new Vector2Int(Mathf.FloorToInt(pane.center.x / 16f), Mathf.FloorToInt(pane.center.z / 16f));
                    // Unlike the shadow cells, regions are keyed by world coordinates. Panes
                    // centred at x=5 and x=20 get keys 0 and 1, and x=-3 gets -1. A new region
                    // starts from the first pane's bounds.
                    if (!regions.TryGetValue(key, out int region)) { regions[key] = region = state.reflectionRegions.Count; state.reflectionRegions.Add(new CrystalReflectionRegion { bounds = pane }); }
                    state.reflectionRegions[region].bounds.Encapsulate(pane);
                    state.reflectionRegion[i] = region;
                }
                crystalBatches[group] = state;
            }
        }
        /// <summary>
        /// Clears the submitted batches, the per-frame timing and count figures, and the camera,
        /// and marks the unified path as not submitted.
        /// </summary>
        private void ResetCrystalSubmission()
        {
            ResetLegacyCrystalSubmission();
            submittedCrystalBatches.Clear();
            crystalFrameSceneMs = crystalFrameGroupingMs = crystalFrameEnvironmentMs =
                crystalFrameReflectionMs = crystalFramePlanMs = crystalFrameSubmitMs = 0d;
            crystalFrameBatches = crystalFrameFastBatches = crystalFrameFastPanes = 0;
            crystalFrameUnified = false; crystalUnifiedRejectReason = "not-submitted";
            crystalBatchCamera = null;
        }
        /// <summary>
        /// A group with a live crystal batch and an active root is queued for the camera. Anything
        /// else falls back to the legacy path, whose result is returned.
        /// </summary>
        private bool SubmitCrystalVisuals(GpuDrawGroup group, Camera camera)
        {
            if (camera != null && crystalBatches.TryGetValue(group, out var batch) &&
                batch.root != null && batch.root.activeInHierarchy)
            {
                crystalBatchCamera = camera;
                submittedCrystalBatches.Add(batch);
                return true;
            }
            return SubmitLegacyCrystalVisuals(group, camera);
        }
    }
}
