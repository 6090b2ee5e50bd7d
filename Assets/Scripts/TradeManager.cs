/*
 * Holds trade tuning values and a per-recruit table of chained trade routes. Each turn,
 * FillPathToRouteDict rebuilds a static tile-to-route lookup from the towns' logistics routes and
 * the merchant routes, skipping routes that are not plunderable. The add, change and remove
 * methods read and write the dictionary on GameManager.main.tradeManager, not on this instance.
 * Their ref vessel and wagon counts are added to a route's assigned totals, and they are set to
 * zero when nothing was added. The indexer and the enumerator resolve routes through
 * ChainedRoute.GetFromRecruit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aoiti.Diplomacy;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.Utilities;
using Aoiti.Industry;
using SpriteGlow;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;
using EasyButtons;

[Serializable]
public class TradeManager
{
    [Header("This dict is used to find the related route from the position of the plunderer quickly. Excludes Smuggling routes as they are not plunderable. Updated per turn begin")]
    public static SerializableDictionary<Vector3Int, Route> pathToRoute = new();

    [Header("Stores all trade routes of all merchants or smugglers")]
    public SerializableDictionary<Recruit, ChainedTradeRoute> MerchantToChainedRoute = new();
    public bool SellInCapitalOnlyIfDemanded = true;

    public TradeRelation MIN_TRADE_RELATION_REQUIRED = TradeRelation.HeavilyRegulated;

    [Header("Demanded good of each town is selected randomly from a list in GameManager. Demanded cannot be locally produced.")]
    public bool SellOnlyIfDemanded;

    [Header("Gold costs per step along the route")]
    public float goldCostPerLandCost = 0.1f;
    public float goldCostPerSeaCost = 0.1f;

    [Header("The multipliers for sale price depending on whether the good is already produced locally, whether it is depanded locally, or neither")]
    public float nonDemandedSalePriceToCostRatio = 1.25f;
    public float demandedSalePriceToCostRatio = 1.8f;
    public float producedSalePriceToCostRatio = 0.8f;

    [Header("amount of experience to merchant/smuggler per run")]
    public int experiencePerTurn;

    [Header("Merchant with this trait always sells at towns as if their goods are well demanded")]
    public Trait QuackTrait;

    [Header("Merchant with this trait protects the route from losing gold upon raiding.")]
    public Trait BankerTrait;

    [Header("Traits required to continue the smuggling route")]
    public List<Trait> LocalTraitsRequiredForSmuggling = default;

    [Header("These transitions are tried to be applied to a citizen in the town if a buy event has occured.")]
    public TraitTransition[] localTransitionsPerTrade;

    /// <summary>
    /// Clears the lookup, then fills it from town logistics, then from merchant routes. Where two
    /// routes share a tile, the later write wins, so a merchant route replaces a town's logistics
    /// route for that tile.
    /// </summary>
    public void FillPathToRouteDict()
    {
        pathToRoute.Clear();

        foreach (KeyValuePair<Vector3Int, Town> i in Town.allTowns)
        {
            if (i.Value == null) continue;

            if (i.Value.logistics.isPlunderable == false)
                continue;

            foreach (Vector3Int path in i.Value.logistics.pathSinceLastUpdate)
            {
                pathToRoute[path] = i.Value.logistics;
            }
        }

        foreach (KeyValuePair<Recruit, ChainedTradeRoute> i in MerchantToChainedRoute)
        {
            if (i.Key == null || i.Value == null || i.Value.isPlunderable == false)
                continue;

            foreach (Vector3Int path in i.Value.pathSinceLastUpdate)
            {
                pathToRoute[path] = i.Value;
            }
        }
    }

    /// <summary>
    /// Looks up the recruit's route and stops it at the town, discarding StopAt's out value.
    /// </summary>
    public void StopRouteAt(Recruit rec, Town town)
    {
        ChainedTradeRoute route;
        GameManager.main.tradeManager.MerchantToChainedRoute.TryGetValue(rec, out route);
        route.StopAt(town, out _);
    }

    /// <summary>
    /// Returns false and zeroes both counts when the recruit has no route or the town is already a
    /// waypoint. Otherwise it appends the town with a null resource and adds the caller's counts to
    /// the route's assigned totals, leaving the counts unchanged.
    /// </summary>
    public bool TryAddTownWithoutResource(Recruit recruit, Town town, ref int vessels, ref int wagons)
    {

        if (GameManager.main.tradeManager.MerchantToChainedRoute.TryGetValue(recruit, out var route))
        {
            int index = route.waypoints.FindIndex(x => x.town == town);

            if (index > -1)
            {
                vessels = 0;
                wagons = 0;
                return false;
            }

            route.AddTown(town, null);

            route.assigned_vessels += vessels;
            route.assigned_wagons += wagons;

            return true;
        }
        else
        {
            vessels = 0;
            wagons = 0;
            return false;
        }

    }

    /// <summary>
    /// Has three cases and always returns true. If the town is already a waypoint, that waypoint is
    /// replaced with the new resource and the counts are zeroed. If the recruit has a route but not
    /// this town, the town is appended and the counts are added. If the recruit has no route, a new
    /// one is built from the counts and registered, the town is added, and the counts are then
    /// added to its assigned totals.
    /// </summary>
    public bool AddChangeResource(Recruit recruit, Town town, ResourceType resource, ref int vessels, ref int wagons, out ChainedTradeRoute route)
    {

        if (GameManager.main.tradeManager.MerchantToChainedRoute.TryGetValue(recruit, out route))
        {
            int index = route.waypoints.FindIndex(x => x.town == town);

            if (index > -1)
            {
                route.waypoints[index] = new ChainedRoute.Waypoint(town, resource);

                vessels = 0;
                wagons = 0;
            }
            else
            {
                route.AddTown(town, resource);

                route.assigned_vessels += vessels;
                route.assigned_wagons += wagons;
            }
        }
        else
        {
            route = new ChainedTradeRoute(recruit, vessels, wagons);
            GameManager.main.tradeManager.MerchantToChainedRoute[recruit] = route;

            route.AddTown(town, resource);

            route.assigned_vessels += vessels;
            route.assigned_wagons += wagons;
        }

        return true;
    }

    /// <summary>
    /// Does nothing for a null recruit or when the recruit has no route. It removes every waypoint
    /// at the town, unlinks the recruit from the town's merchant list, and cancels the route once
    /// no waypoints remain.
    /// </summary>
    public void RemoveTownFromRoute(Town town, Recruit rec)
    {
        if (rec == null)
            return;

        if (GameManager.main.tradeManager.MerchantToChainedRoute.TryGetValue(rec, out ChainedTradeRoute route) == false || route == null)
            return;

        route.waypoints.RemoveAll(x => x.town == town);

        if (town != null)
            town.chainedTradeRouteMerchants.Remove(rec);

        if (route.waypoints.Count == 0)
        {
            route.CancelRoute();
        }
    }

    /// <summary>
    /// Does not read MerchantToChainedRoute; the lookup is delegated to
    /// ChainedRoute.GetFromRecruit.
    /// </summary>
    public ChainedRoute this[Recruit key] => ChainedRoute.GetFromRecruit(key);

    /// <summary>
    /// Yields one route for each recruit key, in dictionary order.
    /// </summary>
    public IEnumerator<ChainedRoute> GetEnumerator()
    {
        foreach (var i in MerchantToChainedRoute)
        {
            yield return ChainedRoute.GetFromRecruit(i.Key);
        }
    }
}
