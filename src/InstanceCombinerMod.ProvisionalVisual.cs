/*
 * Builds a provisional GPU-instanced visual for one remote cell from its baked records, as a
 * coroutine. Every opaque-capable submesh is grouped by mesh, submesh index and material, and each
 * group collects world matrices and the records' custom ids. The work yields regularly and is
 * dropped, with its root destroyed, as soon as the cell leaves multiplayerProvisionalVisualCells.
 * Surviving groups get instancing-enabled material copies and chunked matrices, and shadow proxies
 * are built. Once a player and main camera exist, the result replaces the cell's cluster in the
 * shared GPU tables and culling is marked dirty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        private IEnumerator BuildProvisionalCachedVisual(RemoteCellManifest remote, List<BakedRecord> cellRecords)
        {
            Vector2Int cell = remote.cell;
            var cellRoot = new GameObject($"PUP_MP_PROVISIONAL_{cell.x}_{cell.y}");
            cellRoot.transform.position = new Vector3(cell.x * CellSize, 0f, cell.y * CellSize);
            // Groups merge every record in the cell that draws the same submesh with the same
            // material, so each group becomes one instanced batch.
            var groups = new Dictionary<string, (Mesh Mesh, int SubMesh, Material Material, List<Matrix4x4> Matrices, HashSet<string> StableIds)>(StringComparer.Ordinal);
            int processed = 0;
            foreach (var rec in cellRecords)
            {
                var prefab = ZNetScene.instance.GetPrefab(rec.prefabHash);
                var visualRoot = PrefabVisualRoot(prefab);
                if (visualRoot == null) continue;
                var trs = Matrix4x4.TRS(rec.position, rec.rotation, rec.scale);
                var prefabInverse = prefab.transform.worldToLocalMatrix;
                foreach (var meshFilter in GetRemoteGpuVisualMeshFiltersSnapshot(visualRoot, rec.wearState, rec.fractureState))
                {
                    var renderer = meshFilter != null ? meshFilter.GetComponent<MeshRenderer>() : null;
                    var mesh = meshFilter != null ? meshFilter.sharedMesh : null;
                    if (renderer == null || mesh == null) continue;
                    // Only a renderer whose every material is transparent is skipped; a renderer
                    // with no materials is not skipped here, but the submesh loop below then adds
                    // nothing.
                    if (renderer.sharedMaterials.Length > 0 && renderer.sharedMaterials.All(IsGpuMaterialTransparent)) continue;
                    // The record's world TRS is applied after the mesh's placement relative to the
                    // prefab, so the mesh lands where the record puts the object.
                    var local = trs * RecordRelativeMatrix(meshFilter.transform, prefab, rec.position);
                    // Bounded by both counts, so extra submeshes without a material, or extra
                    // materials without a submesh, are ignored.
                    for (int j = 0; j < mesh.subMeshCount && j < renderer.sharedMaterials.Length; j++)
                    {
                        var material = renderer.sharedMaterials[j];
                        if (material == null) continue;
                        // Instance ids make the key unique per live object, e.g. mesh 812, submesh
                        // 1, material 95 gives "812|1|95".
                        var key = $"{mesh.GetInstanceID()}|{j}|{material.GetInstanceID()}";
                        if (!groups.TryGetValue(key, out var group))
                        {
                            group = (mesh, j, material, new List<Matrix4x4>(), new HashSet<string>(StringComparer.Ordinal));
                            groups[key] = group;
                        }
                        group.Matrices.Add(local);
                        // Records without a custom id still contribute matrices but add no stable
                        // id.
                        if (!string.IsNullOrEmpty(rec.customId)) group.StableIds.Add(rec.customId);
                    }
                }
                // The low eight bits are zero after every 256th record, so the coroutine yields
                // once per 256 records and then checks the cell is still wanted.
                if ((++processed & 0xff) == 0)
                {
                    yield return null;
                    if (!multiplayerProvisionalVisualCells.Contains(cell))
                    {
                        DestroyRemoteBuildRoot(cellRoot);
                        yield break;
                    }
                }
            }

            // Checked before any materials are instantiated, so an abandoned cell allocates
            // nothing more.
            if (!multiplayerProvisionalVisualCells.Contains(cell))
            {
                DestroyRemoteBuildRoot(cellRoot);
                yield break;
            }

            var finalGroups = new List<GpuDrawGroup>();
            foreach (var group in groups.Values)
            {
                // The copy lets instancing be enabled without changing the shared prefab material.
                var material = UnityEngine.Object.Instantiate(group.Material);
                material.enableInstancing = true;
                var draw = new GpuDrawGroup { mesh = group.Mesh, subMesh = group.SubMesh, material = material, usesTessellation = material.IsKeywordEnabled("TESSELATION_ON"), tessellationEnabled = true };
                // Matrices are split into runs of at most 1023, e.g. 2500 matrices give chunks of
                // 1023, 1023 and 454.
                for (int i = 0; i < group.Matrices.Count; i += 1023) draw.chunks.Add(group.Matrices.Skip(i).Take(1023).ToArray());
                draw.stableIds.UnionWith(group.StableIds);
                finalGroups.Add(draw);
            }
            yield return BuildCachedShadowProxies(cellRoot, cellRecords);

            // The loop is entered as well when the cell left the set during the shadow build, so the
            // abandoned work is freed even when player and camera already exist.
            while (Player.m_localPlayer == null || Camera.main == null || !multiplayerProvisionalVisualCells.Contains(cell))
            {
                if (!multiplayerProvisionalVisualCells.Contains(cell))
                {
                    foreach (var group in finalGroups)
                        if (group?.material != null) UnityEngine.Object.Destroy(group.material);
                    DestroyRemoteBuildRoot(cellRoot);
                    yield break;
                }
                yield return null;
            }

            // Any cluster already registered for the cell is removed before the new root takes its
            // place.
            DestroyRemoteCluster(cell);
            BuildRoofDepthRenderers(cell, cellRoot, finalGroups);
            gpuBakedGroups[cell] = finalGroups;
            clusters[cell] = cellRoot;
            gpuCacheReadyCells.Add(cell);
            // Cached bounds and camera visibility for the cell are dropped so values from the
            // previous visual are not reused for the new groups.
            gpuCellWorldBounds.Remove(cell);
            gpuCellCameraVisible.Remove(cell);
            gpuCullVisibilityDirty = true;
        }

        /// <summary>
        /// Queues above GeometryLast (2500) are past the opaque and alpha-test range, so such a
        /// material needs sorting that one instanced draw cannot give. A null material is not
        /// transparent.
        /// </summary>
        private static bool IsGpuMaterialTransparent(Material material)
        {
            return material != null && material.renderQueue > (int)RenderQueue.GeometryLast;
        }
    }
}
