/*
 * Raiding ability: a recruit plunders a route cell that belongs to another faction and lies
 * outside any town. CanPerform checks AP, an optional required trait, land or sea availability and
 * the route, in that order, and returns at the first failure. The command calls it again at
 * execution and uses the route it returns. On a successful plunder the raider's side sees floating
 * sprites and may get trait transitions and experience. The victim route may lose a wagon or
 * vessel, both factions are told, and the victim's grudge toward the raider grows.
 */
using System.Collections.Generic;
using Aoiti.Diplomacy;
using Aoiti.Parties;
using Aoiti.Traits;
using UnityEngine;
using GameCore;
using Aoiti.Maps;
using PrivaDex;
using Aoiti.Factions;
using Aoiti.UI;
using Aoiti.Industry;
using System.Threading.Tasks;
using System.Linq;

[CreateAssetMenu(menuName = "GameCore/Abilities/new Plunder Aa.")]
public class RaidActionAbility : ActionAbility
{
    public bool availableOnLand = true;
    public int AP_Cost;
    /// <summary>
    /// Minimum AP of the acting recruit itself, whereas AP_Cost is compared with the regiment's
    /// total AP.
    /// </summary>
    public int minAPforActingRecruit;
    public bool availableOnSea;
    [Header("To assure units with guns are present in the party")]
    public Trait requiredTraitInRegiment;
    [Header("Succesful raid can have impact on the recruits of the plunderer")]
    public List<TraitTransition> recruitTransitionsUponSuccessfulRaid;
    /// <summary>
    /// When true, every regiment member receives each transition and experience; when false, only
    /// the acting recruit does.
    /// </summary>
    public bool applyTransitionToWholeRegiment = true;

    [Header("Chance to decrease logistic level")]
    [Range(0f, 1f)]
    public float chanceToDecreaseLogisticLevel = 0.1f;

    public override Requirements GetRequirementDesc()
    {
        return new Requirements(null, 0, minAPforActingRecruit, AP_Cost, 0, false);
    }

    /// <summary>
    /// The route found by CanPerform is discarded here; PlunderCommand looks it up again when it
    /// executes.
    /// </summary>
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        command = null;
        reqs = default;
        prob = 0;

        Route route;
        if(CanPerform(recruit, out failReason, out route))
        {
            command = new PlunderCommand(recruit, this);
            prob = 1f;
            return true;
        }

        return false;
    }


    public bool CanPerform(Recruit recruit, out SmartString failReason, out Route route)
    {
        failReason = null;
        route = null;

        //have aps
        if(recruit.regiment.totalActionPoints < this.AP_Cost)
        {
            failReason = FailReason.NotEnoughAP;
            return false;
        }
        
        if(recruit.remainingActionPoints < this.minAPforActingRecruit)
        {
            failReason = FailReason.NotEnoughAP;
            return false;
        }
        
        //have required trait in regiment
        if(requiredTraitInRegiment && !recruit.regiment.recruits.Any(member => member.HasTrait(requiredTraitInRegiment)))
        {
            failReason = new SmartString($"No {requiredTraitInRegiment.name} in the regiment");
            return false;
        }

        Vector3Int cell = recruit.cell;

        //land/water check
        bool isLand = Map.main.IsLand(cell);
        // Passes when the cell is land and land is allowed, or water and sea is allowed. Example:
        // availableOnLand false with availableOnSea true rejects every land cell.
        if(!(availableOnLand && isLand))
        {
            if(!(availableOnSea && !isLand))
            {
                failReason = new SmartString("Unavailable in current topology");
                return false;
            }
        } 

        //route node, not town
        Route r;
        // A town cell is rejected even if a route also passes through it.
        if(Town.allTowns.TryGetValue(cell, out _))
        {
            failReason = FailReason.NoRouteAvailable;
            return false;
        }

        TradeManager.pathToRoute.TryGetValue(cell, out r);
        // Only a route owned by another faction can be raided, and route is set only on this
        // success path.
        if(r != null && r.owner != recruit.faction)
        {
            route = r;
            return true;
            
        }

        failReason = FailReason.NoRouteAvailable;
        return false;
    }


    public class PlunderCommand : Command, IExposesRecruitAbility
    {
        public Recruit recruit;
        public RaidActionAbility ability;

        public ActionAbility Ability => ability;
        public Recruit Recruit => recruit;


        public PlunderCommand(Recruit recruit, RaidActionAbility ability)
        {
            this.recruit = recruit;
            this.ability = ability;
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            Route r;
            SmartString failReason;

            if(ability.CanPerform(this.recruit, out failReason, out r))
            {
                if(ability.animation != RecruitAction.none)
                    recruit.animationController.Animate(ability.animation, this.recruit.cell, ability.animationDelayRange.RandomInRange(), true);

                // AP and experience are spent before PlunderBy is called, so they are paid even if
                // nothing is plundered.
                recruit.regiment.DropActionPointsFromAll(recruit, ability.AP_Cost);
                recruit.experience += ability.experienceOnSuccess;

                if(r.PlunderBy(this.recruit, 1, out ResourceType item, out int amt, out Faction victimFaction))
                {
                    Vector3Int cell = this.recruit.cell;

                    int plunder_index = 0;
                    if(item)
                    {
                        EventReporter.FloatingSprite(item.sprite, cell, null, new Vector3(0f, 1f, 0f), delay: plunder_index * 250);
                        plunder_index++;
                    }

                    // One gold sprite per full 10 gold, using integer division. Example: an item
                    // plus 25 gold shows the item sprite at 0 ms and two gold sprites at 750 and
                    // 1000 ms; without an item, the gold sprites start at 500 ms.
                    for(int i = 0; i < amt / 10; i++)
                        EventReporter.FloatingSprite(GameManager.main.All.goldResourceType.sprite, cell, null, new Vector3(0f, 1f, 0f), delay: 500 + (plunder_index + i) * 250);


                    // Transitions apply only when something was actually taken, even though
                    // PlunderBy returned true.
                    if(item != null || amt > 0)
                    {
                        if(ability.applyTransitionToWholeRegiment)
                        {
                            foreach(var transition in ability.recruitTransitionsUponSuccessfulRaid)
                            {
                                // Experience is added inside the transition loop, so each member
                                // gains it once per listed transition and not at all when the list
                                // is empty. The acting recruit also already gained it before
                                // PlunderBy.
                                foreach(var member in recruit.regiment.recruits)
                                {
                                    transition.TryApply(member);
                                    member.experience += ability.experienceOnSuccess;
                                }
                            }
                        }
                        else
                        {
                            foreach(var transition in ability.recruitTransitionsUponSuccessfulRaid)
                            {
                                transition.TryApply(recruit);
                            }

                            // The acting recruit gains experience a second time here, on top of
                            // the award given before PlunderBy.
                            recruit.experience += ability.experienceOnSuccess;
                        }
                    }

                    if(ability.chanceToDecreaseLogisticLevel > 0)
                    {
                        // The loss triggers when Random.Range(0, 1) falls below the chance. With a
                        // chance of 0.1, this happens on about one raid in ten on a logistic
                        // route.
                        if(UnityEngine.Random.Range(0f, 1f) < ability.chanceToDecreaseLogisticLevel)
                        {
                            if(r is LogisticRoute)
                            {
                                var lr = r as LogisticRoute;
                                // Only a route with a positive level loses a wagon on land or a
                                // vessel at sea, each clamped at zero. The message then reports
                                // lr.level as read after that change.
                                if(lr.level > 0)
                                {
                                    if(Map.main.IsLand(cell))
                                    {
                                        lr.assigned_wagons = Mathf.Max(0, lr.assigned_wagons-1);
                                    }
                                    else
                                    {
                                        lr.assigned_vessels = Mathf.Max(0, lr.assigned_vessels - 1);
                                    }

                                    EventReporter.ReportMessage(MoreColors.orange, new Faction[] {recruit.faction, victimFaction}, $"{r.owner} logistics level decreased to {lr.level}", war: true);
                                }
                            }
                        }
                    }


                    EventReporter.ReportMessage(MoreColors.lightRed, new Faction[] {recruit.faction, victimFaction},
                    $"{recruit.faction.naming.adjective} {recruit.name} plundered {(item? item.name + " and " : " ")}{amt} gold from a {victimFaction.naming.adjective} route", war: true);
                    
                    // The grudge grows only if the victim faction has a relation entry for the
                    // raider.
                    if(victimFaction.relations.TryGetValue(recruit.faction, out Relation r2))
                        r2.AddGrudgeChange(Relation.GrudgeChangeReason.Raiding, 1f);

                    return CommandState.Succesful;
                }
                else
                {
                    // Reported only to the raider's faction; the AP and experience spent earlier
                    // are not refunded.
                    EventReporter.ReportMessage(MoreColors.lightRed, recruit.faction, new SmartString($"{recruit.faction.naming.adjective} {recruit.name} found nothing to plunder"), war: true);
                }
            }

            // Also reached when CanPerform fails at execution, in which case no message is sent.
            return CommandState.Failed;
        }
    }
}
