/*
 * Turns recruits into settlers of a nearby town, taking them out of their regiment and placing
 * them under the town while carrying over a chosen set of traits. CanPerform looks around the
 * regiment's cell for a town and applies at most one ownership or diplomacy rule to it. GetCommand
 * uses it to build a RetireCommand bound to that town. At execution the command drops missing or
 * dead recruits, repeats the check, proceeds only if the same town is found, and then retires each
 * recruit through moveToTown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Aoiti.Diplomacy;
using Aoiti.Extensions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;

using PrivaDex;

using UnityEngine;

[CreateAssetMenu(menuName = "GameCore/Abilities/new Retire Aa.")]
public class RetireActionAbility : ActionAbility
{
    public bool CheckForDiplomacy = false;
    public DiplomaticRelation minDipRelation;
    public DiplomaticRelation maxDipRelation;
    /// <summary>
    /// Precedence in CanPerform: OnlyInSelfCapital overrides OnlyInSelfTown, which overrides
    /// CheckForDiplomacy; with none of them set, any nearby town qualifies.
    /// </summary>
    public bool OnlyInSelfTown = false, OnlyInSelfCapital;

    [Header("traits to be added to the retiree")]
    public List<Trait> traitsToBeAddedToTheRetiree;
    [Header("traits to be kept in the retiree")]
    public List<Trait> traitsToBeKeptInTheRetiree;

    [Header("keep all old traits:")]
    public bool keepAllTransferableTraits;
    [Tooltip("Cannot override 'TraitsToBeKeptInTheRetiree'")]
    public List<Trait> traitsToBeRemovedFromRetiree;

    public bool ReturnToLaborer = true;

    public override Requirements GetRequirementDesc()
    {
        return new Requirements(null, 0, 0, 0, 0, false, false);
    }

    /// <summary>
    /// prob is set to 1 on both paths, so callers must rely on the return value to tell success
    /// from failure.
    /// </summary>
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        reqs = default;
        if (CanPerform(recruit.regiment, out var town, out failReason))
        {
            command = new RetireCommand(recruit, town, this);
            prob = 1;
            return true;
        }
        command = null;
        prob = 1;
        return false;
    }

    public bool CanPerform(Regiment regiment, out Town town, out SmartString failReason)
    {
        failReason = null;
        if (!regiment)
        {
            town = null;
            return false;
        }
        // Only the first town found among these cells is judged; if it fails its rule the method
        // returns false without trying any other nearby town, so the order Neighbours yields
        // decides which town counts.
        foreach (var cell in regiment.locatedCell.Neighbours(true))
        {
            if (Town.allTowns.TryGetValue(cell, out town))
            {
                if (OnlyInSelfCapital)
                {
                    if (town == regiment.party.faction.CapitalTown)
                        return true;
                    failReason = "Town is not your capital".SKTranslateFromString();
                    return false;
                }
                else if (OnlyInSelfTown)
                {
                    if (town.ownerFaction == regiment.party.faction)
                        return true;
                    failReason = "Town in the vicinity is not owned".SKTranslateFromString();
                    return false;

                }
                else if (CheckForDiplomacy)
                {
                    // Both bounds are inclusive, and a faction with no stored relation to the
                    // town's owner fails this check.
                    if (regiment.party.faction.relations.TryGetValue(town.ownerFaction, out var relation) && relation.diplomatic >= minDipRelation && relation.diplomatic <= maxDipRelation)
                        return true;
                    failReason = "The town in the vicinity is not friendly.";
                    return false;
                }
                else
                    return true;
            }

        }
        failReason = "No town in the vicintiy";
        town = null;
        return false;
    }

    #region Commands implementations
    public class RetireCommand : Command
    {
        public IEnumerable<Recruit> retirees;
        public Town town;
        public RetireActionAbility ability;

        public RetireCommand(IEnumerable<Recruit> retirees, Town town, RetireActionAbility ability)
        {
            this.retirees = retirees;
            this.ability = ability;
            this.town = town;
        }

        public RetireCommand(Recruit retiree, Town town, RetireActionAbility ability)
        {
            this.retirees = new[] { retiree };
            this.ability = ability;
            this.town = town;
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            // Where is deferred, so this filter is run again by each Count, First and foreach
            // below.
            retirees = retirees.Where(x => x != null && !x.died);
            // The first retiree's regiment is rechecked, and _town == town makes the command fail
            // if the qualifying town now differs from the one chosen when the command was issued.
            if (retirees.Count() > 0 && ability.CanPerform(retirees.First().regiment, out var _town, out var _reason) && _town == town)
            {
                var retireCount = retirees.Count();
                if (retireCount > 0)
                    EventReporter.ReportMessage(MoreColors.pastelYellow, retirees.First().faction,
                        $"{retireCount} units settled at {town.name}.", eventSprite: "citizen");
                foreach (var retiree in retirees)
                {
                    moveToTown(retiree, town);
                }
                await Task.Yield();
                return CommandState.Succesful;
            }
            else
                return CommandState.Failed;
        }

        private Recruit moveToTown(Recruit thisRecruit, Town nearestTown)
        {
            // The recruit's traits are captured before RetireAt and serve as the source for every
            // keep rule below.
            var allTraits = thisRecruit.allTraits;
            var retiree = thisRecruit.RetireAt(nearestTown, ability.ReturnToLaborer, true);
            retiree.traitManager.AddAll(ability.traitsToBeAddedToTheRetiree);
            // Only traits the recruit already had and that also appear in
            // traitsToBeKeptInTheRetiree are carried over here.
            retiree.traitManager.AddAll(allTraits.Intersect(ability.traitsToBeKeptInTheRetiree));
            retiree.transform.SetParent(nearestTown.transform);
            // traitsToBeRemovedFromRetiree filters only this transferable set, so a trait that was
            // already added from the kept list above stays on the retiree.
            if (ability.keepAllTransferableTraits)
                retiree.traitManager.AddAll(allTraits.Where(x => x.keepWhenGarrisoned).
                    Except(ability.traitsToBeRemovedFromRetiree));
            return retiree;
        }
    }

    #endregion
}
