/*
 * Combines read-only and mutable dictionary views, redeclaring the indexer, Keys and Values with
 * new to resolve their ambiguity.
 */
using System.Collections;
using System.Collections.Generic;

namespace DORRAVEL.InfoPredict
{
    public interface IDictionaryWhichIsReadOnly<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>, IDictionary<TKey, TValue>
    {
        new TValue this[TKey key] { get; }
        new IEnumerable<TValue> Values { get; }
        new IEnumerable<TKey> Keys { get; }
    }
}
