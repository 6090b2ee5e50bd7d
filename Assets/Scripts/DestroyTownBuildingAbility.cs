/*
 * Works out whether a recruit can burn down one building in the town on its current cell, and
 * wraps that in a command that re-checks and carries out the arson later. GetCommand calls
 * CanPerform, which finds the town, checks the diplomatic relation, picks the target building and
 * sums the success probability. A DemolishTownBuildingCommand is built only when that check passes
 * with a probability above zero. When it runs, the command repeats the check, spends the
 * requirements, rolls against the fresh probability, removes the building on success and reports
 * the result.
 */
using System.Linq;
using System.Threading.Tasks;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using PrivaDex;
using UnityEngine;
using static Aoiti.Traits.TraitTransition;

[CreateAssetMenu(menuName = "GameCore/Abilities/ShadowMaster related/new Destroy Town Building Aa.")]
public class DestroyTownBuildingAbility : ActionAbility
{
    [Header("Identify the destructable buildings.")]
    public bool canDestroyAnyBuilding = true;

    public Requirements requirements;
    public BuildingType[] destructableBuildings;

    public TraitTransition.TraitCondition[] MatchingConditions;
    public float baseProbability;
    public bool calcProbabiltyCumulatively;

    // diplomatic restrictions
    [Header("Conditions are used to calculate probability")]
    public DiplomaticRelation MaxDiplomaticRelation = DiplomaticRelation.AtPeace;

    public TraitTransition selfTransitionIfSuccessful;

    [Header("Animations")]
    public RecruitAction actionAnimation;
    public VFXManager.VFXEvent vfxEvent;
    public int delayTimeMS = 50;

    /// <summary>
    /// reqs is always the requirements field, even when no command is produced; the return value is
    /// true only when a command was created.
    /// </summary>
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float probability)
    {
        reqs = requirements;
        command = null;
        if (CanPerform(recruit, out var town, out var destructableBuilding, out probability, out failReason)
            && probability > 0)
        {
            command = new DemolishTownBuildingCommand(recruit, town, destructableBuilding, this);
            command.name = (string)new SmartString($"Arson {destructableBuilding.name}");
        }

        return command != null;
    }

    /// <summary>
    /// Each later check overwrites failReason, so the reason returned is the last failing check,
    /// and any fail reason from the requirements survives only if no later check fails.
    /// </summary>
    public bool CanPerform(Recruit recruit, out Town town, out BuildingType destructableBuilding, out float probability, out SmartString failReason)
    {
        failReason = null;
        destructableBuilding = null;
        probability = 0;
        requirements.CanBeMetBy(recruit, out failReason);
        if (Town.allTowns.TryGetValue(recruit.regiment.locatedCell, out town))
        {
            // Factions with no relation entry count as Alliance when they own the town themselves
            // and as AtWar otherwise.
            DiplomaticRelation rel = recruit.faction.relations.TryGetValue(town.ownerFaction, out Relation val) ? val.diplomatic
                : (recruit.faction == town.ownerFaction ? DiplomaticRelation.Alliance : DiplomaticRelation.AtWar);

            // Compared by enum order: any relation ordered after MaxDiplomaticRelation blocks the
            // action.
            if (rel > MaxDiplomaticRelation)
                failReason = new SmartString("Diplomatic relationship does not allow action");

            // C# lambdas cannot capture an out parameter, so the lambda below uses this local
            // copy.
            Town _town = town;
            // FirstOrDefault yields null for a town with no buildings, which fails the check
            // below.
            if (canDestroyAnyBuilding)
                destructableBuilding = town.buildings.FirstOrDefault();
            else
                destructableBuildings.FirstOrNot(x => _town.buildings.Contains(x), out destructableBuilding);

            if (destructableBuilding == null)
                failReason = FailReason.NoApplicableCitizen;

            // Example: a base of 0.3 plus one condition contributing 0.1 with 2 matches gives 0.5;
            // nothing clamps the sum, so a value above 1 always passes the roll.
            probability = baseProbability;
            foreach (TraitTransition.TraitCondition condition in MatchingConditions)
            {
                int n = condition.GetMatches(recruit, out _, !calcProbabiltyCumulatively);
                probability += condition.probabilityContribution * (float)n;
            }
        }
        else
        {
            failReason = FailReason.NoTownAtLocation;
        }

        return failReason == null;
    }

    public override Requirements GetRequirementDesc()
    {
        return requirements;
    }

    public class DemolishTownBuildingCommand : Command
    {
        private Town targetTown;
        private BuildingType targetBuilding;
        private Recruit recruit;
        private DestroyTownBuildingAbility ability;

        public DemolishTownBuildingCommand(Recruit recruit, Town targetTown, BuildingType targetBuilding, DestroyTownBuildingAbility ability)
        {
            this.targetTown = targetTown;
            this.targetBuilding = targetBuilding;
            this.ability = ability;
            this.recruit = recruit;
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            if (ability.animation != RecruitAction.none)
                recruit.animationController.Animate(ability.animation, targetTown.locatedCell, ability.animationDelayRange.RandomInRange(), true);

            // The state is checked again at execution because the town, relations or buildings may
            // have changed since the command was built; if the check fails, nothing is consumed.
            if (ability.CanPerform(recruit, out var town, out var _, out var probability, out var _))
            {
                // Requirements are spent before the roll, so a failed attempt still costs them.
                ability.requirements.ConsumeAllFor(recruit, Faction.WealthChangeReason.AgentActions);
                // The building removed is the one chosen when the command was built, and Remove
                // runs only if the roll passes; a missing building counts as a failure.
                bool succeeded = Random.value < probability && town.buildings.Remove(targetBuilding);

                if (succeeded && ability.vfxEvent != 0)
                    VFXManager.PlaceVFX(ability.vfxEvent, town.locatedCell.CellToCellCenter(), ability.delayTimeMS);

                if (succeeded)
                {
                    // The first text goes to the recruit's faction and the second to the town's
                    // owner.
                    Aoiti.UI.EventReporter.ReportMessage(Color.red, recruit.faction,
                        (string)new SmartString($"Arson was successful. {targetBuilding.name} in {town.name} was destroyed by {recruit.name}."),
                        (string)new SmartString($"Arson in {town.name}. {targetBuilding.name} burned down!"), town.ownerFaction, false, true, "Arson in " + town.name + "!", "", true);
                    ability.selfTransitionIfSuccessful.TryApply(recruit);
                }
                else
                {
                    Aoiti.UI.EventReporter.ReportMessage(Color.red, recruit.faction, "Arson was unsuccessful.".SKTranslateFromString(), false, true, "", "");
                }

                return succeeded ? CommandState.Succesful : CommandState.Failed;
            }

            return CommandState.Failed;
        }
    }
}
