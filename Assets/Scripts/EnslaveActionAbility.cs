/*
 * Defines a slave-raid ability and the command that carries it out. GetCommand asks CanPerform
 * whether the general's cell holds a town that passes the allied-or-other setting, the pooled
 * action-point check and the target filters, and if so wraps the general in an EnslaveCommand.
 * When the command runs it calls CanPerform again, so attackers and targets are rebuilt from the
 * state at execution time rather than at issue time. Execution plays animations, waits, optionally
 * runs a brawl and spends AP. It then converts the surviving targets to the slave type, applies a
 * trait transition to each group and reports the raid.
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
/// CreateAssetMenu lets designers create configured instances of this ability as assets, so the
/// public fields below are per-asset settings.
/// </summary>
[CreateAssetMenu(menuName = "GameCore/Abilities/General related/new Slave Raid Aa.")]
public class EnslaveActionAbility : ActionAbility
{
    /// <summary>
    /// Compared with the summed remaining AP of every armed regiment member, not with the general's
    /// own AP. The same value is passed to DropActionPointsFromAll when the command runs.
    /// </summary>
    [Header("min total AP required by the general")]
    public int APCost = 50;
    [Header("citizens can try defend themselves")]
    public bool brawl;
    /// <summary>
    /// Both dividers are passed unchanged to SeizeControlCommand.ApplyBrawl and matter only when
    /// brawl is set.
    /// </summary>
    [Header("parameters that determine the damage in brawl")]
    public int attackDivider = 2;
    public int defenseDivider = 3;
    [Header("number of citizens to enslave after brawl.")]
    [Range(1, 10)]
    public int maxEnslavementCount;
    /// <summary>
    /// CanPerform treats three recruits as a full regiment, so this option also caps how many
    /// targets are chosen.
    /// </summary>
    [Header("move slaves to the regiment. Requires empty space in the regiment")]
    public bool moveToRegiment;
    public RecruitType slaveType;
    [Header("to calculate who is getting it")]
    public bool checkCulturalDiscrimination;
    public DiscriminationSettings discrimination;
    /// <summary>
    /// Targets must score at least this much on the discrimination score against the attacker
    /// group. The test runs only when checkCulturalDiscrimination is set.
    /// </summary>
    public float minCulturalDifferenceForEnslavement;
    [Header("citizens passing transition is targetted")]
    public SerializableHashSet<RecruitType> targatableRecruitTypes = new SerializableHashSet<RecruitType>();
    public bool availableInAllyTown;
    public bool availableInOtherTown;
    [Header("transitions applied to remaining")]
    public TraitTransition postEnslavementTransitionForEnslaved;
    public TraitTransition postEnslavementTransitionForRemainingDefenders;
    public TraitTransition postEnslavementTransitionForAttackers;
    [Header("delay for animation")]
    public int delayTimeMS = 1000;
    public bool zeroAP;
    public override Requirements GetRequirementDesc()
    {
        return new Requirements() { recruit_AP = APCost };
    }

    public override bool GetCommand(Recruit general, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        // reqs is returned empty on both success and failure.
        reqs = new Requirements();


        // There is no random element: prob is exactly 1 when CanPerform passes and 0 otherwise.
        if (CanPerform(general, out failReason, out var attackers, out var defenders, out var town))
        {
            command = new EnslaveCommand(general, town, this);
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
        // A regiment with 3 or more recruits counts as full. With 2 recruits there is room for one
        // slave.
        if (moveToRegiment && general.regiment.recruits.Length >= 3)
        {
            failReason = new SmartString("Regiment is full");
            return false;
        }
        if (Town.allTowns.TryGetValue(general.cell, out town))
        {
            // The general's own town, or a town whose owner holds Alliance or higher in the
            // general's faction relations, counts as allied. An owner with no relations entry
            // falls into the other-town branch.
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
            // Only recruits whose type has some melee or ranged strength take part, and that
            // includes the general if armed.
            attackers = general.regiment.recruits.Where(x => x.type.meleeStrength + x.type.rangedStrength>0).ToArray();

            // AP is pooled. For example, three attackers with 20 AP each give 60, which passes an
            // APCost of 50 even though none has 50 alone. Because this check runs first, an empty
            // attacker list reports NotEnoughAP whenever APCost is positive.
            if (attackers.Sum(x => x.remainingActionPoints) < APCost)
            {
                failReason = FailReason.NotEnoughAP;
                return false;
            }
            // Out parameters cannot be captured inside a lambda, so the attackers are copied to a
            // local for the filter below.
            var _attackers = attackers;
            defenders = town.allRecruits.Where(def =>
            targatableRecruitTypes.Contains(def.type) &&
            (!checkCulturalDiscrimination || discrimination.CalculateDiscriminationScore(def, _attackers) >= minCulturalDifferenceForEnslavement)).ToArray();

            if (moveToRegiment)
            {
                // Keeps only as many targets as there are free slots. A 1-recruit regiment keeps
                // at most 2 defenders.
                defenders = defenders.Take(3 - general.regiment.recruits.Length).ToArray();
            }
            // A null failReason doubles as the success flag returned below.
            if (!attackers.Any())
            {
                failReason = new SmartString("No suitable attacker");
            }
            else if (!defenders.Any())
            {
                failReason = new SmartString("No culturally different citizens");
            }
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

/// <summary>
/// Holds only the general and the ability. The town passed to the constructor is not stored, so
/// execution finds the town again through CanPerform.
/// </summary>
public class EnslaveCommand : Command, IExposesRecruitAbility
{
    EnslaveActionAbility ability;

    Recruit general;

    public ActionAbility Ability => ability;
    public Recruit Recruit => general;

    public EnslaveCommand(Recruit general, Town town, EnslaveActionAbility ability)
    {
        this.ability = ability;
        this.general = general;
    }

    protected override async System.Threading.Tasks.Task<CommandState> AsyncExecuter()
    {
        int enslavedCount = 0;
        // If the re-check fails, nothing happens and the command reports Failed, because
        // enslavedCount stays 0.
        if (ability.CanPerform(general, out var failReason, out var attackers, out var recruits, out var town))
        {
            if (ability.animation != RecruitAction.none)
            {
                general.animationController.Animate(ability.animation, general.cell, ability.animationDelayRange.RandomInRange(), true);

            }
            var cell = town.locatedCell;
            foreach (var attacker in attackers)
            {
                // Each attacker gets a random start delay of 0 to 499 ms, so the attack animations
                // do not play in lockstep.
                attacker.animationController.Animate(RecruitAction.attack, cell, Random.Range(0, 500));
            }

            // Only raids by the local player's faction wait for the animation. Other factions
            // resolve at once.
            await System.Threading.Tasks.Task.Delay(general.faction == GameManager.main.localPlayer ? ability.delayTimeMS : 0);
            //brawl happens
            if (ability.brawl)
            {
                // The brawl can kill recruits on either side, which is why every later step checks
                // died.
                SeizeControlCommand.ApplyBrawl(attackers, recruits, 5, false, ability.attackDivider, ability.defenseDivider);
            }
            // AP is spent after the brawl, whatever the number of slaves taken.
            attackers.DropActionPointsFromAll(ability.APCost);

            //actual enslavement occurs
            var enslaved = recruits.Take(ability.maxEnslavementCount).Where(x => !x.died).ToArray();
            // The first maxEnslavementCount targets are taken before the dead are removed, so
            // brawl deaths shrink the haul instead of reaching further down the list. With a
            // maximum of 3 and one of the first three killed, 2 are enslaved.
            foreach (var defender in enslaved)
            {
                // ConvertTo returns the converted recruit, which is what joins the regiment. The
                // transitions and the count below still use the original objects in enslaved.
                var newSlave = defender.ConvertTo(ability.slaveType);
                if (ability.moveToRegiment)
                {
                    general.regiment.AddRecruit(newSlave);
                }
            }

            foreach (var attacker in attackers)
            {
                if (!attacker.died)
                {
                    // Only attackers that survived the brawl receive the attacker transition.
                    ability.postEnslavementTransitionForAttackers.TryApply(attacker, 0);
                }
            }

            VFXManager.PlaceVFX(VFXManager.VFXEvent.FleeingCivilians, town.locatedCell.CellToCellCenter());
            // enslavedCount counts only targets still not marked died at this point, and it alone
            // decides success.
            foreach (var slave in enslaved)
            {
                if (!slave.died)
                {
                    ability.postEnslavementTransitionForEnslaved.TryApply(slave, 0);
                    enslavedCount++;
                    VFXManager.PlaceVFX(VFXManager.VFXEvent.OnFire, town.locatedCell.CellToCellCenter(), .25f);

                }
            }

            // recruits still contains the enslaved targets, so any of them not marked died also
            // receive the remaining-defender transition.
            foreach (var defender in recruits)
            { 
                if(!defender.died)
                {
                    ability.postEnslavementTransitionForRemainingDefenders.TryApply(defender, 0);
                }
               
            }
            // The report goes to both the raiding faction and the town's owner.
            EventReporter.ReportMessage(MoreColors.lightRed, new[] { general.faction, town.ownerFaction },
                $"Slave raid in {town.name}! {enslavedCount} has been enslaved by {general.faction.naming.adjective}.", false, true, war: true);


            EventReporter.LogPersonalHistory(general, $"Raid slaves in {town.name}!");
        }
        // The raid is Succesful only if at least one recruit was counted as enslaved.
        return enslavedCount > 0 ? CommandState.Succesful : CommandState.Failed;
    }
}
