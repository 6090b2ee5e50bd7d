/*
 * At the end of each cycle, tries the rebellion transition on the recruit. If it applies, the
 * recruit and every recruit matched by joinByConditions are gathered into one set, and a
 * resistance is created in the recruit's town under the game's free state. A recruit without a
 * town still takes the transition, but no resistance is created.
 */
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Maps;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Rebellion Pa.")]
    public class RebellionPassiveAbility : Ability, ICycleEndAbility
    {
        public TraitTransition rebellionTransition;
        public List<TraitTransition.TraitCondition> joinByConditions;


        public void OnCycleEndAbility(Recruit thisRecruit, int traitAge)
        {
            if (rebellionTransition.TryApply(thisRecruit, 0f))
            {
                var recruitsToJoin = new HashSet<Recruit>() { thisRecruit };
                foreach (var cond in joinByConditions)
                {
                    cond.GetMatches(thisRecruit, out var list);
                    recruitsToJoin.UnionWith(list);
                }
                thisRecruit.town?.CreateResistance(recruitsToJoin, GameManager.main.freeState);
            }
        }
    }
}
