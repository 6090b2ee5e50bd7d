/*
 * Each test loads the tutorial scene's world with its own seed and sets up one faction's state:
 * stocks, techs, trained recruits, an explored map or a war. It then runs one AI behaviour for
 * that faction and checks what changed. Play drives the behaviour's task and the move commands it
 * queues on TestMoveArmy until both are done. The England, Portugal and London getters read the
 * loaded scene, so Tutorial must run before any helper or assertion. The behaviours live on
 * Content and persist between tests, so a setting changed on one of them stays changed.
 */
using System.Linq;
using System.Threading.Tasks;
using Aoiti.AI;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Techs;
using GameHost;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The AI nations' behaviours (Content.AIBehaviours), each played for England in the scene's world (the
    /// tutorial's: London of England, Toledo of Castile, Lisboa of Portugal; Tenochtitlan, Cahokia and Cuzco of the natives).</summary>
    public class AITests
    {
        /// <summary>
        /// Indices 0 and 2 of the loaded scene's playable factions are taken as England and
        /// Portugal in every test; Castile is read as the local player or the demo faction instead.
        /// </summary>
        static Faction England => Scenes.playableFactions[0];
        static Faction Portugal => Scenes.playableFactions[2];
        static Town London => England.CapitalTown;

        /// <summary>
        /// Every test calls this first, each with a different seed, and it returns the game manager
        /// of the world just loaded.
        /// </summary>
        static GameManager Tutorial(int seed)
        {
            TestRun.LoadTheScenesWorld(seed);
            return GameManager.main;
        }

        /// <summary>The behaviour plays the faction's part of a turn; its commands run through TestMoveArmy's queue.</summary>
        static void Play(AIBehaviour ai, Faction faction)
        {
            Task turn = ai.Initiate(faction);
            // Waiting on the task alone is not enough, because the moves it queued may still be
            // pending or running; the third argument, 20, is the bound passed to FramesUntil.
            Assert.True(Engine.FramesUntil(() => turn.IsCompleted && TestMoveArmy.commandQueue.Count == 0 && !TestMoveArmy.activeCommand.isExecuting, 20));
            // The task is never awaited, so a fault inside the behaviour would go unseen without
            // this check.
            Assert.Null(turn.Exception);
        }

        /// <summary>A citizen of the faction's capital trained into the type, in a party of his own on the cell (or left in the town).</summary>
        static Recruit Train(Faction faction, RecruitType type, Vector3Int? cell = null)
        {
            // First throws if the capital has no recruit whose type is town population, so a test
            // can only train while one is left.
            Recruit recruit = faction.CapitalTown.allRecruits.First(r => r.type.isTownPop).ConvertTo(type, method: Recruit.ConvertMethod.Training);
            // Without a cell the trained recruit stays among the town's recruits, which is where
            // the explore and military tests expect to find it.
            if (cell.HasValue)
            {
                Regiment.CreateRegiment(Party.CreateParty(faction), cell.Value, new[] { recruit });
            }
            return recruit;
        }

        /// <summary>
        /// Single throws unless the faction has exactly one party with exactly one regiment, so it
        /// must be read before Train is given a cell for the same faction.
        /// </summary>
        static Regiment Soldiers(Faction faction) => faction.parties.Single().regiments.Single();

        /// <summary>The faction knows the whole map, as after some turns of exploring.</summary>
        static void Explored(Faction faction)
        {
            // Only the visited map is filled; the trade test adds the tobacco to the visible
            // resource map separately.
            foreach (Vector3Int cell in Map.main.allCellPositions)
            {
                faction.perceptedMap.visitedMap.Add(cell);
            }
        }

        /// <summary>
        /// Unlike adding the tech to discoveredTechs, as the research test does, this runs
        /// ApplyTechNode on the tree's node for the faction.
        /// </summary>
        static void Discover(Faction faction, Tech tech) => faction.techtree.tree[faction.techtree.FindTechIndex(tech)].ApplyTechNode(faction);

        /// <summary>
        /// The chained assignment sets both directions, so each side sees the other as at war.
        /// </summary>
        static void War(Faction a, Faction b) => a.relations[b].diplomatic = b.relations[a].diplomatic = DiplomaticRelation.AtWar;

        [Fact]
        public void OnItsTurnEachAINationPlaysItsBehavioursAndEndsItsTurnByItself()
        {
            GameManager game = Tutorial(1);
            Faction castile = game.localPlayer;
            // A keypad Enter goes through the command runner, which writes its output to a
            // throwaway writer.
            new Commands(new System.IO.StringWriter()).Run("key KeypadEnter");

            // The bound is 60 here because every AI nation plays its turn before Castile is active
            // again.
            Assert.True(Engine.FramesUntil(() => game.activePlayer == castile && TestMoveArmy.commandQueue.Count == 0 && !TestMoveArmy.activeCommand.isExecuting, 60));
            Assert.NotEmpty(England.discoveredTechs);
            Assert.NotEmpty(Portugal.discoveredTechs);
            // Castile gained no tech, so the techs England and Portugal gained came from their own
            // AI turns.
            Assert.Empty(castile.discoveredTechs);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void SimpleCheaterRaisesTheStocksToTheirMinimums()
        {
            Tutorial(2);
            England.warehouse[Content.meal] = 1;
            England.warehouse[Content.book] = 0;
            England.warehouse[Content.artwork] = 4;

            Play(Content.bonusStocksAI, England);

            // Meal rises from 1 to 3 and book from 0 to 1, while artwork at 4 is left as it is.
            Assert.Equal(new[] { 3, 1, 4 }, new[] { Content.meal, Content.book, Content.artwork }.Select(r => England.warehouse[r]));
        }

        [Fact]
        public void CheaterRedistributionSwapsTheFullestStockForScarceGoods()
        {
            Tutorial(3);
            foreach (var resource in Content.resourceTypes)
            {
                England.warehouse[resource] = 0;
            }
            // With every other stock at 0, grain at 20 is both the fullest stock and the only one
            // that can be traded away.
            England.warehouse[Content.grain] = 20;

            Play(Content.redistributionAI, England);

            Assert.Equal(15, England.warehouse[Content.grain]);
            // Only the sum is checked, so the 5 units taken from grain (20 to 15) may be split any
            // way across the three goods.
            Assert.Equal(5, new[] { Content.timber, Content.fish, Content.meal }.Sum(r => England.warehouse[r]));
        }

        [Fact]
        public void SimpleLogisticsAddsWagonsAndVesselsAndThenUpgradesATownOfLowLevel()
        {
            Tutorial(4);
            Town cahokia = Town.allTowns.Values.First(t => t.name == "Cahokia");
            // Handing Cahokia to England gives it a low-level town besides London.
            cahokia.ownerFaction = England;
            England.wagonCount = England.vesselCount = 4;

            Play(Content.logisticsAI, England);

            // From 4 each, one wagon and one vessel are added.
            Assert.Equal((5, 5), (England.wagonCount, England.vesselCount));
            Assert.Equal((0, 1), (London.logistics.pendingLogisticLevelChange, cahokia.logistics.pendingLogisticLevelChange)); // the capital is at the top level
        }

        [Fact]
        public void ResearchPaysForTheAffordableTechAndAppliesIt()
        {
            Tutorial(5);
            foreach (Tech tech in new[] { Content.agriculture, Content.carpentry, Content.drill, Content.exploration })
            {
                // The prerequisites are added directly, without applying their nodes, so only the
                // researched tech's own effect is applied.
                England.discoveredTechs.Add(tech);
            }
            England.warehouse[Content.book] = 2; // Trade costs 2, Plantations 3

            Play(Content.researchAI, England);

            Assert.Contains(Content.trade, England.discoveredTechs);
            Assert.DoesNotContain(Content.plantations, England.discoveredTechs);
            // Book falls from 2 to 0 because Trade's cost of 2 was paid, which leaves nothing
            // toward Plantations' 3.
            Assert.Equal(0, England.warehouse[Content.book]);
            // The merchant recruitment proves the tech was applied and not only recorded.
            Assert.Contains(Content.trainMerchant, England.capitalRecruitments);
        }

        [Fact]
        public void ProductionQueuesTheMealThatTheTownsNeed()
        {
            Tutorial(6);
            Discover(England, Content.agriculture);
            England.warehouse[Content.meal] = 0;
            // With no meal but 5 grain, the behaviour has a shortage to fill and input to fill it
            // from.
            England.warehouse[Content.grain] = 5;

            Play(Content.productionAI, England);

            Assert.True(England.CountOutputsInProductionQueue(Content.meal) > 0);
        }

        [Fact]
        public void MilitaryRecruitmentTrainsASoldierWhenTheArmyIsSmallForThePopulation()
        {
            GameManager game = Tutorial(7);
            Discover(England, Content.drill);
            England.AddDropWealth(Faction.WealthChangeReason.Taxes, 50);
            England.warehouse[Content.timber] = 5;
            for (int i = 0; i < 4; i++) // London grows to eight: an army of two
            {
                // Each new citizen is created from London's first recruit.
                game.growthSettings.CreateNewCitizen(London.allRecruits.First(), out _);
            }

            Play(Content.militaryRecruitmentAI, England);

            // Only the queued recruitment is checked, not a finished soldier.
            Assert.Equal(Content.trainSoldier, London.queuedRecruitment);
        }

        [Fact]
        public void RecruitmentCheaterTurnsACitizenIntoARecruitTypeTheNationCanTrain()
        {
            Tutorial(8);
            // This sets the field on the shared behaviour, so it stays at 1 for any later test in
            // the same run.
            Content.recruitmentCheaterAI.probabilityPerTurn = 1;

            Play(Content.recruitmentCheaterAI, England);

            Assert.Single(England.towns.SelectMany(t => t.allRecruits), r => r.type == Content.explorer); // England trains explorers, not merchants or soldiers
        }

        [Fact]
        public void ExploreWorldSendsOutTheExplorerWaitingInTownTowardsTheUnknown()
        {
            Tutorial(10);
            // No cell is given, so the explorer waits in London, as the behaviour expects.
            Train(England, Content.explorer);

            Play(Content.exploreAI, England);

            Regiment explorer = Regiment.IterateAllRegiments(England).Single(r => r.recruits.Any(x => x.type == Content.explorer));
            Assert.NotEqual(London.locatedCell, explorer.locatedCell);
            // The explorer has left London's recruits and now stands on a cell other than
            // London's.
            Assert.DoesNotContain(London.allRecruits, r => r.type == Content.explorer);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void ColonizeHiresASettlerWhoThenFoundsATownOnFreeLand()
        {
            Tutorial(11);
            // The whole map is visited, so the behaviour can see free land.
            Explored(England);
            England.AddDropWealth(Faction.WealthChangeReason.Taxes, 50);

            Play(Content.colonizeAI, England); // the soldier beside London hires a settler

            Regiment settler = Regiment.IterateAllRegiments(England).Single(r => r.recruits.Any(x => x.type == Content.settler));
            // The settler is placed on the first land cell around which every cell of Expand(3)
            // belongs to no faction.
            settler.locatedCell = Map.main.allCellPositions.First(c => Map.main.IsLand(c) && new[] { c }.Expand(3).All(n => Map.main.GetCellOwnerFaction(n) == null));
            settler.recruits.Single().remainingActionPoints = Content.settler.baseActionPoints; // the next turn, on free land

            Play(Content.colonizeAI, England);

            Assert.Equal(3, England.towns.Count()); // London, York and the new town
            // The settler's regiment is used up in founding the town.
            Assert.True(settler.IsDestroyed());
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TradeSendsTheMerchantOntoAFarmOfAForeignTownAndStartsARoute()
        {
            GameManager game = Tutorial(12);
            Town cuzco = Town.allTowns.Values.First(t => t.name == "Cuzco");
            // First throws if no neighbour of Cuzco has tobacco in this world.
            Vector3Int tobacco = cuzco.locatedCell.Neighbours(true, false).First(c => Map.main.GetResourceAt(c) == Content.tobacco);
            Map.main.AddImprovement(tobacco, Content.farm);
            Explored(England);
            foreach (Faction faction in new[] { England, cuzco.ownerFaction })
            {
                // Both England and Cuzco's owner are given sight of the tobacco on that cell.
                faction.perceptedMap.visibleResourceMap.AddRange(tobacco, new[] { Content.tobacco });
            }
            // The merchant starts in his own party on a land cell beside the farm that is not a
            // town.
            Recruit merchant = Train(England, Content.merchant, tobacco.Neighbours(true, false).First(c => Map.main.IsLand(c) && !Town.allTowns.ContainsKey(c)));

            Play(Content.tradeAI, England);

            Assert.Equal(tobacco, merchant.cell);
            // The merchant's route has exactly one waypoint, and it leads to Cuzco.
            Assert.Equal(cuzco, game.tradeManager[merchant].waypoints.Single().town);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TownBuildingMovesTheEngineerIntoTheTownAndBuilds()
        {
            Tutorial(13);
            Discover(England, Content.drill);
            England.AddDropWealth(Faction.WealthChangeReason.Taxes, 200);
            England.warehouse[Content.timber] = 5;
            // England's single regiment starts outside London, so the move into town is the
            // behaviour's doing.
            Assert.NotEqual(London.locatedCell, Soldiers(England).locatedCell);

            Play(Content.townBuildingAI, England);

            Assert.Equal(London.locatedCell, Soldiers(England).locatedCell);
            Assert.Contains(Content.barracks, London.buildings);
        }

        [Fact]
        public void UpgradeUnitsPicksAnUpgradeForTheExperiencedSoldier()
        {
            Tutorial(14);
            Recruit soldier = Soldiers(England).recruits.Single();
            // Experience 10 is enough for the behaviour to pick the sergeant trait.
            soldier.experience = 10;

            Play(Content.upgradeAI, England);

            Assert.Contains(Content.sergeant, soldier.allTraits);
        }

        [Fact]
        public void MilitaryFormsARegimentOfTheGarrisonAndMarchesOnTheEnemy()
        {
            Tutorial(15);
            War(England, Portugal);
            // Both soldiers stay in London, so England keeps one party and Soldiers still works on
            // the next line.
            Train(England, Content.soldier);
            Train(England, Content.soldier);
            Vector3Int lisboa = Portugal.CapitalTown.locatedCell;
            // The distance to Lisboa is measured before the turn, so a march shows as a smaller
            // minimum afterwards.
            int before = Map.GetTileDistance(Soldiers(England).locatedCell, lisboa);

            Play(Content.militaryAI, England);

            var regiments = Regiment.IterateAllRegiments(England).ToList();
            // Some regiment now holds both newly trained soldiers.
            Assert.Contains(regiments, r => r.recruits.Count(x => x.type == Content.soldier) == 2);
            Assert.True(regiments.Min(r => Map.GetTileDistance(r.locatedCell, lisboa)) < before);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void SimpleDefenderOfTheNativesClosesInOnAStranger()
        {
            Tutorial(16);
            Faction natives = Scenes.natives;
            Regiment english = Soldiers(England);
            Explored(natives);
            // The English regiment is placed on the first cell around which every cell of
            // Expand(3) is land with no town owner.
            english.locatedCell = Map.main.allCellPositions.First(c => new[] { c }.Expand(3).All(n => Map.main.IsLand(n) && Map.main.GetCellOwnerTown(n) == null));
            // The native soldier starts exactly two tiles from the English regiment.
            Recruit native = Train(natives, Content.soldier, new[] { english.locatedCell }.Expand(2).First(c => Map.GetTileDistance(c, english.locatedCell) == 2));
            // Full action points let the native move this turn.
            native.remainingActionPoints = Content.soldier.baseActionPoints;
            England.perceptedMap.CalculateFOWPerception(false); // England sees around its soldier, and the native there
            England.perceptedMap.CalculateRegimentPerception();

            Play(natives.AIbehaviour, natives); // the natives' compound: the simple defender, then the end of the turn

            // The native has closed to one tile from the English regiment.
            Assert.Equal(1, Map.GetTileDistance(native.cell, english.locatedCell));
        }

        [Fact]
        public void HarmonizeTrainsAMissionaryInTheCapital()
        {
            Tutorial(17);
            // 50 wealth is given before the turn, and the check is that a missionary is then
            // queued in London.
            England.AddDropWealth(Faction.WealthChangeReason.Taxes, 50);

            Play(Content.harmonizeAI, England);

            Assert.Equal(Content.trainMissionary, London.queuedRecruitment);
        }

        [Fact]
        public void SimpleDiplomacyAcceptsTheProposalOfAFearedNationOnly()
        {
            Tutorial(18);
            Faction castile = Scenes.demoFaction;
            // Portugal's soldier stands one cell left of Lisboa, since Vector3Int.left is (-1, 0,
            // 0); Castile gets no such soldier.
            Train(Portugal, Content.soldier, Portugal.CapitalTown.locatedCell + Vector3Int.left);
            new DiplomaticProposal(Portugal, England, DiplomaticRelation.AtPeace).Send();
            // Both nations propose peace to England, and only England's answers differ.
            new DiplomaticProposal(castile, England, DiplomaticRelation.AtPeace).Send();

            Play(Content.diplomacyAI, England);

            Assert.Equal(DiplomaticRelation.AtPeace, England.relations[Portugal].diplomatic);
            // Castile's proposal is left unaccepted, so England stays neutral toward it.
            Assert.Equal(DiplomaticRelation.Neutral, England.relations[castile].diplomatic);
        }
    }
}
