using System;
using UnityEngine;

namespace Operator.Recording.Voice;

/// <summary>
/// Processes the local microphone on the audio thread — high shelf, gain,
/// panning, room reverb and the underwater filter — hands the result on and
/// then silences the buffer so the microphone is not played back.
/// </summary>
internal sealed class MicCapture : MonoBehaviour
{
    /// <summary>
    /// Only ever raised by this class; it never falls here.
    /// </summary>
    internal static float RecordedPeak01;
    private const int MaxChannels = 8;
    private readonly HighShelf[] _shelves = new HighShelf[MaxChannels];
    private System.Action<float[], int>? _onProcessed;
    private readonly UnderwaterFilter _underwater = new();
    private float[] _mono = Array.Empty<float>();
    private volatile ReverbBus? _reverb;
    private int _rate = 48000;
    /// <summary>
    /// NaN never equals any gain, so the first block always sets the shelves.
    /// </summary>
    private float _shelfAt = float.NaN;
    private volatile float _dry = 1f;
    private volatile float _panLeft = 1f;
    private volatile float _panRight = 1f;
    private volatile float _room;
    private volatile float _shelf;
    private volatile bool _submerged;

    /// <summary>
    /// Sets up the reverb and the mono send buffer for the given sample rate.
    /// </summary>
    public void Configure(System.Action<float[], int>? onProcessed, int sampleRate)
    {
        _onProcessed = onProcessed;
        _rate = sampleRate > 0 ? sampleRate : 48000;
        // Room for several of the machine's audio blocks.
        var framesMax = Mathf.Max(4096, AudioSettings.GetConfiguration().dspBufferSize * 4);
        _mono = new float[framesMax];
        var bus = new ReverbBus(_rate, framesMax);
        bus.SetRoom(false);
        _reverb = bus;
    }

    public void SetGains(float dry, float room, float shelf, float panLeft, float panRight)
    {
        _dry = dry;
        _room = room;
        _shelf = shelf;
        _panLeft = panLeft;
        _panRight = panRight;
    }

    public void SetRoom(bool inside) => _reverb?.SetRoom(inside);

    public void SetSubmerged(bool submerged) => _submerged = submerged;

    internal void OnAudioFilterRead(float[] data, int channels)
    {
        var reverb = _reverb;
        if (reverb == null)
        {
            // Before Configure there is no reverb, and the buffer is silenced anyway so the raw
            // microphone is not heard.
            Array.Clear(data, 0, data.Length);
            return;
        }

        var ch = channels > 0 ? channels : 1;
        var frames = data.Length / ch;
        // A block longer than the mono buffer still gets its voice processing and is handed on,
        // but it gets no reverb send.
        var sendOk = frames > 0 && frames <= _mono.Length;
        // The mono send is taken before ApplyVoice, so the reverb hears the voice without the
        // shelf, gain or panning.
        if (sendOk) FillMono(data, ch, frames);
        ApplyVoice(data, ch, frames);
        if (sendOk) AddRoom(reverb, data, ch, frames);
        _underwater.Apply(data, frames, ch, _rate, _submerged);
        // The callback gets the processed buffer before it is cleared, with the channel count as
        // Unity passed it.
        _onProcessed?.Invoke(data, channels);
        UpdatePeak(data);
        // Whatever was in the buffer has to come out, or the microphone is
        // played over the game.
        Array.Clear(data, 0, data.Length);
    }

    private void FillMono(float[] data, int channels, int frames)
    {
        var scale = 1f / channels;
        for (int i = 0, s = 0; i < frames; i++, s += channels)
        {
            float sum = 0f;
            for (var c = 0; c < channels; c++) sum += data[s + c];
            _mono[i] = sum * scale;
        }
    }

    /// <summary>Shelf, gain and panning over the buffer; the mono send for
    /// the reverb was taken before this.</summary>
    private void ApplyVoice(float[] data, int channels, int frames)
    {
        var shelf = _shelf;
        if (shelf != _shelfAt)
        {
            // All eight shelves are set, not just the current channel count, so a later change in
            // channel count finds them already at the current gain.
            for (var c = 0; c < MaxChannels; c++) _shelves[c].Set(Constants.Audio.ShadowVoiceDirectivityCorner, _rate, shelf);
            _shelfAt = shelf;
        }

        var dry = _dry;
        for (int i = 0, s = 0; i < frames; i++, s += channels)
        {
            for (var c = 0; c < channels; c++)
            {
                // Channels past the eighth skip the shelf but still get the gain.
                var x = c < MaxChannels ? _shelves[c].Process(data[s + c]) : data[s + c];
                data[s + c] = x * dry;
            }
        }

        // Panning applies only to stereo; any other layout keeps equal levels.
        if (channels != 2) return;
        var left = _panLeft;
        var right = _panRight;
        for (int i = 0, s = 0; i < frames; i++, s += 2)
        {
            data[s] *= left;
            data[s + 1] *= right;
        }
    }

    private void AddRoom(ReverbBus reverb, float[] data, int channels, int frames)
    {
        reverb.Begin(frames);
        reverb.Send(_mono, frames, _room);
        reverb.Process(data, frames, channels);
    }

    /// <summary>Raises the recorded peak from every 16th sample of the
    /// buffer.</summary>
    private static void UpdatePeak(float[] data)
    {
        var peak = RecordedPeak01;
        // Only every 16th sample is checked, so a 1024-sample buffer reads 64 samples and a short
        // peak between them is missed.
        for (var i = 0; i < data.Length; i += 16)
        {
            var value = data[i];
            if (value < 0f) value = -value;
            if (value > peak) peak = value;
        }

        RecordedPeak01 = peak;
    }
}
