/*
 * Plays a new game as Castile through Commands and reads the results off the faction, its capital
 * and the UI components. NewGame resets the engine, boots with a seed, launches through the New
 * game screens and caches the local player and its capital in fields that every test except the
 * first relies on. Cards, CardIndex and Card find a research card by its title text and turn its
 * zero-based position into the one-based Tech(Clone)[n] path that click and point commands take.
 * EndCycle presses the end-turn key and waits, so that queued recruitments are trained at the
 * cycle's end.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Techs;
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
    /// <summary>The tech tree, recruitment and town buildings, played through the host's input on a new game as Castile.</summary>
    public class TechTests
    {
        /// <summary>
        /// Set by NewGame. It writes to a StringWriter that nothing reads, since these tests check
        /// game state and not printed text.
        /// </summary>
        Commands input;
        /// <summary>
        /// Cached right after launch. The tests change this same faction's warehouse and its
        /// capital's buildings directly.
        /// </summary>
        Faction castile;
        Town capital;

        void NewGame(int seed)
        {
            Engine.Reset();
            Host.Boot(seed);
            SceneManager.LoadSceneNow(Scenes.MainMenuIndex);
            input = new Commands(new StringWriter());
            input.Run("click Canvas/Main menu/New game");
            input.Run("click Canvas/New game/Nation/Next");
            input.Run("click Canvas/New game/Launch");
            input.Run("wait");
            castile = GameManager.main.localPlayer;
            capital = castile.CapitalTown;
        }

        /// <summary>
        /// Opens the Book from the HUD and switches to a tab by its object name, then waits for the
        /// page to be built before cards are looked up on it.
        /// </summary>
        void OpenBookPage(string page)
        {
            input.Run("click Canvas/HUD/Book");
            input.Run("click Canvas/Book/Tabs/" + page);
            input.Run("wait");
        }

        /// <summary>The Book's research cards, one per researchable tech, in the page's order.</summary>
        static List<Book_TechUI> Cards() => Object.FindObjectOfType<Book_TechsView>().GetComponentsInChildren<Book_TechUI>().ToList();

        /// <summary>
        /// The index is zero-based. Card adds one because the paths count children from 1, so the
        /// third card is Tech(Clone)[3].
        /// </summary>
        static int CardIndex(string title) => Cards().FindIndex(c => c.transform.Find("Title").GetComponent<TMP_Text>().text == title);

        static string Card(string title) => $"Canvas/Book/Open page/Techs/Tech(Clone)[{CardIndex(title) + 1}]";

        /// <summary>
        /// Throws if nothing is at the path or the object has no TMP_Text.
        /// </summary>
        static string Text(string path) => GameObject.Find(path).GetComponent<TMP_Text>().text;

        void EndCycle()
        {
            input.Run("key KeypadEnter");
            input.Run("wait");
        }

        /// <summary>
        /// Only Host.Boot is needed here: the content trees are compared as loaded, with no scene
        /// and no game.
        /// </summary>
        [Fact]
        public void CastilesTreeIsTheSharedTreeRebuiltWithItsPatches()
        {
            Engine.Reset();
            Host.Boot(1);
            Techtree shared = Content.techtree;
            FactionTechTree tree = Content.castilianTechtree;
            // Looks a tech up in a given tree, so the same tech can be compared between the shared
            // tree and Castile's tree.
            TechNode Node(Techtree t, Tech tech) => t.tree[t.FindTechIndex(tech)];

            // Castile's tree holds one node more than the shared tree. The checks below show which
            // nodes differ: cartography's requirements and costs, and carpentry's productions,
            // which are wagons only where the shared node also has vessels. Trade's recruitments
            // are moved behind the market hall, and exploration gives explorers the conquistador
            // starter trait.
            Assert.Equal(shared.tree.Count + 1, tree.tree.Count);
            TechNode cartography = Node(tree, Content.cartography);
            Assert.Equal(new[] { Content.exploration }, cartography.requirements);
            Assert.Equal((1, 1), (cartography.bookCost, cartography.artworkCost));
            Assert.Equal(new[] { Content.buildWagon }, Node(tree, Content.carpentry).productions);
            Assert.Contains(Content.buildVessel, Node(shared, Content.carpentry).productions);
            Assert.Empty(Node(tree, Content.trade).capitalRecruitments);
            Assert.Equal(new[] { Content.trainMerchant }, Node(tree, Content.trade).buildingDependentRecruitments[Content.marketHall]);
            Assert.Equal(new[] { Content.conquistador }, Node(tree, Content.exploration).starterTraits[Content.explorer]);
            Assert.Empty(Node(shared, Content.exploration).starterTraits);
        }

        [Fact]
        public void ResearchInTheBookSpendsBooksAndArtworksAndAppliesTheTech()
        {
            NewGame(11);
            OpenBookPage("Techs");
            // A new game's Castile starts with 3 books and 1 artwork.
            Assert.Equal((3, 1), (castile.warehouse[Content.book], castile.warehouse[Content.artwork]));

            // Exploration comes first because Castile's cartography requires it. Together the two
            // researches take the stock from 3 books and 1 artwork to 2 and 0.
            input.Run($"click {Card("Exploration")}/Research");
            input.Run($"click {Card("Cartography")}/Research");

            Assert.Equal((2, 0), (castile.warehouse[Content.book], castile.warehouse[Content.artwork]));
            Assert.Contains(Content.cartography, castile.discoveredTechs);
            Assert.Contains(Content.buildVessel, castile.availableProductions);
            Assert.Contains(Content.conquistador, castile.recruitType_dependent_starter_traits[Content.explorer]);

            // Agriculture is researched first, so Plantations' button is disabled by its book
            // cost, as the assertion message says.
            input.Run($"click {Card("Agriculture")}/Research");
            Book_TechUI plantations = Cards()[CardIndex("Plantations")];
            Assert.False(plantations.GetComponentInChildren<Button>().interactable, "3 books, 2 in the warehouse");
            // Calling Research directly goes around the disabled button. The tech must still not
            // be granted and no book may be spent.
            plantations.Research();
            Assert.DoesNotContain(Content.plantations, castile.discoveredTechs);
            Assert.Equal(2, castile.warehouse[Content.book]);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheTechStateViewShowsWhatTheTechUnderThePointerAdds()
        {
            NewGame(12);
            OpenBookPage("Techs");
            // Queried anew on each call, so it sees the images as they are after the point
            // command.
            Image[] Products() => GameObject.Find("Canvas/Book/Open page/Techs/State/Products").GetComponentsInChildren<Image>();
            Assert.DoesNotContain(Content.wagon.sprite, Products().Select(i => i.sprite));
            // point moves the pointer over the Carpentry card without clicking it.
            input.Run($"point {Card("Carpentry")}");

            Image wagon = Products().Single(i => i.sprite == Content.wagon.sprite);
            // The wagon that Carpentry would add shows at half alpha, while every other product
            // image stays plain white.
            Assert.Equal(0.5f, wagon.color.a, 3);
            Assert.All(Products().Where(i => i != wagon), i => Assert.Equal(Color.white, i.color));
        }

        [Fact]
        public void ATownsRecruitmentButtonQueuesTheRecruitmentThatTheCycleEndTrains()
        {
            NewGame(13);
            // Zero timber makes the soldier's training unaffordable, so its button is disabled and
            // its tooltip text is overridden.
            castile.warehouse[Content.timber] = 0;
            // Selecting the town directly and running one frame lets the town panel build its
            // recruitment buttons.
            TestMoveArmy.main.selectedTown = capital;
            input.Run("frames 1");
            var buttons = Object.FindObjectOfType<InTownRecruitmentManager>().GetComponentsInChildren<InTownRecruitmentButton>().ToList();
            InTownRecruitmentButton soldier = buttons.Single(b => b.recruitment == Content.trainSoldier);
            Assert.False(soldier.button.interactable);
            Assert.Equal("Insufficient timber", soldier.toolTipUI.overrideText);
            int laborers = capital.allRecruits.Count(r => r.type == Content.laborer);

            // The path's index is the explorer button's position plus one.
            input.Run($"click Canvas/Town panel/Recruitment/Recruitment(Clone)[{buttons.FindIndex(b => b.recruitment == Content.trainExplorer) + 1}]");
            input.Run("click Canvas/HUD/Population");

            Assert.Equal(Content.trainExplorer, capital.queuedRecruitment);
            // The population window shows the laborers' count with a pending -1 for the queued
            // recruitment.
            Assert.Equal($"{laborers} (-1)", Text("Canvas/Windows/Population/Classes/Class(Clone)/Count"));
            // The cycle's end trains the queued explorer and clears the town's queue.
            EndCycle();
            Assert.Null(capital.queuedRecruitment);
            Assert.Single(capital.allRecruits, r => r.type == Content.explorer);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheBooksRecruitmentPageSetsTheRecruitmentOfTheTownChosenInTheBook()
        {
            NewGame(14);
            castile.warehouse[Content.timber] = 0;
            OpenBookPage("Town recruits");
            // Picking the town on the Town recruits page chooses the town that the Recruitments
            // page then works on.
            input.Run("click Canvas/Book/Open page/Town recruits/Town(Clone)");
            OpenBookPage("Recruitments");
            var rows = Object.FindObjectOfType<Book_RecruitmentsView>().GetComponentsInChildren<Book_RecruitmentUI>().ToList();
            // Both lists are sorted by name, so the rows must match the capital's available
            // recruitments whatever order the page shows them in.
            Assert.Equal(capital.GetAvailableRecruitments().OrderBy(r => r.name), rows.Select(r => r.recruitment).OrderBy(r => r.name));
            Assert.False(rows.Single(r => r.recruitment == Content.trainSoldier).setToggle.interactable, "no timber");
            int explorer = rows.FindIndex(r => r.recruitment == Content.trainExplorer);

            // The Set path uses the explorer row's position plus one.
            input.Run($"click Canvas/Book/Open page/Recruitments/Recruitment(Clone)[{explorer + 1}]/Set");

            Assert.Equal(Content.trainExplorer, capital.queuedRecruitment);
            Assert.Equal("1", rows[explorer].recruitmentCountText.text);
        }

        [Fact]
        public void TheLegacyRecruitmentWindowQueuesInTheFactionsQueue()
        {
            NewGame(15);
            input.Run("click Canvas/HUD/Recruitment");
            // Row 2 is expected to be the explorer's training. Up adds to the faction-wide
            // recruitment queue, where the town panel and the Book set capital.queuedRecruitment
            // instead.
            input.Run("click Canvas/Windows/Recruitment/Recruitment(Clone)[2]/Up");

            Assert.Equal(1, castile.CountInRecruitmentQueue(Content.trainExplorer));
            Assert.Equal("1", Object.FindObjectOfType<RecruitmentWindow>().recruitmentUIitems.Single(r => r.recruitment == Content.trainExplorer).recruitOutputText.text);
            EndCycle();
            Assert.Equal(0, castile.CountInRecruitmentQueue(Content.trainExplorer));
            Assert.Single(capital.allRecruits, r => r.type == Content.explorer);
        }

        [Fact]
        public void AnEngineerBuildsBarracksInItsTownForGoldAndTimber()
        {
            NewGame(16);
            // The one regiment standing on the capital's cell holds the engineer whose build
            // action is tested.
            Regiment regiment = castile.parties.SelectMany(p => p.regiments).Single(r => r.locatedCell == capital.locatedCell);
            TestMoveArmy.main.selectedRegiment = regiment;
            int gold = castile.wealth, timber = castile.warehouse[Content.timber];
            // Three frames let the action bar fill its buttons after the selection.
            input.Run("frames 3");
            var buttons = ActionAbilityManager.main.GetComponentsInChildren<ActionButton>().ToList();
            Assert.StartsWith("Build Barracks", buttons.Single(b => b.ability == Content.buildInTown).text.text);

            input.Run($"click Canvas/Action bar/Action button(Clone)[{buttons.FindIndex(b => b.ability == Content.buildInTown) + 1}]");
            input.Run("wait");

            Assert.Equal(new[] { Content.barracks }, capital.buildings);
            // The barracks cost 50 gold and 2 timber.
            Assert.Equal(gold - 50, castile.wealth);
            Assert.Equal(timber - 2, castile.warehouse[Content.timber]);
            Recruit engineer = regiment.recruits.Single(r => r.HasTrait(Content.engineer));
            // The same ability, checked again on the engineer, is now refused because the town
            // already has that building.
            Assert.False(Content.buildInTown.CanPerform(engineer, out _, out _, out var failReason, out _, out _));
            Assert.Equal("Town already has Barracks.", failReason.ToString(false));
        }

        [Fact]
        public void ATownWithBarracksCanBuildTheNextAvailableBuilding()
        {
            NewGame(19);
            // With a barracks already built, the market hall unlocked and 100 wealth added with
            // the default reason, the building the ability offers next is the market hall.
            Recruit engineer = castile.parties.SelectMany(p => p.regiments).SelectMany(r => r.recruits).First(r => r.HasTrait(Content.engineer));
            capital.buildings.Add(Content.barracks);
            castile.AvailableBuildings.Add(Content.marketHall);
            castile.AddDropWealth(default, 100);

            // On failure the refusal text becomes the assertion message.
            Assert.True(Content.buildInTown.CanPerform(engineer, out var process, out _, out var failReason, out _, out _), failReason?.ToString(false));
            Assert.Equal(Content.marketHall, process.buildingToAdd);
        }

        [Fact]
        public void ABuildingProcessNeedsItsTechARoomAndForAReplacementTheReplacedBuilding()
        {
            NewGame(17);
            Recruit engineer = castile.parties.SelectMany(p => p.regiments).SelectMany(r => r.recruits).First(r => r.HasTrait(Content.engineer));
            Town town = Town.allTowns[engineer.regiment.locatedCell];
            // Two processes built by hand: one adds a market hall, the other must replace a
            // barracks with a market hall.
            var market = Serialized.Defaults(new BuildInTownAbility.BuildingProcess { buildingToAdd = Content.marketHall });
            var replace = Serialized.Defaults(new BuildInTownAbility.BuildingProcess { buildingToAdd = Content.marketHall, mustReplaceOne = true, buildingsToRemove = new[] { Content.barracks } });
            // Returns null when the process is available, otherwise its refusal text.
            string Refusal(BuildInTownAbility.BuildingProcess p) => p.IsAvailable(engineer, town, out var reason, out _) ? null : reason.ToString(false);

            // Castile has not unlocked the market hall yet, so even the plain add is refused for
            // the missing tech.
            Assert.Equal("Requires relevant Tech to unlock.", Refusal(market));
            castile.AvailableBuildings.Add(Content.marketHall);
            // Once the market hall is unlocked, the replacement is still refused until the town
            // has a barracks to remove.
            Assert.Equal("Town does not have any of the required buildings to replace.", Refusal(replace));
            town.buildings.Add(Content.barracks);
            Assert.Null(Refusal(replace));
            // Applying the replacement removes the barracks and adds the market hall, which leaves
            // only the market hall.
            replace.Apply(town);
            Assert.Equal(new[] { Content.marketHall }, town.buildings);
            // A cap of 1 with one barracks fills the town: adding is refused, while replacing is
            // still allowed because the count stays at 1.
            town.buildingCap = 1;
            town.buildings.Remove(Content.marketHall);
            town.buildings.Add(Content.barracks);
            Assert.Equal("Town has reached its building capacity.", Refusal(market));
            Assert.Null(Refusal(replace));
        }

        [Fact]
        public void ABuildingHeaderDemolishesItsBuildingOnceConfirmed()
        {
            NewGame(18);
            capital.buildings.Add(Content.barracks);
            TestMoveArmy.main.selectedTown = capital;
            input.Run("frames 1");
            // Demolish opens a confirmation first.
            input.Run("click Canvas/Town panel/Recruitment/Building(Clone)/Demolish");
            input.Run("wait");
            Assert.Equal($"Are you sure to demolish Barracks in {capital.name}?", Text("Canvas/Modal window/Base/Text"));

            // Button(Clone) is the answer that keeps the building. The plain Button, clicked
            // later, confirms the demolition.
            input.Run("click Canvas/Modal window/Base/Buttons/Button(Clone)");
            input.Run("wait");
            Assert.Contains(Content.barracks, capital.buildings);
            input.Run("click Canvas/Town panel/Recruitment/Building(Clone)/Demolish");
            input.Run("wait");
            input.Run("click Canvas/Modal window/Base/Buttons/Button");
            input.Run("wait");

            Assert.Empty(capital.buildings);
            Assert.Empty(Engine.exceptions);
        }
    }
}
