/*
 * Runs the example host as its own process through HostRunner and checks the status, message and
 * draw lines it prints in single player, plus a few of the plugin's private methods called by
 * reflection. The Town fixture bakes the town's home cell and six village cells once for the
 * class. Tests that restart the town work on a file-by-file copy of its config folder, so each
 * starts from the same baked state. After and UpTo cut the output at message markers, so each
 * assertion sees only the reports that follow the step under test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;
using ValheimInstanceCombiner;
using Xunit;

// The single-player jobs as the example host runs them on the worlds in tests/worlds, and the
// rules they rest on. The town fixture bakes the home cell and a village once; its tests restart
// copies of that folder.
public class SinglePlayerTests : IClassFixture<SinglePlayerTests.Town>
{
    /// <summary>
    /// Built once by xunit before the first test of the class and disposed after the last. Config
    /// holds what the bake wrote, and Output is the whole printout of that run.
    /// </summary>
    public sealed class Town : IDisposable
    {
        public readonly string Config = NewFolder();
        public readonly string Output;

        public Town()
        {
            // Status reports come after the bake, after the save, at x 182 (150 m from the home x
            // of 32) and back home. When the output is split on the status marker, these are
            // entries 1 to 4, because entry 0 is the text before the first report.
            var commands = new List<string> { "key LeftBracket", "frames 30", "status", "save", "frames 5", "status",
                "move 182 0 20", "frames 30", "status", "move 32 0 20", "frames 30", "status" };
            // Each of the six village points gets a move, five frames, a bake key and thirty
            // frames. The points are spaced 64 apart: x 992, 1056 and 1120 at z 28 and z 92.
            foreach (string at in new[] { "992 0 28", "1056 0 28", "1120 0 28", "992 0 92", "1056 0 92", "1120 0 92" })
                commands.AddRange(new[] { "move " + at, "frames 5", "key LeftBracket", "frames 30" });
            commands.AddRange(new[] { "move 32 0 20", "frames 30", "quit" });
            // Run asserts no timeout, exit code 0 and no error lines, so a failure here fails the
            // fixture and with it every test of the class.
            Output = Run("town.txt", Config, commands.ToArray());
        }

        /// <summary>
        /// Only the fixture's own folder is deleted here; tests delete the copies they make.
        /// </summary>
        public void Dispose() => Delete(Config);
    }

    readonly Town town;

    public SinglePlayerTests(Town town) { this.town = town; }

    /// <summary>
    /// Each name is unique through a GUID in N format. The folder is not created here.
    /// </summary>
    static string NewFolder() => Path.Combine(Path.GetTempPath(), "sp-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A folder that was never created is skipped rather than failing the cleanup.
    /// </summary>
    static void Delete(string folder)
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// Returns standard output only. The error stream is used only in assertion messages, so checks
    /// on output never see it.
    /// </summary>
    static string Run(string world, string config, params string[] commands)
    {
        HostRunner.Result result = HostRunner.Run(Path.Combine(HostRunner.WorldsDir(), world), config, commands);
        Assert.False(result.TimedOut, result.Output + result.Errors);
        Assert.Equal(0, result.ExitCode);
        Assert.DoesNotContain("[Error", result.Output + result.Errors);
        return result.Output;
    }

    /// <summary>
    /// Recreates every file under a new folder at the same relative path. Each subfolder is created
    /// first, because File.Copy does not create directories. Empty subfolders are not copied.
    /// </summary>
    static string CopyOfTown(Town town)
    {
        string copy = NewFolder();
        foreach (string file in Directory.GetFiles(town.Config, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(copy, Path.GetRelativePath(town.Config, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return copy;
    }

    // The text after the first marker, so later checks look only at what came after it.
    static string After(string text, string marker)
    {
        // Ordinal search matches the marker character for character, whatever the culture.
        int index = text.IndexOf(marker, StringComparison.Ordinal);
        // A missing marker fails with the whole text in the message, so the log shows what came
        // instead.
        Assert.True(index >= 0, "missing \"" + marker + "\" in:\n" + text);
        // The result starts right after the first match: After("a[M]b[M]c", "[M]") gives "b[M]c".
        return text.Substring(index + marker.Length);
    }

    static string UpTo(string text, string marker)
    {
        int index = text.IndexOf(marker, StringComparison.Ordinal);
        // With no marker the whole text is returned, so the last section of a run can still be
        // checked.
        return index >= 0 ? text.Substring(0, index) : text;
    }

    static string CacheDir(string config) => Path.Combine(config, "PUPSafeGraustenCombiner", "ClusterCache");

    /// <summary>
    /// The greedy .* followed by a space makes the group take the whole number before "colliders
    /// on". For example, "PUP_SafeCluster_2_0: active, 13 objects, 4 renderers on, 0 colliders on"
    /// gives 0. Since . stops at a line break, the match stays on the cluster's line. With no match
    /// the group is empty and int.Parse throws, failing the test.
    /// </summary>
    static int CollidersOn(string status, string cluster) =>
        int.Parse(Regex.Match(status, "Plugin object " + cluster + ": active, .* (\\d+) colliders on").Groups[1].Value);

    [Fact]
    public void BakeHighlightRestoreAllAndUnbakeInTheSmallWorld()
    {
        string config = NewFolder();
        try
        {
            // In order: bake, a second bake (already baked), highlight on and off, the F8
            // restore-all, bake, unbake, a second unbake (not baked), then a bake at x 100 where
            // no pieces stand.
            string output = Run("small.txt", config, "key LeftBracket", "frames 60", "status", "key LeftBracket", "frames 5",
                "key Backslash", "frames 3", "key Backslash", "frames 3", "key F8", "frames 60", "status",
                "key LeftBracket", "frames 120", "key RightBracket", "frames 60", "status", "key RightBracket", "frames 5",
                "move 100 0 10", "frames 5", "key LeftBracket", "frames 5", "quit");

            // 1. Bake: the originals are parked, the cluster stands and its draws are instanced.
            string rest = After(output, "[Message] Baked objects: 3");
            // The bake's section ends at the next message, which is the second bake's reply.
            string bake = UpTo(rest, "[Message]");
            Assert.Contains("[Status] Piece 3 stone_wall: (1900000, 0, 1900000) parked, no instance", bake);
            Assert.Contains("Plugin object PUP_SafeCluster_0_0: active", bake);
            Assert.Contains("DrawMeshInstanced (Main Camera, layer 0)", bake);
            rest = After(rest, "[Message] This cell is already baked");
            // 3. Highlight: the draws take the (unnamed) highlight material, then their own again.
            rest = After(rest, "[Message] Cluster highlighting enabled");
            // The trailing \n makes the material list end the line, so the highlight material must
            // be the only one listed.
            Assert.Matches("DrawMeshInstanced \\(Main Camera, layer 0\\): .*materials \\(unnamed\\)\n", UpTo(rest, "[Message]"));
            rest = After(rest, "[Message] Cluster highlighting disabled");
            Assert.Matches("DrawMeshInstanced \\(Main Camera, layer 0\\): .*materials Grausten_mat\\(Clone\\), stone_mat\\(Clone\\)\n", UpTo(rest, "[Message]"));
            // 4. Restore all: every piece goes home with its renderers on.
            rest = After(rest, "[Message] Emergency restore: 3 objects, 0 missing records");
            // The restore-all section ends at the next bake's message.
            string restoredAll = UpTo(rest, "[Message]");
            Assert.Contains("[Status] Piece 1 grausten_wall: (10, 0, 14) home, renderers on", restoredAll);
            Assert.Contains("[Status] Plugin objects: none", restoredAll);
            // 2. Unbake, after a second bake: home again, the cluster and its cache files gone.
            rest = After(rest, "[Message] Baked objects: 3");
            // The unbake comes after the second bake, so only this message pair brackets its
            // status report.
            rest = After(rest, "[Message] Restored objects: 3; missing records: 0");
            string unbaked = UpTo(rest, "[Message]");
            Assert.Contains("[Status] Piece 2 grausten_wall: (14, 0, 14) home, renderers on", unbaked);
            Assert.Contains("[Status] Plugin objects: none", unbaked);
            rest = After(rest, "[Message] Cell is not baked");
            After(rest, "[Message] No supported building pieces in this cell");
            // Any cache file not ending in .sub fails this check. Directory.GetFiles also throws
            // if the cache folder itself is gone.
            Assert.DoesNotContain(Directory.GetFiles(CacheDir(config)), file => !file.EndsWith(".sub"));
        }
        finally
        {
            Delete(config);
        }
    }

    [Fact]
    public void TownBakeWritesItsFilesTogglesCollidersAndSaveAndQuitPutOriginalsHome()
    {
        // 1. The bake's state file and cluster, support and GPU cache files stay on disk.
        string[] state = File.ReadAllLines(Path.Combine(town.Config, "PUPSafeGraustenCombiner", "SafeState_town_3003_c14_solo.txt"));
        // One header line plus nine record lines.
        Assert.Equal(1 + 9, state.Length);
        // Each of the three cells must have its manifest, with no suffix, plus its .support and
        // .ugpu files.
        foreach (string cell in new[] { "0_0", "15_0", "17_1" })
            foreach (string suffix in new[] { "", ".support", ".ugpu" })
                Assert.True(File.Exists(Path.Combine(CacheDir(town.Config), "town_3003_c14_solo_" + cell + "_support_guard_v9.bin" + suffix)), cell + suffix);
        Assert.NotEmpty(Directory.GetFiles(CacheDir(town.Config), "p_*.sub"));
        // The bake's invisible prepass draws the home cell's groups and renderers in front of its
        // virtual camera, none clipped.
        Assert.Contains("CommandBuffer (all cameras, layer 0): 5 calls", UpTo(town.Output, "[Status] Frame"));
        // 7. The cluster's colliders are on near the player; 150 m away only the one under the
        // ledge stays on, as it supports a piece that was not baked.
        string[] statuses = town.Output.Split("[Status] Frame");
        // Entry 2 is the report after the save at home, entry 3 the one at x 182, and entry 4 the
        // one back at x 32.
        Assert.Equal(3, CollidersOn(statuses[2], "PUP_SafeCluster_0_0"));
        Assert.Equal(1, CollidersOn(statuses[3], "PUP_SafeCluster_0_0"));
        Assert.Equal(3, CollidersOn(statuses[4], "PUP_SafeCluster_0_0"));
        // 5. The save sees every piece home; the baked ones are parked again after it.
        string saved = After(town.Output, "[Host] World saved: 10 pieces home, 0 parked");
        // UpTo keeps only the report after the save and before the move to x 182.
        Assert.Contains("[Status] Piece 1 grausten_floor: (1900000, 0, 1900000) parked", UpTo(saved, "[Host] Player moved"));
        // 10. Quit leaves the world vanilla: every original home in the game's save.
        Assert.Contains("[Host] Quit: 10 pieces home, 0 parked", town.Output);
    }

    [Fact]
    public void RestartDrawsFromCacheWithRainMasksAndLoadsCellsUnderTheLabel()
    {
        // The copy keeps the fixture's folder unchanged for the other tests of the class.
        string config = CopyOfTown(town);
        try
        {
            // The move to (1056, 0, 60) lands among the village cells, and the 240 frames leave
            // time for all six to load.
            string output = Run("town.txt", config, "frames 30", "status", "move 1056 0 60", "frames 240", "quit");
            // 6. The home cell comes back from its cache, drawn instanced, with its originals parked.
            Assert.Contains("loaded from its save", output);
            // No message and no cache error line means the restart neither baked nor repaired
            // anything.
            Assert.DoesNotContain("[Message]", output);
            Assert.DoesNotContain("PUP-CACHE", output);
            // The home section runs from the first status report up to the move.
            string home = UpTo(After(output, "[Status] Frame"), "[Host] Player moved");
            Assert.Contains("[Status] Piece 2 grausten_wall: (1900000, 0.5, 1900000) parked, no instance", home);
            Assert.Contains("Plugin object PUP_SafeCluster_0_0: active", home);
            Assert.Contains("DrawMeshInstanced (Main Camera, layer 0)", home);
            // 9. Rain masks of the cell's roofs go to the sky camera on layer 10.
            Assert.Contains("DrawMesh (SkyAlphaCamera, layer 10)", home);
            // 7. The village's six cells load one after another under the progress label.
            Assert.Matches("\\[Label\\] Cache loading: \\d / 6 zones \\(\\d+%\\)", After(output, "moved to (1056, 0, 60)"));
        }
        finally
        {
            Delete(config);
        }
    }

    [Fact]
    public void TruncatedCacheOrChangedRecordIsRejectedAndTheCellRecovered()
    {
        // One copy per kind of damage, so the two runs share no files.
        string truncated = CopyOfTown(town), changed = CopyOfTown(town);
        try
        {
            string manifest = Path.Combine(CacheDir(truncated), "town_3003_c14_solo_0_0_support_guard_v9.bin");
            // Keeps only the first 40 bytes of the home cell's manifest.
            File.WriteAllBytes(manifest, File.ReadAllBytes(manifest).Take(40).ToArray());
            // The first piece's recorded x no longer matches where its ZDO says it belongs.
            string statePath = Path.Combine(changed, "PUPSafeGraustenCombiner", "SafeState_town_3003_c14_solo.txt");
            // Fields are split on '|'. In the record whose first field is 0 and fourth is 1, the
            // eighth field is set to 33, while that piece's home x is 32 as the status below
            // shows. The header line's fourth field is not "1", so it is written back unchanged.
            File.WriteAllLines(statePath, File.ReadAllLines(statePath).Select(line =>
            {
                string[] p = line.Split('|');
                if (p[3] == "1" && p[0] == "0") p[7] = "33";
                return string.Join("|", p);
            }));
            // The two hosts run at once, each on its own config folder. A failed assertion inside
            // comes out wrapped in an AggregateException and still fails the test.
            Parallel.ForEach(new[] { truncated, changed }, config =>
            {
                string output = Run("town.txt", config, "frames 60", "status", "quit");
                // Both kinds of damage must end the same way: the cell's pieces go home and its
                // manifest is deleted.
                Assert.Contains("[Message] Cell restored: 3; cache removed", output);
                Assert.Contains("[Status] Piece 1 grausten_floor: (32, 0, 28) home, renderers on", output);
                Assert.DoesNotContain("Plugin object PUP_SafeCluster_0_0", output);
                Assert.False(File.Exists(Path.Combine(CacheDir(config), "town_3003_c14_solo_0_0_support_guard_v9.bin")));
            });
        }
        finally
        {
            Delete(truncated);
            Delete(changed);
        }
    }

    [Fact]
    public void ConfigFiltersDamagedPiecesAndHotkeyTakeEffect()
    {
        string config = NewFolder();
        try
        {
            // The folder and config are written before the host starts, so the plugin reads these
            // values and not its defaults.
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "PUP_FPS.cfg"), "[Keyboard]\nBake = B\n[Baking]\nBakeDamagedPieces = false\n" +
                "[BakingMaterials]\nWood = false\nOther = false\nMarble = false\nMetal = false\n");
            // LeftBracket is no longer bound, so the first report shows nothing baked, and only B
            // bakes.
            string output = Run("config.txt", config, "key LeftBracket", "frames 30", "status", "key B", "frames 60", "status", "quit");
            // The old bake key does nothing; the one from the file bakes only the whole grausten wall.
            string baked = After(After(output, "[Status] Frame"), "[Message] Baked objects: 1");
            // Out of the three pieces, only piece 1 is parked. The second grausten wall and the
            // wood wall stay home.
            Assert.Contains("[Status] Piece 1 grausten_wall: (1900000, 0, 1900000) parked", baked);
            Assert.Contains("[Status] Piece 2 grausten_wall: (36, 0, 28) home, renderers on", baked);
            Assert.Contains("[Status] Piece 3 wood_wall: (40, 0, 34) home, renderers on", baked);
            // Legacy entries and the wood and other groups seed the defaults of the newer groups.
            string file = File.ReadAllText(Path.Combine(config, "PUP_FPS.cfg"));
            foreach (string entry in new[] { "Black Marble", "Iron", "Copper", "Flametal", "Corewood", "Darkwood", "Shingle Roof",
                "Ashwood", "Thatch Roof", "Timberwood", "Finewood", "Crystal", "Ice" })
                Assert.Contains(entry + " = false", file);
            // Stone was not set in the file, so it keeps its default of true.
            Assert.Contains("Stone = true", file);
            // The legacy Metal entry is not written back into the rewritten file.
            Assert.DoesNotContain("Metal =", file);
        }
        finally
        {
            Delete(config);
        }
    }

    // The three newer headers take lines of 17 to 19 fields with a wear state of at most 3, the
    // oldest only lines of 16, and any other header is refused.
    [Theory]
    [InlineData("PUP_SAFE|13|64|STABLE_OBJECT_ID|CACHE_ID|TRANSACTIONAL|MODE_ISOLATED|WEAR_STATE|FRACTURE_STATE", false, "restored 3, missing 0")]
    [InlineData("PUP_SAFE|12|64|STABLE_OBJECT_ID|CACHE_ID|TRANSACTIONAL|MODE_ISOLATED|WEAR_STATE", false, "restored 3, missing 0")]
    [InlineData("PUP_SAFE|11|64|STABLE_OBJECT_ID|CACHE_ID|TRANSACTIONAL|MODE_ISOLATED", false, "restored 3, missing 0")]
    [InlineData("PUP_SAFE|8|64|GRAUSTEN|SUBCLUSTER16|CUSTOM_ID", true, "restored 1, missing 0")]
    [InlineData("PUP_SAFE|14|64", false, "State file is incompatible")]
    public void StateFileHeadersAndFieldCounts(string header, bool legacy, string expected)
    {
        // Each row writes a state file with its header and record lines, then runs the small world
        // for ten frames.
        string config = NewFolder();
        try
        {
            string folder = Path.Combine(config, "PUPSafeGraustenCombiner");
            Directory.CreateDirectory(folder);
            // The new-header lines have 19, 18, 17, 16 and 18 fields. A, B and C are taken, D is
            // refused for having 16, and E is refused since its last field, 4, is above 3, so
            // three are restored. The legacy lines have 16 and 17 fields, so only D is taken. The
            // header ending in 14 is refused outright.
            string[] lines = legacy
                ? new[] { "0|0|1|3|1684708571|D|6|0|14|0|0|0|1|1|1|1", "0|0|1|2|423326415|B|14|0|14|0|0.70710677|0|0.70710677|1|1|1|0" }
                : new[]
                {
                    "0|0|1|1|423326415|A|c|10|0|14|0|0|0|1|1|1|1|1|0",
                    "0|0|1|2|423326415|B|c|14|0|14|0|0.70710677|0|0.70710677|1|1|1|1",
                    "0|0|1|3|1684708571|C|c|6|0|14|0|0|0|1|1|1|1",
                    "0|0|1|3|1684708571|D|6|0|14|0|0|0|1|1|1|1",
                    "0|0|1|9|1684708571|E|c|6|0|14|0|0|0|1|1|1|1|4"
                };
            // Prepend puts the header first, ahead of the record lines.
            File.WriteAllLines(Path.Combine(folder, "SafeState_small_1001_c14_solo.txt"), lines.Prepend(header));
            Assert.Contains(expected, Run("small.txt", config, "frames 10", "quit"));
        }
        finally
        {
            Delete(config);
        }
    }

    /// <summary>
    /// Finds a private static method of the plugin by name and invokes it. A missing name gives
    /// null and an exception, and an exception thrown inside arrives wrapped in a
    /// TargetInvocationException.
    /// </summary>
    static object Call(string method, params object[] args) =>
        typeof(InstanceCombinerMod).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    /// <summary>
    /// A bare object with one Custom/Piece material per name. It gets a WearNTear only when a type
    /// is given, so null means no WearNTear at all. Unlike the shadow tests' prefab, it is not
    /// registered with ZNetScene.
    /// </summary>
    static GameObject Prefab(string name, WearNTear.MaterialType? type, params string[] materials)
    {
        var go = new GameObject(name);
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(m => new Material(Shader.Find("Custom/Piece")) { name = m }).ToArray();
        if (type.HasValue) go.AddComponent<WearNTear>().m_materialType = type.Value;
        return go;
    }

    [Fact]
    public void MaterialGroupsAndBakeMaterialPriorities()
    {
        // Suffixes such as " (Instance)" and "(Clone)" leave the group unchanged, while a name
        // with the same start can still fall to 0: DarkWood_beam is 3 but DarkWood_door is 0.
        var groups = new (string name, int group)[]
        {
            ("Grausten_mat (Instance)", 1), ("Grausten_Broken_mat2", 1), ("Grausten_RoofSlab_mat", 1), ("woodwall(Clone)", 2),
            ("Scaledwall_mat", 2), ("DarkWood_beam", 3), ("DarkWood_door", 0), ("AshWood_beam", 4), ("AshWood_gate", 0),
            ("roundlog", 5), ("straw_roof", 6), ("stone_mat", 7), ("ice", 7), ("blackmarble", 8), ("dvergr_copper", 9),
            ("flametalbeam_mat", 10), ("crystal_window", 11), ("grass", 0)
        };
        foreach (var (name, group) in groups)
            Assert.True(group == (int)Call("GetMaterialGroup", new Material(Shader.Find("Custom/Piece")) { name = name }), name);
        // The null is wrapped in an array. Passing null alone to the params argument would make
        // the argument array itself null.
        Assert.Equal(0, (int)Call("GetMaterialGroup", new object[] { null }));

        var wood = WearNTear.MaterialType.Wood;
        // The cases trace precedence. A wood piece named crystal_x with a woodwall material is
        // still Crystal. A Stone-type wood_roof_x with straw_roof is Thatch. A Grausten_mat piece
        // with no WearNTear is Other.
        var cases = new (GameObject prefab, string material)[]
        {
            (Prefab("piece", wood, "crystal_window"), "Crystal"), (Prefab("crystal_x", wood, "woodwall"), "Crystal"),
            (Prefab("piece", WearNTear.MaterialType.Iron, "flametalbeam_mat"), "Flametal"), (Prefab("piece", wood, "dvergr_copper"), "Copper"),
            (Prefab("wood_roof_x", WearNTear.MaterialType.Stone, "straw_roof"), "Thatch"), (Prefab("darkwood_roof_x", wood), "DarkWoodRoofs"),
            (Prefab("ashwood_x", WearNTear.MaterialType.Stone), "AshWood"), (Prefab("darkwood_x", WearNTear.MaterialType.Stone), "DarkWood"),
            (Prefab("piece", WearNTear.MaterialType.Ashstone, "Grausten_mat"), "Grausten"), (Prefab("piece", WearNTear.MaterialType.Marble), "Marble"),
            (Prefab("piece", WearNTear.MaterialType.Stone, "woodwall"), "Stone"), (Prefab("piece", (WearNTear.MaterialType)7), "Ice"),
            (Prefab("piece", WearNTear.MaterialType.Iron), "Iron"), (Prefab("piece", wood, "RoofShingles"), "DarkWoodRoofs"),
            (Prefab("piece", wood, "AshWood_beam"), "AshWood"), (Prefab("piece", wood, "DarkWood_beam"), "DarkWood"),
            (Prefab("piece", wood, "finewood_log"), "Finewood"), (Prefab("piece", wood, "roundlog"), "CoreWood"),
            (Prefab("piece", wood, "straw_roof"), "Thatch"), (Prefab("piece", WearNTear.MaterialType.HardWood, "woodwall"), "Wood"),
            (Prefab("piece", (WearNTear.MaterialType)8), "Timberwood"), (Prefab("piece", (WearNTear.MaterialType)6), "Other"),
            (Prefab("piece", null, "Grausten_mat"), "Other")
        };
        foreach (var (prefab, material) in cases)
            Assert.True(material == Call("GetBakeMaterial", prefab).ToString(), prefab.name + " " + material);
    }

    [Fact]
    public void CellFingerprintIgnoresOrderAndCoversEveryField()
    {
        // GetField(string) finds only public fields, so the record's fields must be public for
        // these setters to work.
        Type recordType = typeof(InstanceCombinerMod).GetNestedType("BakedRecord", BindingFlags.NonPublic);
        object Record(string id, Action<object> change = null)
        {
            object record = Activator.CreateInstance(recordType);
            void Set(string field, object value) => recordType.GetField(field).SetValue(record, value);
            Set("customId", id);
            Set("prefabHash", 17);
            Set("position", new Vector3(1f, 2f, 3f));
            Set("rotation", Quaternion.identity);
            Set("scale", Vector3.one);
            change?.Invoke(record);
            return record;
        }
        ulong Fingerprint(params object[] records)
        {
            // The list is a List of the private record type, built by reflection because the type
            // cannot be named here.
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(recordType));
            foreach (object record in records) list.Add(record);
            return (ulong)Call("GetCellFingerprint", list);
        }

        ulong baseline = Fingerprint(Record("a"), Record("b"));
        // Swapping the two records must not change the fingerprint.
        Assert.Equal(baseline, Fingerprint(Record("b"), Record("a")));
        // Each entry changes one field of record b, including a shift of only 0.001 in z. Each
        // value's type must match its field's type, or SetValue throws.
        var changes = new Dictionary<string, object>
        {
            ["customId"] = "c", ["prefabHash"] = 18, ["position"] = new Vector3(1f, 2f, 3.001f),
            ["rotation"] = new Quaternion(0f, 1f, 0f, 0f), ["scale"] = new Vector3(1f, 2f, 1f), ["wearState"] = (byte)1, ["fractureState"] = 5L
        };
        foreach (var change in changes)
            Assert.True(baseline != Fingerprint(Record("a"), Record("b", r => recordType.GetField(change.Key).SetValue(r, change.Value))), change.Key);
    }
}

// The shadow builds of a cached or remote cell, run on the plugin loaded in the test process as
// the loader does, each coroutine driven frame by frame.
[Collection("Plugin in process")]
public class ShadowBuildTests
{
    /// <summary>
    /// Instance members that are not public, used for the plugin's private methods and fields.
    /// </summary>
    static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Submesh i uses vertices 0, 1 + i % 3 and 1 + (i + 1) % 3, so i = 0 gives 0, 1, 2 and i = 2
    /// gives 0, 3, 1. Pieces also get a Piece and a 4 by 4 by 0.5 box collider. Every prefab is
    /// registered with the scene.
    /// </summary>
    static GameObject Prefab(string name, bool piece, int subMeshes, params Material[] materials)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        var mesh = new Mesh { name = name, vertices = new[] { Vector3.zero, Vector3.right, Vector3.forward, Vector3.up }, subMeshCount = subMeshes };
        for (int i = 0; i < subMeshes; i++) mesh.SetTriangles(new[] { 0, 1 + i % 3, 1 + (i + 1) % 3 }, i);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = materials;
        if (piece) { go.AddComponent<Piece>(); go.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.5f); }
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    /// <summary>
    /// One record for the prefab at (330, 0, 330), with identity rotation and unit scale. The hash
    /// comes from the name's stable hash code.
    /// </summary>
    static IList Rows(GameObject prefab)
    {
        Type recordType = typeof(InstanceCombinerMod).GetNestedType("BakedRecord", BindingFlags.NonPublic);
        object record = Activator.CreateInstance(recordType);
        recordType.GetField("prefabHash").SetValue(record, prefab.name.GetStableHashCode());
        recordType.GetField("position").SetValue(record, new Vector3(330f, 0f, 330f));
        recordType.GetField("rotation").SetValue(record, Quaternion.identity);
        recordType.GetField("scale").SetValue(record, Vector3.one);
        var rows = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(recordType));
        rows.Add(record);
        return rows;
    }

    // Runs a coroutine with its nested ones to the end, calling atFirstFrame at its first frame.
    static void Drive(IEnumerator routine, Action atFirstFrame)
    {
        // Yielded enumerators are pushed and run first, as nested coroutines are. Any other yield
        // counts as a frame, and atFirstFrame fires on the first such yield only. For example, if
        // the outer routine yields an inner one that yields null, the callback runs, then the
        // inner routine ends and is popped, and the outer resumes.
        var stack = new Stack<IEnumerator>();
        stack.Push(routine);
        while (stack.Count > 0)
        {
            if (!stack.Peek().MoveNext()) stack.Pop();
            else if (stack.Peek().Current is IEnumerator nested) stack.Push(nested);
            else { atFirstFrame?.Invoke(); atFirstFrame = null; }
        }
    }

    [Fact]
    public void EmptyMaterialSlotsCastNoShadowAndAnAbandonedRemoteCellIsNotInstalled()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "pup-shadow-" + Path.GetRandomFileName());
        var game = new GameObject("game");
        game.AddComponent<ZNet>();
        game.AddComponent<ZNetScene>();
        var loader = new GameObject("BepInEx_Manager");
        var mod = loader.AddComponent<InstanceCombinerMod>();
        // The tagged camera and the local player make the build run with both present, so dropping
        // the cell depends only on the cell set.
        var camera = new GameObject("camera") { tag = "MainCamera" };
        var root = new GameObject("PUP_SafeCluster_5_5");
        try
        {
            camera.AddComponent<Camera>();
            Player.m_localPlayer = camera.AddComponent<Player>();
            var material = new Material(Shader.Find("Custom/Piece")) { name = "stone_mat" };
            // A static rock of three submeshes, the first slot empty and the third missing: only
            // the second casts a shadow.
            typeof(InstanceCombinerMod).GetMethod("BuildExpandedStaticShadows", Private)
                .Invoke(mod, new object[] { root, Rows(Prefab("rock", false, 3, null, material)) });
            // Materials are null, material and a missing third slot. Exactly one renderer must
            // exist, and it must carry that material.
            Assert.Equal(new[] { material }, root.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial));

            // A remote cell left while its shadow proxies build is dropped, player and camera present.
            var cell = new Vector2Int(5, 5);
            // The cell is put into the plugin's provisional set so the build treats it as wanted.
            // Drive's first-frame callback removes it, as if the player had left while the build
            // ran.
            var cells = (HashSet<Vector2Int>)typeof(InstanceCombinerMod).GetField("multiplayerProvisionalVisualCells", Private).GetValue(mod);
            cells.Add(cell);
            Type manifestType = typeof(InstanceCombinerMod).GetNestedType("RemoteCellManifest", BindingFlags.NonPublic);
            // The true argument lets Activator use a constructor that is not public.
            object manifest = Activator.CreateInstance(manifestType, true);
            manifestType.GetField("cell").SetValue(manifest, cell);
            Drive((IEnumerator)typeof(InstanceCombinerMod).GetMethod("BuildProvisionalCachedVisual", Private)
                .Invoke(mod, new object[] { manifest, Rows(Prefab("wall", true, 1, material)) }), () => cells.Remove(cell));
            Assert.False(((Dictionary<Vector2Int, GameObject>)typeof(InstanceCombinerMod).GetField("clusters", Private).GetValue(mod)).ContainsKey(cell));
        }
        finally
        {
            Player.m_localPlayer = null;
            // ToList takes a snapshot, so the destroy loop does not enumerate the scene's own list
            // while destroying what it holds.
            foreach (GameObject made in ZNetScene.instance.m_prefabs.Concat(new[] { root, camera, loader, game }).ToList())
                UnityEngine.Object.Destroy(made);
            if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
        }
    }
}
