/*
 * Runs one turn of an AI faction's army building. It sets a soldier target from population plus
 * the number of neighbouring factions it is at war with, and stops if the soldiers in its towns
 * and live regiments already meet that target. Otherwise it collects the recruitments its towns
 * offer and keeps those whose type is in the composition and that pass a money and upkeep-supply
 * check. It then hands the faction the type that is furthest below its weighted share of the
 * target. The weight cache filled at the start of Initiate is read by the picking step, so it must
 * be built first.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Maps;
using Aoiti.Diplomacy;
using Aoiti.Industry;
using System.Threading.Tasks;
using Aoiti.AI;

namespace Aoiti.Factions
{
    [CreateAssetMenu(menuName = "GameCore/AI/Military Recruitment Behaviour")]
    public class MilitaryRecruitmentAIBehaviour : AIBehaviour
    {
        [System.Serializable]
        public struct UnitComposition
        {
            public RecruitType unitType;
            [Tooltip("Relative weight in the army. E.g. If Archer is 1 and Infantry is 2, AI tries to build 2 Infantry for every 1 Archer.")]
            public float weight;
        }

        [Header("Army Composition")]
        public List<UnitComposition> armyComposition = new List<UnitComposition>();

        [Header("Settings")]
        [Range(1f, 2f)]
        [Tooltip("The safety buffer for economic decisions. E.g., 1.25 means the AI wants a 25% surplus.")]
        public float economicSafetyMargin = 1.25f;

        /// <summary>
        /// Population divisor for the target size; Min(1) keeps the inspector from setting the
        /// integer division's divisor to zero.
        /// </summary>
        [Min(1)]
        public int citizensPerSoldierRatio = 8;

        public int minArmySize = 1;

        // Cache to avoid linq re-calculations every turn
        private Dictionary<RecruitType, float> _unitsToWeights;

        public override async Task Initiate(Faction faction)
        {
            // 1. Initialize Cache if needed
            if (_unitsToWeights == null || _unitsToWeights.Count != armyComposition.Count)
            {
                // The cache is rebuilt whenever its size differs from armyComposition. Entries
                // with a null type are skipped, and a repeated type keeps the weight of its last
                // entry.
                _unitsToWeights = new Dictionary<RecruitType, float>();
                foreach (var item in armyComposition)
                {
                    if (item.unitType != null)
                        _unitsToWeights[item.unitType] = item.weight;
                }
            }

            // 2. Calculate Dynamic Target based on Population & War
            int dynamicTargetSize = CalculateTargetArmySize(faction);

            // 3. Check current status
            int currentTotal = GetCurrentTotalMilitaryCount(faction);

            // At or above target, nothing is queued this turn.
            if (currentTotal >= dynamicTargetSize)
            {
                // Every exit path yields once, so callers always await a genuinely asynchronous
                // step.
                await Task.Yield();
                return;
            }

            // 4. Get Candidates
            HashSet<Recruitment> allCandidates = new HashSet<Recruitment>();
            // Candidates come from every town. The set drops repeats of the same Recruitment
            // object, but two towns can still offer different recruitments of one type.
            foreach (var town in faction.towns)
            {
                var recs = town.GetAvailableRecruitments();
                foreach (var rec in recs)
                {
                    // Valid unit type & In desired composition?
                    if (rec == null || rec.outputRecruitType == null) continue;
                    if (!_unitsToWeights.ContainsKey(rec.outputRecruitType)) continue;

                    // Economic Check
                    if (IsEconomicallyViable(faction, rec))
                    {
                        allCandidates.Add(rec);
                    }
                }
            }

            // With no affordable recruitment in the composition, the turn ends without recruiting.
            if (allCandidates.Count == 0)
            {
                await Task.Yield();
                return;
            }

            RecruitType bestType = PickBestRecruitType(faction, allCandidates, dynamicTargetSize);

            if (bestType != null)
                faction.SetRecruitmentSomewhere(bestType, 2);

            await Task.Yield();
        }

        /// <summary>
        /// The target is minArmySize plus total population divided by citizensPerSoldierRatio
        /// (integer division) plus the number of distinct warring neighbours. For example, min 1,
        /// population 50, ratio 8 and two enemies give 1 + 6 + 2 = 9.
        /// </summary>
        private int CalculateTargetArmySize(Faction faction)
        {
            int target = minArmySize;

            // 1. Base Scaling by Population
            int totalPop = 0;
            foreach (var t in faction.towns) totalPop += t.population;
            target += totalPop / citizensPerSoldierRatio;

            // 2. War Pressure (Add 1 soldier per hostile neighbor)
            HashSet<Faction> enemies = new HashSet<Faction>();
            // Only border towns are scanned. A vicinity cell counts when its owner town belongs to
            // another faction that this faction is AtWar with. The HashSet counts each enemy once,
            // however many cells it touches.
            foreach (var t in faction.GetBorderTowns())
            {
                foreach (var cell in t.cellsInVicinity)
                {
                    var hostileTown = Map.main.GetCellOwnerTown(cell.Key);
                    if (hostileTown != null && hostileTown.ownerFaction != faction)
                    {
                        var f = hostileTown.ownerFaction;
                        // A faction with no entry in relations is not treated as an enemy.
                        if (faction.relations.TryGetValue(f, out Relation r) && r.diplomatic == DiplomaticRelation.AtWar)
                        {
                            enemies.Add(f);
                        }
                    }
                }
            }
            target += enemies.Count;

            return target;
        }

        /// <summary>
        /// All three gates must pass. Current wealth must cover the one-off cost. Net income per
        /// period (tax plus minting minus wages) must cover the new unit's wage times the margin.
        /// For each upkeep resource, projected supply minus projected demand must cover the needed
        /// amount times the margin.
        /// </summary>
        private bool IsEconomicallyViable(Faction faction, Recruitment recruitment)
        {
            if (faction.wealth < recruitment.cost) return false;

            float projectedWealth = faction.GetTaxIncome() + faction.GetMintingIncome() - faction.GetWageCosts();
            if (projectedWealth < recruitment.outputRecruitType.periodicWage * economicSafetyMargin)
                return false;

            // The upkeep list becomes resource to count, so a type that lists food twice needs 2
            // food.
            var requiredResources = recruitment.outputRecruitType.periodicRequirements
                .GroupBy(x => x)
                .ToDictionary(g => g.Key, g => g.Count());

            foreach (var req in requiredResources)
            {
                ResourceType resource = req.Key;
                int requiredAmount = req.Value;

                int inProduction = faction.warehouse.GetValueOrDefault(resource, 0);
                int waitingProduction = faction.CountOutputsInProductionQueue(resource);
                int incomingHarvest = GetProjectedHarvest(faction, resource);
                int safeSupply = inProduction + waitingProduction + incomingHarvest;

                int inProductionLine = faction.CountInputsInProductionQueue(resource);
                int steadyStateDemand = GetProjectedConsumption(faction, resource);
                int totalDemand = inProductionLine + steadyStateDemand;

                // For example, warehouse 4, queued outputs 1 and harvest 2 give a supply of 7,
                // while queued inputs 2 and existing upkeep 3 give a demand of 5. The net of 2
                // then fails a need of 2 at margin 1.25, which requires 2.5.
                int netBalance = safeSupply - totalDemand;
                if (netBalance < requiredAmount * economicSafetyMargin)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Upkeep of the current force, one unit per matching entry in each recruit's
        /// periodicRequirements, over recruits in towns and in regiments that are not destroyed.
        /// </summary>
        private int GetProjectedConsumption(Faction faction, ResourceType resource)
        {
            int count = 0;
            foreach (Town town in faction.towns)
            {
                foreach (Recruit recruit in town.allRecruits)
                {
                    count += recruit.type.periodicRequirements.Count(r => r == resource);
                }
            }
            foreach (Party party in faction.parties)
            {
                foreach (Regiment regiment in party.regiments)
                {
                    if (regiment.IsDestroyed()) continue;
                    foreach (Recruit recruit in regiment.recruits)
                    {
                        count += recruit.type.periodicRequirements.Count(r => r == resource);
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Counts one per matching entry in the faction's harvest list.
        /// </summary>
        private int GetProjectedHarvest(Faction faction, ResourceType resource)
        {
            return faction.GetHarvests().Count(r => r == resource);
        }

        /// <summary>
        /// Only recruits whose type is a soldier are counted, so the target is compared against
        /// soldiers rather than all recruits.
        /// </summary>
        private int GetCurrentTotalMilitaryCount(Faction faction)
        {
            int total = 0;
            foreach (var town in faction.towns)
            {
                total += town.allRecruits.Count(r => r.type.isSoldier);
            }
            foreach (var party in faction.parties)
            {
                foreach (var regiment in party.regiments)
                {
                    if (!regiment.IsDestroyed())
                        total += regiment.recruits.Count(r => r.type.isSoldier);
                }
            }
            return total;
        }

        /// <summary>
        /// Each type's target is targetTotalSize * weight / (1 + total weight), and the candidate
        /// whose target most exceeds its current count wins. For example, with Infantry 2 and
        /// Archer 1 at target 9, the shares are 0.5 and 0.25 and the targets 4.5 and 2.25. With 3
        /// infantry and 1 archer the gaps are 1.5 and 1.25, so Infantry is picked.
        /// </summary>
        private RecruitType PickBestRecruitType(Faction faction, HashSet<Recruitment> candidates, int targetTotalSize)
        {
            RecruitType bestType = null;
            // Starting at float.MinValue lets the first candidate win even when every gap is
            // negative.
            float bestGap = float.MinValue;

            float totalWeight = _unitsToWeights.Sum(x => x.Value);

            Dictionary<RecruitType, int> currentCounts = new Dictionary<RecruitType, int>();
            // These counts include every recruit of the type, not only soldiers, across towns and
            // regiments that are not destroyed.
            foreach (var type in _unitsToWeights.Keys)
            {
                int inTowns = faction.CountRecruitsInTowns(type);
                int inArmies = 0;
                foreach (var p in faction.parties)
                    foreach (var r in p.regiments)
                        if (!r.IsDestroyed()) inArmies += r.recruits.Count(unit => unit.type == type);

                currentCounts[type] = inTowns + inArmies;
            }

            foreach (var candidate in candidates)
            {
                RecruitType type = candidate.outputRecruitType;

                float percentageNeeded = (_unitsToWeights[type] / (1 + totalWeight));
                float targetCount = targetTotalSize * percentageNeeded;

                int current = currentCounts.GetValueOrDefault(type, 0);
                float gap = targetCount - current;

                if (gap > bestGap)
                {
                    bestGap = gap;
                    bestType = type;
                }
                else if (gap == bestGap)
                {
                    // On an equal gap the higher weight wins. With equal weight the candidate met
                    // first in HashSet order stays.
                    if (bestType == null || _unitsToWeights[type] > _unitsToWeights.GetValueOrDefault(bestType, 0))
                        bestType = type;
                }
            }

            return bestType;
        }
    }
}
