/*
 * Tests one map cell against configurable criteria by reading its topology, improvement, river,
 * resource and owning faction from Map.main. Topology, climate and subclimate are flag masks that
 * must overlap the tile's values. Improvement, river and resource checks apply only when enabled
 * or non-empty. Hemisphere, longitude band and ownership filters are applied last.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Aoiti.Maps
{
    [Serializable]
    public class TileCondition
    {
        [Flags, Serializable]
        public enum Hemisphere { WesternHemisphere = 1, EasternHemisphere = 2 };
        [Flags, Serializable]
        public enum Longitude { Tropic = 1, Subtropic = 2, Arctic = 4 };
        [Serializable]
        public enum Ownership { Either = 0, Owned, NotOwned }

        public string definition;

        /// <summary>
        /// Both defaults set every flag, so the position filter passes any cell unless narrowed.
        /// </summary>
        public Hemisphere hemisphere = Hemisphere.WesternHemisphere | Hemisphere.EasternHemisphere;
        public Longitude longitutde = Longitude.Tropic | Longitude.Subtropic | Longitude.Arctic;

        public TopologyType_enum topologyType;
        public SubClimate_enum subClimateType;
        public Climate_enum climateType;

        public bool checkImprovement;
        public ImprovementType improvementType;
        public bool checkRiver;
        public enum_RiverType riverType;


        public Ownership ownership;

        public SerializableHashSet<Industry.ResourceType> matchingResources;
        public bool IsMatch(Vector3Int pos)
        {
            topologyTile topology = Map.main.GetTopologyTile(pos);
            improvementTileBase improvementTile = Map.main.GetImprovementTile(pos);
            riverTile riverTile = Map.main.GetRiverTile(pos);
            Industry.ResourceType resource = Map.main.GetResourceAt(pos);
            Factions.Faction faction = Map.main.GetCellOwnerFaction(pos);

            // Each mask passes when it shares at least one bit with the tile, e.g. a mask of two
            // types matches a tile of either; a mask of 0 rejects every tile.
            bool _do = (topology.topologyType & topologyType) != 0;
            bool _dore = _do && (topology.climate & climateType) != 0;
            bool _dores = _dore && (topology.subClimate & subClimateType) != 0;
            bool cont = _dores;
            // A cell without an improvement tile counts as ImprovementType.none, so it matches
            // only if the mask shares a bit with none.
            cont = cont && (!checkImprovement || (improvementType & (improvementTile == null ? ImprovementType.none : improvementTile.improvementType)) != 0);
            // With checkRiver set, a cell with no river tile always fails.
            cont = cont && (!checkRiver || (riverTile != null && (riverTile.riverType & riverType) != 0));
            // An empty resource set accepts any resource.
            cont = cont && (!matchingResources.Any() || matchingResources.Contains(Map.main.GetResourceAt(pos)));

            bool positionValidation = (pos.GetHemisphere() & hemisphere) != 0 && (pos.GetLongitude() & longitutde) != 0;
            // Either, the default value 0, accepts owned and unowned cells alike.
            return cont && positionValidation && ownership switch
            {
                Ownership.NotOwned => faction == null,
                Ownership.Owned => faction != null,
                _ => true,
            };
        }
    }
}
