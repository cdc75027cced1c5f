/*
 * Provides the shared fixture and a process wrapper for the tests. The StandIns constructor runs
 * stubs/cns-card.sh to fill a certificate folder, picks a free loopback port and starts
 * stubs/fse_server.py on it, then waits for its startup line. Every Run, including the program
 * under test, gets Store as XDG_CONFIG_HOME. Run gathers stdout and stderr into one buffer, which
 * WaitFor and Until poll every 200 ms for up to 150 tries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace FSELink2.Tests;

/// <summary>The card stand-in's store and the web-service stand-in, made once for the tests.</summary>
public sealed class StandIns : IDisposable
{
    /// <summary>
    /// Five levels up from the test binary folder is the root that the src and stubs paths are
    /// joined to.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    public readonly string Store = Directory.CreateTempSubdirectory("fse-store").FullName;
    public readonly int Port;
    private readonly Run server;

    public StandIns()
    {
        string certs = Directory.CreateTempSubdirectory("fse-certs").FullName;
        using (var card = new Run("bash", certs, this, null, Path.Combine(Root, "stubs/cns-card.sh"), certs, "1A2B3C4D"))
            Assert.True(card.Process.WaitForExit(120000) && card.Process.ExitCode == 0, card.Output);
        // Port 0 lets the OS choose a free port. The listener is stopped so that the Python server
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        server = new Run("python3", certs, this, null, Path.Combine(Root, "stubs/fse_server.py"), Port.ToString(), certs);
        Assert.True(server.WaitFor("fse_server su"), server.Output);
    }

    public void Dispose() => server.Dispose();
}

/// <summary>A process started in its own folder, its output collected; killed when disposed.</summary>
public sealed class Run : IDisposable
{
    public readonly Process Process;
    private readonly StringBuilder output = new();

    public Run(string file, string folder, StandIns standIns, string cnsPin, params string[] args)
    {
        var info = new ProcessStartInfo(file, args) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["XDG_CONFIG_HOME"] = standIns.Store;
        // Removing the variable first keeps a CNS_PIN inherited from the test runner out, so a
        // null cnsPin means the variable is absent.
        info.Environment.Remove("CNS_PIN");
        if (cnsPin != null) info.Environment["CNS_PIN"] = cnsPin;
        Process = new Process { StartInfo = info };
        // Both streams share one handler and one lock, so their lines interleave in arrival order.
        DataReceivedEventHandler collect = (_, e) => { lock (output) output.AppendLine(e.Data); };
        Process.OutputDataReceived += collect;
        Process.ErrorDataReceived += collect;
        Process.Start();
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public bool WaitFor(string text) => Until(() => Output.Contains(text));

    public static bool Until(Func<bool> condition)
    {
        for (int i = 0; i < 150; i++, Thread.Sleep(200))
            if (condition()) return true;
        return false;
    }

    public void Dispose()
    {
        // Kill(true) also ends the process's child processes.
        if (!Process.HasExited) Process.Kill(true);
        Process.WaitForExit();
        Process.Dispose();
    }
}
