/*
 * Passive ability that exposes a fixed, serialized vision range bonus through the recruit's
 * vision-range interface.
 */
using Aoiti.Parties;
using UnityEngine;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/Unit Related/new Vision Range Affector Pa.")]
    public class visionRangeExpanderPassiveAbility : Ability, Recruit.IVisionRangeAffector
    {
        public int _visionRangeBonus;
        public int visionRangeBonus => _visionRangeBonus;
    }
}
