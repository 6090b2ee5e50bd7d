/*
 * Lets a recruit place a map improvement on the cell its regiment occupies. CanPerform picks one
 * target improvement: an extraction-site upgrade for the cell's resource, the resource tile's next
 * improvement, or a basic improvement whose previous level is the current one. It also fills in
 * costs, a display name and a fail reason. GetCommand wraps a passing check in a BuildCommand,
 * which repeats the check at execution and only then spends wealth, resources and action points
 * and places the improvement.
 */
using Kybernetik.UltEvents;
using UnityEngine;
using CoreExtentions;
using Aoiti.Maps;
using Aoiti.Parties;
using System.Collections.Generic;
using System.Linq;
using Aoiti.Factions;
using Aoiti.Traits;
using Aoiti.Industry;
using Aoiti.UI;
using Aoiti.Extensions;
using System;
using System.Threading.Tasks;
using S3L;
using PrivaDex;

[CreateAssetMenu(menuName = "GameCore/Abilities/new Build Action")]
public class BuildAbility : ActionAbility, BuildAbility.IImprovementBuilderAbility
{
    /// <summary>
    /// Lets callers ask whether an ability can build a given improvement; here it is a membership
    /// test on buildableTileImprovements.
    /// </summary>
    public interface IImprovementBuilderAbility
    {
        bool CanBuild(improvementTileBase targetImprovement);
    }

    public class BuildCommand : Command
    {
        public Recruit recruit;
        /// <summary>
        /// The existing and target improvements captured when the command was created; execution
        /// fails unless the cell still resolves to exactly this pair.
        /// </summary>
        public improvementTileBase fromTileBase;
        public improvementTileBase toTileBase;
        public BuildAbility ability;

        public BuildCommand(Recruit recruit, BuildAbility ability, improvementTileBase fromTileBase, improvementTileBase toTileBase)
        {
            this.recruit = recruit;
            this.ability = ability;
            this.fromTileBase = fromTileBase;
            this.toTileBase = toTileBase;
        }

        /// <summary>
        /// CanPerform runs again here, so the wealth and resources spent come from the current
        /// check rather than the values shown when the command was created. Wealth is dropped
        /// first, then warehouse resources are consumed, the improvement is placed and AP is
        /// dropped across the regiment.
        /// </summary>
        protected override async Task<CommandState> AsyncExecuter()
        {
            Vector3Int cell = recruit.regiment.locatedCell;
            if (ability.CanPerform(recruit, out var localImp, out var targetImp, out var failReason, out var actionName, out var reqs) &&
                localImp==fromTileBase && targetImp==toTileBase)
            {
                recruit.animationController.Animate(ability.animation, recruit.cell);
                recruit.faction.AddDropWealth(Faction.WealthChangeReason.Construction, -(reqs.wealth));
                recruit.faction.warehouse.Consume(reqs.resources);
                Map.main.AddImprovement(cell, toTileBase);
                recruit.regiment.DropActionPointsFromAll(recruit, ability.AP_Cost);
                var msg = new SmartString("{0} is built at {1}.", toTileBase.definition, Map.main.GetCellOwnerTown(cell).name);
                    EventReporter.ReportMessage(MoreColors.neonGreen, recruit.faction, msg, audioTag: "labor");
                EventReporter.LogPersonalHistory(recruit, msg);
                recruit.experience += ability.experienceOnSuccess;
                return CommandState.Succesful;
            }
            else
                return CommandState.Failed;
        }
    }

    /// <summary>
    /// AP_Cost is compared with the regiment's pooled total and dropped on success;
    /// minAPforActingRecruit is only a threshold on the acting recruit's remaining AP.
    /// </summary>
    public int AP_Cost;
    public int minAPforActingRecruit;
    public List<improvementTileBase> buildableTileImprovements;
    public bool availableOnSea;

    public bool CanBuild(improvementTileBase targetImprovement) => buildableTileImprovements.Contains(targetImprovement);

    /// <summary>
    /// Wealth is reported as zero here because the real wealth and resource cost depends on which
    /// improvement CanPerform resolves for the cell.
    /// </summary>
    public override Requirements GetRequirementDesc() => new Requirements(wealth: 0, AP: minAPforActingRecruit, cumulativeAP: AP_Cost);

    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        reqs = new Requirements();
        command = null;

        // On success the command carries the chosen local and target improvements and the display
        // name; prob is 1 on success and 0 otherwise.
        if (CanPerform(recruit, out var impTile, out var tarImp, out failReason, out var actionName, out reqs))
        {
            command = new BuildCommand(recruit, this, impTile, tarImp);
            command.name = actionName;
            prob = 1;
            return true;
        }
        else
        {
            prob = 0;
            return false;
        }
    }

    /// <summary>
    /// Returns if the current tile of the parameter recruit can build
    /// </summary>
    /// <param name="recruit"></param>
    /// <param name="failreason"></param>
    /// <returns></returns>
    public bool CanPerform(Recruit recruit, out improvementTileBase localImprovement, out improvementTileBase improvementToBeBuilt, out SmartString failReason, out SmartString actionName, out Requirements reqs)
    {
        //preperation
        actionName = null;
        var cell = recruit.regiment.locatedCell;
        improvementToBeBuilt = null;
        localImprovement = Map.main.GetImprovementTile<improvementTileBase>(cell);
        failReason = null;
        reqs = new Requirements();

        //generic checking
        reqs.recruit_AP = minAPforActingRecruit;
        reqs.regiment_AP = AP_Cost;

        // These checks do not return, so when several fail the last one assigned is kept. They
        // only matter if a candidate is found later, because the final fallback replaces
        // failReason.
        if (!availableOnSea && !Map.main.IsLand(recruit.regiment.locatedCell))
            failReason = FailReason.NotOnLand;
        if (recruit.regiment.totalActionPoints < AP_Cost)
            failReason = FailReason.NotEnoughAP;
        if (recruit.remainingActionPoints < minAPforActingRecruit)
            failReason = FailReason.NotEnoughRegimentAP;
        if (Map.main.GetCellOwnerFaction(cell)!= recruit.regiment.party.faction)
            failReason = FailReason.NotInOwnTerritory;
        if (recruit.faction.wealth < reqs.wealth)
            failReason = FailReason.InsufficientGold;


        //fetching owned resource
        ResourceType resourceType;
        Map.main.GetResourceAt(cell, recruit.regiment.party.faction.perceptedMap, out resourceType, out resourceTile resourceTile);

        //fetching possible target improvement
        if(resourceTile!=null)
        {
            // When a resource cell already has an improvement, the target is the first next level
            // that is an extraction site with a pasture collection for this resource and that this
            // ability lists. If none qualifies, control falls through to the basic-improvement
            // search.
            if (localImprovement != null)
            {
                //looking it int the levels
                if (localImprovement.nextLevels.FirstOrNot(x => x is extractionSiteTile
                && ((extractionSiteTile)x).pastureCollections.ContainsKey(resourceTile.resourceType), out var x)
                    && buildableTileImprovements.Contains(x))
                {
                    improvementToBeBuilt = x;
                    reqs.resources = improvementToBeBuilt?.requirements;
                    reqs.wealth = improvementToBeBuilt?.buildingCost ?? 0;
                    if (recruit.faction.wealth < reqs.wealth)
                        failReason = FailReason.InsufficientGold;
                    // A missing resource returns at once and replaces an insufficient-gold reason;
                    // a gold shortfall alone reaches the return below with failReason set.
                    if (!recruit.faction.warehouse.HasAll(improvementToBeBuilt?.requirements, out resourceType))
                    {
                        failReason =FailReason.InsufficientResource(resourceType);
                        actionName = $"Build {improvementToBeBuilt.definition}";
                        return false;
                    }
                    actionName = $"Build {improvementToBeBuilt.definition}";
                    return failReason == null;
                }
            }
            else if (resourceTile.nextImprovementTile != null && buildableTileImprovements.Contains(resourceTile.nextImprovementTile))
            {
                improvementToBeBuilt = resourceTile.nextImprovementTile;
                reqs.resources = improvementToBeBuilt?.requirements;
                reqs.wealth = improvementToBeBuilt?.buildingCost ?? 0;
                if (recruit.faction.wealth < reqs.wealth)
                    failReason = FailReason.InsufficientGold;
                if (!recruit.faction.warehouse.HasAll(improvementToBeBuilt?.requirements, out resourceType))
                {
                    failReason = FailReason.InsufficientResource(resourceType);
                    actionName = $"Build {improvementToBeBuilt.definition}";
                    return false;
                }
                actionName = $"Build {improvementToBeBuilt.definition}";
                return failReason == null;
            }
        }


        //the buildable improvement from building on an empty resource tile
        foreach (var item in buildableTileImprovements.OfType<BasicImprovementTile>())
        {
            if (item && item.prevLevel == localImprovement)
            {
                improvementToBeBuilt = item;
                reqs.resources = improvementToBeBuilt.requirements;
                reqs.wealth = improvementToBeBuilt.buildingCost;
                if (recruit.faction.wealth < reqs.wealth)
                    failReason = FailReason.InsufficientGold;
                if (!recruit.faction.warehouse.HasAll(improvementToBeBuilt.requirements, out resourceType))
                    failReason = FailReason.InsufficientResource(resourceType);
                actionName = $"Build {improvementToBeBuilt.definition}";
                return failReason == null;
            }
        }




        //common information should've been attached
        failReason = "No buildable improvement";
        return false;
    }

}
