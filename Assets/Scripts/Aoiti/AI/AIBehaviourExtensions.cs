/*
 * Extension helpers that an AI layer uses to read game state and issue orders. They cover grid
 * maths and random bit masks, perception frontiers, faction, town and regiment queries,
 * recruitment planning and risk scoring. GetAvailableCommandsForAI turns each live recruit's trait
 * abilities into AvailableCommandInfo records, and the TryIssue methods filter those and enqueue
 * the chosen command on TestMoveArmy.commandQueue. SetRecruitmentSomewhere walks recruitment
 * chains backwards from a wanted output type, writing a town's queuedRecruitment when it finds
 * one. GetRiskScore and GetRegimentRiskScores build on a private combat-power estimate weighted by
 * distance and diplomatic relation.
 */
using System.Collections.Generic;
using System.Linq;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using UnityEngine;

namespace Aoiti.AI
{
    public static class AIBehaviourExtensions
    {
        /// <summary>
        /// Immutable record of one command a regiment could issue, keeping the regiment, the
        /// recruit and ability it came from, and the probability and requirements returned by
        /// ActionAbility.GetCommand, so callers can filter and rank commands without calling
        /// GetCommand again.
        /// </summary>
        public readonly struct AvailableCommandInfo
        {
            public readonly Regiment regiment;
            public readonly Recruit recruit;
            public readonly ActionAbility ability;
            public readonly Command command;
            public readonly float probability;
            public readonly ActionAbility.Requirements requirements;

            public AvailableCommandInfo(
                Regiment regiment,
                Recruit recruit,
                ActionAbility ability,
                Command command,
                float probability,
                ActionAbility.Requirements requirements)
            {
                this.regiment = regiment;
                this.recruit = recruit;
                this.ability = ability;
                this.command = command;
                this.probability = probability;
                this.requirements = requirements;
            }
        }

        /// <summary>
        /// Integer squared Euclidean distance over all three axes, used only to order candidates by
        /// nearness without a square root; for example (0,0,0) to (3,4,0) gives 25.
        /// </summary>
        public static int SquaredDistanceTo(this Vector3Int a, Vector3Int b)
        {
            int dx = a.x - b.x; int dy = a.y - b.y; int dz = a.z - b.z; return dx * dx + dy * dy + dz * dz;
        }
        /// <summary>
        /// Fills the buffer with 32 random bits per integer
        /// </summary>
        /// <param name="buffer"></param>
        public static void FillRandomBits(int[] buffer)
        {
            // Each element gets a single bit, 0 or 1, and one random 32-bit draw feeds up to 32
            // elements, low bit first; a new draw starts when those 32 bits are used or the buffer
            // ends, so the result is a mask with about half ones.
            int bufferIndex = 0; while (bufferIndex < buffer.Length)
            {
                uint random32 = (uint)Random.Range(int.MinValue, int.MaxValue);
                for (int i = 0; i < 32 && bufferIndex < buffer.Length; i++, bufferIndex++)
                {
                    buffer[bufferIndex] = (int)(random32 & 1u); random32 >>= 1;
                }
            }
        }
      
        /// <summary>
        /// Fills the buffer with 32 random bits per integer by resetting the ratio of 1s and 0s as desired
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="chanceOfOne"></param>
        public static void FillRandomBits(int[] buffer, float chanceOfOne)
        {
            // Clamping keeps the threshold between 0 and 256: chanceOfOne 0 gives threshold 0 and
            // all zeros, and 1 gives 256, which every byte is below, so all ones.
            chanceOfOne = Mathf.Clamp01(chanceOfOne);
            // Resolution is 1/256 and rounds down; for example 0.3 gives floor(76.8) = 76, so the
            // real chance of a one is 76/256, about 0.297.
            int threshold = Mathf.FloorToInt(chanceOfOne * 256f);

            int bufferIndex = 0;
            while (bufferIndex < buffer.Length)
            {
                uint random32 = (uint)Random.Range(int.MinValue, int.MaxValue);
                // We'll consume 4 bytes per pass (could consume fewer if buffer remaining is small)
                for (int i = 0; i < 4 && bufferIndex < buffer.Length; i++, bufferIndex++)
                {
                    // Extract next byte and consume it
                    byte b = (byte)(random32 & 0xFFu);
                    random32 >>= 8;

                    // Map the byte to 0 or 1 according to threshold.
                    // If b < threshold => return 1, else 0.
                    // This yields p(1) ~= threshold/256.
                    buffer[bufferIndex] = (b < threshold) ? 1 : 0;
                }
            }
        }

        /// <summary>
        /// Swaps each index i with a random index from i to i+shuffleRange-1, including i itself,
        /// so the order is loosened locally instead of fully randomised; the list is changed in
        /// place and the same instance is returned for chaining.
        /// </summary>
        public static IList<T> LightShuffle<T>(this IList<T> list, int shuffleRange = 5)
        {
            // Stopping at Count - shuffleRange keeps the highest swap index at Count - 2, inside
            // the list; with Count no larger than shuffleRange the loop does not run and the list
            // is unchanged.
            for (int i = 0; i < list.Count - shuffleRange; i++)
            {
                int indexToSwap = Random.Range(i, i + shuffleRange);
                (list[indexToSwap], list[i]) = (list[i], list[indexToSwap]);
            }

            return list;
        }
        /// <summary>
        /// Yields visited cells that have at least minUnknownNeighbours on-map neighbours outside
        /// visitedMap, which marks the edge of explored space; a cell is yielded at most once, and
        /// only after it finds an unknown neighbour, even when minUnknownNeighbours is 0 or less.
        /// </summary>
        public static IEnumerable<Vector3Int> GetKnownFrontierCells(this MapPerception perception, float testFreq = 1f, int minUnknownNeighbours = 1)
        {
            if (perception == null) yield break;
            var visited = perception.visitedMap; if (visited == null) yield break;
            bool skipping; int[] arr;
            // With testFreq below 1 a random mask samples the cells, each being tested with chance
            // about testFreq (see the threshold overload); at 1 or more every cell is tested and
            // the empty array is never read.
            if (testFreq < 1f)
            {
                skipping = true;
                arr = new int[visited.Count];
                FillRandomBits(arr,testFreq);
            }
            else 
            {
                skipping = false;
                arr = new int[0];
            }
            int count = 0;
            foreach (var cell in visited)
            {
                // The mask index follows the enumeration order of visitedMap, so the mask holds
                // one entry for each element counted at the start of the loop.
                if (skipping && arr[count++] == 0) continue;
                // count neighbours not in visitedMap
                int unknown = 0;
                foreach (var n in cell.Neighbours(includeSelf: false).ExcludeOutsideMap())
                    if (!visited.Contains(n) && ++unknown >= minUnknownNeighbours) { yield return cell; break; }
            }
        }

        // --- Faction-level queries and helpers ---
        public static IEnumerable<Regiment> GetRegimentsWithTrait(this Faction faction, Traits.Trait trait)
        {
            // A regiment is yielded once, at the first living recruit whose allTraits holds the
            // trait; regiments of other factions or destroyed ones are filtered out in the query
            // predicate.
            if (faction == null) yield break;
            if (trait == null) yield break;

            foreach (var reg in Regiment.IterateAllRegiments(r => r != null && r.party.faction == faction && !r.IsDestroyed()))
            {
                foreach (var recruit in reg.recruits)
                {
                    if (recruit == null || recruit.died) continue;
                    if (recruit.allTraits.Contains(trait))
                    {
                        yield return reg; break;
                    }
                }
            }
        }

        /// <summary>
        /// Same scan as GetRegimentsWithTrait, but matching against each living recruit's
        /// allAbilities.
        /// </summary>
        public static IEnumerable<Regiment> GetRegimentsWithActionAbility(this Faction faction, Traits.ActionAbility actionAbility)
        {
            if (faction == null) yield break;
            if (actionAbility == null) yield break;

            foreach (var reg in Regiment.IterateAllRegiments(r => r != null && r.party.faction == faction && !r.IsDestroyed()))
            {
                foreach (var recruit in reg.recruits)
                {
                    if (recruit == null || recruit.died) continue;
                    if (recruit.allAbilities.Contains(actionAbility)) { yield return reg; break; }
                }
            }
        }

        /// <summary>
        /// Here "idle" means only that availableMinActionPoints reaches minActionPoints; a regiment
        /// with pending orders still counts if it has enough points left.
        /// </summary>
        public static IEnumerable<Regiment> GetIdleRegiments(this Faction faction, int minActionPoints = 1)
        {
            if (faction == null) yield break;
            foreach (var reg in Regiment.IterateAllRegiments(r => r != null && r.party.faction == faction && !r.IsDestroyed()))
            {
                if (reg.availableMinActionPoints >= minActionPoints) yield return reg;
            }
        }

    /// <summary>
    /// Returns a new list each call, empty for null or destroyed regiments; only abilities reached
    /// through a recruit's traits are considered, and an ability whose GetCommand returns false
    /// adds nothing.
    /// </summary>
    public static List<AvailableCommandInfo> GetAvailableCommandsForAI(this Regiment regiment)
        {
            var results = new List<AvailableCommandInfo>();
            if (regiment == null || regiment.IsDestroyed()) return results;

            // Iterate recruits and gather traits and action abilities that can yield available commands
            foreach (var recruit in regiment.recruits)
            {
                if (recruit == null || recruit.died) continue;

                foreach (var trait in recruit.allTraits)
                {
                    if (trait == null) continue;
                    foreach (var ability in trait.abilities.OfType<Traits.ActionAbility>())
                    {
                        if (ability == null) continue;

                        // The same ability held by two recruits, or by two traits of one recruit,
                        // gives separate entries, each with its own recruit and command.
                        if (!ability.GetCommand(recruit, out var command, out var smart, out var requirements, out var probability))
                            continue;

                        var info = new AvailableCommandInfo(regiment, recruit, ability, command, probability, requirements);
                        results.Add(info);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// A town is a border town if any cell in its vicinity has no owner town or belongs to a
        /// town of another faction; the scan stops at the first such cell.
        /// </summary>
        public static IEnumerable<Town> GetBorderTowns(this Faction faction)
        {
            if (faction == null) yield break;
            foreach (var town in faction.towns)
            {
                bool isBorder = false;
                foreach (var kv in town.cellsInVicinity)
                {
                    var cell = kv.Key;
                    var owner = Map.main.GetCellOwnerTown(cell);
                    if (owner == null || owner.ownerFaction != faction)
                    {
                        isBorder = true; break;
                    }
                }
                if (isBorder) yield return town;
            }
        }

        /// <summary>
        /// Size is measured by recruit count, not the population field; ties keep the earlier town
        /// in faction.towns, and a faction without towns gives null.
        /// </summary>
        public static Town GetLargestTown(this Faction faction)
        {
            if (faction == null) return null;
            return faction.towns.OrderByDescending(t => t.allRecruits.Length).FirstOrDefault();
        }

        /// <summary>
        /// Range 0 or less yields nothing; range 1 passes Expand(0), so the search starts from the
        /// cell and its neighbours. When perception has a visible set, regiments outside it are
        /// hidden from the caller.
        /// </summary>
        public static IEnumerable<Regiment> GetRegimentsInRange(this Vector3Int cell, int range,MapPerception perception)
        {
            if (range <= 0)
                yield break;

            // Option: Use perception if provided
            bool usePerception = perception != null && perception.visibleRegiments != null;

            // Query map or perception
            foreach (var c in  cell.Neighbours(true).Expand(range-1).ExcludeOutsideMap()) // Exclude self cell
            {
                var reg = Regiment.GetRegimentAt(c);
                if (reg == null || reg.IsDestroyed())
                    continue;

                if (!usePerception || perception.visibleRegiments.Contains(reg))
                    yield return reg;
            }
        }
  /// <summary>
  /// Gathers the recruitments open to the town's owner: town-wide ones, capital ones if the town is
  /// the capital, and ones tied to each building present; it queues the cheapest one whose output
  /// is the recruit's type. Equal costs keep the first found, and any existing queuedRecruitment is
  /// overwritten.
  /// </summary>
  public static bool SetRecruitmentInTown(this Recruit targetRecruit, Town town)
        {
            if (targetRecruit == null || town == null) return false;
            var faction = town.ownerFaction; if (faction == null) return false;
            var outputType = targetRecruit.type; if (outputType == null) return false;

            var candidates = new List<Recruitment>();
            if (faction.townRecruitments != null) candidates.AddRange(faction.townRecruitments.Where(r => r != null));
            if (town.isCapital && faction.capitalRecruitments != null) candidates.AddRange(faction.capitalRecruitments.Where(r => r != null));
            if (faction.building_dependent_recruitments != null && town.buildings != null)
            {
                foreach (var b in town.buildings)
                {
                    if (faction.building_dependent_recruitments.TryGetValue(b, out var list) && list != null)
                        candidates.AddRange(list.Where(r => r != null));
                }
            }
            if (candidates.Count == 0) return false;

            Recruitment chosen = null; int bestCost = int.MaxValue;
            foreach (var r in candidates)
            {
                if (r.outputRecruitType != outputType) continue;
                if (r.cost < bestCost) { bestCost = r.cost; chosen = r; }
            }
            if (chosen == null) return false;

            town.queuedRecruitment = chosen;
            return true;
        }

        /// <summary>
        /// 查找该势力领土内能产出指定目标兵种（Output）的建造任务（Recruitment蓝图）。
        /// 执行策略：
        /// 1. 寻找一个城镇，该城镇已经可以进行该兵种的转换（即拥有它所需的原料兵种），且人口>=minTownPop，取人口最多者。
        /// 如果找到，设置该城镇开始转换。
        /// 2. 如果没找到，在能产出目标兵种的城镇中递归地寻找制作“所需原料兵种”的城镇。
        /// 递归判定深度最高9层。
        /// 如果因为资源不足导致没有生产，逻辑会保留城镇队列不更改，等待下一回合经济恢复。
        /// </summary>
        /// <returns>如果成功在某处找到了生产城镇则返回 true</returns>
        public static bool SetRecruitmentSomewhere(this Faction faction, RecruitType outputRecruitType, int minTownPop)
        {
            // The visited set is created once here and shared by every recursive call, so each
            // recruit type is explored at most once per request.
            var visited = new HashSet<RecruitType>();
            return SetRecruitmentSomewhereRecursive(faction, outputRecruitType, minTownPop, visited, 0, null);
        }

        /// <summary>
        /// restrictToTowns is null at the top level; in a recursive call it limits the search to
        /// towns that can turn the type found here into the type asked for one level up.
        /// </summary>
        private static bool SetRecruitmentSomewhereRecursive(
            Faction faction,
            RecruitType outputRecruitType,
            int minTownPop,
            HashSet<RecruitType> visited,
            int depth,
            HashSet<Town> restrictToTowns)
        {
            if (faction == null || outputRecruitType == null) return false;
            // Depths 0 to 8 are allowed, which is nine levels of input-to-output chain.
            if (depth > 8) return false; // 防循环导致的无限深度
            // A type already explored, in this branch or a sibling one, returns false at once,
            // which stops cycles such as A needing B and B needing A.
            if (!visited.Add(outputRecruitType)) return false; // 防环

            Town bestTown = null;
            Recruitment bestRec = null;
            // Starting below minTownPop lets the strict greater-than test accept a town whose
            // population exactly equals minTownPop; among equal populations the first town found
            // is kept.
            int bestPop = minTownPop - 1;
      // Phase 1: 寻找该城镇已经有原料兵种（inputRecruitType）的城镇
            foreach (var town in faction.towns)
            {
                if (town == null) continue;
                if (restrictToTowns != null && !restrictToTowns.Contains(town)) continue;
                int pop = town.population;
                if (pop < minTownPop) continue;

                // 优先：尊重已经设置好的队列转换
                if (town.queuedRecruitment != null)
                {
                    // A town whose queued recruitment has no input type or already has a living
                    // recruit of that input is skipped, so a queue that can proceed is not
                    // replaced.
                    var existingInput = town.queuedRecruitment.inputRecruitType;
                    if (existingInput == null || town.allRecruits.Any(r => r != null && !r.died && r.type == existingInput))
                    {
                        continue;
                    }
                }

                // GetAvailableRecruitments is defined on Town, so what it returns is decided there
                // and not in this method.
                var availableRecs = town.GetAvailableRecruitments();
                foreach (var rec in availableRecs)
                {
                    if (rec == null || rec.outputRecruitType != outputRecruitType)
                        continue;

                    var inputType = rec.inputRecruitType;
                    // A recipe whose input type is missing from the town's living recruits is
                    // skipped; a recipe with no input type needs nothing and can be chosen.
                    if (inputType != null && !town.allRecruits.Any(r => r != null && !r.died && r.type == inputType) && pop > bestPop)
                        continue;

                    if (pop > bestPop)
                    {
                        bestPop = pop;
                        bestTown = town;
                        bestRec = rec;
                    }
                }
            }

            if (bestTown != null && bestRec != null)
            {
                // Inputs are counted by value before the check, for example inputs [A, A, B]
                // become {A: 2, B: 1}; the queue is set only when the warehouse holds all of them.
                if (faction.warehouse.HasAll(bestRec.inputs.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count()), out _))
                {
                    bestTown.queuedRecruitment = bestRec;
                }
                // 无论原料是否足够，都返回 true
                return true;
            }

            // Phase 2: 未找到拥有原料的城镇，尝试制作原料兵种。
            // 只收集真能产出目标output的town，按needInput分组去递归。
            var sourcesByNeedInput = new Dictionary<RecruitType, HashSet<Town>>();
            // Phase 2 groups towns by the input type they would need to produce the target, so the
            // recursion for each input is limited to the towns that could then use it.
            foreach (var town in faction.towns)
            {
                if (town == null) continue;
                if (restrictToTowns != null && !restrictToTowns.Contains(town)) continue;
                foreach (var rec in town.GetAvailableRecruitments())
                {
                    if (rec == null) continue;
                    if (rec.outputRecruitType != outputRecruitType) continue;
                    if (rec.inputRecruitType == null) continue;
                    var needInput = rec.inputRecruitType;
                    if (!sourcesByNeedInput.TryGetValue(needInput, out var set))
                    {
                        set = new HashSet<Town>();
                        sourcesByNeedInput[needInput] = set;
                    }
                    set.Add(town);
                }
            }

            // No town can produce the target from any input type, so no chain exists from here.
            if (sourcesByNeedInput.Count == 0)
            {
                return false;
            }

            foreach (var kv in sourcesByNeedInput)
            {
                var needInput = kv.Key;
                var townsWithThisSrc = kv.Value;
                if (needInput == null || townsWithThisSrc == null || townsWithThisSrc.Count == 0)
                    continue;
                // The first input type whose chain succeeds ends the search; the order follows the
                // dictionary's enumeration, and a failed branch still leaves its types in visited.
                if (SetRecruitmentSomewhereRecursive(faction, needInput, minTownPop, visited, depth + 1, townsWithThisSrc))
                {
                    return true;
                }
            }

            return false;
        }

        // ---------------------------------------------------
        // Follow-up helpers: regiment command availability, assembly, targeting, risk heuristics
        // ---------------------------------------------------

        private static float GetRegimentCombatPower(Regiment reg)
        {
            // Sums remaining hitpoints, clamped at zero, of living recruits plus ten times each
            // type's scoreContribution; for example hitpoints 5 and 7 with score 2 each give 12 +
            // 40 = 52. Living regiments score at least 1, while a null or destroyed one scores 0.
            if (reg == null || reg.IsDestroyed()) return 0f;
            int hp = 0; int scoreSum = 0;
            foreach (var r in reg.recruits)
            {
                if (r == null || r.died) continue;
                hp += Mathf.Max(0, r.remainingHitpoints);
                if (r.type != null)
                    scoreSum += Mathf.Max(0, r.type.scoreContribution);
            }
            float power = hp + scoreSum * 10f; // Balance: raw hitpoints plus type scoring
            return Mathf.Max(1f, power); // Return minimum 1 to avoid division by zero
        }

        /// <summary>
        /// Compute a simple risk score for a regiment: ratio of nearby hostile combat power to friendly support power.
        /// </summary>
        public static float GetRiskScore(this Regiment regiment, int rangeTiles)
        {
            if (regiment == null || regiment.IsDestroyed()) return 0f;
            var myFaction = regiment.party?.faction;
            if (myFaction == null) return 0f;
            // When the faction has no perceptedMap, every regiment in range is counted whether
            // visible or not.
            var perception = myFaction.perceptedMap;

            float selfPower = GetRegimentCombatPower(regiment);
            float hostilePower = 0f;
            float friendlySupportPower = 0f;

            // Count self's power as friendly support
            friendlySupportPower += selfPower;

            // Iterate potential nearby regiments via global registry, filter to visible only
            Regiment.IterateAllRegiments(other =>
            {
                // The predicate returns false in every branch and serves only to add to
                // hostilePower and friendlySupportPower; ToList enumerates the result of
                // IterateAllRegiments.
                if (other == null || other.IsDestroyed()) return false;
                if (other == regiment) return false; // self already counted
                if (perception != null && !perception.visibleRegiments.Contains(other))
                    return false; // Only count regiments we can actually see
                int distance = Map.GetTileDistance(regiment.locatedCell, other.locatedCell);
                if (distance > rangeTiles) return false;
                var otherFaction = other.party?.faction;
                if (otherFaction == null || otherFaction == myFaction) return false;
                // Factions with no relation entry toward this faction are ignored entirely,
                // neither hostile nor supporting.
                var rel = otherFaction.relations.GetValueOrDefault(myFaction, null);
                if (rel == null) return false;
                float otherPower = GetRegimentCombatPower(other);
                if (otherPower <= 0f) return false;
                // Distance weighting: closer threats count more, minimum 10% influence
                float distWeight = 1f - ((float)distance / (rangeTiles + 1));
                if (distWeight < 0.1f) distWeight = 0.1f; // Minimum influence
                // Relations below Peace create threat, relations above Peace provide support
                if (rel.diplomatic < DiplomaticRelation.AtPeace)
                    hostilePower += otherPower * distWeight;
                else if (rel.diplomatic > DiplomaticRelation.AtPeace)
                    friendlySupportPower += otherPower * distWeight;
                // Regiments exactly AtPeace add nothing to either side.
                return false;
            }).ToList();

            if (hostilePower <= 0f) return 0f;
            // Adding 1 keeps the divisor positive; for example hostile 150 against friendly 100
            // gives 150/101, about 1.49, and the result never exceeds 5.
            return Mathf.Clamp(hostilePower / (friendlySupportPower + 1f), 0f, 5f);
        }

        /// <summary>
        /// Compute risk scores for a faction's owned regiments.
        /// Returns a dictionary mapping regiment → risk score.
        /// </summary>
        public static Dictionary<Regiment, float> GetRegimentRiskScores(this Faction faction, int rangeTiles)
        {
            // Every owned living regiment gets an entry, 0 when nothing hostile is near, and each
            // entry runs its own GetRiskScore pass over all regiments.
            var result = new Dictionary<Regiment, float>();
            if (faction == null) return result;

            // Compute the risk of every owned regiment
            Regiment.IterateAllRegiments(reg =>
            {
                if (reg == null || reg.IsDestroyed()) return false;
                if (reg.party?.faction != faction) return false;
                result[reg] = reg.GetRiskScore(rangeTiles);
                return false;
            }).ToList();

            return result;
        }

        /// <summary>
        /// Check if any recruit in the regiment has the specified ability.
        /// </summary>
        public static bool RegimentHasAbility<TAbility>(this Regiment reg)
            where TAbility : Traits.ActionAbility
        {
            if (reg == null || reg.recruits == null)
            {
                return false;
            }
            foreach (var recruit in reg.recruits)
            {
                if (recruit == null || recruit.died) continue;
                 // Matches by type, so subclasses of TAbility also count; dead recruits are
                 // skipped.
                 var abilities = recruit.allAbilities.OfType<TAbility>();
                if (abilities.Any()) return true; 
            }
            return false;
        }
        /// <summary>
        /// Check if any recruit in the regiment has the specified ability.
        /// </summary>
        public static bool RegimentHasAbility(this Regiment reg, Traits.ActionAbility ability)
        {
            // Matches one ability instance through Contains, unlike the generic overload which
            // matches by type.
            if (reg == null || reg.recruits == null) return false;
            foreach (var recruit in reg.recruits)
            {
                if (recruit == null || recruit.died) continue;
                if (recruit.allAbilities.Contains(ability)) return true;
            }
            return false;
        }

        /// <summary>
        /// Generic ability casting: issue a command for an ability of type TAbility.
        /// Picks the highest-probability available command; queues it via TestMoveArmy.commandQueue.
        /// Returns true if a command was queued.
        /// If specificAsset is provided, only commands from that exact action asset are considered.
        /// </summary>
        public static bool TryIssueAbilityCommand<TAbility>(this Regiment reg, Traits.ActionAbility specificAsset = null)
            where TAbility : Traits.ActionAbility
        {
            if (reg == null || reg.IsDestroyed()) return false;
            var available = reg.GetAvailableCommandsForAI();
            if (available == null || available.Count == 0) return false;

            // A given specificAsset replaces the type filter: only that exact instance is
            // accepted, whatever TAbility is.
            var candidates = available
                .Where(info =>
                {
                    var ab = info.ability;
                    if (ab == null) return false;
                    if (specificAsset != null) return ReferenceEquals(ab, specificAsset);
                    return ab is TAbility;
                })
                .OrderByDescending(info => info.probability)
                .ToList();
            if (candidates.Count == 0) return false;
            // OrderByDescending is stable, so equal probabilities keep the earliest entry from
            // GetAvailableCommandsForAI.
            var chosen = candidates[0];
            TestMoveArmy.commandQueue.Enqueue(chosen.command);
            return true;
        }

        /// <summary>
        /// Get idle regiments of a specific recruit type.
        /// </summary>
        public static IEnumerable<Regiment> GetIdleRegimentsWithType(this Faction faction, RecruitType type, int minAP = 0)
        {
            if (faction == null || type == null) yield break;
            // The default minAP of 0 lets regiments with no action points left through
            // GetIdleRegiments.
            foreach (var reg in faction.GetIdleRegiments(minAP))
            {
                if (reg == null || reg.IsDestroyed()) continue;

                // Check if any recruit in this regiment matches the target type
                if (reg.recruits != null && reg.recruits.Any(r => r != null && !r.died && r.type == type))
                    yield return reg;
            }
        }
        /// <summary>
        /// Count recruits of a given type currently sitting in faction towns (not inside field regiments).
        /// </summary>
        public static int CountRecruitsInTowns(this Faction faction, RecruitType type)
        {
            // Counts only recruits listed in town.allRecruits, skipping null towns and dead
            // recruits.
            if (faction == null || type == null) return 0;
            int count = 0;
            foreach (var town in faction.towns)
            {
                var recs = town?.allRecruits;
                if (recs != null) count += recs.Count(r => r != null && !r.died && r.type == type);
            }
            return count;
        }

        /// <summary>
        /// Assemble up to N party command groups out of recruits of the given type sitting in faction towns.
        /// Can optionally include a garrison sidekick (different soldier with decent HP) in each regiment.
        /// Returns the number of regiments actually created.
        /// </summary>
        public static int AssemblePartiesFromTowns(this Faction faction, RecruitType type, int maxToAssemble, bool addGarrisonIfAvailable = false)
        {
            // Towns are visited from highest population down, and each recruit of the type becomes
            // the core of its own party until maxToAssemble is reached.
            if (maxToAssemble <= 0 || faction == null || type == null) return 0;
            int formed = 0;

            var towns = faction.towns.Where(t => t != null).OrderByDescending(t => t.population);
            foreach (var town in towns)
            {
                if (formed >= maxToAssemble) break;
                // The list is copied with ToList before the loop, so changes
                // AssemblePartyIfPossible may make to town.allRecruits do not affect this
                // iteration.
                var primaryRecruits = town.allRecruits.Where(r => r != null && !r.died && r.type == type).ToList();

                foreach (var primaryRecruit in primaryRecruits)
                {
                    if (formed >= maxToAssemble) break;

                    var party = new List<Recruit> { primaryRecruit };

                    if (addGarrisonIfAvailable)
                    {
                        // The sidekick is the soldier with the highest remaining hitpoint fraction
                        // above 20 percent; a type with maxHitpoints 0 is excluded, which avoids
                        // dividing by zero.
                        var sideKick = town.allRecruits
                            .Where(r => r != null && !r.died && r.type.isSoldier
                                     && r != primaryRecruit
                                     && r.type.maxHitpoints > 0
                                     && r.remainingHitpoints / (float)r.type.maxHitpoints > 0.2f)
                            .OrderByDescending(r => r.remainingHitpoints / (float)r.type.maxHitpoints)
                            .FirstOrDefault();
                        if (sideKick != null) party.Add(sideKick);
                    }

                    // formed counts each call made here, and the method's return value is this
                    // count.
                    party.AssemblePartyIfPossible(faction);
                    formed++;
                }
            }

            return formed;
        }

        /// <summary>
        /// Pick a random target from the pool, most common use case — a large target list
        /// (enemy towns, capital targets, etc.) where picking the first element would always
        /// deterministically prefer the same target. Validates reachability via MoveCommand.IsAvailable.
        /// Returns null if no reachable target is found within maxCandidatesToConsider shuffled candidates.
        /// </summary>
        public static Vector3Int? PickRandomisedReachableTarget(
            this Regiment reg,
            IEnumerable<Vector3Int> targets,
            HashSet<Vector3Int> usedTargets = null,
            int maxCandidatesToConsider = 10)
        {
            // usedTargets is only read, never updated; callers who want to avoid repeats across
            // calls must add the returned cell themselves.
            if (reg == null || reg.IsDestroyed() || targets == null) return null;
            if (usedTargets == null) usedTargets = new HashSet<Vector3Int>();

            var unused = targets.Where(c => !usedTargets.Contains(c)).ToList();
            if (unused.Count == 0) return null;

            // Fisher-Yates shuffle so every target has equal chance of being considered first
            for (int i = unused.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (unused[i], unused[j]) = (unused[j], unused[i]);
            }

            // Prefer closer targets among the randomised candidates (retains some tactical sense)
            int take = maxCandidatesToConsider > 0 ? Mathf.Min(maxCandidatesToConsider, unused.Count) : unused.Count;
            // Of the shuffled list, only the first take candidates are checked, nearest first; for
            // example 30 unused targets with the default 10 means 10 random ones, and the nearest
            // reachable one among them is returned.
            var regCell = reg.locatedCell;
            foreach (var c in unused.Take(take).Select(c => new { c, d = regCell.SquaredDistanceTo(c) }).OrderBy(x => x.d))
            {
                if (MoveCommand.IsAvailable(reg, c.c, true)) return c.c;
            }

            return null;
        }

        /// <summary>
        /// Is this regiment mid-move (has a pending MoveCommand toward an off-cell target)?
        /// </summary>
        public static bool IsOnMove(this Regiment reg)
        {
            if (reg == null || reg.IsDestroyed()) return false;
            // True only when a last move command exists, its target differs from the current cell,
            // and that target is still reachable.
            return reg.LastMoveCommand != null
                && reg.LastMoveCommand.target != reg.locatedCell
                && MoveCommand.IsAvailable(reg, reg.LastMoveCommand.target, true);
        }

        /// <summary>
        /// Try to issue the command of a specific action ability.
        /// Returns true if queued.
        /// </summary>
        public static bool TryIssueActionCommand(this Regiment reg, Traits.ActionAbility issuedAbility)
        {
            if (reg == null || reg.IsDestroyed()) return false;
            var available = reg.GetAvailableCommandsForAI();
            if (available == null || available.Count == 0) return false;

            // Pick the first command of the issued ability
            foreach (var avail in available)
            {
                var ab = avail.ability;
                if (ab == null) continue;
                // A null issuedAbility never matches, and the first command of the given instance
                // wins regardless of probability.
                if (issuedAbility != null && ab == issuedAbility)
                {
                    TestMoveArmy.commandQueue.Enqueue(avail.command);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Try to issue an ability command, limited to a whitelist of ActionAbility types.
        /// Returns true if a command was actually queued.
        /// </summary>
        public static bool TryIssueWhitelistedAbilityCommand(
            this Regiment reg,
            IEnumerable<Traits.ActionAbility> whitelist)
        {
            if (reg == null || reg.IsDestroyed()) {
                return false;
            }

            if (whitelist == null) {

                return false;
            }

            // Whitelist entries are compared by runtime type, so any ability of the same class
            // counts, not just those instances.
            var allowedTypes = new HashSet<System.Type>(
                whitelist.Where(a => a != null).Select(a => a.GetType())
            );
            
            if (allowedTypes.Count == 0) {
                
                return false;
            }
            // Types come from allAbilities of living recruits; a command below passes only if its
            // ability type is in both this set and the whitelist.
            var regimentAbilityTypes = new HashSet<System.Type>();
            foreach (var recruit in reg.recruits)
            {
                if (recruit == null || recruit.died) continue;
                foreach (var ability in recruit.allAbilities.OfType<Traits.ActionAbility>())
                {
                    regimentAbilityTypes.Add(ability.GetType());
                }
            }

            if (regimentAbilityTypes.Count == 0)
            {
                return false;
            }
            // The highest probability wins, with ties kept in the order GetAvailableCommandsForAI
            // produced.
            var available = reg.GetAvailableCommandsForAI()
                .Where(info => info.ability != null)
                .Where(info => allowedTypes.Contains(info.ability.GetType()))
                .Where(info => regimentAbilityTypes.Contains(info.ability.GetType()))
                .OrderByDescending(info => info.probability)
                .ToList();

            if (available.Count == 0)
            {
                return false;
            }


            TestMoveArmy.commandQueue.Enqueue(available[0].command);
            return true;
        }

        /// <summary>
        /// 安全版目标点选择：避免因为山/水遮挡等原因导致“目的地不可达但仍强行走向那里”。
        /// 这里做的是一个简单的预检查：
        /// 1) 如果 target 不可达，则把 target 向 regCell 方向移动四分之一距离后再试；
        /// 2) 最多重试 patience 次，之后返回最后一次尝试的坐标（可能仍不可达）。
        /// </summary>
        public static Vector3Int FindReachableTargetCell(this Regiment reg, Vector3Int target,int patience = 5)
        {
            // Each retry moves the target a quarter of the way toward the regiment; unreachable
            // targets that never become reachable are returned unchanged at the end.
            if (MoveCommand.IsAvailable(reg, target, true)) return target;
            // Post-decrement means patience 5 allows seven reachability checks before giving up:
            // the call with patience -1 still checks, then returns.
            if(patience-- < 0) return target;
            // Averages cell centres with weight 3 on the target, for example regiment at x 0 and
            // target at x 8 give x 6, then converts back to a cell through Map.main.
            var tryWay = Map.main.WorldToCell((reg.locatedCell.CellToCellCenter() + target.CellToCellCenter() * 3) / 4f);
            return FindReachableTargetCell(reg, tryWay,patience);
        }
    }
}
