using System;
using System.Collections;
using System.Collections.Generic;

namespace GUISystem
{
    /// <summary>
    /// Class to mimic a Dictionary<int, U> so that there's no garbage.
    /// NOTE: 
    ///       - The Remove(int key) function marks the slot as removed; Update() may reuse it
    ///          for new stuff. The Grow() function removes old holes.
    ///       - Doesn't implement many dictionary functions
    /// </summary>
    public class intDictionary<U>
    {
        /// <summary>
        /// Slots are stored inline, so the table is one array and adding only allocates on Grow.
        /// </summary>
        private struct KeyValuePair
        {
            public int key;
            public byte state;      // 0 == EMPTY, 1 == FULL, 2 == REMOVED
            public U value;		
        };
        private uint m_entries;
        
        private static KeyValuePair [] s_empty = new KeyValuePair[0];
        private KeyValuePair [] m_hash = s_empty;

        public void Clear()
        {
            // Values are reset so the table keeps no references, while the capacity stays.
            for (int i=0;i<m_hash.Length;i++)
            {
                m_hash[i].value = default(U);
                m_hash[i].state = 0;
            }
            m_entries = 0;
        }

        public bool ContainsValue(U value, IEqualityComparer<U> comparer)
        {
            for (int i = 0; i < m_hash.Length; i++)
            {
                // This scans every slot, so the cost follows capacity rather than Count.
                if (m_hash[i].state == 1 && comparer.Equals(value, m_hash[i].value))
                    return true;
            }
            return false;
        }

        public int Count { get { return (int)m_entries; } }

        /// <summary>
        /// Gets an enumerator of the values actually in the dictionary.
        /// </summary>
        public Enumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        public bool TryGetValue(int key, out U value)
        {
            //
            // NOTE: m_hash may be empty when m_entries == 0.
            //
            if (m_entries == 0)
            {
                value = default(U);
                return false;
            }
            // The uint cast keeps negative keys in range. Key -1 with 4 slots gives 4294967295 % 4
            // = 3.
            int bucket = (int)((uint)key % (uint)m_hash.Length);
            for (int probes = 0; probes < m_hash.Length; probes++)
            {
                var kvp = m_hash[bucket];
                if (kvp.state == 0)	// NOTE: we can't stop at 2 -- its a bad hole (removed)
                {
                    value = default(U);
                    return false;
                }
                if (kvp.state == 1 && kvp.key == key)
                {
                    value = kvp.value;
                    return true;
                }
                bucket = (bucket + 1) % m_hash.Length;
            }
            value = default(U);
            return false;
        }
        public bool Remove(int key)
        {
            int bucket;
            //
            // NOTE: m_hash may be empty when m_entries == 0.
            //
            if (m_entries == 0)
                return false;
            bucket = (int)((uint)key % (uint)m_hash.Length);
            for (int probes = 0; probes < m_hash.Length; probes++)
            {
                var kvp = m_hash[bucket];
                if (kvp.state == 0)
                    return false;
                if (kvp.state == 1 && kvp.key == key)
                {
                    m_hash[bucket].state = 2;
                    m_entries--;
                    return true;
                }
                bucket = (bucket + 1) % m_hash.Length;
            }
            return false;
        }
        public bool ContainsKey(int key)
        {
            U trash;
            return TryGetValue(key, out trash);
        }

        public void Add(int key, U value)
        {
            Update(key, value, true);
        }

        /// <summary>
        /// Expand the dictionary.
        /// </summary>
        private void Grow()
        {
            var old = m_hash;
            // Sizes run 0, 4, 12, 28.
            m_hash = new KeyValuePair[(old.Length + 2) * 2];   //double it in size (+2 is for if _ht.Length==1)
            m_entries = 0;
            // Reinsertion cannot grow the table again, because the new table has 2 * old + 4
            // slots, more than the reinserted count needs.
            for (int i = 0; i < old.Length; i++)
                if (old[i].state == 1)
                {
                    //
                    // By definition, buckets had to be free on the resized Hash.
                    // However, deleted entries won't carry over.
                    //
                    Update(old[i].key, old[i].value, true);
                }
        }

        public U this[int key]
        {
            get
            {
                U val;
                if (!TryGetValue(key, out val))
                    throw new KeyNotFoundException();
                return val;
            }
            set
            {
                Update(key, value, false);
            }
        }

        /// <summary>
        /// Insert KeyValuePair directly into the hash.
        /// </summary>
        private void Update(int key, U value, bool dupKeyThrow)
        {
            //grow if >= 66% full.
            if (((m_entries * 3) / 2 + 1) >= m_hash.Length)
                Grow();
            // With 12 slots the check above grows once 8 entries are held (8 * 3 / 2 + 1 = 13).
            // Because it runs before the lookup, replacing an existing key through the indexer can
            // also grow the table.
            int bucket = (int)((uint)key % (uint)m_hash.Length);
            int freeBucket = -1;    // the first removed entry, reused unless the key is found further on
            for (int probes = 0; probes < m_hash.Length; probes++)
            {
                var kvp = m_hash[bucket];
                if (kvp.state == 0)
                    break;
                if (kvp.state == 2)     // 2 is removed entry
                {
                    if (freeBucket == -1)
                        freeBucket = bucket;
                }
                else if (kvp.key == key)
                {
                    // Add throws on an existing key, while the indexer replaces the value in that
                    // same slot.
                    if(dupKeyThrow)
                        throw new ArgumentException("Duplicate key");
                    else
                        m_entries--;        //redoing an update
                    freeBucket = bucket;
                    break;
                }
                bucket = (bucket + 1) % m_hash.Length;
            }
            if (freeBucket != -1)
                bucket = freeBucket;
            ++m_entries;
            m_hash[bucket].key = key;
            m_hash[bucket].value = value;
            m_hash[bucket].state = 1;
        }

        /// <summary>
        /// GetEnumerator returns this struct, so foreach over the dictionary allocates nothing.
        /// </summary>
        public struct Enumerator 
        {
            private intDictionary<U> m_dict;
            private int m_curLoc;

            internal Enumerator(intDictionary<U> dictionary)
            {
                m_dict = dictionary;
                m_curLoc = -1;
            }

            /// <summary>
            /// KeyValuePair&lt;int, U&gt; is the framework's generic struct, not the nested one. It
            /// is valid only after MoveNext has returned true.
            /// </summary>
            public KeyValuePair<int, U> Current { get { return new KeyValuePair<int,U>(m_dict.m_hash[m_curLoc].key, m_dict.m_hash[m_curLoc].value); } }

            public bool MoveNext()
            {
                while (true)
                {
                    ++m_curLoc;
                    if (m_dict.m_hash.Length <= m_curLoc)
                        return false;
                    if(m_dict.m_hash[m_curLoc].state == 1)
                        return true;
                }
            }
        }
    }
}
