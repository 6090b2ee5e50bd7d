/*
 * Removes the road tile from the cell a recruit's regiment stands on and charges the cost across
 * the whole regiment. GetCommand runs CanPerform once to decide whether to hand out a
 * DemolishRoadCommand. The command runs CanPerform again when it executes, so a change to the map
 * or the regiment in between makes it fail instead of acting.
 */
using System.Threading.Tasks;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;

using PrivaDex;

using UnityEngine;

[CreateAssetMenu(menuName = "GameCore/Abilities/new Road Demolish Aa.")]
public class DemolishRoadAbility : ActionAbility
{
    public int AP_Cost;
    public bool onlyWithinOwnTerritory = true;

    public int minAPforActingRecruit = 0;

    public override Requirements GetRequirementDesc()
    {
        return new Requirements(null, 0, minAPforActingRecruit, AP_Cost, 0, false, false);
    }

    /// <summary>
    /// prob is 1 exactly when a command is issued; reqs always stays default here.
    /// </summary>
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        prob = 0;
        reqs = default;
        command = null;
        if (CanPerform(recruit, out failReason))
        {
            command = new DemolishRoadCommand(recruit, this);
            prob = 1;
            return true;
        }
        return false;
    }

    #region Commands implementations

    public class DemolishRoadCommand : Command
    {
        public Recruit recruit;
        public DemolishRoadAbility ability;

        public DemolishRoadCommand(Recruit recruit, DemolishRoadAbility ability)
        {
            this.recruit = recruit;
            this.ability = ability;
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            var targetCell = recruit.regiment.locatedCell;
            // Rechecked at execution because the road, territory or action points may have changed
            // since GetCommand created this command.
            if (ability.CanPerform(recruit, out var failReason))
            {
                var map = Map.main;
                map.SetRoadTile(targetCell, null);
                // The cost is taken from the regiment as a whole, matching the regiment-wide total
                // that CanPerform tests against AP_Cost.
                recruit.regiment.DropActionPointsFromAll(recruit, ability.AP_Cost);
                // townAthand may be null, and the interpolated message then shows an empty town
                // name.
                var townAthand = Map.main.GetCellOwnerTown(targetCell);
                EventReporter.ReportMessage(MoreColors.neonGreen, recruit.faction, $"Road is demolished at {townAthand?.name}.", eventSprite: "labor");
                recruit.experience += ability.experienceOnSuccess;
                return CommandState.Succesful;
            }
            return CommandState.Failed;
        }
    }
    #endregion

    #region CanPerform Condition Checkers
    public bool CanPerform(Recruit recruit, out SmartString failReason)
    {
        failReason = null;
        Vector3Int cell;
        // A town on the recruit's own cell ends the check at once with its own reason.
        if (TownsManager.main.allTowns.TryGetValue((cell = recruit.cell), out _))
        {
            failReason = "Town roads cannot be removed";
            return false;
        }
        // The remaining checks do not return early; each failing one overwrites failReason, so the
        // last failing check in order (AP, AP, territory, road) is the reason reported.
        if (recruit.regiment.totalActionPoints < AP_Cost)
            failReason = FailReason.NotEnoughAP;
        if (recruit.remainingActionPoints < minAPforActingRecruit)
            failReason = FailReason.NotEnoughAP;

        // From here on the regiment's cell is tested, not the recruit's own cell used for the town
        // check above.
        cell = recruit.regiment.locatedCell;
        if (onlyWithinOwnTerritory && Map.main.GetCellOwnerFaction(cell) != recruit.regiment.party.faction)
            failReason = FailReason.NotInOwnTerritory;
        if (Map.main.GetRoadTile(cell) == null)
            failReason = "No road present";
        return failReason == null;
    }

    #endregion
}
