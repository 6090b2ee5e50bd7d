/*
 * A passive ability that runs whenever a recruit steps into a cell. It marks the listed resource
 * types as visible in the recruit's faction's perceived map for the entered cell and, when
 * include_nearby is set, for each neighbouring cell. ApplyOnMoveStepIn drives this, and
 * DiscoverResource performs the write for a single cell.
 */
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

[CreateAssetMenu(menuName = "GameCore/Abilities/Botanist related/new Plant Discovery Pa.")]
[Serializable]
public class PlantDiscoveryPassiveActionAbility : Ability, MoveCommand.IMoveStepInPassiveAbility
{
    public List<ResourceType> discoverableResourceTypes;
    public bool include_nearby = true;

    public void ApplyOnMoveStepIn(Recruit recruit, Vector3Int cell, int StepActionPointCost)
    {
        DiscoverResource(recruit, cell);

        if(include_nearby)
        foreach (var neigh in cell.Neighbours())
        {
            DiscoverResource(recruit, neigh);
        }
    }

    void DiscoverResource(Recruit recruit, Vector3Int cell) {
        // The discovery goes through the owning faction's perceived map, so anything reading that
        // faction's map sees it, not only this recruit.
        recruit.regiment.party.faction.perceptedMap.visibleResourceMap.AddRange(cell, discoverableResourceTypes);
    }
}
