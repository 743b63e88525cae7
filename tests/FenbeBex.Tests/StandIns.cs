/*
 * Launches the gateway and Tally executables as child processes and keeps their handles so tests
 * can stop and restart each one. Start finds each build under stubs/ by walking up from the test
 * output folder and reusing its configuration folder name. It wraps every argument in double
 * quotes and polls the port with a TCP connect every 100 ms until the port accepts. StopGateway
 * and StopTally let a test cut a service mid-run, and Dispose stops both.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace FenbeBex.Tests;

/// <summary>
/// Starts the gateway stand-in (at the connector's Dev URL, port 80) and the Tally stand-in
/// (localhost:9000, one open company, release 6.0, education copy) from stubs/, as the tests'
/// own processes.
/// </summary>
public sealed class StandIns : IDisposable
{
    public const string PairingCode = "PAIR-TEST";
    public const string Company = "Demo Traders";

    public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "standins-" + Guid.NewGuid().ToString("N"))).FullName;
    private Process? _gateway, _tally;

    public StandIns()
    {
        StartGateway();
        StartTally();
    }

    public void StartGateway() => _gateway = Start("Gateway", "Gateway", 80, PairingCode, Folder);
    public void StopGateway() => Stop(_gateway);
    public void StartTally() => _tally = Start("Tally", "tally", 9000, "--release", "6.0", "--education", Company);
    public void StopTally() => Stop(_tally);

    private static Process Start(string project, string exe, int port, params string[] args)
    {
        // The stand-ins are built beside the tests, in the same configuration (bin/<config>/net48).
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        // Five levels up from tests/FenbeBex.Tests/bin/<config>/<framework>/ reaches the
        // repository root that holds stubs/.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
        var path = Path.Combine(root, "stubs", project, "bin", configuration, "net10.0", exe);
        var process = Process.Start(new ProcessStartInfo(path, string.Join(" ", args.Select(a => $"\"{a}\""))) { UseShellExecute = false })!;
        var until = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            // A refused connection is retried until 20 seconds pass or the process exits; after
            // that the filter fails and the SocketException reaches the test.
            try
            {
                using var probe = new TcpClient("localhost", port);
                return process;
            }
            catch (SocketException) when (DateTime.UtcNow < until && !process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    private static void Stop(Process? process)
    {
        // Returns at once for a process never started or already ended, so Dispose after an
        // explicit stop does not throw.
        if (process == null || process.HasExited) return;
        process.Kill();
        // Waiting for exit keeps a following Start from probing a port the old process still
        // holds.
        process.WaitForExit();
    }

    public void Dispose()
    {
        StopGateway();
        StopTally();
    }
}
