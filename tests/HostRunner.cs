using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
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
        using Process process = Process.Start(HostStart(world, configDir));
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> errors = process.StandardError.ReadToEndAsync();
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Close();
        bool exited = process.WaitForExit(timeoutSeconds * 1000);
        if (!exited) process.Kill(true);
        process.WaitForExit();
        return new Result { ExitCode = exited ? process.ExitCode : -1, TimedOut = !exited, Output = output.Result, Errors = errors.Result };
    }

    // The built host on a world and config folder, with its standard streams redirected.
    static ProcessStartInfo HostStart(string world, string configDir, params string[] role)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--world", world, "--config", configDir }) start.ArgumentList.Add(arg);
        foreach (string arg in role) start.ArgumentList.Add(arg);
        return start;
    }

    // Runs the host on a world under tests/worlds with a fresh config folder, deleted afterwards.
    public static Result RunFresh(string worldFile, params string[] commands)
    {
        string config = Path.Combine(Path.GetTempPath(), "host-test-" + Guid.NewGuid().ToString("N"));
        try { return Run(Path.Combine(WorldsDir(), worldFile), config, commands); }
        finally { if (Directory.Exists(config)) Directory.Delete(config, true); }
    }

    // A free port on 127.0.0.1 for a networked run.
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // A host process that runs while commands are sent to it, so that two of them (a server and a
    // guest) can run at once; each line it prints is kept as it comes.
    public sealed class Session : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public Session(string world, string configDir, params string[] role)
        {
            process = new Process { StartInfo = HostStart(world, configDir, role) };
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output => Since(0);

        // What it printed from the mark on.
        public string Since(int from) { lock (lines) return string.Join("\n", lines.GetRange(from, lines.Count - from)); }

        // The number of lines so far, to wait for a line printed after this point.
        public int Mark { get { lock (lines) return lines.Count; } }

        public void Send(string command) => process.StandardInput.WriteLine(command);

        // The first line from the mark on that contains the text; fails with the output so far.
        public string WaitFor(string text, int from = 0, int timeoutSeconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < timeoutSeconds && !process.HasExited)
            {
                lock (lines)
                    for (int i = from; i < lines.Count; i++)
                        if (lines[i].Contains(text)) return lines[i];
                Thread.Sleep(20);
            }
            Thread.Sleep(200);
            lock (lines)
                for (int i = from; i < lines.Count; i++)
                    if (lines[i].Contains(text)) return lines[i];
            throw new Xunit.Sdk.XunitException("No line with '" + text + "':\n" + Output);
        }

        // Sends the command again every second until a line it prints contains the text.
        public string Poll(string command, string text, int timeoutSeconds = 60)
        {
            for (int tries = 1; ; tries++)
            {
                int mark = Mark;
                Send(command);
                try { return WaitFor(text, mark, tries < timeoutSeconds ? 1 : 0); }
                catch (Xunit.Sdk.XunitException) when (tries < timeoutSeconds) { }
            }
        }

        // Sends quit and waits for the end; the exit code, or -1 if it had to be killed.
        public int Quit(int timeoutSeconds = 60)
        {
            if (!process.HasExited)
            {
                Send("quit");
                process.StandardInput.Close();
            }
            if (process.WaitForExit(timeoutSeconds * 1000))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
            process.Kill(true);
            return -1;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
    }
}
