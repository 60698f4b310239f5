// Stand-in for Unity.Collections' NativeArray and Allocator (Unity engine): a NativeArray here holds a managed array.
using System;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;

        /// <summary>
        /// Allocator and options are ignored: elements always start zeroed, even with
        /// UninitializedMemory, which in Unity leaves the memory uncleared.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) => items = new T[length];

        public NativeArray(T[] array, Allocator allocator) => items = (T[])array.Clone();

        public int Length => items?.Length ?? 0;
        public bool IsCreated => items != null;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public T[] ToArray() => (T[])items.Clone();

        public void CopyTo(T[] array)
        {
            if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(items, array, Length);
        }

        public void Dispose() => items = null;
    }
}
