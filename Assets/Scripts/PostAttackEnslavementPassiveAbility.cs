/*
 * Lets an attacking regiment capture a defender once an attack ends. When every condition holds,
 * the enslavement transition is applied, the defender is converted and added to the attackers, the
 * capture is reported, and the regiment it left is rearranged or destroyed. The attacker-side hook
 * does nothing. PostAttackEnslaverPassiveAbility is an empty marker type that the optional check
 * looks for among the living attackers' abilities.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;
using System.Linq;
using UnityEngine;
using static AttackCommand;

[CreateAssetMenu(menuName = "GameCore/Abilities/new PostAttackEnslavementPa")]
[System.Serializable]
public class PostAttackEnslavementPassiveAbility : Ability, IPostAttack
{
    [Header("enslavement related settings")]
    public int maxHitPointsForEnslavement;
    [Header("requires PostAttackEnslaverPassiveAbility to be present in the attacker regiment.")]
    public bool assertEnslaverPassiveAbilityExists;
    [Header("transition for the enslaved. Must be successful for enslavement!")]
    public TraitTransition enslavementTransition;
    [Header("transition for the enslaver. Doesn't need to be successful")]
    public TraitTransition enslaverTransition;
    [Header("Type of the captured. Leave it None if type is not changed")]
    public RecruitType slaveType;

    public void PostAttackUpdaterForAttacker(Recruit attacker, Regiment defenders, float damageReceived, float damageInflicted)
    {
    }

    public void PostAttackUpdaterForDefender(Recruit defender, Regiment attackers, float damageReceived, float damageInflicted)
    {
        // Capture requires the attacking regiment to stand on land next to the defender's cell and
        // to hold fewer than three recruits.
        if (attackers != null && attackers.recruits != null && Aoiti.Maps.Map.main.IsLand(attackers.locatedCell) && defender.cell.Neighbours().Contains(attackers.locatedCell) && attackers.recruits.Count() < 3)
        {
            // At least one attacker must still be alive.
            if (attackers.recruits.Any(x => !x.died))
            {
                // A defender already at zero hit points is excluded. For example, with
                // maxHitPointsForEnslavement 10, a defender left with 1 to 10 hit points
                // qualifies.
                if (defender.remainingHitpoints > 0 && defender.remainingHitpoints <= maxHitPointsForEnslavement)
                {
                    // With the flag off this check passes; with it on, a living attacker must
                    // carry the marker ability.
                    if (!assertEnslaverPassiveAbilityExists || attackers.recruits.Any(x => !x.died && x.allAbilities.OfType<PostAttackEnslaverPassiveAbility>().Any()))
                    {
                        // Capture stops here if the transition fails.
                        if (enslavementTransition.TryApply(defender, 0))
                        {

                            // These are saved before ConvertTo so the capture message and the
                            // cleanup use the pre-capture faction, type and regiment.
                            var originalFaction = defender.faction;
                            var originalType = defender.type;
                            var originalRegiment = defender.regiment;
                            // A null slaveType keeps the defender's own type.
                            var converted = defender.ConvertTo(slaveType ?? originalType);
                            // The message and the history entry appear only if the regiment
                            // accepts the converted recruit.
                            if (attackers.AddRecruit(converted))
                            {
                                EventReporter.ReportMessage(Color.red, new[] { attackers.party.faction, originalFaction }, originalFaction.naming.adjective + " " + originalType.name + " is captured in battle!", false, true, "" , "war", true);
                                EventReporter.LogPersonalHistory(converted, "Captured by " + converted.faction.naming.noun + " in battle.");
                            }

                            // The old regiment is rearranged whether or not the add succeeded, and
                            // its game object is destroyed once it has no recruits left.
                            if (originalRegiment != null)
                            {
                                originalRegiment.ResetRecruitPositions();
                                if (originalRegiment.recruits.Length == 0) {
                                    Destroy(originalRegiment.gameObject);
                                }
                            }

                        }
                    }
                }
            }
        }
    }
}

[CreateAssetMenu(menuName = "GameCore/Abilities/new PostAttackEnslaverPa")]
[System.Serializable]
public class PostAttackEnslaverPassiveAbility : Ability
{

}
