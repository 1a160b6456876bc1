/*
 * Decides which building pieces may be merged into static GPU meshes, and builds one merged
 * cluster object per grid cell. The eligibility checks look up each view's prefab through
 * ZNetScene by the ZDO prefab hash and then test name lists, or walk the piece's components,
 * renderers and rigidbodies. CreateRecords gives every target a custom id that is unique in the
 * world index, writes it into the ZDO, and captures its transform, fracture and wear state.
 * BuildCluster sorts each target's readable submeshes into 16-unit tiles and groups them by
 * normalized material name. It then combines each tile into one mesh with one submesh per material
 * and adds colliders and shadow proxies, keeping the final meshes in generatedMeshes under the
 * cell.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// True when any active child MeshRenderer has at least one shared material whose
        /// GetMaterialGroup value equals group. Inactive children are skipped because the search
        /// passes false.
        /// </summary>
        private static bool HasMaterialGroup(Piece piece, int group)
        {
            return piece.GetComponentsInChildren<MeshRenderer>(false)
                .Any(renderer => renderer.sharedMaterials.Any(material => GetMaterialGroup(material) == group));
        }

        /// <summary>
        /// Resolves the prefab from the ZDO prefab hash. Matches every prefab whose name starts
        /// with Piece_flametal_, the listed darkwood roof variants, or any name accepted by
        /// IsExplicitSupportedPrefabName, ignoring case.
        /// </summary>
        private static bool IsTargetedUnreadablePiece(ZNetView view)
        {
            // A view with no ZDO, or no scene instance, gives false instead of throwing, so pieces
            // that are not networked are never targeted.
            if (view == null || view.GetZDO() == null || ZNetScene.instance == null)
            {
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
            if (prefab == null)
            {
                return false;
            }
            // A null prefab name is replaced so the string comparisons below cannot throw.
            string name = prefab.name ?? "";
            return name.StartsWith("Piece_flametal_", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_45", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_top", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_top_45", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_ocorner", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_icorner", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_ocorner_45", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_icorner_45", StringComparison.OrdinalIgnoreCase)
                || IsExplicitSupportedPrefabName(name);
        }

        /// <summary>
        /// Uses the same prefab lookup and guards as IsTargetedUnreadablePiece, but accepts only
        /// the explicit supported list.
        /// </summary>
        private static bool IsExplicitSupportedPrefab(ZNetView view)
        {
            if (view == null || view.GetZDO() == null || ZNetScene.instance == null)
            {
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
            return prefab != null && IsExplicitSupportedPrefabName(prefab.name ?? "");
        }

        /// <summary>
        /// Lists the ashwood prefabs that GetVisualMeshFilters treats as composite. For these,
        /// lower LOD levels are filtered out rather than merged along with LOD0.
        /// </summary>
        private static bool IsCompositeAshwoodPrefab(ZNetView view)
        {
            if (view == null || view.GetZDO() == null || ZNetScene.instance == null)
            {
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
            if (prefab == null)
            {
                return false;
            }
            string name = prefab.name ?? "";
            return name.Equals("ashwood_floor_2x2", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_floor_1x1", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_decowall_divider", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_decowall_tree", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_arch_big", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_deco_floor", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_pole_1m", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Has three paths. With no piece, it returns ExpandedStaticVisuals of the view, or nothing
        /// when the view is also null. A non-composite piece returns every active child filter,
        /// including all LOD levels. A composite piece keeps only LOD0 filters plus filters whose
        /// renderer belongs to no LOD level. Example: a group with A in LOD0, B in LOD1 and an
        /// unmanaged C yields {A, C}.
        /// </summary>
        private static IEnumerable<MeshFilter> GetVisualMeshFilters(ZNetView view, Piece piece)
        {
            if (piece == null)
            {
                return view == null ? Enumerable.Empty<MeshFilter>() : ExpandedStaticVisuals(view);
            }
            if (!IsCompositeAshwoodPrefab(view))
            {
                return piece.GetComponentsInChildren<MeshFilter>(false);
            }
            HashSet<MeshFilter> filters = new HashSet<MeshFilter>();
            HashSet<Renderer> lodRenderers = new HashSet<Renderer>();
            foreach (LODGroup group in piece.GetComponentsInChildren<LODGroup>(false))
            {
                if (group == null)
                {
                    continue;
                }
                // A LOD group with no levels adds nothing, and its renderers are then treated as
                // unmanaged in the second pass.
                LOD[] lods = group.GetLODs();
                if (lods == null || lods.Length == 0)
                {
                    continue;
                }
                // Collects the renderers of every level, so the second pass can tell which filters
                // are managed by some LOD group.
                foreach (LOD lod in lods)
                {
                    foreach (Renderer renderer in lod.renderers)
                    {
                        if (renderer != null)
                        {
                            lodRenderers.Add(renderer);
                        }
                    }
                }
                // Only the highest-detail level contributes filters. The coarser levels are kept
                // out so their geometry is not stacked on top of LOD0.
                foreach (Renderer renderer in lods[0].renderers)
                {
                    if (renderer == null)
                    {
                        continue;
                    }
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter != null)
                    {
                        filters.Add(filter);
                    }
                }
            }
            // This pass adds filters outside any LOD group. It also adds filters that have no
            // Renderer of their own, because a null renderer passes the check.
            foreach (MeshFilter filter in piece.GetComponentsInChildren<MeshFilter>(false))
            {
                if (filter == null)
                {
                    continue;
                }
                Renderer renderer = filter.GetComponent<Renderer>();
                if (renderer == null || !lodRenderers.Contains(renderer))
                {
                    filters.Add(filter);
                }
            }
            // The HashSet drops a filter that would be added twice, for example one that is LOD0
            // in two groups.
            return filters;
        }

        /// <summary>
        /// Everything accepted by IsNewGpuBuildingPrefab counts as explicitly supported, and the
        /// fixed list below is added to it. Matching ignores case.
        /// </summary>
        private static bool IsExplicitSupportedPrefabName(string name)
        {
            if (IsNewGpuBuildingPrefab(name))
            {
                return true;
            }
            return name.Equals("metalbar_1x2", StringComparison.OrdinalIgnoreCase)
                || name.Equals("iron_wall_1x1", StringComparison.OrdinalIgnoreCase)
                || name.Equals("iron_wall_2x2", StringComparison.OrdinalIgnoreCase)
                || name.Equals("piece_dvergr_metal_wall_2x2", StringComparison.OrdinalIgnoreCase)
                || name.Equals("iron_floor_1x1_v2", StringComparison.OrdinalIgnoreCase)
                || name.Equals("iron_floor_2x2", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_decowall_divider", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_decowall_2x2", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_decowall_tree", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_arch_big", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_wall_arch", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_arch", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_decowall", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_floor_2x2", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_floor_1x1", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_deco_floor", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_ocorner", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_icorner", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_ocorner_45", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_icorner_45", StringComparison.OrdinalIgnoreCase)
                || name.Equals("woodiron_pole", StringComparison.OrdinalIgnoreCase)
                || name.Equals("woodiron_beam", StringComparison.OrdinalIgnoreCase)
                || name.Equals("woodiron_beam_26", StringComparison.OrdinalIgnoreCase)
                || name.Equals("woodiron_beam_45", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_pole_1m", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_wolf", StringComparison.OrdinalIgnoreCase)
                || name.Equals("wood_dragon1", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_raven", StringComparison.OrdinalIgnoreCase)
                || name.Equals("piece_dvergr_stake_wall", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for these three prefab names, compared without regard to case.
        /// </summary>
        private static bool HasAuditedEmptyLod(string name)
        {
            return name.Equals("ashwood_pole_1m", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_wall_beam_26_alt", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_wall_beam_45_alt", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A plain name list compared with OrdinalIgnoreCase, with no prefix matching.
        /// </summary>
        private static bool IsNewGpuBuildingPrefab(string name)
        {
            return name.Equals("ashwood_arch_bottom", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_arch_top", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_stair", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_wall_roof_67_a", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_wall_roof_67_upsidedown", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_raven", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_wolf", StringComparison.OrdinalIgnoreCase)
                || name.Equals("stone_fence", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_67", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_ocorner_67", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_icorner_67", StringComparison.OrdinalIgnoreCase)
                || name.Equals("darkwood_roof_top_67", StringComparison.OrdinalIgnoreCase)
                || name.Equals("wood_wall_roof_67_a", StringComparison.OrdinalIgnoreCase)
                || name.Equals("wood_wall_roof_67_upsidedown", StringComparison.OrdinalIgnoreCase)
                || name.Equals("wood_wall_roof_top_67", StringComparison.OrdinalIgnoreCase)
                || name.Equals("wood_beam_67", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_wall_beam_67", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ashwood_wall_cross_67", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same prefab lookup as the other checks. True if IsFunctionalDamagePrefab
        /// accepts the prefab or its name is one of the four listed, and false when the prefab
        /// cannot be resolved.
        /// </summary>
        private static bool IsExcludedDamagePrefab(ZNetView view)
        {
            if (view == null || view.GetZDO() == null || ZNetScene.instance == null)
            {
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
            if (prefab == null)
            {
                return false;
            }
            string name = prefab.name ?? "";
            return IsFunctionalDamagePrefab(prefab)
                || name.Equals("piece_sharpstakes", StringComparison.OrdinalIgnoreCase)
                || name.Equals("piece_stakewall_blackwood", StringComparison.OrdinalIgnoreCase)
                || name.Equals("wood_core_stack", StringComparison.OrdinalIgnoreCase)
                || name.Equals("grausten_pile", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSafeStaticPiece(Piece piece, bool targetedUnreadable, bool allowEmptyMeshFilters = false)
        {
            // Static GPU merging is reserved for ornamental construction pieces. Animated,
            // dynamic and functional pieces such as doors, containers, beds and crafting
            // stations are rejected below.
            if (piece == null || piece.GetComponent<WearNTear>() == null)
            {
                // Only pieces with a WearNTear component qualify.
                return false;
            }
            // The search includes inactive children, so even a disabled Animator rejects the
            // piece.
            if (piece.GetComponentsInChildren<Animator>(true).Length > 0)
            {
                return false;
            }
            foreach (AutoJumpLedge ledge in piece.GetComponentsInChildren<AutoJumpLedge>(true))
            {
                // A ledge counts only if this piece is its nearest parent Piece, so ledges on
                // nested child pieces do not reject the outer one.
                if (ledge != null && ledge.GetComponentInParent<Piece>() == piece)
                {
                    return false;
                }
            }
            foreach (Rigidbody body in piece.GetComponentsInChildren<Rigidbody>(true))
            {
                // A non-kinematic body rejects the piece, and so does a kinematic one that
                // IsZoneHeldDynamicBody flags.
                if (body != null && (!body.isKinematic || IsZoneHeldDynamicBody(body)))
                {
                    return false;
                }
            }
            // The match is on the simple type name, exact but case-insensitive, so a subclass with
            // a different type name would not be caught.
            string[] functionalTypes = new string[] {
                "Door", "Container", "CraftingStation", "Fermenter", "Smelter", "Fireplace", "Bed",
                "Chair", "Ship", "TeleportWorld", "ItemStand", "ArmorStand", "Switch", "Lever",
                "Sign", "Beehive", "SapCollector"
            };
            foreach (Component component in piece.GetComponentsInChildren<Component>(true))
            {
                if (component == null)
                {
                    continue;
                }
                string typeName = component.GetType().Name;
                if (functionalTypes.Any(value => typeName.Equals(value, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }
            foreach (MeshRenderer renderer in piece.GetComponentsInChildren<MeshRenderer>(false))
            {
                Material[] materials = renderer.sharedMaterials;
                // An empty material array or any null slot rejects the piece, since the checks
                // below read material names and counts.
                if (materials.Length == 0 || materials.Any(value => value == null))
                {
                    return false;
                }
                // RoofShingles materials are allowed only on targeted unreadable pieces.
                if (!targetedUnreadable && materials.Any(value => NormalizeMaterialName(value.name)
                    .Equals("RoofShingles", StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    // When allowEmptyMeshFilters is set, a renderer with no mesh is skipped rather
                    // than rejecting the whole piece.
                    if (!allowEmptyMeshFilters)
                    {
                        return false;
                    }
                    continue;
                }
                // For untargeted pieces the mesh must be readable and the material count must
                // equal the submesh count. Targeted pieces only need at least as many materials as
                // submeshes. Example: 3 materials on 2 submeshes passes only when targeted, while
                // 2 materials on 3 submeshes fails either way.
                if ((!targetedUnreadable && !filter.sharedMesh.isReadable)
                    || (!targetedUnreadable && renderer.sharedMaterials.Length != filter.sharedMesh.subMeshCount)
                    || (targetedUnreadable && renderer.sharedMaterials.Length < filter.sharedMesh.subMeshCount))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns one record per target, in target order.
        /// </summary>
        private List<BakedRecord> CreateRecords(List<(ZNetView view, Piece piece)> targets)
        {
            List<BakedRecord> results = new List<BakedRecord>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Indexes the existing ZDOs by stable id. The same index is handed to
            // CacheRestoreIdentityIndex before any id in this batch changes.
            Dictionary<string, List<ZDO>> existing = BuildStableZdoIndex();
            CacheRestoreIdentityIndex(existing);
            // The counts are a snapshot taken before reassignment, so newly generated ids never
            // show up as duplicates here.
            Dictionary<string, int> idCounts = existing.ToDictionary(
                entry => entry.Key, entry => entry.Value.Count);
            foreach ((ZNetView view, Piece piece) in targets)
            {
                ZDO zdo = view.GetZDO();
                string customId = zdo.GetString(CustomIdKey, "");
                // An id shared by more than one ZDO in the world index counts as a duplicate, so
                // every holder of it gets a fresh id.
                bool duplicate = !String.IsNullOrEmpty(customId)
                    && idCounts.TryGetValue(customId, out int count) && count > 1;
                // seen.Add also records an id that is kept, so a second target carrying the same
                // id within this batch is reassigned.
                if (String.IsNullOrEmpty(customId) || duplicate || !seen.Add(customId))
                {
                    // The N format gives 32 hex digits with no dashes. The new id is written into
                    // the ZDO and registered as a stable restore identity.
                    customId = "TELSATRO_GRAUSTEN_" + Guid.NewGuid().ToString("N");
                    zdo.Set(CustomIdKey, customId);
                    RegisterRestoreStableIdentity(zdo);
                    // Records the fresh id so later targets in the batch are checked against it
                    // too.
                    seen.Add(customId);
                }
                // The position, rotation and scale come from TargetRoot rather than the view
                // itself. The fracture state is captured against the prefab resolved from the ZDO
                // hash.
                results.Add(new BakedRecord {
                    customId = customId, userId = zdo.m_uid.UserID, id = zdo.m_uid.ID,
                    prefabHash = zdo.GetPrefab(), position = TargetRoot(view, piece).transform.position,
                    rotation = TargetRoot(view, piece).transform.rotation,
                    scale = TargetRoot(view, piece).transform.localScale,
                    fractureState = CaptureFractureState(ZNetScene.instance.GetPrefab(zdo.GetPrefab()), zdo),
                    wearState = CaptureWearState(view.gameObject, zdo)
                });
            }
            return results;
        }

        private GameObject BuildCluster(Vector2Int cell,
            List<(ZNetView view, Piece piece)> targets, List<BakedRecord> cellRecords,
            HashSet<int> protectedSourceColliders, out HashSet<string> protectedColliderKeys)
        {
            // Each grid cell is split into up to 4x4 tiles of 16 units, and every tile
            // combines its parts per material into one mesh.
            protectedColliderKeys = new HashSet<string>();
            // Maps tile coordinates to material groups, keyed by normalized material name with
            // ordinal comparison.
            Dictionary<Vector2Int, Dictionary<string, MaterialCombineGroup>> tiled =
                new Dictionary<Vector2Int, Dictionary<string, MaterialCombineGroup>>();
            // temporaryMeshes holds mesh copies and per-material intermediates that are destroyed
            // before returning. finalMeshes survive and are stored for the cell.
            List<Mesh> temporaryMeshes = new List<Mesh>();
            List<Mesh> finalMeshes = new List<Mesh>();
            // Vertices are moved into cell-local space, and the cluster is later placed at the
            // same cell origin, so the merged mesh renders in place.
            Matrix4x4 worldToCluster = Matrix4x4.Translate(
                -new Vector3(cell.x * CellSize, 0f, cell.y * CellSize));
            foreach ((ZNetView view, Piece piece) in targets)
            {
                Vector3 center = GetPieceCenter(TargetRoot(view, piece));
                // Example: a center 37 units past the cell origin gives floor(37/16) = 2. Negative
                // offsets clamp to tile 0 and offsets of 64 or more clamp to tile 3.
                int partX = Mathf.Clamp(Mathf.FloorToInt((center.x - cell.x * CellSize) / 16f),
                    0, 3);
                int partZ = Mathf.Clamp(Mathf.FloorToInt((center.z - cell.y * CellSize) / 16f),
                    0, 3);
                Vector2Int tile = new Vector2Int(partX, partZ);
                // The tile entry is created before any filter is read, so a target with no usable
                // filters can leave an empty group dictionary.
                if (!tiled.TryGetValue(tile, out Dictionary<string, MaterialCombineGroup> groups))
                {
                    groups = new Dictionary<string, MaterialCombineGroup>(StringComparer.Ordinal);
                    tiled[tile] = groups;
                }
                foreach (MeshFilter filter in GetVisualMeshFilters(view, piece))
                {
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    if (renderer == null)
                    {
                        continue;
                    }
                    // Disabled renderers are skipped only for real pieces. Visuals taken from
                    // ExpandedStaticVisuals are merged even when disabled.
                    if (piece != null && !renderer.enabled)
                    {
                        continue;
                    }
                    if (filter.sharedMesh == null)
                    {
                        continue;
                    }
                    // Skipped only when every material is the crystal window LOD material. A
                    // renderer that mixes it with other materials is still merged.
                    if (renderer.sharedMaterials.Length > 0
                        && renderer.sharedMaterials.All(material =>
                            material != null && NormalizeMaterialName(material.name)
                                .Equals("crystal_window_lod", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Crystal windows are translucent and stay out of the combined mesh.
                        continue;
                    }
                    // Unreadable meshes are skipped here, even though IsSafeStaticPiece can accept
                    // them for targeted pieces, because their vertex data cannot be copied.
                    if (!filter.sharedMesh.isReadable)
                    {
                        continue;
                    }
                    // Works on a copy of the shared mesh, so the prefab's mesh is never changed.
                    // The copy is destroyed at the end.
                    Mesh source = UnityEngine.Object.Instantiate(filter.sharedMesh);
                    temporaryMeshes.Add(source);
                    // Bounded by both counts, so extra materials or extra submeshes are simply
                    // ignored.
                    for (int submesh = 0; submesh < source.subMeshCount
                        && submesh < renderer.sharedMaterials.Length; submesh++)
                    {
                        Material material = renderer.sharedMaterials[submesh];
                        if (material == null)
                        {
                            continue;
                        }
                        // Material instances with the same normalized name share one group, and
                        // the first one met becomes the template for the copied material.
                        string materialKey = NormalizeMaterialName(material.name);
                        if (!groups.TryGetValue(materialKey, out MaterialCombineGroup group))
                        {
                            group = new MaterialCombineGroup { source = material };
                            groups[materialKey] = group;
                        }
                        CombineInstance part = new CombineInstance {
                            mesh = source, subMeshIndex = submesh,
                            transform = worldToCluster * filter.transform.localToWorldMatrix
                        };
                        group.parts.Add(part);
                    }
                }
            }
            // If no tile gathered any material, the copies are released and null is returned
            // without creating a GameObject.
            if (tiled.Values.All(groups => groups.Count == 0))
            {
                foreach (Mesh mesh in temporaryMeshes)
                {
                    Destroy(mesh);
                }
                return null;
            }
            GameObject cluster = new GameObject(String.Format("PUP_SafeCluster_{0}_{1}",
                cell.x, cell.y));
            cluster.transform.position = new Vector3(cell.x * CellSize, 0f, cell.y * CellSize);
            // Tiles are processed by z then x, giving a fixed child order whatever order the
            // dictionary holds them in.
            foreach (KeyValuePair<Vector2Int, Dictionary<string, MaterialCombineGroup>> tile
                in tiled.OrderBy(value => value.Key.y).ThenBy(value => value.Key.x))
            {
                List<CombineInstance> materialGroups = new List<CombineInstance>();
                List<Material> tileMaterials = new List<Material>();
                foreach (KeyValuePair<string, MaterialCombineGroup> pair in tile.Value)
                {
                    // 32-bit indices let a merged material mesh exceed 65535 vertices.
                    Mesh materialMesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                    // Merges all parts into a single submesh and applies each part's cell-local
                    // transform, without lightmap data.
                    materialMesh.CombineMeshes(pair.Value.parts.ToArray(), true, true, false);
                    temporaryMeshes.Add(materialMesh);
                    materialGroups.Add(new CombineInstance { mesh = materialMesh, transform = Matrix4x4.identity });
                    // Material copies are shared across clusters by normalized name, and a copy
                    // that Unity has destroyed is recreated.
                    if (!materialCopies.TryGetValue(pair.Key, out Material copy) || copy == null)
                    {
                        copy = UnityEngine.Object.Instantiate(pair.Value.source);
                        materialCopies[pair.Key] = copy;
                    }
                    tileMaterials.Add(copy);
                }
                Mesh finalMesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                // Keeps each material mesh as its own submesh and ignores transforms, so submesh i
                // lines up with tileMaterials[i].
                finalMesh.CombineMeshes(materialGroups.ToArray(), false, false, false);
                finalMeshes.Add(finalMesh);
                GameObject part = new GameObject(String.Format("PUP_SubCluster_{0}_{1}",
                    tile.Key.x, tile.Key.y));
                part.transform.SetParent(cluster.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = finalMesh;
                MeshRenderer meshRenderer = part.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterials = tileMaterials.ToArray();
                RegisterPrecipitationRenderer(cell, meshRenderer);
            }
            // Replaces the empty key set created at the start with the keys returned for the
            // cloned colliders. It runs after the final meshes exist, because it receives them.
            protectedColliderKeys = CloneOriginalColliders(cluster, targets,
                protectedSourceColliders, finalMeshes);
            BuildShadowProxies(cluster, targets, finalMeshes);
            BuildExpandedStaticShadows(cluster, cellRecords);
            // The temporary meshes are released only after colliders and shadows are built.
            // CombineMeshes has already copied their data into the final meshes.
            foreach (Mesh mesh in temporaryMeshes)
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
            // Records this cell's final meshes, replacing any earlier entry for the same cell.
            generatedMeshes[cell] = finalMeshes;
            return cluster;
        }
    }
}
