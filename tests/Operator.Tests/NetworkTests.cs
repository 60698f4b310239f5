using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Example;
using Operator.Cassette;
using Xunit;

namespace Operator.Tests;

// A second player: this test process hosts the lobby on a free port of 127.0.0.1, and the example joins it as a client
// in a process of its own, with its own game folder and world.
public class NetworkTests
{
    [Fact]
    public void ClientTakesTheHostsStorePriceAndAClientWithoutTheStampIsRefused()
    {
        // The lobby comes first, since its port must be known before any player joins.
        int port = Lobby();
        int price = VideoCameraConfig.StoreCost.Value;
        // This client's own config asks 100 more than the host; the buy below must still cost the
        // host's price.
        using var client = new Player(port, $"[1. General]\nStoreCost = {price + 100}\n");
        // This client joins with the "--nostamp" switch, so the host must refuse it.
        using var stampless = new Player(port, "", "--nostamp");
        Assert.NotNull(stampless.Said("could not join"));
        Assert.Contains("older build", stampless.Said("could not join"));
        Assert.True(Host.Saw("Refused client"));
        // "players" is sent again until the list appears; "you are 1" means the client holds id 1.
        Assert.NotNull(client.Said("players: 0, 1 (you are 1)", "players"));
        Assert.Equal(new ulong[] { 0, 1 }, World.Network.ConnectedClientsIds);
        client.Send("buy camcorder");
        Assert.NotNull(client.Said($"Total cost of items: ${price}."));
    }

    [Fact]
    public void HostsTakeReachesTheClientAndPlaysThereFromTheTerminalAndTheDeckAndALateJoinerCatchesUp()
    {
        int port = Lobby();
        // The host's cassette is not an object on the client, so nothing there would keep its copy of the take.
        const string keep = "[7. Sharing]\nKeepReceivedClips = true\n";
        using var client = new Player(port, keep);
        // Send does not wait for the client, so wait for its "ready" first.
        client.Said("ready");
        client.Send("interact TVPowerButton");
        World.Type("buy camcorder");
        World.Type("confirm");
        World.Grab("camcorder");
        World.Key("lmb");
        World.Wait(3f);
        World.Key("x");
        Assert.NotNull(client.Said("Received clip from client 0"));
        World.Wait(0.5f);
        var tape = (CassetteItem)World.Grab("cassette");
        // The client files a received clip under its sender's id: "client0_" plus the tape's file
        // name.
        string received = "client0_" + tape.FileName;
        Assert.True(File.Exists(Path.Combine(client.Root, "Recordings", "Received", received)));

        World.Type("play " + tape.CassetteId);
        Assert.NotNull(client.Said("VideoCamCoWatchOverlayPlayer plays " + received, "screens"));
        World.Type("slow"); // half speed: the take still runs once the late joiner has booted, which joins it where it is
        // The late joiner already has the take on disk, so only the playback position has to reach
        // it.
        using var late = new Player(port, keep, "", Path.Combine(client.Root, "Recordings", "Received", received));
        string? joined = late.Said("VideoCamCoWatchOverlayPlayer plays " + received, "screens");
        Assert.NotNull(joined);
        // Parsed with the invariant culture; half a second or more shows it joined mid-take rather
        // than from the start.
        Assert.True(double.Parse(Regex.Match(joined, @"at ([\d.]+) s").Groups[1].Value, CultureInfo.InvariantCulture) >= 0.5);

        World.Type("stop");
        // After stop, the same tape goes into the deck and starts there, and the client must show
        // it on the television player.
        World.Interact("insert");
        World.Interact("startstop");
        Assert.NotNull(client.Said("OperatorTelevisionPlayback plays " + received, "screens"));
    }

    // A fresh lobby that listens on a free port of 127.0.0.1 (the port goes back to none for the next test's lobby).
    private static int Lobby()
    {
        // Port 0 makes the system pick a free port; the probe stops so the lobby can bind that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        World.Port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Host.Fresh();
        int port = World.Port;
        World.Port = 0;
        return port;
    }

    // The example joined to the lobby as a client; its output lines are collected. Given a take, it has it already.
    private sealed class Player : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new();
        /// <summary>
        /// A fresh folder per player, so two players never share config or recordings.
        /// </summary>
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "operator-tests", Guid.NewGuid().ToString("N"));

        internal Player(int port, string config = "", string switches = "", string? take = null)
        {
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            // Written before the process starts, so the client reads it at boot; the test's extra
            // sections follow the recording settings.
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "com.ralnotra.operator.cfg"),
                $"[5. Recording]\nFfmpegExePath = {Host.Ffmpeg}\nOutputDirectoryOverride = {Path.Combine(Root, "Recordings")}\n{config}");
            if (take != null)
            {
                Directory.CreateDirectory(Path.Combine(Root, "Recordings", "Received"));
                File.Copy(take, Path.Combine(Root, "Recordings", "Received", Path.GetFileName(take)));
            }
            // Under dotnet, reuse that exact host; otherwise "dotnet" from the path.
            var start = new ProcessStartInfo(Path.GetFileName(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The test assembly itself runs as the example; empty arguments are dropped, so no
            // switches adds nothing.
            foreach (string arg in new[] { typeof(World).Assembly.Location, Root, "--join", $"127.0.0.1:{port}", switches })
                if (arg.Length > 0) start.ArgumentList.Add(arg);
            _process = Process.Start(start)!;
            // Output lines arrive on another thread, hence the lock; e.Data is null at the end of
            // the stream.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        internal void Send(string command) => _process.StandardInput.WriteLine(command);

        // Runs the host's frames in real time until the client printed a line containing text (sending command every
        // quarter second once it is ready), and returns that line; null after 30 seconds.
        internal string? Said(string text, string? command = null)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            var next = DateTime.MinValue;
            while (DateTime.UtcNow < until)
            {
                lock (_lines)
                {
                    string? line = _lines.Find(l => l.Contains(text));
                    if (line != null) return line;
                    // Commands go out only after the client printed "ready", and at most every
                    // quarter second.
                    if (command != null && DateTime.UtcNow >= next && _lines.Contains("ready"))
                    {
                        Send(command);
                        next = DateTime.UtcNow.AddSeconds(0.25);
                    }
                }
                // The host's frames must keep running while waiting, or the client could never
                // receive anything from it.
                World.Wait(0.05f);
            }
            return null;
        }

        public void Dispose()
        {
            // Kill the whole process tree and wait for it, so the folder is no longer in use when
            // deleted.
            _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
            // A leftover temp folder does not fail the test.
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        }
    }
}
