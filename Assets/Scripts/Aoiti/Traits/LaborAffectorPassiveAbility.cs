/*
 * Passive ability that rescales a recruit's labor count by a percentage, adds a flat bonus, clamps
 * the result to limits, and returns it.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using UnityEngine;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Labor Affector Pa.")]
    public class LaborAffectorPassiveAbility : Ability, Recruit.ILaborAffector
    {
        public float percentChange;
        public int baseAddition;
        public Vector2Int limits = new Vector2Int { x = 0, y = 99 };
        public int ChangeLaborCount(Recruit thisRec, ref int labor)
        {
            // The cast truncates before the flat bonus is added: labor 50, percentChange 120,
            // baseAddition 5 gives 60 + 5 = 65, which is then clamped to 0–99 and written back
            // through ref.
            labor = (int)((labor  / 100f) * percentChange) + baseAddition ;
            labor = Mathf.Clamp(labor, limits.x, limits.y);
            return labor;
        }
    }
}
