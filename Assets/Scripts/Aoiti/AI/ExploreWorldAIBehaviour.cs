using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Parties.Commands;
using UnityEngine;

namespace Aoiti.AI
{
    [CreateAssetMenu(menuName = "GameCore/AI/Explore world behaviour")]
    public class ExploreWorldAIBehaviour : AIBehaviour
    {
        [Header("Explorer settings")]
        public int townsPerExplorer = 10;
        public RecruitType explorerRecruitType;
        public int minTownPopForRecruit = 5;
        public int minAPToExplore = 50;

        [Header("Discoverable settings")]
        public List<improvementTileBase> discoverableTiles = new();

        [Header("Per-turn limits")]
        public int maxExplorersPerTurn;

        [Header("New world / colonizer settings")]
        [Tooltip("Minimum fraction of the map that must remain undiscovered for a dedicated colonizer explorer to be used.")]
        [Range(0f, 1f)]
        public float minUndiscoveredFractionForColonizer = 0.3f;

        [Tooltip("Maximum number of movement steps per turn for the dedicated colonizer explorer.")]
        public int maxColonizerStepsPerTurn = 4;

        [Tooltip("Automatically select acting regiments")]
        public bool selectUnitUponCommand = true;
        bool areUnitsSelectable;

        public override async Task Initiate(Faction faction)
        {
            areUnitsSelectable = selectUnitUponCommand && GameManager.main.localPlayer == faction;
            var usedRegiments = new List<Regiment>();
            if (faction == null) return;
            if (explorerRecruitType == null) return;

            var perception = faction.perceptedMap;
            if (perception == null || perception.visitedMap == null) return;

            // The number of desired explorers depends on the number of towns.
            var towns = faction.towns.ToList();
            if (towns.Count == 0)
                return;

            int requiredExplorers = Mathf.Max(1, towns.Count / Mathf.Max(1, townsPerExplorer));

            var explorerRegiments = GetExplorerRegiments(faction, minAPToExplore).ToList();
            int existingExplorers = explorerRegiments.Count;

            int townExplorers = CountExplorersInTowns(faction);
            int missing = requiredExplorers - existingExplorers;
            if (missing > 0 && townExplorers > 0)
            {
                int assembled = AIBehaviourExtensions.AssemblePartiesFromTowns(faction, explorerRecruitType, missing, addGarrisonIfAvailable: true);
                existingExplorers += assembled;
                townExplorers = CountExplorersInTowns(faction);

                // Refresh the list so newly assembled parties can also be used this turn.
                explorerRegiments = GetExplorerRegiments(faction, minAPToExplore).ToList();
            }

            int totalExplorers = existingExplorers + townExplorers;
            if (totalExplorers < requiredExplorers)
            {
                int toRecruit = requiredExplorers - totalExplorers;
                for (int i = 0; i < toRecruit; i++)
                {
                    bool queued = AIBehaviourExtensions.SetRecruitmentSomewhere(faction, explorerRecruitType, minTownPopForRecruit);
                    if (!queued)
                        break;
                }
            }

            // If much of the world is still undiscovered, designate a single explorer
            // to head out toward the least-explored direction from the capital.
            Regiment colonizer = null;

            if (faction.CapitalTown != null && Map.main != null && explorerRegiments.Count > 0)
            {
                colonizer = await HandleColonizerExplorer(faction, explorerRegiments, perception, usedRegiments);
            }

            // Remove the chosen colonizer (if any) from the pool of regiments used for random discovery.
            if (colonizer != null)
            {
                explorerRegiments = explorerRegiments
                    .Where(r => r != null && !r.IsDestroyed() && r != colonizer)
                    .ToList();
            }

            if (explorerRegiments.Count == 0)
                return;

            var discoverables = GetVisibleDiscoverables(faction);
            var frontier = perception.GetKnownFrontierCells(1f).ToList();

            if (discoverables.Count == 0 && frontier.Count == 0)
                return;

            var usedTargets = new HashSet<Vector3Int>();

            IEnumerable<Regiment> regimentsToProcess = explorerRegiments;
            if (maxExplorersPerTurn > 0 && explorerRegiments.Count > maxExplorersPerTurn)
            {
                regimentsToProcess = explorerRegiments.Take(maxExplorersPerTurn);
            }

            foreach (var reg in regimentsToProcess)
            {
                // Avoid resending explorers that are still on a move from a previous turn.
                if (reg.IsOnMove())
                {
                    // Force it to stop early so multi-step AI movement can re-plan every turn
                    var stopCommand = new MoveCommand(reg, reg.LastMoveCommand.target, false, 40);
                    if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = reg;
                    TestMoveArmy.commandQueue.Enqueue(stopCommand);
                    await TestMoveArmy.AwaitCommandQueue();
                    continue;
                }

                // Keep issuing commands while the explorer has enough AP
                int patience = 5;
                while (reg.availableMinActionPoints > minAPToExplore)
                {
                    patience--;
                    if (patience <= 0) break;

                    // Validate regiment still exists
                    if (reg == null || reg.IsDestroyed()) continue;

                    var target = PickTargetForRegiment(reg, discoverables, frontier, usedTargets);
                    // Retry while patience lasts if no valid target is found.
                    if (target == null) continue;
                    
                    usedTargets.Add(target.Value);
                    var move = new MoveCommand(reg, target.Value, false, 40);
                    usedRegiments.Add(reg);
                    if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = reg;
                    TestMoveArmy.commandQueue.Enqueue(move);
                    
                    await TestMoveArmy.AwaitCommandQueue();

                }
            }

            // Give the runtime a moment to process queued commands so this behaviour can opportunistically
            // retarget regiments on the next invocation once they're idle again.
            await Task.Yield();
        }

        /// <summary>
        /// If enough of the map is still undiscovered, select the explorer furthest from the capital
        /// and repeatedly send it toward frontier cells in the least-explored direction from the capital.
        /// Returns the regiment chosen as the colonizer (or null if none).
        /// </summary>
        async Task<Regiment> HandleColonizerExplorer(
            Faction faction,
            List<Regiment> explorerRegiments,
            MapPerception perception,
            List<Regiment> usedRegiments)
        {
            if (explorerRegiments == null || explorerRegiments.Count == 0)
                return null;

            if (Map.main == null)
                return null;

            if (faction.CapitalTown == null)
                return null;

            if (maxColonizerStepsPerTurn <= 0)
                return null;

            // Determine world "newness" by comparing the total number of cells vs. visited cells.
            var totalBounds = Map.main.bounds;
            int totalCells = totalBounds.size.x * totalBounds.size.y;
            if (totalCells <= 0)
                return null;

            float discoveredFraction = (float)perception.visitedMap.Count / totalCells;
            float undiscoveredFraction = 1f - discoveredFraction;

            // If most of the map has already been seen, skip the dedicated colonizer behaviour.
            if (undiscoveredFraction <= minUndiscoveredFractionForColonizer)
                return null;

            Vector3Int capital = faction.CapitalTown.locatedCell;

            // Determine the compass direction from the capital that currently has the lowest
            // exploration percentage, using sampled cells so it works on large, unbounded maps.
            var leastDir = GetLeastExploredDirection(Map.main, perception, capital);
            // If determining the least-explored direction fails, skip colonizer behaviour this turn.
            if (leastDir == null)
                return null;

            var colonizer = PickExplorerFurthestFromCapital(explorerRegiments, capital);
            // If no explorer regiments are available, skip colonizer behaviour this turn.
            if (colonizer == null)
                return null;

            int steps = 0;
            var usedTargets = new HashSet<Vector3Int>();
            bool performedMove = false;

            while (colonizer != null &&
                   !colonizer.IsDestroyed() &&
                   !colonizer.IsOnMove() &&
                   colonizer.availableMinActionPoints > minAPToExplore &&
                   steps < maxColonizerStepsPerTurn)
            {
                steps++;

                var frontier = perception.GetKnownFrontierCells(1f).ToList();
                if (frontier.Count == 0)
                    break;

                // Prefer frontier cells that lie in the least-explored direction from the capital.
                var preferred = frontier.Where(c => GetDirectionFromCapital(capital, c) == leastDir.Value).ToList();
                if (preferred.Count == 0)
                {
                    // Fallback: just use all frontier cells.
                    preferred = frontier;
                }

                var target = AIBehaviourExtensions.PickRandomisedReachableTarget(colonizer, preferred, usedTargets, 10);
                if (target == null)
                    break;

                usedTargets.Add(target.Value);
                usedRegiments.Add(colonizer);

                var move = new MoveCommand(colonizer, target.Value, false, 40);
                if (areUnitsSelectable) //selecting our own units
                    TestMoveArmy.main.selectedRegiment = colonizer;
                TestMoveArmy.commandQueue.Enqueue(move);

                await TestMoveArmy.AwaitCommandQueue();
                performedMove = true;

                // We don't know instantly whether it can continue this same turn, so loop again
            }

            return performedMove ? colonizer : null;
        }

        private IEnumerable<Regiment> GetExplorerRegiments(Faction faction, int minAP)
        {
            if (faction == null)
                yield break;

            if (explorerRecruitType == null)
                yield break;

            foreach (var reg in AIBehaviourExtensions.GetIdleRegiments(faction, minAP))
            {
                if (reg == null || reg.IsDestroyed() || reg.recruits == null)
                    continue;

                foreach (var rec in reg.recruits)
                {
                    if (rec == null || rec.died)
                        continue;

                    if (rec.type == explorerRecruitType)
                    {
                        yield return reg;
                        break; // counted already, move to next regiment
                    }
                }
            }
        }

        private int CountExplorersInTowns(Faction faction)
        {
            if (faction == null || explorerRecruitType == null)
                return 0;

            int count = 0;
            foreach (var town in faction.towns)
            {
                if (town == null)
                    continue;

                var recs = town.allRecruits;
                if (recs == null)
                    continue;

                foreach (var rec in recs)
                {
                    if (rec == null || rec.died)
                        continue;

                    if (rec.type == explorerRecruitType)
                        count++;
                }
            }

            return count;
        }

        private List<Vector3Int> GetVisibleDiscoverables(Faction faction)
        {
            var res = new List<Vector3Int>();

            if (faction == null)
                return res;

            if (discoverableTiles == null || discoverableTiles.Count == 0)
                return res;

            var perception = faction.perceptedMap;
            if (perception == null || perception.visitedMap == null)
                return res;

            foreach (var cell in perception.visitedMap)
            {
                var tile = Map.main.GetImprovementTile(cell);
                if (tile == null) continue;

                if (discoverableTiles.Contains(tile))
                    res.Add(cell);
            }

            return res;
        }

        private Vector3Int? PickTargetForRegiment(
            Regiment reg,
            List<Vector3Int> discoverables,
            List<Vector3Int> frontier,
            HashSet<Vector3Int> usedTargets,
            int patience = 15)
        {
            Vector3Int from = reg.locatedCell;

            // 1) Prefer closest known discoverable not already targeted.
            Vector3Int? best = null;
            int bestDist = int.MaxValue;
            foreach (var d in discoverables)
            {
                if (usedTargets.Contains(d)) continue;
                int dist = DistanceSquared(from, d);
                if (dist < bestDist)
                {
                    if (MoveCommand.IsAvailable(reg, d, true))
                    {
                        bestDist = dist;
                        best = d;
                    }
                }
            }

            if (best != null)
                return best;

            // 2) Otherwise explore nearby frontier cells.
            foreach (var f in frontier.Take(patience))
            {
                if (usedTargets.Contains(f)) continue;
                int dist = DistanceSquared(from, f);
                if (dist < bestDist)
                {
                    if (MoveCommand.IsAvailable(reg, f, true))
                    {
                        bestDist = dist;
                        best = f;
                    }
                }
            }

            return best;
        }

        private int DistanceSquared(Vector3Int a, Vector3Int b)
        {
            int dx = a.x - b.x;
            int dy = a.y - b.y;
            int dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Discrete compass directions used for colonizer behaviour (approximate 8-way split around the capital).
        /// </summary>
        enum Direction8
        {
            N,
            NE,
            E,
            SE,
            S,
            SW,
            W,
            NW
        }

        /// <summary>
        /// Determines which of eight major directions best matches the vector from the capital to a target cell.
        /// Uses angle buckets of 45 degrees.
        /// </summary>
        private Direction8 GetDirectionFromCapital(Vector3Int capital, Vector3Int cell)
        {
            Vector3Int delta = cell - capital;
            if (delta == Vector3Int.zero)
                return Direction8.N; // arbitrary tie-breaker

            float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            if (angle < 0f) angle += 360f; // normalize to [0, 360)

            // Each 45deg bucket is centered around N, NE, E, SE, S, SW, W, NW.
            if (angle >= 337.5f || angle < 22.5f) return Direction8.E;
            if (angle < 67.5f) return Direction8.NE;
            if (angle < 112.5f) return Direction8.N;
            if (angle < 157.5f) return Direction8.NW;
            if (angle < 202.5f) return Direction8.W;
            if (angle < 247.5f) return Direction8.SW;
            if (angle < 292.5f) return Direction8.S;
            return Direction8.SE;
        }

        /// <summary>
        /// Estimates, for each of eight compass directions from the capital, how explored that
        /// quadrant currently is using random sampling of map cells. The returned direction usually has the
        /// lowest discovered fraction (ties broken by enum order); occasionally a random direction is returned.
        /// </summary>
        private Direction8? GetLeastExploredDirection(Map map, MapPerception perception, Vector3Int capital)
        {
            if (map == null || perception == null || perception.visitedMap == null)
                return null;

            var visited = perception.visitedMap;
            var bounds = map.bounds;

            var totalByDir = new Dictionary<Direction8, int>();
            var undiscoveredByDir = new Dictionary<Direction8, int>();

            foreach (Direction8 dir in System.Enum.GetValues(typeof(Direction8)))
            {
                totalByDir[dir] = 0;
                undiscoveredByDir[dir] = 0;
            }

            const int sampleCount = 500;
            for (int i = 0; i < sampleCount; i++)
            {
                // Sample roughly across the whole map bounds.
                int x = Random.Range(bounds.xMin, bounds.xMax);
                int y = Random.Range(bounds.yMin, bounds.yMax);
                var cell = new Vector3Int(x, y, 0);
                if (!map.IsWithinMap(cell))
                    continue;

                var dir = GetDirectionFromCapital(capital, cell);
                totalByDir[dir]++;
                if (!visited.Contains(cell))
                    undiscoveredByDir[dir]++;
            }

            Direction8 bestDir = Direction8.N;
            float bestFrac = -1f;
            bool any = false;

            foreach (var kvp in totalByDir)
            {
                var dir = kvp.Key;
                int total = kvp.Value;
                if (total <= 0)
                    continue;

                any = true;
                float frac = (float)undiscoveredByDir[dir] / total;
                if (frac > bestFrac)
                {
                    bestFrac = frac;
                    bestDir = dir;
                }
            }

            if (!any)
            {
                return null;
            }

            var dir8 = (Random.value > 0.1f ? bestDir : totalByDir.Keys.GetRandomItem());

            return dir8;
        }

        /// <summary>
        /// From the list of available explorer regiments, pick the one whose located cell is
        /// furthest (in squared distance) from the given capital cell.
        /// </summary>
        private Regiment PickExplorerFurthestFromCapital(List<Regiment> explorerRegiments, Vector3Int capital)
        {
            Regiment best = null;
            int bestDist2 = -1;

            foreach (var reg in explorerRegiments)
            {
                if (reg == null || reg.IsDestroyed())
                    continue;

                var cell = reg.locatedCell;
                int dx = cell.x - capital.x;
                int dy = cell.y - capital.y;
                int dz = cell.z - capital.z;
                int dist2 = dx * dx + dy * dy + dz * dz;

                if (dist2 > bestDist2)
                {
                    bestDist2 = dist2;
                    best = reg;
                }
            }

            return best;
        }
    }
}
