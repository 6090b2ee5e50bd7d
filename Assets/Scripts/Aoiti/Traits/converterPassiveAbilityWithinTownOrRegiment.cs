/*
 * Gives a recruit's trait a passive end-of-cycle chance to spread to one other recruit.
 * OnCycleEndAbility draws a random recruit nearby, or, when none are near and the converter is in
 * a town, from the next town on that town's first chained trade route, then calls TryConvert.
 * TryConvert applies blocker traits, takes a base probability from the matrix, adds trait bonuses
 * from GetConversionProbabilityBonus and rolls once. On success the target's matrix trait is
 * replaced by the converter's and the configured trait lists are applied.
 */
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Maps;
using Aoiti.Factions;
using System.Linq;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Conversion Pa.")]
    public class converterPassiveAbilityWithinTownOrRegiment : Ability, ICycleEndAbility
    {
        /// <summary>
        /// Used when the target holds no trait that is a key of the matrix.
        /// </summary>
        public float defaultConversionProbability = 0.005f;
        /// <summary>
        /// Keys are traits that can spread; values are read as [target's trait][converter's trait].
        /// </summary>
        public SerializableDictionary<Trait, SerializableDictionary<Trait, float>> baseConversionProbabilityMatrix;
        public SerializableDictionary<Trait, float> bonusProbabilitiesOfConverter;
        public SerializableDictionary<Trait, float> bonusProbabilitiesOfConvertee;
        public SerializableHashSet<Trait> blockersOfConvertee;
        public SerializableHashSet<Trait> blockersOfConverter;
        public List<Trait> traitsToRemoveUponSuccessfulConversion;
        public List<Trait> traitsToAddUponSuccessfulConversion;
        public int minTraitAge = 1;
        public void OnCycleEndAbility(Recruit converterRecruit, int traitAge)
        {
            // Traits held for fewer cycles than minTraitAge do nothing.
            if (traitAge < minTraitAge) return;
            var acc = converterRecruit.GetRecruitsInVicinity(true, true).ToList();
            if (!acc.Any() && converterRecruit.town) {
                var thisTown = converterRecruit.town;
                if (thisTown.chainedTradeRouteMerchants.FirstOrNot(out var theMerchant)
                    && GameManager.main.tradeManager.MerchantToChainedRoute.TryGetValue(theMerchant, out var route)) {
                    // If this town is not among the waypoints, FindIndex gives -1, so the check
                    // below passes and waypoint 0's town is used.
                    var myPos = route.waypoints.FindIndex(x => x.town == thisTown);
                    if (myPos < route.waypoints.Count - 1) {
                        Town nextTown = route.waypoints[myPos + 1].town;
                        acc.AddRange(nextTown.allRecruits);
                    }
                }
            }
            if (!acc.Any()) return;
            Recruit targetRecruit = acc.GetRandomItem();
            // The draw can return the converter itself; that or a dead recruit ends this cycle's
            // attempt without redrawing.
            if (targetRecruit != converterRecruit && !targetRecruit.died)
                TryConvert(converterRecruit, targetRecruit, out float pr);
        }

        /// <summary>
        /// With apply false only the probability is computed, with no roll and no trait change.
        /// </summary>
        public bool TryConvert(Recruit converterRecruit, Recruit targetRecruit, out float probability, bool apply=true)
        {
            probability = 0;
            if (converterRecruit.allTraits.Intersect(blockersOfConverter).Any() || targetRecruit.allTraits.Intersect(blockersOfConvertee).Any()) return false;
            // Only the first matrix trait the converter holds is used.
            if (converterRecruit.allTraits.Intersect(baseConversionProbabilityMatrix.Keys).FirstOrNot(out var converterTrait))
            {
                float _prob = defaultConversionProbability;
                if (targetRecruit.allTraits.Intersect(baseConversionProbabilityMatrix.Keys).FirstOrNot(out var convertedTrait))
                {
                    // Recruits sharing the same spreading trait never convert each other.
                    if (converterTrait == convertedTrait) return false;
                    _prob = baseConversionProbabilityMatrix[convertedTrait][converterTrait];
                }
                float probBonus = GetConversionProbabilityBonus(targetRecruit, converterRecruit);
                probability = _prob + probBonus;
                // Example: base 0.005, convertee bonus 0.01 and converter bonus 0.02 give 0.035, a
                // 3.5% chance.
                if (apply && Random.Range(0, 1f) < _prob + probBonus)
                {
                    // The old trait is removed before AddTrait, so if AddTrait fails the target
                    // keeps neither and false is returned.
                    if(convertedTrait) targetRecruit.traitManager.Remove(convertedTrait);
                    if (targetRecruit.AddTrait(converterTrait))
                    {
                        targetRecruit.traitManager.RemoveAll(traitsToRemoveUponSuccessfulConversion);
                        targetRecruit.traitManager.AddAll(traitsToAddUponSuccessfulConversion);
                        return true;
                    }
                }
            }
            return false;
        }
        public float GetConversionProbabilityBonus(Recruit from, Recruit to)
        {
            float total = 0f;
            // In TryConvert, from is the target, so convertee bonuses are summed over its traits
            // and converter bonuses over the converter's.
            foreach (var ret in from.allTraits)
            {
                total += bonusProbabilitiesOfConvertee.GetValueOrDefault(ret, 0f);
            }
            foreach (var ret in to.allTraits)
            {
                total += bonusProbabilitiesOfConverter.GetValueOrDefault(ret, 0f);
            }
            return total;
        }
    }
}
