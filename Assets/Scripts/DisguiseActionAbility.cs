/*
 * Defines a disguise ability that lets a recruit take on another recruit type as its disguise, for
 * an action-point cost. GetCommand runs CanPeform and, if it passes, wraps the recruit, target
 * type and this asset in a DisguiseCommand. When that command executes, it runs CanPeform again.
 * Only if the check still passes does it play the optional animation and wait. It then sets the
 * disguise, spends AP, grants experience and adjusts traits. If the later check fails, the recruit
 * is left untouched.
 */
using System.Linq;
using System.Threading.Tasks;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using PrivaDex;
using UnityEngine;
using static Aoiti.Traits.TraitTransition;

[CreateAssetMenu(menuName = "GameCore/Abilities/Shadow Master related/new Disguise Aa.")]
public class DisguiseActionAbility : ActionAbility
{
    public RecruitType disguiseType;
    public bool RequiresExampleNearby;

    public int AP_Cost;
    public Trait disguiseTrait;
    public Trait[] traitsToRemove = new Trait[0];

    public override Requirements GetRequirementDesc()
    {
        return new Requirements(null, 0, AP_Cost, 0, 0f, false, false);
    }
    
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
    {
        // reqs is always returned as default, while prob is 1 on success and 0 on failure.
        reqs = default(Requirements);   
        if (CanPeform(recruit, out failReason))
        {
            command = new DisguiseCommand(recruit, disguiseType, this);
            prob = 1;
            return true;
        }

        command = null;
        prob = 0;
        return false;
    }

    public bool CanPeform(Recruit shadowMaster, out SmartString failReason)
    {
        // Checks run in order and the first failing one sets the reason; for example, AP_Cost 3
        // against 2 remaining fails here before any other check.
        if (AP_Cost > shadowMaster.remainingActionPoints)
        {
            failReason = FailReason.NotEnoughAP;
            return false;
        }

        // Refusing the type already worn stops a repeated command from spending AP for no change.
        if (shadowMaster.disguiseType == disguiseType)
        {
            failReason = new SmartString("Already in disguise");
            return false;
        }

        if (RequiresExampleNearby)
        {
            // Any neighbouring cell, read from the local player's perceived map, qualifies if it
            // holds a regiment that is not destroyed and has a recruit of the target type.
            if (shadowMaster.cell.Neighbours(true, true).Any(delegate (UnityEngine.Vector3Int c)
            {
                Regiment regiment = Regiment.GetRegimentAt(c, GameManager.main.localPlayer.perceptedMap);
                return regiment.IsDestroyed() ? false : regiment.recruits.Any((Recruit r) => r.type == disguiseType);
            }))
            {
                failReason = null;
            }
            else
            {
                failReason = new SmartString("Cannot find an example nearby");
            }
        }
        else
        {
            failReason = null;
        }

        // Success is signalled only by a null failReason, so every branch above must assign it.
        return failReason == null;
    }

    public class DisguiseCommand : Command, IExposesRecruitAbility
    {
        private Recruit recruit;
        private RecruitType disguise;
        private DisguiseActionAbility ability;

        public ActionAbility Ability { get  { return ability; }}
        public Recruit Recruit { get => recruit;}

        public DisguiseCommand(Recruit shadowMaster, RecruitType disguise, DisguiseActionAbility ability)
        {
            recruit = shadowMaster;
            this.disguise = disguise;
            this.ability = ability;
        }
        protected override async Task<CommandState> AsyncExecuter()
        {
            // The check is repeated at execution time because the recruit's AP or disguise may
            // have changed since the command was created.
            if (ability.CanPeform(recruit, out var _))
            {
                if (ability.animation != RecruitAction.none)
                {
                    // The same delay is given to the animation and to Task.Delay, so the disguise
                    // only takes effect after the wait.
                    int delay = ability.animationDelayRange.RandomInRange();
                    recruit.animationController.Animate(ability.animation, recruit.cell, delay, true);
                    await Task.Delay(delay);
                }

                recruit.disguiseType = disguise;
                recruit.remainingActionPoints -= ability.AP_Cost;
                recruit.experience += ability.experienceOnSuccess;
                if (ability.disguiseTrait != null) { recruit.AddTrait(ability.disguiseTrait); }
                foreach (Trait t in ability.traitsToRemove) { recruit.traitManager.Remove(t); }
                return CommandState.Succesful;
            }
            return CommandState.Failed;
        }
    }
}
