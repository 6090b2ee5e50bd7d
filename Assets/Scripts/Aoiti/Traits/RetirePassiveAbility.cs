/*
 * Lets a recruit desert at the end of a cycle when it stands on land, has few enough remaining
 * discipline points and has held the trait long enough. The cell must belong to a town and the
 * configured transition must apply. Only then is the desertion reported and the recruit retired
 * into that town, with a trait set built from the lists below.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.UI;
using PrivaDex;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aoiti.Traits
{

    [CreateAssetMenu(menuName = "GameCore/Abilities/new Retire Pa.")]
    public class RetirePassiveAbility : Ability, ICycleEndAbility
    {

        public TraitTransition transition;
        public int scanRangeForATown = 5;
        public int minTraitAge = 1;
        /// <summary>
        /// Inclusive upper bound: a recruit with more remaining discipline points never deserts.
        /// </summary>
        public int maxDisciplinePoints = 10;
        [Header("traits to be added to the retiree")]
        public List<Trait> traitsToBeAddedToTheRetiree;
        [Header("traits to be kept in the retiree")]
        public List<Trait> traitsToBeKeptInTheRetiree;
        [Header("keep all old traits:")]
        public bool keepAllOldTraits;
        [Tooltip("Cannot override 'TraitsToBeKeptInTheRetiree'")]
        public List<Trait> traitsToBeRemovedFromRetiree;

        public void OnCycleEndAbility(Recruit thisRecruit, int traitAge)
        {
            if (thisRecruit.regiment != null && thisRecruit && !thisRecruit.died && Map.main.IsLand(thisRecruit.cell) && thisRecruit.remainingDisciplinePoints <= maxDisciplinePoints && traitAge >= minTraitAge)
            {
                var nearestTown = Map.main.GetCellOwnerTown(thisRecruit.cell);
                // The transition is tried only once an owning town is found.
                if (nearestTown != null && transition.TryApply(thisRecruit))
                {
                    EventReporter.ReportMessage(color: MoreColors.pastelOrange, actingFaction: thisRecruit.faction, actingMessage: (string)new SmartString((System.FormattableString)$"{thisRecruit.type.name} has chosen to desert."),
                    bringUI: true, eventSprite: "citizen");
                    EventReporter.LogPersonalHistory(thisRecruit, "Has deserted.".SKTranslateFromString());
                    moveToTown(thisRecruit, nearestTown);
                }
            }
        }

        private void moveToTown(Recruit thisRecruit, Town nearestTown)
        {
            // Traits are read from the recruit before it retires. Kept traits are added before the
            // removal filter runs, so the removal list cannot take them out. Traits that come up
            // twice are rejected by TraitManager.Add.
            var traits = thisRecruit.allTraits;
            var retiree = thisRecruit.RetireAt(nearestTown);
            retiree.traitManager.AddAll(traitsToBeAddedToTheRetiree);
            retiree.traitManager.AddAll(traits.Intersect(traitsToBeKeptInTheRetiree));
            if (keepAllOldTraits)
                retiree.traitManager.AddAll(traits.Except(traitsToBeRemovedFromRetiree));
        }
    }
}
