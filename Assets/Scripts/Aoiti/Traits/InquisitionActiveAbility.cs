/*
 * Lets a recruit prosecute one citizen of a nearby town who follows another religion of a trait
 * group, by applying a trait transition to them. CanPerform checks gold, resources and action
 * points, finds the first town around the recruit, takes the recruit's religion from the group,
 * and gathers the heretics and the followers. GetCommand wraps a passing check in an
 * InquisitionCommand. That command re-runs CanPerform when it executes, picks one heretic at
 * random, and pays the costs only if the transition is applied.
 */
using UnityEngine;
using Aoiti.Diplomacy;
using Aoiti.Parties;
using Aoiti.Industry;
using Aoiti.Factions;
using System.Collections.Generic;
using Aoiti.UI;
using Aoiti.Maths;
using System.Threading.Tasks;
using System.Linq;
using Aoiti.Maps;
using PrivaDex;

namespace Aoiti.Traits
{
    using static MapExtentions;
    
    using static CoreExtentions;

    [CreateAssetMenu(menuName = "GameCore/Abilities/Religion related/new Inquisitor Aa.")]
    public class InquisitionActiveAbility : ActionAbility, IProbabilistic
    {
        public int AP_Cost;
        public SerializableDictionary<ResourceType, int> resource_Cost;
        public int gold_Cost;

        [Header("Majority of the population must be of same religion with the inquisitor")]
        public bool requiresMajority = true;

        [Header("Target only followers of other religions as heretics")]
        public bool targetOnlyFollowersOfOtherReligions = true;

        public TraitGroup religionsTraitGroup;

        [Header("Transition to apply on prosecution")]

        public bool hereticsMustHaveTransitionProbabilityAboveZero;
        public TraitTransition transitionOnInquisition;


        public override Requirements GetRequirementDesc() => new Requirements(resource_Cost, gold_Cost, AP_Cost, 0, 0);

        public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
        {
            // reqs is returned empty rather than built by GetRequirementDesc; the costs are
            // checked inside CanPerform and paid by the command.
            reqs = new Requirements();
            if (CanPerform(recruit, out failReason, out var town, out var inquisitorReligion, out var hereticalReligions, out var heretics, out var followers, out prob))
            {
                command = new InquisitionCommand(recruit, this);
                return true;
            }
            else
            {
                command = null;
                return false;
            }
        }


        /// <summary>
        /// Keeps the potentials with a positive transition probability and raises prob to the
        /// highest of them. For probabilities 0, 0.3 and 0.6 it returns two recruits and sets prob
        /// to 0.6. prob only grows, so the caller's starting value acts as a floor.
        /// </summary>
        List<Recruit> getHeretics(IEnumerable<Recruit> potentials, ref float prob)
        {
            List<Recruit> heretics = new List<Recruit>();

            foreach (var c in potentials)
            {
                float probability = transitionOnInquisition.GetProbability(c);
                if (probability > 0)
                {
                    if(probability > prob)
                    {
                        prob = probability;
                    }
                    heretics.Add(c);
                }
            }

            return heretics;
        }


        public bool CanPerform(Recruit recruit, out SmartString failReason, out Town town, out Trait inquisitorReligion, out IEnumerable<Trait> hereticalReligions, out IEnumerable<Recruit> heretics, out IEnumerable<Recruit> followers, out float prob)
        {
            inquisitorReligion = null;
            hereticalReligions = null;
            town = null;
            heretics = null;
            followers = null;
            prob = 0;

            // Costs are checked first, in the order gold, resources, action points, so the first
            // shortfall decides the reported reason.
            if (recruit.faction.wealth < gold_Cost)
            {
                failReason = FailReason.InsufficientGold;
                return false;
            }
            if (!recruit.faction.warehouse.HasAll(resource_Cost, out var missingResource))
            {
                failReason = FailReason.InsufficientResource(missingResource);
                return false;
            }
            if (recruit.remainingActionPoints < AP_Cost)
            {
                failReason = FailReason.NotEnoughAP;
                return false;
            }

            Town _town = null;
            // Scans the cells from Neighbours(true) and stops at the first one with a town. A miss
            // in TryGetValue leaves _town null, so if no cell has a town the loop ends with null.
            foreach (var neigh in recruit.cell.Neighbours(true))
            {
                Town.allTowns.TryGetValue(neigh, out _town);
                if (_town) break;
            }
            if (_town == null)
            {
                failReason = "No town in the vicinity";
                return false;
            }
            // The inquisitor's religion is the first of its traits that belongs to the religion
            // group.
            Trait _inquisitorReligion = recruit.allTraits.FirstOrDefault(x => religionsTraitGroup.traits.Contains(x));


            // Every other trait of the group, taken with the single-item Except in
            // AoitiExtensions; the result is a lazy query over the group.
            var _hereticalReligions = religionsTraitGroup.traits.Except(_inquisitorReligion);
            if(_inquisitorReligion == null || _hereticalReligions == null)
            {
                failReason = "The inquisitor has no religion or the religion do not recognise others as heretical";
                return false;
            }
            IEnumerable<Recruit> _heretics = _town.allRecruits;
            if (targetOnlyFollowersOfOtherReligions)
            {
                // Lazy filter: a citizen counts as a heretic if any of its traits is another
                // religion of the group, even if it also holds the inquisitor's religion.
                _heretics = _heretics.Where(x => x.allTraits.Any(a => _hereticalReligions.Contains(a)));
            }

            // The heretics are narrowed to those with a positive transition probability only when
            // this flag is set. Only then does prob get a value; otherwise it stays 0.
            if (hereticsMustHaveTransitionProbabilityAboveZero)
            {
                _heretics = getHeretics(_heretics, ref prob);
            }
            
            if (!_heretics.Any())
            {
                failReason = "There is no one suitable to inquire";
                return false;
            }
            var _followers = _town.allRecruits.Where(x => x.allTraits.Contains(_inquisitorReligion));

            // Integer division sets the bar. With 7 citizens, 7 / 2 = 3, so 3 followers pass and 2
            // fail.
            if (requiresMajority && _followers.Count() < (_town.allRecruits.Count() / 2))
            {
                failReason = $"The majority of the town is not {_inquisitorReligion.name}";
                return false;
            }

            failReason = null;
            town = _town;
            followers = _followers;
            heretics = _heretics;
            inquisitorReligion = _inquisitorReligion;
            hereticalReligions = _hereticalReligions;
            return true;
        }



        public class InquisitionCommand : Command, IExposesRecruitAbility
        {
            public Recruit inquisitor;
            public InquisitionActiveAbility ability;

            public ActionAbility Ability => ability;

            public Recruit Recruit => inquisitor;

            public InquisitionCommand(Recruit inquisitor, InquisitionActiveAbility ability)
            {
                this.inquisitor = inquisitor;
                this.ability = ability;
            }

            protected override async Task<CommandState> AsyncExecuter()
            {
                // A recruit that died after the command was queued ends the command at once.
                if (inquisitor == null || inquisitor.died) return CommandState.Failed;
                // Re-checked at execution time, since the costs, the town and its citizens may
                // have changed since GetCommand.
                if (ability.CanPerform(inquisitor, out var failReason, out var town, out var inquisitorR, out var hereticalReligions, out var heretics, out var followers, out var prob))
                {
                    if (ability.animation != RecruitAction.none)
                    {
                        inquisitor.animationController.Animate(ability.animation, inquisitor.cell, ability.animationDelayRange.RandomInRange());

                    }

                    // One heretic is picked at random; each command prosecutes only that one.
                    var accused = heretics.GetRandomItem();
                    if (accused == null || accused.died)
                        return CommandState.Failed;

                    if (ability.transitionOnInquisition.TryApply(accused))
                    {
                        EventReporter.ReportMessage(MoreColors.darkOrange, inquisitor.faction, accused.faction, $"Inquisitor prosecuted a citizen in {town.name}",
                            logIt: false, bringUI: true, audioTag: "", eventSprite: "agent");

                        // Costs are paid only after the transition was applied, so a failed
                        // attempt costs nothing.
                        inquisitor.remainingActionPoints -= ability.AP_Cost;
                        inquisitor.faction.warehouse.Consume(ability.resource_Cost);
                        inquisitor.faction.AddDropWealth(Faction.WealthChangeReason.AgentActions, -ability.gold_Cost);
                        await Task.Yield();
                        inquisitor.experience += ability.experienceOnSuccess;
                        return CommandState.Succesful;
                    }
                }
                // town is set only by a passing CanPerform. This message therefore appears only
                // when the check passed but the transition was not applied; a failed check ends
                // silently.
                if(town != null)
                {
                    EventReporter.ReportMessage(MoreColors.darkOrange, inquisitor.faction, (string)new SmartString($"Inquisitor failed to find any heretic in {town.name}"),
                    logIt: false, bringUI: true, audioTag: "", eventSprite: "priest");

                    
                }
                return CommandState.Failed;
            }
        }
    }
}
