/*
 * Drives trade routes, smuggling, market prices and diplomacy on the tutorial's world. Most tests
 * call abilities and ActivateNextFaction directly and read state from the trade manager, the
 * market and the relations; Commands is used where a Book page or a window is checked. Tutorial
 * marks every map cell as visited for every faction, and for each town it adds the neighbouring
 * resources to its owner's visible resources before any route is tried. Agent trains a capital
 * laborer into the requested type and puts him alone in a new party at a given cell. Act runs one
 * ability as the action bar would and reports the command's name or the refusal text, and
 * TradeRoute chains these into a Toledo–Lisboa route.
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

namespace Game.Tests
{
    /// <summary>Trade routes, the market and diplomacy, in the scene's world (the tutorial's: Toledo of Castile, Lisboa of
    /// Portugal, London of England; Cahokia, a native town, and Tenochtitlan, the natives' capital, in the New World).</summary>
    public class TradeTests
    {
        /// <summary>
        /// Cells of Toledo and Lisboa on the tutorial map, used as keys into Town.allTowns and as
        /// places to move agents to.
        /// </summary>
        static readonly Vector3Int Toledo = new Vector3Int(31, 8, 0), Lisboa = new Vector3Int(27, 14, 0);

        static GameManager Tutorial(int seed)
        {
            TestRun.LoadTheScenesWorld(seed);
            foreach (Faction faction in GameManager.main.allFactions) // the nations know the lands, as after a new game's exploring
            {
                foreach (Vector3Int cell in Map.main.allCellPositions)
                {
                    faction.perceptedMap.visitedMap.Add(cell);
                }
            }
            foreach (Town town in Town.allTowns.Values) // and each town its resources, as a new game reveals them
            {
                // Only neighbouring cells where the map has a resource are kept. Each one is added
                // to the owner's visible resource map together with that resource.
                foreach (Vector3Int cell in town.locatedCell.Neighbours(true, false).Where(c => Map.main.GetResourceAt(c) != null))
                {
                    town.ownerFaction.perceptedMap.visibleResourceMap.AddRange(cell, new[] { Map.main.GetResourceAt(cell) });
                }
            }
            return GameManager.main;
        }

        /// <summary>A laborer of the capital trained into an agent and sent out in a party of his own, as a new game's starter recruits are.</summary>
        static Recruit Agent(Faction faction, RecruitType type, Vector3Int cell)
        {
            // Training converts one of the capital's laborers into the agent type. First throws if
            // the capital has no laborer left.
            Recruit recruit = faction.CapitalTown.allRecruits.First(r => r.type == Content.laborer).ConvertTo(type, method: Recruit.ConvertMethod.Training);
            // Each agent gets a new party, so when Act relocates his regiment he moves alone.
            Regiment.CreateRegiment(Party.CreateParty(faction), cell, new[] { recruit });
            return recruit;
        }

        /// <summary>What the action bar does with an ability: its command, queued and run; the command's name or the reason it is refused.</summary>
        static string Act(ActionAbility ability, Recruit recruit, Vector3Int? at = null)
        {
            if (at.HasValue)
            {
                // Setting the cell directly, without moving along a path, puts the agent where the
                // ability should see him.
                recruit.regiment.locatedCell = at.Value;
            }
            // On refusal the reason's text is returned, or null when the ability gives no reason.
            // Nothing is queued in that case.
            if (!ability.GetCommand(recruit, out Command command, out var failReason, out _, out _))
            {
                return failReason?.ToString(false);
            }
            ability.CommandAction(command);
            // Runs frames until the command queue is empty and no command is executing, so the
            // ability's effect is in place before the caller asserts.
            Engine.FramesUntil(() => TestMoveArmy.commandQueue.Count == 0 && !TestMoveArmy.activeCommand.isExecuting);
            // Falls back to the ability's label when the command's name, cast to string, is null.
            return (string)command.name ?? ability.label;
        }

        static Town At(Vector3Int cell) => Town.allTowns[cell];

        static Town Named(string name) => Town.allTowns.Values.First(t => t.name == name);

        /// <summary>
        /// The first Act starts the route in Toledo, where the merchant is placed. The second moves
        /// him to Lisboa and extends the route there.
        /// </summary>
        static ChainedTradeRoute TradeRoute(GameManager game, out Recruit merchant)
        {
            merchant = Agent(game.localPlayer, Content.merchant, Toledo);
            Act(Content.tradeRoute, merchant);
            Act(Content.tradeRoute, merchant, Lisboa);
            return game.tradeManager.MerchantToChainedRoute[merchant];
        }

        static void OpenBookPage(Commands input, string page)
        {
            input.Run("click Canvas/HUD/Book");
            input.Run($"click Canvas/Book/Tabs/{page}");
            // Thirty frames let the Book's page open and fill before it is clicked or read.
            input.Run("frames 30");
        }

        static void Cycle(GameManager game)
        {
            // One ActivateNextFaction per faction makes one full cycle that ends back on the first
            // faction.
            for (int i = 0; i < game.allFactions.Count; i++)
            {
                game.ActivateNextFaction();
            }
        }

        [Fact]
        public void AMerchantStartsARouteInHisTownAndExtendsItToAnother()
        {
            GameManager game = Tutorial(10);
            Recruit merchant = Agent(game.localPlayer, Content.merchant, Toledo);

            Assert.Equal("Start trade route", Act(Content.tradeRoute, merchant));
            Assert.Equal("Extend route to Town", Act(Content.tradeRoute, merchant, Lisboa));
            // A third use while standing in Lisboa, which is already on the route, is refused with
            // this reason.
            Assert.Equal("Town is already part of this merchant's route", Act(Content.tradeRoute, merchant));

            ChainedTradeRoute route = game.tradeManager.MerchantToChainedRoute[merchant];
            Assert.Equal(new[] { "Toledo", "Lisboa" }, route.waypoints.Select(w => w.town.name));
            Assert.Contains(merchant, At(Lisboa).chainedTradeRouteMerchants);
            // Only the sum must be positive, since a route's path may be all land or all sea.
            Assert.True(route.land_cost + route.sea_cost > 0, "the route's path is costed");
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void AShadowMasterWinsACriminalOverAndSmugglesFromHisTownUntilCrimeIsGone()
        {
            GameManager game = Tutorial(11);
            Town cahokia = Named("Cahokia"), tenochtitlan = Named("Tenochtitlan"), cuzco = Named("Cuzco");
            // The smuggler starts on the first cell next to Cahokia, so the first try is refused
            // for lacking a criminal in the town.
            Recruit smuggler = Agent(game.localPlayer, Content.shadowMaster, cahokia.locatedCell.Neighbours(false)[0]);
            // The shared smuggling ability's waypoint limit is set to 3 for the route built below.
            Content.smugglingRoute.waypointLimit = 3;

            Assert.Equal("Requires Criminal in the town to start", Act(Content.smugglingRoute, smuggler));
            // Tenochtitlan is the natives' capital, and smugglers cannot buy from capitals.
            Assert.Equal("Smugglers cannot buy from capitals", Act(Content.smugglingRoute, smuggler, tenochtitlan.locatedCell));
            Assert.Equal("Recruit criminal", Act(Content.recruitCriminal, smuggler, cahokia.locatedCell));
            Recruit criminal = cahokia.allRecruits.Single(r => r.HasTrait(Content.criminal));
            // After the criminal is won over in Cahokia, the route is started from the
            // neighbouring cell again.
            Assert.Equal("Start smuggling route", Act(Content.smugglingRoute, smuggler, cahokia.locatedCell.Neighbours(false)[0]));
            Assert.Equal("End route", Act(Content.smugglingRoute, smuggler, cuzco.locatedCell));
            Assert.Equal("End route", Act(Content.smugglingRoute, smuggler, tenochtitlan.locatedCell));
            ChainedTradeRoute route = game.tradeManager.MerchantToChainedRoute[smuggler];
            Assert.True(route.isSmuggling);
            Assert.False(route.isPlunderable);

            Cycle(game);
            // runTime counts the cycles the route has run: 1 after the first.
            Assert.Equal(1, route.runTime);
            // With the criminal trait removed from Cahokia's recruit, the next cycle cancels the
            // route and logs an event about it.
            criminal.traitManager.Remove(Content.criminal);
            Cycle(game);
            Assert.False(game.tradeManager.MerchantToChainedRoute.ContainsKey(smuggler));
            Assert.Contains(game.events, e => e.actingMessage.Contains("Smuggling route is cancelled"));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void ARouteIsCancelledByItsMerchantOrWhenHeDies()
        {
            GameManager game = Tutorial(12);
            Recruit merchant = Agent(game.localPlayer, Content.merchant, Lisboa);
            // A fresh merchant has no route, so cancelling is refused. TradeRoute then trains a
            // new merchant whose route replaces this one in the variable.
            Assert.Equal("No route to cancel", Act(Content.cancelRoute, merchant));
            TradeRoute(game, out merchant);

            Assert.Equal("Cancel route", Act(Content.cancelRoute, merchant));
            Assert.False(game.tradeManager.MerchantToChainedRoute.ContainsKey(merchant));
            Assert.DoesNotContain(merchant, At(Lisboa).chainedTradeRouteMerchants);

            TradeRoute(game, out merchant);
            // Death alone removes the merchant's entry from the trade manager.
            merchant.Die();
            Assert.False(game.tradeManager.MerchantToChainedRoute.ContainsKey(merchant));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void AMerchantRemovesTheTownHeStandsInFromHisRouteButNotTheLastOne()
        {
            GameManager game = Tutorial(13);
            ChainedTradeRoute route = TradeRoute(game, out Recruit merchant);

            // The merchant stands in Lisboa after TradeRoute, so the removal drops Lisboa and
            // leaves Toledo.
            Assert.Equal("Remove Lisboa from route", Act(Content.removeTownFromRoute, merchant));
            Assert.Equal(new[] { "Toledo" }, route.waypoints.Select(w => w.town.name));
            Assert.DoesNotContain(merchant, At(Lisboa).chainedTradeRouteMerchants);
            Assert.Equal("Not part of the trade route", Act(Content.removeTownFromRoute, merchant));
            // Removing the last town is refused with no reason, so Act returns null and the route
            // keeps Toledo.
            Assert.Null(Act(Content.removeTownFromRoute, merchant, Toledo));
            Assert.Equal(new[] { "Toledo" }, route.waypoints.Select(w => w.town.name));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void EachCycleRunsTheRoutesAndTheBookShowsTheirResults()
        {
            GameManager game = Tutorial(14);
            ChainedTradeRoute route = TradeRoute(game, out Recruit merchant);
            Faction castile = game.localPlayer, portugal = At(Lisboa).ownerFaction;

            Cycle(game);

            Assert.Equal(1, route.runTime);
            Assert.NotEmpty(route.tradeResultsLastTurn);
            Assert.True(route.runcostLastUpdate > 0, "the route costs gold to run");
            var steps = route.tradeResultsLastTurn.Values;
            // Net earnings are each step's sale price minus its sale tax minus its buy price,
            // summed, minus the run cost. For example, steps of 30−3−20 and 25−2−18 with a run
            // cost of 5 give 7+5−5 = 7.
            Assert.Equal(steps.Sum(r => r.sellPrice - r.saleTax - r.buyPrice) - route.runcostLastUpdate, route.netEarningsLastUpdate);
            // The net amount lands in Castile's Trade wealth change. Lisboa's sale tax lands in
            // Portugal's Tariffs change, read as 0 when there is no entry.
            Assert.Equal(route.netEarningsLastUpdate, castile.wealthChangesLastturn[Faction.WealthChangeReason.Trade]);
            Assert.Equal(route.tradeResultsLastTurn[At(Lisboa)].saleTax, portugal.wealthChangesLastturn.GetValueOrDefault(Faction.WealthChangeReason.Tariffs));

            var output = new StringWriter();
            var input = new Commands(output);
            OpenBookPage(input, "Trade routes");
            input.Run("click Canvas/Book/Open page/Trade routes/Route(Clone)");
            input.Run("texts Canvas/Book/Open page");
            string shown = output.ToString();
            // \s+ accepts any whitespace, line breaks included, between the two town names.
            Assert.Matches(@"Towns: Toledo\s+Lisboa", shown);
            Assert.Contains($"Net earnings: {route.netEarningsLastUpdate}", shown);
            Assert.Contains($"Running costs: -{route.runcostLastUpdate}", shown);
            Assert.Contains("Waypoint(Clone)/Town: Lisboa", shown);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void PricesAreSetUpAtTheStartAndEachCycleAMonopolyPushesItsPriceDown()
        {
            GameManager game = Tutorial(15);
            foreach (var resource in Content.resourceTypes)
            {
                // Each resource's starting regular price lies within that resource's price limits.
                Assert.InRange(game.market.prices[resource].regular, resource.priceLimits.min, resource.priceLimits.max);
            }
            foreach (Faction faction in game.allFactions)
            {
                // Castile holds all 90 furs and every other faction holds none.
                faction.warehouse[Content.furs] = faction == game.localPlayer ? 90 : 0;
            }
            // A known furs price is set before the cycle. The pressure after the cycle must be
            // negative.
            game.market.prices[Content.furs] = new Aoiti.Industry.Market.ResourcePrice(20, 40);

            Cycle(game);

            Assert.True(game.market.prices[Content.furs].pressure < 0, "a faction holding most of the stock pulls the price down");
        }

        [Fact]
        public void TheBooksTradeOffersPageSetsTheLocalOffersShowsThePickedNationAndOpensOnTheLocalPlayer()
        {
            GameManager game = Tutorial(16);
            Faction castile = game.localPlayer;
            castile.warehouse[Content.grain] = 5;
            // The second faction's grain demand is set to -1, so its view differs from Castile's.
            game.allFactions[1].tradeOffersDemands[Content.grain] = -1;
            var output = new StringWriter();
            var input = new Commands(output);

            OpenBookPage(input, "Trade offers");
            // Resource(Clone)[11] is the grain row. One Offer click sets Castile's grain offer to
            // 1.
            input.Run("click Canvas/Book/Open page/Trade offers/Resource(Clone)[11]/Offer");
            Assert.Equal(1, castile.tradeOffersDemands[Content.grain]);

            // Picking the second nation shows that nation's grain row: -1 and no Available count.
            input.Run("click Canvas/Book/Open page/Trade offers/Nations/Nation(Clone)[2]");
            input.Run("frames 2");
            input.Run("texts Canvas/Book/Open page/Trade offers/Resource(Clone)[11]");
            Assert.Contains("Offer/Count: -1", output.ToString());
            Assert.DoesNotContain("Available", output.ToString());

            // After closing and reopening, the page is back on the local player: offer 1 and 5
            // grain available.
            input.Run("click Canvas/Book/Close");
            input.Run("frames 30");
            OpenBookPage(input, "Trade offers");
            output.GetStringBuilder().Clear();
            input.Run("texts Canvas/Book/Open page/Trade offers/Resource(Clone)[11]");
            Assert.Contains("Offer/Count: 1", output.ToString());
            Assert.Contains("Available: 5", output.ToString());
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheResourceTradersPageShowsTradersAndSetsDemandsAndAutomaticExports()
        {
            GameManager game = Tutorial(17);
            Faction castile = game.localPlayer;
            var output = new StringWriter();
            var input = new Commands(output);

            OpenBookPage(input, "Resource traders");
            // Row 10 is grain. Demand sets Castile's grain to -1, and Castile's flag then shows
            // among the importers.
            input.Run("click Canvas/Book/Open page/Resource traders/Resource(Clone)[10]/Demand");
            input.Run("texts Canvas/Book/Open page/Resource traders/Resource(Clone)[10]");
            // After one click on Automatic exports, the faction's automateExports is false.
            input.Run("click Canvas/Book/Open page/Resource traders/Automatic exports");

            Assert.Equal(-1, castile.tradeOffersDemands[Content.grain]);
            Assert.Contains("Importers/Flag: [flag of Castile]", output.ToString());
            Assert.Contains($"Price: {game.market.prices[Content.grain].regular}", output.ToString());
            Assert.False(castile.automateExports);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void GrudgesAddUpAtTheTurnsEndAndWarIsDeclaredAtTheThreshold()
        {
            GameManager game = Tutorial(18);
            Faction castile = game.localPlayer, england = game.allFactions[1];
            Relation relation = castile.relations[england];
            var input = new Commands(new StringWriter());
            // Two changes, one raising and one lowering, are queued before the turn's end. The
            // grudge read after it is 20 and the relation stays neutral.
            relation.AddGrudgeChange(Relation.GrudgeChangeReason.Trespassing, 20);
            relation.AddGrudgeChange(Relation.GrudgeChangeReason.Gifts, -5);

            input.Run("key KeypadEnter");
            input.Run("wait");
            Assert.Equal(20f, relation.currentGrudge);
            Assert.Equal(DiplomaticRelation.Neutral, relation.diplomatic);

            // A further 30 for raiding takes the grudge to the threshold at the next turn end.
            // Castile declares war, and England's side of the relation shows it too.
            relation.AddGrudgeChange(Relation.GrudgeChangeReason.Raiding, 30);
            input.Run("key KeypadEnter");
            input.Run("wait");
            Assert.Equal(DiplomaticRelation.AtWar, england.relations[castile].diplomatic);
            Assert.Contains(game.events, e => e.actingMessage.Contains("Castile declares war on England"));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void ProposalsAreSentInTheDiplomacyWindowAndAnsweredInTheInbox()
        {
            GameManager game = Tutorial(19);
            Faction castile = game.localPlayer, england = game.allFactions[1], portugal = game.allFactions[2];
            // With three hotseat factions, the end-turn key hands the local player to England and
            // then Portugal, who answer the proposals.
            game.hotseatFactions = new[] { castile, england, portugal };
            // The chained assignment sets both relations to Neutral in one statement.
            _ = castile.relations[england].diplomatic = castile.relations[portugal].diplomatic = DiplomaticRelation.Neutral; // met
            var output = new StringWriter();
            var input = new Commands(output);

            input.Run("click Canvas/HUD/Diplomacy");
            input.Run("click Canvas/Windows/Diplomacy/Nation(Clone)[1]/Diplomatic/At peace");
            input.Run("click Canvas/Windows/Diplomacy/Nation(Clone)[2]/Diplomatic/At peace");
            // The trade relation changes at once, while the peace proposals wait in the other
            // side's awaitingProposals.
            input.Run("click Canvas/Windows/Diplomacy/Nation(Clone)[1]/Trade/Unregulated");
            Assert.Equal(TradeRelation.Unregulated, castile.relations[england].trade);
            Assert.Contains(new DiplomaticProposal(castile, england, DiplomaticRelation.AtPeace), england.relations[castile].awaitingProposals);

            input.Run("key KeypadEnter");
            input.Run("wait");
            Assert.Equal(england, game.localPlayer);
            input.Run("click Canvas/Event log/Reports/Event report(Clone)/Base");
            input.Run("texts Canvas/Dialogs");
            // England takes the first choice, which makes peace.
            input.Run("click Canvas/Dialogs/Dialog window(Clone)/Choices/Choice(Clone)[1]");
            Assert.Equal(DiplomaticRelation.AtPeace, castile.relations[england].diplomatic);

            input.Run("key KeypadEnter");
            input.Run("wait");
            input.Run("click Canvas/Event log/Reports/Event report(Clone)/Base");
            // Portugal takes the second choice, which refuses. The relation stays Neutral and the
            // proposal is cleared.
            input.Run("click Canvas/Dialogs/Dialog window(Clone)/Choices/Choice(Clone)[2]");
            Assert.Equal(DiplomaticRelation.Neutral, castile.relations[portugal].diplomatic);
            Assert.Empty(portugal.relations[castile].awaitingProposals);
            Assert.Contains("Castile proposes to mutually change diplomatic state to AtPeace", output.ToString());
            Assert.DoesNotContain("?", output.ToString());
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void WarIsDeclaredInTheDiplomacyWindowOnceConfirmed()
        {
            GameManager game = Tutorial(20);
            Faction castile = game.localPlayer, england = game.allFactions[1];
            _ = castile.relations[england];
            var input = new Commands(new StringWriter());

            input.Run("click Canvas/HUD/Diplomacy");
            input.Run("click Canvas/Windows/Diplomacy/Nation(Clone)[1]/Diplomatic/At war");
            // At war asks first, and the relation stays neutral until Button 1 of the modal window
            // confirms.
            Assert.Equal(DiplomaticRelation.Neutral, castile.relations[england].diplomatic);
            input.Run("click Canvas/Modal window(Clone)/Button 1");

            Assert.Equal(DiplomaticRelation.AtWar, england.relations[castile].diplomatic);
            Assert.Empty(Engine.exceptions);
        }
    }
}
