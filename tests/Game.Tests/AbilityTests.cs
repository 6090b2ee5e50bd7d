/*
 * These tests check the host's action abilities on towns and on land inside the scene's loaded
 * world. Each test reloads the world through World, builds a fresh Castilian regiment with Unit,
 * and drives the ability as the action bar does: GetCommand, then CommandAction, then frames until
 * the command completes. Refusal checks the exact text that GetCommand reports when it declines.
 * The static faction fields and Content assets are shared, so every test starts by calling World
 * before touching them.
 */
using System.Linq;
using Aoiti.AI;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using GameHost;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The actions on towns and on land of the host's recruit types, in the scene's own world (Toledo at
    /// 31,8 with its farmland, Lisboa at 27,14 with a Portuguese soldier at 28,14, the natives' Tenochtitlan at 10,9).
    /// Each is queued as the action bar's button queues it (GetCommand, then CommandAction) and run by TestMoveArmy.</summary>
    public class AbilityTests
    {
        /// <summary>
        /// Each helper cell is adjacent to a place named in the class summary. besideLisboa is
        /// Lisboa plus one in y, besidePortugueseSoldier is one column right of 28,14,
        /// besideTenochtitlan is one right of 10,9, and toledoFarmland is one right of Toledo at
        /// 31,8.
        /// </summary>
        static readonly Vector3Int toledoFarmland = new Vector3Int(32, 8, 0), wilds = new Vector3Int(35, 8, 0), besideLisboa = new Vector3Int(27, 15, 0),
            besidePortugueseSoldier = new Vector3Int(29, 14, 0), tenochtitlan = new Vector3Int(10, 9, 0), besideTenochtitlan = new Vector3Int(11, 9, 0);

        /// <summary>
        /// These are set by World and read by every helper, so they hold whatever the last loaded
        /// world contained.
        /// </summary>
        static Faction castile, portugal;

        /// <summary>
        /// First throws if the loaded world has no faction whose noun is Portugal.
        /// </summary>
        static void World(int seed = 8)
        {
            TestRun.LoadTheScenesWorld(seed);
            castile = GameManager.main.localPlayer;
            portugal = GameManager.main.allFactions.First(f => f.naming.noun == "Portugal");
        }

        /// <summary>A new Castilian party with a regiment of the recruits on the cell.</summary>
        static Recruit Unit(Vector3Int cell, params RecruitType[] types)
        {
            // The regiment starts empty and is filled by Recruit.NewRecruit. The first recruit is
            // returned as the one that performs the ability.
            var regiment = Regiment.CreateRegiment(Party.CreateParty(castile), cell, new Recruit[0]);
            var recruits = types.Select(t => Recruit.NewRecruit(t, regiment)).ToList();
            GameManager.main.OnGameStep.Invoke(); // what the regiment sees,
            GameManager.main.OnGameStep.Invoke(); // and the regiments there
            return recruits[0];
        }

        /// <summary>Queues the command as the action bar's button does and lets TestMoveArmy run it.</summary>
        static Command Perform(ActionAbility ability, Recruit recruit)
        {
            // Passing failReason as the assertion message makes a failed test show the game's own
            // refusal text.
            Assert.True(ability.GetCommand(recruit, out Command command, out var failReason, out _, out _), failReason);
            ability.CommandAction(command);
            return Run(command);
        }

        static Command Run(Command command)
        {
            // FramesUntil gives false if the command never completes, and the message then names
            // the command's type. Any exception logged during those frames also fails the test.
            Assert.True(Engine.FramesUntil(() => command.isComplete), command.GetType().Name + " still runs");
            Assert.Empty(Engine.exceptions);
            return command;
        }

        static string Refusal(ActionAbility ability, Recruit recruit)
        {
            // GetCommand must decline here, and its reason is returned for an exact string
            // comparison.
            Assert.False(ability.GetCommand(recruit, out _, out var failReason, out _, out _));
            return failReason;
        }

        /// <summary>Moves the regiment as a right click does (a MoveCommand in TestMoveArmy's queue).</summary>
        static void Move(Recruit recruit, Vector3Int cell)
        {
            // A move is queued straight into TestMoveArmy's queue instead of through an ability's
            // CommandAction.
            var move = new MoveCommand(recruit.regiment, cell);
            TestMoveArmy.commandQueue.Enqueue(move);
            Run(move);
        }

        static Town Town(Vector3Int cell) => Aoiti.Maps.Town.allTowns[cell];

        /// <summary>
        /// Events are joined with newlines so that a Contains check can find a message from any
        /// event in the journal.
        /// </summary>
        static string Journal => string.Join("\n", GameManager.main.events.Select(e => e.actingMessage));

        [Fact]
        public void MarchingIntoAForeignTownAtWarBesideItsOwnersSoldierRaisesItsResistance()
        {
            World();
            // War is set in both directions, because each faction holds its own relation to the
            // other.
            castile.relations[portugal].diplomatic = portugal.relations[castile].diplomatic = DiplomaticRelation.AtWar;
            Recruit soldier = Unit(besideLisboa, Content.soldier);

            Move(soldier, new Vector3Int(27, 14, 0)); // the Portuguese soldier at 28,14 stands beside Lisboa

            // The soldier is expected to stay beside Lisboa, and the regiment on Lisboa's cell is
            // expected to lead with a laborer.
            Assert.Equal(besideLisboa, soldier.regiment.locatedCell);
            Assert.Equal(Content.laborer, Regiment.GetRegimentAt(new Vector3Int(27, 14, 0)).recruits.First().type); // its citizens resist
        }

        // ---- on towns ----

        [Fact]
        public void PlunderingATownOfferedToTheAiImpoverishesARichCitizenAndBringsGold()
        {
            World();
            Recruit soldier = Unit(tenochtitlan, Content.soldier);
            Recruit rich = Town(tenochtitlan).allRecruits.First();
            // The refusal is checked before any citizen is rich. The first citizen is then
            // switched from poor to rich.
            Assert.Equal("No suitable citizen to plunder", Refusal(Content.plunderTown, soldier));
            rich.traitManager.Remove(Content.poorTrait);
            rich.AddTrait(Content.richTrait);

            // Single asserts that the AI is offered exactly one plunder command. That command is
            // then run as CommandAction plus Run, because it comes from the AI list rather than
            // from GetCommand.
            var offer = soldier.regiment.GetAvailableCommandsForAI().Single(x => x.ability == Content.plunderTown);
            Content.plunderTown.CommandAction(offer.command);
            Run(offer.command);

            // Plunder turns the rich citizen middle-class and brings Castile exactly 10 gold.
            Assert.True(rich.HasTrait(Content.middleclassTrait) && !rich.HasTrait(Content.richTrait));
            Assert.Equal(10, castile.wealth);
            Assert.Contains("Tenochtitlan is plundered!", Journal);
            Assert.Equal("Not inside ally or own territory", Refusal(Content.plunderTown, Unit(new Vector3Int(31, 8, 0), Content.soldier)));
        }

        [Fact]
        public void ASlaveRaidTakesANativeIntoTheRegimentAsASlaveUnlessTheRegimentIsFull()
        {
            World();
            Recruit soldier = Unit(tenochtitlan, Content.soldier);

            // The raid is performed from a regiment of one soldier standing on Tenochtitlan's
            // cell.
            Assert.True(Perform(Content.slaveRaid, soldier).isSuccessful);

            // The slave joins after the soldier, and the town's population is expected to be 2
            // afterwards.
            Assert.Equal(new[] { Content.soldier, Content.slave }, soldier.regiment.recruits.Select(r => r.type));
            Assert.Equal(2, Town(tenochtitlan).population);
            // A regiment of three soldiers is already full for the raid.
            Assert.Equal("Regiment is full", Refusal(Content.slaveRaid, Unit(tenochtitlan, Content.soldier, Content.soldier, Content.soldier)));
        }

        [Fact]
        public void AMassacreKillsACitizenAndNeedsTheAttackersActionPoints()
        {
            World();
            Recruit soldier = Unit(tenochtitlan, Content.soldier);
            // 50 action points is refused and 100 is enough, so the massacre's cost lies above 50
            // and at most 100.
            soldier.remainingActionPoints = 50;
            Assert.Equal("Not enough AP", Refusal(Content.massacre, soldier));
            soldier.remainingActionPoints = 100;

            Assert.True(Perform(Content.massacre, soldier).isSuccessful);

            // Dead recruits may stay in allRecruits, so only the living ones are counted.
            Assert.Equal(2, Town(tenochtitlan).allRecruits.Count(r => !r.died));
        }

        [Fact]
        public void ArsonBurnsAForeignTownsBuildingButNotAnOwnTowns()
        {
            World();
            // Setting the probability to 1 makes the arson's outcome certain for the asserts
            // below.
            Content.arson.baseProbability = 1;
            Recruit soldier = Unit(tenochtitlan, Content.soldier);
            // With no building in the town there is nothing to burn, so the action is refused.
            Assert.Equal("No applicable citizen", Refusal(Content.arson, soldier));
            Town(tenochtitlan).buildings.Add(Content.barracks);

            Assert.True(Perform(Content.arson, soldier).isSuccessful);

            Assert.Empty(Town(tenochtitlan).buildings);
            // The soldier has 70 action points left after the arson.
            Assert.Equal(70, soldier.remainingActionPoints);
            Town(new Vector3Int(31, 8, 0)).buildings.Add(Content.barracks);
            // A barracks in Castile's own Toledo gives a building to burn, yet the diplomatic
            // check refuses it.
            Assert.Equal("Diplomatic relationship does not allow action", Refusal(Content.arson, Unit(new Vector3Int(31, 8, 0), Content.soldier)));
        }

        [Fact]
        public void PreachingConvertsTheNeighbouringTownsAnimistsOnlyWhenPerformed()
        {
            World();
            var sermon = Content.preach.converterPA;
            // A conversion chance of 1 from animist to catholic makes every animist convert and
            // makes GetCommand report a probability of 1.
            sermon.baseConversionProbabilityMatrix[Content.animistTrait][Content.catholicTrait] = 1;
            Recruit missionary = Unit(besideTenochtitlan, Content.missionary);

            Assert.True(Content.preach.GetCommand(missionary, out Command command, out _, out _, out float probability));
            Assert.Equal(1, probability);
            // GetCommand alone converts nobody; conversion happens only once the command is run.
            Assert.DoesNotContain(Town(tenochtitlan).allRecruits, r => r.HasTrait(Content.catholicTrait));
            Content.preach.CommandAction(command);
            Assert.True(Run(command).isSuccessful);

            Assert.All(Town(tenochtitlan).allRecruits, r => Assert.True(r.HasTrait(Content.catholicTrait) && !r.HasTrait(Content.animistTrait)));
            // With no action points left, a second sermon is refused.
            missionary.remainingActionPoints = 0;
            Assert.Equal("Not enough AP", Refusal(Content.preach, missionary));
        }

        [Fact]
        public void TheInquisitionProsecutesAHereticWhereTheFaithfulAreTheMajority()
        {
            World();
            Recruit inquisitor = Unit(besideTenochtitlan, Content.missionary);
            // Before any citizen is Catholic the inquisition is refused. Turning the first citizen
            // Catholic lets it pass.
            Assert.Equal("The majority of the town is not Catholic", Refusal(Content.inquisition, inquisitor));
            Recruit convert = Town(tenochtitlan).allRecruits.First();
            convert.traitManager.Remove(Content.animistTrait);
            convert.AddTrait(Content.catholicTrait);

            Assert.True(Perform(Content.inquisition, inquisitor).isSuccessful);

            // Exactly one citizen ends up both persecuted and animist, and the inquisitor is left
            // with 70 action points.
            Assert.Single(Town(tenochtitlan).allRecruits, r => r.HasTrait(Content.persecuted) && r.HasTrait(Content.animistTrait));
            Assert.Equal(70, inquisitor.remainingActionPoints);
        }

        [Fact]
        public void GatheringRumoursRevealsTheNeighbouringForeignTownForGold()
        {
            World();
            Recruit diplomat = Unit(besideLisboa, Content.diplomat);
            // The refusal is checked before the 30 gold is added.
            Assert.Equal("Not enough gold", Refusal(Content.gatherRumours, diplomat));
            castile.AddDropWealth(Faction.WealthChangeReason.AgentActions, 30);

            Assert.True(Perform(Content.gatherRumours, diplomat).isSuccessful);

            // Every cell in Lisboa's vicinity becomes visited, with fog at or below 0.25.
            Assert.All(Town(new Vector3Int(27, 14, 0)).cellsInVicinity.Keys, c => Assert.True(castile.perceptedMap.visitedMap.Contains(c) && castile.perceptedMap.FOWMap[c] <= 0.25f));
            // Castile holds 20 gold after the rumours are gathered.
            Assert.Equal(20, castile.wealth);
            // From Toledo's farmland there is no foreign town nearby.
            Assert.Equal("No opponent town nearby", Refusal(Content.gatherRumours, Unit(toledoFarmland, Content.diplomat)));
        }

        [Fact]
        public void NegotiatingWithANeighbouringForeignRegimentPaysForPeace()
        {
            World();
            castile.AddDropWealth(Faction.WealthChangeReason.AgentActions, 100);
            Recruit diplomat = Unit(besidePortugueseSoldier, Content.diplomat);
            Random.InitState(1); // the talks succeed with a chance of 0.865 (their grudges of 5 and the diplomat's dissimilarity of 1)
            // The count of sounds played so far lets the check below search only the sounds the
            // negotiation played.
            int sounds = AudioSource.played.Count;

            Assert.True(Perform(Content.negotiatePeace, diplomat).isSuccessful);

            Assert.Equal(DiplomaticRelation.AtPeace, portugal.relations[castile].diplomatic);
            Assert.True(castile.wealth < 100);
            // The test expects the two factions together to hold exactly the 100 given to Castile,
            // so the price paid for peace goes to Portugal.
            Assert.Equal(100, castile.wealth + portugal.wealth);
            Assert.Contains("Peace is signed between Castile and Portugal.", Journal);
            Assert.Contains(AudioSource.played.Skip(sounds), p => p.clip.name == "diplomacy");
            // Once at peace, a second negotiation is refused with the current relation named.
            Assert.Equal("Already AtPeace with Portugal", Refusal(Content.negotiatePeace, diplomat));
        }

        [Fact]
        public void AGiftToANeighbouringForeignRegimentMovesGoldOncePerTurn()
        {
            World();
            castile.AddDropWealth(Faction.WealthChangeReason.AgentActions, 100);
            Recruit diplomat = Unit(besidePortugueseSoldier, Content.diplomat);
            Recruit portugueseSoldier = Regiment.GetRegimentAt(new Vector3Int(28, 14, 0)).recruits.Single();

            Assert.True(Perform(Content.presentGift, diplomat).isSuccessful);

            // The gift moves 20 gold from Castile's 100 to Portugal and makes the receiving
            // soldier grateful.
            Assert.Equal(80, castile.wealth);
            Assert.Equal(20, portugal.wealth);
            Assert.True(portugueseSoldier.HasTrait(Content.grateful));
            // A second gift in the same turn is refused.
            Assert.Equal("Already presented gift this turn", Refusal(Content.presentGift, diplomat));
        }

        [Fact]
        public void AnInformantIsRecruitedInTheNeighbouringTownOnlyOnce()
        {
            World();
            Recruit diplomat = Unit(toledoFarmland, Content.diplomat);
            // The chance reported by GetCommand is the transition's base probability of 0.5. It is
            // then raised to 1 so the recruitment is certain.
            Content.recruitInformant.objectTransition.baseProbability = 0.5f;
            Assert.True(Content.recruitInformant.GetCommand(diplomat, out _, out _, out _, out float chance));
            Assert.Equal(0.5f, chance);
            Content.recruitInformant.objectTransition.baseProbability = 1;

            Assert.True(Perform(Content.recruitInformant, diplomat).isSuccessful);

            Assert.Single(Town(new Vector3Int(31, 8, 0)).allRecruits, r => r.HasTrait(Content.informant));
            // With one informant already in Toledo, a second recruitment is refused.
            Assert.Equal("Trait already exists in town", Refusal(Content.recruitInformant, diplomat));
        }

        [Fact]
        public void ATradeConsulateOpensInAForeignCapitalAtPeace()
        {
            World();
            Recruit diplomat = Unit(besideLisboa, Content.diplomat);
            Assert.Equal("requires peace to establish trade consulate", Refusal(Content.tradeConsulate, diplomat));
            // Only Castile's relation to Portugal is set to peace, and that is enough for the
            // consulate.
            castile.relations[portugal].diplomatic = DiplomaticRelation.AtPeace;

            Assert.True(Perform(Content.tradeConsulate, diplomat).isSuccessful);

            Assert.True(castile.relations[portugal].HasTradeConsulate);
        }

        // ---- on land ----

        [Fact]
        public void AFarmIsBuiltFromTheActionBarOnAnOwnGrainField()
        {
            World();
            castile.AddDropWealth(Faction.WealthChangeReason.AgentActions, 50);
            castile.warehouse[Content.timber] = 2;
            // Console commands drive the scene. "cell 32 8" selects the farmland, and two frames
            // let the action bar show its buttons.
            var input = new Commands(new System.IO.StringWriter());
            input.Run("cell 32 8");
            Engine.Frames(2);
            // Single asserts that exactly one button offers buildFarm.
            var button = Object.FindObjectsOfType<ActionButton>().Single(b => b.ability == Content.buildFarm);
            Assert.StartsWith("Build Farm", button.text.text);

            button.button.onClick.Invoke();
            // "wait" lets the queued build finish before the map is checked.
            input.Run("wait");

            Assert.Equal(Content.farm, Map.main.GetImprovementTile(toledoFarmland));
            // The farm costs 20 of the 50 gold and both pieces of timber.
            Assert.Equal(30, castile.wealth);
            Assert.Equal(0, castile.warehouse[Content.timber]);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void ARoadIsBuiltOnOwnLandForGoldPerConnectedRoad()
        {
            World();
            castile.AddDropWealth(Faction.WealthChangeReason.AgentActions, 50);
            Recruit soldier = Unit(toledoFarmland, Content.soldier);

            Assert.True(Perform(Content.buildRoad, soldier).isSuccessful);

            Assert.Equal(Content.road, Map.main.GetRoadTile(toledoFarmland));
            // The road costs 10 of the 50 gold added above.
            Assert.Equal(40, castile.wealth);
            // wilds lies outside Castile's territory, so no road can be built there.
            Assert.Equal("Not inside own territory", Refusal(Content.buildRoad, Unit(wilds, Content.soldier)));
        }

        [Fact]
        public void DemolishingAFarmRefundsHalfItsTimber()
        {
            World();
            // The farm is placed directly on the map, so no gold or timber is spent on it.
            Map.main.AddImprovement(toledoFarmland, Content.farm);
            Recruit soldier = Unit(toledoFarmland, Content.soldier);

            Assert.True(Perform(Content.demolish, soldier).isSuccessful);

            Assert.Null(Map.main.GetImprovementTile(toledoFarmland));
            // Demolishing the farm leaves 2 timber in the warehouse and gives the soldier exactly
            // the ability's experienceOnSuccess.
            Assert.Equal(2, castile.warehouse[Content.timber]);
            Assert.Equal(Content.demolish.experienceOnSuccess, soldier.experience);
            // With the farm gone, the same cell has nothing left to demolish.
            Assert.Equal("Nothing to demolish", Refusal(Content.demolish, soldier));
        }

        [Fact]
        public void ARoadIsDemolishedOutsideTownsOnly()
        {
            World();
            Map.main.SetRoadTile(toledoFarmland, Content.road);
            Recruit soldier = Unit(toledoFarmland, Content.soldier);

            Assert.True(Perform(Content.demolishRoad, soldier).isSuccessful);

            Assert.Null(Map.main.GetRoadTile(toledoFarmland));
            // Toledo's own cell at 31,8 carries a town road, which cannot be removed.
            Assert.Equal("Town roads cannot be removed", Refusal(Content.demolishRoad, Unit(new Vector3Int(31, 8, 0), Content.soldier)));
        }

        [Fact]
        public void ProspectingFindsTracesOfAResourceNearbyOnce()
        {
            World();
            // Sugar is placed one cell right of the explorer, within reach of prospecting.
            Map.main.AddResourceAt(wilds + Vector3Int.right, Content.sugar);
            Recruit explorer = Unit(wilds, Content.explorer);

            Perform(Content.prospect, explorer);

            // Prospecting brings 2 sugar into the warehouse, and the same spot is refused
            // afterwards.
            Assert.Equal(2, castile.warehouse[Content.sugar]);
            Assert.Equal("No undiscovered resource here", Refusal(Content.prospect, explorer));
        }

        [Fact]
        public void DiggingExcavatedRuinsFindsARelicWhoseHolderFindsGiftsAtTurnEnd()
        {
            World();
            Recruit explorer = Unit(wilds, Content.explorer);
            Assert.Equal("No applicable ancient site at the location.", Refusal(Content.digAntiques, explorer));
            Map.main.AddImprovement(wilds, Content.excavatedRuins);
            // A dig probability of 1 makes the relic find certain.
            Content.digAntiques.probability = 1;
            Content.excavatedRuins.giftsLookupTable.RemoveAt(0);

            Assert.True(Perform(Content.digAntiques, explorer).isSuccessful);
            Assert.True(explorer.HasTrait(Content.relic));

            // The first relic gift entry is rewritten with probability 1 and its own value, so the
            // turn end surely pays it.
            Content.relicGifts.giftsLookupTable[0] = new RandomGiftPassiveAbility.ProbValPair<float, GiftData> { Probability = 1, Value = Content.relicGifts.giftsLookupTable[0].Value };
            explorer.OnTurnEnd();
            // The gift's gold must land between 10 and 30.
            Assert.InRange(castile.wealth, 10, 30);
        }

        [Fact]
        public void AScoutWalkingIntoRuinsFindsTheirGiftOnceAndLeavesThemExcavated()
        {
            World();
            Vector3Int ruins = wilds + Vector3Int.right;
            Map.main.AddImprovement(ruins, Content.ruins);
            Recruit explorer = Unit(wilds, Content.explorer);

            // Moving into the ruins triggers their gift and turns them into excavated ruins.
            Move(explorer, ruins);

            Assert.Equal(Content.excavatedRuins, Map.main.GetImprovementTile(ruins));
            Assert.InRange(castile.wealth, 10, 30);
        }

        [Fact]
        public void RuinsThatRaiseSeveralRegimentsGiveTheFinderTheirExperienceOnce()
        {
            World();
            Recruit explorer = Unit(wilds, Content.explorer);
            // This gift spawns at most two free-state regiments of one soldier each and is worth
            // 10 experience. Serialized.Defaults is applied to the new GiftData before Apply runs.
            var raise = Serialized.Defaults(new GiftData { discoveryEvent = GiftData.OnDiscoveryEvent.SpawnRegiment, factionType = GameManager.FactionType.FreeState,
                maxRegimentCount = 2, maxUnitCountPerRegiment = 1, rectypes = new() { Content.soldier }, experienceGain = 10 });
            float experience = explorer.experience;

            Assert.True(raise.Apply(explorer.regiment));

            // Exactly two free-state parties are expected, each with its single regiment on a cell
            // neighbouring wilds.
            Assert.Equal(2, GameManager.main.freeState.parties.Count(p => wilds.Neighbours().Contains(p.regiments.Single().locatedCell)));
            // The 10 experience is granted once, not once per raised regiment.
            Assert.Equal(experience + 10, explorer.experience);
        }

        [Fact]
        public void AScoutGainsExperienceStepping()
        {
            World();
            Recruit explorer = Unit(wilds, Content.explorer);

            // The explorer walks two cells right and must gain some experience.
            Move(explorer, wilds + 2 * Vector3Int.right);

            Assert.True(explorer.experience > 0);
        }

        [Fact]
        public void AScoutIsAHighlanderOnlyOnHills()
        {
            World();
            Recruit explorer = Unit(wilds, Content.explorer);

            // The cell at 34,8 gives the highlander trait, and walking back to wilds takes it away
            // again.
            Move(explorer, new Vector3Int(34, 8, 0));
            Assert.True(explorer.HasTrait(Content.highlander));
            Move(explorer, wilds);
            Assert.False(explorer.HasTrait(Content.highlander));
        }

        [Fact]
        public void ABotanistWalkingRevealsTobaccoNextToItsPath()
        {
            World();
            Vector3Int field = wilds + 2 * Vector3Int.right;
            Map.main.AddResourceAt(field, Content.tobacco);
            Recruit botanist = Unit(wilds, Content.botanist);
            // Before the move, Castile does not perceive the tobacco two cells right of the
            // botanist.
            Assert.Null(Map.main.GetResourceAt(field, castile.perceptedMap));

            // The botanist stops one cell short, so the tobacco is adjacent to its path.
            Move(botanist, wilds + Vector3Int.right);

            Assert.Equal(Content.tobacco, Map.main.GetResourceAt(field, castile.perceptedMap));
        }

        [Fact]
        public void SeedsAreSavedOnAFarmedTobaccoField()
        {
            World();
            Map.main.AddResourceAt(wilds, Content.tobacco);
            // The tobacco is made visible to Castile, so the saveSeeds check reaches the
            // extraction-site rule.
            castile.perceptedMap.visibleResourceMap.AddRange(wilds, new[] { Content.tobacco });
            Recruit botanist = Unit(wilds, Content.botanist);
            Assert.Equal("Seed Saving requires a higher level extraction site", Refusal(Content.saveSeeds, botanist));
            Map.main.AddImprovement(wilds, Content.farm);

            Assert.True(Perform(Content.saveSeeds, botanist).isSuccessful);

            Assert.True(botanist.HasTrait(Content.tobaccoSeeds));
        }

        [Fact]
        public void SugarCaneIsPlantedFromSeedsOnOwnLand()
        {
            World();
            var field = new Vector3Int(30, 8, 0);
            Recruit botanist = Unit(field, Content.botanist);
            Assert.Equal("No applicable resource", Refusal(Content.plant, botanist));
            botanist.AddTrait(Content.sugarSeeds);
            // Planting uses the sugar seeds trait and the single sugar in the warehouse, and
            // leaves a sugar resource on the field.
            castile.warehouse[Content.sugar] = 1;

            Assert.True(Perform(Content.plant, botanist).isSuccessful);

            Assert.Equal(Content.sugar, Map.main.GetResourceAt(field));
            Assert.Equal(0, castile.warehouse[Content.sugar]);
            Assert.False(botanist.HasTrait(Content.sugarSeeds));
        }

        [Fact]
        public void ASettlerIsHiredFromTheNeighbouringOwnTownForGold()
        {
            World();
            Recruit soldier = Unit(toledoFarmland, Content.soldier);
            // Hiring a settler is refused without gold. Adding 20 gold lets the hire succeed and
            // spends all of it.
            Assert.Equal("Not enough gold", Refusal(Content.hireSettler, soldier));
            castile.AddDropWealth(Faction.WealthChangeReason.AgentActions, 20);

            Assert.True(Perform(Content.hireSettler, soldier).isSuccessful);

            // Toledo's population is expected to be 3 afterwards, with the settler in a regiment
            // on Toledo's cell.
            Assert.Equal(3, Town(new Vector3Int(31, 8, 0)).population);
            Assert.Equal(Content.settler, Regiment.GetRegimentAt(new Vector3Int(31, 8, 0)).recruits.Single().type);
            Assert.Equal(0, castile.wealth);
        }

        [Fact]
        public void ASettlerJoinsTheNeighbouringOwnTown()
        {
            World();
            Recruit settler = Unit(toledoFarmland, Content.settler);

            Assert.True(Perform(Content.settle, settler).isSuccessful);

            // Joining is expected to leave Toledo at a population of 5, where the hiring test
            // above leaves it at 3.
            Assert.Equal(5, Town(new Vector3Int(31, 8, 0)).population);
            Assert.Equal(Town(new Vector3Int(31, 8, 0)), settler.town);
        }

        [Fact]
        public void ASettlerFoundsATownInTheWildsButNotNearTheBorder()
        {
            World();
            // Founding at 33,8 is refused as too close to the border, while wilds at 35,8 is
            // accepted.
            Assert.Equal("Too close to border", Refusal(Content.settle, Unit(new Vector3Int(33, 8, 0), Content.settler)));
            Recruit settler = Unit(wilds, Content.settler);

            Assert.True(Perform(Content.settle, settler).isSuccessful);

            Town founded = Town(wilds);
            Assert.Equal(castile, founded.ownerFaction);
            Assert.Equal(founded, settler.town);
            // The founded town belongs to Castile, is the settler's town, and gets a road on its
            // cell.
            Assert.Equal(Content.road, Map.main.GetRoadTile(wilds));
        }

        [Fact]
        public void RaidingAForeignTownsHarvestRouteStealsAHarvestedGood()
        {
            World();
            // A Portuguese village at 28,16 with grain beside it and one laborer is built here.
            // After two frames, a fog recalculation and two wagons, the route table is filled, all
            // before the raid is tried.
            Map.main.AddResourceAt(new Vector3Int(29, 16, 0), Content.grain);
            Town village = TownsManager.main.CreateNewTownAt(new Vector3Int(28, 16, 0), portugal);
            Recruit.NewRecruit(Content.laborer, village);
            Engine.Frames(2);
            portugal.perceptedMap.CalculateFOWPerception(false);
            village.logistics.assigned_wagons = 2;
            GameManager.main.tradeManager.FillPathToRouteDict();
            Recruit soldier = Unit(besideLisboa, Content.soldier);
            // A soldier in the wilds finds no route to raid.
            Assert.Equal("There is no route available in this town", Refusal(Content.raidRoute, Unit(wilds, Content.soldier)));
            // Warehouse totals are summed before the raid, so the checks below show one good
            // moving from Portugal to Castile.
            int theirs = portugal.warehouse.Sum(x => x.Value), ours = castile.warehouse.Sum(x => x.Value);

            Assert.True(Perform(Content.raidRoute, soldier).isSuccessful);

            Assert.Equal(theirs - 1, portugal.warehouse.Sum(x => x.Value));
            Assert.Equal(ours + 1, castile.warehouse.Sum(x => x.Value));
            // The raid also gives Portugal a positive grudge change against Castile for raiding.
            Assert.True(portugal.relations[castile].grudgeChanges[Relation.GrudgeChangeReason.Raiding] > 0);
        }
    }
}
