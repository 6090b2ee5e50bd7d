/*
 * Decides whether a recruit's traits change and, if so, changes them. TryApply adds an optional
 * boost to GetProbability, rolls against the total when it lies between 0 and 1, and on success
 * Apply removes and adds the listed traits and invokes the success event. GetProbability uses
 * TraitCondition.GetMatches for requirements, blockers and promoters. GetMatches collects
 * candidate recruits through GetMatchingRecruits for its target, then filters them by faction
 * relation and by trait ages. Building bonuses for the recruit's town and a difficulty-scaled term
 * are added last.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Events;
using Aoiti.Maps;
using Aoiti.Diplomacy;
using Aoiti.Parties;

namespace Aoiti.Traits
{
    [Serializable]
    public class TraitTransition
    {

        // Base chance of the transition without any manipulation
        [Range(0, 1)]
        [Tooltip("if TRUE the summation of matching promoters are below 1, it will be regarded as probability.")]
        public float baseProbability = 1;
        /// <summary>
        /// Each entry adds its value once when the recruit's town contains its building, and only
        /// if its recTypes list is empty or holds the recruit's type.
        /// </summary>
        public List<BuildingToFloat> buidingProbBonus = new List<BuildingToFloat>();
        [Tooltip("all conditions must be met")]
        public TraitCondition[] requirements = new TraitCondition[0];
        [Tooltip("These conditions contribute to occurance by the weight of the condition. " +
            "Negative weight has opposite effect. " +
            "without these promoters, the probability weight start at passByProbability.")]
        public TraitCondition[] promoters = new TraitCondition[0];
        [Tooltip("Any of these conditions met, result in blocking of the transition")]
        public TraitCondition[] blockers = new TraitCondition[0];
        /// <summary>
        /// Multiplied by GameManager.main.difficulty and added to the probability, so a negative
        /// value makes higher difficulties less likely to trigger the transition.
        /// </summary>
        [Range(-1, 1)]
        public float perDifficultyBonus;
        public string description;
        public List<Trait> traitsToRemoveOnSuccess;
        public List<Trait> traitsToAddOnSuccess;
        public UnityEvent<Recruit> functionCallOnSuccess;

        /// <summary>
        /// Filter over the recruits chosen by target. A candidate passes if it is in the recruit's
        /// own faction, or if the relation is at or above minDiplomaticRelation in the enum's
        /// ordering. It must also hold every required trait at the minimum age and no blocking
        /// trait at its age.
        /// </summary>
        [Serializable]
        public class TraitCondition
        {
            /// <summary>
            /// Read only when the condition sits in promoters; requirements and blockers use only
            /// whether there is a match.
            /// </summary>
            [Range(-1, 2)]
            public float probabilityContribution = 1;
            public DiplomaticRelation minDiplomaticRelation = DiplomaticRelation.AtWar;
            public TraitTarget target;
            public bool multiplyProbabilityByMatch;
            /// <summary>
            /// Both maps hold trait to minimum age. A required trait must be present with age &gt;=
            /// value, while a blocking trait rejects the candidate only when present with age &gt;=
            /// value.
            /// </summary>
            public SerializableDictionary<Trait, int> requiredTraitAndMinAges = new SerializableDictionary<Trait, int>();
            public SerializableDictionary<Trait, int> blockingTraitAndMinAges = new SerializableDictionary<Trait, int>();

            /// <summary>
            /// Returns the number of passing candidates and fills matches with them. With
            /// stopAtFirstMatch the count is at most 1, which is all requirements and blockers
            /// need. With both maps empty, every candidate that passes the relation check matches.
            /// </summary>
            public int GetMatches(Recruit recruit, out List<Recruit> matches, bool stopAtFirstMatch = false)
            {
                matches = new List<Recruit>();
                var ownFaction = recruit.faction;
                int matchesCount = 0;
                Recruit[] matchingRecruits = GetMatchingRecruits(recruit, target);
                foreach (var matchRec in matchingRecruits)
                {
                    // The same-faction test short-circuits, so relations is never indexed with the
                    // recruit's own faction.
                    if (ownFaction == matchRec.faction || ownFaction.relations[matchRec.faction].diplomatic >= minDiplomaticRelation)
                    {
                        bool blockersPresent = false;
                        var traitManager = matchRec.traitManager;

                        // A missing required trait, or one younger than its minimum age, rejects
                        // the candidate and ends the loop early.
                        foreach (var reqPair in requiredTraitAndMinAges)
                        {
                            if (traitManager.TryGetValue(reqPair.Key, out var traitAge))
                            {
                                if (traitAge < reqPair.Value)
                                    blockersPresent = true;
                            }
                            else
                            {
                                blockersPresent = true;
                            }
                            if (blockersPresent)
                                break;
                        }
                        // An absent blocking trait never rejects. For example, with a minimum of
                        // 3, a candidate holding the trait at age 2 passes and one at age 3 is
                        // rejected.
                        foreach (var blockPair in blockingTraitAndMinAges)
                        {
                            if (traitManager.TryGetValue(blockPair.Key, out var traitAge))
                            {
                                if (traitAge >= blockPair.Value)
                                {
                                    blockersPresent = true;
                                    break;
                                }
                            }
                        }
                        if (!blockersPresent)
                        {
                            matches.Add(matchRec);
                            matchesCount++;
                            if (stopAtFirstMatch)
                                break;
                        }

                    }
                }
                return matchesCount;
            }

        }
        /// <summary>
        /// A total of 1 or more applies without a roll, and 0 or less never applies. For example,
        /// boost 0.2 plus probability 0.5 gives 0.7, and a roll above 0.7 fails. The boost is added
        /// after GetProbability, so a positive boost can still pass when requirements or blockers
        /// made that method return 0.
        /// </summary>
        public bool TryApply(Recruit recruit, float probabilityBoost = 0)
        {
            var finalProb = probabilityBoost + GetProbability(recruit);
            if (finalProb <= 0)
                return false;
            if (finalProb < 1)
            {
                if (UnityEngine.Random.Range(0f, 1f) > finalProb)
                {
                    return false;
                }
            }
            return Apply(recruit);
        }
        /// <summary>
        /// Returns true if RemoveAll or AddAll reports a change, and the event fires only in that
        /// case.
        /// </summary>
        bool Apply(Recruit recruit)
        {
            bool anyChange = false;
            if (recruit.traitManager.RemoveAll(traitsToRemoveOnSuccess))
                anyChange = true;
            if (recruit.traitManager.AddAll(traitsToAddOnSuccess))
                anyChange = true;
            // A transition with both lists empty still counts as a success, with a warning, so
            // functionCallOnSuccess is invoked for it.
            if (traitsToRemoveOnSuccess.Count == 0 && traitsToAddOnSuccess.Count == 0)
            {
                Debug.LogWarning("No change is made! The transition is empty.", recruit);
                anyChange = true;
            }
            if (anyChange)
                functionCallOnSuccess.Invoke(recruit);
            return anyChange;
        }
        /// <summary>
        /// The result is not clamped and can be above 1 or below 0. Every requirement needs at
        /// least one match, and any blocker with a match returns 0 before base, promoter or
        /// building values are added.
        /// </summary>
        public float GetProbability(Recruit recruit)
        {
            foreach (var requirement in requirements)
            {
                if (requirement.GetMatches(recruit, out _, true) <= 0)
                {
                    return 0;
                }
            }
            foreach (var requirement in blockers)
            {
                if (requirement.GetMatches(recruit, out _, true) > 0)
                {
                    return 0;
                }
            }
            float generalPromoterMultiplier = 0;
            foreach (var promoter in promoters)
            {
                var matches = promoter.GetMatches(recruit, out _);
                // Example: contribution 0.25 with 3 matches adds 0.75 when
                // multiplyProbabilityByMatch is set, and 0.25 otherwise. A negative contribution
                // lowers the total.
                generalPromoterMultiplier += (promoter.multiplyProbabilityByMatch ? matches : Mathf.Min(matches, 1)) * promoter.probabilityContribution;
            }

            float buildingBonus = 0;
            var town = recruit.town;
            // A recruit without a town gets no building bonus.
            if (town)
            {
                foreach (var buildingBonusAmmount in buidingProbBonus)
                {
                    if (town.buildings.Contains(buildingBonusAmmount.building))
                    {
                        if (buildingBonusAmmount.recTypes.Count == 0 || buildingBonusAmmount.recTypes.Contains(recruit.type))
                        {
                            buildingBonus += buildingBonusAmmount.value;
                        }
                    }
                }
            }

            // Example: base 0.5, promoters 0.25, building 0.1, perDifficultyBonus -0.1 and
            // difficulty 2 give 0.5 + 0.25 + 0.1 - 0.2 = 0.65.
            return generalPromoterMultiplier + baseProbability + buildingBonus + perDifficultyBonus * GameManager.main.difficulty;
        }
        /// <summary>
        /// Selects which recruits a condition inspects. Names ending in ButSelf query the same
        /// group as their counterpart without the recruit itself, as shown by GetMatchingRecruits
        /// passing true for exclusion.
        /// </summary>
        [Serializable]
        public enum TraitTarget
        {
            Self,
            AllInSameEntity,    //regiments are entities 
            AllInSameEntityButSelf, //regiments are entities 
            AllInSameLocation,
            AllInSameLocationButSelf,
            AllInVicinity,
            AllInVicinityButSelf,
            AllInSameRegiment_forReg,
            AllInSameRegimentButSelf_forReg,
            AllInTown_forTown,
            AllInTownButSelf_forTown,
            AllInTownAtSameLocation_forReg,
            AllInTownInVicinity_forReg,
            AllInRegimentsInVicinity_forBoth,
            AllInRegimentsInVicinityButSelf_forBoth,
            AllInRegimentsOnSameLocation_forTown
        }

        /// <summary>
        /// Maps each target to a recruit query. ButSelf variants pass true as the third argument,
        /// and Vicinity variants pass an extra argument of 1 where the SameLocation ones omit it.
        /// Cases gated on regiment or town return an empty array when the recruit lacks one, so a
        /// requirement using them yields 0 and a blocker using them never blocks.
        /// </summary>
        public static Recruit[] GetMatchingRecruits(Recruit recruit, TraitTarget target)
        {
            switch (target)
            {
                case TraitTarget.Self:
                    return new Recruit[] { recruit };
                case TraitTarget.AllInSameEntity:
                    return recruit.GetRecruitsInSameEntity().ToArray();
                case TraitTarget.AllInSameEntityButSelf:
                    return recruit.GetRecruitsInSameEntity(true).ToArray();
                case TraitTarget.AllInSameLocation:
                    return recruit.GetRecruitsInVicinity(true, true, false).ToArray();
                case TraitTarget.AllInSameLocationButSelf:
                    return recruit.GetRecruitsInVicinity(true, true, true).ToArray();
                case TraitTarget.AllInVicinity:
                    return recruit.GetRecruitsInVicinity(true, true, false, 1).ToArray();
                case TraitTarget.AllInVicinityButSelf:
                    return recruit.GetRecruitsInVicinity(true, true, true, 1).ToArray();
                case TraitTarget.AllInSameRegiment_forReg:
                    if (recruit.regiment)
                        return recruit.GetRecruitsInSameEntity().ToArray();
                    else
                        return new Recruit[0];
                case TraitTarget.AllInSameRegimentButSelf_forReg:
                    if (recruit.regiment)
                        return recruit.GetRecruitsInSameEntity(true).ToArray();
                    else
                        return new Recruit[0];
                case TraitTarget.AllInTown_forTown:
                    if (recruit.town)
                        return recruit.GetRecruitsInSameEntity().ToArray();
                    else
                        return new Recruit[0];
                case TraitTarget.AllInTownButSelf_forTown:
                    if (recruit.town)
                        return recruit.GetRecruitsInSameEntity(true).ToArray();
                    else
                        return new Recruit[0];
                case TraitTarget.AllInTownAtSameLocation_forReg:
                    if (recruit.regiment) //should have regiment.. but might have attached units...
                        return recruit.GetRecruitsInVicinity(false, true, false).ToArray();
                    else
                        return new Recruit[0];
                case TraitTarget.AllInTownInVicinity_forReg:
                    if (recruit.regiment) //should have regiment.. but might have attached units...
                        return recruit.GetRecruitsInVicinity(false, true, false, 1).ToArray();
                    else
                        return new Recruit[0];
                case TraitTarget.AllInRegimentsInVicinity_forBoth:
                    return recruit.GetRecruitsInVicinity(true, false, false, 1).ToArray();
                case TraitTarget.AllInRegimentsInVicinityButSelf_forBoth:
                    return recruit.GetRecruitsInVicinity(true, false, true, 1).ToArray();
                case TraitTarget.AllInRegimentsOnSameLocation_forTown:
                    if (recruit.town)
                        return recruit.GetRecruitsInVicinity(true, false, false).ToArray();
                    else
                        return new Recruit[0];
                default:
                    // Reached only by a value outside the declared members, such as an int cast to
                    // TraitTarget.
                    throw new NotImplementedException("not implemented royalty yet!");
            }
        }
    }
}
