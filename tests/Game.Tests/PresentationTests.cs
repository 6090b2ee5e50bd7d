/*
 * Tests drive the game host through its scripted engine: each loads a world from a seed, issues
 * text commands that stand for clicks, keys, drags and cell selections, advances frames, and then
 * reads what was recorded, such as sprite names, AudioSource.played requests, VisualEffect calls,
 * drawn materials and log text. Assertions inspect these records rather than rendered output. Most
 * tests end by requiring Engine.exceptions to be empty, so an error thrown in any frame fails the
 * test even when the checked state looks right.
 */
using System.IO;
using System.Linq;
using Aoiti.Animations;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using GameHost;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;
using UnityEngine.VFX;
using Xunit;

namespace Game.Tests
{
    /// <summary>Animations, sound, visual effects, the Steam check and the debug tools, as the host joins them.</summary>
    public class PresentationTests
    {
        /// <summary>The scene's world (the tutorial's, without a new map) with Castile's soldier at (32, 8) beside Toledo (31, 8).</summary>
        static Commands World(int seed)
        {
            // The world is loaded before the Commands object is built, and the StringWriter only
            // collects command output that these tests do not read.
            TestRun.LoadTheScenesWorld(seed);
            return new Commands(new StringWriter());
        }

        /// <summary>
        /// Each Single() throws unless there is exactly one party, regiment and recruit, so this
        /// must be read before a test adds another Castilian party, as the fusing test does.
        /// </summary>
        static Recruit Soldier => Scenes.demoFaction.parties.Single().regiments.Single().recruits.Single();

        /// <summary>A soldier of England's capital in a regiment of his own at the cell.</summary>
        static void EnglishSoldierAt(Vector3Int cell)
        {
            // The new regiment is placed straight at the cell in a fresh party, with no move order
            // or path.
            Faction england = GameManager.main.allFactions[1];
            Regiment.CreateRegiment(Party.CreateParty(england), cell, new[] { Recruit.NewRecruit(Content.soldier, england.CapitalTown, true) });
        }

        /// <summary>
        /// Animation state is checked through the name of the sprite currently shown.
        /// </summary>
        static string Sprite(Component c) => c.GetComponent<SpriteRenderer>().sprite.name;

        [Fact]
        public void RecruitsAndFlagsAnimateFrameByFrameAndAMovePlaysTheMoveAnimation()
        {
            Commands input = World(1);
            Recruit soldier = Soldier;
            FlagAnimatorController flag = soldier.regiment.flagPole;
            var endTurn = Aoiti.UI.UIManager.main.EndTurnButton.image;
            // Every sprite name shown over 120 frames is collected, so each two-frame loop must
            // reach both of its frames within that time; names beyond the expected ones are
            // allowed.
            var seen = new System.Collections.Generic.HashSet<string>();
            for (int i = 0; i < 120; i++)
            {
                Engine.Frame();
                seen.UnionWith(new[] { Sprite(soldier), Sprite(flag), endTurn.sprite.name });
            }
            Assert.Subset(seen, new System.Collections.Generic.HashSet<string> { "Soldier idle 0", "Soldier idle 1", "flag of Castile", "flag of Castile waving", "End turn idle 0", "End turn idle 1" });

            // Selecting the soldier and right-clicking the diagonal cell orders a move, and the
            // move frames must show at once, before any frames pass.
            input.Run("cell 32 8");
            input.Run("cell 33 9 right");
            Assert.StartsWith("Soldier move", Sprite(soldier));
            // After waiting, the regiment stands on the target cell and has gone back to idle.
            input.Run("wait");
            Assert.Equal(new Vector3Int(33, 9, 0), soldier.regiment.locatedCell);
            Assert.StartsWith("Soldier idle", Sprite(soldier));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void AnAttackLungesAtItsTargetFiresItsEffectAndSoundAndThenReturnsToIdle()
        {
            World(2);
            Recruit soldier = Soldier;
            // The target (33, 8) lies one column right of (32, 8), so the lunge appears as a
            // positive x offset from this rest position.
            Vector3 rest = soldier.transform.localPosition;
            int played = AudioSource.played.Count;
            float furthest = 0;
            // Animate is called directly with no regiment on the target cell, and its first attack
            // frame must show without a frame step.
            soldier.animationController.Animate(RecruitAction.attack, new Vector3Int(33, 8, 0));
            Assert.Equal("Soldier attack 0", Sprite(soldier));
            // Only the largest offset over 15 frames is kept, because the lunge moves out and back
            // again.
            for (int i = 0; i < 15; i++)
            {
                Engine.Frame();
                furthest = Mathf.Max(furthest, soldier.transform.localPosition.x - rest.x);
            }
            Assert.True(furthest > 0.1f, "the attack state's LerpAnimationBehaviour moves the recruit towards the target");
            Assert.Contains("fire", soldier.GetComponentInChildren<VisualEffect>().calls);
            // Skip(played) limits the check to requests made after the attack began, and the
            // source must be a child of the soldier.
            Assert.Contains(AudioSource.played.Skip(played), p => p.source.transform.parent == soldier.transform && p.clip.name.StartsWith("musket shot"));

            // After 20 more frames the recruit has to be back exactly at rest, not merely near it.
            Engine.Frames(20);
            Assert.StartsWith("Soldier idle", Sprite(soldier));
            Assert.Equal(rest, soldier.transform.localPosition);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void ARangedAttackOnARegimentKeepsFiringUntilTheAttackersNextTurnBegins()
        {
            Commands input = World(15);
            Recruit soldier = Soldier;
            // Marking the soldier type as not melee makes the attack take the ranged path.
            Content.soldier.isMelee = false;
            // Unlike the plain attack test, a real English regiment stands on the target cell.
            EnglishSoldierAt(new Vector3Int(33, 8, 0));
            soldier.animationController.Animate(RecruitAction.attack, new Vector3Int(33, 8, 0));
            Engine.Frames(60);
            // A loop count above one after 60 frames shows that the attack repeated instead of
            // playing once.
            Assert.True(soldier.animationController.spriteController.loopCount > 1);
            Assert.StartsWith("Soldier attack", Sprite(soldier));

            // Ending the turn and waiting lets play pass round until Castile's turn begins, and
            // only then does the sprite return to idle.
            input.Run("key KeypadEnter");
            input.Run("wait");

            Assert.StartsWith("Soldier idle", Sprite(soldier));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void MusicFollowsTheSceneAndTheMenuMutesIt()
        {
            // This test boots the host itself instead of calling World because it needs the main
            // menu scene.
            Engine.Reset();
            Host.Boot(3);
            SceneManager.LoadSceneNow(Scenes.MainMenuIndex);
            // Two frames give the menu time to request its theme before the first check.
            Engine.Frames(2);
            var input = new Commands(new StringWriter());
            Assert.Equal(Content.menuTheme, AudioSource.played.Last().clip);

            // Mute is pressed in the menu before the tutorial loads, so the sea track that starts
            // after 150 frames must already be muted.
            input.Run("click Canvas/Main menu/Mute");
            input.Run("click Canvas/Main menu/Tutorial");
            Engine.Frames(150);

            AudioSource.PlayRequest last = AudioSource.played.Last();
            Assert.Contains(last.clip, new[] { Content.calmSeas, Content.openWaters });
            Assert.True(last.mute);

            // Back in the menu, the menu theme plays again, and a second Mute press clears mute on
            // the source of the last request.
            Aoiti.UI.UIManager.main.LoadMainMenu();
            Engine.Frames(150);
            Assert.Equal(Content.menuTheme, AudioSource.played.Last().clip);
            input.Run("click Canvas/Main menu/Mute");
            Assert.False(AudioSource.played.Last().source.mute);
            // Reloading scenes must not leave a second MusicManager behind.
            Assert.Single(Object.FindObjectsOfType<MusicManager>());
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void SelectingATownPlaysItsResidentsAmbienceForAWhile()
        {
            Commands input = World(4);
            int played = AudioSource.played.Count;

            // (31, 8) is Toledo's cell.
            input.Run("cell 31 8");

            // Selecting the town makes exactly one new request, the market chatter.
            Assert.Equal(new[] { Content.marketChatter }, AudioSource.played.Skip(played).Select(p => p.clip));
            AudioSource source = AudioSource.played.Last().source;
            Assert.True(source.isPlaying);
            // 240 frames later the same source has stopped, so the ambience is limited in time.
            Engine.Frames(240);
            Assert.False(source.isPlaying);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void SelectingOwnRegimentSpeaksAVoiceLineOnce()
        {
            Commands input = World(5);
            int played = AudioSource.played.Count;

            input.Run("cell 32 8");
            // Ten more frames pass to show that the line is not repeated.
            Engine.Frames(10);

            AudioSource.PlayRequest line = Assert.Single(AudioSource.played.Skip(played));
            Assert.Contains(line.clip, Content.unitSpeech.clips);
            Assert.True(line.oneShot);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void EffectsArePlacedForTheirEventAndHiddenByTheCycleEnds()
        {
            World(6);
            GameManager game = GameManager.main;
            // Only the effect parented to the VFX manager is taken, and it must have been
            // reinitialised before it received the event name.
            VFXManager.PlaceVFX(VFXManager.VFXEvent.BulletSpray, new Vector3(3, 4, 0));
            VisualEffect effect = Object.FindObjectsOfType<VisualEffect>().Single(e => e.transform.parent == VFXManager.main.transform);
            Assert.Equal(new[] { "Reinit", "BulletSpray" }, effect.calls);

            // Each faction is activated twice, so two full cycles pass.
            for (int i = 0; i < 2 * game.allFactions.Count; i++)
            {
                game.ActivateNextFaction();
            }

            Assert.False(effect.gameObject.activeSelf);
            // The custom effect is inactive as loaded and becomes active once its intensity is set
            // to 0.5.
            Assert.False(Content.customEffect.IsActive());
            Content.customEffect.intensity.value = 0.5f;
            Assert.True(Content.customEffect.IsActive());
        }

        [Fact]
        public void TheOwnershipCheckSendsAPiratePartyToSeaForTheFreeState()
        {
            World(7);
            GameManager game = GameManager.main;
            // The template regiment sits inactive under the NetworkSessionMetrics object, so the
            // search includes inactive children.
            Regiment template = Object.FindObjectOfType<NetworkSessionMetrics>().GetComponentInChildren<Regiment>(true);
            Vector3Int templateCell = template.locatedCell;
            // Cycles stop at the first one that spawns the party, with a limit of 30 cycles;
            // Single below then fails if none appeared.
            for (int cycle = 0; cycle < 30 && !Party.allParties.Any(p => p.name == "Pirate party(Clone)"); cycle++)
            {
                for (int i = 0; i < game.allFactions.Count; i++)
                {
                    game.ActivateNextFaction();
                }
            }

            Party pirates = Party.allParties.Single(p => p.name == "Pirate party(Clone)");
            Assert.Equal(Scenes.freeState, pirates.faction);
            Regiment regiment = pirates.regiments.Single();
            // The spawned regiment starts on a sea cell, and after two frames its transform
            // matches that cell.
            Assert.False(Map.main.IsLand(regiment.locatedCell));
            Engine.Frames(2);
            Assert.Equal(Map.main.CellToWorld(regiment.locatedCell), regiment.transform.position);
            Assert.Equal(3, regiment.recruits.Length);
            // The template keeps its cell and stays inactive, so the pirate party is a copy of it.
            Assert.Equal(templateCell, template.locatedCell);
            Assert.False(template.gameObject.activeInHierarchy);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheDebugInfoShowsTheVersionAndTheFrameRate()
        {
            World(8);
            var output = new StringWriter();
            // 70 frames pass before the text is read, so the frame rate counter has a value to
            // show.
            Engine.Frames(70);
            new Commands(output).Run("texts Canvas/Debug info");
            Assert.Contains("Version: " + Application.version + " (Steam)", output.ToString());
            Assert.Matches(@"FPS: FPS: \d+", output.ToString());
        }

        [Fact]
        public void TheTownSelectorTakesOnlyTheLocalPlayersTownUnderTheClick()
        {
            Commands input = World(9);
            input.Run("active Debug tools/Select town on");
            input.Run("cell 31 8");
            // Clicking Toledo selects the local player's capital.
            Assert.Equal(Scenes.demoFaction.CapitalTown, TestSelectTown.main.selectedTown);
            // A click on a cell with no town of the local player clears the selection instead of
            // keeping Toledo.
            input.Run("cell 10 9");
            Assert.Null(TestSelectTown.main.selectedTown);
        }

        [Fact]
        public void DraggingOnePartyOntoAnotherFusesThemAndARightClickDropsTheRegimentAgain()
        {
            Commands input = World(10);
            Faction castile = Scenes.demoFaction;
            Regiment first = Soldier.regiment;
            Recruit recruit = Recruit.NewRecruit(Content.soldier, castile.CapitalTown, true);
            Regiment second = Regiment.CreateRegiment(Party.CreateParty(castile), new Vector3Int(33, 8, 0), new[] { recruit });
            // Perception is recalculated so Castile knows about the new regiment before any tool
            // acts on it.
            castile.perceptedMap.CalculateRegimentPerception();
            Engine.Frames(2);
            Assert.Equal(2, castile.parties.Count());

            input.Run("active Debug tools/Fuse parties on");
            // The second regiment is dragged onto the first with the right button, which merges it
            // into the first regiment's party.
            input.Run("mapdrag 33 8 32 8 right");
            Assert.Equal(first.party, second.party);
            Assert.Single(castile.parties);

            input.Run("active Debug tools/Fuse parties off");
            input.Run("active Debug tools/Drop regiment on");
            // With the drop tool on, a right click on the merged regiment's cell splits it into
            // its own party again.
            input.Run("cell 33 8 right");
            Assert.NotEqual(first.party, second.party);
            Assert.Equal(2, castile.parties.Count());
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void ThePlantingSurveyPaintsTheLandThatMeetsTheThresholds()
        {
            Commands input = World(11);
            var tool = Object.FindObjectOfType<testPlantingConditions>();
            input.Run("button Debug tools/Planting conditions RepaintForThresholds");
            Tilemap survey = tool.surveymap;
            // Painted cells are found by exact colour, and every one of them must be land.
            var painted = Map.main.allCellPositions.Where(c => survey.GetColor(c) == tool.matchColor).ToList();
            Assert.NotEmpty(painted);
            Assert.All(painted, c => Assert.True(Map.main.IsLand(c)));
            // At least one water cell must stay unpainted, with a colour alpha of zero.
            Assert.Contains(Map.main.allCellPositions, c => !Map.main.IsLand(c) && survey.GetColor(c).a == 0);

            // The second repaint is only checked for running without errors.
            input.Run("button Debug tools/Planting conditions RepaintHFS");
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheStrategyButtonsReportTheSelection()
        {
            Commands input = World(12);
            // The English regiment two cells east of the soldier gives the risk test a nearby
            // enemy, and perception is recalculated so Castile sees it.
            EnglishSoldierAt(new Vector3Int(34, 8, 0));
            Scenes.demoFaction.perceptedMap.CalculateRegimentPerception();
            // Debug output goes to a StringWriter while the buttons run and is handed back to the
            // console before the asserts.
            TextWriter console = Debug.writer;
            var log = new StringWriter();
            Debug.writer = log;
            input.Run("cell 32 8");
            input.Run("button Debug tools/Strategy TestRegimentHelpers");
            input.Run("button Debug tools/Strategy Test_RegimentsWithTrait");
            input.Run("button Debug tools/Strategy TestRiskForSelectedRegiment");
            Debug.writer = console;
            Assert.Contains("GetIdleRegiments -> 1 idle regiments, selected idle = True", log.ToString());
            Assert.Contains("Regiments of local player with trait 'Drilled': 1", log.ToString());
            // The lookahead rejects a risk score printed as 0.000, so the nearby enemy must raise
            // the score.
            Assert.Matches(@"Risk score for selected regiment 'regiment' at \(32, 8, 0\): (?!0\.000)\d", log.ToString());
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheTradeRouteDrawerDrawsTheSelectedMerchantsRoute()
        {
            Commands input = World(13);
            input.Run("cell 32 8");
            // A trade route is built for the selected soldier, and its latest path is set to four
            // cells in a row.
            new Aoiti.Maps.ChainedTradeRoute(Soldier).pathSinceLastUpdate = new System.Collections.Generic.List<Vector3Int> { new Vector3Int(31, 8, 0), new Vector3Int(32, 8, 0), new Vector3Int(33, 8, 0), new Vector3Int(34, 8, 0) };
            int drawn = 0;
            // The counter is attached for one frame only and counts that frame's draws that use
            // the trade route curve material.
            Engine.afterUpdate += Count;
            Engine.Frame();
            Engine.afterUpdate -= Count;
            Assert.True(drawn >= 2);

            void Count() => drawn = Graphics.drawnThisFrame.Count(d => d.material == Aoiti.UI.UIManager.main.TradeRouteCurveHintSpriteMaterial.spriteMaterial);
        }

        [Fact]
        public void TheStartingConditionsFillTheEmptyTownsWithTheirSocialClass()
        {
            Commands input = World(14);
            Town toledo = Scenes.demoFaction.CapitalTown;
            foreach (Recruit r in toledo.allRecruits)
            {
                // DestroyImmediate removes the recruits at once, so the population reads zero
                // before the tool runs.
                Object.DestroyImmediate(r.gameObject);
            }
            Assert.Equal(0, toledo.population);

            // Turning the tool on fills the now empty town with between one and four laborers.
            input.Run("active Debug tools/Starting conditions on");

            Assert.InRange(toledo.population, 1, 4);
            Assert.All(toledo.allRecruits, r => Assert.Equal(Content.laborer, r.type));
            Assert.Empty(Engine.exceptions);
        }
    }
}
