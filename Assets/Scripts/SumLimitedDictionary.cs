using System.Collections.Generic;
using System.Linq;
using Aoiti.Factions;
using Debug = UnityEngine.Debug;
using Aoiti.Diplomacy;
using System;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.Maps;
using Aoiti.Buildings;
using Random = UnityEngine.Random;

[Serializable]
public class SumLimitedDictionary<T> : SerializableDictionary<T, float>
{
    List<KeyValuePair<T, float>> m_orderedList;
    public List<KeyValuePair<T, float>> asOrderedList
    {
        get
        {
            m_orderedList = this.OrderByDescending(k => k.Value).ToList();
            return m_orderedList;
        }
    }

    public const float SumLimit = 1f;
    public const float MinValue = 0f;

    protected override void SetValue(float[] storage, int i, float value)
    {
        base.SetValue(storage, i, value);
        m_orderedList = this.OrderByDescending(k => k.Value).ToList();
    }
    protected override float GetValue(float[] storage, int i)
    {
        return base.GetValue(storage, i);
    }
    public float ValuesSummed()
    {
        return Values.Sum();
    }
    public override float this[T key] => base[key];
}
