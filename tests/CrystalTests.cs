/*
 * Tests for the glass batching pieces: CrystalBatchPlanner groups the instance matrices of one
 * mesh into batches and orders them, CrystalBoundsIndex stores bounds by id, the barrier classes
 * answer rectangle and depth lookups, and CrystalLightTest checks a point against a box. The
 * helpers build a camera at the origin with aspect 1, a unit square mesh and translation-only
 * matrices, so a pane's depth in front of the camera can be read back from m23. CrystalSceneTests
 * loads the plugin component on a loader object and drives EngineLoop.Frame to check that a
 * rebuilt scene tracker still holds a transparent renderer's bounds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimInstanceCombiner;
using Xunit;

public class CrystalTests
{
    /// <summary>
    /// The default transform leaves the camera at the origin; the culled pane at z = -10 in the
    /// tests shows it looks along +z.
    /// </summary>
    static Camera CameraAtOrigin()
    {
        var camera = new GameObject("camera").AddComponent<Camera>();
        camera.aspect = 1f;
        return camera;
    }

    /// <summary>
    /// A one-unit square in the XY plane, facing the camera, with its bounds recalculated to fit
    /// the four vertices.
    /// </summary>
    static Mesh Pane()
    {
        var mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Translation only, so m03 holds x and m23 holds z; the asserts read these entries to tell
    /// which pane landed in which batch.
    /// </summary>
    static Matrix4x4 At(float x, float z) => Matrix4x4.TRS(new Vector3(x, 0f, z), Quaternion.identity, Vector3.one);

    [Fact]
    public void PlannerMergesSeparatePanesAndOrdersOverlapsBackToFront()
    {
        Camera camera = CameraAtOrigin();
        var planner = new CrystalBatchPlanner();
        // At z = 10 the panes at x = -3 and x = 3 are one unit wide and far apart on screen, so
        // nothing forces an order between them.
        var apart = new List<Matrix4x4> { At(-3f, 10f), At(3f, 10f), At(0f, -10f) };
        List<CrystalBatchPlanner.Batch> merged = planner.Plan(camera, Pane(), apart, new Bounds[0]);
        // Side-by-side panes share one batch; the pane behind the camera is culled.
        Assert.Single(merged);
        Assert.Equal(2, merged[0].matrices.Count);

        // Same x, so the near pane covers the far one on screen; they get separate batches, and
        // the one at z = 20 comes first.
        var stacked = new List<Matrix4x4> { At(0f, 10f), At(0f, 20f) };
        List<CrystalBatchPlanner.Batch> ordered = new CrystalBatchPlanner().Plan(camera, Pane(), stacked, new Bounds[0]);
        Assert.Equal(2, ordered.Count);
        Assert.Equal(20f, ordered[0].matrices[0].m23);
        Assert.Equal(10f, ordered[1].matrices[0].m23);
    }

    [Fact]
    public void PlannerSplitsOnCompatibilityAndExternalObjects()
    {
        Camera camera = CameraAtOrigin();
        var panes = new List<Matrix4x4> { At(-3f, 30f), At(3f, 10f) };
        // The sixth argument maps each matrix to a compatibility key, and panes with different
        // keys do not share a batch; the farther, left pane at z = 30 comes first.
        List<CrystalBatchPlanner.Batch> keyed = new CrystalBatchPlanner().Plan(camera, Pane(), panes, new Bounds[0],
            null, m => m.m03 < 0f ? "left" : "right");
        Assert.Equal(2, keyed.Count);
        Assert.Equal("left", keyed[0].compatibility);

        // With no key function and no external bounds, the same two panes fit in one batch.
        Assert.Single(new CrystalBatchPlanner().Plan(camera, Pane(), panes, new Bounds[0]));
        // A transparent object between the far pane and the near one, covering the near pane,
        // must be drawn between them, so the panes cannot share one draw.
        var external = new[] { new Bounds(new Vector3(3f, 0f, 20f), new Vector3(4f, 4f, 1f)) };
        Assert.Equal(2, new CrystalBatchPlanner().Plan(camera, Pane(), panes, external).Count);
    }

    [Fact]
    public void BoundsIndexCollectsVisibleCellsAndFollowsMoves()
    {
        // Set stores bounds under an integer id, and a second Set with the same id replaces them;
        // Collect appends every stored bounds the predicate accepts to the given list.
        var index = new CrystalBoundsIndex();
        index.Set(1, new Bounds(new Vector3(5f, 0f, 5f), Vector3.one));
        index.Set(2, new Bounds(new Vector3(100f, 0f, 5f), Vector3.one));
        var all = new List<Bounds>();
        index.Collect(b => true, all);
        Assert.Equal(2, all.Count);

        var near = new List<Bounds>();
        index.Collect(b => b.center.x < 50f, near);
        Assert.Equal(new[] { 5f }, near.Select(b => b.center.x));

        // Moving id 2 next to id 1 and then removing id 1 must leave only the bounds at x = 6,
        // with no stale entry at the old position.
        index.Set(2, new Bounds(new Vector3(6f, 0f, 5f), Vector3.one));
        index.Remove(1);
        near.Clear();
        index.Collect(b => b.center.x < 50f, near);
        Assert.Equal(new[] { 6f }, near.Select(b => b.center.x));
    }

    [Fact]
    public void BarriersFindNearestOverlapAndHighestBatch()
    {
        var external = new CrystalExternalBarriers();
        object owner = new object();
        // Each Add takes four rectangle limits, a depth and an optional owner; the NaN-depth entry
        // is not kept, which is why Count is 3 after four adds.
        external.Add(0.1f, 0.4f, 0.1f, 0.4f, 5f);
        external.Add(0.1f, 0.4f, 0.1f, 0.4f, 3f, owner);
        external.Add(0.6f, 0.9f, 0.6f, 0.9f, 1f);
        external.Add(0f, 1f, 0f, 1f, float.NaN);
        external.Sort();
        Assert.Equal(3, external.Count);
        // Limit gives the smallest depth above 2 among barriers overlapping the query rectangle,
        // which is 3 here; passing the owner of the depth-3 barrier skips it and gives 5, and a
        // query overlapping nothing gives +infinity.
        Assert.Equal(3f, external.Limit(0.2f, 0.3f, 0.2f, 0.3f, 2f));
        Assert.Equal(5f, external.Limit(0.2f, 0.3f, 0.2f, 0.3f, 2f, owner));
        Assert.Equal(float.PositiveInfinity, external.Limit(0.45f, 0.55f, 0.45f, 0.55f, 0f));
        // True when a barrier depth lies between the two depths: 3 lies in 2..4, but no depth lies
        // in 3.5..4.
        Assert.True(external.MaySeparate(2f, 4f));
        Assert.False(external.MaySeparate(3.5f, 4f));

        var overlap = new CrystalOverlapBarriers();
        // Find gives 2 where both rectangles overlap the query, 0 where only the first does, and
        // -1 where none does.
        overlap.Add(0.1f, 0.5f, 0.1f, 0.5f, 0);
        overlap.Add(0.3f, 0.6f, 0.3f, 0.6f, 2);
        Assert.Equal(2, overlap.Find(0.35f, 0.4f, 0.35f, 0.4f));
        Assert.Equal(0, overlap.Find(0.1f, 0.2f, 0.1f, 0.2f));
        Assert.Equal(-1, overlap.Find(0.8f, 0.9f, 0.8f, 0.9f));

        // Acts as a lower bound: the first index whose entry is not below the value, which is
        // index 1 for 2 in {1, 2, 2, 4}; past the end it gives the count, 4.
        Assert.Equal(1, CrystalTransparencyIntervals.Find(new List<float> { 1f, 2f, 2f, 4f }, 2f));
        Assert.Equal(4, CrystalTransparencyIntervals.Find(new List<float> { 1f, 2f, 2f, 4f }, 9f));
    }

    [Fact]
    public void LightTestMeasuresDistanceToTheBox()
    {
        // The box runs from -1 to 1 on each axis. The three points lie 1.5, 2.5 and about 2.6
        // units from the box (squared 2.25, 6.25 and 6.75), and only the first passes with the
        // argument 4. The first point is also 2.5 from the center, so the test tells distance to
        // the box apart from distance to the center.
        var box = new Bounds(Vector3.zero, new Vector3(2f, 2f, 2f));
        Assert.True(CrystalLightTest.Intersects(box, box.center, box.extents, new Vector3(2.5f, 0f, 0f), 4f, 0f));
        Assert.False(CrystalLightTest.Intersects(box, box.center, box.extents, new Vector3(3.5f, 0f, 0f), 4f, 0f));
        Assert.False(CrystalLightTest.Intersects(box, box.center, box.extents, new Vector3(2.5f, 2.5f, 2.5f), 4f, 0f));
    }

    [Fact]
    public void SinglePassPlanRunsBackToFrontAndSplitsOnKeysExternalsAndTheDrawCap()
    {
        Camera camera = CameraAtOrigin();
        Matrix4x4[] panes = { At(0f, 10f), At(0f, 30f), At(0f, 20f) };
        Bounds[] bounds = panes.Select(m => new Bounds(m.GetColumn(3), Vector3.one)).ToArray();
        string[] keys = { "a", "a", "a" };
        Mesh mesh = Pane();
        var planner = new CrystalBatchPlanner { AllowSinglePass = true, KnownAllUnlit = true };
        // Panes overlapping on screen still share one draw, farthest first.
        List<CrystalBatchPlanner.Batch> one = planner.PlanIndexed(camera, mesh, panes, bounds, keys, new Bounds[0]);
        Assert.Single(one);
        Assert.True(one[0].singlePass);
        Assert.Equal(new[] { 30f, 20f, 10f }, one[0].matrices.Select(m => m.m23));

        // The plan is kept for the same matrices until the keys are declared changed.
        keys[2] = "b";
        Assert.Single(planner.PlanIndexed(camera, mesh, panes, bounds, keys, new Bounds[0]));
        planner.InvalidateCompatibility();
        // After invalidation, the pane at z = 20 with key b splits the run from far to near into
        // a, b, a.
        Assert.Equal(new[] { "a", "b", "a" }, planner.PlanIndexed(camera, mesh, panes, bounds, keys, new Bounds[0]).Select(b => b.compatibility));

        // The box at z = 25 lies between the far pane and the two nearer ones and covers them on
        // screen, so the far pane is drawn alone and the other two share a draw.
        var external = new[] { new Bounds(new Vector3(0f, 0f, 25f), new Vector3(4f, 4f, 1f)) };
        var split = new CrystalBatchPlanner { AllowSinglePass = true, KnownAllUnlit = true }
            .PlanIndexed(camera, Pane(), panes, bounds, new[] { "a", "a", "a" }, external);
        Assert.Equal(new[] { 1, 2 }, split.Select(b => b.matrices.Count));

        // With 1100 panes a single-pass draw is still capped, giving 1023 + 77 = 1100 across two
        // batches.
        Matrix4x4[] many = Enumerable.Range(0, 1100).Select(i => At(i * 0.001f, 10f + i * 0.01f)).ToArray();
        var capped = new CrystalBatchPlanner { AllowSinglePass = true, KnownAllUnlit = true }.Plan(camera, Pane(), many, new Bounds[0]);
        Assert.Equal(new[] { 1023, 77 }, capped.Select(b => b.matrices.Count));

        // With partition reuse, a single-pass plan replaces the layered plan's partition: the
        // pane behind the camera, culled in the layered plan, comes into view and forces a single
        // pass, and a later camera move plans afresh.
        var reuse = new CrystalBatchPlanner { UsePartitionReuse = true };
        Matrix4x4[] layered = { At(0f, 10f), At(0f, 20f), At(0f, -10f) };
        // In the layered plan the pane at z = -10 is culled, and the two stacked panes give two
        // batches.
        Assert.Equal(2, reuse.Plan(camera, mesh, layered, new Bounds[0]).Count);
        reuse.AllowSinglePass = reuse.KnownAllUnlit = true;
        camera.transform.position = new Vector3(0f, 0f, -20f);
        Assert.Equal(3, reuse.Plan(camera, mesh, layered, new Bounds[0]).Single().matrices.Count);
        camera.transform.position = new Vector3(0f, 0f, -21f);
        Assert.Equal(3, reuse.Plan(camera, mesh, layered, new Bounds[0]).Single().matrices.Count);
    }
}

// The plugin loaded in-process as the loader does, for the glass scene tracking on the engine's
// change tracker.
[Collection("Plugin in process")]
public class CrystalSceneTests
{
    [Fact]
    public void EveryNewSceneTrackerGetsTheTransparentRenderers()
    {
        // A random folder under the temp path keeps this run's plugin config apart from others;
        // the finally block deletes it.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "pup-glass-" + Path.GetRandomFileName());
        var loader = new GameObject("BepInEx_Manager");
        InstanceCombinerMod plugin = loader.AddComponent<InstanceCombinerMod>();
        var glass = new GameObject("glass");
        glass.transform.position = new Vector3(500f, 0f, 500f);
        // Queue 3000 is Unity's Transparent queue.
        glass.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { renderQueue = 3000 };
        // Calls the private RefreshCrystalEnvironment by reflection, then reads the
        // crystalSceneTracker field afresh each time, so that after a rebuild the new tracker is
        // the one refreshed and checked for the glass bounds.
        bool Tracked()
        {
            AccessTools.Method(typeof(InstanceCombinerMod), "RefreshCrystalEnvironment").Invoke(plugin, null);
            var tracker = (CrystalTransparentScene)AccessTools.Field(typeof(InstanceCombinerMod), "crystalSceneTracker").GetValue(plugin);
            tracker.Refresh();
            return tracker.StaticBounds.Contains(glass.GetComponent<MeshRenderer>().bounds);
        }
        try
        {
            Assert.True(Tracked());
            // Frames without glass batches leave the tracker stale; the new one must get the glass.
            EngineLoop.Frame(); EngineLoop.Frame();
            Assert.True(Tracked());
            // Grouped rendering disposed, and set up again in the same scene a frame later.
            AccessTools.Method(typeof(InstanceCombinerMod), "DisposeCrystalGroupedRendering").Invoke(plugin, null);
            EngineLoop.Frame();
            Assert.True(Tracked());
        }
        finally
        {
            // Runs even when an assert fails, so no glass object, plugin object or config folder
            // is left for later tests in the same collection.
            Object.Destroy(glass);
            Object.Destroy(loader);
            if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
        }
    }
}
