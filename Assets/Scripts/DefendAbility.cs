/*
 * Reduces incoming ranged damage by a fixed amount when the defender passes every configured
 * condition.
 */
using Aoiti.Diplomacy;
using Aoiti.Parties;
using Aoiti.Traits;

using System.Collections.Generic;

using UnityEngine;

using static DefendAbility;


[CreateAssetMenu(fileName = "defendAbility", menuName = "GameCore/Abilities/new OnRangedAttack Pa.")]
public class DefendAbility : Ability, AttackCommand.IRangedStrengthAffector
{

    [Range(-100, 100)] public int damageBlock;
    public List<DefenderCondition> defenderConditions;

    public void DamageAffector(Recruit defender, Recruit attacker, ref int damage)
    {
        // An empty condition list passes. The result is clamped at zero: damage 3 with block 5
        // gives 0, while a negative block raises damage.
        if (defenderConditions.TrueForAll(x => x.Invoke(defender)))
            damage = Mathf.Max(0, damage - damageBlock);
    }


    [System.Serializable] public class DefenderCondition : SerializableCallback<Recruit, bool> {}
}
