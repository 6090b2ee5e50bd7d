/*
 * For each of the faction's regiments that is not moving, queues upgrade-trait commands one at a
 * time with random picks, waiting for each to finish, until no upgrade command is offered or the
 * per-regiment cap is hit.
 */
using Aoiti.Factions;
using Aoiti.Parties;
using Aoiti.Parties.Commands;
using System.Threading.Tasks;
using UnityEngine;

namespace Aoiti.AI
{
    [CreateAssetMenu(menuName = "GameCore/AI/Upgrade Units Behaviour")]
    public class UpgradeUnitsAIBehaviour : AIBehaviour
    {
        [Tooltip("Max number of upgrade commands to issue per regiment per turn to prevent infinite loops if costs are zero.")]
        public int maxUpgradesPerRegiment = 3;

        public override async Task Initiate(Faction faction)
        {
            if (faction == null)
                return;

            foreach (var reg in Regiment.IterateAllRegiments(faction))
            {
                if (reg == null || reg.IsDestroyed() || reg.IsOnMove())
                    continue;

                int attempts = 0;
                bool success = true;

                // The loop ends when attempts reach maxUpgradesPerRegiment or when no upgrade
                // command is offered; with the default of 3, a regiment gets at most three
                // upgrades per turn.
                while (success && attempts < maxUpgradesPerRegiment)
                {
                    if (!AIBehaviourExtensions.GetAvailableCommandsForAI(reg).FirstOrNot(x => x.ability is UpgradeManagerActionAbility, out var page))
                        break;

                    var command = page.command as UpgradeManagerActionAbility.UpgradeTraitCommand;
                    command.pickRandomly = true;
                    TestMoveArmy.commandQueue.Enqueue(command);
                    // Waiting here means the next command lookup sees the regiment after this
                    // upgrade has been applied.
                    await AwaitCommandQueue();
                    attempts++;
                }
            }
            await Task.Yield();
        }
    }
}
