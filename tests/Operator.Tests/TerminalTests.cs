/*
 * Exercises cassette playback on the terminal. WriteTake renders a short real MP4 with ffmpeg,
 * SavedTape adds a library entry for it, and Type sends a command, then advances frames so
 * playback can react. The tests find the overlay image and its VideoPlayer by name, and check
 * play, end of tape, speed, pause, volume, stop, refusals, and leaving the terminal with shared or
 * private playback.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using Operator.Cassette;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace Operator.Tests;

public class TerminalTests
{
    /// <summary>
    /// Counts takes across the whole test run so each file name differs: the third take ends in
    /// "-03", and past 99 the field grows to three digits.
    /// </summary>
    private static int _takes;

    // A short real MP4 written by ffmpeg into a recordings folder, as a finished take lies there.
    internal static string WriteTake(string folder, double seconds)
    {
        Directory.CreateDirectory(folder);
        string name = $"VideoCamera_2026-01-01_10-00-{++_takes:00}_c0.mp4";
        // Renders a 160x90, 30 fps test pattern and a 48 kHz sine for the given seconds, as H.264
        // with yuv420p and AAC. -y overwrites any file of the same name.
        var ffmpeg = Process.Start(new ProcessStartInfo(Host.Ffmpeg,
            $"-hide_banner -loglevel error -y -f lavfi -i testsrc=size=160x90:rate=30 -f lavfi -i sine=sample_rate=48000 -t {seconds} -c:v libx264 -pix_fmt yuv420p -c:a aac \"{Path.Combine(folder, name)}\"")
            { UseShellExecute = false })!;
        // Waiting for exit ensures the file is complete before a test uses it.
        ffmpeg.WaitForExit();
        return name;
    }

    // A take in the recordings folder with its cassette in the library, as 'save ID' leaves them.
    internal static string SavedTape(string id, double seconds)
    {
        string name = WriteTake(Host.Recordings, seconds);
        // The entry ties the id to the file name, and its duration matches the rendered length.
        CassetteLibrary.TrySave(new CassetteLibrary.Entry { Id = id, FileName = name, Timestamp = "2026-01-01 10:00", Duration = (float)seconds, ScrapValue = 7 });
        return name;
    }

    internal static string Type(string line, int frames)
    {
        // The screen text is taken before the frames pass, so it holds the command's reply.
        string screen = World.Type(line);
        World.Frames(frames);
        return screen;
    }

    /// <summary>
    /// Including inactive objects lets a hidden overlay still be found, so its disabled state can
    /// be asserted.
    /// </summary>
    private static RawImage Overlay() => Object.FindObjectsOfType<RawImage>(true).FirstOrDefault(i => i.name == "VideoCamCoWatchOverlay");

    private static VideoPlayer OverlayPlayer() => Object.FindObjectsOfType<VideoPlayer>(true).First(p => p.name == "VideoCamCoWatchOverlayPlayer");

    [Fact]
    public void PlayShowsTheTapeOnTheTerminalOverlayAndStopsAtItsEnd()
    {
        Host.Fresh();
        SavedTape("v12", 1);
        Assert.Contains("PLAYING [V12]", Type("play v12", 5));
        Assert.NotNull(World.Terminal.GetComponent<TerminalPlaybackHandler>());
        Assert.False(TerminalCoWatch.IsPreparingForLobby);
        Assert.True(TerminalCassettePlayback.IsPlaying);
        Assert.True(Overlay().isActiveAndEnabled);
        // 90 frames must outlast the one-second tape for the end checks to hold.
        World.Frames(90);
        Assert.False(TerminalCassettePlayback.IsPlaying);
        Assert.False(Overlay().isActiveAndEnabled);
    }

    [Fact]
    public void TerminalCommandsListTheTapesKnowTypedIdsAndDriveSpeedPauseVolumeAndStop()
    {
        Host.Fresh();
        SavedTape("d56", 3);
        Assert.Contains(">PAUSE / RESUME", Type("ohelp", 0));
        Assert.Contains(" D56 ", Type("cassettes", 0));
        Assert.Contains("CASSETTE ID RECOGNISED", Type("D56", 0));
        // The id is typed with a dash and in a different case, yet it must still play tape d56.
        Type("play D-56", 5);
        Assert.Contains("PLAYBACK SPEED - 2x", Type("fast", 1));
        Assert.Equal(2f, OverlayPlayer().playbackSpeed);
        Type("pause", 1);
        // Pause must hold the player's time fixed over 10 frames, and resume must move it on.
        double at = OverlayPlayer().time;
        World.Frames(10);
        Assert.Equal(at, OverlayPlayer().time);
        Type("resume", 2);
        Assert.True(OverlayPlayer().time > at);
        Assert.Contains("PLAYBACK VOLUME - 40%", Type("volume 40", 1));
        // Volume 40 is expected as 0.4 on the terminal's playback source, compared to three
        // decimals.
        Assert.Equal(0.4f, World.Terminal.transform.Find("VideoCamTerminalPlaybackAudio").GetComponent<AudioSource>().volume, 3);
        Assert.Contains("PLAYBACK STOPPED", Type("stop", 1));
        Assert.False(TerminalCassettePlayback.IsPlaying);
        Assert.False(Overlay().isActiveAndEnabled);
    }

    [Fact]
    public void TerminalRefusesUnknownTapesMissingFilesAndBadVolumes()
    {
        Host.Fresh();
        Assert.Contains("NO CASSETTE WITH ID 'X98' FOUND", Type("play x98", 2));
        // The file is deleted after saving, so the library entry exists while its video does not.
        File.Delete(Path.Combine(Host.Recordings, SavedTape("x97", 1)));
        Assert.Contains("NOT ON DISK", Type("play x97", 2));
        Assert.False(TerminalCassettePlayback.IsPlaying);
        Assert.Contains("INVALID VOLUME VALUE '150'", Type("volume 150", 0));
        // The bare command reports 100%, so the rejected 150 left the volume unchanged.
        Assert.Contains("TERMINAL PLAYBACK VOLUME: 100%", Type("volume", 0));
    }

    [Fact]
    public void LeavingTheTerminalKeepsASharedPlaybackButStopsAPrivateOne()
    {
        Host.Fresh();
        SavedTape("x96", 3);
        Type("play x96", 5);
        World.Slot(0);
        Assert.True(TerminalCassettePlayback.IsPlaying);
        // With co-watch off, the same leave by switching slot must stop playback, and the finally
        // block sets co-watch back on.
        VideoCameraConfig.TerminalCoWatch.Value = false;
        try
        {
            Type("play x96", 2);
            World.Slot(0);
            Assert.False(TerminalCassettePlayback.IsPlaying);
        }
        finally { VideoCameraConfig.TerminalCoWatch.Value = true; }
    }
}
