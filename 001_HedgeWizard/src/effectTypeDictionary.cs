/*
 * An open-addressing hash table from effect type to a value, using linear probing and a per-slot
 * state byte that marks each slot as empty, used or removed. Lookup, removal and insertion all
 * start at the key's integer value modulo the table length and step one slot at a time, wrapping
 * at the end. Removal leaves a removed marker so later probes keep walking past it, and insertion
 * reuses the first such marker it meets. The table starts as a shared zero-length array, and Grow
 * rebuilds it larger by re-inserting only the used slots.
 */
using System;
using System.Collections.Generic;

namespace HedgeWizard
{
    // open addressing hash map keyed by effect type
    public class EffectTypeDictionary<U>
    {
        private struct KeyValuePair
        {
            public WSquare.EffectType key;
            public byte state; // 0 = empty, 1 = used, 2 = removed
            public U value;
        }

        /// <summary>
        /// Walks the slot array in index order and yields only used slots, so the order follows
        /// hash positions rather than insertion order. It starts before slot 0, so MoveNext must
        /// return true before Current is read.
        /// </summary>
        public struct Enumerator
        {
            private EffectTypeDictionary<U> m_dict;
            private int m_curLoc;

            internal Enumerator(EffectTypeDictionary<U> dictionary)
            {
                m_dict = dictionary;
                m_curLoc = -1;
            }

            public System.Collections.Generic.KeyValuePair<WSquare.EffectType, U> Current
            {
                get
                {
                    return new System.Collections.Generic.KeyValuePair<WSquare.EffectType, U>(m_dict.m_hash[m_curLoc].key, m_dict.m_hash[m_curLoc].value);
                }
            }

            public bool MoveNext()
            {
                do
                {
                    m_curLoc++;
                    if (m_dict.m_hash.Length <= m_curLoc)
                    {
                        return false;
                    }
                } while (m_dict.m_hash[m_curLoc].state != 1);
                return true;
            }
        }

        /// <summary>
        /// A shared zero-length array, so a new dictionary allocates nothing until its first
        /// insert.
        /// </summary>
        private static KeyValuePair[] s_empty = new KeyValuePair[0];

        private KeyValuePair[] m_hash = s_empty;
        /// <summary>
        /// Counts used slots only; removed markers are not counted.
        /// </summary>
        private uint m_entries;

        public int Count
        {
            get
            {
                return (int)m_entries;
            }
        }

        /// <summary>
        /// Resets every slot to empty and drops the values so they are no longer referenced; keys
        /// stay in place and the array keeps its size.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < m_hash.Length; i++)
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
                if (m_hash[i].state == 1 && comparer.Equals(value, m_hash[i].value))
                {
                    return true;
                }
            }
            return false;
        }

        public Enumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        public bool TryGetValue(WSquare.EffectType key, out U value)
        {
            // An empty table may still be the zero-length array, where the modulo below would
            // divide by zero; Remove guards the same way.
            if (m_entries == 0)
            {
                value = default(U);
                return false;
            }
            int index = (int)key % m_hash.Length;
            for (int probes = 0; probes < m_hash.Length; probes++)
            {
                KeyValuePair entry = m_hash[index];
                // An empty slot ends the search because an insert of this key would have stopped
                // at or before it. Removed slots do not end it, since the key may sit further
                // along the probe chain. The probe cap stops the loop when no slot is empty.
                if (entry.state == 0)
                {
                    value = default(U);
                    return false;
                }
                if (entry.state == 1 && entry.key == key)
                {
                    value = entry.value;
                    return true;
                }
                index = (index + 1) % m_hash.Length;
            }
            value = default(U);
            return false;
        }

        public bool Remove(WSquare.EffectType key)
        {
            if (m_entries == 0)
            {
                return false;
            }
            int index = (int)key % m_hash.Length;
            for (int probes = 0; probes < m_hash.Length; probes++)
            {
                KeyValuePair entry = m_hash[index];
                if (entry.state == 0)
                {
                    return false;
                }
                if (entry.state == 1 && entry.key == key)
                {
                    // Marking the slot removed instead of empty keeps later keys on the same probe
                    // chain reachable.
                    m_hash[index].state = 2;
                    m_entries--;
                    return true;
                }
                index = (index + 1) % m_hash.Length;
            }
            return false;
        }

        public bool ContainsKey(WSquare.EffectType key)
        {
            U value;
            return TryGetValue(key, out value);
        }

        /// <summary>
        /// Throws ArgumentException if the key is already present, whereas the indexer setter
        /// overwrites.
        /// </summary>
        public void Add(WSquare.EffectType key, U value)
        {
            Update(key, value, true);
        }

        public U this[WSquare.EffectType key]
        {
            get
            {
                U value;
                if (TryGetValue(key, out value))
                {
                    return value;
                }
                throw new KeyNotFoundException();
            }
            set
            {
                Update(key, value, false);
            }
        }

        /// <summary>
        /// Sizes go 0, 4, 12, 28 because each step is (old + 2) * 2. m_entries is zeroed because
        /// each re-insert through Update counts it back up, and removed markers are not carried
        /// into the new array.
        /// </summary>
        private void Grow()
        {
            KeyValuePair[] oldHash = m_hash;
            m_hash = new KeyValuePair[(oldHash.Length + 2) * 2];
            m_entries = 0;
            for (int i = 0; i < oldHash.Length; i++)
            {
                if (oldHash[i].state == 1)
                {
                    Update(oldHash[i].key, oldHash[i].value, true);
                }
            }
        }

        private void Update(WSquare.EffectType key, U value, bool dupKeyThrow)
        {
            // Grows before placing the entry once entries * 3 / 2 + 1 reaches the length. An empty
            // table of length 0 grows to 4, and with 2 entries in 4 slots, 2*3/2+1 = 4 triggers
            // growth to 12, so 4 slots hold at most 2 entries.
            if (m_entries * 3 / 2 + 1 >= m_hash.Length)
            {
                Grow();
            }
            int index = (int)key % m_hash.Length;
            int freeIndex = -1; // the first removed slot, taken unless the key is found further on
            for (int probes = 0; probes < m_hash.Length; probes++)
            {
                if (m_hash[index].state == 0)
                {
                    break;
                }
                if (m_hash[index].state == 2)
                {
                    if (freeIndex == -1)
                    {
                        freeIndex = index;
                    }
                }
                else if (m_hash[index].key == key)
                {
                    if (dupKeyThrow)
                    {
                        throw new ArgumentException("Duplicate key");
                    }
                    // Replacing an existing key decrements here and increments below, so the count
                    // is unchanged and the old slot is overwritten in place, ignoring any earlier
                    // removed slot.
                    m_entries--;
                    freeIndex = index;
                    break;
                }
                index = (index + 1) % m_hash.Length;
            }
            // Otherwise the entry goes into the first removed slot seen on the chain, or else into
            // the empty slot where the probe stopped.
            if (freeIndex != -1)
            {
                index = freeIndex;
            }
            m_entries++;
            m_hash[index].key = key;
            m_hash[index].value = value;
            m_hash[index].state = 1;
        }
    }
}
