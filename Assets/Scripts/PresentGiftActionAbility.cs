/*
 * Defines a diplomat ability that moves gold from the recruit's faction to an adjacent foreign
 * faction. CanPerform requires enough faction wealth and scans neighbouring cells on the faction's
 * perceived map for the first regiment of another faction that passes the negotiable and trait
 * filters. It refuses if that faction already holds a Gifts grudge change toward the giver.
 * GiveGiftCommand re-runs the check at execution and proceeds only if the same faction is still
 * found. It then records the grudge change, moves the gold, grants experience and applies a
 * transition to the receiving regiment's recruits.
 */
using Aoiti.Diplomacy;
using System.Linq;
using Aoiti.Traits;
using Aoiti.Factions;
using Aoiti.Maps;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.UI;
using PrivaDex;

[CreateAssetMenu(menuName = "GameCore/Abilities/Diplomat related/new Present Gift Aa.")]
public class PresentGiftActionAbility : ActionAbility
{
    [Header("required opponent trait for retreiving a gift")]
    public Trait requiresOpponentWithTrait;
    /// <summary>
    /// When set, factions whose isNegotiable is false are skipped as gift targets.
    /// </summary>
    public bool onlyNegotiableOpponents;
    public TraitTransition traitTransitionOnOpponentPostSuccessfulGift;
    [Header("the amount of gold to gift")]
    public int giftAmount;
    public override Requirements GetRequirementDesc()
    {
        // The requirement shown is faction wealth equal to the gift.
        return new Requirements() { wealth = giftAmount };
    }
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        reqs = new Requirements();

     
        if (CanPerform(recruit, out failReason, out var otherFaction, out var otherRegiment))
        {
            command = new GiveGiftCommand(recruit, this, otherFaction);
            prob = 1;
            return true;
        }
        else 
        {
            command = null;
            prob = 0;
            return false;
        }
    }
    private bool CanPerform(Recruit recruit, out SmartString failReason, out Faction otherFaction, out Regiment otherRegiment)
    {
        var origin = recruit.cell;
        var faction = recruit.faction;
        otherFaction = null;
        otherRegiment = null;

        // Checks the faction's treasury, since the gift is paid by the faction and not by the
        // recruit.
        if(faction.wealth < giftAmount)
        {
            failReason = FailReason.InsufficientGold;
            return false;
        }
        //nearby enemy found
        foreach (var neighbour in origin.Neighbours())
        {

            // Regiments are looked up on the faction's perceived map, so only regiments it
            // perceives can be chosen.
            var neigRegiment = Regiment.GetRegimentAt(neighbour, faction.perceptedMap);
            if (!neigRegiment.IsDestroyed())
            {
                // The regiment's faction is read from its first non-null recruit.
                var possibleTargetFaction = neigRegiment.recruits.First(x => x != null).faction;

                // A regiment of the giver's own faction is never a target. When no trait is
                // assigned, the trait test passes for any regiment.
                if (possibleTargetFaction != faction &&
                    (!onlyNegotiableOpponents || possibleTargetFaction.isNegotiable) &&
                    (!requiresOpponentWithTrait || neigRegiment.recruits.Any(x => x.HasTrait(requiresOpponentWithTrait))))
                {
                    otherFaction = possibleTargetFaction;
                    otherRegiment = neigRegiment;
                    // The first matching neighbour in Neighbours() order wins, and the rest are
                    // not examined.
                    break;
                }
            }
        }

        if(otherRegiment.IsDestroyed())
        {
            failReason = FailReason.NoAgentNearby;
            return false;
        }
        // Any existing Gifts entry in the receiver's grudge changes toward the giver blocks
        // another gift. GiveGiftCommand adds that entry when a gift succeeds.
        if(otherFaction.relations[faction].grudgeChanges.ContainsKey(Relation.GrudgeChangeReason.Gifts))
        {
            failReason = new SmartString("Already presented gift this turn");
            return false;
        }
        failReason = null;
        return true;
    }
    public class GiveGiftCommand : Command
    {
        Recruit recruit;
        PresentGiftActionAbility ability;
        Faction otherFaction;
        public GiveGiftCommand(Recruit recruit, PresentGiftActionAbility ability, Faction otherFaction)
        {
            this.recruit = recruit;
            this.ability = ability;
            this.otherFaction = otherFaction;
        }

        protected override async System.Threading.Tasks.Task<CommandState> AsyncExecuter()
        {
            // The target found now must be the faction chosen at issue time. If another neighbour
            // comes first, the command fails.
            if (ability.CanPerform(recruit, out var failReason, out var otherFaction, out var regiment) && otherFaction==this.otherFaction)
            {


                if (ability.animation != RecruitAction.none)
                {
                    recruit.animationController.Animate(ability.animation,recruit.cell, ability.animationDelayRange.RandomInRange(), true);

                }
                // Recording this grudge change is what makes later CanPerform calls refuse a
                // second gift.
                otherFaction.relations[recruit.faction].AddGrudgeChange(Relation.GrudgeChangeReason.Gifts, -5);
                //success
                recruit.faction.AddDropWealth(Faction.WealthChangeReason.Gifts, -ability.giftAmount);
                // The same amount is debited from the giver's faction and credited to the
                // receiver.
                otherFaction.AddDropWealth(Faction.WealthChangeReason.Gifts, ability.giftAmount);
                recruit.experience += ability.experienceOnSuccess;

                // Every recruit in the regiment found by CanPerform receives the receiver
                // transition.
                foreach (var recruit in regiment.recruits)
                {

                    ability.traitTransitionOnOpponentPostSuccessfulGift.TryApply(recruit, 0);
                }
                return CommandState.Succesful;
            }
            else
            {
                return CommandState.Failed;
            }          
        }
    }
}
