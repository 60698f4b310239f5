using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Operator.Recording;

/// <summary>
/// Hands raw RGBA frames to ffmpeg through a pipe.
///
/// <para>The recorder queues frames, and a separate task writes them out. A
/// frame that stands for several, because some had to be skipped, is written
/// that many times, so the video keeps its length.</para>
/// </summary>
internal sealed class VideoPipe
{
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly ConcurrentQueue<(byte[] Frame, int Repeats)> _queue = new();
    private readonly PipeSignal _wake = new();
    /// <summary>
    /// Counts repeats, not queue entries.
    /// </summary>
    private int _queuedSlots;
    private long _framesWritten;
    private long _target;
    private byte[]? _last;
    private volatile bool _completed;

    public VideoPipe(int width, int height, int fps)
    {
        _width = width;
        _height = height;
        _fps = fps;
    }

    /// <summary>
    /// Frames handed in but not yet written out, counting each repeat.
    /// </summary>
    public int Count => Volatile.Read(ref _queuedSlots);

    /// <summary>
    /// How long the frames that left the pipe last, however many each slot
    /// stood for.
    /// </summary>
    public double TimeWritten => _fps <= 0 ? 0.0 : Interlocked.Read(ref _framesWritten) / (double)_fps;

    /// <summary>
    /// Buffers come from a pool shared with the writer, which puts each frame
    /// back once the one after it has been written out.
    /// </summary>
    public byte[] RentFrameBuffer(int length)
    {
        var frame = SharedPool.Rent(length, out var grew);
        RecordingStats.OnBufferRented(grew);
        return frame;
    }

    /// <param name="repeats">How many frames this picture stands for, when the writer fell behind and some had to be dropped.</param>
    public void Enqueue(byte[] frame, int repeats)
    {
        _queue.Enqueue((frame, repeats));
        // Added after the frame is queued, so Count can briefly read low.
        Interlocked.Add(ref _queuedSlots, repeats);
        _wake.Set();
    }

    /// <param name="activeTime">How far into the take anything was recorded; the end of the video is filled up to there with the last picture.</param>
    public void Complete(double activeTime = 0.0)
    {
        // For example, 12.5 s at 30 fps gives a target of 375 frames; any fraction is dropped.
        Interlocked.Exchange(ref _target, (long)(activeTime * _fps));
        _completed = true;
        _wake.Set();
    }

    /// <summary>
    /// Input arguments for the raw stream. Analysis is turned off, since a
    /// rawvideo pipe declares everything up front and ffmpeg would otherwise
    /// wait for frames before writing anything.
    /// </summary>
    public string GetStreamArguments() =>
        $"{Constants.Recording.InputProbeArgs} -f rawvideo -pix_fmt rgba -s {_width}x{_height} -framerate {_fps}";

    public async Task WriteAsync(Stream outputStream, CancellationToken cancellationToken)
    {
        // Cancelling wakes the writer so the loop can see it.
        using var registration = cancellationToken.Register(_wake.Set);

        while (!cancellationToken.IsCancellationRequested)
        {
            // Reset before looking at the queue, so a Set that comes after the check still wakes
            // the next wait.
            _wake.Reset();

            if (_queue.TryDequeue(out var item))
            {
                // A frame with zero repeats writes nothing but still becomes the last picture.
                for (var repeat = 0; repeat < item.Repeats; repeat++)
                {
                    await outputStream.WriteAsync(item.Frame.AsMemory(), cancellationToken).ConfigureAwait(false);
                    Interlocked.Increment(ref _framesWritten);
                    Interlocked.Decrement(ref _queuedSlots);
                }

                // The previous frame goes back to the pool only now; FillAsync may need the latest
                // frame up to the end.
                if (_last != null)
                    SharedPool.Return(_last);
                _last = item.Frame;
                continue;
            }

            if (_completed)
            {
                // A frame queued between the dequeue and this check is written before the fill.
                if (!_queue.IsEmpty)
                    continue;
                await FillAsync(outputStream, cancellationToken).ConfigureAwait(false);
                await outputStream.FlushAsync(cancellationToken).ConfigureAwait(false);
                if (_last != null)
                    SharedPool.Return(_last);
                _last = null;
                return;
            }

            await _wake;
        }
    }

    /// <summary>
    /// When fewer frames were written than the take lasted, the last picture
    /// is repeated to where the recorded time stopped.
    /// </summary>
    private async Task FillAsync(Stream outputStream, CancellationToken cancellationToken)
    {
        var last = _last;
        var missing = Interlocked.Read(ref _target) - Interlocked.Read(ref _framesWritten);
        // With no frame ever written there is nothing to repeat.
        if (last == null || missing <= 0)
            return;

        // Never further past the end than this much.
        var fill = Math.Min(missing, (long)(MaxEndFill * _fps));
        for (var i = 0L; i < fill; i++)
        {
            await outputStream.WriteAsync(last.AsMemory(), cancellationToken).ConfigureAwait(false);
            Interlocked.Increment(ref _framesWritten);
        }

        if (fill < missing)
            Plugin.Log.LogWarning($"The take was missing {missing / (double)_fps:F1} s of frames at the end, only {MaxEndFill:F0} s were filled with the last picture.");
        else
            Plugin.Log.LogDebug($"Filled the last {fill} missing frames of the take with the last picture.");
    }

    private static readonly BufferPool<byte> SharedPool = new(Constants.Recording.RetainedFrameBuffers);

    /// <summary>Allocates the buffers the first frames will need before
    /// recording starts.</summary>
    public static void PrewarmPool(int width, int height, int count) =>
        SharedPool.Prewarm(count, width * height * 4);

    /// <summary>Lets the pool keep enough buffers for the frames that can be
    /// queued at once.</summary>
    public static void KeepPoolFor(int queuedFrames) => SharedPool.RaiseMaxRetained(queuedFrames);

    /// <summary>Seconds of the last picture that may be repeated at the end
    /// of a take at most.</summary>
    private static readonly float MaxEndFill = 5;
}
