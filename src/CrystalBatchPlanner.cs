/*
 * Groups the instance matrices of one mesh into draw batches for a camera so that panes stay
 * ordered farthest first. PlanShared, which Plan and PlanIndexed both reach, turns each matrix
 * into a Pane with world bounds and a compatibility id. It culls panes against frustum planes held
 * in planeValues, radix-sorts the visible ones by descending key, and then either chains them into
 * long single-pass batches or merges them into batches of up to 64, guided by screen-space overlap
 * barriers, a spatial grid and light tests. The result, camera state and lights are cached, and a
 * later call returns the cached list when nothing relevant changed, when changed lights still fit
 * every batch, or when TryReuse finds the old partition still ordered correctly. planeValues is
 * shared state: ClipPlanes must run before Visible, and the public filter methods and AddExternal
 * overwrite it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimInstanceCombiner
{
    internal sealed class CrystalBatchPlanner
    {
        /// <summary>
        /// Output unit of planning: the matrices of one draw, their combined bounds and
        /// compatibility id, and the prepared indices it holds. Batches from the single-pass path
        /// are pooled and reused between plans, while the general path creates fresh ones on every
        /// build.
        /// </summary>
        public sealed class Batch
        {
            /// <summary>
            /// Matrices in draw order, which is farthest first because panes are added in sorted
            /// order. This list runs parallel to indices.
            /// </summary>
            public readonly List<Matrix4x4> matrices = new List<Matrix4x4>();
            /// <summary>
            /// Copy handed out by Instances. Its length is a power of two and can exceed
            /// matrices.Count, so readers must use that count rather than the array length.
            /// </summary>
            private Matrix4x4[] instances;
            private bool instancesDirty = true;
            public Bounds bounds;
            public string compatibility;
            public int compatibilityId;
            internal readonly List<int> indices = new List<int>();
            /// <summary>
            /// Sort key of the pane that opened the batch. Panes arrive farthest first, so this is
            /// the batch's largest key, and it is compared with barrier limits to decide whether a
            /// later pane may still join.
            /// </summary>
            internal float anchor;
            /// <summary>
            /// Set only on batches built by the single-pass path; LayoutAcceptsLights skips these
            /// batches.
            /// </summary>
            public bool singlePass;
            /// <summary>
            /// Set when the opening pane alone already needs a light split; such a batch accepts no
            /// further panes.
            /// </summary>
            internal bool cannotMerge;
            /// <summary>
            /// Tight union of the member pane bounds. It is filled only when a general build runs
            /// with UsePartitionReuse, and TryReuse rebuilds bounds from it.
            /// </summary>
            internal Bounds geometry;

            public Matrix4x4[] Instances
            {
                get
                {
                    // The array is replaced when it is too short, sized to the next power of two:
                    // 5 matrices give an array of 8, and growing to 9 gives 16.
                    if (instances == null || instances.Length < matrices.Count)
                    {
                        instances = new Matrix4x4[Mathf.NextPowerOfTwo(matrices.Count)];
                        instancesDirty = true;
                    }
                    // Copies only when marked dirty, which happens on reallocation and on Reset,
                    // so the expected sequence is Reset, add all matrices, then read Instances.
                    if (instancesDirty)
                    {
                        matrices.CopyTo(instances);
                        instancesDirty = false;
                    }
                    return instances;
                }
            }
            /// <summary>
            /// Empties the batch for reuse from the pool and forces the next Instances read to copy
            /// again.
            /// </summary>
            public void Reset()
            {
                matrices.Clear();
                indices.Clear();
                instancesDirty = true;
            }
        }
        /// <summary>
        /// Per-matrix record built once per source collection, holding world bounds, the
        /// compatibility key and id, and the index into prepared.
        /// </summary>
        struct Pane
        {
            public Matrix4x4 matrix;
            public Bounds bounds;
            public float key;
            public int index;
            public string compatibility;
            public int compatibilityId;
            /// <summary>
            /// Center and extents duplicated as plain floats for the plane test in Visible.
            /// </summary>
            public float x, y, z;
            public float ex, ey, ez;
        }
        public int Calls;
        public double[] Cpu = new double[4];
        /// <summary>
        /// Edge length, in world units, of the grid cells used to find nearby batches in the
        /// general build.
        /// </summary>
        const float CellSize = 8f;
        /// <summary>
        /// Set by InvalidateCompatibility so that the next plan recomputes keys and ids without
        /// rebuilding panes.
        /// </summary>
        bool preparedCompatibilityDirty;
        /// <summary>
        /// The matrices collection the panes were built from, compared by reference. New contents
        /// in the same collection go unnoticed unless Invalidate is called.
        /// </summary>
        object preparedSource;
        Mesh preparedMesh;
        Pane[] prepared;
        Camera cachedCamera;
        Matrix4x4 cachedView;
        Matrix4x4 cachedProjection;
        TransparencySortMode cachedMode;
        bool cachedOrtho;
        Vector3 cachedAxis;
        int cachedPixelLimit;
        List<Batch> cachedOutput;
        public int CacheHits;
        public bool AllowSinglePass;
        /// <summary>
        /// Together with AllowSinglePass, this selects the single-pass path in PlanShared.
        /// </summary>
        public bool KnownAllUnlit;
        bool cachedSinglePass;
        /// <summary>
        /// Batch index for each prepared pane, or -1 for panes in no batch. It is null unless the
        /// last general build ran with UsePartitionReuse.
        /// </summary>
        int[] membership;
        public int ReuseHits;
        public bool UsePartitionReuse;
        readonly List<Bounds> cachedExternal = new List<Bounds>();
        readonly List<Lamp> cachedLights = new List<Lamp>();
        /// <summary>
        /// Pool of Batch objects for the single-pass path. singlePassOutput is the one list that
        /// path returns, so the next single-pass plan replaces its contents.
        /// </summary>
        readonly List<Batch> singlePassPool = new List<Batch>();
        readonly List<Batch> singlePassOutput = new List<Batch>();
        /// <summary>
        /// Maps a float to an unsigned key whose ascending order is the float's descending order,
        /// so the radix sort puts the largest, farthest keys first. NaN maps to the largest key and
        /// sorts last.
        /// </summary>
        static unsafe uint DescendingKey(float value)
        {
            if (float.IsNaN(value)) return uint.MaxValue;
            // Folds -0 into +0 so that both get the same key.
            if (value == 0f) value = 0f;
            uint bits = *(uint*)&value;
            // The inner expression makes the bits order like the floats by flipping all bits of
            // negatives and only the sign bit of positives; the outer complement reverses that
            // order. For example, 2f gives 0x3FFFFFFF and 1f gives 0x407FFFFF, so 2f comes first.
            return ~(((bits & 0x80000000U) != 0) ? ~bits : (bits ^ 0x80000000U));
        }
        struct Order { public float key; public int index; }
        Order[] sortedBuffer = new Order[0];
        Order[] radixBuffer = new Order[0];
        readonly int[] radixCounts = new int[256];
        /// <summary>
        /// Stable least-significant-byte radix sort of the first count entries by DescendingKey, in
        /// four 8-bit passes. With an even number of passes the sorted data ends back in values, so
        /// radixBuffer is only scratch.
        /// </summary>
        void SortOrders(Order[] values, int count)
        {
            // Grows the scratch buffer to values.Length, which is at least count.
            if (radixBuffer.Length < count) radixBuffer = new Order[values.Length];
            Order[] source = values, target = radixBuffer;
            for (int shift = 0; shift < 32; shift += 8)
            {
                Array.Clear(radixCounts, 0, 256);
                for (int i = 0; i < count; i++) radixCounts[(int)(DescendingKey(source[i].key) >> shift & 255)]++;
                int sum = 0;
                // Turns per-byte counts into starting offsets. The scatter below keeps entries
                // with equal bytes in input order, which makes each pass stable.
                for (int i = 0; i < 256; i++) { int currentCount = radixCounts[i]; radixCounts[i] = sum; sum += currentCount; }
                for (int i = 0; i < count; i++) { Order item = source[i]; target[radixCounts[DescendingKey(item.key) >> shift & 255]++] = item; }
                Order[] swap = source; source = target; target = swap;
            }
        }
        readonly CrystalExternalBarriers externalBarriers = new CrystalExternalBarriers();
        readonly CrystalOverlapBarriers overlapBarriers = new CrystalOverlapBarriers();
        /// <summary>
        /// Six planes of seven floats each: normal x, y and z, the offset d, then the absolute
        /// values of the three normal components.
        /// </summary>
        float[] planeValues = new float[42];
        void SetPlane(int j, float x, float y, float z, float d)
        {
            planeValues[j] = x; planeValues[j + 1] = y; planeValues[j + 2] = z; planeValues[j + 3] = d;
            planeValues[j + 4] = Math.Abs(x); planeValues[j + 5] = Math.Abs(y); planeValues[j + 6] = Math.Abs(z);
        }
        /// <summary>
        /// Extracts the six frustum planes from the combined projection-times-view matrix as the
        /// last row plus or minus each of the first three rows. The planes are not normalized,
        /// which the sign-only test in Visible does not need.
        /// </summary>
        void ClipPlanes(Matrix4x4 m)
        {
            SetPlane(0, m.m30 + m.m00, m.m31 + m.m01, m.m32 + m.m02, m.m33 + m.m03);
            SetPlane(7, m.m30 - m.m00, m.m31 - m.m01, m.m32 - m.m02, m.m33 - m.m03);
            SetPlane(14, m.m30 + m.m10, m.m31 + m.m11, m.m32 + m.m12, m.m33 + m.m13);
            SetPlane(21, m.m30 - m.m10, m.m31 - m.m11, m.m32 - m.m12, m.m33 - m.m13);
            SetPlane(28, m.m30 + m.m20, m.m31 + m.m21, m.m32 + m.m22, m.m33 + m.m23);
            SetPlane(35, m.m30 - m.m20, m.m31 - m.m21, m.m32 - m.m22, m.m33 - m.m23);
        }
        /// <summary>
        /// Fills the same seven-float layout from Unity Plane values, using distance as d.
        /// </summary>
        void PreparePlanes(Plane[] planes)
        {
            for (int i = 0; i < 6; i++)
            {
                Vector3 normal = planes[i].normal;
                int j = i * 7;
                planeValues[j] = normal.x; planeValues[j + 1] = normal.y; planeValues[j + 2] = normal.z;
                planeValues[j + 3] = planes[i].distance;
                planeValues[j + 4] = Math.Abs(normal.x); planeValues[j + 5] = Math.Abs(normal.y); planeValues[j + 6] = Math.Abs(normal.z);
            }
        }
        /// <summary>
        /// Box-versus-plane test: n·c + d + |n|·e is the plane value at the box's most positive
        /// corner, so a negative value for any plane means the whole box is outside. Boxes near
        /// frustum corners can pass without being inside, so the test only rejects.
        /// </summary>
        bool Visible(Pane p)
        {
            for (int j = 0; j < 42; j += 7)
                if (planeValues[j] * p.x + planeValues[j + 1] * p.y + planeValues[j + 2] * p.z + planeValues[j + 3]
                    + planeValues[j + 4] * p.ex + planeValues[j + 5] * p.ey + planeValues[j + 6] * p.ez < 0f) return false;
            return true;
        }
        bool VisibleBounds(Bounds bounds)
        {
            return Visible(new Pane { x = bounds.center.x, y = bounds.center.y, z = bounds.center.z,
                ex = bounds.extents.x, ey = bounds.extents.y, ez = bounds.extents.z });
        }
        /// <summary>
        /// Sets the shared planes from this camera, then keeps the source boxes that pass Visible.
        /// Later Visible calls use these planes until ClipPlanes runs again.
        /// </summary>
        public void FilterVisibleBounds(Camera camera, IEnumerable<Bounds> source, List<Bounds> target)
        {
            ClipPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
            target.Clear();
            foreach (Bounds bounds in source) if (VisibleBounds(bounds)) target.Add(bounds);
        }
        /// <summary>
        /// Sets the planes from the camera and hands VisibleBounds to the scene as its test. target
        /// is not cleared here.
        /// </summary>
        public void FilterSceneBounds(Camera camera, CrystalTransparentScene scene, List<Bounds> target)
        {
            ClipPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
            scene.CollectVisible(VisibleBounds, target);
        }
        struct Entry { public float left, right, bottom, top; public int batch, id; }
        /// <summary>
        /// Checks whether the last batch partition still gives a valid order under the current
        /// camera without rebuilding it. Each batch takes the largest current key among its members
        /// as its threshold. Every visible pane must then agree with its batch's threshold about
        /// being nearer or farther than each external box and than each earlier pane it overlaps on
        /// screen.
        /// </summary>
        bool TryReuse(Matrix4x4 clip, Matrix4x4 view, Plane[] planes, float near, float far,
            Vector3 position, Vector3 direction, bool axis, IEnumerable<Bounds> external)
        {
            // Applies only when a general build left membership for the same panes and no lights
            // are cached.
            if (cachedOutput == null || membership == null || membership.Length != prepared.Length ||
                cachedLights.Count != 0) return false;
            int n = cachedOutput.Count;
            float[] threshold = new float[n]; Vector3[] center = new Vector3[n];
            for (int i = 0; i < n; i++) threshold[i] = float.NegativeInfinity;
            // threshold[b] becomes the farthest member key and center[b] that member's center; a
            // batch with no members keeps negative infinity.
            for (int i = 0; i < prepared.Length; i++)
            {
                int batch = membership[i]; if (batch < 0) continue;
                float key = Key(prepared[i].bounds.center, position, direction, axis);
                if (key > threshold[batch]) { threshold[batch] = key; center[batch] = prepared[i].bounds.center; }
            }
            Entry[] entries = new Entry[prepared.Length]; float[] keys = new float[prepared.Length]; int count = 0;
            foreach (Pane p in prepared)
            {
                if (!Visible(p)) continue; Rect r;
                if (!Project(clip, view, near, far, p.bounds, out r)) continue;
                // A pane that is visible now but was in no batch when the partition was built
                // makes the old partition unusable.
                int batch = membership[p.index]; if (batch < 0) return false;
                float key = Key(p.bounds.center, position, direction, axis);
                Entry entry = new Entry { left = r.xMin, right = r.xMax, bottom = r.yMin, top = r.yMax, batch = batch };
                // Example with distance keys: pane key 10, batch threshold 12 and external key 11
                // give paneFarther false and observed true, so reuse fails.
                foreach (Bounds outside in external)
                {
                    float e = Key(outside.center, position, direction, axis);
                    bool paneFarther = key > e, observed = threshold[batch] > e;
                    if (paneFarther != observed) return false;
                }
                // Compares against earlier accepted panes whose screen rectangles overlap this
                // one. Reuse is rejected if two overlapping panes share a batch, if their batch
                // thresholds order them differently from their own keys, or on any tie.
                for (int j = 0; j < count; j++)
                {
                    Entry other = entries[j];
                    if (other.left >= entry.right || other.right <= entry.left || other.bottom >= entry.top || other.top <= entry.bottom) continue;
                    if (batch == other.batch) return false;
                    float delta = key - keys[j], observed = threshold[batch] - threshold[other.batch];
                    if (delta == 0f || observed == 0f || (delta > 0f) != (observed > 0f)) return false;
                }
                entries[count] = entry; keys[count++] = key;
            }
            // Recenters each batch on its farthest member while still enclosing its geometry.
            // Geometry from (0,0,0) to (4,2,2) with center (4,1,1) gives extents (4,1,1), so the
            // bounds span (0,0,0) to (8,2,2).
            for (int i = 0; i < n; i++)
            {
                Batch b = cachedOutput[i]; Vector3 c = center[i];
                b.bounds = new Bounds(c, Vector3.Max(Abs(b.geometry.min - c), Abs(b.geometry.max - c)) * 2f);
            }
            return true;
        }
        /// <summary>
        /// Records the camera state, pixel light limit, single-pass setting and external boxes that
        /// the cache test at the top of PlanShared compares against. Callers store lights
        /// separately.
        /// </summary>
        void Remember(Camera camera, Matrix4x4 view, TransparencySortMode mode, int pixelLimit, IEnumerable<Bounds> external)
        {
            cachedSinglePass = AllowSinglePass;
            cachedCamera = camera; cachedView = view; cachedProjection = camera.projectionMatrix; cachedMode = mode;
            cachedOrtho = camera.orthographic; cachedAxis = camera.transparencySortAxis; cachedPixelLimit = pixelLimit;
            cachedExternal.Clear(); cachedExternal.AddRange(external);
        }
        /// <summary>
        /// Forces the panes to be rebuilt and the layout replanned on the next call.
        /// </summary>
        public void Invalidate() { preparedSource = null; cachedOutput = null; }
        /// <summary>
        /// Keeps the panes but drops the cached layout and partition, and marks the compatibility
        /// keys for recomputation on the next plan.
        /// </summary>
        public void InvalidateCompatibility()
        {
            cachedOutput = null;
            membership = null;
            preparedCompatibilityDirty = true;
        }
        /// <summary>
        /// True only when external yields the same boxes as last time, in the same order and count.
        /// </summary>
        bool SameExternal(IEnumerable<Bounds> external)
        {
            int i = 0;
            foreach (Bounds bounds in external)
            {
                if (i >= cachedExternal.Count || !cachedExternal[i].Equals(bounds)) return false;
                i++;
            }
            return i == cachedExternal.Count;
        }
        /// <summary>
        /// Compares the filtered lights (active point and spot lights only, in array order) with
        /// the snapshot in cachedLights by position, squared range and render mode. A null array
        /// counts as no lights.
        /// </summary>
        bool SameLights(Light[] lights)
        {
            int i = 0;
            if (lights != null) foreach (Light l in lights)
            {
                if (l == null || !l.isActiveAndEnabled || l.type != LightType.Point && l.type != LightType.Spot) continue;
                if (i >= cachedLights.Count) return false;
                Lamp c = cachedLights[i++];
                float range = l.range;
                if (!c.position.Equals(l.transform.position) || c.radiusSquared != range * range || c.mode != l.renderMode) return false;
            }
            return i == cachedLights.Count;
        }
        /// <summary>
        /// World-space box of a local box under an affine matrix. The new extents sum the absolute
        /// matrix entries times the old extents, which encloses every transformed corner.
        /// </summary>
        Bounds Transform(Bounds b, Matrix4x4 m)
        {
            Vector3 p = m.MultiplyPoint3x4(b.center), e = b.extents;
            return new Bounds(p, new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z) * 2f);
        }
        Vector3 Abs(Vector3 v) { return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z)); }
        /// <summary>
        /// Grows first to cover next while keeping first's center, so the result can be larger than
        /// a tight union. Along x, first center 0 with extent 1 and next center 3 with extent 1
        /// give extent max(1, 3 + 1) = 4, spanning -4 to 4. Batches therefore stay centered on
        /// their opening pane.
        /// </summary>
        Bounds Expand(Bounds first, Bounds next)
        {
            Vector3 center = first.center, extents = first.extents, c = next.center, e = next.extents;
            return new Bounds(center, new Vector3(
                Math.Max(extents.x, Math.Abs(c.x - center.x) + e.x) * 2f,
                Math.Max(extents.y, Math.Abs(c.y - center.y) + e.y) * 2f,
                Math.Max(extents.z, Math.Abs(c.z - center.z) + e.z) * 2f));
        }
        /// <summary>
        /// Sort key where larger means farther: distance along the sort direction in axis modes,
        /// squared distance otherwise.
        /// </summary>
        float Key(Vector3 p, Vector3 camera, Vector3 direction, bool axis)
        {
            return axis ? Vector3.Dot(p - camera, direction)
                        : (p - camera).sqrMagnitude;
        }
        /// <summary>
        /// Projects a box to a viewport rectangle in 0..1. It returns false when the box lies
        /// wholly before the near plane or beyond the far plane, or when its clamped rectangle is
        /// empty.
        /// </summary>
        bool Project(Matrix4x4 clip, Matrix4x4 view, float near, float far, Bounds bounds, out Rect rect)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            // Camera space looks down negative z, so negating the view z of the center gives a
            // depth that is positive in front of the camera. radius is the box's half span along
            // that axis.
            float depth = -(view.m20 * c.x + view.m21 * c.y + view.m22 * c.z + view.m23);
            float radius = Math.Abs(view.m20) * e.x + Math.Abs(view.m21) * e.y + Math.Abs(view.m22) * e.z;
            if (depth + radius <= near || depth - radius > far) { rect = default(Rect); return false; }
            // A box crossing the near plane has corners at or behind the camera whose projection
            // is meaningless, so it is given the whole viewport.
            if (depth - radius <= near) { rect = new Rect(0f, 0f, 1f, 1f); return true; }
            Vector3 min = bounds.min, max = bounds.max;
            float left = float.PositiveInfinity, right = float.NegativeInfinity, bottom = float.PositiveInfinity, top = float.NegativeInfinity;
            for (int i = 0; i < 8; i++)
            {
                float x = (i & 1) == 0 ? min.x : max.x, y = (i & 2) == 0 ? min.y : max.y, z = (i & 4) == 0 ? min.z : max.z;
                float w = clip.m30 * x + clip.m31 * y + clip.m32 * z + clip.m33;
                // The perspective divide maps clip -1..1 to 0..1: a corner with x/w = -1 lands at
                // 0, and one with x/w = 0.5 lands at 0.75.
                float sx = (clip.m00 * x + clip.m01 * y + clip.m02 * z + clip.m03) / w * .5f + .5f;
                float sy = (clip.m10 * x + clip.m11 * y + clip.m12 * z + clip.m13) / w * .5f + .5f;
                if (sx < left) left = sx; if (sx > right) right = sx; if (sy < bottom) bottom = sy; if (sy > top) top = sy;
            }
            // Pads by 0.0001 so that rectangles that only touch still overlap under the strict
            // tests used elsewhere, then clamps to the viewport. A box wholly off one side ends
            // with left >= right and is rejected.
            left = Math.Max(0f, left - .0001f); right = Math.Min(1f, right + .0001f);
            bottom = Math.Max(0f, bottom - .0001f); top = Math.Min(1f, top + .0001f);
            rect = Rect.MinMaxRect(left, bottom, right, top); return left < right && bottom < top;
        }
        /// <summary>
        /// Adds the external boxes this camera sees to a caller-owned barrier set tagged with
        /// owner, using the same key and projection rules as PlanShared. It overwrites the shared
        /// planes and does not sort target.
        /// </summary>
        public void AddExternal(Camera camera, IEnumerable<Bounds> bounds, CrystalExternalBarriers target, object owner)
        {
            Vector3 cameraPosition = camera.transform.position;
            TransparencySortMode mode = camera.transparencySortMode;
            bool axis = camera.orthographic || mode == TransparencySortMode.Orthographic || mode == TransparencySortMode.CustomAxis;
            Vector3 direction = mode == TransparencySortMode.CustomAxis
                ? camera.transparencySortAxis : camera.transform.forward;
            Matrix4x4 view = camera.worldToCameraMatrix;
            Matrix4x4 clip = camera.projectionMatrix * view;
            float near = camera.nearClipPlane, far = camera.farClipPlane;
            ClipPlanes(clip);
            foreach (Bounds box in bounds)
            {
                Rect rect;
                if (!VisibleBounds(box) || !Project(clip, view, near, far, box, out rect)) continue;
                target.Add(rect.xMin, rect.xMax, rect.yMin, rect.yMax, Key(box.center, cameraPosition, direction, axis), owner);
            }
        }
        /// <summary>
        /// Snapshot of one point or spot light; coordinateError is taken from its position and used
        /// in the intersection tolerance.
        /// </summary>
        struct Lamp
        {
            public Vector3 position;
            public float radiusSquared, range, coordinateError;
            public LightRenderMode mode;
        }
        Bounds[] indexedBounds;
        string[] indexedKeys;
        /// <summary>
        /// Plans with caller-supplied bounds and compatibility keys aligned by index with matrices,
        /// instead of transforming mesh bounds or calling a key function. Both arrays are cleared
        /// in finally so that later Plan calls compute their own. No lights are passed on this
        /// path.
        /// </summary>
        public List<Batch> PlanIndexed(Camera camera, Mesh mesh, Matrix4x4[] matrices, Bounds[] bounds, string[] keys, IEnumerable<Bounds> external)
        {
            indexedBounds = bounds; indexedKeys = keys;
            try { return Plan(camera, mesh, matrices, external, null, null); }
            finally { indexedBounds = null; indexedKeys = null; }
        }

        public List<Batch> Plan(Camera camera, Mesh mesh, IEnumerable<Matrix4x4> matrices, IEnumerable<Bounds> external,
            Light[] lights = null, Func<Matrix4x4, string> compatibility = null)
        {
            return PlanShared(camera, mesh, matrices, external, lights, compatibility, null, null);
        }
        /// <summary>
        /// Main planner. When sharedExternal is given, it replaces the barriers this call would
        /// build from external, and owner is passed to its Limit. external is still used for the
        /// cache comparison and for reuse.
        /// </summary>
        public List<Batch> PlanShared(Camera camera, Mesh mesh, IEnumerable<Matrix4x4> matrices, IEnumerable<Bounds> external,
            Light[] lights, Func<Matrix4x4, string> compatibility, CrystalExternalBarriers sharedExternal, object owner)
        {
            // Fast path: the same matrices, mesh, camera matrices, sort settings, pixel light
            // limit, single-pass flag and external boxes as the cached result.
            if (cachedOutput != null && cachedSinglePass == AllowSinglePass && preparedSource == matrices && preparedMesh == mesh && cachedCamera == camera && cachedView.Equals(camera.worldToCameraMatrix) &&
                cachedProjection.Equals(camera.projectionMatrix) &&
                cachedMode == camera.transparencySortMode && cachedOrtho == camera.orthographic && cachedAxis.Equals(camera.transparencySortAxis) &&
                cachedPixelLimit == QualitySettings.pixelLightCount && SameExternal(external))
            {
                if (SameLights(lights)) return cachedOutput;
                List<Lamp> currentLights = CaptureLights(lights);
                // Changed lights keep the old layout if no multi-pane general batch would now need
                // a light split; the new lights are then cached.
                if (LayoutAcceptsLights(currentLights, cachedPixelLimit))
                {
                    cachedLights.Clear(); cachedLights.AddRange(currentLights);
                    ReuseHits++;
                    return cachedOutput;
                }
            }
            // Rebuilds the panes whenever the matrices collection or mesh reference changed, which
            // also drops the cached layout.
            if (preparedSource != matrices || preparedMesh != mesh)
            {
                cachedOutput = null; membership = null;
                List<Pane> source = new List<Pane>();
                Bounds localBounds = mesh.bounds;
                foreach (Matrix4x4 m in matrices)
                {
                    // indexedBounds and indexedKeys are read at source.Count, which is the index
                    // of the pane being added.
                    Bounds bounds = indexedBounds == null ? Transform(localBounds, m) : indexedBounds[source.Count];
                    Vector3 c = bounds.center, e = bounds.extents;
                    source.Add(new Pane { matrix=m, bounds=bounds, x=c.x,y=c.y,z=c.z, ex=e.x,ey=e.y,ez=e.z, index=source.Count,
                        compatibility = indexedKeys != null ? indexedKeys[source.Count] : compatibility == null ? null : compatibility(m) });
                }
                prepared = source.ToArray();
                Dictionary<string, int> ids = new Dictionary<string, int>();
                for (int i = 0; i < prepared.Length; i++)
                {
                    string key = prepared[i].compatibility;
                    if (key == null) continue;
                    int id;
                    if (!ids.TryGetValue(key, out id))
                    {
                        // Ids are dense and start at 1 in first-seen order, while null keys keep
                        // id 0 and so group together. Keys a, null, b, a give ids 1, 0, 2, 1.
                        id = ids.Count + 1;
                        ids.Add(key, id);
                    }
                    prepared[i].compatibilityId = id;
                }
                preparedSource = matrices; preparedMesh = mesh; preparedCompatibilityDirty = false;
            }
            // After InvalidateCompatibility, recomputes keys from the stored matrices and resets
            // ids so that null keys return to 0.
            if (preparedCompatibilityDirty)
            {
                Dictionary<string, int> ids = new Dictionary<string, int>();
                for (int i = 0; i < prepared.Length; i++)
                {
                    string key = indexedKeys != null ? indexedKeys[i] : compatibility == null ? null : compatibility(prepared[i].matrix);
                    prepared[i].compatibility = key; prepared[i].compatibilityId = 0;
                    if (key == null) continue;
                    int id;
                    if (!ids.TryGetValue(key, out id)) { id = ids.Count + 1; ids.Add(key, id); }
                    prepared[i].compatibilityId = id;
                }
                preparedCompatibilityDirty = false;
            }
            Vector3 cameraPosition = camera.transform.position;
            TransparencySortMode sortMode = camera.transparencySortMode;
            // Axis keys are used for orthographic cameras and for the Orthographic and CustomAxis
            // sort modes. The direction is the custom axis or the camera's forward vector.
            bool orthographicKeys = camera.orthographic || sortMode == TransparencySortMode.Orthographic || sortMode == TransparencySortMode.CustomAxis;
            Vector3 direction = sortMode == TransparencySortMode.CustomAxis ? camera.transparencySortAxis : camera.transform.forward;
            Matrix4x4 viewMatrix = camera.worldToCameraMatrix;
            Matrix4x4 clip = camera.projectionMatrix * viewMatrix;
            float near = camera.nearClipPlane, far = camera.farClipPlane;
            int pixelLightLimit = QualitySettings.pixelLightCount;
            // Sets the planes for this camera; Visible and VisibleBounds below depend on them.
            ClipPlanes(clip);
            // Partition reuse is tried only when the lights are unchanged. On success the layout
            // and membership stay, and only the camera state is recorded.
            if (UsePartitionReuse)
            {
                if (SameLights(lights) && TryReuse(clip, viewMatrix, null, near, far, cameraPosition, direction, orthographicKeys, external))
                {
                    Remember(camera, viewMatrix, sortMode, pixelLightLimit, external);
                    return cachedOutput;
                }
            }
            // Collects the visible panes with their keys and sorts them farthest first;
            // sortedBuffer only grows.
            if (sortedBuffer.Length < prepared.Length) sortedBuffer = new Order[prepared.Length];
            Order[] sorted = sortedBuffer;
            int sortedCount = 0;
            for (int i = 0; i < prepared.Length; i++)
            {
                Pane p = prepared[i];
                if (!Visible(p)) continue;
                float dx = p.x - cameraPosition.x, dy = p.y - cameraPosition.y, dz = p.z - cameraPosition.z;
                sorted[sortedCount++] = new Order
                {
                    index = i,
                    key = orthographicKeys ? dx * direction.x + dy * direction.y + dz * direction.z
                                           : dx * dx + dy * dy + dz * dz
                };
            }
            SortOrders(sorted, sortedCount);
            // Without a shared set, barriers come from this call's visible external boxes, each
            // with its screen rectangle and key.
            if (sharedExternal == null)
            {
                externalBarriers.Clear();
                foreach (Bounds box in external)
                {
                    Rect rect;
                    if (!VisibleBounds(box) || !Project(clip, viewMatrix, near, far, box, out rect)) continue;
                    externalBarriers.Add(rect.xMin, rect.xMax, rect.yMin, rect.yMax,
                        Key(box.center, cameraPosition, direction, orthographicKeys), null);
                }
                externalBarriers.Sort();
            }
            List<Lamp> currentLightsForBuild = CaptureLights(lights);
            // Single-pass path: walks panes farthest first and keeps appending to the current
            // batch. A new batch starts at 1023 matrices, at a change of compatibility id, or when
            // an external barrier's limit falls below the batch anchor.
            if (AllowSinglePass && KnownAllUnlit)
            {
                singlePassOutput.Clear();
                List<Batch> one = singlePassOutput;
                Batch current = null;
                for (int j = 0; j < sortedCount; j++)
                {
                    Order item = sorted[j]; Pane p = prepared[item.index];
                    float limit = float.PositiveInfinity;
                    CrystalExternalBarriers group = sharedExternal ?? externalBarriers;
                    // The barrier limit is computed only when the pane could otherwise join the
                    // current batch and MaySeparate does not rule a barrier out.
                    if (group.Count != 0 && current != null && current.compatibilityId == p.compatibilityId &&
                        current.matrices.Count < 1023 && group.MaySeparate(item.key, current.anchor))
                    {
                        // A pane that fails projection here is left out of every batch.
                        Rect localRect; if (!Project(clip, viewMatrix, near, far, p.bounds, out localRect)) continue;
                        limit = group.Limit(localRect.xMin, localRect.xMax, localRect.yMin, localRect.yMax, item.key, owner);
                    }
                    if (current == null || current.matrices.Count >= 1023 ||
                        current.compatibilityId != p.compatibilityId || current.anchor > limit)
                    {
                        // Pooled batches are reused by position and added on demand, and Reset
                        // clears what the previous plan left in them.
                        if (one.Count == singlePassPool.Count) singlePassPool.Add(new Batch());
                        current = singlePassPool[one.Count]; current.Reset(); current.bounds = p.bounds;
                        current.compatibility = p.compatibility; current.compatibilityId = p.compatibilityId; current.anchor = item.key;
                        current.singlePass = true; one.Add(current);
                    }
                    else current.bounds = Expand(current.bounds, p.bounds);
                    current.matrices.Add(p.matrix); current.indices.Add(p.index);
                }
                Remember(camera, viewMatrix, sortMode, pixelLightLimit, external);
                cachedLights.Clear(); cachedLights.AddRange(currentLightsForBuild);
                // Single-pass layouts store no membership, so TryReuse does not apply after them.
                cachedOutput = one; membership = null; return one;
            }
            // General path: each pane joins the first acceptable batch after those its screen
            // rectangle is barred from, or opens a new one.
            overlapBarriers.Clear();
            List<Batch> output = new List<Batch>();
            var cells = new Dictionary<Vector3Int, List<int>>();
            for (int i = 0; i < sortedCount; i++)
            {
                Order item = sorted[i];
                Pane p = prepared[item.index];
                p.key = item.key;
                Rect rect;
                if (!Project(clip, viewMatrix, near, far, p.bounds, out rect)) continue;
                float left = rect.xMin, right = rect.xMax, bottom = rect.yMin, top = rect.yMax;
                // Only batches with an index above the one Find returns are candidates for this
                // pane.
                int limit = overlapBarriers.Find(left, right, bottom, top);
                string paneCompatibility = p.compatibility;
                // Candidates whose anchor exceeds this external-barrier limit are rejected.
                float anchor = (sharedExternal ?? externalBarriers).Limit(left, right, bottom, top, p.key, owner);
                int target = -1;
                Vector3 c = p.bounds.center;
                // Grid cell of the pane center; with 8-unit cells, a center at (17.5, -0.2, 3)
                // lands in cell (2, -1, 0).
                Vector3Int cell = new Vector3Int(
                    Mathf.FloorToInt(c.x / CellSize), Mathf.FloorToInt(c.y / CellSize), Mathf.FloorToInt(c.z / CellSize));
                List<int> local;
                if (!cells.TryGetValue(cell, out local)) { local = new List<int>(); cells.Add(cell, local); }
                // First tries batches that already hold a pane from this cell. A candidate needs
                // fewer than 64 matrices, the same id, an anchor no higher than the limit and no
                // light split on the grown bounds.
                for (int k = 0; k < local.Count; k++)
                {
                    int index = local[k];
                    if (index <= limit) continue;
                    Batch candidate = output[index];
                    if (candidate.cannotMerge || candidate.matrices.Count >= 64 || candidate.compatibilityId != p.compatibilityId || candidate.anchor > anchor) continue;
                    if (currentLightsForBuild.Count != 0 && NeedsLightSplit(candidate.bounds, p.bounds, currentLightsForBuild, pixelLightLimit)) continue;
                    target = index; break;
                }
                // Otherwise scans all batches after limit in order, under the same conditions.
                if (target < 0) for (int j = limit + 1; j < output.Count; j++)
                {
                    Batch candidate = output[j];
                    if (candidate.cannotMerge || candidate.matrices.Count >= 64 ||
                        candidate.compatibilityId != p.compatibilityId || candidate.anchor > anchor) continue;
                    if (currentLightsForBuild.Count != 0 &&
                        NeedsLightSplit(candidate.bounds, p.bounds, currentLightsForBuild, pixelLightLimit)) continue;
                    target = j;
                    break;
                }
                // If no batch fits, opens one anchored at this pane's key, marked cannotMerge when
                // the pane alone needs a light split.
                if (target < 0)
                {
                    target = output.Count;
                    output.Add(new Batch { bounds = p.bounds, compatibility = paneCompatibility, compatibilityId = p.compatibilityId,
                        anchor=p.key, cannotMerge=currentLightsForBuild.Count != 0 && NeedsLightSplit(p.bounds,p.bounds,currentLightsForBuild,pixelLightLimit) });
                }
                else output[target].bounds = Expand(output[target].bounds, p.bounds);
                // Records the batch under this cell once, so later panes in the cell try it first.
                if (!local.Contains(target)) local.Add(target);
                output[target].matrices.Add(p.matrix);
                output[target].indices.Add(p.index);
                // Registers this pane's rectangle as belonging to target for the Find calls of
                // nearer panes.
                overlapBarriers.Add(left, right, bottom, top, target);
            }
            // Builds membership and tight geometry for TryReuse; panes that were culled or failed
            // projection stay at -1.
            if (UsePartitionReuse)
            {
                membership = new int[prepared.Length];
                for (int i = 0; i < membership.Length; i++) membership[i] = -1;
                for (int batch = 0; batch < output.Count; batch++)
                {
                    // Every batch was opened with a pane, so indices[0] exists.
                    Batch b = output[batch]; b.geometry = prepared[b.indices[0]].bounds;
                    foreach (int index in b.indices) { membership[index] = batch; b.geometry.Encapsulate(prepared[index].bounds); }
                }
            }
            Remember(camera, viewMatrix, sortMode, pixelLightLimit, external);
            cachedLights.Clear(); cachedLights.AddRange(currentLightsForBuild);
            cachedOutput = output;
            return output;
        }
        /// <summary>
        /// Decides whether merging next into a batch bounded by first is refused because of lights.
        /// A ForceVertex light touching the grown box always refuses. Otherwise it refuses when at
        /// least one Auto light touches the box and the count of touching lights exceeds limit.
        /// With limit 2, two ForcePixel lights and one Auto light give 3 &gt; 2 and refuse, but
        /// three ForcePixel lights alone do not.
        /// </summary>
        bool NeedsLightSplit(Bounds first, Bounds next, List<Lamp> lights, int limit)
        {
            Bounds box = Expand(first, next);
            Vector3 c = box.center, e = box.extents;
            // The intersection tolerance combines CoordinateError of the box's center and extents
            // with the light's own error, scaled by range + 1.
            float coordinateError = CrystalLightTest.CoordinateError(c) + CrystalLightTest.CoordinateError(e);
            int pixel = 0; bool anyAutoLight = false;
            foreach (Lamp l in lights)
                if (CrystalLightTest.Intersects(box, c, e, l.position, l.radiusSquared, (coordinateError + l.coordinateError) * (l.range + 1f)))
                {
                    if (l.mode == LightRenderMode.ForceVertex) return true; pixel++;
                    anyAutoLight |= l.mode == LightRenderMode.Auto;
                    if (anyAutoLight && pixel > limit) return true;
                }
            return anyAutoLight && pixel > limit;
        }
        /// <summary>
        /// True when any captured light touches box, using the same tolerance as NeedsLightSplit.
        /// </summary>
        bool AnyLocalLight(Bounds box, List<Lamp> lights)
        {
            Vector3 c = box.center, e = box.extents;
            float coordinateError = CrystalLightTest.CoordinateError(c) + CrystalLightTest.CoordinateError(e);
            foreach (Lamp l in lights)
                if (CrystalLightTest.Intersects(box, c, e, l.position, l.radiusSquared, (coordinateError + l.coordinateError) * (l.range + 1f))) return true;
            return false;
        }
        /// <summary>
        /// The cached layout still fits the new lights when no general batch with more than one
        /// pane would need a split; single-pass and single-pane batches are not checked.
        /// </summary>
        bool LayoutAcceptsLights(List<Lamp> lights, int limit)
        {
            foreach (Batch batch in cachedOutput) if (!batch.singlePass && batch.matrices.Count > 1 && NeedsLightSplit(batch.bounds, batch.bounds, lights, limit)) return false;
            return true;
        }
        /// <summary>
        /// Snapshots active point and spot lights in array order, using the same filter as
        /// SameLights so that cached and current lists line up.
        /// </summary>
        List<Lamp> CaptureLights(Light[] lights)
        {
            List<Lamp> current = new List<Lamp>();
            if (lights != null) foreach (Light l in lights)
            {
                if (l == null || !l.isActiveAndEnabled || l.type != LightType.Point && l.type != LightType.Spot) continue;
                float r = l.range; current.Add(new Lamp { position=l.transform.position, radiusSquared=r*r, range=r, coordinateError=CrystalLightTest.CoordinateError(l.transform.position), mode=l.renderMode });
            }
            return current;
        }
    }
}
