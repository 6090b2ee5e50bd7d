/*
 * Lets a merchant recruit cancel their chained trade route. The action is available when the trade
 * manager holds an entry for the recruit. The command repeats that check at execution before
 * calling CancelRoute.
 */
using System.Threading.Tasks;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using UnityEngine;
using PrivaDex;

[CreateAssetMenu(menuName = "GameCore/Abilities/Merchant related/new Cancel Chained Trade Aa.")]
public class CancelChainedTradeRouteActionAbility : ActionAbility
{
    public override Requirements GetRequirementDesc()
    {
        return new Requirements(null, 0, 0, 0, 0f, false, false);
    }
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        reqs = new Requirements();
        if (CanPerform(recruit, out failReason))
        {
            command = new CancelChainedTradeRouteCommand(recruit, this);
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
    public bool CanPerform(Recruit recruit, out SmartString failreason)
    {
        // A key in MerchantToChainedRoute is the only condition. A key mapped to null still
        // passes, and the null-conditional in the command then makes cancelling a no-op.
        if (GameManager.main.tradeManager.MerchantToChainedRoute.ContainsKey(recruit))
        {
            failreason = null;
            return true;
        }
        else
        {
            failreason = "No route to cancel";
            return false;
        }
    }

    public class CancelChainedTradeRouteCommand : Command
    {
        Recruit recruit;
        CancelChainedTradeRouteActionAbility ability;
        public CancelChainedTradeRouteCommand(Recruit recruit, CancelChainedTradeRouteActionAbility ability)
        {
            this.recruit = recruit;
            this.ability = ability;
        }
        protected override async Task<CommandState> AsyncExecuter()
        {
            var tradeManager = GameManager.main.tradeManager;
            if (ability.CanPerform(recruit, out var failReason))
            {
                // Success is reported even if the indexer yields null, since the null-conditional
                // simply skips CancelRoute.
                tradeManager[recruit]?.CancelRoute();

                return CommandState.Succesful;
            }

            return CommandState.Failed;
        }
    }
}
