/*
 * Lets a recruit standing on an extraction site save seeds of the plant resource there, giving it
 * a trait tied to that resource. GetCommand runs CanPerform, which checks action points, a
 * seedable resource on the recruit's cell as its faction perceives it, a high enough production
 * bonus for that resource at the site, and a positive trait-transition chance. If all pass, it
 * hands back a SeedSavingCommand. The command runs the same checks again when it executes, then
 * spends AP and rolls the transition.
 */
using Aoiti.Industry;
using PrivaDex;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;
using System.Threading.Tasks;
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "GameCore/Abilities/Botanist Related/new Seed Saving Aa.")]
public class SeedSavingActionAbility : ActionAbility, IProbabilistic
{

    /// <summary>
    /// Minimum productionBonus the site's collection for this resource must reach; with 2, a
    /// collection at bonus 1 fails the check.
    /// </summary>
    public int min_extraction_count = 2;
    public int AP_cost;
    public bool zero_AP_on_Success;
    /// <summary>
    /// Keys decide which resources qualify; on success all values are removed before the matching
    /// one is added, so a new seed trait replaces any earlier one from this table.
    /// </summary>
    public SerializableDictionary<ResourceType, Trait> seedableResources;
    /// <summary>
    /// Extra chance per resource for the roll; a resource missing here passes the float default, 0.
    /// </summary>
    public SerializableDictionary<ResourceType, float> seedingProbabiltyBonuses;
    public TraitTransition traitTransition;

    public override ActionAbility.Requirements GetRequirementDesc()
    {
        return new ActionAbility.Requirements(null, 0, AP_cost, 0, 0, zero_AP_on_Success);
    }

    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason,
        out Requirements reqs, out float prob)
    {
        // Requirements come back empty here; the AP cost is described by GetRequirementDesc.
        reqs = new();

        if (CanPerform(recruit, out failReason, out prob))
        {
            command = new SeedSavingCommand(recruit, this);
            return true;
        }
        else
        {
            command = null;
            // A failed check may leave a negative probability from CanPerform, so it is reset to
            // 0.
            prob = 0f;
            return false;
        }
    }

    private bool CanPerform(Recruit recruit, out SmartString failReason, out float prob)
    {
        prob = 0;
        if (recruit.remainingActionPoints < AP_cost)
        {
            failReason = new SmartString("Not enough AP");
            return false;
        }
        // The perceived map is used, so the check follows what the faction sees on that cell.
        var resource = Map.main.GetResourceAt(recruit.cell, recruit.faction.perceptedMap);
        if (resource == null || !seedableResources.ContainsKey(resource))
        {
            failReason = new SmartString("Cannot find suitable plant");
            return false;
        }
        var observedImprovement = Map.main.GetImprovementTile<extractionSiteTile>(recruit.cell);
        if (observedImprovement == null || !observedImprovement.pastureCollections.TryGetValue(resource , out var collection)
            || collection.productionBonus < min_extraction_count)
        {
            failReason = new SmartString("Seed Saving requires a higher level extraction site");
            return false;
        }
        // Base chance only; the per-resource bonus is passed in when the command rolls.
        prob = traitTransition.GetProbability(recruit);
        if (prob <= 0)
        {
            failReason = new SmartString("Not applicable");
            return false;
        }
        failReason = null;
        return true;
    }

    public class SeedSavingCommand : Command
    {
        Recruit recruit;

        SeedSavingActionAbility ability;

        public SeedSavingCommand(Recruit recruit, SeedSavingActionAbility ability)
        {
            this.recruit = recruit;

            this.ability = ability;
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            // If a recheck fails, no AP is spent and the failure message below is reported.
            if (ability.CanPerform(recruit, out _ , out var _))
            {
                if (ability.animation != RecruitAction.none)
                {
                    recruit.animationController.Animate(ability.animation , recruit.cell, ability.animationDelayRange.RandomInRange());
                }
                // AP is spent before the roll, so a failed roll still costs AP_cost.
                recruit.remainingActionPoints -= ability.AP_cost;
                var resource = Map.main.GetResourceAt(recruit.cell, recruit.faction.perceptedMap);
                if (ability.traitTransition.TryApply(recruit , ability.seedingProbabiltyBonuses.GetValueOrDefault(resource)))
                {
                    recruit.traitManager.RemoveAll(ability.seedableResources.Values);
                    recruit.AddTrait(ability.seedableResources[resource]);
                    if (ability.zero_AP_on_Success)
                    {
                        // Leaves the recruit with no AP for further actions after a success.
                        recruit.remainingActionPoints = 0;
                    }
                    SmartString message = new SmartString($"{resource.name} seeds are saved succesfully.");
                    EventReporter.ReportMessage(MoreColors.coral, recruit.faction, (string)message, audioTag:"planting");
                    recruit.experience += ability.experienceOnSuccess;
                    return CommandState.Succesful;
                }
            }
            // Reached both when the rechecks fail and when the roll fails.
            EventReporter.ReportMessage(MoreColors.coral, recruit.faction, (string)new SmartString($"Failed to collect seeds. May try again later."), audioTag: "planting");
            return CommandState.Failed;
        }
    }
}
