/*
 * Heals one recruit, or every wounded recruit in its regiment, by a random amount that grows when
 * the recruit stands on land of a town owned by its faction or by an ally. HealAbility.GetCommand
 * checks whether healing is needed and whether action points remain, and always builds a
 * HealCommand. HealCommand works out the town logistics bonus, applies the healing and sets the
 * acting recruit's action points to zero.
 */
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

[CreateAssetMenu(menuName = "GameCore/Abilities/new Heal Aa.")]
public class HealAbility : ActionAbility
{
    [Header("boosts heal amount by logistic level at local town if town is allied or owned")]
    public int boostPerLogisticLevel = 3;
    public bool healAllRegiment = false;
    [Header("max heal amount before boost applied")]
    public int baseMaxHealAmount = 10;

    public override Requirements GetRequirementDesc()
    {
        return new Requirements(null, 0, 0, 0, 0, false, true);
    }

    /// <summary>
    /// A HealCommand is created even when the check fails, so callers must use the return value or
    /// prob, which is 1 on success and 0 otherwise. When both conditions fail, the AP reason is
    /// kept because it is assigned last.
    /// </summary>
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        reqs = new Requirements(recruit.remainingActionPoints, 0, false, true);
        command = new HealCommand(recruit, this);
        failReason = null;
        if (healAllRegiment)
        {
            // In regiment mode the ability is blocked only when every recruit in the regiment is
            // at or above its maximum hitpoints.
            if (recruit.regiment.recruits.All(x => x.remainingHitpoints >= x.type.maxHitpoints))
                failReason = "No need to heal";
            if (recruit.remainingActionPoints == 0)
                failReason = FailReason.NotEnoughAP;
            prob = failReason == null ? 1 : 0;
            return failReason == null;
        }

        if (recruit.remainingHitpoints >= recruit.type.maxHitpoints)
            failReason = "No need to heal";
        if (recruit.remainingActionPoints == 0)
            failReason = FailReason.NotEnoughAP;
        prob = failReason == null ? 1 : 0;
        return failReason == null;
    }
}

public class HealCommand : Command
{
    public Recruit recruit;
    public HealAbility ability;

    public HealCommand(Recruit recruit, HealAbility ability)
    {
        this.recruit = recruit;
        this.ability = ability;
    }

    protected override async Task<CommandState> AsyncExecuter()
    {
        if (recruit == null)
            return CommandState.Failed;

        int logisticGift = 0;

        var town = Map.main.GetCellOwnerTown(recruit.cell);
        if (town != null)
        {
            // The bonus applies for an owned town or a relation at Alliance or above; for example,
            // logistics level 2 with boostPerLogisticLevel 3 gives a gift of 6.
            if (town.ownerFaction == recruit.faction || recruit.faction.relations[town.ownerFaction].diplomatic >= DiplomaticRelation.Alliance)
                logisticGift = (int)town.logistics.level * ability.boostPerLogisticLevel;
        }

        if (ability.healAllRegiment)
        {
            int rem = 0;
            foreach (var r in recruit.regiment.recruits.Where(x => x.remainingHitpoints < x.type.maxHitpoints))
            {
                // Unity's integer Random.Range excludes its upper bound, so with baseMaxHealAmount
                // 10 and a gift of 6 each wounded recruit gains 1 to 15 hitpoints.
                int healing = Random.Range(1, ability.baseMaxHealAmount + logisticGift);
                r.remainingHitpoints += healing;
                rem += healing;
                // Floating text appears only for the local player's recruits; the format shows an
                // explicit sign, so 7 is shown as "+7".
                if (r.faction == GameManager.main.localPlayer)
                    EventReporter.FloatingText($"{healing:+#;-#;+0}", r, NormalFontSize: 2);
            }
            // Only the acting recruit pays, and all of its remaining action points are spent
            // whatever the number of recruits healed.
            recruit.remainingActionPoints = 0;
            EventReporter.ReportMessage(MoreColors.pastelGreen, recruit.faction, $"{rem:+#;-#;+0} hitpoints are healed.", eventSprite: "healing");
            return CommandState.Succesful;
        }

        else
        {
            int rem = 0;
            // Rechecked at execution, since hitpoints or action points may have changed after
            // GetCommand accepted the order.
            if (recruit.remainingHitpoints < recruit.type.maxHitpoints && recruit.remainingActionPoints > 0)
            {
                int healing = Random.Range(1, ability.baseMaxHealAmount + logisticGift);
                recruit.remainingActionPoints = 0;
                recruit.remainingHitpoints += healing;
                rem += healing;
                if (recruit.faction == GameManager.main.localPlayer)
                    EventReporter.FloatingText($"{healing:+#;-#;+0}", recruit, NormalFontSize: 2);
                return CommandState.Succesful;
            }
            await Task.Yield();
            return CommandState.Failed;
        }
    }
}
