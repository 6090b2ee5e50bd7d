/*
 * Runs one merchant's chained trade route each turn. RunRoute walks the waypoints in order,
 * selling the carried good at each stop and, except at the last stop, buying the good for the next
 * one. The carriage field hands the cargo from each buy step to the next sell step, and a per-run
 * harvest cache means each town's harvests are fetched only once. When the run is applied, the
 * per-town step results update wealth, warehouses, tariffs and recruits, and are kept in
 * tradeResultsLastTurn for PlunderBy. Recalculate rebuilds the path and its land and sea costs
 * from the faction's route finder, and the running cost and level depend on those values.
 */
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Parties;
using Aoiti.UI;
using PrivaDex;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aoiti.Maps
{
    [System.Serializable]
    public class ChainedTradeRoute : ChainedRoute
    {
        /// <summary>
        /// When set, the route cannot be plundered, skips relation changes, asks the market for
        /// smuggling prices, and halts if the starting town lacks the traits listed for smuggling.
        /// </summary>
        public bool isSmuggling = false;

        public override Faction owner => merchant.faction;
        public override bool isPlunderable { get { return !isSmuggling; } }
        /// <summary>
        /// Level is 1 only when the route links at least two waypoints and the last recalculation
        /// did not mark it blockaded; otherwise it is 0.
        /// </summary>
        public override float level => waypoints.Count > 1 && !isBlockadedSinceLastUpdate ? 1 : 0;

        /// <summary>
        /// Iterates over waypoints. Buys a resource for next one. Sells a resource there too. Adjusts warehouse stocks at capitals and balance for that faction.
        /// </summary>
        public override void RunRoute(bool applyRoute, out int runingCost, out int netEarningsForRoute, out Dictionary<Town, RouteStepResult> routeResults)
        {
            TradeManager tm = GameManager.main.tradeManager;
            // Results are keyed by town, so the sale and the purchase at one waypoint share a
            // single entry. Earnings add up over all steps before the running cost is subtracted.
            routeResults = new Dictionary<Town, RouteStepResult>();
            netEarningsForRoute = 0;
            runingCost = 0;

            if (isSmuggling) // Smugglers will halt if the starting town is entirely law-obedient.
            {
                Town nullRouteTown = waypoints[0].town;
                // Cancels when no recruit in the starting town has any of the required traits.
                // With an empty trait list, All returns true, so the route always cancels. It also
                // cancels whenever the town has no recruits.
                if (
                    tm.LocalTraitsRequiredForSmuggling.All(t => nullRouteTown.allRecruits.All(r => !r.HasTrait(t))))
                {
                    CancelRoute();
                    EventReporter.ReportMessage(MoreColors.magenta, merchant.faction, "Smuggling route is cancelled due to lack of crime in starting town.".L(), false, true, "", "trade", true);
                    return;
                }
            }

            int lastWaypoint = waypoints.Count - 1;
            if(lastWaypoint < 1) return; // No route with single point

            // Emptying the carriage means nothing is sold at the first waypoint, because the sell
            // steps do nothing without cargo.
            carriage = null;
            // Shared by every buy and sell step of this run so each town's harvests are read once.
            // A new cache is built on every run.
            Dictionary<Town, Dictionary<ResourceType, Town.ResourceBalance>> harvestCache = new Dictionary<Town, Dictionary<ResourceType, Town.ResourceBalance>>();
            for (int w = 0; w < waypoints.Count; w++)
            {
                Town town = waypoints[w].town;

                if (isSmuggling || !town.ownerFaction.relations.TryGetValue(merchant.faction, out var rel) || rel.trade <= tm.MIN_TRADE_RELATION_REQUIRED)
                {
                if (town.isCapital)
                {
                    // Selling before buying frees the carriage for the next cargo. The last
                    // waypoint only sells.
                    SellAtCapital(ref netEarningsForRoute, town, ref routeResults, harvestCache);

                    if (w != lastWaypoint)
                        BuyAtCapital(ref netEarningsForRoute, town, ref routeResults, harvestCache);

                    if (applyRoute)
                    {
                        // Actually update inventories if trade is realized.
                        RouteStepResult stepResult = routeResults.GetValueOrDefault(town);

                        // A purchase from the warehouse removes one unit and credits the buy price
                        // to the capital's faction as exports. A sale to the warehouse adds one
                        // unit and debits the sale price as imports.
                        if (stepResult.bought && stepResult.boughtFromWarehouse)
                        {
                            town.ownerFaction.warehouse[stepResult.bought]--;
                            town.ownerFaction.AddDropWealth(Faction.WealthChangeReason.Exports, stepResult.buyPrice);
                        }

                        if (stepResult.sold && stepResult.soldToWarehouse)
                        {
                            town.ownerFaction.warehouse[stepResult.sold]++;
                            town.ownerFaction.AddDropWealth(Faction.WealthChangeReason.Imports, -stepResult.sellPrice);
                        }

                    }
                }
                else // Regular town.
                {
                    // Regular towns trade only from their own harvests, read through the shared
                    // cache.
                    Dictionary<ResourceType, Town.ResourceBalance> harvest = GetCachedHarvests(town, harvestCache);

                    SellAtTown(ref netEarningsForRoute, town, harvest, ref routeResults);

                    if (w != lastWaypoint)
                        BuyAtTown(ref netEarningsForRoute, town, harvest, ref routeResults, harvestCache);
                }

                }
            }

            // Cost comes from the sea and land costs set by the last recalculation. Example:
            // sea_cost 10 at 0.5 gold and land_cost 4 at 2 gold gives 5 + 8 = 13, truncated toward
            // zero.
            runingCost = (int)(sea_cost * tm.goldCostPerSeaCost + land_cost * tm.goldCostPerLandCost);
            netEarningsForRoute -= runingCost;

            if(applyRoute)
            {
                // This snapshot is what PlunderBy later reads to find the cargo bought near a
                // raid.
                tradeResultsLastTurn = new SerializableDictionary<Town, RouteStepResult>(routeResults);
                foreach (var stepResult in routeResults)
                {
                    // Each visited town's owner faction receives the sale tax collected there as
                    // tariffs.
                    stepResult.Key.ownerFaction.AddDropWealth(Faction.WealthChangeReason.Tariffs, stepResult.Value.saleTax);

                    // At each town where cargo was bought, one random recruit tries the per-trade
                    // transitions in order, and only the first that applies takes effect.
                    if(stepResult.Value.bought && stepResult.Key.allRecruits.Length > 0)
                    {
                        Recruit r = stepResult.Key.allRecruits.GetRandomItem();
                        foreach (var transit in tm.localTransitionsPerTrade)
                        {
                            if (transit.TryApply(r))
                                break;
                        }
                    }
                }

                // The merchant's faction gets the net result, which is negative when the running
                // cost and purchases exceed the sales.
                merchant.faction.AddDropWealth(Faction.WealthChangeReason.Trade, netEarningsForRoute);

                merchant.experience += tm.experiencePerTurn;

                // Update last values
                netEarningsLastUpdate = netEarningsForRoute;
                runcostLastUpdate = runingCost;
                // Lifetime totals across applied runs; runTime counts those runs.
                totalEarnings += netEarningsForRoute;
                runTime++;

                if(!isSmuggling)
                    ImplementRelationChanges();
            } 
        }
        void ImplementRelationChanges()
        {
            // Applies once per waypoint, so a faction owning two towns on the route loses 4 grudge
            // in one run. Factions with no relation entry are skipped.
            foreach (var wp in waypoints)
            {
                // I do not want home route merchants to prevent their farmer's lord from declaraing war to the traded town's faction.
                if (merchant.faction.relations.TryGetValue(wp.town.ownerFaction, out var rel))
                {
                    rel.AddGrudgeChange(Relation.GrudgeChangeReason.Trade, -2);
                }
            }
        }

        public override void Recalculate(MapPerception perception)
        {
            // When lumberjack huts are plundered, scouts need to update their reports about gold income,
            // and that requires this.

            if (waypoints == null) { Recalculate(false, new List<Vector3Int>(), new List<float>()); return; }
            // Waypoints whose town is gone or marked for destruction are dropped. The merchant is
            // first detached from those of them that still exist, so no town keeps listing it.
            var removedWaypoints = waypoints.Where(wp => wp.town == null || wp.town.markedForDestruction).ToList();
            foreach (var wp in removedWaypoints)
                wp.town?.chainedTradeRouteMerchants.Remove(merchant);

            if (removedWaypoints.Count > 0)
                waypoints.RemoveAll(wp => wp.town == null || wp.town.markedForDestruction);

            // Something is wrong with this route.
            if (waypoints.Count == 0) { Recalculate(false, new List<Vector3Int>(), new List<float>()); CancelRoute(); return; }
            // Without a route finder the path shrinks to the first town's cell at zero cost, which
            // makes the running cost zero.
            if (perception == null || perception.CivilianRouteFinder == null) { Recalculate(false, new List<Vector3Int>() { waypoints[0].town.locatedCell }, new List<float>() { 0 }); return; }

            // Just started, route was just serialized and only first step cell is known.
            if (waypoints.Count == 1) { Recalculate(false, new List<Vector3Int>() { waypoints[0].town.locatedCell }, new List<float>() { 0 }); return; }

            // General case. Route is recalculated assuming no blockades.

            pathSinceLastUpdate = new List<Vector3Int>() { waypoints[0].town.locatedCell };
            var finder = perception.CivilianRouteFinder;
            // The leading zero matches the first town's cell that starts the path. Each segment's
            // cells and costs are then appended together.
            List<float> coststs = new List<float>() { 0f };

            for (int i = 0; i < waypoints.Count - 1; i++)
            {
                if (!finder.pathfinder.GeneratePath(waypoints[i].town.locatedCell, waypoints[i + 1].town.locatedCell, out var path, out var costs))
                    break; // end appeared unreachable now, probably because of new blockades around. Route path will end before destination.

                coststs.AddRange(costs);
                pathSinceLastUpdate.AddRange(path);
            }

            // The blockade flag is passed on unchanged from the previous update, not recomputed
            // here.
            UpdateCosts(isBlockadedSinceLastUpdate, pathSinceLastUpdate, coststs);
        }

        /// <summary>
        /// Tests whether the route could be extended from its current last town to the given town.
        /// On success it returns that leg's cost split into land and sea by the terrain of each
        /// path cell.
        /// </summary>
        public override bool HasPathTo(Town nextPausableTown, out float seaCost, out float landCost)
        {
            seaCost = 0;
            landCost = 0;
            if (nextPausableTown == null || nextPausableTown.markedForDestruction || waypoints == null || waypoints.Count == 0)
                return false;

            Town last = waypoints[waypoints.Count - 1].town;
            if (last == null)
                return false;

            if (!merchant.faction.perceptedMap.CivilianRouteFinder.pathfinder.GeneratePath(last.locatedCell, nextPausableTown.locatedCell, out var path, out var costs)) return false;
            for (int i = 0; i < path.Count; i++)
            {
                if (Map.main.IsLand(path[i]))
                    landCost += costs[i];
                else
                    seaCost += costs[i];
            }
            return true;
        }


        /// <summary>
        /// Each cost is charged to land or sea by the cell at the same index, so costs must have at
        /// least as many entries as path. Example: cells land, sea, sea with costs 0, 2, 3 give
        /// land_cost 0 and sea_cost 5.
        /// </summary>
        protected void Recalculate(bool isBlockaded, List<Vector3Int> path, List<float> costs)
        {
            float totalLandCost = 0;
            float totalSeaCost = 0;

            for (int i = 0; i < path.Count; i++)
            {
                if (Map.main.IsLand(path[i]))
                    totalLandCost += costs[i];
                else
                    totalSeaCost += costs[i];
            }

            isBlockadedSinceLastUpdate = isBlockaded;
            sea_cost = totalSeaCost;
            land_cost = totalLandCost;
            pathSinceLastUpdate = path;
        }


        /// <summary>
        /// Registering here lets the trade manager find this route by its merchant. CancelRoute
        /// removes the entry again.
        /// </summary>
        public ChainedTradeRoute(Recruit merchant, int vessels = 0, int wagons = 0) : base(vessels, wagons)
        {
            this.merchant = merchant;
            GameManager.main.tradeManager.MerchantToChainedRoute[merchant] = this;
        }

        public void RemoveTown(Town town)
        {
            // Does all clean-up cleaning.

            GameManager.main.tradeManager.RemoveTownFromRoute(town, merchant);

            // Recalculating after removal keeps the path and costs in line with the shortened
            // waypoint list.
            Recalculate(merchant.faction.perceptedMap);
        }
        public override void AddTown(Town town, ResourceType resource)
        {
            // The waypoint list and each town's chainedTradeRouteMerchants must change together.
            // StopAt, Recalculate and CancelRoute undo both.
            waypoints.Add(new Waypoint(town, resource));
            town.chainedTradeRouteMerchants.Add(merchant);

            Recalculate(merchant.faction.perceptedMap);
        }
        public override void StopAt(Town town, out List<Waypoint> excluded)
        {
            // Example: with waypoints A, B, C, D, StopAt(B) finds index 1 and cuts GetRange(2, 2),
            // that is C and D. Those towns drop the merchant. If the town is absent, excluded is
            // null but the route is still recalculated.
            int index = waypoints.FindIndex(x => x.town == town);
            if (index != -1)
            {
                excluded = waypoints.GetRange(index + 1, waypoints.Count - index - 1);
                waypoints.RemoveRange(index + 1, waypoints.Count - index - 1);
                excluded.ForEach(x => x.town.chainedTradeRouteMerchants.Remove(merchant));
            }
            else
                excluded = null;

            Recalculate(merchant.faction.perceptedMap);
        }

        public override bool Contains(Town to)
        {
            return waypoints.Any(x => x.town == to);
        }

        public Town GetPreviousTown(Town town)
        {
            // An index of 0 or below covers both the first waypoint and a town not on the route
            // (-1).
            int index = waypoints.FindIndex(x => x.town == town);
            if (index <= 0)
                return null;

            return waypoints[index - 1].town;
        }
        public Town GetNextTown(Town town)
        {
            int index = waypoints.FindIndex(x => x.town == town);
            if (index >= waypoints.Count - 1)
                return null;

            return waypoints[index + 1].town;
        }

        /// <summary>
        /// Buys goods at 'town', based on what next town, 'town.next', demands and what is already available at this town.
        /// Earnings will be added to route merchant's wealth later, so keep it to subtract route running costs and give "profit".
        /// </summary>
        /// <param name="routeResults">Will be changed and put here. Refresh from the main dictionary after assigning the result of this function.</param>
        public void BuyAtTown(ref int earnings, Town town, Dictionary<ResourceType, Town.ResourceBalance> harvests, ref Dictionary<Town, RouteStepResult> routeResults, Dictionary<Town, Dictionary<ResourceType, Town.ResourceBalance>> harvestCache = null)
        {
            // The town must not be the last waypoint, because the next one is read at index + 1;
            // RunRoute calls this only when it is not. The chosen cargo is recorded on the
            // waypoint even when it cannot be bought here.
            int index = waypoints.FindIndex(x => x.town == town);
            Town targetTown = waypoints[index + 1].town;
            ResourceType transfer = targetTown.isCapital ? ChooseTownCargoForNextCapital(harvests, targetTown, harvestCache) : ChooseTownCargoForNextTown(harvests, targetTown, harvestCache);
            SetWaypointResource(index, transfer);

            // Only goods this town harvests can be bought. Otherwise the merchant travels to the
            // next stop with an empty carriage.
            if (transfer != null && IsHarvested(transfer, harvests))
            {
                // The tax output is ignored on purchase; the full price is charged against
                // earnings.
                int price = GameManager.main.market.GetCurrentPriceFor(transfer, merchant.faction, town.ownerFaction, out int tax, isSmuggling);
                earnings -= price;
                carriage = transfer;

                RouteStepResult stepResult = routeResults.GetValueOrDefault(town);
                stepResult.buyPrice = price;
                stepResult.bought = transfer;
                stepResult.boughtFromWarehouse = false;
                routeResults[town] = stepResult;
            }
            else
                carriage = null;
        }
        /// <summary>
        /// Source capital buys for next capital if both demand, otherwise for next town if it demands goods without trade action at next town, lastly just buys for the next town where nothing would be bought step though.
        /// </summary>
        public void BuyAtCapital(ref int earnings, Town capital, ref Dictionary<Town, RouteStepResult> routeResults, Dictionary<Town, Dictionary<ResourceType, Town.ResourceBalance>> harvestCache = null)
        {
            int index = waypoints.FindIndex(x => x.town == capital);
            Town targetTown = waypoints[index + 1].town;
            Dictionary<ResourceType, Town.ResourceBalance> capitalHarvests = GetCachedHarvests(capital, harvestCache);
            // The cargo is chosen by whether the next stop is a capital, and the chooser reports
            // whether the goods come from the capital's warehouse.
            ResourceType transfer = targetTown.isCapital
                ? ChooseCapitalCargoForNextCapital(capital, capitalHarvests, targetTown, out bool boughtFromWarehouse, harvestCache)
                : ChooseCapitalCargoForNextTown(capital, capitalHarvests, targetTown, out boughtFromWarehouse, harvestCache);
            SetWaypointResource(index, transfer);

            // No harvest check is needed here, because every chooser returns either a
            // warehouse-stocked export or a good with a positive harvest.
            if (transfer != null)
            {
                int price = GameManager.main.market.GetCurrentPriceFor(transfer, merchant.faction, capital.ownerFaction, out int tax, isSmuggling);
                earnings -= price;
                carriage = transfer;

                RouteStepResult stepResult = routeResults.GetValueOrDefault(capital);
                stepResult.buyPrice = price;
                stepResult.bought = transfer;
                stepResult.boughtFromWarehouse = boughtFromWarehouse;
                routeResults[capital] = stepResult;
            }
            else
                carriage = null;
        }
        /// <summary>
        /// Capital sells for prices based on its demands.
        /// </summary>
        public void SellAtCapital(ref int earnings, Town capital, ref Dictionary<Town, RouteStepResult> routeResults, Dictionary<Town, Dictionary<ResourceType, Town.ResourceBalance>> harvestCache = null)
        {
            TradeManager tm = GameManager.main.tradeManager;
            if (carriage != null)
            {
                // Negative values mean the faction demands the good and positive values mean it
                // offers it. A missing entry reads as 0, which counts as neither.
                int offersDemands = capital.ownerFaction.tradeOffersDemands.GetValueOrDefault(carriage);
                bool isDemanded = offersDemands < 0;
                bool isProduced = offersDemands > 0;

                if (isDemanded)
                {
                    int price = GameManager.main.market.GetCurrentPriceFor(carriage, merchant.faction, capital, out int tax, isSmuggling);

                    // Example: a market price of 20 with a ratio of 1.5 and a tax of 3 sells for
                    // 30 and adds 27 to earnings.
                    price = (int)(price * tm.demandedSalePriceToCostRatio);

                    earnings += price - tax;

                    RouteStepResult stepResult = routeResults.GetValueOrDefault(capital);
                    stepResult.sellPrice = price;
                    stepResult.saleTax = tax;
                    stepResult.sold = carriage;
                    stepResult.sought = null;
                    stepResult.alreadyProduced = isProduced;
                    stepResult.demanded = true;
                    // Only demanded sales are stocked in the capital's warehouse, and only when
                    // RunRoute applies the run.
                    stepResult.soldToWarehouse = true;
                    routeResults[capital] = stepResult;

                    carriage = null;
                    return;
                }

                var harvests = GetCachedHarvests(capital, harvestCache);
                int noDemands_price = GameManager.main.market.GetCurrentPriceFor(carriage, merchant.faction, capital, out int noDemands_tax, isSmuggling);

                // Undemanded cargo still sells: at the produced ratio if the capital harvests it,
                // and at the non-demanded ratio otherwise.
                bool wasProduced = harvests.GetValueOrDefault(carriage).harvested > 0;

                noDemands_price = (int)(noDemands_price *
                (wasProduced ? tm.producedSalePriceToCostRatio : tm.nonDemandedSalePriceToCostRatio));

                earnings += noDemands_price - noDemands_tax;

                RouteStepResult stepResult2 = routeResults.GetValueOrDefault(capital);
                stepResult2.sellPrice = noDemands_price;
                stepResult2.saleTax = noDemands_tax;
                stepResult2.sold = carriage;
                stepResult2.sought = null;
                stepResult2.alreadyProduced = wasProduced;
                stepResult2.demanded = false;
                stepResult2.soldToWarehouse = false;
                routeResults[capital] = stepResult2;

                carriage = null;
            }

        }
        /// <summary>
        /// Town sells for prices based on the resource it seeks.
        /// </summary>
        public void SellAtTown(ref int earnings, Town town, Dictionary<ResourceType, Town.ResourceBalance> harvests, ref Dictionary<Town, RouteStepResult> routeResults)
        {
            // Increases wealth of merchant.
            TradeManager tm = GameManager.main.tradeManager;
            if (carriage != null)
            {
                var soughtResource = town.GetSoughtResource(harvests);

                // When SellOnlyIfDemanded is set, cargo the town does not seek stays in the
                // carriage. The following buy step then replaces the carriage unless this is the
                // last waypoint.
                if (!tm.SellOnlyIfDemanded || carriage == soughtResource)
                {
                    int price = GameManager.main.market.GetCurrentPriceFor(carriage, merchant.faction, town, out int tax, isSmuggling);

                    bool wasProduced = harvests.GetValueOrDefault(carriage).harvested > 0;
                    // Cargo also counts as demanded when the town does not produce it and the
                    // merchant has QuackTrait; the && binds before the ||.
                    bool isDemanded = carriage == soughtResource || !wasProduced && merchant.HasTrait(tm.QuackTrait);

                    // The ratio is chosen in order: demanded, then produced here, then neither.
                    price = (int)(price * (isDemanded ? tm.demandedSalePriceToCostRatio : (wasProduced ? tm.producedSalePriceToCostRatio : tm.nonDemandedSalePriceToCostRatio)));

                    earnings += price - tax;

                    RouteStepResult stepResult = routeResults.GetValueOrDefault(town);
                    stepResult.sellPrice = price;
                    stepResult.saleTax = tax;
                    stepResult.sold = carriage;
                    stepResult.sought = soughtResource;
                    stepResult.alreadyProduced = wasProduced;
                    stepResult.demanded = isDemanded;
                    routeResults[town] = stepResult;

                    carriage = null;
                }
            }

        }

        private ResourceType ChooseTownCargoForNextTown(Dictionary<ResourceType, Town.ResourceBalance> currentHarvests, Town nextTown, Dictionary<Town, Dictionary<ResourceType, Town.ResourceBalance>> harvestCache = null)
        {
            if (nextTown == null)
                return null;

            var nextHarvests = GetCachedHarvests(nextTown, harvestCache);
            var nextSought = nextTown.GetSoughtResource(nextHarvests);

            // Prefer the harvested resource the next town is asking for.
            if (IsHarvested(nextSought, currentHarvests) && !IsGold(nextSought))
                return nextSought;

            var tradable = GetTradableHarvestedResources(currentHarvests);

            // Fallback: something produced locally that the next town did not produce itself.
            // Price prevents low-priced local basics from being carried everywhere.
            var nonNextTradable = tradable.Where(resource => !IsHarvested(resource, nextHarvests));
            // If every tradable good is also harvested at the next town, the most valuable of them
            // is still taken. With no harvest at all, the result is null.
            return PickHighestValue(nonNextTradable) ?? PickHighestValue(tradable);
        }

        private ResourceType ChooseTownCargoForNextCapital(Dictionary<ResourceType, Town.ResourceBalance> currentHarvests, Town nextCapital, Dictionary<Town, Dictionary<ResourceType, Town.ResourceBalance>> harvestCache = null)
        {
            if (nextCapital == null)
                return null;

            var nextHarvests = GetCachedHarvests(nextCapital, harvestCache);
            var tradable = GetTradableHarvestedResources(currentHarvests);
            var nextImports = GetCapitalImports(nextCapital).ToHashSet();

            // Best: local goods the next capital explicitly imports.
            var imported = tradable.Where(resource => nextImports.Contains(resource));

            // Next: local goods the next capital does not produce itself.
            var nonNextProduced = tradable.Where(resource => !IsHarvested(resource, nextHarvests));

            // Each tier falls through only when it is empty, so null means this town harvests
            // nothing tradable.
            return PickHighestValue(imported) ?? PickHighestValue(nonNextProduced) ?? PickHighestValue(tradable);
        }

        private ResourceType ChooseCapitalCargoForNextTown(Town capital, Dictionary<ResourceType, Town.ResourceBalance> capitalHarvests, Town nextTown, out bool boughtFromWarehouse, Dictionary<Town, Dictionary<ResourceType, Town.ResourceBalance>> harvestCache = null)
        {
            boughtFromWarehouse = false;
            if (capital == null || nextTown == null)
                return null;

            // Exports are only goods the faction offers and holds in stock. This makes every
            // warehouse pick below guaranteed to have at least one unit.
            var exports = GetCapitalExports(capital).ToList();
            var nextHarvests = GetCachedHarvests(nextTown, harvestCache);
            var nextSought = nextTown.GetSoughtResource(nextHarvests);

            // Prefer exported goods the next town sought, but verify the capital has stock before spending the move.
            var soughtExport = exports.Where(resource => resource == nextSought);
            // At most one export matches the sought good, so this only confirms that the good is
            // stocked.
            var selected = PickMaxStoredExport(capital, soughtExport);
            if (selected != null)
            {
                boughtFromWarehouse = true;
                return selected;
            }

            // Next: exported goods the next town does not produce itself.
            var nonNextExport = PickMaxStoredExport(
                capital,
                exports.Where(resource => !IsHarvested(resource, nextHarvests)));
            if (nonNextExport != null)
            {
                boughtFromWarehouse = true;
                return nonNextExport;
            }

            // Fallback: export from warehouse.
            selected = PickMaxStoredExport(capital, exports);
            if (selected != null)
            {
                boughtFromWarehouse = true;
                return selected;
            }

            // With no stocked export, the capital buys from its own harvests like a regular town,
            // and boughtFromWarehouse stays false.
            return ChooseTownCargoForNextTown(capitalHarvests, nextTown, harvestCache);
        }

        private ResourceType ChooseCapitalCargoForNextCapital(Town capital, Dictionary<ResourceType, Town.ResourceBalance> capitalHarvests, Town nextCapital, out bool boughtFromWarehouse, Dictionary<Town, Dictionary<ResourceType, Town.ResourceBalance>> harvestCache = null)
        {
            boughtFromWarehouse = false;
            if (capital == null || nextCapital == null)
                return null;

            var exports = GetCapitalExports(capital).ToList();
            var nextImports = GetCapitalImports(nextCapital).ToHashSet();

            // Best: export warehouse has stock of something the next capital imports.
            if (nextImports.Any())
            {
                var storedImport = PickMaxStoredExport(capital, exports.Where(resource => nextImports.Contains(resource)));
                if (storedImport != null)
                {
                    boughtFromWarehouse = true;
                    return storedImport;
                }

                // Second: local-produced goods that the next capital imports.
                var tradableImport = PickHighestValue(
                    GetTradableHarvestedResources(capitalHarvests).Where(resource => nextImports.Contains(resource)));
                // A harvested import is bought from local production, so boughtFromWarehouse stays
                // false.
                if (tradableImport != null)
                    return tradableImport;

                // Fallback among capital exports.
                var selected = PickMaxStoredExport(capital, exports);
                if (selected != null)
                {
                    boughtFromWarehouse = true;
                    return selected;
                }

                return ChooseTownCargoForNextCapital(capitalHarvests, nextCapital, harvestCache);
            }

            // Next capital imports nothing. Export stockpile first; if that is empty use town cargo rules.
            var fallbackExport = PickMaxStoredExport(capital, exports);
            if (fallbackExport != null)
            {
                boughtFromWarehouse = true;
                return fallbackExport;
            }

            return ChooseTownCargoForNextCapital(capitalHarvests, nextCapital, harvestCache);
        }

        private Dictionary<ResourceType, Town.ResourceBalance> GetCachedHarvests(Town town, Dictionary<Town, Dictionary<ResourceType, Town.ResourceBalance>> harvestCache)
        {
            if (town == null)
                return null;

            // Without a cache, the harvests are fetched anew on every call.
            if (harvestCache == null)
            {
                town.GetHarvests(out var harvests);
                return harvests;
            }

            if (!harvestCache.TryGetValue(town, out var cachedHarvests))
            {
                town.GetHarvests(out cachedHarvests);
                harvestCache[town] = cachedHarvests;
            }

            return cachedHarvests;
        }

        private IEnumerable<ResourceType> GetCapitalImports(Town capital)
        {
            if (capital == null || !capital.isCapital || capital.ownerFaction == null)
                return Enumerable.Empty<ResourceType>();

            // Imports are the goods with negative values, with gold excluded.
            return capital.ownerFaction.tradeOffersDemands
                .Where(x => x.Key != null && x.Value < 0 && !IsGold(x.Key))
                .Select(x => x.Key);
        }

        private IEnumerable<ResourceType> GetCapitalExports(Town capital)
        {
            if (capital == null || !capital.isCapital || capital.ownerFaction == null)
                return Enumerable.Empty<ResourceType>();

            // Exports need both a positive offer and warehouse stock above zero.
            return capital.ownerFaction.tradeOffersDemands
                .Where(x => x.Key != null && x.Value > 0 && !IsGold(x.Key) && capital.ownerFaction.warehouse.GetValueOrDefault(x.Key) > 0)
                .Select(x => x.Key);
        }

        private IEnumerable<ResourceType> GetTradableHarvestedResources(Dictionary<ResourceType, Town.ResourceBalance> harvests)
        {
            if (harvests == null)
                return Enumerable.Empty<ResourceType>();

            return harvests
                .Where(x => x.Key != null && !IsGold(x.Key) && x.Value.harvested > 0)
                .Select(x => x.Key);
        }

        /// <summary>
        /// Orders by regular market price, highest first, and breaks ties by name so the choice is
        /// repeatable. Returns null for an empty set.
        /// </summary>
        private ResourceType PickHighestValue(IEnumerable<ResourceType> resources)
        {
            return resources
                .Where(resource => resource != null && !IsGold(resource))
                .OrderByDescending(resource => GameManager.main.market.prices[resource].regular)
                .ThenBy(resource => resource.name)
                .FirstOrDefault();
        }

        /// <summary>
        /// Prefers the largest stock, then the higher price, then the name. Goods with no stock are
        /// excluded, so null means nothing can be drawn from the warehouse.
        /// </summary>
        private ResourceType PickMaxStoredExport(Town capital, IEnumerable<ResourceType> resources)
        {
            if (capital == null || capital.ownerFaction == null)
                return null;

            return resources
                .Where(resource => resource != null && !IsGold(resource) && capital.ownerFaction.warehouse.GetValueOrDefault(resource) > 0)
                .OrderByDescending(resource => capital.ownerFaction.warehouse.GetValueOrDefault(resource))
                .ThenByDescending(resource => GameManager.main.market.prices[resource].regular)
                .ThenBy(resource => resource.name)
                .FirstOrDefault();
        }

        private bool IsHarvested(ResourceType resource, Dictionary<ResourceType, Town.ResourceBalance> harvests)
        {
            return resource != null && harvests != null && harvests.TryGetValue(resource, out var balance) && balance.harvested > 0;
        }

        private bool IsGold(ResourceType resource)
        {
            return resource != null && resource == GameManager.main.All.goldResourceType;
        }

        private void SetWaypointResource(int index, ResourceType resource)
        {
            if (index < 0 || index >= waypoints.Count)
                return;

            // The element is read, changed and written back, so the change is kept even if
            // Waypoint is a value type.
            var waypoint = waypoints[index];
            waypoint.resource = resource;
            waypoints[index] = waypoint;
        }

        /// <summary>
        /// Route is cancelled while it is running, due to town possession change or taking a quest.
        /// </summary>
        public override void CancelRoute()
        {
            // Hands the route's vessels and wagons back to the merchant's faction before the route
            // is unregistered.
            var rec = merchant;
            if (rec != null && rec.faction != null)
            {
                rec.faction.vesselCount += assigned_vessels;
                rec.faction.wagonCount += assigned_wagons;
            }

            GameManager.main.tradeManager.MerchantToChainedRoute.Remove(rec);

            // Towns marked for destruction are skipped here; Recalculate detaches the merchant
            // from them separately.
            waypoints.ForEach(x => 
            { 
                if (x.town != null && !x.town.markedForDestruction) 
                    x.town.chainedTradeRouteMerchants.Remove(rec); });

        }


        /// <returns>True if plunder is successful, false if carriage is empty.</returns>
        public override bool PlunderBy(Recruit recruit, int plunderSize, out ResourceType plunderedItem, out int plunderedGold, out Faction plundered)
        {
            var cell = recruit.cell;
            plunderedItem = null;
            plunderedGold = 0;
            plundered = null;

            Town closestTown = null;

            // Walks the path up to the raider's cell and keeps the last town cell passed, so
            // closestTown is the nearest town behind the raider along the route.
            foreach (var pathCell in pathSinceLastUpdate)
            {
                if (Town.allTowns.TryGetValue(pathCell, out var town))
                    closestTown = town;

                if (pathCell == cell)
                    break;
            }

            if(tradeResultsLastTurn.TryGetValue(closestTown, out var result))
            {
                // A step with no purchase, or one already plundered, yields nothing.
                if (result.bought == null) return false;
                var plunderer = recruit.faction;
                plundered = merchant.faction;

                // One unit moves from the merchant's warehouse to the raider's only if it can be
                // consumed. Clearing bought keeps the same cargo from being taken twice.
                if (plundered.warehouse.Consume(result.bought, 1))
                {
                    plunderedItem = result.bought;
                    plunderer.warehouse.Stock(result.bought, 1);
                    result.bought = null;
                    tradeResultsLastTurn[closestTown] = result;
                }

                // Gold taken is the step's margin, floored at zero, and none if the merchant has
                // BankerTrait. Example: sale 30, purchase 12, tax 3 gives 15. True is returned
                // even when no item could be moved.
                if (merchant.HasTrait(GameManager.main.tradeManager.BankerTrait))
                    plunderedGold = 0;
                else
                    plunderedGold = Mathf.Max(0, result.sellPrice - result.buyPrice - result.saleTax);


                plundered.AddDropWealth(Faction.WealthChangeReason.Plundering, -plunderedGold);
                plunderer.AddDropWealth(Faction.WealthChangeReason.Plundering, plunderedGold);

                return true;
            }

            return false;
        }
    }

}
