/*
 * Starts the example host on the small world with a new temp config folder, runs five frames, one
 * status report and quit, then checks that the run ended without errors, the plugin loaded, a
 * piece was reported at home and the plugin wrote its config file with its sections and bake key.
 */
using System;
using System.IO;
using Xunit;

public class HostTests
{
    [Fact]
    public void HostLoadsPluginAndWritesItsConfig()
    {
        string config = Path.Combine(Path.GetTempPath(), "host-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The commands go to standard input in this order, so the exit code of 0 and the quit
            // line both rest on the last one.
            HostRunner.Result result = HostRunner.Run(Path.Combine(HostRunner.WorldsDir(), "small.txt"), config, new[] { "frames 5", "status", "quit" });
            string all = result.Output + result.Errors;
            Assert.False(result.TimedOut, all);
            Assert.Equal(0, result.ExitCode);
            Assert.DoesNotContain("[Error", all);
            Assert.DoesNotContain("Exception", all);
            Assert.Contains("[Host] Loaded plugin PUP FPS", result.Output);
            Assert.Contains("[Status] Piece 3 stone_wall: (6, 0, 14) home, renderers on", result.Output);
            Assert.Contains("[Host] Quit", result.Output);
            // The folder was new before the run, so the plugin must have written this file during
            // it.
            string file = Path.Combine(config, "PUP_FPS.cfg");
            Assert.True(File.Exists(file), all);
            string text = File.ReadAllText(file);
            foreach (string section in new[] { "[Keyboard]", "[BakingMaterials]", "[Baking]", "[ServerStreaming]" })
                Assert.Contains(section, text);
            Assert.Contains("Bake = LeftBracket", text);
        }
        finally
        {
            if (Directory.Exists(config)) Directory.Delete(config, true);
        }
    }
}
