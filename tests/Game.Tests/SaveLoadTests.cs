using System.IO;
using System.Linq;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using GameHost;
using NPOI.XSSF.UserModel;
using PrivaDex;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>Saving, loading and autosaving through the load/save window, and PrivaDex's languages.</summary>
    public class SaveLoadTests : System.IDisposable
    {
        static readonly string folder = Path.Combine(Path.GetTempPath(), "save-load-tests-" + System.Environment.ProcessId);
        static string Saves => Path.Combine(folder, "Saves");
        readonly StringWriter screen = new StringWriter();
        Commands input;

        /// <summary>A run of the game whose saves and preferences are in the test's folder (kept from the last run unless fresh).</summary>
        void Start(int seed, bool fresh = true)
        {
            Engine.Reset();
            if (fresh && Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Application.persistentDataPath = folder;
            PlayerPrefs.Reload();
            Host.Boot(seed);
            SceneManager.LoadSceneNow(Scenes.MainMenuIndex);
            Engine.Frames(2);
            input = new Commands(screen);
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

        /// <summary>Ends the run: the preferences and saves it kept do not reach other tests.</summary>
        public void Dispose()
        {
            Engine.Reset();
            PlayerPrefs.DeleteAll();
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Application.persistentDataPath = null;
        }

        void Tutorial() => Run("click Canvas/Main menu/Tutorial", "wait");

        /// <summary>Saves through the game menu's Save and the load/save window, then answers the window's "Saved".</summary>
        void Save(string name)
        {
            Run("click Canvas/Windows/Game menu/Files/Save", $"set Canvas/Windows/Load save window/Filename = {name}", "click Canvas/Windows/Load save window/OK");
            Assert.True(Engine.FramesUntil(() => Aoiti.UI.UIManager.main.modalWindow.textContent.text == "Saved"));
            Run("click Canvas/Modal window/Base/Buttons/Button");
        }

        /// <summary>Answers the load's questions with Yes and runs frames until the loaded game is on.</summary>
        void LoadAnswering(params string[] answers)
        {
            string loaded = null;
            UnityAction<string> onLoaded = file => loaded = file;
            SaveNLoadTest.onLoadGameEnd += onLoaded;
            try
            {
                foreach (string answer in answers)
                {
                    Run("wait", "click Canvas/Modal window/Base/Buttons/" + answer);
                }
                Assert.True(Engine.FramesUntil(() => loaded != null), string.Join("\n", Engine.exceptions) + Run("texts Canvas/Modal window"));
            }
            finally
            {
                SaveNLoadTest.onLoadGameEnd -= onLoaded;
            }
        }

        /// <summary>The world as the game's objects hold it: date, warehouses, towns with their people, regiments.</summary>
        static string World()
        {
            GameManager game = GameManager.main;
            var lines = new System.Collections.Generic.List<string> { game.date.ToString() + " turn " + game.date.turnNo + ", " + game.activePlayer.name };
            foreach (Faction f in game.allFactions)
            {
                lines.Add(f.name + " " + f.wealth + ": " + string.Join(",", game.All.ResourceTypes.Select(r => f.warehouse[r])));
            }
            foreach (Town t in Town.allTowns.Values.OrderBy(t => t.name))
            {
                lines.Add($"{t.name} {t.locatedCell} {t.ownerFaction.name}: {string.Join(",", t.allRecruits.Select(r => r.type.name))}");
            }
            foreach (Regiment r in Party.allParties.SelectMany(p => p.regiments).OrderBy(r => r.party.partyName))
            {
                lines.Add($"{r.party.partyName} {r.locatedCell}: {string.Join(",", r.recruits.Select(x => x.type.name + " " + x.remainingHitpoints + " " + x.allTraits.Count()))}");
            }
            return string.Join("\n", lines);
        }

        /// <summary>A game saved through the load/save window after two turns, loaded in a new run (other instance IDs: assets found by their IDs), has the same world.</summary>
        [Fact]
        public void AGameSavedAfterTwoTurnsLoadsBackTheSameWorldInANewRun()
        {
            Start(1);
            Tutorial();
            Run("key KeypadEnter", "wait", "key KeypadEnter", "wait", "click Canvas/HUD/Menu");
            string world = World();
            Save("two turns");

            Start(2, fresh: false);
            Tutorial();
            Assert.NotEqual(world, World());
            Run("click Canvas/HUD/Menu", "click Canvas/Windows/Game menu/Files/Load", "click Canvas/Windows/Load save window/Saves/Save(Clone)", "click Canvas/Windows/Load save window/OK");
            LoadAnswering("Button");

            Assert.Equal(world, World());
            Assert.Empty(Engine.exceptions);
        }

        /// <summary>A new game's campaign saved and loaded back: its objectives' checks (persistent calls with a town and a number) go on after the load.</summary>
        [Fact]
        public void ACampaignLoadedBackKeepsCheckingItsObjectives()
        {
            Start(6);
            Run("click Canvas/Main menu/New game", "click Canvas/New game/Nation/Next", "click Canvas/New game/Launch", "wait", "click Canvas/HUD/Menu");
            Save("campaign");
            Run("click Canvas/Windows/Game menu/Files/Load", "click Canvas/Windows/Load save window/Saves/Save(Clone)", "click Canvas/Windows/Load save window/OK");
            LoadAnswering("Button");
            Assert.DoesNotContain("Done: Fill the treasury", Run("texts Canvas/Objectives"));

            Run("key KeypadEnter", "wait", "key KeypadEnter", "wait");

            Assert.Contains("Done: Fill the treasury", Run("texts Canvas/Objectives"));
            Assert.Empty(Engine.exceptions);
        }

        /// <summary>The window lists the saves, newest first; a row's Delete asks, then deletes that row's file.</summary>
        [Fact]
        public void TheLoadWindowListsTheSavesAndDeletesThePickedOne()
        {
            Start(3);
            Tutorial();
            Run("click Canvas/HUD/Menu");
            Save("first");
            Save("second");
            Run("click Canvas/Windows/Game menu/Files/Load");
            string[] rows = Run("texts Canvas/Windows/Load save window/Saves").Split('\n').Where(l => l.Contains(".sav")).ToArray();
            Assert.Equal(2, rows.Length);
            string picked = rows[1].Split('\t').Last().Trim();

            Run("click Canvas/Windows/Load save window/Saves/Save(Clone)[2]/Delete", "wait");
            Assert.Contains("Are you sure?", Run("texts Canvas/Modal window"));
            Run("click Canvas/Modal window/Base/Buttons/Button");

            Assert.Equal(new[] { "first.sav", "second.sav" }.Except(new[] { picked }), Directory.GetFiles(Saves).Select(Path.GetFileName));
            Assert.DoesNotContain(picked, Run("texts Canvas/Windows/Load save window/Saves"));
        }

        /// <summary>A save of another version: refused when the player says no; loaded when yes, and VersionCompatibilityPatcher gives its nations the default tech tree.</summary>
        [Fact]
        public void ASaveOfAnotherVersionIsRefusedOrLoadedAndPatched()
        {
            Start(4);
            Tutorial();
            Run("click Canvas/HUD/Menu");
            GameManager.main.allFactions.ForEach(f => f.techtree = null); // the old version's nations had no tech tree
            Application.version = "0.9.0demo";
            try
            {
                Save("old");
            }
            finally
            {
                Application.version = "1.0.0demo";
            }
            GameManager game = GameManager.main;
            Run("click Canvas/Windows/Game menu/Files/Load", "click Canvas/Windows/Load save window/Saves/Save(Clone)", "click Canvas/Windows/Load save window/OK", "wait");
            Assert.Contains("Savefile version: 0.9.0demo", Run("texts Canvas/Modal window"));
            Run("click Canvas/Modal window/Base/Buttons/Button(Clone)", "wait");
            Assert.Same(game, GameManager.main);

            Run("click Canvas/Windows/Load save window/OK");
            LoadAnswering("Button", "Button");
            Assert.NotSame(game, GameManager.main);
            Assert.All(GameManager.main.allFactions, f => Assert.Same(Content.techtree, f.techtree));
        }

        /// <summary>The game menu's Autosave setting: every 2 turns, so three turns make one autosave.</summary>
        [Fact]
        public void TheAutosaverSavesEveryNTurnsAsTheGameMenuSets()
        {
            Start(6);
            Tutorial();
            Run("click Canvas/HUD/Menu", "set Canvas/Windows/Game menu/Settings/Autosave = Every 2 turns", "click Canvas/HUD/Menu");
            for (int i = 0; i < 3; i++)
            {
                Run("key KeypadEnter", "wait");
            }
            Assert.Equal(new[] { "Autosave - Castile - Summer of 1500.sav" }, Directory.GetFiles(Saves).Select(Path.GetFileName));
        }

        /// <summary>The main menu's language dropdown switches the PrivaDex texts on screen, in the game's windows and dropdowns too, and the next run starts in that language.</summary>
        [Fact]
        public void TheLanguageDropdownSwitchesTheTextsAndTheChoiceIsKept()
        {
            Start(7);
            Assert.Contains("New game/Label: New game", Run("texts Canvas/Main menu"));
            Run("set Canvas/Main menu/Language = español");
            string menu = Run("texts Canvas/Main menu");
            Assert.Contains("New game/Label: Nueva partida", menu);
            Assert.Contains("Language/Label: español", menu);
            Tutorial();
            Run("click Canvas/HUD/Menu", "click Canvas/Windows/Game menu/Files/Load", "click Canvas/HUD/Statistics");
            Assert.Contains("OK/Label: Cargar", Run("texts Canvas/Windows/Load save window"));
            Assert.Contains("Stat/Label: Puntuación", Run("texts Canvas/Windows/Statistics"));

            Start(8, fresh: false);
            menu = Run("texts Canvas/Main menu");
            Assert.Contains("Quit/Label: Salir", menu);
            Assert.Contains("Language/Label: español", menu);
            Assert.Empty(Engine.exceptions);
        }

        /// <summary>LocalizationLibrary writes its dictionaries to an .xlsx file and reads them back unchanged.</summary>
        [Fact]
        public void TheTranslationsGoThroughASpreadsheetFileAndBack()
        {
            Start(9);
            var written = new XSSFWorkbook();
            LocalizationLibrary.WriteToSpreadSheet(Content.translations, written);
            string file = Path.Combine(folder, "translations.xlsx");
            using (var stream = File.Create(file))
            {
                written.Write(stream);
            }
            var library = ScriptableObject.CreateInstance<LocalizationLibrary>();
            using (var stream = File.OpenRead(file))
            {
                LocalizationLibrary.ReadFromSpreadSheet(ref library, 0, new XSSFWorkbook(stream));
            }
            static string Entries(LocalizationLibrary l) => string.Join("\n", l.dictionaries.Select(d => d.localeCode + ": " + string.Join("|", d.entries.Select(e => e.defaultString + "=" + e.localizedString))));
            Assert.Contains("Load=Cargar", Entries(library));
            Assert.Equal(Entries(Content.translations), Entries(library));
        }
    }
}
