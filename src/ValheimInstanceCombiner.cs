/*
 * Keeps spatial indexes of renderer bounds and of rectangle barriers. CrystalTransparentScene
 * reads change and destroy reports from Unity's internal ObjectDispatcher through reflection and
 * marks the affected mesh renderers dirty. On Refresh it recomputes their world bounds into a
 * CrystalBoundsIndex of 32-unit cells, and it re-reads the bounds of every non-mesh renderer.
 * CollectVisible tests each cell envelope before the entries inside it. The barrier classes bucket
 * rectangles into a 16×16 grid over coordinates clamped to 0..1, and CrystalExternalBarriers must
 * be sorted after adding and before any query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimInstanceCombiner {
// Maintained indexed structures for global crystal visibility without scene traversal.
internal sealed class CrystalBoundsIndex {
    /// <summary>
    /// A cell's envelope only grows while the cell lives, since removals never shrink it. It
    /// therefore stays a superset of its entries, and rejecting the envelope safely rejects every
    /// entry in it.
    /// </summary>
    private sealed class Cell {
        public Bounds envelope;
        public readonly Dictionary<int, Bounds> entries = new Dictionary<int, Bounds>();
    }

    private readonly Dictionary<Vector3Int, Cell> cells = new Dictionary<Vector3Int, Cell>();
    /// <summary>
    /// This maps each id to the cell key it was stored under, so Remove and Set can find the old
    /// cell without searching all cells.
    /// </summary>
    private readonly Dictionary<int, Vector3Int> membership = new Dictionary<int, Vector3Int>();

    public void Clear() {
        cells.Clear();
        membership.Clear();
    }

    public void Remove(int id) {
        Vector3Int key;
        if (!membership.TryGetValue(id, out key)) return;
        Cell cell = cells[key];
        cell.entries.Remove(id);
        membership.Remove(id);
        // Dropping an empty cell is the only way a stale, oversized envelope is discarded.
        if (cell.entries.Count == 0) cells.Remove(key);
    }

    public void Set(int id, Bounds bounds) {
        Vector3 c = bounds.center;
        // The key is the center floored per 32 units, so center (40, -5, 0) goes to cell (1, -1,
        // 0). Large bounds still live in a single cell; the envelope grows to cover them.
        Vector3Int key = new Vector3Int(Mathf.FloorToInt(c.x / 32f), Mathf.FloorToInt(c.y / 32f),
            Mathf.FloorToInt(c.z / 32f));
        Vector3Int previous;
        // If the id moves cells, it is removed from the old one. If it stays in the same cell, the
        // old bounds still widen the envelope below.
        if (membership.TryGetValue(id, out previous) && previous != key) Remove(id);
        Cell cell;
        if (!cells.TryGetValue(key, out cell)) {
            cell = new Cell { envelope = bounds };
            cells.Add(key, cell);
        }
        else cell.envelope.Encapsulate(bounds);
        cell.entries[id] = bounds;
        membership[id] = key;
    }

    public void Collect(Func<Bounds, bool> visible, List<Bounds> output) {
        foreach (Cell cell in cells.Values) {
            // A rejected envelope skips the whole cell, and each surviving entry is then tested on
            // its own.
            if (!visible(cell.envelope)) continue;
            foreach (Bounds b in cell.entries.Values) if (visible(b)) output.Add(b);
        }
    }
}

internal static class CrystalTransparencyIntervals {
    /// <summary>
    /// This is a lower-bound search over an ascending list. It returns the first index whose value
    /// is not less than depth, or Count if there is none. For [1, 3, 3, 5], depth 3 gives 1 and
    /// depth 6 gives 4.
    /// </summary>
    internal static int Find(List<float> sortedDepths, float depth) {
        int low = 0;
        int high = sortedDepths.Count;
        while (low < high) {
            int mid = low + ((high - low) >> 1);
            if (sortedDepths[mid] < depth) low = mid + 1;
            else high = mid;
        }
        return low;
    }
}

internal static class CrystalLightTest {
    /// <summary>
    /// The tolerance scales with coordinate magnitude. For (10, 0, 0) it is 0.00001 × 11 = 0.00011.
    /// </summary>
    public static float CoordinateError(Vector3 value) {
        return 0.00001f * (1f + Math.Abs(value.x) + Math.Abs(value.y) + Math.Abs(value.z));
    }

    public static bool Intersects(Bounds box, Vector3 center, Vector3 extent, Vector3 point,
        float radiusSquared, float tolerance) {
        // Per axis, the offset from the box center beyond the extent is the gap to the box. It is
        // zero when the point lies inside on that axis.
        float x = point.x - center.x; float y = point.y - center.y; float z = point.z - center.z;
        x = x > extent.x ? x - extent.x : (x < -extent.x ? -extent.x - x : 0f);
        y = y > extent.y ? y - extent.y : (y < -extent.y ? -extent.y - y : 0f);
        z = z > extent.z ? z - extent.z : (z < -extent.z ? -extent.z - z : 0f);
        float squared = x * x + y * y + z * z;
        // Results clearly outside or inside the tolerance band are decided by the fast test. Only
        // near-boundary cases pay for Bounds.ClosestPoint, and touching at exactly the radius
        // counts as intersecting.
        if (squared > radiusSquared + tolerance) return false;
        if (squared < radiusSquared - tolerance) return true;
        return !((box.ClosestPoint(point) - point).sqrMagnitude > radiusSquared);
    }
}

internal sealed class CrystalExternalBarriers {
    private const int Side = 16;
    private struct Entry { public float left, right, bottom, top, depth; public object owner; }
    private readonly List<float> depths = new List<float>();
    /// <summary>
    /// Each of the 256 cells holds copies of every entry whose rectangle covers it. After Sort,
    /// each cell is ordered by depth.
    /// </summary>
    private readonly List<Entry>[] cells = new List<Entry>[Side * Side];
    public CrystalExternalBarriers() { for (int i = 0; i < cells.Length; i++) cells[i] = new List<Entry>(); }
    /// <summary>
    /// Coordinates are expected in 0..1 and out-of-range values clamp to the edge cells: 0.5 maps
    /// to 8, 1.0 to 15, and -0.2 to 0.
    /// </summary>
    private static int Cell(float v) { return Math.Max(0, Math.Min(Side - 1, (int)(v * Side))); }
    public int Count { get; private set; }
    public void Clear() { Count = 0; depths.Clear(); foreach (List<Entry> c in cells) c.Clear(); }
    public void Add(float left, float right, float bottom, float top, float depth, object owner = null) {
        // NaN depths are dropped here because they would break the ordering that Sort and the
        // binary searches rely on.
        if (float.IsNaN(depth)) return;
        Count++;
        depths.Add(depth);
        Entry entry = new Entry { left = left, right = right, bottom = bottom, top = top, depth = depth, owner = owner };
        for (int y = Cell(bottom); y <= Cell(top); y++)
            for (int x = Cell(left); x <= Cell(right); x++)
                cells[y * Side + x].Add(entry);
    }
    /// <summary>
    /// Sort must run after the last Add and before MaySeparate or Limit, because both binary-search
    /// these lists.
    /// </summary>
    public void Sort() {
        depths.Sort();
        foreach (List<Entry> cell in cells) cell.Sort(delegate(Entry a, Entry b) { return a.depth.CompareTo(b.depth); });
    }
    /// <summary>
    /// This returns true when some stored depth d satisfies pane &lt;= d &lt; anchor. With depths
    /// [2, 5], pane 3 and anchor 6 find 5 and return true, while anchor 5 returns false.
    /// </summary>
    public bool MaySeparate(float pane, float anchor) {
        int low = 0, high = depths.Count;
        while (low < high) { int middle = low + (high - low) / 2; if (depths[middle] < pane) low = middle + 1; else high = middle; }
        return low < depths.Count && depths[low] < anchor;
    }
    /// <summary>
    /// This returns the smallest stored depth at or beyond depth among entries that strictly
    /// overlap the rectangle and are not owned by excludedOwner. It returns positive infinity when
    /// there is none.
    /// </summary>
    public float Limit(float left, float right, float bottom, float top, float depth, object excludedOwner = null) {
        float result = float.PositiveInfinity;
        for (int y = Cell(bottom); y <= Cell(top); y++) {
            for (int x = Cell(left); x <= Cell(right); x++) {
                List<Entry> cell = cells[y * Side + x];
                int low = 0, high = cell.Count;
                // The search finds the first entry in this cell at or past the query depth.
                while (low < high) { int middle = low + (high - low) / 2; if (cell[middle].depth < depth) low = middle + 1; else high = middle; }
                // Entries are in depth order, so the first overlap in a cell is that cell's best.
                // The scan also stops once depths reach the best result already found in earlier
                // cells.
                for (int i = low; i < cell.Count && cell[i].depth < result; i++) {
                    Entry e = cell[i];
                    if (excludedOwner != null && e.owner == excludedOwner) continue;
                    if (e.left < right && e.right > left && e.bottom < top && e.top > bottom) { result = e.depth; break; }
                }
            }
        }
        return result;
    }
}

internal sealed class CrystalOverlapBarriers {
    private const int Side = 16;
    private struct Entry { public float left, right, bottom, top; public int batch; }
    private readonly List<Entry> entries = new List<Entry>();
    private readonly List<int>[] cells = new List<int>[Side * Side];
    /// <summary>
    /// This holds the largest batch number added to each cell, or -1 while the cell is empty. Find
    /// uses it to skip cells that cannot improve its result.
    /// </summary>
    private readonly int[] maximum = new int[Side * Side];
    public CrystalOverlapBarriers() { for (int i = 0; i < cells.Length; i++) cells[i] = new List<int>(); Clear(); }
    public void Clear() { entries.Clear(); for (int i = 0; i < cells.Length; i++) { cells[i].Clear(); maximum[i] = -1; } }
    private static int Cell(float value) { return Math.Max(0, Math.Min(Side - 1, (int)(value * Side))); }
    /// <summary>
    /// This returns the highest batch among entries strictly overlapping the rectangle, or -1 if
    /// none overlap.
    /// </summary>
    public int Find(float left, float right, float bottom, float top) {
        int result = -1;
        for (int y = Cell(bottom); y <= Cell(top); y++) {
            for (int x = Cell(left); x <= Cell(right); x++) {
                int cell = y * Side + x;
                if (maximum[cell] <= result) continue;
                List<int> known = cells[cell];
                // Entries are walked newest first. The walk stops once the result reaches the
                // cell's maximum, because nothing in the cell can beat it.
                for (int i = known.Count - 1; i >= 0; i--) {
                    Entry e = entries[known[i]];
                    if (e.batch > result && e.left < right && e.right > left && e.bottom < top && e.top > bottom) result = e.batch;
                    if (result >= maximum[cell]) break;
                }
            }
        }
        return result;
    }
    public void Add(float left, float right, float bottom, float top, int batch) {
        int index = entries.Count;
        entries.Add(new Entry { left = left, right = right, bottom = bottom, top = top, batch = batch });
        for (int y = Cell(bottom); y <= Cell(top); y++)
            for (int x = Cell(left); x <= Cell(right); x++) {
                int cell = y * Side + x;
                cells[cell].Add(index);
                maximum[cell] = Math.Max(maximum[cell], batch);
            }
    }
}

internal sealed class CrystalTransparentScene: IDisposable {
    private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private readonly Func<Renderer, bool> accept;
    /// <summary>
    /// The dispatcher is the reflected Unity object, allocator is the Temp value of the allocator
    /// parameter's enum, and global is the transform-tracking mode passed to both transform calls.
    /// </summary>
    private readonly object dispatcher, allocator, global;
    private readonly MethodInfo getChanges, getTransforms;
    /// <summary>
    /// These members are resolved from the first change result that Refresh receives, then reused
    /// for every later result.
    /// </summary>
    private FieldInfo changedField, destroyedField;
    private PropertyInfo destroyedLength, destroyedItem;
    private MethodInfo disposeData;
    private sealed class Entry { public MeshRenderer renderer; public MeshFilter filter; public int meshId; }
    private readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
    /// <summary>
    /// This maps a mesh instance id to the ids of renderers using it. A change to or destruction of
    /// that mesh marks those renderers dirty.
    /// </summary>
    private readonly Dictionary<int, HashSet<int>> meshUsers = new Dictionary<int, HashSet<int>>();
    /// <summary>
    /// This holds the current bounds of enabled, active static renderers, keyed by renderer id and
    /// mirrored in index.
    /// </summary>
    private readonly Dictionary<int, Bounds> active = new Dictionary<int, Bounds>();
    private readonly CrystalBoundsIndex index = new CrystalBoundsIndex();
    private readonly HashSet<Renderer> dynamic = new HashSet<Renderer>();
    private readonly HashSet<MeshRenderer> dirty = new HashSet<MeshRenderer>();
    private readonly List<Renderer> dead = new List<Renderer>();
    private readonly List<Bounds> dynamicBounds = new List<Bounds>();
    private readonly Type[] types = {
        typeof(MeshRenderer), typeof(MeshFilter), typeof(Mesh)
    };
    public int Refreshed { get; private set; }
    public IEnumerable<Bounds> StaticBounds { get { return active.Values; } }
    public IEnumerable<Bounds> DynamicBounds { get { return dynamicBounds; } }

    public CrystalTransparentScene(Func<Renderer, bool> accept) {
        this.accept = accept;
        // The type is loaded from the assembly that defines Renderer and created through
        // reflection, with a non-public constructor allowed. A missing type throws here.
        Type type = typeof(Renderer).Assembly.GetType("UnityEngine.ObjectDispatcher", true);
        dispatcher = Activator.CreateInstance(type, true);
        try {
            Type flags = type.GetNestedType("TypeTrackingFlags", Flags);
            MethodInfo enable = type.GetMethod("EnableTypeTracking", Flags, null, new[] { flags, typeof(Type[]) }, null);
            enable.Invoke(dispatcher, new object[] { Enum.ToObject(flags, 1), new[] { typeof(MeshRenderer), typeof(MeshFilter) } });
            enable.Invoke(dispatcher, new object[] { Enum.ToObject(flags, 3), new[] { typeof(Mesh) } });
            Type transforms = type.GetNestedType("TransformTrackingType", Flags);
            global = Enum.ToObject(transforms, 0);
            type.GetMethod("EnableTransformTracking", Flags, null, new[] { transforms, typeof(Type[]) }, null)
                .Invoke(dispatcher, new[] { global, new[] { typeof(MeshRenderer) } });
            foreach (MethodInfo method in type.GetMethods(Flags))
                if (method.Name == "GetTypeChangesAndClear" && method.GetParameters().Length == 4 && method.GetParameters()[0].ParameterType == typeof(Type))
                    getChanges = method;
            if (getChanges == null) throw new MissingMethodException("ObjectDispatcher.GetTypeChangesAndClear");
            allocator = Enum.Parse(getChanges.GetParameters()[1].ParameterType, "Temp");
            getTransforms = type.GetMethod("GetTransformChangesAndClear", Flags, null, new[] { typeof(Type), transforms, typeof(bool) }, null);
            if (getTransforms == null) throw new MissingMethodException("ObjectDispatcher.GetTransformChangesAndClear");
        } catch { Dispose(); throw; }
    }
    public void Register(Renderer renderer) {
        if (renderer == null) return;
        MeshRenderer mesh = renderer as MeshRenderer;
        // Non-mesh renderers are not tracked for changes. They go into the dynamic set, whose
        // bounds Refresh re-reads every call.
        if (mesh == null) dynamic.Add(renderer);
        else {
            int id = renderer.GetInstanceID();
            // The filter is cached now but re-read whenever the renderer is refreshed. New and
            // existing entries alike are queued for refresh.
            if (!entries.ContainsKey(id)) entries.Add(id, new Entry { renderer = mesh, filter = mesh.GetComponent<MeshFilter>() });
            dirty.Add(mesh);
        }
    }
    /// <summary>
    /// This drops all tracked state. Renderers must be registered again, or reported as changed and
    /// accepted, to reappear.
    /// </summary>
    public void Rebuild() {
        entries.Clear();
        meshUsers.Clear();
        active.Clear();
        index.Clear();
        dynamic.Clear();
        dirty.Clear();
        dynamicBounds.Clear();
    }
    public void CollectVisible(Func<Bounds, bool> visible, List<Bounds> output) {
        output.Clear();
        index.Collect(visible, output);
        foreach (Bounds bounds in dynamicBounds) if (visible(bounds)) output.Add(bounds);
    }
    private void Remove(int id) {
        Entry entry;
        if (entries.TryGetValue(id, out entry)) {
            HashSet<int> users;
            if (meshUsers.TryGetValue(entry.meshId, out users)) {
                users.Remove(id);
                if (users.Count == 0) meshUsers.Remove(entry.meshId);
            }
            entries.Remove(id);
            active.Remove(id);
            index.Remove(id);
        }
        HashSet<int> remaining;
        // A destroyed id may be a mesh's id. In that case every renderer still using the mesh is
        // queued so its bounds and mesh link are redone.
        if (meshUsers.TryGetValue(id, out remaining)) foreach (int other in remaining) {
            Entry sibling;
            if (entries.TryGetValue(other, out sibling)) dirty.Add(sibling.renderer);
        }
    }
    private void Changed(UnityEngine.Object obj) {
        if (obj == null) return;
        MeshRenderer mesh = obj as MeshRenderer;
        if (mesh != null) {
            // Renderers already tracked are always re-queued. Untracked ones join only if the
            // accept filter passes them.
            if (entries.ContainsKey(mesh.GetInstanceID()) || accept(mesh)) Register(mesh);
            return;
        }
        MeshFilter filter = obj as MeshFilter;
        if (filter != null) { Changed(filter.GetComponent<MeshRenderer>()); return; }
        Mesh shared = obj as Mesh;
        HashSet<int> users;
        // A changed shared mesh dirties all its users, so their bounds are recomputed on the next
        // refresh pass.
        if (shared != null && meshUsers.TryGetValue(shared.GetInstanceID(), out users))
            foreach (int id in users) { Entry entry; if (entries.TryGetValue(id, out entry)) dirty.Add(entry.renderer); }
    }
    public void Refresh() {
        Refreshed = 0;
        foreach (Type type in types) {
            // The results are fetched with the Temp allocator and must be disposed. The finally
            // block below does this even if handling a change throws.
            object changes = getChanges.Invoke(dispatcher, new object[] { type, allocator, true, false });
            if (changedField == null) {
                Type changesType = changes.GetType();
                changedField = changesType.GetField("changed", Flags);
                destroyedField = changesType.GetField("destroyedID", Flags);
                disposeData = changesType.GetMethod("Dispose", Flags);
                Type list = destroyedField.FieldType; destroyedLength = list.GetProperty("Length", Flags); destroyedItem = list.GetProperty("Item", Flags);
            }
            try {
                UnityEngine.Object[] objects = (UnityEngine.Object[])changedField.GetValue(changes);
                if (objects != null) foreach (UnityEngine.Object obj in objects) Changed(obj);
                object destroyed = destroyedField.GetValue(changes);
                int count = (int)destroyedLength.GetValue(destroyed, null);
                for (int i = 0; i < count; i++) Remove((int)destroyedItem.GetValue(destroyed, new object[] { i }));
            } finally { disposeData.Invoke(changes, null); }
        }
        // Transform changes come back as components and are handled like any other MeshRenderer
        // change.
        Component[] transforms = (Component[])getTransforms.Invoke(dispatcher, new object[] { typeof(MeshRenderer), global, true });
        if (transforms != null) foreach (Component component in transforms) Changed(component);
        foreach (MeshRenderer renderer in dirty) {
            if (renderer == null) continue;
            int id = renderer.GetInstanceID();
            Entry entry;
            if (!entries.TryGetValue(id, out entry)) continue;
            entry.filter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = entry.filter == null ? null : entry.filter.sharedMesh;
            // A missing filter or mesh is stored as mesh id 0, which is never added to meshUsers.
            int meshId = mesh == null ? 0 : mesh.GetInstanceID();
            if (meshId != entry.meshId) {
                HashSet<int> old;
                if (meshUsers.TryGetValue(entry.meshId, out old)) { old.Remove(id); if (old.Count == 0) meshUsers.Remove(entry.meshId); }
                entry.meshId = meshId;
                if (meshId != 0) { if (!meshUsers.TryGetValue(meshId, out old)) meshUsers.Add(meshId, old = new HashSet<int>()); old.Add(id); }
            }
            // Only enabled, not force-hidden renderers in active hierarchies keep bounds. Others
            // are removed from both active and the index but stay tracked.
            if (renderer.enabled && !renderer.forceRenderingOff && renderer.gameObject.activeInHierarchy) {
                Bounds bounds = renderer.bounds;
                active[id] = bounds; index.Set(id, bounds);
            } else { active.Remove(id); index.Remove(id); }
            Refreshed++;
        }
        dirty.Clear();
        dynamicBounds.Clear();
        dead.Clear();
        foreach (Renderer renderer in dynamic) {
            // Destroyed renderers compare equal to null through Unity's operator. They are
            // collected and removed after the loop, since the set cannot change during
            // enumeration.
            if (renderer == null) { dead.Add(renderer); continue; }
            if (renderer.enabled && !renderer.forceRenderingOff && renderer.gameObject.activeInHierarchy) dynamicBounds.Add(renderer.bounds);
        }
        foreach (Renderer renderer in dead) dynamic.Remove(renderer);
    }
    public void Dispose() { IDisposable disposable = dispatcher as IDisposable; if (disposable != null) disposable.Dispose(); }
}
}
