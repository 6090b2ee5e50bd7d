using System.Threading.Tasks;
using UnityEngine;
using static TestMoveArmy;

namespace Aoiti.Factions
{
    [CreateAssetMenu(menuName = "GameCore/AI/ new ai behaviour")]
    public class AIBehaviour : ScriptableObject
    {
        
        static Faction activeFaction => GameManager.main.activePlayer;

        public virtual async Task Initiate(Faction faction)
        {
            await AwaitCommandQueue();
            TestMoveArmy.main.SendEndTurnCommand(faction);
        }

        /// <summary>
        /// Writes a line of the faction's AI reasoning to the log.
        /// </summary>
        protected static void AILog(Faction faction, string message)
        {
            Debug.Log($"[AI {(faction != null ? faction.name : "?")}] {message}");
        }

        protected static async Task AwaitCommandQueue()
        {
            while (commandQueue.Count > 0 || (activeCommand != null && activeCommand.isExecuting))
                await Task.Delay(1); // wait until resolved by Unity main thread
        }
    }
}
