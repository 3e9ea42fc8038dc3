/*
 * Bounded key/value store that evicts the key at the head of a queue once MaxItems entries are
 * held. The dictionary holds the values and the queue holds keys in order of last insert or
 * lookup. TryGetValue and GetValue move a key to the tail through Touch, so eviction drops the
 * least recently used key. Both stores are created lazily by the first StoreItem, which is why
 * most members check them for null. The public Add and TryGetValue, like the private GetValue and
 * Remove, are marked Synchronized and so lock on the instance.
 */
#region

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#endregion

namespace Safebrowsing.Commons.Collections
{
    internal class Cache<TKey, TValue>
        where TKey : IComparable<TKey>
    {
        #region Constants

        /// <summary>
        /// Capacity used when the parameterless constructor is called.
        /// </summary>
        private const int HYSTORY_DEFAULT_LENGTH = 30;

        #endregion

        #region Fields

        private Dictionary<TKey, TValue> m_ItemsStore;
        private Queue<TKey> m_ArrivalOrder;
        private int m_MaxItems = HYSTORY_DEFAULT_LENGTH;

        #endregion

        #region Constructors

        public Cache()
        {
        }

        public Cache(int maxItems)
        {
            m_MaxItems = maxItems;
        }

        #endregion

        #region Public and private methods

        /// <summary>
        /// Returns the inner dictionary itself, which stays null until the first Add.
        /// </summary>
        public static implicit operator Dictionary<TKey, TValue>(Cache<TKey, TValue> dict)
        {
            return dict.m_ItemsStore;
        }

        public void Clear()
        {
            if (m_ArrivalOrder != null)
            {
                m_ArrivalOrder.Clear();
            }
            if (m_ItemsStore != null)
            {
                m_ItemsStore.Clear();
            }
        }

        private void StoreItem(TKey k, TValue v)
        {
            if (m_ItemsStore == null)
            {
                m_ItemsStore = new Dictionary<TKey, TValue>();
                m_ArrivalOrder = new Queue<TKey>();
            }
            m_ArrivalOrder.Enqueue(k);
            m_ItemsStore.Add(k, v);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Add(TKey k, TValue v)
        {
            // Removing an existing key first keeps Dictionary.Add from throwing on a duplicate,
            // and it moves the key to the tail.
            if (ContainsKey(k))
            {
                Remove(k);
            }
            // Eviction happens before insertion and removes one key per Add. With MaxItems 2
            // holding A then B, adding C drops A and stores C.
            if ((m_ItemsStore != null) && (m_ItemsStore.Count >= m_MaxItems))
            {
                PurgeSpace();
            }
            StoreItem(k, v);
        }

        private TValue this[TKey k]
        {
            get { return GetValue(k); }
        }

        private void PurgeSpace()
        {
            if ((m_ItemsStore != null) && (m_ArrivalOrder != null) && (m_ItemsStore.Count != 0))
            {
                TKey k = m_ArrivalOrder.Dequeue();
                m_ItemsStore.Remove(k);
            }
        }

        public bool ContainsKey(TKey k)
        {
            return ((m_ItemsStore != null) && m_ItemsStore.ContainsKey(k));
        }

        /// <summary>
        /// If the key is at the head it is simply dequeued. Otherwise the whole queue is rebuilt
        /// without every occurrence of k, which takes time linear in its length.
        /// </summary>
        private void RemoveKeyFromQueue(TKey k)
        {
            if (m_ArrivalOrder.Contains(k))
            {
                if (m_ArrivalOrder.Peek().CompareTo(k) == 0)
                {
                    m_ArrivalOrder.Dequeue();
                }
                else
                {
                    Queue<TKey> newOrder = new Queue<TKey>();
                    while (m_ArrivalOrder.Count > 0)
                    {
                        TKey cur = m_ArrivalOrder.Dequeue();
                        if (cur.CompareTo(k) != 0)
                        {
                            newOrder.Enqueue(cur);
                        }
                    }
                    m_ArrivalOrder = newOrder;
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public TValue TryGetValue(TKey k)
        {
            if ((m_ItemsStore != null) && (m_ItemsStore.ContainsKey(k)))
            {
                Touch(k);
                return m_ItemsStore[k];
            }
            // A miss returns default(TValue), null for reference types, so a caller cannot tell a
            // stored default value from a missing key.
            return default(TValue);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private TValue GetValue(TKey k)
        {
            Touch(k);
            return m_ItemsStore[k];
        }

        private void Touch(TKey k)
        {
            RemoveKeyFromQueue(k);
            m_ArrivalOrder.Enqueue(k);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Remove(TKey k)
        {
            if (ContainsKey(k))
            {
                RemoveKeyFromQueue(k);
                m_ItemsStore.Remove(k);
            }
        }

        #endregion

        #region Public and private propertes

        public int MaxItems
        {
            get { return m_MaxItems; }
            // Changing the limit does not trim entries already stored; it takes effect on the next
            // Add.
            set { m_MaxItems = value; }
        }

        #endregion
    }
}
