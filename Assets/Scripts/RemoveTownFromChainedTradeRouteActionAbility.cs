/*
 * Lets a merchant remove the town that owns its current cell from the chained trade route it runs.
 * CanPerform requires the town to list the recruit among its merchants and the route to keep at
 * least one other waypoint. The command captures the town at creation and re-validates at
 * execution. It then asks the trade manager to remove that town and recalculates the route on the
 * faction's perceived map.
 */
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using System.Threading.Tasks;
using UnityEngine;
using PrivaDex;

[CreateAssetMenu(menuName = "GameCore/Abilities/Merchant related/new Remove Town From Chained Trade Aa.")]
public class RemoveTownFromChainedTradeRouteActionAbility : ActionAbility
{
    public override Requirements GetRequirementDesc()
    {
        return Requirements.Empty;
    }
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        reqs = new Requirements();
        if (CanPerform(recruit, out var town, out var route, out failReason, out var actionName))
        {
            // The town stored here is the one removed later, even though execution looks up the
            // town again.
            command = new RemoveFromChainedTradeRouteActionAbility(recruit, town, this);
            command.name = actionName;
            prob = 1;
            return true;
        }

        command = null;
        prob = 0;
        return false;
    }
    public bool CanPerform(Recruit recruit, out Town town, out ChainedTradeRoute ctr, out SmartString failreason, out SmartString actionName)
    {
        var tradeManager = GameManager.main.tradeManager;
        ctr = null;
        // Unlike adding a town, removal only needs the recruit to be on the town's territory, not
        // next to the town's cell.
        town = Map.main.GetCellOwnerTown(recruit.cell);
        if (town != null)
        {
            // The town's merchant list and the trade manager's route map are expected to agree. A
            // merchant listed by the town but missing from the map throws instead of failing
            // quietly.
            if (town.chainedTradeRouteMerchants.Contains(recruit))
            {
                if (tradeManager.MerchantToChainedRoute.TryGetValue(recruit,out ctr))
                {
                    // More than one waypoint is required so the route keeps at least one. With a
                    // single waypoint the action fails with a null failreason, and the explanation
                    // goes into actionName instead.
                    if(ctr.waypoints.Count > 1)
                    {
                        failreason = null;
                        actionName = $"Remove {town.name} from route";
                        return true;
                    }
                    else
                    {
                        failreason = null;
                        actionName = $"Removing {town.name} would cancel the route";
                        return false;
                    }
                }
                else
                {
                    throw new System.Exception("Should not have come here!");
                }
            }
            else
            {
                failreason = "Not part of the trade route";
                actionName = null;
                return false;
            }
        }
        else
        {
            failreason = "No applicable town nearby";
            actionName = null;
            return false;
        }
    }

    public class RemoveFromChainedTradeRouteActionAbility : Command
    {
        Recruit recruit;
        Town town;
        RemoveTownFromChainedTradeRouteActionAbility ability;
        public RemoveFromChainedTradeRouteActionAbility(Recruit recruit, Town town, RemoveTownFromChainedTradeRouteActionAbility ability)
        {
            this.recruit = recruit;
            this.ability = ability;
            this.town = town;
        }
        protected override async Task<CommandState> AsyncExecuter()
        {
            // The out variable named town shadows the field, which is why the removal below uses
            // this.town, captured when the command was built.
            if (ability.CanPerform(recruit, out var town, out var ctr, out var failReason, out var actionName))
            {
                GameManager.main.tradeManager.RemoveTownFromRoute(this.town, recruit);
                // The route from the re-check is recalculated for the merchant's faction after
                // removal, so its path reflects the remaining waypoints.
                ctr.Recalculate(ctr.merchant.faction.perceptedMap);
                return CommandState.Succesful;
            }

            return CommandState.Failed;
        }
    }
}
