/*
 * Runs a faction's AI town building. Initiate gets the faction's living regiments, optionally
 * filtered by a builder recruit type and trait, and shuffles them. For each one it first tries to
 * build in the town where the regiment stands. If that fails, it can move the regiment to a random
 * owned town that has an affordable option and try again there. Every command goes through
 * TestMoveArmy.commandQueue and is awaited before the next one, so commands run one after another.
 * Affordability is judged throughout by IsAffordableAfterReserve, which keeps
 * goldReserveAfterBuilding in the treasury.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Aoiti.AI;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;

namespace Aoiti.Factions
{
    [CreateAssetMenu(menuName = "GameCore/AI/Town Building Behaviour")]
    public class TownBuildingAIBehaviour : AIBehaviour
    {
        [Header("Actors")]
        public RecruitType builderRecruitType;
        public Trait builderTrait;

        /// <summary>
        /// Regiments whose availableMinActionPoints fall below this value are skipped in Initiate.
        /// </summary>
        public int minAPToAct = 50;

        [Header("Buildings")]
        public List<BuildInTownAbility> buildAbilities = new List<BuildInTownAbility>();
        public int minimumGoldToConsiderBuilding = 500;
        public int goldReserveAfterBuilding = 100;
        /// <summary>
        /// A value of zero or less removes the cap, since both checks in Initiate test for a value
        /// above zero first.
        /// </summary>
        public int maxBuildingsPerTurn = 1;

        [Header("Movement")]
        public bool moveBuildersToRandomCities = true;
        /// <summary>
        /// A value of zero or less means no limit, because TryPickTownToBuildIn passes int.MaxValue
        /// to Take in that case.
        /// </summary>
        public int maxTownCandidates = 20;

        [Header("Debug")]
        public bool logWhenRichButNoBuildingChosen = true;
        public bool selectUnitUponCommand = true;

        /// <summary>
        /// Set again on each Initiate call. It is true only when the faction is the local player,
        /// so commands for other factions never change the player's selected regiment.
        /// </summary>
        bool areUnitsSelectable;

        public override async Task Initiate(Faction faction)
        {
            if (faction == null || buildAbilities == null || buildAbilities.Count == 0)
                return;

            // A cheap early exit: a faction below this threshold issues no commands at all this
            // turn.
            if (faction.wealth < minimumGoldToConsiderBuilding)
                return;

            areUnitsSelectable = selectUnitUponCommand && GameManager.main.localPlayer == faction;
            int issued = 0;
            var hasAnyAffordableBuilding = HasAffordableTownBuildingOption(faction);

            // ToList fixes the candidate set before any awaited command runs and moves regiments.
            foreach (var reg in GetCandidateBuilders(faction).ToList().LightShuffle(4))
            {
                if (maxBuildingsPerTurn > 0 && issued >= maxBuildingsPerTurn)
                    break;

                if (reg == null || reg.IsDestroyed() || reg.IsOnMove() || reg.availableMinActionPoints < minAPToAct)
                    continue;

                if (TryIssueTownBuildCommand(reg))
                {
                    issued++;
                    // Awaiting lets the queued command finish before the next regiment acts. The
                    // continue stops a regiment that has just built from also being moved.
                    await AwaitCommandQueue();
                    continue;
                }

                if (!moveBuildersToRandomCities)
                    continue;

                if (!TryPickTownToBuildIn(faction, reg, out var targetTown))
                    continue;

                if (areUnitsSelectable)
                    TestMoveArmy.main.selectedRegiment = reg;

                TestMoveArmy.commandQueue.Enqueue(new MoveCommand(reg, targetTown.locatedCell, false));
                await AwaitCommandQueue();

                // The cap is checked again after the move. If the regiment did not reach the town
                // cell, the build attempt fails at the town lookup and nothing is queued.
                if (maxBuildingsPerTurn <= 0 || issued < maxBuildingsPerTurn)
                {
                    if (TryIssueTownBuildCommand(reg))
                    {
                        issued++;
                        await AwaitCommandQueue();
                    }
                }
            }
        }

        /// <summary>
        /// The filters stack. With both set, a regiment needs a living recruit of the type and a
        /// living recruit holding the trait, which may be different recruits. With neither set,
        /// every living regiment qualifies.
        /// </summary>
        IEnumerable<Regiment> GetCandidateBuilders(Faction faction)
        {
            IEnumerable<Regiment> candidates = Regiment.IterateAllRegiments(faction)
                .Where(r => r != null && !r.IsDestroyed());

            if (builderRecruitType != null)
            {
                candidates = candidates.Where(r =>
                    r.recruits.Any(rec => rec != null && !rec.died && rec.type == builderRecruitType));
            }

            if (builderTrait != null)
            {
                candidates = candidates.Where(r =>
                    r.recruits.Any(rec => rec != null && !rec.died && rec.allTraits.Contains(builderTrait)));
            }

            return candidates;
        }

        bool TryIssueTownBuildCommand(Regiment reg)
        {
            if (reg == null || reg.IsDestroyed())
                return false;

            // Building is only attempted in a town cell owned by the regiment's own faction.
            if (!Town.allTowns.TryGetValue(reg.locatedCell, out var town) || town.ownerFaction != reg.party.faction)
                return false;

            // Keeps only commands from abilities listed in buildAbilities whose gold cost still
            // leaves the reserve.
            var available = reg.GetAvailableCommandsForAI()
                .Where(info => info.ability is BuildInTownAbility buildAbility && buildAbilities.Contains(buildAbility))
                .Where(info => IsAffordableAfterReserve(reg.party.faction, info.requirements))
                .ToList();

            if (available.Count == 0)
                return false;

            var chosen = available.GetRandomItem();

            if (areUnitsSelectable)
                TestMoveArmy.main.selectedRegiment = reg;

            TestMoveArmy.commandQueue.Enqueue(chosen.command);
            return true;
        }

        bool TryPickTownToBuildIn(Faction faction, Regiment reg, out Town targetTown)
        {
            targetTown = null;

            // Take is applied after filtering, so the candidates are the first qualifying towns in
            // faction.towns order, and the random pick is made among those.
            var candidates = faction.towns
                .Where(t => t != null)
                .Where(t => HasAffordableTownBuildingOption(reg, t))
                .Where(t => MoveCommand.IsAvailable(reg, t.locatedCell))
                .Take(maxTownCandidates > 0 ? maxTownCandidates : int.MaxValue)
                .ToList();

            if (candidates.Count == 0)
                return false;

            targetTown = candidates.GetRandomItem();
            return targetTown != null;
        }

        bool HasAffordableTownBuildingOption(Faction faction)
        {
            return faction.towns.Any(t => t != null && HasAffordableTownBuildingOption(faction, t));
        }

        bool HasAffordableTownBuildingOption(Regiment reg, Town town)
        {
            // The first living recruit acts for the whole regiment in the availability test. A
            // regiment with no living recruit gets false.
            var recruit = reg.recruits.FirstOrDefault(r => r != null && !r.died);
            return recruit != null && HasAffordableTownBuildingOption(recruit, town);
        }

        bool HasAffordableTownBuildingOption(Faction faction, Town town)
        {
            // Uses the first living recruit found in any of the faction's towns, whichever town it
            // is in.
            var recruit = faction.towns
                .SelectMany(t => t.allRecruits)
                .FirstOrDefault(r => r != null && !r.died);

            return recruit != null && HasAffordableTownBuildingOption(recruit, town);
        }

        /// <summary>
        /// Returns true at the first potential building that is available to this recruit in this
        /// town and whose gold cost leaves the reserve.
        /// </summary>
        bool HasAffordableTownBuildingOption(Recruit recruit, Town town)
        {
            foreach (var buildAbility in buildAbilities)
            {
                if (buildAbility == null || buildAbility.potential_buildings == null)
                    continue;

                foreach (var process in buildAbility.potential_buildings)
                {
                    if (process == null || process.buildingToAdd == null)
                        continue;

                    if (!process.IsAvailable(recruit, town, out _, out _))
                        continue;

                    var requirements = new ActionAbility.Requirements(
                        process.buildingToAdd.requirements,
                        process.buildingToAdd.goldCost,
                        buildAbility.minAPforActingRecruit,
                        buildAbility.AP_Cost);

                    if (IsAffordableAfterReserve(recruit.faction, requirements))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the wealth field is checked. For example, with wealth 600 and reserve 100, a cost
        /// of 500 leaves 100 and passes, while a cost of 501 fails.
        /// </summary>
        bool IsAffordableAfterReserve(Faction faction, ActionAbility.Requirements requirements)
        {
            int goldCost = requirements.wealth;
            return faction.wealth - goldCost >= goldReserveAfterBuilding;
        }
    }
}
