/*
 * Keeps an integer amount per resource type. Writes through the indexer are floored at zero and,
 * when the deposit-limit flag is set, capped at a shared static limit plus a per-instance bonus.
 * Reading a missing key stores and returns zero. Consume and Stock both go through the indexer, so
 * they get the same clamping. Bulk consume checks every amount before it subtracts any.
 */
using Aoiti.Industry;
using System.Linq;
using UnityEngine;

namespace Aoiti.Factions
{
    [System.Serializable]
    public class Warehouse : SerializableDictionaryBase<ResourceType, int, int>
    {
        /// <summary>
        /// Static, so SetMax changes the cap for every warehouse at once.
        /// </summary>
        [SerializeField]
        public static int MAX_LIMIT { get; protected set; } = 100;

        [SerializeField]
        private bool limitAtDeposit;

        public int bonus_limit = 0;
        /// <summary>
        /// Example: MAX_LIMIT 100 with bonus_limit 20 gives 120.
        /// </summary>
        public int max_limit => MAX_LIMIT + bonus_limit;
        
        public void LimitAtMax()
        {
            // Keys are copied first so the loop is not enumerating the dictionary it writes to.
            foreach (var key in Keys.ToList())
                this[key] = Mathf.Clamp(this[key], 0, max_limit);
        }

        public void SetMax(int max)
        {
            if (MAX_LIMIT > max)
                Debug.LogWarning("The warehouse size has shrunk!");
            MAX_LIMIT = max;
        }

        #region Overriden Methods
        public override int this[ResourceType key] {
            get {
                if(m_dict.TryGetValue(key, out int out_amount))
                    return out_amount;

                // A lookup adds a zero entry, so even HasAll or Consume checks grow the key set.
                m_dict[key] = 0;

                return 0;
            }
            set {
                // Example with max_limit 100: writing 130 stores 100 with the flag and 130 without
                // it, while -5 stores 0 either way.
                if(limitAtDeposit)
                    ((System.Collections.Generic.IDictionary<ResourceType, int>)m_dict)[key] = Mathf.Clamp(value, 0, max_limit);
                else
                    ((System.Collections.Generic.IDictionary<ResourceType, int>)m_dict)[key] = Mathf.Max(0, value);
            }
        }

        protected override int GetValue(int[] storage, int i) { return storage[i]; }

        protected override void SetValue(int[] storage, int i, int value)
        {
            if (limitAtDeposit)
                storage[i] = Mathf.Clamp(value, 0, max_limit);
            else
                storage[i] = Mathf.Max(value, 0);
        }
        #endregion

        public bool HasAll(System.Collections.Generic.IDictionary<ResourceType, int> resources, out ResourceType lacking)
        {
            // Stays null on success; on failure it holds the first short resource in enumeration
            // order.
            lacking = null;
            foreach (var resource in resources)
                if (this[resource.Key] < resource.Value)
                {
                    lacking = resource.Key;
                    return false;
                }
            return true;
        }

        public bool Consume(ResourceType resource, int amount)
        {
            if (this[resource] >= amount)
            {
                this[resource] -= amount;
                return true;
            }
            return false;
        }

        public bool Consume(System.Collections.Generic.IDictionary<ResourceType, int> resources)
        {
            // All-or-nothing: if any resource is short, nothing is subtracted.
            if (resources.All(x => this[x.Key] >= x.Value))
            {
                foreach (var x in resources) this[x.Key] -= x.Value;
                return true;
            }
            return false;
        }

        public bool Stock(ResourceType resource, int amount)
        {
            // Always returns true; with the limit flag, 90 plus 30 under a cap of 100 stores 100
            // and the excess is lost.
            this[resource] += amount;
            return true;
        }

        public bool Stock(System.Collections.Generic.IDictionary<ResourceType, int> resources)
        {
            foreach (var x in resources) this[x.Key] += x.Value;
            return true;
        }
    }
}
