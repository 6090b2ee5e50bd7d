/*
 * Turns a recruit's step onto an undiscovered ruin tile into a random gift for its regiment.
 * ApplyOnMoveStepIn is the move command's step-in hook: it looks up a DiscoverableTile improvement
 * at the cell and hands it to Apply. Apply may swap the tile, then draws a gift from the tile's
 * weighted table and reports the outcome to the regiment's faction. A draw whose gift cannot be
 * given is retried, up to ten draws in all.
 */
using Aoiti.Parties;
using Aoiti.Maps;
using Aoiti.Factions;
using UnityEngine;
using System.Linq;
using System;
using Aoiti.Extensions;
using PrivaDex;
using Aoiti.UI;
using Aoiti.Traits;

[CreateAssetMenu(menuName = "GameCore/Abilities/new Discover Ruins Passive Ability")]
public class DiscoverRuinPassiveAbility : Ability, MoveCommand.IMoveStepInPassiveAbility
{
    [SerializeField] private SerializableDictionary<DiscoverableTile, improvementTileBase> replacementDictionary;

    public void ApplyOnMoveStepIn(Recruit recruit, Vector3Int cell, int StepActionPointCost)
    {
        //look for unlooted tile
        var discoverableTile = Map.main.GetImprovementTile<DiscoverableTile>(cell);

        //found sth
        if (discoverableTile != null)
        {
            Apply(discoverableTile, recruit.regiment, cell, StepActionPointCost);
        }


    }

    private void Apply(DiscoverableTile tile, Regiment regiment, Vector3Int cell, int StepActionPointCost)
    {
        // An already discovered tile gives nothing and is left as it is.
        if (tile.discovered) return;

        if(tile.replaceTile)
        {
            // The replacement is placed before any draw, so it happens even when every draw fails
            // to give a gift.
            Map.main.AddImprovement(cell, tile.tileToReplace);
        }

        var totalProbs = tile.giftsLookupTable.Sum(kvp => kvp.Probability);
        // Caps the draws at ten; when all ten are rejected the method ends with no gift and no
        // message.
        int selfCorrecter = 10;
        while (selfCorrecter > 0)
        {
            selfCorrecter--;
            var rand = UnityEngine.Random.Range(0f, totalProbs);
            int searchedIndex = 0;
            foreach (var prob in tile.giftsLookupTable.Select(kvp => kvp.Probability))
            {
                // Weighted pick over the table's probabilities: with weights 2, 3 and 5 the total
                // is 10, and a roll of 4.2 becomes 2.2 after the first entry and -0.8 after the
                // second, so index 1 is chosen. A roll of exactly 0 picks the first entry.
                rand -= prob;
                if (rand <= 0) break;
                searchedIndex++;
            }

            //Debug
            Debug.Log(searchedIndex);
            GiftData searchedValue = tile.giftsLookupTable[searchedIndex].Value;

            if (searchedValue.discoveryEvent == GiftData.OnDiscoveryEvent.Recruit)
            {
                if (regiment.recruits.Length >= 3)
                {
                    // With three or more recruits, a recruit gift is redrawn only when the table
                    // also holds another kind of gift; a table of recruit gifts alone ends the
                    // discovery at once.
                    if (tile.giftsLookupTable.Any(x => x.Value.discoveryEvent != GiftData.OnDiscoveryEvent.Recruit))
                    {
                        continue;
                    }
                    return;
                }

                // A gifting call that returns false falls through to the next draw; every gift
                // kind below works the same way.
                if (searchedValue.OnRecruitGifting(regiment, cell, out var recruit))
                {
                    EventReporter.ReportMessage(Color.white, regiment.party.faction, new SmartString("Found a {0}. They seem 'convinced' to join you.",recruit.type.recruitName),
                    audioTag: "magnifier");
                    return;
                }
            }
            else if(searchedValue.discoveryEvent == GiftData.OnDiscoveryEvent.Resource)
            {
                if (searchedValue.OnResourceGifting(regiment, cell, out var amo,out var res))
                {
                    EventReporter.ReportMessage(Color.white, regiment.party.faction, new SmartString("You have discovered {0} resources at {1}.",amo,tile.name),
                    audioTag: "magnifier");
                    return;
                }
            }
            else if (searchedValue.discoveryEvent == GiftData.OnDiscoveryEvent.Gold)
            {
                if (searchedValue.OnGoldGifting(regiment, cell, out var gold))
                {
                    EventReporter.ReportMessage(Color.white, regiment.party.faction, new SmartString("You have discovered {0} gold coins at {1}.",gold,tile.name),
                    audioTag: "magnifier");
                    return;
                }
            }
            else if (searchedValue.discoveryEvent == GiftData.OnDiscoveryEvent.SpawnRegiment)
            {
                if (searchedValue.OnRegimentSpawn(regiment, cell, out var regs))
                {
                    // The message uses the faction adjective of the first spawned regiment, so a
                    // successful spawn must hand back at least one regiment.
                    EventReporter.ReportMessage(Color.red, regiment.party.faction, new SmartString("You have discovered {0} units.",regs.First().party.faction.naming.adjective),
                    audioTag: "military");
                    return;
                }
            }
            else if (searchedValue.discoveryEvent == GiftData.OnDiscoveryEvent.Trait)
            {
                if (searchedValue.OnTraitGain(regiment, cell, out var trait))
                {
                    EventReporter.ReportMessage(Color.white, regiment.party.faction, new SmartString("Units in the regiment have acquired {0}.",trait.name),
                    audioTag: "magnifier");
                    return;
                }
            }
            else
                throw new NotImplementedException();
        }
    }

}
