/*
 * At each end of turn, rolls at most one gift from a weighted table for the recruit's regiment,
 * but only when some listed transition gives the recruit a positive probability; a gift that
 * applies can then trigger that same transition.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using UnityEngine;
using Aoiti.UI;
using Aoiti.Maps;
using Aoiti.DataManagement;
using Aoiti.Parties;
using Aoiti.Industry;
using Aoiti.Factions;
using InventorySystem;
using Aoiti.Resources;
using TMPro;
using Zenject;
using Aoiti.Traits;
using SimplejSON;

using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Quaternion = UnityEngine.Quaternion;



[CreateAssetMenu(menuName = "GameCore/Abilities/Relic Abilities/new RandomGiftPassiveAbility", order = 1)]
public class RandomGiftPassiveAbility : Ability, IEndTurnAbility {

    [Header("Apply the transition upon successful gift")]
    public bool applyTransition = false;
    [Header("Only apply if at least one of these conditions are met")]
    public List<TraitTransition> conditions = new();

    [Header("Gifts and their probabilities")]
    [SerializeField]
    public List<ProbValPair<float, GiftData>> giftsLookupTable;
    [Serializable]
    public struct ProbValPair<T, V> { public T Probability; public V Value; }

    public void OnEndTurnAbility(Recruit thisRecruit, int traitAge) {
        // The first transition with positive probability is kept for later use; if none qualifies,
        // no roll happens.
        conditions.FirstOrNot(c => c.GetProbability(thisRecruit) > 0, out var condition);
        if (condition is null) {
            return;
        }
        var p = UnityEngine.Random.value;
        // The roll in [0,1] has each probability subtracted in turn: a roll of 0.5 against 0.3
        // then 0.4 gives 0.2, then -0.2, picking the second gift; a total below the roll picks
        // none.
        foreach (var kvp in giftsLookupTable) {
            p -= kvp.Probability;
            if (p <= 0) {
                if (kvp.Value.Apply(thisRecruit.regiment)) {
                    if (condition != null && applyTransition) {
                        condition.TryApply(thisRecruit);
                    }
                }
                break;
            }
        }
    }


}
