// Stand-in for SerializableHashSet<T> of the SerializableDictionary plug-in: a hash set that Unity can
// serialize (its items copied to an array around serialization).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SerializableHashSet<T> : ICollection<T>, IReadOnlyCollection<T>, ISerializationCallbackReceiver
{
    [SerializeField] HashSet<T> m_set;
    // filled only around serialization
    [SerializeField] T[] m_keys;

    public SerializableHashSet()
    {
        m_set = new HashSet<T>();
    }

    public SerializableHashSet(IEnumerable<T> items)
    {
        m_set = new HashSet<T>(items);
    }

    public int Count => m_set.Count;
    public bool IsReadOnly => false;

    public bool Add(T item) => m_set.Add(item);
    public bool Remove(T item) => m_set.Remove(item);
    public bool Contains(T item) => m_set.Contains(item);
    public void Clear() => m_set.Clear();
    public void CopyTo(T[] array, int arrayIndex) => m_set.CopyTo(array, arrayIndex);
    void ICollection<T>.Add(T item) => m_set.Add(item);

    public HashSet<T>.Enumerator GetEnumerator() => m_set.GetEnumerator();
    IEnumerator<T> IEnumerable<T>.GetEnumerator() => m_set.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => m_set.GetEnumerator();

    public void OnBeforeSerialize()
    {
        m_keys = new T[m_set.Count];
        m_set.CopyTo(m_keys);
    }

    public void OnAfterDeserialize()
    {
        if (m_keys == null)
        {
            return;
        }
        m_set = new HashSet<T>();
        foreach (T item in m_keys)
        {
            if (item != null)
            {
                m_set.Add(item);
            }
        }
        m_keys = null;
    }
}
