/*
 * Loads the plugin in the test process as the loader does, by adding it to an object named
 * BepInEx_Manager with the config path set to a new temp folder. It then checks that each patch
 * target found in the plugin's assembly carries the plugin's Harmony id, that the config file
 * holds the expected sections and defaults, and that no patch by that id remains once the host
 * object is destroyed.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimInstanceCombiner;
using Xunit;

[Collection("Plugin in process")]
public class PluginLoadTests
{
    [Fact]
    public void AwakeAppliesEveryPatchAndWritesTheConfig()
    {
        string folder = Path.Combine(Path.GetTempPath(), "pup-load-" + Path.GetRandomFileName());
        Paths.ConfigPath = folder;
        var host = new GameObject("BepInEx_Manager");
        InstanceCombinerMod plugin = host.AddComponent<InstanceCombinerMod>();
        try
        {
            // The Harmony attributes on each type are merged into one description. Types with no
            // declaring type are not patch classes and are dropped, and the rest resolve to the
            // method they target.
            var targets = typeof(InstanceCombinerMod).Assembly.GetTypes()
                .Select(type => HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type)))
                .Where(info => info.declaringType != null)
                .Select(info => AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes))
                .ToList();
            Assert.True(targets.Count > 30);
            foreach (var target in targets)
                Assert.Contains("com.pup.instancecombiner.safe", Harmony.GetPatchInfo(target).Owners);

            string config = File.ReadAllText(Path.Combine(folder, "PUP_FPS.cfg"));
            foreach (string key in new[] { "[Keyboard]", "Bake = LeftBracket", "Unbake = RightBracket", "Highlight = Backslash",
                "RestoreAll = F8", "[BakingMaterials]", "Wood = true", "Stone = true", "Black Marble = true", "Grausten = true",
                "Iron = true", "Other = true", "Corewood = true", "Darkwood = true", "Shingle Roof = true", "Ashwood = true",
                "Thatch Roof = true", "Copper = true", "Flametal = true", "Crystal = true", "Ice = true", "Timberwood = true", "Finewood = true",
                "[Baking]", "BakeDamagedPieces = true", "OtherGamePrefabs = false", "[ServerStreaming]", "Enabled = true" })
                Assert.Contains(key, config);
            Assert.DoesNotContain("[Experimental]", config);
        }
        finally
        {
            Object.Destroy(host);
        }
        // This runs after the finally block, so it sees the state after the host object was
        // destroyed.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("com.pup.instancecombiner.safe"));
    }
}
