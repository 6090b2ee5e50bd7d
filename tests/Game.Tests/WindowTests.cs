/*
 * Opens the game's windows through the host's text commands and checks what they show and what
 * clicking, setting values and keys change. It covers the Book's pages, town panel, armies list,
 * population, logistics and statistics windows, map labels, game menu, options, encyclopedia and
 * diplomatic dialogs. Each test starts with Tutorial, which resets and boots the host with a seed,
 * wipes PlayerPrefs and either loads the game scene directly or launches a new game from the main
 * menu. Run returns only its own commands' printed text, Page opens the Book on one tab, and Click
 * sends a pointer click to a component found by code. Most tests end with NoExceptions.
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
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The Book and the HUD windows in the scene's world (the tutorial's: Toledo, Castile's capital of
    /// four laborers, and a Castilian soldier beside it), opened and read as the player does through the host's input.</summary>
    public class WindowTests
    {
        /// <summary>
        /// Shared output sink. Run clears it at the start of each batch.
        /// </summary>
        readonly StringWriter screen = new StringWriter();
        Commands input;
        GameManager game;
        Faction castile;

        /// <summary>The scene's world, or a new game as Castile (whose starting techs give it productions).</summary>
        void Tutorial(int seed, bool newGame = false)
        {
            // Must start every test, because it assigns input, game and castile, which the helpers
            // and assertions use.
            Engine.Reset();
            Host.Boot(seed);
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "window-tests");
            PlayerPrefs.DeleteAll();
            input = new Commands(screen);
            // START_NEW_GAME is static, so it is set to false on every call rather than left from
            // an earlier test.
            NewGameSetup.START_NEW_GAME = false;
            SceneManager.LoadSceneNow(newGame ? Scenes.MainMenuIndex : Scenes.GameIndex);
            Engine.Frames(2);
            if (newGame)
            {
                // With newGame, the game comes from the menu's New game screen with its default
                // nation, as Castile.
                Run("click Canvas/Main menu/New game", "click Canvas/New game/Nation/Next", "click Canvas/New game/Launch", "wait");
            }
            game = GameManager.main;
            castile = game.localPlayer;
        }

        /// <summary>What the screen shows after the commands.</summary>
        string Run(params string[] commands)
        {
            screen.GetStringBuilder().Clear();
            foreach (string command in commands)
            {
                input.Run(command);
            }
            return screen.ToString();
        }

        /// <summary>
        /// Opens the Book, switches to the tab, waits 30 frames, then prints the open page's texts.
        /// The result holds the page's texts plus anything the two clicks printed.
        /// </summary>
        string Page(string tab) => Run("click Canvas/HUD/Book", $"click Canvas/Book/Tabs/{tab}", "frames 30", "texts Canvas/Book/Open page");

        /// <summary>
        /// KeypadEnter ends the turn, and wait lets the turn finish before the next command.
        /// </summary>
        void EndTurn() => Run("key KeypadEnter", "wait");

        [Fact]
        public void TheBookFlipsToAPageByItsTabAndTheTownsPageShowsEachTownsHarvestSupplyAndNeeds()
        {
            Tutorial(131);
            Town toledo = castile.CapitalTown;
            // Toledo's harvest is read from the town itself to compare against the page.
            toledo.GetHarvests(out var harvests);

            string page = Page("Towns");

            Assert.Equal("Towns", Book_Manager.main.titleText.text);
            Assert.Contains("Towns/Rows/Town(Clone)/Name: Toledo", page);
            // Carriage returns are stripped so this multi-line match of the grain row, whose child
            // lines are indented by two spaces, holds with either line ending.
            Assert.Contains($"Harvest(Clone)/Resource: [grain]\n  Towns/Rows/Town(Clone)/Harvests/Harvest(Clone)/Sites: 1\n  Towns/Rows/Town(Clone)/Harvests/Harvest(Clone)/Harvested: {harvests[Content.grain].harvested}", page.Replace("\r", ""));
            Assert.Contains($"Towns/Rows/Town(Clone)/Population: {toledo.population}", page);
            Assert.Contains($"Towns/Needs/Meal: {toledo.allRecruits.Count()}", page);
            // A new tab replaces the page, so no Towns rows remain. After closing, the open page
            // has no text.
            page = Run("click Canvas/Book/Tabs/Scoreboard", "frames 30", "texts Canvas/Book/Open page");
            Assert.Contains("Scoreboard/Score(Clone)/Flag: [flag of Castile]", page);
            Assert.DoesNotContain("Towns/", page);
            Assert.Contains("(no text)", Run("click Canvas/Book/Close", "frames 30", "texts Canvas/Book/Open page"));
            NoExceptions();
        }

        [Fact]
        public void TheTownRecruitsPageSelectsATownAndTheArmyPageGoesToAUnit()
        {
            Tutorial(132);
            Regiment regiment = castile.parties.Single().regiments.Single();

            // Toledo lists population 4. Clicking its row marks it selected and sets the static
            // selectedTown. Go to unit on the soldier's Army row selects his regiment.
            Assert.Contains("Town recruits/Town(Clone)/Population: 4", Page("Town recruits"));
            Assert.Contains("Town(Clone)/Selected: [selected]", Run("click Canvas/Book/Open page/Town recruits/Town(Clone)", "texts Canvas/Book/Open page"));
            Assert.Equal(castile.CapitalTown, Book_TownRecruitsView.selectedTown);
            Assert.Contains("Army/Recruit(Clone)/Traits/Trait(Clone): [Drilled]", Page("Army"));
            Run("click Canvas/Book/Open page/Army/Recruit(Clone)/Go to unit");

            Assert.Equal(regiment, TestMoveArmy.main.selectedRegiment);
            NoExceptions();
        }

        [Fact]
        public void TheProductionsPageAndTheIndustryWindowQueueAProductionThePageFiltersAndSetsTheAutomationAndTheLaborViewCountsIt()
        {
            Tutorial(133, newGame: true);
            Page("Productions");
            var rows = Object.FindObjectsOfType<ProductionInfoUI>();
            ProductionInfoUI beverage = rows.Single(r => r.production == Content.brewBeverage);

            // Up on Brew beverage queues one. The count label reads 1, and the Labor row shows
            // brewBeverage's laborCost as employed.
            Click(beverage.upButton);

            Assert.Equal(1, castile.CountInProductionQueue(Content.brewBeverage));
            Assert.Equal("1", beverage.productionCountText.text);
            Assert.Contains($"Employed: {Content.brewBeverage.laborCost}", Run("texts Canvas/Book/Open page/Productions/Labor"));
            // The meal filter leaves bakeMeal as the only row. The automation slider writes 0.5
            // straight into automatedLaborFraction.
            Run("click Canvas/Book/Open page/Productions/Filter/meal");
            Assert.Equal(new[] { Content.bakeMeal }, Object.FindObjectsOfType<ProductionInfoUI>().Select(r => r.production));
            Run("set Canvas/Book/Open page/Productions/Automation/Labor fraction = 0.5");
            Assert.Equal(0.5f, castile.automatedLaborFraction);

            Run("click Canvas/Book/Close", "key I");
            ProductionInfoUI industryRow = Object.FindObjectsOfType<ProductionInfoUI>().Single(r => r.production == Content.brewBeverage);
            Assert.Equal("2", industryRow.inputTexts[0].text);
            Click(industryRow.upButton);
            Assert.Equal(2, castile.CountInProductionQueue(Content.brewBeverage));
            Assert.Equal("4", industryRow.inputTexts[0].text);
            NoExceptions();
        }

        [Fact]
        public void TheWarehouseShowsAndSelectsAResourceAndTheSeediaryCluesPaintTheCellsMatchingTheGuess()
        {
            Tutorial(134);
            Page("Warehouse");
            // The grain row's label equals the stored grain. Clicking it makes grain the warehouse
            // selection and enables its selection graphic.
            ResourceInfoUI grain = Object.FindObjectsOfType<ResourceInfoUI>().Single(r => r.resourceType == Content.grain);
            Assert.Equal($"{castile.warehouse[Content.grain]}", grain.warehouseContentLabel.text);
            Click(grain);
            Assert.Equal(Content.grain, Object.FindObjectOfType<Book_WarehouseUI>().selection);
            Assert.True(grain.selectionGraphic.enabled);

            Page("Seediary");
            // Choosing sugar and setting humidity 0 10 stores the limits 0 to 10 as Castile's
            // guess. The Highlighter tilemap gets a match tile on at least one cell and a mismatch
            // tile on every cell Castile does not own.
            Run("click Canvas/Book/Open page/Seediary/Resources/sugar", "set Canvas/Book/Open page/Seediary/Humidity = 0 10");

            Assert.Equal(new Vector2Int(0, 10), castile.predictedReplantationConditions[Content.sugar].humidityLimits);
            var highlighter = Map.main.transform.Find("Highlighter").GetComponent<UnityEngine.Tilemaps.Tilemap>();
            Assert.Contains(Map.main.allCellPositions, c => highlighter.GetTile(c) == Content.seediaryMatch);
            Assert.All(Map.main.allCellPositions.Where(c => Map.main.GetCellOwnerFaction(c) != castile), c => Assert.Equal(Content.seediaryMismatch, highlighter.GetTile(c)));
            NoExceptions();
        }

        [Fact]
        public void TheEventsPageLogsTheTurnsAndTheScoreboardRanksTheNations()
        {
            Tutorial(135);
            EndTurn();

            // After one turn, the Events log holds the date framed by six underscores on each
            // side. The scoreboard lists every playable nation's noun and score.
            Assert.Contains($"Events/Log: ______{game.date.ToRawString()}______", Page("Events"));
            string scores = Page("Scoreboard");
            foreach (Faction nation in Scenes.playableFactions)
            {
                Assert.Contains($"Score(Clone): ({nation.naming.noun})", scores);
                Assert.Contains($"Score(Clone)/Score: {nation.score}", scores);
            }
            NoExceptions();
        }

        [Fact]
        public void TheTownPanelShowsTheCitizensRenamesTheTownAndAssemblesTheChosenCitizens()
        {
            Tutorial(136);
            Town toledo = castile.CapitalTown;
            EndTurn();

            // Clicking Toledo's map label selects it and opens the panel, which names every
            // citizen as a Laborer. The first influence row shows the nation with the largest
            // influence value, and the portrait's hue is nonzero.
            string panel = Run("click Grid/Towns/Toledo/Label", "texts Canvas/Town panel");

            Assert.Equal(toledo, TestMoveArmy.main.selectedTown);
            foreach (Recruit citizen in toledo.allRecruits)
            {
                Assert.Contains($"Name: {citizen.personalFirstName} {citizen.personalLastName} - Laborer", panel);
            }
            Assert.Contains($"City/Influences/Influence 1/Nation: {toledo.influences.OrderByDescending(i => i.Value).First().Key.naming.noun}", panel);
            Assert.NotEqual(0f, Object.FindObjectOfType<PortraitImage>().material.GetFloat("_hue01"));
            // Setting the name field renames the town itself. Ticking two citizens shows Count:
            // 2/3, and assembling them gives a second party and takes Toledo from 4 to 2.
            Run("set Canvas/Town panel/City/Name = Nueva Toledo");
            Assert.Equal("Nueva Toledo", toledo.name);
            Assert.Contains("Count: 2/3", Run("click Canvas/Town panel/Citizens/Citizen(Clone)[1]", "click Canvas/Town panel/Citizens/Citizen(Clone)[2]", "texts Canvas/Town panel/Assemble"));
            Run("click Canvas/Town panel/Assemble");
            Assert.Equal(2, castile.parties.Count());
            Assert.Equal(2, toledo.population);
            NoExceptions();
        }

        [Fact]
        public void TheArmiesListSelectsARegimentWhoseCardsShowItsRecruitsAndOneSpeaksAndTheListSlidesAway()
        {
            Tutorial(137);
            Regiment regiment = castile.parties.Single().regiments.Single();
            Recruit soldier = regiment.recruits.Single();

            Run("click Canvas/Armies/Regiments/Regiment(Clone)");
            string cards = Run("frames 2", "texts Canvas/Regiment panel");

            Assert.Equal(regiment, TestMoveArmy.main.selectedRegiment);
            Assert.Contains($"Recruit(Clone)/HP: {soldier.remainingHitpoints}", cards);
            Assert.Contains($"Recruit(Clone)/Details/Melee attack: {soldier.meleeStrength}", cards);
            // Speech lines are the clip names after the first ], trimmed: a clip named [a] Hola
            // gives Hola. At least one must appear in a speech bubble on the cards.
            var lines = soldier.allAbilities.OfType<SpeechPassiveAbility>().SelectMany(a => a.clips).Select(c => c.name.Substring(c.name.IndexOf(']') + 1).Trim()).ToList();
            Assert.Contains(lines, line => cards.Contains("Speech bubble/Text: " + line));
            // Show slides the list away. The label then reads armies hidden and ArmiesAnalysisUI
            // is disabled.
            Run("click Canvas/Armies/Show", "frames 30");
            Assert.Contains("Show: [armies hidden]", Run("texts Canvas/Armies"));
            Assert.False(GameObject.Find("Canvas").transform.Find("Armies").GetComponent<ArmiesAnalysisUI>().enabled);
            NoExceptions();
        }

        [Fact]
        public void ThePopulationAndLogisticsWindowsShowTheFactionsTownsAndTheLogisticsRowSetsAPendingLevel()
        {
            Tutorial(138);
            // A second Castilian town at 29,6, and every cell marked visited, come before the turn
            // end. The logistics window, opened with key L, lists the town. Its upgrade button
            // sets a pending change of 1, shown as (+1 on the row.
            Town town = TownsManager.main.CreateNewTownAt(new Vector3Int(29, 6, 0), castile);
            foreach (Vector3Int cell in Map.main.allCellPositions) // the roads to the capital are known
            {
                castile.perceptedMap.visitedMap.Add(cell);
            }
            EndTurn();

            Assert.Contains("Class(Clone)/Count: 4 (0)", Run("key P", "texts Canvas/Windows/Population"));
            Assert.Contains($"Rows/Town(Clone)/Name: {town.name}", Run("key L", "texts Canvas/Windows/Logistics"));
            LogisticsInfoUI row = Object.FindObjectsOfType<LogisticsInfoUI>().Single(r => r.town == town);
            Click(row.upgradeLogisticLevelButton);
            Assert.Equal(1, town.logistics.pendingLogisticLevelChange);
            Assert.Contains("(+1", row.pendingChangeLabel.text);
            NoExceptions();
        }

        [Fact]
        public void TheLogisticsRowMovesTheCameraToTheTown()
        {
            Tutorial(139);
            Camera camera = Camera.main;
            // The camera goes to 20,12 keeping its z. Clicking the capital's row name must bring
            // it, after 30 frames, within 0.01 of the cell centre at that same z.
            Vector3 away = new Vector3(20, 12, camera.transform.position.z), town = castile.CapitalTown.locatedCell.CellToCellCenter();
            camera.transform.position = away;
            Run("key L", "click Canvas/Windows/Logistics/Rows/Town(Clone)/Name", "frames 30");
            Assert.True(Vector3.Distance(camera.transform.position, new Vector3(town.x, town.y, away.z)) < 0.01f);
        }

        [Fact]
        public void TheStatisticsWindowGraphsEachNationsStatAfterTwoTurns()
        {
            Tutorial(140);
            // Two turns fill the stat histories. The window's max equals the largest score across
            // all playable nations' histories, Turn equals the date's turn number, and every
            // nation has a legend item.
            EndTurn();
            EndTurn();

            string window = Run("key G", "texts Canvas/Windows/Statistics");

            Assert.Contains($"Max: {Scenes.playableFactions.SelectMany(f => f.statManager.History).Max(s => s.score)}", window);
            Assert.Contains($"Turn: {game.date.turnNo}", window);
            Assert.All(Scenes.playableFactions, f => Assert.Contains($"Legend/Legend item(Clone)/Name: {f.naming.noun}", window));
            // Picking Item 6: PopCount from the stat dropdown switches the max to the largest
            // popCount across those histories.
            Assert.Contains($"Max: {Scenes.playableFactions.SelectMany(f => f.statManager.History).Max(s => s.popCount)}", Run("click Canvas/Windows/Statistics/Stat", "click Canvas/Windows/Statistics/Stat/Dropdown List/Item 6: PopCount", "texts Canvas/Windows/Statistics"));
            NoExceptions();
        }

        [Fact]
        public void TownLabelsShowTheTownAndSelectItAndUnitBarsShowTheRecruitsPoints()
        {
            Tutorial(141);
            Town toledo = castile.CapitalTown;
            Recruit soldier = castile.parties.Single().regiments.Single().recruits.Single();
            // Halving the base action points makes the first AP bar 9 wide and hides the second.
            // At 0 points, one frame later, the soldier's sprite is tinted grey at 0.75.
            soldier.remainingActionPoints = soldier.type.baseActionPoints / 2;

            string label = Run("frames 1", "texts Grid/Towns/Toledo/Label");

            Assert.Contains($"Population: {toledo.population}", label);
            Assert.Contains("Capital: [capital]", label);
            Assert.Contains("Traits/Trait(Clone): [Citizen]", label);
            Run("click Grid/Towns/Toledo/Label");
            Assert.Equal(toledo, TestMoveArmy.main.selectedTown);
            var bars = soldier.regiment.GetComponentInChildren<RegimentInfoUI>();
            Assert.Equal(9f, ((RectTransform)bars.transform.Find("AP 1")).sizeDelta.x);
            Assert.False(bars.transform.Find("AP 2").gameObject.activeSelf);
            soldier.remainingActionPoints = 0;
            Run("frames 1");
            Assert.Equal(new Color(0.75f, 0.75f, 0.75f), soldier.renderer.color);
        }

        [Fact]
        public void KeysOpenWindowsEscClosesTheTopmostTooltipsShowAfterAMomentWindowsDragAndTheTutorialArrowBounces()
        {
            // The static tutorial name is set before loading, so the tutorial and its arrow run in
            // the game scene.
            Aoiti.Tutorials.TutorialManager.ACTIVETUTORIALNAME = "Tutorial"; // as the main menu's Tutorial button sets it
            Tutorial(142);
            Transform arrow = GameObject.Find("Canvas").transform.Find("HUD/Tutorial arrow/Arrow");
            float rest = arrow.localPosition.y;

            // Pointing at the HUD button prints its tooltip. Keys P and L open Population and
            // Logistics.
            Assert.Contains("tooltip: Population (P)", Run("point Canvas/HUD/Population"));
            Run("key P", "key L");
            Transform windows = GameObject.Find("Canvas").transform.Find("Windows");
            Assert.True(windows.Find("Population").gameObject.activeSelf && windows.Find("Logistics").gameObject.activeSelf);
            // Escape closes the last opened window, Logistics, first, and Population stays open.
            // Two more presses end with the game menu open.
            Run("key Escape");
            Assert.False(windows.Find("Logistics").gameObject.activeSelf);
            Assert.True(windows.Find("Population").gameObject.activeSelf);
            Run("key Escape", "key Escape");
            Assert.True(windows.Find("Game menu").gameObject.activeSelf);
            Vector3 at = windows.Find("Population").localPosition;
            // After reopening, dragging Population by 40,-20 moves it. By now the arrow has left
            // its starting height.
            Run("key P", "drag Canvas/Windows/Population 40 -20");
            Assert.NotEqual(at, windows.Find("Population").localPosition);
            Assert.NotEqual(rest, arrow.localPosition.y);
        }

        [Fact]
        public void TheGameMenuKeepsItsSettingsInPlayerPrefsForTheNextGame()
        {
            Tutorial(143);
            // Autosave is set to every 2 turns and floating labels turned off, then the player
            // returns to the main menu, confirming with Button. The setting is stored as Autosave
            // 2.
            Run("key Escape", "set Canvas/Windows/Game menu/Settings/Autosave = Every 2 turns", "set Canvas/Windows/Game menu/Settings/Floating town labels = off");
            Run("click Canvas/Windows/Game menu/Options/Main menu", "click Canvas/Modal window/Base/Buttons/Button", "wait");

            Assert.Equal(Scenes.MainMenuIndex, SceneManager.GetActiveScene().buildIndex);
            Assert.Equal(2, PlayerPrefs.GetInt("Autosave"));
            // The statics are overwritten by hand, so the checks after the tutorial loads show
            // they are read back from PlayerPrefs.
            Autosaver.saveFrequency = 4;
            TownInfoUI.RELATIVE_MOVEMENT = true;
            Run("click Canvas/Main menu/Tutorial", "wait");

            Assert.Equal(2, Autosaver.saveFrequency);
            Assert.False(TownInfoUI.RELATIVE_MOVEMENT);
            Assert.Contains("Autosave/Label: Every 2 turns", Run("key Escape", "texts Canvas/Windows/Game menu/Settings"));
            NoExceptions();
        }

        [Fact]
        public void TheOptionsSetScaleVolumeAndFrameCapQuitOnlyWhenConfirmedAndTheLinksOpenTheirPages()
        {
            Tutorial(144);
            Run("key Escape", "set Canvas/Windows/Game menu/Options/UI scale = 1.5", "set Canvas/Windows/Game menu/Options/Sound/Volume = 0.1", "set Canvas/Windows/Game menu/Options/Graphics/Frame cap = 30");

            // UI scale 1.5 gives a scaleFactor of 1.5 times 0.666667. Volume 0.1 must read back as
            // -20 dB on MasterVolume through the mixer found with Serialized.Get, and frame cap 30
            // becomes targetFrameRate 30.
            Assert.Equal(1.5f * 0.666667f, UIManager.main.canvas.scaleFactor);
            var mixer = (UnityEngine.Audio.AudioMixer)Serialized.Get(Object.FindObjectsOfType<MenuOptionController>().Single(o => o.name == "Sound"), "MainMixer");
            Assert.True(mixer.GetFloat("MasterVolume", out float db) && Mathf.Approximately(-20f, db));
            Assert.Equal(30, Application.targetFrameRate);
            Assert.Contains("the browser opens https://imperial-ambitions.fandom.com", Run("click Canvas/Windows/Game menu/Links/Wiki"));
            // Quit asks first. Button(Clone) dismisses the question without quitting, while Button
            // confirms and sets quitRequested.
            Assert.Contains("Base/Text: This will erase current progress. Are you sure?", Run("click Canvas/Windows/Game menu/Options/Quit", "texts Canvas/Modal window"));
            Run("click Canvas/Modal window/Base/Buttons/Button(Clone)", "frames 2");
            Assert.False(Application.quitRequested);
            Run("click Canvas/Windows/Game menu/Options/Quit", "click Canvas/Modal window/Base/Buttons/Button", "frames 2");
            Assert.True(Application.quitRequested);
        }

        [Fact]
        public void TheEncyclopediaOpensAnEntryAndSearchesTheEntries()
        {
            Tutorial(145);
            // Key E opens the encyclopedia, and the Drilled entry shows that trait's info.
            Run("key E", "click Canvas/Windows/Encyclopedia/Contents/Traits/Drilled");

            Assert.Contains(Content.drilled.info, Run("texts Canvas/Windows/Encyclopedia/Text"));
            Run("set Canvas/Windows/Encyclopedia/Search = experience");
            Transform traits = GameObject.Find("Canvas").transform.Find("Windows/Encyclopedia/Contents/Traits");
            Assert.True(traits.gameObject.activeSelf);
            // Searching experience leaves Traits visible with Drilled as its only shown child that
            // has a Toggle.
            Assert.Equal(new[] { "Drilled" }, Enumerable.Range(0, traits.childCount).Select(traits.GetChild).Where(t => t.gameObject.activeSelf && t.GetComponent<Toggle>()).Select(t => t.name));
        }

        [Fact]
        public void TheEncyclopediaIsWrittenToAFileAndReadBack()
        {
            Tutorial(147);
            // The file is deleted first and the in-memory encyclopedia emptied after saving. A
            // successful LoadFromFile that brings back a Drilled entry can then only come from
            // what SaveToFile just wrote.
            File.Delete(Path.Combine(Application.dataPath, "IA_Encyclopedia.json"));
            Run("button Canvas/Windows/Encyclopedia SaveToFile");
            var window = Object.FindObjectOfType<EncyclopediaWindow>(true);
            Serialized.Set(window, "encyclopedia", new EncyclopediaWindow.Encyclopedia());

            Assert.True(window.LoadFromFile());
            Assert.Contains(((EncyclopediaWindow.Encyclopedia)Serialized.Get(window, "encyclopedia")).content, e => e.title == Content.drilled.name);
        }

        [Fact]
        public void AProposalShowsInTheEventLogAndItsDialogAcceptsIt()
        {
            Tutorial(146);
            Faction england = game.allFactions[1];
            // England's peace proposal shows up after a turn end as an event report. Clicking it
            // opens the dialog with its title and text.
            new DiplomaticProposal(england, castile, DiplomaticRelation.AtPeace).Send();
            EndTurn();

            Run("click Canvas/Event log/Reports/Event report(Clone)/Base");
            string dialog = Run("texts Canvas/Dialogs");
            Assert.Contains("Title: diplomatic proposal", dialog);
            Assert.Contains("Text: England proposes to mutually change diplomatic state to AtPeace", dialog);
            // The first choice accepts. Castile's relation becomes AtPeace and no dialog window
            // remains.
            Run("click Canvas/Dialogs/Dialog window(Clone)/Choices/Choice(Clone)[1]", "frames 2");

            Assert.Equal(DiplomaticRelation.AtPeace, castile.relations[england].diplomatic);
            Assert.Null(Object.FindObjectOfType<DialogWindowController>());
            EventReporter.ReportMessage(Color.red, castile, "A line for the log");
            // A line reported directly must be the last text printed by log 1.
            Assert.EndsWith("A line for the log", Run("log 1").Trim());
            NoExceptions();
        }

        /// <summary>
        /// On failure, the message shows at most the first two exceptions.
        /// </summary>
        static void NoExceptions() => Assert.True(Engine.exceptions.Count == 0, string.Join("\n", Engine.exceptions.Take(2)));

        static void Click(Component target)
        {
            // Builds a left-button pointer event for targets found by component rather than by
            // path. ExecuteHierarchy hands it to the first object, from the target upward, that
            // handles clicks.
            var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left };
            UnityEngine.EventSystems.ExecuteEvents.ExecuteHierarchy(target.gameObject, data, UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
            // Two frames let the UI react before the asserts.
            Engine.Frames(2);
        }
    }
}
