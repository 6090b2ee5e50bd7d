/*
 * Adds to a recruit's labor the summed base labor of every recruit in its town, scaled by
 * bonusMultiplier; a recruit with no town gets nothing.
 */
using System;
using System.Linq;
using Aoiti.Parties;
using UnityEngine;

namespace Aoiti.Industry
{
    [Obsolete("Using Recruit.baseLabor and Recruti.labor instead")]
    [CreateAssetMenu(menuName = "GameCore/Abilities/Citizen-related/new Class-dependent Labor Affector Pa.")]
    public class ClassDependentLaborAffectorPassiveAbility : Ability, Recruit.ILaborAffector
    {
        public float bonusMultiplier;
        public int ChangeLaborCount(Recruit thisRecruit, ref int labor)
        {
            var town = thisRecruit.town;
            if (town != null)
            {
                // For example, base labors 3, 4 and 5 with a multiplier of 0.5 give (int)6.0,
                // which is 6. The cast truncates toward zero.
                var sum = (int)(town.allRecruits.Sum(x => x.baseLabor) * bonusMultiplier);
                labor += sum;
                return sum;
            }
            return 0;
        }
    }
}
