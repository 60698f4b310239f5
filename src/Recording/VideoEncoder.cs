/*
 * Picks the H.264 encoder for recordings by running short ffmpeg test encodes on a background
 * task. It falls back to libx264 when ffmpeg, every candidate or the probe itself fails. Shared
 * state sits behind Gate, and each probe carries the generation it started under, so Publish
 * ignores it once Restart or Drop has moved on. Callers read PreferredVideoCodec and ExtraArgs,
 * report failed takes through Strike, and may run RewarmAsync. Both failure paths can Drop a
 * codec, which excludes it and starts a new probe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
namespace Operator.Recording;
internal static class VideoEncoder
{
	private enum Cause
	{
		Missing,
		OldDriver,
		Busy,
		Other
	}

	/// <summary>
	/// Also the fallback. Strike ignores it, so it can never be dropped.
	/// </summary>
	private const string Software = "libx264";

	private static readonly string[] AutoOrder = new string[3] { "h264_nvenc", "h264_qsv", "h264_amf" };

	private static readonly object Gate = new object();

	/// <summary>
	/// Failed takes per codec, counted by Strike and cleared by Restart.
	/// </summary>
	private static readonly Dictionary<string, int> Strikes = new Dictionary<string, int>();

	/// <summary>
	/// Codecs that probes skip until Restart clears the set.
	/// </summary>
	private static readonly HashSet<string> Dropped = new HashSet<string>();

	/// <summary>
	/// Keys already logged. The set is never cleared, so Restart does not repeat these messages.
	/// </summary>
	private static readonly HashSet<string> Reported = new HashSet<string>();

	private static Task _probe;

	/// <summary>
	/// Bumped by Restart and by dropping the current codec. A probe started under an older value
	/// cannot publish.
	/// </summary>
	private static int _generation;

	/// <summary>
	/// The getters read this without the lock.
	/// </summary>
	private static volatile bool _ready;

	private static string _videoCodec = "libx264";

	/// <summary>
	/// Selects which argument set Args uses for the chosen codec; only h264_amf has more than one.
	/// </summary>
	private static int _variant;

	private static bool _hasShortestBuffer;

	public static string PreferredVideoCodec
	{
		get
		{
			// The first read starts the probe. Until it publishes, callers get libx264, so an
			// early take records in software.
			StartProbe();
			if (_ready)
			{
				return _videoCodec;
			}
			Plugin.Log.LogDebug("The encoder probe is still running, this take records on the CPU.");
			return "libx264";
		}
	}

	public static bool HasShortestBuffer
	{
		get
		{
			StartProbe();
			return _ready && _hasShortestBuffer;
		}
	}

	public static Task PrewarmAsync()
	{
		StartProbe();
		lock (Gate)
		{
			return _probe ?? Task.CompletedTask;
		}
	}

	// The encoder setting changed, so probe again with the new pick and stop remembering what that hardware had ever done.
	public static void Restart()
	{
		lock (Gate)
		{
			_generation++;
			_ready = false;
			_videoCodec = "libx264";
			_variant = 0;
			_probe = null;
			Strikes.Clear();
			Dropped.Clear();
		}
		StartProbe();
	}

	// An encoder is dropped only after two failed takes that point at the encoder.
	public static void Strike(string codec, IReadOnlyList<string> errors)
	{
		if (codec == "libx264")
		{
			return;
		}
		var (cause, detail) = Classify(errors);
		// A failure of unknown cause with no line from the encoder is not blamed on the encoder
		// and is not counted.
		if (cause == Cause.Other && !HasEncoderLine(errors, codec))
		{
			return;
		}
		bool drop;
		lock (Gate)
		{
			// TryGetValue leaves count at 0 for a new codec. The first failure stores 1 and warns;
			// the second stores 2 and drops.
			Strikes.TryGetValue(codec, out var count);
			Strikes[codec] = ++count;
			drop = count >= 2;
		}
		if (!drop)
		{
			Plugin.Log.LogWarning("Recording with " + codec + " failed, trying it again on the next take. " + detail);
		}
		else
		{
			Plugin.Log.LogWarning("Recording with " + codec + " failed twice, switching to the next encoder. " + detail);
			Drop(codec);
		}
	}

	public static string ExtraArgs(string codec, int quality, int width, int height, int fps)
	{
		// The probe's variant applies only to the codec it chose; any other codec gets variant 0.
		int variant = ((codec == _videoCodec) ? _variant : 0);
		return Args(codec, variant, quality, width, height, fps);
	}

	public static Task RewarmAsync()
	{
		return Task.Run(async delegate
		{
			try
			{
				await PrewarmAsync().ConfigureAwait(continueOnCapturedContext: false);
				string exePath = FfmpegLocator.ExePath;
				if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
				{
					return;
				}
				string videoCodec = _videoCodec;
				// There is nothing to warm when the probe chose software or has not finished.
				if (!_ready || videoCodec == "libx264")
				{
					return;
				}
				Stopwatch timer = Stopwatch.StartNew();
				List<string> errors = new List<string>();
				int exitCode = await WarmPipeEncodeAsync(exePath, videoCodec, errors).ConfigureAwait(continueOnCapturedContext: false);
				// A failure gets one retry after EncoderRetryDelay before it counts.
				if (exitCode != 0)
				{
					await Task.Delay(Constants.Recording.EncoderRetryDelay).ConfigureAwait(continueOnCapturedContext: false);
					errors.Clear();
					exitCode = await WarmPipeEncodeAsync(exePath, videoCodec, errors).ConfigureAwait(continueOnCapturedContext: false);
				}
				if (exitCode != 0)
				{
					var (cause, detail) = Classify(errors);
					// Unlike Strike, a warm-up that fails twice and points at the encoder drops it
					// at once, without a strike count.
					if (cause == Cause.Other && !HasEncoderLine(errors, videoCodec))
					{
						Plugin.Log.LogDebug($"The {videoCodec} warm-up encode exited with {exitCode}, not an encoder failure. {detail}");
					}
					else
					{
						Plugin.Log.LogWarning("The " + videoCodec + " warm-up encode failed twice, switching to the next encoder. " + detail);
						Drop(videoCodec);
					}
				}
				else
				{
					Plugin.Log.LogDebug($"Warmed the recording pipeline with a {videoCodec} encode in {timer.ElapsedMilliseconds} ms.");
				}
			}
			catch (Exception ex)
			{
				// Errors here are logged only at debug level, so the returned task does not fault.
				Plugin.Log.LogDebug("Could not warm the recording pipeline: " + ex.Message);
			}
		});
	}

	private static async Task<int> WarmPipeEncodeAsync(string exePath, string codec, List<string> errors)
	{
		var (width, height) = VideoCameraConfig.GetRecordingSize();
		int recordingFps = VideoCameraConfig.GetRecordingFps();
		VideoPipe pipe = new VideoPipe(width, height, recordingFps);
		// Four bytes per pixel: WarmupFrameCount blank frames are queued, then the pipe is
		// completed so ffmpeg sees the end of input.
		int frameSize = width * height * 4;
		for (int i = 0; i < Constants.Recording.WarmupFrameCount; i++)
		{
			pipe.Enqueue(new byte[frameSize], 1);
		}
		pipe.Complete(0.0);
		// Mirrors a recording's arguments (codec, scale, vertical flip, quality settings and
		// constant frame rate) so the warm-up exercises the same path.
		string filterArgs = $"-c:v {codec} -movflags +faststart -vf scale={width}:{height},vflip " + ExtraArgs(codec, VideoCameraConfig.RecordingCrf.Value, width, height, recordingFps) + " -fps_mode cfr";
		List<FfmpegPipeInput> inputs = new List<FfmpegPipeInput> { new FfmpegPipeInput(pipe.GetStreamArguments(), pipe.WriteAsync) };
		// Each run gets a unique temp file, deleted in finally whether the encode succeeded,
		// failed or timed out; a failed delete is ignored.
		string outputPath = Path.Combine(Path.GetTempPath(), $"operator_warmup_{Guid.NewGuid():N}.mp4");
		try
		{
			using CancellationTokenSource timeout = new CancellationTokenSource(8000);
			// The encode is cancelled after 8000 ms.
			return await FfmpegProcess.RunWithPipesAsync(exePath, inputs, filterArgs, outputPath, delegate(string line)
			{
				Keep(errors, line);
			}, null, timeout.Token).ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			try
			{
				if (File.Exists(outputPath))
				{
					File.Delete(outputPath);
				}
			}
			catch
			{
			}
		}
	}

	private static void StartProbe()
	{
		lock (Gate)
		{
			// Only one probe task exists at a time. A finished one stays set until Restart or Drop
			// clears it, so later calls do nothing.
			if (_probe != null)
			{
				return;
			}
			int generation = _generation;
			_probe = Task.Run(() => ProbeAsync(generation));
		}
	}

	private static void Drop(string codec)
	{
		lock (Gate)
		{
			Dropped.Add(codec);
			// Dropping the codec in use resets to software and bumps the generation, so a running
			// probe cannot publish it; a fresh probe then starts and skips Dropped. Dropping any
			// other codec only adds it to the set, and StartProbe finds a probe already set.
			if (!(codec != _videoCodec))
			{
				_generation++;
				_ready = false;
				_videoCodec = "libx264";
				_variant = 0;
				_probe = null;
			}
		}
		StartProbe();
	}

	private static async Task ProbeAsync(int generation)
	{
		try
		{
			// ffmpeg must be located first. Without an executable, the probe publishes libx264
			// with no shortest-buffer support.
			await FfmpegLocator.InitAsync().ConfigureAwait(continueOnCapturedContext: false);
			string exePath = FfmpegLocator.ExePath;
			if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
			{
				Publish(generation, "libx264", 0, shortest: false);
				return;
			}
			if (FfmpegLocator.Version != null && FirstReport("version"))
			{
				Plugin.Log.LogInfo("Using FFmpeg " + FfmpegLocator.Version + ".");
			}
			bool hasShortestBuffer = TestShortestBuffer(exePath);
			if (!hasShortestBuffer && FirstReport("shortest"))
			{
				Plugin.Log.LogInfo("This ffmpeg has no shortest buffer option, recordings will take longer to finish.");
			}
			EncoderChoice choice = VideoCameraConfig.Encoder.Value;
			// Auto under Wine goes straight to software, but an explicit encoder choice is still
			// probed.
			if (choice == EncoderChoice.Auto && Wine.IsRunning)
			{
				if (FirstReport("wine"))
				{
					Plugin.Log.LogInfo("Running under Wine " + Wine.Version + ", recording on the CPU. Set Encoder to try a graphics card anyway.");
				}
				Publish(generation, "libx264", 0, hasShortestBuffer);
				return;
			}
			foreach (string probe in Candidates(choice))
			{
				lock (Gate)
				{
					if (Dropped.Contains(probe))
					{
						continue;
					}
				}
				IReadOnlyList<string> errors = Array.Empty<string>();
				// h264_amf is tried with up to three argument sets and the others with one. A
				// Missing cause ends the tries for that codec, since other arguments cannot help.
				int variants = ((probe == "h264_amf") ? 3 : 1);
				for (int i = 0; i < variants; i++)
				{
					var (ok, attemptErrors) = TestEncode(exePath, probe, i);
					if (ok)
					{
						// The first codec and variant that encodes wins, in Candidates order.
						Publish(generation, probe, i, hasShortestBuffer);
						return;
					}
					errors = attemptErrors;
					if (Classify(attemptErrors).Item1 == Cause.Missing)
					{
						break;
					}
				}
				// Report receives the errors of the last attempt made for this codec.
				Report(probe, choice, errors);
			}
			// Reached when no candidate worked, or when Cpu was chosen and Candidates is empty.
			Publish(generation, "libx264", 0, hasShortestBuffer);
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("Encoder probe failed, recording on the CPU. " + ex.Message);
			// A failed probe still publishes, so getters stop waiting; shortest-buffer support is
			// taken as absent.
			Publish(generation, "libx264", 0, shortest: false);
		}
	}

	private static IEnumerable<string> Candidates(EncoderChoice choice)
	{
		return choice switch
		{
			EncoderChoice.Nvidia => new string[1] { "h264_nvenc" }, 
			EncoderChoice.Intel => new string[1] { "h264_qsv" }, 
			EncoderChoice.Amd => new string[1] { "h264_amf" }, 
			EncoderChoice.Cpu => Array.Empty<string>(), 
			_ => AutoOrder, 
		};
	}

	private static void Publish(int generation, string codec, int variant, bool shortest)
	{
		lock (Gate)
		{
			// Results from an older generation are ignored, keeping whatever Restart or Drop set.
			if (generation != _generation)
			{
				return;
			}
			_videoCodec = codec;
			_variant = variant;
			_hasShortestBuffer = shortest;
			_ready = true;
		}
		Plugin.Log.LogInfo(((codec == "libx264") ? "Recording will use video encoder libx264 (software)." : ("Recording will use video encoder " + codec + ".")));
	}

	private static void Report(string codec, EncoderChoice choice, IReadOnlyList<string> errors)
	{
		// Any codec other than the two named is reported as AMD.
		string vendor = codec switch
		{
			"h264_nvenc" => "NVIDIA", 
			"h264_qsv" => "Intel", 
			_ => "AMD", 
		};
		var (cause, detail) = Classify(errors);
		// Logs once per codec and cause pair, such as h264_nvenc:Busy, so repeated probes stay
		// quiet.
		if (!FirstReport($"{codec}:{cause}"))
		{
			return;
		}
		switch (cause)
		{
		case Cause.Missing:
			// Under Auto, a missing encoder is expected and logs only at debug level; an explicit
			// pick warns.
			if (choice == EncoderChoice.Auto)
			{
				Plugin.Log.LogDebug("No " + vendor + " encoder here. " + detail);
			}
			else
			{
				Plugin.Log.LogWarning("Could not use the " + vendor + " encoder picked in Encoder, recording on the CPU. " + detail);
			}
			break;
		case Cause.OldDriver:
			Plugin.Log.LogInfo("Could not use the NVIDIA encoder, the driver is too old for this ffmpeg. " + detail);
			break;
		case Cause.Busy:
			Plugin.Log.LogWarning("The " + vendor + " encoder is busy, other apps are using all its sessions. " + detail);
			break;
		default:
			Plugin.Log.LogInfo("Could not use the " + vendor + " encoder. " + detail);
			break;
		}
	}

	private static (Cause Cause, string Detail) Classify(IReadOnlyList<string> errors)
	{
		// The three passes rank matches by cause, not by line order. Lines reading "Cannot load
		// nvcuda" and then "required nvenc API version" give OldDriver, because this first pass
		// scans every line.
		foreach (string error in errors)
		{
			if (error.Contains("required nvenc API version"))
			{
				return (Cause.OldDriver, error);
			}
			if (error.Contains("incompatible client key") || error.Contains("out of memory (10)"))
			{
				return (Cause.Busy, error);
			}
		}
		foreach (string error in errors)
		{
			if (error.Contains("Cannot load nvcuda") || error.Contains("Cannot load nvEncodeAPI") || error.Contains("Could not dynamically load CUDA") || error.Contains("No CUDA capable") || error.Contains("unsupported device (2)") || error.Contains("amfrt64.dll") || error.Contains("Error creating a MFX session"))
			{
				return (Cause.Missing, error);
			}
		}
		// The fallback is the first line mentioning error or failed in any case, then the first
		// line, then a fixed message.
		foreach (string error in errors)
		{
			if (error.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 || error.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return (Cause.Other, error);
			}
		}
		return (Cause.Other, (errors.Count > 0) ? errors[0] : "No error output.");
	}

	private static bool HasEncoderLine(IReadOnlyList<string> errors, string codec)
	{
		// Matches ffmpeg's per-component log prefix, such as "[h264_qsv @", or any mention of
		// opening the encoder.
		string tag = "[" + codec + " @";
		foreach (string error in errors)
		{
			if (error.IndexOf(tag, StringComparison.Ordinal) >= 0 || error.IndexOf("opening encoder", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}
		}
		return false;
	}

	private static bool FirstReport(string key)
	{
		lock (Gate)
		{
			// HashSet.Add returns false for a key already present.
			return Reported.Add(key);
		}
	}

	private static string Args(string codec, int variant, int quality, int width, int height, int fps)
	{
		int crf = Math.Clamp(quality, Constants.ConfigRanges.CrfMin, Constants.ConfigRanges.CrfMax);
		// The h264_amf bitrate grows with frame area to the power AmfAreaPower and with the square
		// root of fps over 24. It doubles for every 6 CRF below 23: CRF 17 doubles it, CRF 29
		// halves it, and 96 fps doubles it relative to 24 fps.
		long bitrate = (long)(Constants.Recording.AmfBaseRate * Math.Pow(width * height / Constants.Recording.AmfBaseArea, Constants.Recording.AmfAreaPower) * Math.Sqrt(fps / 24.0) * Math.Pow(2.0, (23 - crf) / 6.0));
		int qp = Math.Min(crf + Constants.Recording.AmfQpOffset, Constants.Recording.MaxQp);
		// For h264_amf, variant 0 is peak-limited VBR with maxrate 1.5× and buffer 2× the bitrate,
		// variant 1 is constant bitrate, and 2 or higher is constant QP. libx264 and any unknown
		// codec get the software arguments.
		return codec switch
		{
			"h264_nvenc" => $"-preset p4 -tune hq -rc vbr -cq {crf} -b:v 0 -pix_fmt yuv420p", 
			"h264_qsv" => $"-preset veryfast -global_quality {crf} -look_ahead 0 -pix_fmt yuv420p", 
			"h264_amf" => variant switch
			{
				0 => $"-usage transcoding -quality quality -rc vbr_peak -b:v {bitrate} -maxrate {bitrate * 3 / 2} -bufsize {bitrate * 2} -max_b_frames 0 -bf 0 -pix_fmt yuv420p", 
				1 => $"-usage transcoding -quality quality -rc cbr -b:v {bitrate} -maxrate {bitrate} -bufsize {bitrate * 2} -max_b_frames 0 -bf 0 -pix_fmt yuv420p", 
				_ => $"-quality speed -rc cqp -qp_i {qp} -qp_p {qp} -qp_b {qp} -pix_fmt yuv420p", 
			}, 
			_ => $"-preset veryfast -crf {crf} -threads 2 -pix_fmt yuv420p", 
		};
	}

	private static (int Width, int Height) GetProbeSize()
	{
		var (width, height) = VideoCameraConfig.GetRecordingSize();
		// Probe resolution is raised to at least the configured minimums, never lowered.
		return (Math.Max(Constants.Recording.EncoderProbeMinWidth, width), Math.Max(Constants.Recording.EncoderProbeMinHeight, height));
	}

	private static bool TestShortestBuffer(string exePath)
	{
		// A 0.05 s silent source goes to the null muxer; exit code 0 means this ffmpeg accepts
		// -shortest_buf_duration. Any exception counts as unsupported.
		string args = "-hide_banner -nostdin -loglevel error -f lavfi -i anullsrc=r=48000:cl=stereo -t 0.05 -shortest -shortest_buf_duration 0.5 -f null -";
		try
		{
			return RunExitCode(exePath, args, Constants.Recording.EncoderProbeTimeout, new List<string>()) == 0;
		}
		catch (Exception ex)
		{
			Plugin.Log.LogDebug("Probe for shortest buffer option failed: " + ex.Message);
			return false;
		}
	}

	private static (bool Ok, List<string> Errors) TestEncode(string exePath, string codec, int variant)
	{
		var (width, height) = GetProbeSize();
		int recordingFps = VideoCameraConfig.GetRecordingFps();
		string encoderArgs = Args(codec, variant, VideoCameraConfig.RecordingCrf.Value, width, height, recordingFps);
		// Encodes 0.5 s of RGBA test pattern with the same encoder arguments and flip as a
		// recording, and discards the output.
		string args = $"-hide_banner -nostdin -loglevel error -f lavfi -i testsrc=size={width}x{height}:rate={recordingFps},format=rgba -t 0.5 " + "-c:v " + codec + " -vf vflip " + encoderArgs + " -fps_mode cfr -f null -";
		List<string> errors = new List<string>();
		try
		{
			return (RunExitCode(exePath, args, Constants.Recording.EncoderProbeTimeout, errors) == 0, errors);
		}
		catch (Exception ex)
		{
			// A timeout or a failed start becomes an error line, so Classify and Report see it
			// like ffmpeg output.
			Keep(errors, ex.Message);
			return (Ok: false, Errors: errors);
		}
	}

	private static int RunExitCode(string exePath, string args, int timeoutMs, List<string> errors)
	{
		ProcessStartInfo startInfo = new ProcessStartInfo(exePath, args)
		{
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			CreateNoWindow = true
		};
		using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start ffmpeg probe.");
		// Standard output is drained with an empty handler so its pipe cannot fill and stall
		// ffmpeg; only standard error is kept.
		process.OutputDataReceived += delegate
		{
		};
		process.ErrorDataReceived += delegate(object _, DataReceivedEventArgs e)
		{
			Keep(errors, e.Data);
		};
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		// On timeout the process is killed, any kill failure is ignored, and a TimeoutException is
		// thrown for callers to treat as failure.
		if (!process.WaitForExit(timeoutMs))
		{
			try
			{
				process.Kill();
			}
			catch
			{
			}
			throw new TimeoutException($"ffmpeg probe exceeded {timeoutMs}ms.");
		}
		// The wait without a timeout lets the asynchronous stderr handler finish, so errors is
		// complete before the exit code is returned.
		process.WaitForExit();
		return process.ExitCode;
	}

	private static void Keep(List<string> errors, string line)
	{
		// Skips blank lines and the null that ends the stream.
		if (string.IsNullOrWhiteSpace(line))
		{
			return;
		}
		// Locked because stderr events arrive on another thread.
		lock (errors)
		{
			// Keeps at most EncoderErrorLines lines, each cut to 300 characters; later lines are
			// dropped.
			if (errors.Count < Constants.Recording.EncoderErrorLines)
			{
				errors.Add((line.Length > 300) ? line.Substring(0, 300) : line);
			}
		}
	}
}
