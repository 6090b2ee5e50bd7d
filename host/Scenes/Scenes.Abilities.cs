// Scene 1: the capitals of the playable nations train the agents of the actions on towns and on land (missionary, diplomat, botanist;
// the explorer and the soldier are trained already, and the settler is hired by a soldier, Content.Abilities).
using Aoiti.Factions;

namespace GameHost
{
    public static partial class Scenes
    {
        [Part(31)]
        static void GameAbilityRecruitments()
        {
            foreach (Faction nation in playableFactions)
            {
                nation.capitalRecruitments.AddRange(new[] { Content.trainMissionary, Content.trainDiplomat, Content.trainBotanist });
            }
        }
    }
}
