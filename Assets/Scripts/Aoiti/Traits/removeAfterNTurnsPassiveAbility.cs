/*
 * Passive ability that, at cycle end, removes the configured trait from the recruit once the
 * supplied trait age reaches a threshold.
 */
using Aoiti.Parties;
using UnityEngine;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Remove after n turns Pa.")]
    public class removeAfterNTurnsPassiveAbility : Ability, ICycleEndAbility
    {
        public int minAgeToRemove;
        [Tooltip("the trait to remove with min age. Note that it doesnt check age if trait is other than source trait.")]
        public Trait traitToRemove;

        public void OnCycleEndAbility(Recruit thisRecruit, int traitAge)
        {
            // The age compared is the one passed in for the owning trait, so with minAgeToRemove 3
            // removal starts on the call with age 3.
            if (traitAge >= minAgeToRemove)
            {
                thisRecruit.traitManager.Remove(traitToRemove);
            }
        }
    }
}
