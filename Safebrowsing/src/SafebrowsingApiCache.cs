using System;
using System.Data.SQLite;
using Safebrowsing.Commons.Collections;

namespace Safebrowsing
{
	/// <summary>
	/// Thread-safe bounded cache of lookup results keyed by lookup (the URL and the lists asked)
	/// and host key; every access takes m_SyncRoot because the underlying Cache is shared across
	/// callers.
	/// </summary>
	internal class SafebrowsingApiCache
	{
		private struct CacheKey : IComparable<CacheKey>
		{
			private readonly string m_Lookup;
			private readonly int m_HostKey;

			public CacheKey(string lookup, int hostKey)
			{
				m_Lookup = lookup;
				m_HostKey = hostKey;
			}

			private int HostKey
			{
				get { return m_HostKey;}
			}

			private string Lookup
			{
				get { return m_Lookup; }
			}

			#region IComparable<CacheKey> Members

			/// <summary>
			/// Orders by host key, then by the lookup text, so two keys compare as 0 only when they
			/// are equal.
			/// </summary>
			public int CompareTo(CacheKey other)
			{
				int result = HostKey.CompareTo(other.HostKey);
				return result != 0 ? result : String.CompareOrdinal(Lookup, other.Lookup);
			}

			#endregion

			#region Object overrides

			public override bool Equals(object obj)
			{
				if (ReferenceEquals(null, obj))
					return false;
				return obj is CacheKey && Equals((CacheKey)obj);
			}

			private bool Equals(CacheKey other)
			{
				return HostKey == other.HostKey && String.Equals(Lookup, other.Lookup);
			}

			public override int GetHashCode()
			{
				unchecked
				{
					// Wraps on overflow inside unchecked; a null lookup contributes 0.
					return (HostKey * 397) ^ (Lookup != null ? Lookup.GetHashCode() : 0);
				}
			}

			#endregion
		}

		public const int EMPTY_LIST_ID = -1;
		private const int CACHE_LENGTH = 500;

		/// <summary>
		/// Returns null when the key is absent, so callers cannot tell a miss from a stored null
		/// value.
		/// </summary>
		public int? GetItem(string lookup, int hostKey)
		{
			lock (m_SyncRoot)
			{
				return m_ApiCache.TryGetValue(new CacheKey(lookup, hostKey));
			}
		}

		public void AddItem(string lookup, int hostKey, int listId)
		{
			lock (m_SyncRoot)
			{
				m_ApiCache.Add(new CacheKey(lookup, hostKey), listId);
			}
		}

		public void Clear()
		{
			lock (m_SyncRoot)
			{
				m_ApiCache.Clear();
			}
		}

		private readonly Cache<CacheKey, int?> m_ApiCache = new Cache<CacheKey, int?> {MaxItems = CACHE_LENGTH};
		private readonly object m_SyncRoot = new object();
	}
}
