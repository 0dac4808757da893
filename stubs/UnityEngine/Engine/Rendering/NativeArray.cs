// Part of the stand-in for the Unity engine: NativeArray, a plain managed array here.
using System;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable where T : struct
    {
        readonly T[] _items;

        public NativeArray(T[] array) { _items = array; }

        public int Length => _items?.Length ?? 0;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public T[] ToArray() => (T[])_items.Clone();
        public void Dispose() { }
    }
}
