/*
 * Handles a recruit's level-up: once its experience reaches a Fibonacci-based threshold, it can
 * take one configured trait upgrade or, instead, a resource payout from a trait's
 * upgrade-production ability. CanPerform checks the requirements and XP, then collects the
 * applicable upgrades and producing traits. GetCommand only uses its yes or no answer to issue an
 * UpgradeTraitCommand. That command calls CanPerform again when it runs, lets the player choose in
 * the upgrade window or picks at random, and applies the choice. It then consumes the requirements
 * and increments the recruit's upgrade count, which raises the next threshold.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aoiti.Traits;
using Aoiti.Parties;
using Aoiti.UI;
using CoreExtentions;
using Aoiti;
using System.Threading.Tasks;
using PrivaDex;
using Aoiti.Maps;
using Aoiti.Industry;

[CreateAssetMenu(menuName = "GameCore/Abilities/Misc/new Upgrade Manager Aa.")]
public class UpgradeManagerActionAbility : ActionAbility
{
    /// <summary>
    /// One trait step: the gained trait, an optional trait it replaces, the traits it needs and the
    /// traits that block it.
    /// </summary>
    [System.Serializable]
    public struct Upgrade
    {
        public Trait[] requirements;
        public Trait[] blockers;
        public Trait upgrade;
        public Trait removed;

        public override string ToString()
        {
            // A null or empty array is shown as None.
            string req = requirements?.Length > 0 ? string.Join(", ", (object[])requirements) : "None";
            string bl = blockers?.Length > 0 ? string.Join(", ", (object[])blockers) : "None";
            string up = upgrade?.ToString() ?? "None";
            string rem = removed?.ToString() ?? "None";

            return (string)new SmartString($"Upgrade: [{up}] (Replaces: [{rem}]) | Requires: [{req}] | Blocked by: [{bl}]");
        }

        /// <summary>
        /// Reports each reason separately: the recruit already holds the gained trait, lacks any
        /// requirement (an empty requirement array always passes) or holds any blocker. The step is
        /// applicable only when none of the three holds, and the overload below returns the same
        /// result without the reasons.
        /// </summary>
        public bool IsApplicable(Recruit recruit, out bool alreadyHas, out bool reqsNotMet, out bool blocked)
        {
            alreadyHas = recruit.HasTrait(upgrade);
            reqsNotMet = !requirements.All(x => recruit.HasTrait(x));
            blocked = blockers.Any(x => recruit.HasTrait(x));

            return !(alreadyHas || reqsNotMet || blocked);
        }
        public bool IsApplicable(Recruit recruit)
        { 
            bool alreadyHas = recruit.HasTrait(upgrade);
            bool reqsNotMet = !requirements.All(x => recruit.HasTrait(x));
            bool blocked = blockers.Any(x => recruit.HasTrait(x));

            return !(alreadyHas || reqsNotMet || blocked);
        }

        /// <summary>
        /// Removes the replaced trait before adding the gained one, and skips either one when it is
        /// unset. Returns false without changing anything when the step is not applicable.
        /// </summary>
        public bool TryApply(Recruit recruit)
        {
            if (IsApplicable(recruit, out _, out _, out _))
            {
                if (removed)
                    recruit.traitManager.Remove(removed);

                if (upgrade)
                    recruit.AddTrait(upgrade);

                return true;
            }

            return false;
        }
    }

    public List<Upgrade> upgrades = new List<Upgrade>();
    /// <summary>
    /// Spacing of the XP thresholds; it scales the Fibonacci index in xpRequiredForNextLevel.
    /// </summary>
    public int upgradeAtEveryNLevel = 3;
    /// <summary>
    /// Number of single book or artwork units stocked after a trait upgrade.
    /// </summary>
    public int randomBookArtAwardCount = 1;


    public Requirements reqs;
    public override Requirements GetRequirementDesc()
    {
        return reqs;
    }

    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        // The lists found by CanPerform are discarded here, and the command recomputes them when
        // it runs.
        if (CanPerform(recruit, out var possableUpgrades, out var intellectualProductions, out failReason, out reqs))
        {
            command = new UpgradeTraitCommand(recruit, this);
            prob = 1;
            return true;
        }
        else
        {
            command = null;
            prob = 0;
            return false;
        }
    }

    /// <summary>
    /// For each of the recruit's traits, pairs the first ResourceProducingAtUpgradePassiveAbility
    /// among its abilities with that trait; traits without one are left out.
    /// </summary>
    public List<(ResourceProducingAtUpgradePassiveAbility, Trait)> GetProduceables(Recruit recruit)
    {
        List<(ResourceProducingAtUpgradePassiveAbility, Trait)> produceables = new List<(ResourceProducingAtUpgradePassiveAbility, Trait)>();

        foreach (Trait trait in recruit.allTraits)
        {
            if (trait.abilities.FirstOrNot(x => x is ResourceProducingAtUpgradePassiveAbility, out Ability ability))
            {
                produceables.Add((ability as ResourceProducingAtUpgradePassiveAbility, trait));
            }
        }

        return produceables;
    }

    public bool CanPerform(Recruit recruit, out List<Upgrade> possibleUpgrades, out List<(ResourceProducingAtUpgradePassiveAbility, Trait)> intellectualProductions, out SmartString failReason, out Requirements reqs)
    {
        failReason = null;
        possibleUpgrades = null;
        intellectualProductions = null;
        reqs = this.reqs;

        var requiredExp = xpRequiredForNextLevel(recruit);

        // The requirements checked and returned carry the XP threshold for this recruit's next
        // upgrade.
        reqs.experience = requiredExp;

        if (!reqs.CanBeMetBy(recruit, out failReason))
        {
            return false;
        }

        // A positive diff is the XP still missing; for example, a threshold of 21 with 15 XP gives
        // 6.
        int diff = requiredExp - (int)recruit.experience;

        if (diff > 0)
        {
            failReason = new SmartString($"Requires {diff} more XP");
            return false;
        }

        possibleUpgrades = upgrades.Where(x => x.IsApplicable(recruit)).ToList();
        intellectualProductions = GetProduceables(recruit);

        // The ability can be performed only if there is at least one trait upgrade or one
        // producing trait to pay out.
        return possibleUpgrades.Any() || intellectualProductions.Any();
    }

    /// <summary>
    /// The threshold is the Fibonacci number at index (upgrades + 1) * upgradeAtEveryNLevel + 4.
    /// With the default of 3, a recruit with no upgrades uses index 7 and one with a single upgrade
    /// uses index 10.
    /// </summary>
    public int xpRequiredForNextLevel(Recruit recruit)
    {
        var level = recruit.level;
        var nomi = recruit.upgrades + 1;

        return (int)MathExtentions.GetFibonacciNumber(nomi * upgradeAtEveryNLevel + 4);
    }



    public class UpgradeTraitCommand : Command
    {
        public Recruit recruit;
        public UpgradeManagerActionAbility ability;
        /// <summary>
        /// When true, the command skips the upgrade window and picks a choice itself.
        /// </summary>
        public bool pickRandomly;

        public UpgradeTraitCommand(Recruit recruit, UpgradeManagerActionAbility ability)
        {
            this.recruit = recruit;
            this.ability = ability;
        }
        public UpgradeTraitCommand(Recruit recruit, UpgradeManagerActionAbility ability, bool pickRandomly)
        {
            this.recruit = recruit;
            this.ability = ability;
            this.pickRandomly = pickRandomly;
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            // Checks again at execution time, since experience, traits or requirements may have
            // changed since the command was issued.
            if (ability.CanPerform(recruit, out var upgrades, out var produceables, out SmartString reason, out var reqs))
            {
                UpgradeWindow.ResponseType responseType;
                object choice;

                if (!pickRandomly)
                {
                    // Waits for the player's pick in the upgrade window; the response type and the
                    // chosen object come back as a pair.
                    var result = await UIManager.main.upgradeWindow.ShowUpgradeModal
                    (upgrades, recruit.allTraits, produceables, recruit.level, ability);
                    ( responseType,  choice) = result;
                }
                else
                {
                    responseType = UpgradeWindow.ResponseType.Upgrade;
                    // With no trait upgrades, picks a random non-null resource type among the
                    // producing traits; otherwise it picks a random upgrade, so upgrades take
                    // precedence over payouts.
                    if (upgrades.Count == 0)
                        choice = produceables.Select((x) => x.Item1.resourceTypeToProduceOnUpgrade).Where((x) => x != null).ToList().GetRandomItem();
                    else
                        choice = upgrades.GetRandomItem();
                }

                // A response of None returns Failed before anything is applied or consumed.
                if (responseType == UpgradeWindow.ResponseType.None)
                {
                    return CommandState.Failed;
                }

                // The choice is either an Upgrade or a ResourceType. Anything else, or an upgrade
                // that fails to apply, ends in Failed with nothing consumed.
                if (choice is Upgrade up)
                {
                    if (up.TryApply(recruit))
                    {
                        Debug.Log($"Upgrading to {up.upgrade}");
                        UpgradeRecruit(recruit);
                        reqs.ConsumeAllFor(recruit);
                        recruit.animationController.Animate(ability.animation, recruit.cell);

                        for (int i = 0; i < ability.randomBookArtAwardCount; i++)
                        {
                            // Random.Range with int arguments excludes the upper bound, so each
                            // award is a book or an artwork with equal chance.
                            ResourceType artOrBook = (Random.Range(0, 2) == 0) ? GameManager.main.All.bookType : GameManager.main.All.artworkType;

                            // Each sprite waits 250 longer than the previous one, so the awards
                            // float up one after another.
                            EventReporter.FloatingSprite(
                                artOrBook.sprite, recruit.cell,
                                direction: new Vector3(0, 1, 0), delay: i * 250);

                            recruit.faction.warehouse.Stock(artOrBook, 1);
                        }

                        return CommandState.Succesful;
                    }
                }
                else if (choice is ResourceType rType && rType != null)
                {
                    // The payout equals the recruit's level: a level 3 recruit stocks 3 units and
                    // shows 3 sprites delayed by 0, 250 and 500.
                    recruit.faction.warehouse.Stock(rType, recruit.level);
                    for (int i = 0; i < recruit.level; i++)
                    {
                        EventReporter.FloatingSprite(rType.sprite, recruit.cell, 
                            direction: new Vector3(0, 1, 0), delay: i * 250);
                    }

                    UpgradeRecruit(recruit);
                    reqs.ConsumeAllFor(recruit);
                    recruit.animationController.Animate(ability.animation, recruit.cell);

                    return CommandState.Succesful;
                }


            }
            return CommandState.Failed;
        }

        /// <summary>
        /// Increments the upgrade count, which moves xpRequiredForNextLevel to a higher Fibonacci
        /// index, and plays the ability's animation unless it is none.
        /// </summary>
        public void UpgradeRecruit(Recruit rec)
        {
            rec.upgrades++;
            if (ability.animation != RecruitAction.none)
                recruit.animationController.Animate(ability.animation, recruit.cell, ability.animationDelayRange.RandomInRange());
        }
    }
}
