// The settings assets that PrefabsManager hands to the game, and the art collections that town drawers read.
using System.Collections.Generic;
using Aoiti.Traits;
using UnityEngine;

namespace GameHost
{
    public static partial class Content
    {
        public static PopGrowthSettings popGrowth;
        public static DiscriminationSettings discrimination;
        public static PlantationSettings plantation;
        public static OrderSettings order;
        public static EndGameSetings endGame;
        public static ReferenceCollection references;
        public static TownDetailsCollection townDetails;

        /// <summary>
        /// Reads fields that other builders assign (laborer, native, baseCitizenTrait, sugar,
        /// river, grassland, blank), so those must already be set when this runs; a field that is
        /// still null here is stored as null in the asset.
        /// </summary>
        [Part(40)]
        static void BuildSettings()
        {
            popGrowth = Asset<PopGrowthSettings>("PopGrowthSettings", s =>
            {
                s.baseTransition = Serialized.Defaults(new TraitTransition { baseProbability = 1, description = "A child is born." });
                s.recruitTypesToPickFrom[laborer] = laborer;
                s.recruitTypesToPickFrom[native] = native;
                s.traitsToAddToChild = new Trait[0];
                s.traitsToCarryToChild = new Trait[0];
                s.traitsToPopGrowth[baseCitizenTrait] = 6;
                s.degredationPerTurn = 2;
            });
            discrimination = Asset<DiscriminationSettings>("DiscriminationSettings", s =>
            {
                s.baseDiscriminationScore = 1;
                // Linear from (0, 0) to (10, 1): a count of 5 evaluates to 0.5 on this curve.
                s.countToScoreMultiplier = AnimationCurve.Linear(0, 0, 10, 1);
            });
            // riverTile and riverMarshTile both take the same river asset, and the topology marsh
            // is grassland, since BuildTiles builds no separate marsh tile.
            plantation = Asset<PlantationSettings>("PlantationSettings", s => { s.resourceType = sugar; s.riverTile = river; s.riverMarshTile = river; s.topoMarshTile = grassland; });
            order = Asset<OrderSettings>("OrderSettings");
            endGame = Asset<EndGameSetings>("EndGameSettings", s =>
            {
                s.conditionForScoringTown = new EndGameSetings.TownCondition { minPop = 1, hemisphere = Aoiti.Maps.TileCondition.Hemisphere.EasternHemisphere };
                // The victory table is keyed by score, 0 and 20; both entries share the blank
                // image and a scaler of 1.
                var victories = new LookupTable<int, EndGameSetings.EndGameAssets>
                {
                    { 0, new EndGameSetings.EndGameAssets { title = "Survival", message = "Your nation endures.", image = blank, scaler = 1 } },
                    { 20, new EndGameSetings.EndGameAssets { title = "Victory", message = "Your nation prevails over its rivals.", image = blank, scaler = 1 } },
                };
                // These two fields are reached by name through Serialized.Set, so a renamed field
                // in EndGameSetings isn't caught by the compiler.
                Serialized.Set(s, "scoreToVictoryAssets", victories);
                Serialized.Set(s, "defeatAssets", new List<EndGameSetings.EndGameAssets> { new EndGameSetings.EndGameAssets { title = "Defeat", message = "Your nation is no more.", image = blank, scaler = 1 } });
            });
            // Starts empty; RegisterAssetReferences later replaces this list with every asset it
            // finds and clears and refills both ID maps, so entries added here wouldn't survive.
            references = Asset<ReferenceCollection>("ReferenceCollection", s => s.references = new List<Object>());
            townDetails = Asset<TownDetailsCollection>("TownDetailsCollection", s =>
            {
                s.cityCenterSprites[0] = blank;
                s.tradeRouteBuildingSprites = Animations("Trade route buildings", "daytime", "nighttime");
                s.ruinBuildingSprites = Animations("Ruins", "daytime", "nighttime");
                s.governmentSprites = Animations("Government buildings", "daytime", "nighttime");
                // Outer and inner keys are the same trait: the houses animation is filed under
                // baseCitizenTrait twice, and the barracks below under baseUnitTrait twice.
                s.townPopSprites[baseCitizenTrait] = new SerializableDictionary<Trait, Aoiti.Animations.SpriteCollection> { { baseCitizenTrait, Animations("Houses", "daytime", "nighttime") } };
                s.unitBuildingSprites[baseUnitTrait] = new SerializableDictionary<Trait, Aoiti.Animations.SpriteCollection> { { baseUnitTrait, Animations("Barracks", "daytime", "nighttime") } };
            });
        }
    }
}
