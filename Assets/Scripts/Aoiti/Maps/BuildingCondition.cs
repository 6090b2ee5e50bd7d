/*
 * Holds inspector-editable rules for whether a map cell can be built on, and checks them against
 * the shared Map.main instance.
 */
using UnityEngine;
using System.Linq;

namespace Aoiti.Maps
{
    [System.Serializable]
    public struct BuildingCondition{
        public bool OnLand;
        [Header("must contain no improvement to build. Including forests")]
        public bool ContainsNoImprovement;
        [Header("if not null, there must be this improvement at target site")]
        public improvementTileBase NextTo;
        [Header("if not empty, the topology tile located at target site must be in this list")]
        public SerializableHashSet<topologyTile> OnSites;

        public bool IsMet(Vector3Int cell){
            if(Map.main.IsLand(cell) == OnLand){							
                // NextTo is looked for among the cell's neighbours, not on the cell itself; a null
                // NextTo skips this test.
                if((!ContainsNoImprovement || Map.main.GetImprovementTile(cell) == null) && (NextTo != null ? cell.Neighbours().Select(x=>Map.main.GetImprovementTile(x)).Contains(NextTo) : true)){
                    // An empty OnSites set accepts any topology tile.
                    if (OnSites.Count <= 0){								
                        return true;
                    }
                    else return OnSites.Contains(Map.main.GetTopologyTile(cell));
                }
            }
            // Reached when the land check or either improvement check fails.
            return false;
        }
	}
}
