using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

// Runs the example host (built next to this test assembly through the project reference) as its
// own process, feeds it commands on standard input and collects what it prints.
public static class HostRunner
{
    public sealed class Result
    {
        public int ExitCode;
        public bool TimedOut;
        public string Output;
        public string Errors;
    }

    public static string WorldsDir([CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source), "worlds");

    public static Result Run(string world, string configDir, string[] commands, int timeoutSeconds = 120)
    {
        string host = Path.Combine(AppContext.BaseDirectory, "Example.dll");
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (string arg in new[] { host, "--world", world, "--config", configDir }) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start);
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> errors = process.StandardError.ReadToEndAsync();
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Close();
        bool exited = process.WaitForExit(timeoutSeconds * 1000);
        if (!exited) process.Kill(true);
        process.WaitForExit();
        return new Result { ExitCode = exited ? process.ExitCode : -1, TimedOut = !exited, Output = output.Result, Errors = errors.Result };
    }

    // Runs the host on a world under tests/worlds with a fresh config folder, deleted afterwards.
    public static Result RunFresh(string worldFile, params string[] commands)
    {
        string config = Path.Combine(Path.GetTempPath(), "host-test-" + Guid.NewGuid().ToString("N"));
        try { return Run(Path.Combine(WorldsDir(), worldFile), config, commands); }
        finally { if (Directory.Exists(config)) Directory.Delete(config, true); }
    }
}
