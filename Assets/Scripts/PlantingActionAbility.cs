/*
 * Lets a recruit carrying a seed trait replace the resource on its cell with the resource that
 * trait maps to. CanPerform checks the terrain, action points, the transition chance, improvement
 * and ownership rules, and the warehouse seed stock. It also fills in the seed requirement it
 * finds. The command runs that check again, takes the action points, and asks the game's
 * replantation conditions whether the cell suits the resource. On success it overwrites the cell's
 * resource, uses up the seeds and the trait; on failure it reports which climate factors were
 * wrong.
 */
using Aoiti.Maps;
using PrivaDex;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;
using System.Threading.Tasks;
using UnityEngine;
using System.Linq;
using Aoiti.Industry;

/// <summary>
/// replace the resource of a tile with the same one as the users seeds
/// The downsides:
/// *cannot choose the resource. "seeds" have fixed type 
/// </summary>
[CreateAssetMenu(menuName = "GameCore/Abilities/Botanist Related/new Planting Aa.")]
public class PlantingActionAbility : ActionAbility
{
    public int AP_cost_onFail;
    public bool zero_AP_on_success;
    public int seedConsumedPerTrial;
    public SerializableDictionary<Trait, ResourceType> seedTraitToResource;
    public TraitTransition transition;
    public bool noImprovementAllowed;
    public bool onlyOnOwnLand;

    public override ActionAbility.Requirements GetRequirementDesc()
    {
        // Lists AP_cost_onFail as the action-point cost, because those points are spent whether or
        // not the planting succeeds.
        return new ActionAbility.Requirements(null, 0, AP_cost_onFail , 0 ,0 , zero_AP_on_success );
    }
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason,
        out Requirements reqs, out float prob)
    {
        reqs = new Requirements();

        command = null;
        // CanPerform replaces the reqs set just above with one that carries the seed resource and
        // amount.
        if (CanPerform(recruit, out failReason, out reqs))
        {
            command = new PlantingCommand(recruit, this);
            prob = 1;
            return true;
        }
        else
        {
            prob = 0;
            return false;
        }
    }

    public bool CanPerform(Recruit recruit, out SmartString failreason, out Requirements reqs)
    {
        reqs = new Requirements(AP_cost_onFail , 0 ,zero_AP_on_success );

        if (!Map.main.IsLand(recruit.cell))
        {
            failreason = new SmartString("Can only plant on land");
            return false;
        }
        if (recruit.remainingActionPoints < AP_cost_onFail)
        {
            failreason = new SmartString("Not enough action points");
            return false;
        }

        // A transition chance of zero or less for this recruit marks the ability as not
        // applicable.
        if (transition.GetProbability(recruit) <= 0f)
        {
            failreason = new SmartString("Not applicable");
            return false;
        }

        if (noImprovementAllowed && Map.main.GetImprovementTile(recruit.cell) != null)
        {
            failreason = new SmartString("Current improvement does not allow replanting");
            return false;
        }
        if (onlyOnOwnLand && Map.main.GetCellOwnerFaction(recruit.cell) != recruit.faction)
        {
            failreason = new SmartString("Can only replant in own lands");
            return false;
        }
        // Uses the first of the recruit's traits that also appears in seedTraitToResource, so a
        // recruit with several seed traits plants according to the first one in the trait
        // manager's key order.
        if (recruit.traitManager.Keys.Intersect(seedTraitToResource.Keys).FirstOrNot(out var trait))
        {
            // The current resource is read from the faction's perceived map, so the same-resource
            // check works from what the faction believes is on the cell.
            ResourceType resource = Map.main.GetResourceAt(recruit.cell, recruit.faction.perceptedMap);
            ResourceType seedForm = seedTraitToResource[trait];
            if (resource == seedForm)
            {
                failreason = new SmartString("Already has same resource");
                return false;
            }
            reqs.resources = new() { {seedForm, seedConsumedPerTrial} };
            // A missing warehouse entry counts as zero stock.
            if (recruit.faction.warehouse.GetValueOrDefault(seedForm) < seedConsumedPerTrial)
            {
                failreason = ActionAbility.FailReason.InsufficientResource(seedForm);
                return false;
            }
            failreason = null;
            return true;
        }
        else
        {
            failreason = new SmartString("No applicable resource");
            return false;
        }
    }

    public class PlantingCommand : Command, IExposesRecruitAbility
    {
        Recruit recruit;

        PlantingActionAbility ability;

        public ActionAbility Ability => ability;
        public Recruit Recruit => recruit;

        public PlantingCommand(Recruit recruit, PlantingActionAbility ability )
        {
            this.recruit = recruit;

            this.ability = ability;
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            // Checks again at execution, because action points, stock or the cell may have changed
            // since the command was created.
            if (ability.CanPerform(recruit, out _ , out _))
            {
                if (ability.animation != RecruitAction.none)
                {
                    recruit.animationController.Animate(ability.animation , recruit.cell, ability.animationDelayRange.RandomInRange());
                }

                if (recruit.traitManager.Keys.Intersect(ability.seedTraitToResource.Keys).FirstOrNot(out var trait))
                {
                    // The action points are taken before the suitability test, so a failed attempt
                    // still costs them, while seeds and the trait are only used up on success.
                    recruit.remainingActionPoints -= ability.AP_cost_onFail;
                    ResourceType resource = ability.seedTraitToResource[trait];
                    if (GameManager.main.replantationConditions[resource].IsSuitableWithDifferences(recruit.cell, GameManager.main.plantationSettings,
                        out var humididtyFactor, out var lightingFactor, out var temperatureFactor))

                    {
                        // Overwriting is allowed, so any resource already on the cell is replaced.
                        Map.main.AddResourceAt(recruit.cell, resource, overwriteEnabled: true);
                        recruit.faction.warehouse[resource] -= ability.seedConsumedPerTrial;
                        // Removing the seed trait means the recruit needs a new one before it can
                        // plant again.
                        recruit.traitManager.Remove(trait);
                        if (ability.zero_AP_on_success)
                        {
                            // When zero_AP_on_success is set, a success ends the recruit's
                            // actions, on top of the cost already taken.
                            recruit.remainingActionPoints = 0;
                        }
                        SmartString message = new SmartString($"Succesfully grew {resource.name}");
                        EventReporter.ReportMessage(MoreColors.pastelBlue, recruit.faction, (string)message, audioTag: "planting");
                        EventReporter.LogPersonalHistory(recruit, (string)message);
                        recruit.experience += ability.experienceOnSuccess;
                        return CommandState.Succesful;
                    }
                    else
                    {
                        // Each factor's sign picks a message: positive or negative adds the
                        // matching text and zero adds none. Example: positive humidity, zero
                        // temperature and negative lighting produce "humidity too high,not enough
                        // shade".
                        var failText = humididtyFactor > 0 ? "humidity too high,".SKTranslateFromString() : (humididtyFactor < 0 ? "humidity too low,".SKTranslateFromString() : "");
                        failText += (temperatureFactor > 0) ? "temperature too high,".SKTranslateFromString() : (temperatureFactor < 0 ? "temperature too low,".SKTranslateFromString() : "");
                        failText += lightingFactor > 0 ? "not enough sun light".SKTranslateFromString() : (lightingFactor < 0 ? "not enough shade".SKTranslateFromString() : "");
                        EventReporter.ReportMessage(MoreColors.lightBlue, recruit.faction, (string)new SmartString($"Failed to grow {resource.name}. { failText}"), audioTag: "planting");
                        return CommandState.Failed;
                    }
                }
            }

            return CommandState.Failed;
        }
    }
}
