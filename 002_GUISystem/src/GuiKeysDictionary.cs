/*
 * Maps GuiKeys to values in one array using open addressing with linear probing. A key starts at
 * its integer value modulo the array length and steps forward, wrapping around. Removal marks a
 * slot instead of emptying it, so searches keep probing past it and stop only at a never-used
 * slot. Update does all inserting and growing, and Grow rebuilds through Update.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
namespace GUISystem
{
public class GuiKeysDictionary<U>
{
    private struct KeyValuePair
    {
        public GuiKeys key;
        public U       value;
        public byte    state;     // 0 = empty, 1 = used, 2 = removed
    }

    /// <summary>
    /// Keeps the array size; resetting every state to 0 also drops removal markers.
    /// </summary>
    public void Clear()
    {
        for (int i = 0; i < m_hash.Length; ++i)
        {
            m_hash[i].value = default(U);
            m_hash[i].state = 0;
        }
        m_entries = 0;
    }

    // NOTE: this might seems slow, but remember the collection is meant for small
    //       number of items.  This operation is O(n)
    public Boolean ContainsValue(U value, IEqualityComparer<U> comparer)
    {
        for (int i = 0; i < m_hash.Length; ++i)
        {
            if (m_hash[i].state == 1)
            {
                if (comparer.Equals(value, m_hash[i].value))
                {
                    return true;
                }
            }
        }
        return false;
    }

    public int Count
    {
        get { return (int)m_entries; }
    }

    public struct Enumerator
    {
        private GuiKeysDictionary<U> m_dict;
        private int                 m_curLoc;

        internal Enumerator(GuiKeysDictionary<U> dictionary)
        {
            m_dict   = dictionary;
            // Starts before slot 0 so the first MoveNext lands on the first used slot.
            m_curLoc = -1;
        }

        public KeyValuePair<GuiKeys, U> Current
        {
            get
            {
                return new KeyValuePair<GuiKeys, U>(m_dict.m_hash[m_curLoc].key, m_dict.m_hash[m_curLoc].value);
            }
        }

        /// <summary>
        /// Skips empty and removed slots, and returns false once the index passes the array end.
        /// </summary>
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

    public Enumerator GetEnumerator()
    {
        return new Enumerator(this);
    }

    public Boolean TryGetValue(GuiKeys key, out U value)
    {
        // Also guards the modulo below: the initial array has length 0, and nothing is stored
        // until Update grows it.
        if (m_entries == 0)
        {
            value = default(U);
            return false;
        }

        int index = ((int)key) % m_hash.Length;

        KeyValuePair kvp;
        // A removed slot does not end the search, because the key may sit past it. The probe limit
        // ends the loop when no empty slot is met.
        for (int probes = 0; probes < m_hash.Length; probes++)
        {
            kvp = m_hash[index];

            if (kvp.state == 0)
            {
                value = default(U);
                return false;
            }
            else if (kvp.state == 1 && kvp.key == key)
            {
                value = kvp.value;
                return true;
            }

            index = (index + 1) % m_hash.Length;
        }

        value = default(U);
        return false;
    }

    public Boolean Remove(GuiKeys key)
    {
        if (m_entries == 0)
        {
            return false;
        }

        int index = ((int)key) % m_hash.Length;

        KeyValuePair kvp;
        for (int probes = 0; probes < m_hash.Length; probes++)
        {
            kvp = m_hash[index];

            if (kvp.state == 0)
            {
                return false;
            }
            else if (kvp.state == 1 && kvp.key == key)
            {
                // Marking the slot removed rather than empty keeps later keys in the same probe
                // chain reachable.
                m_hash[index].state = 2;
                m_entries--;
                return true;
            }

            index = (index + 1) % m_hash.Length;
        }

        return false;
    }

    public Boolean ContainsKey(GuiKeys key)
    {
        U unused;

        return TryGetValue(key, out unused);
    }

    public void Add(GuiKeys key, U value)
    {
        Update(key, value, true);
    }

    private void Grow()
    {
        KeyValuePair[] oldEntries = m_hash;

        m_hash    = new KeyValuePair[(oldEntries.Length + 2) * 2];
        // Update re-counts each live entry as it reinserts it, and removal markers are not carried
        // over.
        m_entries = 0;

        for (int i = 0; i < oldEntries.Length; i++)
        {
            if (oldEntries[i].state == 1)
            {
                Update(oldEntries[i].key, oldEntries[i].value, true);
            }
        }
    }

    public U this[GuiKeys key]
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
            // Setting replaces an existing key's value instead of throwing.
            Update(key, value, false);
        }
    }

    private void Update(GuiKeys key, U value, Boolean dupKeyThrow)
    {
        //////////////////////////////////////////////////////////////////////////
        // Make sure we are of sufficient size
        if (((m_entries * 3) / 2 + 1) >= m_hash.Length)
        {
            // The first insert into the empty array has 0 * 3 / 2 + 1 = 1 >= 0, so it grows to (0
            // + 2) * 2 = 4. With 2 entries, 3 + 1 = 4 >= 4, so it grows to 12.
            Grow();
        }
        //////////////////////////////////////////////////////////////////////////

        int index = ((int)key) % m_hash.Length;
        int freeIndex = -1; // the first removed slot, taken unless the key is found further on

        for (int probes = 0; probes < m_hash.Length; probes++)
        {
            if (m_hash[index].state == 0)
            {
                // The key is absent; it is stored here unless a removed slot was seen earlier.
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
                else
                {
                    // Cancels the increment below, so replacing a value leaves Count unchanged.
                    m_entries--;
                }
                // The key's own slot wins over an earlier removed slot, so a key is never stored
                // twice.
                freeIndex = index;
                break;
            }

            index = (index + 1) % m_hash.Length;
        }

        if (freeIndex != -1)
        {
            index = freeIndex;
        }

        m_entries++;
        m_hash[index].key   = key;
        m_hash[index].value = value;
        m_hash[index].state = 1;
    }

    private KeyValuePair[] m_hash = s_empty;

    private static KeyValuePair[] s_empty = new KeyValuePair[0];

    /// <summary>
    /// Counts live entries only; removed slots are not included.
    /// </summary>
    private UInt32 m_entries = 0;
}
}
