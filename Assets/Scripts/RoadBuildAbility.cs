/*
 * Lets a recruit lay a road on its regiment's cell at a cost in resources, gold and action points.
 * CanPerform checks suitability, AP, resources, territory, an existing road and gold, and reports
 * the reason for a failure. GetCommand wraps a passing check in a RoadBuildCommand, which checks
 * again at execution and then spends the costs and places the road. The gold cost can grow with
 * the number of neighbouring roads.
 */
using Aoiti.UI;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Kybernetik.UltEvents;
using System.Linq;
using UnityEngine;
using Aoiti.Industry;
using CoreExtentions;
using PrivaDex;
using System.Threading.Tasks;

[CreateAssetMenu(menuName = "GameCore/Abilities/new Road Build Action")]
public class RoadBuildAbility : ActionAbility
{
    public class RoadBuildCommand : Command
    {
        public Recruit recruit;
        public RoadBuildAbility ability;

        public RoadBuildCommand(Recruit recruit, RoadBuildAbility ability)
        {
            this.recruit = recruit;
            this.ability = ability;
        }

        /// <summary>
        /// CanPerform runs again here, and the gold spent is recalculated from the current
        /// neighbours, so it can differ from the cost shown when the command was created.
        /// </summary>
        protected override async Task<CommandState> AsyncExecuter()
        {
            Vector3Int cell = recruit.regiment.locatedCell;

            if(ability.CanPerform(recruit, out var failreason, out var reqs))
            {
                recruit.animationController.Animate(ability.animation, recruit.cell);
                recruit.faction.warehouse.Consume(ability.roadTile.requirements);
                recruit.faction.AddDropWealth(Faction.WealthChangeReason.Construction, -(ability.CalculateWealthCost(recruit)));
                Map.main.SetRoadTile(cell, ability.roadTile);
                recruit.regiment.DropActionPointsFromAll(recruit, ability.AP_Cost);
                EventReporter.ReportMessage(MoreColors.neonGreen, recruit.faction, new SmartString("Road is built at {0}.", Map.main.GetCellOwnerTown(cell).name), false, true, "", "labor", false);
                recruit.experience += ability.experienceOnSuccess;
                return CommandState.Succesful;
            }
            else
                return CommandState.Failed;
        }
    }

    public int AP_Cost;
    public int minAPforActingRecruit;
    public int goldCost;
    /// <summary>
    /// When true, the gold cost is goldCost times one plus the number of neighbouring cells that
    /// have a road. With goldCost 10 and two road neighbours the cost is (2 + 1) * 10 = 30; with no
    /// road neighbours it is 10.
    /// </summary>
    public bool costMultipliedByConnectedRoadCount;
    public roadTile roadTile;

    /// <summary>
    /// Reports the base goldCost without the neighbour multiplier that CanPerform applies.
    /// </summary>
    public override Requirements GetRequirementDesc() => new Requirements
        (
            resources: roadTile.requirements,
            wealth: goldCost,
            AP: minAPforActingRecruit,
            cumulativeAP: AP_Cost
        );

    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        command = null;
        reqs = new Requirements();
        if (CanPerform(recruit, out failReason, out reqs))
        {
            command = new RoadBuildCommand(recruit, this);
            prob = 1;
            return true;
        }
        else
        {
            prob = 0;
            return false;
        }
    }

    //gold cost
    public int CalculateWealthCost(Recruit recruit) => costMultipliedByConnectedRoadCount ? (recruit.cell.Neighbours().Count(n => Map.main.GetRoadTile(n)) + 1) * goldCost : goldCost;

    /// <summary>
    /// Returns if the current tile of the parameter recruit can build
    /// </summary>
    /// <param name="recruit"></param>
    /// <param name="failreason"></param>
    /// <returns></returns>
    public bool CanPerform(Recruit recruit, out SmartString failreason, out Requirements reqs)
    {
        // Requirements are filled in before any check, so callers get the costs even when the
        // check fails.
        reqs = new Requirements(minAPforActingRecruit, AP_Cost);
        reqs.resources = roadTile.requirements;
        reqs.wealth = CalculateWealthCost(recruit);

        //checking whether the tile is suitable
        if (!roadTile.IsSuitable(recruit.cell, out failreason))
            return false;

        // From here on, each check returns at its first failure in this order; both AP shortfalls
        // report NotEnoughAP.
        if (recruit.regiment.totalActionPoints < AP_Cost)
        {
            failreason = FailReason.NotEnoughAP;
            return false;
        }

        if (recruit.remainingActionPoints < minAPforActingRecruit)
        {
            failreason = FailReason.NotEnoughAP;
            return false;
        }

        if (!recruit.faction.warehouse.HasAll(roadTile.requirements, out var rt))
        {
            failreason = FailReason.InsufficientResource(rt);
            return false;
        }

        // Territory and the existing road are read from the regiment's located cell, while
        // suitability and cost use recruit.cell.
        var cell = recruit.regiment.locatedCell;
        if (Map.main.GetCellOwnerFaction(cell) != recruit.regiment.party.faction)
        {
            failreason = FailReason.NotInOwnTerritory;
            return false;
        }

        //config
        var currentRoad = Map.main.GetRoadTile(cell);
        // An existing road does not return at once. The gold check still runs and can replace the
        // message with InsufficientGold, and the final return rejects the cell either way.
        // Example: a road is present and gold is enough, so the result is false with "Road already
        // exists".
        if (currentRoad != null)        //if there is already road, you cant build there
            failreason = "Road already exists";
        else
            failreason = null;

        if (recruit.faction.wealth < CalculateWealthCost(recruit))
        {
            failreason = FailReason.InsufficientGold;
            return false;
        }

        return currentRoad == null; //finally checks if current tile has already a road
    }

}
