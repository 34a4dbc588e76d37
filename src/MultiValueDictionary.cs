using System.Collections;
using System.Collections.Generic;

namespace Brivatia
{
	/// <summary>
	/// A dictionary that keeps a list of values per key. Enumerates as (key, list of values) pairs.
	/// </summary>
	public class MultiValueDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, List<TValue>>>
	{
		private readonly Dictionary<TKey, List<TValue>> m_Lists = new Dictionary<TKey, List<TValue>>();

		public void Add(TKey key, TValue value)
		{
			// A key's list is created on its first Add, so no key holds an empty list. Duplicate
			// values are kept in insertion order.
			if (!m_Lists.TryGetValue(key, out var values))
			{
				values = new List<TValue>();
				m_Lists.Add(key, values);
			}

			values.Add(value);
		}

		public void Clear()
		{
			m_Lists.Clear();
		}

		/// <summary>
		/// Returns the struct enumerator so foreach over this type doesn't box. The interface
		/// versions below box it.
		/// </summary>
		public Dictionary<TKey, List<TValue>>.Enumerator GetEnumerator()
		{
			return m_Lists.GetEnumerator();
		}

		IEnumerator<KeyValuePair<TKey, List<TValue>>> IEnumerable<KeyValuePair<TKey, List<TValue>>>.GetEnumerator()
		{
			return GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
