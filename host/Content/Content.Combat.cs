// The soldier's combat and unit actions: the "Veteran" trait with the action abilities that the action bar shows
// (heal, seize control, retire, level up or write a book, study, teach drill, disguise) and the passives that an attack runs (a melee
// bonus, a ranged block, the post-attack transition and the capture of the badly wounded); the animator that attacks
// and actions play on a recruit (its type's sprite animations).
using System.Collections.Generic;
using System.Linq;
using Aoiti.Animations;
using Aoiti.Parties;
using Aoiti.Traits;
using UnityEngine;

namespace GameHost
{
    public static partial class Content
    {
        /// <summary>The soldier's trait holding the unit actions and the combat passives.</summary>
        public static Trait veteran;
        /// <summary>The level-up choice (UpgradeManagerActionAbility's upgrade), added by a post-attack transition too.</summary>
        public static Trait sergeant, battleScarred, captive;
        public static HealAbility heal;
        public static SeizeControlAbility seizeControl;
        public static RetireActionAbility retire;
        public static UpgradeManagerActionAbility levelUp;
        public static StudyActionAbility study;
        public static ExchangeTraitActionAbility teachDrill;
        public static DisguiseActionAbility disguise;
        public static AttackAbility charge;
        public static DefendAbility shieldWall;

        [Part(21)]
        static void BuildCombat()
        {
            sergeant = Asset<Trait>("Sergeant", t => { t.info = "Leads the drill."; t.abilities = new List<Ability>(); });
            battleScarred = Asset<Trait>("Battle-scarred", t => { t.info = "Has seen a battle."; t.abilities = new List<Ability>(); });
            captive = Asset<Trait>("Captive", t => { t.info = "Captured in battle."; t.abilities = new List<Ability>(); });

            heal = Asset<HealAbility>("Heal", a => { a.label = "Heal"; a.automatable = true; });
            seizeControl = Asset<SeizeControlAbility>("Seize control", a => { a.label = "Seize control"; a.experienceOnSuccess = 2; });
            retire = Asset<RetireActionAbility>("Retire", a => { a.label = "Retire"; a.OnlyInSelfTown = true; a.ReturnToLaborer = true; a.traitsToBeKeptInTheRetiree = List(drilled); });
            levelUp = Asset<UpgradeManagerActionAbility>("Level up", a =>
            {
                a.label = "Level up";
                a.upgradeAtEveryNLevel = 1;
                a.upgrades = List(new UpgradeManagerActionAbility.Upgrade { requirements = new Trait[0], blockers = new Trait[0], upgrade = sergeant });
            });
            study = Asset<StudyActionAbility>("Study tactics", a => { a.label = "Study tactics"; a.AP_step = 20; a.ExpPerAP_step = 1; });
            teachDrill = Asset<ExchangeTraitActionAbility>("Teach drill", a =>
            {
                a.label = "Teach drill";
                a.AP_cost = 30;
                a.removeTraitFromSelf = false;
                a.applyToFirstMatchOnly = true;
                Serialized.Set(a, "tradableTraits", new[] { drilled });
                var neighbour = new TraitTransition.TraitCondition { target = TraitTransition.TraitTarget.AllInRegimentsInVicinityButSelf_forBoth };
                neighbour.blockingTraitAndMinAges[drilled] = 0;
                a.MatchingConditions = new[] { neighbour };
            });
            disguise = Asset<DisguiseActionAbility>("Disguise", a => { a.label = "Disguise as laborer"; a.disguiseType = laborer; a.RequiresExampleNearby = true; a.AP_Cost = 20; });
            charge = Asset<AttackAbility>("Charge", a => a.damageBonus = 10);
            shieldWall = Asset<DefendAbility>("Shield wall", a => a.damageBlock = 10);
            var scars = Asset<PostAttackTransitionPassiveAbility>("Scars", a =>
            {
                a.callOnAttack = a.callOnDefense = true;
                a.transition = Adds(battleScarred);
            });
            var capture = Asset<PostAttackEnslavementPassiveAbility>("Capture", a =>
            {
                a.maxHitPointsForEnslavement = 30;
                a.slaveType = laborer;
                a.enslavementTransition = Adds(captive);
            });

            var chronicle = Asset<ResourceProducingAtUpgradePassiveAbility>("Chronicle", a => a.resourceTypeToProduceOnUpgrade = book);
            veteran = Asset<Trait>("Veteran", t =>
            {
                t.info = "Fights, heals, seizes towns and learns.";
                t.keepWhenRetired = false;
                t.abilities = new List<Ability> { heal, seizeControl, retire, levelUp, study, teachDrill, disguise, charge, shieldWall, scars, capture, chronicle };
            });
            soldier.starterTraits.Add(veteran);
            foreach (RecruitType type in recruitTypes)
            {
                type.recruitSpriteCollection = Animations<RecruitSpriteCollection, RecruitAction>(type.name + " animations", RecruitAction.idle, RecruitAction.move, RecruitAction.attack, RecruitAction.sideAbility, RecruitAction.die);
            }
            traits = traits.Concat(new[] { veteran, sergeant, battleScarred, captive }).ToArray();
        }

        /// <summary>A transition that adds the trait (as an asset file holds it).</summary>
        static TraitTransition Adds(Trait trait) => Serialized.Defaults(new TraitTransition { traitsToAddOnSuccess = List(trait) });

        /// <summary>The recruit prefab plays the attack and action animations (RecruitAnimatorController over an Animator, the fire effect in a child).</summary>
        [Part(61)]
        static void BuildCombatAnimations()
        {
            Make.Component<Animator>(recruitPrefab);
            Make.Component<UnityEngine.VFX.VisualEffect>(Make.Child(recruitPrefab, "VFX"));
            Make.Component<RecruitAnimatorController>(recruitPrefab);
        }
    }
}
