/*
 * At the end of each cycle, once the trait is old enough, scores how a recruit differs from the
 * recruits around it. It then uses a lookup table to map that score to a trait. The table's traits
 * are handled as a group: a null result removes them all, and a new result replaces them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aoiti.Maps;
using Aoiti.Parties;
using UnityEngine;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Similarity-based Transition Pa.")]
    public class similarityBasedTransitionPassiveAbility : Ability, ICycleEndAbility
    {
        public int minTraitAge = 1;
        
        public DiscriminationSettings discriminationSettings;
        public LookupTable<float, Trait> discriminationScoreToTraitLookupTable;

        public void OnCycleEndAbility(Recruit thisRecruit, int traitAge)
        {
            if (traitAge < minTraitAge) { return; }

            List<Recruit> allOtherRecruits = new();
            // A recruit in a town is compared with the whole town, otherwise with its regiment;
            // with neither, the list stays empty.
            if (thisRecruit.town)
            {
                allOtherRecruits = thisRecruit.town.allRecruits.ToList();
            }
            else if (thisRecruit.regiment)
            {
                allOtherRecruits = thisRecruit.regiment.recruits.ToList();
            }
            // The recruit is taken out so the score reflects only the others.
            allOtherRecruits.Remove(thisRecruit);

            float discriminationScore = discriminationSettings.CalculateDiscriminationScore(thisRecruit, allOtherRecruits);
            Trait selectedTrait = discriminationScoreToTraitLookupTable[discriminationScore];

            if (selectedTrait == null)
            {
                thisRecruit.traitManager.RemoveAll(discriminationScoreToTraitLookupTable.Values);
                return;
            }

            // Already holding the selected trait leaves every trait unchanged, including any other
            // table traits.
            if (thisRecruit.allTraits.Contains(selectedTrait))
            {
                return;
            }

            // remove old traits -> add new traits
            thisRecruit.traitManager.RemoveAll(discriminationScoreToTraitLookupTable.Values);
            // The add comes after RemoveAll, which strips every table trait, the selected one
            // among them.
            thisRecruit.traitManager.Add(selectedTrait);
        }
    }
}
