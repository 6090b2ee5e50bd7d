/*
 * Defines the base for abilities a recruit can trigger as queued commands, and one concrete
 * ability that applies a trait transition to other recruits. A caller asks GetCommand, which for
 * the concrete ability runs CanPerform; on success it gets an EffectOthersCommand, and
 * CommandAction puts it on the static TestMoveArmy.commandQueue. When executed, the command runs
 * CanPerform again, applies targetTransition to each match and rewards the actor if any apply. It
 * then deducts the costs through Requirements, which also checks costs against the recruit's
 * faction and action points and renders them as sprite-tagged text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Parties;
using PrivaDex;
using UnityEngine;
using UnityEngine.Serialization;

namespace Aoiti.Traits
{
    public abstract class ActionAbility : Ability, IActionAbility
    {
        [field: SerializeReference] public bool showOnlyIfApplicable { get; set; } = false;
        [field: SerializeReference] public bool automatable { get; set; } = false;
        [field: SerializeReference] public bool actionPerRecruit { get; set; } = false;
        /// <summary>
        /// Added to the recruit's experience by EffectOthersCommand only when at least one target
        /// transition succeeds.
        /// </summary>
        [field: SerializeReference] public int experienceOnSuccess { get; set; } = 0;
        [field: SerializeReference] public string label { get; set; }
        [field: SerializeReference] public string infoText { get; set; }
        [field: SerializeReference] public string helperInfoText { get; set; }
        [field: SerializeReference] public string failureText { get; set; }
        [field: SerializeReference] public string inabilityText { get; set; }
        [field: SerializeReference] public Sprite image { get; set; }
        // Define customs
        [field: SerializeField] public RecruitAction animation { get; set; } = RecruitAction.none;
        /// <summary>
        /// set lower and upper limit for the animation delay in milliseconds
        /// </summary>
        [field: SerializeField] public MinMaxInt animationDelayRange{ get; set; }

        /// <summary>
        /// Implementations return true with a command when the recruit can act; otherwise command
        /// is null and failReason says why.
        /// </summary>
        public abstract bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float probability);

        public abstract Requirements GetRequirementDesc();

        /// <summary>
        /// Enqueues the command instead of running it, so its effects happen later when the queue
        /// is processed; a null command, as GetCommand returns on failure, is dropped.
        /// </summary>
        public virtual void CommandAction(Command command)
        {
            if (command != null) {
                TestMoveArmy.commandQueue.Enqueue(command);
            }
        }

        /// <summary>
        /// Shared user-facing messages; the fields are static and assignable, while the
        /// expression-bodied members build a new SmartString on each access.
        /// </summary>
        public static class FailReason
        {
            public static SmartString NotEnoughAP = "Not enough AP";
            public static SmartString NotEnoughRegimentAP = "Not enough regiment AP";
            public static SmartString NotInOwnTerritory = "Not inside own territory";
            public static SmartString NotInAllyTerritory = "Not inside ally territory";
            public static SmartString NotInAllyOrOwnTerritory = "Not inside ally or own territory";
            public static SmartString NotInEnemyTerritory = "Not inside enemy territory";
            public static SmartString NotInNeutralTerritory = "Not inside neutral territory";
            public static SmartString NotEnoughGold = "Not enough gold";
            public static SmartString NotOnLand = "Not located on land";
            /// <summary>
            /// Joins translated names, so lacking two resources A and B gives "Insufficient A, B";
            /// the single-resource overloads below use the raw name untranslated.
            /// </summary>
            public static SmartString InsufficientResource(IEnumerable<ResourceType> lackingResources) =>
                $"Insufficient {string.Join(", ", lackingResources.Select(x => x.name.SKTranslateFromString()))}";
            public static SmartString InsufficientResource(ResourceType lackingResource) =>
                $"Insufficient {lackingResource.name}";
            public static SmartString InsufficientResource(ResourceType lackingResource, int count) =>
                $"Insufficient {lackingResource.name}. {count} required";
            public static SmartString InsufficientGold => "Not enough gold";
            public static SmartString NoTownNearby => "No town in the vicinity";
            public static SmartString NoAgentNearby => "No agent in the vicinity";
            public static SmartString NoTownAtLocation => "No town at the location";
            public static SmartString NoOpponentTownAtLocation => "No opponent town at the location";
            public static SmartString HasNoPathOrTooFar => "There is no path available or too far";
            public static SmartString NoRouteAvailable => "There is no route available in this town";
            public static SmartString NoApplicableCitizen => "No applicable citizen";
            public static SmartString NoApplicableBuilding => "No applicable building";
            public static SmartString NoApplicableUnit => "No applicable unit";
            public static SmartString AgentDied => "Agent is dead";
            public static SmartString NoOpponentTownNearby => "No opponent town nearby";
        }

        [System.Serializable]
        public struct Requirements
        {
            public int wealth;
            public int recruit_AP;
            public int regiment_AP;
            public float experience;
            public SerializableDictionary<ResourceType, int> resources; // e.g. corruption, research
            /// <summary>
            /// min and useAllAP only change the text from ToString ("min " prefix, "+" after AP),
            /// except that useAllAP also zeroes remaining AP in ConsumeAllFor.
            /// </summary>
            public bool min;
            public bool useAllAP;

            /// <summary>
            /// True when any cost field is non-zero (negative values count) or the resource map has
            /// entries; min and useAllAP are ignored.
            /// </summary>
            public bool IsNotNull() => recruit_AP != 0 || regiment_AP != 0 || experience != 0f || wealth != 0 || resources != null && resources.Any();

            /// <summary>
            /// This overload always creates an empty resource map, while the next one keeps
            /// whatever is passed, possibly null, which is why every resources access checks for
            /// null.
            /// </summary>
            public Requirements(int AP, int cumulativeAP = 0, bool min = false, bool useAllAP = false)
            {
                recruit_AP = AP;
                regiment_AP = cumulativeAP;
                wealth = 0;
                experience = 0;
                resources = new();
                this.min = min;
                this.useAllAP = useAllAP;
            }

            /// <summary>
            /// The cumulativeAP parameter becomes regiment_AP and exp becomes experience.
            /// </summary>
            public Requirements(SerializableDictionary<ResourceType, int> resources = null, int wealth = 0, int AP=0, int cumulativeAP = 0, float exp = 0, bool min = false, bool useAllAP = false)
            {
                recruit_AP = AP;
                regiment_AP = cumulativeAP;
                this.wealth = wealth;
                experience = exp;
                this.resources = resources;
                this.min = min;
                this.useAllAP = useAllAP;
            }

            /// <summary>
            /// All zeros with a null resource map, so IsNotNull is false and ToString returns an
            /// empty string.
            /// </summary>
            public static Requirements Empty => default;

            /// <summary>
            /// Only positive values are shown, in the order recruit AP, regiment AP, experience,
            /// resources, wealth, with no separator except between resources; e.g. recruit_AP 2,
            /// wealth 5, useAllAP true gives "2+&lt;sprite name=action points&gt;5&lt;sprite
            /// name=coin&gt;".
            /// </summary>
            public override string ToString()
            {
                if (!IsNotNull()) return string.Empty;
                var str = min? "min " : "";
                if (recruit_AP > 0) str += $"{recruit_AP}{(useAllAP? "+":"")}<sprite name=action points>";
                if (regiment_AP > 0) str += $"{regiment_AP}{(useAllAP ? "+" : "")}<sprite name=cumulative action points>";
                if (experience > 0) str += $"{experience}<sprite name=experience>";
                if (resources != null && resources.Any()) str += string.Join(" ", resources.Select(x => $"{x.Value}<sprite name={x.Key.name}>"));
                if (wealth > 0) str += $"{wealth}<sprite name=coin>";
                return str;
            }

            /// <summary>
            /// returns <see langword="false"/> if ActionReqs not met, and <paramref name="failReason"/> will have a reason. Inverse is not necessarily the case.
            /// </summary>
            public bool CanBeMetBy(Recruit recruit, out SmartString failReason)
            {
                // The checks run in sequence and each failing one overwrites failReason, so the
                // last failure wins: lacking both gold and AP reports NotEnoughAP. Experience is
                // not checked here.
                var faction = recruit.faction;
                failReason = null;
                if (wealth > faction.wealth) failReason = ActionAbility.FailReason.NotEnoughGold;
                if (resources != null && resources.Any() && !faction.warehouse.HasAll(resources, out var missingResources)) failReason = ActionAbility.FailReason.InsufficientResource(missingResources);
                if (recruit_AP > 0 && recruit.remainingActionPoints < recruit_AP) failReason = ActionAbility.FailReason.NotEnoughAP;
                if (regiment_AP > 0 && recruit.regiment.totalActionPoints < regiment_AP) failReason = ActionAbility.FailReason.NotEnoughRegimentAP;
                return failReason == null;
            }

            /// <summary>
            /// Deducts costs without checking them first, so callers should confirm CanBeMetBy
            /// beforehand.
            /// </summary>
            public void ConsumeAllFor(Recruit recruit, Faction.WealthChangeReason wealthChangeReason = Faction.WealthChangeReason.AgentActions)
            {
                var faction = recruit.faction;
                if (wealth > 0) faction.AddDropWealth(wealthChangeReason, -wealth);
                if (resources != null && resources.Any()) faction.warehouse.Consume(resources);
                if (recruit_AP > 0) recruit.remainingActionPoints -= recruit_AP;
                // The regiment drop subtracts the recruit's own cost: regiment_AP 5 and recruit_AP
                // 2 call DropActionPointsFromAll(3).
                if (regiment_AP > 0) recruit.regiment.DropActionPointsFromAll(regiment_AP - recruit_AP);
                // Applied last, so it zeroes the recruit's remaining AP whatever the deductions
                // above left.
                if (useAllAP) recruit.remainingActionPoints = 0;
            }
        }
    }



    /// <summary>
    /// Asset ability that targets other recruits. The inherited animation plays only when
    /// CanPerform passes, with a random delay; actionAnimation plays after the attempt regardless
    /// of outcome.
    /// </summary>
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Effect Others Aa.")]
    public class EffectOthersActionAbility : ActionAbility, IProbabilistic
    {
        public int AP_cost;
        public int goldCost;
        public string ActionName;
        [Header("the matching recruits must match at least one condition.")]
        public TraitTransition.TraitCondition[] MatchingConditions;
        /// <summary>
        /// FormerlySerializedAs lets assets saved under the name applyToFirstMatchOnly load into
        /// this field. When set, only one matched recruit is targeted.
        /// </summary>
        [FormerlySerializedAs("applyToFirstMatchOnly")] public bool applyOnlyOnce;
        public bool applyRandomly;
        public TraitTransition targetTransition;
        public TraitTransition selfTransitionIfSuccessful;
        [Header("Animations")]
        public RecruitAction actionAnimation;
        public VFXManager.VFXEvent vfxEvent;
        public SerializableDictionary<ResourceType, int> requiredResources = new();
        /// <summary>
        /// Milliseconds the command waits after its animation before placing the VFX and reporting
        /// the result.
        /// </summary>
        public int delayTimeMS = 50;

        /// <summary>
        /// Builds only gold, AP and resource costs; regiment AP and experience stay zero.
        /// </summary>
        public override Requirements GetRequirementDesc()
        {
            var AP_Req = AP_cost;
            var wealthReq = goldCost;
            return new Requirements(requiredResources, wealthReq, AP_Req);
        }

        /// <summary>
        /// On failure prob is reset to 0, but reqs and failReason from CanPerform are still
        /// returned to the caller.
        /// </summary>
        public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
        {
            if (CanPerform(recruit, out failReason, out reqs, out var _, out prob)) {
                command = new EffectOthersCommand(recruit, this);
                return true;
            }
            command = null;
            prob = 0;
            return false;
        }

        public bool CanPerform(Recruit recruit, out SmartString failReason, out Requirements reqs, out HashSet<Recruit> matches, out float prob)
        {
            failReason = null;
            prob = 0;
            reqs = GetRequirementDesc();
            // The bool result is ignored on purpose: failReason carries it and the final return
            // tests failReason.
            reqs.CanBeMetBy(recruit, out failReason);
            matches = new();

            // Conditions are checked in array order. Without applyOnlyOnce, matches from every
            // condition are merged into the set, which drops duplicates, and prob stays 0.
            foreach (var condition in MatchingConditions) {
                condition.GetMatches(recruit, out var _matches, applyOnlyOnce);
                // With applyOnlyOnce, the first condition that yields any match picks one recruit
                // (random or first) and stops the loop. prob is taken from the first match even
                // when a random one is chosen.
                if (applyOnlyOnce && _matches.Any()) {
                    matches = new() { applyRandomly ? _matches.GetRandomItem() : _matches.First() };
                    prob = Mathf.Max(prob, targetTransition.GetProbability(_matches.First()));
                    break;
                }
                matches.AddRange(_matches);
            }

            // Having no target replaces any requirement failure message, so NoApplicableUnit is
            // reported even when gold or AP was also short.
            if (!matches.Any()) {
                failReason = FailReason.NoApplicableUnit;
            }
            return failReason == null;
        }
    }
    /// <summary>
    /// Executes an EffectOthersActionAbility for one recruit when its queued turn comes. The
    /// command's name is taken from the ability's ActionName.
    /// </summary>
    public class EffectOthersCommand : Command
    {
        EffectOthersActionAbility ability;
        Recruit recruit;

        public EffectOthersCommand(Recruit recruit, EffectOthersActionAbility ability)
        {
            this.name = ability.ActionName;
            this.recruit = recruit;
            this.ability = ability;
        }

        /// <summary>
        /// CanPerform runs again because the recruit's state and targets may have changed since the
        /// command was queued.
        /// </summary>
        protected override async Task<CommandState> AsyncExecuter()
        {
            int successCount = 0;

            if (ability.CanPerform(recruit, out var failReason, out var reqs, out var matches, out _)) {
                if (ability.animation != RecruitAction.none) {
                    recruit.animationController.Animate(ability.animation, recruit.cell, ability.animationDelayRange.RandomInRange(), true);
                }

                foreach (var match in matches) {
                    if (ability.targetTransition != null) {
                        // Counts only targets whose TryApply returned true; matches without a
                        // targetTransition add nothing.
                        successCount += ability.targetTransition.TryApply(match) ? 1 : 0;
                    }
                }
                if (successCount > 0) {
                    ability.selfTransitionIfSuccessful?.TryApply(recruit);
                    recruit.experience += ability.experienceOnSuccess;
                }
                // Costs are paid whenever CanPerform passed, even if no transition succeeded and
                // the command ends Failed.
                reqs.ConsumeAllFor(recruit);
            }

            // The action animation, delay and VFX below also run when CanPerform failed; only
            // animations the controller classes as non-blocking idle are skipped.
            if (!Aoiti.Animations.RecruitAnimatorController.IsNonBlockingIdleAction(ability.actionAnimation)) {
                recruit.animationController.Animate(ability.actionAnimation, recruit.cell);
            }
            await Task.Delay(ability.delayTimeMS);
            if (ability.vfxEvent != VFXManager.VFXEvent.None) VFXManager.PlaceVFX(ability.vfxEvent, recruit.cell);
            // Success means at least one target transition applied; failing requirements or zero
            // successes both give Failed.
            return successCount > 0 ? CommandState.Succesful : CommandState.Failed;
        }
    }
}
