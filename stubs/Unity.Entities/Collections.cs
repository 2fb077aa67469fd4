// Stand-in for Unity.Collections' native containers: value types sharing one managed storage
// through an inner reference, so every copy (also one boxed by reflection) sees the same data.
// default(...) is not created. No jobs exist, so nothing here is parallel.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>
    /// Each container wraps a managed array, dictionary, list or set and passes every call straight
    /// through, ignoring the Allocator argument.
    /// </summary>
    public enum Allocator { Temp, TempJob, Persistent }

    public struct NativeArray<T> where T : struct
    {
        private T[] _items;

        /// <summary>
        /// The array passed in is kept, not copied, so later writes to it show through, unlike
        /// Unity, which copies the items into new native memory.
        /// </summary>
        public NativeArray(T[] items, Allocator allocator) { _items = items; }

        public int Length => _items.Length;
        public T this[int index] => _items[index];
        public T[] ToArray() { return (T[])_items.Clone(); }
        /// <summary>
        /// Only this copy loses its array, unlike Unity, where Dispose frees the memory that every
        /// copy shares.
        /// </summary>
        public void Dispose() { _items = null; }
    }

    public struct NativeReference<T> where T : struct
    {
        private sealed class Box { public T Value; }
        private Box _box;

        public NativeReference(T value, Allocator allocator) { _box = new Box { Value = value }; }

        public T Value { get { return _box.Value; } set { _box.Value = value; } }
    }

    public struct NativeParallelHashMap<TKey, TValue> where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        private Dictionary<TKey, TValue> _map;

        public NativeParallelHashMap(int capacity, Allocator allocator) { _map = new Dictionary<TKey, TValue>(capacity); }

        public bool IsCreated => _map != null;
        public TValue this[TKey key] { get { return _map[key]; } set { _map[key] = value; } }
        public bool TryGetValue(TKey key, out TValue value) { return _map.TryGetValue(key, out value); }
        public bool ContainsKey(TKey key) { return _map.ContainsKey(key); }
        public void Add(TKey key, TValue value) { _map.Add(key, value); }
        public bool TryAdd(TKey key, TValue value) { return _map.TryAdd(key, value); }
        public void Clear() { _map.Clear(); }
        public NativeArray<TKey> GetKeyArray(Allocator allocator) { return new NativeArray<TKey>(new List<TKey>(_map.Keys).ToArray(), allocator); }
    }

    public struct NativeParallelMultiHashMapIterator<TKey> where TKey : struct
    {
        internal TKey Key;
        internal int Next;
    }

    public struct NativeParallelMultiHashMap<TKey, TValue> where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        private Dictionary<TKey, List<TValue>> _map;

        public NativeParallelMultiHashMap(int capacity, Allocator allocator) { _map = new Dictionary<TKey, List<TValue>>(capacity); }

        public bool IsCreated => _map != null;
        public bool ContainsKey(TKey key) { return _map.ContainsKey(key); }
        public void Dispose() { _map = null; }

        public void Add(TKey key, TValue value)
        {
            if (!_map.TryGetValue(key, out List<TValue> values)) _map[key] = values = new List<TValue>();
            values.Add(value);
        }

        // Removes every value under the key; returns how many there were.
        public int Remove(TKey key)
        {
            return _map.Remove(key, out List<TValue> values) ? values.Count : 0;
        }

        public bool TryGetFirstValue(TKey key, out TValue item, out NativeParallelMultiHashMapIterator<TKey> it)
        {
            it = new NativeParallelMultiHashMapIterator<TKey> { Key = key };
            return TryGetNextValue(out item, ref it);
        }

        public bool TryGetNextValue(out TValue item, ref NativeParallelMultiHashMapIterator<TKey> it)
        {
            item = default(TValue);
            if (!_map.TryGetValue(it.Key, out List<TValue> values) || it.Next >= values.Count) return false;
            item = values[it.Next++];
            return true;
        }
    }

    public struct NativeParallelHashSet<T> where T : struct, IEquatable<T>
    {
        private HashSet<T> _set;

        public NativeParallelHashSet(int capacity, Allocator allocator) { _set = new HashSet<T>(capacity); }

        public bool Contains(T item) { return _set.Contains(item); }
        public bool Add(T item) { return _set.Add(item); }
        public NativeArray<T> ToNativeArray(Allocator allocator) { return new NativeArray<T>(new List<T>(_set).ToArray(), allocator); }
    }
}
