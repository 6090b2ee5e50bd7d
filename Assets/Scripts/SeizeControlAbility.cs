/*
 * Lets a regiment take an unowned or hostile town by force. The ability checks that a town sits on
 * the regiment's cell, that the regiment has enough action points for the town's size, and that
 * the owner is neither its own faction nor one it is at least Neutral with. SeizeControlCommand
 * repeats that check and runs a brawl between the regiment's seizing recruits and the town's
 * recruits. It then either transfers ownership or reports failure, and in both cases adds grudges
 * against the attacker, with the defender's share halved on failure.
 */
using System.Linq;
using System.Threading.Tasks;
using Aoiti.Diplomacy;
using Aoiti.Extensions;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;

using PrivaDex;

using UnityEngine;

[CreateAssetMenuAttribute(menuName = "GameCore/Abilities/new Sieze Control Aa.")]
public class SeizeControlAbility : ActionAbility, ISeizeControl
{
    public bool alwaysSeizeIfNotAllDead = true;
    public int minAPReq = 5;
    public int APReqPerCitizen = 10;
    public int maxAPReq = 50;
    public bool useAllAP = true;

    public override Requirements GetRequirementDesc()
    {
        return new Requirements(null, 0, 0, minAPReq, 0, false, useAllAP);
    }

    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failreason, out Requirements reqs, out float prob)
    {
        if (CanPerform(recruit.regiment, out var town, out failreason))
        {
            command = new SeizeControlCommand(recruit.regiment, town, this);
            prob = 1;
            // The AP requirement is population × APReqPerCitizen clamped to [minAPReq, maxAPReq];
            // with the defaults a town of 3 needs 30, a town of 8 needs 50 and an empty town needs
            // 5.
            reqs = new Requirements(Mathf.Clamp(town.population * APReqPerCitizen, minAPReq, maxAPReq), useAllAP: useAllAP);
            return true;
        }
        command = null;
        prob = 0;
        reqs = new Requirements(minAPReq, useAllAP: useAllAP);
        return false;
    }

    public bool CanPerform(Regiment regiment, out Town targetTown, out SmartString failreason)
    {
        failreason = null;
        targetTown = null;
        if (regiment.IsDestroyed())
            return false;

        bool isAnyTown = TownsManager.main.HasTownAt(regiment.locatedCell, out targetTown);
        if (!isAnyTown)
        {
            failreason = FailReason.NoOpponentTownAtLocation;
            return false;
        }
        int minAP = Mathf.Clamp(targetTown.population * APReqPerCitizen, minAPReq, maxAPReq);
        if (regiment.totalActionPoints < minAP)
            failreason = FailReason.NotEnoughAP;
        if (isAnyTown && regiment.party.faction == targetTown.ownerFaction)
            failreason = "Own town".SKTranslateFromString();

        // Passes only for an unowned town or for an owner the regiment's faction holds a relation
        // with below Neutral; a missing relation counts as friendly and blocks the seizure.
        if (isAnyTown && targetTown.ownerFaction != null &&
            !(regiment.party.faction.relations.TryGetValue(targetTown.ownerFaction, out var relf) && relf?.diplomatic < DiplomaticRelation.Neutral))
            failreason = $"{targetTown.name} belongs to a friendly state.";


        return failreason == null;
    }
}

#region Concrete Commands

public class SeizeControlCommand : Command, Aoiti.Traits.IExposesRecruitAbility
{
    public Regiment regiment;
    public Town targetTown;
    public SeizeControlAbility ability;
    const int TOWN_LOSS_IMPACT_PER_CITIZEN = 4;
    Aoiti.Traits.ActionAbility Aoiti.Traits.IExposesRecruitAbility.Ability => ability;
    public Recruit Recruit => null;

    public SeizeControlCommand(Regiment regiment, Town targetTown, SeizeControlAbility ability)
    {
        this.regiment = regiment;
        this.targetTown = targetTown;
        this.ability = ability;
    }

    protected override async Task<CommandState> AsyncExecuter()
    {
        // The out parameter refreshes targetTown to whichever town is on the regiment's cell at
        // execution time.
        if (!ability.CanPerform(regiment, out targetTown, out var failreason))
            return CommandState.Failed;

        var attackerFaction = regiment.party.faction;
        var defenderFaction = targetTown.ownerFaction;

        // Only recruits that themselves have a SeizeControlAbility take part in the brawl, the
        // survival check and the experience reward.
        var attackerRecruits = regiment.recruits.Where(r => r.allAbilities.Any(a => a is SeizeControlAbility)).ToArray();
        var townRecruits = targetTown.allRecruits;
        // At most the first 5 town recruits fight back.
        ApplyBrawl(attackerRecruits, townRecruits, 5);

        if (attackerRecruits.Any(x => x.remainingHitpoints > 0))
        {
            // Without alwaysSeizeIfNotAllDead, every town recruit must also be below 35 hitpoints;
            // a town with no recruits passes because All is true on an empty set.
            if (ability.alwaysSeizeIfNotAllDead || townRecruits.All(x => x.remainingHitpoints < 35))
            {
                var finalFaction = attackerFaction;
                string report = $"{attackerFaction.naming.adjective} units has seized {targetTown?.name} in the name of {finalFaction.naming.noun}.";
                EventReporter.ReportMessage(MoreColors.red, new[] { attackerFaction, defenderFaction },
                    report, eventSprite: "war");
                EventReporter.LogPersonalHistory(attackerRecruits, report);

                // Called before the faction swap below, so grudges are recorded against the real
                // attacker even when the town ends up with the free state.
                ImplementRelationChange(finalFaction, defenderFaction, 1);

                // Natives and civilians do not keep seized towns: both hand them to the free
                // state, and a town seized by natives is also marked for destruction.
                if (finalFaction == GameManager.main.nativesState)
                {
                    targetTown.markedForDestruction = true;
                    finalFaction = GameManager.main.freeState;
                }
                else if (finalFaction == GameManager.main.civilianState)
                {
                    finalFaction = GameManager.main.freeState;
                }

                targetTown.ownerFaction = finalFaction;

                GameManager.main.OnGameStep.Invoke();

                attackerRecruits.ToList().ForEach(x => { x.experience += ability.experienceOnSuccess; });

                return CommandState.Succesful;
            }
        }

        await Task.Yield();

        EventReporter.ReportMessage(MoreColors.darkOrange, new[] { attackerFaction, defenderFaction },
            $"{attackerFaction.naming.adjective} units has tried to seize {targetTown?.name} and failed.", eventSprite: "war");

        ImplementRelationChange(attackerFaction, defenderFaction, 2);

        return CommandState.Failed;

    }

    /// <summary>
    /// Each attacker rolls damage from its remaining AP, and each of the first
    /// DEFENDER_COUNT_TO_JOIN_BRAWL defenders rolls from its base AP. Both lists are sorted largest
    /// first and paired by index, so the biggest attack roll hits defenderRecruits[0] and the
    /// biggest defense roll hits attackerRecruits[0]. Only as many pairs as the shorter list fight;
    /// other recruits take no damage.
    /// </summary>
    public static void ApplyBrawl(Recruit[] attackerRecruits, Recruit[] defenderRecruits,
        int DEFENDER_COUNT_TO_JOIN_BRAWL,
        bool zeroAttackerAP = true, int attackDivider = 3, int defenseDivider = 2)
    {
        var attackIncrements = new System.Collections.Generic.List<int>();
        foreach (var r in attackerRecruits)
        {
            // Unity's integer Random.Range excludes its upper bound and returns 0 when both bounds
            // are 0; an attacker with 9 AP and attackDivider 3 deals 0 to 2.
            attackIncrements.Add(Random.Range(0, r.remainingActionPoints / attackDivider));
        }
        attackIncrements.Sort();
        attackIncrements.Reverse();

        var defenseIncrements = new System.Collections.Generic.List<int>();
        int counter = 0;
        foreach (var r in defenderRecruits)
        {
            defenseIncrements.Add(Random.Range(0, r.type.baseActionPoints / defenseDivider));
            counter++;
            if (counter == DEFENDER_COUNT_TO_JOIN_BRAWL)
                break;
        }
        defenseIncrements.Sort();
        defenseIncrements.Reverse();

        for (int i = 0; i < Mathf.Min(defenseIncrements.Count, attackIncrements.Count); i++)
        {
            defenderRecruits[i].remainingHitpoints -= attackIncrements[i];
            attackerRecruits[i].remainingHitpoints -= defenseIncrements[i];
        }

        // Every attacker loses its action points here, including those that had no opponent.
        if (zeroAttackerAP)
            foreach (var r in attackerRecruits)
                r.remainingActionPoints = 0;

    }

    /// <summary>
    /// For each relation the attacker holds, the other nation's relation toward that relation's
    /// thisNation gains an Expansion grudge equal to the town population. The defender gains a
    /// further grudge of population × 4 / divider using integer division, so a town of 5 gives 20
    /// on success and 10 on failure.
    /// </summary>
    void ImplementRelationChange(Faction attackerFaction, Faction defenderFaction, int divider)
    {
        var townPop = targetTown.population;

        foreach (var rel in attackerFaction.relations.Values)
        {
            rel.otherNation.relations?[rel.thisNation].AddGrudgeChange(Relation.GrudgeChangeReason.Expansion, townPop);
        }

        defenderFaction?.relations?[attackerFaction].AddGrudgeChange(Relation.GrudgeChangeReason.Expansion, townPop * TOWN_LOSS_IMPACT_PER_CITIZEN / divider);
    }
}


#endregion
