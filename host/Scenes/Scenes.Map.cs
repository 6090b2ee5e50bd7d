// Scene 1: the map. A hex Grid with the Map's tilemaps, the painted starting map (two continents, one in each
// hemisphere, with a few resources), the "Towns" object (TownsManager) and the map generators that NewGameSetup's
// West/East regenerate buttons run.
using System.Collections.Generic;
using Aoiti.Maps;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>
        /// The painted map covers columns 0 to 43 and rows 0 to 27. The camera position, the
        /// latitude rows and the debug grid's bounds are all derived from these values.
        /// </summary>
        public const int MapWidth = 44, MapHeight = 28;
        /// <summary>The column of sea between the Old World (east) and the New World (west).</summary>
        public const int Separator = MapWidth / 2;

        static Map map;
        static TownsManager townsManager;
        static GameObject towns;
        /// <summary>
        /// GameMap creates all nine of these. surveyMap and cloudsMap are added later, in
        /// GameMapLayers.
        /// </summary>
        static Tilemap topologyMap, riverMap, roadMap, resourceMap, improvementMap, ownershipMap, borderMap, highlighterMap, fogMap;
        /// <summary>
        /// This holds the nine tilemaps in the order they are created. GameCommands hands it to
        /// PrefabsManager.
        /// </summary>
        static Tilemap[] tilemaps;
        /// <summary>
        /// These are kept so that GameMapLayers can add ruins to both generators after they are
        /// built.
        /// </summary>
        static ProceduralMapGeneratorV2 westGenerator, eastGenerator;

        [Part(20)]
        static void GameMap()
        {
            GameObject grid = Root("Grid");
            // 1.1547 is 2/√3, the height of a pointy hex that is one unit wide. Neighbouring rows
            // therefore sit 0.866 units apart.
            Make.Component<Grid>(grid, g => { g.cellLayout = GridLayout.CellLayout.Hexagon; g.cellSize = new Vector3(1, 1.1547f, 0); });
            topologyMap = Tilemap(grid, "Topology");
            riverMap = Tilemap(grid, "Rivers");
            roadMap = Tilemap(grid, "Roads");
            improvementMap = Tilemap(grid, "Improvements");
            resourceMap = Tilemap(grid, "Resources");
            ownershipMap = Tilemap(grid, "Ownership");
            borderMap = Tilemap(grid, "Borders");
            highlighterMap = Tilemap(grid, "Highlighter");
            fogMap = Tilemap(grid, "Fog of war");
            tilemaps = new[] { topologyMap, riverMap, roadMap, improvementMap, resourceMap, ownershipMap, borderMap, highlighterMap, fogMap };
            // Painting runs before the Map component is created, so Map and the later parts find
            // the tiles already set.
            PaintStartingMap();

            map = Make.Component<Map>(grid, m =>
            {
                Serialized.Set(m, "FOWMap", fogMap);
                Serialized.Set(m, "resourceMap", resourceMap);
                Serialized.Set(m, "improvementMap", improvementMap);
                Serialized.Set(m, "roadMap", roadMap);
                Serialized.Set(m, "riverMap", riverMap);
                Serialized.Set(m, "topologyMap", topologyMap);
                Serialized.Set(m, "ownershipMap", ownershipMap);
                Serialized.Set(m, "borderMap", borderMap);
                Serialized.Set(m, "highlighterMap", highlighterMap);
                Serialized.Set(m, "defaultOceanTile", Content.ocean);
                // Shade is mapped from the 0..1 input range into the 0.4..1 output range.
                Serialized.Set(m, "_minMaxShadeIn", new Vector2(0, 1));
                Serialized.Set(m, "_minMaxShadeOut", new Vector2(0.4f, 1));
                m.OpaqueFOWTile = Content.opaqueFog;
                m.ShadowFOWTile = Content.shadowFog;
                m.hemisphereSeparatingLongitude = Separator;
                // With 28 rows, the tropic is row 7 and the arctic circle is row 21. Integer
                // division rounds down, so 30 rows would give 7 and 22.
                m.TropicOfCancerY = MapHeight / 4;
                m.AcrticCircleY = MapHeight * 3 / 4;
            });

            towns = Make.Child(grid, "Towns");
            // Map and TownsManager refer to each other. The town manager gets the map first, then
            // the map is given the town manager once both exist.
            townsManager = Make.Component<TownsManager>(towns, t => Serialized.Set(t, "map", map));
            Serialized.Set(map, "townsManager", townsManager);

            // The two generators get the same settings. Only testHemisphere differs between them.
            westGenerator = Generator(grid, "Map generator (West)", HemisphereSelection.Western);
            eastGenerator = Generator(grid, "Map generator (East)", HemisphereSelection.Eastern);
        }

        /// <summary>
        /// Each layer gets its own child object under the grid, named after the layer.
        /// </summary>
        static Tilemap Tilemap(GameObject grid, string name) => Make.Component<Tilemap>(Make.Child(grid, name));

        /// <summary>The map as the scene file paints it: sea, and a continent in each hemisphere.</summary>
        static void PaintStartingMap()
        {
            // Every one of the 44 × 28 = 1232 cells gets terrain, ownership, a border and an
            // opaque fog tile, so the whole map starts fogged.
            for (int x = 0; x < MapWidth; x++)
            {
                for (int y = 0; y < MapHeight; y++)
                {
                    var cell = new Vector3Int(x, y, 0);
                    topologyMap.SetTile(cell, StartingTerrain(x, y));
                    ownershipMap.SetTile(cell, Content.ownership);
                    borderMap.SetTile(cell, Content.border);
                    fogMap.SetTile(cell, Content.opaqueFog);
                }
            }
        }

        static TileBase StartingTerrain(int x, int y)
        {
            // Each half gets an ellipse centred on its own middle column: 11 in the west and 33 in
            // the east. The ellipse spans 8.5 columns and 11.5 rows either side of row 14. The 2.5
            // subtracted from each half-width leaves a margin of sea around each continent.
            float cx = x < Separator ? Separator / 2f : Separator * 1.5f;
            float dx = (x - cx) / (Separator / 2f - 2.5f), dy = (y - MapHeight / 2f) / (MapHeight / 2f - 2.5f);
            // A cell is land when dx² + dy² ≤ 1. Cell (11, 14) gives 0 and is land. Cell (2, 14)
            // gives (9 / 8.5)² ≈ 1.12 and is sea. Column 22 is always sea.
            if (x == Separator || dx * dx + dy * dy > 1)
            {
                return Content.ocean;
            }
            // Rows 22 and above are tundra, rows below 6 are plains, and the rows between are
            // grassland. Hills appear where x + y is a multiple of 7; for example, (10, 11) sums
            // to 21.
            if (y >= MapHeight - 6)
            {
                return Content.tundra;
            }
            if (y < 6)
            {
                return Content.plains;
            }
            return (x + y) % 7 == 0 ? Content.hills : Content.grassland;
        }

        /// <summary>Places a town of the scene on the painted map: the city improvement, a road, and resources around it.</summary>
        static void PaintTownSite(Vector3Int cell, params Aoiti.Industry.ResourceType[] resources)
        {
            // The town's own cell gets the city and a road. Its resources are placed on the
            // surrounding cells.
            improvementMap.SetTile(cell, Content.city);
            roadMap.SetTile(cell, Content.road);
            Vector3Int[] around = cell.Neighbours(false);
            // Resources fill the neighbours in the order Neighbours returns them. Resources beyond
            // the last neighbour are dropped, and neighbours beyond the last resource keep their
            // current tiles.
            for (int i = 0; i < resources.Length && i < around.Length; i++)
            {
                resourceMap.SetTile(around[i], resources[i].tile);
            }
        }

        static ProceduralMapGeneratorV2 Generator(GameObject grid, string name, HemisphereSelection hemisphere)
        {
            return Make.Component<ProceduralMapGeneratorV2>(Make.Child(grid, name), g =>
            {
                Serialized.Set(g, "testHemisphere", hemisphere);
                // The ocean tile is the only sea tile.
                Serialized.Set(g, "seaTiles", new List<ProceduralMapGeneratorV2.WeightedTopologyTile> { new ProceduralMapGeneratorV2.WeightedTopologyTile { tile = Content.ocean } });
                Serialized.Set(g, "riverTiles", new List<riverTile> { Content.river });
                Serialized.Set(g, "riverDeltaTile", Content.riverDelta);
                // The bands have thickness weights of 0.5, 1, 2 and 1, so temperate carries the
                // largest weight. Band also gives each of them hills, mountains, forest and fish.
                Serialized.Set(g, "biomeBandsNorthToSouth", new List<ProceduralMapGeneratorV2.BiomeLatitudeBand>
                {
                    Band("Arctic", 0.5f, new[] { Content.arctic }, Content.furs),
                    Band("Boreal", 1, new[] { Content.tundra }, Content.furs, Content.timber),
                    Band("Temperate", 2, new[] { Content.grassland }, Content.grain, Content.timber),
                    Band("Subtropical", 1, new[] { Content.plains, Content.desert }, Content.sugar, Content.tobacco, Content.grain),
                });
                // Each settings block is read, edited and written back with Serialized.Set. The
                // edits therefore take effect whether Get returns a copy or the stored object.
                var ridges = (ProceduralMapGeneratorV2.RidgeFieldSettings)Serialized.Get(g, "ridgeFieldSettings");
                ridges.landAmount = 0.45f;
                ridges.continentScale = 0.07f;
                ridges.continentRegionalScale = 0.14f;
                ridges.totalRidgeLength = 30;
                ridges.minRidgeLength = 4;
                ridges.maxRidgeLength = 10;
                ridges.maxRidgeSpread = 2;
                ridges.centralSeaBasePenaltyDepth = 2;
                ridges.centralSeaRidgePenaltyDepth = 2;
                Serialized.Set(g, "ridgeFieldSettings", ridges);
                var rivers = (ProceduralMapGeneratorV2.RiverGenerationSettingsV2)Serialized.Get(g, "riverSettings");
                rivers.sourceDensity = 0.01f;
                Serialized.Set(g, "riverSettings", rivers);
                var resources = (ProceduralMapGeneratorV2.ResourceGenerationSettingsV2)Serialized.Get(g, "resourceSettings");
                resources.landResourceChance = 0.2f;
                resources.seaResourceChance = 0.08f;
                // The resource list is replaced, not added to, so only the raw resources from
                // Content remain.
                resources.allResources = new List<ProceduralMapGeneratorV2.WeightedResourceTileV2>();
                foreach (var type in Content.rawResources)
                {
                    // Fish is allowed only at sea. Every other raw resource is allowed only on
                    // flatland and hills.
                    resources.allResources.Add(new ProceduralMapGeneratorV2.WeightedResourceTileV2 { tile = type.tile, allowSea = type == Content.fish, allowFlatland = type != Content.fish, allowHill = type != Content.fish });
                }
                Serialized.Set(g, "resourceSettings", resources);
                var cities = (ProceduralMapGeneratorV2.CitiesRegimentsPassSettingsV2)Serialized.Get(g, "citiesRegimentsPassSettings");
                cities.repositionAfterGeneration = true;
                cities.fallbackCityTile = Content.city;
                cities.dockTile = Content.dock;
                // Capitals are at least 6 apart. Towns are at least 4 from each other and at most
                // 8 from their capital. Roads grow over 2 to 4 expansion iterations.
                cities.minCapitalDistance = 6;
                cities.minTownDistanceFromTown = 4;
                cities.maxTownDistanceFromCapital = 8;
                cities.minRoadExpansionIterations = 2;
                cities.maxRoadExpansionIterations = 4;
                Serialized.Set(g, "citiesRegimentsPassSettings", cities);
                // Farm is the only improvement chosen for random upgrades. The starting extractor
                // fraction is 1.
                Serialized.Set(g, "randomUpgradeImprovements", new List<extractionSiteTile> { Content.farm });
                Serialized.Set(g, "startingExtractorFraction", 1f);
            });
        }

        static ProceduralMapGeneratorV2.BiomeLatitudeBand Band(string name, float thickness, topologyTile[] flatland, params Aoiti.Industry.ResourceType[] resources)
        {
            // Every band uses the same forest chance multiplier of 1.
            var band = new ProceduralMapGeneratorV2.BiomeLatitudeBand { name = name, thicknessWeight = thickness, forestChanceMultiplier = 1 };
            foreach (topologyTile tile in flatland)
            {
                band.flatlandTiles.Add(new ProceduralMapGeneratorV2.WeightedTopologyTile { tile = tile });
            }
            // Hills, mountains and forest are the same in every band. Only the flatland tiles and
            // the resources differ.
            band.hillTiles.Add(new ProceduralMapGeneratorV2.WeightedTopologyTile { tile = Content.hills });
            band.mountainTiles.Add(new ProceduralMapGeneratorV2.WeightedTopologyTile { tile = Content.mountains });
            band.forestTiles.Add(new ProceduralMapGeneratorV2.WeightedForestTile { tile = Content.forest });
            foreach (var resource in resources)
            {
                band.resourceTiles.Add(resource.tile);
            }
            // Fish is added after the band's own resources, so every band's resource list ends
            // with fish.
            band.resourceTiles.Add(Content.fish.tile);
            return band;
        }
    }
}
