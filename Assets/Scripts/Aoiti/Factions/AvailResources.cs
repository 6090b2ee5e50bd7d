/*
 * Caches what a faction can still spend per resource type: the first read of a type works it out
 * from the warehouse and queued inputs and stores it, and later reads reuse the stored number.
 */
using Aoiti.Industry;
using System.Collections.Generic;

namespace Aoiti.Factions
{
    public class AvailResources : Dictionary<ResourceType, int>
    {
        private Faction faction;
        public AvailResources(Faction faction) => this.faction = faction;

        public new int this[ResourceType rt]
        {
            get
            {
                if (TryGetValue(rt, out int value))
                    return value;

                int warehouse = faction.warehouse.GetValueOrDefault(rt);
                int production = faction.CountInputsInProductionQueue(rt);
                int recruits = faction.CountInputsInRecruitmentQueue(rt);
                // For example, warehouse 10, production inputs 3 and recruitment inputs 2 give 5;
                // nothing clamps the result, so it can go negative.
                int availableAmount = warehouse - production - recruits;

                this[rt] = availableAmount;
                return availableAmount;
            }
            set => base[rt] = value;
        }
    }
}
