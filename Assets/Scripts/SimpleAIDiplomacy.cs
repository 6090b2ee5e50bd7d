using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;

/// <summary>
/// Simple AI behavior script for diplomacy.
/// </summary>
[CreateAssetMenu(menuName = "GameCore/AI/new simple diplomacy AI")]
public class SimpleAIDiplomacy : AIBehaviour
{
    public int minThreatToFear;
    public int maxThreatToPeace;
    public override async Task Initiate(Faction faction)
    {
        // For civilians overriding behvaiour via "AIBehaviour" scriptable object, just do nothing.
        if (faction == GameManager.main.civilianState || faction == GameManager.main.freeState) { return; }

        // This faction's diplomacy settings
        foreach (var relation in faction.relations)
        {
            // Don't messs with Null factions.
            if (relation.Key == GameManager.main.civilianState || relation.Key == GameManager.main.freeState) { continue; }

            // Calculate the threat/opportunity imposed by this other faction
            int threat = ThreatCalculator(faction, relation.Key);

            foreach (var proposal in relation.Value.awaitingProposals.ToList())
            {
                if (threat > minThreatToFear) { proposal.Accept(); }
            }
        }
    }

    /// <summary>
    /// Evaluates the factions based on military and non-military factors.
    /// Doing it from perspective of #thisFaction
    /// </summary>
    public int ThreatCalculator(Faction thisFaction, Faction otherFaction, int townFactor = 10)
    {
        // Town number
        int otherTownsSum = otherFaction.towns.Count();
        int thisTownsSum = thisFaction.towns.Count();
        
        // Army Power
        int otherArmySum = otherFaction.parties.Sum(x => x.regiments.Sum(y => y.recruits.Sum(z => z.expectedStrength)));
        int thisArmySum = thisFaction.parties.Sum(x => x.regiments.Sum(y => y.recruits.Sum(z => z.expectedStrength)));

        // Distance between capitals
        int distance = Map.GetTileDistance(thisFaction.CapitalTown.locatedCell, otherFaction.CapitalTown.locatedCell);

        // Overall Threat Score. Larger means the other faction is more likely to be dangerous.
        int otherScore = otherArmySum + otherTownsSum * townFactor;
        int thisScore = thisArmySum + thisTownsSum * townFactor;
        return otherScore * otherScore / thisScore / distance;
    }
}
