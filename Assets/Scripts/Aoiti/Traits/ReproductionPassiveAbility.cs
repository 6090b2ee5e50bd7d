/*
 * Plugs into the cycle-end ability hook, but its handler leaves the recruit unchanged.
 */
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Maps;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Reproduction Pa.")]
    public class ReproductionPassiveAbility : Ability, ICycleEndAbility
    {
        public void OnCycleEndAbility(Recruit thisRecruit, int traitAge)
        {
        }
    }
}
