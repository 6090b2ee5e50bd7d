/*
 * Tests the map and its views on the scene's world, which Tutorial reloads for each test with that
 * test's own seed. Most tests drive the game as a player would: host input commands select, hover,
 * click and wait frames. The tests then read the Grid's tilemap layers, the HUD canvas and the
 * local player's perceived map. Snapshot records a whole layer cell by cell, so the generator
 * tests can show that the same seed paints the same map. The first group checks each visible job,
 * and the second checks the game rules those jobs depend on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using GameHost;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

namespace Game.Tests
{
    /// <summary>The map: generation, tiles, perception, the cell info, minimap and camera, the overlays, random events.</summary>
    public class MapTests
    {
        /// <summary>The scene's own world (as the tutorial starts it), with the host's input.</summary>
        static Commands Tutorial(int seed)
        {
            // Every test reloads the world, so state left by an earlier test does not carry over.
            TestRun.LoadTheScenesWorld(seed);
            // The input's text output goes to a discarded writer.
            return new Commands(new StringWriter());
        }

        /// <summary>
        /// Finds a named tilemap under the Grid object; this fails if the layer is missing.
        /// </summary>
        static Tilemap Layer(string name) => GameObject.Find("Grid/" + name).GetComponent<Tilemap>();

        /// <summary>
        /// Records the tile of every map cell, so two snapshots compare equal only if the whole
        /// layer matches.
        /// </summary>
        static Dictionary<Vector3Int, TileBase> Snapshot(Tilemap layer) => Map.main.allCellPositions.ToDictionary(c => c, c => layer.GetTile(c));

        /// <summary>
        /// Maps the camera's world position back to a map cell.
        /// </summary>
        static Vector3Int CameraCell() => Map.main.WorldToCell(Camera.main.transform.position);

        // ---- the jobs ----

        [Fact]
        public void TheV2GeneratorGivesTheSameWestForItsSeedWithTownsOnLandAndRuinsAndResourcesLaid()
        {
            Tutorial(61);
            // The hand-painted map, taken before any generation.
            var painted = Snapshot(Layer("Topology"));

            var west = GameObject.Find("Grid/Map generator (West)").GetComponent<ProceduralMapGeneratorV2>();
            west.TestRegeneration();
            var first = Snapshot(Layer("Topology"));
            var firstResources = Snapshot(Layer("Resources"));
            // Reverting must restore exactly the painted topology.
            west.RevertToOriginalMap();
            Assert.Equal(painted, Snapshot(Layer("Topology")));
            // Regenerating after the revert must reproduce the first generation's topology and
            // resources, which shows the generator depends only on its seed.
            west.TestRegeneration();

            Assert.Equal(first, Snapshot(Layer("Topology")));
            Assert.Equal(firstResources, Snapshot(Layer("Resources")));
            // More than 50 changed cells shows the western hemisphere was actually regenerated.
            Assert.True(first.Count(p => p.Value != painted[p.Key]) > 50, "the West is generated");
            // Every town west of the hemisphere line must stand on land with a city improvement
            // tile.
            foreach (Town town in Town.allTowns.Values.Where(t => t.locatedCell.x < Map.main.hemisphereSeparatingLongitude))
            {
                Assert.True(Map.main.IsLand(town.locatedCell));
                Assert.IsType<cityTile>(Map.main.GetImprovementTile(town.locatedCell));
            }
            var western = Map.main.allCellPositions.Where(c => c.x < Map.main.hemisphereSeparatingLongitude).ToList();
            Assert.Contains(western, c => Map.main.GetImprovementTile(c) == Content.ruins);
            Assert.Contains(western, c => Map.main.GetResourceAt(c) != null);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheV1AndTheDebugGeneratorGiveTheSameMapForTheSameSeed()
        {
            Tutorial(62);
            var painted = Snapshot(Layer("Topology"));
            var v1 = GameObject.Find("Grid/Map generator V1").GetComponent<ProceduralMapGenerator>();
            // Generates with seed 5, then with another algorithm and seed, then with seed 5 again;
            // the first and last maps must be equal.
            v1.RegenerateMap(HemisphereSelection.Western, MapGenerationAlgorithm.VoronoiContinents, 5);
            var first = Snapshot(Layer("Topology"));
            v1.RegenerateMap(HemisphereSelection.Western, MapGenerationAlgorithm.VoronoiTectonic, 6);
            v1.RegenerateMap(HemisphereSelection.Western, MapGenerationAlgorithm.VoronoiContinents, 5);
            Assert.Equal(first, Snapshot(Layer("Topology")));
            Assert.True(first.Count(p => p.Value != painted[p.Key]) > 50, "the West is generated");

            var maps = new List<string[]>();
            // Seeds 7, 7 and 8: the two runs with seed 7 must match, and the run with seed 8 must
            // differ. The world is reloaded before each run.
            foreach (int seed in new[] { 7, 7, 8 })
            {
                Tutorial(62);
                MapGenerator debug = Object.FindObjectOfType<MapGenerator>(true);
                // The debug generator draws from the global random state, so it is seeded just
                // before Generate.
                Random.InitState(seed);
                debug.Generate();
                // Tile names, with null for empty cells, so maps from different loads can be
                // compared.
                maps.Add(debug.topologyMap.GetTilesBlock(debug.topologyMap.cellBounds).Select(t => t?.name).ToArray());
            }
            Assert.Equal(maps[0], maps[1]);
            Assert.NotEqual(maps[0], maps[2]);
            Assert.Contains("Mountains", maps[0]);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TilesAreDrawnFromTheGameStateWhenTheirCellsRefresh()
        {
            Tutorial(63);
            Faction castile = GameManager.main.localPlayer;
            Town toledo = castile.CapitalTown;
            Tilemap resources = Layer("Resources");
            Vector3Int sugar = Map.main.EnumerateResourceCells().First(c => Map.main.GetResourceAt(c) == Content.sugar);
            Vector3Int empty = toledo.locatedCell + new Vector3Int(0, 3, 0);
            // Neither resource is drawn until Castile perceives it.
            Assert.Null(resources.GetSprite(sugar));
            Assert.Null(resources.GetSprite(empty));
            castile.perceptedMap.visibleResourceMap.AddRange(sugar, new[] { Content.sugar });
            // Castile is told of furs on a cell that holds no resource.
            castile.perceptedMap.visibleResourceMap.AddRange(empty, new[] { Content.furs });
            Map.main.UpdateMapView(castile.perceptedMap);
            Assert.Equal(Content.sugar.sprite, resources.GetSprite(sugar));
            // The perceived furs cell gets the "nothing found" sprite and not a furs sprite.
            Assert.Equal("- (nothing found)", resources.GetSprite(empty).name);

            // Owned cells are tinted in the owner's colour at an alpha of 0.3.
            Assert.Equal(new Color(castile.color.r, castile.color.g, castile.color.b, 0.3f), Layer("Ownership").GetColor(toledo.locatedCell));
            // A cell of Toledo's that neighbours a cell owned by another town or by no town, where
            // a border sprite must appear.
            Vector3Int edge = Map.main.allCellPositions.First(c => Map.main.GetCellOwnerTown(c) == toledo && c.Neighbours().Any(n => Map.main.GetCellOwnerTown(n) != toledo));
            Assert.StartsWith("border ", Layer("Borders").GetSprite(edge).name);
            Assert.Null(Layer("Borders").GetSprite(toledo.locatedCell));

            Vector3Int river = toledo.locatedCell + new Vector3Int(-1, 3, 0);
            Map.main.SetRiverTile(river, Content.river);
            // Two rivers side by side pick sprites facing each other: east on the left cell and
            // west on the right cell.
            Map.main.SetRiverTile(river + Vector3Int.right, Content.river);
            Assert.Equal("river e", Layer("Rivers").GetSprite(river).name);
            // The river tile animates; its second frame is the flowing version of the same sprite.
            Assert.Equal("river e flow", Layer("Rivers").GetAnimationData(river).animatedSprites[1].name);
            Assert.Equal("river w", Layer("Rivers").GetSprite(river + Vector3Int.right).name);
            Assert.Equal("temperate city chimneys 1", Layer("Improvements").GetAnimationData(toledo.locatedCell).animatedSprites[0].name);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void MovingARegimentChartsTheMapAndTheFogAndOwnershipAreDrawnFromThePerception()
        {
            Commands input = Tutorial(64);
            Faction castile = GameManager.main.localPlayer;
            Regiment soldier = castile.parties.Single().regiments.Single();
            Vector3Int from = soldier.locatedCell, to = from + new Vector3Int(1, 2, 0), beyond = to + new Vector3Int(0, 2, 0);
            // The cell two past the destination is neither visited nor seen before the move.
            Assert.DoesNotContain(beyond, castile.perceptedMap.visitedMap);
            Assert.Equal(Content.opaqueFog, Layer("Fog of war").GetTile(beyond));

            input.Run($"cell {from.x} {from.y}");
            // "right" makes the second cell command a right click, which orders the selected
            // regiment to move.
            input.Run($"cell {to.x} {to.y} right");
            input.Run("wait");

            Assert.Equal(to, soldier.locatedCell);
            Assert.Contains(beyond, castile.perceptedMap.visitedMap);
            // After the move the cell is visited but shown with shadow fog rather than opaque fog.
            Assert.Equal(Content.shadowFog, Layer("Fog of war").GetTile(beyond));
            foreach (Vector3Int cell in Map.main.allCellPositions)
            {
                // Sea cells must stay clear even where a faction owns them.
                Faction owner = Map.main.IsLand(cell) ? Map.main.GetCellOwnerFaction(cell) : null;
                Assert.Equal(owner == null ? Color.clear : new Color(owner.color.r, owner.color.g, owner.color.b, 0.3f), Layer("Ownership").GetColor(cell));
            }
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheCellInfoShowsTheHoveredCellAsTheLocalPlayerPerceivesIt()
        {
            Commands input = Tutorial(65);
            Town toledo = GameManager.main.localPlayer.CapitalTown;
            string Text(string name) => GameObject.Find("Canvas/Cell info/" + name).GetComponent<TMPro.TMP_Text>().text;

            input.Run($"hover {toledo.locatedCell.x} {toledo.locatedCell.y}");
            Assert.Equal("Grassland", Text("Terrain"));
            Assert.Equal("Town, roads", Text("Improvements"));
            Assert.Equal("Toledo, Castile", Text("Owner"));
            Assert.Equal("2", Text("Defense"));

            // A far cell Castile has not discovered shows no terrain and no owner.
            input.Run("hover 5 25");
            Assert.Equal("undiscovered terrain", Text("Terrain"));
            Assert.Equal("-", Text("Owner"));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheMinimapDrawsTerrainOwnersAndFogAndAClickOnItMovesTheCamera()
        {
            Commands input = Tutorial(66);
            // A click at these fractions of the minimap must centre the camera on cell 11,14.
            input.Run("click Canvas/HUD/Minimap at 0.26 0.52");
            Assert.Equal((Vector2)Map.main.CellToWorld(new Vector3Int(11, 14, 0)), (Vector2)Camera.main.transform.position);

            // Twenty frames give the minimap texture time to redraw.
            input.Run("frames 20");
            var minimap = (Texture2D)GameObject.Find("Canvas/HUD/Minimap").GetComponent<UnityEngine.UI.RawImage>().texture;
            Town toledo = GameManager.main.localPlayer.CapitalTown;
            Vector3Int wild = Map.main.allCellPositions.First(c => GameManager.main.localPlayer.perceptedMap.visitedMap.Contains(c) && Map.main.GetCellOwnerTown(c) == null);
            // Each minimap pixel stands for the cell with the same coordinates.
            Assert.Equal(GameManager.main.localPlayer.color, minimap.GetPixel(toledo.locatedCell.x, toledo.locatedCell.y));
            Assert.Equal(Map.main.GetTopologyTile(wild).minimapColor, minimap.GetPixel(wild.x, wild.y));
            // 40,25 is undiscovered, so its pixel shows the opaque fog colour.
            Assert.Equal(Content.opaqueFog.color, minimap.GetPixel(40, 25));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheCameraFollowsTheSelectedRegiment()
        {
            Commands input = Tutorial(67);
            Regiment soldier = GameManager.main.localPlayer.parties.Single().regiments.Single();
            // The camera does not start on the soldier, so the check below shows a real follow.
            Assert.NotEqual(soldier.locatedCell, CameraCell());
            input.Run($"cell {soldier.locatedCell.x} {soldier.locatedCell.y}");
            input.Run("frames 30");
            Assert.Equal(soldier.locatedCell, CameraCell());
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheSurveyOverlayCountsTheChosenResourceOnTheCellsInView()
        {
            Commands input = Tutorial(69);
            Town toledo = GameManager.main.localPlayer.CapitalTown;
            Tilemap survey = Layer("Survey");
            Vector3Int grain = toledo.locatedCell.Neighbours().First(c => Map.main.GetResourceAt(c) == Content.grain);
            Vector3Int timber = toledo.locatedCell.Neighbours().First(c => Map.main.GetResourceAt(c) == Content.timber);
            Vector3Int empty = toledo.locatedCell.Neighbours().First(c => Map.main.GetResourceAt(c) == null);
            input.Run($"cell {toledo.locatedCell.x} {toledo.locatedCell.y}");
            Assert.Null(survey.GetSprite(grain));

            input.Run("click Canvas/Survey/Resource");
            // Dropdown items are offset by one from Content.rawResources, as the added 1 shows.
            input.Run($"click Canvas/Survey/Resource/Dropdown List/Item {1 + System.Array.IndexOf(Content.rawResources, Content.grain)}");
            input.Run("frames 2");

            // The grain cell shows the count 2; a surveyed cell without grain shows "not found"; a
            // cell without any resource shows "not surveyed".
            Assert.Equal("2", survey.GetSprite(grain).name);
            Assert.Equal("x (not found)", survey.GetSprite(timber).name);
            Assert.Equal("? (not surveyed)", survey.GetSprite(empty).name);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheHighlighterClearsItselfTheNextFrameUnlessItPersists()
        {
            Tutorial(70);
            Tilemap highlighter = Layer("Highlighter");
            // A 2 by 2 block covering 30 to 31 and 7 to 8, filled by the four tiles.
            var bounds = new BoundsInt(30, 7, 0, 2, 2, 1);
            TileBase[] tiles = Enumerable.Repeat<TileBase>(ScriptableObject.CreateInstance<Tile>(), 4).ToArray();

            HighlighterMapManager.DrawOnHighlighterMap(bounds, tiles, false);
            Assert.NotNull(highlighter.GetTile(new Vector3Int(31, 8, 0)));
            // After two frames a highlight drawn without persistence has cleared itself.
            Engine.Frames(2);
            Assert.Null(highlighter.GetTile(new Vector3Int(31, 8, 0)));

            HighlighterMapManager.DrawOnHighlighterMap(bounds, tiles, true);
            Engine.Frames(2);
            Assert.NotNull(highlighter.GetTile(new Vector3Int(31, 8, 0)));
            // A persistent highlight stays until ClearHighlighterMap is called.
            HighlighterMapManager.ClearHighlighterMap();
            Assert.Null(highlighter.GetTile(new Vector3Int(31, 8, 0)));
        }

        [Fact]
        public void WagonsRunAlongALogisticRouteInView()
        {
            Commands input = Tutorial(71);
            Faction castile = GameManager.main.localPlayer;
            // A second Castilian town three cells north of the capital, so a logistic route can
            // join them.
            Town town = Town.CreateTown(Map.main, castile.CapitalTown.locatedCell + new Vector3Int(0, 3, 0), castile);
            Engine.Frames(1);
            castile.warehouse[Content.wagon] = 5;
            // Raising the logistic level needs wagons in the warehouse, and the costs to the
            // capital are recalculated so a path exists.
            town.logistics.pendingLogisticLevelChange = 1;
            castile.PerformLogisticAssignments();
            castile.perceptedMap.CalculateCostsToOwnerCapital();
            Assert.True(town.logistics.level > 0 && town.logistics.pathSinceLastUpdate.Count > 1);
            input.Run($"cell {castile.CapitalTown.locatedCell.x} {castile.CapitalTown.locatedCell.y}");

            input.Run("frames 30");

            var wagons = GameObject.Find("Trade routes").GetComponentsInChildren<SpriteRenderer>().Where(r => r.gameObject.activeSelf).ToList();
            Assert.NotEmpty(wagons);
            Assert.All(wagons, w => Assert.StartsWith("wagon ", w.sprite.name));
            // Each active wagon must sit on a cell of the route's path or next to one.
            Assert.All(wagons, w => Assert.Contains(Map.main.WorldToCell(w.transform.position), town.logistics.pathSinceLastUpdate.SelectMany(c => c.Neighbours(false, true))));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void ATownInViewIsDrawnFromItsBuildingsAndResidents()
        {
            Commands input = Tutorial(72);
            Town toledo = GameManager.main.localPlayer.CapitalTown;
            input.Run($"cell {toledo.locatedCell.x} {toledo.locatedCell.y}");
            input.Run("frames 2");

            var buildings = toledo.GetComponentsInChildren<SpriteRenderer>().Where(r => r.name.StartsWith("Building") && r.enabled).ToList();
            // " at night" is stripped so the sprite names match whatever the time of day.
            Assert.Equal(new[] { "palace", "house", "house", "house", "house" }, buildings.Select(b => b.sprite.name.Replace(" at night", "")));
            Assert.True(toledo.transform.Find("Citizen").GetComponent<SpriteRenderer>().enabled);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void TheAnimationDesyncRestartsFinishedWaves()
        {
            Commands input = Tutorial(73);
            Tilemap topology = Layer("Topology");
            var sea = Map.main.allCellPositions.Where(c => topology.GetTile(c) == Content.ocean).ToList();
            // Every ocean cell animates through all the wave sprites.
            Assert.All(sea, c => Assert.Equal(Content.waves.sprites.Length, topology.GetAnimationFrameCount(c)));

            input.Run("frames 60");

            // After 60 frames at least one wave has restarted, so not every sea cell stays on its
            // last frame.
            Assert.Contains(sea, c => topology.GetAnimationFrame(c) < topology.GetAnimationFrameCount(c) - 1);
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void RandomMapEventsPlaceCampsAndFishOnSuitableCellsEachCycle()
        {
            Tutorial(74);
            var fishBefore = Map.main.EnumerateResourceCells().Where(c => Map.main.GetResourceAt(c) == Content.fish).ToList();
            // The first event places camps and the second places fish, as the checks below show;
            // both are made certain.
            var mapEvents = Object.FindObjectOfType<TestRandomMapEvents>().RandomAdditionEvents;
            mapEvents[0].baseProbability = mapEvents[1].baseProbability = 1;
            for (int i = 0; i < 4; i++)
            {
                GameManager.main.OnGameTurnCycleComplete();
            }
            var camps = Map.main.allCellPositions.Where(c => Map.main.GetImprovementTile(c) == Content.camp).ToList();
            // Only fish that were not there before the cycles are checked.
            var fish = Map.main.EnumerateResourceCells().Where(c => Map.main.GetResourceAt(c) == Content.fish).Except(fishBefore).ToList();
            Assert.NotEmpty(camps);
            Assert.NotEmpty(fish);
            Assert.All(camps, c => Assert.True(Map.main.IsLand(c) && Map.main.GetCellOwnerFaction(c) == null));
            // New fish lie on water next to land.
            Assert.All(fish, c => Assert.True(!Map.main.IsLand(c) && c.Neighbours().Any(Map.main.IsLand)));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void RandomWorldEventsMakeRecruitsIllAndReportIt()
        {
            Tutorial(75);
            GameManager game = GameManager.main;
            // Every world event is made certain for the turn.
            Object.FindObjectOfType<RandomGlobalTransitionEventsManager>().events.ForEach(e => e.eventProbabilityPerTurn = 1);
            game.OnGameTurnCycleComplete();
            var ill = Town.allTowns.Values.SelectMany(t => t.allRecruits).Where(r => r.HasTrait(Content.fever)).ToList();
            Assert.NotEmpty(ill);
            // Only recruits in western towns fall ill.
            Assert.All(ill, r => Assert.True(r.town.locatedCell.x < Map.main.hemisphereSeparatingLongitude));
            Assert.Contains(game.events, e => e.newsTitle == "Smallpox" && e.actingMessage.Contains(ill[0].town.name));
            // At least one regiment has every recruit ill.
            Assert.Contains(Regiment.IterateAllRegiments(), r => r.recruits.All(x => x.HasTrait(Content.fever)));
            Assert.Empty(Engine.exceptions);
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void TheSurveyTellsExportableDisconnectedAndMismatchedProduction()
        {
            Commands input = Tutorial(76);
            Town cahokia = Town.allTowns.Values.Single(t => t.name == "Cahokia");
            // Three timber cells: east of Cahokia, west of it with a farm, and four cells north.
            Vector3Int exported = cahokia.locatedCell + Vector3Int.right, farmed = cahokia.locatedCell + Vector3Int.left, far = cahokia.locatedCell + new Vector3Int(0, 4, 0);
            foreach (Vector3Int cell in new[] { exported, farmed, far })
            {
                Map.main.AddResourceAt(cell, Content.timber.tile);
            }
            Map.main.AddImprovement(farmed, Content.farm);
            // This minimap click brings Cahokia into view, so the survey is drawn there.
            input.Run("click Canvas/HUD/Minimap at 0.31 0.7");
            // Sets the dropdown value directly, with the same offset by one as the click in the
            // survey test above.
            GameObject.Find("Canvas/Survey/Resource").GetComponent<TMPro.TMP_Dropdown>().value = 1 + System.Array.IndexOf(Content.rawResources, Content.timber);
            input.Run("frames 2");

            Tilemap survey = Layer("Survey");
            Assert.Equal("1 exportable", survey.GetSprite(exported).name);
            Assert.Equal("1 disconnected", survey.GetSprite(far).name);
            Assert.Equal("1 exportable", survey.GetSprite(farmed).name);
            // The farmed cell is drawn red and the plain exported cell white.
            Assert.Equal(Color.red, survey.GetColor(farmed));
            Assert.Equal(Color.white, survey.GetColor(exported));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void RandomEventsKeepToTheirConditionsAndDates()
        {
            Tutorial(77);
            GameManager game = GameManager.main;
            var mapEvents = Object.FindObjectOfType<TestRandomMapEvents>().RandomAdditionEvents;
            mapEvents[0].baseProbability = mapEvents[1].baseProbability = 1;
            // Restricting the camp event to mountains must leave the Improvements layer unchanged
            // after four cycles.
            mapEvents[0].tileCondition.topologyType = TopologyType_enum.mountain;
            Object.FindObjectOfType<RandomGlobalTransitionEventsManager>().events.ForEach(e => e.eventProbabilityPerTurn = 1);
            var improvements = Snapshot(Layer("Improvements"));
            // With world events certain, this date must still keep every recruit free of fever.
            game.date = new GameManager.Date(GameManager.Date.enum_seasons.Spring, 1502);

            for (int i = 0; i < 4; i++)
            {
                game.OnGameTurnCycleComplete();
            }

            Assert.Equal(improvements, Snapshot(Layer("Improvements")));
            Assert.DoesNotContain(Regiment.IterateAllRegiments().SelectMany(r => r.recruits), r => r.HasTrait(Content.fever));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void AForestStepStartlesBirdsAndAFarmAddsItsPastureBonus()
        {
            Commands input = Tutorial(78);
            Regiment soldier = GameManager.main.localPlayer.parties.Single().regiments.Single();
            Vector3Int forest = soldier.locatedCell + new Vector3Int(0, 1, 0);
            Map.main.AddImprovement(forest, Content.forest);
            input.Run($"cell {soldier.locatedCell.x} {soldier.locatedCell.y}");
            input.Run($"cell {forest.x} {forest.y} right");
            input.Run("wait");
            // The visual effect's recorded calls must include "Birds" after the step into the
            // forest.
            Assert.Contains(Object.FindObjectsOfType<UnityEngine.VFX.VisualEffect>(), v => v.calls.Contains("Birds"));

            Vector3Int grain = Map.main.EnumerateResourceCells().First(c => Map.main.GetResourceAt(c) == Content.grain);
            Assert.Equal(0, Map.main.GetBonusProductionAt(grain, Content.grain));
            Map.main.AddImprovement(grain, Content.farm);
            // A farm on grain adds a production bonus of 1 on that cell.
            Assert.Equal(1, Map.main.GetBonusProductionAt(grain, Content.grain));
            Assert.Empty(Engine.exceptions);
        }

        [Fact]
        public void ACapitalWhoseCitizensAllTrainedAsSoldiersShowsItsBarracksAndARuin()
        {
            Commands input = Tutorial(79);
            Town toledo = GameManager.main.localPlayer.CapitalTown;
            foreach (Recruit laborer in toledo.allRecruits.ToList())
            {
                // Training turns every citizen into a soldier, so no laborer is left in the
                // capital.
                laborer.ConvertTo(Content.soldier, method: Recruit.ConvertMethod.Training);
            }
            input.Run($"cell {toledo.locatedCell.x} {toledo.locatedCell.y}");
            input.Run("frames 2");

            var buildings = toledo.GetComponentsInChildren<SpriteRenderer>().Where(r => r.name.StartsWith("Building") && r.enabled).ToList();
            // One barracks per trained citizen, plus a ruin drawn after them.
            Assert.Equal(new[] { "palace", "barracks", "barracks", "barracks", "barracks", "ruins" }, buildings.Select(b => b.sprite.name.Replace(" at night", "")));
            Assert.Empty(Engine.exceptions);
        }
    }
}
