/*
 * A logistic route links a town to its owner faction's capital. Recalculate asks the perception's
 * civilian pathfinder for a path between the two cells; when no path is found, the route is passed
 * to UpdateCosts as blockaded. The level comes from the vessels and wagons assigned to the route,
 * measured against the sea and land costs. To change the level, a caller sets
 * pendingLogisticLevelChange and calls TryChangeLevel, which checks eligibility and warehouse
 * stock, then moves the units between the warehouse and the route. GetWagonVesselChangePending
 * previews the same amounts without changing anything.
 */
using System;
using System.Collections.Generic;
using Aoiti.Factions;
using Aoiti.Industry;
using UnityEngine;
using System.Linq;
using Aoiti.Maps;

namespace Aoiti.Maps

{
    [Serializable]
    public class LogisticRoute : Route
    {
        public readonly Town town;
        public const float SEA_COST_PER_VESSEL = 100;
        public const float LAND_COST_PER_WAGON = 50;

        public const int LOWEST_LEVEL = 0;
        public const int HIGHEST_LEVEL = 4;

        public int pendingLogisticLevelChange;


        /// <summary>
        /// If the town has no owner, Recalculate gets a null perception and records the route as
        /// blockaded with an empty path.
        /// </summary>
        public LogisticRoute(Town source, int vessels, int wagons) : base(vessels, wagons)
        {
            this.town = source;
            Recalculate(this.owner != null ? this.owner.perceptedMap : null);
        }

        public override bool isPlunderable
        {
            // Plunder is possible only while the route is not blockaded.
            get { return !isBlockadedSinceLastUpdate; }
        }

        public override Faction owner
        {
            get { return town.ownerFaction; }
        }

        /// <summary>
        /// Capitals are always at the top level. Otherwise the level is the smaller of
        /// 100·vessels/sea_cost and 50·wagons/land_cost, truncated and clamped to 0..4. E.g. 6
        /// vessels over sea cost 200 gives 3, and 5 wagons over land cost 100 gives 2.5, so the
        /// level is 2.
        /// </summary>
        public override float level
        {
            get
            {
                if (town == null)
                    return LOWEST_LEVEL;
                if (town.isCapital)
                    return HIGHEST_LEVEL;
                if (isBlockadedSinceLastUpdate)
                    return LOWEST_LEVEL;
                if (total_cost == 0)
                    return HIGHEST_LEVEL;
                return Mathf.Clamp((int)Mathf.Min((SEA_COST_PER_VESSEL * assigned_vessels / sea_cost), (LAND_COST_PER_WAGON * assigned_wagons / land_cost)), LOWEST_LEVEL, HIGHEST_LEVEL);
            }
        }

        /// <summary>
        /// This inverts the level formula: e.g. level 3 with sea cost 250 needs ceil(7.5) = 8
        /// vessels. A blockaded route asks for int.MaxValue, which no warehouse can cover. A zero
        /// total cost needs nothing.
        /// </summary>
        void GetRequiredTotalWagonAndVesselsForLevel(int target_level, out int vesselsTotal, out int wagonsTotal)
        {

            if (total_cost == 0)
            {
                vesselsTotal = 0;
                wagonsTotal = 0;
                return;
            }

            if (isBlockadedSinceLastUpdate)
            {
                vesselsTotal = int.MaxValue;
                wagonsTotal = int.MaxValue;
                return;
            }


                vesselsTotal = Mathf.CeilToInt(target_level * sea_cost / SEA_COST_PER_VESSEL);
                wagonsTotal = Mathf.CeilToInt(target_level * land_cost / LAND_COST_PER_WAGON);
        }

        /// <summary>
        /// The result is negative when lowering the level; then the stock check passes, and
        /// TryChangeLevel returns the surplus units to the warehouse.
        /// </summary>
        void GetRequiredDifferenceWagonAndVesselsForLevel(int target_level, out int vesselsDifference, out int wagonsDifference)
        {
            GetRequiredTotalWagonAndVesselsForLevel(target_level, out vesselsDifference, out wagonsDifference);
            vesselsDifference -= assigned_vessels;
            wagonsDifference -= assigned_wagons;
        }

        /// <summary>
        /// Does not reject a target equal to the current level.
        /// </summary>
        public bool IsEligableToChangeTo(int newLevel)
        {
            
            if(town.isCapital ||
               isBlockadedSinceLastUpdate ||
               town.ownerFaction == null ||
               newLevel > HIGHEST_LEVEL ||
               newLevel < LOWEST_LEVEL)
            {
                return false;
            }
            return true;
        }


        public bool HasResourcesToChangeTo(int newLevel, out int vesselsDifference, out int wagonsDifference)
        {
            GetRequiredDifferenceWagonAndVesselsForLevel(newLevel, out vesselsDifference, out wagonsDifference);
            return town.ownerFaction.warehouse[GameManager.main.All.wagonResourceType] >= wagonsDifference &&
                town.ownerFaction.warehouse[GameManager.main.All.vesselResourceType] >= vesselsDifference;
        }

        public bool TryChangeLevel()
        {

            var faction = town.ownerFaction;
            int vesselsToConsume, wagonsToConsume;
            // The target is the truncated current level plus the pending change, e.g. level 2 with
            // +1 pending aims for 3. On failure the pending change is kept for a later attempt.
            if (IsEligableToChangeTo((int)level + this.pendingLogisticLevelChange)
                && HasResourcesToChangeTo((int)level + pendingLogisticLevelChange, out vesselsToConsume, out wagonsToConsume))
            {
                town.ownerFaction.warehouse[GameManager.main.All.vesselResourceType] -= vesselsToConsume;
                town.ownerFaction.warehouse[GameManager.main.All.wagonResourceType] -= wagonsToConsume;
                assigned_vessels += vesselsToConsume;
                assigned_wagons += wagonsToConsume;
                pendingLogisticLevelChange = 0;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same checks as TryChangeLevel, but it only reports the amounts. It returns an empty
        /// dictionary when the change is not allowed.
        /// </summary>
        public Dictionary<ResourceType, int> GetWagonVesselChangePending()
        {
            var faction = town.ownerFaction;
            int vesselsToConsume, wagonsToConsume;
            if (IsEligableToChangeTo((int)level + pendingLogisticLevelChange)
                && HasResourcesToChangeTo((int)level + pendingLogisticLevelChange, out vesselsToConsume, out wagonsToConsume))
            {
                return new Dictionary<ResourceType, int>()
                {
                    { GameManager.main.All.vesselResourceType, vesselsToConsume},
                    { GameManager.main.All.wagonResourceType, wagonsToConsume}
                };
            }

            return new Dictionary<ResourceType, int>();
        }

        public override void Recalculate(MapPerception perception)
        {
            if (perception == null
                || town == null
                || town.ownerFaction == null
                || town.ownerFaction.CapitalTown == null)
            {
                UpdateCosts(true, new List<Vector3Int>(), new List<float>());
                return;
            }

            // GeneratePath returning false means no civilian path to the capital, so the route is
            // treated as blockaded.
            var isBlockaded = !perception.CivilianRouteFinder.pathfinder.GeneratePath(
                town.locatedCell,
                town.ownerFaction.CapitalTown.locatedCell,
                out var path, out var cost
            );
            UpdateCosts(isBlockaded, path, cost);

           
        }


        /// <summary>
        /// Only one unit changes hands, and plunderedGold stays 0. The plundered faction is
        /// reported even when its warehouse can't supply the item. The method returns true only if
        /// a unit was actually taken.
        /// </summary>
        public override bool PlunderBy(Parties.Recruit recruit, int plunderSize, out ResourceType plunderedItem, out int plunderedGold,
            out Faction plundered)
        {
            plunderedItem = null;
            plunderedGold = 0;
            plundered = null;

            town.GetHarvests(out var harvests, false);

            // Only harvests with something transported are candidates.
            var item = harvests.Where(x => x.Key != null && x.Value.transported > 0).GetRandomItem().Key;
            if (item == null)
                return false;

            var plunderer = recruit.faction;
            plundered = town.ownerFaction;
            if (plundered.warehouse.Consume(item, 1))
            {
                plunderedItem = item;
                plunderer.warehouse.Stock(item, 1);
            }

            return plunderedItem != null;
        }
    }
}
