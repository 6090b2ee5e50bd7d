/*
 * Tests the traits and passive abilities of the host's content on the tutorial world loaded with a
 * fixed seed. Each test calls Start first, because the fields are only set there. Tests drive a
 * recruit's hooks directly (OnCycleEnd, OnTurnBegin, OnTurnEnd), or run text commands through
 * input, and then assert on traits, counts, points and event messages. To make a random outcome
 * certain, a test often sets baseProbability to 1 on a passive fetched with Passive<T>. These
 * changes are made on the trait objects reached through Content.
 */
using System.IO;
using System.Linq;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using GameHost;
using UnityEngine;
using Xunit;
using EventType = Aoiti.Traits.TraitTransitionWithEvent.EventType;

namespace Game.Tests
{
    /// <summary>The traits of the host's content and the passives that Recruit's turn hooks run, on the tutorial
    /// world (Toledo's four laborers, Castile's soldier next to it).</summary>
    public class TraitTests
    {
        /// <summary>
        /// Runs text commands such as "wait", "cell x y" and "click" against the loaded world, with
        /// its output going to a throwaway StringWriter.
        /// </summary>
        Commands input;
        Faction castile;
        Town toledo;
        /// <summary>
        /// A snapshot taken in Start, so a test can later find newly born or arrived recruits in
        /// Toledo with Except(citizens).
        /// </summary>
        Recruit[] citizens;
        Regiment regiment;
        Recruit soldier;

        /// <summary>
        /// Every test here uses the default seed, so the world layout and the random rolls begin
        /// from the same state in each run.
        /// </summary>
        void Start(int seed = 9)
        {
            TestRun.LoadTheScenesWorld(seed);
            input = new Commands(new StringWriter());
            castile = GameManager.main.localPlayer;
            toledo = castile.CapitalTown;
            citizens = toledo.allRecruits.ToArray();
            // Single throws unless Castile has exactly one party with exactly one regiment, which
            // holds exactly one recruit.
            regiment = castile.parties.Single().regiments.Single();
            soldier = regiment.recruits.Single();
        }

        /// <summary>
        /// Returns the trait's one ability of type T; Single throws if the trait has none or has
        /// more than one.
        /// </summary>
        static T Passive<T>(Trait trait) => trait.abilities.OfType<T>().Single();

        /// <summary>A regiment of the faction on a free land cell next to Toledo, with a recruit of the type.</summary>
        Recruit NextToToledo(Faction faction, RecruitType type)
        {
            // First throws if no neighbour of Toledo is both land and free of a regiment.
            Vector3Int cell = toledo.locatedCell.Neighbours().First(c => Map.main.IsLand(c) && Regiment.GetRegimentAt(c) == null);
            // The new party and regiment start with an empty recruit array, so the returned
            // recruit is the regiment's only member.
            return Recruit.NewRecruit(type, Regiment.CreateRegiment(Party.CreateParty(faction), cell, new Recruit[0]));
        }

        [Fact]
        public void AtTheCycleEndAnExpectingParentGivesBirthToANamedChildWhoInheritsTheFaith()
        {
            Start();
            Recruit parent = citizens[0];
            parent.AddTrait(Content.expectingTrait);
            parent.AddTrait(Content.animistTrait);

            // Activates the next faction once for every faction, which is a full round; the test
            // relies on this to reach the cycle end.
            for (int i = 0; i < GameManager.main.allFactions.Count; i++)
            {
                GameManager.main.ActivateNextFaction();
            }

            // The child is the one new recruit in Toledo with the animist trait; Single fails if
            // no birth happened or if there is more than one match.
            Recruit child = toledo.allRecruits.Except(citizens).Single(c => c.HasTrait(Content.animistTrait));
            Assert.Equal(Content.laborer, child.type);
            Assert.Contains(Content.animistTrait, child.allTraits);
            // The pattern accepts exactly two words without whitespace, separated by one space.
            Assert.Matches(@"^\S+ \S+$", child.name);
            Assert.Contains(Content.recentParentTrait, parent.allTraits);
            Assert.DoesNotContain(Content.expectingTrait, parent.allTraits);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void AnExpectingSoldierInATownGivesBirthToALaborer()
        {
            Start();
            Recruit parent = Recruit.NewRecruit(Content.soldier, toledo);
            parent.AddTrait(Content.expectingTrait);

            parent.OnCycleEnd();

            Assert.Equal(Content.laborer, toledo.allRecruits.Except(citizens).Single(c => c != parent).type);
            Assert.Contains(Content.recentParentTrait, parent.allTraits);
        }

        [Fact]
        public void ATemporaryTraitIsRemovedAfterItsSeasons()
        {
            Start();
            // The trait survives the first cycle end and is gone after the second.
            citizens[0].AddTrait(Content.recentParentTrait);
            citizens[0].OnCycleEnd();
            Assert.Contains(Content.recentParentTrait, citizens[0].allTraits);
            citizens[0].OnCycleEnd();
            Assert.DoesNotContain(Content.recentParentTrait, citizens[0].allTraits);
        }

        [Fact]
        public void AMealMissedOrEatenChangesHungerThroughTheConsumptionEvent()
        {
            Start();
            Recruit citizen = citizens[0];
            // With the meal stock at zero, PerformConsumptions leaves the citizen hungry.
            castile.warehouse[Content.meal] = 0;
            citizen.OnCycleEnd(); // a trait's transitions wait for its first season

            castile.PerformConsumptions();
            Assert.Contains(Content.hungryTrait, citizen.allTraits);
            TraitManager.CheckAndApplyAllMatchingTransitions(citizen, EventType.OnConsumption, true, Content.grain);
            Assert.Contains(Content.hungryTrait, citizen.allTraits);
            TraitManager.CheckAndApplyAllMatchingTransitions(citizen, EventType.OnConsumption, true, Content.meal);
            Assert.DoesNotContain(Content.hungryTrait, citizen.allTraits);
        }

        [Fact]
        public void ACycleEndTransitionNeedsItsRequirementsIsPromotedByMatchesAndStoppedByABlocker()
        {
            Start();
            Recruit citizen = citizens[0];
            // Single throws unless the parent trait has exactly one cycle-end transition.
            TraitTransitionWithEvent pregnancy = Content.parentTrait.traitEventToTransitionsDict[EventType.OnCycleEnd].Single();
            // A fresh citizen does not meet the transition's requirements, so the probability is
            // zero.
            Assert.Equal(0, pregnancy.GetProbability(citizen));
            citizen.traitManager[Content.parentTrait] = 1;
            // The expected value is 0.06 + 3 × 0.01 = 0.09, compared to four decimal places.
            Assert.Equal(0.06f + 3 * 0.01f, pregnancy.GetProbability(citizen), 4);
            citizen.AddTrait(Content.hungryTrait);
            // The hunger trait blocks the transition and brings the probability back to zero, even
            // though the requirement is still met.
            Assert.Equal(0, pregnancy.GetProbability(citizen));
            citizen.traitManager.Remove(Content.hungryTrait);
            // Raising the base to 1 makes the transition certain on the next cycle end, once the
            // blocker has been removed.
            pregnancy.baseProbability = 1;
            citizen.OnCycleEnd();
            Assert.Contains(Content.expectingTrait, citizen.allTraits);
            // Gaining the expecting trait leaves the base trait as the base citizen trait.
            Assert.Equal(Content.baseCitizenTrait, citizen.traitManager.baseTrait);
        }

        [Fact]
        public void APathfinderGainsActionPointsOnLandAtCycleEndAndKeepsThemNextTurn()
        {
            Start();
            Recruit explorer = Recruit.NewRecruit(Content.explorer, regiment);
            explorer.OnCycleEnd();
            // The explorer ends at 150 + 30 + 10 = 190 points. The plain soldier in the same
            // regiment ends at 100 + 10 = 110.
            Assert.Equal(150 + 30 + 10, explorer.remainingActionPoints);
            Assert.Equal(100 + 10, soldier.remainingActionPoints);
            explorer.OnTurnBegin();
            // The turn begin leaves the 190 points in place instead of resetting them.
            Assert.Equal(190, explorer.remainingActionPoints);
        }

        [Fact]
        public void AGrievanceSpreadsToAPoorNeighbourAndTheAgitatorTakesToTheStreets()
        {
            Start();
            Recruit agitator = citizens[0];
            agitator.AddTrait(Content.dissatisfiedTrait);
            // Probability 1 makes the spread certain.
            Passive<EffectOtherCitizenPassiveAbility>(Content.dissatisfiedTrait).baseProbability = 1;

            agitator.OnCycleEnd();

            // Skip(1) leaves Toledo's other three laborers; exactly one of them must have caught
            // the grievance.
            Assert.Single(citizens.Skip(1), c => c.HasTrait(Content.dissatisfiedTrait));
            Assert.True(agitator.HasTrait(Content.protestingTrait));
            // Spreading the grievance turns the agitator from dissatisfied into protesting.
            Assert.False(agitator.HasTrait(Content.dissatisfiedTrait));
        }

        [Fact]
        public void AGrievanceThatStopsAtItsFirstMatchingConditionSpreadsOnceAndStillMovesTheAgitator()
        {
            Start();
            Recruit agitator = citizens[0];
            agitator.AddTrait(Content.dissatisfiedTrait);
            var grievances = Passive<EffectOtherCitizenPassiveAbility>(Content.dissatisfiedTrait);
            grievances.baseProbability = 1;
            grievances.stopAtFirstConditionMatch = true;
            // The same condition is listed twice, so a second match is possible. The stop flag
            // must still give exactly one spread.
            grievances.Conditions = new[] { grievances.Conditions[0], grievances.Conditions[0] };

            agitator.OnCycleEnd();

            Assert.Single(citizens.Skip(1), c => c.HasTrait(Content.dissatisfiedTrait));
            Assert.True(agitator.HasTrait(Content.protestingTrait));
        }

        [Fact]
        public void ProtestersRiseAsAFreeStateResistanceUnlessTheTownIsGarrisoned()
        {
            Start();
            citizens[0].AddTrait(Content.protestingTrait);
            citizens[1].AddTrait(Content.protestingTrait);
            Passive<RebellionPassiveAbility>(Content.protestingTrait).rebellionTransition.baseProbability = 1;
            Recruit guard = Recruit.NewRecruit(Content.soldier, toledo);
            citizens[0].OnCycleEnd();
            Assert.Empty(GameManager.main.freeState.parties);

            // Destroying the guard's object leaves the town without a garrison for the next cycle
            // end.
            Object.DestroyImmediate(guard.gameObject);
            citizens[0].OnCycleEnd();

            Regiment rebels = GameManager.main.freeState.parties.Single().regiments.Single();
            // The two protesters become two soldiers in a single free-state regiment, and Toledo
            // drops from four people to two.
            Assert.Equal(new[] { Content.soldier, Content.soldier }, rebels.recruits.Select(r => r.type));
            Assert.Contains(Content.resistanceTrait, citizens[0].allTraits);
            Assert.Equal(2, toledo.population);
            Assert.Equal("Resistance assembled in Toledo", GameManager.main.events.Last().actingMessage);
        }

        [Fact]
        public void TheResistanceGoesHomeWhenNoEnemyIsNearAndHoldsWhenOneIs()
        {
            Start();
            Recruit rebel = NextToToledo(GameManager.main.freeState, Content.soldier);
            rebel.AddTrait(Content.resistanceTrait);
            // Index 1 of the faction list is taken as England, which Castile is put at war with.
            Faction england = GameManager.main.allFactions[1];
            castile.relations[england].diplomatic = DiplomaticRelation.AtWar;
            soldier.AddTrait(Content.resistanceTrait);
            Regiment enemy = england.parties.Single().regiments.Single();
            // Places the enemy regiment one step along x from Castile's regiment.
            enemy.locatedCell = regiment.locatedCell + new Vector3Int(1, 0, 0);
            GameManager.main.OnGameStep.Invoke();

            soldier.OnTurnBegin();
            // With an enemy adjacent, the resistance soldier stays put and queues no move.
            Assert.Empty(TestMoveArmy.commandQueue);
            rebel.OnTurnBegin();
            // "wait" lets the rebel's queued move run, after which the rebel belongs to Toledo.
            input.Run("wait");

            Assert.Equal(toledo, rebel.town);
            Assert.Contains("settled at Toledo", GameManager.main.events.Last().actingMessage);
        }

        [Fact]
        public void TheDiscontentedFleeAsRefugeesWhoSeekANewHome()
        {
            Start();
            Recruit refugee = citizens[0];
            refugee.AddTrait(Content.dissatisfiedTrait);
            // Makes the flight certain at the next turn end.
            Passive<CreateRefugeePassiveAbility>(Content.dissatisfiedTrait).traitTransition.baseProbability = 1;

            refugee.OnTurnEnd();

            // The refugee is the single recruit of the civilian state's single regiment, and
            // Toledo drops from four people to three.
            Regiment camp = GameManager.main.civilianState.parties.Single().regiments.Single();
            Assert.Equal(refugee, camp.recruits.Single());
            Assert.Contains(Content.refugeeTrait, refugee.allTraits);
            Assert.Equal(3, toledo.population);
            refugee.OnTurnBegin();
            // At its next turn begin the refugee queues a move command to seek a home.
            Assert.Contains(TestMoveArmy.commandQueue, c => c is MoveCommand);
        }

        [Fact]
        public void ARefugeeNextToATownSettlesThereSpontaneouslyAtTurnEnd()
        {
            Start();
            Recruit refugee = NextToToledo(GameManager.main.civilianState, Content.laborer);
            refugee.AddTrait(Content.refugeeTrait);
            // With the refugee trait freshly added, the turn end queues nothing.
            refugee.OnTurnEnd();
            Assert.Empty(TestMoveArmy.commandQueue);

            // Setting the trait's value to 2 lets the next turn end queue the settling move, which
            // "wait" then carries out.
            refugee.traitManager[Content.refugeeTrait] = 2;
            refugee.OnTurnEnd();
            input.Run("wait");

            Assert.Equal(toledo, refugee.town);
            Assert.Contains(Content.immigrantTrait, refugee.allTraits);
        }

        [Fact]
        public void FamineDrivesCitizensAwayOnlyWhenOthersStarveToo()
        {
            Start();
            // Makes fleeing certain, so only the famine condition decides the outcome.
            Passive<CreateRefugeePassiveAbility>(Content.dissatisfiedTrait).traitTransition.baseProbability = 1;
            citizens[0].AddTrait(Content.starvingTrait);
            // A single starving citizen does not create a refugee camp.
            citizens[0].OnTurnEnd();
            Assert.Empty(GameManager.main.civilianState.parties);

            citizens[1].AddTrait(Content.starvingTrait);
            // Once a second citizen also starves, citizens[0] leaves as the camp's only recruit.
            citizens[0].OnTurnEnd();
            Assert.Equal(citizens[0], GameManager.main.civilianState.parties.Single().regiments.Single().recruits.Single());
        }

        [Fact]
        public void WealthDriftsAfterItsSeasonsAndStopsAtTheEnds()
        {
            Start();
            var fortunes = Passive<WealthTransitionPassiveAbility>(Content.townsfolkTrait);
            // Gives the poor trait a base score of 1 for this test.
            fortunes.traitToBaseScore[Content.poorTrait] = 1;
            citizens[0].traitManager[Content.poorTrait] = 1;
            citizens[0].OnCycleEnd();
            Assert.True(citizens[0].HasTrait(Content.poorTrait));
            citizens[0].traitManager[Content.poorTrait] = 2;
            citizens[0].OnCycleEnd();
            // Exactly one wealth trait is left afterwards.
            Assert.Equal(new[] { Content.middleclassTrait }, citizens[0].allTraits.Intersect(fortunes.wealthTraits));

            // Poor is the low end: the decrease fails and the trait stays.
            Assert.False(fortunes.TryDecreaseWealth(citizens[1]));
            Assert.True(citizens[1].HasTrait(Content.poorTrait));
        }

        [Fact]
        public void APreacherConvertsANeighbourOfAnotherFaithAndNotOneOfHisOwn()
        {
            Start();
            var preaching = Passive<converterPassiveAbilityWithinTownOrRegiment>(Content.catholicTrait);
            // Makes conversion from animist to catholic certain.
            preaching.baseConversionProbabilityMatrix[Content.animistTrait][Content.catholicTrait] = 1;
            Recruit stranger = Recruit.NewRecruit(Content.native, toledo);

            // Two catholic citizens share a faith, so the attempt fails and reports a probability
            // of zero.
            Assert.False(preaching.TryConvert(citizens[0], citizens[1], out float same));
            Assert.Equal(0, same);
            Assert.True(preaching.TryConvert(citizens[0], stranger, out _));
            // The converted native gains catholic and newly-convert and loses animist.
            Assert.Contains(Content.catholicTrait, stranger.allTraits);
            Assert.Contains(Content.newlyConvertTrait, stranger.allTraits);
            Assert.DoesNotContain(Content.animistTrait, stranger.allTraits);
        }

        [Fact]
        public void TheOddOneOutOfATownIsDiscriminated()
        {
            Start();
            Recruit stranger = Recruit.NewRecruit(Content.native, toledo);
            // Only the native stranger becomes discriminated at the cycle end; the laborer does
            // not.
            stranger.OnCycleEnd();
            citizens[0].OnCycleEnd();
            Assert.Contains(Content.discriminatedTrait, stranger.allTraits);
            Assert.DoesNotContain(Content.discriminatedTrait, citizens[0].allTraits);
        }

        [Fact]
        public void AConscriptLosesMoraleInTheFieldRegainsItInTownAndDesertsAtItsLowest()
        {
            Start();
            soldier.OnCycleEnd();
            // After one cycle end in the field, the soldier's discipline lies between 90 and 97. A
            // garrison at 50 recovers to between 60 and 74.
            Assert.InRange(soldier.remainingDisciplinePoints, 90, 97);
            Recruit garrison = Recruit.NewRecruit(Content.soldier, toledo);
            garrison.remainingDisciplinePoints = 50;
            garrison.OnCycleEnd();
            Assert.InRange(garrison.remainingDisciplinePoints, 60, 74);

            Passive<RetirePassiveAbility>(Content.conscriptTrait).transition.baseProbability = 1;
            soldier.remainingDisciplinePoints = 40;
            soldier.OnCycleEnd();
            // The deserter ends up as a Toledo resident with the latin trait.
            Assert.Equal(toledo, soldier.town);
            Assert.Contains(Content.latinTrait, soldier.allTraits);
            Assert.Equal("Soldier has chosen to desert.", GameManager.main.events.Last().actingMessage);
        }

        [Fact]
        public void StrikersDoNotWorkTheRichEmployOthersAndAPathfinderSeesFurther()
        {
            Start();
            citizens[0].AddTrait(Content.protestingTrait);
            citizens[1].traitManager.Remove(Content.poorTrait);
            citizens[1].AddTrait(Content.veryRichTrait);
            // A protesting citizen does no labor.
            Assert.Equal(0, citizens[0].labor);
            // The expected labor is 1 + 4 / 4 = 2 with integer division.
            Assert.Equal(1 + 4 / 4, citizens[1].labor);
            Assert.Equal(Content.explorer.visionRange + 1, Recruit.NewRecruit(Content.explorer, regiment).visionRange);
        }

        [Fact]
        public void APathfinderFindsAGiftAtTurnEnd()
        {
            Start();
            Recruit explorer = Recruit.NewRecruit(Content.explorer, regiment);
            // Replaces the first gift entry with one of probability 1 that keeps the same gift
            // value.
            Passive<RandomGiftPassiveAbility>(Content.pathfinderTrait).giftsLookupTable[0] = new RandomGiftPassiveAbility.ProbValPair<float, GiftData>
            {
                Probability = 1,
                Value = Passive<RandomGiftPassiveAbility>(Content.pathfinderTrait).giftsLookupTable[0].Value,
            };
            int wealth = castile.wealth;
            explorer.OnTurnEnd();
            // The first turn end brings no gift.
            Assert.Equal(wealth, castile.wealth);

            explorer.traitManager[Content.pathfinderTrait] = 1;
            explorer.OnTurnEnd();
            // After the pathfinder value is set to 1, the next turn end adds between 5 and 14 to
            // Castile's wealth.
            Assert.InRange(castile.wealth - wealth, 5, 14);
        }

        [Fact]
        public void StepsIntoForeignLandRaiseAGrudgeAndAtSeaAUnitGetsSeasick()
        {
            Start();
            // Index 2 of the faction list is taken as Portugal.
            Faction portugal = GameManager.main.allFactions[2];
            Vector3Int border = Map.main.allCellPositions.First(c => Map.main.GetCellOwnerFaction(c) == portugal && Map.main.IsLand(c)
                && c.Neighbours().Any(n => Map.main.IsLand(n) && Map.main.GetCellOwnerFaction(n) == null && Regiment.GetRegimentAt(n) == null));
            Vector3Int outside = border.Neighbours().First(n => Map.main.IsLand(n) && Map.main.GetCellOwnerFaction(n) == null && Regiment.GetRegimentAt(n) == null);
            // Both the logical cell and the transform position are moved so that they agree.
            regiment.locatedCell = outside;
            regiment.transform.position = Map.main.CellToWorld(outside);
            GameManager.main.OnGameStep.Invoke();
            // Selects the regiment's cell, right-clicks the Portuguese cell to order the move, and
            // waits for it to finish.
            input.Run($"cell {outside.x} {outside.y}");
            input.Run($"cell {border.x} {border.y} right");
            input.Run("wait");
            Assert.Equal(border, regiment.locatedCell);
            // A single step in gives Portugal a trespassing grudge of exactly 1 against Castile.
            Assert.Equal(1f, portugal.relations[castile].grudgeChanges[Relation.GrudgeChangeReason.Trespassing]);

            var weather = Passive<LocationDependentTraitSetterAbility>(Content.baseUnitTrait);
            // Makes the first turn-begin weather transition certain.
            weather.OnTurnBeginTransitions[0].baseProbability = 1;
            Vector3Int sea = Map.main.allCellPositions.First(c => !Map.main.IsLand(c));
            weather.ApplyOnMoveStepIn(soldier, sea, 0);
            // Setting the value to 1 lets the sea trait act at the next turn begin, which adds
            // seasickness.
            soldier.traitManager[Content.onSeaTrait] = 1;
            soldier.OnTurnBegin();
            Assert.Contains(Content.seaSickTrait, soldier.allTraits);
            // Stepping back onto land removes both the sea trait and seasickness.
            weather.ApplyOnMoveStepIn(soldier, border, 0);
            Assert.Empty(soldier.allTraits.Intersect(new[] { Content.onSeaTrait, Content.seaSickTrait }));
        }

        [Fact]
        public void ANewcomerIsNamedByItsCultureAndANameClearedIsGivenAgain()
        {
            Start();
            Recruit newcomer = Recruit.NewRecruit(Content.laborer, toledo);
            // The name pools are single strings with one name per line.
            var firstNames = Passive<FirstnameGiverPassiveAbility>(Content.latinTrait).FirstNames.Split('\n');
            var lastNames = Passive<LastnameGiverPassiveAbility>(Content.latinTrait).LastNames.Split('\n');
            Assert.Contains(newcomer.personalFirstName, firstNames);
            Assert.Contains(newcomer.personalLastName, lastNames);
            Assert.Equal($"{newcomer.personalFirstName} {newcomer.personalLastName}", newcomer.name);
            // After the first name is cleared, reading it again gives a name from the same list.
            newcomer.personalFirstName = "";
            Assert.Contains(newcomer.personalFirstName, firstNames);
        }

        [Fact]
        public void ACitizensWillToResistInvadersFallsWithPovertyAndRisesAgainstAnotherFaith()
        {
            Start();
            Recruit english = GameManager.main.allFactions[1].parties.Single().regiments.Single().recruits.Single();
            Recruit native = Recruit.NewRecruit(Content.native, GameManager.main.nativesState.CapitalTown);
            // Sums, over every trait of the citizen, each resistance-will ability's value against
            // that single invader.
            int Will(Recruit citizen, Recruit invader) => citizen.allTraits.Sum(t => t.abilities.OfType<ResistancePassiveAbility.IResistanceWillAffector>().Sum(a => a.GetResistanceWill(citizen, t, new[] { invader })));

            // Against the English soldier: 1 − 1 − 2 = −2. Against the native: 1 − 1 + 2 = 2.
            Assert.Equal(1 - 1 - 2, Will(citizens[0], english));
            Assert.Equal(1 - 1 + 2, Will(citizens[0], native));
            citizens[0].AddTrait(Content.dissatisfiedTrait);
            // Dissatisfaction brings the will against the native down to 1 − 1 − 2 + 2 = 0.
            Assert.Equal(1 - 1 - 2 + 2, Will(citizens[0], native));
        }

        [Fact]
        public void TheDebugShuffleGivesToledoANewComboOfTraitsAndNames()
        {
            Start();
            var before = citizens.Select(c => c.personalFirstName + " " + c.personalLastName).ToArray();
            // Clicks the debug shuffle button through the command runner.
            input.Run("click Debug/Shuffle town traits");
            Assert.All(citizens, c =>
            {
                // Afterwards each citizen has no townsfolk trait, exactly one of the two faiths,
                // and the base citizen trait as its base.
                Assert.DoesNotContain(Content.townsfolkTrait, c.allTraits);
                Assert.Single(c.allTraits, t => t == Content.catholicTrait || t == Content.animistTrait);
                Assert.Equal(Content.baseCitizenTrait, c.traitManager.baseTrait);
            });
            // The full names are compared as a whole, so at least one citizen's name must differ
            // from before.
            Assert.NotEqual(before, citizens.Select(c => c.personalFirstName + " " + c.personalLastName));
            // Confirms that the engine recorded no exceptions during the shuffle.
            Assert.Empty(Engine.exceptions);
        }
    }
}
