using System;
using System.Collections.Generic;
namespace GUISystem
{
public class CharDictionary<U>
{
    private struct KeyValuePair
    {
        public char    key;
        public U       value;
        public byte    state;     // 0 = empty, 1 = used
    }

    public Boolean TryGetValue(char key, out U value)
    {
        if (m_entries == 0)
        {
            value = default(U);
            return false;
        }

        int index = ((int)key) % m_hash.Length;

        for (;;)
        {
            if (m_hash[index].state == 0)
            {
                value = default(U);
                return false;
            }
            else if (m_hash[index].key == key)
            {
                value = m_hash[index].value;
                return true;
            }

            index = (index + 1) % m_hash.Length;
        }
    }

    public Boolean ContainsKey(char key)
    {
        U unused;

        return TryGetValue(key, out unused);
    }

    public void Add(char key, U value)
    {
        //////////////////////////////////////////////////////////////////////////
        // Make sure we are of sufficient size
        if (((m_entries * 3) / 2 + 1) >= m_hash.Length)
        {
            Grow();
        }
        //////////////////////////////////////////////////////////////////////////

        int index = ((int)key) % m_hash.Length;

        for (;;)
        {
            if (m_hash[index].state != 1)
            {
                break;
            }

            if (m_hash[index].key == key)
            {
                throw new ArgumentException("Duplicate key");
            }

            index = (index + 1) % m_hash.Length;
        }

        m_entries++;
        m_hash[index].key   = key;
        m_hash[index].value = value;
        m_hash[index].state = 1;
    }

    private void Grow()
    {
        KeyValuePair[] oldEntries = m_hash;

        m_hash    = new KeyValuePair[(oldEntries.Length + 2) * 2];
        m_entries = 0;

        for (int i = 0; i < oldEntries.Length; i++)
        {
            if (oldEntries[i].state == 1)
            {
                Add(oldEntries[i].key, oldEntries[i].value);
            }
        }
    }

    public U this[char key]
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
    }

    private KeyValuePair[] m_hash = s_empty;

    private static KeyValuePair[] s_empty = new KeyValuePair[0];

    private UInt32 m_entries = 0;
}
}
