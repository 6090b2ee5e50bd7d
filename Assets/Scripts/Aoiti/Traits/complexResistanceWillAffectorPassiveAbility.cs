/*
 * Computes how strongly a recruit resists invaders. It starts from a base score. It can optionally
 * average in a per-invader bonus or penalty that depends on whether each invader shares the given
 * trait, and then clamps the result. It can also multiply the result by factors for booster traits
 * the recruit holds.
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
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Complex Resistance Will Affector Pa.")]
    public class complexResistanceWillAffectorPassiveAbility : Ability, IResistanceWillAffector
    {
        [Header("Base Will for Resistance Score")]
        public int baseScore = 0;
        [Header("Add or substract scores if the trait is shared with the invaders.")]
        public bool checkForSimilarity;
        public int PenaltyForSharing;
        public int BonusForNotSharing;
        /// <summary>
        /// Only enforced inside the similarity branch.
        /// </summary>
        public MinMaxInt Limits = new MinMaxInt(int.MinValue, int.MaxValue);
        public SerializableDictionary<Trait, float> boosterTraits = new SerializableDictionary<Trait, float>();
        [Header("if the recruit includes these traits the effect is multiplied by. This is applied AFTER limits.")]
        public bool multiplyByBoosters;

        public int GetResistanceWill(Recruit thisRecruit, Trait thisTrait, IEnumerable<Recruit> invaders)
        {
            int willToResist = baseScore;
            if (checkForSimilarity)
            {
                invaders.ToList().ForEach(rec => willToResist += rec.HasTrait(thisTrait) ? PenaltyForSharing : BonusForNotSharing);
                // The base score is also divided here, and integer division truncates toward zero.
                // For example, with base 0 and 3 invaders, 2 sharing at -4 and 1 not sharing at
                // +6, the total is -2 and -2 / 3 gives 0.
                willToResist /= invaders.Count();
                willToResist = Mathf.Clamp(willToResist, Limits.min, Limits.max);
            }
            if (multiplyByBoosters)
            {
                // Boosters are applied after the clamp, so the result can end up outside Limits.
                // Each multiplication truncates to int before the next one.
                foreach (var matchedTrait in thisRecruit.allTraits.Intersect(boosterTraits.Keys))
                {
                    willToResist = (int)(willToResist*boosterTraits[matchedTrait]);
                }
            }
            
            return willToResist;
        }
    }
}
