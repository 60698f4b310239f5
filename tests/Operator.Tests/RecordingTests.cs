/*
 * Exercises the camcorder's recorder end to end: toggling a take, pausing it by pocketing, rolling
 * on after the holder dies, the switched-off case, stitching clips, and rejecting an ffmpeg path
 * that is not ffmpeg. Finished files are checked by running ffprobe on them, and the camera
 * helpers are imported statically from CamcorderTests.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Example;
using Operator.Recording;
using Xunit;
using static Operator.Tests.CamcorderTests;

namespace Operator.Tests;

public class RecordingTests
{
    static string Run(string exe, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is read to its end before waiting, so a full pipe cannot hold up the
        // process's exit.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// The default=nw=1 option prints bare key=value lines, which the assertions below match as
    /// newline-joined text.
    /// </summary>
    static string Probe(string file, string entries) => Run("ffprobe", $"-v error -show_entries {entries} -of default=nw=1 \"{file}\"");

    // Blocking on purpose: the world's frame context is installed on the test thread, and an await there would wait
    // for a frame that nobody runs.
    static void Wait(Task task) => task.Wait();

    /// <summary>
    /// The call to .Result blocks for the same reason Wait does.
    /// </summary>
    static RecordingStitcher.StitchResult Stitch(string outPath, bool sameOwner, params string[] inputs) =>
        RecordingStitcher.ConcatAsync(new List<string>(inputs), outPath, sameOwner).Result;

    /// <summary>
    /// Takes the text after "duration=" in ffprobe's single key=value line.
    /// </summary>
    static double Duration(string file) => double.Parse(Probe(file, "format=duration").Split('=')[1], CultureInfo.InvariantCulture);

    [Fact]
    public void RecordKeyFilmsAnMp4WithTheRecordingSizeRateAndSound()
    {
        Host.Fresh();
        var cam = InHand();
        World.Key("lmb");
        var recorder = Field<Recorder>(cam, "_recorder");
        Assert.True(Var(cam, "_recordingState") && recorder.IsActive && recorder.IsCaptureEnabled);
        World.Wait(1f);
        // A second press pauses capture but keeps the recorder active, so the take is not finished
        // yet.
        World.Key("lmb");
        Assert.False(Var(cam, "_recordingState") || recorder.IsCaptureEnabled);
        Assert.True(recorder.IsActive);

        // X ejects the take, and encoding then finishes in the background, so the test polls up to
        // 10 seconds for the tape.
        World.Key("x");
        Assert.True(Until(() => Tape(recorder.OutputFileName) is { IsEncoding: false }, 10f));
        string file = Tape(recorder.OutputFileName)!.FindLocalPath();
        Assert.StartsWith(Host.Recordings, file);
        var (width, height) = VideoCameraConfig.GetRecordingSize();
        string streams = Probe(file, "stream=codec_type,width,height,r_frame_rate");
        // ffprobe writes r_frame_rate as a fraction, so the whole-number rate appears over 1.
        Assert.Contains($"width={width}\nheight={height}\nr_frame_rate={VideoCameraConfig.GetRecordingFps()}/1", streams);
        Assert.Contains("codec_type=audio", streams);
    }

    [Fact]
    public void PocketingPausesTheTakeAndTakingItOutResumesIt()
    {
        Host.Fresh();
        var cam = InHand();
        World.Key("lmb");
        var recorder = Field<Recorder>(cam, "_recorder");
        // Moving to slot 1 pockets the camera, which pauses capture while the recorder stays
        // active.
        World.Slot(1);
        Assert.False(Var(cam, "_recordingState") || recorder.IsCaptureEnabled);
        Assert.True(recorder.IsActive);
        World.Slot(0);
        Assert.True(Var(cam, "_recordingState") && recorder.IsCaptureEnabled);
        // The resumed take goes on in the same recorder rather than a new one.
        Assert.Same(recorder, Field<Recorder>(cam, "_recorder"));
    }

    [Fact]
    public void HoldersDeathRollsOnIntoADeadManTake()
    {
        Host.Fresh();
        World.Land("Experimentation");
        var cam = InHand();
        World.Key("lmb");
        World.Wait(1.1f);
        var take = Field<Recorder>(cam, "_recorder");
        // Death drops the camera and swaps in a new, capturing recorder for the dead-man take, and
        // the first recorder stops.
        World.Die();
        var deadMan = Field<Recorder>(cam, "_recorder");
        Assert.Null(cam.playerHeldBy);
        Assert.True(Field<bool>(cam, "_deadManActive"));
        Assert.NotSame(take, deadMan);
        Assert.False(take.IsActive);
        Assert.True(deadMan.IsActive && deadMan.IsCaptureEnabled);
    }

    [Fact]
    public void SwitchedOffRecordingSaysRecorderOffline()
    {
        Host.Fresh();
        var cam = InHand();
        // Config is shared by the whole process, so the finally switches recording back on even if
        // the key press throws.
        VideoCameraConfig.RecordingEnabled.Value = false;
        try
        {
            World.Key("lmb");
        }
        finally
        {
            VideoCameraConfig.RecordingEnabled.Value = true;
        }
        Assert.True(Host.Saw("Recorder offline"));
        Assert.False(Var(cam, "_recordingState"));
        Assert.Null(Field<Recorder?>(cam, "_recorder"));
    }

    [Fact]
    public void SegmentsStitchIntoOneFilmOfTheirLength()
    {
        Host.Fresh();
        string dir = Directory.CreateDirectory(Path.Combine(Host.Root, "stitch")).FullName;
        string Clip(string name, int seconds, string size)
        {
            string path = Path.Combine(dir, name + ".mp4");
            Run(Host.Ffmpeg, $"-v error -y -f lavfi -i testsrc=size={size}:rate=24:duration={seconds} -f lavfi -i sine=duration={seconds} " +
                $"-c:v libx264 -pix_fmt yuv420p -c:a aac \"{path}\"");
            return path;
        }
        // Makes two 426x240 clips and one 320x240 clip, each a one-second 24 fps test pattern with
        // a sine tone.
        string a = Clip("a", 1, "426x240"), b = Clip("b", 1, "426x240"), other = Clip("other", 1, "320x240");
        string same = Path.Combine(dir, "same.mp4"), mixed = Path.Combine(dir, "mixed.mp4");

        // With the same owner, two one-second clips join into about two seconds.
        Assert.Equal(RecordingStitcher.StitchResult.Ok, Stitch(same, true, a, b));
        Assert.InRange(Duration(same), 1.9, 2.1);
        // With differing owners and sizes, the output still runs two seconds and keeps the first
        // clip's 426x240.
        Assert.Equal(RecordingStitcher.StitchResult.Ok, Stitch(mixed, false, a, other));
        Assert.InRange(Duration(mixed), 1.9, 2.1);
        Assert.Contains("width=426\nheight=240", Probe(mixed, "stream=width,height"));
        // A missing input makes the stitch report Damaged instead of Ok.
        Assert.Equal(RecordingStitcher.StitchResult.Damaged, Stitch(Path.Combine(dir, "x.mp4"), true, a, Path.Combine(dir, "missing.mp4")));
    }

    [Fact]
    public void FfmpegLocatorGivesUpOnAPathThatIsNotFfmpeg()
    {
        Host.Fresh();
        // ffprobe runs and answers -version, but as ffprobe.
        string fake = Path.Combine(Path.GetDirectoryName(Host.Ffmpeg)!, "ffprobe");
        string configured = VideoCameraConfig.FfmpegExePath.Value;
        VideoCameraConfig.FfmpegExePath.Value = fake;
        try
        {
            // LocateAsync is private and static, so it is invoked by reflection with no target and
            // no arguments, then waited on.
            Wait((Task)typeof(FfmpegLocator).GetMethod("LocateAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!);
            Assert.True(FfmpegLocator.GaveUp);
            Assert.True(Host.Saw($"FfmpegExePath '{fake}' is not an ffmpeg that runs"));
        }
        finally
        {
            VideoCameraConfig.FfmpegExePath.Value = configured;
            // Also clears the locator's private give-up flag, so later tests do not find ffmpeg
            // given up.
            typeof(FfmpegLocator).GetField("_gaveUp", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        }
    }
}
