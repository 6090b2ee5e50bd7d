/*
 * Decides whether a tile can be replanted now from three checks: the current season against an
 * allowed list, one condition on the tile itself, and counted conditions over its neighbours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aoiti.Maps
{
    [Serializable]
    public class ReplantationConditions
    {
        public List<GameManager.Date.enum_seasons> seasons;
        public TileCondition centerCondition;
        public bool includeCenterInNeighbouringConditions;
        public TileConditionCollection neighbouringConditions;
        public bool IsSuitable(Vector3Int pos, out bool suitableSeason, out bool suitableLocation, out bool suitableEnvironment)
        {
            suitableSeason = seasons.Contains(GameManager.main.date.season);
            suitableLocation = centerCondition.IsMatch(pos);
            // The include flag is passed straight to Neighbours, which decides whether pos itself
            // is among the tiles counted against the neighbour ranges.
            suitableEnvironment = neighbouringConditions.MatchesAll(pos.Neighbours(true, includeCenterInNeighbouringConditions));

            // All three checks run before combining, so every out parameter is set and a caller
            // can see which ones failed.
            return suitableSeason && suitableLocation && suitableEnvironment;
        }


    }
}
