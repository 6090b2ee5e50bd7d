// Stand-in for the SerializableDictionary plug-in as the project customised it: a dictionary that Unity can
// serialize (keys and values arrays filled around serialization), with a virtual indexer and a protected m_dict.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public abstract class SerializableDictionaryBase
{
    /// <summary>The dictionary type of m_dict; subclasses may build a new one.</summary>
    protected class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
    {
        public Dictionary() { }
        public Dictionary(IDictionary<TKey, TValue> dict) : base(dict) { }
    }
}

[Serializable]
public abstract class SerializableDictionaryBase<TKey, TValue, TValueStorage> : SerializableDictionaryBase,
    IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>, ISerializationCallbackReceiver
{
    [SerializeField] protected Dictionary<TKey, TValue> m_dict;
    // filled only around serialization; m_dict holds the data the rest of the time
    [SerializeField] TKey[] m_keys;
    [SerializeField] TValueStorage[] m_values;

    protected SerializableDictionaryBase()
    {
        m_dict = new Dictionary<TKey, TValue>();
    }

    protected SerializableDictionaryBase(IDictionary<TKey, TValue> dict)
    {
        m_dict = new Dictionary<TKey, TValue>(dict);
    }

    protected abstract TValue GetValue(TValueStorage[] storage, int i);
    protected abstract void SetValue(TValueStorage[] storage, int i, TValue value);

    public void OnBeforeSerialize()
    {
        int n = m_dict.Count;
        m_keys = new TKey[n];
        m_values = new TValueStorage[n];
        int i = 0;
        foreach (KeyValuePair<TKey, TValue> pair in m_dict)
        {
            m_keys[i] = pair.Key;
            SetValue(m_values, i, pair.Value);
            i++;
        }
    }

    public void OnAfterDeserialize()
    {
        if (m_keys == null || m_values == null)
        {
            return;
        }
        m_dict = new Dictionary<TKey, TValue>();
        int n = Math.Min(m_keys.Length, m_values.Length);
        for (int i = 0; i < n; i++)
        {
            if (m_keys[i] != null)
            {
                m_dict[m_keys[i]] = GetValue(m_values, i);
            }
        }
        m_keys = null;
        m_values = null;
    }

    public virtual TValue this[TKey key]
    {
        get => m_dict[key];
        set => m_dict[key] = value;
    }

    public ICollection<TKey> Keys => m_dict.Keys;
    public ICollection<TValue> Values => m_dict.Values;
    IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => m_dict.Keys;
    IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => m_dict.Values;
    public int Count => m_dict.Count;
    public bool IsReadOnly => false;

    public void Add(TKey key, TValue value) => m_dict.Add(key, value);
    public bool ContainsKey(TKey key) => m_dict.ContainsKey(key);
    public bool Contains(TKey key) => m_dict.ContainsKey(key);
    public bool Remove(TKey key) => m_dict.Remove(key);
    public bool TryGetValue(TKey key, out TValue value) => m_dict.TryGetValue(key, out value);
    public void Clear() => m_dict.Clear();
    // instance methods: the game calls them in files that do not import System.Collections.Generic
    public TValue GetValueOrDefault(TKey key) => m_dict.TryGetValue(key, out TValue value) ? value : default;
    public TValue GetValueOrDefault(TKey key, TValue defaultValue) => m_dict.TryGetValue(key, out TValue value) ? value : defaultValue;

    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)m_dict).Add(item);
    bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)m_dict).Contains(item);
    bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)m_dict).Remove(item);
    void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)m_dict).CopyTo(array, arrayIndex);

    public System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator GetEnumerator() => m_dict.GetEnumerator();
    IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => m_dict.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => m_dict.GetEnumerator();
}

[Serializable]
public class SerializableDictionary<TKey, TValue> : SerializableDictionaryBase<TKey, TValue, TValue>
{
    public SerializableDictionary() { }
    public SerializableDictionary(IDictionary<TKey, TValue> dict) : base(dict) { }

    protected override TValue GetValue(TValue[] storage, int i) => storage[i];
    protected override void SetValue(TValue[] storage, int i, TValue value) => storage[i] = value;
}

[Serializable]
public class SerializableDictionary<TKey, TValue, TValueStorage> : SerializableDictionaryBase<TKey, TValue, TValueStorage>
    where TValueStorage : SerializableDictionary.Storage<TValue>, new()
{
    public SerializableDictionary() { }
    public SerializableDictionary(IDictionary<TKey, TValue> dict) : base(dict) { }

    protected override TValue GetValue(TValueStorage[] storage, int i) => storage[i] == null ? default : storage[i].data;
    protected override void SetValue(TValueStorage[] storage, int i, TValue value) => storage[i] = new TValueStorage { data = value };
}

// `SerializableDictionary.Storage<T>` and `using SerializableDictionary.Scripts;` both name a namespace, which can
// live beside the generic classes SerializableDictionary<,> (a non-generic class of that name could not).
namespace SerializableDictionary
{
    /// <summary>Holds one value of a SerializableDictionary whose values Unity cannot serialize directly (lists, arrays).</summary>
    [Serializable]
    public class Storage<T>
    {
        [SerializeField] public T data;
    }
}

// named only in usings; a namespace reaches the game only through a type in it
namespace SerializableDictionary.Scripts
{
    internal static class NamespaceMarker { }
}
