/*
 * At the start of each turn, a resistance recruit with no hostile regiment near it queues one
 * command: retire if it can, otherwise seize control. A regiment counts as hostile when the
 * recruit's faction's relation to it is below Neutral, and any hostile regiment in range makes the
 * recruit skip the turn.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Parties;
using System.Linq;
using Aoiti.Maps;
using Aoiti.Factions;
using Aoiti.Diplomacy;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Resistance Pa.")]
    public class ResistancePassiveAbility : Ability, IBeginTurnAbility
    {
        public interface IResistanceWillAffector
        {
            int GetResistanceWill(Recruit thisRecruit, Trait parentTrait, IEnumerable<Recruit> invaders);
        }

        [SerializeField] private RetireActionAbility retireAbility;
        [SerializeField] private SeizeControlAbility seizeAbility;
        [SerializeField] private int checkForEnemyRange;

        /// <summary>
        /// Checks the recruit's neighbourhood, own cell included, passed through
        /// Expand(checkForEnemyRange - 1). A relation value that is not a Relation counts as not
        /// hostile.
        /// </summary>
        public void OnBeginTurnAbility(Recruit thisRecruit, int traitAge)
        {
            // if can: retire or plunder.
            if (thisRecruit.cell.Neighbours(includeSelf: true).Expand(checkForEnemyRange - 1).Any(x =>
            {
                var reg = Regiment.GetRegimentAt(x);
                if (reg != null)
                {
                    if (thisRecruit.faction.relations[reg.party.faction] is Relation rel)
                    {
                        return (int)rel.diplomatic < (int)DiplomaticRelation.Neutral;
                    }
                    return false;
                }
                return false;
            })) { return; }

            // Seizing is tried only when retiring is not possible, so at most one command is
            // queued per turn.
            if (retireAbility.GetCommand(thisRecruit, out Command retire, out var resultMsg, out _, out _))
            {
                TestMoveArmy.commandQueue.Enqueue(retire);
            }
            else if (seizeAbility.GetCommand(thisRecruit, out Command plunder, out resultMsg, out _, out _))
            {
                TestMoveArmy.commandQueue.Enqueue(plunder);
            }
        }
    }
}
