using System;
using System.IO;
using System.Threading;
using Xunit;

// A server and a guest, each a host process of its own, linked on 127.0.0.1 and loading the same
// world file.
public class MultiplayerTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "host-mp-" + Guid.NewGuid().ToString("N"));
    readonly string world = Path.Combine(HostRunner.WorldsDir(), "small.txt");
    readonly int port = HostRunner.FreePort();

    HostRunner.Session Start(string name, params string[] role) => new HostRunner.Session(world, Path.Combine(root, name), role);

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    static void AssertClean(HostRunner.Session session)
    {
        Assert.Equal(0, session.Quit());
        Assert.DoesNotContain("[Error", session.Output);
        Assert.DoesNotContain("Exception", session.Output);
    }

    [Fact]
    public void ListenHostCarriesOutAGuestAdminsCommandsAndSyncsTheBakedCell()
    {
        using HostRunner.Session server = Start("server", "--listen", port.ToString());
        server.WaitFor("[Host] Area ready");
        using (HostRunner.Session admin = Start("guest", "--connect", port.ToString(), "--admin"))
        {
            // 1: the guest is verified and gets the manifest.
            server.WaitFor("Routed PUP_FPS_MP_HELLO");
            admin.WaitFor("Routed PUP_FPS_ADMIN_HIGHLIGHT");
            admin.WaitFor("Routed PUP_FPS_MP_MANIFEST");

            // 2 and 4: the server bakes for the guest; records, the client cache file, then the
            // remote build, whose cell is published and drawn on the guest.
            admin.Send("key LeftBracket");
            admin.WaitFor("[Message] Server accepted bake command");
            server.WaitFor("[Message] Baked objects: 3");
            int records = admin.Mark;
            admin.WaitFor("Routed PUP_FPS_MP_CELL_RECORDS");
            server.WaitFor("Routed PUP_FPS_MP_BAKE_READY");
            Assert.True(File.Exists(Path.Combine(root, "guest", "PUP_FPS", "MultiplayerClientCache", "c14", "1001", "cell_0_0.records")));
            // The server's cache files for the cell follow the records.
            string gpuCache = Path.Combine("PUPSafeGraustenCombiner", "ClusterCache", "small_1001_c14_solo_0_0_support_guard_v9.bin.ugpu");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(root, "guest", gpuCache)), 30000));
            Assert.Equal(File.ReadAllBytes(Path.Combine(root, "server", gpuCache)), File.ReadAllBytes(Path.Combine(root, "guest", gpuCache)));
            admin.Poll("status", "[Status] Plugin object PUP_FPS_Client_0_0: active");
            // The originals the cell replaces are unloaded.
            admin.Poll("status", "[Status] Piece 3 stone_wall: (6, 0, 14) home, no instance");
            int mark = admin.Mark;
            admin.Send("frames 5");
            admin.WaitFor("DrawMeshInstanced (Main Camera", mark);

            admin.Send("key Backslash");
            admin.WaitFor("[Message] Cluster highlighting enabled");
            admin.Send("key RightBracket");
            admin.WaitFor("[Message] Server accepted restore command");
            admin.WaitFor("[Message] Restored objects: 3");
            admin.Send("key F8");
            admin.WaitFor("[Message] Server accepted emergency restore");

            mark = server.Mark;
            admin.Send("key LeftBracket");
            server.WaitFor("Routed PUP_FPS_MP_BAKE_READY", mark);
            AssertClean(admin);
        }

        // 7 and 3: a guest that comes back with the client cache builds the cell without asking for
        // its records; without admin rights its bake key reaches nothing on the server.
        int rejoin = server.Mark;
        using HostRunner.Session guest = Start("guest", "--connect", port.ToString());
        guest.WaitFor("Routed PUP_FPS_MP_MANIFEST");
        server.WaitFor("Routed PUP_FPS_MP_BAKE_READY", rejoin);
        guest.Send("key LeftBracket");
        guest.Send("frames 30");
        guest.WaitFor("[Draws] 30 frames");
        Assert.DoesNotContain("PUP_FPS_MP_REQUEST_CELL", server.Since(rejoin));
        Assert.DoesNotContain("PUP_FPS_ADMIN_COMMAND", server.Since(rejoin));

        // 6: an unbake on the server takes the guest's cell back to vanilla, and the guest's restore
        // ack reaches the server.
        int unbake = server.Mark;
        server.Send("key RightBracket");
        guest.WaitFor("[Message] Restored objects: 3");
        server.WaitFor("Routed PUP_FPS_MP_RESTORE_ACK", unbake);
        guest.Poll("status", "[Status] Plugin objects: none");
        int mark2 = guest.Mark;
        guest.Send("status");
        guest.WaitFor("[Status] Piece 3 stone_wall: (6, 0, 14) home, renderers on", mark2);
        AssertClean(guest);
        AssertClean(server);
    }

    [Fact]
    public void DedicatedServerBakesForAGuestAdminOnceItsBuildIsReady()
    {
        using HostRunner.Session server = Start("server", "--dedicated", "--listen", port.ToString());
        server.WaitFor("[Link] Listening");
        using HostRunner.Session guest = Start("guest", "--connect", port.ToString(), "--admin");
        guest.WaitFor("Routed PUP_FPS_MP_MANIFEST");
        // 5: the guest's BAKE_READY lets the server park the ZDOs well before the 60 s timeout.
        guest.Send("key LeftBracket");
        server.WaitFor("Routed PUP_FPS_MP_BAKE_READY");
        guest.WaitFor("[Message] Baked objects: 3; cell total: 3");
        int mark = guest.Mark;
        guest.Send("status");
        Assert.EndsWith("parked, no instance", guest.WaitFor("[Status] Piece 3 stone_wall:", mark));
        guest.WaitFor("[Status] Plugin object PUP_FPS_Client_0_0: active", mark);
        mark = server.Mark;
        server.Send("status");
        Assert.EndsWith("parked, no instance", server.WaitFor("[Status] Piece 3 stone_wall:", mark));
        Assert.DoesNotContain("Bake cancelled", guest.Output);
        // The cell's transfer is over (there were no cache files to send), so the next command goes.
        guest.Send("key RightBracket");
        guest.WaitFor("[Message] Server accepted restore command");
        guest.WaitFor("[Message] Restored objects: 3");
        AssertClean(guest);
        AssertClean(server);
    }
}
