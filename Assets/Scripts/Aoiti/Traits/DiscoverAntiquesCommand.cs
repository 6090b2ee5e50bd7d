/*
 * Carries out a recruit's antique-discovery action as an async command. The ability's CanPerform
 * check also yields the target discoverable tile and the requirements to pay. When the check
 * passes, the command pays those requirements, grants experience and rolls the ability's
 * probability. A successful roll plays the side-ability animation, draws one gift from the tile's
 * weighted gift table and hands it to the matching gifting method on the gift data. Every other
 * path ends in CommandState.Failed.
 */
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.UI;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Aoiti.Traits
{
    public class DiscoverAntiquesCommand : Command, IExposesRecruitAbility
    {
        Recruit recruit;
        public ActionAbility Ability => ability;

        public Recruit Recruit => recruit;

        DiscoverAntiquesActionAbility ability;
        public DiscoverAntiquesCommand(Recruit recruit, DiscoverAntiquesActionAbility ability)
        { this.recruit = recruit; this.ability = ability; }

        protected override async Task<CommandState> AsyncExecuter()
        {
            DiscoverableTile cell;

            if (ability.CanPerform(recruit, out PrivaDex.SmartString cause, out cell, out var requirements))
            {
                // Costs and experience are applied before the probability roll, so a failed roll
                // still spends the requirements and still grants ability.experienceOnSuccess.
                requirements.ConsumeAllFor(recruit, Faction.WealthChangeReason.AgentActions);
                recruit.experience += ability.experienceOnSuccess;
                Debug.Log(85);

                // Random.value lies in [0, 1], so a probability of 0 never discovers.
                if (UnityEngine.Random.value < ability.probability) //discover
                {
                    recruit.animationController.Animate(RecruitAction.sideAbility, focusCell: recruit.cell, ms_delay: ability.animationDelayRange.RandomInRange(), setAnimatorAction: true);
                    Debug.Log(90);

                    //choose a gift
                    float rndGiftGeneratorValue = Random.Range(0, cell.giftsLookupTable.Sum(kvp => kvp.Probability)); //get uniform rand between 0 and sum of all probabilities in lookup dict.
                    // Roulette-wheel draw: with weights 1 and 3 the roll falls in [0, 4]. A roll
                    // of 2.5 becomes 1.5 after the first entry and -1.5 after the second, so the
                    // second gift is chosen. An empty table gives a zero sum, the loop never runs
                    // and the gift stays null.
                    int i = 0;
                    GiftData discoveredGift = null;
                    foreach (var kvp in cell.giftsLookupTable)
                    {
                        Debug.Log(96);
                        rndGiftGeneratorValue -= kvp.Probability; //take random in a way to move through the cumulative density function
                        if (rndGiftGeneratorValue <= 0f)
                        {
                            discoveredGift = kvp.Value;
                            break;
                        }
                        i++;
                    }

                    // Reached only when the table is empty or no entry brought the value to zero
                    // or below.
                    if (discoveredGift == null)
                    {
                        Debug.Log(107);
                        return CommandState.Failed;
                    }

                    // Resource and Trait gifts also need a non-empty giftable list. A gift that
                    // matches none of the three branches falls through to the final Failed return.
                    if (discoveredGift.discoveryEvent == GiftData.OnDiscoveryEvent.Gold) //give Gold
                    {
                        Debug.Log(111);
                        discoveredGift.OnGoldGifting(recruit.regiment, recruit.cell, out _);
                        return CommandState.Succesful;
                    }
                    else if (discoveredGift.discoveryEvent == GiftData.OnDiscoveryEvent.Resource && discoveredGift.giftableResources.Any()) //give Resource
                    {
                        Debug.Log(113);
                        discoveredGift.OnResourceGifting(recruit.regiment, recruit.cell, out _, out _);
                        return CommandState.Succesful;
                    }
                    else if (discoveredGift.discoveryEvent == GiftData.OnDiscoveryEvent.Trait && discoveredGift.giftableTraits.Any()) //give Trait
                    {
                        Debug.Log(118);
                        discoveredGift.OnTraitGain(recruit.regiment, recruit.cell, out Trait gift);
                        // Only the trait branch reports a news event here, naming the trait that
                        // OnTraitGain returned.
                        EventReporter.ReportMessage(color: MoreColors.aqua, actingFaction: recruit.faction, actingMessage: (string)new PrivaDex.SmartString((System.FormattableString)$"{recruit.name} has discovered an ancient item: {gift.name}."), bringUI: true, newsTitle: (string)new PrivaDex.SmartString((System.FormattableString)$"An ancient item discovered at {cell.name}"), eventSprite: "magnifier");
                        return CommandState.Succesful;
                    }                    
                }
                else
                {
                    return CommandState.Failed;
                }
            }
            return CommandState.Failed;
        }
    }
}
