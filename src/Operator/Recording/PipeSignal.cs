using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Operator.Recording
{
    /// <summary>
    /// An awaitable signal for one waiter. Set can come from any thread.
    /// </summary>
    internal sealed class PipeSignal : ICriticalNotifyCompletion
    {
        /// <summary>
        /// This sentinel in _next means raised with no waiter pending.
        /// </summary>
        private static readonly Action Fired = () => { };
        private static readonly WaitCallback RunLater = state => ((Action)state!).Invoke();

        private Action? _next;

        // Any thread: delivers to one registered waiter, or leaves the signal raised for the next await.
        public void Set()
        {
            // A waiting continuation runs on the thread pool, never inline on the thread that
            // called Set.
            var next = Interlocked.Exchange(ref _next, Fired);
            if (next != null && next != Fired)
            {
                ThreadPool.UnsafeQueueUserWorkItem(RunLater, next);
            }
        }

        // Reader side only: drops a raise the reader has not consumed, so that a fresh wait cannot be
        // satisfied by an older call to Set.
        public void Reset()
        {
            // Clears only a raise. A continuation already registered stays in place.
            Interlocked.CompareExchange(ref _next, null, Fired);
        }

        public PipeSignal GetAwaiter()
        {
            return this;
        }

        /// <summary>
        /// GetResult does not consume the raise. The signal stays set until Reset.
        /// </summary>
        public bool IsCompleted => Volatile.Read(ref _next) == Fired;
        public void GetResult()
        {
        }

        public void OnCompleted(Action continuation)
        {
            UnsafeOnCompleted(continuation);
        }

        // Single awaiter by contract.
        public void UnsafeOnCompleted(Action continuation)
        {
            // If the signal is already raised, the continuation is queued at once and _next stays
            // Fired.
            if (Interlocked.CompareExchange(ref _next, continuation, null) == Fired)
            {
                ThreadPool.UnsafeQueueUserWorkItem(RunLater, continuation);
            }
        }
    }
}
