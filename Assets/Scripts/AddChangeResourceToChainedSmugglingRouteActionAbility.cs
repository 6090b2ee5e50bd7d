/*
 * Decides whether a recruit can start a smuggling route, add the town it stands in as the next
 * waypoint, or switch the resource bought from a town already on its route, and builds the command
 * that does so. GetCommand wraps CanPerform, which takes the town and resource from the recruit's
 * cell and the recruit's current route from the trade manager. The command runs CanPerform again
 * when it executes, since the map may have changed since the command was issued. It then hands the
 * results to the trade manager, marks the route as smuggling and deducts the vessels and wagons
 * left in the ref counts. OnDeath cancels the recruit's route.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Aoiti.Industry;
using PrivaDex;
using System.Linq;

[CreateAssetMenu(menuName = "GameCore/Abilities/Shadow Master related/new Add Change Resource To Chained Smuggle Aa.")]
public class AddChangeResourceToChainedSmugglingRouteActionAbility : ActionAbility, IOnDeath
{
    /// <summary>
    /// When true, a leg over sea or land needs one vessel or wagon from the faction if the route
    /// has none of that kind assigned yet.
    /// </summary>
    public bool requiresVesselAndWagons = false;
    /// <summary>
    /// Counts waypoints on an existing route; a town already on it always passes, so with the
    /// default 2 a third distinct town is refused while switching resources at either existing town
    /// still works.
    /// </summary>
    [Header("way point count limit. This wound not change with Trade consul trait")]
    public int waypointLimit = 2;
    /// <summary>
    /// local traits within the town that allows initiation
    /// </summary>
    public List<Trait> requiredLocalTraitsToInitiate;
    public override Requirements GetRequirementDesc()
    {
        return new Requirements(null, 0, 0, 0, 0f, false, false);
    }
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        // Always an empty Requirements here; prob is simply 1 on success and 0 on failure.
        reqs = new Requirements();
        if (CanPerform(recruit, out failReason, out var town, out var resource, out var vesselReq, out var wagonReq, out var ActionName))
        {
            command = new AddChangeResourceToChainedSmugglingRouteCommand(recruit, this);
            command.name = ActionName;
            prob = 1;
            return true;
        }
        else
        {
            command = null;
            prob = 0;
            return false;
        }

    }
    /// <summary>
    /// Checks run in a fixed order and the first failure wins: a town must own the cell, then
    /// capital, resource, harvest, waypoint limit, duplicate, path and transport checks follow; the
    /// out values are valid only when it returns true.
    /// </summary>
    public bool CanPerform(Recruit recruit, out SmartString failReason, out Town town, out ResourceType resource, out int vesselReq, out int wagonReq, out SmartString actionName)
    {
        var faction = recruit.faction;
        failReason = null;
        actionName = null;
        vesselReq = 0;
        wagonReq = 0;
        town = Map.main.GetCellOwnerTown(recruit.cell);
        resource = Map.main.GetResourceAt(recruit.cell);
        var route = GameManager.main.tradeManager[recruit];
        if (town == null)
        {
            failReason = FailReason.NoTownNearby;
            return false;
        }
        // Capitals are refused only when starting a route; a recruit that already has a route may
        // add one.
        if (town.isCapital && route is null)
        {
            failReason = "Smugglers cannot buy from capitals";
            return false;
        }
        if (resource == null)
        {
            // With no resource on the cell, the recruit must be next to the town's own cell and
            // already own a route; resource then stays null.
            if (!recruit.cell.NeighboursAsSet(true).Contains(town.locatedCell))
            {
                failReason = "No resource available at this location";
                return false;
            }
            else
            {
                if (route is null)
                {
                    failReason = "Requires resource to initiate trade route";
                    return false;
                }
            }
        }
        town.GetHarvests(out var harvest);
        var _town = town;
        // A null resource skips the harvest check; otherwise the town must have harvested more
        // than zero of it.
        if (resource == null || (harvest.TryGetValue(resource, out var res) && res.harvested > 0))
        {
            if (route != null)
            {
                if (waypointLimit <= route.waypoints.Count && !route.waypoints.Any(x => x.town == _town))
                {
                    failReason = "Reached town limit";
                    return false;
                }
                //cant add the same town
                if (route.waypoints.FirstOrNot(x => x.town == _town, out var _b))
                {
                    //cant add the same Resource twice
                    if (_b.resource == resource)
                    {
                        failReason = "This resource is already part of the route";
                        return false;
                    }
                    else
                    {
                        actionName = "Switch Resource Purchased from Town";
                        return true;
                    }
                }
                if (route.HasPathTo(town, out var vesselDistance, out var wagonDistance))
                {
                    if (requiresVesselAndWagons)
                    {
                        // Example: a route with no vessels whose path to this town covers sea
                        // distance 3 sets vesselReq to 1, and a faction with zero vessels then
                        // fails.
                        if (route.assigned_vessels == 0 && vesselDistance > 0)
                        {
                            vesselReq = 1;
                        }
                        if (route.assigned_wagons == 0 && wagonDistance > 0)
                        {
                            wagonReq = 1;
                        }
                        if (faction.vesselCount < vesselReq)
                        {
                            failReason = FailReason.InsufficientResource(GameManager.main.All.vesselResourceType, vesselReq);
                            return false;
                        }
                        if (faction.wagonCount < wagonReq)
                        {
                            failReason = FailReason.InsufficientResource(GameManager.main.All.wagonResourceType, wagonReq);
                            return false;
                        }
                    }
                    actionName = route == null ? "Start smuggling route" : "End route";
                    return true;
                }
                else
                {
                    failReason = FailReason.HasNoPathOrTooFar;
                    return false;
                }
            }
            else
            {
                //does the town have required trait initializers
                if (requiredLocalTraitsToInitiate.Any(x => _town.allRecruits.FirstOrNot(y => y.HasTrait(x), out _)))
                {
                    failReason = null;
                    actionName = "Start smuggling route";//inside the town
                    return true;
                }
                // Names only the first listed trait, even when several would qualify.
                failReason = $"Requires {requiredLocalTraitsToInitiate.First().name} in the town to start";
                return false;
            }
        }
        else
        {
            // Sets both out strings to the same message.
            failReason = actionName = "Resource is not harvested locally";
            return false;
        }
    }


    public class AddChangeResourceToChainedSmugglingRouteCommand : Command
    {
        Recruit recruit;
        AddChangeResourceToChainedSmugglingRouteActionAbility ability;
        public AddChangeResourceToChainedSmugglingRouteCommand(Recruit recruit, AddChangeResourceToChainedSmugglingRouteActionAbility ability)
        {
            this.recruit = recruit;
            this.ability = ability;
        }
        protected override async Task<CommandState> AsyncExecuter()
        {
            if (recruit == null)
            {
                return CommandState.Failed;
            }
            // Re-validates at execution time, so the town, resource and counts reflect the current
            // state rather than the state when the command was issued.
            if (ability.CanPerform(recruit, out var failReason, out var town, out var resource, out var vesselReq, out var wagonReq, out var action))
            {
                if (ability.animation != RecruitAction.none)
                {
                    recruit.animationController.Animate(ability.animation, recruit.cell, ability.animationDelayRange.RandomInRange());
                }

                // The trade manager may adjust the vessel and wagon counts through ref before they
                // are deducted below.
                if (!GameManager.main.tradeManager.AddChangeResource(recruit, town, resource, ref vesselReq, ref wagonReq, out var route))
                {//there was a reason not to add/end route
                    return CommandState.Failed;
                }
                // Set after every successful add or change, not only for new routes.
                route.isSmuggling = true;//allow gaining childs while smuggling
                recruit.faction.vesselCount -= vesselReq;
                recruit.faction.wagonCount -= wagonReq;

                return CommandState.Succesful;
            }

            return CommandState.Failed;
        }
    }

    public void OnDeath(Recruit recruit)
    {
        // The null check covers recruits that die without a route.
        GameManager.main.tradeManager[recruit]?.CancelRoute();
    }
}
