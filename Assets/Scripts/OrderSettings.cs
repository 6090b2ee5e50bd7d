/*
 * Maps traits to an order contribution and offers an obsolete sum over a town's recruits, where
 * each trait in a recruit's trait manager adds its table value (0 if absent).
 */
using System.Collections.Generic;
using Aoiti.Traits;
using AYellowpaper.SerializedCollections;
using UnityEngine;

public class OrderSettings : ScriptableObject
{
    public SerializableDictionary<Trait, float> traitToOrderContribution;

    [System.Obsolete("Decided against using Town.order")]
    public float CalculateOrder(Aoiti.Maps.Town town)
    {
        float value = 0;
        int citizens = 0;
        foreach(var r in town.allRecruits)
        {
            citizens += 1;

            foreach(var pair in r.traitManager)
            {
                value += traitToOrderContribution.GetValueOrDefault(pair.Key, 0);
            }
        }

        return value;
    }
}
