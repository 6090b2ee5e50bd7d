/*
 * Drives an AI-controlled faction's turn by walking each of its regiments in turn and queuing at
 * most a few commands on TestMoveArmy.commandQueue, awaiting the queue between steps. For each
 * regiment the priorities are: attack, then close in on a hostile regiment nearby, then heal or
 * seize a town it stands in, then shift to a nearby unoccupied land cell. A final attack attempt
 * follows when nothing was queued. AttackIfPossible and MoveCloserIfPossible each report whether
 * they queued a command so Initiate can skip lower-priority options.
 */
using System.Linq;
using UnityEngine;
using Aoiti.Factions;
using Aoiti.Parties;
using Aoiti.Traits;
using System.Threading.Tasks;
using NPOI.SS.Formula.Functions;
using Aoiti.Maps;
using Aoiti.Diplomacy;

namespace Aoiti.Factions
{
    public class SimpleAIDefender : AIBehaviour
    {
        public int minDistanceToPursue = 2;

        /// <summary>
        /// Loops over snapshots made with ToList, so the loops are unaffected if parties or
        /// regiments change while the awaited commands run.
        /// </summary>
        public override async Task Initiate(Faction player)
        {

            foreach (var party in player.parties.ToList())
            {
                if (party == null)
                    continue;

                foreach (var regiment in party.regiments.ToList())
                {
                    if (regiment == null)
                        continue;

                    // Regiments with no minimum action points left are skipped entirely, even for
                    // the attack checks.
                    if (regiment.availableMinActionPoints <= 0)
                        continue;


                    var _commandGiven = AttackIfPossible(regiment);
                    if (_commandGiven)
                        await AwaitCommandQueue();

                    //move closer to enemies
                    if (!_commandGiven)
                    {
                        _commandGiven = MoveCloserIfPossible(regiment);
                        if (_commandGiven)
                            await AwaitCommandQueue();
                    }

                    //do ai defender stuff
                    if (!_commandGiven && TownsManager.main.HasTownAt(regiment.locatedCell, out var _cityStanding))
                    {
                        //heal
                        {
                            foreach (var soldier in regiment.recruits)
                            {
                                // A soldier qualifies for healing below 80% of its type's maximum.
                                // For example, with maxHitpoints 100 a soldier at 79 qualifies and
                                // one at 80 does not. Every qualifying soldier with a usable
                                // HealAbility gets a command, so several may be queued in one
                                // pass.
                                if (soldier.remainingHitpoints < soldier.type.maxHitpoints * 0.8)
                                {
                                    if (soldier.allAbilities.FirstOrNot(out HealAbility _healAbility)
                                        && _healAbility.GetCommand(soldier, out var _command, out _, out _, out _))
                                    {
                                        TestMoveArmy.commandQueue.Enqueue(_command);
                                        _commandGiven = true;
                                    }
                                }
                            }
                        }


                        //seize city if possible
                        if (!_commandGiven)
                        {
                            //seize city if occupied
                            foreach (var soldier in regiment.recruits)
                            {
                                // Seizing is tried only when the town's owner differs from the
                                // regiment's faction. The loop stops after the first soldier whose
                                // SeizeControlAbility yields a command.
                                if (_cityStanding.ownerFaction != regiment.party.faction && soldier.allAbilities.FirstOrNot(out SeizeControlAbility _capAbi)
                            && _capAbi.GetCommand(soldier, out var _command, out _, out _, out _))
                                {
                                    if (_command != null)
                                        TestMoveArmy.commandQueue.Enqueue(_command);

                                    _commandGiven = true;
                                    break;
                                }




                            }
                        }
                    }





                    //advance towards best defensive position
                    if (!_commandGiven)
                    {
                        // Cells are compared against the defensive bonus of the regiment's current
                        // cell. Candidates come from the neighbour ring grown by Expand(2) and
                        // must be inside the map and on land.
                        var _bonus1 = Map.main.GetDefensiveBonusAt(regiment.locatedCell);
                        foreach (var neighbour in MapExtentions.Expand(regiment.locatedCell.Neighbours(includeSelf: false), 2))
                        {
                            if (Map.main.IsWithinMap(neighbour) && Map.main.IsLand(neighbour))
                            {
                                var _bonus2 = Map.main.GetDefensiveBonusAt(neighbour);
                                // Random.Range(0, 10) returns an integer from 0 to 9. A cell
                                // passes if that roll is at most the number of regiments connected
                                // to it, or if its bonus beats the current cell's. With no
                                // connected regiments it passes by chance 1 time in 10, and with
                                // nine or more it always passes. The first passing cell that no
                                // regiment occupies is chosen.
                                if (Random.Range(0, 10) <= Regiment.IterateAllRegiments().Count(x => x.IsConnectedTo(neighbour)) || _bonus2 > _bonus1)
                                {
                                    if (!Regiment.IterateAllRegiments().Any(x => x.locatedCell == neighbour))
                                    {
                                        TestMoveArmy.commandQueue.Enqueue(new MoveCommand(regiment, neighbour, ledBySelected: false, manueveringCost: 40));
                                        _commandGiven = true;
                                        break;
                                    }
                                }

                            }
                        }
                    }

                    // Awaited even when nothing was queued, before the fallback attack.
                    await AwaitCommandQueue();

                    if (!_commandGiven)
                        if (AttackIfPossible(regiment))
                            await AwaitCommandQueue();
                }
            }
        }

        /// <summary>
        /// Queues an attack on the first non-destroyed regiment, across all regiments, whose
        /// AttackCheck against this one includes the attackable flag.
        /// </summary>
        public bool AttackIfPossible(Regiment regiment)
        {
            if (regiment.IsDestroyed())
                return false;

            var target = Regiment.IterateAllRegiments().FirstOrDefault(x => x.IsDestroyed() == false && AttackCommand.AttackCheck(regiment, x).HasFlag(AttackCommand.AttackState.attackable));
            if (!target.IsDestroyed())
            {
                TestMoveArmy.commandQueue.Enqueue(new AttackCommand(regiment, target));

                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks for an enemy in the expanded neighbour ring and queues a move to a random cell
        /// beside it.
        /// </summary>
        public bool MoveCloserIfPossible(Regiment regiment)
        {
            Regiment _target = null;

            if (regiment.locatedCell.Neighbours(includeSelf: false)
                .Expand(2)
                .FirstOrNot(c =>
                {
                    var _r = Regiment.GetRegimentAt(c);

                    // Hostility is read from the other regiment's faction relations, keyed by this
                    // regiment's faction. A missing entry or a relation at or above AtPeace does
                    // not count as a target.
                    if (_r != null
                        && _r != regiment
                        && _r?.party.faction.relations.TryGetValue(regiment.party.faction, out var _relation) == true
                        && _relation.diplomatic < DiplomaticRelation.AtPeace)
                        return true;

                    return false;
                }, out var _resultCell)
                )
            {
                _target = Regiment.GetRegimentAt(_resultCell);
            }

            if (_target != null)
            {
                // The destination is any neighbour of the target, picked without checking whether
                // it is land, within the map or occupied.
                var destination = _target.locatedCell.Neighbours(includeSelf: false).GetRandomItem();

                TestMoveArmy.commandQueue.Enqueue(new MoveCommand(regiment, destination, ledBySelected: false, manueveringCost: 40));

                return true;
            }


            return false;
        }
    }
}
