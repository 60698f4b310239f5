namespace Operator.Recording;

using System.Collections.Concurrent;
using System.Threading;

/// <summary>
/// Thread-safe pool of fixed-length buffers.  Unlike a queue, an empty pool
/// allocates fresh storage, so producers never block on unreturned buffers.
/// </summary>
internal sealed class BufferPool<T>
{
    /// <summary>
    /// Not readonly because RaiseMaxRetained swaps it atomically.
    /// </summary>
    private int _maxRetained;
    private readonly ConcurrentStack<T[]> _buffers = new();
    /// <summary>
    /// Incremented before a push and undone at the ceiling, so concurrent returns cannot retain
    /// more than _maxRetained.
    /// </summary>
    private int _retained;

    public BufferPool(int maxRetained)
    {
        _maxRetained = maxRetained;
    }

    /// <summary>Raises the retention ceiling; a lower value leaves it unchanged.</summary>
    public void RaiseMaxRetained(int maxRetained)
    {
        // Compare-exchange loop: retries while a concurrent caller changed the ceiling, and stops
        // once it is at least maxRetained.
        int current = Volatile.Read(ref _maxRetained);
        while (maxRetained > current)
        {
            int observed = Interlocked.CompareExchange(
                ref _maxRetained,
                maxRetained,
                current
            );
            if (observed == current)
            {
                return;
            }

            current = observed;
        }
    }

    /// <summary>Retain up to the retention ceiling before capture callbacks run.</summary>
    public void Prewarm(int count, int length)
    {
        for (int index = 0; index < count; index++)
        {
            if (Interlocked.Increment(ref _retained) > _maxRetained)
            {
                Interlocked.Decrement(ref _retained);
                break;
            }

            _buffers.Push(new T[length]);
        }
    }

    /// <returns>A buffer of exactly <paramref name="length"/> elements.</returns>
    public T[] Rent(int length) => Rent(length, out bool _);

    public T[] Rent(int length, out bool allocated)
    {
        // Popped buffers of another length are discarded, not pushed back. Mixed sizes therefore
        // drain the pool toward fresh allocations.
        while (_buffers.TryPop(out T[]? buffer))
        {
            Interlocked.Decrement(ref _retained);
            if (buffer.Length == length)
            {
                allocated = false;
                return buffer;
            }
        }

        allocated = true;
        return new T[length];
    }

    /// <summary>Returns a buffer for reuse; dropped at the retention ceiling.</summary>
    public void Return(T[] buffer)
    {
        if (Interlocked.Increment(ref _retained) > _maxRetained)
        {
            Interlocked.Decrement(ref _retained);
            return;
        }

        _buffers.Push(buffer);
    }
}
