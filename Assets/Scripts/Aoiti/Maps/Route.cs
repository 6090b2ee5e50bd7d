/*
 * Holds the shared state of a route between owned places: how many vessels and wagons are
 * assigned, and the land and sea parts of its travel cost. Subclasses define ownership, level and
 * plunder rules, and call UpdateCosts to store a freshly computed path and its cost split.
 */
using System;
using System.Collections.Generic;
using Aoiti.Factions;
using Aoiti.Industry;
using UnityEngine;

namespace Aoiti.Maps
{
    [Serializable]
    public abstract class Route
    {
        public bool isBlockadedSinceLastUpdate;
        public float sea_cost;
        public float land_cost;
      
        public int assigned_vessels;
        public int assigned_wagons;

        public List<Vector3Int> pathSinceLastUpdate = new();

        public Route(int vessels, int wagons)
        {
            this.assigned_vessels = vessels;
            this.assigned_wagons = wagons;
        }

        public abstract bool isPlunderable { get; }
        public abstract Faction owner { get; }
        public abstract float level { get; }

        public float total_cost
        {
            get { return sea_cost + land_cost; }
        }

        /// <summary>
        /// Splits the path's cost by terrain, with costs read in step with path, so costs needs at
        /// least path.Count entries. For example, cells land, sea, land with costs 1, 2, 3 give
        /// land 4, sea 2 and total_cost 6.
        /// </summary>
        protected void UpdateCosts(bool isBlockaded, List<Vector3Int> path, List<float> costs)
        {
            var land = 0f;
            var sea = 0f;
            for (var i = 0; i < path.Count; i++)
            {
                if (Map.main.IsLand(path[i]))
                    land += costs[i];
                else
                    sea += costs[i];
            }

            this.isBlockadedSinceLastUpdate = isBlockaded;
            this.sea_cost = sea;
            this.land_cost = land;
            // The caller's list object itself is kept, so later changes to it show up here.
            this.pathSinceLastUpdate = path;
        }

        public abstract void Recalculate(MapPerception perception);
        public abstract bool PlunderBy(Parties.Recruit recruit, int plunderSize, out ResourceType plunderedItem, out int plunderedGold, out Faction plundered);
    }
}
