/*
 * A recruit stepping into a cell owned by another faction adds one trespassing grudge point to
 * that faction's relation toward the recruit's faction, but only while their relation is below
 * peace. Sea cells are skipped when ignoreOverSea is set.
 */
using Aoiti.Diplomacy;
using Aoiti.Maps;
using Aoiti.Parties;
using UnityEngine;

[CreateAssetMenu(menuName = "GameCore/Abilities/Unit Related/new Grudge Change on Movement Pa.")]
public class GrudgeOnTrespassPassiveAbility : Ability, MoveCommand.IMoveStepInPassiveAbility
{
    public bool ignoreOverSea;
    public void ApplyOnMoveStepIn(Recruit recruit, Vector3Int cell, int StepActionPointCost)
    {
        var faction = Map.main.GetCellOwnerFaction(cell);
        if (ignoreOverSea && !Map.main.IsLand(cell))
        {
            return;
        }
        if (faction && faction != recruit.faction)
        {
            var relation = faction.relations[recruit.faction];
            if (relation.diplomatic < DiplomaticRelation.AtPeace)
            {
                relation.AddGrudgeChange(Relation.GrudgeChangeReason.Trespassing, 1f);
            }
        }
    }
}
