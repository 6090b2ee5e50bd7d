/*
 * Applies trait transitions to a recruit according to the tile it steps onto, and applies a fixed
 * list of transitions at each turn begin. Each configured status is tested on its own against the
 * entered cell's topology tile. Every status then runs either its success list or its fail list,
 * so one step can fire several lists.
 */
using Aoiti.Maps;
using Aoiti.Traits;
using Aoiti.Parties;
using UnityEngine;
using Aoiti.UI;
using System.Collections.Generic;
using Aoiti.Factions;
using System;

[CreateAssetMenu(menuName = "GameCore/Abilities/Misc/new Location Dependent TraitSetter Pasive Ability")]
public class LocationDependentTraitSetterAbility : Ability, MoveCommand.IMoveStepInPassiveAbility, IBeginTurnAbility
{
    [Serializable]
    public struct LocationDependentStatus
    {
        public bool useLand;
        public bool OnLand;

        public bool useTopType;
        public TopologyType_enum TopologyType;

        public bool useClimate;
        public Climate_enum Climate;

        public bool useSubClimate;
        public SubClimate_enum SubClimate;

        [HeaderAttribute("Uses topology tiles as well, ignores all before")]
        public bool useOnlyTopologyTiles;
        public SerializableHashSet<topologyTile> topologyTiles;

        public List<TraitTransition> transitionsOnSuccess;
        public List<TraitTransition> transitionsOnFail;


        /// <summary>
        /// Each use flag turns its check on, and a check that is off passes. Enum checks require
        /// the tile's flags to be a subset of the configured mask: a mask of several types accepts
        /// a tile of any one of them, and a tile with an extra flag fails. With
        /// useOnlyTopologyTiles set, only membership in the set counts.
        /// </summary>
        public bool Matches(topologyTile tt)
        {
            if (useOnlyTopologyTiles)   return topologyTiles.Contains(tt);
            return (!useLand || (tt.isLand == OnLand))
                && (!useTopType || ((tt.topologyType & TopologyType) == tt.topologyType))
                && (!useClimate || ((tt.climate & Climate) == tt.climate))
                && (!useSubClimate || ((tt.subClimate & SubClimate) == tt.subClimate));
        }
    }

    public List<LocationDependentStatus> LocationDependentStatusList = new List<LocationDependentStatus>();
    public TraitGroup locationBasedTraitGroup;
    public List<TraitTransition> OnTurnBeginTransitions;

    public void ApplyOnMoveStepIn(Recruit recruit, Vector3Int cell, int StepActionPointCost)
    {
        var tt = Map.main.GetTopologyTile(cell);
        foreach (var item in LocationDependentStatusList)
        {
            if (item.Matches(tt))
            {
                foreach (var traitTransition in item.transitionsOnSuccess)
                {
                    traitTransition.TryApply(recruit);
                }
            }
            else
            {
                foreach (var traitTransition in item.transitionsOnFail)
                {
                    traitTransition.TryApply(recruit);
                }
            }
        }
    }

    /// <summary>
    /// traitAge is not read; the same transitions are tried at every turn begin.
    /// </summary>
    public void OnBeginTurnAbility(Recruit thisRecruit, int traitAge)
    {
        foreach (var traitTransition in OnTurnBeginTransitions)
        {
            traitTransition.TryApply(thisRecruit);
        }
    }
}
