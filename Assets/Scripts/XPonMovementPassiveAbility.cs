/*
 * Grants experience when a recruit steps into a cell, scaled by that cell's fog-of-war value in
 * the faction's perceived map.
 */
using Aoiti.Diplomacy;
using Aoiti.Extensions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;


using UnityEngine;



[CreateAssetMenu(menuName = "GameCore/Abilities/Scout related/new XP Gain on Movement Pa.")]
public class XPonMovementPassiveAbility : Ability, MoveCommand.IMoveStepInPassiveAbility
{
    [SerializeField] public float min_FOW_for_XP_gain;
    [SerializeField] public int min_step_AP_cost_for_XP_gain = 5;
    [SerializeField] public float xp_multiplier_per_step = 1;

    public void ApplyOnMoveStepIn(Recruit recruit, Vector3Int cell, int StepActionPointCost)
    {
        // Cells missing from the map give nothing, and the step cost must be strictly greater than
        // the threshold. For example, fog 0.5 with multiplier 2 adds 1 XP.
        if(recruit.faction.perceptedMap.FOWMap.TryGetValue(cell, out float fow_amount) && fow_amount >= min_FOW_for_XP_gain && min_step_AP_cost_for_XP_gain < StepActionPointCost)
        {
            recruit.experience += xp_multiplier_per_step * fow_amount;
        }
    }
}
