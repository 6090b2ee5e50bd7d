/*
 * Plays unit actions and combat on the scene's world through the host's text commands, and checks
 * the resulting game state rather than printed text. The tests cover movement and action points,
 * melee and ranged attacks, assembling and retiring recruits, party fusing and splitting,
 * action-bar abilities, leveling, healing, seizing a town, teaching and disguise. Start must come
 * first: it loads the world with the test's seed, binds Castile, the second faction as England,
 * Castile's only regiment and its only recruit, then selects him by clicking his cell. EnglishAt
 * puts England's regiment on a cell, Act clicks an ability's action-bar button, and
 * AssembleLaborer turns the first listed town recruit into a new regiment.
 */
using System.IO;
using System.Linq;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;
using GameHost;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Units and combat, played through the host's input on the tutorial world (Castile's soldier next to Toledo).</summary>
    public class UnitTests
    {
        Commands input;
        Faction castile, england;
        Regiment regiment;
        Recruit soldier;

        void Start(int seed)
        {
            TestRun.LoadTheScenesWorld(seed);
            // The writer is never read. These tests assert on objects, not on output.
            input = new Commands(new StringWriter());
            castile = GameManager.main.localPlayer;
            england = GameManager.main.allFactions[1];
            // The Single calls fail unless Castile has exactly one party holding one regiment of
            // one recruit.
            regiment = castile.parties.Single().regiments.Single();
            soldier = regiment.recruits.Single();
            input.Run("wait");
            // Clicking the soldier's own cell selects him. The movement test asserts this, and Act
            // depends on it, since the bar lists the selected regiment's abilities.
            input.Run($"cell {regiment.locatedCell.x} {regiment.locatedCell.y}");
        }

        /// <summary>England's regiment put on the cell, at war with Castile (as a declaration of war leaves them).</summary>
        Regiment EnglishAt(Vector3Int cell, bool war = true)
        {
            // Only Castile's relation toward England is set. The attack check in these tests
            // changes its result when just this side changes.
            if (war)
            {
                castile.relations[england].diplomatic = DiplomaticRelation.AtWar;
            }
            Regiment enemy = england.parties.Single().regiments.Single();
            enemy.locatedCell = cell;
            // Both the logical cell and the transform are moved, so the regiment is where the
            // rules look and where it is drawn. Invoking OnGameStep then runs whatever listens to
            // a game step with the regiment already in place.
            enemy.transform.position = Map.main.CellToWorld(cell);
            GameManager.main.OnGameStep.Invoke();
            return enemy;
        }

        /// <summary>Clicks the action bar's button of the ability (the bar lists the selected regiment's action abilities).</summary>
        void Act(ActionAbility ability, string child = "")
        {
            // One frame first so the bar is built for the current selection. Only buttons named
            // Action button(Clone) are counted, and the index among them becomes the 1-based
            // bracket of the click path: a button at index 2 is clicked as [3]. The optional
            // child, such as /Repeat, clicks a control inside that button.
            input.Run("frames 1");
            var buttons = ActionAbilityManager.main.GetComponentsInChildren<ActionButton>().Where(b => b.name == "Action button(Clone)").ToList();
            int i = buttons.FindIndex(b => b.ability == ability);
            Assert.True(i >= 0, ability.name + " has a button");
            input.Run($"click Canvas/Action bar/Action button(Clone)[{i + 1}]{child}");
            input.Run("wait");
        }

        Regiment AssembleLaborer()
        {
            // Opens the assemble window, ticks the first listed recruit, assembles him, then
            // clicks the HUD button once more.
            input.Run("click Canvas/HUD/Assemble");
            input.Run("click Canvas/Assemble party/Recruits/Recruit(Clone)[1]/Select");
            input.Run("click Canvas/Assemble party/Assemble");
            input.Run("click Canvas/HUD/Assemble");
            // The new regiment is found as the one party regiment that is not the soldier's.
            // Single fails if any party holds more than one regiment or if more than one new
            // regiment exists.
            return castile.parties.Select(p => p.regiments.Single()).Single(r => r != regiment);
        }

        [Fact]
        public void TheSelectedSoldierMovesToTheRightClickedCellAndSpendsActionPoints()
        {
            Start(71);
            Assert.Equal(regiment, TestMoveArmy.main.selectedRegiment);
            int ap = soldier.remainingActionPoints;
            // Hovering 32,9 for 60 frames must keep the floating AP-cost text shown. The
            // right-click then moves him there and lowers his action points.
            input.Run("hover 32 9");
            input.Run("frames 60");
            Assert.True(UIManager.main.PersistentFloatingPrefabText.gameObject.activeSelf, "the AP cost stays while hovered");
            input.Run("cell 32 9 right");
            input.Run("wait");

            Assert.Equal(new Vector3Int(32, 9, 0), regiment.locatedCell);
            Assert.True(soldier.remainingActionPoints < ap);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void AttackingAnEnemyShowsTheBattleIndicatorDamagesBothAndLogsIt()
        {
            Start(73);
            // England's regiment goes to 33,8 at war. Hovering that cell for 40 frames must show
            // both the battle indicator and its arrow.
            Regiment enemy = EnglishAt(new Vector3Int(33, 8, 0));
            Recruit defender = enemy.recruits.Single();
            input.Run("hover 33 8");
            input.Run("frames 40");
            Assert.True(Object.FindObjectOfType<BattleIndicator>(true).gameObject.activeSelf);
            Assert.True(Object.FindObjectOfType<BattleArrow>(true).gameObject.activeSelf);

            input.Run("cell 33 8 right");
            input.Run("wait");

            // Melee damages both sides from 100 hitpoints and spends every action point. It gives
            // 2 experience and the Battle-scarred trait. Castile's dmgInflictedThisTurn, read
            // through Serialized.Get, equals 100 minus the defender's remaining hitpoints.
            Assert.True(defender.remainingHitpoints < 100 && soldier.remainingHitpoints < 100);
            Assert.Equal(0, soldier.remainingActionPoints);
            Assert.Equal(2f, soldier.experience);
            Assert.Contains(Content.battleScarred, soldier.allTraits);
            Assert.Equal(100 - defender.remainingHitpoints, (int)Serialized.Get(castile.statManager, "dmgInflictedThisTurn"));
            Assert.Contains("damage to English units", EventReporterText.main.text);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void AttackRestsOnWarAndTheAttackersOwnStrength()
        {
            Start(74);
            Regiment enemy = EnglishAt(new Vector3Int(33, 8, 0), war: false);
            Recruit defender = enemy.recruits.Single();
            // Without war the check carries the atPeace flag, and after setting war it carries
            // attackable. The strength is then 30 plus the charge bonus, with penalty starting at
            // -50 and bonus at 0, both passed by reference.
            Assert.True(AttackCommand.AttackCheck(regiment, enemy).HasFlag(AttackCommand.AttackState.atPeace));
            castile.relations[england].diplomatic = DiplomaticRelation.AtWar;
            Assert.True(AttackCommand.AttackCheck(regiment, enemy).HasFlag(AttackCommand.AttackState.attackable));

            int penalty = -50, bonus = 0;
            Assert.Equal(30 + Content.charge.damageBonus, AttackCommand.CalculateMeleeStrength(soldier, defender, ref penalty, ref bonus));
        }

        [Fact]
        public void ACrossbowmanShootsTheEnemyNextToHimWithoutBlowBack()
        {
            Start(83);
            // The first town recruit, converted to a crossbowman, is assembled into his own
            // regiment. The enemy goes on a land neighbour of that regiment that is not among the
            // soldier's cells listed by Neighbours(true, true), so only the crossbowman is beside
            // him.
            Recruit crossbowman = castile.CapitalTown.allRecruits.First().ConvertTo(Content.crossbowman); // as Drill's recruitment trains him
            input.Run("click Canvas/HUD/Assemble");
            input.Run("click Canvas/Assemble party/Recruits/Recruit(Clone)[1]/Select");
            input.Run("click Canvas/Assemble party/Assemble");
            Vector3Int at = crossbowman.regiment.locatedCell;
            Recruit defender = EnglishAt(at.Neighbours().First(c => !regiment.locatedCell.Neighbours(true, true).Contains(c) && Map.main.IsLand(c))).recruits.Single();
            input.Run("key KeypadPlus");
            input.Run($"hover {defender.regiment.locatedCell.x} {defender.regiment.locatedCell.y}");
            input.Run("frames 40");
            // The indicator's sprite, read through Serialized.Get, must be named ranged. After the
            // attack the defender is hurt while the crossbowman keeps 100 hitpoints.
            Assert.Equal("ranged", ((SpriteRenderer)Serialized.Get(Object.FindObjectOfType<BattleIndicator>(true), "attackTypeIndicatorSpriteRenderer")).sprite.name);

            input.Run($"cell {defender.regiment.locatedCell.x} {defender.regiment.locatedCell.y} right");
            input.Run("wait");
            Assert.True(defender.remainingHitpoints < 100);
            Assert.Equal(100, crossbowman.remainingHitpoints);
            Assert.Contains("damage to English units", EventReporterText.main.text);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheAssembleButtonRefusesWithNothingTickedAndAssemblesTheTicked()
        {
            Start(84);
            // Assemble with nothing ticked leaves Castile with its single party. Ticking recruits
            // 1 and 2 then makes a new regiment of exactly two.
            input.Run("click Canvas/HUD/Assemble");
            input.Run("click Canvas/Assemble party/Assemble");
            Assert.Single(castile.parties);

            input.Run("click Canvas/Assemble party/Recruits/Recruit(Clone)[1]/Select");
            input.Run("click Canvas/Assemble party/Recruits/Recruit(Clone)[2]/Select");
            input.Run("click Canvas/Assemble party/Assemble");
            Assert.Equal(2, castile.parties.Select(p => p.regiments.Single()).Single(r => r != regiment).recruits.Length);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void AssembledLaborersFuseIntoTheSoldiersPartyAndSplitOff()
        {
            Start(75);
            // Assembling one laborer lowers the population by one and places his regiment on the
            // capital's cell. Three right-clicks on that cell then march the soldier in, fuse the
            // two into one party, and split them back into two parties.
            int population = castile.CapitalTown.population;
            Regiment laborers = AssembleLaborer();
            Assert.Equal(population - 1, castile.CapitalTown.population);
            Assert.Equal(castile.CapitalTown.locatedCell, laborers.locatedCell);

            input.Run($"cell {laborers.locatedCell.x} {laborers.locatedCell.y} right"); // the soldier marches into the town,
            input.Run("wait");
            Assert.Equal(laborers.locatedCell, regiment.locatedCell);
            input.Run($"cell {laborers.locatedCell.x} {laborers.locatedCell.y} right"); // where he sees the laborers
            input.Run("wait");
            Assert.Equal(regiment.party, laborers.party);

            input.Run($"cell {laborers.locatedCell.x} {laborers.locatedCell.y} right");
            input.Run("wait");
            Assert.NotEqual(regiment.party, laborers.party);
            Assert.Equal(2, castile.parties.Count());
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void RetiringFromTheWindowReturnsTheRecruitToLabor()
        {
            Start(76);
            // With trainExplorer queued, every faction is activated once, allFactions.Count times,
            // so the round reaches the town's recruitment. index is the explorer's place among
            // assemblable recruits, and it is clicked as index plus one.
            castile.CapitalTown.queuedRecruitment = Content.trainExplorer;
            for (int i = 0; i < GameManager.main.allFactions.Count; i++)
            {
                GameManager.main.ActivateNextFaction();
            }
            int index = castile.CapitalTown.allRecruits.Where(r => r.type.isAssemblable).ToList().FindIndex(r => r.type == Content.explorer);
            input.Run("click Canvas/HUD/Assemble");
            input.Run("frames 1");
            input.Run($"click Canvas/Assemble party/Recruits/Recruit(Clone)[{index + 1}]/Select");
            input.Run("click Canvas/Assemble party/Retire");
            // Retire asks for confirmation. Choosing Button(Clone) keeps the explorer, and
            // choosing Button afterwards leaves no recruit of explorer type in the town.
            input.Run("click Canvas/Modal window/Base/Buttons/Button(Clone)");
            Assert.Contains(Content.explorer, castile.CapitalTown.allRecruits.Select(r => r.type));
            input.Run("click Canvas/Assemble party/Retire");
            input.Run("click Canvas/Modal window/Base/Buttons/Button");
            Assert.DoesNotContain(Content.explorer, castile.CapitalTown.allRecruits.Select(r => r.type));
        }

        [Fact]
        public void TheActionBarQueuesTheClickedActionAndItsToggleAutomatesIt()
        {
            Start(77);
            input.Run("frames 1");
            // Labels come from the selected soldier's abilities. At full health, Heal carries its
            // no-need text.
            var labels = ActionAbilityManager.main.GetComponentsInChildren<ActionButton>().Select(b => b.text.text).ToList();
            Assert.Contains(labels, l => l.StartsWith("Heal") && l.Contains("No need to heal"));
            Assert.Contains(labels, l => l.StartsWith("Study tactics"));

            // Study spends every action point for 5 experience. Act with /Repeat clicks Heal's
            // repeat toggle, which adds heal to the regiment's automated abilities.
            Act(Content.study);
            Assert.Equal(5f, soldier.experience);
            Assert.Equal(0, soldier.remainingActionPoints);

            Act(Content.heal, "/Repeat");
            Assert.Contains(Content.heal, regiment.AutomatedActionAbilities);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void LevelingUpChoosesAnUpgradeInTheUpgradeWindow()
        {
            Start(78);
            // Study then level up opens the upgrade window. Picking the first depth 0 option gives
            // Sergeant and one upgrade, and raises the warehouse's books plus artworks by exactly
            // one.
            int goods = castile.warehouse[Content.book] + castile.warehouse[Content.artwork];
            Act(Content.study);
            Act(Content.levelUp);
            Assert.True(UIManager.main.upgradeWindow.modalBase.activeSelf);

            input.Run("click Canvas/Upgrade window/Base/Depth 0/Option(Clone)");
            input.Run("wait");

            Assert.Contains(Content.sergeant, soldier.allTraits);
            Assert.Equal(1, soldier.upgrades);
            Assert.Equal(goods + 1, castile.warehouse[Content.book] + castile.warehouse[Content.artwork]);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void HealingRestoresHitpointsForTheRemainingActionPoints()
        {
            Start(79);
            // From 50 hitpoints, healing raises them and spends the remaining action points.
            soldier.remainingHitpoints = 50;
            Act(Content.heal);
            Assert.True(soldier.remainingHitpoints > 50);
            Assert.Equal(0, soldier.remainingActionPoints);
        }

        [Fact]
        public void RetiringNextToAnOwnTownSettlesTheSoldierThereWithItsDrill()
        {
            Start(80);
            // Retiring beside Toledo leaves Castile with no party. The soldier joins the capital's
            // recruits and keeps Drilled.
            Act(Content.retire);
            Assert.Empty(castile.parties);
            Assert.Contains(soldier, castile.CapitalTown.allRecruits);
            Assert.Contains(Content.drilled, soldier.allTraits);
        }

        [Fact]
        public void SeizingAnEnemyTownBrawlsAndTakesIt()
        {
            Start(81);
            castile.relations[england].diplomatic = DiplomaticRelation.AtWar;
            Town london = england.CapitalTown;
            // At war, the soldier is put straight on London's cell and the map calculations are
            // rerun for the cell set by hand. Seizing then gives London to Castile, moves
            // England's capital elsewhere, spends every action point and grants
            // experienceOnSuccess.
            regiment.locatedCell = london.locatedCell;
            TestMoveArmy.RunMapCalculations();
            Act(Content.seizeControl);
            Assert.Equal(castile, london.ownerFaction);
            Assert.NotEqual(london, england.CapitalTown);
            Assert.Equal(0, soldier.remainingActionPoints);
            Assert.Equal(Content.seizeControl.experienceOnSuccess, soldier.experience);
        }

        [Fact]
        public void DisguiseAndTeachingNeedALaborerNearby()
        {
            Start(82);
            Regiment laborers = AssembleLaborer();
            // A turn end and a fresh click on the soldier's cell come before the actions. Teaching
            // gives the laborer Drilled, and disguise sets the soldier's disguiseType to laborer.
            input.Run("key KeypadEnter"); // the next turn: the soldier sees the laborers beside him
            input.Run("wait");
            input.Run($"cell {regiment.locatedCell.x} {regiment.locatedCell.y}");
            Act(Content.teachDrill);
            Assert.Contains(Content.drilled, laborers.recruits.Single().allTraits);

            Act(Content.disguise);
            Assert.Equal(Content.laborer, soldier.disguiseType);
            Assert.Empty(Engine.exceptions);
        }
    }
}
