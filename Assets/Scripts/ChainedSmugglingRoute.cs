/*
 * Simulates one trip along a trade route, carrying at most one resource at a time in the inherited
 * carriage field. RunRoute visits the waypoints in order. At each one it first sells whatever is
 * carried and then, except at the last waypoint, buys a new load, with separate methods for
 * capitals and ordinary towns. Each trade is written into a per-town RouteStepResult. When
 * applyRoute is true, those results also move capital warehouse stock, pay tariffs to town owners
 * and credit the merchant's faction. The buy methods read the following waypoint, so they must
 * never run for the last one.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Factions;
using UnityEngine;
using Aoiti.Industry;
using System.Collections.Generic;
using System.Linq;
using System;

[Obsolete("Cannot load game with chainedSmugglingRoute because they are saved as ChainedTradeRoute")]
public class ChainedSmugglingRoute : ChainedTradeRoute
{

    public ChainedSmugglingRoute(Recruit merchant, int vessels = 0, int wagons = 0) : base(merchant, vessels, wagons) { }
    /// <summary>
    /// With applyRoute false, only the out values are computed and factions and stored totals are
    /// left alone, but the carriage field is still overwritten either way.
    /// </summary>
    public override void RunRoute(bool applyRoute, out int runingCost, out int netEarningsForRoute, out Dictionary<Town, RouteStepResult> routeResults)
    {
        TradeManager tradeMapManager = GameManager.main.tradeManager;
        routeResults = new Dictionary<Town, RouteStepResult>();
        netEarningsForRoute = 0;
        runingCost = 0;

        int lastIndex = waypoints.Count - 1;
        // A route needs at least two waypoints; otherwise it returns with zero cost, zero earnings
        // and empty results.
        if (lastIndex < 1)
        {
            return;
        }

        // Clearing the carriage keeps a load left over from a previous run from being sold at the
        // first waypoint.
        carriage = null;
        for (int i = 0; i < waypoints.Count; i++)
        {
            var town = waypoints[i].town;
            town.GetHarvests(out var townHarvests, false);
            if (town.isCapital)
            {
                // Selling comes before buying because the single carriage slot must be emptied
                // before a new load can be taken on.
                SellAtCapital(ref netEarningsForRoute, town, ref routeResults);
                // The last waypoint only sells, since the buy methods index the waypoint after
                // this one.
                if (i != lastIndex)
                {
                    BuyAtCapital(ref netEarningsForRoute, town, ref routeResults);
                }

                if (applyRoute)
                {
                    // A default step result is returned when nothing traded here, so the bought
                    // and sold checks below skip it.
                    RouteStepResult stepResult = routeResults.GetValueOrDefault(town);
                    if (stepResult.bought)
                    {
                        // The capital's warehouse loses the resource it exported and gains the one
                        // it imported; its faction receives the buy price as exports and pays the
                        // sell price as imports.
                        town.ownerFaction.warehouse[stepResult.bought]--;
                        town.ownerFaction.AddDropWealth(Faction.WealthChangeReason.Exports, stepResult.buyPrice);
                    }
                    if (stepResult.sold)
                    {
                        town.ownerFaction.warehouse[stepResult.sold]++;
                        town.ownerFaction.AddDropWealth(Faction.WealthChangeReason.Imports, -stepResult.sellPrice);
                    }
                }
            }
            else
            {
                SellAtTown(ref netEarningsForRoute, town, townHarvests, ref routeResults);
                if (i != lastIndex)
                {
                    BuyAtTown(ref netEarningsForRoute, town, townHarvests, ref routeResults);
                }
            }
            

        }

        // For example, sea_cost 10 at 2 gold each plus land_cost 5 at 3 gold each gives 35; any
        // fraction is truncated by the int cast.
        runingCost = (int)(sea_cost * tradeMapManager.goldCostPerSeaCost + land_cost * tradeMapManager.goldCostPerLandCost);
        netEarningsForRoute = netEarningsForRoute - runingCost;

        if (applyRoute)
        {
            // This snapshot is what BuyAtCapital reads on the next run to learn which resource a
            // following town sought.
            tradeResultsLastTurn = new SerializableDictionary<Town, RouteStepResult>(routeResults);
            foreach (var kvp in routeResults)
            {
                // Steps that only bought keep the default saleTax of zero, so only towns where a
                // sale happened collect tariffs.
                kvp.Key.ownerFaction.AddDropWealth(Faction.WealthChangeReason.Tariffs, kvp.Value.saleTax);
            }
            merchant.faction.AddDropWealth(Faction.WealthChangeReason.Trade, netEarningsForRoute);
            netEarningsLastUpdate = netEarningsForRoute;
            runcostLastUpdate = runingCost;
            totalEarnings += netEarningsForRoute;
            runTime++;
        }
    }

    /// <summary>
    /// FindIndex returns the first matching waypoint, so a town listed twice always uses its first
    /// entry and the waypoint after it.
    /// </summary>
    public void BuyAtTown(ref int earnings, Town town, Dictionary<ResourceType, Town.ResourceBalance> harvests, ref Dictionary<Town, RouteStepResult> routeResults)
    {
        int townIndex = waypoints.FindIndex(x => x.town == town);

        Town nextTown = waypoints[townIndex + 1].town;

        ResourceType possibleCarriage = waypoints[townIndex].resource;
        // A negative tradeOffersDemands value marks demand: with a next-capital value of -2 the
        // load is kept, while 0 or any positive value drops it.
        if (nextTown.isCapital && nextTown.ownerFaction.tradeOffersDemands.GetValueOrDefault(possibleCarriage, 0) >= 0)
        {
            possibleCarriage = null;
        }

        // A town can only supply the waypoint's resource if it harvested a positive amount of it
        // this turn.
        if (possibleCarriage != null && harvests.TryGetValue(possibleCarriage, out Town.ResourceBalance balance) && balance.harvested > 0)
        {
            int price = GameManager.main.market.GetCurrentPriceFor(possibleCarriage, merchant.faction, town.ownerFaction,out var _);
            earnings -= price;
            carriage = possibleCarriage;
            var townStepResult = routeResults.GetValueOrDefault(town);
            townStepResult.buyPrice = price;
            townStepResult.bought = possibleCarriage;
            routeResults[town] = townStepResult;
        }

    }

    /// <summary>
    /// With a capital next, the load comes from stocked offers. Otherwise the method tries the
    /// resource the next town sought on the previous run, and falls back to the waypoint's
    /// configured resource.
    /// </summary>
    public void BuyAtCapital(ref int earnings, Town capital, ref Dictionary<Town, RouteStepResult> routeResults)
    {
        int townIndex = waypoints.FindIndex(x => x.town == capital);

        Town nextTown = waypoints[townIndex + 1].town;

        ResourceType possibleCarriage;
        ResourceType lastCarriage = waypoints[townIndex].resource;

        if (nextTown.isCapital)
        {
            //Buy a random resource the capital offers and has in stock, preferring those the next capital demands.
            IEnumerable<ResourceType> neededByNext = nextTown.ownerFaction.tradeOffersDemands.Where(x => x.Value < 0).Select(x => x.Key);
            var existingResources = capital
                .ownerFaction.tradeOffersDemands
                .Where(x => x.Value > 0 && capital.ownerFaction.warehouse.GetValueOrDefault(x.Key, 0) > 0)
                .Select(x => x.Key);

            // For example, if the capital offers and stocks iron and salt and the next capital
            // demands salt, only salt is a candidate.
            IEnumerable<ResourceType> preferredResources = existingResources.Intersect(neededByNext);
            if (preferredResources.Any())
            {
                possibleCarriage = preferredResources.GetRandomItem();
            }
            else
            {
                possibleCarriage = existingResources.GetRandomItem();
            }
        }
        else
        {
            //try get result from last turn
            tradeResultsLastTurn.TryGetValue(nextTown, out RouteStepResult lastStepResult);

            // The remembered sought resource is only used if this capital both offers it and
            // currently has it in its warehouse; the fallback resource is not checked against
            // stock.
            if (lastStepResult.sought != null
                && capital.ownerFaction.tradeOffersDemands.GetValueOrDefault(lastStepResult.sought, 0) > 0
                && capital.ownerFaction.warehouse.GetValueOrDefault(lastStepResult.sought, 0) > 0)
            {
                possibleCarriage = lastStepResult.sought;
            }
            else
            {
                possibleCarriage = lastCarriage;
            }
        }

        if (possibleCarriage != null)
        {
            int price = GameManager.main.market.GetCurrentPriceFor(possibleCarriage, merchant.faction, capital.ownerFaction, out var _);
            earnings -= price;
            carriage = possibleCarriage;
            var townStepResult = routeResults.GetValueOrDefault(capital);
            townStepResult.buyPrice = price;
            townStepResult.bought = possibleCarriage;
            routeResults[capital] = townStepResult;
        }

    }

    /// <summary>
    /// For example, a market price of 100 with a demanded ratio of 1.5 gives 150, and a tax of 10
    /// then adds 140 to earnings.
    /// </summary>
    public void SellAtCapital(ref int earnings, Town capital, ref Dictionary<Town, RouteStepResult> routeResults)
    {
        TradeManager tradeManager = GameManager.main.tradeManager;
        if (carriage != null)
        {
            if (!tradeManager.SellInCapitalOnlyIfDemanded || capital.ownerFaction.tradeOffersDemands.GetValueOrDefault(carriage,0)<0)
            {
                int sellPrice = GameManager.main.market.GetCurrentPriceFor(carriage, merchant.faction, capital,out var taxes);
                int demandStatus = capital.ownerFaction.tradeOffersDemands.GetValueOrDefault(carriage, 0);
                bool demanded = demandStatus < 0;
                bool produced = demandStatus > 0;
                sellPrice = (int)(sellPrice * (demanded ? tradeManager.demandedSalePriceToCostRatio : produced ? tradeManager.producedSalePriceToCostRatio : tradeManager.nonDemandedSalePriceToCostRatio));
                earnings += sellPrice - taxes;
                var townStepResult = routeResults.GetValueOrDefault(capital);
                townStepResult.sellPrice = sellPrice;
                townStepResult.saleTax = taxes;
                townStepResult.sold = carriage;
                // Capitals record no sought resource, so a following capital-to-town leg falls
                // back to the waypoint resource.
                townStepResult.sought = null;
                townStepResult.alreadyProduced = produced;
                townStepResult.demanded = demanded;
                routeResults[capital] = townStepResult;
                carriage = null;
            }
        }
    }

    /// <summary>
    /// The town's sought resource decides both whether a sale is allowed under SellOnlyIfDemanded
    /// and which price ratio is applied; it is saved so that BuyAtCapital can aim for it next run.
    /// </summary>
    public void SellAtTown(ref int earnings, Town town, Dictionary<ResourceType, Town.ResourceBalance> harvests, ref Dictionary<Town, RouteStepResult> routeResults)
    {
        TradeManager tradeManager = GameManager.main.tradeManager;
        if (carriage != null)
        {
            ResourceType soughtResource = town.GetSoughtResource(harvests);
            if (!tradeManager.SellOnlyIfDemanded || carriage == soughtResource)
            {
                int sellPrice = GameManager.main.market.GetCurrentPriceFor(carriage, merchant.faction, town, out var taxes);
                bool demanded = carriage == soughtResource;
                // Produced only picks the price ratio when the carried resource is not the sought
                // one, because the demanded ratio is checked first.
                bool produced = harvests.GetValueOrDefault(carriage).harvested > 0;
                sellPrice = (int)(sellPrice * (demanded ? tradeManager.demandedSalePriceToCostRatio : produced ? tradeManager.producedSalePriceToCostRatio : tradeManager.nonDemandedSalePriceToCostRatio));
                earnings += sellPrice - taxes;
                var townStepResult = routeResults.GetValueOrDefault(town);
                townStepResult.sellPrice = sellPrice;
                townStepResult.saleTax = taxes;
                townStepResult.sold = carriage;
                townStepResult.sought = soughtResource;
                townStepResult.alreadyProduced = produced;
                townStepResult.demanded = demanded;
                routeResults[town] = townStepResult;
                carriage = null;
            }
        }
    }
}
