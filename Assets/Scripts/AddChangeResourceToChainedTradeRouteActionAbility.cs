/*
 * Lets a merchant recruit start a chained trade route at the town next to it, or add that town to
 * the route it already runs. GetCommand asks CanPerform whether the action is possible and, if so,
 * builds the nested command. When the command runs, it checks CanPerform again and passes the town
 * and local resource to the trade manager. Only after the trade manager accepts does it deduct any
 * vessel or wagon requirement from the recruit's faction. The waypoint limit combines a base value
 * with trait bonuses, and OnDeath cancels the merchant's route.
 */
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using System.Linq;
using System.Threading.Tasks;
using PrivaDex;
using UnityEngine;

[CreateAssetMenu(menuName = "GameCore/Abilities/Merchant related/new Add Change Resource To Chained Trade Aa.")]
public class AddChangeResourceToChainedTradeRouteActionAbility : ActionAbility,IOnDeath
{
    /// <summary>
    /// When true, an extension whose path has vessel or wagon distance costs the faction one vessel
    /// or wagon, but only while the route has none of that kind assigned.
    /// </summary>
    public bool requiresVesselAndWagons = false;
    #region WaypointLimit
    [Header("way point count limit. This could increase with TradeConsul trait")]
    public int baseWaypointLimit = 5;
    /// <summary>
    /// in addition to base limit, including levels but excluding properties
    /// </summary>
    [Header("Traits and their change to waypoint count")]
    public SerializableDictionary<Trait, int> TraitToWaypointLimitChange = new SerializableDictionary<Trait, int>();    

    /// <summary>
    /// Traits the recruit lacks add 0. Example: base 5, plus traits worth +2 and +1 that the
    /// recruit holds, gives 8. CanPerform then refuses once the route already has 8 waypoints.
    /// </summary>
    public int GetWaypointLimit(Recruit recruit)
    {
        return baseWaypointLimit + TraitToWaypointLimitChange.Sum(x => recruit.HasTrait(x.Key) ? x.Value : 0);
    }
    #endregion

    public override Requirements GetRequirementDesc()
    {
        return new Requirements(null, 0, 0, 0, 0f, false, false);
    }
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        reqs = new Requirements();
        // The town, resource and requirements found here are discarded, because the command calls
        // CanPerform again when it executes. The command is named after the chosen action, "Start
        // trade route" or "Extend route to Town".
        if (CanPerform(recruit, out failReason, out var town, out var resource, out var vesselReq, out var wagonReq, out var ActionName))
        {
            command = new AddChangeResourceToChainedTradeRouteCommand(recruit, this);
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
    /// The checks run in order: owning town, adjacency to the town's cell, local resource, then
    /// (for an existing route) waypoint limit, duplicate town, path, and vessel or wagon stock. The
    /// first check that fails sets failReason and returns false.
    /// </summary>
    public bool CanPerform(Recruit recruit, out SmartString failReason, out Town town, out ResourceType resource, out int vesselReq, out int wagonReq, out SmartString actionName)
    {
        var faction = recruit.faction;
        failReason = null;
        actionName = null;
        vesselReq = 0;
        wagonReq = 0;
        // The town is the owner of the recruit's cell. The resource is whatever lies on that cell
        // and may be null.
        town = Map.main.GetCellOwnerTown(recruit.cell);
        resource = Map.main.GetResourceAt(recruit.cell);
        // A null route means the merchant has none yet, so success starts a new route.
        var route = GameManager.main.tradeManager[recruit];
        if (town == null)
        {
            failReason = FailReason.NoTownNearby;
            return false;
        }
        // Standing in a town's territory is not enough; the town's own located cell must be in the
        // neighbour set of the recruit's cell.
        if (!recruit.cell.NeighboursAsSet(true).Contains(town.locatedCell))
        {
            failReason = FailReason.NoTownNearby;
            return false;
        }
        town.GetHarvests(out var harvest);
        // C# lambdas cannot capture out parameters, so the town is copied to a local for the
        // FirstOrNot predicate.
        var _town = town;
        // Passes when the cell has no resource, or when the town's harvests contain it with
        // harvested above 0. A resource missing from the harvests, or harvested at 0, fails.
        if (resource == null || (harvest.TryGetValue(resource, out var res) && res.harvested > 0))
        {
            if (route != null)
            {
                // Example: with a limit of 5, a route holding 5 waypoints can no longer be
                // extended.
                if (GetWaypointLimit(recruit) <= route.waypoints.Count)
                {
                    failReason = "Reached town limit";
                    return false;
                }

                //cant add a town twice
                if (route.waypoints.FirstOrNot(x => x.town == _town, out _))
                {
                    failReason = "Town is already part of this merchant's route";
                    return false;
                }

                // Besides answering whether a path exists, HasPathTo reports how much of the path
                // needs vessels and how much needs wagons.
                if (route.HasPathTo(town, out var vesselDistance, out var wagonDistance))
                {
                    if (requiresVesselAndWagons)
                    {
                        if (route.assigned_vessels == 0 && vesselDistance > 0)
                        {
                            vesselReq = 1;
                        }
                        if (route.assigned_wagons == 0 && wagonDistance > 0)
                        {
                            wagonReq = 1;
                        }
                        // Nothing is deducted here; the command subtracts these amounts only after
                        // the trade manager accepts the change.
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
                    actionName = "Extend route to Town";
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
                // Starting a route skips the limit, path and transport checks, so vesselReq and
                // wagonReq stay 0.
                failReason = null;
                actionName = "Start trade route";
                return true;
            }
        }
        else
        {
            // The same message is assigned to both the fail reason and the action name.
            failReason = actionName = "Resource is not harvested locally";
            return false;
        }
    }

    public class AddChangeResourceToChainedTradeRouteCommand : Command
    {
        Recruit recruit;
        AddChangeResourceToChainedTradeRouteActionAbility ability;
        public AddChangeResourceToChainedTradeRouteCommand(Recruit recruit, AddChangeResourceToChainedTradeRouteActionAbility ability)
        {
            this.recruit = recruit;
            this.ability = ability;
        }
        protected override async Task<CommandState> AsyncExecuter()
        {
            if(recruit == null)
            {
                return CommandState.Failed;
            }
            // Re-validating at execution uses the recruit's current cell, town and route rather
            // than those seen when the command was created.
            if (ability.CanPerform(recruit, out var failReason, out var town, out var resource, out var vesselReq, out var wagonReq, out var action))
            {
                if (ability.animation != RecruitAction.none)
                {
                    // The animation starts before the trade manager call, so it plays even when
                    // AddChangeResource fails.
                    recruit.animationController.Animate(ability.animation, recruit.cell, ability.animationDelayRange.RandomInRange());
                }

                // vesselReq and wagonReq are passed by ref, so the amounts charged below are
                // whatever the trade manager leaves in them.
                if(!GameManager.main.tradeManager.AddChangeResource(recruit, town, resource, ref vesselReq, ref wagonReq, out var route))
                {//there was a reason not to add/end route
                    return CommandState.Failed;
                }
                recruit.faction.vesselCount -= vesselReq;
                recruit.faction.wagonCount -= wagonReq;

                return CommandState.Succesful;
            }

            return CommandState.Failed;
        }
    }

    #region IOnDeath
    /// <summary>
    /// Safe to call when the recruit has no route: the null-conditional skips CancelRoute.
    /// </summary>
    public void OnDeath(Recruit recruit)
    {
        GameManager.main.tradeManager[recruit]?.CancelRoute();
    }
    #endregion
}
