/*
 * Passive ability that randomly shifts a recruit's hit points, action points, discipline and
 * experience when a cycle ends. The shift happens only if the recruit is in a town or a regiment
 * and the matching flag allows it. A non-zero hit-point change on a local player's recruit is
 * shown as floating text.
 */
using Aoiti.Parties;
using UnityEngine;


namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Stat Affector Pa.")]
    public class StatAffectorPassiveAbility : Ability, ICycleEndAbility
    {
        public bool callWhenGarrisoned;
        public bool callWhenAssembled = true;

        public MinMaxInt HitPointsEffect;
        public MinMaxInt ActionPointsEffect;
        public MinMaxInt DiciplinePointsEffect;
        public MinMaxInt ExperienceEffects;

        public void OnCycleEndAbility(Recruit thisRecruit, int traitAge)
        {
            // The town check runs first and each branch returns, so the stats are applied at most
            // once per cycle end, even when both conditions hold.
            if (thisRecruit.town != null && callWhenGarrisoned)
            {
                Apply(thisRecruit);
                return;
            }
            if (thisRecruit.regiment != null && callWhenAssembled)
            {
                Apply(thisRecruit);
                return;
            }
        }

        public void Apply(Recruit thisRecruit)
        {
            int currentHitPoints = thisRecruit.remainingHitpoints;
            // With integer bounds, Unity's Random.Range excludes max, so a range of 1 to 3 yields
            // only 1 or 2.
            thisRecruit.remainingHitpoints += Random.Range(HitPointsEffect.min, HitPointsEffect.max);
            // The change is read back from the field rather than taken from the roll, so the
            // floating text reports what was actually stored.
            int hitPointsChangeAmount = thisRecruit.remainingHitpoints - currentHitPoints;
            thisRecruit.remainingActionPoints += Random.Range(ActionPointsEffect.min, ActionPointsEffect.max);
            thisRecruit.remainingDisciplinePoints += Random.Range(DiciplinePointsEffect.min, DiciplinePointsEffect.max);
            thisRecruit.experience += Random.Range(ExperienceEffects.min, ExperienceEffects.max);
            // The format shows +5 for gains and -3 for losses; zero is filtered out above, so "+0"
            // is never displayed.
            if (hitPointsChangeAmount != 0 && thisRecruit.faction == GameManager.main.localPlayer)
                UI.EventReporter.FloatingText(
                                  $"{hitPointsChangeAmount:+#;-#;+0}",
                                  thisRecruit,
                                  3,
                                  hitPointsChangeAmount > 0 ? MoreColors.green : MoreColors.red,
                                  new Vector3(0f, 0.01f, 0f)
                                );
        }
    }
}
