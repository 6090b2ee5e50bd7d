/*
 * Finds paths over map cells for a faction or regiment by giving a generic pathfinder a Manhattan
 * heuristic and a neighbour function that filters and prices each step. GetPathStep rejects a step
 * into a cell the faction has not visited (when perception is on), a cell holding a blocking
 * regiment, untraversable terrain, or a land–sea crossing the dock and boat flags forbid.
 * GetPathCost then sums terrain, road, river, improvement, zone-of-control and embarking costs.
 * The enemy set for zone of control is filled only by UpdateEnemies, so it must be called again
 * after relations change.
 */
using System.Linq;
using System.Collections.Generic;

using System;
using UnityEngine;
using Aoiti.Pathfinding;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Factions;

#pragma warning disable 0108
namespace Aoiti.Maps
{
	public class PathfinderManager
	{
		/// <summary>
		/// Null whenever faction is null, which is why the constructor turns perception off in that
		/// case.
		/// </summary>
		private MapPerception perception => (faction != null) ? faction.perceptedMap : null;
		public Pathfinder<Vector3Int> pathfinder;
		public bool useDocks = false, useZOC = false, useBoats = false, usePerception = true,
					ignoreRegiments = false, ignoreBoatCount = false;
		HashSet<Factions.Faction> enemies;
		public Factions.Faction faction;
		public Regiment regiment;

		public const bool USE_SHIPS_LIKE_DOCKS = true; // sea movement should depend only on vessel count.

		public PathfinderManager(Factions.Faction faction, bool usePerception, bool useDocks, bool useZOC, bool useBoats,
								 bool ignoreRegiments, bool ignoreBoatCount, int patience = 999)
		{
			this.faction = faction;
			this.usePerception = usePerception;
			this.useZOC = useZOC;
			if(useZOC)
				UpdateEnemies();
			this.useDocks = useDocks;
			// Boats are only honoured together with docks, so useDocks false and useBoats true
			// leaves useBoats false.
			this.useBoats = useDocks ? useBoats : false;
			this.ignoreBoatCount = ignoreBoatCount;
			this.ignoreRegiments = ignoreRegiments;

			// Without a faction there are no visited cells or relations to consult, so both
			// options are switched off after being set.
			if(faction == null)
			{
				this.usePerception = false;
				this.useZOC = false;
			}
			pathfinder = new Pathfinder<Vector3Int>();
			pathfinder.Patience = patience;
			// The heuristic ignores z, so cells that differ only in z count as distance 0.
			pathfinder.GetHeuristicDistance = GetManhattanDistance;
			pathfinder.GetNeighboursAndStepCosts = GetNeigboursAndCosts;
		}

		/// <summary>
		/// For example, (0,0) to (3,-2) gives 3 + 2 = 5.
		/// </summary>
		public static float GetManhattanDistance(Vector3Int A, Vector3Int B) => Mathf.Abs(A.x - B.x) + Mathf.Abs(A.y - B.y);

		public void UpdateEnemies()
		{
			// Enemies are every related faction whose diplomatic relation orders below AtPeace;
			// without useZOC or a faction the set is left as it was.
			if(useZOC && faction != null)
				enemies = faction.relations.Keys
							.Where(x => faction.relations[x].diplomatic < Diplomacy.DiplomaticRelation.AtPeace).ToHashSet();
		}

		public Dictionary<Vector3Int, float> GetNeigboursAndCosts(Vector3Int currentCell)
		{
			Dictionary<Vector3Int,float> neigbours = new Dictionary<Vector3Int, float>();
			// Passing true includes the current cell itself, so it is also tested as a step onto
			// itself.
			foreach (Vector3Int nextCell in currentCell.Neighbours(true))
			{
				if(GetPathStep(currentCell, nextCell, out PathStep pathstep))
					neigbours.Add(nextCell, pathstep.cost);	
			}
			return neigbours;
		}
		/// <summary>
		/// Returns no neighbours unless the current cell has a road; the neighbour cells themselves
		/// are not required to have one.
		/// </summary>
		public Dictionary<Vector3Int, float> GetNeigboursAndCostsWithRoads(Vector3Int currentCell)
		{
			Dictionary<Vector3Int, float> neigbours = new Dictionary<Vector3Int, float>();
			if(Map.main.GetRoadTile(currentCell) == null)
				return neigbours;
			foreach (Vector3Int nextCell in currentCell.Neighbours(true))
			{
				if(GetPathStep(currentCell, nextCell, out PathStep pathstep))
					neigbours.Add(nextCell, pathstep.cost);
			}
			return neigbours;
		}


		public struct PathStep
		{
			public Vector3Int cell;
			public int cost;
			public EmbarkState embarkState;
			public ZOCState zocState;
		}


		public enum ZOCState { outside, inside }

		public const int ZOC_MOVE_COST = 60;
		public enum EmbarkState { onLand, onSea, embarkingAtDocks, disembarkingAtDocks, disembarkingAtShore, embarkingAtShore }
		public bool GetPathStep(Vector3Int from, Vector3Int to, out PathStep pathstep)
		{
			// A rejected step keeps cost int.MaxValue.
			pathstep = new PathStep() { cell = to, cost = int.MaxValue, };

			if (usePerception)
			{
				if(perception != null)
				{
					// Only cells already visited by the faction can be entered; with no perception
					// this check is skipped.
					if(!perception.visitedMap.Contains(to))
						return false;
				}
			}

			if(!ignoreRegiments)
			{
				// With perception, only regiments the faction can see block a cell; without it,
				// any listed regiment blocks.
				if(usePerception)
				{
					if(Map.allRegimentsSinceLastUpdate.TryGetValue(to, out List<Regiment> obstacledRegiments) &&
						obstacledRegiments != null &&
						obstacledRegiments.Any(x => perception.visibleRegiments.Contains(x)))
						return false;
				}
				else
				{
					if(Map.allRegimentsSinceLastUpdate.TryGetValue(to, out List<Regiment> obstacledRegiments) &&
						obstacledRegiments != null)
						return false;
				}
			}

			topologyTile toTopoTile = Map.main.GetTopologyTile(to);
			if(toTopoTile == null)
				return false;
			if(!toTopoTile.isTraversable)
				return false;
			topologyTile fromTopoTile = Map.main.GetTopologyTile(from);

			EmbarkState embarkState = EmbarkState.onLand;
			// A change between land and sea needs docks enabled and, without boats, a dock tile on
			// one side of the step.
			if(toTopoTile.isLand != fromTopoTile.isLand)
			{
				if(!useDocks)
					return false; // cannot traverse from land to sea or vice vera

				if(!useBoats)
				{
					dockTile toDockTile = Map.main.GetDockTile(to);
					dockTile fromDockTile = Map.main.GetDockTile(from);
					if(toDockTile == null && fromDockTile == null)
						return false; // cannot traverse from land to sea or vice versa, because one isn't a dock.
				}
				else    // port use regiment vessel count is enough
				{
					// Entering sea with boats requires regiment to be set, since the party's total
					// recruit count is compared with available vessels.
					if(!toTopoTile.isLand)
					{
						// Test Vessel count
						var r_ = regiment.party.regiments.Sum(x => x.recruits.Length);
						int disembarkedShipRecruitingCapacity = Ship.GetDisembarkedShipsAt(to).Count();
						if(Map.main.GetDockTile(to) != null)
						{
							if(!ignoreBoatCount && faction.vesselCount < r_)
								return false;
						}
						else
						{
							// Off a dock the capacity is the disembarked ships here plus the
							// faction's vessels only if at least one ship is here: 12 recruits, 2
							// ships and 20 vessels give 22 and pass, while 0 ships gives 0 and
							// blocks.
							if(r_ > disembarkedShipRecruitingCapacity + ((disembarkedShipRecruitingCapacity > 0) ? faction.vesselCount : 0))
								return false;
						}
					}
				}
			}

			int cost = GetPathCost(from, to, toTopoTile, fromTopoTile,   out embarkState, out ZOCState zocState);

			pathstep = new PathStep() { cell = to, cost = cost, embarkState = embarkState, zocState = zocState, };

			return true;
		}

		public int GetPathCost(Vector3Int from, Vector3Int to, out EmbarkState embarkState, out ZOCState zocState)
			=> GetPathCost(from, to, Map.main.GetTopologyTile(to), Map.main.GetTopologyTile(from), out embarkState, out zocState);

		public int GetPathCost(Vector3Int from, Vector3Int to, topologyTile toTopoTile, topologyTile fromTopoTile,
								out EmbarkState embarkState, out ZOCState zocState)
		{
			int embarkCost = 0;
			if(toTopoTile.isLand != fromTopoTile.isLand)
				embarkCost = GetEmbarkCost(from, to, toTopoTile, fromTopoTile, out embarkState);
			else
			{
				embarkState = toTopoTile.isLand ? EmbarkState.onLand : EmbarkState.onSea;
			}
			int regimentsCost = 0;
			zocState = ZOCState.outside;
			if(useZOC)
			{
				regimentsCost = GetZOCCost(to, out zocState);
			}
			var toroad = Map.main.GetRoadTile(to);
			var toriver = Map.main.GetRiverTile(to);
			var fromroad = Map.main.GetRoadTile(from);
			var toimp = Map.main.GetImprovementTile(to);
			// For example, base 10 with roads on both cells and bonus 6 gives 4, plus improvement
			// cost 3 gives 7, plus entering a zone of control gives 67; the river cost is added
			// only when the target has no road, and a negative total is clamped to 0.
			int cost = Mathf.Max(
								(((toTopoTile) ? toTopoTile.baseMovementCost : 0) - ((fromroad != null && toroad != null) ? toroad.movementBonus : 0)) + // movecost
															((toroad == null && toriver != null) ? toriver.movementCost : 0) +  // ifroadNoriver
															((toimp != null) ? toimp.movementCost : 0) + // ifimp
																regimentsCost + embarkCost // extracosts
															, 0
								);
			return cost;
		}

		/// <summary>
		/// Only the neighbours of the target count, not the target itself, and one qualifying enemy
		/// gives the flat ZOC_MOVE_COST however many there are; enemies must already be filled by
		/// UpdateEnemies.
		/// </summary>
		private int GetZOCCost(Vector3Int to, out ZOCState zocState)
		{
			zocState = ZOCState.outside;
			var neighbours = to.Neighbours(includeSelf: false);

			if(usePerception)
			{
				foreach(Vector3Int neighbour in neighbours)
				{
					if(Map.allRegimentsSinceLastUpdate.ContainsKey(neighbour))
					{
						foreach(Regiment enemy in Map.allRegimentsSinceLastUpdate[neighbour])
						{
							// With perception, an enemy must be alive, visible and have at least
							// one soldier recruit; without perception, any regiment of an enemy
							// faction counts.
							if(!enemy.IsDestroyed() && perception.visibleRegiments.Contains(enemy) &&
								enemies.Contains(enemy.party.faction))
							{
								if(enemy.recruits.Any(x => x.isSoldier))
								{
									zocState = ZOCState.inside;
									return ZOC_MOVE_COST;
								}
							}
						}
					}
				}
			}
			else
			{
				foreach(Vector3Int neighbour in neighbours)
				{
					if(Map.allRegimentsSinceLastUpdate.ContainsKey(neighbour))
					{
						foreach(Regiment enemy in Map.allRegimentsSinceLastUpdate[neighbour])
						{
							if(enemies.Contains(enemy.party.faction))
							{
								zocState = ZOCState.inside;
								return ZOC_MOVE_COST;
							}
						}
					}
				}
			}
			zocState = ZOCState.outside;
			return 0;
		}

		private int GetEmbarkCost(Vector3Int from, Vector3Int to, topologyTile toTopoTile, topologyTile fromTopoTile, out EmbarkState embarkState)
		{
			// A dock on the sea side sets the cost, otherwise the landing cost of the destination
			// tile is used, which is the sea tile when embarking.
			bool disembarking = toTopoTile.isLand && !fromTopoTile.isLand;
			bool embarking = !toTopoTile.isLand && fromTopoTile.isLand;

			if(disembarking)
			{
				dockTile fromDockTile = Map.main.GetDockTile(from);
				if(fromDockTile != null)
				{
					embarkState = EmbarkState.disembarkingAtDocks;
					return fromDockTile.dockingCost;
				}
				embarkState = EmbarkState.disembarkingAtShore;
				return toTopoTile.landingCost;
			}
			else if(embarking)
			{
				dockTile toDockTile = Map.main.GetDockTile(to);
				if(toDockTile != null)
				{
					embarkState = EmbarkState.embarkingAtDocks;
					return toDockTile.dockingCost;
				}
				embarkState = EmbarkState.embarkingAtShore;
				return toTopoTile.landingCost;
			}
			// Reached only when the step does not cross between land and sea.
			embarkState = toTopoTile.isLand ? EmbarkState.onLand : EmbarkState.onSea;
			return 0;
		}
	}
}
