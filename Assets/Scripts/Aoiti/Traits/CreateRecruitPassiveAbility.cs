/*
 * Runs at the end of each cycle and can spawn a child recruit from this recruit. OnCycleEndAbility
 * filters on trait age and, optionally, on being in a town, then calls CreateNewCitizen. That
 * method lets baseTransition decide whether a birth happens, looks up the child's type from the
 * parent's type, and places the child in the parent's town or regiment. The child then gets the
 * fixed trait list plus any carry-list traits that the parent holds.
 */
using UnityEngine;
using Aoiti.Parties;
using System.Linq;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Create Recruit Pa.")]
    public class CreateRecruitPassiveAbility : Ability, ICycleEndAbility
    {
        /// <summary>
        /// When true, recruits outside a town never reach CreateNewCitizen, so the regiment branch
        /// there is only used when this is false.
        /// </summary>
        public bool onlyInTown = true;
        public int minTraitAge = 1;
        public TraitTransition baseTransition;
        [Header("One of these are picked to generate the new recruit.")]
        public SerializableDictionary<RecruitType, RecruitType> recruitTypesToPickFrom;
        [Header("These traits are added to the child.")]
        public Trait[] traitsToAddToChild;
        [Header("Any of these traits found in parent will be copied to the child.")]
        public Trait[] traitsToCarryToChild;

        public void OnCycleEndAbility(Recruit thisRecruit, int traitAge)
        {
            // With the default of 1, the cycle in which the trait's age is 0 is skipped.
            if (traitAge < minTraitAge) return;
            if(onlyInTown && (! thisRecruit.town)) return;
            CreateNewCitizen(thisRecruit);
        }

        public bool CreateNewCitizen(Recruit parentCandidate)
        {
            if (parentCandidate.town)
            {
                // A birth happens only if the transition applies to the parent, which makes it the
                // real gate on reproduction.
                if (baseTransition.TryApply(parentCandidate, 0f))
                {
                    // The child's type comes from a lookup keyed by the parent's type, not from a
                    // random pick.
                    var child = Recruit.NewRecruit(recruitTypesToPickFrom[parentCandidate.type], parentCandidate.town, false);
                    child.traitManager.AddAll(traitsToAddToChild);
                    // Only traits that are both on the parent and in traitsToCarryToChild are
                    // copied.
                    child.traitManager.AddAll(parentCandidate.allTraits.Intersect(traitsToCarryToChild));
                    return true;
                }
            }
            else if(parentCandidate.regiment && parentCandidate.regiment.recruits.Length < 3)
            {
                if (baseTransition.TryApply(parentCandidate, 0f))
                {
                    var child = Recruit.NewRecruit(recruitTypesToPickFrom[parentCandidate.type], parentCandidate.regiment, true);
                    child.traitManager.AddAll(traitsToAddToChild);
                    child.traitManager.AddAll(parentCandidate.allTraits.Intersect(traitsToCarryToChild));
                    return true;
                }
            }
            // Returned when the recruit has neither town nor a small enough regiment, or when the
            // transition did not apply.
            return false;
        }
    }
}
