/*
 * Lets a recruit turn a townsperson into a settler, either as a new one-recruit party or as a new
 * member of the caster's own regiment. GetCommand checks the caster's regiment, gold, land, free
 * slots, nearby town, population, candidate types, shared traits and action points. It then picks
 * the highest-scoring candidate and wraps it in a CreateSettlerAction. When that action runs, it
 * calls GetCommand again as a gate and converts the chosen recruit. Only on success does it charge
 * gold and action points, swap the caster's traits, add experience and report the event.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Industry;
using Aoiti.Factions;
using System;
using Aoiti.Diplomacy;
using Aoiti.Maps;
using Aoiti.UI;
using Aoiti.Animations;
using System.Runtime.CompilerServices;
using static PrivaDex.SmartStringExtentions;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Create Settler Aa.")]
    public class CreateSettlerActionAbility : ActionAbility
    {
        /// <summary>
        /// Command that carries the caster, the chosen source recruit, the receiving faction and
        /// the target type, all fixed when GetCommand built it.
        /// </summary>
        public class CreateSettlerAction : Command, IExposesRecruitAbility
        {
            /// <summary>
            /// Used only when a new party is created; in the join-to-regiment branch the settler
            /// simply joins the caster's regiment.
            /// </summary>
            Faction faction;
            RecruitType targetRecType;
            Recruit casterRec;
            Recruit sourceRec;
            CreateSettlerActionAbility ability;
            public ActionAbility Ability => ability;

            public Recruit Recruit => casterRec;

            public CreateSettlerAction(Recruit casterRecruit, Recruit sourceRecruit, Faction settlerFaction,
                CreateSettlerActionAbility ability, RecruitType toRecruitType)
            {
                this.casterRec = casterRecruit;
                this.sourceRec = sourceRecruit;
                this.ability = ability;
                targetRecType = toRecruitType;
                faction = settlerFaction;
            }
            /// <summary>
            /// Fails at once if the source recruit was destroyed, died or has left its town since
            /// the command was built.
            /// </summary>
            protected override async Task<CommandState> AsyncExecuter()
            {
                if (!sourceRec || sourceRec.died || sourceRec.town == null)
                {
                    return CommandState.Failed;
                }
                // The command returned here is discarded and only the boolean is used. This
                // re-checks gold, land, slots and action points at execution time, but the stored
                // sourceRec is converted even if a fresh check would now pick a different
                // candidate.
                if (ability.GetCommand(casterRec, out var command, out var failReason, out var reqs, out var prob))
                {
                    if (ability.animation != RecruitAction.none)
                        sourceRec.animationController.Animate(ability.animation, sourceRec.cell, ability.animationDelayRange.RandomInRange(), true);
                    // Read before ConvertTo so the report can name the town where the source
                    // recruit was.
                    var town = sourceRec.town;
                    if (ability.joinToRegiment)
                    {
                        Recruit newRec = sourceRec.ConvertTo(targetRecType, false, ability.keepFormerTrait, Recruit.ConvertMethod.Training);
                        newRec.traitManager.AddAll(ability.settlerTransition.traitsToAddOnSuccess);
                        // Costs, trait changes and experience are applied only when AddRecruit
                        // reports success.
                        bool succeeded = casterRec.regiment.AddRecruit(newRec);
                        if (succeeded)
                        {
                            // Gold is subtracted by passing a negative amount, always from the
                            // caster's own faction, even when the settler goes to the civilian
                            // faction.
                            casterRec.regiment.party.faction.AddDropWealth(Faction.WealthChangeReason.AgentActions, -ability.actionGoldCost);
                            casterRec.traitManager.RemoveAll(ability.traitsToRemoveFromCaster);
                            casterRec.traitManager.AddAll(ability.traitsToAddToCaster);
                            EventReporter.ReportMessage(MoreColors.aqua, casterRec.faction, (string)new PrivaDex.SmartString((FormattableString)$"a new settler is created in {town?.name}", null, true), false, true,
                    "", "wagon");
                            EventReporter.LogPersonalHistory(newRec, "Hired as a settler.".SKTranslateFromString());
                            casterRec.experience += ability.experienceOnSuccess;
                            casterRec.remainingActionPoints -= ability.actionPointsRequired;
                            return CommandState.Succesful;
                        }
                        else
                        {
                            return CommandState.Failed;
                        }
                    }
                    else
                    {
                        // The new party belongs to the faction chosen in GetCommand, and its only
                        // regiment holds just the new settler at the source recruit's cell.
                        Party party = Party.CreateParty(faction);
                        var cell = sourceRec.cell;
                        Recruit newRec = sourceRec.ConvertTo(targetRecType, false, ability.keepFormerTrait, Recruit.ConvertMethod.Training);
                        newRec.traitManager.AddAll(ability.settlerTransition.traitsToAddOnSuccess);
                        var regiment = Regiment.CreateRegiment(party, cell, new Recruit[] { newRec });
                        casterRec.regiment.party.faction.AddDropWealth(Faction.WealthChangeReason.AgentActions, -ability.actionGoldCost);
                        casterRec.traitManager.RemoveAll(ability.traitsToRemoveFromCaster);
                        casterRec.traitManager.AddAll(ability.traitsToAddToCaster);
                        EventReporter.ReportMessage(MoreColors.aqua, casterRec.faction, (string)new PrivaDex.SmartString((FormattableString)$"a new settler is created in {town?.name}", null, true), false, true,
                    "", "wagon");
                        EventReporter.LogPersonalHistory(newRec, "Hired as a settler.".SKTranslateFromString());
                        casterRec.experience += ability.experienceOnSuccess;
                        casterRec.remainingActionPoints -= ability.actionPointsRequired;
                        return CommandState.Succesful;
                    }
                }
                else
                {
                    return CommandState.Failed;
                }
            }
        }

        /// <summary>
        /// Its probability for a recruit is used as that recruit's candidacy score. Its
        /// traitsToAddOnSuccess are added to every new settler.
        /// </summary>
        [Header("for a rec to be selected, it has to have a score above 0.")]
        public TraitTransition settlerTransition;

        /// <summary>
        /// Only townspeople whose type is a key here can be chosen, and the mapped value is the
        /// type they become.
        /// </summary>
        [Header("what to change the recruit to...")]
        public SerializableDictionary<RecruitType, RecruitType> sourceToTargetRecruitTypes = new SerializableDictionary<RecruitType, RecruitType>();
        [Header("add a trait to remember the former trait")]
        public bool keepFormerTrait = true;
        /// <summary>
        /// When empty, the shared-trait check is skipped and every candidate passes it.
        /// </summary>
        [Header("Traits at least one that must be common with the ability user and target")]
        public SerializableHashSet<Trait> TraitsToShareAtLeastOne = new SerializableHashSet<Trait>();
        [Header("min required number of citizens in the town for hiring.")]
        public int minCitizenCountInTownToHireSettler = 0;
        [Header("Can be performed only at ability casters own towns")]
        public bool castOnlyAtSelfTown = true;
        [Header("Do not create new regiment, but join the existing slots. Cannot be used if there is no slot")]
        public bool joinToRegiment;
        [Header("check to change the faction to civilian faction")]
        public bool changeFactionToCivilian;

        public int actionGoldCost;
        public int actionPointsRequired;
        public List<Trait> traitsToRemoveFromCaster;
        public List<Trait> traitsToAddToCaster;

        /// <summary>
        /// Advertises the gold and action point costs, with no trait requirement and a zero last
        /// value.
        /// </summary>
        public override Requirements GetRequirementDesc()
        {
            return new Requirements(null, actionGoldCost, actionPointsRequired, 0);
        }
        /// <summary>
        /// The list passed in is already the overlap between TraitsToShareAtLeastOne and the
        /// caster's traits. For example, with the set {A, B} and a caster holding only B, a
        /// candidate holding B passes, but one holding only A fails.
        /// </summary>
        private bool CheckCommonTraitForCandidacy(Recruit recruit, IEnumerable<Trait> ListOfTraitsToShareAtLeastOne)
        {
            if(!TraitsToShareAtLeastOne.Any()) return true;
            return ListOfTraitsToShareAtLeastOne.Intersect(recruit.allTraits).Any();
        }
        private float CalculateCandidacyScore(Recruit recruit)
        {
            return settlerTransition.GetProbability(recruit);
        }
        /// <summary>
        /// Checks run in this order, and the first one that fails supplies the reason: regiment and
        /// gold, land, slots, town, ownership, population, candidate types, shared traits, action
        /// points, then score. The reqs value is always default, and prob is 1 only when a command
        /// is returned.
        /// </summary>
        public override bool GetCommand(Recruit recruit, out Command command, out PrivaDex.SmartString failReason, out Requirements reqs, out float prob)
        {
            reqs = default;
            prob = 0;
            // A recruit without a regiment is reported as "Not enough gold".
            if (recruit.regiment && recruit.regiment.party.faction.wealth >= actionGoldCost)
            {

                if (!Map.main.IsLand(recruit.cell))
                {
                    failReason = "Land is required";
                    command = null;
                    return false;
                }
                // Only matters when joining, because the settler needs a free slot in the caster's
                // regiment.
                if (joinToRegiment && recruit.regiment.recruits.Length >= Regiment.RECRUITSLOTPOSITIONS.Length)
                {
                    failReason = "Not enough regiment slots";
                    command = null;
                    return false;
                }
                // Intersect is deferred, so this overlap is re-evaluated for each candidate tested
                // below.
                var ListOfTraitsToShareAtLeastOne = TraitsToShareAtLeastOne.Intersect(recruit.allTraits);

                // If no town is found, or the town belongs to another faction while
                // castOnlyAtSelfTown is set, control falls through to "No applicable town".
                if (Town.HasTownInVicinity(recruit.regiment, out Town town, true))
                {
                    if (!castOnlyAtSelfTown || town.ownerFaction == recruit.regiment.party.faction)
                    {
                        if (town.population < minCitizenCountInTownToHireSettler)
                        {
                            failReason = "Not enough population";
                            command = null;
                            return false;
                        }

                        var sourceRecs = town.allRecruits.Where(x => sourceToTargetRecruitTypes.ContainsKey(x.type));

                        if (!sourceRecs.Any())
                        {
                            command = null;
                            failReason = "No applicable citizen";
                            return false;
                        }
                        sourceRecs = sourceRecs
                            .Where(x => CheckCommonTraitForCandidacy(x, ListOfTraitsToShareAtLeastOne));
                        if (!sourceRecs.Any())
                        {

                            command = null;
                            failReason = "No applicable citizen";
                            return false;
                        }
                        // Action points are checked only after suitable candidates are confirmed,
                        // so a shortage is reported only when hiring would otherwise be possible.
                        if (recruit.remainingActionPoints < actionPointsRequired)
                        {
                            command = null;
                            failReason = "Not enough AP";
                            return false;
                        }
                        // Scores every remaining candidate and takes the highest. For example,
                        // scores of 0.2 and 0.7 select the 0.7 recruit, while if every score is 0
                        // the check below rejects them all.
                        var bestRecruitWScore = sourceRecs.ToDictionary(x => x, x => CalculateCandidacyScore(x))
                            .OrderByDescending(x => x.Value).FirstOrDefault();

                        // A positive score is required, so candidates the transition gives zero
                        // probability are never chosen.
                        if (bestRecruitWScore.Key != null && bestRecruitWScore.Value > 0 && sourceToTargetRecruitTypes.Contains(bestRecruitWScore.Key.type))
                        {
                            prob = 1;
                            command = new CreateSettlerAction(recruit, bestRecruitWScore.Key,
                                changeFactionToCivilian ? GameManager.main.civilianState : recruit.regiment.party.faction,
                                this, sourceToTargetRecruitTypes[bestRecruitWScore.Key.type]);
                            failReason = null;
                            return true;
                        }
                        else
                        {
                            command = null;
                            failReason = "No applicable citizen";
                            return false;
                        }
                    }
                }
                // Reached only when the town check fails, because every path inside it returns
                // early.
                failReason = "No applicable town";
            }
            else
            {
                failReason = "Not enough gold";
            }
            command = null;
            return false;
        }
    }

}
