/*
 * Swaps, draws and clears colour-coded highlight materials on the meshes of combined clusters, and
 * reads and writes per-cell binary cache files beside the mod's config. Highlight passes save each
 * renderer's original shared materials in highlightedClusterMaterials before replacing them, and
 * the two clear methods put those arrays back. Cache files are named from the world, the authority
 * role and the cell, and are written to a temporary file that then replaces the live one. A GPU
 * cache is checked against the cell's cache ID and record fingerprint when read back. Its meshes
 * and materials are found again by matching a text key against an index of all loaded mesh
 * renderers, and the instance matrices are rebuilt into draw groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin

    {
        /// <summary>
        /// Puts an opaque GPU highlight material on each visible, enabled, non-shadow-only mesh
        /// under root that is not already highlighted, and returns how many renderers it changed.
        /// The original array is stored before the swap so ClearHighlightOverlay or
        /// ClearHighlightForCell can restore it.
        /// </summary>
        private int AddDedicatedFallbackHighlights(GameObject root)
        {
            var added = 0;
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(false))
            {
                // The two depth children and existing highlight children are left alone, so they
                // keep their own materials.
                if (filter == null || filter.sharedMesh == null || filter.gameObject.name == "PUP_DarkwoodDepth" ||
                    filter.gameObject.name == "PUP_AshwoodDepth" || filter.gameObject.name == "PUP_MaterialHighlight")
                    continue;
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || !renderer.enabled || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly ||
                    highlightedClusterMaterials.ContainsKey(renderer))
                    continue;
                var materials = renderer.sharedMaterials;
                // A material with no group borrows the first non-zero group on the same renderer,
                // or group 1 if none has one. For example, groups [0, 3, 5] make the first
                // material use group 3.
                var fallbackGroup = materials.Select(GetMaterialGroup).FirstOrDefault(value => value != 0);
                if (fallbackGroup == 0) fallbackGroup = 1;
                highlightedClusterMaterials[renderer] = materials;
                renderer.sharedMaterials = materials.Select(value =>
                {
                    var materialGroup = GetMaterialGroup(value);
                    return GetGpuHighlightMaterial(value, materialGroup != 0 ? materialGroup : fallbackGroup);
                }).ToArray();
                added++;
            }
            return added;
        }

        /// <summary>
        /// Draws the cell's cluster once for the given camera with Graphics.DrawMesh, using
        /// whatever shared materials the renderers hold now, whether highlighted or not. It returns
        /// false when the cell has no cluster or nothing was drawn.
        /// </summary>
        private bool DrawCachedClusterHighlight(Vector2Int cell, Camera camera)
        {
            if (!clusters.TryGetValue(cell, out var cluster) || cluster == null) return false;
            var drew = false;
            foreach (var filter in cluster.GetComponentsInChildren<MeshFilter>(false))
            {
                if (filter == null || filter.sharedMesh == null ||
                    filter.gameObject.name == "PUP_DarkwoodDepth" ||
                    filter.gameObject.name == "PUP_AshwoodDepth") continue;
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                var materials = renderer.sharedMaterials;
                // Only submeshes that have a matching material slot are drawn. For example, a mesh
                // with 3 submeshes and 2 materials draws submeshes 0 and 1.
                var submeshCount = Mathf.Min(filter.sharedMesh.subMeshCount, materials.Length);
                for (var i = 0; i < submeshCount; i++)
                {
                    var material = materials[i];
                    if (material == null) continue;
                    // Drawn on layer 0 with shadow casting and receiving off, so the copy adds no
                    // shadows.
                    Graphics.DrawMesh(filter.sharedMesh, filter.transform.localToWorldMatrix, material, 0, camera, i,
                        null, ShadowCastingMode.Off, false);
                    drew = true;
                }
            }
            return drew;
        }

        /// <summary>
        /// Builds or reuses a translucent overlay material per group, keyed by the bare group
        /// number in highlightMaterials. Blending uses source alpha, with culling off, no depth
        /// writes, depth test Always and queue 5000, so it shows through any geometry in front of
        /// it.
        /// </summary>
        private Material GetHighlightMaterial(int group)
        {
            // The null check also catches a cached material that Unity has destroyed, which is
            // then rebuilt.
            if (highlightMaterials.TryGetValue(group, out var material) && material != null) return material;

            var color = GetHighlightColor(group);
            // Falls back to Sprites/Default when the first shader is not found.
            var shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
            material = new Material(shader) { color = color };
            material.enableInstancing = true;
            material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            material.SetInt("_Cull", (int)CullMode.Off);
            material.SetInt("_ZWrite", 0);
            material.SetInt("_ZTest", (int)CompareFunction.Always);
            material.renderQueue = 5000;
            highlightMaterials[group] = material;
            return material;
        }

        private Material GetGpuHighlightMaterial(Material source, int group)
        {
            if (source == null) return GetHighlightMaterial(group);
            // These keys share the highlightMaterials dictionary with the bare group keys used by
            // GetHighlightMaterial, with the sign bit flipped by XOR against int.MinValue.
            var key = unchecked(int.MinValue ^ (group * 397) ^ source.GetInstanceID());
            if (highlightMaterials.TryGetValue(key, out var cached) && cached != null) return cached;
            var sourceName = source.name.Replace("(Clone)", "").Trim();
            // Only group 7 on these four stone floor materials gets the special case below.
            var stoneFloor = group == 7 &&
                            (sourceName == "stonefloor" || sourceName == "stonefloor_worn" ||
                             sourceName == "stonefloor_2x2" || sourceName == "stonefloor_2x2_worn");
            var color = GetHighlightMaterial(group).color;
            // Brightens the group colour by 1.35 and forces alpha to 1. For example, group 1 goes
            // from (0.05, 0.45, 1.00) to (0.0675, 0.6075, 1.0).
            color = new Color(Mathf.Clamp01(color.r * 1.35f), Mathf.Clamp01(color.g * 1.35f),
                              Mathf.Clamp01(color.b * 1.35f), 1.0f);
            if (stoneFloor) color = new Color(0.02f, 0.95f, 1.0f, 1.0f);
            var standard = Shader.Find("Standard");
            // Copies the source material when the Standard shader cannot be found, so the property
            // checks below decide which settings apply.
            var material = standard != null ? new Material(standard) : new Material(source);
            material.enableInstancing = true;
            // Keeps the source's albedo texture, taken from _MainTex or else _BaseMap, so the
            // surface detail still shows under the tint. Stone floor clears it so the flat cyan
            // colour shows.
            var mainTexture = source.HasProperty("_MainTex") ? source.GetTexture("_MainTex")
                : source.HasProperty("_BaseMap") ? source.GetTexture("_BaseMap") : null;
            if (stoneFloor) mainTexture = null;
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", mainTexture);
            if (stoneFloor && material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", null);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.0f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.0f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.0f);
            if (material.HasProperty("_SpecColor")) material.SetColor("_SpecColor", Color.black);
            // Emission at 0.45 of the colour keeps the tint visible in dark areas.
            if (material.HasProperty("_EmissionColor")) { material.SetColor("_EmissionColor",color * 0.45f);
                material.EnableKeyword("_EMISSION"); }
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 0.0f);
            // Blend One/Zero with depth writes on, the alpha keywords off, an Opaque tag and the
            // Geometry queue make the result draw as plain opaque geometry. This is unlike the
            // overlay material, which draws over everything.
            material.SetInt("_SrcBlend", (int)BlendMode.One);
            material.SetInt("_DstBlend", (int)BlendMode.Zero);
            material.SetInt("_Cull", (int)CullMode.Off);
            material.SetInt("_ZWrite", 1);
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_METALLICGLOSSMAP");
            material.DisableKeyword("_SPECGLOSSMAP");
            material.SetOverrideTag("RenderType", "Opaque");
            material.renderQueue = (int)RenderQueue.Geometry;
            highlightMaterials[key] = material;
            return material;
        }

        /// <summary>
        /// Gives the overlay RGBA for groups 1 to 11, all with alpha 0.42. Any other group,
        /// including 0, gets the same colour as group 11.
        /// </summary>
        private static Color GetHighlightColor(int group)
        {
            switch (group)
            {
                case 11: return new Color(0.48f, 0.25f, 0.10f, 0.42f);
                case 10: return new Color(1.00f, 0.24f, 0.04f, 0.42f);
                case 9:  return new Color(0.10f, 0.90f, 0.82f, 0.42f);
                case 8:  return new Color(1.00f, 0.08f, 0.35f, 0.42f);
                case 7:  return new Color(0.65f, 0.68f, 0.72f, 0.42f);
                case 6:  return new Color(0.95f, 0.70f, 0.25f, 0.42f);
                case 5:  return new Color(1.00f, 0.85f, 0.05f, 0.42f);
                case 4:  return new Color(1.00f, 0.42f, 0.05f, 0.42f);
                case 3:  return new Color(0.65f, 0.15f, 1.00f, 0.42f);
                case 2:  return new Color(0.10f, 1.00f, 0.25f, 0.42f);
                case 1:  return new Color(0.05f, 0.45f, 1.00f, 0.42f);
            }
            return new Color(0.48f, 0.25f, 0.10f, 0.42f);
        }

        /// <summary>
        /// Same material swap as AddDedicatedFallbackHighlights, but it does not check whether a
        /// renderer is enabled or only casts shadows. It also includes the two depth children
        /// unless the game is single player, because &amp;&amp; binds tighter than || in the
        /// filter.
        /// </summary>
        private void AddMaterialHighlights(GameObject root)
        {
            // The filters are copied to an array before any renderer is changed.
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(false).Where(value => value != null &&
                     value.gameObject.name != "PUP_MaterialHighlight" &&
                     (!ZNet.IsSinglePlayer || value.gameObject.name != "PUP_DarkwoodDepth" &&
                      value.gameObject.name != "PUP_AshwoodDepth")).ToArray())
            {
                if (filter.sharedMesh == null) continue;
                var renderer = filter.GetComponent<MeshRenderer>();
                // A renderer already in the dictionary is skipped, so its stored array stays the
                // true original and is not overwritten with highlight materials.
                if (renderer == null || highlightedClusterMaterials.ContainsKey(renderer)) continue;
                var materials = renderer.sharedMaterials;
                var fallbackGroup = materials.Select(GetMaterialGroup).FirstOrDefault(value => value != 0);
                if (fallbackGroup == 0) fallbackGroup = 1;
                var overlayMaterials = materials.Select(value => {
                    var materialGroup = GetMaterialGroup(value);
                    return GetGpuHighlightMaterial(value, materialGroup != 0 ? materialGroup : fallbackGroup); }).ToArray();
                highlightedClusterMaterials[renderer] = materials;
                renderer.sharedMaterials = overlayMaterials;
            }
        }

        /// <summary>
        /// Restores every saved material array, empties the dictionary, then destroys highlight
        /// child objects in every cluster, inactive ones included. Renderers destroyed since they
        /// were highlighted fail the null check and are dropped without a restore.
        /// </summary>
        private void ClearHighlightOverlay()
        {
            // Iterates over a snapshot.
            foreach (var item in highlightedClusterMaterials.ToArray())
                if (item.Key != null) item.Key.sharedMaterials = item.Value;
            highlightedClusterMaterials.Clear();
            foreach (var cluster in clusters.Values.Where(value => value != null)) {
                foreach (var part in cluster.GetComponentsInChildren<Transform>(true).Where(value =>
                         value != null && (value.name == "PUP_MaterialHighlight" ||
                                           value.name == "PUP_GraustenHighlight")).ToArray())
                    UnityEngine.Object.Destroy(part.gameObject);
            }
        }

        /// <summary>
        /// Same restore as ClearHighlightOverlay, limited to renderers under this cell's cluster,
        /// including inactive ones. Entries for other cells stay in the dictionary.
        /// </summary>
        private void ClearHighlightForCell(Vector2Int cell)
        {
            if (!clusters.TryGetValue(cell, out var cluster) || cluster == null) return;
            var renderers = new HashSet<MeshRenderer>(cluster.GetComponentsInChildren<MeshRenderer>(true));
            foreach (var item in highlightedClusterMaterials.ToArray())
            {
                if (item.Key == null || !renderers.Contains(item.Key)) continue;
                item.Key.sharedMaterials = item.Value;
                highlightedClusterMaterials.Remove(item.Key);
            }

            foreach (var part in cluster.GetComponentsInChildren<Transform>(true).Where(value => value != null &&
                     (value.name == "PUP_MaterialHighlight" || value.name == "PUP_GraustenHighlight")).ToArray())
                UnityEngine.Object.Destroy(part.gameObject);
        }

        /// <summary>
        /// Builds the base path for a cell's cache files and creates the cache directory if it is
        /// missing. For example, world "Mid/gard", uid 42, scope "solo" and cell (3, -2) give
        /// Mid_gard_42_c14_solo_3_-2_support_guard_v9.bin.
        /// </summary>
        private string GetCachePath(Vector2Int cell)
        {
            var configDir = Path.Combine(Paths.ConfigPath, "PUPSafeGraustenCombiner");
            var dir = Path.Combine(configDir, "ClusterCache");
            Directory.CreateDirectory(dir);
            // Characters not allowed in file names on the current platform become '_', and a null
            // world name becomes "world".
            var safeWorld = string.Concat((worldName ?? "world").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
            var worldKey = safeWorld + "_" + worldUid.ToString(CultureInfo.InvariantCulture) + "_c14_" + GetAuthorityCacheScope();
            return Path.Combine(dir, worldKey + "_" + cell.x + "_" + cell.y + "_support_guard_v9.bin");
        }

        /// <summary>
        /// Splits cache files by role. Single player and a hosting non-dedicated server both map to
        /// "solo", so they share files, while dedicated servers and clients each get their own.
        /// </summary>
        private static string GetAuthorityCacheScope()
        {
            if (ZNet.IsSinglePlayer) return "solo";
            if (IsDedicatedServerRuntime()) return "dedicated";
            if (ZNet.instance != null && ZNet.instance.IsServer()) return "solo";
            return "client";
        }

        private string GetGpuCachePath(Vector2Int cell) => GetCachePath(cell) + ".ugpu";

        private string GetSupportCachePath(Vector2Int cell) => GetCachePath(cell) + ".support";

        /// <summary>
        /// Writes the cell's protected support keys next to its cache, tagged with the current
        /// cache ID so LoadSupportColliders can reject a file left from another build of the cell.
        /// It returns false with no cache ID or on any I/O error.
        /// </summary>
        private bool TrySaveSupportColliders(Vector2Int cell, HashSet<string> protectedKeys)
        {
            if (!cacheIds.TryGetValue(cell, out var cacheId) || string.IsNullOrEmpty(cacheId)) return false;
            var path = GetSupportCachePath(cell);
            var tmp = path + ".tmp";
            try
            {
                using (var writer = new BinaryWriter(File.Open(tmp, FileMode.Create, FileAccess.Write, FileShare.None)))
                {
                    writer.Write("PUP_SUPPORT_COLLIDERS_2");
                    writer.Write(cacheId);
                    writer.Write(protectedKeys.Count);
                    // Ordinal sorting makes the same set always produce the same bytes.
                    foreach (var key in protectedKeys.OrderBy(item => item, StringComparer.Ordinal)) writer.Write(key);
                }

                // Writing to .tmp first and then swapping keeps a complete file at path. The
                // previous file is kept as .bak.
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
                else File.Move(tmp, path);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Always stores a set for the cell. On a missing file, missing cache ID, wrong header,
        /// wrong ID, a count outside 0 to 1,000,000 or a read error, the stored set is only "*".
        /// </summary>
        private void LoadSupportColliders(Vector2Int cell)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var path = GetSupportCachePath(cell);
            try
            {
                if (!cacheIds.TryGetValue(cell, out var cacheId) || string.IsNullOrEmpty(cacheId) || !File.Exists(path))
                    throw new InvalidDataException("support sidecar is missing");
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.ReadString() != "PUP_SUPPORT_COLLIDERS_2" || reader.ReadString() != cacheId)
                        throw new InvalidDataException("support sidecar identity mismatch");
                    var count = reader.ReadInt32();
                    if (count < 0 || count > 1000000) throw new InvalidDataException("support count invalid");
                    for (var i = 0; i < count; i++) keys.Add(reader.ReadString());
                }
            }
            catch (Exception) { keys.Clear(); keys.Add("*"); }
            protectedSupportColliders[cell] = keys;
        }

        /// <summary>
        /// Saves the cell's instanced draw groups so they can be rebuilt later without a fresh
        /// bake. A server writes every group with a mesh and material in the full format. Other
        /// roles write only groups whose mesh is not CPU-readable, in the unreadable format.
        /// </summary>
        private bool TrySaveGpuCache(Vector2Int cell, List<BakedRecord> cellRecords)
        {
            if (!gpuBakedGroups.TryGetValue(cell, out var groups)) return false;
            if (!cacheIds.TryGetValue(cell, out var cacheId) || string.IsNullOrEmpty(cacheId)) return false;

            var path = GetGpuCachePath(cell);
            var tmp = path + ".tmp";
            try
            {
                var writingFullServerCache = ZNet.instance != null && ZNet.instance.IsServer();
                var persistableGroups = writingFullServerCache
                    ? groups.Where(group => group != null && group.mesh != null && group.material != null).ToList()
                    : groups.Where(group => group != null && group.mesh != null && !group.mesh.isReadable).ToList();
                // With nothing to store, any old cache and its backup are deleted and the call
                // counts as a success, so stale groups cannot be loaded later.
                if (persistableGroups.Count == 0)
                {
                    if (File.Exists(path)) File.Delete(path);
                    if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
                    return true;
                }
                using (var writer = new BinaryWriter(File.Open(tmp, FileMode.Create, FileAccess.Write, FileShare.None)))
                {
                    writer.Write(writingFullServerCache ? "PUP_GPU_FULL_CACHE_3" : "PUP_GPU_UNREADABLE_CACHE_2");
                    writer.Write(cacheId);
                    writer.Write(GetCellFingerprint(cellRecords));
                    writer.Write(persistableGroups.Count);
                    foreach (var group in persistableGroups)
                    {
                        // Each group records mesh name, vertex count, submesh count, bounds size,
                        // submesh index and material name, which ResolveGpuSource later turns back
                        // into a lookup key. Then come the instance count and 16 floats per matrix
                        // in Unity's index order.
                        writer.Write(NormalizeMeshName(group.mesh.name));
                        writer.Write(group.mesh.vertexCount);
                        writer.Write(group.mesh.subMeshCount);
                        WriteVector3(writer, group.mesh.bounds.size);
                        writer.Write(group.subMesh);
                        writer.Write(NormalizeMaterialName(group.material.name));
                        var instanceCount = group.chunks.Sum(chunk => chunk.Length);
                        writer.Write(instanceCount);
                        foreach (var matrix in group.chunks.SelectMany(chunk => chunk))
                            for (var index = 0; index < 16; index++) writer.Write(matrix[index]);
                    }
                }

                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
                else File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(string.Format("[PUP-CACHE-IO] cell={0}; stage=GPU write; error={1}: {2}", cell, ex.GetType().Name, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the cell's draw groups from its GPU cache file. A missing file returns true
        /// with nothing loaded. Any mismatch or read error returns false and leaves gpuBakedGroups
        /// unchanged.
        /// </summary>
        private bool TryLoadGpuCache(Vector2Int cell, GameObject root, List<BakedRecord> cellRecords)
        {
            var path = GetGpuCachePath(cell);
            if (!File.Exists(path)) return true;
            var groups = new List<GpuDrawGroup>();
            try
            {
                if (!cacheIds.TryGetValue(cell, out var cacheId) || string.IsNullOrEmpty(cacheId))
                    throw new InvalidDataException("GPU cache ID missing");
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    // Only the unreadable-format tag is accepted, so a file written in the full
                    // server format fails this check and the method returns false. The cache ID
                    // and the fingerprint of the current records must also match.
                    if (reader.ReadString() != "PUP_GPU_UNREADABLE_CACHE_2" || reader.ReadString() != cacheId ||
                        reader.ReadUInt64() != GetCellFingerprint(cellRecords))
                        throw new InvalidDataException("GPU cache fingerprint mismatch");
                    var groupCount = reader.ReadInt32();
                    for (var i = 0; i < groupCount; i++)
                    {
                        var meshName = NormalizeMeshName(reader.ReadString());
                        var vertexCount = reader.ReadInt32();
                        var bakedSubMeshCount = reader.ReadInt32();
                        var boundsSize = ReadVector3(reader);
                        var subMesh = reader.ReadInt32();
                        var materialName = NormalizeMaterialName(reader.ReadString());
                        var instanceCount = reader.ReadInt32();
                        var source = ResolveGpuSource(meshName, vertexCount, bakedSubMeshCount, boundsSize, subMesh, materialName);
                        if (source.mesh == null || source.material == null) throw new InvalidDataException("GPU source unavailable: " + meshName + "/" + materialName);

                        // Each group gets its own instanced copy of the source material, so later
                        // changes to it do not reach the shared asset.
                        var material = UnityEngine.Object.Instantiate(source.material);
                        material.enableInstancing = true;
                        var group = new GpuDrawGroup
                        {
                            mesh = source.mesh, subMesh = subMesh, material = material,
                            usesTessellation = material.IsKeywordEnabled("TESSELATION_ON"), tessellationEnabled = true,
                        };
                        // Listed at once, so a read failure below still reaches its material in
                        // the catch block.
                        groups.Add(group);
                        var matrices = new Matrix4x4[instanceCount];
                        for (var j = 0; j < instanceCount; j++)
                        {
                            var matrix = new Matrix4x4();
                            for (var index = 0; index < 16; index++) matrix[index] = reader.ReadSingle();
                            matrices[j] = matrix;
                        }
                        // Splits the matrices into arrays of at most 1023, the limit for one
                        // Graphics.DrawMeshInstanced call. For example, 2500 instances become
                        // 1023, 1023 and 454.
                        for (var start = 0; start < matrices.Length; start += 1023)
                        {
                            var count = Mathf.Min(1023, matrices.Length - start);
                            var chunk = new Matrix4x4[count];
                            Array.Copy(matrices, start, chunk, 0, count);
                            group.chunks.Add(chunk);
                        }
                    }
                }
                gpuBakedGroups[cell] = groups;
                // Drops the cell's cached bounds and visibility and marks culling dirty, so the
                // new groups are measured again before they are culled.
                gpuCellWorldBounds.Remove(cell); gpuCellCameraVisible.Remove(cell); gpuCullVisibilityDirty = true;
                BuildRoofDepthRenderers(cell, root, groups);
                return true;
            }
            catch (Exception)
            {
                // Materials cloned for groups read up to the failure are destroyed, since the
                // partial list is discarded and nothing else would release them.
                foreach (var group in groups) if (group.material != null) UnityEngine.Object.Destroy(group.material);
                return false;
            }
        }

        /// <summary>
        /// Finds a loaded mesh and material matching the cached description. It returns (null,
        /// null) on no match or if either object has since been destroyed.
        /// </summary>
        private static (Mesh mesh, Material material) ResolveGpuSource(string meshName, int vertexCount, int subMeshCount, Vector3 boundsSize, int subMesh, string materialName)
        {
            EnsureGpuSourceCache();
            var key = GetGpuSourceKey(meshName, vertexCount, subMeshCount, boundsSize, subMesh, materialName);
            return gpuSourceCache.TryGetValue(key, out var source) && source.mesh != null && source.material != null
                ? source : (null, null);
        }

        /// <summary>
        /// Builds the exact-match key. "R" formatting with the invariant culture keeps the floats
        /// round-trippable and the separator fixed, so saved and live bounds give the same text.
        /// For example: Beam|24|1|2|0.5|0.5|0|wood.
        /// </summary>
        private static string GetGpuSourceKey(string meshName, int vertexCount, int subMeshCount, Vector3 boundsSize, int subMesh, string materialName) =>
            meshName + "|" + vertexCount + "|" + subMeshCount + "|" +
            boundsSize.x.ToString("R", CultureInfo.InvariantCulture) + "|" +
            boundsSize.y.ToString("R", CultureInfo.InvariantCulture) + "|" +
            boundsSize.z.ToString("R", CultureInfo.InvariantCulture) + "|" + subMesh + "|" + materialName;

        /// <summary>
        /// Builds the static mesh-and-material index once, on first use. It scans every loaded
        /// MeshFilter, including inactive objects and assets, and adds one entry per submesh that
        /// has a material.
        /// </summary>
        private static void EnsureGpuSourceCache()
        {
            if (gpuSourceCache != null) return;
            gpuSourceCache = new Dictionary<string, (Mesh mesh, Material material)>(StringComparer.Ordinal);
            // The ambiguous-key set is reset together with the new index.
            ambiguousGpuSourceKeys.Clear();
            foreach (var filter in Resources.FindObjectsOfTypeAll<MeshFilter>())
            {
                if (filter == null || filter.sharedMesh == null) continue;
                var mesh = filter.sharedMesh;
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null) continue;
                var materials = renderer.sharedMaterials;
                for (var submesh = 0; submesh < Mathf.Min(mesh.subMeshCount, materials.Length); submesh++)
                {
                    var material = materials[submesh];
                    if (material == null) continue;
                    IndexGpuSource(GetGpuSourceKey(NormalizeMeshName(mesh.name), mesh.vertexCount, mesh.subMeshCount, mesh.bounds.size, submesh, NormalizeMaterialName(material.name)), mesh, material);
                }
            }
        }
    }
}
