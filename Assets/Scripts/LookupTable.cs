/*
 * Turns a serializable dictionary into a step lookup: reading a key returns the value of the
 * largest stored key not above it, using a sorted key list that every write rebuilds.
 */
using System;
using System.Linq;
using System.Collections.Generic;


[System.Serializable]
public class LookupTable<T, V> : SerializableDictionary<T, V> where T : System.IComparable, System.IComparable<T>, System.IEquatable<T>
{
    /// <summary>
    /// Keys in ascending order, filled on first write or read.
    /// </summary>
    List<T> m_orderedKeys;
    protected override void SetValue(V[] storage, int i, V value)
    {
        base.SetValue(storage, i, value);
        m_orderedKeys = base.Keys.OrderBy(k => k).ToList();
    }
    
    protected override V GetValue(V[] storage, int i)
    {
        return base.GetValue(storage, i);
    }

    public override V this[T key]
    {
        get
        {
            T prevKey = default(T);
            bool found = false;
            if(m_orderedKeys == null)
                  m_orderedKeys = base.Keys.OrderBy(k => k).ToList();
            foreach (var currentKey in m_orderedKeys)
            {
                // Stops at the first key above the request; with keys 0, 10, 20 and a request of
                // 15, the loop keeps 10.
                if (currentKey.CompareTo(key) >= 0 && !currentKey.Equals(key))
                {
                    break;
                }

                prevKey = currentKey;
                found = true;
            }

            if (found)
            {
                return base[prevKey];
            }

            // Reached when the table is empty or every key is above the request.
            return default(V);
        }
        set
        {
            base[key] = value;
            m_orderedKeys = base.Keys.OrderBy(k => k).ToList();
        }

    }

}
