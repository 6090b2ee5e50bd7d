/*
 * Runs configured spontaneous actions at turn begin, turn end and cycle end. Each hook goes
 * through the entries whose event type matches and whose trait conditions all match. For each such
 * entry it picks one random action ability and, if that ability yields a command, adds the command
 * to the shared command queue.
 */
using System.Collections.Generic;
using System.Linq;
using Aoiti.Parties;
using Aoiti.Traits;
using PrivaDex;
using UnityEngine;
using static Aoiti.Traits.TraitTransition;

[CreateAssetMenu(menuName = "GameCore/Abilities/new Spontaneous Pa.")]
public class SpontaneousBehaviourPassiveAbility : Ability, IBeginTurnAbility, IEndTurnAbility, ICycleEndAbility
{
    public List<SpontaneousActionInfo> spontaneousActions;
    public bool skipRestUponCall = true;

    public void OnBeginTurnAbility(Recruit thisRecruit, int traitAge)
    {
        TryPerformAllActions(thisRecruit, TraitTransitionWithEvent.EventType.OnTurnBegin);
    }

    public void OnEndTurnAbility(Recruit thisRecruit, int traitAge)
    {
        TryPerformAllActions(thisRecruit, TraitTransitionWithEvent.EventType.OnTurnEnd);
    }

    public void OnCycleEndAbility(Recruit thisRecruit, int traitAge)
    {
        TryPerformAllActions(thisRecruit, TraitTransitionWithEvent.EventType.OnCycleEnd);
    }

    private void TryPerformAllActions(Recruit thisRecruit, TraitTransitionWithEvent.EventType eventType)
    {
        foreach (SpontaneousActionInfo action in spontaneousActions)
        {
            if (action.eventType != eventType)
                continue;

            // An entry with no conditions passes, because All on an empty sequence is true.
            if (!action.conditions.All((TraitCondition x) => x.GetMatches(thisRecruit, out _) > 0))
                continue;

            ActionAbility actionAbility = action.actions.GetRandomItem();
            // If the chosen ability cannot produce a command, the loop moves on to the next entry
            // and does not retry another action of the same entry.
            if (actionAbility.GetCommand(thisRecruit, out var command, out var _, out var _, out var _))
            {
                TestMoveArmy.commandQueue.Enqueue(command);
                // With skipRestUponCall set, at most one command is enqueued per event.
                if (skipRestUponCall) return;
            }
        }
    }
}
