/*
 * Films a take, kills the holder mid-take and checks that the pieces end up as one merged video in
 * the cassette library. The result is probed with ffprobe to compare its real length. The library
 * ids taken before each test tell the new film apart from any film left by earlier tests.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Example;
using GameNetcodeStuff;
using Operator.Cassette;
using Xunit;

namespace Operator.Tests;

public class MergeTests
{
    private static double Seconds(string mp4)
    {
        // The csv=p=0 option makes ffprobe print the bare duration in seconds, which is parsed
        // with the invariant culture.
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{mp4}\"") { RedirectStandardOutput = true })!;
        string output = probe.StandardOutput.ReadToEnd();
        probe.WaitForExit();
        return double.Parse(output.Trim(), CultureInfo.InvariantCulture);
    }

    [Fact]
    public void HolderDyingWhileFilmingJoinsBothTakesIntoOneFilmThatTheLibraryPointsAt()
    {
        Host.Fresh();
        var before = CassetteLibrary.All.Keys.ToHashSet();
        World.Land("Experimentation");
        World.Player.GrabObject(World.Spawn(World.FindItem("Camcorder")));
        World.Frames(1);
        World.Key("lmb");
        World.Wait(1f);
        World.Die();
        World.Wait(1f);
        World.Leave();
        // The merge runs in the background, so the test waits up to 40 quarter-second steps, 10
        // seconds in all, for its log line.
        for (int i = 0; i < 40 && !Host.Saw("Merged recording saved to library"); i++) World.Wait(0.25f);

        // Single fails the test if there is no new merged film or more than one.
        var film = CassetteLibrary.All.Values.Single(e => !before.Contains(e.Id) && e.FileName.StartsWith("VideoCamera_merged_"));
        string path = CassetteLibrary.FindLocalPath(film);
        Assert.Equal(Path.Combine(Recording.Recorder.GetLobbyOutputDirectory(), film.FileName), path);
        // The real length must be within half a second of the duration the library recorded for
        // the entry.
        Assert.InRange(Seconds(path), film.Duration - 0.5f, film.Duration + 0.5f);
    }

    [Fact]
    public void ALivingPlayerWhoPicksUpTheDeadHoldersCameraFilmsOnAndEverySegmentJoinsOneFilm()
    {
        Host.Fresh();
        var before = CassetteLibrary.All.Keys.ToHashSet();
        // past the sweep of the lobby folder a few seconds after the start, which would take the chain's first segment
        World.Frames(240);
        World.Land("Experimentation");
        var camera = World.Spawn(World.FindItem("Camcorder"));
        World.Player.GrabObject(camera);
        World.Frames(1);
        World.Key("lmb");
        World.Wait(1f);
        World.Die();
        World.Wait(1f);
        // The crewmate, a second player on this machine, picks the camera up while it still records, then stops the take.
        PlayerControllerB crewmate = World.Crewmate;
        // Taking ownership of the crewmate and making it the local player lets this process act as
        // that player.
        crewmate.NetworkObject.ChangeOwnership(World.Network.LocalClientId);
        World.Round.localPlayerController = World.Game.localPlayerController = crewmate;
        crewmate.GrabObject(camera);
        World.Wait(1f);
        World.Key("x");
        for (int i = 0; i < 40 && !Host.Saw("Merged recording saved to library"); i++) World.Wait(0.25f);

        // The three segments are the take before the death, the one that rolled on after it and
        // the crewmate's. The three one-second waits give the 2.5 to 4 second range below.
        Assert.True(Host.Saw("Merged 3 segments"));
        var film = CassetteLibrary.All.Values.Single(e => !before.Contains(e.Id) && e.FileName.StartsWith("VideoCamera_merged_"));
        Assert.InRange(Seconds(CassetteLibrary.FindLocalPath(film)), 2.5, 4);
    }
}
