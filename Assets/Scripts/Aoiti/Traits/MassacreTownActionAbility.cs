/*
 * Lets a general whose regiment stands on a town kill some of its citizens, optionally after a
 * brawl in which they fight back. CanPerform takes the regiment's fighting recruits as attackers.
 * It takes the town's citizens as defenders, optionally filtered by cultural difference.
 * GetCommand wraps a passing check in a MassacreCommand. That command re-runs CanPerform, runs the
 * brawl, drains action points, kills a set number of defenders, applies transitions to the
 * survivors and reports the casualties.
 */
using UnityEngine;
using Aoiti.Maps;
using Aoiti.Diplomacy;
using Aoiti.Parties;
using Aoiti.Factions;
using Aoiti.UI;
using Aoiti.Maths;
using System.Threading.Tasks;
using System.Linq;
using PrivaDex;

namespace Aoiti.Traits
{
    using static MapExtentions;
    using static CoreExtentions;

    [CreateAssetMenu(menuName = "GameCore/Abilities/General related/new Massacre Town Aa.")]
    public class MassacreTownActionAbility : ActionAbility
    {
        [Header("min total AP required by the general")]
        public int APCost = 100;

        [Header("parameters that determine the damage in brawl")]
        public int attackDivider = 1;
        public int defenseDivider = 3;

        public bool zeroAP;

        [Header("citizens can try defend themselves")]
        public bool brawl;

        [Header("number of citizens to massacre after brawl. Can use 0 to make massacre happen only during brawl")]
        public int postBrawlMassacreCount;

        [Header("to calculate who is getting it")]
        public bool checkForCulturalDissimilarity;
        public DiscriminationSettings discriminationSettings;
        /// <summary>
        /// Defenders need a discrimination score of at least this value against the attackers to be
        /// targeted; it is used only when checkForCulturalDissimilarity is set.
        /// </summary>
        public float minCulturalDifferenceToGetMassacred;
        public bool OnlyOwnTown;

        [Header("delay for animation")]
        public int delayTimeMS = 1000;

        [Header("transitions applied to remaining")]
        public TraitTransition postMassacreTransitionForDefenders;
        public TraitTransition postMassacreTransitionForAttackers;

        public override Requirements GetRequirementDesc() => new Requirements(null, 0, APCost, 0, 0);

        public override bool GetCommand(Recruit general, out Command command, out SmartString failReason, out Requirements reqs, out float prob)
        {
            reqs = new Requirements();

            if (CanPerform(general, out failReason, out var attackers, out var defenders, out var town))
            {
                command = new MassacreCommand(general, town, this);
                // A possible massacre is always reported with probability 1.
                prob = 1f;
                return true;
            }
            command = null;
            prob = 0f;
            return false;
        }


        public bool CanPerform(Recruit general, out SmartString failReason, out Recruit[] attackers, out Recruit[] defenders, out Town town)
        {
            town = null;
            attackers = null;
            defenders = null;

            if (general.died)
            {
                failReason = FailReason.AgentDied;
                return false;
            }
            if(general.regiment == null)
            {
                failReason = FailReason.NoApplicableUnit;
                return false;
            }
            // The town must be on the general's own cell; a neighbouring town does not count.
            if(Town.allTowns.TryGetValue(general.cell, out town))
            {
                if (OnlyOwnTown && town != null && town.ownerFaction != general.faction)
                {
                    failReason = FailReason.NotInOwnTerritory;
                    return false;
                }
                // Only recruits with some melee or ranged strength take part as attackers.
                attackers = general.regiment.recruits.Where(x => x.type.meleeStrength + x.type.rangedStrength > 0).ToArray();
                // The AP cost is pooled over all attackers. Three attackers with 40 AP each have
                // 120, which is enough for an APCost of 100 even though none has it alone.
                if (attackers.Sum(x => x.remainingActionPoints) < APCost)
                {
                    failReason = FailReason.NotEnoughAP;
                    return false;
                }
                // Copied to a local because out parameters cannot be used inside the lambda below.
                var _attackers = attackers;
                if (checkForCulturalDissimilarity)
                {
                    defenders = town.allRecruits.Where(def => discriminationSettings.CalculateDiscriminationScore(def, _attackers) >= minCulturalDifferenceToGetMassacred).ToArray();
                }
                else defenders = town.allRecruits;
                // The checks run in order, so a missing attacker is reported in place of a missing
                // defender.
                if (!attackers.Any())
                    failReason = "No suitable attacker";
                else if (!defenders.Any())
                    failReason = "No culturally different citizens";
                else
                    failReason = null;
                return failReason == null;
            }
            attackers = defenders = null;
            failReason = FailReason.NoTownAtLocation;
            return false;

        }
    }



    public class MassacreCommand : Command, IExposesRecruitAbility
    {
        Recruit general;
        MassacreTownActionAbility ability;
        Town town;

        public ActionAbility Ability => ability;

        public Recruit Recruit => general;

        public MassacreCommand(Recruit general, Town town, MassacreTownActionAbility abiltiy)
        {
            ability = abiltiy;
            this.town = town;
            this.general = general;
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            // The out variable town hides the stored field, so the massacre acts on the town found
            // at execution time.
            if (ability.CanPerform(general, out var failReason, out var attackers, out var defenders, out var town))
            {
                if (ability.animation != RecruitAction.none)
                {
                    general.animationController.Animate(ability.animation, general.cell, ability.animationDelayRange.RandomInRange());

                }

                // Factions come from the first non-null attacker and defender; CanPerform has
                // ensured that both arrays have items.
                Faction attackerFaction = attackers.First(x => x != null).faction;
                Faction defenderFaction = defenders.First(x => x != null).faction;

                var terrainPosition = town.locatedCell;

                foreach (var a in attackers)
                {
                    // Each attacker starts its attack animation after its own random delay of 0 to
                    // 499, so the attackers do not move in step.
                    a.animationController.Animate(RecruitAction.attack, terrainPosition, Random.Range(0, 500));
                }

                // The animation pause is waited for only when the general belongs to the local
                // player; other factions resolve at once.
                await Task.Delay(general.faction == GameManager.main.localPlayer ? ability.delayTimeMS : 0);
                if (ability.brawl) SeizeControlCommand.ApplyBrawl(attackers, defenders, 5, attackDivider: ability.attackDivider, defenseDivider: ability.defenseDivider);
                // The AP cost is dropped after the brawl whether or not anyone died.
                attackers.DropActionPointsFromAll(ability.APCost);
                if(ability.postBrawlMassacreCount > 0)
                {
                    // Kills the first postBrawlMassacreCount defenders in array order. With a
                    // count of 0 this block is skipped and only the brawl can cause deaths.
                    foreach (var victim in defenders.Take(ability.postBrawlMassacreCount))
                    {
                        if (victim != null)
                            victim.Die();
                    }
                }
                foreach (var a in attackers)
                {
                    if (a != null && !a.died)
                    {
                        ability.postMassacreTransitionForAttackers.TryApply(a);
                        a.experience += ability.experienceOnSuccess;
                    }
                }
                // Surviving defenders also gain experienceOnSuccess, the same as surviving
                // attackers.
                foreach (var a in defenders)
                {
                    if (a != null && !a.died)
                    {
                        ability.postMassacreTransitionForDefenders.TryApply(a);
                        a.experience += ability.experienceOnSuccess;
                    }
                }
                // Deaths are counted over both arrays after every step, so they include brawl
                // losses on both sides and the post-brawl killings.
                int defenderCasualty = defenders.Count(x => x.died);
                int attackerCasualty = attackers.Count(x => x.died);


                VFXManager.PlaceVFX(VFXManager.VFXEvent.FleeingCivilians, town.locatedCell.CellToCellCenter());
                // Places one fire effect per dead defender, so 3 deaths place 3 fire effects.
                for (int extremeCasulties = 0; extremeCasulties < defenderCasualty; extremeCasulties += 1)
                {
                    VFXManager.PlaceVFX(VFXManager.VFXEvent.OnFire, town.locatedCell.CellToCellCenter(), 0.25f);
                }

                EventReporter.ReportMessage(MoreColors.lightRed, attackerFaction, defenderFaction,
                    $"Massacre in {town.name}! {attackerCasualty + defenderCasualty} had died in the hand of {attackerFaction.naming.adjective}.",
                    logIt: false, bringUI: true, audioTag: "", eventSprite: "war");

                EventReporter.LogPersonalHistory(attackers, $"Massacred {town.name} killing {defenderCasualty}!");

                // The command succeeds only if at least one defender died.
                return defenderCasualty > 0 ? CommandState.Succesful : CommandState.Failed;
            }
            else
                return CommandState.Failed;
        }
    }
}
