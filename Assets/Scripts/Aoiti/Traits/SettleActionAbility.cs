/*
 * Lets a recruit leave its regiment and become a town resident, either by joining a town in its
 * regiment's vicinity or by founding a new town on its own cell. GetCommand tries joining first,
 * then founding, and returns the matching command. Each command re-runs its check when executed,
 * so it fails if the recruit's situation changed after it was offered. Founding is checked for
 * land, nearby required resources and distance to town-owned cells. Its self-sufficiency estimate
 * comes from harvests of unowned resource cells in the theoretical town vicinity. Both paths end
 * in MoveToTown, which retires the recruit into the town and decides which traits carry over.
 */
using System;
using System.Collections.Generic;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using UnityEngine;
using UnityEngine.Tilemaps;
using Aoiti.Extensions;
using EasyButtons;
using System.Linq;
using UltEvents;
using Aoiti.Factions;
using CoreExtentions;
using Aoiti.UI;
using PrivaDex;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Settle Aa.")]
    public class SettleActionAbility : ActionAbility
    {
        /// <summary>
        /// Action points needed for either path. GetRequirementDesc also reports this value as the
        /// requirement.
        /// </summary>
        public int ActionCost;
        /// <summary>
        /// Painted on the highlighter map over each vicinity cell of a prospective town.
        /// </summary>
        public Tile highlighterTile;

        [Header("Founding a new town")]
        public bool canFoundNewTown = false;
        /// <summary>
        /// If non-empty, at least one neighbour of the recruit's cell must hold one of these
        /// resources, as the faction perceives the map. Empty means no constraint.
        /// </summary>
        public SerializableHashSet<ResourceType> mustBeNextToResources;
        /// <summary>
        /// Values 0 or 1 check only the recruit's cell and its neighbours for town ownership.
        /// Larger values pass value - 1 to Expand, so 3 gives Expand(2).
        /// </summary>
        public int minDistanceToNearestOwnedLand = 0;
        /// <summary>
        /// Optional road laid on the founding cell. Null leaves the road layer untouched.
        /// </summary>
        public roadTile roadTileToAdd;

        [Header("Immigrating to existing town")]
        public bool canImmigrateToExistingTown = false;
        /// <summary>
        /// When false, only towns owned by the regiment's party faction can be joined.
        /// </summary>
        public bool canSettleForeignTown;

        [Header("Settling changes")]
        public Trait[] traitsToBeKeptInTheRetiree;
        public Trait[] traitsToBeAddedToTheRetiree;
        /// <summary>
        /// Adds every trait flagged keepWhenRetired except those in traitsToBeRemovedFromRetiree.
        /// That removal list only matters when this is true.
        /// </summary>
        public bool keepAllTransferableTraits = false;
        public Trait[] traitsToBeRemovedFromRetiree;

        public override Requirements GetRequirementDesc() => new Requirements(null, 0, ActionCost);


        /// <summary>
        /// Checks run in order: not already in a town, enough remaining action points, a town in
        /// the regiment's vicinity, then ownership. newHome is null after the first two failures
        /// but still holds the found town after an ownership failure. failReason stays null on
        /// success.
        /// </summary>
        public bool CanSettle(Recruit thisRecruit, out Town newHome, out SmartString failReason)
        {
            failReason = null;
            if (thisRecruit.town)
            {
                newHome = null;
                failReason = "Already settled in a town";
                return false;
            }

            if (thisRecruit.remainingActionPoints < ActionCost)
            {
                newHome = null;
                failReason = FailReason.NotEnoughAP;
                return false;
            }

            if (Town.HasTownInVicinity(thisRecruit.regiment, out newHome, true))
            {
                if (canSettleForeignTown || newHome.ownerFaction == thisRecruit.regiment.party.faction) { return true; }
                else
                {
                    failReason = "Town is not friendly";
                    return false;
                }
            }
            failReason = "No town in the vicinity";
            return false;
        }


        /// <summary>
        /// Uses the same town and action-point guards as CanSettle, then the ground test.
        /// selfSufficiency is 0 on every failure.
        /// </summary>
        public bool CanFoundTown(Recruit thisRecruit, out SmartString failReason, out int selfSufficiency)
        {
            if (thisRecruit.town)
            {
                failReason = "Already settled in a town";
                selfSufficiency = 0;
                return false;
            }

            if (thisRecruit.remainingActionPoints < ActionCost)
            {
                failReason = FailReason.NotEnoughAP;
                selfSufficiency = 0;
                return false;
            }

            return IsGroundSuitableForFounding(thisRecruit, out failReason, out selfSufficiency);
        }

        /// <summary>
        /// Builds per-resource totals over vicinity cells that no town owns; only the dictionary
        /// keys are used. Each resource cell adds one site, its full rate (base plus bonus) to
        /// harvested, and at most the transport cap to transported. Example: with cap 3 and rate 5,
        /// harvested rises by 5 and transported by 3.
        /// </summary>
        private static Dictionary<ResourceType, Town.ResourceBalance> GetProspectiveHarvests(Faction faction, Dictionary<Vector3Int, float> vicinity)
        {
            Dictionary<ResourceType, Town.ResourceBalance> prospectiveBalance = new();

            // The cap is read from the logistic table entry for key 0f.
            int resourceTransportCap = faction.LOGISTIC_LEVEL_TO_TRANSPORT_CAP[0f];
            foreach (Vector3Int cell in vicinity.Keys.Where(x => Map.main.GetCellOwnerTown(x) == null))
            {
                ResourceType resType = Map.main.GetResourceAt(cell, faction.perceptedMap);
                // A cell with no perceived resource adds nothing, not even a site.
                if (resType == null) { continue; }

                Map.main.GetBaseProductionAt(cell, out var _, out var prodRate);
                prodRate += Map.main.GetBonusProductionAt(cell, resType);

                // The balance is read, updated, then written back at the end of the iteration, so
                // the first cell of a resource starts from default.
                Town.ResourceBalance resBalance = prospectiveBalance.GetValueOrDefault(resType, default);
                resBalance.resourceSites++;

                int transportedAmount = Mathf.Min(prodRate, resourceTransportCap);

                resBalance.transported += transportedAmount;  // excess stays on the site
                resBalance.harvested += prodRate;  // all of the harvest is counted

                prospectiveBalance[resType] = resBalance;
            }

            return prospectiveBalance;
        }

        /// <summary>
        /// Checks, in order: the recruit's cell is land, the required resources are adjacent, and
        /// no cell in the widened set is town-owned. Self-sufficiency is computed only when all
        /// three pass, assuming one inhabitant.
        /// </summary>
        public bool IsGroundSuitableForFounding(Recruit thisRecruit, out SmartString failReason, out int expectedSelfSufficiency)
        {
            if (!Map.main.IsLand(thisRecruit.cell))
            {
                failReason = "Land is required";
                expectedSelfSufficiency = 0;
                return false;
            }

            // Resource adjacency is tested before the own cell is added, so a resource on the
            // recruit's own cell does not satisfy the requirement.
            var surr = thisRecruit.cell.NeighboursAsSet();

            if (mustBeNextToResources.Any())
            {
                if (!surr.Any(v => mustBeNextToResources.Contains(Map.main.GetResourceAt(v, thisRecruit.regiment.party.faction.perceptedMap))))
                {
                    failReason = $"Must be next to one of these: {mustBeNextToResources.Select(x => new SmartString(x.name)).DeepToString(",")}";
                    expectedSelfSufficiency = 0;
                    return false;
                }
            }

            // Adding the own cell makes the ownership check cover it too.
            surr.Add(thisRecruit.cell);
            if (minDistanceToNearestOwnedLand > 1)
            {
                surr = surr.Expand(minDistanceToNearestOwnedLand - 1).ToHashSet();
            }

            if (surr.Any(v => Map.main.GetCellOwnerTown(v)))
            {
                failReason = "Too close to border";
                expectedSelfSufficiency = 0;
                return false;
            }

            failReason = null;
            expectedSelfSufficiency = GetExpectedSelfSufficiency(thisRecruit.cell, thisRecruit.faction.perceptedMap, 1);
            return true;
        }

        /// <summary>
        /// The vicinity depends on expected population, and its prospective harvests feed
        /// Town.GetSelfSufficiency.
        /// </summary>
        public int GetExpectedSelfSufficiency(Vector3Int pos, MapPerception perception, int expectedPop)
        {
            var vicinity = perception.CalculateTheoreticalTownVicinity(pos, expectedPop);

            var prospectiveBalance = GetProspectiveHarvests(perception.faction, vicinity);
            var selfSufficiency = Town.GetSelfSufficiency(prospectiveBalance);

            return selfSufficiency;
        }

        /// <summary>
        /// If joining is allowed and succeeds, founding is never offered. Otherwise failReason ends
        /// as the reason from the last check attempted, or null if neither flag is set. reqs is
        /// always default.
        /// </summary>
        public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
        {
            reqs = default;
            failReason = null;

            // try to settle an existing town
            if (canImmigrateToExistingTown && CanSettle(recruit, out var newHome, out failReason))
            {
                command = new SettleExistingTownCommand(recruit, this);
                prob = 1f;
                return true;
            }

            // try to found a new town
            if (canFoundNewTown && CanFoundTown(recruit, out failReason, out int selfSufficiency))
            {
                command = new FoundNewTownAndSettleCommand(recruit, this);

                // Recomputes the same one-inhabitant vicinity used for the self-sufficiency
                // estimate, here only to draw the coverage overlay.
                var townVicinity = recruit.faction.perceptedMap.CalculateTheoreticalTownVicinity(recruit.cell, 1);
                DrawNewTownCoverage(townVicinity);

                command.name = $"Found new Town. Self sufficiency: {selfSufficiency}";

                prob = 1f;
                return true;
            }

            command = null;
            prob = 0;
            return false;
        }

        /// <summary>
        /// Walks the visible bounds in allPositionsWithin order, advancing the array index once per
        /// position, so each slot matches that enumeration. Positions outside the vicinity stay
        /// null, and the whole visible block is then drawn.
        /// </summary>
        private void DrawNewTownCoverage(Dictionary<Vector3Int, float> vicinity)
        {
            var visibleBounds = CameraController.GetVisibleBounds();
            var visibleMapTiles = new TileBase[visibleBounds.size.x * visibleBounds.size.y];

            int i = -1;
            foreach (var pos in visibleBounds.allPositionsWithin)
            {
                i++;
                if (vicinity.ContainsKey(pos))
                {
                    visibleMapTiles[i] = highlighterTile;
                }
            }

            Debug.Log(visibleBounds + " " + vicinity.Count);
            HighlighterMapManager.DrawOnHighlighterMap(visibleBounds, visibleMapTiles, false);
        }

        /// <summary>
        /// Traits read from the original recruit are offered to the retiree in three passes: the
        /// fixed additions, the kept traits it had, and optionally all transferable ones. The
        /// retiree, not the original recruit, is returned.
        /// </summary>
        public Recruit MoveToTown(Recruit thisRecruit, Town nearestTown)
        {
            IEnumerable<Trait> retireeTraits = thisRecruit.allTraits;
            var newRetiree = thisRecruit.RetireAt(nearestTown, true);

            newRetiree.traitManager.AddAll(traitsToBeAddedToTheRetiree);
            newRetiree.traitManager.AddAll(retireeTraits.Intersect(traitsToBeKeptInTheRetiree));

            if (keepAllTransferableTraits)
            {
                newRetiree.traitManager.AddAll(retireeTraits.Where(x => x.keepWhenRetired).Except(traitsToBeRemovedFromRetiree));
            }

            return newRetiree;
        }

        public class SettleExistingTownCommand : Command
        {
            private Recruit recruit;
            private SettleActionAbility ability;

            public SettleExistingTownCommand(Recruit recruit, SettleActionAbility ability)
            {
                this.recruit = recruit;
                this.ability = ability;
            }

            /// <summary>
            /// Re-checks CanSettle at execution, so the move fails if the recruit has since entered
            /// a town, lost action points, or the nearby town is no longer eligible.
            /// </summary>
            protected override async Task<CommandState> AsyncExecuter()
            {
                if (ability.CanSettle(recruit, out var newHome, out var _))
                {
                    ability.MoveToTown(recruit, newHome);

                    TestMoveArmy.main.selectedTown = newHome;


                    return CommandState.Succesful;
                }

                return CommandState.Failed;
            }
        }
        public class FoundNewTownAndSettleCommand : Command, IExposesRecruitAbility
        {
            private Recruit recruit;
            private SettleActionAbility ability;

            public ActionAbility Ability => ability;
            public Recruit Recruit => recruit;

            public FoundNewTownAndSettleCommand(Recruit recruit, SettleActionAbility ability)
            {
                this.recruit = recruit;
                this.ability = ability;
            }

            /// <summary>
            /// Order on success: re-check, animation, create the town on the recruit's cell for the
            /// regiment's faction, optional road, reports, retire into the town, game step,
            /// experience, then selection.
            /// </summary>
            protected override async Task<CommandState> AsyncExecuter()
            {
                // if can found:
                if (ability.CanFoundTown(recruit, out var _, out var _))
                {
                    if (ability.animation != RecruitAction.none)
                    {
                        recruit.animationController.Animate(ability.animation, recruit.cell, ability.animationDelayRange.RandomInRange());
                    }

                    // The town must exist before MoveToTown so the retiree has a home to join.
                    var newTown = TownsManager.main.CreateNewTownAt(recruit.cell, recruit.regiment.party.faction);

                    if (ability.roadTileToAdd != null)
                    {
                        Map.main.SetRoadTile(recruit.cell, ability.roadTileToAdd);
                    }

                    EventReporter.ReportMessage(Color.cyan, recruit.faction, $"{recruit.name} has settled at {newTown.name}.", false, true, "", "wagon");
                    EventReporter.LogPersonalHistory(recruit, $"Settled at {newTown.name}.");

                    var newRetiree = ability.MoveToTown(recruit, newTown);

                    GameManager.main.OnGameStep.Invoke();
                    // Experience goes to the retiree returned by MoveToTown, not to the original
                    // recruit object.
                    newRetiree.experience += ability.experienceOnSuccess;

                    if (GameManager.main.activePlayer == newTown.ownerFaction)  // inconvenient UI change when sim'ed
                    {
                        TestMoveArmy.main.selectedRegiment = null;
                        TestMoveArmy.main.selectedTown = newTown;
                    }

                    return CommandState.Succesful;
                }

                return CommandState.Failed;
            }
        }
    }
}
