using Xunit;

public class CrystalJobTests
{
    [Fact]
    public void BakedCrystalPanesAreDrawnInPlannedBatches()
    {
        HostRunner.Result result = HostRunner.RunFresh("crystal.txt", "frames 3", "key LeftBracket", "frames 10", "quit");
        string all = result.Output + result.Errors;
        Assert.Equal(0, result.ExitCode);
        Assert.DoesNotContain("[Error", all);
        Assert.DoesNotContain("Glass scene tracking", all);
        Assert.Contains("[Message] Baked objects: 6", result.Output);
        // The two pane groups lie one behind the other: two batches a frame, far then near, each
        // one instanced draw; the stone wall keeps the usual instanced draw.
        Assert.Contains("RenderMeshInstanced (Main Camera, layer 0): 20 calls, 50 instances; materials crystal_window(Clone)", result.Output);
        Assert.Contains("DrawMeshInstanced (Main Camera, layer 0): 10 calls, 10 instances; materials stone_mat(Clone)", result.Output);
    }
}
