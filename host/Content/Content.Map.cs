// The map's other tiles and their art: the survey overlay, the no-resource mark, ruins (discoverables the map generator
// lays), an abandoned camp (a plain improvement that random map events place), the neighbour rules of rivers, roads and
// borders, waves and river flow (animations), the cities' smoke (an animation per climate), forest birds, the
// improvements' names, the drawings of town buildings, and the trait that random world events give.
using System.Collections.Generic;
using Aoiti.Maps;
using Aoiti.Traits;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace GameHost
{
    public static partial class Content
    {
        public static surveyTile survey;
        public static NoResourceTile noResource;
        public static DiscoverableTile ruins;
        public static BasicImprovementTile camp;
        public static TileAnimation waves;
        public static Trait fever;

        [Part(65)]
        static void BuildMapTiles()
        {
            // Relies on ocean, river, road, border, city, dock, farm, forest, townDetails,
            // baseCitizenTrait, baseUnitTrait and blank already existing, because this method only
            // sets their fields and never creates them.
            survey = Asset<surveyTile>("Survey", t =>
            {
                t.notFoundSprite = Sprite("x (not found)");
                t.notSurveyedSprite = Sprite("? (not surveyed)");
                // Each count array holds eight sprites named by index plus the suffix; for
                // example, slot 3 is "3" here, "3 exportable" on the next line and "3
                // disconnected" after that.
                t.productionCountSprites = Counts("");
                t.exportableProductionCountSprites = Counts(" exportable");
                t.disconnectedProductionCountSprites = Counts(" disconnected");
            });
            // The sprite is assigned through Serialized.Set by field name, not through a property.
            noResource = Asset<NoResourceTile>("No resource", t => Serialized.Set(t, "noResourceSprite", Sprite("- (nothing found)")));
            ruins = Asset<DiscoverableTile>("Ruins", t =>
            {
                t.improvementType = ImprovementType.discoverable;
                t.definition = "Ruins";
                t.staticSpriteSet = new[] { Sprite("ruins") };
                // The table's only entry has probability 1, and its gift is gold with
                // goldGiftAmount holding 10 and 30.
                t.giftsLookupTable.Add(new DiscoverableTile.ProbValPair<float, GiftData> { Probability = 1, Value = Serialized.Defaults(new GiftData { discoveryEvent = GiftData.OnDiscoveryEvent.Gold, goldGiftAmount = new Vector2Int(10, 30) }) });
            });
            camp = Asset<BasicImprovementTile>("Abandoned camp", t => { t.improvementType = ImprovementType.basic; t.definition = "Abandoned camp"; t.defenseBonus = 1; t.sprite = Sprite("abandoned camp"); });

            // Three frames at speed 2 with the LoopOnce flag, starting from the blank sprite; the
            // ocean tile then uses this as its default animation.
            waves = Asset<TileAnimation>("Waves", a => { a.defaultSprite = blank; a.sprites = new[] { Sprite("wave 1"), Sprite("wave 2"), Sprite("wave 3") }; a.speed = 2; a.flags = TileAnimationFlags.LoopOnce; });
            ocean.isAnimated = true;
            ocean.defaultAnimation = waves;
            // Only the river is flowing, so it gets an animation per neighbour rule, while road
            // and border get static sprites.
            Rules(river, "river", true);
            Rules(road, "road", false);
            Rules(border, "border", false);
            // Each of the three climates gets two animations; for example, hot uses "hot city
            // smoke" and "hot city chimneys", since the enum member prints as its name.
            foreach (Climate_enum climate in new[] { Climate_enum.hot, Climate_enum.temperate, Climate_enum.cold })
            {
                city.climateAnimations[climate] = new[] { Smoke($"{climate} city smoke"), Smoke($"{climate} city chimneys") };
            }
            city.definition = "Town";
            dock.definition = "Dock";
            farm.definition = "Farm";
            forest.definition = "Forest";
            forest.flyBirds = true;
            // The forest's topology is the blank sprite, so only the flora sprite shows.
            forest.topologySprites = List(blank);
            forest.floraSprites = List(Sprite("forest"));

            townDetails.governmentSprites = Drawings("palace");
            townDetails.ruinBuildingSprites = Drawings("ruins");
            townDetails.tradeRouteBuildingSprites = Drawings("trading post");
            // Both indexer keys are the same base trait, so this sets one entry for base citizens
            // and one for base units.
            townDetails.townPopSprites[baseCitizenTrait][baseCitizenTrait] = Drawings("house");
            townDetails.unitBuildingSprites[baseUnitTrait][baseUnitTrait] = Drawings("barracks");

            fever = Asset<Trait>("Fever", t => t.info = "Sick with fever.");
        }

        /// <summary>A town building's drawing by day and by night.</summary>
        static Aoiti.Animations.SpriteCollection Drawings(string name)
        {
            // For example, Drawings("palace") pairs the sprite "palace" under "daytime" with
            // "palace at night" under "nighttime".
            return Asset<Aoiti.Animations.SpriteCollection>(name, c =>
            {
                c.Add("daytime", Frames(Sprite(name)));
                c.Add("nighttime", Frames(Sprite(name + " at night")));
            });
        }

        static Sprite[] Counts(string kind)
        {
            // The array has a fixed size of eight, so only counts 0 to 7 get a sprite.
            var sprites = new Sprite[8];
            for (int i = 0; i < sprites.Length; i++)
            {
                sprites[i] = Sprite(i + kind);
            }
            return sprites;
        }

        /// <summary>
        /// Smoke alternates "name 1" and "name 2" at speed 1 and, unlike the waves, sets no flags.
        /// </summary>
        static TileAnimation Smoke(string name) => Asset<TileAnimation>(name, a => { a.defaultSprite = blank; a.sprites = new[] { Sprite(name + " 1"), Sprite(name + " 2") }; a.speed = 1; });

        /// <summary>Every combination of connected neighbours (the tile's own "Reset rules with all combos"), each with its sprite
        /// (and, for a flowing tile, an animation) named after the connected sides.</summary>
        static void Rules(AnimatedRuleTile tile, string name, bool flowing)
        {
            // The rules array is filled by this call, and the loop only names each rule's sprite
            // or animation.
            tile.ResetRulesWithAllCombos();
            for (int i = 0; i < tile.rules.Length; i++)
            {
                TileRule rule = tile.rules[i];
                // Sides are collected in the order e, ne, se, w, sw, nw, which sets the order of
                // the parts in the sprite name.
                var sides = new List<string>();
                if (rule.eastConnected) sides.Add("e");
                if (rule.northeastConnected) sides.Add("ne");
                if (rule.southeastConnected) sides.Add("se");
                if (rule.westConnected) sides.Add("w");
                if (rule.southwestConnected) sides.Add("sw");
                if (rule.northwestConnected) sides.Add("nw");
                // For example, a river rule connected east and west gives "river e-w", while a
                // rule with no connected side gives "river " trimmed to "river".
                string sprite = $"{name} {string.Join("-", sides)}".Trim();
                if (flowing)
                {
                    // The flowing animation alternates the rule's sprite with its "flow" sprite at
                    // speed 2, and its delay comes from the cell position.
                    rule.animation = Asset<TileAnimation>(sprite, a => { a.defaultSprite = Sprite(sprite); a.sprites = new[] { a.defaultSprite, Sprite(sprite + " flow") }; a.speed = 2; a.delayMethod = TileAnimation.Enum_AnimationDelayMethod.CellPosMultiplication; });
                }
                else if (sides.Count > 0 || name != "border")
                {
                    // A border with no connected side gets no sprite, while a road with none gets
                    // the plain "road" sprite.
                    rule.sprite = Sprite(sprite);
                }
                // The changed rule is stored back into its slot of the array.
                tile.rules[i] = rule;
            }
            // Rule application is turned on for every tile, but the tile is marked animated only
            // when it flows.
            tile.applyRules = true;
            tile.isAnimated = flowing;
        }
    }
}
