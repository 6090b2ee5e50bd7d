using Aoiti.AI;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Aoiti.Factions
{
    [CreateAssetMenu(menuName = "GameCore/AI/Maximize Labor AI Behaviour")]
    public class MaximizeLaborAIBehaviour : AIBehaviour
    {
        [Header("Configuration")]
        [Tooltip("A list of recruit types the AI is allowed to consider. If empty, it will consider any.")]
        public List<RecruitType> allowedRecruitments = new();

        public override async Task Initiate(Faction faction)
        {
            int currentWealth = faction.wealth;

            // Create a temporary model of the warehouse to simulate resource usage for this turn.
            var simulatedWarehouse = faction.warehouse.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // Iterate through all towns to set their recruitment protocol
            foreach (var town in faction.towns)
            {
                // If a town already has recruitment queued, skip it to avoid double execution or interfering.
                if (town.queuedRecruitment != null)
                {
                    continue;
                }

                var townRecruits = town.allRecruits;
                foreach (var recruitment in town.GetAvailableRecruitments())
                {
                    // Skip if this recruitment is not in the allowed list (only if the list is not empty)
                    if (allowedRecruitments.Any() && !allowedRecruitments.Contains(recruitment.outputRecruitType))
                    {
                        continue;
                    }

                    // Check if faction can afford this recruitment
                    if (currentWealth < recruitment.cost)
                    {
                        continue;
                    }

                    // Check if town has the input recruits
                    if (recruitment.inputRecruitType != null && !townRecruits.Any(r => r.type == recruitment.inputRecruitType))
                    {
                        continue;
                    }

                    // Check if raw materials are sufficient considering other towns' usage.
                    var groupedInputs = recruitment.inputs.GroupBy(r => r);
                    if (!groupedInputs.All(g => simulatedWarehouse.GetValueOrDefault(g.Key, 0) >= g.Count()))
                    {
                        continue; // Skip if not enough raw materials remain after accounting for previous towns.
                    }

                    // Simulate the recruitment per turn income requirement based on current + projected info
                    if (!IsSustainable(faction, recruitment))
                    {
                        continue; // Skip if this recruitment makes the faction's wealth or raw materials unstable in the long run.
                    }

                    // All conditions met, set the recruitment for this town
                    town.queuedRecruitment = recruitment;

                    // Reserve the cost and deduct the raw materials in our simulations
                    currentWealth -= recruitment.cost;
                    foreach (var grp in groupedInputs)
                    {
                        simulatedWarehouse[grp.Key] -= grp.Count();
                    }

                    // Move to the next town after successfully setting a recruit
                    break;
                }
            }

            // Apply
            await AwaitCommandQueue();
        }

        private bool IsSustainable(Faction faction, Recruitment recruitment)
        {
            var outRecruit = recruitment.outputRecruitType;
            var inRecruit = recruitment.inputRecruitType;

            if (outRecruit == null) return true;

            // Check long-term wealth
            int netWealthChange = faction.wealthChangesLastturn.Values.Sum();
            int wealthPressure = Mathf.Max(0, netWealthChange);
            if (wealthPressure < (outRecruit.periodicWage - (inRecruit != null ? inRecruit.periodicWage : 0)))
                return false;

            // Check long-term raw material requirements
            var extraRequirements = inRecruit != null
                ? outRecruit.periodicRequirements.Except(inRecruit.periodicRequirements)
                : outRecruit.periodicRequirements.AsEnumerable();
            if (!extraRequirements.Any()) return true;


            var currentConsumptions = faction.GetConsumptions();
            var currentHarvests = faction.GetHarvests();

            // Cache to store calculated net incomes for this turn
            var netIncomeCache = new Dictionary<ResourceType, int>();

            // Helper function to get net income of a resource, showing the net available resource if both consume and harvest equally
            Func<ResourceType, int> GetNetIncome = (resourceType) =>
            {
                if (netIncomeCache.TryGetValue(resourceType, out int cachedIncome))
                    return cachedIncome; // Return from cache if already calculated

                int harvests = currentHarvests.Count(r => r == resourceType);
                int consumptions = currentConsumptions.Count(r => r == resourceType);
                int outputsInQueue = faction.CountOutputsInProductionQueue(resourceType);
                int inputsInQueue = faction.CountInputsInProductionQueue(resourceType);

                int netIncome = harvests + outputsInQueue - consumptions - inputsInQueue;

                netIncomeCache[resourceType] = netIncome; // Cache the result
                return netIncome;
            };

            // Group extraRequirements by resource type
            var groupedRequirements = extraRequirements.GroupBy(r => r);
            foreach (var reqGroup in groupedRequirements)
            {
                var resourceType = reqGroup.Key;
                int requiredAmount = reqGroup.Count();

                int netIncome = GetNetIncome(resourceType);

                // If the net income is insufficient for the aggregated amount, check for available productions
                if (netIncome < requiredAmount)
                {
                    int deficitAmount = requiredAmount - netIncome;
                    var availableProductions = faction.availableProductions
                        .Where(p => p.outputs.Contains(resourceType)).ToList();

                    if (!availableProductions.Any())
                        return false; // No production available to meet the deficit

                    bool deficitMet = false;
                    for (int i = 0; i < deficitAmount; i++)
                    {
                        bool productionFound = false;

                        foreach (var production in availableProductions)
                        {
                            // Check if there are enough workers to queue this production
                            if (faction.availableLabor >= production.laborCost)
                            {
                                // Check if all inputs for this production are available
                                if (production.inputs.All(input => GetNetIncome(input) > 0))
                                {
                                    // Simulate production queue and input consumption
                                    foreach (var input in production.inputs)
                                    {
                                        netIncomeCache[input]--;
                                    }
                                    productionFound = true;
                                    break; // Exit the loop after finding a valid production
                                }
                            }
                        }

                        // If no valid production was found for one unit, stop checking this resource
                        if (productionFound)
                        {
                            deficitMet = true;
                        }
                        else
                        {
                            deficitMet = false;
                            break;
                        }
                    }

                    // If we couldn't meet the deficit, return false
                    if (!deficitMet)
                        return false;
                }
            }

            // If all extra requirements can be met within a turn, return true (sustainable)
            return true;
        }
    }

    [CreateAssetMenuAttribute(menuName = "GameCore/AI/Harmonize behaviour")]
    public class HarmonizeAIBehaviour : AIBehaviour
    {
        [Header("Recruitment Settings")]
        [Tooltip("The specific recruit types for Priests/Imams (e.g. Priest, Imam, Monk).")]
        public List<RecruitType> priestRecruitTypes = new();
        [Tooltip("Target ratio: 1 priest per N towns.")]
        public int townsPerPriest = 5;
        [Tooltip("Minimum population required in a town to recruit a priest.")]
        public int minTownPopForRecruit = 3;

        [Header("Religious Abilities")]
        public List<PreachReligionActionAbility> preachAbilities = new();
        public List<InquisitionActiveAbility> inquisitionAbilities = new();
        [Tooltip("Minimum Action Points required to attempt a religious action.")]
        public int minAPToAct = 30;
        [Tooltip("Max actions/moves per turn for religious units.")]
        public int maxReligiousStepsPerTurn = 2;
        [Tooltip("Indicates max distance of foreign towns to consider going to religious conversion.")]
        public int maxForeignTownSearchDistance = 10;

        [Header("Policing Settings")]
        [Tooltip("Traits that classify a town as having a crime problem (e.g., Rioting, Bandit).")]
        public List<Trait> crimeRelatedTraits = new();
        [Tooltip("Traits that a recruit must have to act as police (e.g., General, Peacemaker).")]
        public List<Trait> calmingTraits = new();
        [Tooltip("Minimum AP required to move for policing.")]
        public int minAPToPolice = 40;
        [Tooltip("Automatically select acting regiments")]
        public bool selectUnitUponCommand = true;

        private bool areUnitsSelectable = false;

        public override async Task Initiate(Faction faction)
        {
            if (faction == null) return;
            areUnitsSelectable = selectUnitUponCommand && GameManager.main.localPlayer == faction;

            HandleRecruitmentAndAssembly(faction);
            await HandleReligiousUnits(faction);
            await HandlePoliceActions(faction);
        }

        // ==========================================
        // 1. Recruitment & Assembling
        // ==========================================

        private void HandleRecruitmentAndAssembly(Faction faction)
        {
            if (priestRecruitTypes is null || priestRecruitTypes.Count == 0)
                return;

            var ownedTowns = faction.towns.ToList();
            if (ownedTowns.Count == 0) return;

            int targetPriestCount = Mathf.Max(1, ownedTowns.Count / Mathf.Max(1, townsPerPriest));
            int currentPriestCount = 0;

            // Count current priests in armies
            foreach (var reg in Regiment.IterateAllRegiments(faction))
            {
                if (reg.recruits.Any(r => r != null && !r.died && priestRecruitTypes.Contains(r.type)))
                    currentPriestCount++;
            }

            int priestsNeeded = targetPriestCount - currentPriestCount;
            if (priestsNeeded <= 0) return;

            // Assemble from towns
            foreach (var recType in priestRecruitTypes)
            {
                if (priestsNeeded <= 0) break;

                int available = faction.CountRecruitsInTowns(recType);
                if (available > 0)
                {
                    int assembled = faction.AssemblePartiesFromTowns(recType, priestsNeeded);
                    if (assembled > 0)
                    {
                        priestsNeeded -= assembled;
                    }
                }
            }

            // Set recruitment in towns
            if (priestsNeeded > 0)
            {
                for (int i = 0; i < priestsNeeded; i++)
                {
                    bool set = false;
                    foreach (var recType in priestRecruitTypes)
                    {
                        if (faction.SetRecruitmentSomewhere(recType, minTownPop: minTownPopForRecruit))
                        {
                            set = true;
                            break; // Placed a priest, move to next one needed
                        }
                    }

                    if (!set) break; // No more towns with materials to recruit these specific priests
                }
            }
        }

        // ==========================================
        // 2. Harmonize Core Logic
        // ==========================================

        private async Task HandleReligiousUnits(Faction faction)
        {
            var religiousRegiments = new HashSet<Regiment>();

            foreach (var ability in preachAbilities)
                faction.GetRegimentsWithActionAbility(ability).ToList()
                    .ForEach(r => religiousRegiments.Add(r));
            
            foreach (var ability in inquisitionAbilities)
                faction.GetRegimentsWithActionAbility(ability).ToList()
                    .ForEach(r => religiousRegiments.Add(r));

            var processedRegiments = new HashSet<Regiment>();

            foreach (var reg in religiousRegiments)
            {
                if (reg == null || reg.IsDestroyed() || processedRegiments.Contains(reg))
                    continue;

                // Ensure we don't manage moving troops
                if (reg.IsOnMove())
                    continue;

                processedRegiments.Add(reg);

                int stepsThisTurn = maxReligiousStepsPerTurn;

                while (stepsThisTurn > 0 && reg != null && !reg.IsDestroyed() && reg.availableMinActionPoints >= minAPToAct)
                {
                    stepsThisTurn--;

                    // Try local action
                    if (!await TryActLocally(reg))
                    {
                        // Try to move to a better target
                        if (!await TryMoveToTarget(faction, reg))
                        {
                            break; // Stuck, wasted unit or nothing to do
                        } else
                        {
                            break;
                        }
                    }
                }
            }
        }

        private async Task<bool> TryActLocally(Regiment reg)
        {
            // Try Preach
            foreach (var ability in preachAbilities)
            {
                if (reg.RegimentHasAbility(ability))
                {
                    if (reg.TryIssueActionCommand(ability))
                    {
                        await TestMoveArmy.AwaitCommandQueue();
                        return true;
                    }
                }
            }

            // Try Inquisition
            foreach (var ability in inquisitionAbilities)
            {
                if (reg.RegimentHasAbility(ability))
                {
                    if (reg.TryIssueActionCommand(ability))
                    {
                        await TestMoveArmy.AwaitCommandQueue();
                        return true;
                    }
                }
            }

            return false;
        }

        private async Task<bool> TryMoveToTarget(Faction faction, Regiment reg)
        {
            Town bestTown = null;
            float bestScore = -1f;

            // Collect all candidates: First, our own towns (to consolidate and defend)
            var candidates = new List<Town>();
            if (faction.towns != null)
                candidates.AddRange(faction.towns);

            // Second, foreign visited towns (to convert)
            if (Town.allTowns != null && faction.perceptedMap != null)
            {
                foreach (var kvp in Town.allTowns)
                {
                    var town = kvp.Value;
                    if (town == null) continue;
                    if (town.ownerFaction == faction) continue; // Already checked above

                    // Check if this town was visited
                    if (faction.perceptedMap.visitedMap.Contains(town.locatedCell))
                    {
                        candidates.Add(town);
                    }
                }
            }

            // Evaluate candidates
            foreach (var town in candidates)
            {
                if (town == null) continue;

                int dist = Map.GetTileDistance(reg.locatedCell, town.locatedCell);
                if (dist <= 0) continue;

                float score = 0f;
                bool isOwnTown = town.ownerFaction == faction;

                // If not own town, skip too distant foreign towns
                if (!isOwnTown && dist > maxForeignTownSearchDistance) continue;

                // Calculate how many new converts this regiment could add
                foreach (var recruit in reg.recruits)
                {
                    if (recruit == null || recruit.died) continue;

                    // Check preach abilities
                    foreach (var ability in preachAbilities)
                    {
                        if (!recruit.allAbilities.Contains(ability)) continue;
                        if (!ability.GetReligion(recruit, out var religion)) continue;

                        int newConverts = 0;
                        if (ability.convertibleReligions != null)
                        {
                            foreach (var targetRecruit in town.allRecruits)
                            {
                                if (targetRecruit == null || targetRecruit.died) continue;

                                bool targetIsConvertible = targetRecruit.allTraits.Any(t => ability.convertibleReligions.traits.Contains(t));
                                bool targetHasReligion = targetRecruit.allTraits.Contains(religion);

                                if (targetIsConvertible && !targetHasReligion)
                                {
                                    newConverts++;
                                }
                            }
                        }

                        if (newConverts > 0)
                        {
                            float baseScore = newConverts * 1.0f;
                            if (isOwnTown) baseScore += 1000f; // Priority to secure & consolidate our own towns

                            score += baseScore;
                        }
                    }
                }

                // For Inquisition abilities:
                if (isOwnTown)
                {
                    foreach (var inqAbility in inquisitionAbilities)
                    {
                        if (reg.RegimentHasAbility(inqAbility) && inqAbility.requiresMajority)
                        {
                            // Add a small bonus so it goes preaching its religion first
                            if (score > 0 && score < (town.population / 2))
                            {
                                score += 5f; // Roughly simulate the faith gain to help it be majority if needed
                            }
                        }
                    }
                }

                if (score > bestScore)
                {
                    // Check path traversability roughly
                    if (MoveCommand.IsAvailable(reg, town.locatedCell, true))
                    {
                        bestScore = score;
                        bestTown = town;
                    }
                }
            }

            if (bestTown != null)
            {
                var target = bestTown.locatedCell;
                var cell = reg.FindReachableTargetCell(target);

                if (cell != reg.locatedCell)
                {
                    // Move towards the target
                    if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = reg;
                    TestMoveArmy.commandQueue.Enqueue(new MoveCommand(reg, cell, false));
                    await TestMoveArmy.AwaitCommandQueue();
                    return true;
                }
            }

            return false;
        }

        // ==========================================
        // 3. Policing
        // ==========================================

        private async Task HandlePoliceActions(Faction faction)
        {
            if (crimeRelatedTraits.Count == 0 || calmingTraits.Count == 0) return;

            // Find towns with crime problems
            var crimeTowns = new List<Town>();
            foreach (var town in faction.towns)
            {
                var townTraits = town.GetTraitsInTownAsSet(true, false);
                if (townTraits.Intersect(crimeRelatedTraits).Any())
                {
                    crimeTowns.Add(town);
                }
            }

            if (crimeTowns.Count == 0) return;

            // Find idle regiments that have a trait acting as police
            var policeRegiments = new List<Regiment>();
            foreach (var reqTrait in calmingTraits)
            {
                var regsWithTrait = faction.GetRegimentsWithTrait(reqTrait);
                policeRegiments.AddRange(regsWithTrait);
            }
            policeRegiments = policeRegiments.Distinct().Where(r => r != null && !r.IsDestroyed() && r.availableMinActionPoints >= minAPToPolice && !r.IsOnMove()).ToList();

            // Assign a police unit to crime towns
            var usedPolices = new HashSet<Regiment>();
            foreach (var town in crimeTowns)
            {
                // Is there a police regiment in or near the town?
                bool hasPolice = false;
                foreach (var reg in town.locatedCell.GetRegimentsInRange(1, faction.perceptedMap))
                {
                    if (policeRegiments.Contains(reg))
                    {
                        hasPolice = true;
                        usedPolices.Add(reg);
                        break;
                    }
                }

                // If no police, find closest unused idle police unit to go to this town
                if (!hasPolice)
                {
                    Regiment bestPolice = null;
                    int bestDist = int.MaxValue;

                    foreach (var reg in policeRegiments)
                    {
                        if (usedPolices.Contains(reg)) continue;

                        int dist = Map.GetTileDistance(reg.locatedCell, town.locatedCell);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            bestPolice = reg;
                        }
                    }

                    if (bestPolice != null)
                    {
                        usedPolices.Add(bestPolice);
                        var cell = bestPolice.FindReachableTargetCell(town.locatedCell);
                        // If cell != bestPolice.locatedCell, we issue move
                        if (cell != bestPolice.locatedCell)
                        {
                            if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = bestPolice;
                            TestMoveArmy.commandQueue.Enqueue(new MoveCommand(bestPolice, cell, false));
                            await TestMoveArmy.AwaitCommandQueue();
                        }
                    }
                }
            }
        }
    }
}
