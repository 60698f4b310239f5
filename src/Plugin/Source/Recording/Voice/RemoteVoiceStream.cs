using System;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using UnityEngine;

namespace Operator.Recording.Voice;

/// <summary>
/// One remote player's voice: the samples last taken from their playback
/// component, and the gains and filters it is mixed into the recording with.
/// </summary>
internal sealed class RemoteVoiceStream
{
    /// <summary>
    /// Compared on the audio thread against the component filtering there.
    /// </summary>
    internal volatile SamplePlaybackComponent? Playback;
    internal AudioSource? Source;
    internal PlayerControllerB? Player;

    /// <summary>Samples waiting in <see cref="Pending"/>.</summary>
    internal volatile int PendingFrames;

    internal volatile float GainFlat;
    internal volatile float GainLeft;
    internal volatile float GainRight;
    internal volatile float SendGain;
    internal volatile float ShelfGain;
    internal volatile float EchoMix;

    /// <summary>A change makes the mixer reset the filters.</summary>
    internal volatile int Generation;

    internal bool Occluded;
    internal float OccludeCheckAt;
    internal float Gate;
    internal LowPass BandOne;
    internal LowPass BandTwo;
    internal HighShelf Shelf;
    internal float[]? Echo;
    internal int EchoIndex;
    internal float BandAt;
    internal bool Quiet;

    /// <summary>
    /// Clears the filters' and the echo's memory once the voice falls
    /// silent; nothing to do while it already is.
    /// </summary>
    internal void ResetFilters()
    {
        if (Quiet) return;
        Quiet = true;
        BandOne.Reset();
        BandTwo.Reset();
        Shelf.Reset();
        BandAt = 0f;
        // NaN and 0 make the next shelved or filtered block set its coefficients again.
        ShelfAt = float.NaN;
        if (Echo != null) Array.Clear(Echo, 0, Echo.Length);
        EchoIndex = 0;
    }

    /// <summary>
    /// Sized like the microphone buffer: at least 4096, or four audio blocks. Capture drops any
    /// larger block.
    /// </summary>
    internal float[] Pending = new float[Mathf.Max(4096,
        AudioSettings.GetConfiguration().dspBufferSize * 4)];
    internal volatile float Compensation = 1f;
    internal volatile float Cutoff = Constants.Audio.ShadowOccludeBypassCutoff;
    internal float CutoffGlide = Constants.Audio.ShadowOccludeBypassCutoff;
    internal float Openness = 1f;
    internal float[] Filtered = new float[Mathf.Max(4096,
        AudioSettings.GetConfiguration().dspBufferSize * 4)];
    internal float ShelfAt = float.NaN;
    internal int BandGeneration = -1;
}

/// <summary>
/// The remote voices being recorded: each playback component's decoded
/// samples are taken as it plays them and mixed into the recording later.
/// </summary>
internal static class RemoteVoices
{
    /// <summary>
    /// One marker per thread, so components filtering on different audio threads never see each
    /// other's marker.
    /// </summary>
    [ThreadStatic]
    private static SamplePlaybackComponent? _speaking;

    private static RemoteVoiceStream[] _streams = Array.Empty<RemoteVoiceStream>();
    private static float _outputRate = 48000f;

    internal static void Publish(RemoteVoiceStream[] streams)
    {
        var rate = AudioSettings.outputSampleRate;
        _outputRate = rate > 0 ? rate : 48000f;
        // The whole array is swapped; readers copy the reference once and keep using that copy.
        _streams = streams;
    }

    internal static void Clear() => _streams = Array.Empty<RemoteVoiceStream>();

    internal static void Enter(SamplePlaybackComponent playback) => _speaking = playback;

    internal static void Leave() => _speaking = null;

    /// <summary>Copies the samples of the component filtering on this
    /// thread into its stream.</summary>
    internal static void Capture(float[] temp, int frames)
    {
        var speaking = _speaking;
        if (speaking == null || frames <= 0) return;

        foreach (var stream in _streams)
        {
            if (stream.Playback != speaking) continue;
            // A block too large for the buffer is dropped, and whatever is already pending is left
            // as it is.
            if (frames > stream.Pending.Length) return;
            Array.Copy(temp, stream.Pending, frames);
            // This replaces the pending block rather than appending to it. If Mix has not run
            // since the last capture, that earlier block is lost.
            stream.PendingFrames = frames;
            return;
        }
    }

    private static void ApplyEcho(RemoteVoiceStream stream, float[] buffer, int count, float mix)
    {
        var echo = stream.Echo;
        if (echo == null) return;
        int n = echo.Length;
        // At mix 0 this gives dry 1 and wet 0, which is the untouched voice.
        var dry = Mathf.Lerp(1f, Constants.Audio.ShadowVoiceEchoDry, mix);
        var wet = mix * Constants.Audio.ShadowVoiceEchoWet;
        const float feedback = 0.3f;
        var i = stream.EchoIndex;
        for (var f = 0; f < count; f++)
        {
            var delayed = echo[i];
            var x = buffer[f];
            // Each repeat is 0.3 of the one before, one echo-buffer length apart.
            echo[i] = x + delayed * feedback;
            buffer[f] = x * dry + delayed * wet;
            if (++i >= n) i = 0;
        }

        stream.EchoIndex = i;
    }

    /// <summary>Drops every sample that is waiting to be mixed.</summary>
    internal static void Discard()
    {
        var streams = _streams;
        for (var i = 0; i < streams.Length; i++) streams[i].PendingFrames = 0;
    }

    /// <summary>
    /// Adds every voice's waiting samples to the recording's mix, after its
    /// band limit, echo and shelf, and sends it to the reverb bus.
    /// </summary>
    internal static void Mix(float[] destination, int frames, int channels, float scale, ReverbBus? bus)
    {
        var streams = _streams;
        if (streams.Length == 0 || channels < 1) return;
        var rate = _outputRate;

        for (var k = 0; k < streams.Length; k++)
        {
            var stream = streams[k];
            var gen = stream.Generation;
            // Quiet is cleared first so that ResetFilters does not return early.
            if (stream.BandGeneration != gen)
            {
                stream.BandGeneration = gen;
                stream.Quiet = false;
                stream.ResetFilters();
            }

            var count = stream.PendingFrames;
            if (count <= 0)
            {
                // The filter memory is cleared once per silence, so old state does not colour the
                // next words.
                stream.ResetFilters();
                continue;
            }

            // Samples are consumed before the scale check, so a zero scale drops them rather than
            // mixing them later.
            stream.PendingFrames = 0;
            stream.Quiet = false;
            if (scale <= 0f) continue;

            var c = stream.Compensation;
            float gflat = stream.GainFlat * scale * c;
            float gl = stream.GainLeft * scale * c;
            float gr = stream.GainRight * scale * c;

            // At most one block's worth is mixed; the rest of the pending samples are dropped.
            var n = count < frames ? count : frames;
            var source = stream.Pending;
            var filtered = stream.Filtered;
            if (filtered.Length < n) continue;

            var cutoff = stream.Cutoff;
            // At or above the bypass cutoff the band limit is skipped and the samples are copied
            // unchanged.
            var filtering = cutoff < Constants.Audio.ShadowOccludeBypassCutoff;
            if (filtering && stream.BandAt != cutoff)
            {
                stream.BandOne.Set(cutoff, rate, 0.5411961f);
                stream.BandTwo.Set(cutoff, rate, 1.3065629f);
                stream.BandAt = cutoff;
            }

            if (filtering)
            {
                for (var i = 0; i < n; i++)
                    filtered[i] = stream.BandTwo.Left(stream.BandOne.Left(source[i]));
            }
            else
            {
                Array.Copy(source, filtered, n);
            }

            // The reverb gets the voice after its band limit and before its
            // echo and shelf.
            bus?.Send(filtered, n, stream.SendGain * scale * c);
            var mix = stream.EchoMix;
            if (mix > 0.001f) ApplyEcho(stream, filtered, n, mix);

            // With no direct gain the voice is still sent to the reverb, and the echo memory still
            // advances.
            if (gflat <= 0f && gl <= 0f && gr <= 0f) continue;

            var reduce = stream.ShelfGain;
            // Cuts smaller than 0.05 skip the shelf.
            var darken = reduce < -0.05f;
            if (darken && stream.ShelfAt != reduce)
            {
                stream.Shelf.Set(Constants.Audio.ShadowVoiceDirectivityCorner, rate, reduce);
                stream.ShelfAt = reduce;
            }

            // Only the first two channels receive the voice; any further channels are left
            // untouched.
            if (channels >= 2)
            {
                for (int i = 0, o = 0; i < n; i++, o += channels)
                {
                    var x = darken ? stream.Shelf.Process(filtered[i]) : filtered[i];
                    // For example, gflat 0.5 and gl 0.2 put the voice in the left channel at 0.7.
                    destination[o] += x * (gflat + gl);
                    destination[o + 1] += x * (gflat + gr);
                }
            }
            else
            {
                for (var i = 0; i < n; i++)
                {
                    var x = darken ? stream.Shelf.Process(filtered[i]) : filtered[i];
                    // Mono takes the flat gain plus the average of the left and right gains.
                    destination[i] += x * (gflat + (gl + gr) * 0.5f);
                }
            }
        }
    }
}

/// <summary>
/// Marks which playback component is filtering on this thread and takes its
/// decoded voice before it is played.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(SamplePlaybackComponent))]
internal static class SamplePlaybackPatch
{
    /// <summary>Set around the handler; the finalizer clears it however the
    /// handler ends.</summary>
    [HarmonyLib.HarmonyPatch("OnAudioFilterRead")]
    [HarmonyLib.HarmonyPrefix]
    static void MarkSpeaker(SamplePlaybackComponent __instance) => RemoteVoices.Enter(__instance);

    /// <summary>
    /// A finalizer runs even when the handler throws, so the marker never outlives the call on this
    /// thread.
    /// </summary>
    [HarmonyLib.HarmonyPatch("OnAudioFilterRead")]
    [HarmonyLib.HarmonyFinalizer]
    static void ClearSpeaker() => RemoteVoices.Leave();

    [HarmonyLib.HarmonyPatch("Filter")]
    [HarmonyLib.HarmonyPostfix]
    static void TakeVoice(float[] output, int channels, float[] temp)
    {
        if (output == null || temp == null || channels < 1) return;
        RemoteVoices.Capture(temp, output.Length / channels);
    }
}
