/*
 * Small collection types with short-named members used across the SQL layer. StringList wraps a
 * List<T> with count, indexed access, append-all, array copies and two enumerators. EntryMap pairs
 * a Dictionary with a key list so KeyEnumerator can walk keys in first-insertion order, and
 * FieldSettings is an object-keyed EntryMap. KeyEnumerator copies its keys when created, so the
 * map may change during a walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace EvdeFen.Sql
{
    public class StringList<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();

        public void Add(T item) { items.Add(item); }
        public int b() { return items.Count; }
        public T id(int index) { return items[index]; }
        public void N(int index, T value) { items[index] = value; }
        /// <summary>
        /// v returns a new array each call, so changes to it do not reach the list.
        /// </summary>
        public T[] v() { return items.ToArray(); }
        public bool Contains(T item) { return items.Contains(item); }

        public void I(StringList<T> other)
        {
            // Appends the other list's items after this list's own, in their order, leaving the
            // other list unchanged.
            items.AddRange(other.items);
        }

        public FieldEnumerator<T> I() { return new ListEnumerator(items.GetEnumerator()); }

        public Array h(Type elementType)
        {
            // The element type is chosen at run time; SetValue throws when an item cannot be
            // stored in that type.
            Array result = Array.CreateInstance(elementType, items.Count);
            for (int i = 0; i < items.Count; i++) result.SetValue(items[i], i);
            return result;
        }

        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }

        private sealed class ListEnumerator : FieldEnumerator<T>
        {
            /// <summary>
            /// The List&lt;T&gt;.Enumerator struct sits in a non-readonly field so MoveNext
            /// advances this stored copy; with readonly, each call would act on a fresh copy.
            /// </summary>
            private List<T>.Enumerator inner;
            public ListEnumerator(List<T>.Enumerator inner) { this.inner = inner; }
            T IEnumerator<T>.Current { get { return inner.Current; } }
            object IEnumerator.Current { get { return inner.Current; } }
            T FieldEnumerator<T>.get_Current() { return inner.Current; }
            public bool MoveNext() { return inner.MoveNext(); }
            /// <summary>
            /// Reset is not supported; a new enumerator from I() starts over.
            /// </summary>
            public void Reset() { throw new NotSupportedException(); }
            public void Dispose() { inner.Dispose(); }
        }
    }

    public interface FieldEnumerator<T> : IEnumerator<T>
    {
        /// <summary>
        /// The same item as Current, reached through a method.
        /// </summary>
        T get_Current();
    }

    public sealed class KeyEnumerator
    {
        private readonly object[] keys;
        /// <summary>
        /// The position starts before the first key, so BP must be called before the first Bd.
        /// </summary>
        private int position = -1;
        public KeyEnumerator(IEnumerable keys)
        {
            List<object> list = new List<object>();
            foreach (object key in keys) list.Add(key);
            // The keys are copied now, so later changes to the source do not affect this walk.
            this.keys = list.ToArray();
        }
        /// <summary>
        /// The position keeps advancing past the end, so Bd throws IndexOutOfRangeException once BP
        /// has returned false.
        /// </summary>
        public bool BP() { return ++position < keys.Length; }
        public object Bd() { return keys[position]; }
    }

    public sealed class EntryList
    {
        private readonly List<object> items = new List<object>();
        public void Add(object item) { items.Add(item); }
        public int u() { return items.Count; }
        public object x(int index) { return items[index]; }
    }

    public class EntryMap<K, V>
    {
        /// <summary>
        /// order holds each key once, in first-insertion order; map holds the values.
        /// </summary>
        private readonly List<K> order = new List<K>();
        private readonly Dictionary<K, V> map = new Dictionary<K, V>();

        public bool ContainsKey(K key) { return map.ContainsKey(key); }
        /// <summary>
        /// A missing key gives default(V), the same as a stored default; ContainsKey tells the two
        /// apart.
        /// </summary>
        public V Get(K key) { V value; return map.TryGetValue(key, out value) ? value : default(V); }
        public V x(K key) { return Get(key); }
        /// <summary>
        /// Replacing a key's value keeps its original place in order.
        /// </summary>
        public void Put(K key, V value) { if (!map.ContainsKey(key)) order.Add(key); map[key] = value; }
        public void w(K key, V value) { Put(key, value); }
        /// <summary>
        /// Removal also searches the key list linearly to drop the key from order.
        /// </summary>
        public void Remove(K key) { if (map.Remove(key)) order.Remove(key); }
        public void M(K key) { Remove(key); }
        public KeyEnumerator Y() { return new KeyEnumerator(order); }
    }

    public class FieldSettings
    {
        private readonly EntryMap<object, object> entries = new EntryMap<object, object>();

        public void A(object key, object value) { entries.Put(key, value); }
        public void w(object key) { entries.Remove(key); }
        /// <summary>
        /// Y returns null for an unknown key.
        /// </summary>
        public object Y(object key) { return entries.Get(key); }
        public KeyEnumerator L() { return entries.Y(); }
        public bool ContainsKey(object key) { return entries.ContainsKey(key); }
    }
}
