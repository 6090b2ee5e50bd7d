// Scene 1: what shows and drives the map beyond its tilemaps: the survey and no-resource marks, the highlighter, the tile
// animation desync, the trade-route traffic, the hovered-cell info, the survey overlay's dropdown, the camera's follow,
// move-to-capital and fog parallax, the minimap's corner, random map and world events, discoverables for the V2
// generators, and the map generators that only the inspector runs: V1, and the debug MapGenerator, left disabled on a
// grid of its own.
using System.Collections.Generic;
using Aoiti.Maps;
using Aoiti.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>
        /// GameMapLayers creates both of these. The camera's fog mover in GameMapView moves
        /// cloudsMap.
        /// </summary>
        static Tilemap surveyMap, cloudsMap;

        [Part(25)]
        static void GameMapLayers()
        {
            // This part reads map, topologyMap, resourceMap and both generators, which GameMap
            // sets, so it has to run after GameMap.
            GameObject grid = map.gameObject;
            surveyMap = Tilemap(grid, "Survey");
            cloudsMap = Tilemap(grid, "Fog clouds");
            // The bounds are the painted cells. Each cell gets a survey tile, and any cell without
            // a resource is marked noResource, so no cell in the bounds is left without a resource
            // tile.
            foreach (Vector3Int cell in topologyMap.cellBounds.allPositionsWithin)
            {
                surveyMap.SetTile(cell, Content.survey);
                if (resourceMap.GetTile(cell) == null)
                {
                    resourceMap.SetTile(cell, Content.noResource);
                }
            }
            Make.Component<HighlighterMapManager>(highlighterMap.gameObject);
            // Ocean is the only tile that gets animated.
            Make.Component<TilemapPeriodicAnimationController>(topologyMap.gameObject, a => { a.tilemap = topologyMap; a.tilesToAnimate = new List<Tile> { Content.ocean }; });

            // The V1 generator gives every land terrain and every raw resource a weight of 1, so
            // none is favoured. Sea, river and forest each get a single tile.
            Make.Component<ProceduralMapGenerator>(Make.Child(grid, "Map generator V1"), g =>
            {
                var land = (SerializableDictionary<topologyTile, float>)Serialized.Get(g, "topologyTileWeights");
                foreach (topologyTile tile in new[] { Content.grassland, Content.plains, Content.tundra, Content.hills, Content.mountains, Content.desert, Content.arctic })
                {
                    land[tile] = 1;
                }
                ((List<topologyTile>)Serialized.Get(g, "seaTiles")).Add(Content.ocean);
                ((List<riverTile>)Serialized.Get(g, "riverTiles")).Add(Content.river);
                Serialized.Set(g, "riverDeltaTile", Content.riverDelta);
                var resources = (SerializableDictionary<resourceTile, float>)Serialized.Get(g, "resourceTileWeights");
                foreach (var type in Content.rawResources)
                {
                    resources[type.tile] = 1;
                }
                ((SerializableDictionary<forestTile, float>)Serialized.Get(g, "forestTileWeights"))[Content.forest] = 1;
            });

            // a tool left disabled in the scene: its Start would draw on its grid when the scene loads. Its mountain lines
            // run up to 64 cells west and south of their start (and their rings 5 more), and its forests need a topology
            // tile under every cell of their bounds: its grid holds sea that far beyond the map.
            GameObject debugMap = Make.Child(Root("Map generator (debug)"), "Grid", active: false);
            Make.Component<Grid>(debugMap, g => { g.cellLayout = GridLayout.CellLayout.Hexagon; g.cellSize = new Vector3(1, 1.1547f, 0); });
            Tilemap debugTopology = Tilemap(debugMap, "Topology");
            // The bounds run from (-70, -70) to (43, 27). The minimum moves 70 cells west and
            // south while the size grows by 70, so the far edge stays at the map's. 70 covers the
            // 64-cell lines plus their 5-cell rings, which is 69 in all.
            var reach = new Vector3Int(70, 70, 0);
            // That fills 114 × 98 = 11172 cells with ocean.
            foreach (Vector3Int cell in new BoundsInt(topologyMap.cellBounds.min - reach, topologyMap.cellBounds.size + reach).allPositionsWithin)
            {
                debugTopology.SetTile(cell, Content.ocean);
            }
            Make.Component<MapGenerator>(debugMap, g =>
            {
                g.topologyMap = debugTopology;
                // The forests are drawn on a tilemap of their own under the debug grid.
                g.forestMap = Tilemap(debugMap, "Forests");
                g.mountainTiles = new Tile[] { Content.mountains };
                g.hillTiles = new Tile[] { Content.hills };
                g.plainTiles = new Tile[] { Content.grassland, Content.plains };
                // Shore, offshore and sea share one array, so all three draw ocean.
                g.shoreTiles = g.offshoreTiles = g.seaTiles = new Tile[] { Content.ocean };
                g.forestTiles = new Tile[] { Content.forest };
            });

            // The discoverable settings are read once from the west generator, edited, and written
            // to both generators. Both end up with a 5% base chance and ruins as the only
            // discoverable.
            var discoverables = (ProceduralMapGeneratorV2.DiscoverableGenerationSettingsV2)Serialized.Get(westGenerator, "discoverableSettings");
            discoverables.baseChance = 0.05f;
            discoverables.allDiscoverables = new List<ProceduralMapGeneratorV2.WeightedDiscoverableTileV2> { new ProceduralMapGeneratorV2.WeightedDiscoverableTileV2 { tile = Content.ruins } };
            foreach (ProceduralMapGeneratorV2 generator in new[] { westGenerator, eastGenerator })
            {
                Serialized.Set(generator, "discoverableSettings", discoverables);
                // Ruins are added to each band of each generator. Generator built a separate band
                // list for every call, so each loop edits that generator's own bands.
                foreach (var band in (List<ProceduralMapGeneratorV2.BiomeLatitudeBand>)Serialized.Get(generator, "biomeBandsNorthToSouth"))
                {
                    band.discoverableTiles.Add(Content.ruins);
                }
            }
        }

        [Part(55)]
        static void GameMapView()
        {
            // the player's view: a part of the map (over the whole of it, the camera controller pins the camera to the middle)
            GameObject camera = s_Roots.Find(r => r.name == "Main Camera");
            // This replaces the 14 that GameCamera set. A size of 5 shows 10 units of height,
            // which is about 11.5 rows at 0.866 units per row.
            camera.GetComponent<Camera>().orthographicSize = 5;
            Make.Component<FollowSelectedRegiment>(camera);
            Make.Component<MoveCameraToCapital>(camera);
            // The fog mover moves the cloud layer created in GameMapLayers, at 0.2 on both x and
            // y.
            Make.Component<FogMoverByCamera>(camera, f => { f.FogMap = cloudsMap; f.AxialSpeeds = new Vector3(0.2f, 0.2f, 0); });
            ((RectTransform)canvas.transform.Find("HUD/Minimap")).pivot = Vector2.one;

            // Each text the InfoWindow fills is its own child of the Cell info panel, set into the
            // window's field of that name.
            GameObject info = Make.Ui(canvas, "Cell info");
            Make.Component<InfoWindow>(info, w =>
            {
                Serialized.Set(w, "topologyInfoText", Make.Text(info, "Terrain"));
                Serialized.Set(w, "improvementInfoText", Make.Text(info, "Improvements"));
                Serialized.Set(w, "productionInfoText", Make.Text(info, "Production"));
                Serialized.Set(w, "ownershipInfoText", Make.Text(info, "Owner"));
                Serialized.Set(w, "logisticText", Make.Text(info, "Logistics"));
                Serialized.Set(w, "defenseBonusText", Make.Text(info, "Defense"));
                Serialized.Set(w, "visiblityText", Make.Text(info, "Visibility"));
                Serialized.Set(w, "RegimentInfo", Make.Text(info, "Regiment"));
                Serialized.Set(w, "scale", Vector2.one);
            });

            GameObject surveyPanel = Make.Ui(canvas, "Survey");
            GameObject dropdown = Make.Ui(surveyPanel, "Resource");
            Make.Component<Image>(dropdown, i => i.sprite = Content.blank);
            SurveyMapUIManager survey = Make.Component<SurveyMapUIManager>(surveyPanel, s =>
            {
                s.surveyTilemap = surveyMap;
                // The label is the dropdown's caption image, so it shows the sprite of the
                // selected option.
                s.label = Make.Image(surveyPanel, "Label");
                s.dropdown = Make.Dropdown(dropdown, d =>
                {
                    d.captionImage = s.label;
                    // The template's item image shows each option's sprite in the open list.
                    d.itemImage = Make.Component<Image>(d.template.gameObject);
                    Make.Component<ToolTipUI>(d.template.gameObject);
                });
                // Index 0 is None. After it comes one option per raw resource, in
                // Content.rawResources order, so resource i sits at index i + 1.
                var options = new List<SurveyMapUIManager.option> { SurveyOption("None", Content.Sprite("no survey")) };
                foreach (var type in Content.rawResources)
                {
                    // Resource options get only their resource, with an empty name and no sprite.
                    options.Add(SurveyOption("", null, type));
                }
                // Adding 1 skips the None entry. For example, if furs is the third raw resource
                // (index 2), its option is at index 3. That option activates automatically for the
                // base agent trait.
                options[System.Array.IndexOf(Content.rawResources, Content.furs) + 1].autoactivationTraits = new[] { Content.baseAgentTrait };
                Serialized.Set(s, "allOptions", options);
            });
            // Every change to the dropdown passes the newly selected index to
            // UpdateLastSelectedOption.
            survey.dropdown.onValueChanged.AddListener(survey.UpdateLastSelectedOption);

            GameObject drawer = Root("Trade routes");
            // The vessel starts inactive and serves only as the reference that TraderoutesDrawer
            // receives.
            GameObject vessel = Make.Child(drawer, "Vessel", active: false);
            Make.Component<TraderoutesDrawer>(drawer, d =>
            {
                Serialized.Set(d, "referenceVessel", Make.Component<SpriteRenderer>(vessel));
                // Vessels and wagons each get six directional sprites from Sides.
                Serialized.Set(d, "vesselTiles", Sides("vessel"));
                Serialized.Set(d, "wagonTiles", Sides("wagon"));
            });

            // Camps appear on unowned flatland or hills that have no improvement. No condition is
            // placed on neighbouring cells.
            Make.Component<TestRandomMapEvents>(Root("Random map events"), e => e.RandomAdditionEvents = new[]
            {
                new TestRandomMapEvents.RandomAdditionEvent
                {
                    baseProbability = 0.5f,
                    improvementTileToAdd = Content.camp,
                    tileCondition = Condition(TopologyType_enum.flatland | TopologyType_enum.hill, c => { c.checkImprovement = true; c.improvementType = ImprovementType.none; c.ownership = TileCondition.Ownership.NotOwned; }),
                    neighbouringConditionCollection = new TileConditionCollection(),
                },
                new TestRandomMapEvents.RandomAdditionEvent
                {
                    baseProbability = 0.5f,
                    resourceTileToAdd = Content.fish.tile,
                    tileCondition = Condition(TopologyType_enum.sea, c => { }),
                    neighbouringConditionCollection = new TileConditionCollection { { Condition(TopologyType_enum.flatland | TopologyType_enum.hill | TopologyType_enum.mountain, c => { }), new MinMaxInt(1, 6) } },
                },
            });

            Make.Component<RandomGlobalTransitionEventsManager>(Root("Random world events"), m => m.events = new List<RandomGlobalTransitionEventsManager.TraitTransitionWithDate>
            {
                WorldEvent("Smallpox", "Smallpox breaks out in {1}: {0} fell ill.", Color.red, e =>
                {
                    e.eventProbabilityPerTurn = 0.5f;
                    e.RandomEntityType = RandomGlobalTransitionEventsManager.TraitTransitionWithDate.EntityType.Town;
                    // Smallpox strikes only towns in the western hemisphere, and it keeps trying
                    // until it succeeds.
                    e.hemisphere = HemisphereSelection.Western;
                    e.tryUntilSuccess = true;
                }),
                WorldEvent("Camp fever", "Fever spreads in a camp: {0} fell ill.", Color.yellow, e =>
                {
                    e.eventProbabilityPerTurn = 0.5f;
                    e.RandomEntityType = RandomGlobalTransitionEventsManager.TraitTransitionWithDate.EntityType.Regiment;
                    // Camp fever strikes regiments in either hemisphere. It affects the whole
                    // entity, and only between spring 1500 and winter 1501.
                    e.ignoreHemisphere = true;
                    e.applyToWholeEntity = true;
                    e.useDateWindow = true;
                    e.StartDate = new GameManager.Date { year = 1500, season = GameManager.Date.enum_seasons.Spring };
                    e.EndDate = new GameManager.Date { year = 1501, season = GameManager.Date.enum_seasons.Winter };
                }),
            });
        }

        static SurveyMapUIManager.option SurveyOption(string name, Sprite sprite, params Aoiti.Industry.ResourceType[] resources)
        {
            // An option is given its name, sprite and resources. Serialized.Defaults handles its
            // other fields.
            return Serialized.Defaults(new SurveyMapUIManager.option { optionName = name, sprite = sprite, resources = resources });
        }

        static Sprite[] Sides(string name)
        {
            // This returns six sprites named "<name> <side>", in the order e, ne, nw, w, sw, se,
            // going anticlockwise from east. For example, Sides("wagon") starts with "wagon e".
            return System.Array.ConvertAll(new[] { "e", "ne", "nw", "w", "sw", "se" }, side => Content.Sprite($"{name} {side}"));
        }

        /// <summary>A cell condition of the given terrain types in any climate, hemisphere and latitude.</summary>
        internal static TileCondition Condition(TopologyType_enum types, System.Action<TileCondition> settings)
        {
            var condition = Serialized.Defaults(new TileCondition
            {
                topologyType = types,
                climateType = Climate_enum.hot | Climate_enum.temperate | Climate_enum.cold,
                subClimateType = (SubClimate_enum)~0,
            });
            // The settings run after the defaults, so callers can override any field. An empty
            // action keeps the condition at terrain only.
            settings(condition);
            return condition;
        }

        static RandomGlobalTransitionEventsManager.TraitTransitionWithDate WorldEvent(string title, string message, Color color, System.Action<RandomGlobalTransitionEventsManager.TraitTransitionWithDate> settings)
        {
            var e = Serialized.Defaults(new RandomGlobalTransitionEventsManager.TraitTransitionWithDate { newsTitle = title, eventMessage = message, eventColor = color });
            // Every world event adds the fever trait on success. The settings run after this, so
            // they can add more traits.
            e.traitsToAddOnSuccess.Add(Content.fever);
            settings(e);
            return e;
        }
    }
}
