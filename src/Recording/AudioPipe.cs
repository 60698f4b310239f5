namespace Operator.Recording;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Single-writer pump from a queue of float buffers to a stream. Silence padded while the queue is
/// empty becomes debt, which is later paid back by skipping the head of incoming buffers. This
/// keeps the written audio close to the playback clock.
/// </summary>
internal sealed class AudioPipe
{
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly Func<double>? _activeTime;

    private readonly ConcurrentQueue<float[]> _queue = new();
    private readonly BufferPool<float> _pool = new(16);
    private readonly PipeSignal _wake = new();
    private volatile bool _completed;
    private volatile bool _faulted;

    private byte[]? _silence;
    private byte[] _scratch = new byte[8192];
    private long _floatsWritten;
    private long _floatsPadded;
    private long _floatsPaid;
    private long _floatsFilled;
    private double _end;

    private long _debt;
    private int _padCount;

    /// <summary>Minimum lead of written audio over the playback clock kept when paying debt back.</summary>
    private readonly long _minSlack;

    /// <summary>Maximum lead of written audio over the playback clock kept when paying debt back.</summary>
    private readonly long _maxSlack;
    private readonly long _jitterLimit;

    private long _arrival;
    private long _gapBucket;

    /// <summary>Largest inter-enqueue gap within the current one-second bucket.</summary>
    private long _gap;

    private long _gapLast;
    private readonly long _idleWake;
    private long _wokeAt;

    public AudioPipe(int sampleRate, int channels, Func<double>? activeTime = null)
    {
        _sampleRate = sampleRate;
        _channels = channels;
        _activeTime = activeTime;
        // 40 ms and 150 ms of floats. Truncating before multiplying by channels keeps both a
        // multiple of the channel count; at 48 kHz stereo they are about 3840 and 14400.
        _minSlack = (long)(0.04f * sampleRate) * channels;
        _maxSlack = (long)(0.15f * sampleRate) * channels;
        // Stopwatch ticks. Gaps of 250 ms or more count as pauses, not jitter.
        _jitterLimit = (long)(0.25f * Stopwatch.Frequency);
        _idleWake = (long)(0.01f * Stopwatch.Frequency);
    }

    /// <summary>
    /// Returns how many floats to drop from the front of a buffer of the given length. The result
    /// is never more than length, never more than the debt, and always a whole number of frames.
    /// </summary>
    private int GetPayback(int length)
    {
        // Pay silence debt back only while written audio leads the playback clock by more
        // than the slack allowed for the current arrival jitter.
        if (_debt <= 0L || _activeTime is null)
        {
            return 0;
        }

        // The previous bucket's gap is included so that a bucket that has just started does not
        // read as zero jitter.
        long gap = Math.Max(Volatile.Read(ref _gap), Volatile.Read(ref _gapLast));
        // Twice the largest recent gap, as floats. A 20 ms gap at 48 kHz stereo gives about 2 *
        // 960 * 2 = 3840.
        long stall = 2L * (long)(gap / (double)Stopwatch.Frequency * _sampleRate) * _channels;
        long played = (long)(_activeTime() * _sampleRate * _channels);
        // Lead of written audio over the playback clock, less a slack clamped between _minSlack
        // and _maxSlack, so payback never eats the margin jittery arrivals need.
        long available =
            _floatsWritten - played - Math.Min(Math.Max(_minSlack, stall), _maxSlack);
        if (available <= 0L)
        {
            return 0;
        }

        long payable = Math.Min(Math.Min(available, _debt), length);
        // Rounded down to whole frames so the skipped part cannot split a frame and swap channels.
        payable -= payable % _channels;
        if (payable <= 0L)
        {
            return 0;
        }

        _debt -= payable;
        _floatsPaid += payable;
        return (int)payable;
    }
    public void ClearDebt()
    {
        Interlocked.Exchange(ref _debt, 0L);
    }
    public void Nudge()
    {
        // Wake the writer at most once per idle interval so it can pad silence while the queue is empty.
        if (Stopwatch.GetTimestamp() - Volatile.Read(ref _wokeAt) >= _idleWake)
        {
            _wake.Set();
        }
    }

    /// <summary>ffmpeg input declaration for the streamed WAV.</summary>
    public string GetStreamArguments()
        => $"{Constants.Recording.InputProbeArgs} -f f32le -ar {_sampleRate} -ac {_channels}";
    /// <summary>
    /// Writes queued audio to the stream, pads gaps against the playback clock with silence,
    /// and once generation is complete fills the remainder up to its end time.
    /// </summary>
    /// <param name="outputStream">Stream receiving pipe audio.</param>
    /// <param name="cancellationToken">Token cancelled when supervision shuts the job down.</param>
    public async Task WriteAsync(Stream outputStream, CancellationToken cancellationToken)
    {
        using CancellationTokenRegistration registration = cancellationToken.Register(_wake.Set);

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Resetting before the queue is checked means an enqueue landing after the check
                // leaves the signal set for the await below.
                _wake.Reset();
                // Stamp the wake before looking for work, from a clock no scheduler pass bridges,
                // so a wake delayed by host load is seen to have occurred.
                Volatile.Write(ref _wokeAt, Stopwatch.GetTimestamp());
                // Queued audio is always written before any silence is considered.
                if (_queue.TryDequeue(out float[]? data))
                {
                    if (data is null || data.Length == 0)
                    {
                        continue;
                    }

                    // Skip the part of this buffer that pays back earlier silence.
                    int paid = GetPayback(data.Length);
                    // paid never exceeds data.Length, so length is never negative.
                    int length = data.Length - paid;
                    if (length > 0)
                    {
                        int size = length * sizeof(float);
                        // The scratch buffer only grows; later smaller writes reuse its prefix.
                        if (_scratch.Length < size)
                        {
                            _scratch = new byte[size];
                        }

                        Buffer.BlockCopy(data, paid * sizeof(float), _scratch, 0, size);
                        await outputStream
                            .WriteAsync(_scratch.AsMemory(0, size), cancellationToken)
                            .ConfigureAwait(false);
                        _floatsWritten += length;
                    }

                    // Safe to return here because the bytes were already copied into _scratch.
                    // Fully paid-back buffers are returned too.
                    _pool.Return(data);
                    continue;
                }

                if (_completed)
                {
                    // Complete can race with a final enqueue, so the queue is drained before the
                    // end fill.
                    if (!_queue.IsEmpty)
                    {
                        continue;
                    }

                    // Kept at least 1 so the log divisions below never divide by zero.
                    double rate = Math.Max(1L, (long)_sampleRate * _channels);

                    await FillAsync(outputStream, cancellationToken).ConfigureAwait(false);
                    await outputStream.FlushAsync(cancellationToken).ConfigureAwait(false);

                    Plugin.Log.LogDebug(
                        $"Audio pipe at {_sampleRate} Hz wrote {TimeWritten:F2}s, padded {_floatsPadded / rate:F2}s in {_padCount} gaps and paid back {_floatsPaid / rate:F2}s."
                    );
                    if (_floatsFilled > 0L)
                    {
                        Plugin.Log.LogDebug(
                            $"Filled the last {_floatsFilled / rate:F2}s of the {_sampleRate} Hz audio with silence."
                        );
                    }

                    break;
                }

                // Time-based fill: after writing silence, look for queued audio again before sleeping.
                if (await TryWriteSilenceAsync(outputStream, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                // Woken by an enqueue, Nudge, Complete or cancellation.
                await _wake;
            }
        }
        catch (IOException)
        {
            // ffmpeg closed its stdin. Mark the pipe faulted so no more audio is queued,
            // and return the queued buffers to the pool.
            _faulted = true;
            // Only IOException is handled here; cancellation from the awaited writes propagates to
            // the caller.
            while (_queue.TryDequeue(out float[]? buffer))
            {
                if (buffer is not null)
                {
                    _pool.Return(buffer);
                }
            }
        }
    }

    /// <summary>
    /// Pads at most one Silence chunk per call, and only when the clock is at least 10 ms ahead. At
    /// 48 kHz stereo that threshold is 48000 * 2 / 100 = 960 floats. Every padded float is added to
    /// the debt.
    /// </summary>
    private async Task<bool> TryWriteSilenceAsync(Stream outputStream, CancellationToken cancellationToken)
    {
        if (_activeTime is null)
        {
            return false;
        }

        double now = _activeTime();
        long expected = (long)(now * _sampleRate * _channels);
        long missing = expected - _floatsWritten;
        long threshold = Math.Max(1, _sampleRate * _channels / 100);
        if (missing < threshold)
        {
            return false;
        }

        // Silence is at least 40 ms. At 48 kHz stereo that is 48000 * 2 * 4 / 25 = 15360 bytes, or
        // 3840 floats per call.
        byte[] silence = Silence;
        int capacity = silence.Length / sizeof(float);
        int floats = (int)Math.Min(missing, capacity);
        floats -= floats % _channels;
        if (floats <= 0)
        {
            return false;
        }

        int size = floats * sizeof(float);
        await outputStream
            .WriteAsync(silence.AsMemory(0, size), cancellationToken)
            .ConfigureAwait(false);
        _floatsWritten += floats;
        _floatsPadded += floats;
        _debt += floats;
        _padCount++;
        return true;
    }

    /// <summary>Zeroed bytes covering at least 40 ms of audio.</summary>
    private byte[] Silence
        => _silence ??= new byte[Math.Max(4096, _sampleRate * _channels * sizeof(float) / 25)];

    /// <summary>
    /// Fills the stream up to _end, capped at MaxEndFill seconds. With _end of 10 s at 48 kHz
    /// stereo and 9.5 s written, the fill is 960000 - 912000 = 48000 floats. An _end of zero or
    /// less gives a negative fill, so nothing is written.
    /// </summary>
    private async Task FillAsync(Stream outputStream, CancellationToken cancellationToken)
    {
        long rate = (long)_sampleRate * _channels;
        long fill = Math.Min((long)(_end * rate) - _floatsWritten, (long)(MaxEndFill * rate));
        fill -= fill % _channels;
        byte[] silence = Silence;
        int chunk = silence.Length / sizeof(float);
        // Chunk trimmed to whole frames so every write keeps channels aligned.
        chunk -= chunk % _channels;
        while (fill > 0L && chunk > 0)
        {
            int floats = (int)Math.Min(fill, chunk);
            await outputStream
                .WriteAsync(silence.AsMemory(0, floats * sizeof(float)), cancellationToken)
                .ConfigureAwait(false);
            _floatsWritten += floats;
            _floatsFilled += floats;
            fill -= floats;
        }
    }

    /// <summary>Longest silence, in seconds, appended after generation completes.</summary>
    private static readonly float MaxEndFill = 5.0f;

    /// <summary>
    /// Copies the samples, so the caller may reuse source immediately. offset and count are in
    /// floats. After a fault, audio is dropped.
    /// </summary>
    public void EnqueueCopy(float[] source, int offset, int count)
    {
        if (count <= 0 || _faulted)
        {
            return;
        }

        UpdateGap();
        float[] buffer = _pool.Rent(count);
        Buffer.BlockCopy(source, offset * sizeof(float), buffer, 0, count * sizeof(float));
        _queue.Enqueue(buffer);
        _wake.Set();
    }

    // Preserve the latest gap once the one-second bucket it was measured in has ended.
    private void UpdateGap()
    {
        // Buckets are whole seconds of the Stopwatch timestamp. If a bucket passes with no
        // enqueue, the saved gap becomes 0 instead of carrying over a stale value.
        long now = Stopwatch.GetTimestamp();
        long bucket = now / Stopwatch.Frequency;
        if (bucket != _gapBucket)
        {
            Volatile.Write(ref _gapLast, bucket == _gapBucket + 1L ? _gap : 0L);
            Volatile.Write(ref _gap, 0L);
            _gapBucket = bucket;
        }

        // The first call has no previous arrival, so its interval counts as 0.
        long interval = _arrival > 0L ? now - _arrival : 0L;
        _arrival = now;

        if (interval < _jitterLimit && interval > _gap)
        {
            Volatile.Write(ref _gap, interval);
        }
    }

    /// <summary>Total floats written so far, expressed as seconds of audio.</summary>
    public double TimeWritten
    {
        get
        {
            // A zero rate reports 0 instead of dividing by zero.
            long rate = (long)_sampleRate * _channels;
            return rate > 0 ? (double)_floatsWritten / rate : 0;
        }
    }

    /// <summary>Signals that generation is complete.</summary>
    /// <param name="activeTime">
    /// Pipe time at which generation ended. Non-positive requests immediate completion.
    /// </param>
    public void Complete(double activeTime = 0)
    {
        // _end is written before the volatile _completed, so a writer that reads _completed as
        // true also sees this end time.
        _end = activeTime;
        _completed = true;
        _wake.Set();
    }
}
