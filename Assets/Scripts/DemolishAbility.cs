/*
 * Lets a recruit tear down the improvement on its regiment's cell. GetCommand asks CanPerform,
 * which checks the tile, territory and action points, and wraps a passing check in a
 * DemolishCommand. That command runs CanPerform again when it executes. If the check passes, it
 * steps the tile down one level, spends AP, swaps traits and reports the event. It then refunds
 * part of the construction cost, adds grudge with the tile's owner, applies trait transitions and
 * can leave a fire effect.
 */
using Aoiti.Diplomacy;
using Aoiti.Extensions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;

using PrivaDex;

using System.Collections.Generic;
using System.Threading.Tasks;

using UnityEngine;


[CreateAssetMenu(menuName = "GameCore/Abilities/new Demolish Aa.")]
public class DemolishAbility : ActionAbility
{
    

    [SerializeField] public int AP_Cost;
    [SerializeField] public List<improvementTileBase> demolishableTiles;
    [SerializeField] public List<Trait> traitsToRemoveOnDemolish;
    [SerializeField] public List<Trait> traitsToAddOnDemolish;
    [SerializeField] public bool availableInOwnTerritory, availableInEnemyTerritory, availableInNeutralTerritory;


    [Header("Succesful demolish can have impact on the recruits of the plunderer")]
    [SerializeField] public List<TraitTransition> recruitTransitionsUponSuccessfulDemolish;

    [Header("Howmuch of the requirements of the construction will be returned to the recruit's faction")]
    [Range(0, 1)] public float returnRate;

    [Header("Burning Effect for pillaging")]
    [SerializeField] public bool leaveBurning;

    [SerializeField] public int GrudgeEffectToOpponent;


    public override Requirements GetRequirementDesc()
    {
        // Only the AP cost is filled in; the other requirement fields stay empty or zero.
        return new Requirements(null, 0, AP_Cost, 0, 0f, false, false);
    }

    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failreason, out Requirements reqs, out float prob)
    {
        // Requirements are left at default on both success and failure; the cost comes through
        // GetRequirementDesc instead.
        reqs = default;

        if (CanPerform(recruit.regiment, out var improvementOnTile, out failreason))
        {
            command = new DemolishCommand(recruit, this, improvementOnTile);
            command.name = (string)new SmartString($"Demolish {improvementOnTile.name}");
            // Demolition cannot fail by chance, so once the checks pass the probability is 1.
            prob = 1;

            return true;
        }

        command = null;
        prob = 0;

        return false;
    }

    public bool CanPerform(Regiment regiment, out improvementTileBase localImprovement, out SmartString failreason)
    {
        // The improvement is looked up on the regiment's current cell, so moving the regiment
        // changes what can be demolished.
        localImprovement = Map.main.GetImprovementTile(regiment.locatedCell);
        failreason = null;

        if (localImprovement == null)
        {
            failreason = "Nothing to demolish".SKTranslateFromString();
        }
        // Returns early so later checks never touch a null improvement.
        if (failreason != null) return false;

        if (demolishableTiles.Contains(localImprovement) == false)
        {
            failreason = "No demolishable improvement".SKTranslateFromString();
        }
        if (failreason != null) return false;

        var ownerFaction = Map.main.GetCellOwnerFaction(regiment.locatedCell);
        var unitFaction = regiment.party.faction;
        bool ownerUnit = false;
        bool enemyUnit = false;

        // An unowned cell leaves both flags false, so it counts as neutral territory.
        if (ownerFaction != null)
        {
            ownerUnit = unitFaction == ownerFaction;
            // A missing relation makes the lifted comparison false, so that faction counts as
            // non-enemy.
            enemyUnit = ownerFaction.relations[unitFaction]?.diplomatic < DiplomaticRelation.Neutral;
        }

        // Own territory is checked first, so an owner never falls through to the enemy or neutral
        // rules.
        if (ownerUnit && availableInOwnTerritory == false)
        {
            failreason = FailReason.NotInOwnTerritory;
        }
        else if (enemyUnit && availableInEnemyTerritory == false)
        {
            failreason = FailReason.NotInEnemyTerritory;
        }
        else if (ownerUnit == false && enemyUnit == false && availableInNeutralTerritory == false)
        {
            failreason = FailReason.NotInNeutralTerritory;
        }


        // This check runs after the territory checks, so an AP shortfall overwrites any territory
        // fail reason.
        if (regiment.totalActionPoints < AP_Cost)
        {
            failreason = FailReason.NotEnoughAP;
        }
        if (failreason != null) return false;

        return failreason == null;
    }

    public class DemolishCommand : Command
    {
        Recruit recruit;
        DemolishAbility ability;
        improvementTileBase improvementToBeDemolished;

        public DemolishCommand(Recruit recruit, DemolishAbility ability, improvementTileBase demolishedImprovement)
        {
            this.recruit = recruit;
            this.ability = ability;
            this.improvementToBeDemolished = demolishedImprovement;
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            Vector3Int cell = recruit.regiment.locatedCell;
            // Checks again at execution because the tile, its owner or the AP may have changed
            // since the command was built. The improvement must still be the same one that was
            // targeted.
            if (ability.CanPerform(recruit.regiment, out var localImprovement, out var failreason) && localImprovement == improvementToBeDemolished && recruit.regiment.totalActionPoints >= ability.AP_Cost)
            {
                // Upgraded improvements drop back to their previous level; base improvements are
                // cleared entirely.
                if (localImprovement.prevLevel != null)
                {
                    Map.main.AddImprovement(cell, localImprovement.prevLevel, false);
                }
                else
                {
                    Map.main.AddImprovement(cell, null, false);
                }

                recruit.regiment.DropActionPointsFromAll(ability.AP_Cost);
                recruit.traitManager.RemoveAll(ability.traitsToRemoveOnDemolish);
                recruit.traitManager.AddAll(ability.traitsToAddOnDemolish);

                EventReporter.ReportMessage(MoreColors.pastelMagenta, recruit.faction, (string)new SmartString($"{localImprovement.definition} near {Map.main.GetCellOwnerTown(cell)?.name ?? "nowhere"} is removed."), logIt: false, isPublic: true, because: $"", eventSprite: "labor", sendToEnemy: true);
                recruit.experience += ability.experienceOnSuccess;

                // Counts the sprites shown so far, so each refund sprite appears 250 ms after the
                // one before it.
                int x = 0;
                foreach (var item in localImprovement.requirements)
                {
                    // Truncates toward zero. With returnRate 0.5, a cost of 5 refunds 2 and a cost
                    // of 1 refunds nothing, and a zero refund shows no sprite.
                    var amount = (int)(item.Value * ability.returnRate);
                    if (amount > 0)
                    {
                        recruit.faction.warehouse.Stock(item.Key, amount);
                        EventReporter.FloatingSprite(item.Key.sprite, cell, offset: new Vector3(0, 1, 0), delay: x * 250);
                        x++;
                    }
                }

                //relation penalty
                var factionOnTile = Map.main.GetCellOwnerFaction(cell);

                // Grudge applies only when the cell has an owner other than the recruit's faction
                // and that owner holds a relation entry toward it.
                if (ability.GrudgeEffectToOpponent != 0 && factionOnTile != null && factionOnTile != recruit.faction
                    && factionOnTile.relations.TryGetValue(recruit.faction, out var rltn))
                {
                    rltn.AddGrudgeChange(Relation.GrudgeChangeReason.Raiding, ability.GrudgeEffectToOpponent);
                }

                //pillageTransitionsAsWhole
                foreach (var item in ability.recruitTransitionsUponSuccessfulDemolish)
                {
                    item.TryApply(recruit);
                }

                if (ability.leaveBurning)
                {
                    VFXManager.PlaceVFX(VFXManager.VFXEvent.OnFire, recruit.transform.position, 0.25f);
                }


                return CommandState.Succesful;
            }

            
            // Yields once before reporting failure.
            await Task.Yield();

            return CommandState.Failed;
        }
    }
}
