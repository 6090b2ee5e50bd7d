/*
 * Study ability: a recruit converts AP, in whole steps of AP_step, plus an optional per-step
 * resource cost, into experience and an optional resource gain. CanPerform works out how many
 * steps both the recruit's AP and the warehouse allow and builds the matching Requirements, which
 * execution consumes in one go. It runs again when the command executes, so the step count
 * reflects the state at that moment.
 */
using Aoiti.Parties;
using Aoiti.Traits;
using PrivaDex;
using System.Threading.Tasks;
using UnityEngine;
using Aoiti.Cargolization;


using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Quaternion = UnityEngine.Quaternion;
using Aoiti.Industry;
using Aoiti.Factions;
using Aoiti.UI;

[CreateAssetMenu(menuName = "GameCore/Abilities/Research Related/new Study Aa.")]
public class StudyActionAbility : ActionAbility {
    [Header("Costs")]
    public int AP_step = 10;
    public ResourceType requiredResourceTypePerAPStep;
    public int requiredResourceAmountPerAPStep;

    [Header("Gains")]
    public float ExpPerAP_step;
    public int resourceAmountToAddPerAP_step;
    public ResourceType resourceToAdd;

    /// <summary>
    /// Describes the cost of a single step; resources stay null when no resource is required.
    /// </summary>
    public override Requirements GetRequirementDesc() {
        SerializableDictionary<ResourceType, int> resources;
        if (requiredResourceTypePerAPStep) {
            resources = new() { { requiredResourceTypePerAPStep, requiredResourceAmountPerAPStep } };
        } else {
            resources = null;
        }
        return new Requirements(resources, 0, AP_step);
    }

    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob) {
        if (CanPerform(recruit, out failReason, out reqs, out _)) {
            command = new StudyCommand(recruit, this);
            prob = 1;
            return true;
        }
        command = null;
        prob = 0;
        return false;
    }

    public bool CanPerform(Recruit recruit, out SmartString failReason, out Requirements reqs, out int number) {        
        failReason = null;
        reqs = new();
        // Whole steps the recruit's AP can pay for. Example: 35 AP with AP_step 10 gives 3.
        number = Mathf.FloorToInt(recruit.remainingActionPoints / AP_step);
        if (number < 1) {
            failReason = "Not enough AP";
        }
        if (requiredResourceTypePerAPStep) {
            // Steps the warehouse stock can pay for; the smaller of the two limits wins. Example:
            // 7 in stock at 2 per step gives 3, so with 35 AP the count stays 3.
            var np2 = Mathf.FloorToInt(recruit.faction.warehouse[requiredResourceTypePerAPStep] / requiredResourceAmountPerAPStep);
            number = Mathf.Min(number, np2);
            // The AP message takes priority; the resource message is set only when AP was
            // sufficient.
            if (np2 < 1 && failReason is null) {
                failReason = $"Not enough {requiredResourceTypePerAPStep.name}";
            }
        }
        // Requirements cover all affordable steps. When no step is affordable, they fall back to
        // the cost of one step so the caller can show what a single step would need.
        if (number > 0) {
            if (requiredResourceTypePerAPStep) {
                SerializableDictionary<ResourceType, int> res = new() {
                    { requiredResourceTypePerAPStep, requiredResourceAmountPerAPStep * number }
                };
                reqs.resources = res;
            }
            reqs.recruit_AP = number * AP_step;
        } else {
            if (requiredResourceTypePerAPStep) {
                SerializableDictionary<ResourceType, int> res = new() {
                    { requiredResourceTypePerAPStep, requiredResourceAmountPerAPStep }
                };
                reqs.resources = res;
            }
            reqs.recruit_AP = AP_step;
        }
        return number > 0;
    }

    public class StudyCommand : Command {

        private Recruit recruit;
        private StudyActionAbility ability;

        public StudyCommand(Recruit recruit, StudyActionAbility ability) {
            this.recruit = recruit;
            this.ability = ability;
        }

        protected override async Task<CommandState> AsyncExecuter() {
            // count is set by CanPerform even when it fails, and the final result depends on count
            // alone.
            if (ability.CanPerform(recruit, out _, out var reqs, out var count)) {
                if (ability.animation != RecruitAction.none) {
                    recruit.animationController.Animate(ability.animation, recruit.cell, ability.animationDelayRange.RandomInRange());
                }
                reqs.ConsumeAllFor(recruit, Faction.WealthChangeReason.AgentActions);
                // Gains scale with the step count. Example: 3 steps with
                // resourceAmountToAddPerAP_step 5 add 15 units and show three sprites 250 ms
                // apart.
                recruit.experience += ability.ExpPerAP_step * count;
                if (ability.resourceToAdd) {
                    recruit.faction.warehouse[ability.resourceToAdd] += count * ability.resourceAmountToAddPerAP_step;
                    for (int i = 0; i < count; i++) {
                        EventReporter.FloatingSprite(ability.resourceToAdd.sprite, recruit.cell, offset: new Vector3(0, 1), delay: i*250);
                    }
                }
            }
            
            return count > 0 ? CommandState.Succesful : CommandState.Failed;
        }
    }
}
