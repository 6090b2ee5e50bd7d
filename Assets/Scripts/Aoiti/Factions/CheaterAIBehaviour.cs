/*
 * Moves warehouse stock from the faction's most plentiful resource into scarce ones, one unit at a
 * time, using configured weights to choose the scarce resource. Initiate runs a number of rounds
 * scaled by the faction's total town population. When nothing is plentiful enough to trade, it
 * grants units from a small free budget instead. PickAndStockRandomly and
 * GetRandomWeightedResource only consider resources below maxAmountForStocking.
 */
using Aoiti.Industry;
using Aoiti.Maps;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Aoiti.Factions
{
    [CreateAssetMenu(menuName = "GameCore/AI/Resource Redistributor AI Behaviour")]
    public class CheaterAIBehaviour : AIBehaviour
    {
        [Header("This many iterations are done for exchanging resources. Higher it is, more low resources are stocked. INCREASE FOR HIGHER DIFICULTY")]
        public int populationPerRedistribution = 2;
        public int minRedistributionAmount = 5;
        [Header("Max stocked resource amount necessary to stock")]
        public int maxAmountForStocking = 6;
        /// <summary>
        /// Only resources listed here can be stocked by redistribution, and each one's chance is
        /// proportional to its weight.
        /// </summary>
        public SerializableDictionary<ResourceType, int> redistributionWeights = new SerializableDictionary<ResourceType, int>();
        [Header("Min stocked resource amount necessary to exchange")]
        public int minAmountForTrading = 10;
        [Header("If minAmountForTrading is not met, some free resources will be given")]
        public int freeResourceUponExhaustion;


        public override async Task Initiate(Faction faction)
        {
            if (faction == null)
            {
                await Task.Yield();
                return;
            }

            // The free budget is copied, so it resets on every Initiate call.
            int freeResource = freeResourceUponExhaustion;
            // Example: towns with 30 total population and populationPerRedistribution 2 give 15
            // rounds, while 6 population gives 3, which is raised to the minimum of 5.
            for (int a = Mathf.Max(minRedistributionAmount, faction.towns.Sum(t => t.population) / populationPerRedistribution); a > 0; a--)
            {
                ResourceType highestValueResourceKey = null;
                int highestValue = -1;
                // On ties, the first entry in enumeration order keeps the lead because the
                // comparison is strict.
                foreach (KeyValuePair<ResourceType, int> kvp in faction.warehouse)
                {
                    if (kvp.Value > highestValue)
                    {
                        highestValue = kvp.Value;
                        highestValueResourceKey = kvp.Key;
                    }
                }
                if (highestValueResourceKey != null && highestValue > minAmountForTrading)
                {
                    // One unit is consumed only when a unit was actually stocked, so the warehouse
                    // total stays the same.
                    if (PickAndStockRandomly(faction) != null)
                        faction.warehouse.Consume(highestValueResourceKey, 1);
                }
                else if (freeResource > 0)
                {
                    --freeResource;
                    // The budget is spent even if no resource is eligible and nothing is stocked.
                    PickAndStockRandomly(faction);
                }
            }
            await Task.Yield();
        }

        private ResourceType PickAndStockRandomly(Faction faction)
        {
            var pickedResourceType = GetRandomWeightedResource(faction);
            if (pickedResourceType != null)
            {
                faction.warehouse.Stock(pickedResourceType, 1);
                return pickedResourceType;
            }
            return null;
        }

        private ResourceType GetRandomWeightedResource(Faction faction)
        {
            if (redistributionWeights == null || redistributionWeights.Count == 0) return null;

            var eligibleItems = redistributionWeights
                .Where(item => faction.warehouse.GetValueOrDefault(item.Key, 0) < maxAmountForStocking)
                .ToDictionary(item => item.Key, item => item.Value);

            if (eligibleItems.Count == 0) return null;

            int totalWeight = eligibleItems.Values.Sum();

            // When all weights are zero, the first eligible resource is always chosen.
            if (totalWeight <= 0) return eligibleItems.Keys.FirstOrDefault();

            // Example: weights A=3 and B=1 give a total of 4. A roll of 0–2 lands on A and a roll
            // of 3 lands on B.
            int randomWeight = Random.Range(0, totalWeight);

            foreach (var kvp in eligibleItems)
            {
                if (randomWeight < kvp.Value)
                {
                    return kvp.Key;
                }
                randomWeight -= kvp.Value;
            }

            // This key is returned if the walk ends without any match.
            return eligibleItems.Keys.LastOrDefault();
        }
    }
}
