/*
 * Computes a resistance will as a base score plus a fixed amount for each listed trait the recruit
 * holds, clamped to Limits. Only the recruit's own traits are used.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Maps;
using static Aoiti.Traits.ResistancePassiveAbility;
using System.Linq;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Simple Resistance Will Affector Pa.")]
    public class simpleResistanceWillAffectorPassiveAbility : Ability, IResistanceWillAffector
    {
        [Header("Base Will for Resistance Score")]
        public int baseScore = 0;
        [Header("Traits to Will for Resistance Score.\nThese traits simply get the score.")]
        public SerializableDictionary<Trait, int> TraitsToResistance = new SerializableDictionary<Trait, int>();
        public MinMaxInt Limits = new MinMaxInt(int.MinValue, int.MaxValue);

        public int GetResistanceWill(Recruit thisRecruit, Trait parentTrait, IEnumerable<Recruit> invaders)
        {
            int willToResist = baseScore;
            // Each listed trait is counted once through the intersection. For example, base 1 with
            // traits worth 3 and -5 sums to -1.
            foreach (var trait in thisRecruit.allTraits.Intersect(TraitsToResistance.Keys))
            {
                willToResist += TraitsToResistance[trait];
            }
            // Continuing the example, limits of 0 to 10 turn -1 into 0. The default limits leave
            // any sum unchanged.
            willToResist = Mathf.Clamp(willToResist, Limits.min, Limits.max);
            return willToResist;
        }
    }
}
