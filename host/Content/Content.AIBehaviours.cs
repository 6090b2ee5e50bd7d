// The AI nations' behaviours: the playable nations' CompoundAIBehaviour (Content.AI) runs, on a nation's
// turn that no human plays, the cheats that top up its stocks, its research, production and recruitment, then its
// explorers, settlers, merchants, builders and soldiers, its diplomacy, and at last the random unit generator, whose
// Initiate hides AIBehaviour's rather than overriding it: held as an AIBehaviour, it ends the turn.
// The natives' regiments (a town's resistance) play the simple defender: they close in on strangers and hold defensive tiles.
using System.Collections.Generic;
using Aoiti.AI;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;

namespace GameHost
{
    public static partial class Content
    {
        /// <summary>
        /// Every field here is assigned once, in BuildAIBehaviours; a behaviour runs only when it
        /// sits in a CompoundAIBehaviour's list, and all of them but defenderAI go into
        /// playableFactionAI's list, while defenderAI goes only into nativesAI's.
        /// </summary>
        public static SimpleAICheater bonusStocksAI;
        public static CheaterAIBehaviour redistributionAI;
        public static SimpleAILogistics logisticsAI;
        public static ResearchAIBehaviour researchAI;
        public static ProductionAIBehaviour productionAI;
        public static MilitaryRecruitmentAIBehaviour militaryRecruitmentAI;
        public static RecruitmentCheaterAIBehaviour recruitmentCheaterAI;
        public static SimpleAIRandomUnitGenerator randomUnitAI;
        public static ExploreWorldAIBehaviour exploreAI;
        public static ColonizeAIBehaviour colonizeAI;
        public static TradeAIBehaviour tradeAI;
        public static TownBuildingAIBehaviour townBuildingAI;
        public static UpgradeUnitsAIBehaviour upgradeAI;
        public static MilitaryAIBehaviour militaryAI;
        public static SimpleAIDefender defenderAI;
        public static HarmonizeAIBehaviour harmonizeAI;
        public static SimpleAIDiplomacy diplomacyAI;
        /// <summary>The natives' behaviour (Scenes.AI gives it them).</summary>
        public static CompoundAIBehaviour nativesAI;

        /// <summary>After the abilities (Content.Abilities, Combat, Trade, Techs2) that the behaviours name.</summary>
        [Part(67)]
        static void BuildAIBehaviours()
        {
            // The bonus amounts are 3 meal, 1 book and 1 artwork; any resource absent from the
            // dictionary gets no bonus from this cheater.
            bonusStocksAI = Asset<SimpleAICheater>("Simple cheater AI", ai => ai.BonusResources = new SerializableDictionary<ResourceType, int> { { meal, 3 }, { book, 1 }, { artwork, 1 } });
            redistributionAI = Asset<CheaterAIBehaviour>("Resource redistributor AI", ai =>
            {
                // The 2 is set as is; the four weights below give grain, timber, fish and meal the
                // same standing against each other, so raising one entry tilts the redistribution
                // toward that resource.
                ai.freeResourceUponExhaustion = 2;
                foreach (ResourceType resource in new[] { grain, timber, fish, meal })
                {
                    ai.redistributionWeights[resource] = 1;
                }
            });
            logisticsAI = Asset<SimpleAILogistics>("Simple logistics AI");
            researchAI = Asset<ResearchAIBehaviour>("Research AI");
            productionAI = Asset<ProductionAIBehaviour>("Production AI", ai =>
            {
                // Meal is the only essential priority; wagon, vessel and beverage follow as
                // non-essential, in that order.
                ai.essentialPriorities = List(meal);
                ai.nonEssentialPriorities = List(wagon, vessel, beverage);
            });
            // With a single entry of weight 1, every recruit this composition asks for is a
            // soldier.
            militaryRecruitmentAI = Asset<MilitaryRecruitmentAIBehaviour>("Military recruitment AI", ai => ai.armyComposition = List(new MilitaryRecruitmentAIBehaviour.UnitComposition { unitType = soldier, weight = 1 }));
            recruitmentCheaterAI = Asset<RecruitmentCheaterAIBehaviour>("Recruitment cheater AI", ai =>
            {
                // The weights sum to 4, so if picks are drawn in proportion, a soldier comes half
                // the time and an explorer or a merchant a quarter each.
                ai.probabilityPerTurn = 0.2f;
                ai.skipIfUnitsAbove = 4;
                ai.RecruitmentChances = List(
                    new RecruitmentCheaterAIBehaviour.RecruitTypeChance { recruitType = explorer, chanceWeight = 1 },
                    new RecruitmentCheaterAIBehaviour.RecruitTypeChance { recruitType = merchant, chanceWeight = 1 },
                    new RecruitmentCheaterAIBehaviour.RecruitTypeChance { recruitType = soldier, chanceWeight = 2 });
            });
            randomUnitAI = Asset<SimpleAIRandomUnitGenerator>("Random unit generator AI");
            exploreAI = Asset<ExploreWorldAIBehaviour>("Explore world AI", ai =>
            {
                ai.explorerRecruitType = explorer;
                ai.minTownPopForRecruit = 2;
                // The explicit type argument makes the list a List<improvementTileBase> rather
                // than a list of ruins' own type, which the field needs. BuildAbilitiesOnRuins
                // later makes these ruins turn into excavatedRuins.
                ai.discoverableTiles = List<improvementTileBase>(ruins);
                ai.maxExplorersPerTurn = 2;
            });
            colonizeAI = Asset<ColonizeAIBehaviour>("Colonize AI", ai =>
            {
                ai.settleAbilities = List(settle);
                // hireSettler and settle are the abilities built in Content.Abilities, so this
                // method must run after BuildAbilities has assigned them.
                ai.createSettlerAbilities = List(hireSettler);
                ai.foodResources = List(grain, fish);
                // The two topology flags are OR-ed, so flatland and hill tiles both match, each
                // only when it has no owner.
                ai.tileConditions = List(Scenes.Condition(TopologyType_enum.flatland | TopologyType_enum.hill, c => c.ownership = TileCondition.Ownership.NotOwned));
            });
            tradeAI = Asset<TradeAIBehaviour>("Trade AI", ai =>
            {
                ai.merchantRecruitTypes = List(merchant);
                ai.addToRouteAbility = tradeRoute;
                ai.cancelRouteAbility = cancelRoute;
            });
            townBuildingAI = Asset<TownBuildingAIBehaviour>("Town building AI", ai =>
            {
                ai.builderTrait = engineer;
                ai.buildAbilities = List(buildInTown);
                // Building is considered only at 100 gold or more, with 20 gold kept back after a
                // build.
                ai.minimumGoldToConsiderBuilding = 100;
                ai.goldReserveAfterBuilding = 20;
            });
            upgradeAI = Asset<UpgradeUnitsAIBehaviour>("Upgrade units AI");
            militaryAI = Asset<MilitaryAIBehaviour>("Military AI", ai =>
            {
                ai.retireAbility = retire;
                ai.seizeAbility = seizeControl;
            });
            defenderAI = Asset<SimpleAIDefender>("Simple defender AI");
            harmonizeAI = Asset<HarmonizeAIBehaviour>("Harmonize AI", ai =>
            {
                ai.priestRecruitTypes = List(missionary);
                ai.preachAbilities = List(preach);
                ai.inquisitionAbilities = List(inquisition);
            });
            // Threat at or above the set value of 5 is what this behaviour treats as fear-worthy;
            // lowering it makes the nation fear sooner.
            diplomacyAI = Asset<SimpleAIDiplomacy>("Simple diplomacy AI", ai => ai.minThreatToFear = 5);

            // Replaces the one-entry list that BuildAI gave playableFactionAI, so passiveAI is
            // dropped from it; playableFactionAI must already exist here, or this assignment
            // throws. randomUnitAI is kept last because, held as an AIBehaviour, it ends the turn.
            playableFactionAI.AIBehaviours = new List<AIBehaviour>
            {
                bonusStocksAI, redistributionAI, logisticsAI, researchAI, productionAI, militaryRecruitmentAI, recruitmentCheaterAI,
                exploreAI, colonizeAI, tradeAI, townBuildingAI, upgradeAI, militaryAI, harmonizeAI, diplomacyAI,
                randomUnitAI,
            };
            // defenderAI comes before passiveAI so that its commands are queued before passiveAI,
            // which waits for an empty queue, ends the turn.
            nativesAI = Asset<CompoundAIBehaviour>("Natives AI", ai => ai.AIBehaviours = new List<AIBehaviour> { defenderAI, passiveAI });
        }
    }
}
