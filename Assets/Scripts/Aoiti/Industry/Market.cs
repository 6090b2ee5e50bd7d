/*
 * Keeps a price per resource type and turns it into trade prices. Reading the price table for an
 * unseen resource creates a random entry. SetupInitialPricesRandomly fills prices from each
 * resource's own limits. RecalculatePrices moves each stored price toward a target derived from
 * warehouse stock across all factions. Buyers pay the regular price plus a relation-based charge,
 * or the black-market price when smuggled, which every shown write sets to double the regular
 * price.
 */
using Aoiti.Parties;
using UnityEngine;

using Aoiti.Factions;
using Aoiti.Maps;
using System;
using System.Linq;
using Aoiti.Diplomacy;

namespace Aoiti.Industry
{
    [Serializable]
    public class Market
    {
        [Serializable]
        public class MarketPrices : SerializableDictionaryBase<ResourceType, ResourcePrice, ResourcePrice>
        {
            private MinMaxInt priceLimits = new MinMaxInt(8, 34);
            public override ResourcePrice this[ResourceType key]
            {
                get
                {
                    // A missing key is not an error: reading it stores a new price from the fixed
                    // 8 to 34 range, whose int upper bound Random.Range excludes.
                    if (m_dict.TryGetValue(key, out var price)) return price;
                    var randomPrice = UnityEngine.Random.Range(priceLimits.min, priceLimits.max);
                    var priceNew = new ResourcePrice { regular = randomPrice, blackMarket = randomPrice * 2 };
                    m_dict[key] = priceNew;
                    return priceNew;
                }
                set
                {
                    m_dict[key] = value;
                }
            }

            protected override ResourcePrice GetValue(ResourcePrice[] storage, int i) => storage[i];

            protected override void SetValue(ResourcePrice[] storage, int i, ResourcePrice value) => storage[i] = value;
        }
        [Serializable]
        public struct ResourcePrice
        {
            public int regular;
            public int blackMarket;
            public int changeSinceLastTurn;
            public float pressure;

            public ResourcePrice(int regular, int blackMarket)
            {
                this.regular = regular;
                this.blackMarket = blackMarket;
                changeSinceLastTurn = 0;
                pressure = 0;
            }
        }
        public MarketPrices prices = new MarketPrices();
        public MinMaxInt PriceLimits = new MinMaxInt(8, 34);

        public int GetCurrentPriceFor(ResourceType res, Faction buyer, Faction seller, out int KDV, bool smuggled = false)
        {
            KDV = 0;
            if (!smuggled)
            {
                // The charge is a percentage of the regular price, set by the seller's trade
                // relation toward the buyer, or 10 with no entry. For example, regular 20 with
                // trade 15 gives 20*15*0.01 = 3, so the result is 23.
                KDV = (int)(prices[res].regular * (seller.relations.ContainsKey(buyer) ? (int)seller.relations[buyer].trade : 10) * .01f);
                return prices[res].regular + KDV;
            }
            return prices[res].blackMarket;
        }
        public int GetCurrentPriceFor(ResourceType res, Faction buyer, Town seller, out int KDV, bool smuggled = false)
        {
            KDV = 0;
            if (!smuggled)
            {
                // Same as the faction overload, but the percentage comes from the relations of the
                // town's owning faction.
                KDV = (int)(prices[res].regular * (seller.ownerFaction.relations.ContainsKey(buyer) ? (int)seller.ownerFaction.relations[buyer].trade : 10) * .01f);
                return prices[res].regular + KDV;
            }
            return prices[res].blackMarket;
        }

        [EasyButtons.Button]
        public void SetupInitialPricesRandomly(int seed = -1)
        {
            // Passing -1 keeps the current random state, and any other seed makes the generated
            // prices repeatable.
            if (seed != -1) UnityEngine.Random.InitState(seed);
            foreach (var res in GameManager.main.All.ResourceTypes)
            {
                var randomPrice = UnityEngine.Random.Range(res.priceLimits.min, res.priceLimits.max);
                prices[res] = new ResourcePrice { regular = randomPrice, blackMarket = randomPrice * 2 };
            }
        }
        public void RecalculatePrices(float lerpRatio = .1f)
        {
            var totalFactionCount = GameManager.main.allFactions.Count;
            // Keys are copied first because the loop writes back into prices. Only resources
            // already in the table are recalculated.
            foreach (var resource in prices.Keys.ToList())
            {
                var arr = GameManager.main.allFactions.Select(f => f.warehouse[resource]).ToArray();
                float summedArr = arr.Sum();
                // This is one minus the average stock per faction out of 100. With 4 factions
                // holding 200 in total, 1 - 200/400 = 0.5.
                var supplyRatio = 1 - summedArr / (totalFactionCount * 100f);
                var diversionRatio = StandardDeviation(arr) / 50f;
                // This term is 0 while the largest single stock is at most 60% of
                // Warehouse.MAX_LIMIT, and it rises to 0.8 at 100%.
                var monopolyRatio = Mathf.Clamp01(((summedArr > 0 ? (float)arr.Max() / Warehouse.MAX_LIMIT : 0) - .6f) * 2f);
                var pressure = .6f * supplyRatio + .4f * diversionRatio - .4f * monopolyRatio;
                // Pressure is not clamped, so the target can fall outside the resource's price
                // limits.
                var newPrice = resource.priceLimits.min + (resource.priceLimits.max - resource.priceLimits.min) * (pressure);
                var oldPrice = prices[resource].regular;
                var delta = newPrice - oldPrice;
                // The price moves a random part of the way toward the target and is then
                // truncated. With an old price of 20 and a target of 30, the result falls between
                // 20 and 30.
                var calculatedPrice = (int)(oldPrice + Mathf.Sign(delta) * UnityEngine.Random.Range(0f, Mathf.Abs(delta)));
                // The pressure field stores the gap to the target, not the pressure value computed
                // above.
                prices[resource] = new ResourcePrice
                {
                    regular = calculatedPrice,
                    blackMarket = calculatedPrice * 2,
                    changeSinceLastTurn = calculatedPrice - oldPrice,
                    pressure = delta
                };
            }
        }
        public static float StandardDeviation(int[] values)
        {
            if (values == null || values.Length == 0)
                return 0f;
            float mean = (float)values.Average();
            float sumOfSquaredDiffs = 0f;
            foreach (int value in values)
                sumOfSquaredDiffs += (value - mean) * (value - mean);
            // Dividing by the count gives the population standard deviation.
            return Mathf.Sqrt(sumOfSquaredDiffs / values.Length);
        }
    }
}
