/*
 * Draws crystal window panes in one of two ways, and also holds several smaller helpers. The
 * instanced path merges the submitted crystal batches into one matrix array. It groups the batches
 * into kinds by mesh and equal material, gives each distinct reflection binding a shared name, and
 * asks the planner for batches that it draws with `Graphics.RenderMeshInstanced`. The legacy path
 * builds one hidden `MeshRenderer` child per pane, combines them with static batching, and shows
 * them only for the camera they were submitted for. Any legacy submission in a frame makes the
 * instanced path refuse to draw. The helpers cover round-robin collision preparation on a
 * dedicated server, collision readiness checks, detection of ambiguous asset names, migration of a
 * config entry, and detection of pieces added by MoreVanillaBuildPrefabs.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Two different materials count as equal only if their shader, render queue, instancing
        /// and GI settings, RenderType tag, keyword set, pass enables and every shader property
        /// value match.
        /// </summary>
        private static bool EqualCrystalMaterials(Material a, Material b)
        {
            if (a == b) return true;
            // Keywords are sorted before comparing, so the same keywords in a different order
            // still match.
            if (a == null || b == null || a.shader != b.shader || a.renderQueue != b.renderQueue ||
                a.enableInstancing != b.enableInstancing || a.doubleSidedGI != b.doubleSidedGI ||
                a.globalIlluminationFlags != b.globalIlluminationFlags ||
                a.GetTag("RenderType", false) != b.GetTag("RenderType", false) ||
                !a.shaderKeywords.OrderBy(k => k).SequenceEqual(b.shaderKeywords.OrderBy(k => k))) return false;
            // The shaders are already known to be the same here, so a pass name taken from `a`
            // also exists on `b`.
            for (int pass = 0; pass < a.passCount; pass++)
            {
                string name = a.GetPassName(pass);
                if (a.GetShaderPassEnabled(name) != b.GetShaderPassEnabled(name)) return false;
            }
            Shader shader = a.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                int id = shader.GetPropertyNameId(i);
                switch (shader.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color: if (!a.GetColor(id).Equals(b.GetColor(id))) return false; break;
                    case ShaderPropertyType.Vector: if (!a.GetVector(id).Equals(b.GetVector(id))) return false; break;
                    case ShaderPropertyType.Float:
                    // Float and Range properties are both read with `GetFloat`. `float.Equals`
                    // treats two NaN values as equal, unlike `==`.
                    case ShaderPropertyType.Range: if (!a.GetFloat(id).Equals(b.GetFloat(id))) return false; break;
                    case ShaderPropertyType.Int: if (a.GetInteger(id) != b.GetInteger(id)) return false; break;
                    case ShaderPropertyType.Texture:
                        // Textures are compared by reference together with their offset and scale,
                        // so the same texture tiled differently makes the materials unequal.
                        if (a.GetTexture(id) != b.GetTexture(id) ||
                            !a.GetTextureOffset(id).Equals(b.GetTextureOffset(id)) ||
                            !a.GetTextureScale(id).Equals(b.GetTextureScale(id))) return false;
                        break;
                    // Any property type not handled above makes the materials unequal.
                    default: return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the merged instance arrays only when the submitted batch list differs from the
        /// cached one, item by item by reference, and returns whether a merged set exists.
        /// </summary>
        private bool PrepareUnifiedCrystalSources()
        {
            bool compatibleCache = crystalUnifiedSources.Count == submittedCrystalBatches.Count;
            if (compatibleCache)
            {
                for (int i = 0; i < crystalUnifiedSources.Count; i++)
                {
                    if (!ReferenceEquals(crystalUnifiedSources[i], submittedCrystalBatches[i])) { compatibleCache = false; break; }
                }
            }
            // The same batches in the same order reuse the previous result, including a previous
            // false.
            if (compatibleCache) return crystalUnifiedCompatible;

            crystalUnifiedSources.Clear();
            crystalUnifiedSources.AddRange(submittedCrystalBatches);
            crystalUnifiedCompatible = false;
            crystalUnifiedMatrices = null;
            crystalUnifiedPreviousNames.Clear();
            // Clearing the membership revisions forces `TryDrawUnifiedCrystal` to treat
            // compatibility as changed and refill `crystalUnifiedKeys`, which this method
            // allocates but does not fill.
            crystalUnifiedMembership.Clear();
            crystalUnifiedPlanner.Invalidate();
            crystalUnifiedKinds.Clear();
            crystalUnifiedMaterials.Clear();
            if (crystalUnifiedSources.Count == 0) return false;
            // Matrices are concatenated in source order. For sources with 3 and 5 panes, total is
            // 8, and the second source's panes land at indices 3 to 7.
            int total = crystalUnifiedSources.Sum(state => state.matrices.Length);
            int destination = 0;
            crystalUnifiedMatrices = new Matrix4x4[total];
            crystalUnifiedBounds = new Bounds[total];
            crystalUnifiedKeys = new string[total];
            foreach (CrystalBatchState state in crystalUnifiedSources)
            {
                // A kind is the index of the first earlier batch with the same mesh and an equal
                // material, so batches that differ only as material instances share one kind and
                // one representative.
                int kind = crystalUnifiedMaterials.FindIndex(other => other.source.mesh == state.source.mesh && EqualCrystalMaterials(other.material, state.material));
                if (kind < 0) { kind = crystalUnifiedMaterials.Count; crystalUnifiedMaterials.Add(state); }
                crystalUnifiedKinds.Add(state, kind);
                Array.Copy(state.matrices, 0, crystalUnifiedMatrices, destination, state.matrices.Length);
                Array.Copy(state.bounds, 0, crystalUnifiedBounds, destination, state.bounds.Length);
                destination += state.matrices.Length;
            }
            crystalUnifiedCompatible = true;
            return true;
        }

        private bool TryDrawUnifiedCrystal(Camera camera, double sceneStarted)
        {
            // Legacy renderers submitted this frame take priority. The reason strings record why
            // the instanced path declined.
            if (submittedCrystalVisuals.Count != 0) { crystalUnifiedRejectReason = "legacy"; return false; }
            if (!PrepareUnifiedCrystalSources()) { crystalUnifiedRejectReason = "materials-or-duplicates"; return false; }
            crystalUnifiedRejectReason = "none";
            if (crystalUnifiedSources[0].singlePassMaterial == null) { crystalUnifiedRejectReason = "shader"; return false; }
            crystalFrameUnified = true;
            // Time since sceneStarted is added to both the scene and plan totals before the
            // reflection refresh is timed on its own.
            double afterScene = (Time.realtimeSinceStartupAsDouble - sceneStarted) * 1000.0;
            crystalFrameSceneMs += afterScene; crystalFramePlanMs += afterScene;
            double start = Time.realtimeSinceStartupAsDouble;
            // Reflections are refreshed before bindings are read, since each binding's probes and
            // weight feed the key below.
            foreach (CrystalBatchState state in crystalUnifiedSources) RefreshCrystalReflections(state);
            crystalFrameReflectionMs += (Time.realtimeSinceStartupAsDouble - start) * 1000.0;

            start = Time.realtimeSinceStartupAsDouble;
            crystalUnifiedReflections.Clear();
            crystalUnifiedBlockNames.Clear();
            crystalUnifiedBlocks.Clear();
            crystalUnifiedDrawSources.Clear();
            foreach (CrystalBatchState state in crystalUnifiedSources)
            {
                foreach (var binding in state.bindings)
                {
                    // Bindings with the same kind, the same two probe instance IDs (0 for a
                    // missing probe), the same weight and the same probe bounds collapse into one
                    // key, and so into one draw group.
                    CrystalUnifiedBindingKey key = new CrystalUnifiedBindingKey { kind = crystalUnifiedKinds[state], reflection = new CrystalReflectionKey { first = binding.first == null ? 0 : binding.first.GetInstanceID(), second = binding.second == null ? 0 : binding.second.GetInstanceID(), weight = binding.weight, firstBounds = binding.firstBounds, secondBounds = binding.secondBounds } };
                    string name;
                    if (!crystalUnifiedReflections.TryGetValue(key, out name))
                    {
                        int index = crystalUnifiedReflections.Count;
                        // Name strings are kept in `crystalUnifiedNames` across frames, so group N
                        // reuses the string "unified:N" instead of building a new one each frame.
                        if (index == crystalUnifiedNames.Count) crystalUnifiedNames.Add("unified:" + index.ToString());
                        name = crystalUnifiedNames[index];
                        crystalUnifiedReflections.Add(key, name);
                        // The first binding block seen for a key supplies the probe data for the
                        // whole group, and the kind's representative batch supplies the material
                        // and mesh.
                        crystalUnifiedBlocks.Add(name, binding.block);
                        crystalUnifiedDrawSources.Add(name, crystalUnifiedMaterials[crystalUnifiedKinds[state]]);
                    }
                    crystalUnifiedBlockNames[binding.block] = name;
                }
            }
            // Comparing counts catches block entries that disappeared, which the loop below,
            // seeing only current entries, cannot.
            bool compatibilityChanged = crystalUnifiedPreviousNames.Count != crystalUnifiedBlockNames.Count;
            foreach (var item in crystalUnifiedBlockNames)
            {
                string previousName;
                if (!crystalUnifiedPreviousNames.TryGetValue(item.Key, out previousName) || previousName != item.Value) compatibilityChanged = true;
            }
            foreach (CrystalBatchState state in crystalUnifiedSources)
            {
                int revision;
                // A changed reflection membership revision on any batch also forces the per-pane
                // keys to be rebuilt.
                if (!crystalUnifiedMembership.TryGetValue(state, out revision) || revision != state.reflectionMembershipRevision) compatibilityChanged = true;
            }
            if (compatibilityChanged)
            {
                int destination = 0;
                foreach (CrystalBatchState state in crystalUnifiedSources)
                    for (int i = 0; i < state.matrices.Length; i++)
                    {
                        // Each pane's reflection key indexes its batch's blocks, and that block's
                        // group name is written at the pane's position in the merged arrays. Every
                        // block a pane refers to must appear among the bindings, or the lookup
                        // throws.
                        string name = crystalUnifiedBlockNames[state.blocks[state.paneReflectionKeys[i]]]; crystalUnifiedKeys[destination++] = name;
                    }
                // Keys are rewritten only when the mapping changed. The planner is told so it
                // regroups instead of reusing cached compatibility.
                crystalUnifiedPlanner.InvalidateCompatibility();
                crystalUnifiedPreviousNames.Clear();
                foreach (var item in crystalUnifiedBlockNames) crystalUnifiedPreviousNames.Add(item.Key, item.Value);
                foreach (CrystalBatchState state in crystalUnifiedSources) crystalUnifiedMembership[state] = state.reflectionMembershipRevision;
            }
            crystalUnifiedPlanner.KnownAllUnlit = true; crystalUnifiedPlanner.AllowSinglePass = true;
            CrystalBatchState first = crystalUnifiedSources[0];
            // The planner gets the merged matrices, bounds and per-pane group names and returns
            // batches, each tagged with the group name it belongs to.
            List<CrystalBatchPlanner.Batch> batches = crystalUnifiedPlanner.PlanIndexed(camera, first.source.mesh, crystalUnifiedMatrices, crystalUnifiedBounds, crystalUnifiedKeys, crystalVisibleExternalBounds);
            double afterGroup = (Time.realtimeSinceStartupAsDouble - start) * 1000.0; crystalFrameGroupingMs += afterGroup; crystalFramePlanMs += afterGroup;
            crystalFrameBatches += batches.Count; start = Time.realtimeSinceStartupAsDouble;
            foreach (CrystalBatchPlanner.Batch batch in batches)
            {
                // Only batches the planner marks single-pass are counted as fast, but every batch
                // is drawn with the group's single-pass material.
                if (batch.singlePass) { crystalFrameFastBatches++; crystalFrameFastPanes += batch.matrices.Count; }
                first = crystalUnifiedDrawSources[batch.compatibility];
                // Light probes are `CustomProvided` because the ambient spherical harmonics are
                // written into the property block by `PrepareCrystalFastBlock`. Shadows are
                // received but not cast.
                RenderParams parameters = new RenderParams(first.singlePassMaterial) { camera = camera, worldBounds = batch.bounds, matProps = PrepareCrystalFastBlock(crystalUnifiedBlocks[batch.compatibility], batch.matrices.Count, batch.bounds), shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true, lightProbeUsage = LightProbeUsage.CustomProvided, reflectionProbeUsage = ReflectionProbeUsage.BlendProbes };
                Graphics.RenderMeshInstanced(in parameters, first.source.mesh, 0, batch.Instances, batch.matrices.Count, 0);
            }
            crystalFrameSubmitMs += (Time.realtimeSinceStartupAsDouble - start) * 1000.0;
            return true;
        }

        /// <summary>
        /// Fills one shared property block with a group's two reflection probe slots, the simple
        /// lights for the batch bounds and the cached ambient lighting vectors, and returns that
        /// same instance on every call.
        /// </summary>
        private MaterialPropertyBlock PrepareCrystalFastBlock(MaterialPropertyBlock source, int count, Bounds bounds)
        {
            if (crystalUnifiedFastBlock == null)
            {
                crystalUnifiedFastBlock = new MaterialPropertyBlock();
                crystalSharedAmbientBlock = new MaterialPropertyBlock();
                // The arrays hold 1023 entries, which is the per-call instance limit of
                // `Graphics.RenderMeshInstanced`.
                crystalUnifiedAmbient = new SphericalHarmonicsL2[1023];
                crystalUnifiedOcclusion = new Vector4[1023]; for (int i = 0; i < 1023; i++) crystalUnifiedOcclusion[i] = Vector4.one;
                // Five IDs are stored per probe slot at offset slot*5: cube texture, HDR, box min,
                // box max and probe position. For example, `unity_SpecCube1_BoxMax` is at index 8.
                crystalUnifiedProbeIds = new int[10];
                for (int slot = 0; slot < 2; slot++)
                {
                    string prefix = "unity_SpecCube" + slot.ToString();
                    int offset = slot * 5;
                    crystalUnifiedProbeIds[offset] = Shader.PropertyToID(prefix);
                    crystalUnifiedProbeIds[offset + 1] = Shader.PropertyToID(prefix + "_HDR");
                    crystalUnifiedProbeIds[offset + 2] = Shader.PropertyToID(prefix + "_BoxMin");
                    crystalUnifiedProbeIds[offset + 3] = Shader.PropertyToID(prefix + "_BoxMax");
                    crystalUnifiedProbeIds[offset + 4] = Shader.PropertyToID(prefix + "_ProbePosition");
                }
            }
            SphericalHarmonicsL2 ambient = RenderSettings.ambientProbe;
            // The ambient vectors are recomputed only when `RenderSettings.ambientProbe` changes
            // or on the first call.
            if (!crystalUnifiedAmbientReady || !ambient.Equals(crystalUnifiedAmbientValue))
            {
                crystalUnifiedAmbient[0] = ambient;
                // Unity converts the spherical harmonics into its seven shader coefficient arrays
                // on a scratch block. The first element of each is read back and cached so later
                // calls just copy seven vectors.
                crystalSharedAmbientBlock.CopySHCoefficientArraysFrom(crystalUnifiedAmbient, 0, 0, 1);
                for (int i = 0; i < 7; i++)
                {
                    crystalSharedAmbientReadback.Clear(); crystalSharedAmbientBlock.GetVectorArray(CrystalSharedAmbientNames[i], crystalSharedAmbientReadback); crystalSharedAmbientVectors[i] = crystalSharedAmbientReadback[0];
                }
                crystalUnifiedAmbientValue = ambient; crystalUnifiedAmbientReady = true;
            }
            // Clearing is needed because the probe texture is set only when non-null, and
            // otherwise the previous group's texture would remain in the shared block.
            crystalUnifiedFastBlock.Clear();
            for (int slot = 0; slot < 2; slot++)
            {
                int offset = slot * 5;
                Texture probe = source.GetTexture(crystalUnifiedProbeIds[offset]);
                if (probe != null) crystalUnifiedFastBlock.SetTexture(crystalUnifiedProbeIds[offset], probe);
                // Fields 1 to 4 (HDR, box min, box max, position) are always copied from the
                // source block, even when the slot's texture is missing.
                for (int field = 1; field < 5; field++) crystalUnifiedFastBlock.SetVector(crystalUnifiedProbeIds[offset + field], source.GetVector(crystalUnifiedProbeIds[offset + field]));
            }
            SetCrystalSimpleLights(crystalUnifiedFastBlock, bounds);
            for (int i = 0; i < 7; i++) crystalUnifiedFastBlock.SetVector(CrystalSharedAmbientNames[i], crystalSharedAmbientVectors[i]);
            return crystalUnifiedFastBlock;
        }

        /// <summary>
        /// Resets every cache of the instanced path, including the reusable name strings, so the
        /// next preparation starts from nothing.
        /// </summary>
        private void DisposeCrystalUnifiedVisual()
        {
            crystalUnifiedSources.Clear(); crystalUnifiedMatrices = null; crystalUnifiedCompatible = false;
            crystalUnifiedKeys = null; crystalUnifiedBounds = null; crystalUnifiedKinds.Clear(); crystalUnifiedMaterials.Clear();
            crystalUnifiedDrawSources.Clear(); crystalUnifiedReflections.Clear(); crystalUnifiedBlockNames.Clear(); crystalUnifiedBlocks.Clear(); crystalUnifiedNames.Clear(); crystalUnifiedPlanner.Invalidate(); crystalUnifiedPreviousNames.Clear(); crystalUnifiedMembership.Clear();
        }

        /// <summary>
        /// Builds, once per crystal window group, one child `GameObject` under root for each pane
        /// matrix. Each child is created with rendering forced off and is shown later through
        /// `SetLegacyCrystalCameraVisibility`.
        /// </summary>
        private void BuildLegacyCrystalVisuals(GameObject root, IEnumerable<GpuDrawGroup> groups)
        {
            // Scene objects are never constructed on a dedicated server.
            if (root == null || (ZNet.instance != null && ZNet.instance.IsDedicated())) return;
            foreach (GpuDrawGroup group in groups)
            {
                if (!IsCrystalWindowGroup(group) || group.crystalRenderers != null) continue;
                group.crystalRenderers = new List<MeshRenderer>();
                foreach (Matrix4x4[] chunk in group.chunks) foreach (Matrix4x4 worldMatrix in chunk)
                {
                    // Pane matrices are in world space and must be expressed relative to root,
                    // because the children are parented without keeping world position.
                    Matrix4x4 local = root.transform.worldToLocalMatrix * worldMatrix;
                    GameObject child = new GameObject("PUP_CrystalVisual"); child.transform.SetParent(root.transform, false);
                    child.transform.localPosition = local.GetColumn(3);
                    Vector3 column0 = local.GetColumn(0), column1 = local.GetColumn(1), column2 = local.GetColumn(2);
                    Vector3 scale = new Vector3(column0.magnitude, column1.magnitude, column2.magnitude);
                    // A negative determinant means the matrix mirrors, and the mirror is put on x.
                    // Matrix columns (-1,0,0), (0,1,0), (0,0,1) give magnitudes (1,1,1) and
                    // determinant -1, so the scale becomes (-1,1,1).
                    if (local.determinant < 0.0f) scale.x = -scale.x;
                    // Rotation is rebuilt from the z and y columns, which `LookRotation`
                    // normalises, so the non-uniform scale set next does not skew it.
                    child.transform.localRotation = Quaternion.LookRotation(column2, column1);
                    child.transform.localScale = scale;
                    child.AddComponent<MeshFilter>().sharedMesh = group.mesh;
                    MeshRenderer renderer = child.AddComponent<MeshRenderer>(); renderer.sharedMaterial = group.material;
                    renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = true; renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes; renderer.lightProbeUsage = LightProbeUsage.BlendProbes; renderer.forceRenderingOff = true;
                    child.AddComponent<CrystalVisualMarker>(); group.crystalRenderers.Add(renderer);
                }
                BatchCrystalGeometry(root, group);
            }
        }
        /// <summary>
        /// Only a single-submesh mesh drawn as submesh 0 with a material whose normalised name is
        /// "crystal_window", in any letter case, counts as a crystal window group.
        /// </summary>
        private static bool IsCrystalWindowGroup(GpuDrawGroup group) => group != null && group.mesh != null && group.mesh.subMeshCount == 1 && group.subMesh == 0 &&
            group.material != null && NormalizeMaterialName(group.material.name).Equals("crystal_window", StringComparison.OrdinalIgnoreCase);
        private void BatchCrystalGeometry(GameObject root, GpuDrawGroup group)
        {
            // Static batching needs a readable mesh and at least two objects.
            if (!group.mesh.isReadable || group.crystalRenderers.Count < 2) return;
            group.crystalStaticMeshes = new List<Mesh>();
            // Renderers are combined in chunks of 64, and a lone leftover is skipped. With 129
            // renderers, the chunks are 64, 64 and 1, and the last stays a separate renderer.
            for (int first = 0; first < group.crystalRenderers.Count; first += 64)
            {
                int count = Math.Min(64, group.crystalRenderers.Count - first);
                if (count < 2) continue;
                GameObject[] objects = new GameObject[count];
                for (int i = 0; i < count; i++) objects[i] = group.crystalRenderers[first + i].gameObject;
                try { StaticBatchingUtility.Combine(objects, root); }
                catch (Exception exception) { Logger.LogWarning("Crystal static batching unavailable; retaining native renderers: " + exception.Message); return; }
                finally
                {
                    foreach (GameObject value in objects)
                    {
                        Mesh combined = value.GetComponent<MeshFilter>().sharedMesh;
                        // Only meshes created by batching are collected. The group's own shared
                        // mesh is left out so it is never destroyed with them.
                        if (combined != null && combined != group.mesh && !group.crystalStaticMeshes.Contains(combined)) group.crystalStaticMeshes.Add(combined);
                    }
                }
            }
        }
        /// <summary>
        /// The renderers are hidden before the list is cleared. Clearing first would leave them
        /// with rendering enabled and no way to reach them.
        /// </summary>
        private void ResetLegacyCrystalSubmission() { SetLegacyCrystalCameraVisibility(crystalVisualCamera, false); submittedCrystalVisuals.Clear(); crystalVisualCamera = null; }
        /// <summary>
        /// Remembers the camera and adds the group's live renderers to the submitted list. A
        /// non-empty submitted list makes `TryDrawUnifiedCrystal` reject the frame with "legacy".
        /// </summary>
        private bool SubmitLegacyCrystalVisuals(GpuDrawGroup group, Camera camera)
        {
            if (camera == null || group.crystalRenderers == null) return false;
            crystalVisualCamera = camera;
            foreach (MeshRenderer renderer in group.crystalRenderers)
                if (renderer != null) { if (!renderer.enabled) renderer.enabled = true; submittedCrystalVisuals.Add(renderer); }
            return true;
        }
        private void SetLegacyCrystalCameraVisibility(Camera camera, bool visible)
        {
            // Renderers are visible only for the camera they were submitted with. The cached flag
            // makes repeated calls with the same outcome skip the loop.
            bool value = visible && camera == crystalVisualCamera; if (value == crystalVisualsVisible) return; crystalVisualsVisible = value;
            foreach (MeshRenderer renderer in submittedCrystalVisuals) if (renderer != null) renderer.forceRenderingOff = !value;
        }
        private void DestroyLegacyCrystalVisuals(IEnumerable<GpuDrawGroup> groups)
        {
            foreach (GpuDrawGroup group in groups) if (group?.crystalRenderers != null)
            {
                // Each renderer is hidden and disabled before it is destroyed and is removed from
                // the submitted list, so no later visibility pass touches it.
                foreach (MeshRenderer renderer in group.crystalRenderers) if (renderer != null) { renderer.forceRenderingOff = true; renderer.enabled = false; submittedCrystalVisuals.Remove(renderer); UnityEngine.Object.Destroy(renderer.gameObject); }
                group.crystalRenderers = null;
                if (group.crystalStaticMeshes != null) { foreach (Mesh mesh in group.crystalStaticMeshes) if (mesh != null) UnityEngine.Object.Destroy(mesh); group.crystalStaticMeshes = null; }
            }
        }

        /// <summary>
        /// Prepares collision for at most 16 queued guards per call on a dedicated server and stops
        /// once 2 ms have passed.
        /// </summary>
        private void MaintainDedicatedCollisionLoading()
        {
            if (ZNet.instance == null || !ZNet.instance.IsDedicated()) return;
            float startedAt = Time.realtimeSinceStartup;
            int count = Mathf.Min(dedicatedCollisionQueue.Count, 16);
            for (int i = 0; i < count; i++)
            {
                ZoneBodyGuard guard = dedicatedCollisionQueue.Dequeue();
                if (guard == null) continue;
                // Each guard goes back to the end of the queue, giving round-robin preparation.
                // Null entries are dropped by not being re-queued.
                dedicatedCollisionQueue.Enqueue(guard);
                guard.PrepareDedicatedCollision();
                if (Time.realtimeSinceStartup - startedAt >= 0.002f) break;
            }
        }
        /// <summary>
        /// True only when the support cell for key is current, complete and active, and every
        /// support shape near point has an enabled, active collision proxy.
        /// </summary>
        private bool HasPreparedDedicatedCollision(Vector2Int key, Vector3 point, float radius)
        {
            PlantSupportCell cell;
            if (!plantSupports.TryGetValue(key, out cell) || !PlantSupportCellCurrent(key, cell) || cell.incomplete || cell.root == null || !cell.root.activeInHierarchy) return false;
            // The query box side is twice the radius but at least 0.1. Tiles are 8 units wide, so
            // point x 15 with radius 2 spans x 13 to 17 and tile columns 1 to 2.
            Bounds query = new Bounds(point, Vector3.one * Mathf.Max(0.1f, radius * 2.0f));
            for (int x = Mathf.FloorToInt(query.min.x / 8f); x <= Mathf.FloorToInt(query.max.x / 8f); x++)
                for (int z = Mathf.FloorToInt(query.min.z / 8f); z <= Mathf.FloorToInt(query.max.z / 8f); z++)
                {
                    List<PlantSupportShape> shapes;
                    if (!cell.tiles.TryGetValue(new Vector2Int(x, z), out shapes)) continue;
                    foreach (PlantSupportShape shape in shapes) if (shape.bounds.Intersects(query) && (shape.proxy == null || !shape.proxy.enabled || !shape.proxy.gameObject.activeInHierarchy)) return false;
                }
            return true;
        }

        /// <summary>
        /// Records, once, which material names and mesh source keys map to more than one distinct
        /// asset among the scene prefabs.
        /// </summary>
        private void IndexExpandedAssets()
        {
            if (expandedAmbiguousAssets != null) return;
            expandedAmbiguousAssets = new HashSet<string>(StringComparer.Ordinal);
            var meshSources = new Dictionary<string, Mesh>(StringComparer.Ordinal);
            var materialSources = new Dictionary<string, Material>(StringComparer.Ordinal);
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh = filter.sharedMesh; MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    if (mesh == null || renderer == null) continue;
                    Material[] materials = renderer.sharedMaterials;
                    // Only submeshes that have a material slot are indexed.
                    int subMeshes = Math.Min(mesh.subMeshCount, materials.Length);
                    for (int subMesh = 0; subMesh < subMeshes; subMesh++)
                    {
                        Material material = materials[subMesh]; if (material == null) continue;
                        string materialKey = NormalizeMaterialName(material.name);
                        Material oldMaterial;
                        // The first material seen under a normalised name is kept, and any
                        // different material under that name marks "material:" plus the name as
                        // ambiguous.
                        if (materialSources.TryGetValue(materialKey, out oldMaterial) && oldMaterial != material) expandedAmbiguousAssets.Add("material:" + materialKey); else materialSources[materialKey] = material;
                        // The mesh key combines normalised mesh name, vertex count, submesh count,
                        // bounds size, submesh index and material name. Two different meshes
                        // yielding the same key mark that key ambiguous.
                        string key = GetGpuSourceKey(NormalizeMeshName(mesh.name), mesh.vertexCount, mesh.subMeshCount, mesh.bounds.size, subMesh, materialKey);
                        Mesh oldMesh;
                        if (meshSources.TryGetValue(key, out oldMesh) && oldMesh != mesh) expandedAmbiguousAssets.Add(key); else meshSources[key] = mesh;
                    }
                }
            }
        }
        private void ConfigureExpandedStatic(ConfigFile config)
        {
            // Automatic saving is turned off so the bind, remove and save below write the file
            // once. The original setting is restored in finally, even on failure.
            bool saveOnSet = config.SaveOnConfigSet; config.SaveOnConfigSet = false;
            try
            {
                var old = config.Bind("Experimental", "ExpandedStaticBaking", false);
                // The old experimental value is only the default here. If the file already holds a
                // value for the new key, BepInEx loads that value instead.
                expandedStaticBaking = config.Bind("Baking", "OtherGamePrefabs", old.Value, "Bake other game prefabs: supported world-building pieces (ruins, camps and fortresses), plus simple networked static meshes. Audited building durability/drop components and LOD0 are supported; functional objects and unknown behaviours are excluded. Material and damaged-piece filters apply. Host/server must enable this option. Existing baked objects remain restorable when disabled. All peers must use the same PUP FPS version.");
                config.Remove(old.Definition);
                config.Save();
            }
            finally { config.SaveOnConfigSet = saveOnSet; }
        }
        /// <summary>
        /// A Piece, when present, is used in place of the network view.
        /// </summary>
        private static Component TargetRoot(ZNetView view, Piece piece) { return piece != null ? (Component)piece : view; }
        private static Component PrefabVisualRoot(GameObject prefab)
        {
            if (prefab == null) return null;
            Piece piece = prefab.GetComponent<Piece>();
            // A reference comparison is used here, not Unity's overloaded null check.
            return ReferenceEquals(piece, null) ? (Component)prefab.GetComponent<ZNetView>() : piece;
        }
        /// <summary>
        /// False when the option has not been bound yet.
        /// </summary>
        private bool ExpandedStaticEnabled { get { return expandedStaticBaking != null && expandedStaticBaking.Value; } }
        /// <summary>
        /// Roots without a Piece qualify, and so do pieces registered as added by
        /// MoreVanillaBuildPrefabs.
        /// </summary>
        internal static bool IsExpandedStaticRoot(GameObject root) { return root != null && (root.GetComponent<Piece>() == null || IsMoreVanillaAddedPiece(root)); }
        private static bool IsMoreVanillaAddedPiece(GameObject root)
        {
            if (!moreVanillaRegistryChecked)
            {
                // The assembly search runs only once. A missing assembly, type or field leaves the
                // field info null, and every later call returns false.
                moreVanillaRegistryChecked = true;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.GetName().Name != "MoreVanillaBuildPrefabs") continue;
                    // Either of the two manager type names is accepted, and the static field may
                    // be public or non-public.
                    Type manager = assembly.GetType("MVBP.PrefabManagement.MVPrefabManager") ?? assembly.GetType("MVBP.PrefabManagement.ZNetPrefabManager");
                    moreVanillaAddedPieces = manager?.GetField("AddedPieceComponent", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    break;
                }
            }
            if (moreVanillaAddedPieces == null) return false;
            var registry = moreVanillaAddedPieces.GetValue(null) as HashSet<string>;
            // The seven-character "(Clone)" suffix is removed, so "stone_wall(Clone)" is looked up
            // as "stone_wall". A registry that is not a `HashSet<string>` gives false.
            string name = root.name; if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7);
            return registry != null && registry.Contains(name);
        }
    }
}
