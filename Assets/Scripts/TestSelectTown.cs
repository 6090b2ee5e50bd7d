/*
 * On each left click, selects the town in the map cell under the mouse if the local player owns it
 * and clears the selection otherwise; other scripts read it through the static main.
 */
using UnityEngine;
using Aoiti.Maps;

public class TestSelectTown : MonoBehaviour
{
    public Town selectedTown;
    public static TestSelectTown main;
    private void Awake()
    {
        main = this;
    }
    void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            var cpos = Map.main.GetCellUnderMouse();
            if (TownsManager.main.HasTownAt(cpos, out var town))
            {
                if (town != null && town.ownerFaction == GameManager.main.localPlayer)
                    selectedTown = town;
                else
                    selectedTown = null;
            }
            else
            {
                selectedTown = null;
            }
        }
    }
}
