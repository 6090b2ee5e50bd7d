/*
 * Drives a faction's settler regiments each turn through Initiate. Settlers either found a new
 * town on unowned land beside a wanted resource, or move next to a small, nearby existing town and
 * settle into it. If the faction has no settlers at all, a settler-producing regiment is sent
 * beside a randomly chosen town and told to create one. Every move or action is pushed onto
 * TestMoveArmy.commandQueue and awaited before the next step, so commands for different regiments
 * run one after another. areUnitsSelectable is set at the start of Initiate and read by each
 * handler that issues a move.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Aoiti.AI;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Traits;
using Aoiti.Parties;

namespace Aoiti.Factions
{
    /// <summary>
    /// The asset menu entry lets designers create several differently tuned behaviours, since all
    /// settings below are per-asset serialized fields.
    /// </summary>
    [CreateAssetMenu(menuName = "GameCore/AI/Colonize behaviour")]
    public class ColonizeAIBehaviour : AIBehaviour
    {
        [Header("Settler abilities")]
        [Tooltip("All SettleActionAbility assets that should be used for colonization.")]
        public List<SettleActionAbility> settleAbilities = new List<SettleActionAbility>();

        [Tooltip("Any of the conditions meeting these are suitable for a new town.")]
        public List<TileCondition> tileConditions = new List<TileCondition>();

        [Tooltip("Minimum AP a regiment must have to be used by this behaviour.")]
        public int minAPToAct = 20;

        [Tooltip("Maximum settlers this behaviour can command per turn (0 = no limit).")]
        public int maxSettlersPerTurn = 1;

        [Header("Founding new towns (for canFoundNewTown == true)")]
        [Tooltip("Food resources to look for. If empty, will fall back to the ability's mustBeNextToResources list.")]
        public List<ResourceType> foodResources = new List<ResourceType>();

        [Tooltip("How many random visited tiles to try as anchors when searching for founding sites.")]
        public int randomAnchorSamples = 20;

        [Tooltip("Search radius (in tiles) around each anchor when looking for food resources.")]
        public int foodSearchRadius = 6;

        [Tooltip("No tile within this radius from the candidate may belong to any faction.")]
        public int ownershipClearRadius = 2;

        [Header("Fallback founding (no local food)")]
        [Tooltip("Allow founding even without local food if logistics can feed the town.")]
        public bool allowFallbackWithoutFood = true;

        [Tooltip("Minimum vessels required in warehouse to allow fallback founding.")]
        public int minVesselsForFallback = 10;

        [Tooltip("Minimum wagons required in warehouse to allow fallback founding.")]
        public int minWagonsForFallback = 2;

        [Tooltip("How many lowest-stock resources to consider when picking a fallback resource.")]
        public int lowStockResourceCount = 5;

        [Header("Creating settlers when none exist")]
        [Tooltip("Abilities that can create a settler unit (e.g. CreateSettlerActionAbility variants).")]
        public List<CreateSettlerActionAbility> createSettlerAbilities = new List<CreateSettlerActionAbility>();

        [Tooltip("Max distance (in tiles) a settler-creator unit can be from any owned town to be considered.")]
        public int maxProducerDistanceToTown = 10;

        [Tooltip("Automatically select acting regiments")]
        public bool selectUnitUponCommand = true;

        /// <summary>
        /// Recomputed on each Initiate call. It is true only when selectUnitUponCommand is on and
        /// this faction is the local player, and it decides whether handlers make the acting
        /// regiment the selected one before its move.
        /// </summary>
        bool areUnitsSelectable;

        /// <summary>
        /// Gathers every live regiment holding one of settleAbilities and lets each try one action,
        /// up to the per-turn cap. When none exist, this call only tries to produce a settler and
        /// uses no settlers.
        /// </summary>
        public override async Task Initiate(Faction faction)
        {
            if (faction == null || Map.main == null) return;
            if (settleAbilities == null || settleAbilities.Count == 0) return;
            // Stored in a field rather than passed along, so every handler below can read it.
            areUnitsSelectable = selectUnitUponCommand && GameManager.main.localPlayer == faction;
            var perception = faction.perceptedMap;
            if (perception == null || perception.visitedMap == null || perception.visitedMap.Count == 0) return;

            // 1) First pass: eligible settlers
            var eligible = new List<(Regiment reg, SettleActionAbility ability)>();

            // A regiment that holds several of the listed abilities is added once per ability, so
            // it can be considered more than once in the loop below.
            foreach (var ability in settleAbilities.Where(a => a != null))
            {
                var regs = faction.GetRegimentsWithActionAbility(ability);
                foreach (var reg in regs)
                {
                    if (reg == null || reg.IsDestroyed()) continue;
                    eligible.Add((reg, ability));
                }
            }

            // 2) If there are NO settlers at all → try to create a new one
            if (eligible.Count == 0)
            {
                // The early return means a newly produced settler is not put to use until a later
                // Initiate call.
                await TryCreateSettlerNearTown(faction);
                return;
            }

            // 3) Use existing settlers
            int used = 0;

            foreach (var (reg, ability) in eligible)
            {
                // used counts only settlers that actually acted. Regiments skipped for low AP, or
                // whose handlers both returned false, do not use up the cap; with the default of
                // 1, the first settler that acts ends the loop.
                if (maxSettlersPerTurn > 0 && used >= maxSettlersPerTurn)
                    break;

                // The threshold is the larger of the two values. With minAPToAct 20 and an ability
                // cost of 30, a regiment needs at least 30 available AP.
                if (reg.availableMinActionPoints < Mathf.Max(minAPToAct, ability.ActionCost))
                    continue;

                bool actionTaken = false;

                // a) found new town
                if (ability.canFoundNewTown)
                    actionTaken = await HandleFoundNewTown(faction, reg, ability, perception);

                // b) otherwise settle into an existing town
                if (!actionTaken)
                    actionTaken = await HandleSettleExistingTown(faction, reg, ability);

                if (actionTaken) used++;
            }

            await Task.Yield();
        }

        /// <summary>
        /// No settlers at all: use a producer unit (create-settler type) and either step on a suitable
        /// land tile next to an existing town or, if already there, create a new settler directly.
        /// </summary>
        async Task<bool> TryCreateSettlerNearTown(Faction faction)
        {
            if (createSettlerAbilities == null || createSettlerAbilities.Count == 0)
                return false;

            var perception = faction.perceptedMap;
            if (perception == null || perception.visitedMap == null || perception.visitedMap.Count == 0)
                return false;

            // Production is skipped unless at least one visited cell passes the tile conditions
            // and the founding checks. This test does not ask for nearby food, unlike
            // FindFoundingSite.
            if (!HasAnySuitableFoundingLand(perception))
                return false;

            var towns = faction.towns
                .Where(t => t != null)
                .ToList();

            if (towns.Count == 0)
                return false;

            // Producer candidates: create-settler units
            var producerRegs = new List<(Regiment reg, CreateSettlerActionAbility ability)>();

            foreach (var ability in createSettlerAbilities.Where(a => a != null))
            {
                var regs = faction.GetRegimentsWithActionAbility(ability);
                foreach (var reg in regs)
                {
                    if (reg == null || reg.IsDestroyed()) continue;
                    producerRegs.Add((reg, ability));
                }
            }

            if (producerRegs.Count == 0)
                return false;

            // Target town: weighted roulette selection (higher population → more likely)
            Town targetTown = PickWeightedTownForSettlerProduction(towns);
            if (targetTown == null)
                return false;

            var targetTownCell = targetTown.locatedCell;

            // Candidate cells next to a town (land only)
            var suitableCells = targetTownCell
                .Neighbours(true).ToList()
                .Where(c => Map.main.IsWithinMap(c) && Map.main.IsLand(c))
                .ToList();

            if (suitableCells.Count == 0)
                return false;

            // Producer nearest to the target town
            var first = producerRegs[0];
            int bestDist = DistanceSquared(first.reg.locatedCell, targetTownCell);
            (Regiment, CreateSettlerActionAbility) bestPair = first;

            for (int i = 1; i < producerRegs.Count; i++)
            {
                var cur = producerRegs[i];
                int dsq = DistanceSquared(cur.reg.locatedCell, targetTownCell);
                if (dsq < bestDist)
                {
                    bestDist = dsq;
                    bestPair = cur;
                }
            }

            var (producerReg, producerAbility) = bestPair;

            // Pick goal cell: closest suitable next to town
            Vector3Int goalCell = PickClosestCell(producerReg.locatedCell, suitableCells);

            // If not already at the goal cell, move toward it
            if (goalCell != producerReg.locatedCell)
            {
                // The reachable target returned here may stop short of goalCell. In that case the
                // adjacency check below fails and nothing is created this turn.
                var moveTarget = producerReg.FindReachableTargetCell(goalCell, 5);
                var moveCmd = new MoveCommand(producerReg, moveTarget);
                if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = producerReg;
                TestMoveArmy.commandQueue.Enqueue(moveCmd);
                await TestMoveArmy.AwaitCommandQueue();
            }

            // If we are adjacent to the chosen town tile and the ability is usable, create the settler
            var near = producerReg.locatedCell.Neighbours(true);
            if (near.Contains(targetTown.locatedCell))
            {
                // The queue is awaited only when the ability was actually issued; a refusal leaves
                // the method to return false.
                if (producerReg.TryIssueActionCommand(producerAbility))
                {
                    await TestMoveArmy.AwaitCommandQueue();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns on the first visited cell that passes, so the scan is cut short whenever
        /// suitable land exists. An empty tileConditions list lets every cell pass the condition
        /// test.
        /// </summary>
        bool HasAnySuitableFoundingLand(MapPerception perception)
        {
            var visited = perception.visitedMap;
            if (visited == null || visited.Count == 0)
                return false;

            foreach (var cell in visited)
            {
                // Must pass any of the tile conditions
                bool okCond = tileConditions.Count == 0 || tileConditions.Any(tc => tc.IsMatch(cell));
                if (!okCond) continue;

                // candidate tile must be free, not too close to other settlements, land, etc.
                if (IsSuitableForFoundingNewTown(cell))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Roulette selection where each town's weight is its population, floored at 1. Example:
        /// populations 0, 3 and 6 give weights 1, 3 and 6, a total of 10. A pick of 2.5 passes 1,
        /// then reaches 4, so the second town is returned.
        /// </summary>
        Town PickWeightedTownForSettlerProduction(List<Town> towns)
        {
            if (towns == null || towns.Count == 0)
                return null;

            float totalWeight = 0f;

            foreach (var t in towns)
            {
                if (t == null) continue;
                float w = Mathf.Max(1, t.population); // at least weight 1
                totalWeight += w;
            }

            // Each non-null town adds at least 1, so this branch is reached only when every entry
            // is null. The uniform pick then returns null, which the caller checks.
            if (totalWeight <= 0f)
            {
                // Fallback: uniform pick if something weird happens
                return towns[UnityEngine.Random.Range(0, towns.Count)];
            }

            float pick = UnityEngine.Random.Range(0f, totalWeight);
            float accum = 0f;

            foreach (var t in towns)
            {
                if (t == null) continue;
                float w = Mathf.Max(1, t.population);
                accum += w;
                if (pick <= accum)
                    return t;
            }

            // Very unlikely fallback
            return towns[towns.Count - 1];
        }

        /// <summary>
        /// Moves the settler to the closest land cell beside a chosen town. If a move was made, it
        /// returns true and settles on a later turn. The settle ability is issued only when no move
        /// happens, either because the settler is already there or because it cannot get any
        /// closer.
        /// </summary>
        async Task<bool> HandleSettleExistingTown(Faction faction, Regiment reg, SettleActionAbility ability)
        {
            if (reg == null || reg.IsDestroyed() || ability == null)
                return false;

            // Towns marked for destruction are left out so a settler is never sent into one.
            var existingTowns = faction.towns
                .Where(t => t != null && !t.markedForDestruction)
                .ToList();
            if (existingTowns.Count == 0) return false;


            Town targetTown = PickWeightedTownForExistingSettlement(existingTowns, reg.locatedCell);
            if (targetTown == null)
                return false;

            var candidateCells = targetTown.locatedCell.Neighbours()
                .Where(c => Map.main.IsWithinMap(c) && Map.main.IsLand(c))
                .ToList();

            if (candidateCells.Count == 0)
                return false;

            var current = reg.locatedCell;

            Vector3Int goalCell = PickClosestCell(current, candidateCells);

            if (goalCell != current)
            {
                Vector3Int moveTarget = reg.FindReachableTargetCell(goalCell, 5);
                // If the reachable target is the current cell, the settler cannot approach. It
                // falls through and tries the settle action from where it stands.
                if (moveTarget != current)
                {
                    var moveCmd = new MoveCommand(reg, moveTarget);
                    if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = reg;
                    TestMoveArmy.commandQueue.Enqueue(moveCmd);
                    await TestMoveArmy.AwaitCommandQueue();
                    return true;
                }
            }

            if (reg.TryIssueActionCommand(ability))
            {
                await TestMoveArmy.AwaitCommandQueue();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers towns with population at or below maxPop (default 1) and picks among the three
        /// nearest by Manhattan distance. Example: towns at distances 2, 5, 9 and 12 with
        /// populations 1, 4, 1 and 1 give the candidates at 2, 9 and 12. If no town is small
        /// enough, the pick comes from the three nearest towns overall.
        /// </summary>
        Town PickWeightedTownForExistingSettlement(List<Town> towns, Vector3Int closestTo, int maxPop = 1)
        {
            if (towns == null || towns.Count == 0)
                return null;
            var smallestTowns = towns.Where(x => x.population <= maxPop)
               .OrderBy(x => Map.main.GetManhattanDistance(closestTo, x.locatedCell));

            if (smallestTowns.Any())
                return smallestTowns.Take(3).GetRandomItem();

            return towns
               .OrderBy(x => Map.main.GetManhattanDistance(closestTo, x.locatedCell))
               .Take(3).GetRandomItem();
        }

        /// <summary>
        /// Steps in order: keep an ongoing move, settle in place if the current cell qualifies,
        /// otherwise search for a site and move toward it. A call that moves returns true without
        /// settling; the settle happens on a later call once the regiment arrives.
        /// </summary>
        async Task<bool> HandleFoundNewTown(Faction faction, Regiment reg, SettleActionAbility ability, MapPerception perception)
        {
            if (reg == null || reg.IsDestroyed() || ability == null)
                return false;

            if (perception == null || perception.visitedMap == null || perception.visitedMap.Count == 0)
                return false;

            // 1) If unit is currently moving, let it continue to its pre-set target
            if (reg.IsOnMove())
            {
                // The move to LastMoveCommand.target is re-enqueued so the regiment keeps
                // travelling. Because this returns before any search, a moving settler keeps its
                // earlier destination instead of getting a new random site each turn.
                var moveCmdExisting = new MoveCommand(reg, reg.LastMoveCommand.target);
                if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = reg;
                TestMoveArmy.commandQueue.Enqueue(moveCmdExisting);
                await TestMoveArmy.AwaitCommandQueue();
                return true;
            }

            // 2) If already standing on a suitable founding tile → settle instantly
            if (IsSuitableForFoundingNewTown(reg.locatedCell))
            {
                if (reg.TryIssueActionCommand(ability))
                {
                    await TestMoveArmy.AwaitCommandQueue();
                    return true;
                }
            }

            // 3) Otherwise → search for a new founding site and head there
            Vector3Int? targetCell = FindFoundingSite(perception, ability);
            if (targetCell == null)
                return false;
            var pos = targetCell.Value;

            // If the site is somewhere else → move there
            if (pos != reg.locatedCell)
            {
                var moveTarget = reg.FindReachableTargetCell(pos, 5);
                var moveCmd = new MoveCommand(reg, moveTarget);
                if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = reg;
                TestMoveArmy.commandQueue.Enqueue(moveCmd);
                await TestMoveArmy.AwaitCommandQueue();
                return true;
            }

            // If the site is our current cell → settle
            if (pos == reg.locatedCell && IsSuitableForFoundingNewTown(reg.locatedCell))
            {
                if (reg.TryIssueActionCommand(ability))
                {
                    await TestMoveArmy.AwaitCommandQueue();
                    return true;
                }
            }

            return false;
        }

        // -------------------------------------------------------------
        // Founding site search around food resources
        // -------------------------------------------------------------
        Vector3Int? FindFoundingSite(MapPerception perception, SettleActionAbility ability)
        {
            var visited = perception.visitedMap;
            var faction = perception.faction;
            if (visited == null || visited.Count == 0)
                return null;

            var cells = visited.ToList();

            // Anchors are drawn with replacement, and their number is capped by the visited count.
            // Example: 20 samples but 8 visited cells gives 8 draws, which may repeat cells.
            int anchorCount = Mathf.Min(randomAnchorSamples, cells.Count);

            // Determine which food resource types we should accept
            HashSet<ResourceType> foodSet = null;
            // The food list comes from foodResources, falling back to the ability's
            // mustBeNextToResources. A null set means any resource type is accepted.
            if (foodResources != null && foodResources.Count > 0)
                foodSet = new HashSet<ResourceType>(foodResources.Where(r => r != null));
            else if (ability.mustBeNextToResources != null && ability.mustBeNextToResources.Count > 0)
                foodSet = new HashSet<ResourceType>(ability.mustBeNextToResources.Where(r => r != null));

            for (int i = 0; i < anchorCount; i++)
            {
                var anchor = cells[UnityEngine.Random.Range(0, cells.Count)];

                if (!Map.main.IsWithinMap(anchor)) continue;
                if (!Map.main.IsLand(anchor)) continue;
                // Anchors on owned cells are skipped entirely, even though resources within the
                // radius might lie on free land.
                if (Map.main.GetCellOwnerFaction(anchor) != null) continue; // faction-owned

                // Search for a food resource near anchor
                foreach (var prox in MapExtentions.Expand(new Vector3Int[] { anchor }, foodSearchRadius))
                {
                    if (!Map.main.IsWithinMap(prox)) continue;
                    // Cells where GetResourceAt reports nothing are skipped, and the reported type
                    // decides whether the resource counts.
                    if (!Map.main.GetResourceAt(prox, perception, out var type, out _)) continue;

                    // Food resources handling
                    if (foodSet != null)
                    {
                        // When a food set exists, resources whose type is null are rejected too.
                        if (type == null || !foodSet.Contains(type))
                            continue; // only accept configured foods
                    }

                    // The candidate is a neighbour of the resource cell, so the new town ends up
                    // right beside the resource.
                    foreach (var cand in prox.Neighbours())
                    {
                        if (!IsSuitableForFoundingNewTown(cand))
                            continue;

                        // if we have tile conditions, require that too
                        if (tileConditions.Count > 0 && !tileConditions.Any(tc => tc.IsMatch(cand)))
                            continue;

                        return cand;
                    }
                }
            }

            // =========================================================
            // Fallback: founding without food (logistics-backed)
            // =========================================================
            if (allowFallbackWithoutFood)
            {
                // Need enough logistics to feed a new town
                var all = GameManager.main.All;
                // A missing logistics resource type counts as zero stock. Example with the
                // defaults of 10 and 2: 12 vessels and 1 wagon fails the wagon test and returns
                // null.
                int vessels = all.vesselResourceType != null
                            ? faction.warehouse[all.vesselResourceType]
                            : 0;
                int wagons = all.wagonResourceType != null
                            ? faction.warehouse[all.wagonResourceType]
                            : 0;

                if (vessels < minVesselsForFallback || wagons < minWagonsForFallback)
                    return null;

                // Pick one of the lowest-stock resources
                var lowStockSet = GetLowStockResources(faction, lowStockResourceCount);
                if (lowStockSet == null || lowStockSet.Count == 0)
                    return null;

                // Draws a fresh random set of anchors, the same number as in the food phase.
                for (int i = 0; i < anchorCount; i++)
                {
                    var anchor = cells[UnityEngine.Random.Range(0, cells.Count)];

                    if (!Map.main.IsWithinMap(anchor)) continue;
                    if (!Map.main.IsLand(anchor)) continue;
                    if (Map.main.GetCellOwnerFaction(anchor) != null) continue;

                    foreach (var prox in MapExtentions.Expand(new Vector3Int[] { anchor }, foodSearchRadius))
                    {
                        if (!Map.main.IsWithinMap(prox)) continue;
                        if (!Map.main.GetResourceAt(prox, perception, out var type, out _)) continue;

                        // lowStockSet holds only non-null types, so a resource with a null type
                        // never qualifies here.
                        if (!lowStockSet.Contains(type))
                            continue; // only low-stock resources in fallback mode

                        foreach (var cand in prox.Neighbours())
                        {
                            if (!IsSuitableForFoundingNewTown(cand))
                                continue;

                            // Do not allow founding inland for fallback mode
                            if (!IsCoastalLand(cand))
                                continue;

                            if (tileConditions.Count > 0 && !tileConditions.Any(tc => tc.IsMatch(cand)))
                                continue;

                            return cand;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sorts resourcesSoughtByTowns by the faction's warehouse amount in ascending order and
        /// keeps the first count entries. Example: count 2 with stocks A=5, B=0, C=3 gives {B, C};
        /// OrderBy is stable, so ties keep array order.
        /// </summary>
        HashSet<ResourceType> GetLowStockResources(Faction faction, int count)
        {
            var result = new HashSet<ResourceType>();
            if (count <= 0) return result;

            var candidates = GameManager.main.All.resourcesSoughtByTowns;

            if (candidates == null || candidates.Length == 0)
                return result;

            // Take the 'count' lowest-amount non-null resources
            foreach (var r in candidates
                .Where(r => r != null)
                .OrderBy(r => faction.warehouse[r])
                .Take(count))
            {
                result.Add(r);
            }

            return result;
        }

        // -------------------------------------------------------------
        // Utilities
        // -------------------------------------------------------------
        bool IsCoastalLand(Vector3Int cell)
        {
            if (!Map.main.IsWithinMap(cell)) return false;
            if (!Map.main.IsLand(cell)) return false;

            foreach (var n in cell.Neighbours())
            {
                if (!Map.main.IsWithinMap(n)) continue;
                if (!Map.main.IsLand(n))
                    return true;        // has water neighbour → coastal
            }
            return false;
        }


        /// <summary>
        /// A cell qualifies when it is on the map, on land, holds no town (Town.allTowns is keyed
        /// by cell), and is unowned together with its surroundings.
        /// </summary>
        bool IsSuitableForFoundingNewTown(Vector3Int cand)
        {
            if (!Map.main.IsWithinMap(cand)) return false;
            if (!Map.main.IsLand(cand)) return false;
            if (Town.allTowns.ContainsKey(cand)) return false;
            if (Map.main.GetCellOwnerFaction(cand) != null) return false;

            // Must be in a free neighbourhood of given radius
            if (!IsOwnershipFreeAround(cand)) return false;

            return true;
        }

        /// <summary>
        /// A radius of zero or less checks only the cell itself. Otherwise any owned cell within
        /// the expanded area rejects it, while cells off the map are skipped.
        /// </summary>
        bool IsOwnershipFreeAround(Vector3Int cell)
        {
            if (ownershipClearRadius <= 0)
                return Map.main.GetCellOwnerFaction(cell) == null;

            foreach (var c in MapExtentions.Expand(new[] { cell }, ownershipClearRadius))
            {
                if (!Map.main.IsWithinMap(c)) continue;
                if (Map.main.GetCellOwnerFaction(c) != null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// An empty or null list returns from itself, so callers see the goal as the current cell
        /// and do not move. On equal distance the earlier candidate wins.
        /// </summary>
        Vector3Int PickClosestCell(Vector3Int from, List<Vector3Int> candidates)
        {
            if (candidates == null || candidates.Count == 0)
                return from;

            Vector3Int best = candidates[0];
            int bestDist = DistanceSquared(from, best);

            for (int i = 1; i < candidates.Count; i++)
            {
                int d = DistanceSquared(from, candidates[i]);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = candidates[i];
                }
            }

            return best;
        }

        /// <summary>
        /// Squared Euclidean distance over all three components. It is only used to compare
        /// distances, so no square root is needed; it can rank cells differently from the Manhattan
        /// distance used to choose towns.
        /// </summary>
        int DistanceSquared(Vector3Int a, Vector3Int b)
        {
            int dx = a.x - b.x;
            int dy = a.y - b.y;
            int dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz;
        }
    }
}
