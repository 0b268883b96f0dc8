/*
 * Runs the Host program as separate dotnet processes on one loopback port, one host and one or
 * more clients, and drives them only through typed lines and their printed output. A client buys a
 * launch, a late joiner is checked for hearing the sound partway through, and then the host quits
 * so the client falls back to waiting.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

public sealed class HostProgramTests
{
    [Fact]
    public void A_client_buys_through_the_host_over_loopback()
    {
        // Binding port 0 lets the system pick a free port; the listener is stopped at once so the
        // host process can bind that same port.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using Peer host = new("host", port, seed: 3), client = new("client", port);
        host.Type("/land");
        // The client may not have the host's state yet, so wn and confirm are retried up to ten
        // times with a two-second wait that does not throw.
        for (int tries = 0; tries < 10; tries++)
        {
            client.Type("wn", "confirm");
            if (client.WaitFor("Purchase accepted", 2, fail: false)) break;
        }
        Assert.True(client.WaitFor("Group credits: $600"));
        using (Peer late = new("client", port))
            Assert.Matches(@"\[Sound\] WeatherNeutralizer_\w+ from [0-9.]*[1-9]", late.WaitFor("[Sound]") ? late.Output : "");
        Assert.True(client.WaitFor("Launch complete. Weather neutralized: MILD."));
        client.Type("info wn");
        Assert.True(client.WaitFor("1 Quarry (MILD)"));
        host.Type("/quit");
        Assert.True(client.WaitFor("The host has gone."));
        client.Type("wn", "confirm");
        Assert.True(client.WaitFor("Waiting for the host."));
    }

    /// <summary>stubs/Host in a folder of its own, as a user starts it.</summary>
    private sealed class Peer : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = [];
        private int mark;
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        internal Peer(string role, int port, int? seed = null)
        {
            if (seed is int value) ES3.Save("RandomSeed", value, Path.Combine(folder, "SaveFile1"));
            ProcessStartInfo start = new("dotnet", [Path.Combine(AppContext.BaseDirectory, "Host.dll"), role, port.ToString()])
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            process = Process.Start(start)!;
            // Output lines arrive on another thread, so every read or write of lines takes its
            // lock.
            process.OutputDataReceived += (_, line) => { lock (lines) lines.Add(line.Data ?? ""); };
            process.BeginOutputReadLine();
            WaitFor("[Game] ");
        }

        internal string Output { get { lock (lines) return string.Join("\n", lines[mark..]); } }

        internal void Type(params string[] sentences)
        {
            // Moving mark to the current end before writing makes Output and WaitFor ignore
            // everything printed earlier.
            lock (lines) mark = lines.Count;
            foreach (string sentence in sentences) process.StandardInput.WriteLine(sentence);
        }

        /// <summary>Waits for text that was not there before the last typed line.</summary>
        internal bool WaitFor(string text, double seconds = 15, bool fail = true)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
                if (Output.Contains(text)) return true;
                else Thread.Sleep(50);
            return fail ? throw new TimeoutException(text + " not seen in:\n" + Output) : false;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
