/*
 * Adds wagons and vessels to a faction each time it runs, then queues a logistics upgrade for each
 * of its towns at level 2 or below, but only once both counts reach at least 5.
 */
using UnityEngine;
using Aoiti.Factions;
using System.Threading.Tasks;

[CreateAssetMenu(menuName = "GameCore/AI/new simple logistics AI")]
public class SimpleAILogistics : AIBehaviour
{
    [Header("Cheating: add wagons and vessels per turn")]
    public float addWagonsPerTurn = 1;
    public float addVesselsPerTurn = 1;
    public override async Task Initiate(Faction faction)
    {
        // Add some wagons and vessels
        if (Random.value < addWagonsPerTurn)
        {
            // Below 1, the field is the chance of adding one; at 1 or more the roll always passes
            // and the truncated amount is added, so 2.7 adds 2.
            faction.wagonCount += addWagonsPerTurn < 1 ? 1 : (int)addWagonsPerTurn;
        }
        if (Random.value < addVesselsPerTurn)
        {
            faction.vesselCount += addVesselsPerTurn < 1 ? 1 : (int)addVesselsPerTurn;
        }

        if (faction.vesselCount < 5 || faction.wagonCount < 5) { return; }

        // Upgrade towns
        foreach (var town in faction.towns)
        {
            if (town.logistics.level <= 2)
            {
                // Only low towns are flagged, so upgrades stop above level 2.
                town.logistics.pendingLogisticLevelChange = 1;
            }
        }
    }
}
