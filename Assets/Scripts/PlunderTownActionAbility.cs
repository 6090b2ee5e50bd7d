/*
 * Defines a town-plunder ability and its command. CanPerform checks that the general is alive and
 * stands in a town allowed by the allied-or-other settings. It also requires armed regiment
 * members with enough pooled AP and citizens carrying at least one of the required traits. The
 * command re-runs those checks, animates, optionally brawls and spends AP. It then lowers the
 * wealth of living targets, up to maxPlunderCount and the attacker count, and raises the wealth of
 * an equal number of surviving attackers. Each matched pair earns goldPerPlundered for the
 * general's faction, followed by trait transitions, effects and a report.
 */
#pragma warning disable CS4014
using System.Linq;
using Aoiti.Traits;
using Aoiti.UI;
using UnityEngine;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using UnityEngine.Events;
using Aoiti.Diplomacy;
using PrivaDex;

/// <summary>
/// Created as a designer-configured asset, like the other action abilities.
/// </summary>
[CreateAssetMenu(menuName = "GameCore/Abilities/General related/new Plunder Aa.")]
public class PlunderTownActionAbility : ActionAbility
{
    [Header("parameters that determine the damage in brawl")]
    public int attackDivider = 2;
    public int defenseDivider = 3;
    [Header("min total AP required by the general")]
    public int APCost = 50;
    [Header("citizens can try defend themselves")]
    public bool brawl;
    [Header("number of citizens to plunder after brawl.")]
    [Range(1, 10)]
    public int maxPlunderCount;
    /// <summary>
    /// Supplies the per-recruit TryDecreaseWealth and TryIncreaseWealth steps that define one
    /// plunder.
    /// </summary>
    public WealthTransitionPassiveAbility wealthTransition;
    public int goldPerPlundered;
    [Header("citizens passing transition is targetted")]
    public SerializableHashSet<Trait> traitRequiredToBeTargeted = new SerializableHashSet<Trait>();
    [Header("to calculate who is getting it")]
    public bool availableInAllyTown;
    public bool availableInOtherTown;
    [Header("transitions applied to remaining")]
    public TraitTransition postPlunderTransitionForDefenders;
    public TraitTransition postPlunderTransitionForAttackers;
    [Header("delay for animation")]
    public int delayTimeMS = 1000;
    public bool zeroAP;
    public override Requirements GetRequirementDesc()
    {
        return new Requirements() { recruit_AP = APCost };
    }

    public override bool GetCommand(Recruit general, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        reqs = new Requirements();


        if (CanPerform(general, out failReason, out var attackers, out var defenders, out var town))
        {
            command = new PlunderTownCommand(general, town, this);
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
    public bool CanPerform(Recruit general, out SmartString failReason, out Recruit[] attackers, out Recruit[] defenders, out Town town)
    {


        town = null;
        attackers = null;
        defenders = null;

        // A dead general cannot plunder, even if the regiment still stands in the town.
        if (general.died)
        {
            failReason = new SmartString("General is dead");
            return false;
        }

        if (Town.allTowns.TryGetValue(general.cell, out town))
        {
            // Same allied test as the slave raid: the general's own town or an Alliance-or-better
            // owner counts as allied. A missing relation counts as other.
            if (town.ownerFaction == general.faction || (general.faction.relations.TryGetValue(town.ownerFaction, out var relation) && relation.diplomatic >= DiplomaticRelation.Alliance))
            {
                if (!availableInAllyTown)
                {
                    failReason = FailReason.NotInAllyOrOwnTerritory;
                    return false;
                }
            }
            else
            {
                if (!availableInOtherTown)
                {
                    failReason = FailReason.NotInEnemyTerritory;
                    return false;
                }
            }
            attackers = general.regiment.recruits.Where(x => x.type.meleeStrength + x.type.rangedStrength>0).ToArray();

            // AP is pooled across all armed members, and the check runs before the empty-attacker
            // check.
            if (attackers.Sum(x => x.remainingActionPoints) < APCost)
            {
                failReason = FailReason.NotEnoughAP;
                return false;
            }
            // Intersect keeps traits present in both sets, and Any makes one shared trait enough.
            defenders = town.allRecruits.Where(def =>(traitRequiredToBeTargeted.Intersect(def.allTraits).Any())).ToArray();
            if (!attackers.Any())
                failReason = new SmartString("No suitable attacker");
            else if (!defenders.Any())
                failReason = new SmartString("No suitable citizen to plunder");
            else
            {
                failReason = null;
            }

            return failReason == null;
        }
        else
        {
            attackers = null;
            defenders = null;
            failReason = FailReason.NoTownAtLocation;

            return false;
        }
    }
}

public class PlunderTownCommand : Command
{
    PlunderTownActionAbility ability;
  
    Recruit general;
    Town plunderedTown;
    public PlunderTownCommand(Recruit general, Town plunderedTown, PlunderTownActionAbility ability)
    {
        this.general = general;
        this.ability = ability;
        this.plunderedTown = plunderedTown;
    }

    protected override async System.Threading.Tasks.Task<CommandState> AsyncExecuter()
    {
      
        // Validation is repeated at execution, so the attackers, targets and town come from the
        // current state. The town stored at construction is not used here.
        if (ability.CanPerform(general,out var failReason, out var attackers, out var defenders, out var town))
        {

          

            if (ability.animation != RecruitAction.none)
            {
                general.animationController.Animate(ability.animation, general.cell, ability.animationDelayRange.RandomInRange(), true);

            }
            // Both factions are read from the first non-null entries, and CanPerform has already
            // ensured that neither array is empty. They are used only for the report recipients
            // and text.
            var attackerFaction = attackers.First(x => x != null).faction;
            var defenderFaction = defenders.First(x => x != null).faction;
            var cell = town.locatedCell;
            foreach(var x in attackers)
            {
                x.animationController.Animate(RecruitAction.attack, cell, Random.Range(0, 500));
            }
        
            await System.Threading.Tasks.Task.Delay(general.faction == GameManager.main.localPlayer ? ability.delayTimeMS : 0);
            //brawl happens
            if (ability.brawl)
            {
                SeizeControlCommand.ApplyBrawl(attackers, defenders, 5, false,ability.attackDivider,ability.defenseDivider);
            }
            attackers.DropActionPointsFromAll(ability.APCost);

            //actual plundering occurs
            int plunders = 0;

            // Targets that died in the brawl, or whose wealth cannot be lowered, are passed over
            // without counting.
            foreach (var defender in defenders)
            {
                if (!defender.died && ability.wealthTransition.TryDecreaseWealth(defender))
                {
                    plunders++;
                }
                // Each plunder needs an attacker to receive it, so the loop also stops at the
                // attacker count. With a maximum of 5 and 2 attackers, it stops after 2 successful
                // plunders.
                if (plunders >= ability.maxPlunderCount || plunders >= attackers.Length)
                    break;
            }

            int successfullPlunders = 0;
            // Pairs the remaining plunders with surviving attackers in order, skipping the dead.
            // With plunders = 2 and attackers [dead, alive], only one success is recorded.
            foreach (var attacker in attackers)
            {
                if (plunders > 0 && !attacker.died)
                {
                    attacker.experience += ability.experienceOnSuccess;
                    ability.wealthTransition.TryIncreaseWealth(attacker);
                    plunders--;
                    successfullPlunders++;

                }
            }
            // Transitions are applied to both sides only when at least one plunder reached an
            // attacker.
            if (successfullPlunders > 0)
            {

                foreach (var defender in defenders)
                {
                    if (defender != null && !defender.died)
                    {
                        ability.postPlunderTransitionForDefenders.TryApply(defender, 0);
                    }

                }
                foreach (var attacker in attackers)
                {
                    if (attacker != null && !attacker.died)
                    {
                        ability.postPlunderTransitionForAttackers.TryApply(attacker, 0);
                    }

                }
            }
            // Gold is per attacker that actually received a plunder. For example, 30 gold per
            // plunder and 2 successes give 60.
            var gold = ability.goldPerPlundered * successfullPlunders;

            // Called even when gold is 0 after a failed plunder.
            general.faction.AddDropWealth(Faction.WealthChangeReason.Plundering,gold);
           

            for (int i = 0; i < successfullPlunders; i++)
            {
                VFXManager.PlaceVFX(VFXManager.VFXEvent.OnFire, town.locatedCell.CellToCellCenter(), .25f);
            }
            EventReporter.ReportMessage(
                    MoreColors.lightRed, new[] { attackerFaction, defenderFaction },
                    $"{town.name} is plundered! {gold} is plundered by {attackerFaction.naming.adjective}.", false, true,
                    war: true);
            // Shows one floating coin per full 10 gold using integer division. 60 gold gives 6
            // coins starting at 500 ms and 250 ms apart, while under 10 gold gives none.
            for (int i = 0; i < gold/10; i++)
            {
                EventReporter.FloatingSprite(GameManager.main.All.goldResourceType.sprite, cell, direction: new Vector3(0, 1, 0),
                    delay: 500 + i * 250, endScale: 2,zigzagCount:5);
            }
            // Failed is returned after the effects when no attacker received a plunder, though AP
            // was still spent.
            return successfullPlunders > 0 ? CommandState.Succesful : CommandState.Failed;
        }
        else
        {
            return CommandState.Failed;
        }
     
        
    }
}
