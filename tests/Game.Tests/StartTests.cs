/*
 * One turn cycle in the scene's world and one freshly launched game are checked through the game's
 * own managers and menus. The first test queues a wagon and an explorer and then activates every
 * faction once. It expects the date, the warehouse, the town's recruits and the soldier's
 * experience to have advanced when control returns to Castile. The second test drives the main
 * menu with console commands, compares the map before and after launch, and ends the turn with a
 * key press while recording which faction begins each turn.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using GameHost;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>The world that the start (host/) builds, run through the game's own classes.</summary>
    public class StartTests
    {
        /// <summary>The scene's world (as the tutorial starts it, without a new map) runs a full turn cycle.</summary>
        [Fact]
        public void OneTurnCycleAdvancesTheDateHarvestsProducesRecruitsAndRunsCycleEndPassives()
        {
            TestRun.LoadTheScenesWorld(seed: 4);
            GameManager game = GameManager.main;
            // England is taken by position as the second faction in allFactions.
            Faction castile = game.localPlayer, england = game.allFactions[1];
            foreach (Faction nation in new[] { castile, england })
            {
                Assert.Contains(Content.laborer, nation.CapitalTown.allRecruits.Select(r => r.type));
                Assert.True(Map.main.IsLand(nation.parties.Single().regiments.Single().locatedCell));
            }
            Recruit soldier = castile.parties.Single().regiments.Single().recruits.Single();
            Assert.Contains(Content.drilled, soldier.allTraits);
            var date = game.date;
            int grain = castile.warehouse[Content.grain], wagons = castile.warehouse[Content.wagon];
            Assert.True(castile.AddToQueueIfPossible(Content.buildWagon));
            castile.CapitalTown.queuedRecruitment = Content.trainExplorer;
            Assert.Equal(Content.trainExplorer, castile.CapitalTown.queuedRecruitment);

            // Activating the next faction once per faction brings control back to Castile after
            // one full turn.
            for (int i = 0; i < game.allFactions.Count; i++)
            {
                game.ActivateNextFaction();
            }

            Assert.Equal(castile, game.activePlayer);
            Assert.Equal(date.turnNo + 1, game.date.turnNo);
            Assert.Equal(GameManager.Date.enum_seasons.Spring, game.date.season);
            Assert.True(castile.warehouse[Content.grain] > grain, "the harvest brings grain");
            Assert.Equal(wagons + 1, castile.warehouse[Content.wagon]);
            Assert.Contains(Content.explorer, castile.CapitalTown.allRecruits.Select(r => r.type));
            Assert.Null(castile.CapitalTown.queuedRecruitment);
            // The soldier starts with the drilled trait, and experience of exactly 1 after the
            // cycle is this test's check that cycle-end passives ran.
            Assert.Equal(1f, soldier.experience);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void ARecruitmentWithoutAnInputRecruitTrainsANewRecruitInTheTown()
        {
            TestRun.LoadTheScenesWorld(seed: 4);
            Faction castile = GameManager.main.localPlayer;
            // The recruitment is created in code with only an output type, so it takes no input
            // recruit. It is added to the capital's list and queued.
            var muster = ScriptableObject.CreateInstance<Recruitment>();
            muster.outputRecruitType = Content.soldier;
            castile.capitalRecruitments.Add(muster);
            castile.CapitalTown.queuedRecruitment = muster;
            int soldiers = castile.CapitalTown.allRecruits.Count(r => r.type == Content.soldier);

            castile.PerformRecruitments();

            Assert.Null(castile.CapitalTown.queuedRecruitment);
            Assert.Equal(soldiers + 1, castile.CapitalTown.allRecruits.Count(r => r.type == Content.soldier));
        }

        /// <summary>A new game launched through NewGameSetup; the turn ended through TestMoveArmy's end-turn key.</summary>
        [Fact]
        public void ANewGameHasCapitalsOnAGeneratedMapAndEndingTheTurnRunsTheFactionsAndTheDate()
        {
            Engine.Reset();
            Host.Boot(seed: 5);
            SceneManager.LoadSceneNow(Scenes.MainMenuIndex);
            var output = new StringWriter();
            var input = new Commands(output);
            input.Run("click Canvas/Main menu/New game");
            input.Run("click Canvas/New game/Nation/Next");
            // The topology is captured after Next and before Launch, so the later count can see
            // how many cells the generator repainted.
            var painted = Map.main.allCellPositions.ToDictionary(c => c, c => Map.main.GetTopologyTile(c));
            input.Run("click Canvas/New game/Launch");
            input.Run("wait");

            GameManager game = GameManager.main;
            // More than a tenth of all cells must have changed for the map to count as generated.
            Assert.True(painted.Count(p => Map.main.GetTopologyTile(p.Key) != p.Value) > painted.Count / 10, "the map is generated");
            foreach (Faction nation in Scenes.playableFactions)
            {
                Assert.True(Map.main.IsLand(nation.CapitalTown.locatedCell));
                Assert.IsType<cityTile>(Map.main.GetImprovementTile(nation.CapitalTown.locatedCell));
            }
            Assert.Equal(Scenes.demoFaction, game.localPlayer);
            Assert.Equal(game.localPlayer, game.activePlayer);
            var date = game.date;
            var turns = new List<Faction>();
            // Each turn beginning records the faction that is active at that moment.
            game.OnGameTurnBegin += () => turns.Add(game.activePlayer);

            input.Run("key KeypadEnter");
            input.Run("wait");

            // After one end-turn, the turns are expected to run from the second faction to the
            // last and then back to the first.
            Assert.Equal(game.allFactions.Skip(1).Append(game.allFactions[0]), turns);
            Assert.Equal(date.turnNo + 1, game.date.turnNo);
            // The command output must contain no "?".
            Assert.DoesNotContain("?", output.ToString());
            Assert.Empty(Engine.exceptions);
        }
    }
}
