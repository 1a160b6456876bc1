using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Collects one cube per solid box collider footprint into sub-cells, then builds one
        /// shadows-only renderer per sub-cell. Every mesh it creates is appended to finalMeshes,
        /// which the caller owns.
        /// </summary>
        private void BuildShadowProxies(GameObject root, List<(ZNetView view, Piece piece)> targets, List<Mesh> finalMeshes)
        {
            // The built-in cube is a unit cube centred on its origin, so scaling it by a box's
            // world size reproduces that box. Without it, no proxies are built.
            Mesh cube = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            if (cube == null)
                return;

            Dictionary<Vector2Int, List<CombineInstance>> byCell = new Dictionary<Vector2Int, List<CombineInstance>>();
            // Captured once so every cube is expressed in root space; each proxy child keeps an
            // identity local transform and so renders at the boxes' world spot.
            Matrix4x4 worldToRoot = root.transform.worldToLocalMatrix;
            Material proxyMaterial = null;

            foreach ((ZNetView view, Piece piece) in targets)
            {
                if (piece == null)
                    continue;

                // Static shadow proxies use the piece box collider footprint only.
                foreach (BoxCollider collider in piece.GetComponentsInChildren<BoxCollider>(false))
                {
                    if (collider == null || !collider.enabled || collider.isTrigger)
                        continue;

                    // World-space box size: collider size times accumulated scale, which matches
                    // exactly only when no rotated parent skews the scale.
                    Vector3 size = Vector3.Scale(collider.size, collider.transform.lossyScale);
                    // Drops thin or small boxes by volume: 1 x 0.1 x 1 = 0.1 is skipped, while 1 x
                    // 0.5 x 1 = 0.5 casts a proxy.
                    if (size.x * size.y * size.z < 0.2f)
                        continue;

                    Vector3 worldCenter = collider.transform.TransformPoint(collider.center);
                    // Sub-cell from the world x/z offset to the root position, ignoring root
                    // rotation and scale. An offset of 20 gives floor(1.25) = 1, -5 gives -1 and
                    // is clamped to 0, and 70 gives 4 and is clamped to 3, so outliers fold into
                    // edge cells.
                    int cellX = Mathf.Clamp(Mathf.FloorToInt((worldCenter.x - root.transform.position.x) / 16f), 0, 3);
                    int cellZ = Mathf.Clamp(Mathf.FloorToInt((worldCenter.z - root.transform.position.z) / 16f), 0, 3);
                    Vector2Int cell = new Vector2Int(cellX, cellZ);

                    if (!byCell.TryGetValue(cell, out List<CombineInstance> shadowItems))
                    {
                        shadowItems = new List<CombineInstance>();
                        byCell[cell] = shadowItems;
                    }

                    // World TRS of the unit cube at the box centre with the box rotation and size,
                    // then moved into root space by worldToRoot.
                    shadowItems.Add(new CombineInstance
                    {
                        mesh = cube,
                        subMeshIndex = 0,
                        transform = worldToRoot * Matrix4x4.TRS(worldCenter, collider.transform.rotation, size)
                    });

                    // The proxy material is picked once, from the first piece that yields a
                    // qualifying box and has an active MeshRenderer, and is shared by all proxies.
                    // Since they only cast shadows, only its shadow pass matters.
                    if (proxyMaterial == null)
                    {
                        MeshRenderer shadowRenderer = TargetRoot(view, piece).GetComponentInChildren<MeshRenderer>(false);
                        if (shadowRenderer != null)
                            proxyMaterial = shadowRenderer.sharedMaterial;
                    }
                }
            }

            // Without a material, nothing is built, even if boxes were collected.
            if (proxyMaterial == null)
                return;

            foreach (KeyValuePair<Vector2Int, List<CombineInstance>> entry in byCell)
            {
                if (entry.Value.Count == 0)
                    continue;

                // 32-bit indices let a dense sub-cell exceed 65535 vertices without wrapping.
                Mesh proxyMesh = new Mesh
                {
                    indexFormat = IndexFormat.UInt32
                };
                // Merges into one submesh and applies each instance transform; no lightmap data is
                // kept.
                proxyMesh.CombineMeshes(entry.Value.ToArray(), true, true, false);
                finalMeshes.Add(proxyMesh);

                GameObject proxy = new GameObject($"PUP_ShadowProxy_{entry.Key.x}_{entry.Key.y}");
                proxy.transform.SetParent(root.transform, false);
                proxy.AddComponent<MeshFilter>().sharedMesh = proxyMesh;
                Renderer proxyRenderer = proxy.AddComponent<MeshRenderer>();
                proxyRenderer.sharedMaterial = proxyMaterial;
                // Not drawn, but casts shadows; it also receives none, so it never darkens itself.
                proxyRenderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                proxyRenderer.receiveShadows = false;
            }
        }

        /// <summary>
        /// Copies every enabled collider of the targets under root, except empty-stair colliders.
        /// Non-trigger boxes are merged into mesh colliders, and every other collider is cloned on
        /// its own. Returns "x:z:index" keys for holders built from protected source colliders.
        /// </summary>
        private static HashSet<string> CloneOriginalColliders(
            GameObject root,
            List<(ZNetView view, Piece piece)> targets,
            HashSet<int> protectedSourceColliders,
            List<Mesh> ownedMeshes)
        {
            HashSet<string> clonedProtectedKeys = new HashSet<string>();
            // One running index per sub-cell, shared by single clones and merged chunks, so the
            // holder names and returned keys stay distinct within a sub-cell.
            Dictionary<Vector2Int, int> nextIndexByCell = new Dictionary<Vector2Int, int>();
            // Batches also split by layer and protection, so a merged collider keeps one layer and
            // its key refers only to protected or only to unprotected geometry.
            var boxBatches = new Dictionary<(int X, int Z, int Layer, bool Protected), List<BoxCollider>>();

            foreach ((ZNetView view, Piece piece) in targets)
            {
                foreach (Collider source in TargetRoot(view, piece).GetComponentsInChildren<Collider>(false))
                {
                    if (source == null || !source.enabled || ExperimentalStaticEligibility.IsEmptyStairCollider(TargetRoot(view, piece).gameObject, source))
                        continue;

                    // Here the sub-cell comes from the bounds centre in root local space, clamped
                    // to 0..3 like the proxies.
                    Vector3 localCenter = root.transform.InverseTransformPoint(source.bounds.center);
                    int cellX = Mathf.Clamp(Mathf.FloorToInt(localCenter.x / 16f), 0, 3);
                    int cellZ = Mathf.Clamp(Mathf.FloorToInt(localCenter.z / 16f), 0, 3);
                    Vector2Int cell = new Vector2Int(cellX, cellZ);
                    bool isProtected = protectedSourceColliders.Contains(source.GetInstanceID());
                    // Trigger boxes skip batching and are cloned singly, which keeps their trigger
                    // flag.
                    if (source is BoxCollider sourceBox && !source.isTrigger)
                    {
                        var key = (cellX, cellZ, source.gameObject.layer, isProtected);
                        if (!boxBatches.TryGetValue(key, out List<BoxCollider> items))
                        {
                            items = new List<BoxCollider>();
                            boxBatches[key] = items;
                        }
                        items.Add(sourceBox);
                        continue;
                    }
                    // Single clones take indices first, in enumeration order; merged chunks are
                    // numbered only after every target has been scanned.
                    int nextIndex = nextIndexByCell.TryGetValue(cell, out int stored) ? stored : 0;
                    nextIndexByCell[cell] = nextIndex + 1;

                    CloneSingleCollider(root, source, cellX, cellZ, nextIndex);
                    if (isProtected)
                        clonedProtectedKeys.Add($"{cellX}:{cellZ}:{nextIndex}");
                }
            }

            // Sorting makes chunk numbering independent of dictionary order: by Z, X and layer,
            // with unprotected before protected because false sorts first.
            foreach (var batch in boxBatches.OrderBy(v => v.Key.Z).ThenBy(v => v.Key.X).ThenBy(v => v.Key.Layer).ThenBy(v => v.Key.Protected))
            {
                // At most 128 boxes per merged mesh, which is 1024 vertices. For example, 300
                // boxes give chunks of 128, 128 and 44 taking indices n, n+1 and n+2.
                for (int offset = 0; offset < batch.Value.Count; offset += 128)
                {
                    List<BoxCollider> chunk = batch.Value.Skip(offset).Take(128).ToList();
                    Vector2Int chunkCell = new Vector2Int(batch.Key.X, batch.Key.Z);
                    int nextIndex = nextIndexByCell.TryGetValue(chunkCell, out int storedIndex) ? storedIndex : 0;
                    nextIndexByCell[chunkCell] = nextIndex + 1;
                    Mesh mesh = BuildMergedBoxColliderMesh(root.transform, chunk);
                    ownedMeshes.Add(mesh);
                    GameObject holder = new GameObject($"PUP_Collider_{batch.Key.X}_{batch.Key.Z}_{nextIndex}")
                    {
                        layer = batch.Key.Layer
                    };
                    holder.transform.SetParent(root.transform, false);
                    MeshCollider merged = holder.AddComponent<MeshCollider>();
                    // A concave mesh collider keeps the union of boxes exact instead of wrapping
                    // it in a hull.
                    merged.convex = false;
                    merged.sharedMesh = mesh;
                    // The whole chunk takes the first box's physics material.
                    merged.sharedMaterial = chunk[0].sharedMaterial;
                    if (batch.Key.Protected)
                        clonedProtectedKeys.Add($"{batch.Key.X}:{batch.Key.Z}:{nextIndex}");
                }
            }

            return clonedProtectedKeys;
        }

        /// <summary>
        /// Writes 8 corner vertices and 12 triangles per box, all transformed into root space. No
        /// vertices are shared between boxes, so box k uses vertices 8k..8k+7.
        /// </summary>
        private static Mesh BuildMergedBoxColliderMesh(Transform root, List<BoxCollider> boxes)
        {
            Vector3[] vertices = new Vector3[boxes.Count * 8];
            int[] triangles = new int[boxes.Count * 36];
            // Corners 0-3 lie on the -z face as (-,-,-), (+,-,-), (+,+,-), (-,+,-), and corners
            // 4-7 repeat them at +z. Each row lists two faces of two triangles each.
            int[] faceIndices = {
                0,2,1, 0,3,2, 4,5,6, 4,6,7,
                0,1,5, 0,5,4, 3,7,6, 3,6,2,
                0,4,7, 0,7,3, 1,2,6, 1,6,5 };
            Matrix4x4 worldToRoot = root.worldToLocalMatrix;
            for (int index = 0; index < boxes.Count; index++)
            {
                BoxCollider box = boxes[index];
                Vector3 half = box.size * 0.5f;
                Vector3 center = box.center;
                Vector3[] local = {
                    center + new Vector3(-half.x,-half.y,-half.z), center + new Vector3(half.x,-half.y,-half.z),
                    center + new Vector3(half.x,half.y,-half.z), center + new Vector3(-half.x,half.y,-half.z),
                    center + new Vector3(-half.x,-half.y,half.z), center + new Vector3(half.x,-half.y,half.z),
                    center + new Vector3(half.x,half.y,half.z), center + new Vector3(-half.x,half.y,half.z) };
                // Box-local to world to root, so the box's rotation, scale and position are baked
                // into the vertices.
                Matrix4x4 toRoot = worldToRoot * box.transform.localToWorldMatrix;
                int firstVertex = index * 8;
                for (int i = 0; i < 8; i++) vertices[firstVertex + i] = toRoot.MultiplyPoint3x4(local[i]);
                int firstIndex = index * 36;
                for (int i = 0; i < faceIndices.Length; i++)
                    triangles[firstIndex + i] = firstVertex + (toRoot.determinant < 0f && i % 3 != 0 ? faceIndices[i + (i % 3 == 1 ? 1 : -1)] : faceIndices[i]);
            }
            Mesh mesh = new Mesh { name = $"PUP_MergedBoxCollider_{boxes.Count}" };
            // 16-bit indices suffice up to 65535 vertices; the 128-box chunks above reach only
            // 1024.
            mesh.indexFormat = vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Reproduces one collider on its own holder at the source's world position and rotation.
        /// </summary>
        private static void CloneSingleCollider(GameObject root, Collider source, int subX, int subZ, int colliderIndex)
        {
            GameObject holder = new GameObject($"PUP_Collider_{subX}_{subZ}_{colliderIndex}")
            {
                layer = source.gameObject.layer
            };
            holder.transform.SetParent(root.transform, false);
            holder.transform.position = source.transform.position;
            holder.transform.rotation = source.transform.rotation;
            // Local scale takes the source's world scale, which matches the source's size when
            // root itself is unscaled.
            holder.transform.localScale = source.transform.lossyScale;

            Collider clone = AddColliderShape(holder, source);

            if (clone == null)
            {
                // Unsupported shapes leave nothing behind; the caller has already used up this
                // index.
                UnityEngine.Object.Destroy(holder);
                return;
            }

            clone.isTrigger = source.isTrigger;
            clone.sharedMaterial = source.sharedMaterial;
        }

        /// <summary>
        /// Adds to the holder a collider of the source's type with the source's local shape; null
        /// for other collider types and for mesh colliders without a mesh.
        /// </summary>
        private static Collider AddColliderShape(GameObject holder, Collider source)
        {
            if (source is BoxCollider box)
            {
                BoxCollider copy = holder.AddComponent<BoxCollider>();
                copy.center = box.center;
                copy.size = box.size;
                return copy;
            }
            if (source is SphereCollider sphere)
            {
                SphereCollider copy = holder.AddComponent<SphereCollider>();
                copy.center = sphere.center;
                copy.radius = sphere.radius;
                return copy;
            }
            if (source is CapsuleCollider capsule)
            {
                CapsuleCollider copy = holder.AddComponent<CapsuleCollider>();
                copy.center = capsule.center;
                copy.radius = capsule.radius;
                copy.height = capsule.height;
                copy.direction = capsule.direction;
                return copy;
            }
            if (source is MeshCollider mesh && mesh.sharedMesh != null)
            {
                MeshCollider copy = holder.AddComponent<MeshCollider>();
                // The copy references the same mesh asset, so nothing new is added to the owned
                // meshes.
                copy.sharedMesh = mesh.sharedMesh;
                copy.convex = mesh.convex;
                return copy;
            }
            return null;
        }

        /// <summary>
        /// Writes the baked marker, original transform and cell into the ZDO before moving
        /// anything, so PositionKey holds the pre-park position that validation and restore rely
        /// on.
        /// </summary>
        private void Park(ZNetView view, Vector2Int cell)
        {
            if (view == null || view.GetZDO() == null)
                return;

            ZDO zdo = view.GetZDO();
            zdo.Set(BakedKey, true);
            zdo.Set(PositionKey, view.transform.position);
            zdo.Set(RotationKey, view.transform.rotation);
            zdo.Set(ScaleKey, view.transform.localScale);
            zdo.Set(CellXKey, cell.x);
            zdo.Set(CellZKey, cell.y);

            uint uid = zdo.m_uid.ID;
            // Spreads parked objects over a 10 x 10 grid of 0.05 steps from the id. For uid 12345,
            // x gets 145 * 0.05 = 7.25 and z gets (61 % 200) * 0.05 = 3.05. Height is kept.
            float parkingX = ParkingCoordinate + (uid % 200U) * 0.05f;
            float parkingZ = ParkingCoordinate + ((uid / 200U) % 200U) * 0.05f;
            Vector3 parked = new Vector3(parkingX, view.transform.position.y, parkingZ);
            zdo.SetPosition(parked);
            view.transform.position = parked;
        }

        // Render-only optimization: do NOT disable ZNetView/ZDO. The saved world data and
        // multiplayer ownership stay intact, so the originals can be shown again directly.
        private void HideOriginalRenderers(ZNetView view)
        {
            if (view == null || view.GetZDO() == null)
                return;

            ZDOID uid = view.GetZDO().m_uid;
            // Guests use the original cell from the stored position, falling back to the current
            // one, and leave remote cells visible while they may not be hidden.
            if (IsMultiplayerGuest())
            {
                Vector2Int remoteCell = GetCell(view.GetZDO().GetVec3(PositionKey, view.GetZDO().GetPosition()));
                if (multiplayerRemoteCells.ContainsKey(remoteCell) && !CanHideRemoteOriginal(remoteCell))
                    return;
            }
            MeshRenderer[] renderers = view.GetComponentsInChildren<MeshRenderer>(true);
            // The list is rebuilt when no stored renderer still belongs to this view instance.
            // Otherwise newly enabled renderers are appended, so repeated hides keep the first
            // record. Only enabled renderers are recorded, so Show never turns on ones that
            // started off.
            if (!hiddenRenderers.TryGetValue(uid, out List<MeshRenderer> stored) || !stored.Any(renderer => renderer != null && renderer.GetComponentInParent<ZNetView>() == view))
            {
                stored = renderers.Where(renderer => renderer != null && renderer.enabled).ToList();
                hiddenRenderers[uid] = stored;
            }
            else
            {
                foreach (MeshRenderer r in renderers)
                    if (r != null && r.enabled && !stored.Contains(r)) stored.Add(r);
            }
            foreach (MeshRenderer renderer in renderers)
            {
                if (renderer != null)
                    renderer.enabled = false;
            }
            LODGroup[] lodGroups = view.GetComponentsInChildren<LODGroup>(true);
            // Same capture rule for LOD groups as for renderers.
            if (!hiddenLodGroups.TryGetValue(uid, out List<LODGroup> storedLods) || !storedLods.Any(group => group != null && group.GetComponentInParent<ZNetView>() == view))
            {
                storedLods = lodGroups.Where(group => group != null && group.enabled).ToList();
                hiddenLodGroups[uid] = storedLods;
            }
            else
            {
                foreach (LODGroup group in lodGroups)
                    if (group != null && group.enabled && !storedLods.Contains(group)) storedLods.Add(group);
            }
            foreach (LODGroup group in lodGroups)
            {
                if (group != null)
                    group.enabled = false;
            }
            // Re-apply after disabling LODGroups, which may have toggled renderers back on.
            foreach (MeshRenderer renderer in stored)
            {
                if (renderer != null)
                    renderer.enabled = false;
            }
        }

        /// <summary>
        /// Re-enables only what HideOriginalRenderers recorded and then forgets it; the cover check
        /// can hold the original hidden for now.
        /// </summary>
        private void ShowOriginalRenderers(ZNetView view)
        {
            if (KeepRestoringOriginalUnderCover(view))
                return;
            if (view == null || view.GetZDO() == null)
                return;

            ZDOID uid = view.GetZDO().m_uid;
            if (!hiddenRenderers.TryGetValue(uid, out List<MeshRenderer> renderers))
                return;

            foreach (MeshRenderer renderer in renderers)
            {
                if (renderer != null)
                    renderer.enabled = true;
            }
            hiddenRenderers.Remove(uid);

            // LOD groups come back after the renderers, so they can re-apply their own level
            // selection.
            if (hiddenLodGroups.TryGetValue(uid, out List<LODGroup> lodGroups))
            {
                foreach (LODGroup group in lodGroups)
                {
                    if (group != null)
                        group.enabled = true;
                }

                hiddenLodGroups.Remove(uid);
            }
        }

        /// <summary>
        /// Rounds to centimetres. Prefab 123 at (1.234, 5, -2.006) gives "123|123|500|-201".
        /// Positions that round alike match, while ones straddling a rounding boundary do not.
        /// </summary>
        private static string RecordPositionKey(int prefabHash, Vector3 position)
        {
            // Deliberately include prefab hash but NOT userId or ZDO serial, so the same
            // physical object can be matched even when its network id changed.
            return string.Join("|", new[] {
                prefabHash.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(position.x * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(position.y * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(position.z * 100f).ToString(CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Stops at the first failing record with a message naming its ids. A cell without records
        /// fails, as does any ZDO whose prefab, baked flag, cell markers or stored position
        /// disagree with the record.
        /// </summary>
        private bool ValidateCellRecords(Vector2Int cell, out string error)
        {
            error = "";
            if (!records.TryGetValue(cell, out List<BakedRecord> cellRecords) || cellRecords.Count == 0)
            {
                error = "records missing";
                return false;
            }

            Dictionary<string, List<ZDO>> stableIndex = GetStableZdoIndex(false);
            foreach (BakedRecord record in cellRecords)
            {
                ZDO zdo = ResolveRecordZdo(record, cell, stableIndex, true);
                if (zdo == null) { error = $"ZDO missing {record.userId}:{record.id}"; return false; }
                if (zdo.GetPrefab() != record.prefabHash) { error = $"prefab mismatch {record.userId}:{record.id}"; return false; }
                if (!zdo.GetBool(BakedKey, false)) { error = $"baked marker missing {record.userId}:{record.id}"; return false; }
                // The int.MinValue default makes a missing cell marker fail for any clamped cell
                // value.
                if (zdo.GetInt(CellXKey, int.MinValue) != cell.x || zdo.GetInt(CellZKey, int.MinValue) != cell.y) { error = $"cell marker mismatch {record.userId}:{record.id}"; return false; }
                // Allows 0.01 units of drift (squared 0.0001). A missing marker defaults to x =
                // float.MaxValue and therefore fails.
                if ((zdo.GetVec3(PositionKey, new Vector3(float.MaxValue, 0f, 0f)) - record.position).sqrMagnitude > 0.0001f) { error = $"position marker mismatch {record.userId}:{record.id}"; return false; }
            }
            return true;
        }

        /// <summary>
        /// Removes the six keys Park writes.
        /// </summary>
        private static void ClearBakedMetadata(ZDO zdo)
        {
            zdo.RemoveInt(BakedKey);
            zdo.RemoveVec3(PositionKey);
            zdo.RemoveQuaternion(RotationKey);
            zdo.RemoveVec3(ScaleKey);
            zdo.RemoveInt(CellXKey);
            zdo.RemoveInt(CellZKey);
        }

        private void RestoreZdoPositionAndSector(ZDO zdo, Vector3 original, Vector2Int cell)
        {
            if (zdo == null) return;
            // Restore vanilla position AND the ZDO sector before any possible server save.
            // Prefab/user IDs remain unchanged: this is a relocate, never a despawn+instantiate.
            zdo.SetPosition(original);
            RepairRestoredZdoSector(zdo, true);
        }

        private IEnumerator RestoreAllParked()
        {
            return RestoreAllParkedCore();
        }

        /// <summary>
        /// processing stays set for the whole run and is cleared on both the early exit and the
        /// normal end. The support guard is extended before restoring and again afterwards.
        /// </summary>
        private IEnumerator RestoreAllParkedCore()
        {
            processing = true;
            if (ZNet.IsSinglePlayer && highlightEnabled)
            {
                // Drop host highlights before restoring.
                highlightEnabled = false;
                ClearHighlightOverlay();
            }
            supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);
            List<Vector2Int> cells = GetCellsNeedingRestore();
            RestoreLookup restoreLookup = null;
            // The lookup is built asynchronously for all cells at once and handed back through the
            // callback. A null result aborts the run with nothing restored.
            yield return BuildRestoreLookup(cells, value => restoreLookup = value);
            if (restoreLookup == null)
            {
                processing = false;
                yield break;
            }
            int total = 0;
            int missing = 0;
            // The cell list is fixed at the start, so cells whose records vanish meanwhile are
            // skipped.
            foreach (Vector2Int cell in cells)
            {
                if (!records.ContainsKey(cell))
                    continue;
                int cellRestored = 0;
                int cellMissing = 0;
                yield return RestoreCellSafely(cell, (restoredCount, missingCount) => {
                    cellRestored = restoredCount;
                    cellMissing = missingCount;
                },
                false, true, ZNet.IsSinglePlayer, restoreLookup);
                total += cellRestored;
                missing += cellMissing;
                // A cell is committed only when none of its records were missing; otherwise it
                // stays listed for another attempt.
                if (cellMissing == 0)
                    CommitAuthoritativeRestore(cell, false);
                // One cell per frame, to spread the work.
                yield return null;
            }

            // Pushes the moved transforms into physics before the guard timer and the save.
            Physics.SyncTransforms();
            // Keep the support guard active while restored colliders settle.
            supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);
            SaveState();
            ShowMessage($"Emergency restore: {total} objects, {missing} missing records");
            BroadcastMultiplayerManifest();
            processing = false;
        }

        /// <summary>
        /// Every cell with records that a restore by hand would accept; cells already returned and
        /// only waiting for the world save are left out.
        /// </summary>
        private List<Vector2Int> GetCellsNeedingRestore()
        {
            return records.Keys.Where(IsManuallyRestorableCell).ToList();
        }

        /// <summary>
        /// Cells already returned and waiting on a world save, a multiplayer vanilla restore or the
        /// restore-pending cache id are excluded. Otherwise a cell qualifies with non-empty records
        /// or a live cluster object, since &amp;&amp; binds tighter than || here.
        /// </summary>
        private bool IsManuallyRestorableCell(Vector2Int cell)
        {
            if (pendingWorldSaveRestores.Contains(cell) ||
                multiplayerPendingVanillaRestore.Contains(cell))
                return false;
            if (cacheIds.TryGetValue(cell, out string cacheId) && cacheId == RestorePendingCacheId)
                return false;
            return records.TryGetValue(cell, out List<BakedRecord> cellRecords) && cellRecords.Count > 0 ||
                   clusters.TryGetValue(cell, out GameObject cachedStatic) && cachedStatic != null;
        }

        /// <summary>
        /// Checks only the cell containing the position and returns null when that cell does not
        /// qualify.
        /// </summary>
        private Vector2Int? FindNearestBakedCell(Vector3 position, float maxDistance)
        {
            Vector2Int cell = GetCell(position);
            return IsManuallyRestorableCell(cell) ? cell : (Vector2Int?)null;
        }

        /// <summary>
        /// Clears this cell from every per-cell collection, destroys the cluster object and frees
        /// the meshes generated for it. Records are not touched here.
        /// </summary>
        private void DestroyCluster(Vector2Int cell)
        {
            InvalidateWearDataReadiness();
            inactiveRoofQueries.Remove(cell);
            // Bumping the revision marks collision coverage as changed.
            collisionCoverageRevision++;
            ReleasePlantSupportCell(cell);
            verifiedRemoteReplacements.Remove(cell);
            CancelRestoreVisualCover(cell);
            if (clusters.TryGetValue(cell, out GameObject cacheObject))
                ReleaseRemoteColliderMeshes(cacheObject);
            loadingCells.Remove(cell);
            gpuCacheReadyCells.Remove(cell);
            suppressedVisualCells.Remove(cell);
            startupVisualBatchCells.Remove(cell);
            warmingStartupCells.Remove(cell);
            revealedStartupCells.Remove(cell);
            colliderCellActive.Remove(cell);
            highlightSuppressedCells.Remove(cell);
            protectedSupportColliders.Remove(cell);
            RemoveGpuBakedCell(cell, false);
            partialGpuVisualCells.Remove(cell);
            ClearSinglePlayerFastState(cell);
            precipitationRenderers.Remove(cell);
            if (clusters.TryGetValue(cell, out GameObject cluster) && cluster != null)
                UnityEngine.Object.Destroy(cluster);
            clusters.Remove(cell);

            // Generated meshes are assets that destroying the cluster object does not remove, so
            // they are destroyed one by one.
            if (generatedMeshes.TryGetValue(cell, out List<Mesh> meshes))
            {
                foreach (Mesh mesh in meshes)
                {
                    if (mesh != null)
                        UnityEngine.Object.Destroy(mesh);
                }
                generatedMeshes.Remove(cell);
            }
        }

        private void RefreshHighlights()
        {
            // The overlay is always cleared first, so turning highlights off removes them.
            ClearHighlightOverlay();
            if (!highlightEnabled) return;
            foreach (KeyValuePair<Vector2Int, GameObject> item in clusters)
            {
                if (item.Value == null || !ShouldDrawCellHighlight(item.Key))
                    continue;
                // Single-player hosts and cells without a complete GPU visual get material
                // highlights, and guests with one get the fallback. A multiplayer host with a
                // complete GPU visual gets none.
                if (ZNet.IsSinglePlayer || !HasCompleteGpuVisual(item.Key))
                    AddMaterialHighlights(item.Value);
                else if (IsMultiplayerGuest())
                    AddDedicatedFallbackHighlights(item.Value);
            }
        }
    }
}
