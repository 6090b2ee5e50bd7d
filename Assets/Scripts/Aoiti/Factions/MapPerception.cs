/*
 * Works out what one faction perceives of the map. The fog-of-war map holds a disguise value per
 * cell, from 0 (fully seen) to 1, built in three steps. First, own regiments reveal the cells
 * around them. Then owned towns get vicinity cost fields from SightFinder, and those costs are
 * turned into disguise and merged in. Overlapping cells keep the lower value.
 * CalculateRegimentPerception reads the fog map to decide which regiments are visible, and both
 * town and regiment sightings add neutral relations with factions met for the first time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aoiti.Diplomacy;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using System.Threading.Tasks;
using Object = UnityEngine.Object;

namespace Aoiti.Factions
{
    [Serializable]
    public class MapPerception
    {
        /// <summary>
        /// Set of resource types surveyed on one tile; the constructors drop duplicates, and Add
        /// returns false for a type already present.
        /// </summary>
        [Serializable]
        public class TilePerception
        {
            public int remainingTurnsOfSurveyLog = 0;
            public SerializableHashSet<ResourceType> surveyedResources = new();

            public TilePerception(params ResourceType[] resources)
                => surveyedResources = new(resources.ToHashSet());

            public TilePerception(IEnumerable<ResourceType> resources)
                => surveyedResources = new(resources.ToHashSet());

            public bool Contains(ResourceType resTyp)
                => surveyedResources.Contains(resTyp);

            public bool ContainsAll(IEnumerable<ResourceType> resources)
                => resources.All(x => surveyedResources.Contains(x));

            public bool Add(ResourceType resType)
                => surveyedResources.Add(resType);

            public void AddRange(IEnumerable<ResourceType> resources)
            {
                foreach (var item in resources)
                    _ = surveyedResources.Add(item);
            }

            public bool Remove(ResourceType resType)
                => surveyedResources.Remove(resType);
        }

        public Faction faction;

        public SerializableHashSet<Regiment> visibleRegiments;
        public IEnumerable<Town> ownedTowns
            => TownsManager.main.allTowns.Values.Where(x => x != null && x.ownerFaction == faction);

        /// <summary>
        /// Maps each cell to a disguise value from 0 to 1. A cell with no entry was reached by no
        /// own regiment or town vicinity since the last clear, and regiments on it are never
        /// visible.
        /// </summary>
        public SerializableDictionary<Vector3Int, float> FOWMap = new();

        [Range(2, 8), Tooltip("number of tile range that units can see the topology. (not necessarily other units)")]
        [SerializeField] int VISUALRANGELIMIT = 5;

        [Tooltip("The max movement cost to a tile from towns to be able to see the topology")]
        [SerializeField] AnimationCurve TRAVELCOSTFUNCTION = AnimationCurve.EaseInOut(-6.4f, -70, 6.4f, 70);
        [SerializeField] int LANDINGCOST = 70;

        [Tooltip("The conversion curve from the travel cost (0-TRAVELCOSTLIMIT) to disguise (0-1)")]
        [SerializeField] AnimationCurve TRAVELCOSTTODISGUISE = AnimationCurve.EaseInOut(0, 0, 100, 1);

        /// <summary>
        /// The cells are shown if they are within a set movement cost away from a town center and towns are rendered if they are within the map set of discovered cells
        /// </summary>
        public SerializableDictionary<Vector3Int, TilePerception> visibleResourceMap = new();

        /// <summary>
        /// Cells ever reached by own regiments or town vicinities; FOW recalculation adds to it but
        /// never empties it, even with clearMap.
        /// </summary>
        public SerializableHashSet<Vector3Int> visitedMap = new();

        public PathfinderManager CivilianRouteFinder { get; private set; }
        public PathfinderManager SightFinder { get; private set; } // the cost to travel is converted into disguise (0-1) for the player to know the safety of the location
        public PathfinderManager OfficialPathfinderManager { get; private set; }

        public MapPerception(Faction faction)
        {
            // Takes the same set instance as the faction's current perceptedMap, so visited cells
            // carry over to this new perception.
            visitedMap = faction.perceptedMap.visitedMap;

            this.faction = faction;

            if (FOWMap == null) FOWMap = new SerializableDictionary<Vector3Int, float>();
            if (visibleResourceMap == null) visibleResourceMap = new SerializableDictionary<Vector3Int, TilePerception>();

            CivilianRouteFinder = new PathfinderManager(faction, true, true, false, false, true, true, 9000);
            OfficialPathfinderManager = new PathfinderManager(faction, true, true, true, true, false, false, 999); //ignores hostile towns for fixed military use
            SightFinder = new PathfinderManager(null, false, true, false, false, true, true, 999); // No blockers for territory infiltration
            // Replaces SightFinder's neighbour and step-cost function with
            // GetNeigboursAndCostsWithRoads, which then drives every town vicinity cost field.
            SightFinder.pathfinder.GetNeighboursAndStepCosts = SightFinder.GetNeigboursAndCostsWithRoads;

            CalculateFOWPerception(true);
        }

        /// <summary>
        /// This is expensive so don't call this.
        /// </summary>
        public void CalculateRegimentPerception()
        {
            if (!faction)
                return;

            visibleRegiments = new SerializableHashSet<Regiment>();
            foreach (Party party in Party.allParties)
                foreach (Regiment regiment in party.regiments)
                    if (party.faction == faction || (FOWMap.ContainsKey(regiment.locatedCell) && regiment.percentVisibility > FOWMap[regiment.locatedCell] * 100))
                    {
                        _ = visibleRegiments.Add(regiment);

                        // The first sighting of another faction's regiment creates a neutral
                        // relation with regulated trade; an existing relation is left as it is.
                        if (!faction.relations.ContainsKey(regiment.party.faction) && party.faction != faction)
                            faction.relations[party.faction] = new(faction, party.faction, DiplomaticRelation.Neutral, TradeRelation.Regulated, false, false, 5);
                    }
        }

        #region FOW Calculation
        /// <summary>
        /// Town vicinities are recomputed before they are merged, so the last step uses fresh cost
        /// fields. With clearMap false, old values stay and every merge takes the minimum, so cells
        /// can only become more visible until a cleared run.
        /// </summary>
        public void CalculateFOWPerception(bool clearMap)
        {
            visitedMap ??= new SerializableHashSet<Vector3Int>();
            if (clearMap || FOWMap == null)
                FOWMap = new SerializableDictionary<Vector3Int, float>();

            CalculateRegimentDependentFOWUpdates();
            CalculateCostsToNearestFactionTowns();
            CalculateTownOwnershipDependentFOWUpdates();
        }

        /// <summary>
        /// Runs the same three steps, yielding after each so the work spreads over later frames.
        /// Being async void, it cannot be awaited, and code that reads FOWMap between steps sees a
        /// partial update.
        /// </summary>
        public async void CalculateFOWPerception_Async(bool clearMap)
        {
            visitedMap ??= new SerializableHashSet<Vector3Int>();
            if (clearMap || FOWMap == null)
                FOWMap = new SerializableDictionary<Vector3Int, float>();

            CalculateRegimentDependentFOWUpdates();
            await Task.Yield();

            CalculateCostsToNearestFactionTowns();
            await Task.Yield();

            CalculateTownOwnershipDependentFOWUpdates();
            await Task.Yield();
        }

        private void CalculateRegimentDependentFOWUpdates()
        {
            // Regiments set FOW value to 0 where there is a unit with their own visionRange value
            foreach (Party party in Party.allParties)
                if (party.faction == faction)
                    foreach (Regiment reg in party.regiments)
                    {
                        FOWMap[reg.locatedCell] = 0;

                        Recruit[] allRecruits = reg.recruits;
                        // A regiment with no recruits reveals only its own cell; otherwise its
                        // reach is the largest visionRange among its recruits.
                        if (allRecruits.Any())
                            foreach (Vector3Int cell in reg.locatedCell.Neighbours(true, false).Expand(allRecruits.Max(x => x.visionRange)).ExcludeOutsideMap())
                            {
                                // Disguise here depends on the terrain between the regiment and
                                // the cell, not on distance alone; where regiments overlap, the
                                // lowest value is kept.
                                float localDisguise = CalculateDisguise(reg, cell);
                                if (FOWMap.ContainsKey(cell))
                                    FOWMap[cell] = Mathf.Min(FOWMap[cell], localDisguise);
                                else
                                    FOWMap[cell] = localDisguise;
                                _ = visitedMap.Add(cell);
                            }
                    }
        }

        private void CalculateTownOwnershipDependentFOWUpdates()
        {
            // Towns lower the FOW value of the cells in their vicinity according to the travel cost, so units coming to towns are discovered
            foreach (Town t in Town.allTowns.Values)
                if (t != null)
                {
                    if (t.ownerFaction == faction)
                    {
                        foreach (var item in t.cellsInVicinity)
                        {
                            // Travel cost becomes disguise through TRAVELCOSTTODISGUISE; with the
                            // default ease-in-out curve from 0 to 100, a cost of 0 gives 0 and a
                            // cost of 50 gives 0.5.
                            if (FOWMap.ContainsKey(item.Key))
                                FOWMap[item.Key] = Mathf.Min(FOWMap[item.Key], TRAVELCOSTTODISGUISE.Evaluate(item.Value));
                            else
                                FOWMap[item.Key] = TRAVELCOSTTODISGUISE.Evaluate(item.Value);
                            _ = visitedMap.Add(item.Key);
                        }
                    }
                    else
                        // if you have no relation with a faction but you see their town, they are deemed neutral observed
                        if (FOWMap.ContainsKey(t.locatedCell) && !faction.relations.ContainsKey(t.ownerFaction))
                        faction.relations[t.ownerFaction] = new(faction, t.ownerFaction, DiplomaticRelation.Neutral, TradeRelation.Regulated, false, false, 5);
                }
        }

        /// <summary>
        /// Has every owned town recompute its logistics against this perception, and does nothing
        /// while the faction has no capital.
        /// </summary>
        public void CalculateCostsToOwnerCapital()
        {
            if (faction.CapitalTown == null)
                return;

            foreach (Town town in ownedTowns)
                town.logistics.Recalculate(this);
        }

        private void CalculateCostsToNearestFactionTowns()
        {
            foreach (Town t in ownedTowns)
                t.cellsInVicinity = CalculateTheoreticalTownVicinity(t.locatedCell, t.population);
        }

        public Dictionary<Vector3Int, float> CalculateTheoreticalTownVicinity(Vector3Int townPos, int townPop)
        {
            Dictionary<Vector3Int, float> costToArrival;
            // An empty town seeds only its own cell; a populated one seeds every traversable cell
            // that Neighbours(true, true) returns, all at cost 0.
            if (townPop == 0)
                costToArrival = new() { { townPos, 0 } };
            else
                costToArrival = townPos.Neighbours(true, true)
                    .Where(x => Map.main.GetTopologyTile(x).isTraversable)
                    .ToDictionary(x => x, x => 0f);

            // The second argument is TRAVELCOSTFUNCTION evaluated at the population; with the
            // default curve, a population of 0 gives 0. The dictionary is passed by ref so the
            // pathfinder can fill it in from the seeds.
            SightFinder.pathfinder.GenerateCostFieldFrom(townPos, TRAVELCOSTFUNCTION.Evaluate(townPop), ref costToArrival);

            return costToArrival;
        }

        private static float CalculateDisguise(Regiment regiment, Vector3Int cell)
        {
            // Sums the disguisability of the in-map cells that CellsBetween returns and clamps the
            // sum to 0..1. For example, three cells of 0.4 give 1.2, which is clamped to 1, so the
            // cell stays fully hidden.
            return Mathf.Clamp(Map.main.CellsBetween(regiment.locatedCell, cell, false, true).ExcludeOutsideMap().Sum(x => Map.main.GetDisguisability(x)), 0, 1);
        }
        #endregion
    }
}
