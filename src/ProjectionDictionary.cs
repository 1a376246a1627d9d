/*
 * Read-only dictionary view that applies a projection to each value of an inner read-only
 * dictionary whenever a value is read, storing no results. Keys, Count and ContainsKey come
 * straight from the inner dictionary, while the indexer, TryGetValue, Values and enumeration rerun
 * the projection on every call, so results follow later changes to the inner dictionary and a
 * projection can run many times for one key. The mutating dictionary and collection members
 * implemented here throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace DORRAVEL.InfoPredict
{
    public sealed class ProjectionDictionary<TKey, TInput, TOutput> : IDictionaryWhichIsReadOnly<TKey, TOutput>
    {
        readonly IReadOnlyDictionary<TKey, TInput> Inner;
        readonly Func<TKey, TInput, TOutput> Projection;

        public ProjectionDictionary(IReadOnlyDictionary<TKey, TInput> inner, Func<TKey, TInput, TOutput> projection)
        {
            if (inner == null) throw new ArgumentNullException("inner");
            if (projection == null) throw new ArgumentNullException("projection");

            Inner = inner;
            Projection = projection;
        }

        /// <summary>
        /// The value-only projection is wrapped so both constructors store the same two-argument
        /// form; the key is ignored.
        /// </summary>
        public ProjectionDictionary(IReadOnlyDictionary<TKey, TInput> inner, Func<TInput, TOutput> projection)
        {
            if (inner == null) throw new ArgumentNullException("inner");
            if (projection == null) throw new ArgumentNullException("projection");

            Inner = inner;
            Projection = (k, v) => projection(v);
        }

        /// <summary>
        /// A missing key throws from the inner indexer before the projection is called.
        /// </summary>
        public TOutput this[TKey key] { get { return Projection(key, Inner[key]); } }

        public int Count { get { return Inner.Count; } }

        public IEnumerable<TKey> Keys { get { return Inner.Keys; } }

        public IEnumerable<TOutput> Values { get { return from kv in Inner select Projection(kv.Key, kv.Value); } }

        /// <summary>
        /// Builds a new list on each access, giving the caller a snapshot rather than a live view.
        /// </summary>
        ICollection<TKey> IDictionary<TKey, TOutput>.Keys { get { return Keys.ToList(); } }

        ICollection<TOutput> IDictionary<TKey, TOutput>.Values { get { return Values.ToList(); } }

        bool ICollection<KeyValuePair<TKey, TOutput>>.IsReadOnly { get { return true; } }

        TOutput IDictionary<TKey, TOutput>.this[TKey key] { get{ return this[key]; } set { throw new NotSupportedException(); } }

        public bool ContainsKey(TKey key) { return Inner.ContainsKey(key); }

        System.Collections.IEnumerator IEnumerable.GetEnumerator() { return GetEnumeratorImpl(); }
        IEnumerator<KeyValuePair<TKey, TOutput>> IEnumerable<KeyValuePair<TKey, TOutput>>.GetEnumerator() { return GetEnumeratorImpl(); }

        IEnumerator<KeyValuePair<TKey, TOutput>> GetEnumeratorImpl() { return (from kv in Inner select new KeyValuePair<TKey, TOutput>(kv.Key, Projection(kv.Key, kv.Value))).GetEnumerator(); }

        public bool TryGetValue(TKey key, out TOutput value)
        {
            TInput inner;
            var found = Inner.TryGetValue(key, out inner);
            // On a missing key the projection is not run and the out value is default(TOutput).
            value = found ? Projection(key, inner) : default(TOutput);
            return found;
        }

        void IDictionary<TKey, TOutput>.Add(TKey key, TOutput value) { throw new NotSupportedException(); }

        bool IDictionary<TKey, TOutput>.Remove(TKey key) { throw new NotSupportedException(); }

        void ICollection<KeyValuePair<TKey, TOutput>>.Add(KeyValuePair<TKey, TOutput> item) { throw new NotSupportedException(); }

        void ICollection<KeyValuePair<TKey, TOutput>>.Clear() { throw new NotSupportedException(); }

        void ICollection<KeyValuePair<TKey, TOutput>>.CopyTo(KeyValuePair<TKey, TOutput>[] array, int arrayIndex)
        {
            if (array == null) throw new ArgumentNullException("array");
            if (arrayIndex < 0) throw new ArgumentOutOfRangeException("arrayIndex");
            // Rejects arrays too short after the index: length 5, index 3 and Count 3 leaves 2
            // slots, which is fewer than 3, so it throws.
            if (array.Length - arrayIndex < Count) throw new ArgumentException("The capacity of the specified array following the specified index is not sufficient to contain the length of the dictionary");
            var index = 0;
            foreach (var p in this){
                array[index + arrayIndex] = p;
                index++;
            }
        }

        bool ICollection<KeyValuePair<TKey, TOutput>>.Remove(KeyValuePair<TKey, TOutput> item) { throw new NotSupportedException(); }

        bool ICollection<KeyValuePair<TKey, TOutput>>.Contains(KeyValuePair<TKey, TOutput> item)
        {
            // Projects the stored value and compares it with Equals, so a pair matches only when
            // both the key and the projected value agree.
            return ContainsKey(item.Key) && this[item.Key ].Equals(item.Value);
        }
    }
}
