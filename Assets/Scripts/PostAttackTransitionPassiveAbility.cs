/*
 * After an attack, tries a trait transition on the defender, the attacker, or both, depending on
 * the two flags. The value passed in is built from the combat damage. Both hooks compute it the
 * same way and differ only in which recruit they use.
 */
using Aoiti.Parties;
using Aoiti.Traits;
using UnityEngine;

[CreateAssetMenu(menuName = "GameCore/Abilities/new PostAttack Transition Pa.")]
[System.Serializable]
public class PostAttackTransitionPassiveAbility : Ability, AttackCommand.IPostAttack
{
    public TraitTransition transition;
    public bool callOnDefense;
    public bool callOnAttack;
    public float meleeBonus;
    public float rangeBonus;
    public bool useInflictedMinusReceived;
    public float dmg_to_prob_multiplier;


    public void PostAttackUpdaterForDefender(Recruit defender, Regiment attackers, float damageReceived, float damageInflicted)
    {
        if (!callOnDefense) return;

        // The value is the damage term (inflicted minus received, or just received) times the
        // multiplier, plus the melee or ranged bonus. For example, 4 received, multiplier 0.1 and
        // melee bonus 0.2 give 0.6.
        var val = (useInflictedMinusReceived ? damageInflicted - damageReceived : damageReceived) * dmg_to_prob_multiplier + (defender.type.isMelee ? meleeBonus : rangeBonus);
        transition?.TryApply(defender, val);
    }

    void AttackCommand.IPostAttack.PostAttackUpdaterForAttacker(Recruit attacker, Regiment defenders, float damageReceived, float damageInflicted)
    {
        if (!callOnAttack) return;

        var val = (useInflictedMinusReceived ? damageInflicted - damageReceived : damageReceived) * dmg_to_prob_multiplier + (attacker.type.isMelee ? meleeBonus : rangeBonus);
        transition.TryApply(attacker, val);
    }
}
