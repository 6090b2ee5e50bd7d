/*
 * Gives one of a recruit's tradable traits to other recruits chosen by matching conditions,
 * through a queued command. CanPerform checks the costs, takes the first tradable trait the
 * recruit holds and gathers the matching recruits. GetCommand wraps a passing check in an
 * ExchangeTraitCommand. When that command runs it calls CanPerform again, so it acts on the state
 * at that moment. Each match then rolls on its own, and the costs are paid once the check passes.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using Aoiti.Diplomacy;
using Aoiti.Parties;
using Aoiti.Maths;
using Aoiti.Factions;
using Aoiti.Animations;
using System.Threading.Tasks;
using PrivaDex;

namespace Aoiti.Traits
{

    
    

    
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Exchange Trait Aa.")]
    public class ExchangeTraitActionAbility : ActionAbility, IProbabilistic
    {
        [Header("One of these traits will be delivered to the match.")]
        [SerializeField]
        Trait[] tradableTraits;

        public bool removeTraitFromSelf = true;
        public int AP_cost;

        [Header("Diplomatic effect of successfully giving the trait if another faction.")]
        public int diplomaticEffect;

        /// <summary>
        /// Chance that each matched recruit receives the trait; CanPerform turns it into the chance
        /// of at least one success.
        /// </summary>
        public float probabilityPerMatch = 1;
        public int delayTimeMS = 50;

        [Header("the matching recruits must match at least one condition.")]
        public TraitTransition.TraitCondition[] MatchingConditions;

        public TraitTransition targetTransitionIfSuccessful, selfTransitionIfSuccessful;

        [Header("Animations")]
        public RecruitAction actionAnimation;
        public VFXManager.VFXEvent vfxEvent;

        /// <summary>
        /// When set, GetMatches returns only its first match, and the scan of MatchingConditions
        /// stops at the first condition that yields any match.
        /// </summary>
        public bool applyToFirstMatchOnly;

        public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
        {
            if (CanPerform(recruit, out failReason, out reqs, out var matches, out var traitOfInterest, out prob)) 
            {
                command = new ExchangeTraitCommand(recruit, traitOfInterest, this);
                command.name = (string)new SmartString($"Gift {traitOfInterest.name}");
            }
            else
            {
                command = null;
                prob = 0;
            }
            // prob is set to zero on failure, so callers never see a chance for a command that was
            // not made.
            return command != null;
        }
        public bool CanPerform(Recruit recruit, out SmartString failReason, out Requirements reqs, out HashSet<Recruit> matches, out Trait traitOfInterest, out float prob)
        {
            failReason = null;
            prob = 0;
            reqs = GetRequirementDesc();
            // A failure here only sets failReason. The later checks go on, and the final return
            // reads failReason, so an unmet cost still makes CanPerform false.
            reqs.CanBeMetBy(recruit, out failReason);
            matches = new HashSet<Recruit>();
            traitOfInterest = null;
            // Takes the first entry of the trait manager whose key is in tradableTraits. Which
            // trait is offered therefore follows the manager's order, not the order of
            // tradableTraits.
            if(recruit.traitManager.FirstOrNot(t => tradableTraits.Contains(t.Key), out var p))
            {
                traitOfInterest = p.Key;
                if(traitOfInterest == null)
                {
                    failReason = "Has no tradable trait.";
                    return false;
                }
            }
            else
            {
                failReason = "Has no tradable trait.";
                return false;
            }
            foreach (var cond in MatchingConditions)
            {
                var count = cond.GetMatches(recruit, out var matched, applyToFirstMatchOnly);
                // matches is a HashSet, so a recruit matched by several conditions is counted and
                // rolled only once.
                matches.AddRange(matched);
                if(count > 0 && applyToFirstMatchOnly)
                {
                    break;
                }
            }
            // Chance that at least one match passes its roll. With probabilityPerMatch 0.5 and 3
            // matches it is 1 - 0.5^3 = 0.875; with no matches it is 1 - 1 = 0.
            prob = 1 - Mathf.Pow(1 - probabilityPerMatch, matches.Count);
            if (!matches.Any())
            {
                failReason = FailReason.NoApplicableUnit;
                
            }
            return failReason == null && traitOfInterest != null;
        }

        public override Requirements GetRequirementDesc()
        {
            return new Requirements(AP_cost, 0);
        }
    }

    public class ExchangeTraitCommand : Command
    {
        ExchangeTraitActionAbility ability;
        Recruit recruit;
        Trait traitOfInterest;

        public ExchangeTraitCommand(Recruit recruit, Trait traitOfInterest, ExchangeTraitActionAbility ability)
        {
            this.recruit = recruit;
            this.ability = ability;
            this.traitOfInterest = traitOfInterest;
        }


        protected override async Task<CommandState> AsyncExecuter()
        {
            int successCount = 0;

            if (ability.CanPerform(recruit, out var failReason, out var reqs, out var matches, out var oldTrait, out float prob))
            {
                // Fails the command if the recruit's first tradable trait changed between
                // GetCommand and execution.
                if (oldTrait == null || oldTrait != traitOfInterest) return CommandState.Failed;
                if (ability.animation != RecruitAction.none)
                {
                    recruit.animationController.Animate(ability.animation, recruit.cell, ability.animationDelayRange.RandomInRange());

                }
                foreach (var m in matches)
                {
                    // Per-match roll; a skipped match does not add to successCount.
                    if (UnityEngine.Random.value > ability.probabilityPerMatch) continue;
                    if (m.AddTrait(oldTrait))
                    {
                        successCount += 1;
                        ability.targetTransitionIfSuccessful?.TryApply(m);

                        // The grudge change goes on the receiving faction's relation towards the
                        // giver's faction, and only when that relation entry exists.
                        if(ability.diplomaticEffect != 0 && m.faction.relations.TryGetValue(recruit.faction, out var relation))
                        {
                            relation.AddGrudgeChange(Relation.GrudgeChangeReason.Gifts, ability.diplomaticEffect);
                        }
                    }
                }
                if(successCount > 0)
                {
                    ability.selfTransitionIfSuccessful?.TryApply(recruit);
                    recruit.experience += ability.experienceOnSuccess;
                    // The giver keeps the trait unless at least one recruit received it.
                    if (ability.removeTraitFromSelf)
                    {
                        recruit.traitManager.Remove(oldTrait);
                    }
                }
                // Costs are paid whenever the re-check passed, even when every roll failed.
                reqs.ConsumeAllFor(recruit, Faction.WealthChangeReason.AgentActions);
            }
            // The action animation, the delay and the VFX run whether or not the exchange took
            // place.
            if (!RecruitAnimatorController.IsNonBlockingIdleAction(ability.actionAnimation))
                recruit.animationController.Animate(ability.actionAnimation, recruit.cell, 0, true);
            await Task.Delay(ability.delayTimeMS);

            if (ability.vfxEvent != VFXManager.VFXEvent.None) VFXManager.PlaceVFX(ability.vfxEvent, recruit.cell);
            return successCount > 0 ? CommandState.Succesful : CommandState.Failed;
        }
    }


}
