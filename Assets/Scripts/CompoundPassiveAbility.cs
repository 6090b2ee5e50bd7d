/*
 * Runs a group of nested end-of-turn and end-of-cycle abilities for a recruit only when its trait
 * conditions allow, passing the same recruit and trait age straight through to each one in array
 * order.
 */
using Aoiti.Parties;
using Aoiti.Religion;
using Aoiti.Traits;
using Aoiti.Traits.Goals;
using SimplejSON;
using System;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;


public class CompoundPassiveAbility : Ability, IEndTurnAbility, ICycleEndAbility {

    public TraitTransition.TraitCondition[] conditions = Array.Empty<TraitTransition.TraitCondition>();
    public IEndTurnAbility[] applicableEndTurnAbilities;
    public ICycleEndAbility[] applicableCycleEndAbilities;

    public void OnCycleEndAbility(Recruit thisRecruit, int traitAge) {
        // An empty conditions array lets every nested ability run; otherwise one condition with a
        // positive match count, checked with true as the last argument, is enough.
        if (!conditions.Any() || conditions.Any(x => x.GetMatches(thisRecruit, out _, true) > 0)) {
            foreach (var a in applicableCycleEndAbilities) {
                a.OnCycleEndAbility(thisRecruit, traitAge);
            }
        }
    }

    public void OnEndTurnAbility(Recruit thisRecruit, int traitAge) {
        if (!conditions.Any() || conditions.Any(x => x.GetMatches(thisRecruit, out _, true) > 0)) {
            foreach (var a in applicableEndTurnAbilities) {
                a.OnEndTurnAbility(thisRecruit, traitAge);
            }
        }
    }
}
