using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Aoiti.Industry;
using UnityEngine;
using Aoiti.Techs;

namespace Aoiti.Factions
{
    [CreateAssetMenu(menuName = "GameCore/AI/Research AI Behaviour")]
    public class ResearchAIBehaviour : AIBehaviour
    {
        [Min(0)]
        public float researchesPerTurn = 1f;

        List<TechNode> availableTechs = new();

        public override async Task Initiate(Faction faction)
        {
            if (faction == null)
                return;

            if (faction.techtree == null ||
                faction.discoveredTechs == null ||
                faction.warehouse == null ||
                GameManager.main == null)
            {
                return;
            }

            var bookType = GameManager.main.All.bookType;
            var artworkType = GameManager.main.All.artworkType;
            if (bookType == null || artworkType == null)
                return;

            await Task.Yield(); // queue AI move into Unity's main thread


            int researchCount = GetResearchCountForThisTurn();
            for (int i = 0; i < researchCount; i++)
            {
                if (!TryResearchRandomAffordableTech(faction))
                    break;
            }
        }

        /// <summary>
        /// Determines how many researches should be performed this turn, based on:
        /// - researchesPerTurn (can be a fractional value)
        /// - randomness for fractional values
        /// </summary>
        private int GetResearchCountForThisTurn()
        {
            if (researchesPerTurn <= 0f)
                return 0;

            if (researchesPerTurn < 1f)
            {
                // Probability of researching, e.g. 0.25 => 25% chance per turn.
                return Random.value < researchesPerTurn ? 1 : 0;
            }

            // For values >= 1, attempt the whole-number part of researchesPerTurn.
            return Mathf.FloorToInt(researchesPerTurn);
        }

        /// <summary>
        /// Picks a random available tech that we can afford (considering current
        /// discoveredTechs and warehouse), and immediately researches it.
        /// </summary>
        /// <returns>True if a tech was researched, false otherwise.</returns>
        bool TryResearchRandomAffordableTech(Faction faction)
        {
            faction.techtree.GetAvailableTechs(faction.discoveredTechs, ref availableTechs);

            var researchable = availableTechs
                .Where(node => CanResearch(faction, node))
                .ToList();

            if (researchable.Count == 0)
                return false;

            var chosen = researchable[Random.Range(0, researchable.Count)];
            Research(faction, chosen);
            return true;
        }

        /// <summary>
        /// Returns true if the faction can afford the given tech node.
        /// </summary>
        bool CanResearch(Faction faction, TechNode techNode)
        {
            if (techNode == null || techNode.tech == null)
                return false;

            var bookType = GameManager.main.All.bookType;
            var artworkType = GameManager.main.All.artworkType;

            return faction.warehouse[bookType] >= techNode.bookCost &&
                   faction.warehouse[artworkType] >= techNode.artworkCost;
        }

        /// <summary>
        /// Pays the costs, discovers the tech and applies the tech node.
        /// </summary>
        void Research(Faction faction, TechNode techNode)
        {
            var bookType = GameManager.main.All.bookType;
            var artworkType = GameManager.main.All.artworkType;

            faction.warehouse[bookType] -= techNode.bookCost;
            faction.warehouse[artworkType] -= techNode.artworkCost;

            faction.discoveredTechs.Add(techNode.tech);
            techNode.ApplyTechNode(faction);
        }
    }
}
