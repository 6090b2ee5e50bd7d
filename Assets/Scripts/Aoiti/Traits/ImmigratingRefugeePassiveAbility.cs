/*
 * Each turn, moves a refugee recruit's regiment toward a town it can settle in, or makes it
 * wander. Every action is queued on TestMoveArmy.commandQueue instead of running here. When
 * freeRoaming is set and FindANewHome picks a town, the recruit retires into it if already beside
 * it. Otherwise a move to a reachable cell next to the town is queued, followed by the retire
 * command. If both fail, it steps to a nearby unoccupied cell.
 */
using System.Linq;
using UnityEngine;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Utility;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Immigrating Pa.")]
    public class ImmigratingRefugeePassiveAbility : Ability, IBeginTurnAbility
    {
        /// <summary>
        /// When false, OnBeginTurnAbility skips the town search and only moves the regiment
        /// randomly.
        /// </summary>
        public bool freeRoaming = false;

        /// <summary>
        /// Search radius: FindANewHome expands by SearchSize - 1 and MoveRandomly by SearchSize /
        /// 2, so the default 6 gives 5 and 3.
        /// </summary>
        public int SearchSize = 6;
        public RetireActionAbility retireAbility;

        public void OnBeginTurnAbility(Recruit thisRecruit, int traitAge)
        {
            var myRegiment = thisRecruit.regiment;
            if (myRegiment == null || myRegiment.IsDestroyed()) { return; }

            // A failed search also falls through to the random move in the else branch.
            if (freeRoaming && FindANewHome(thisRecruit.regiment, SearchSize, traitAge, out var newHome))
            {
                // Because of short-circuiting, move-and-settle is tried only when the regiment is
                // not already close enough to retire.
                if (!SettleIfPossible(thisRecruit, newHome) && !MoveNSettleToTownIfPossible(thisRecruit, newHome))
                {
                    // Fallback step: the first cell in the recruit's neighbourhood, expanded once,
                    // where GetRegimentAt finds no regiment; First() needs at least one such cell.
                    var cmd = new MoveCommand(thisRecruit.regiment, thisRecruit.cell.Neighbours(true).ToList().Expand(1).Where(x => Aoiti.Parties.Regiment.GetRegimentAt(x) == null).First(), false, 40);
                    TestMoveArmy.commandQueue.Enqueue(cmd);
                }
            }
            else
            {
                MoveRandomly(thisRecruit.regiment);
            }
        }

        private MoveCommand MoveRandomly(Regiment regiment)
        {
            // The first cell of the shuffled area is queued, so the destination is a random cell
            // within the radius.
            foreach (var target in regiment.locatedCell.Neighbours(true).Expand(SearchSize / 2).Shuffle())
            {
                var cmd = new MoveCommand(regiment, target);

                if (cmd != null)
                {
                    TestMoveArmy.commandQueue.Enqueue(cmd);
                    return cmd;
                }
            }

            return null;
        }

        private bool SettleIfPossible(Recruit thisRecruit, Town newHome)
        {
            var expandedNewHome = newHome.locatedCell.NeighboursAsSet(true);

            // Immediate settling requires the regiment's cell to be in the set
            // NeighboursAsSet(true) returns for the town's cell.
            if (expandedNewHome.Contains(thisRecruit.regiment.locatedCell))
            {
                var retireCmd = new RetireActionAbility.RetireCommand(thisRecruit, newHome, retireAbility);
                TestMoveArmy.commandQueue.Enqueue(retireCmd);
                return true;
            }
            return false;
        }

        private bool MoveNSettleToTownIfPossible(Recruit thisRecruit, Town newHome)
        {
            // Picks the first cell around the town that the faction's perceived-map pathfinder
            // reports as available for this regiment.
            if (newHome.locatedCell.Neighbours(true, true).FirstOrNot(x =>
            {
                return MoveCommand.IsAvailable(thisRecruit.regiment, x, thisRecruit.regiment.party.faction.perceptedMap.OfficialPathfinderManager, true, out var belongsTo);
            }, out var lastStep))
            {
                // The move is enqueued before the retire command, so it is dequeued and run first.
                var moveCmd = new MoveCommand(thisRecruit.regiment, lastStep);
                TestMoveArmy.commandQueue.Enqueue(moveCmd);

                var retireCmd = new RetireActionAbility.RetireCommand(thisRecruit, newHome, retireAbility);
                TestMoveArmy.commandQueue.Enqueue(retireCmd);

                return true;
            }
            return false;
        }

        private bool IsTownEligible(Regiment regiment, Town town)
        {
            // This is the same reachability test MoveNSettleToTownIfPossible later uses to choose
            // the cell, so an eligible town always yields a target there.
            return town.IsSafeHeavenFor(regiment)
                && town.locatedCell.Neighbours(true, true).Any(x => MoveCommand.IsAvailable(regiment, x, regiment.party.faction.perceptedMap.OfficialPathfinderManager, true, out var belongsTo));
        }

        private bool FindANewHome(Regiment regiment, int SearchSize, int traitAge, out Town newHome)
        {
            newHome = null;
            if (regiment == null || regiment.IsDestroyed()) { return false; }
            var startLocation = regiment.locatedCell;

            // With traitAge 0, towns next to the start cell are skipped, so a new refugee must
            // leave its surroundings. The SearchSize parameter hides the field.
            foreach (var city in startLocation.Neighbours(true).Expand(SearchSize - 1).Where(x => Town.allTowns.ContainsKey(x) && (traitAge == 0 ? !startLocation.Neighbours(true, true).Contains(x) : true))
                                               .Select(x => Town.allTowns[x])
                                               .OrderBy(x => x.ownerFaction == Map.main.GetCellOwnerFaction(startLocation)))
            {
                if (IsTownEligible(regiment, city))
                {
                    newHome = city;
                    return true;
                }
            }
            newHome = null;
            return false;
        }
    }
}
