/*
 * Asks the player in a modal window with Yes and Cancel buttons whether to demolish a building in
 * a town, and removes it from the town's building list only when Yes is chosen.
 */
using Aoiti.Maps;
using Aoiti.UI;
using System.Threading.Tasks;
using UnityEngine;
using System;
using PrivaDex;

public class DemolishTownBuildingUICommand : Command
{
    Town targetTown;
    [SerializeField] BuildingType targetBuilding;
    public DemolishTownBuildingUICommand(Town targetTown, BuildingType targetBuilding)
    {
        this.targetTown = targetTown;
        this.targetBuilding = targetBuilding;
    }

    protected override async Task<CommandState> AsyncExecuter()
    {
        var result = UIManager.main.modalWindow.ShowModal((string)new SmartString($"Are you sure to demolish {targetBuilding.name} in {targetTown.name}?", null, true), new string[] { "Yes".SKTranslateFromString(), "Cancel".SKTranslateFromString() });
        await result;
        // Checked after the await, so a town marked for destruction or a building removed while
        // the dialog was open gives Failed rather than a removal.
        if (!targetTown || targetTown.markedForDestruction)
        {
            return CommandState.Failed;
        }
        if (!targetBuilding || !targetTown.buildings.Contains(targetBuilding))
        {
            return CommandState.Failed;
        }
        // Answer 0 is the first button, Yes; any other answer, such as Cancel at 1, fails.
        if (result.Result == 0)
        {
            return targetTown.buildings.Remove(targetBuilding) ? CommandState.Succesful : CommandState.Failed;
        }
        return CommandState.Failed;
    }
}
