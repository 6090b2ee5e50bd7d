// Map tiles: terrains (the topology tiles the map generator picks from), rivers, roads, improvements (city, dock,
// forest, farm), fog of war, ownership and borders.
using Aoiti.Maps;
using UnityEngine;

namespace GameHost
{
    public static partial class Content
    {
        /// <summary>
        /// Built by Terrain; ocean is the only sea terrain, and mountains the only one that isn't
        /// traversable.
        /// </summary>
        public static topologyTile ocean, grassland, plains, tundra, hills, mountains, desert, arctic;
        public static riverTile river, riverDelta;
        public static roadTile road;
        public static cityTile city;
        public static dockTile dock;
        public static forestTile forest;
        public static extractionSiteTile farm;
        public static FogTile opaqueFog, shadowFog;
        public static ownershipTile ownership;
        public static borderTile border;

        /// <summary>
        /// Reads grain, sugar, tobacco and blank from other builders; the river and grassland built
        /// here are read by BuildSettings.
        /// </summary>
        [Part(15)]
        static void BuildTiles()
        {
            // Arguments run name, land, climate, topology, sub-climate, traversable, movement cost
            // and minimap colour, then the optional defence (default 0) and disguise (default
            // 0.1); hills and mountains are the only terrains that pass those last two.
            ocean = Terrain("Ocean", false, Climate_enum.temperate, TopologyType_enum.sea, SubClimate_enum.undefined, true, 20, new Color(0.1f, 0.2f, 0.6f));
            grassland = Terrain("Grassland", true, Climate_enum.temperate, TopologyType_enum.flatland, SubClimate_enum.coolTemperate, true, 10, new Color(0.3f, 0.7f, 0.3f));
            plains = Terrain("Plains", true, Climate_enum.hot, TopologyType_enum.flatland, SubClimate_enum.warmTemperate, true, 10, new Color(0.6f, 0.7f, 0.3f));
            tundra = Terrain("Tundra", true, Climate_enum.cold, TopologyType_enum.flatland, SubClimate_enum.tundra, true, 15, new Color(0.6f, 0.7f, 0.6f));
            hills = Terrain("Hills", true, Climate_enum.temperate, TopologyType_enum.hill, SubClimate_enum.coolTemperate, true, 20, new Color(0.5f, 0.5f, 0.3f), 2, 0.2f);
            mountains = Terrain("Mountains", true, Climate_enum.cold, TopologyType_enum.mountain, SubClimate_enum.arctic, false, 50, new Color(0.5f, 0.5f, 0.5f), 4, 0.4f);
            desert = Terrain("Desert", true, Climate_enum.hot, TopologyType_enum.flatland, SubClimate_enum.desert, true, 15, new Color(0.9f, 0.8f, 0.5f));
            arctic = Terrain("Arctic", true, Climate_enum.cold, TopologyType_enum.flatland, SubClimate_enum.arctic, true, 25, Color.white);

            // Both river types cost 10 to move through; the delta differs only in its riverType.
            river = Asset<riverTile>("River", t => { t.riverType = enum_RiverType.river; t.movementCost = 10; t.staticSpriteSet = new[] { blank }; t.isAnimated = false; });
            riverDelta = Asset<riverTile>("River delta", t => { t.riverType = enum_RiverType.delta; t.movementCost = 10; t.staticSpriteSet = new[] { blank }; t.isAnimated = false; });
            // Set only after both rivers exist, because each lists the other; the chained
            // assignment gives both tiles one and the same array, so changing an element through
            // one changes it for the other too.
            river.connectableTiles = riverDelta.connectableTiles = new UnityEngine.Tilemaps.TileBase[] { river, riverDelta };
            // The road's bonus of 5 sets against terrain base costs that run from 10 to 50 above.
            road = Asset<roadTile>("Road", t => { t.movementBonus = 5; t.staticSpriteSet = new[] { blank }; t.isAnimated = false; });

            city = Asset<cityTile>("City", t =>
            {
                t.improvementType = ImprovementType.townCenter;
                t.defenseBonus = 2;
                // Covers hot, temperate and cold, the three climates that the terrains above use.
                foreach (Climate_enum climate in new[] { Climate_enum.hot, Climate_enum.temperate, Climate_enum.cold })
                {
                    t.climateSprites[climate] = new[] { blank };
                }
            });
            dock = Asset<dockTile>("Dock", t =>
            {
                t.dockingCost = 10;
                // Asset is called once here, so all four dock slots hold the same TileAnimation.
                t.TemperateAndWestside = t.ColdAndWestside = t.TemperateAndEastside = t.ColdAndEastside = Asset<TileAnimation>("Dock animation", a => { a.defaultSprite = blank; a.sprites = new[] { blank }; a.speed = 1; });
            });
            forest = Asset<forestTile>("Forest", t => { t.improvementType = ImprovementType.forest; t.sprite = blank; t.disguiseBonus = 0.3f; t.movementCost = 10; });
            farm = Asset<extractionSiteTile>("Farm", t =>
            {
                t.improvementType = ImprovementType.extraction;
                // The default collection has bonus 0; grain, sugar and tobacco each get a separate
                // collection with bonus 1, because every Pasture call makes a new one.
                t.defaultPastureCollection = Pasture(0);
                t.pastureCollections[grain] = Pasture(1);
                t.pastureCollections[sugar] = Pasture(1);
                t.pastureCollections[tobacco] = Pasture(1);
            });

            opaqueFog = Asset<FogTile>("Uncharted", t => { t.staticSpriteSet = new[] { blank }; t.color = Color.black; });
            // The same black as the uncharted fog, but at half alpha (0.5).
            shadowFog = Asset<FogTile>("Shade", t => { t.staticSpriteSet = new[] { blank }; t.color = new Color(0, 0, 0, 0.5f); });
            ownership = Asset<ownershipTile>("Ownership", t => t.sprite = blank);
            border = Asset<borderTile>("Border", t => { t.staticSpriteSet = new[] { blank }; t.isAnimated = false; });
        }

        static topologyTile Terrain(string name, bool land, Climate_enum climate, TopologyType_enum type, SubClimate_enum subClimate, bool traversable, int movementCost, Color minimap, int defense = 0, float disguise = 0.1f)
        {
            return Asset<topologyTile>(name, t =>
            {
                t.isLand = land;
                t.climate = climate;
                t.topologyType = type;
                t.subClimate = subClimate;
                t.isTraversable = traversable;
                t.baseMovementCost = movementCost;
                // Only sea tiles carry a landing cost: 30 for ocean, 0 for every land terrain.
                t.landingCost = land ? 0 : 30;
                t.baseDefenseBonus = defense;
                t.baseDisguisibility = disguise;
                t.minimapColor = minimap;
                t.definition = name;
                // Every terrain gets the same kind of one-sprite blank set and no animation.
                t.staticSpriteSet = new[] { blank };
                t.isAnimated = false;
            });
        }

        /// <summary>
        /// Makes a fresh collection on each call, with sprites for the three climates, so each
        /// resource's entry can change without touching the others.
        /// </summary>
        static ClimateKeyedTileCollection Pasture(int productionBonus)
        {
            var c = Serialized.Defaults(new ClimateKeyedTileCollection { productionBonus = productionBonus });
            foreach (Climate_enum climate in new[] { Climate_enum.hot, Climate_enum.temperate, Climate_enum.cold })
            {
                c.climateSprites[climate] = new[] { blank };
            }
            return c;
        }
    }
}
