/*
 * Lets a recruit standing next to a town owned by another faction clear fog of war over that
 * town's vicinity in its own faction's perceived map, and optionally over towns sharing a trade
 * route with it. GetCommand runs the CanPerform checks and wraps the ability in a
 * GatherRumorsCommand. When that command executes, it repeats the checks and waits out an optional
 * animation. It then lowers fog over the cells, charges the requirements, grants experience,
 * recomputes regiment perception and, for the local player, refreshes the map view.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using AYellowpaper.SerializedCollections;
using PrivaDex;
using UnityEngine;

[CreateAssetMenu(menuName = "GameCore/Abilities/ShadowMaster related/new Gather Rumours Aa.")]
public class GatherRumorsActionAbility : ActionAbility
{
public Requirements requirements = new Requirements(null, 10, 50, 0, 0, false, false);

[Range(0f, 1f)]
[Tooltip("Lower values mean clearer visibility. 0 is fully visible, 1 is fully obscured.")]
public float fowValue = 0.25f;

[Range(0f, 1f)]
[Tooltip("FOW value applied to towns connected to the target town through trade routes. Higher values reveal less.")]
public float connectedTradeTownFowValue = 0.6f;
public bool revealTradeRouteTowns = false;
public bool updateMapViewForLocalPlayer = true;
#region Export
public override Requirements GetRequirementDesc()
{
    return requirements;
}

/// <summary>
/// reqs is filled even on failure so callers can show the cost; probability is 1 only when a
/// command is produced.
/// </summary>
public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float probability)
{
    reqs = this.requirements;
    command = null;
    probability = 0f;

    Town targetTown;
    if (CanPerform(recruit, out targetTown, out failReason))
    {
        command = new GatherRumorsCommand(recruit, this);
        command.name = new SmartString("Gather Rumors");
        probability = 1f;
        return true;
    }

    return false;
}
#endregion

#region Internal
private class GatherRumorsCommand : Command, IExposesRecruitAbility
{
    private readonly Recruit recruit;
    private readonly GatherRumorsActionAbility ability;

    public ActionAbility Ability => ability;
    public Recruit Recruit => recruit;

    public GatherRumorsCommand(Recruit recruit, GatherRumorsActionAbility ability)
    {
        this.recruit = recruit;
        this.ability = ability;
    }

    protected override async Task<CommandState> AsyncExecuter()
    {
        // Yielding makes the rest of the method run after control has returned to the caller.
        await Task.Yield();

        Town currentTargetTown;
        // The checks run again because conditions can change between issuing and executing, and
        // the target town is looked up afresh here.
        if (!ability.CanPerform(recruit, out currentTargetTown, out _))
            return CommandState.Failed;

        if (ability.animation != RecruitAction.none)
        {
            // One random delay drives both the animation and the wait, so the reveal lands when
            // the animation ends.
            int delayMs = ability.animationDelayRange.RandomInRange();
            recruit.animationController.Animate(ability.animation, recruit.cell, delayMs, true);
            await Task.Delay(delayMs);
        }

        MapPerception perception = recruit.faction.perceptedMap;
        // Because each reveal keeps the lower fog value, cells shared by the target and a
        // connected town end up at the clearer value whatever the order.
        ability.RevealTownVicinity(currentTargetTown, perception, ability.fowValue);

        foreach (Town connectedTown in ability.GetTradeRouteConnectedTowns(currentTargetTown))
        {
            ability.RevealTownVicinity(connectedTown, perception, ability.connectedTradeTownFowValue);
        }

        // Costs are charged only after a successful reveal; every earlier failure returns before
        // this point.
        ability.requirements.ConsumeAllFor(recruit, Faction.WealthChangeReason.AgentActions);
        recruit.experience += ability.experienceOnSuccess;

        // Perception is recomputed only after all FOWMap edits are done.
        perception.CalculateRegimentPerception();
        if (ability.updateMapViewForLocalPlayer && recruit.faction == GameManager.main.localPlayer)
            Map.main.UpdateMapView(perception);

        return CommandState.Succesful;
    }
}

/// <summary>
/// Runs the checks in a fixed order and stops at the first failure with its reason; CanBeMetBy sets
/// failReason itself. targetTown stays null unless every check passes.
/// </summary>
private bool CanPerform(Recruit recruit, out Town targetTown, out SmartString failReason)
{
    targetTown = null;

    if (recruit == null || recruit.died)
    {
        failReason = FailReason.AgentDied;
        return false;
    }

    if (recruit.regiment == null)
    {
        failReason = new SmartString("Requires regiment");
        return false;
    }

    if (recruit.faction == null || recruit.faction.perceptedMap == null)
    {
        failReason = new SmartString("No faction perception");
        return false;
    }

    if (!requirements.CanBeMetBy(recruit, out failReason))
        return false;

    if (!TryFindOpponentTownInVicinity(recruit, out targetTown))
    {
        failReason = FailReason.NoOpponentTownNearby;
        return false;
    }

    failReason = null;
    return true;
}

private static bool TryFindOpponentTownInVicinity(Recruit recruit, out Town targetTown)
{
    // Takes the first neighbouring cell holding a town whose owner is set and differs from the
    // recruit's faction. When several qualify, the order returned by Neighbours decides.
    targetTown = recruit.cell.Neighbours(true, true)
        .Select(cell => Town.allTowns.TryGetValue(cell, out Town town) ? town : null)
        .FirstOrDefault(town => town != null && town.ownerFaction != null && town.ownerFaction != recruit.faction);

    return targetTown != null;
}

private IEnumerable<Vector3Int> GetCellsToReveal(Town targetTown, MapPerception perception)
{
    // Uses the town's stored vicinity when it has entries, otherwise one computed from the town's
    // cell and population.
    if (targetTown.cellsInVicinity != null && targetTown.cellsInVicinity.Count > 0)
        return targetTown.cellsInVicinity.Keys;

    return perception.CalculateTheoreticalTownVicinity(targetTown.locatedCell, targetTown.population).Keys;
}

private IEnumerable<Town> GetTradeRouteConnectedTowns(Town targetTown)
{
    // Returns nothing when the option is off or trade data is missing. Otherwise every route
    // passing through the target adds all its other waypoint towns, with duplicates across routes
    // removed.
    if (!revealTradeRouteTowns || GameManager.main?.tradeManager?.MerchantToChainedRoute == null)
        return Enumerable.Empty<Town>();

    return GameManager.main.tradeManager.MerchantToChainedRoute.Values
        .Where(route => route?.waypoints != null && route.waypoints.Any(waypoint => waypoint.town == targetTown))
        .SelectMany(route => route.waypoints.Select(waypoint => waypoint.town))
        .Where(town => town != null && town != targetTown)
        .Distinct();
}

private void RevealTownVicinity(Town town, MapPerception perception, float revealFowValue)
{
    foreach (Vector3Int cell in GetCellsToReveal(town, perception))
    {
        // Cells outside the map are skipped before being marked as visited.
        if (!Map.main.bounds.Contains(cell))
            continue;

        perception.visitedMap.Add(cell);

        if (perception.FOWMap.TryGetValue(cell, out float currentFowValue))
            perception.FOWMap[cell] = Mathf.Min(currentFowValue, revealFowValue);
        else
            perception.FOWMap[cell] = revealFowValue;
    }
}
#endregion
}
