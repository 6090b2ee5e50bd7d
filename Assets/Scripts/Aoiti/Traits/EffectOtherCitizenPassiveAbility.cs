/*
 * Runs once per cycle end for a host recruit that carries this ability, and only after the
 * ability's trait has reached minTraitAge. It walks the configured conditions and rolls each one's
 * chance. It then rewrites the traits of the first N matching citizens: exchanges, then removals,
 * then additions, followed by the optional success event. The host recruit's own trait lists are
 * applied only if at least one target's traits actually changed.
 */
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Maps;
using System.Linq;
using Aoiti.Factions;
using Aoiti.UI;
using Aoiti.Abilities;
using System;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Effect Others Pa.")]
    public class EffectOtherCitizenPassiveAbility : Ability, ICycleEndAbility
    {
        [Header("Applies to N number of matches")]
        public int applyToFirstNMatchingTargets = 1;
        public int minTraitAge = 1;
        [Header("effects only the citizens living in town")]
        public float baseProbability;
        [Header("exclude the condition if any of the required traits are also in the host recruit")]
        public bool excludeConditionIfSharingTraitWithHostRecruit;
        public TraitTransition.TraitCondition[] Conditions;
        [Header("Does it check the next condition if succesful match?")]
        public bool stopAtFirstConditionMatch;
        [Header("Traits to change from and to")]
        public SerializableDictionary<Trait, Trait> traitExchangesForTarget;
        public Trait[] traitsToAddOnSuccessForTarget;
        public Trait[] traitsToRemoveOnSuccessForTarget;
        public Trait[] traitsToRemoveOnSuccessInHostRecruit;
        public Trait[] traitsToAddOnSuccessInHostRecruit;
        [Serializable] public class OnEventCall<T0> : SerializableStaticEvent<T0>
        {
        }
        public OnEventCall<Recruit> onSuccessCall;

        public void OnCycleEndAbility(Recruit thisRecruit, int traitAge)
        {
            if (traitAge < minTraitAge) return;
            int victims = 0;
            var allTraits = thisRecruit.allTraits;
            foreach (var condition in Conditions)
            {
                // A condition is skipped when the host itself holds any trait that the condition
                // requires.
                if (excludeConditionIfSharingTraitWithHostRecruit
                    && condition.requiredTraitAndMinAges.Keys.Intersect(allTraits).Any())
                    continue;
                // The roll happens only when the combined chance is below 1. For example, a base
                // of 0.3 plus a contribution of 0.2 gives 0.5, and a roll of 0.7 skips the
                // condition.
                if (baseProbability + condition.probabilityContribution < 1f
                    && UnityEngine.Random.Range(0f, 1f) > baseProbability + condition.probabilityContribution)
                    continue;
                if (condition.GetMatches(thisRecruit, out var output) <= 0)
                    continue;
                // A value of zero or less means every match. For example, N = 1 with three matches
                // changes only output[0].
                var count = applyToFirstNMatchingTargets > 0 ? Math.Min(applyToFirstNMatchingTargets, output.Count) : output.Count;
                for (int j = 0; j < count; j++)
                {
                    bool effected = false;
                    var oneOfTheMatch = output[j];
                    // ToList snapshots the shared traits before the removals and additions below
                    // change this target's traits.
                    foreach (var item in oneOfTheMatch.allTraits.Intersect(traitExchangesForTarget.Keys).ToList())
                    {
                        // Each call sits left of `||`, so it still runs when effected is already
                        // true.
                        effected = oneOfTheMatch.traitManager.Remove(item) || effected;
                        if (traitExchangesForTarget.TryGetValue(item, out var result) && result != null)
                        {
                            effected = oneOfTheMatch.traitManager.Add(result) || effected;
                        }
                    }
                    effected = oneOfTheMatch.traitManager.RemoveAll(traitsToRemoveOnSuccessForTarget) || effected;
                    effected = oneOfTheMatch.traitManager.AddAll(traitsToAddOnSuccessForTarget) || effected;
                    if (onSuccessCall.targetType != null)
                    {
                        onSuccessCall.Invoke(oneOfTheMatch);
                    }
                    // A target counts as a victim only if its traits changed; the success call
                    // above fires either way.
                    if (effected) victims++;
                }
                // The loop ends after the first condition that passed its roll and had matches,
                // even if no target changed.
                if (stopAtFirstConditionMatch)
                    break;
            }
            if (victims > 0)
            {
                thisRecruit.traitManager.RemoveAll(traitsToRemoveOnSuccessInHostRecruit);
                thisRecruit.traitManager.AddAll(traitsToAddOnSuccessInHostRecruit);
            }
        }
    }
}
