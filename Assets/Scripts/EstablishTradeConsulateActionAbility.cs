/*
 * Lets a recruit beside another faction's capital open a trade consulate with that faction, at an
 * action-point cost. GetCommand and the command's execution both run CanPerform, so the conditions
 * are tested again when the command runs. On success the recruit's faction relation toward the
 * capital's owner gets HasTradeConsulate and the recruit pays AP_cost. Success and failure are
 * both reported to the recruit's faction.
 */
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;
using Kybernetik.UltEvents;
using PrivaDex;
using System.Threading.Tasks;
using UnityEngine;

[CreateAssetMenu(menuName = "GameCore/Abilities/Merchant related/new Establish Trade Consulate Action")]
public class EstablishTradeConsulateActionAbility : ActionAbility
{
    public class EstablishTradeConsulateCommand : Command
    {
        private Recruit recruit;
        private EstablishTradeConsulateActionAbility ability;

        public EstablishTradeConsulateCommand(Recruit recruit, EstablishTradeConsulateActionAbility ability)
        {
            this.recruit = recruit;
            this.ability = ability;
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            if (ability.CanPerform(recruit, out var failreason, out var town))
            {
                // Only the recruit's side of the relation is set, and CanPerform checks that same
                // side, so a second consulate with the same faction is refused.
                recruit.faction.relations[town.ownerFaction].HasTradeConsulate = true;
                recruit.remainingActionPoints -= ability.AP_cost;
                SmartString msg = $"a new Trade Consulate is established in {town.name} with {town.ownerFaction}";
                EventReporter.ReportMessage(MoreColors.pastelPink, recruit.faction,
                   msg);
               EventReporter.LogPersonalHistory(recruit, msg);

                return CommandState.Succesful;
            }
            

            EventReporter.ReportMessage(MoreColors.pastelPink, recruit.faction,
                        new SmartString("a Failed to establish Trade Consulate with {0}",town?.ownerFaction));
            return CommandState.Failed;
        }
    }

    public int AP_cost;

    public override Requirements GetRequirementDesc() => new Requirements(AP_cost);

    /// <summary>
    /// The chance is 1 when CanPerform passes and 0 otherwise, and failReason comes straight from
    /// CanPerform. reqs is an empty Requirements, not the AP cost.
    /// </summary>
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        reqs = new Requirements();
        if(CanPerform(recruit, out failReason, out var town))
        {
            command = new EstablishTradeConsulateCommand(recruit,this);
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

    public bool CanPerform(Recruit recruit, out SmartString failreason, out Town town)
    {
        town = null;

        if(recruit.remainingActionPoints < AP_cost)
        {
            failreason = "Not enough AP";
            return false;
        }

        // The first neighbouring cell holding a capital is taken, so with several capitals
        // adjacent the order Neighbours yields decides which one.
        foreach (var item in recruit.cell.Neighbours(true, true))
        {
            if(Town.allTowns.TryGetValue(item, out var lookedAtTown) && lookedAtTown.isCapital)
            {
                town = lookedAtTown;
                break;
            }
        }

        if (town == null)
        {
            failreason = "No capital available in the vicinity";
            return false;
        }

        if (town.ownerFaction == recruit.faction)
        {
            failreason = "Cannot apply at own capital";
            return false;
        }

        // Peace is read from the capital owner's relations toward the recruit's faction, while the
        // consulate flag lives on the recruit's side. Any value ordered below AtPeace is refused.
        if(town.ownerFaction.relations[recruit.faction].diplomatic < Aoiti.Diplomacy.DiplomaticRelation.AtPeace)
        {
            failreason = "requires peace to establish trade consulate";
            return false;
        }
        
        if (recruit.faction.relations[town.ownerFaction].HasTradeConsulate)
        {
            failreason = "There is already a trade consulate";
            return false;
        }

        failreason = null;
        return true;

    }
}
