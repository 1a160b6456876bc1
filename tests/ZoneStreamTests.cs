using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimInstanceCombiner;
using Xunit;

// The plugin in-process shares the engine's and the game's singletons, and the send rules go by
// the clock: these tests run alone.
[CollectionDefinition("Plugin in process", DisableParallelization = true)]
public class PluginInProcess
{
}

// The plugin loaded in-process as the loader does, on a server whose ZDOMan.SendZDOs is driven
// directly for one peer with many large ZDOs pending.
[Collection("Plugin in process")]
public class ZoneStreamTests
{
    const string BlockId = "com.pup.instancecombiner.serverstream";
    static readonly MethodInfo SendZDOs = AccessTools.Method(typeof(ZDOMan), "SendZDOs");

    sealed class Server : IDisposable
    {
        readonly GameObject host, game;
        readonly string folder = Path.Combine(Path.GetTempPath(), "pup-stream-" + Path.GetRandomFileName());
        readonly ZDOMan.ZDOPeer peer;
        // Per send: the ids in the package's order and the size of its ZDO data.
        public readonly List<(List<ZDOID> ids, int size)> Sends = new List<(List<ZDOID>, int)>();
        public int SendDelayMs;
        public ServerZoneStreamBlock Block => host.GetComponent<ServerZoneStreamBlock>();

        public Server(bool dedicated, string config = null)
        {
            Directory.CreateDirectory(folder);
            if (config != null) File.WriteAllText(Path.Combine(folder, "PUP_FPS.cfg"), config);
            Paths.ConfigPath = folder;
            SystemInfo.graphicsDeviceType = dedicated ? GraphicsDeviceType.Null : GraphicsDeviceType.Direct3D11;
            host = new GameObject("BepInEx_Manager");
            host.AddComponent<InstanceCombinerMod>();
            ZNet.IsSinglePlayer = false;
            game = new GameObject("_GameMain");
            ZNet znet = game.AddComponent<ZNet>();
            znet.m_isDedicated = dedicated;
            // The block sets itself up in the first frame; the peer joins after it, so that no frame
            // has sent to it yet.
            EngineLoop.Frame();
            znet.AddPeer(new ZNetPeer(null, false) { m_uid = 2 });
            peer = ZDOMan.instance.GetPeer(2);
            // About 600 bytes of data each, so a packet's size shows its limit to within one ZDO.
            for (int i = 0; i < 50; i++) ZDOMan.instance.CreateNewZDO(new Vector3(i % 10, 0f, i / 10), 1).Set("note", new string('x', 560));
            ZDOMan.instance.m_sendZDOData = (p, pkg) =>
            {
                Thread.Sleep(SendDelayMs);
                pkg.SetPos(0);
                var ids = new List<ZDOID>();
                for (int i = pkg.ReadInt(); i > 0; i--) ids.Add(pkg.ReadZDOID());
                Sends.Add((ids, pkg.ReadPackage().Size()));
            };
            // A flushing send leaves the limit alone; this one only readies the code paths.
            SendZDOs.Invoke(ZDOMan.instance, new object[] { peer, true });
        }

        // One send of the peer's pending ZDOs, all of them again since nothing is marked sent.
        public int Send()
        {
            peer.m_zdos.Clear();
            SendZDOs.Invoke(ZDOMan.instance, new object[] { peer, false });
            return Sends[^1].size;
        }

        public void Force(params uint[] ids)
        {
            foreach (uint id in ids) peer.m_forceSend.Add(new ZDOID(ZDOMan.GetSessionID(), id));
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(game);
            UnityEngine.Object.Destroy(host);
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11;
            Directory.Delete(folder, true);
        }
    }

    static bool Patched(string owner) => Harmony.GetPatchInfo(SendZDOs)?.Owners.Contains(owner) == true;

    // A send stops at the first ZDO past its limit, so its data lies between the limit and one ZDO
    // (about 600 bytes) more.
    static void AssertLimit(int kib, int size) => Assert.InRange(size, kib * 1024 + 1, kib * 1024 + 700);

    [Fact]
    public void DedicatedServerGrowsThePacketLimitAndFallsBackUnderLoad()
    {
        using (var server = new Server(true))
        {
            Assert.True(server.Block.enabled);
            Assert.True(Patched(BlockId));
            Assert.Contains(BlockId, Harmony.GetPatchInfo(AccessTools.Method(typeof(ZDOMan), "AddForceSendZdos")).Owners);
            // One KiB more per quick send, from 10 KiB up to 20 KiB.
            for (int kib = 10; kib <= 21; kib++) AssertLimit(Math.Min(kib, 20), server.Send());

            // A frame over 40 ms, then a slow send: each falls back to 10 KiB and holds it for 2 s.
            EngineLoop.Frame(0.05f);
            AssertLimit(10, server.Send());
            EngineLoop.Frame();
            AssertLimit(10, server.Send());
            server.SendDelayMs = 30;
            AssertLimit(10, server.Send());
            server.SendDelayMs = 0;
            AssertLimit(10, server.Send());
            Thread.Sleep(2100);
            AssertLimit(10, server.Send());
            AssertLimit(11, server.Send());

            // Forced ZDOs come first, the last forced first, as repeated inserts at index 0 give.
            server.Force(5, 9, 7);
            server.Send();
            Assert.Equal(new uint[] { 7, 9, 5 }, server.Sends[^1].ids.Take(3).Select(id => id.ID));
        }
        Assert.False(Patched(BlockId));

        using (var server = new Server(true, "[ServerStreaming]\nEnabled = false\n"))
        {
            for (int i = 0; i < 4; i++) AssertLimit(10, server.Send());
        }
    }

    [Fact]
    public void DedicatedServerSendsAGuestBiggerZdoPackets()
    {
        string folder = Path.Combine(Path.GetTempPath(), "host-stream-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // A few crates where the guest starts, and 400 far off: once the first sends' 2 s fallback
        // is over, the guest walks there and the server streams them to it.
        string world = Path.Combine(folder, "crates.txt");
        File.WriteAllLines(world, new[] { "world crates 5", "player 10 0 10", "prefab crate size 1 1 1 materials crate_mat", "piece crate 12 0 12" }
            .Concat(Enumerable.Range(0, 400).Select(i => "piece crate " + (1000 + i % 20 * 2) + " 0 " + (1000 + i / 20 * 2))));
        string port = HostRunner.FreePort().ToString();
        try
        {
            using var server = new HostRunner.Session(world, Path.Combine(folder, "server"), "--dedicated", "--listen", port);
            server.WaitFor("[Link] Listening");
            using var guest = new HostRunner.Session(world, Path.Combine(folder, "guest"), "--connect", port);
            guest.WaitFor("[Host] Area ready");
            Thread.Sleep(2500);
            guest.Send("move 1010 0 1010");
            // Vanilla packets stop one crate (under 100 bytes) past 10 KiB; these go on further.
            guest.Poll("status", "[Status] Piece 401 crate: (1038, 0, 1038) home");
            int mark = guest.Mark;
            guest.Send("status");
            string link = guest.WaitFor("[Status] Link:", mark);
            int largest = int.Parse(link.Substring(link.LastIndexOf("largest ") + 8).Split(' ')[0]);
            Assert.InRange(largest, 10240 + 200, 20480 + 100);
            Assert.Equal(0, guest.Quit());
            Assert.Equal(0, server.Quit());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ListenHostBlockTurnsItselfOffWithoutPatching()
    {
        using var server = new Server(false);
        Assert.False(server.Block.enabled);
        Assert.False(Patched(BlockId));
        for (int i = 0; i < 3; i++) AssertLimit(10, server.Send());
    }
}
