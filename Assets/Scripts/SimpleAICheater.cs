using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.AI;

public class SimpleAICheater : AIBehaviour
{
    // AI has an advantage.
    // At the start of turn, any necessary supplies are summoned from the void.
    public SerializableDictionary<ResourceType, int> BonusResources;

    public override async Task Initiate(Faction faction)
    {
        foreach (var item in BonusResources)
        {
            if (faction.warehouse[item.Key] < item.Value)
            {
                faction.warehouse[item.Key] = item.Value;
            }
        }
    }
}
