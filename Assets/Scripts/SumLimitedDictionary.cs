/*
 * A serializable dictionary of float values that adds a descending-by-value view and a sum of its
 * values; its storage access and indexer defer to the base class.
 */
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
    public List<KeyValuePair<T, float>> asOrderedList
    {
        get
        {
            // A new sorted list is built on every access.
            return this.OrderByDescending(k => k.Value).ToList();
        }
    }

    public const float SumLimit = 1f;
    public const float MinValue = 0f;

    protected override void SetValue(float[] storage, int i, float value)
    {
        base.SetValue(storage, i, value);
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
