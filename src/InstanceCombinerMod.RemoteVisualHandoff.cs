using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        private void ClearRemoteRestoreTracking(Vector2Int cell)
        {
            foreach (ZDOID zdo in multiplayerRestoreTrackedZdos.Where(entry => entry.Value == cell).Select(entry => entry.Key).ToList())
                multiplayerRestoreTrackedZdos.Remove(zdo);
        }

        private void RemoveRemoteCell(Vector2Int cell)
        {
            // The build generation is advanced first so async work already running for this cell
            // sees itself as stale before any state is torn down.
            NextRemoteBuildGeneration(cell);
            ReleaseSuppressedRemoteZdos(cell);
            multiplayerPendingVanillaRestore.Remove(cell);
            foreach (ZDOID zdo in multiplayerRestoreTrackedZdos.Where(entry => entry.Value == cell).Select(entry => entry.Key).ToList())
                multiplayerRestoreTrackedZdos.Remove(zdo);
            if (multiplayerIncomingTransfer != null && multiplayerIncomingTransfer.cell == cell)
                AbortIncomingTransfer("cell revision changed");
            // The cache id is read before the maps are cleared. The live id is preferred, then the
            // manifest id. With neither, the extra sub-file sweep below is skipped.
            string cacheId = cacheIds.TryGetValue(cell, out string current) ? current : multiplayerRemoteCells.TryGetValue(cell, out var manifest) ? manifest.cacheId : "";
            DestroyRemoteCluster(cell);
            records.Remove(cell);
            cacheIds.Remove(cell);
            multiplayerRemoteCells.Remove(cell);
            multiplayerRequestedCells.Remove(cell);
            multiplayerPendingLoadCells.Remove(cell);
            DeleteCellCacheFiles(cell);
            if (!string.IsNullOrEmpty(cacheId))
            {
                string directory = Path.GetDirectoryName(GetCachePath(cell));
                if (Directory.Exists(directory))
                    foreach (string file in Directory.GetFiles(directory, "p_" + cacheId + "_*.sub", SearchOption.TopDirectoryOnly))
                        File.Delete(file);
            }
        }

        private void DestroyRemoteCluster(Vector2Int cell)
        {
            InvalidateWearDataReadiness();
            if (multiplayerPendingProvisionalVisualPublications.TryGetValue(cell, out var provisional))
            {
                DestroyPendingRemoteProvisionalVisualPublication(provisional);
                multiplayerPendingProvisionalVisualPublications.Remove(cell);
            }
            // Removing a manifest or cache must also cancel any not-yet-committed
            // replacement. Otherwise the next frame can graft the replacement for a
            // deleted/replaced cell even though the authoritative manifest is gone.
            if (multiplayerPendingFinalVisualHandoffs.TryGetValue(cell, out var pendingVisual))
            {
                DestroyPendingRemoteFinalVisualHandoff(pendingVisual);
                multiplayerPendingFinalVisualHandoffs.Remove(cell);
            }
            multiplayerPendingVisualHandoffs.Remove(cell);
            multiplayerGpuSubmittedFrames.Remove(cell);
            multiplayerHandoffPublishedFrames.Remove(cell);
            multiplayerHandoffPublishedTimes.Remove(cell);
            multiplayerRemotePhysicsReady.Remove(cell);
            // Collider meshes are released while the root is still reachable through clusters,
            // since DestroyCluster drops that entry.
            if (clusters.TryGetValue(cell, out GameObject remoteRoot) && remoteRoot != null)
                ReleaseRemoteColliderMeshes(remoteRoot);
            DestroyCluster(cell);
        }


        private void CommitRemoteProvisionalVisualPublicationsBeforeDraw()
        {
            if (!multiplayerRemoteServerDedicated || multiplayerPendingProvisionalVisualPublications.Count == 0) return;
            // Provisional grafts are published from LateUpdate. No later LateUpdate
            // manager repeats their GPU-set construction, so publish them before the
            // first possible draw rather than waiting for the next frame's final cache.
            foreach (Vector2Int cell in multiplayerPendingProvisionalVisualPublications.Keys.ToList())
            {
                var publication = multiplayerPendingProvisionalVisualPublications[cell];
                // The entry is removed before its work runs, so a publication is committed at most
                // once even if a later step throws.
                multiplayerPendingProvisionalVisualPublications.Remove(cell);
                // A replacement root is built outside the renderer-owner chain for its
                // entire async collider/cache/verification lifetime. If it commits into
                // clusters[cell] but the original visuals are NOT in hiddenRenderers,
                // cells are drawn twice until the next manager frame restores the originals.
                // Claim the originals in this exact no-draw commit window so the first and
                // every subsequent drawn frame has exactly one renderer owner.
                foreach (var original in publication.originals)
                {
                    // Renderers and LOD groups are added to the hidden lists without duplicates
                    // before being disabled, so restoring the originals later re-enables each one
                    // exactly once.
                    if (original == null) continue;
                    if (!hiddenRenderers.TryGetValue(original.id, out var ownedRenderers))
                        hiddenRenderers[original.id] = ownedRenderers = new List<MeshRenderer>();
                    foreach (MeshRenderer renderer in original.enabledRenderers)
                        if (renderer != null && !ownedRenderers.Contains(renderer)) ownedRenderers.Add(renderer);
                    foreach (MeshRenderer renderer in original.allRenderers)
                        if (renderer != null) renderer.enabled = false;
                    if (!hiddenLodGroups.TryGetValue(original.id, out var ownedLods))
                        hiddenLodGroups[original.id] = ownedLods = new List<LODGroup>();
                    foreach (LODGroup group in original.enabledLodGroups)
                        if (group != null && !ownedLods.Contains(group)) ownedLods.Add(group);
                    foreach (LODGroup group in original.allLodGroups)
                        if (group != null) group.enabled = false;
                }
                gpuBakedGroups[cell] = publication.groups;
                clusters[cell] = publication.root;
                gpuCacheReadyCells.Add(cell);
                // Cached bounds and visibility for the cell are dropped and culling is flagged
                // dirty, because the new groups may cover a different area.
                gpuCellWorldBounds.Remove(cell);
                gpuCellCameraVisible.Remove(cell);
                gpuCullVisibilityDirty = true;
            }
        }

        private void DestroyPendingRemoteProvisionalVisualPublications()
        {
            foreach (var publication in multiplayerPendingProvisionalVisualPublications.Values.ToList())
                DestroyPendingRemoteProvisionalVisualPublication(publication);
            multiplayerPendingProvisionalVisualPublications.Clear();
        }

        private void DestroyPendingRemoteProvisionalVisualPublication(RemoteProvisionalVisualPublication publication)
        {
            if (publication == null) return;
            if (publication.groups != null)
                foreach (Material material in publication.groups.Where(group => group != null && group.material != null).Select(group => group.material).Distinct())
                    if (material != null) UnityEngine.Object.Destroy(material);
            if (publication.root != null) DestroyRemoteBuildRoot(publication.root);
        }


        private bool PublishRemoteFinalVisual(Vector2Int cell, GameObject root, List<GpuDrawGroup> groups, GameObject previousRoot, List<GpuDrawGroup> previousGroups)
        {
            InvalidateWearDataReadiness();
            // Publishes only a root that passed validation and whose proven cache id still matches
            // the current manifest. A stale handoff for a replaced or deleted cell is refused here
            // with false, and destroying it stays with the caller.
            if (root == null || groups == null || groups.Count == 0 || !validatedReplacementRoots.Contains(root) || !validatedReplacementCacheIds.TryGetValue(root, out string provenCacheId) || !multiplayerRemoteCells.TryGetValue(cell, out RemoteCellManifest currentManifest) || currentManifest.cacheId != provenCacheId) return false;
            replacementRetryAt.Remove(cell);
            verifiedRemoteReplacements.Add(cell);
            multiplayerProvisionalVisualCells.Remove(cell);
            suppressedVisualCells.Remove(cell);
            gpuBakedGroups[cell] = groups;
            clusters[cell] = root;
            multiplayerRemotePhysicsReady.Add(cell);
            gpuCacheReadyCells.Add(cell);
            gpuCellWorldBounds.Remove(cell);
            gpuCellCameraVisible.Remove(cell);
            gpuCullVisibilityDirty = true;
            // The previous generation is retired only after the new one is installed. If the root
            // and groups are unchanged, nothing is retired, so live meshes and materials are never
            // released.
            if ((previousRoot != null && previousRoot != root) || ((previousGroups != null) && !ReferenceEquals(previousGroups, groups)))
                StartCoroutine(RetireRemoteClusterAfterVisualHandoff(previousRoot, previousGroups, groups));
            return true;
        }

        private void CommitRemoteFinalVisualHandoffsBeforeDraw()
        {
            if (!multiplayerRemoteServerDedicated || multiplayerPendingFinalVisualHandoffs.Count == 0) return;
            // Final visuals must join provisional visuals before the first draw. The
            // next manager frame repeats CPU batching and bounds construction; leaving
            // either visual exposed for another frame recreates flashing and pop-in.
            foreach (Vector2Int cell in multiplayerPendingFinalVisualHandoffs.Keys.ToList())
            {
                var handoff = multiplayerPendingFinalVisualHandoffs[cell];
                multiplayerPendingFinalVisualHandoffs.Remove(cell);
                if (PublishRemoteFinalVisual(cell, handoff.root, handoff.groups, handoff.previousRoot, handoff.previousGroups)) continue;
                // A refused handoff is taken down here; the root it displaced goes back in its place.
                RestoreDisplacedClusterRoot(cell, handoff.root, handoff.previousRoot);
                DestroyPendingRemoteFinalVisualHandoff(handoff);
            }
        }

        private void DestroyPendingRemoteFinalVisualHandoffs()
        {
            foreach (var handoff in multiplayerPendingFinalVisualHandoffs.Values.ToList())
                DestroyPendingRemoteFinalVisualHandoff(handoff);
            multiplayerPendingFinalVisualHandoffs.Clear();
        }

        private void DestroyPendingRemoteFinalVisualHandoff(RemoteFinalVisualHandoff handoff)
        {
            if (handoff == null) return;
            if (handoff.groups != null)
                foreach (Material material in handoff.groups.Where(group => group != null && group.material != null).Select(group => group.material).Distinct())
                    if (material != null) retiredGpuMaterials.Add(material);
            if (handoff.root != null) DestroyRemoteBuildRoot(handoff.root);
        }

        private IEnumerator RetireRemoteClusterAfterVisualHandoff(GameObject oldRoot, List<GpuDrawGroup> oldGroups, List<GpuDrawGroup> activeGroups)
        {
            // Allow the replacement visual to reach the GPU before releasing the old
            // generation's meshes and materials. The old collider proof remains in its
            // own disabled root; its shared meshes are released only after this frame.
            yield return new WaitForEndOfFrame();
            // Materials still used by the active groups are excluded so retiring the old
            // generation cannot destroy a material that the new visual shares.
            var activeMaterials = new HashSet<Material>((activeGroups ?? new List<GpuDrawGroup>()).Where(group => group != null && group.material != null).Select(group => group.material));
            if (oldGroups != null)
                foreach (Material material in oldGroups.Where(group => group != null && group.material != null).Select(group => group.material).Distinct())
                    if (material != null && !activeMaterials.Contains(material)) retiredGpuMaterials.Add(material);
            if (oldRoot != null) DestroyRemoteBuildRoot(oldRoot);
        }

        // A root that is still registered for its cell gives the place back to the root it displaced,
        // or leaves the cell unregistered when it displaced none.
        private void RestoreDisplacedClusterRoot(Vector2Int cell, GameObject root, GameObject previousRoot)
        {
            if (!clusters.TryGetValue(cell, out GameObject registered) || !ReferenceEquals(registered, root)) return;
            if (previousRoot != null) clusters[cell] = previousRoot;
            else clusters.Remove(cell);
        }

        private void DestroyRemoteBuildRoot(GameObject root)
        {
            if (root != null)
            {
                validatedReplacementRoots.Remove(root);
                validatedReplacementCacheIds.Remove(root);
            }
            // The validation entries are removed before the null return, so a destroyed root never
            // stays marked as validated.
            if (root == null) return;
            // Shared collider meshes are destroyed only after their root is gone.
            ReleaseRemoteColliderMeshes(root);
            UnityEngine.Object.Destroy(root);
        }

        /// <summary>
        /// Records a mesh made for a root's colliders or shadow proxies, so it is destroyed with
        /// that root and not before.
        /// </summary>
        private void OwnRemoteColliderMesh(GameObject root, Mesh mesh)
        {
            if (root == null || mesh == null) return;
            if (!remoteOwnedColliderMeshes.TryGetValue(root, out var meshes))
                remoteOwnedColliderMeshes[root] = meshes = new HashSet<Mesh>();
            meshes.Add(mesh);
        }

        private void ReleaseRemoteColliderMeshes(GameObject root)
        {
            // The entry is found by reference, so a root that Unity already reports as destroyed
            // still has its meshes released.
            if (ReferenceEquals(root, null) || !remoteOwnedColliderMeshes.TryGetValue(root, out var meshes)) return;
            remoteOwnedColliderMeshes.Remove(root);
            foreach (Mesh mesh in meshes)
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }

        /// <summary>
        /// True while the cell's live root is the replacement that was verified for exactly this
        /// cache id.
        /// </summary>
        private bool HasCurrentRemoteReplacement(Vector2Int cell, string cacheId)
        {
            return verifiedRemoteReplacements.Contains(cell) && clusters.TryGetValue(cell, out GameObject root) && root != null &&
                   validatedReplacementRoots.Contains(root) && validatedReplacementCacheIds.TryGetValue(root, out string provenCacheId) &&
                   provenCacheId == cacheId;
        }

        /// <summary>
        /// A guest hides or unloads a remote cell's originals only while a drawn replacement stands
        /// in for them and no vanilla restore is taking the cell back.
        /// </summary>
        private bool CanHideRemoteOriginal(Vector2Int cell)
        {
            return !multiplayerPendingVanillaRestore.Contains(cell) && gpuCacheReadyCells.Contains(cell) &&
                   clusters.TryGetValue(cell, out GameObject root) && root != null;
        }

        /// <summary>
        /// A new cache id for the cell makes the verified replacement, its retry time and its
        /// expected solids belong to the old revision; the old root stays drawn until replaced.
        /// </summary>
        private void InvalidateRemoteReplacementRevision(Vector2Int cell)
        {
            InvalidateWearDataReadiness();
            verifiedRemoteReplacements.Remove(cell);
            replacementRetryAt.Remove(cell);
            expectedReplacementSolids.Remove(cell);
        }

        private void ClearRemoteReplacementRetry(Vector2Int cell)
        {
            replacementRetryAt.Remove(cell);
        }

        private void NotifyMultiplayerCellRemoved(Vector2Int cell, bool broadcastManifest = true)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || multiplayerRpc == null) return;
            // A delete/replacement must be published as a complete world snapshot,
            // and the existing manifest retry must make that publish durable for
            // every peer that was known at the moment of the world change.
            multiplayerPendingRestoreAcks[cell] = new HashSet<long>(multiplayerVerifiedPeers);
            // Progress timestamps start now for each peer, so the retry logic can measure how long
            // each acknowledgement has been outstanding.
            multiplayerRestoreProgress[cell] = multiplayerVerifiedPeers.ToDictionary(p => p, p => Time.realtimeSinceStartup);
            ZPackage package = new ZPackage();
            package.Write(cell.x);
            package.Write(cell.y);
            // The same package goes to each verified peer. With no verified peers, only the
            // manifest broadcast runs.
            foreach (long peer in multiplayerVerifiedPeers) multiplayerRpc.InvokeRoutedRPC(peer, RpcCellRemoved, package);
            if (broadcastManifest) BroadcastMultiplayerManifest();
        }

        private static string GetFileSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// Compacts in place from start onward and keeps the first occurrence of each exact point.
        /// Points before start are neither checked nor moved. Returns the number removed, which is
        /// zero for an empty tail.
        /// </summary>
        private int RemoveDuplicateNavigationPoints(List<Vector3> points, int start)
        {
            navUniquePoints.Clear();
            int write = start;
            for (int read = start; read < points.Count; read++)
                if (navUniquePoints.Add(points[read])) points[write++] = points[read];
            int removed = points.Count - write;
            if (removed != 0) points.RemoveRange(write, removed);
            return removed;
        }

        private bool IsPupNavigationPoint(Vector3 point)
        {
            Vector2Int cell = GetCell(point);
            // A path endpoint may be a cell center while the player is at a nearby
            // cell boundary. Check the immediate eight-neighbour ring so queued path
            // work stops at the same moment as an exact-cell query, without widening
            // the dataset or expanding proximity matches to broad path segments.
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                    if (records.ContainsKey(cell + new Vector2Int(x, z)) || restoreSupportCells.ContainsKey(cell + new Vector2Int(x, z))) return true;
            return false;
        }

        private static bool HasVineSupport(Vine vine)
        {
            return (bool)VineSupportedMethod.Invoke(vine, null);
        }

        // Owns body/proxy/collision-coverage lifetime in one place. Every caller can
        // then remove or replace a cell without leaking inert colliders into rebuild-
        // storm profiles or leaving stale support shapes after the cell is removed.
        private void ReleasePlantSupportCell(Vector2Int cell)
        {
            if (!plantSupports.TryGetValue(cell, out var owner)) return;
            // The root is deactivated before Destroy because Destroy is deferred to the end of the
            // frame. Otherwise its colliders would stay live until then.
            if (owner.root != null) { owner.root.SetActive(false); UnityEngine.Object.Destroy(owner.root); }
            plantSupports.Remove(cell);
            // Bumping the revision tells coverage consumers that support shapes have changed.
            collisionCoverageRevision++;
        }

        private bool PlantSupportCellCurrent(Vector2Int cell, PlantSupportCell support)
        {
            // A support cell stays valid only while it refers to the same record list object with
            // the same count and the same cache id, and no restore is pending for the cell.
            return records.TryGetValue(cell, out var rows) && ReferenceEquals(rows, support.rows) && rows.Count == support.count &&
                   cacheIds.TryGetValue(cell, out string cacheId) && cacheId == support.cacheId &&
                   !pendingWorldSaveRestores.Contains(cell) && !multiplayerPendingVanillaRestore.Contains(cell);
        }

        private void MaintainPlantSupports()
        {
            if (Time.unscaledTime < nextPlantSupportMaintenance) return;
            // Maintenance runs at most every 2 seconds of unscaled time.
            nextPlantSupportMaintenance = Time.unscaledTime + 2f;
            foreach (Vector2Int cell in plantSupports.Keys.ToList())
            {
                if (!PlantSupportCellCurrent(cell, plantSupports[cell])) ReleasePlantSupportCell(cell);
                else ExpireTemporaryCollisionShapes(plantSupports[cell]);
            }
        }

        private void ExpireTemporaryCollisionShapes(PlantSupportCell cell)
        {
            // Temporary shapes are kept while a body is colliding in this cell, so a proxy is
            // never removed from under a body that is touching it.
            if (activeBodyCollisionCells.Contains(cell.cellId)) return;
            foreach (PlantSupportShape shape in cell.temporaryCollisionShapes.Keys.ToArray())
            {
                // The dictionary value is the unscaled time at which the shape expires.
                if (Time.unscaledTime < cell.temporaryCollisionShapes[shape]) continue;
                if (shape.proxy != null)
                {
                    shape.proxy.enabled = false;
                    cell.proxies.Remove(shape.proxy);
                    UnityEngine.Object.Destroy(shape.proxy.gameObject);
                    shape.proxy = null;
                }
                cell.temporaryCollisionShapes.Remove(shape);
                collisionCoverageRevision++;
            }
        }

        private static Bounds TransformSupportBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 e = local.extents;
            // Extent of a transformed box: each world axis sums the absolute matrix row times the
            // local extents, so rotation grows the box to enclose it. Example: a 2x2x2 box rotated
            // 45 degrees about Y gets x and z sizes of about 2.83.
            return new Bounds(m.MultiplyPoint3x4(local.center), 2f * new Vector3(Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z, Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z, Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z));
        }

        private PlantSupportCell GetPlantSupportCell(Vector2Int cell)
        {
            if (plantSupports.TryGetValue(cell, out var existing))
            {
                // An incomplete cell is reused until its 5-second retry time passes, then rebuilt,
                // so missing prefabs are retried without rebuilding every call.
                if (PlantSupportCellCurrent(cell, existing) && (!existing.incomplete || Time.unscaledTime < existing.retry)) return existing;
                ReleasePlantSupportCell(cell);
            }
            if (!records.TryGetValue(cell, out var rows) || rows.Count == 0 || !cacheIds.TryGetValue(cell, out var cacheId) || pendingWorldSaveRestores.Contains(cell) || multiplayerPendingVanillaRestore.Contains(cell) || ZNetScene.instance == null) return null;
            // The record list and count are captured so PlantSupportCellCurrent can detect when
            // the cell is rebaked.
            PlantSupportCell support = new PlantSupportCell { cellId = cell, rows = rows, count = rows.Count, cacheId = cacheId, retry = Time.unscaledTime + 5f };
            support.root = new GameObject($"PUP_PlantSupport_{cell.x}_{cell.y}");
            // The cell is registered before shapes are built, so it stays tracked and released
            // together with its root.
            plantSupports[cell] = support;
            // Colliders are resolved once for each prefab, wear state and fracture state
            // combination, because cells often repeat the same piece.
            var prefabCache = new Dictionary<(int, byte, long), (GameObject prefab, Piece component, Collider[] colliders)>();
            foreach (BakedRecord row in rows)
            {
                if (!prefabCache.TryGetValue((row.prefabHash, row.wearState, row.fractureState), out var entry))
                {
                    GameObject original = ZNetScene.instance.GetPrefab(row.prefabHash);
                    entry = (original, original != null ? original.GetComponent<Piece>() : null, original != null ? ReplacementCollidersSnapshot(original, row.wearState, row.fractureState).ToArray() : Array.Empty<Collider>());
                    prefabCache[(row.prefabHash, row.wearState, row.fractureState)] = entry;
                }
                GameObject prefab = entry.prefab;
                Piece piece = entry.component;
                // A prefab that is missing from the scene marks the cell incomplete so it is
                // retried later, and the rest of the cell still builds.
                if (prefab == null) { support.incomplete = true; InvalidateWearDataReadiness(); continue; }
                Matrix4x4 matrix = Matrix4x4.TRS(row.position, row.rotation, row.scale);
                foreach (Collider col in entry.colliders)
                {
                    if (col.isTrigger) continue;
                    Bounds local;
                    if (col is BoxCollider box) local = new Bounds(box.center, box.size);
                    else if (col is SphereCollider sphere) local = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
                    else if (col is CapsuleCollider capsule) { Vector3 size = Vector3.one * capsule.radius * 2f; size[capsule.direction] = Mathf.Max(capsule.height, size[capsule.direction]); local = new Bounds(capsule.center, size); }
                    else if (col is MeshCollider mesh && mesh.sharedMesh != null) local = mesh.sharedMesh.bounds;
                    else { support.incomplete = true; InvalidateWearDataReadiness(); continue; }
                    // A shape without a Piece component is treated as not accepting vines.
                    PlantSupportShape shape = new PlantSupportShape { source = col, matrix = matrix * RecordRelativeMatrix(col.transform, prefab, row.position), noVines = piece == null || piece.m_noVines, prefab = row.prefabHash };
                    shape.bounds = TransformSupportBounds(local, shape.matrix);
                    // Shapes are indexed on an 8-unit XZ grid. A shape spanning more than 128
                    // tiles on either axis is skipped and marks the cell incomplete, so that one
                    // huge collider cannot fill thousands of tiles.
                    int minX = Mathf.FloorToInt(shape.bounds.min.x / 8f), maxX = Mathf.FloorToInt(shape.bounds.max.x / 8f);
                    int minZ = Mathf.FloorToInt(shape.bounds.min.z / 8f), maxZ = Mathf.FloorToInt(shape.bounds.max.z / 8f);
                    if (maxX - minX > 128 || maxZ - minZ > 128) { support.incomplete = true; InvalidateWearDataReadiness(); continue; }
                    for (int x = minX; x <= maxX; x++)
                        for (int z = minZ; z <= maxZ; z++)
                        {
                            Vector2Int tile = new Vector2Int(x, z);
                            if (!support.tiles.TryGetValue(tile, out var shapes)) support.tiles[tile] = shapes = new List<PlantSupportShape>();
                            shapes.Add(shape);
                        }
                }
            }
            return support;
        }

        /// <summary>
        /// True while a baked cell around the point cannot give its support shapes yet: they are
        /// not built or still incomplete, or a guest still waits for a declared cell's records.
        /// Cells being returned to vanilla are left to the restore guards.
        /// </summary>
        private bool PlantSupportPending(Vector3 point)
        {
            Vector2Int center = GetCell(point);
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    Vector2Int cell = center + new Vector2Int(x, z);
                    if (pendingWorldSaveRestores.Contains(cell) || multiplayerPendingVanillaRestore.Contains(cell)) continue;
                    if (records.TryGetValue(cell, out var rows) && rows.Count > 0)
                    {
                        PlantSupportCell support = GetPlantSupportCell(cell);
                        if (support == null || support.incomplete) return true;
                    }
                    else if (multiplayerRemoteCells.ContainsKey(cell)) return true;
                }
            return false;
        }

        /// <summary>
        /// Gives every support shape near the point a proxy, in the baked cells around it, and
        /// returns how many proxies were made. A temporary request serves body collision and keeps
        /// its proxies only while it is repeated; any other request makes the proxies it touches
        /// permanent. Candidates, when given, receive the proxies in reach; for a vine (plant
        /// false) only those of shapes that accept vines.
        /// </summary>
        private int PreparePlantSupport(Vector3 point, float radius, bool plant, bool temporary, List<Collider> candidates)
        {
            // The same query box as HasPreparedDedicatedCollision, so a prepared point reads as
            // prepared there.
            Bounds query = new Bounds(point, Vector3.one * Mathf.Max(0.1f, radius * 2.0f));
            Vector2Int center = GetCell(point);
            var visited = new HashSet<PlantSupportShape>();
            int created = 0;
            for (int cx = -1; cx <= 1; cx++)
                for (int cz = -1; cz <= 1; cz++)
                {
                    PlantSupportCell cell = GetPlantSupportCell(center + new Vector2Int(cx, cz));
                    if (cell == null) continue;
                    for (int x = Mathf.FloorToInt(query.min.x / 8f); x <= Mathf.FloorToInt(query.max.x / 8f); x++)
                        for (int z = Mathf.FloorToInt(query.min.z / 8f); z <= Mathf.FloorToInt(query.max.z / 8f); z++)
                        {
                            if (!cell.tiles.TryGetValue(new Vector2Int(x, z), out var shapes)) continue;
                            foreach (PlantSupportShape shape in shapes)
                            {
                                if (!shape.bounds.Intersects(query) || !visited.Add(shape)) continue;
                                if (shape.proxy == null)
                                {
                                    if (CreatePlantSupportProxy(cell, shape, temporary) == null) continue;
                                    created++;
                                }
                                else if (!temporary) cell.temporaryCollisionShapes.Remove(shape);
                                else if (cell.temporaryCollisionShapes.ContainsKey(shape))
                                    cell.temporaryCollisionShapes[shape] = Time.unscaledTime + SupportGuardGraceSeconds;
                                if (candidates != null && (plant || !shape.noVines)) candidates.Add(shape.proxy);
                            }
                        }
                }
            if (created > 0)
            {
                collisionCoverageRevision++;
                // New proxies must reach physics before the caller's next query in this frame.
                Physics.SyncTransforms();
            }
            return created;
        }

        /// <summary>
        /// The proxies near the point that a plant or a vine may attach to; they are made on demand
        /// and kept.
        /// </summary>
        private List<Collider> EnsurePlantSupport(Vector3 point, float radius, bool plant)
        {
            var candidates = new List<Collider>();
            PreparePlantSupport(point, radius, plant, false, candidates);
            return candidates;
        }

        /// <summary>
        /// Copies the shape's source collider under the cell's root, in the shape's world pose and
        /// on the source layer, so physics queries find it where the parked original stood. A
        /// temporary proxy expires SupportGuardGraceSeconds after it was last asked for.
        /// </summary>
        private Collider CreatePlantSupportProxy(PlantSupportCell owner, PlantSupportShape shape, bool temporary)
        {
            if (owner.root == null || shape.source == null) return null;
            var holder = new GameObject($"PUP_PlantSupportProxy_{shape.prefab}") { layer = shape.source.gameObject.layer };
            ApplyWorldMatrix(holder.transform, shape.matrix);
            holder.transform.SetParent(owner.root.transform, true);
            Collider proxy = AddColliderShape(holder, shape.source);
            if (proxy == null) { UnityEngine.Object.Destroy(holder); return null; }
            proxy.sharedMaterial = shape.source.sharedMaterial;
            shape.proxy = proxy;
            owner.proxies.Add(proxy);
            if (temporary) owner.temporaryCollisionShapes[shape] = Time.unscaledTime + SupportGuardGraceSeconds;
            return proxy;
        }

        private Collider CreatePlantSupportProxy(PlantSupportCell owner, PlantSupportShape shape) => CreatePlantSupportProxy(owner, shape, false);
    }
}
