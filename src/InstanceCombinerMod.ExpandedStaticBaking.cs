/*
 * Decides whether a persistent static world object can be replaced by a baked copy, and supplies
 * the geometry that copy uses. CanBakeExpandedStatic checks the ZDO's wear and fracture state, the
 * network transform and the described parts, and caches each part's mesh and material. When a live
 * instance exists, its colliders and visuals must also match the prefab snapshot. The visual and
 * collider selectors pick children by wear branch or, for the fractured stone building, by a bit
 * mask of standing areas read from per-area Health values. BuildExpandedStaticShadows turns baked
 * records into shadow-only renderers under a root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Runs the cheaper checks first and stops at the first failure, leaving a short code in
        /// reason; on success reason is null. The prefab's parts are written into the caches before
        /// the live instance is compared, so a rejection in the live comparison still leaves those
        /// cache entries in place.
        /// </summary>
        private bool CanBakeExpandedStatic(GameObject prefab, ZDO zdo, GameObject live, out string reason)
        {
            reason = "disabled";
            // A multiplayer guest passes this gate even when the option is off, and it also skips
            // the material and damage filter below.
            if (!ExpandedStaticEnabled && !IsMultiplayerGuest()) return false;
            if (!IsExpandedStaticRoot(prefab) || zdo == null || !zdo.Persistent) { reason = "not-persistent-static-root"; return false; }
            if (!IsMultiplayerGuest() && !IsNewBakeAllowed(prefab, zdo)) { reason = "material-or-damage-filter"; return false; }
            byte state = CaptureWearState(prefab, zdo);
            long fractureState = CaptureFractureState(prefab, zdo);
            // CaptureFractureState returns 0 for a malformed area layout or for a NaN or infinite
            // health, so a fractured building with state 0 cannot be described.
            if (IsFracturedBuilding(prefab) && fractureState == 0) { reason = "invalid-fracture-state"; return false; }
            var parts = new List<ExperimentalStaticEligibility.Part>();
            if (!ExperimentalStaticEligibility.TryDescribeSnapshot(prefab, WorldBuildingCatalog.Contains(prefab), state, fractureState, out parts, out reason)) return false;
            var networkScale = GetDedicatedZdoScale(zdo);
            var liveMatrix = Matrix4x4.TRS(zdo.GetPosition(), zdo.GetRotation(), networkScale);
            // Zero or negative scale on any axis is rejected outright. The matrix check also
            // rejects mirrored transforms, because their determinant is negative.
            if (networkScale.x <= 0f || networkScale.y <= 0f || networkScale.z <= 0f || !FiniteStaticTransform(liveMatrix)) { reason = "invalid-network-transform"; return false; }
            IndexExpandedAssets();
            foreach (var part in parts)
            {
                // Render queues above 2500 are Unity's transparent range, so those parts are
                // refused.
                if (part.Material.renderQueue > 2500) { reason = "transparent-material"; return false; }
                // A material name or mesh key recorded as ambiguous blocks the bake, so such parts
                // are never written into the caches below.
                if (expandedAmbiguousAssets.Contains("material:" + NormalizeMaterialName(part.Material.name)) || expandedAmbiguousAssets.Contains(GetGpuSourceKey(NormalizeMeshName(part.Mesh.name), part.Mesh.vertexCount, part.Mesh.subMeshCount, part.Mesh.bounds.size, part.Submesh, NormalizeMaterialName(part.Material.name)))) { reason = "ambiguous-cache-asset"; return false; }
                EnsureGpuSourceCache();
                if (materialAssetCache == null) materialAssetCache = new Dictionary<string, Material>(StringComparer.Ordinal);
                var materialName = NormalizeMaterialName(part.Material.name);
                // Unlike IndexGpuSource, this assignment overwrites any existing entry for the key
                // with this part's mesh and material.
                gpuSourceCache[GetGpuSourceKey(NormalizeMeshName(part.Mesh.name), part.Mesh.vertexCount, part.Mesh.subMeshCount, part.Mesh.bounds.size, part.Submesh, materialName)] = new ValueTuple<Mesh, Material>(part.Mesh, part.Material);
                materialAssetCache[materialName] = part.Material;
            }
            if (live != null)
            {
                // Colliders are compared using the prefab's wear or fracture branch against the
                // live object's visible branch. A live object showing a different branch than the
                // ZDO state implies fails here.
                if (!SameStaticColliders(prefab, live, state, zdo.GetPosition(), fractureState))
                {
                    // The live side is described with state 0 because its branches are already
                    // applied. Each side lists only its first four colliders.
                    reason = "live-collider-state; prefab=" + DescribeStaticColliders(prefab, state) + "; live=" + DescribeStaticColliders(live, 0);
                    return false;
                }
                var liveParts = new List<ExperimentalStaticEligibility.Part>();
                if (!ExperimentalStaticEligibility.TryDescribeRegistered(live, WorldBuildingCatalog.Contains(prefab), out liveParts, out reason)) return false;
                // Parts are compared by index, so both descriptions must list them in the same
                // order. A count mismatch alone is enough to reject.
                if (liveParts.Count != parts.Count) { reason = "live-visual-state"; return false; }
                for (int i = 0; i < parts.Count; i++)
                    if (parts[i].Mesh != liveParts[i].Mesh || parts[i].Material != liveParts[i].Material || parts[i].Submesh != liveParts[i].Submesh || parts[i].Shadows != liveParts[i].Shadows || !Approximately(RecordRelativeMatrix(parts[i].Source, prefab, zdo.GetPosition()), liveParts[i].LocalMatrix))
                    { reason = "live-visual-state"; return false; }
            }
            reason = null;
            return true;
        }
        private static bool FiniteStaticTransform(Matrix4x4 matrix)
        {
            // Example: a uniform scale of 2 gives determinant 8 and passes. Scale (1,1,-1) gives
            // -1, and a scale of 0.001 on each axis gives 1e-9; both are rejected.
            for (int i = 0; i < 16; i++) if (float.IsNaN(matrix[i]) || float.IsInfinity(matrix[i])) return false;
            return matrix.determinant > 0.000001f;
        }
        private static bool SameStaticColliders(GameObject prefab, GameObject live, byte wearState, Vector3 position, long fractureState)
        {
            // Colliders are paired by their order in the hierarchy, including inactive ones, so
            // the prefab and the live object must share the same child layout.
            var prefabColliders = prefab.GetComponentsInChildren<Collider>(true); var liveColliders = live.GetComponentsInChildren<Collider>(true);
            if (prefabColliders.Length != liveColliders.Length) return false;
            for (int i = 0; i < prefabColliders.Length; i++)
            {
                var a = prefabColliders[i]; var b = liveColliders[i];
                // A collider outside the prefab's active branch must also be outside the live
                // object's visible branch; for such a pair only the type has to match.
                bool aBranch = fractureState != 0 ? FractureBranch(a.transform, prefab, fractureState, false) : IsReplacementBranchForState(a.transform, prefab, wearState);
                bool bBranch = ExperimentalStaticEligibility.VisibleBranch(b.transform, live.transform);
                if (a.GetType() != b.GetType() || aBranch != bBranch) return false;
                if (!aBranch) continue;
                if (a.enabled != b.enabled || a.isTrigger != b.isTrigger || !SameStaticPhysicsMaterial(a.sharedMaterial, b.sharedMaterial) || a.gameObject.layer != b.gameObject.layer || !Approximately(RecordRelativeMatrix(a.transform, prefab, position), ExperimentalStaticEligibility.RelativeMatrix(b.transform, live.transform))) return false;
                // The casts on b cannot fail, because the two colliders were already required to
                // have identical types.
                var ba = a as BoxCollider; if (ba != null && (ba.center != ((BoxCollider)b).center || ba.size != ((BoxCollider)b).size)) return false;
                var sa = a as SphereCollider; if (sa != null && (sa.center != ((SphereCollider)b).center || sa.radius != ((SphereCollider)b).radius)) return false;
                var ca = a as CapsuleCollider; if (ca != null && (ca.center != ((CapsuleCollider)b).center || ca.radius != ((CapsuleCollider)b).radius || ca.height != ((CapsuleCollider)b).height || ca.direction != ((CapsuleCollider)b).direction)) return false;
                var ma = a as MeshCollider; if (ma != null && (ma.sharedMesh != ((MeshCollider)b).sharedMesh || ma.convex != ((MeshCollider)b).convex)) return false;
            }
            return true;
        }
        private static string DescribeStaticColliders(GameObject root, byte state)
        {
            var cols = root.GetComponentsInChildren<Collider>(true);
            // Builds a diagnostic string with the total collider count, then, for at most the
            // first four colliders, the name, type, flags, layer, branch, physics material values,
            // box extents and relative matrix.
            return cols.Length + ":" + string.Join(";", cols.Take(4).Select(c => c.name + "/" + c.GetType().Name + "/enabled=" + c.enabled + "/trigger=" + c.isTrigger + "/layer=" + c.gameObject.layer + "/branch=" + IsReplacementBranchForState(c.transform, root, state) + "/material=" + (c.sharedMaterial != null ? c.sharedMaterial.name + "/friction=" + c.sharedMaterial.staticFriction + "," + c.sharedMaterial.dynamicFriction + "/bounce=" + c.sharedMaterial.bounciness + "/combine=" + c.sharedMaterial.frictionCombine + "," + c.sharedMaterial.bounceCombine : "none") + ((c is BoxCollider) ? "/center=" + ((BoxCollider)c).center + "/size=" + ((BoxCollider)c).size : "") + "/matrix=" + ExperimentalStaticEligibility.RelativeMatrix(c.transform, root.transform).ToString("F3")));
        }
        private static bool Approximately(Matrix4x4 a, Matrix4x4 b)
        {
            // Each of the 16 elements may differ by at most 0.0001. Translation is held to the
            // same absolute tolerance as rotation and scale.
            for (int i = 0; i < 16; i++) if (Mathf.Abs(a[i] - b[i]) > 0.0001f) return false;
            return true;
        }
        /// <summary>
        /// Both wrappers pass 0 for the omitted wear and fracture values.
        /// </summary>
        internal static IEnumerable<MeshFilter> ExpandedStaticVisuals(Component root) { return ExpandedStaticVisualsForState(root, 0); }
        internal static IEnumerable<MeshFilter> ExpandedStaticVisualsForState(Component root, byte wearState) { return ExpandedStaticVisualsSnapshot(root, wearState, 0); }
        internal static IEnumerable<MeshFilter> ExpandedStaticVisualsSnapshot(Component root, byte wearState, long fractureState)
        {
            // A fracture state takes precedence over wear. Only mesh filters with a MeshRenderer
            // on a standing fracture branch, or on the intact base model, are returned.
            if (fractureState != 0)
            {
                return root.GetComponentsInChildren<MeshFilter>(true).Where(f => f.GetComponent<MeshRenderer>() != null && FractureBranch(f.transform, root.gameObject, fractureState, true));
            }
            // controlled holds every renderer named by any LOD level of an LOD group on the active
            // branch; first holds only the LOD 0 renderers.
            var controlled = new HashSet<Renderer>(); var first = new HashSet<Renderer>();
            foreach (var group in root.GetComponentsInChildren<LODGroup>(true).Where(g => IsReplacementBranchForState(g.transform, root.gameObject, wearState)))
            { var lods = group.GetLODs(); foreach (var lod in lods) foreach (var renderer in lod.renderers) if (renderer != null) controlled.Add(renderer); if (lods.Length != 0) foreach (var renderer in lods[0].renderers) if (renderer != null) first.Add(renderer); }
            // A renderer in LOD 0 is kept even when disabled. One used only by lower LODs is
            // dropped, and one outside any LOD group is kept only when enabled. The Where is
            // deferred, so the branch tests run when the result is enumerated.
            return root.GetComponentsInChildren<MeshFilter>(true).Where(f => { var m = f.GetComponent<MeshRenderer>(); return IsReplacementBranchForState(f.transform, root.gameObject, wearState) && m != null && (first.Contains(m) || (!controlled.Contains(m) && m.enabled)); });
        }
        /// <summary>
        /// The colliders a replacement takes from a source in the given wear and fracture state: a
        /// fracture state keeps its standing areas, otherwise the wear branch decides. The empty
        /// stair colliders a bake skips are left out here as well.
        /// </summary>
        private static IEnumerable<Collider> ReplacementCollidersSnapshot(GameObject root, byte wearState, long fractureState)
        {
            return root.GetComponentsInChildren<Collider>(true).Where(c => c != null && !ExperimentalStaticEligibility.IsEmptyStairCollider(root, c) && (fractureState != 0 ? FractureBranch(c.transform, root, fractureState, false) : IsReplacementBranchForState(c.transform, root, wearState)));
        }
        private void BuildExpandedStaticShadows(GameObject root, List<BakedRecord> rows)
        {
            // A direct child with the shadow prefix means shadows were already built for this
            // root, so a second call adds nothing.
            if (root == null || rows == null || root.transform.Cast<Transform>().Any(t => t.name.StartsWith("PUP_StaticShadow_"))) return;
            var byMaterial = new Dictionary<Material, List<CombineInstance>>();
            foreach (var row in rows)
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(row.prefabHash) : null;
                // Prefabs with a Piece component are skipped and get no shadow here.
                if (prefab == null || prefab.GetComponent<Piece>() != null) continue;
                var visualRoot = PrefabVisualRoot(prefab); if (visualRoot == null) continue;
                // Maps the record's world placement into the root's local space, so combined
                // vertices are stored relative to the root.
                var rootMatrix = root.transform.worldToLocalMatrix * Matrix4x4.TRS(row.position, row.rotation, row.scale);
                foreach (var filter in ExpandedStaticVisualsSnapshot(visualRoot, row.wearState, row.fractureState))
                {
                    var renderer = filter.GetComponent<MeshRenderer>(); if (renderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off || filter.sharedMesh == null) continue;
                    var relative = RecordRelativeMatrix(filter.transform, prefab, row.position);
                    bool mirrored = relative.determinant < 0f;
                    // Mirrored source geometry needs vanilla's renderer-owned winding convention;
                    // combining it into our forced shadow mesh turns the footprint into the inverse
                    // of the visible shape. The native renderer path handles that orientation.
                    if (mirrored || !filter.sharedMesh.isReadable || renderer.sharedMaterials.Any(m => m != null && m.shader != null && (m.shader.name == "Custom/Vegetation" || m.shader.name == "Custom/Creature" || m.shader.name == "Standard TwoSided")))
                    {
                        // Meshes that are not readable cannot be merged by CombineMeshes. They,
                        // mirrored geometry and the listed shaders each get their own shadow-only
                        // renderer sharing the source mesh and materials. The name uses the root's
                        // child count before this object is parented.
                        var shadowTransform = new GameObject("PUP_StaticShadow_GPU_" + root.transform.childCount).transform;
                        shadowTransform.SetParent(root.transform, false);
                        // The world matrix is used here instead of rootMatrix because the
                        // transform is set in world space. The non-mirrored case decomposes it
                        // into position, rotation and lossy scale.
                        var shadowWorld = Matrix4x4.TRS(row.position, row.rotation, row.scale) * RecordRelativeMatrix(filter.transform, prefab, row.position);
                        if (mirrored) ApplyWorldMatrix(shadowTransform, shadowWorld);
                        else { shadowTransform.position = shadowWorld.GetColumn(3); shadowTransform.rotation = shadowWorld.rotation; shadowTransform.localScale = shadowWorld.lossyScale; }
                        shadowTransform.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                        var shadowRenderer = shadowTransform.gameObject.AddComponent<MeshRenderer>();
                        shadowRenderer.sharedMaterials = renderer.sharedMaterials; shadowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly; shadowRenderer.receiveShadows = false;
                        continue;
                    }
                    for (int i = 0; i < filter.sharedMesh.subMeshCount && i < renderer.sharedMaterials.Length; i++)
                    {
                        // One merged list is built per material, so every submesh that shares a
                        // material lands in the same shadow batch. A submesh without a material
                        // casts no shadow.
                        var material = renderer.sharedMaterials[i]; if (material == null) continue; List<CombineInstance> combines; if (!byMaterial.TryGetValue(material, out combines)) byMaterial[material] = combines = new List<CombineInstance>();
                        combines.Add(new CombineInstance { mesh = filter.sharedMesh, subMeshIndex = i, transform = rootMatrix * RecordRelativeMatrix(filter.transform, prefab, row.position) });
                    }
                }
            }
            foreach (var group in byMaterial)
            {
                // Each material's list is split into chunks of at most 60000 vertices. The
                // do-while always takes at least one instance, so a single source over the limit
                // still forms its own chunk. Example: vertex counts 40000, 30000 and 20000 give
                // the chunks [40000] and [30000, 20000].
                int offset = 0; while (offset < group.Value.Count)
                {
                    var chunk = new List<CombineInstance>(); int vertices = 0;
                    do { var c = group.Value[offset++]; chunk.Add(c); vertices += c.mesh.vertexCount; } while (offset < group.Value.Count && vertices + group.Value[offset].mesh.vertexCount <= 60000);
                    // 32-bit indices keep the mesh valid when a chunk passes 65535 vertices, which
                    // an oversized single source can do.
                    var mesh = new Mesh { name = "PUP_StaticShadow", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                    // Submeshes merge into one, each instance's transform is applied, and no
                    // lightmap data is used.
                    mesh.CombineMeshes(chunk.ToArray(), true, true, false);
                    OwnRemoteColliderMesh(root, mesh);
                    // The name carries the chunk's end offset and the material's instance ID, so
                    // chunks of one material get distinct names.
                    var shadowRoot = new GameObject("PUP_StaticShadow_" + offset + "_" + group.Key.GetInstanceID()); shadowRoot.transform.SetParent(root.transform, false);
                    shadowRoot.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = shadowRoot.AddComponent<MeshRenderer>(); renderer.sharedMaterial = group.Key; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly; renderer.receiveShadows = false;
                }
            }
        }
        internal static bool IsFracturedBuilding(GameObject root)
        {
            if (root == null) return false;
            // The seven-character "(Clone)" suffix is removed, so instantiated copies match the
            // prefab name.
            var name = root.name; if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7);
            return name == "stoneblock_fracture" && root.GetComponent<MineRock>() != null;
        }
        private static bool HasFractureRootBox(GameObject root, Collider[] areas)
        {
            // Accepts a 21-area layout only when the first collider is a 2×1×2 box centred on the
            // root object itself and no other area sits on the root.
            if (areas.Length == 21 && IsMoreVanillaAddedPiece(root) && areas[0] is BoxCollider rootBox && rootBox.gameObject == root && rootBox.center == Vector3.zero && rootBox.size == new Vector3(2, 1, 2) && areas.Skip(1).All(c => c.gameObject != root)) return true;
            return false;
        }
        private static Collider[] FractureAreas(GameObject root)
        {
            var rock = root.GetComponent<MineRock>();
            // Areas come from m_areaRoot when it is set, otherwise from the whole root.
            return (rock.m_areaRoot != null ? rock.m_areaRoot : root).GetComponentsInChildren<Collider>(true);
        }
        private static long CaptureFractureState(GameObject root, ZDO zdo)
        {
            if (!IsFracturedBuilding(root)) return 0;
            var areas = FractureAreas(root);
            bool hasRootBox = HasFractureRootBox(root, areas);
            // Valid layouts are exactly 20 areas, or 21 with the root box. Any other layout, or a
            // missing ZDO, yields 0.
            if (areas.Length != 20 && !hasRootBox || zdo == null) return 0;
            // The marker bits tell a real state apart from 0 and record whether the root box was
            // counted, so FractureBranch can check the mask against the current layout.
            long state = FractureStateMarker | (hasRootBox ? FractureRootBoxMarker : 0);
            for (int i = 0; i < areas.Length; i++)
            {
                // A missing Health key defaults to full health, so an undamaged area counts as
                // standing. Bit i is set for each area with health above 0. Example: 20 areas with
                // only area 3 at 0 give the marker plus every low bit except bit 3.
                var health = zdo.GetFloat("Health" + i, root.GetComponent<MineRock>().m_health);
                if (float.IsNaN(health) || float.IsInfinity(health)) return 0;
                if (health > 0) state |= 1L << i;
            }
            return state;
        }
        private static bool IsUndamagedFracturedBuilding(GameObject root, ZDO zdo)
        {
            if (zdo == null) return false;
            float maximum = root.GetComponent<MineRock>().m_health;
            for (int i = 0; i < FractureAreas(root).Length; i++)
            {
                var health = zdo.GetFloat("Health" + i, maximum);
                // Returns true only when every area is at or above the MineRock's maximum health;
                // NaN counts as damaged.
                if (float.IsNaN(health) || health < maximum) return false;
            }
            return true;
        }
        private static bool FractureBranch(Transform child, GameObject root, long state, bool visual)
        {
            if (!IsFracturedBuilding(root) || (state & FractureStateMarker) == 0) return false;
            var areas = FractureAreas(root);
            bool hasRootBox = (state & FractureRootBoxMarker) != 0;
            // A state captured with the root box must meet a structure that still has it,
            // otherwise the bit positions would not line up.
            if (hasRootBox && !HasFractureRootBox(root, areas)) return false;
            // When the state was captured without the root box but the structure has one, the root
            // box is dropped, so the remaining 20 areas keep their bit positions.
            if (!hasRootBox && HasFractureRootBox(root, areas)) areas = areas.Skip(1).ToArray();
            int bits = hasRootBox ? 21 : 20;
            // Rejects a state with any bit outside the two markers and the area mask. For 20
            // areas, valid is 0xFFFFF.
            long valid = (1L << bits) - 1; if (areas.Length != bits || (state & ~(FractureStateMarker | FractureRootBoxMarker | valid)) != 0) return false;
            // dormant means every area is standing.
            var rock = root.GetComponent<MineRock>(); bool dormant = (state & valid) == valid;
            // Children of the base model are shown only for visual queries on a dormant building,
            // and they never contribute colliders.
            if (rock.m_baseModel != null && child.IsChildOf(rock.m_baseModel.transform)) return visual && dormant;
            // An area collider on the root object matches only the root transform, since every
            // child lies under the root. An area child is kept when its bit is set, but for
            // visuals it is hidden while dormant if a base model exists. Example: with all 20
            // areas standing, only the base model is drawn, while all area colliders are kept.
            for (int i = 0; i < areas.Length; i++) if (areas[i].gameObject == root ? (child == root.transform) : child.IsChildOf(areas[i].transform)) return (state & (1L << i)) != 0 && (!visual || rock.m_baseModel == null || !dormant);
            return false;
        }
        private static Func<WearNTear, float> CreateSupportReader()
        {
            var field = AccessTools.Field(typeof(WearNTear), "m_support");
            // The final true skips visibility checks, so the emitted IL can load the non-public
            // m_support field. The delegate then reads it with no reflection per call.
            var method = new System.Reflection.Emit.DynamicMethod("PUP_ReadSupport", typeof(float), new[] { typeof(WearNTear) }, typeof(InstanceCombinerMod), true);
            var il = method.GetILGenerator(); il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0); il.Emit(System.Reflection.Emit.OpCodes.Ldfld, field); il.Emit(System.Reflection.Emit.OpCodes.Ret);
            return (Func<WearNTear, float>)method.CreateDelegate(typeof(Func<WearNTear, float>));
        }
        private RainDrawData GetRainDrawData(MeshRenderer renderer)
        {
            RainDrawData data;
            // Each renderer gets one cached entry that is reused. The filter is looked up again if
            // it has become null, and the materials are refilled on every call, so material
            // changes are picked up.
            if (!rainDrawData.TryGetValue(renderer, out data)) { data = new RainDrawData { filter = renderer.GetComponent<MeshFilter>(), transform = renderer.transform }; rainDrawData.Add(renderer, data); }
            if (data.filter == null) data.filter = renderer.GetComponent<MeshFilter>();
            renderer.GetSharedMaterials(data.materials);
            return data;
        }
        private Character GetCollisionCharacter(BaseAI ai)
        {
            if (ai == null) return null;
            AiCharacterReference reference;
            // Caches the Character for each AI and fetches it again when the cached reference
            // reads as null.
            if (!aiCharacters.TryGetValue(ai, out reference)) { reference = new AiCharacterReference { character = ai.GetComponent<Character>() }; aiCharacters.Add(ai, reference); }
            if (reference.character == null) reference.character = ai.GetComponent<Character>();
            return reference.character;
        }

        private void SetGpuCacheCoverage(Vector2Int cell, bool fullVisual)
        {
            // A cell is marked partial unless its full visual is cached. HasCompleteGpuVisual
            // needs both a baked group and no partial mark.
            if (fullVisual) partialGpuVisualCells.Remove(cell);
            else partialGpuVisualCells.Add(cell);
        }
        private bool HasCompleteGpuVisual(Vector2Int cell) { return gpuBakedGroups.ContainsKey(cell) && !partialGpuVisualCells.Contains(cell); }
        private static void IndexGpuSource(string key, Mesh mesh, Material material)
        {
            ValueTuple<Mesh, Material> existing;
            // The first mesh indexed under a key is kept. A later, different mesh only marks the
            // key ambiguous, and the same mesh with a different material is ignored.
            if (gpuSourceCache.TryGetValue(key, out existing))
            {
                if (existing.Item1 != mesh) ambiguousGpuSourceKeys.Add(key);
                return;
            }
            gpuSourceCache[key] = new ValueTuple<Mesh, Material>(mesh, material);
        }
    }
}
