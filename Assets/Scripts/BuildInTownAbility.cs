/*
 * A town-construction action for recruits: the ability checks that the recruit's regiment stands
 * in a town owned by the recruit's faction, picks the first configured building process whose
 * conditions hold, and fills a Requirements object with AP limits and the building's resource and
 * gold costs. GetCommand wraps a passing check in a command, and executing that command reruns
 * CanPerform before it consumes the requirements and applies the process to the town. When no
 * process fits, the reason reported comes from the failing process with the smallest shortness
 * score.
 */
using Aoiti.Channels;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;
using EasyButtons;
using ft2lib;
using SerializableDictionary.Scripts;
using PrivaDex;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static Aoiti.Traits.ActionAbility;
using static Aoiti.Factions.Faction;

[CreateAssetMenu(menuName = "GameCore/Abilities/new Build In Town Action Ability")]
public class BuildInTownAbility : ActionAbility
{
    /// <summary>
    /// Order matters: the first process that passes IsAvailable is the one built, even if later
    /// ones would also pass.
    /// </summary>
    public List<BuildingProcess> potential_buildings;
    public int AP_Cost;
    public int minAPforActingRecruit;
    public bool consumeAllAP;

    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        reqs = new Requirements();
        command = null;
        if (CanPerform(recruit, out BuildingProcess buildingProcess, out var town, out failReason, out var actionName, out reqs))
        {
            // The command keeps only the recruit and this ability; the building process is chosen
            // again when it executes.
            command = new BuildInTownCommand(recruit, this);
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

    public bool CanPerform(Recruit recruit, out BuildingProcess buildingProcess, out Town town, out SmartString failReason, out SmartString actionName, out Requirements reqs)
    {
        actionName = null;
        failReason = null;
        // The lookup uses the regiment's current cell, and town stays null when no town sits
        // there.
        Town.allTowns.TryGetValue(recruit.regiment.locatedCell, out town);
        reqs = new Requirements();
        reqs.recruit_AP = minAPforActingRecruit;
        reqs.regiment_AP = AP_Cost;
        reqs.useAllAP = consumeAllAP;
        var t = town;

        buildingProcess = null;
        if (!town)
        {
            failReason = FailReason.NoTownAtLocation;
            return false;
        }
        if (town.ownerFaction != recruit.faction)
        {
            failReason = FailReason.NotInOwnTerritory;
            return false;
        }

        // Keeps the reason of the failing process with the lowest shortness; e.g. shortness 40
        // (missing tech) then 5 (already built) leaves the already-built reason. Strict less-than
        // means a tie keeps the earlier process.
        int shortnessSum = int.MaxValue;
        SmartString secondFailReason;
        foreach (var process in potential_buildings)
        {
            if (process.IsAvailable(recruit, t, out secondFailReason, out var shortness))
            {
                buildingProcess = process;
                // Cleared because an earlier failing process in the loop may have set a reason.
                failReason = null;
                break;
            }
            else
            {
                if (shortness < shortnessSum)
                {
                    failReason = secondFailReason;
                    shortnessSum = shortness;
                }
            }
        }
        // With an empty potential_buildings list this returns false while failReason is still
        // null.
        if (buildingProcess == null)
        {
            return false;
        }

        var buildingToAdd = buildingProcess.buildingToAdd;

        if (buildingToAdd)
        {
            actionName = $"Build {buildingToAdd.name}";
            reqs.resources = buildingToAdd?.requirements;
            reqs.wealth = buildingToAdd?.goldCost ?? 0;
        }
        else
        {
            failReason = "No applicable building to construct";
            return false;
        }

        // These checks do not return early, so when several fail, the last failing one decides the
        // reported reason.
        if (recruit.regiment.totalActionPoints < AP_Cost)
            failReason = FailReason.NotEnoughAP;
        if (recruit.remainingActionPoints < minAPforActingRecruit)
            failReason = FailReason.NotEnoughRegimentAP;
        if (recruit.faction.wealth < reqs.wealth)
            failReason = FailReason.InsufficientGold;
        if (!reqs.CanBeMetBy(recruit, out secondFailReason))
            failReason = secondFailReason;

        return failReason == null;
    }

    public override Requirements GetRequirementDesc()
    {
        // Built without a recruit or town, so it cannot include the cost of whichever building
        // would be chosen.
        return new Requirements(null, 0, minAPforActingRecruit, AP_Cost, 0, false, false);
    }

    [Serializable]
    public class BuildingProcess
    {
        public bool checkCondition;
        public TraitTransition.TraitCondition traitCondition;
        public BuildingType[] buildingsToRemove;
        public bool mustReplaceOne;
        public BuildingType buildingToAdd;
        /// <summary>
        /// Every check runs, and each failing one overwrites failReason and shortness, so the
        /// result reflects the last failing check in the order tech, duplicate, trait, replace
        /// target, capacity; e.g. missing tech plus a full town yields shortness 20, not 40.
        /// </summary>
        public bool IsAvailable(Recruit recruit, Town town, out SmartString failReason, out int shortness)
        {
            failReason = null;
            shortness = 0;
            if (!town)
            {
                failReason = FailReason.NoTownAtLocation;
                shortness = 100;
                return false;
            }

            if (!recruit.faction.AvailableBuildings.Contains(buildingToAdd))
            {
                failReason = $"Requires relevant Tech to unlock.";
                shortness = 40;
            }
            if (town.buildings.Contains(buildingToAdd))
            {
                failReason = $"Town already has {buildingToAdd.name}.";
                shortness = 5;
            }
            if (checkCondition && traitCondition.GetMatches(recruit, out _, true) == 0)
            {
                failReason = $"Recruit does not meet the trait condition for the building.";
                shortness = 25;
            }
            if (mustReplaceOne && !town.buildings.Any(x => buildingsToRemove.Contains(x)))
            {
                failReason = $"Town does not have any of the required buildings to replace.";
                shortness = 10;
            }
            // A required replacement allows one building beyond the cap, since one is removed on
            // Apply; e.g. cap 3 with 3 buildings passes only when mustReplaceOne is set.
            if (town.buildings.Count >= town.buildingCap + (mustReplaceOne ? 1 : 0))
            {
                failReason = $"Town has reached its building capacity.";
                shortness = 20;
            }
            return failReason == null;
        }

        public void Apply(Town town)
        {
            // Every listed type is passed to Remove, not only the first match, and the removals
            // happen before the new building is added.
            foreach (var buildingType in buildingsToRemove)
            {
                town.buildings.Remove(buildingType);
            }
            town.buildings.Add(buildingToAdd);
        }
    }

    public class BuildInTownCommand : Command, IExposesRecruitAbility
    {
        [SerializeField] Recruit recruit;
        [SerializeField] BuildInTownAbility ability;

        public ActionAbility Ability => ability;

        public Recruit Recruit => recruit;

        public BuildInTownCommand(Recruit recruit, BuildInTownAbility ability)
        {
            this.recruit = recruit;
            this.ability = ability;
        }

        protected override async System.Threading.Tasks.Task<CommandState> AsyncExecuter()
        {
            var cell = recruit.regiment.locatedCell;

            // The check runs again because the town, AP or wealth may have changed since the
            // command was created; on failure nothing is consumed.
            if (ability.CanPerform(recruit, out var process, out var town, out var failReason, out var actionName, out var reqs))
            {
                // Requirements are consumed before the building is placed.
                reqs.ConsumeAllFor(recruit, WealthChangeReason.Construction);
                process.Apply(town);

                string strTemp = $"{process.buildingToAdd.name} is built at {town.name}.";
                EventReporter.ReportMessage(MoreColors.neonGreen, recruit.faction, strTemp, false, true, "", "labor", true);
                EventReporter.LogPersonalHistory(recruit, strTemp);

                return CommandState.Succesful;
            }
            return CommandState.Failed;
        }
    }
}
