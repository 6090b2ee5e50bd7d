// Trade: the merchant's "Trader" trait (start or extend a chained trade route with the resource at his cell,
// remove the town he stands in from his route, cancel the route), and the shadow master, trained in a capital that
// knows Trade, whose "Smuggler" trait wins a town resident over to crime and starts, extends or cancels a smuggling
// route from a town with a criminal in it.
using System.Collections.Generic;
using System.Linq;
using Aoiti.Parties;
using Aoiti.Traits;

namespace GameHost
{
    public static partial class Content
    {
        public static Trait trader, smuggler, criminal;
        public static RecruitType shadowMaster;
        public static Recruitment trainShadowMaster;

        public static AddChangeResourceToChainedTradeRouteActionAbility tradeRoute;
        public static RemoveTownFromChainedTradeRouteActionAbility removeTownFromRoute;
        public static CancelChainedTradeRouteActionAbility cancelRoute;
        public static AddTraitToTownResidentAbility recruitCriminal;
        public static AddChangeResourceToChainedSmugglingRouteActionAbility smugglingRoute;

        [Part(46)]
        static void BuildTrade()
        {
            tradeRoute = Asset<AddChangeResourceToChainedTradeRouteActionAbility>("Trade route", a => a.label = "Trade route");
            removeTownFromRoute = Asset<RemoveTownFromChainedTradeRouteActionAbility>("Remove town from route", a => a.label = "Remove town from route");
            cancelRoute = Asset<CancelChainedTradeRouteActionAbility>("Cancel route", a => a.label = "Cancel route");
            trader = Asset<Trait>("Trader", t =>
            {
                t.info = "Runs a chained trade route between towns.";
                t.abilities = new List<Ability> { tradeRoute, removeTownFromRoute, cancelRoute };
            });
            merchant.starterTraits.Add(trader);

            criminal = Asset<Trait>("Criminal", t => t.info = "Deals with smugglers.");
            recruitCriminal = Asset<AddTraitToTownResidentAbility>("Recruit criminal", a =>
            {
                a.label = "Recruit criminal";
                a.addTraitOnlyIfAbsent = true;
                a.objectTransition = Serialized.Defaults(new TraitTransition { traitsToAddOnSuccess = List(criminal) });
                a.minAP_requirement = 30;
            });
            smugglingRoute = Asset<AddChangeResourceToChainedSmugglingRouteActionAbility>("Smuggling route", a =>
            {
                a.label = "Smuggling route";
                a.requiredLocalTraitsToInitiate = List(criminal);
            });
            smuggler = Asset<Trait>("Smuggler", t =>
            {
                t.info = "Wins town residents over to crime and smuggles goods between towns.";
                t.abilities = new List<Ability> { recruitCriminal, smugglingRoute, cancelRoute };
            });
            shadowMaster = Recruit("Shadow master", r => { r.periodicWage = 1; r.starterTraits.AddRange(new[] { baseAgentTrait, smuggler }); });
            trainShadowMaster = Recruitment("Train shadow master", laborer, shadowMaster, 20);
            techtree.tree.First(node => node.tech == trade).capitalRecruitments.Add(trainShadowMaster);

            recruitTypes = recruitTypes.Append(shadowMaster).ToArray();
            recruitments = recruitments.Append(trainShadowMaster).ToArray();
            traits = traits.Concat(new[] { trader, smuggler, criminal }).ToArray();
        }

        /// <summary>A faction's offers and demands list every resource, neither offered nor demanded (as the inspector holds them).</summary>
        public static void NeitherOfferedNorDemanded(Aoiti.Factions.Faction faction)
        {
            foreach (var resource in resourceTypes)
            {
                faction.tradeOffersDemands[resource] = 0;
            }
        }

        [Part(61)]
        static void BuildFactionOffers() => NeitherOfferedNorDemanded(factionPrefab.GetComponent<Aoiti.Factions.Faction>());
    }
}
