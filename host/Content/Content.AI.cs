// The AI behaviours that the factions not played by a human run at the beginning of their turns.
using System.Collections.Generic;
using Aoiti.Factions;

namespace GameHost
{
    public static partial class Content
    {
        /// <summary>Ends the faction's turn once the command queue is empty.</summary>
        public static AIBehaviour passiveAI;
        /// <summary>For the playable factions: plays (with passiveAI) unless a human plays the faction in the hotseat.</summary>
        public static CompoundAIBehaviour playableFactionAI;

        [Part(50)]
        static void BuildAI()
        {
            passiveAI = Asset<AIBehaviour>("Passive AI");
            playableFactionAI = Asset<CompoundAIBehaviour>("Playable faction AI", ai =>
            {
                ai.skipIfFactionInHotseat = true;
                ai.AIBehaviours = new List<AIBehaviour> { passiveAI };
            });
        }
    }
}
