/*
 * Adds damageBonus to a melee hit when every attacker and defender condition holds, flooring the
 * result at zero; isMelee treats only recruits whose type range is exactly 1 as melee.
 */
using Aoiti.Diplomacy;
using Aoiti.Parties;
using Aoiti.Traits;

using System;
using System.Collections.Generic;

using UnityEngine;


[CreateAssetMenu(fileName = "attackAbility", menuName = "GameCore/Abilities/new OnMeleeAttack Pa.")]
public class AttackAbility : Ability, AttackCommand.IMeleeStrengthAffector
{
    

    [Range(-100, 100)] public int damageBonus;

    public List<AbilityCondition<Recruit>> attackerConditions;
    public List<AbilityCondition<Recruit>> defenderConditions;


    public void DamageAffector(Recruit attacker, Recruit defenders, ref int damage)
    {
        // Empty condition lists pass TrueForAll. Example: damage 3 with bonus -5 becomes 0, not
        // -2.
        if(attackerConditions.TrueForAll(x=>x.Invoke(attacker)) && defenderConditions.TrueForAll(x=>x.Invoke(defenders)))
            damage = Mathf.Max(damage + damageBonus, 0);
    }

    public bool isMelee(Recruit recruit)
    {
            if  (recruit.type.range == 1) return true;
            else return false;
    }
}
