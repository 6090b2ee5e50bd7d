/*
 * Queues a demolish command for the selected town's building type only when no UI command is
 * queued and none is active and incomplete; otherwise the call does nothing.
 */
using Aoiti.Factions;
using Aoiti.Parties;
using Aoiti.UI;
using EasyButtons;
using System.Linq.Expressions;
using UnityEngine;
using UnityEngine.UI;

public class InTownBuildingToggle : Toggle
{
    public Button DemolishButton;
    public Aoiti.Maps.Town selectedTown;
    public BuildingType buildingType;

    public void DemolishTownBuilding()
    {
        if (TestMoveArmy.commandQueue.Count != 0 || (TestMoveArmy.activeCommand != null && !TestMoveArmy.activeCommand.isComplete))
            return;

        (Aoiti.Maps.Town, BuildingType) uiCommandData = (selectedTown, buildingType);
        TestMoveArmy.commandQueue.Enqueue(new DemolishTownBuildingUICommand(uiCommandData.Item1, uiCommandData.Item2));
    }
}
