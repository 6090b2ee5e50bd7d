/*
 * Plans an AI faction's production queue for one turn. It may first clear the queue, using
 * separate switches for hotseat and AI factions. It then builds a simulated resource tally from
 * the faction plus harvests and trade balance, and caps queued labor at a fraction of the
 * faction's labor. Essential needs come first: each consumed unit either reserves projected stock
 * or queues the best-ranked production that makes it. Then, if enabled, surplus production
 * repeatedly tops up the lowest stocks below a target level. Every queued production subtracts its
 * inputs from the tally, so later choices see them as spent.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aoiti.Industry;
using Aoiti.Parties;
using Aoiti.Maps;
using Aoiti.Types;
using System.Threading.Tasks;
using Aoiti.Diplomacy;
using Aoiti.AI;

namespace Aoiti.Factions
{
    [CreateAssetMenu(menuName = "GameCore/AI/Production AI Behaviour")]
    public class ProductionAIBehaviour : AIBehaviour
    {
        [Header("Labor Settings")]
        [Range(0, 1)] public float allocatedLaborFraction = 0.5f;

        [Header("Stock Settings")]
        [Range(0, 1)] public float targetStockFraction = 0.5f;
        [Min(0)] public int minimumStockToKeepForSurplusProduction = 3;

        [Header("Priority order of essential and non-essential resources")]
        public List<ResourceType> essentialPriorities = new List<ResourceType>();
        public List<ResourceType> nonEssentialPriorities = new List<ResourceType>();

        public bool emptyProductionQueueForAIPlayer = true;
        public bool emptyProductionQueueForHotseatPlayer = false;

        /// <summary>
        /// The planning runs synchronously; the method then awaits AwaitCommandQueue before
        /// completing.
        /// </summary>
        public override async Task Initiate(Faction faction)
        {
            InitiateSync(faction);
            await AwaitCommandQueue();
        }

        public void InitiateSync(Faction faction)
        {
            // Hotseat factions and AI factions each have their own switch for clearing the queue
            // before planning.
            if (GameManager.main.hotseatFactions.Contains(faction))
            {
                if (emptyProductionQueueForHotseatPlayer)
                    faction.EmptyProductionQueue();
            }
            else
            {
                if (emptyProductionQueueForAIPlayer)
                    faction.EmptyProductionQueue();
            }

            // The labor fraction used below is the faction's own automatedLaborFraction.
            float allocatedLaborFraction = faction.automatedLaborFraction;
            AvailResources simulatedResources = new AvailResources(faction);

            // Harvests add one per entry, and each resource's trade balance value is added to the
            // tally.
            ApplyIncomingResources(faction, simulatedResources);

            // The cap is floored, so 13 labor at 0.5 gives a cap of 6.
            int laborCap = Mathf.FloorToInt(faction.GetLaborCount() * allocatedLaborFraction);
            if (laborCap < 0) return;

            if (faction.automateEssentialProduction)
            {
                // Each consumed unit becomes one entry, ordered by its position in
                // essentialPriorities. Unlisted resources sort last, and OrderBy keeps entries
                // with equal rank in their original order.
                var projectedEssentials = faction.GetConsumptions()
                    .Select(need => new { NeedType = need })
                    .OrderBy(x => GetPriorityIndex(essentialPriorities, x.NeedType));

                foreach (var needInfo in projectedEssentials)
                {
                    // Projected stock already covers this need, so one unit is reserved from the
                    // tally. The next entry for the same resource then sees one less.
                    if (GetProjectedResourceCount(faction, simulatedResources, needInfo.NeedType) > 0)
                    {
                        simulatedResources[needInfo.NeedType]--;
                        continue;
                    }

                    // These are the productions that make this need, best-ranked output first and
                    // then cheapest labor. The first one that fits the cap and its inputs is
                    // queued.
                    var relevantProductions = faction.availableProductions
                        .Where(p => p.outputs.Contains(needInfo.NeedType))
                        .OrderBy(p => GetEssentialProductionPriorityScore(p))
                        .ThenBy(p => p.laborCost);

                    foreach (var p in relevantProductions)
                    {
                        if (TryQueueProduction(faction, p, simulatedResources, laborCap))
                            break;
                    }
                }
            }

            if (faction.automateNonEssentialProduction)
            {
                // Resources whose projected count is below this share of Warehouse.MAX_LIMIT are
                // candidates for top-up.
                float stockTarget = Warehouse.MAX_LIMIT * targetStockFraction;
                bool didQueueSomething;

                // Each pass queues at most one production and then rebuilds the list, so the next
                // choice sees the updated tally and queue. The loop stops when a pass queues
                // nothing or queued labor reaches the cap.
                do
                {
                    didQueueSomething = false;
                    // Lowest projected stock comes first, lightly reordered by LightShuffle.
                    var projectedNonEssentials = GameManager.main.All.ResourceTypes
                        .Select(r => new { Type = r, Projected = GetProjectedResourceCount(faction, simulatedResources, r) })
                        .Where(x => x.Projected < stockTarget)
                        .OrderBy(x => x.Projected)
                        .ToList()
                        .LightShuffle(2);

                    foreach (var res in projectedNonEssentials)
                    {
                        var bestProductions = faction.availableProductions
                            .Where(p => p.outputs.Contains(res.Type))
                            .OrderBy(p => GetNonEssentialProductionPriorityScore(p))
                            .ToList()
                            .LightShuffle(2);

                        foreach (var p in bestProductions)
                        {
                            if (TryQueueSurplusProduction(faction, p, simulatedResources, laborCap))
                            {
                                didQueueSomething = true;
                                break;
                            }
                        }
                        if (didQueueSomething) break;
                    }
                } while (didQueueSomething && faction.GetLaborInProductionQueue() < laborCap);
            }
        }

        void ApplyIncomingResources(Faction faction, AvailResources resources)
        {
            foreach (var harvest in faction.GetHarvests()) resources[harvest]++;
            var tradeBalance = faction.CountTradeBalance(true);
            foreach (var trade in tradeBalance) resources[trade.Key] += trade.Value;
        }

        /// <summary>
        /// The tally plus outputs already waiting in the queue.
        /// </summary>
        int GetProjectedResourceCount(Faction faction, AvailResources resources, ResourceType resource)
        {
            return resources[resource] + faction.CountOutputsInProductionQueue(resource);
        }

        /// <summary>
        /// Unlisted resources get int.MaxValue, so they sort after every listed one.
        /// </summary>
        int GetPriorityIndex(List<ResourceType> priorities, ResourceType resource)
        {
            int idx = priorities.IndexOf(resource);
            return idx < 0 ? int.MaxValue : idx;
        }

        /// <summary>
        /// A production ranks by its best-ranked output.
        /// </summary>
        int GetEssentialProductionPriorityScore(Production prod)
        {
            return prod.outputs.Min(o => GetPriorityIndex(essentialPriorities, o));
        }

        int GetNonEssentialProductionPriorityScore(Production prod)
        {
            return prod.outputs.Min(o => GetPriorityIndex(nonEssentialPriorities, o));
        }

        int GetInputVersatilityScore(Faction faction, Production prod)
        {
            int score = 0;
            foreach (ResourceType input in prod.inputs)
            {
                score += faction.availableProductions.Count(p => p.inputs.Contains(input));
            }
            return score;
        }

        /// <summary>
        /// Rejects the production when it would push queued labor past the cap or when any input is
        /// not above zero in the tally. Inputs are subtracted only after the faction accepts it
        /// into the queue.
        /// </summary>
        bool TryQueueProduction(Faction faction, Production prod, AvailResources sim, int laborCap)
        {
            if (faction.GetLaborInProductionQueue() + prod.laborCost > laborCap) return false;
            if (!prod.inputs.All(i => sim[i] > 0)) return false;
            if (faction.AddToQueueIfPossible(prod))
            {
                foreach (var input in prod.inputs) sim[input]--;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Also requires at least minimumStockToKeepForSurplusProduction of each input to remain
        /// after use. For example, with a minimum of 3 and a recipe using 2 iron, a tally of 5
        /// leaves 3 and passes, while a tally of 4 leaves 2 and fails.
        /// </summary>
        bool TryQueueSurplusProduction(Faction faction, Production prod, AvailResources sim, int laborCap)
        {
            if (faction.GetLaborInProductionQueue() + prod.laborCost > laborCap) return false;

            // Ensure consuming the inputs does not drop stock below the amount to keep
            foreach (var input in prod.inputs.Distinct())
            {
                int need = prod.inputs.Count(i => i == input);
                if (sim[input] - need < minimumStockToKeepForSurplusProduction) return false;
            }

            if (faction.AddToQueueIfPossible(prod))
            {
                foreach (var input in prod.inputs) sim[input]--;
                return true;
            }

            return false;
        }
    }
}
