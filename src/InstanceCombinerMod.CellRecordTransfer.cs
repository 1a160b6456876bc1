using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimInstanceCombiner
{
    public partial class InstanceCombinerMod : BaseUnityPlugin
    {
        /// <summary>
        /// Takes the next live view queued under the record's prefab-and-position key. Every entry
        /// it passes is dequeued, including destroyed views and views without a ZDO, so later calls
        /// never see them again. On any failure both out values are null.
        /// </summary>
        private static bool TryTakeRemoteLiveView(BakedRecord record,
            Dictionary<string, Queue<ZNetView>> index, out ZDO zdo, out ZNetView view)
        {
            zdo = null;
            view = null;
            if (record == null || index == null ||
                !index.TryGetValue(RecordPositionKey(record.prefabHash, record.position), out var queue))
            {
                return false;
            }
            // Several objects can share a key, so the queue is drained front to back until one
            // view still has a ZDO.
            while (queue.Count > 0)
            {
                view = queue.Dequeue();
                zdo = view != null ? view.GetZDO() : null;
                if (view != null && zdo != null) return true;
            }
            zdo = null;
            view = null;
            return false;
        }
        /// <summary>
        /// Runs on a guest as the game creates a networked object. If the object's cell has
        /// disk-cached remote records, it pairs the object with one record that has the same prefab
        /// and position and unloads the original. It returns true only when the unload succeeded.
        /// </summary>
        private bool TryUnloadRemoteOriginalAtCreation(ZDO zdo, GameObject created)
        {
            if (!IsMultiplayerGuest() || zdo == null || created == null) return false;
            // The position stored in the ZDO under PositionKey is used first; the ZDO's own
            // position is only the fallback.
            Vector3 position = zdo.GetVec3(PositionKey, zdo.GetPosition());
            Vector2Int cell = GetCell(position);
            // Cells waiting to go back to vanilla, cells missing from the manifest, and cells with
            // no cached records keep their originals.
            if (multiplayerPendingVanillaRestore.Contains(cell) ||
                !multiplayerRemoteCells.ContainsKey(cell) ||
                !multiplayerDiskCachedRecords.TryGetValue(cell, out var remoteDiskRecords)) return false;
            // With a dedicated host, originals are only replaced once the cell's GPU cache and
            // cluster exist and no visual handoff is still pending.
            if (multiplayerRemoteServerDedicated &&
                (!gpuCacheReadyCells.Contains(cell) || !clusters.ContainsKey(cell) ||
                 multiplayerPendingVisualHandoffs.ContainsKey(cell))) return false;
            // The index is built on first use from the disk-cached records and kept per cell. Code
            // that installs new records for the cell removes it, so it is rebuilt from the new
            // list. Each key holds a queue because several records can share a prefab and
            // position.
            if (!multiplayerRemoteCreationIndex.TryGetValue(cell, out var byPosition))
            {
                byPosition = new Dictionary<string, Queue<BakedRecord>>(System.StringComparer.Ordinal);
                foreach (var entry in remoteDiskRecords)
                {
                    var entryKey = RecordPositionKey(entry.prefabHash, entry.position);
                    if (!byPosition.TryGetValue(entryKey, out var queueForPosition))
                        byPosition[entryKey] = queueForPosition = new Queue<BakedRecord>();
                    queueForPosition.Enqueue(entry);
                }
                multiplayerRemoteCreationIndex[cell] = byPosition;
            }
            var positionKey = RecordPositionKey(zdo.GetPrefab(), position);
            if (!byPosition.TryGetValue(positionKey, out var unreplaced) || unreplaced.Count == 0) return false;
            var view = created.GetComponent<ZNetView>();
            if (view == null) return false;
            // Each created object takes one record, so two identical objects at the same spot take
            // two different records.
            var selected = unreplaced.Dequeue();
            // The original renderers are hidden before the physics check below, so they stay
            // hidden even when the method then returns false.
            HideOriginalRenderers(view);
            if (multiplayerRemoteServerDedicated && !multiplayerRemotePhysicsReady.Contains(cell))
            {
                // The record goes back to the tail of the queue, so the object can be paired again
                // once physics for the cell is ready.
                unreplaced.Enqueue(selected);
                return false;
            }
            bool unloaded = UnloadRemoteOriginalInstance(selected, zdo, view);
            // When the unload fails the record is also queued again and is not lost.
            if (!unloaded) unreplaced.Enqueue(selected);
            return unloaded;
        }
        /// <summary>
        /// Uses the undamaged wear state 0 and no fracture state.
        /// </summary>
        private static IEnumerable<MeshFilter> GetRemoteGpuVisualMeshFilters(Component piece)
        {
            return GetRemoteGpuVisualMeshFiltersForState(piece, 0);
        }
        private static IEnumerable<MeshFilter> GetRemoteGpuVisualMeshFiltersForState(Component piece, byte wearState)
        {
            return GetRemoteGpuVisualMeshFiltersSnapshot(piece, wearState, 0L);
        }
        /// <summary>
        /// Picks the mesh filters that stand for a piece in the given wear and fracture state,
        /// keeping only the highest-detail level of each LOD group. Anything that is not a Piece,
        /// and any nonzero fracture state, goes to ExpandedStaticVisualsSnapshot instead.
        /// </summary>
        private static IEnumerable<MeshFilter> GetRemoteGpuVisualMeshFiltersSnapshot(
            Component piece, byte wearState, long fractureState)
        {
            if (piece == null) return Enumerable.Empty<MeshFilter>();
            if (!(piece is Piece) || fractureState != 0)
                return ExpandedStaticVisualsSnapshot(piece, wearState, fractureState);
            // Inactive children are included, and a filter counts only if it sits on the branch
            // that matches the wear state.
            var filters = piece.GetComponentsInChildren<MeshFilter>(true)
                .Where(filter => IsReplacementBranchForState(filter.transform, piece.gameObject, wearState)).ToArray();
            var lodRenderers = new HashSet<Renderer>();
            var lod0Filters = new HashSet<MeshFilter>();
            var groups = piece.GetComponentsInChildren<LODGroup>(true)
                .Where(group => IsReplacementBranchForState(group.transform, piece.gameObject, wearState));
            foreach (var group in groups)
            {
                if (group == null) continue;
                var lods = group.GetLODs();
                if (lods == null || lods.Length == 0) continue;
                // Every renderer used by any LOD level is collected, so lower-detail meshes can be
                // told apart from meshes that have no LOD group.
                foreach (var lod in lods)
                    foreach (var renderer in lod.renderers)
                        if (renderer != null) lodRenderers.Add(renderer);
                // Only the filters of LOD 0 survive among renderers that take part in LODs.
                foreach (var renderer in lods[0].renderers)
                {
                    var filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                    if (filter != null) lod0Filters.Add(filter);
                }
            }
            // A filter is kept if it is in LOD 0, has no renderer, or its renderer is in no LOD
            // group. A renderer seen only in LOD 1, for example, is dropped. The result is
            // evaluated lazily over the filters found above.
            return filters.Where(filter =>
            {
                if (filter == null) return false;
                var renderer = filter.GetComponent<Renderer>();
                return lod0Filters.Contains(filter) || renderer == null || !lodRenderers.Contains(renderer);
            });
        }
        /// <summary>
        /// Coroutine that builds a guest's colliders for a cell under root, from the records and
        /// each prefab's replacement colliders. Non-trigger boxes are merged into mesh colliders
        /// and all other shapes are cloned one by one. It stops quietly whenever valid() returns
        /// false. Otherwise it reports the number of colliders created, or -1 if any prefab or
        /// shape failed.
        /// </summary>
        private IEnumerator BuildRemoteCollidersLocally(
            GameObject root,
            List<BakedRecord> cellRecords,
            Action<int> completed,
            Func<bool> valid)
        {
            // Boxes are grouped by 16-unit square inside the cell, layer and physics material, so
            // each merged mesh keeps a single layer and material.
            var boxes = new Dictionary<(int, int, int, PhysicsMaterial), List<Matrix4x4>>();
            var other = new List<(Collider collider, Matrix4x4 world)>();
            int scanned = 0;
            int failures = 0;
            foreach (var record in cellRecords)
            {
                // The build budget is checked when the number of scanned records is a multiple of
                // 16. Records whose prefab is missing do not advance that count.
                if ((scanned & 15) == 0) while (DedicatedBuildBudgetExhausted()) yield return null;
                var sourcePrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(record.prefabHash) : null;
                if (sourcePrefab == null) { failures++; continue; }
                var world = Matrix4x4.TRS(record.position, record.rotation, record.scale);
                // The position is first reduced to its offset inside the cell with a floor-based
                // modulo, so negative coordinates also give offsets from 0 up to CellSize. For x =
                // -10 and a cell size above 10, the offset is CellSize - 10. Dividing by 16 then
                // gives the square index.
                int squareX = Mathf.FloorToInt((record.position.x - Mathf.Floor(record.position.x / CellSize) * CellSize) / 16f);
                int squareZ = Mathf.FloorToInt((record.position.z - Mathf.Floor(record.position.z / CellSize) * CellSize) / 16f);
                foreach (var collider in ReplacementCollidersSnapshot(sourcePrefab, record.wearState, record.fractureState))
                {
                    if (collider == null || !collider.enabled) continue;
                    // Combines the record's world transform with the collider's transform relative
                    // to the prefab root.
                    var matrix = world * RecordRelativeMatrix(collider.transform, sourcePrefab, record.position);
                    var box = collider as BoxCollider;
                    if (box != null && !collider.isTrigger)
                    {
                        var key = (squareX, squareZ, collider.gameObject.layer, collider.sharedMaterial);
                        if (!boxes.TryGetValue(key, out var list)) boxes[key] = list = new List<Matrix4x4>();
                        // Each box is stored as a matrix in root-local space that maps the unit
                        // cube onto the box, including its center and size. BuildRemoteBoxMesh
                        // expands these matrices into vertices.
                        list.Add(root.transform.worldToLocalMatrix * matrix * Matrix4x4.TRS(box.center, Quaternion.identity, box.size));
                    }
                    else
                    {
                        other.Add((collider, matrix));
                    }
                }
                // Every 256 scanned records the coroutine yields a frame and then checks that the
                // build is still wanted.
                if ((++scanned & 255) == 0)
                {
                    yield return null;
                    if (!valid()) yield break;
                }
            }
            int created = 0;
            foreach (var bucket in boxes)
            {
                while (DedicatedBuildBudgetExhausted()) yield return null;
                // Each bucket is split into meshes of at most 128 boxes. A bucket of 300 boxes,
                // for example, gives chunks 0, 1 and 2 with 128, 128 and 44 boxes.
                for (int start = 0; start < bucket.Value.Count; start += 128)
                {
                    var mesh = BuildRemoteBoxMesh(bucket.Value.Skip(start).Take(128).ToList());
                    OwnRemoteColliderMesh(root, mesh);
                    var child = new GameObject($"PUP_Collider_{bucket.Key.Item1}_{bucket.Key.Item2}_{start / 128}")
                    { layer = bucket.Key.Item3 };
                    // The child is parented without keeping its world position, so it gets an
                    // identity local transform and the root-local vertices line up with root.
                    child.transform.SetParent(root.transform, false);
                    var collider = child.AddComponent<MeshCollider>();
                    // Unity accepts only non-convex mesh colliders for arbitrary triangle meshes
                    // that are not rigidbody-driven, and a merged set of boxes is not convex.
                    collider.convex = false;
                    collider.sharedMesh = mesh;
                    collider.sharedMaterial = bucket.Key.Item4;
                    created++;
                }
                yield return null;
                if (!valid()) yield break;
            }
            foreach (var item in other)
            {
                if ((created & 31) == 0) while (DedicatedBuildBudgetExhausted()) yield return null;
                var child = new GameObject("PUP_MP_Collider") { layer = item.collider.gameObject.layer };
                // The world transform is applied first and kept when parenting, so the cloned
                // shape stays where the source collider was.
                ApplyWorldMatrix(child.transform, item.world);
                child.transform.SetParent(root.transform, true);
                Collider clone = AddColliderShape(child, item.collider);
                // A shape that cannot be cloned counts as a failure and its empty child is
                // destroyed.
                if (clone == null) { failures++; UnityEngine.Object.Destroy(child); }
                else
                {
                    clone.isTrigger = item.collider.isTrigger;
                    clone.sharedMaterial = item.collider.sharedMaterial;
                    created++;
                }
                // Pacing and budget checks here are keyed to the number of colliders created so
                // far.
                if ((created & 127) == 0)
                {
                    yield return null;
                    if (!valid()) yield break;
                }
            }
            // Transforms are synced so the new colliders take effect for physics queries at once
            // and not only at the next simulation step.
            Physics.SyncTransforms();
            completed(failures == 0 ? created : -1);
        }
        /// <summary>
        /// Builds one mesh holding a unit cube (8 corners, 12 triangles) per matrix, transformed by
        /// that matrix. The cubes are left unwelded.
        /// </summary>
        private static Mesh BuildRemoteBoxMesh(List<Matrix4x4> boxes)
        {
            var corners = new[]
            {
                new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f),
                new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f),
                new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f),
                new Vector3(0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f)
            };
            var indices = new[]
            {
                0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4,
                3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5
            };
            var vertices = new Vector3[boxes.Count * 8];
            var triangles = new int[boxes.Count * 36];
            for (int box = 0; box < boxes.Count; box++)
            {
                for (int corner = 0; corner < 8; corner++)
                    vertices[box * 8 + corner] = boxes[box].MultiplyPoint3x4(corners[corner]);
                for (int i = 0; i < 36; i++)
                {
                    // A matrix with a negative determinant mirrors the cube and would turn its
                    // faces inside out. For it, the second and third index of each triangle are
                    // swapped, so the triangle 0,2,1 becomes 0,1,2.
                    var source = indices[boxes[box].determinant < 0f && i % 3 != 0
                        ? i + (i % 3 == 1 ? 1 : -1) : i];
                    triangles[box * 36 + i] = box * 8 + source;
                }
            }
            var mesh = new Mesh { name = $"PUP_MP_BoxCollider_{boxes.Count}" };
            // 16-bit indices reach only 65535 vertices. A 128-box chunk uses 1024 vertices, so
            // 32-bit indices are needed only for larger lists.
            if (vertices.Length > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Splits a TRS-like matrix into transform values. Rotation comes from the z and y columns,
        /// and falls back to identity if either column is zero. Scale comes from the column
        /// lengths, with x negated when the matrix mirrors. Shear is not represented.
        /// </summary>
        private static void ApplyWorldMatrix(Transform transform, Matrix4x4 matrix)
        {
            transform.position = matrix.GetColumn(3);
            var forward = (Vector3)matrix.GetColumn(2);
            var up = (Vector3)matrix.GetColumn(1);
            transform.rotation = forward.sqrMagnitude > 0f && up.sqrMagnitude > 0f
                ? Quaternion.LookRotation(forward, up) : Quaternion.identity;
            transform.localScale = new Vector3(
                matrix.GetColumn(0).magnitude * (matrix.determinant < 0f ? -1f : 1f),
                matrix.GetColumn(1).magnitude,
                matrix.GetColumn(2).magnitude);
        }
        /// <summary>
        /// Squared horizontal distance from a position to the centre of a cell. For cell (1, -1)
        /// the centre is at (1.5, -0.5) times CellSize. Height is ignored.
        /// </summary>
        private static float CellDistanceSquared(Vector2Int cell, Vector3 position)
        {
            float x = (cell.x + 0.5f) * CellSize;
            float z = (cell.y + 0.5f) * CellSize;
            float dx = x - position.x;
            float dz = z - position.z;
            return dx * dx + dz * dz;
        }
        /// <summary>
        /// Server handler for a guest's request for one cell. Only verified peers are served. A
        /// stale or unknown cache id gets the manifest sent again instead of data.
        /// </summary>
        private void RpcMultiplayerRequestCell(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                !multiplayerVerifiedPeers.Contains(sender)) return;
            var cell = new Vector2Int(package.ReadInt(), package.ReadInt());
            var cacheId = package.ReadString();
            if (!cacheIds.TryGetValue(cell, out var current) || current != cacheId || !records.ContainsKey(cell))
            {
                SendMultiplayerManifest(sender); return;
            }
            // Each peer gets at most one transfer at a time. A second request while one is running
            // is dropped.
            if (!multiplayerSendingPeers.Add(sender)) return;
            StartCoroutine(SendCellRecords(sender, cell, cacheId));
        }
        /// <summary>
        /// Streams a cell's records to one peer in chunks. Each chunk waits for the guest's
        /// acknowledgement, and a chunk left unacknowledged past the timeout ends the whole
        /// transfer. The cell's files follow the records. The peer is always released from the
        /// sending set, whether the transfer ends, aborts or the coroutine is stopped.
        /// </summary>
        private IEnumerator SendCellRecords(long peer, Vector2Int cell, string cacheId)
        {
            try
            {
                // Sorting by user id and then id gives the guest a fixed record order, for example
                // for its fingerprint check.
                var source = records[cell].OrderBy(record => record.userId).ThenBy(record => record.id).ToList();
                int next = 0;
                while (next < source.Count)
                {
                    // Chunk headers carry the total, the start index and the count. With 250
                    // records and a batch size of 100, the starts are 0, 100 and 200 and the last
                    // chunk holds 50 records.
                    int chunk = Math.Min(MultiplayerRecordBatchSize, source.Count - next);
                    var chunkAckKey = GetChunkAckKey(peer, cell, "records", next);
                    // The ack key is registered before the send, so an acknowledgement arriving
                    // quickly still finds it.
                    multiplayerPendingChunkAcks.Add(chunkAckKey);
                    var package = new ZPackage();
                    package.Write(cell.x); package.Write(cell.y); package.Write(cacheId);
                    package.Write(source.Count); package.Write(next); package.Write(chunk);
                    for (int i = 0; i < chunk; i++) WriteMultiplayerRecord(package, source[next + i]);
                    multiplayerRpc.InvokeRoutedRPC(peer,
                        RpcCellRecords, new object[] { package });
                    float deadline = Time.realtimeSinceStartup + MultiplayerChunkAckTimeout;
                    while (multiplayerPendingChunkAcks.Contains(chunkAckKey) &&
                           Time.realtimeSinceStartup < deadline) yield return null;
                    // The guest's acknowledgement removes the key. If it is still present here,
                    // the wait timed out and the transfer stops.
                    if (multiplayerPendingChunkAcks.Remove(chunkAckKey)) yield break;
                    next += MultiplayerRecordBatchSize;
                }
                // The cell's cache files follow the records; their completion ends the guest's request.
                yield return SendCellFiles(peer, cell, cacheId);
            }
            finally { multiplayerSendingPeers.Remove(peer); }
        }
        /// <summary>
        /// Writes a record's fields in the exact order ReadMultiplayerRecord reads them. A null
        /// custom id is written as an empty string, the id as a long and the wear state as an int.
        /// </summary>
        private static void WriteMultiplayerRecord(ZPackage package, BakedRecord record)
        {
            package.Write(record.customId ?? "");
            package.Write(record.userId);
            package.Write((long)record.id);
            package.Write(record.prefabHash);
            package.Write(record.position.x); package.Write(record.position.y); package.Write(record.position.z);
            package.Write(record.rotation.x); package.Write(record.rotation.y); package.Write(record.rotation.z);
            package.Write(record.rotation.w);
            package.Write(record.scale.x); package.Write(record.scale.y); package.Write(record.scale.z);
            package.Write((int)record.wearState); package.Write(record.fractureState);
        }
        /// <summary>
        /// Mirrors WriteMultiplayerRecord. The custom id and user id are read first to keep the
        /// stream order. The id is cast back to uint, and the wear state goes through
        /// ReadWearState.
        /// </summary>
        private static BakedRecord ReadMultiplayerRecord(ZPackage package)
        {
            var customId = package.ReadString();
            long userId = package.ReadLong();
            return new BakedRecord
            {
                customId = customId, userId = userId,
                id = (uint)package.ReadLong(), prefabHash = package.ReadInt(),
                position = new Vector3(package.ReadSingle(), package.ReadSingle(), package.ReadSingle()),
                rotation = new Quaternion(package.ReadSingle(), package.ReadSingle(), package.ReadSingle(), package.ReadSingle()),
                scale = new Vector3(package.ReadSingle(), package.ReadSingle(), package.ReadSingle()),
                wearState = ReadWearState(package.ReadInt()),
                fractureState = package.ReadLong()
            };
        }
        /// <summary>
        /// Guest handler for one chunk of cell records. Chunks are accepted only when they match
        /// the manifest's cache id and record count and continue exactly where the transfer left
        /// off. Once the list is complete and its fingerprint matches, it is installed and cached,
        /// and the GPU build starts.
        /// </summary>
        private void RpcMultiplayerCellRecords(long sender, ZPackage package)
        {
            if (!IsMultiplayerGuest()) return;
            var cell = new Vector2Int(package.ReadInt(), package.ReadInt());
            var cacheId = package.ReadString();
            int total = package.ReadInt(); int start = package.ReadInt(); int count = package.ReadInt();
            if (!multiplayerRemoteCells.TryGetValue(cell, out var remote) ||
                remote.cacheId != cacheId || remote.recordCount != total) return;
            // Any matching chunk refreshes the time the outstanding request started, so a long
            // transfer keeps the request alive.
            multiplayerOutstandingRequestStarted = Time.realtimeSinceStartup;
            // A chunk starting at 0, or a chunk for another cell, begins a new transfer and drops
            // any partial one.
            if (start == 0 || multiplayerIncomingRecords == null ||
                multiplayerIncomingRecords.cell != cell)
            {
                multiplayerIncomingRecords = new IncomingRecordTransfer
                { cell = cell, cacheId = cacheId, total = total };
            }
            // Chunks that are out of order or repeated are ignored and not acknowledged, so the
            // server's wait for them times out.
            if (multiplayerIncomingRecords.records.Count != start) return;
            for (int i = 0; i < count; i++)
                multiplayerIncomingRecords.records.Add(ReadMultiplayerRecord(package));
            var server = ZNet.instance.GetServerPeer();
            if (server != null)
            {
                var acknowledgement = new ZPackage();
                acknowledgement.Write(cell.x); acknowledgement.Write(cell.y);
                // The start index is sent back because it is part of the server's ack key for that
                // chunk.
                acknowledgement.Write(start);
                multiplayerRpc.InvokeRoutedRPC(server.m_uid, RpcRecordAck, new object[] { acknowledgement });
            }
            if (multiplayerIncomingRecords.records.Count != total) return;
            var complete = multiplayerIncomingRecords.records;
            multiplayerIncomingRecords = null;
            // On a fingerprint mismatch the list is dropped and the cell is no longer marked as
            // requested, so it can be asked for again.
            if (GetCellFingerprint(complete) != remote.fingerprint)
            { multiplayerRequestedCells.Remove(cell); multiplayerOutstandingRequest = null; return; }
            InvalidateWearDataReadiness();
            records[cell] = complete; cacheIds[cell] = cacheId;
            SaveMultiplayerClientCache(remote, complete);
            // The creation index is removed so TryUnloadRemoteOriginalAtCreation rebuilds it from
            // the new disk-cached list.
            multiplayerRemoteCreationIndex.Remove(cell);
            multiplayerDiskCachedRecords[cell] = complete;
            multiplayerOutstandingRequest = null;
            StartRemoteGpuBuild(remote, complete, "records");
        }
        /// <summary>
        /// Cache files are stored per schema and per world uid under the BepInEx config folder. The
        /// uid comes from the live ZNet when there is one, otherwise from the stored field, and is
        /// formatted with the invariant culture.
        /// </summary>
        private string GetMultiplayerClientCacheDirectory()
        {
            long worldUid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : this.worldUid;
            return Path.Combine(Paths.ConfigPath, "PUP_FPS",
                "MultiplayerClientCache", CacheSchema, worldUid.ToString(CultureInfo.InvariantCulture));
        }
        private string GetMultiplayerClientCachePath(Vector2Int cell)
        {
            return Path.Combine(GetMultiplayerClientCacheDirectory(), $"cell_{cell.x}_{cell.y}.records");
        }
        /// <summary>
        /// Runs at most once per scan flag, and only before the manifest arrives. It waits until
        /// the local player's network position is within 2 units of its transform. It then loads
        /// cached cell files within 192 units of the player and offers each verified list to
        /// StartProvisionalCachedVisual.
        /// </summary>
        private void TryStartProvisionalCachedVisuals()
        {
            if (multiplayerProvisionalCacheScanned || multiplayerManifestReceived ||
                Player.m_localPlayer == null || ZNetScene.instance == null || ZNet.instance == null ||
                ZNet.instance.GetWorldUID() == 0L) return;
            var localView = Player.m_localPlayer.GetComponent<ZNetView>();
            var localZdo = localView != null ? localView.GetZDO() : null;
            if (localZdo == null ||
                (localZdo.GetPosition() - Player.m_localPlayer.transform.position).sqrMagnitude > 4f) return;
            // The flag is set only after all prerequisites pass, so an early call does not use up
            // the single scan.
            multiplayerProvisionalCacheScanned = true;
            var directory = GetMultiplayerClientCacheDirectory();
            if (!Directory.Exists(directory)) return;
            var position = Player.m_localPlayer.transform.position;
            const float ProvisionalRadiusSquared = 192f * 192f;
            foreach (var path in Directory.GetFiles(directory, "cell_*.records", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    RemoteCellManifest remote;
                    List<BakedRecord> cellRecords;
                    using (var reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)))
                    {
                        var header = reader.ReadString();
                        // Two newer headers and a legacy one are accepted. The compact header
                        // implies the newer layout, and any other header skips the file.
                        bool compact = header == MultiplayerClientCacheHeader;
                        bool previous = compact || header == WearClientCacheHeader;
                        if (!previous && header != LegacyClientCacheHeader) continue;
                        long savedWorldUid = reader.ReadInt64();
                        remote = new RemoteCellManifest
                        {
                            cell = new Vector2Int(reader.ReadInt32(), reader.ReadInt32()),
                            cacheId = reader.ReadString(), recordCount = reader.ReadInt32(),
                            fingerprint = reader.ReadUInt64()
                        };
                        // Files from another world, with an implausible record count, or for cells
                        // whose centre is more than 192 units away are skipped.
                        if (savedWorldUid != ZNet.instance.GetWorldUID() || remote.recordCount < 0 ||
                            remote.recordCount > 1000000 || CellDistanceSquared(remote.cell, position) > ProvisionalRadiusSquared) continue;
                        cellRecords = new List<BakedRecord>(remote.recordCount);
                        for (int i = 0; i < remote.recordCount; i++)
                            cellRecords.Add(ReadClientCachedRecordSnapshot(reader, previous, compact));
                        // A file with trailing bytes or a fingerprint that does not match its
                        // records is rejected as corrupt.
                        if (reader.BaseStream.Position != reader.BaseStream.Length ||
                            GetCellFingerprint(cellRecords) != remote.fingerprint) continue;
                    }
                    // The verified list becomes the disk-cached source for creation-time pairing,
                    // and its old index is dropped.
                    multiplayerRemoteCreationIndex.Remove(remote.cell);
                    multiplayerDiskCachedRecords[remote.cell] = cellRecords;
                    multiplayerProvisionalVisualCells.Add(remote.cell);
                    StartProvisionalCachedVisual(remote, cellRecords);
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Installs cached records as the cell's live records only if the manifest already lists
        /// the cell with the same cache id, record count and fingerprint. The cell is removed from
        /// the provisional set in every case where remote is not null.
        /// </summary>
        private void StartProvisionalCachedVisual(RemoteCellManifest remote,
            List<BakedRecord> cellRecords)
        {
            InvalidateWearDataReadiness();
            if (remote == null) return;
            multiplayerProvisionalVisualCells.Remove(remote.cell);
            if (multiplayerRemoteCells.TryGetValue(remote.cell, out var current) &&
                current.cacheId == remote.cacheId && cellRecords != null &&
                cellRecords.Count == current.recordCount &&
                GetCellFingerprint(cellRecords) == current.fingerprint)
            {
                records[current.cell] = cellRecords;
                cacheIds[current.cell] = current.cacheId;
                multiplayerRemoteCreationIndex.Remove(current.cell);
                StartRemoteGpuBuild(current, cellRecords, "verified cached records");
            }
        }
        /// <summary>
        /// Runs the provisional build to its end and then clears the cell's in-progress mark.
        /// </summary>
        private IEnumerator RunProvisionalCachedVisual(RemoteCellManifest remote,
            List<BakedRecord> cellRecords)
        {
            yield return StartCoroutine(BuildProvisionalCachedVisual(remote, cellRecords));
            multiplayerProvisionalBuildsInProgress.Remove(remote.cell);
        }
    }
}
