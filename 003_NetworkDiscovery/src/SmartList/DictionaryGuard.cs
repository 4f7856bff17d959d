/*
 * Wraps a Dictionary so that each operation runs under a lock on that dictionary, letting several
 * threads share it. Each call takes and releases the lock on its own. A ContainsKey followed by an
 * indexer read is therefore two separate steps, and another thread may remove the key in between.
 * Reads of all values hand out copies, not the live collection.
 */
namespace NetworkDiscovery.SmartList
{
    using System.Collections.Generic;

    internal class DictionaryGuard<TKey, TValue>
    {
        /// <summary>
        /// This field is both the storage and the lock object, so a subclass that touches it
        /// directly must also lock on it to keep the guarantee.
        /// </summary>
        protected Dictionary<TKey, TValue> m_DictionaryObject;

        public DictionaryGuard(int a_allocatedSize)
        {
            m_DictionaryObject = new Dictionary<TKey, TValue>(a_allocatedSize);
        }

        public bool ContainsKey(TKey a_Key)
        {
            bool l_Result = false;
            lock (m_DictionaryObject)
            {
                l_Result = m_DictionaryObject.ContainsKey(a_Key);
            }
            return l_Result;
        }

        /// <summary>
        /// A duplicate key is ignored rather than throwing, so the first value stays. Use the
        /// indexer setter to overwrite.
        /// </summary>
        public void Add(TKey a_Key, TValue a_Value)
        {
            lock (m_DictionaryObject)
            {
                if (m_DictionaryObject.ContainsKey(a_Key) == false)
                {
                    m_DictionaryObject.Add(a_Key, a_Value);
                }
            }
        }

        /// <summary>
        /// Removing a key that is not present does nothing.
        /// </summary>
        public void Remove(TKey a_Key)
        {
            lock (m_DictionaryObject)
            {
                if (m_DictionaryObject.ContainsKey(a_Key))
                {
                    m_DictionaryObject.Remove(a_Key);
                }
            }
        }

        /// <summary>
        /// Reading a missing key throws KeyNotFoundException from the inner dictionary, while
        /// writing adds the key or replaces its value.
        /// </summary>
        public TValue this[TKey a_index]
        {
            get
            {
                TValue l_ResultValue;
                lock (m_DictionaryObject)
                {
                    l_ResultValue = m_DictionaryObject[a_index];
                }
                return l_ResultValue;
            }
            set
            {
                lock (m_DictionaryObject)
                {
                    m_DictionaryObject[a_index] = value;
                }
            }
        }

        public int Count
        {
            get
            {
                int l_CountResult = 0;
                lock (m_DictionaryObject)
                {
                    l_CountResult = m_DictionaryObject.Count;
                }
                return l_CountResult;
            }           
        }

        /// <summary>
        /// Throws if the array from a_Index onward has fewer free slots than there are values at
        /// the moment the lock is held.
        /// </summary>
        public void CopyTo(TValue[] a_Values, int a_Index)
        {
            lock (m_DictionaryObject)
            {
                m_DictionaryObject.Values.CopyTo(a_Values, a_Index);
            }
        }

        /// <summary>
        /// The values are copied into a new array under the lock, so callers can iterate it while
        /// other threads change the map.
        /// </summary>
        public TValue[] Values
        {
            get
            {
                TValue[] l_ResultValue = null;
                lock (m_DictionaryObject)
                {
                    l_ResultValue = new TValue[m_DictionaryObject.Values.Count];
                    m_DictionaryObject.Values.CopyTo(l_ResultValue, 0);
                }
                return l_ResultValue;
            }
        }
    }
}
