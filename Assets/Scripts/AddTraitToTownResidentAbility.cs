/*
 * Lets a recruit try to apply a trait transition to a resident of a town on or next to its
 * regiment's cell. GetCommand runs a series of checks and returns a command only when none of them
 * set a fail reason. The command later checks the town, recruit and action points again, consumes
 * the listed resources, deducts action points and applies the transition to the first resident
 * that accepts it.
 */
using Aoiti;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using PrivaDex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(menuName = "GameCore/Abilities/new Add Trait to Town Resident Aa.")]
public class AddTraitToTownResidentAbility : ActionAbility
{
    /// <summary>
    /// An empty list means no condition on the acting recruit is required.
    /// </summary>
    [Header("at least one condition must be met by the agent")]
    public List<TraitTransition.TraitCondition> subjectConditions = new List<TraitTransition.TraitCondition>();
    public bool addTraitOnlyIfAbsent;
    [Header("transition to apply to the target")]
    [FormerlySerializedAs("transition")]
    public TraitTransition objectTransition;
    /// <summary>
    /// Serves both as the minimum action points needed and as the amount deducted when the command
    /// runs.
    /// </summary>
    public int minAP_requirement;
    public SerializableDictionary<ResourceType, int> resourceReqs;


    public override Requirements GetRequirementDesc()
    {
        // Only the action-point requirement is reported here; resource requirements are not
        // included.
        return new Requirements(null,0, minAP_requirement);
    }

    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failreason, out Requirements reqs, out float prob)
    {
        reqs = default;
        command = default;
        prob = 0;
        failreason = null;

        // This check does not return early, so a later failing check replaces its reason; only the
        // last failure set is reported.
        if (recruit.remainingActionPoints < minAP_requirement)
        {
            failreason = FailReason.NotEnoughAP;
        }

        // This is the only check that returns at once.
        if(subjectConditions.Any() && !subjectConditions.Any(x =>
        {
            return x.GetMatches(recruit, out _) > 0;
        }))
        {
            failreason = new SmartString($"Conditions not met") ;
            return false;
        }
        

        

        Faction sourceFaction = recruit.regiment?.party.faction;
        // Lists each resource type whose warehouse stock is below the required amount, such as 3
        // in stock against 5 required.
        IEnumerable<ResourceType> failedRT = resourceReqs.Where(x => sourceFaction.warehouse[x.Key] < x.Value).Select(x => x.Key);

        if (failedRT.Any())
        {
            failreason = FailReason.InsufficientResource(failedRT);
        }

        // Expanding the regiment's cell by one also searches neighbouring cells.
        List<Vector3Int> cellsInTown = new List<Vector3Int> { recruit.regiment.locatedCell }.Expand(1).ToList();
        Town town = null;

        // Any stops at the first cell that has a town, so that town becomes the target.
        if (!cellsInTown.Any((Vector3Int c) => TownsManager.main.HasTownAt(c, out town)))
        {
            failreason = new SmartString("No town in vicinity");
        }

        if(town != null)
        {
            if(addTraitOnlyIfAbsent && objectTransition.traitsToAddOnSuccess.Any() && 
                town.allRecruits.Any(r => 
            r.traitManager.Keys.Intersect(objectTransition.traitsToAddOnSuccess).Any()))
            {
                
                failreason = new SmartString("Trait already exists in town");

            }

            if(objectTransition.traitsToRemoveOnSuccess.Any() && !town.allRecruits.Any(r =>
            r.traitManager.Keys.Intersect(objectTransition.traitsToRemoveOnSuccess).Any()))
            {
                failreason = new SmartString("Trait not present in town");
            }

            // The chance reported is the highest probability among residents, or 0 when the town
            // has no residents.
            prob = town.allRecruits.Any() ? town.allRecruits.Max(r => objectTransition.GetProbability(r)) : 0;

            if(prob == 0)
                failreason = FailReason.NoApplicableCitizen;

        }

        if (failreason == null)
        {
            command = new AddTraitToTownResidentCommand(town, recruit, this);
            return true;
        }
        else
        {
            return false;
        }
    }

}

public class AddTraitToTownResidentCommand : Command, IExposesRecruitAbility
{
    private Town targetTown;
    private AddTraitToTownResidentAbility ability;
    private Recruit recruit;

    public ActionAbility Ability => ability;
    public Recruit Recruit => recruit;

    public AddTraitToTownResidentCommand(Town town, Recruit recruit, AddTraitToTownResidentAbility ability)
    {
        this.targetTown = town;
        this.recruit = recruit;
        this.ability = ability;
    }

    protected async override Task<CommandState> AsyncExecuter()
    {
        // Yielding first makes the rest of the method run after the caller resumes, so the state
        // checks below read the world as it is then.
        await Task.Yield();
        if (targetTown == null || targetTown.markedForDestruction)
            return CommandState.Failed;

        if (recruit == null || recruit.died)
            return CommandState.Failed;
        if (recruit.remainingActionPoints < ability.minAP_requirement)
            return CommandState.Failed;

        // Resources are consumed before any resident is tried, so they are already spent if no
        // resident accepts the transition.
        if (!(recruit.regiment?.party.faction).warehouse.Consume(ability.resourceReqs))
            return CommandState.Failed;


        if (recruit.regiment.party.faction)
            recruit.remainingActionPoints -= ability.minAP_requirement;

        // Only the first resident that accepts the transition is changed, and experience is
        // awarded once.
        foreach (var resident in targetTown.allRecruits)
            if (ability.objectTransition.TryApply(resident))
            {
                recruit.experience += ability.experienceOnSuccess;
                return CommandState.Succesful;
            }

        return CommandState.Failed;
    }
}
