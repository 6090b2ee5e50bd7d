/*
 * Drives the tutorial started from the main menu, and the campaign objectives of a new game,
 * through the host's text commands. It checks the tutorial's step index, panel text, arrow
 * position and stored completion, and the objectives' completion, locking and skipping. Each test
 * calls Start first, which resets and boots the host with the test's own seed, clears PlayerPrefs,
 * loads the main menu and builds the Commands reader over the shared screen writer. Run then feeds
 * more commands and returns only what they printed. Several tests end by asserting that
 * Engine.exceptions stayed empty.
 */
using System.IO;
using System.Linq;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Tutorials;
using GameHost;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>The scene's tutorial (from the main menu's Tutorial button) and campaign (in a new game), played
    /// through the host's input as the player does what each step and objective asks.</summary>
    public class TutorialTests
    {
        /// <summary>
        /// Collects everything the commands print. Run empties it before each batch, so its result
        /// holds only that batch's output.
        /// </summary>
        readonly StringWriter screen = new StringWriter();
        Commands input;

        /// <summary>
        /// Must run before Run in every test, because it assigns input, which Run uses. Wiping
        /// PlayerPrefs keeps a stored key such as tutorial_Tutorial from an earlier test from
        /// affecting this one.
        /// </summary>
        void Start(int seed, params string[] commands)
        {
            Engine.Reset();
            Host.Boot(seed);
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "tutorial-tests");
            PlayerPrefs.DeleteAll();
            SceneManager.LoadSceneNow(Scenes.MainMenuIndex);
            // Advances two frames after the scene load, before the first command is read.
            Engine.Frames(2);
            input = new Commands(screen);
            Run(commands);
        }

        /// <summary>
        /// Clears the writer only once per call. Several texts commands in one call therefore
        /// return all their listings together.
        /// </summary>
        string Run(params string[] commands)
        {
            screen.GetStringBuilder().Clear();
            foreach (string command in commands)
            {
                input.Run(command);
            }
            return screen.ToString();
        }

        [Fact]
        public void TheTutorialStepsFollowWhatThePlayerDoesTheArrowPointsTheWayAndCompletionIsRecorded()
        {
            // At step 0 the arrow sits over the soldier's cell. The expected position goes cell to
            // world, world to screen through the main camera, then through ScreenContainer, the
            // same mapping the arrow must use.
            Start(141, "click Canvas/Main menu/Tutorial", "wait");
            TutorialManager tutorial = Object.FindObjectOfType<TutorialManager>();
            RectTransform arrow = tutorial.indicatorArrow;
            Regiment soldier = GameManager.main.localPlayer.parties.Single().regiments.Single();
            Assert.Equal(0, tutorial.tutorialStepIdx);
            Assert.Contains("Click on him", Run("texts Canvas/Tutorial/Panel"));
            Assert.True(arrow.gameObject.activeSelf);
            Assert.Equal(tutorial.ScreenContainer(Camera.main.WorldToScreenPoint(Map.main.CellToWorld(soldier.locatedCell))), (Vector2)arrow.position);

            // Clicking the soldier's cell at 32,8 moves the tutorial on: the panel asks for a
            // right-click, and the arrow moves to the marked cell at 34,8.
            Run("cell 32 8", "frames 2");
            Assert.Contains("right-click the marked cell", Run("texts Canvas/Tutorial/Panel"));
            Assert.Equal(tutorial.ScreenContainer(Camera.main.WorldToScreenPoint(Map.main.CellToWorld(new Vector3Int(34, 8, 0)))), (Vector2)arrow.position);
            // The right-click on 34,8 followed by opening the Book brings the tutorial to step 2.
            // Opening the Scoreboard tab brings it to step 3.
            Run("cell 34 8 right", "wait", "click Canvas/HUD/Book", "wait");
            Assert.Equal(2, tutorial.tutorialStepIdx);
            Run("click Canvas/Book/Tabs/Scoreboard", "wait");
            Assert.Equal(3, tutorial.tutorialStepIdx);
            // PrevTutorialStep goes back to the Book prompt, and Next returns to the end-the-turn
            // prompt. Ending the turn then reaches step 4.
            Run("button Canvas/Tutorial PrevTutorialStep", "frames 2");
            Assert.Contains("Open it with the Book button", Run("texts Canvas/Tutorial/Panel"));
            Run("click Canvas/Tutorial/Panel/Next", "frames 2");
            Assert.Contains("end the turn", Run("texts Canvas/Tutorial/Panel"));
            Run("click Canvas/HUD/End turn", "wait");

            Assert.Equal(4, tutorial.tutorialStepIdx);
            // Finishing stores 1 under tutorial_Tutorial. Once a game load begins, the manager
            // must be disabled, every tutorial window closed and the arrow hidden.
            Assert.Equal(1, PlayerPrefs.GetInt("tutorial_Tutorial"));
            SaveNLoadTest.onLoadGameBegin();
            Assert.False(tutorial.enabled || tutorial.windows.Any(w => w.activeSelf) || arrow.gameObject.activeSelf);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheTutorialToggleHidesAndShowsTheTutorial()
        {
            // The first click on the HUD toggle swaps the panel text for a not-shown notice. The
            // second click restores the step 0 text.
            Start(142, "click Canvas/Main menu/Tutorial", "wait", "click Canvas/HUD/Tutorial toggle");
            Assert.Contains("not shown", Run("texts Canvas/Tutorial/Panel"));
            Run("click Canvas/HUD/Tutorial toggle");
            Assert.Contains("Click on him", Run("texts Canvas/Tutorial/Panel"));
        }

        [Fact]
        public void TheCampaignsFirstObjectiveCompletesUnlocksTheNextAndItsActionsBringReinforcements()
        {
            // New game with the nation screen's default, then launch. The list shows the treasury
            // objective open, Hold Toledo locked, and nothing about the New World yet.
            Start(143, "click Canvas/Main menu/New game", "click Canvas/New game/Nation/Next", "click Canvas/New game/Launch", "wait");
            Faction castile = GameManager.main.localPlayer;
            CampaignObjectivesManager campaign = Object.FindObjectOfType<CampaignObjectivesManager>();
            string text = Run("texts Canvas/Objectives");
            Assert.Contains("- Fill the treasury", text);
            Assert.Contains("- Locked: Hold Toledo", text);
            Assert.DoesNotContain("New World", text);

            // After two turn ends, treasury is complete at progress 100 and so is garrison. The
            // campaign has added an explorer regiment with the Latin trait, alone on its cell,
            // less than 3 cells from the capital, and the warehouse holds at least 20 timber.
            Run("key KeypadEnter", "wait", "key KeypadEnter", "wait");
            Assert.True(campaign.IsObjectiveComplete("treasury"));
            Assert.Equal(100, campaign.objectives[0].progress);
            Assert.True(campaign.IsObjectiveComplete("garrison"));
            Regiment explorers = castile.parties.SelectMany(p => p.regiments).Single(r => r.recruits.Any(x => x.type == Content.explorer));
            Assert.True(explorers.gameObject.activeInHierarchy);
            Assert.Contains(Content.latinTrait, explorers.recruits.Single().allTraits);
            Assert.Equal(explorers, Regiment.GetRegimentAt(explorers.locatedCell));
            Assert.True(Vector3Int.Distance(explorers.locatedCell, castile.CapitalTown.locatedCell) < 3);
            Assert.True(castile.warehouse[Content.timber] >= 20);
            // One Run returns both listings: New World open before Skip, then done after it.
            text = Run("texts Canvas/Objectives", "click Canvas/Objectives/Skip", "texts Canvas/Objectives");
            Assert.Contains("- Reach the New World", text);
            Assert.Contains("- Done: Reach the New World", text);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void ABlockedObjectiveIsNeitherCheckedNorSkippableUntilTheObjectiveBeforeItIsComplete()
        {
            Start(144, "click Canvas/Main menu/New game", "click Canvas/New game/Nation/Next", "click Canvas/New game/Launch", "wait");
            CampaignObjectivesManager campaign = Object.FindObjectOfType<CampaignObjectivesManager>();
            Regiment soldier = GameManager.main.localPlayer.parties.SelectMany(p => p.regiments).First();
            // The soldier is moved onto a land cell with x below hemisphereSeparatingLongitude
            // minus one. Once the objective is unblocked, its check passes from this position.
            soldier.locatedCell = Map.main.allCellPositions.First(c => c.x < Map.main.hemisphereSeparatingLongitude - 1 && Map.main.IsLand(c));

            // While the objective is blocked, EvaluateObjectives leaves it open, the Skip button
            // is absent so the click hits nothing, and a direct SkipObjective call does not
            // complete it either.
            Assert.Contains("nothing at Canvas/Objectives/Skip", Run("button Canvas/Tutorial EvaluateObjectives", "click Canvas/Objectives/Skip"));
            campaign.SkipObjective("new world");
            Assert.False(campaign.IsObjectiveComplete("new world"));
            Assert.True(campaign.objectives[2].blockedByPreviousObjective);

            // Completing treasury lifts the block. The next evaluation completes New World from
            // the soldier's position.
            campaign.CompleteObjective("treasury");
            Run("button Canvas/Tutorial EvaluateObjectives");
            Assert.True(campaign.IsObjectiveComplete("new world"));
        }
    }
}
