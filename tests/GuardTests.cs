using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimInstanceCombiner;
using Xunit;

// The guards that run from the game's own calls, through the example host: each status report
// shows bodies held or free, support, roofs, vines and plants, spawned creatures, comfort,
// navigation links and the loading curtain.
[Collection("Plugin in process")]
public class GuardTests
{
    [Fact]
    public void RestoringACellHoldsBodiesAndSpawnsUntilItsPiecesStand()
    {
        string[] status = Run("guards-home.txt", "frames 60", "status", "key LeftBracket", "frames 120", "status",
            "key RightBracket", "destroy 3", "status", "move 56 0 50", "frames 10", "status", "frames 60", "status");
        // Baked: the bench still gives comfort, and the ground under the player is found once
        // and not again for each copy of the merged floor.
        Assert.Contains("Comfort at player: 1 pieces", status[1]);
        Assert.Contains(LineOf(status[0], "Navigation links"), status[1]);
        // Restoring: the bodies next to the cell are held, the restored pieces stay hidden under
        // the merged cover, and the spawner the player walks up to spawns nothing while the player
        // is held too.
        foreach (string body in new[] { "wolf", "cart", "raft", "karve" })
            Assert.EndsWith("body held", LineOf(status[2], body));
        Assert.Contains("stone_floor: (32, 0, 28) home, renderers off", status[2]);
        Assert.Contains("Creatures: 1, held 1", status[3]);
        Assert.EndsWith("body held", LineOf(status[3], "player at"));
        // Once the restored pieces stand (the removed wall no longer counted), all is released.
        Assert.DoesNotContain("body held", status[4]);
        Assert.Contains("stone_floor: (32, 0, 28) home, renderers on", status[4]);
        Assert.Contains("Creatures: 4, held 0", status[4]);
    }

    [Fact]
    public void ABakedCellLeftBehindKeepsWhatRestsOnItAndAPortalWaitsForIt()
    {
        string[] status = Run("guards-far.txt", "move 150 0 40", "frames 60", "key LeftBracket", "frames 120",
            "build wood_wall 168 4 40", "build wood_floor 152 0 24", "move 32 0 20", "frames 720", "status",
            "move 1000 0 1000", "frames 300", "teleport 150 0 40", "frames 128", "status", "frames 30", "status");
        // Far from the player the merged collision is off; what rests on the parked pieces still
        // finds them.
        Assert.Contains("PUP_SafeCluster_2_0: active, 13 objects, 4 renderers on, 0 colliders on", status[0]);
        Assert.EndsWith("vine supported", LineOf(status[0], "vine:"));
        Assert.EndsWith("attached yes", LineOf(status[0], "sapling:"));
        Assert.Contains("wood_wall: (168, 4, 40) home, renderers on, support 100, health 400", status[0]);
        Assert.EndsWith("roof yes", LineOf(status[0], "wood_floor:"));
        // A portal into the cell: the curtain stays shut a moment past the arrival while the cell
        // loads, then fades.
        Assert.Contains("player at (150, 0, 40)", status[1]);
        Assert.Contains("Loading screen: on, alpha 1\n", status[1].Replace("\r", ""));
        Assert.DoesNotContain("alpha 1\n", status[2].Replace("\r", ""));
    }

    // A baked ruin is made where it is parked only outside what the host can reach, so this runs
    // in the test process with the plugin loaded as the loader does.
    [Fact]
    public void ABakedRuinMadeWhereItIsParkedKeepsItsHomeTurnAndDoesNotFall()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "pup-ruin-" + Path.GetRandomFileName());
        ZNet.IsSinglePlayer = true;
        var game = new GameObject("game");
        game.AddComponent<ZNet>();
        game.AddComponent<ZNetScene>();
        var loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<InstanceCombinerMod>();
        var prefab = new GameObject("Ashlands_Pillar4");
        GameObject atHome = null, parked = null;
        try
        {
            prefab.SetActive(false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<WearNTear>();
            prefab.AddComponent<StaticPhysics>();
            var turned = new GameObject("rotated");
            turned.transform.SetParent(prefab.transform, false);
            turned.AddComponent<RandomPieceRotation>().m_rotateY = true;
            ZNetScene.instance.AddPrefab(prefab);
            var home = new Vector3(40f, 0.5f, 44f);
            GameObject Make(Vector3 at, bool baked)
            {
                ZDO zdo = ZDOMan.instance.CreateNewZDO(at, prefab.name.GetStableHashCode());
                if (baked)
                {
                    zdo.Set("PUP_SAFE_Baked_solo", true);
                    zdo.Set("PUP_SAFE_Position_solo", home);
                }
                return ZNetScene.instance.CreateObject(zdo);
            }
            atHome = Make(home, false);
            parked = Make(new Vector3(1900000f, 0.5f, 1900000f), true);
            Assert.Equal(atHome.transform.Find("rotated").localRotation, parked.transform.Find("rotated").localRotation);
            // Nothing stands under the parked ruin, yet its fall physics does not run.
            foreach (string step in new[] { "SUpdate", "FallUpdate" })
                AccessTools.Method(typeof(StaticPhysics), step).Invoke(parked.GetComponent<StaticPhysics>(), null);
            Assert.Equal(0.5f, parked.transform.position.y);
        }
        finally
        {
            foreach (GameObject made in new[] { atHome, parked, prefab, loader, game })
                if (made != null) UnityEngine.Object.Destroy(made);
            ZNet.IsSinglePlayer = false;
            if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
        }
    }

    // Runs the host on a world under tests/worlds and returns its status reports in order.
    static string[] Run(string world, params string[] commands)
    {
        string config = Path.Combine(Path.GetTempPath(), "guard-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            HostRunner.Result result = HostRunner.Run(Path.Combine(HostRunner.WorldsDir(), world), config, commands);
            string all = result.Output + result.Errors;
            Assert.False(result.TimedOut, all);
            Assert.DoesNotContain("[Error", all);
            return result.Output.Split("[Status] Frame").Skip(1).ToArray();
        }
        finally
        {
            if (Directory.Exists(config)) Directory.Delete(config, true);
        }
    }

    static string LineOf(string report, string part) =>
        report.Split('\n').Select(line => line.TrimEnd('\r')).FirstOrDefault(line => line.Contains(part)) ?? "(no line with " + part + ")";
}
