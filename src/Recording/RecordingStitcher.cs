/*
 * StitchAsync first probes each segment with ffmpeg and sums their picture durations into the
 * length the film should have. It then chooses between copying and re-encoding the video, runs a
 * single ffmpeg job into a ".part" file and probes that file. Only a result that is long enough is
 * moved onto the output path. Copying requires allSameOwner, plus the same codec, size and frame
 * rate (within 0.01 fps) for every segment, and it feeds the video through a temporary concat
 * list. Re-encoding scales each input inside the filter graph instead. The list and the part file
 * are deleted however the run ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Operator.Recording;

/// <summary>
/// Joins the segments of one camera's journey into a single film. Segments from one recorder share
/// their video format, so their video is copied as it is; segments from several players are
/// re-encoded to the first one's size and rate. The sound is always re-encoded, with a short fade
/// on each side of every seam so the cut does not click.
/// </summary>
internal static class RecordingStitcher
{
    /// <summary>
    /// NoSpace comes from ffmpeg reporting a full disk or an IO error seen as one; Damaged from a
    /// segment or merged file that fails its probe or runs short; Failed from anything else.
    /// </summary>
    public enum StitchResult
    {
        Ok,
        NoSpace,
        Damaged,
        Failed,
    }

    private sealed class Segment
    {
        // How long its pictures last, the frames it holds over their rate.
        public double Duration;
        public string VideoCodec = "";
        public int Width;
        public int Height;
        public double Fps;
        public bool HasAudio;
    }

    /// <summary>
    /// All sound is resampled to this rate, in stereo, before the segments are joined.
    /// </summary>
    private const int AudioRate = 48000;

    /// <summary>
    /// Reads hours, minutes and seconds: "Duration: 00:01:30.50" gives 90.5 s.
    /// </summary>
    private static readonly Regex DurationLine = new Regex(@"Duration: (\d+):(\d+):(\d+(?:\.\d+)?)", RegexOptions.Compiled);
    /// <summary>
    /// Takes the codec name and the first WIDTHxHEIGHT after it on a video stream line.
    /// </summary>
    private static readonly Regex VideoLine = new Regex(@"Video: (\w+).*?, (\d+)x(\d+)", RegexOptions.Compiled);
    private static readonly Regex FpsPart = new Regex(@", (\d+(?:\.\d+)?) fps", RegexOptions.Compiled);
    /// <summary>
    /// Matches ffmpeg's progress lines; the last one read holds the frame total.
    /// </summary>
    private static readonly Regex FrameCount = new Regex(@"^frame=\s*(\d+)", RegexOptions.Compiled);

    public static Task<StitchResult> ConcatAsync(List<string> inputs, string outPath, bool allSameOwner)
    {
        // The whole stitch, probes included, runs on a pool thread rather than the caller's.
        return Task.Run(() => StitchAsync(inputs, outPath, allSameOwner));
    }

    static async Task<StitchResult> StitchAsync(List<string> inputs, string outPath, bool allSameOwner)
    {
        string exe = FfmpegLocator.ExePath;
        // No inputs, or no usable ffmpeg, fails before anything runs.
        if (!FfmpegLocator.IsReady || inputs.Count == 0) return StitchResult.Failed;

        var segments = new List<Segment>(inputs.Count);
        double expected = 0;
        foreach (string input in inputs)
        {
            Segment? segment = await ProbeAsync(exe, input).ConfigureAwait(false);
            if (segment == null)
            {
                Plugin.Log.LogWarning($"Segment '{Path.GetFileName(input)}' is missing footage.");
                // One unreadable or cut-off segment stops the whole merge.
                return StitchResult.Damaged;
            }
            segments.Add(segment);
            expected += segment.Duration;
        }

        Segment first = segments[0];
        bool copyVideo = allSameOwner;
        foreach (Segment segment in segments)
        {
            copyVideo &= segment.VideoCodec == first.VideoCodec && segment.Width == first.Width
                && segment.Height == first.Height && Math.Abs(segment.Fps - first.Fps) < 0.01;
        }

        string partPath = outPath + ".part";
        // A fresh name for each run keeps two merges from sharing a list.
        string? listPath = copyVideo ? Path.Combine(Path.GetTempPath(), $"operator_stitch_{Guid.NewGuid():N}.txt") : null;
        bool noSpace = false;
        try
        {
            if (listPath != null) File.WriteAllText(listPath, BuildList(inputs, segments));
            string args = BuildArgs(inputs, segments, listPath, partPath);
            int exit = await FfmpegProcess.RunAsync(exe, args, line =>
            {
                // Set from stderr and checked before the exit code, so a full disk reports
                // NoSpace, not Failed.
                if (line.IndexOf("No space left on device", StringComparison.OrdinalIgnoreCase) >= 0) noSpace = true;
            }, CancellationToken.None).ConfigureAwait(false);
            if (noSpace) return StitchResult.NoSpace;
            if (exit != 0)
            {
                Plugin.Log.LogWarning($"FFmpeg exited with code {exit} while merging '{Path.GetFileName(outPath)}'.");
                return StitchResult.Failed;
            }

            Segment? merged = await ProbeAsync(exe, partPath).ConfigureAwait(false);
            // Judged against the summed segment durations: a film more than MergeShortfall shorter
            // than their total counts as Damaged.
            if (merged == null || merged.Duration < expected - Constants.Recording.MergeShortfall)
            {
                Plugin.Log.LogWarning($"The merged film runs {merged?.Duration ?? 0:F1} s of the {expected:F1} s its segments hold.");
                return StitchResult.Damaged;
            }

            // File.Move does not overwrite, so the old film is removed first.
            if (File.Exists(outPath)) File.Delete(outPath);
            File.Move(partPath, outPath);
            return StitchResult.Ok;
        }
        catch (IOException ex) when (DiskSpace.ReportIfOutOfSpace(ex, "merging a film"))
        {
            return StitchResult.NoSpace;
        }
        finally
        {
            TryDelete(listPath);
            TryDelete(partPath);
        }
    }

    // The concat demuxer's list, each path quoted so that nothing in it is read as an escape. Each file lasts as
    // long as its pictures, so the next one follows its last frame without a gap.
    static string BuildList(List<string> inputs, List<Segment> segments)
    {
        var list = new StringBuilder("ffconcat version 1.0\n");
        for (int i = 0; i < inputs.Count; i++)
        {
            // Each single quote becomes '\'' (close, escaped quote, reopen): it's.mp4 is written
            // as 'it'\''s.mp4'.
            list.Append("file '").Append(Path.GetFullPath(inputs[i]).Replace("'", @"'\''")).Append("'\n")
                .Append("duration ").Append(segments[i].Duration.ToString("0.000000", CultureInfo.InvariantCulture)).Append('\n');
        }
        return list.ToString();
    }

    static string BuildArgs(List<string> inputs, List<Segment> segments, string? listPath, string partPath)
    {
        var inv = CultureInfo.InvariantCulture;
        Segment first = segments[0];
        string fade = Constants.Recording.SeamFade;
        // The fade is kept as a string for the filter text and parsed invariantly, so the fade-out
        // start can be worked out.
        double fadeSeconds = double.Parse(fade, inv);
        var args = new StringBuilder("-hide_banner -nostdin -y");
        // With a list, input 0 is the copied video and the segments follow it.
        int offset = 0;
        if (listPath != null)
        {
            // -safe 0 lets the list hold absolute paths, which BuildList writes.
            args.Append(" -f concat -safe 0 -i \"").Append(listPath).Append('"');
            offset = 1;
        }
        foreach (string input in inputs)
        {
            args.Append(" -i \"").Append(input).Append('"');
        }

        var graph = new StringBuilder();
        var joined = new StringBuilder();
        for (int i = 0; i < segments.Count; i++)
        {
            Segment segment = segments[i];
            int index = i + offset;
            string duration = segment.Duration.ToString("0.000", inv);
            if (listPath == null)
            {
                // Fits each input inside the first segment's size with its aspect kept, pads it
                // centred to exactly that size, and sets the first one's rate and pixel format, so
                // the concat filter gets matching streams.
                graph.AppendFormat(inv,
                    "[{0}:v]scale={1}:{2}:force_original_aspect_ratio=decrease:force_divisible_by=2,pad={1}:{2}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps={3},format=yuv420p[v{4}];",
                    index, first.Width, first.Height, first.Fps, i);
                joined.Append("[v").Append(i).Append(']');
            }
            // Each segment's sound lasts exactly as long as the segment, so the seams stay in sync.
            string source = segment.HasAudio
                ? $"[{index}:a]aresample={AudioRate},aformat=sample_fmts=fltp:channel_layouts=stereo,"
                : $"anullsrc=r={AudioRate}:cl=stereo,aformat=sample_fmts=fltp,";
            // apad adds silence to short sound and atrim cuts long sound at the picture duration;
            // a 10 s segment with fade f starts its fade-out at 10 − f, clamped to 0 for segments
            // shorter than the fade.
            graph.Append(source)
                .Append("apad,atrim=end=").Append(duration)
                .Append(",afade=t=in:d=").Append(fade)
                .Append(",afade=t=out:st=").Append(Math.Max(0, segment.Duration - fadeSeconds).ToString("0.000", inv)).Append(":d=").Append(fade)
                .Append("[a").Append(i).Append("];");
            joined.Append("[a").Append(i).Append(']');
        }

        string video;
        if (listPath == null)
        {
            // joined lists [v0][a0][v1][a1]… in order, the pairing that concat with v=1:a=1
            // expects.
            graph.Append(joined).AppendFormat(inv, "concat=n={0}:v=1:a=1[v][a]", segments.Count);
            video = "-map \"[v]\" -c:v libx264 " + VideoEncoder.ExtraArgs("libx264", VideoCameraConfig.RecordingCrf.Value,
                first.Width, first.Height, (int)Math.Round(first.Fps));
        }
        else
        {
            graph.Append(joined).AppendFormat(inv, "concat=n={0}:v=0:a=1[a]", segments.Count);
            // Video comes unchanged from input 0, the concat list, and only the sound is filtered.
            video = "-map 0:v -c:v copy";
        }

        args.Append(" -filter_complex \"").Append(graph).Append("\" ").Append(video)
            .Append(" -map \"[a]\" -c:a aac -b:a ").Append(VideoCameraConfig.GetAudioBitrate()).Append('k')
            .Append(" -movflags +faststart ").Append(Constants.Recording.OutputFormatArg)
            .Append(" \"").Append(partPath).Append('"');
        return args.ToString();
    }

    // Reads a file's video through without decoding it: what ffmpeg says of the input, and how many frames
    // it found. Null when the file is unreadable, or its pictures end more than MergeShortfall before the
    // length it claims, as in a take whose writing was cut off.
    static async Task<Segment?> ProbeAsync(string exe, string path)
    {
        if (!File.Exists(path)) return null;
        var segment = new Segment();
        double claimed = 0;
        long frames = 0;
        bool timed = false, video = false;
        using var timeout = new CancellationTokenSource(Constants.Recording.StitchProbeTimeout);
        // Stream copy into the null muxer reads every video packet without decoding, so the frame
        // count comes cheaply from the progress lines.
        int exit = await FfmpegProcess.RunAsync(exe, $"-hide_banner -nostdin -i \"{path}\" -map 0:v:0 -c copy -f null -", line =>
        {
            var inv = CultureInfo.InvariantCulture;
            Match m = DurationLine.Match(line);
            // Only the first Duration and the first video line count, so later inputs or streams
            // cannot overwrite them.
            if (m.Success && !timed)
            {
                timed = true;
                claimed = int.Parse(m.Groups[1].Value, inv) * 3600 + int.Parse(m.Groups[2].Value, inv) * 60
                    + double.Parse(m.Groups[3].Value, inv);
            }
            m = FrameCount.Match(line);
            if (m.Success) frames = long.Parse(m.Groups[1].Value, inv);
            m = VideoLine.Match(line);
            if (m.Success && !video)
            {
                video = true;
                segment.VideoCodec = m.Groups[1].Value;
                segment.Width = int.Parse(m.Groups[2].Value, inv);
                segment.Height = int.Parse(m.Groups[3].Value, inv);
                Match fps = FpsPart.Match(line);
                // A video line without an fps value is taken as 30 fps.
                segment.Fps = fps.Success ? double.Parse(fps.Groups[1].Value, inv) : 30;
            }
            // An Audio line anywhere in the output marks the file as having sound.
            if (line.Contains("Audio:")) segment.HasAudio = true;
        }, timeout.Token).ConfigureAwait(false);
        if (exit != 0 || !timed || !video || frames == 0) return null;
        // Duration from the pictures actually found: 900 frames at 30 fps gives 30 s.
        segment.Duration = frames / segment.Fps;
        return segment.Duration < claimed - Constants.Recording.MergeShortfall ? null : segment;
    }

    static void TryDelete(string? path)
    {
        try
        {
            // A file that cannot be deleted is left behind, and the result stands.
            if (path != null && File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}
