// Scene 1, the game: the managers (GameManager, PrefabsManager), the camera, the event system, TestMoveArmy (the
// player's input and the command queue) and the VFX manager.
using System.Collections.Generic;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.VFX;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>
        /// prefabsManager is used again in GameCommands, which gives it the map's tilemaps.
        /// testMoveArmy holds the component that GameCommands makes.
        /// </summary>
        static GameManager gameManager;
        static PrefabsManager prefabsManager;
        static TestMoveArmy testMoveArmy;

        [Part(0)]
        static void GameManagers()
        {
            // GameManager and PrefabsManager share this one root object.
            GameObject go = Root("GameManager");
            gameManager = Make.Component<GameManager>(go, gm =>
            {
                gm.expandShrinkRoadsInSummer = true;
                gm._difficulty = 1;
                gm.basicRoadTile = Content.road;
                // Market prices are held between 8 and 34.
                gm.market.PriceLimits = new MinMaxInt(8, 34);
                // Local food production takes grain and fish as inputs and turns 2 of them into
                // each meal.
                gm.localFoodProduction = new GameManager.LocalProduction { inputTypes = Content.List(Content.grain, Content.fish), inputPerProduct = 2, outputType = Content.meal };
                // Sugar replants only where humidity and temperature are within 0..10 and shade is
                // within -5..5.
                gm.replantationConditions[Content.sugar] = new PlantationSettings.PlantationCondition { humidityLimits = new Vector2Int(0, 10), shadeLimits = new Vector2Int(-5, 5), temperatureLimits = new Vector2Int(0, 10) };
                // Tobacco is given sugar's condition after it has been set, so changing the limits
                // on the line above changes tobacco as well.
                gm.replantationConditions[Content.tobacco] = gm.replantationConditions[Content.sugar];
                // Capital weighs 10, trade routes 2, and the other modifiers 1. The
                // owner-switching threshold is 5 per population for rebels and a flat 20 for
                // everyone else.
                gm.influenceSettings = new GameManager.InfluenceSettings
                {
                    discriminationMultiplier = 1,
                    tradeRouteModifier = 2,
                    logisticModifier = 1,
                    capitalModifier = 10,
                    militaryModifier = 1,
                    thresholdPerPopForSwitchingOwnerForRebels = 5,
                    thresholdForSwitchingOwnerForOthers = 20,
                    lerpSpeed = 0.5f,
                };
                // Each special role (gold, vessel, wagon and the finished goods) is given its type
                // from Content. Towns seek the raw resources.
                GameManager.AllObjects all = gm.All;
                all.buildingTypes = Content.buildingTypes;
                all.goldResourceType = Content.gold;
                all.vesselResourceType = Content.vessel;
                all.wagonResourceType = Content.wagon;
                all.mealType = Content.meal;
                all.beverageType = Content.beverage;
                all.seasoningType = Content.seasoning;
                all.sweetType = Content.sweet;
                all.cigarType = Content.cigar;
                all.bookType = Content.book;
                all.artworkType = Content.artwork;
                all.BaseUnitTrait = Content.baseUnitTrait;
                all.BaseAgentTrait = Content.baseAgentTrait;
                all.BaseCitizenTrait = Content.baseCitizenTrait;
                all.resourcesSoughtByTowns = Content.rawResources;
                // The full catalogues are set by field name, so each string must match the field's
                // name in AllObjects exactly.
                Serialized.Set(all, "_allResourceTypes", Content.resourceTypes);
                Serialized.Set(all, "_allProductions", Content.productions);
                Serialized.Set(all, "_allRecruitments", Content.recruitments);
                Serialized.Set(all, "_allRecruitTypes", Content.recruitTypes);
                Serialized.Set(all, "_allTraits", Content.traits);
            });
            // PrefabsManager gets its prefabs and settings assets here. Its tilemap list is filled
            // later in GameCommands, once GameMap has built the tilemaps.
            prefabsManager = Make.Component<PrefabsManager>(go, p =>
            {
                p.AssetReferences = Content.references;
                p.RegimentPrefab = Content.regimentPrefab;
                p.PartyPrefab = Content.partyPrefab;
                p.RecruitPrefab = Content.recruitPrefab;
                p.TownPrefab = Content.townPrefab;
                p.ShipPrefab = Content.shipPrefab;
                p.FactionPrefab = Content.factionPrefab;
                p.popGrowthSettings = Content.popGrowth;
                p.culturalDifferenceSettings = Content.discrimination;
                p.plantationSettings = Content.plantation;
                p.orderSettings = Content.order;
                p.endGameSettings = Content.endGame;
            });
        }

        [Part(10)]
        static void GameCamera()
        {
            GameObject go = Root("Main Camera");
            go.tag = "MainCamera";
            // This centres the camera on the map. x is 44 / 2 = 22. y is 28 rows × 0.75 × 1.1547 /
            // 2 ≈ 12.12, because hex rows are spaced three quarters of a cell's height apart. The
            // z of -10 keeps the camera in front of the tilemaps at z 0.
            go.transform.position = new Vector3(MapWidth / 2f, MapHeight * 0.75f * 1.1547f / 2f, -10);
            // A size of 28 × 0.5 = 14 shows 28 units of height, which covers the map's roughly
            // 24.25 units. GameMapView later narrows this to 5.
            Make.Component<Camera>(go, c => { c.orthographic = true; c.orthographicSize = MapHeight * 0.5f; });
            Make.Component<PixelPerfectCamera>(go, p => p.enabled = false);
            Make.Component<CameraController>(go, c => c.EdgeScrolling = false);
            // The event system sits on a root object of its own.
            Make.Component<EventSystem>(Root("EventSystem"));
        }

        [Part(40)]
        static void GameCommands()
        {
            // ownershipMap comes from GameMap, so this part has to run after GameMap.
            testMoveArmy = Make.Component<TestMoveArmy>(Root("TestMoveArmy"), t => t.ownershipTilemap = ownershipMap);
            Serialized.Set(testMoveArmy, "endDemoTexture", Content.blank);
            // The list copies the nine tilemaps in GameMap's order, from topology through to fog
            // of war.
            prefabsManager.tilemapsToSerialize = new List<UnityEngine.Tilemaps.Tilemap>(tilemaps);
        }

        [Part(80)]
        static void GameEffects()
        {
            GameObject go = Root("VFXManager");
            // The effect object starts inactive. VFXManager receives it as its reference effect
            // instead of showing it.
            GameObject reference = Make.Child(go, "Effect", active: false);
            VisualEffect effect = Make.Component<VisualEffect>(reference);
            Make.Component<UnityEngine.Rendering.SortingGroup>(reference);
            Make.Component<VFXManager>(go, v =>
            {
                Serialized.Set(v, "referenceVFX", effect);
                // There is one parameter entry for each value of VFXEvent, and every entry uses
                // layer 5 and sorting order 10. Adding an event to the enum therefore gives it
                // these defaults too.
                var events = (VFXManager.VFXEvent[])System.Enum.GetValues(typeof(VFXManager.VFXEvent));
                v.VFXparameters = System.Array.ConvertAll(events, e => new VFXManager.VFXParameters { Event = e, layer = 5, sortingOrder = 10 });
            });
        }
    }
}
