/*
 * Abstract tile base holding shared improvement data with no behaviour of its own: type, an
 * upgrade chain through prevLevel and nextLevels, per-resource requirements, and cost, movement,
 * defense and disguise values.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using System.Collections.Generic;
using Aoiti.MainUi;
using Aoiti.Industry;

namespace Aoiti.Maps{
    public abstract class improvementTileBase : Tile
    {
        public int defenseBonus;
        
        public ImprovementType improvementType;
        public improvementTileBase prevLevel;
        public List<improvementTileBase> nextLevels = new List<improvementTileBase>();

        public SerializableDictionary<ResourceType, int> requirements = new SerializableDictionary<ResourceType, int>();

        public int movementCost;
        
        public float disguiseBonus;        
        public int buildingCost=100;        
        public string definition;
    }
}
