/*
 * Mono samples are queued from any thread through Add and drained on the audio thread, one sample
 * per output frame, copied into every channel. A separate counter tracks the queue length with
 * Interlocked, so a backlog can be trimmed without counting the queue.
 */
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace Operator.Recording.Voice;

/// <summary>
/// Plays queued mono samples into every channel of the audio source it sits
/// on. A backlog past 12,000 samples is trimmed back to 3,000.
/// </summary>
internal sealed class MicInjector : MonoBehaviour
{
    private readonly ConcurrentQueue<float> _queue = new();
    private int _queued;

    public void Add(float[] samples, int count)
    {
        for (var i = 0; i < count; i++) _queue.Enqueue(samples[i]);
        Interlocked.Add(ref _queued, count);
        if (Volatile.Read(ref _queued) <= Constants.Audio.MicQueueLimit) return;

        var keep = 3000;
        // Drops the oldest samples first, stopping at 3,000 or when the queue runs empty.
        while (Volatile.Read(ref _queued) > keep && _queue.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _queued);
        }
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (channels <= 0) return;
        var frames = data.Length / channels;
        var taken = 0;
        for (var f = 0; f < frames; f++)
        {
            float sample = 0f;
            // An empty queue gives a silent frame, not a repeat of the last sample.
            if (_queue.TryDequeue(out var v))
            {
                sample = v;
                taken++;
            }

            var o = f * channels;
            for (var c = 0; c < channels; c++) data[o + c] = sample;
        }

        if (taken > 0) Interlocked.Add(ref _queued, -taken);
    }
}
