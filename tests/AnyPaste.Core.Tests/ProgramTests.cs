/*
 * Runs the built console program as a child process on a free port, with its settings under a
 * fresh temporary config folder. It feeds the program pair, confirm, copy and quit commands
 * through standard input. The checks then run against an in-process Peer: the pairing code
 * printed, the paired port, the copied clip and the settings file the program wrote.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using AnyPaste.Core.Database;
using AnyPaste.Core.Sync;
using Xunit;

namespace AnyPaste.Core.Tests;

public sealed class ProgramTests
{
    [Fact]
    public async Task ProgramPairsByAddressAndCopiesALineToThePeer()
    {
        using var peer = new Peer();
        // A free loopback port is found by binding port 0 and then releasing it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // A per-user data folder that doesn't exist yet is made.
        var config = Path.Combine(Directory.CreateTempSubdirectory().FullName, "config");
        // The program's own DLL from the test output folder, with the port as its one argument.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "AnyPaste.dll"), port.ToString()])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["XDG_CONFIG_HOME"] = config },
        };
        using var program = Process.Start(start)!;
        // Output is read asynchronously from the start, so the child never blocks on a full output
        // pipe.
        var output = program.StandardOutput.ReadToEndAsync();

        // All commands are written at once. The program reads one line at a time and awaits pair,
        // confirm and copy before it reads the next line.
        program.StandardInput.WriteLine($"pair 127.0.0.1 {peer.Port}");
        program.StandardInput.WriteLine("confirm");
        program.StandardInput.WriteLine("copy a line from the program");
        program.StandardInput.WriteLine("quit");
        // The token cancels after 60 s, which makes the wait throw if the program has not exited
        // by then.
        await program.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);

        var request = peer.Event<ServerEvent.PairingRequested>()!;
        // Rebuilds the code text from the SAS the peer received, so the program must have printed
        // that same code.
        Assert.Contains($"code {new PendingPairing("", "", request.Sas, true).SasString}", await output);
        Assert.Equal(port, Assert.Single(peer.Peers.PairedDevices()).Port);
        var clip = Assert.Single(peer.Store.FetchList(new PasteFilter()));
        // The clip's sender is the id the program gave the peer during pairing.
        Assert.Equal(("a line from the program", request.PeerId), (clip.AppearItem!.Text, clip.AppInstanceId));
        // The program wrote its settings file under config/AnyPaste.
        Assert.True(File.Exists(Path.Combine(config, "AnyPaste", "settings.json")));
    }
}
