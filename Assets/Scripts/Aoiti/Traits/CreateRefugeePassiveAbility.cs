/*
 * At end of turn, if the trait transition succeeds on the recruit, the recruit is converted to its
 * refugee type and placed alone in a new regiment of a new party owned by the civilian faction.
 * The steps run in this order: pick a spawn position near the recruit's town or regiment, create
 * the party, convert the recruit, copy the transition's success traits onto it, then create the
 * regiment on a land cell around that position.
 */
using System.Linq;
using Aoiti.Maps;
using Aoiti.Parties;
using UnityEngine;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Create Immigrant Pa.")]
    public class CreateRefugeePassiveAbility : Ability, IEndTurnAbility
    {
        /// <summary>
        /// The whole effect is gated on TryApply returning true, and its traitsToAddOnSuccess are
        /// copied onto the refugee.
        /// </summary>
        public TraitTransition traitTransition;

        /// <summary>
        /// When true, the position is a random neighbour of the home cell, and onlyOnLand limits
        /// that pick to land neighbours. When false, the home cell itself is used.
        /// </summary>
        public bool createNearby = true;
        public bool onlyOnLand = true;

        public void OnEndTurnAbility(Recruit thisRecruit, int traitAge)
        {
            if (traitTransition.TryApply(thisRecruit))
            {
                // where to add new refugee?
                Vector3Int pos;
                // A town takes precedence over a regiment. A recruit with neither is left
                // unchanged.
                if (thisRecruit.town)
                {
                    pos = createNearby ? (onlyOnLand ? thisRecruit.town.locatedCell.Neighbours(true).Where(x => Map.main.IsLand(x)).ToList().GetRandomItem()
                                                     : thisRecruit.town.locatedCell.Neighbours(true).GetRandomItem())
                                       : thisRecruit.town.locatedCell;
                }
                else if (thisRecruit.regiment)
                {
                    pos = createNearby ? (onlyOnLand ? thisRecruit.regiment.locatedCell.Neighbours(true).Where(x => Map.main.IsLand(x)).ToList().GetRandomItem()
                                                     : thisRecruit.regiment.locatedCell.Neighbours(true).GetRandomItem())
                                       : thisRecruit.regiment.locatedCell;
                }
                else
                {
                    return;
                }

                // Create Refugee
                var faction = GameManager.main.civilianState;
                Party party = Party.CreateParty(faction);

                // The recruit's type decides what it becomes. A type with no refugee type yields
                // no refugee.
                var refugeeProfile = thisRecruit.type.onRefugeeRecruitType;
                if (refugeeProfile == null) { return; }

                Recruit refugee = thisRecruit.ConvertTo(refugeeProfile, false);

                // add birth mark
                refugee.traitManager.AddAll(traitTransition.traitsToAddOnSuccess);

                // The regiment goes on the first land cell in pos.Neighbours(true, true), not on
                // pos directly.
                Regiment.CreateRegiment(party, pos.Neighbours(true, true).Where(x => Map.main.IsLand(x)).First(), new[] { refugee });
            }
        }
    }
}
