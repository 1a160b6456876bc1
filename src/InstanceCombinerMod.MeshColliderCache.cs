/*
 * Saves and loads per-cell binary caches of combined meshes and their colliders, then rebuilds
 * them as GameObjects under a cell root. Saving writes a header of magic string, cell coordinates,
 * record count and fingerprint, then each mesh part with its material names, then every collider
 * relative to the root. Loading rejects the file unless that header matches the cell's current
 * records. Materials and non-embedded collider meshes are looked up by name, and a missing one
 * throws. Colliders are read into CachedColliderData and either built at once or put into distance
 * buckets that ProcessPendingColliders drains under a per-frame time budget.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
        /// Reads one subcluster record for the cell that root's position falls in, attaches its
        /// mesh under root, and builds or queues its colliders. Any header, material or read
        /// failure throws InvalidDataException or a stream exception to the caller.
        /// </summary>
        private void LoadSubClusterReader(BinaryReader reader, GameObject root, List<Mesh> owned,
            SubClusterCacheEntry entry, bool priority)
        {
            // Only this magic sets embedded. Any other string fails the check below before
            // anything else is read.
            bool embedded = reader.ReadString() == "PUP_SUBCLUSTER_SOLBEFEN_3";
            Vector2Int cell = GetCell(root.transform.position);
            string expectedId;
            // The || chain short-circuits, so the id and the two coordinates are read in stream
            // order only while earlier checks pass. A cell with no entry in cacheIds also rejects
            // the record.
            if (!embedded || !cacheIds.TryGetValue(cell, out expectedId) || reader.ReadString() != expectedId
                || reader.ReadInt32() != entry.x || reader.ReadInt32() != entry.z)
                throw new InvalidDataException("Subcluster header mismatch");

            // The mesh goes into owned as soon as it is read, so it is already listed there if a
            // later material or collider read throws.
            Mesh mesh = ReadMesh(reader); owned.Add(mesh);
            int matCount = reader.ReadInt32(); Material[] mats = new Material[matCount];
            for (int m = 0; m < matCount; m++)
            {
                // Material names are normalised the same way they were written. One unresolvable
                // name aborts the whole record rather than leaving an empty slot.
                string name = NormalizeMaterialName(reader.ReadString());
                Material source = ResolveMaterialAsset(name);
                if (source == null) throw new InvalidDataException("Material unavailable: " + name);
                mats[m] = source;
            }

            int colliderCount = reader.ReadInt32();
            List<CachedColliderData> colliders = new List<CachedColliderData>(colliderCount);
            for (int c = 0; c < colliderCount; c++)
            {
                // embedded is always true by this point, so a mesh collider's flag byte and
                // optional embedded mesh are read. Embedded meshes are also added to owned.
                CachedColliderData data = ReadColliderData(reader, embedded, owned);
                // The subcluster coordinates and index give CreateCachedCollider a distinct name,
                // e.g. subcluster (2,3) collider 5 becomes PUP_Collider_2_3_5.
                data.subX = entry.x;
                data.subZ = entry.z;
                data.colliderIndex = c;
                colliders.Add(data);
            }

            // Priority records get all their colliders this frame. Others go into the distance
            // queue and are built over later frames.
            if (priority)
            {
                foreach (CachedColliderData data in colliders)
                    CreateCachedCollider(root, data);
            }
            else
            {
                QueueCachedColliders(root, colliders);
            }

            // SetParent with worldPositionStays false keeps the new object's zero local position,
            // so the mesh sits at the root's origin.
            GameObject holder = new GameObject(entry.name);
            holder.transform.SetParent(root.transform, false);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            // With no materials the holder keeps only a MeshFilter and gets no renderer, no
            // precipitation entry and no hiding.
            if (mats.Length > 0)
            {
                MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = mats;
                RegisterPrecipitationRenderer(cell, renderer);
                // If the cell already has a complete GPU visual or is suppressed, the renderer is
                // disabled and recorded per cell in gpuClusterHidden. It is still registered for
                // precipitation above.
                if (HasCompleteGpuVisual(cell) || suppressedVisualCells.Contains(cell))
                {
                    List<MeshRenderer> hidden;
                    if (!gpuClusterHidden.TryGetValue(cell, out hidden))
                    {
                        hidden = new List<MeshRenderer>();
                        gpuClusterHidden[cell] = hidden;
                    }
                    hidden.Add(renderer);
                    renderer.enabled = false;
                }
                if (highlightEnabled) AddMaterialHighlights(holder);
            }
        }

        /// <summary>
        /// Appends the renderer to the cell's list, creating the list on first use. Null is ignored
        /// and duplicates are not checked.
        /// </summary>
        private void RegisterPrecipitationRenderer(Vector2Int cell, MeshRenderer renderer)
        {
            if (renderer == null)
                return;
            List<MeshRenderer> renderers;
            if (!precipitationRenderers.TryGetValue(cell, out renderers))
            {
                renderers = new List<MeshRenderer>();
                precipitationRenderers[cell] = renderers;
            }
            renderers.Add(renderer);
        }

        /// <summary>
        /// Writes the cell's mesh parts and colliders to a temp file, then swaps it in for the
        /// cache path. It returns false when there are no mesh parts or any step throws.
        /// </summary>
        private bool TrySaveLegacyClusterCache(Vector2Int cell, GameObject root, List<BakedRecord> cellRecords)
        {
            string path = GetCachePath(cell);
            string temp = path + ".tmp";
            try
            {
                // Only active children with a non-null mesh count. With none, nothing is written
                // and no temp file is created.
                MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(false).Where(value => value != null && value.sharedMesh != null).ToArray();
                if (filters.Length == 0) return false;
                using (BinaryWriter writer = new BinaryWriter(File.Open(temp, FileMode.Create, FileAccess.Write, FileShare.None)))
                {
                    // The header order must match TryLoadLegacyClusterCache exactly: magic, cell
                    // x, cell y, record count, fingerprint, then part count.
                    writer.Write("PUP_CLUSTER_SOLBEFEN_4"); writer.Write(cell.x); writer.Write(cell.y); writer.Write(cellRecords.Count);
                    writer.Write(GetCellFingerprint(cellRecords)); writer.Write(filters.Length);
                    foreach (MeshFilter filter in filters)
                    {
                        MeshRenderer mr = filter.GetComponent<MeshRenderer>();
                        // A mesh part without a renderer throws, which aborts the save and returns
                        // false through the catch.
                        if (mr == null) throw new InvalidDataException("Subcluster renderer missing");
                        // The part's position is stored relative to its own parent, and the loader
                        // reapplies it as a local position under the new root.
                        writer.Write(filter.gameObject.name); WriteVector3(writer, filter.transform.localPosition); WriteMesh(writer, filter.sharedMesh);
                        writer.Write(mr.sharedMaterials.Length);
                        foreach (Material material in mr.sharedMaterials)
                            writer.Write(NormalizeMaterialName(material != null ? material.name : ""));
                    }
                    // Colliders are taken from active children only. WriteCollider stores each
                    // one's position and rotation relative to root.
                    Collider[] colliders = root.GetComponentsInChildren<Collider>(false);
                    writer.Write(colliders.Length);
                    foreach (Collider collider in colliders) WriteCollider(writer, root.transform, collider);
                }
                // Re-reading the magic from the finished temp file confirms it was written before
                // it replaces the live cache.
                using (BinaryReader validate = new BinaryReader(File.OpenRead(temp)))
                    if (validate.ReadString() != "PUP_CLUSTER_SOLBEFEN_4") return false;
                // File.Replace needs an existing destination and keeps the previous cache as .bak.
                // The first save for a cell uses Move instead.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Rebuilds a cell from its cache file. It returns false when the cell has no records, the
        /// file is missing, the header is stale, or any read or lookup throws. On success the root
        /// and every mesh read are stored in clusters and generatedMeshes.
        /// </summary>
        private bool TryLoadLegacyClusterCache(Vector2Int cell)
        {
            List<BakedRecord> cellRecords;
            if (!records.TryGetValue(cell, out cellRecords)) return false;
            string path = GetCachePath(cell); if (!File.Exists(path)) return false;
            GameObject root = null; List<Mesh> owned = new List<Mesh>();
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    string magic = reader.ReadString();
                    bool embedded = magic == "PUP_CLUSTER_SOLBEFEN_4";
                    // Both the current magic and the older one are accepted. Only the current
                    // format holds embedded collider meshes, and the embedded flag records which format
                    // was read. The record count and fingerprint make the cache invalid whenever
                    // the cell's source objects change.
                    if ((!embedded && magic != "PUP_CLUSTER_SOLBEFEN_3") || reader.ReadInt32() != cell.x || reader.ReadInt32() != cell.y ||
                        reader.ReadInt32() != cellRecords.Count || reader.ReadUInt64() != GetCellFingerprint(cellRecords)) return false;
                    // The root sits at the cell's corner, e.g. cell (2,-1) is placed at
                    // (2*CellSize, 0, -CellSize).
                    root = new GameObject(string.Format("PUP_SafeCluster_{0}_{1}", cell.x, cell.y));
                    root.transform.position = new Vector3(cell.x * CellSize, 0f, cell.y * CellSize);
                    int partCount = reader.ReadInt32();
                    for (int i = 0; i < partCount; i++)
                    {
                        // Each part is read in the save order: name, local position, mesh,
                        // material count, then material names.
                        string name = reader.ReadString(); Vector3 local = ReadVector3(reader); Mesh mesh = ReadMesh(reader); owned.Add(mesh);
                        int matCount = reader.ReadInt32(); Material[] mats = new Material[matCount];
                        for (int m = 0; m < matCount; m++)
                        {
                            string materialName = NormalizeMaterialName(reader.ReadString());
                            Material source = ResolveMaterialAsset(materialName);
                            if (source == null) throw new InvalidDataException("Material unavailable: " + materialName);
                            mats[m] = source;
                        }
                        GameObject holder = new GameObject(name); holder.transform.SetParent(root.transform, false);
                        holder.transform.localPosition = local;
                        MeshFilter filter = holder.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
                        MeshRenderer renderer = holder.AddComponent<MeshRenderer>(); renderer.sharedMaterials = mats;
                    }

                    // Colliders are only read into data here. None exist in the scene until
                    // CreateCachedCollider runs.
                    int colliderCount = reader.ReadInt32(); List<CachedColliderData> loaded = new List<CachedColliderData>(colliderCount);
                    for (int i = 0; i < colliderCount; i++)
                        loaded.Add(ReadColliderData(reader, embedded, owned));

                    // When the player stands in this cell, mesh colliders within 16 units of them
                    // are built immediately so the nearby ground is solid. ToList snapshots the
                    // matches so loaded can be edited inside the loop.
                    if (Player.m_localPlayer != null && GetCell(Player.m_localPlayer.transform.position) == cell)
                    {
                        Vector3 player = Player.m_localPlayer.transform.position;
                        foreach (CachedColliderData data in loaded.Where(d => d.type == 4 && Vector3.Distance(root.transform.TransformPoint(d.position), player) <= 16f).ToList())
                        {
                            CreateCachedCollider(root, data);
                            loaded.Remove(data);
                        }
                    }

                    // Everything not built above, including all primitive colliders, goes into the
                    // distance queue.
                    QueueCachedColliders(root, loaded);
                }
                // The cell is registered only after the whole file has been read without an
                // exception.
                clusters[cell] = root; generatedMeshes[cell] = owned; if (highlightEnabled) RefreshHighlights();
                return true;
            }
            catch (Exception) { if (root != null) UnityEngine.Object.Destroy(root); foreach (Mesh mesh in owned) if (mesh != null) UnityEngine.Object.Destroy(mesh); return false; }
        }

        /// <summary>
        /// Strips Unity's instance and clone suffixes wherever they appear, e.g. "rock (Instance)"
        /// becomes "rock", so saved names match asset names.
        /// </summary>
        private static string NormalizeMaterialName(string name)
        {
            return name.Replace(" (Instance)", "").Replace("(Instance)", "")
                .Replace(" (Clone)", "").Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Vectors are three floats in x, y, z order, and quaternions are four floats in x, y, z, w
        /// order. The read helpers consume them in the same order.
        /// </summary>
        private static void WriteVector3(BinaryWriter writer, Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        private static Vector3 ReadVector3(BinaryReader reader) { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
        private static void WriteQuaternion(BinaryWriter writer, Quaternion value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); writer.Write(value.w); }
        private static Quaternion ReadQuaternion(BinaryReader reader) { return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }

        /// <summary>
        /// Writes vertices, normals, tangents and uv, then the submesh count and each submesh's
        /// triangle indices. ReadRawMesh expects each array as an Int32 count followed by its
        /// elements.
        /// </summary>
        private static void WriteMesh(BinaryWriter writer, Mesh mesh)
        {
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector4[] tangents = mesh.tangents;
            Vector2[] uv = mesh.uv;
            WriteMeshArray(writer, vertices);
            WriteMeshArray(writer, normals);
            WriteMeshArray(writer, tangents);
            WriteMeshArray(writer, uv);
            writer.Write(mesh.subMeshCount);
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                int[] triangles = mesh.GetTriangles(i);
                WriteMeshArray(writer, triangles);
            }
        }

        private static Mesh ReadMesh(BinaryReader reader)
        {
            return CreateMesh(ReadRawMesh(reader));
        }

        /// <summary>
        /// Each array is an Int32 count followed by its elements, and a count of zero gives an
        /// empty array. Submeshes carry their own index counts.
        /// </summary>
        private static RawMeshData ReadRawMesh(BinaryReader reader)
        {
            RawMeshData data = new RawMeshData();
            int vertexCount = reader.ReadInt32();
            data.vertices = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++) data.vertices[i] = ReadVector3(reader);
            int normalCount = reader.ReadInt32();
            data.normals = new Vector3[normalCount];
            for (int i = 0; i < normalCount; i++) data.normals[i] = ReadVector3(reader);
            int tangentCount = reader.ReadInt32();
            data.tangents = new Vector4[tangentCount];
            for (int i = 0; i < tangentCount; i++)
                data.tangents[i] = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            int uvCount = reader.ReadInt32();
            data.uv = new Vector2[uvCount];
            for (int i = 0; i < uvCount; i++) data.uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            int subMeshCount = reader.ReadInt32();
            data.triangles = new int[subMeshCount][];
            for (int i = 0; i < subMeshCount; i++)
            {
                data.triangles[i] = new int[reader.ReadInt32()];
                for (int j = 0; j < data.triangles[i].Length; j++) data.triangles[i][j] = reader.ReadInt32();
            }
            return data;
        }

        /// <summary>
        /// UInt32 indices let a combined mesh exceed 65535 vertices. Normals, tangents and uv are
        /// applied only when their length equals the vertex count, so an empty channel is skipped
        /// rather than rejected.
        /// </summary>
        private static Mesh CreateMesh(RawMeshData raw)
        {
            Mesh mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = raw.vertices;
            if (raw.normals.Length == raw.vertices.Length) mesh.normals = raw.normals;
            if (raw.tangents.Length == raw.vertices.Length) mesh.tangents = raw.tangents;
            if (raw.uv.Length == raw.vertices.Length) mesh.uv = raw.uv;
            mesh.subMeshCount = raw.triangles.Length;
            // Bounds are not computed per submesh. They are recalculated once after all triangles
            // are set.
            for (int i = 0; i < raw.triangles.Length; i++) mesh.SetTriangles(raw.triangles[i], i, false);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Writes one collider: a type code (1 box, 2 sphere, 3 capsule, 4 mesh, 0 anything else),
        /// layer, root-relative position and rotation, scale and trigger flag, then shape data.
        /// Type 0 has no shape data.
        /// </summary>
        private static void WriteCollider(BinaryWriter writer, Transform root, Collider collider)
        {
            byte type = collider is BoxCollider ? (byte)1 : collider is SphereCollider ? (byte)2 :
                collider is CapsuleCollider ? (byte)3 : collider is MeshCollider ? (byte)4 : (byte)0;
            writer.Write(type); writer.Write(collider.gameObject.layer);
            WriteVector3(writer, root.InverseTransformPoint(collider.transform.position));
            WriteQuaternion(writer, Quaternion.Inverse(root.rotation) * collider.transform.rotation);
            // Scale is the world lossyScale, while the loaders apply it as localScale under the
            // root.
            WriteVector3(writer, collider.transform.lossyScale);
            writer.Write(collider.isTrigger);
            if (collider is BoxCollider box)
            {
                WriteVector3(writer, box.center); WriteVector3(writer, box.size);
            }
            else if (collider is SphereCollider sphere)
            {
                WriteVector3(writer, sphere.center); writer.Write(sphere.radius);
            }
            else if (collider is CapsuleCollider capsule)
            {
                WriteVector3(writer, capsule.center); writer.Write(capsule.radius); writer.Write(capsule.height); writer.Write(capsule.direction);
            }
            else if (collider is MeshCollider mesh)
            {
                writer.Write(mesh.convex);
                writer.Write(NormalizeMeshName(mesh.sharedMesh != null ? mesh.sharedMesh.name : ""));
                // Only a readable mesh can have its vertices and triangles written. Otherwise just
                // the name is stored, and it is resolved through ResolveMeshAsset on load.
                bool embeddedMesh = mesh.sharedMesh != null && mesh.sharedMesh.isReadable;
                writer.Write(embeddedMesh);
                if (embeddedMesh)
                    WriteMesh(writer, mesh.sharedMesh);
            }
        }

        /// <summary>
        /// Creates a collider straight from the stream using the layout without the embedded-mesh
        /// flag. It destroys the holder for an unknown type and throws when a mesh collider's named
        /// mesh cannot be found.
        /// </summary>
        private static void ReadCollider(BinaryReader reader, GameObject root, List<Mesh> owned)
        {
            byte type = reader.ReadByte(); int layer = reader.ReadInt32();
            Vector3 pos = ReadVector3(reader); Quaternion rot = ReadQuaternion(reader); Vector3 scale = ReadVector3(reader);
            bool trigger = reader.ReadBoolean();
            GameObject holder = new GameObject("PUP_Collider") { layer = layer };
            holder.transform.SetParent(root.transform, false);
            holder.transform.localPosition = pos; holder.transform.localRotation = rot; holder.transform.localScale = scale;
            Collider collider = null;
            if (type == 1) { BoxCollider box = holder.AddComponent<BoxCollider>(); box.center = ReadVector3(reader); box.size = ReadVector3(reader); collider = box; }
            else if (type == 2) { SphereCollider sphere = holder.AddComponent<SphereCollider>(); sphere.center = ReadVector3(reader); sphere.radius = reader.ReadSingle(); collider = sphere; }
            else if (type == 3) { CapsuleCollider cap = holder.AddComponent<CapsuleCollider>(); cap.center = ReadVector3(reader); cap.radius = reader.ReadSingle(); cap.height = reader.ReadSingle(); cap.direction = reader.ReadInt32(); collider = cap; }
            else if (type == 4)
            {
                bool convex = reader.ReadBoolean();
                string meshName = NormalizeMeshName(reader.ReadString());
                Mesh mesh = ResolveMeshAsset(meshName);
                // RepairCachedBoxWinding returns on null itself, so it runs before the null check.
                RepairCachedBoxWinding(mesh);
                if (mesh == null) throw new InvalidDataException("Collider mesh unavailable: " + meshName);
                MeshCollider mc = holder.AddComponent<MeshCollider>(); mc.convex = convex; mc.sharedMesh = mesh; collider = mc;
            }
            if (collider != null) collider.isTrigger = trigger; else UnityEngine.Object.Destroy(holder);
        }

        /// <summary>
        /// Reads one collider in WriteCollider's order without creating anything. The embedded flag
        /// byte exists only in the newer format, so embeddedColliderMeshes must match the file's
        /// magic or later fields are misread.
        /// </summary>
        private static CachedColliderData ReadColliderData(BinaryReader reader, bool embeddedColliderMeshes, List<Mesh> owned)
        {
            CachedColliderData data = new CachedColliderData
            {
                type = reader.ReadByte(), layer = reader.ReadInt32(), position = ReadVector3(reader),
                rotation = ReadQuaternion(reader), scale = ReadVector3(reader), trigger = reader.ReadBoolean()
            };
            if (data.type == 1) { data.center = ReadVector3(reader); data.size = ReadVector3(reader); }
            else if (data.type == 2) { data.center = ReadVector3(reader); data.radius = reader.ReadSingle(); }
            else if (data.type == 3) { data.center = ReadVector3(reader); data.radius = reader.ReadSingle(); data.height = reader.ReadSingle(); data.direction = reader.ReadInt32(); }
            else if (data.type == 4)
            {
                data.convex = reader.ReadBoolean();
                data.meshName = NormalizeMeshName(reader.ReadString());
                if (embeddedColliderMeshes && reader.ReadBoolean())
                {
                    data.mesh = ReadMesh(reader);
                    // When owned is null, an embedded mesh is not tracked for cleanup.
                    if (owned != null) owned.Add(data.mesh);
                }
            }
            return data;
        }

        /// <summary>
        /// Puts colliders into buckets keyed by floor(squared distance / CellSize) from the player,
        /// or from the root when there is no player. For example, 20 units away with a CellSize of
        /// 64 gives floor(400/64) = bucket 6.
        /// </summary>
        private void QueueCachedColliders(GameObject root, List<CachedColliderData> items)
        {
            if (root == null || items == null || items.Count == 0) return;
            Vector3 origin = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : root.transform.position;
            // Detects a new load run starting from an empty queue and resets the progress counters
            // only then.
            bool firstQueued = queuedColliderCount == 0;
            foreach (CachedColliderData data in items)
            {
                Vector3 world = root.transform.TransformPoint(data.position);
                int bucket = Mathf.Clamp(Mathf.FloorToInt((world - origin).sqrMagnitude / CellSize), 0, 1000000);
                Queue<PendingCollider> queue;
                if (!pendingColliders.TryGetValue(bucket, out queue))
                {
                    queue = new Queue<PendingCollider>();
                    pendingColliders[bucket] = queue;
                }
                PendingCollider item = new PendingCollider();
                // The cell is stored on each item so HasPendingCollidersForCell can find it
                // without the root.
                item.cell = GetCell(root.transform.position);
                item.root = root;
                item.data = data;
                queue.Enqueue(item);
                queuedColliderCount++;
            }
            if (firstQueued && queuedColliderCount > 0)
            {
                activeColliderLoads = 1;
                loadedQueuedColliders = 0;
            }
        }

        /// <summary>
        /// Scans every queued item of every bucket, so the cost grows with the queue length.
        /// </summary>
        private bool HasPendingCollidersForCell(Vector2Int cell)
        {
            foreach (Queue<PendingCollider> queue in pendingColliders.Values)
                if (queue.Any(item => item != null && item.cell == cell))
                    return true;
            return false;
        }

        /// <summary>
        /// Builds queued colliders until the queue empties, 64 are made, or the time budget is
        /// spent. The budget is 0.35 ms when the last frame took over 25 ms, 0.6 ms over 18 ms, and
        /// 1 ms otherwise.
        /// </summary>
        private void ProcessPendingColliders()
        {
            if (queuedColliderCount == 0) return;
            float budgetMs = Time.unscaledDeltaTime > 0.025f ? 0.35f : Time.unscaledDeltaTime > 0.018f ? 0.6f : 1.0f;
            float start = Time.realtimeSinceStartup;
            int created = 0;
            // Time is checked before each item, so the collider that crosses the budget still
            // finishes.
            while (queuedColliderCount > 0 && created < 64 && (Time.realtimeSinceStartup - start) * 1000f < budgetMs)
            {
                if (pendingColliders.Count == 0) break;
                // Items are taken from whichever bucket the dictionary enumerates first.
                KeyValuePair<int, Queue<PendingCollider>> first = pendingColliders.First();
                PendingCollider item = first.Value.Dequeue();
                // Empty buckets are removed at once so First never returns a queue that Dequeue
                // would throw on.
                if (first.Value.Count == 0) pendingColliders.Remove(first.Key);
                queuedColliderCount--;
                // Items whose root was destroyed are dropped. They still count toward created and
                // reduce queuedColliderCount.
                if (item.root != null)
                {
                    CreateCachedCollider(item.root, item.data);
                    loadedQueuedColliders++;
                }
                created++;
            }

            if (queuedColliderCount == 0)
            {
                activeColliderLoads = 0;
                // Max keeps any later guard time already set.
                supportGuardUntil = Mathf.Max(supportGuardUntil, Time.time + SupportGuardGraceSeconds);
                loadedQueuedColliders = 0;
                TryRevealStartupVisualBatch();
            }
        }

        /// <summary>
        /// Builds one collider under root from cached data. It returns false, destroying the
        /// holder, for type 0, a null root, or a mesh collider whose embedded or named mesh is
        /// missing.
        /// </summary>
        private static bool CreateCachedCollider(GameObject root, CachedColliderData data)
        {
            if (data.type == 0 || root == null) return false;
            // The indexed name is used only when all three subcluster fields are non-negative.
            string name = data.subX >= 0 && data.subZ >= 0 && data.colliderIndex >= 0
                ? string.Format("PUP_Collider_{0}_{1}_{2}", data.subX, data.subZ, data.colliderIndex)
                : "PUP_Collider";
            GameObject holder = new GameObject(name) { layer = data.layer };
            holder.transform.SetParent(root.transform, false);
            holder.transform.localPosition = data.position; holder.transform.localRotation = data.rotation; holder.transform.localScale = data.scale;
            Collider collider = null;
            if (data.type == 1) { BoxCollider c = holder.AddComponent<BoxCollider>(); c.center = data.center; c.size = data.size; collider = c; }
            else if (data.type == 2) { SphereCollider c = holder.AddComponent<SphereCollider>(); c.center = data.center; c.radius = data.radius; collider = c; }
            else if (data.type == 3) { CapsuleCollider c = holder.AddComponent<CapsuleCollider>(); c.center = data.center; c.radius = data.radius; c.height = data.height; c.direction = data.direction; collider = c; }
            else if (data.type == 4)
            {
                // An embedded mesh is preferred, and the name lookup is used only without one.
                Mesh mesh = data.mesh != null ? data.mesh : ResolveMeshAsset(data.meshName);
                RepairCachedBoxWinding(mesh);
                if (mesh != null) { MeshCollider c = holder.AddComponent<MeshCollider>(); c.convex = data.convex; c.sharedMesh = mesh; collider = c; }
            }
            if (collider == null)
            {
                UnityEngine.Object.Destroy(holder);
                return false;
            }
            collider.isTrigger = data.trigger;
            if (Instance != null)
            {
                Vector2Int cell = GetCell(root.transform.position);
                bool active;
                // In a cell marked inactive, a new collider starts enabled only if it is a
                // protected support collider. Cells with no entry or marked active leave it
                // enabled.
                if (Instance.colliderCellActive.TryGetValue(cell, out active) && !active)
                    collider.enabled = Instance.IsProtectedSupportCollider(cell, collider);
                Instance.TryAttachSinglePlayerFastPrecipitationRenderer(cell, holder, collider);
            }
            return true;
        }

        /// <summary>
        /// A merged box collider mesh read back from a cache is recognised by its layout: one
        /// submesh, 8 corners and 36 indices per box, each box using only its own corners. Every
        /// triangle of such a mesh that faces into its box is turned round, so mirrored boxes
        /// written before their winding was kept point outward again. Null, unreadable and other
        /// meshes are left alone.
        /// </summary>
        private static void RepairCachedBoxWinding(Mesh mesh)
        {
            // Only a readable single-submesh mesh can be inspected and rewritten.
            if (mesh == null || !mesh.isReadable || mesh.subMeshCount != 1) return;
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            int boxes = vertices.Length / 8;
            // The sizes must fit whole boxes, e.g. 16 vertices and 72 indices make 2 boxes.
            if (boxes == 0 || vertices.Length != boxes * 8 || triangles.Length != boxes * 36) return;
            // Each index must point into its own box's corners, e.g. index slot 40 belongs to box
            // 1 (40/36), so its value must be 8 to 15 (value/8 = 1).
            for (int i = 0; i < triangles.Length; i++)
                if (triangles[i] / 8 != i / 36) return;
            bool changed = false;
            for (int box = 0; box < boxes; box++)
            {
                Vector3 center = Vector3.zero;
                for (int corner = 0; corner < 8; corner++) center += vertices[box * 8 + corner];
                center /= 8f;
                for (int t = box * 36; t < box * 36 + 36; t += 3)
                {
                    Vector3 a = vertices[triangles[t]], b = vertices[triangles[t + 1]], c = vertices[triangles[t + 2]];
                    // The cross product is the triangle's normal. A negative dot with the
                    // direction from the box centre to the triangle centroid means it faces
                    // inward, while zero is left as is.
                    if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - center) >= 0f) continue;
                    // Swapping the second and third indices reverses the winding and flips the
                    // normal.
                    int swap = triangles[t + 1]; triangles[t + 1] = triangles[t + 2]; triangles[t + 2] = swap;
                    changed = true;
                }
            }
            // The triangles are written back only when at least one was flipped.
            if (changed) mesh.triangles = triangles;
        }

        /// <summary>
        /// Only cells in singlePlayerFullGpuCells get precipitation masks here. Colliders on
        /// inactive children are included.
        /// </summary>
        private void BuildSinglePlayerFastPrecipitationRenderers(Vector2Int cell, GameObject root, IEnumerable<GpuDrawGroup> groups)
        {
            if (root == null || !singlePlayerFullGpuCells.Contains(cell))
                return;
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
                if (collider != null)
                    TryAttachSinglePlayerFastPrecipitationRenderer(cell, collider.gameObject, collider);
            List<MeshRenderer> renderers;
            if (precipitationRenderers.TryGetValue(cell, out renderers))
                renderers.Count(value => value != null);
        }

        private void TryAttachSinglePlayerFastPrecipitationRenderer(Vector2Int cell, GameObject holder, Collider collider)
        {
            List<GpuDrawGroup> groups;
            // Nothing is attached for triggers, without a network instance, on a dedicated server,
            // for single-player cells outside the full GPU set, or for cells without baked GPU
            // groups.
            if (holder == null || collider == null || collider.isTrigger
                || ZNet.instance == null || ZNet.instance.IsDedicated()
                || (ZNet.IsSinglePlayer && !singlePlayerFullGpuCells.Contains(cell))
                || !gpuBakedGroups.TryGetValue(cell, out groups))
                return;
            // Uses the first non-null group material whose RenderType tag is not Transparent. A
            // missing tag yields "" and counts as opaque.
            Material sourceMaterial = groups.Select(value => value != null ? value.material : null)
                .FirstOrDefault(value => value != null
                    && !string.Equals(value.GetTag("RenderType", false, ""), "Transparent", StringComparison.OrdinalIgnoreCase));
            if (sourceMaterial == null)
                return;
            AttachColliderPrecipitationMask(cell, holder, collider, sourceMaterial);
        }
    }
}
