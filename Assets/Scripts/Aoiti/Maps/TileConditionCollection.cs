/*
 * Maps each tile condition to an allowed count range; a tile set passes only when every
 * condition's match count falls inside its range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aoiti.Maps
{
    [Serializable]
    public class TileConditionCollection : SerializableDictionary<TileCondition, MinMaxInt>
    {
        public bool MatchesAll(IEnumerable<Vector3Int> tiles)
        {
            foreach (var kvp in this)
                if (!kvp.Value.Contains(tiles.Count(x => kvp.Key.IsMatch(x)), false)) return false;
            // With no entries the loop is skipped, so any tile set passes.
            return true;
        }

    }
}
