/*
 * Regenerates one hemisphere of the shared Map with seeded procedural terrain, and can then
 * reposition towns, docks, roads, regiments and starting extractors on the new land. RegenerateMap
 * runs a fixed pipeline: snapshot the hemisphere once, clear its generated layers, and build an
 * elevation field from continent noise plus tectonic ridge paths. It then turns elevation into
 * sea, flatland, hill or mountain tiles chosen from north-to-south biome bands, forces the
 * separator column to sea, carves rivers, shifts biomes near rivers, and places forests, resources
 * and discoverables. Each stage reads the tiles earlier stages wrote, plus a shared cell-to-band
 * dictionary where -1 marks sea. One System.Random built from the seed is consumed in call order,
 * so moving or adding a stage changes which random values every later stage draws. The snapshot
 * lets RevertToOriginalMap put tiles, towns and regiments back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aoiti.Industry;
using Aoiti.Parties;
using Aoiti.Factions;
using EasyButtons;
using UnityEngine;
using UnityEngine.Serialization;

namespace Aoiti.Maps
{
    /// <summary>
    /// MonoBehaviour holding all generation settings as serialized Inspector data. RegenerateMap is
    /// the entry point; the button methods and RevertToOriginalMap are its editor and debug front
    /// ends.
    /// </summary>
    public class ProceduralMapGeneratorV2 : MonoBehaviour
    {
        private const int RiverHumidityInfluenceDepth = 1;
        private const float RiverHumidityShiftChance = 1.0f;

        /// <summary>
        /// One weighted choice in a topology tile list. PickWeightedTile skips entries whose tile
        /// is null or whose weight is zero or less. The weight is relative to the other entries in
        /// the same list, not a probability.
        /// </summary>
        [Serializable]
        public class WeightedTopologyTile
        {
            public topologyTile tile;
            [Min(0f)] public float weight = 1f;
        }

        /// <summary>
        /// Weighted forest choice, read by PickWeightedForestTile with the same skipping rules as
        /// topology entries: null tiles and non-positive weights never win.
        /// </summary>
        [Serializable]
        public class WeightedForestTile
        {
            public forestTile tile;
            [Min(0f)] public float weight = 1f;
        }

        /// <summary>
        /// Global resource entry. Its weight and flags apply wherever the tile is a candidate.
        /// IsResourceEligible checks the require flags first, then returns exactly one allow flag
        /// picked by the cell's terrain: sea → allowSea, mountain → allowMountain, hill →
        /// allowHill, otherwise allowFlatland.
        /// </summary>
        [Serializable]
        public class WeightedResourceTileV2
        {
            public resourceTile tile;
            /// <summary>
            /// allowFlatland is also the result for any land topology type that is neither hill nor
            /// mountain.
            /// </summary>
            public bool allowFlatland = true;
            public bool allowHill = true;
            /// <summary>
            /// Sea cells take every entry with allowSea from the global list, ignoring biome rows,
            /// because sea cells carry band -1.
            /// </summary>
            public bool allowSea;
            /// <summary>
            /// On land, a shore cell has a sea neighbour; on sea, it has a land neighbour (see
            /// IsShoreCell).
            /// </summary>
            public bool requireShore;
            public bool allowMountain;
            public bool requireForest;
            public bool requireNoForest;
            [Min(0f)] public float weight = 1f;
        }

        /// <summary>
        /// Global discoverable entry. Discoverables are only placed on land. The river flags test
        /// whether the cell itself carries a river tile, not its neighbours.
        /// </summary>
        [Serializable]
        public class WeightedDiscoverableTileV2
        {
            public DiscoverableTile tile;
            public bool allowFlatland = true;
            public bool allowHill = true;
            public bool allowMountain;
            public bool requireForest;
            public bool requireNoForest;
            public bool requireRiver;
            public bool requireNoRiver;
            [Min(0f)] public float weight = 1f;
        }

        /// <summary>
        /// One row of the latitude table. Its position in biomeBandsNorthToSouth is the band index
        /// stored per cell, used by forests, resources, discoverables and the river humidity shift.
        /// </summary>
        [Serializable]
        public class BiomeLatitudeBand
        {
            public string name;
            /// <summary>
            /// Read only by ApplyRiverHumidityBiomeShift and clamped into the list range. Example:
            /// with five bands, a river cell in band 1 with offset -2 ends up in band 0.
            /// </summary>
            [Tooltip("Signed row offset used when river humidity shifts this biome. Negative moves north/up the list, positive moves south/down the list, zero disables river humidity shifts.")]
            [Range(-4, 4)] public int humidityBandOffset;
            /// <summary>
            /// PickBiomeBandIndex floors this at 0.01 and stacks the bands cumulatively. Example:
            /// weights 1, 0.2 and 1 give the middle band 0.2/2.2, about 9% of the latitude range.
            /// </summary>
            [Tooltip("Relative north-to-south thickness of this biome band. Use small values for transition bands.")]
            [Min(0.01f)] public float thicknessWeight = 1f;
            [Tooltip("Tiles used when generated elevation classifies the cell as flatland.")]
            public List<WeightedTopologyTile> flatlandTiles = new List<WeightedTopologyTile>();
            [Tooltip("Tiles used when generated elevation classifies the cell as hill.")]
            public List<WeightedTopologyTile> hillTiles = new List<WeightedTopologyTile>();
            [Tooltip("Tiles used when generated elevation classifies the cell as mountain.")]
            public List<WeightedTopologyTile> mountainTiles = new List<WeightedTopologyTile>();
            /// <summary>
            /// Negative values are treated as zero by GetForestPlacementChance, which removes
            /// forests from the band.
            /// </summary>
            [Tooltip("Multiplier applied to forest placement chance in this biome band.")]
            public float forestChanceMultiplier = 1f;
            [Tooltip("Forest improvement tiles available in this biome band. Values are relative selection weights.")]
            public List<WeightedForestTile> forestTiles = new List<WeightedForestTile>();
            /// <summary>
            /// A filter only. Weight and eligibility come from the resourceSettings.allResources
            /// entry with the same tile, so a tile listed here but missing there is never placed.
            /// </summary>
            [Tooltip("Land resource tiles available in this biome band. Values are relative selection weights and each entry controls its own eligibility.")]
            public List<resourceTile> resourceTiles = new List<resourceTile>();
            /// <summary>
            /// Intersected with discoverableSettings.allDiscoverables in PickEligibleDiscoverable.
            /// A band with an empty list gets no discoverables at all.
            /// </summary>
            [Tooltip("Discoverable improvement tiles allowed in this biome band. Weights and requirements are defined in global discoverable settings.")]
            public List<DiscoverableTile> discoverableTiles = new List<DiscoverableTile>();
        }

        /// <summary>
        /// Tuning values for the only implemented algorithm, read throughout the elevation,
        /// topology and biome stages. Unlike the per-cell dictionaries, ApplyLastSettings can
        /// overwrite some of these at runtime.
        /// </summary>
        [Serializable]
        public struct RidgeFieldSettings
        {
            /// <summary>
            /// Becomes waterBias = 1 - landAmount, and cells below a fixed 0.5 elevation become
            /// sea. Example: 0.55 gives a bias of 0.45, so base elevation is noise + 0.05 and
            /// continent noise above about 0.45 is land before ridges.
            /// </summary>
            [Tooltip("Approximate share of regenerated cells expected to become land before ridge elevation is added.")]
            [Range(0f, 1f)] public float landAmount;
            [Tooltip("Scale of the broad continent noise. Lower values create larger landmasses.")]
            public float continentScale;
            [Tooltip("X/Y scale ratio for broad continent noise. Values above 1 stretch variation along X; below 1 stretch variation along Y.")]
            public float continentXYScaleRatio;
            [Tooltip("Scale of regional continent noise blended into the broad continent field.")]
            public float continentRegionalScale;
            [Tooltip("X/Y scale ratio for regional continent noise. Values above 1 stretch variation along X; below 1 stretch variation along Y.")]
            public float continentRegionalXYScaleRatio;
            [Tooltip("Blend between broad continent noise and regional continent noise. Zero uses only broad noise; one uses only regional noise.")]
            [Range(0f, 1f)] public float continentRegionalBalance;
            /// <summary>
            /// Feeds ApplyContinentPeakSharpness. The extra height it produces is held apart and
            /// added only after all ridges are drawn, so ridge stacking resistance sees the
            /// unboosted base elevation.
            /// </summary>
            [Tooltip("Boosts base continent heights with a thresholded curve after ridge generation. One keeps the original height curve; higher values raise high Perlin areas much more strongly than low areas.")]
            [Range(0.1f, 15f)] public float continentHeightExponent;
            [Tooltip("Additional coastline noise scale. Higher values create smaller coastal variation.")]
            public float coastNoiseScale;
            [Tooltip("Strength of coastline noise added to the broad continent field.")]
            [Range(0f, 1f)] public float coastRoughness;
            [Tooltip("How much broad Perlin noise reduces coast roughness regionally. Higher values create larger smooth and rough coast zones.")]
            [Range(0f, 1f)] public float coastRoughnessNoiseAmount;
            [Tooltip("Scale of broad Perlin noise used to vary coast roughness regionally.")]
            public float coastRoughnessNoiseScale;
            /// <summary>
            /// Budget spent by the ridge loop in GenerateRidgeFieldElevation. Each ridge's picked
            /// length is subtracted even when DrawRidge draws nothing, so the loop always ends.
            /// </summary>
            [Tooltip("Total approximate length budget spent drawing tectonic ridges.")]
            [Min(0)] public int totalRidgeLength;
            /// <summary>
            /// PickRidgeLength enforces at least 1 here and raises the maximum to at least this
            /// value, so swapping min and max cannot produce an empty range.
            /// </summary>
            [Tooltip("Minimum number of cells in a tectonic ridge path.")]
            [Min(1)] public int minRidgeLength;
            [Tooltip("Maximum number of cells in a tectonic ridge path.")]
            [Min(1)] public int maxRidgeLength;
            [Tooltip("Minimum sideways Bezier control point deviation from the direct ridge line. Higher values prevent straight rifts.")]
            [Range(0f, 1f)] public float ridgeMinCurveStrength;
            [Tooltip("How far Bezier control points can deviate from the direct ridge direction. Higher values create broader curves.")]
            [Range(0f, 1f)] public float ridgeCurveStrength;
            [Tooltip("Number of samples per ridge Bezier curve step. Higher values produce smoother cell paths.")]
            [Range(1, 5)] public int ridgeCurveSamplesPerCell;
            /// <summary>
            /// GenerateValidatedBezierRidgePath accepts the first non-crossing path with at least
            /// this many changes. If none qualifies, it keeps the curviest non-crossing attempt
            /// rather than drawing nothing.
            /// </summary>
            [Tooltip("Minimum number of direction changes required in a ridge path before accepting it. Higher values reject straighter ridges.")]
            [Range(0, 12)] public int ridgeMinimumDirectionChanges;
            /// <summary>
            /// Zero still allows one attempt, because the retry loop runs retryCount + 1 times.
            /// </summary>
            [Tooltip("Maximum number of times a ridge path can be regenerated when it is too straight.")]
            [Range(0, 12)] public int ridgeStraightnessRetryCount;
            /// <summary>
            /// Scaled by how closely a cell's offset from the ridge cell points along the inside
            /// normal of a bend, and by the same falloff as the ridge height (see
            /// GetInnerCurveLandBonus).
            /// </summary>
            [Tooltip("Extra elevation added on the inside side of curved ridge segments. Helps land grow inside ridge arcs.")]
            [Range(0f, 1f)] public float innerCurveLandBonus;
            [Tooltip("Elevation added directly on ridge cells.")]
            [Range(0f, 1f)] public float ridgeHeight;
            /// <summary>
            /// Applied as (noise - 0.5) × amount, so the height swings by at most half this value
            /// either way and is then floored at zero.
            /// </summary>
            [Tooltip("Absolute amount Perlin noise can add to or subtract from ridge height along each ridge path.")]
            [Range(0f, 1f)] public float ridgeHeightNoiseAmount;
            [Tooltip("Scale of Perlin noise used to vary ridge height along each ridge path.")]
            public float ridgeHeightNoiseScale;
            /// <summary>
            /// DrawRidge lerps between min and max spread with per-ridge noise and rounds the
            /// result to a whole hex radius for each path cell.
            /// </summary>
            [Tooltip("Minimum hex radius affected by ridge elevation spread.")]
            [Range(0, 8)] public int minRidgeSpread;
            [Tooltip("Maximum hex radius affected by ridge elevation spread.")]
            [Range(0, 15)] public int maxRidgeSpread;
            [Tooltip("Scale of noise used to vary ridge spread depth along each path.")]
            public float ridgeSpreadNoiseScale;
            /// <summary>
            /// Used as the rate in exp(-distance × falloff). At 3.2 the spine term is already about
            /// 0.04 one hex away, so the shoulder term decides everything beyond the ridge cell
            /// itself.
            /// </summary>
            [Tooltip("How quickly the mountain spine fades from the ridge center. Higher values create narrower mountain belts.")]
            [Range(0.1f, 8f)] public float ridgeSpineFalloff;
            /// <summary>
            /// The shoulder peak, relative to the local ridge height. It fades to zero at the
            /// spread radius with the curve set by ridgeShoulderFalloff.
            /// </summary>
            [Tooltip("Height of the broad ridge shoulder relative to ridge height. Higher values create more side plateaus and flatlands.")]
            [Range(0f, 1f)] public float ridgeShoulderHeight;
            [Tooltip("How quickly the broad ridge shoulder fades outward. Lower values create wider side flatlands.")]
            [Range(0.1f, 8f)] public float ridgeShoulderFalloff;
            /// <summary>
            /// ApplyRidgeContribution multiplies each gain by (1 - current)^resistance. Cells that
            /// are already high gain less, which limits mountain build-up where ridges overlap.
            /// </summary>
            [Tooltip("How strongly existing elevation resists additional ridge height. Zero keeps old additive behavior; higher values reduce mountain accumulation.")]
            [Range(0f, 4f)] public float ridgeStackingResistance;
            /// <summary>
            /// GetTerrainClass compares land elevation against mountainThreshold first, then
            /// against this value. Both are only meaningful above the fixed 0.5 sea cutoff.
            /// </summary>
            [Tooltip("Elevation threshold above which land becomes hill.")]
            [Range(0f, 1f)] public float hillThreshold;
            [Tooltip("Elevation threshold above which land becomes mountain.")]
            [Range(0f, 1f)] public float mountainThreshold;
            [Tooltip("Noise scale used to bend biome bands north and south.")]
            public float biomeNoiseScale;
            /// <summary>
            /// Shifts normalized latitude by (noise - 0.5) × strength before band lookup. The
            /// default 0.16 bends band edges by up to ±0.08 of the map height.
            /// </summary>
            [Tooltip("How strongly biome noise shifts the north-to-south biome lookup.")]
            [Range(0f, 0.5f)] public float biomeNoiseStrength;
            /// <summary>
            /// The effective depth varies per row with north-south noise and never drops below 1
            /// (see ApplyCentralSeaBasePenalty).
            /// </summary>
            [Tooltip("Distance from the hemisphere separator where the base continent field is lowered before ridges are added.")]
            [Range(0, 16)] public int centralSeaBasePenaltyDepth;
            [Tooltip("How strongly the base continent field is lowered near the hemisphere separator.")]
            [Range(0f, 1f)] public float centralSeaBasePenaltyStrength;
            [Tooltip("Scale of north-south noise used to vary the base central sea penalty width.")]
            public float centralSeaBasePenaltyNoiseScale;
            /// <summary>
            /// Widens or narrows the base penalty depth by up to this fraction. Example: depth 5
            /// with 0.45 ranges from 2.75 to 7.25 hexes.
            /// </summary>
            [Tooltip("How much the base central sea penalty width varies north to south.")]
            [Range(0f, 1f)] public float centralSeaBasePenaltyNoiseStrength;
            /// <summary>
            /// Unlike the base penalty, this depth has no noise.
            /// GetCentralSeaRidgePenaltyMultiplier scales every ridge contribution inside it,
            /// including the inner-curve bonus.
            /// </summary>
            [Tooltip("Distance from the hemisphere separator where tectonic ridge height gains are reduced.")]
            [Range(0, 12)] public int centralSeaRidgePenaltyDepth;
            [Tooltip("How strongly tectonic ridge height gains are reduced near the hemisphere separator.")]
            [Range(0f, 1f)] public float centralSeaRidgePenaltyStrength;

            /// <summary>
            /// Initial Inspector values. The serialized field copies these once, so later edits to
            /// this block do not change existing scene data.
            /// </summary>
            public static RidgeFieldSettings Default => new RidgeFieldSettings
            {
                landAmount = 0.55f,
                continentScale = 0.025f,
                continentXYScaleRatio = 1f,
                continentRegionalScale = 0.055f,
                continentRegionalXYScaleRatio = 1f,
                continentRegionalBalance = 0.3f,
                continentHeightExponent = 1f,
                coastNoiseScale = 0.09f,
                coastRoughness = 0.25f,
                coastRoughnessNoiseAmount = 0.35f,
                coastRoughnessNoiseScale = 0.018f,
                totalRidgeLength = 510,
                minRidgeLength = 18,
                maxRidgeLength = 55,
                ridgeMinCurveStrength = 0.12f,
                ridgeCurveStrength = 0.45f,
                ridgeCurveSamplesPerCell = 3,
                ridgeMinimumDirectionChanges = 2,
                ridgeStraightnessRetryCount = 4,
                ridgeHeight = 0.28f,
                ridgeHeightNoiseAmount = 0.35f,
                ridgeHeightNoiseScale = 0.06f,
                ridgeSpineFalloff = 3.2f,
                ridgeShoulderHeight = 0.38f,
                ridgeShoulderFalloff = 0.85f,
                ridgeStackingResistance = 1f,
                minRidgeSpread = 1,
                maxRidgeSpread = 4,
                ridgeSpreadNoiseScale = 0.08f,
                innerCurveLandBonus = 0.08f,
                hillThreshold = 0.62f,
                mountainThreshold = 0.78f,
                biomeNoiseScale = 0.035f,
                biomeNoiseStrength = 0.16f,
                centralSeaBasePenaltyDepth = 5,
                centralSeaBasePenaltyStrength = 0.45f,
                centralSeaBasePenaltyNoiseScale = 0.045f,
                centralSeaBasePenaltyNoiseStrength = 0.45f,
                centralSeaRidgePenaltyDepth = 6,
                centralSeaRidgePenaltyStrength = 0.85f
            };
        }

        /// <summary>
        /// Tuning for CarveRiver's greedy walk and for picking river sources in GenerateRivers.
        /// </summary>
        [Serializable]
        public struct RiverGenerationSettingsV2
        {
            /// <summary>
            /// Multiplied by the hemisphere cell count and rounded. Example: 4000 cells × 0.0015 =
            /// 6 sources, or fewer when fewer hill cells qualify.
            /// </summary>
            [Tooltip("Approximate river source density relative to regenerated cell count.")]
            [Range(0f, 0.2f)] public float sourceDensity;
            /// <summary>
            /// Checked only when a path reaches an existing river. A path that reaches the sea is
            /// committed at any length.
            /// </summary>
            [Tooltip("Minimum committed river path length. Shorter paths are discarded unless they reach the sea.")]
            [Min(1)] public int minLength;
            /// <summary>
            /// Caps the loop in CarveRiver. A walk that uses up every step without reaching sea or
            /// an existing river is dropped and writes nothing.
            /// </summary>
            [Tooltip("Maximum number of cells a generated river can travel before being discarded.")]
            [Min(1)] public int maxLength;
            /// <summary>
            /// IsNearSea runs a breadth-first search to this many steps from a candidate source.
            /// Zero disables the check.
            /// </summary>
            [Tooltip("Minimum hex distance a source must be from sea.")]
            [Range(0, 8)] public int minSourceDistanceFromSea;
            /// <summary>
            /// GetMaxAllowedRiverNeighbours clamps this to 0..3. It bounds both new cells and
            /// existing river cells touched by a commit.
            /// </summary>
            [Tooltip("Maximum number of neighboring river tiles allowed around a river path candidate. Values above 3 are clamped because river cells should not have four or more river neighbors.")]
            [Range(0, 3)] public int maxNeighbouringRiverTiles;
            /// <summary>
            /// Toward the central sea means the column distance to the separator shrinks. Such
            /// steps score -strength; all other steps score +0.35 × strength, and the lowest score
            /// wins.
            /// </summary>
            [Tooltip("How strongly rivers prefer moving toward the central sea.")]
            [Range(0f, 2f)] public float seaDirectionStrength;
            [Tooltip("How strongly deterministic noise bends river paths.")]
            [Range(0f, 2f)] public float meanderStrength;
            [Tooltip("Penalty for continuing in a perfectly straight line.")]
            [Range(0f, 2f)] public float straightLinePenalty;
            /// <summary>
            /// Multiplies the negative elevation delta, so steeper descents lower a step's score
            /// more and are preferred.
            /// </summary>
            [Tooltip("How strongly rivers prefer lower elevation neighbors.")]
            [Range(0f, 4f)] public float downhillStrength;
            [Tooltip("Penalty applied when a candidate step goes uphill.")]
            [Range(0f, 8f)] public float uphillPenalty;
            /// <summary>
            /// IsValidRiverStep rejects any neighbour higher than the current cell plus this
            /// tolerance. Small rises still pass but are charged uphillPenalty in the score.
            /// </summary>
            [Tooltip("Small elevation increase allowed before a step is considered uphill-blocked.")]
            [Range(0f, 0.2f)] public float allowedUphillTolerance;

            public static RiverGenerationSettingsV2 Default => new RiverGenerationSettingsV2
            {
                sourceDensity = 0.0015f,
                minLength = 3,
                maxLength = 80,
                minSourceDistanceFromSea = 2,
                maxNeighbouringRiverTiles = 3,
                seaDirectionStrength = 0.35f,
                meanderStrength = 0.8f,
                straightLinePenalty = 0.25f,
                downhillStrength = 1.4f,
                uphillPenalty = 5f,
                allowedUphillTolerance = 0.02f
            };
        }

        /// <summary>
        /// Inputs to GetForestPlacementChance. The multipliers are applied in order, then the
        /// neighbour bonus and noise are added, and the result is clamped to 0..1.
        /// </summary>
        [Serializable]
        public struct ForestGenerationSettingsV2
        {
            /// <summary>
            /// Multiplied by the band's forestChanceMultiplier before the terrain, river and sea
            /// multipliers.
            /// </summary>
            [Tooltip("Base chance for an eligible land tile to receive a forest before modifiers.")]
            [Range(-1f, 1f)] public float baseChance;
            [Tooltip("Scale of broad forest noise. Lower values create larger forest regions.")]
            public float broadNoiseScale;
            [Tooltip("Scale of local forest noise. Higher values create smaller variation.")]
            public float localNoiseScale;
            [Tooltip("How strongly noise modifies forest chance.")]
            [Range(0f, 1f)] public float noiseStrength;
            [Tooltip("Multiplier applied on hill tiles.")]
            [Range(-1f, 1f)] public float hillMultiplier;
            /// <summary>
            /// Exactly zero returns a chance of 0 straight away, so neighbour forests and noise
            /// cannot bring it back. Any other value is just a multiplier.
            /// </summary>
            [Tooltip("Multiplier applied on mountain tiles. Set to 0 to disable mountain forests.")]
            [Range(-1f, 1f)] public float mountainMultiplier;
            /// <summary>
            /// Exactly zero keeps river cells free of forest, as with the mountain multiplier.
            /// </summary>
            [Tooltip("Multiplier applied when the cell itself has a river.")]
            [Range(-1f, 1f)] public float riverTileMultiplier;
            [Tooltip("Multiplier applied when at least one neighboring cell has a river.")]
            [Range(-1f, 1f)] public float neighbouringRiverMultiplier;
            [Tooltip("Multiplier applied when at least one neighboring cell is sea.")]
            [Range(-1f, 1f)] public float neighbouringSeaMultiplier;
            /// <summary>
            /// Cells are visited in shuffled order, so forests placed earlier in the same pass
            /// raise their neighbours' chance, which clusters forests.
            /// </summary>
            [Tooltip("Chance bonus added for each neighboring forest already placed during this pass.")]
            [Range(-1f, 1f)] public float neighbouringForestBonus;

            public static ForestGenerationSettingsV2 Default => new ForestGenerationSettingsV2
            {
                baseChance = 0.18f,
                broadNoiseScale = 0.035f,
                localNoiseScale = 0.16f,
                noiseStrength = 0.22f,
                hillMultiplier = 1.35f,
                mountainMultiplier = 0f,
                riverTileMultiplier = 0f,
                neighbouringRiverMultiplier = 0.8f,
                neighbouringSeaMultiplier = 0.65f,
                neighbouringForestBonus = 0.08f
            };
        }

        /// <summary>
        /// Chance and global catalogue for GenerateResources. Sea and land cells share the noise
        /// and multipliers but start from different base chances.
        /// </summary>
        [Serializable]
        public struct ResourceGenerationSettingsV2
        {
            /// <summary>
            /// Chosen instead of landResourceChance whenever the cell's topology is not land.
            /// </summary>
            [Tooltip("Base chance for an eligible sea tile to receive a sea resource.")]
            [Range(0f, 1f)] public float seaResourceChance;
            [Tooltip("Base chance for an eligible land tile to receive a land resource.")]
            [Range(0f, 1f)] public float landResourceChance;
            [Tooltip("Scale of broad resource noise.")]
            public float broadNoiseScale;
            [Tooltip("Scale of local resource noise.")]
            public float localNoiseScale;
            [Tooltip("How strongly noise modifies resource chance.")]
            [Range(0f, 1f)] public float noiseStrength;
            [Tooltip("Multiplier applied on forested cells.")]
            [Range(0f, 3f)] public float forestMultiplier;
            [Tooltip("Multiplier applied on hill cells.")]
            [Range(0f, 3f)] public float hillMultiplier;
            /// <summary>
            /// The only source of weights and flags for resource placement. Biome rows only filter
            /// which land entries are candidates.
            /// </summary>
            [Tooltip("All resources with their global weights and placement requirements. Biome rows reference these resource tiles to allow them locally.")]
            public List<WeightedResourceTileV2> allResources;

            public static ResourceGenerationSettingsV2 Default => new ResourceGenerationSettingsV2
            {
                seaResourceChance = 0.05f,
                landResourceChance = 0.04f,
                broadNoiseScale = 0.045f,
                localNoiseScale = 0.18f,
                noiseStrength = 0.18f,
                forestMultiplier = 1.4f,
                hillMultiplier = 1.1f,
                allResources = new List<WeightedResourceTileV2>()
            };
        }

        /// <summary>
        /// Chance and global catalogue for GenerateDiscoverables, applied only to land cells with a
        /// biome band.
        /// </summary>
        [Serializable]
        public struct DiscoverableGenerationSettingsV2
        {
            [Tooltip("Base chance for an eligible land tile to receive a discoverable improvement.")]
            [Range(0f, 1f)] public float baseChance;
            [Tooltip("Scale of broad discoverable placement noise.")]
            public float broadNoiseScale;
            [Tooltip("Scale of local discoverable placement noise.")]
            public float localNoiseScale;
            [Tooltip("How strongly noise modifies discoverable placement chance.")]
            [Range(0f, 1f)] public float noiseStrength;
            [Tooltip("Multiplier applied on forested cells.")]
            [Range(0f, 3f)] public float forestMultiplier;
            [Tooltip("Multiplier applied on hill cells.")]
            [Range(0f, 3f)] public float hillMultiplier;
            /// <summary>
            /// Unlike the forest settings, zero does not return early here. The chance becomes 0
            /// before noise is added, so positive noise can still leave a small chance on river
            /// cells.
            /// </summary>
            [Tooltip("Multiplier applied when the cell itself has a river.")]
            [Range(0f, 3f)] public float riverTileMultiplier;
            [Tooltip("Multiplier applied when at least one neighboring cell has a river.")]
            [Range(0f, 3f)] public float neighbouringRiverMultiplier;
            [Tooltip("All discoverables with global weights and placement requirements. Biome rows reference these tiles to allow them locally.")]
            public List<WeightedDiscoverableTileV2> allDiscoverables;

            public static DiscoverableGenerationSettingsV2 Default => new DiscoverableGenerationSettingsV2
            {
                baseChance = 0.006f,
                broadNoiseScale = 0.04f,
                localNoiseScale = 0.17f,
                noiseStrength = 0.12f,
                forestMultiplier = 0.6f,
                hillMultiplier = 1.1f,
                riverTileMultiplier = 0f,
                neighbouringRiverMultiplier = 1f,
                allDiscoverables = new List<WeightedDiscoverableTileV2>()
            };
        }

        /// <summary>
        /// Options for ApplyCitiesRegimentsPass, which runs at the end of RegenerateMap only when
        /// repositionAfterGeneration is set.
        /// </summary>
        [Serializable]
        public struct CitiesRegimentsPassSettingsV2
        {
            /// <summary>
            /// When false, towns, regiments and roads keep their positions, but the generated
            /// terrain under them has already replaced the old tiles.
            /// </summary>
            [Tooltip("When enabled, towns, docks, roads, and enabled regiments in the regenerated hemisphere are repositioned after terrain generation.")]
            public bool repositionAfterGeneration;
            /// <summary>
            /// Third choice in GetCityTileForTown, after the town's own captured city tile and its
            /// capital's.
            /// </summary>
            [Tooltip("Fallback city improvement used when a relocated town did not have a city tile on its original cell.")]
            public cityTile fallbackCityTile;
            [Tooltip("Dock improvement placed on an adjacent sea cell when a relocated town touches the sea.")]
            public dockTile dockTile;
            /// <summary>
            /// If no cell meets this, a capital first retries with minTownDistanceFromTown, then
            /// with no spacing at all, and a warning is logged.
            /// </summary>
            [Tooltip("Minimum hex distance between relocated capitals.")]
            [Min(0)] public int minCapitalDistance;
            /// <summary>
            /// Only the strict placement pass applies this limit. The relaxed pass drops it but
            /// keeps the minimum distances.
            /// </summary>
            [Tooltip("Maximum preferred hex distance from a non-capital town to its faction capital. Zero disables the maximum.")]
            [Min(0)] public int maxTownDistanceFromCapital;
            [Tooltip("Minimum hex distance from a non-capital town to its faction capital.")]
            [Min(0)] public int minTownDistanceFromCapital;
            [Tooltip("Minimum hex distance between relocated non-capital towns.")]
            [Min(0)] public int minTownDistanceFromTown;
            [Tooltip("Minimum calls to Town.ExpandShrinkRoadSystem per relocated town.")]
            [Min(0)] public int minRoadExpansionIterations;
            [Tooltip("Maximum calls to Town.ExpandShrinkRoadSystem per relocated town.")]
            [Min(0)] public int maxRoadExpansionIterations;
            /// <summary>
            /// Example: population 2 × 3 = 6 calls, clamped into min 4 and max 9, stays 6. Min and
            /// max are ordered before clamping, so a swapped pair still works.
            /// </summary>
            [Tooltip("Road expansion calls are calculated as population multiplied by this value, then clamped between the min and max.")]
            [Min(0)] public int roadExpansionIterationsPerPopulation;
            [Tooltip("Move enabled regiments to towns owned by their faction after towns and roads are placed.")]
            public bool moveEnabledRegimentsToFactionTowns;

            public static CitiesRegimentsPassSettingsV2 Default => new CitiesRegimentsPassSettingsV2
            {
                repositionAfterGeneration = false,
                fallbackCityTile = null,
                dockTile = null,
                minCapitalDistance = 9,
                minTownDistanceFromCapital = 3,
                maxTownDistanceFromCapital = 12,
                minTownDistanceFromTown = 3,
                minRoadExpansionIterations = 4,
                maxRoadExpansionIterations = 9,
                roadExpansionIterationsPerPopulation = 3,
                moveEnabledRegimentsToFactionTowns = true
            };
        }

        /// <summary>
        /// One snapshot row per hemisphere cell. RevertToOriginalMap writes these layers back in
        /// place.
        /// </summary>
        private struct OriginalCellState
        {
            public Vector3Int cell;
            public topologyTile topology;
            public riverTile river;
            public resourceTile resource;
            public improvementTileBase improvement;
            public roadTile road;
        }

        /// <summary>
        /// Position snapshot for a regiment found in the hemisphere. Only its cell and transform
        /// position are restored.
        /// </summary>
        private struct OriginalRegimentState
        {
            public Regiment regiment;
            public Vector3Int cell;
            public Vector3 worldPosition;
        }

        /// <summary>
        /// activeSelf is kept so towns hidden by DisableUnrelocatedTown get their original
        /// visibility back on revert.
        /// </summary>
        private struct OriginalTownState
        {
            public Town town;
            public Vector3Int cell;
            public Vector3 worldPosition;
            public bool activeSelf;
        }

        /// <summary>
        /// Also fixes which hemisphere's snapshot is kept; switching it makes the next regeneration
        /// capture a fresh snapshot.
        /// </summary>
        [Tooltip("Hemisphere regenerated by the Test Regeneration context menu and captured for Revert To Original Map.")]
        [SerializeField] private HemisphereSelection testHemisphere = HemisphereSelection.Western;
        [Tooltip("Generation algorithm used by the Test Regeneration context menu.")]
        [SerializeField] private MapGenerationAlgorithmV2 testAlgorithm = MapGenerationAlgorithmV2.TectonicRidgeFields;
        [Tooltip("Seed used by the Test Regeneration context menu.")]
        [SerializeField] private int testSeed = 12345;

        /// <summary>
        /// Also the last fallback in ApplyTopology when no biome band can provide a land tile.
        /// </summary>
        [Tooltip("Water topology tiles. V2 picks randomly from this list for sea cells.")]
        [SerializeField] private List<WeightedTopologyTile> seaTiles = new List<WeightedTopologyTile>();
        /// <summary>
        /// GenerateRivers uses the first entry whose riverType is river, or else the first non-null
        /// entry. With no usable entry, no rivers are generated.
        /// </summary>
        [Tooltip("River body tiles used for generated river chains.")]
        [SerializeField] private List<riverTile> riverTiles = new List<riverTile>();
        /// <summary>
        /// Required as well. If it is null, GenerateRivers returns before carving anything.
        /// </summary>
        [Tooltip("River delta tile placed where a generated river reaches the sea.")]
        [SerializeField] private riverTile riverDeltaTile;
        /// <summary>
        /// Index 0 matches the top map row (yMax - 1) and the last index matches yMin. Stored band
        /// indexes refer to positions in this list.
        /// </summary>
        [Tooltip("Biome bands in strict north-to-south order. Repeated rows are allowed.")]
        [SerializeField] private List<BiomeLatitudeBand> biomeBandsNorthToSouth = new List<BiomeLatitudeBand>();

        [Tooltip("Settings for the tectonic ridge field landmass algorithm.")]
        [SerializeField] private RidgeFieldSettings ridgeFieldSettings = RidgeFieldSettings.Default;
        [Tooltip("Settings for generated river paths.")]
        [SerializeField] private RiverGenerationSettingsV2 riverSettings = RiverGenerationSettingsV2.Default;
        [Tooltip("Settings for generated forest improvements.")]
        [SerializeField] private ForestGenerationSettingsV2 forestSettings = ForestGenerationSettingsV2.Default;
        [Tooltip("Settings for generated resources.")]
        [SerializeField] private ResourceGenerationSettingsV2 resourceSettings = ResourceGenerationSettingsV2.Default;
        [Tooltip("Settings for generated discoverable improvements.")]
        [SerializeField] private DiscoverableGenerationSettingsV2 discoverableSettings = DiscoverableGenerationSettingsV2.Default;
        [FormerlySerializedAs("oldWorldSceneObjectSettings")]
        [Tooltip("Optional post-generation pass for existing cities, docks, roads, and enabled regiments.")]
        [SerializeField] private CitiesRegimentsPassSettingsV2 citiesRegimentsPassSettings = CitiesRegimentsPassSettingsV2.Default;
        /// <summary>
        /// A candidate extractor matches a resource when its pastureCollections contains that
        /// resource type.
        /// </summary>
        [Tooltip("Level 1 extraction improvements that can be randomly added to owned resource tiles after city relocation.")]
        [SerializeField] private List<extractionSiteTile> randomUpgradeImprovements = new List<extractionSiteTile>();
        /// <summary>
        /// Applied per faction and floored. Example: 7 eligible owned resource cells × 1/3 = 2.33,
        /// so 2 extractors.
        /// </summary>
        [Tooltip("Share of each faction's owned resource tiles that receive a matching starting extraction improvement.")]
        [SerializeField, Range(0f, 1f)] private float startingExtractorFraction = 1f / 3f;

        /// <summary>
        /// Filled by CaptureOriginalMapState and never cleared by regeneration, so repeated runs on
        /// the same hemisphere keep the first pre-generation state.
        /// </summary>
        private readonly List<OriginalCellState> originalMapState = new List<OriginalCellState>();
        private readonly List<OriginalTownState> originalTownState = new List<OriginalTownState>();
        private readonly List<OriginalRegimentState> originalRegimentState = new List<OriginalRegimentState>();
        /// <summary>
        /// Together with capturedOriginalStateHemisphere, decides whether RegenerateMap must take a
        /// new snapshot.
        /// </summary>
        private bool originalMapStateCaptured;
        private HemisphereSelection capturedOriginalStateHemisphere;

        /// <summary>
        /// Values stored by outside callers and read only by ApplyLastSettings. The map type cases
        /// handled are 0 to 3.
        /// </summary>
        public int lastMapTypeSet { get; set; }
        public float lastLandAmount { get; set; }
        public int lastRidgeAmount { get; set; }
        public float lastRidgeFallOff { get; set; }
        public float lastSizeBalance { get; set; }
        public float lastContinentHeightExponent { get; set; }

        /// <summary>
        /// Uses the Inspector seed, so repeated presses rebuild the same terrain for the same
        /// settings.
        /// </summary>
        [ContextMenu("Test Regeneration V2")]
        [Button]
        public void TestRegeneration()
        {
            // Blocked outside Play mode, because the method depends on Map.main and the scene
            // runtime state.
            if (!Application.isPlaying)
            {
                Debug.LogError("ProceduralMapGeneratorV2 requires Play mode.");
                return;
            }

            RegenerateMap(testHemisphere, testAlgorithm, testSeed);
            // RegenerateMap only writes tiles. Every caller has to trigger the full map update
            // itself, as here.
            Map.main.UpdateMap(true);
        }

        [Button]
        public void RegenerateWithRandomSeed()
        {
            if (!Application.isPlaying)
            {
                Debug.LogError("ProceduralMapGeneratorV2 requires Play mode.");
                return;
            }

            // UnityEngine.Random.Range with int arguments excludes the upper bound, so seeds fall
            // in 10000..999998.
            RegenerateMap(testHemisphere, testAlgorithm, UnityEngine.Random.Range(10000, 999999));
            Map.main.UpdateMap(true);
        }

        /// <summary>
        /// Restores only what CaptureOriginalMapState recorded. The separator column lies outside
        /// both hemisphere cell lists, so it is not part of the snapshot.
        /// </summary>
        [ContextMenu("Revert To Original Map")]
        [Button]
        public void RevertToOriginalMap()
        {
            Map map = Map.main;
            if (map == null || !Application.isPlaying)
            {
                Debug.LogError("ProceduralMapGeneratorV2 requires Map.main.");
                return;
            }

            if (originalMapState.Count == 0)
            {
                Debug.LogWarning("ProceduralMapGeneratorV2 has no original map state to restore.");
                return;
            }

            // Topology, river, resource and road are overwritten, and a null resource clears the
            // cell. The improvement is removed before the stored one is re-added, so cells without
            // an original improvement end up empty.
            foreach (OriginalCellState state in originalMapState)
            {
                map.SetTopologyTile(state.cell, state.topology);
                map.SetRiverTile(state.cell, state.river);
                map.AddResourceAt(state.cell, state.resource, true);
                map.SetRoadTile(state.cell, state.road);
                map.RemoveImprovement(state.cell);

                if (state.improvement != null)
                {
                    map.AddImprovement(state.cell, state.improvement, false);
                }
            }

            // Dictionary entries that point at captured towns are removed before those towns are
            // relocated back. Iterating a ToList copy lets the loop remove entries from
            // Town.allTowns.
            HashSet<Town> originalTowns = originalTownState
                .Where(state => state.town != null)
                .Select(state => state.town)
                .ToHashSet();
            foreach (var entry in Town.allTowns.ToList())
            {
                if (originalTowns.Contains(entry.Value))
                {
                    Town.allTowns.Remove(entry.Key);
                }
            }

            foreach (OriginalTownState state in originalTownState)
            {
                if (state.town == null)
                {
                    continue;
                }

                // The cell's own improvement was already restored above, which is why no city tile
                // is passed. The transform position and active flag are set afterwards to match
                // the snapshot exactly.
                state.town.RelocateToCell(map, state.cell, null, false);
                state.town.transform.position = state.worldPosition;
                state.town.gameObject.SetActive(state.activeSelf);
            }

            foreach (OriginalRegimentState state in originalRegimentState)
            {
                // Regiments destroyed since the snapshot are skipped instead of failing the whole
                // revert.
                if (state.regiment == null || state.regiment.IsDestroyed())
                {
                    continue;
                }

                state.regiment.locatedCell = state.cell;
                state.regiment.transform.position = state.worldPosition;
            }

            // Ownership and fog perception are recomputed for the restored town positions before
            // the full map refresh.
            RefreshMapForTownVicinity(map);
            Map.main.UpdateMap(true);
        }

        /// <summary>
        /// Reverts only when ignore is false. With the default argument it always reverts.
        /// </summary>
        public void RevertToOriginalNotIgnore(bool ignore = false)
        {
            if (!ignore)
            {
                RevertToOriginalMap();
            }
        }

        /// <summary>
        /// Copies the stored last* values into ridgeFieldSettings, so it must run before
        /// RegenerateMap to affect the result. Case 0 sets landAmount to 0 (water bias 1), so base
        /// noise alone stays almost entirely below the 0.5 land cutoff and ridges form the land.
        /// Cases 1 and 2 turn ridges off and leave continent noise only. Case 3 uses both. Any
        /// other value skips the switch and changes only falloff and exponent.
        /// </summary>
        public void ApplyLastSettings()
        {
            switch (lastMapTypeSet)
            {
                case 0:
                    ridgeFieldSettings.landAmount = 0;
                    ridgeFieldSettings.totalRidgeLength = lastRidgeAmount;
                    break;
                case 1:
                    ridgeFieldSettings.landAmount = lastLandAmount;
                    ridgeFieldSettings.totalRidgeLength = 0;
                    ridgeFieldSettings.continentRegionalBalance = lastSizeBalance;
                    break;
                case 2:
                    ridgeFieldSettings.landAmount = lastLandAmount;
                    ridgeFieldSettings.totalRidgeLength = 0;
                    ridgeFieldSettings.continentRegionalBalance = lastSizeBalance;
                    break;
                case 3:
                    ridgeFieldSettings.landAmount = lastLandAmount;
                    ridgeFieldSettings.totalRidgeLength = lastRidgeAmount;
                    ridgeFieldSettings.continentRegionalBalance = lastSizeBalance;
                    break;
            }
            
            ridgeFieldSettings.ridgeSpineFalloff = lastRidgeFallOff;
            ridgeFieldSettings.continentHeightExponent = lastContinentHeightExponent;

        }

        /// <summary>
        /// Returns early without touching the map when Map.main is missing, the algorithm is not
        /// TectonicRidgeFields, or the hemisphere has no cells.
        /// </summary>
        public void RegenerateMap(HemisphereSelection hemisphere, MapGenerationAlgorithmV2 algorithm, int seed)
        {
            Map map = Map.main;
            if (map == null)
            {
                Debug.LogError("ProceduralMapGeneratorV2 requires Map.main.");
                return;
            }

            if (algorithm != MapGenerationAlgorithmV2.TectonicRidgeFields)
            {
                Debug.LogError($"ProceduralMapGeneratorV2 does not implement {algorithm} yet.");
                return;
            }

            // The snapshot is taken before anything is cleared, so it holds the map as it was
            // before the first regeneration of this hemisphere.
            if (!originalMapStateCaptured || capturedOriginalStateHemisphere != hemisphere)
            {
                CaptureOriginalMapState(hemisphere);
            }

            List<Vector3Int> cells = GetHemisphereCells(map, hemisphere);
            if (cells.Count == 0)
            {
                Debug.LogWarning("ProceduralMapGeneratorV2 found no cells in the selected hemisphere.");
                return;
            }

            // Every random draw below comes from this one generator, so the order of stage calls
            // is part of what a seed produces.
            System.Random rng = new System.Random(seed);
            // Must run before ClearGeneratedLayers, which removes every improvement in the
            // hemisphere, city tiles included. The pass at the end needs these tiles to rebuild
            // cities.
            Dictionary<Town, cityTile> townCityTiles = CaptureTownCityTiles(map);
            ClearGeneratedLayers(map, cells);

            // Elevation covers hemisphere cells only. Later lookups substitute defaults for cells
            // outside it, such as the separator column.
            Dictionary<Vector3Int, float> elevation = GenerateRidgeFieldElevation(map, cells, hemisphere, seed, rng);
            // Filled by ApplyTopology with -1 for sea and updated by the river humidity shift.
            // Forest, resource and discoverable stages read it.
            Dictionary<Vector3Int, int> cellBiomeBandIndexes = new Dictionary<Vector3Int, int>(cells.Count);
            ApplyTopology(map, cells, elevation, seed, rng, cellBiomeBandIndexes);
            // Runs after topology so the separator column is sea before rivers look for sea
            // neighbours.
            ForceCentralSea(map, rng);
            GenerateRivers(map, cells, elevation, hemisphere, seed, rng);
            // Depends on the river tiles just written, and must precede forests so forest tiles
            // come from the shifted bands.
            ApplyRiverHumidityBiomeShift(map, cells, elevation, cellBiomeBandIndexes, rng);
            GenerateForests(map, cells, cellBiomeBandIndexes, seed, rng);
            // Resources follow forests because requireForest, requireNoForest and the forest
            // multiplier all read the forest improvement.
            Dictionary<resourceTile, int> generatedResourceCounts = GenerateResources(map, cells, cellBiomeBandIndexes, seed, rng);
            // Discoverables come after resources, because a placed discoverable clears any
            // resource that requires a forest.
            Dictionary<DiscoverableTile, int> generatedDiscoverableCounts = GenerateDiscoverables(map, cells, cellBiomeBandIndexes, seed, rng);
            LogGeneratedResourceAndDiscoverableCounts(generatedResourceCounts, generatedDiscoverableCounts);
            ApplyCitiesRegimentsPass(map, cells, hemisphere, seed, rng, townCityTiles);
        }

        /// <summary>
        /// Returns every map cell strictly on the chosen side of the separator longitude. The
        /// separator column belongs to neither side. Example: separator 50 gives Western x &lt; 50
        /// and Eastern x &gt; 50.
        /// </summary>
        private List<Vector3Int> GetHemisphereCells(Map map, HemisphereSelection hemisphere)
        {
            List<Vector3Int> cells = new List<Vector3Int>();
            int separator = map.hemisphereSeparatingLongitude;
            foreach (Vector3Int cell in map.bounds.allPositionsWithin)
            {
                if (cell.x == separator)
                {
                    continue;
                }

                bool inRegion = hemisphere == HemisphereSelection.Western
                    ? cell.x < separator
                    : cell.x > separator;
                if (inRegion)
                {
                    cells.Add(cell);
                }
            }

            return cells;
        }

        /// <summary>
        /// Rebuilds all three snapshot lists for the hemisphere. It returns early when the same
        /// hemisphere is already captured.
        /// </summary>
        private void CaptureOriginalMapState(HemisphereSelection hemisphere)
        {
            if (originalMapStateCaptured && capturedOriginalStateHemisphere == hemisphere)
            {
                return;
            }

            Map map = Map.main;
            if (map == null)
            {
                Debug.LogWarning("ProceduralMapGeneratorV2 could not capture original map state because Map.main is missing.");
                return;
            }

            originalMapState.Clear();
            originalTownState.Clear();
            originalRegimentState.Clear();

            foreach (Vector3Int cell in GetHemisphereCells(map, hemisphere))
            {
                // Only the resource tile is kept. The resource type from the out parameter is not
                // part of the snapshot.
                map.GetResourceAt(cell, out ResourceType originalResource, out resourceTile originalResourceTile);
                originalMapState.Add(new OriginalCellState
                {
                    cell = cell,
                    topology = map.GetTopologyTile(cell),
                    river = map.GetRiverTile(cell),
                    resource = originalResourceTile,
                    improvement = map.GetImprovementTile(cell),
                    road = map.GetRoadTile(cell)
                });
            }

            // The true argument also finds inactive towns, so towns hidden by an earlier
            // regeneration are still captured. A town is included when its located cell is in the
            // hemisphere.
            foreach (Town town in FindObjectsOfType<Town>(true))
            {
                if (town != null && IsCellInHemisphere(map, town.locatedCell, hemisphere))
                {
                    originalTownState.Add(new OriginalTownState
                    {
                        town = town,
                        cell = town.locatedCell,
                        worldPosition = town.transform.position,
                        activeSelf = town.gameObject.activeSelf
                    });
                }
            }

            foreach (Regiment regiment in FindObjectsOfType<Regiment>(true))
            {
                if (regiment != null && IsCellInHemisphere(map, regiment.locatedCell, hemisphere))
                {
                    originalRegimentState.Add(new OriginalRegimentState
                    {
                        regiment = regiment,
                        cell = regiment.locatedCell,
                        worldPosition = regiment.transform.position
                    });
                }
            }

            originalMapStateCaptured = true;
            capturedOriginalStateHemisphere = hemisphere;
        }

        /// <summary>
        /// Topology is not cleared, because ApplyTopology overwrites every cell in the list.
        /// </summary>
        private void ClearGeneratedLayers(Map map, List<Vector3Int> cells)
        {
            foreach (Vector3Int cell in cells)
            {
                map.SetRiverTile(cell, null);
                map.AddResourceAt(cell, (resourceTile)null, true);
                // Force forest removal here because generated forest placement is intentionally deterministic per seed.
                map.RemoveImprovement(cell);
                map.SetRoadTile(cell, null);
            }
        }

        /// <summary>
        /// Maps every registered town, in both hemispheres, to the city tile on its cell, which may
        /// be null. It must run while those improvements still exist.
        /// </summary>
        private Dictionary<Town, cityTile> CaptureTownCityTiles(Map map)
        {
            Dictionary<Town, cityTile> townCityTiles = new Dictionary<Town, cityTile>();
            if (map == null || Town.allTowns == null)
            {
                return townCityTiles;
            }

            foreach (Town town in Town.allTowns.Values.ToList())
            {
                // Town.allTowns is a dictionary, so one town could appear under more than one key.
                // Only its first entry is recorded.
                if (town == null || townCityTiles.ContainsKey(town))
                {
                    continue;
                }

                townCityTiles[town] = map.GetImprovementTile<cityTile>(town.locatedCell);
            }

            return townCityTiles;
        }

        /// <summary>
        /// Places capitals first, then other towns, then docks and roads, then regiments,
        /// refreshing ownership in between. Starting extractors come last because they need the
        /// final faction borders.
        /// </summary>
        private void ApplyCitiesRegimentsPass(
            Map map,
            List<Vector3Int> cells,
            HemisphereSelection hemisphere,
            int seed,
            System.Random rng,
            Dictionary<Town, cityTile> townCityTiles)
        {
            if (!citiesRegimentsPassSettings.repositionAfterGeneration)
            {
                return;
            }

            HashSet<Vector3Int> targetCellSet = new HashSet<Vector3Int>(cells);
            // Prefers towns from the snapshot, so towns moved out of their original cells by an
            // earlier run are still handled. If the snapshot has none, it falls back to towns
            // currently registered in the hemisphere.
            List<Town> originalHemisphereTowns = originalTownState
                .Where(state => state.town != null && IsCellInHemisphere(map, state.cell, hemisphere))
                .Select(state => state.town)
                .Distinct()
                .ToList();
            if (originalHemisphereTowns.Count == 0)
            {
                originalHemisphereTowns = Town.allTowns.Values
                    .Where(town => town != null && IsCellInHemisphere(map, town.locatedCell, hemisphere))
                    .Distinct()
                    .ToList();
            }

            if (originalHemisphereTowns.Count == 0)
            {
                return;
            }

            // Shuffling by random keys puts the valid cells in seed-dependent order.
            // PickSettlementCell takes the first cell that passes, so picks are random among valid
            // cells.
            List<Vector3Int> validCells = cells
                .Where(cell => IsValidTownPlacementCell(map, cell))
                .OrderBy(_ => rng.Next())
                .ToList();
            if (validCells.Count == 0)
            {
                Debug.LogWarning("ProceduralMapGeneratorV2 could not relocate cities because no valid settlement cells were generated.");
                return;
            }

            HashSet<Vector3Int> reservedTownCells = new HashSet<Vector3Int>();
            Dictionary<Town, Vector3Int> relocatedTownCells = new Dictionary<Town, Vector3Int>();

            // Capitals are placed first so the distance rules for other towns can use the new
            // capital positions.
            List<Town> originalCapitals = originalHemisphereTowns
                .Where(town => town.ownerFaction != null && town.ownerFaction.CapitalTown == town)
                .OrderBy(_ => rng.Next())
                .ToList();
            foreach (Town capital in originalCapitals)
            {
                // Tries minCapitalDistance first, then the town spacing, then any unreserved valid
                // cell. Each rule is checked against every town reserved so far, capitals
                // included.
                Vector3Int? cell = PickSettlementCell(validCells, reservedTownCells, candidate =>
                    HasMinimumTownSpacing(candidate, reservedTownCells, citiesRegimentsPassSettings.minCapitalDistance))
                    ?? PickSettlementCell(validCells, reservedTownCells, candidate =>
                        HasMinimumTownSpacing(candidate, reservedTownCells, citiesRegimentsPassSettings.minTownDistanceFromTown));
                if (cell == null)
                {
                    cell = PickSettlementCell(validCells, reservedTownCells, _ => true);
                    if (cell != null)
                    {
                        Debug.LogWarning($"ProceduralMapGeneratorV2 relocated capital {capital.name} by relaxing minimum capital spacing.");
                    }
                }
                if (cell == null)
                {
                    Debug.LogWarning($"ProceduralMapGeneratorV2 could not find any valid settlement cell for capital {capital.name}.");
                    continue;
                }

                RelocateTown(map, capital, cell.Value, townCityTiles, reservedTownCells, relocatedTownCells);
            }

            // Every town not yet placed, including capitals that found no cell, goes in descending
            // population order, so larger towns pick first. Ties are broken randomly.
            List<Town> nonCapitalTowns = originalHemisphereTowns
                .Where(town => !relocatedTownCells.ContainsKey(town))
                .OrderByDescending(town => town.population)
                .ThenBy(_ => rng.Next())
                .ToList();
            foreach (Town town in nonCapitalTowns)
            {
                // The capital's new cell if it was relocated, otherwise its current cell. A town
                // without a faction or capital measures from its own current cell. Example:
                // minTownDistanceFromCapital 3 then needs at least 3 hexes from where that town
                // stood.
                Town capital = town.ownerFaction != null ? town.ownerFaction.CapitalTown : null;
                Vector3Int capitalCell = capital != null && relocatedTownCells.TryGetValue(capital, out Vector3Int relocatedCapital)
                    ? relocatedCapital
                    : capital != null ? capital.locatedCell : town.locatedCell;

                // Strict rules first (minimum and maximum distance to the capital, plus town
                // spacing), then a relaxed pass without the maximum. If both fail, the town is
                // unregistered and hidden instead of placed too close.
                Vector3Int? cell = PickSettlementCell(validCells, reservedTownCells, candidate =>
                    IsValidNonCapitalTownDistance(candidate, capitalCell, reservedTownCells))
                    ?? PickSettlementCell(validCells, reservedTownCells, candidate =>
                        IsValidNonCapitalTownDistanceRelaxed(candidate, capitalCell, reservedTownCells));
                if (cell == null)
                {
                    Debug.LogWarning($"ProceduralMapGeneratorV2 could not relocate town {town.name} without violating minimum town distance.");
                    DisableUnrelocatedTown(map, town, hemisphere);
                    continue;
                }

                RelocateTown(map, town, cell.Value, townCityTiles, reservedTownCells, relocatedTownCells);
            }

            // Every relocated town may get a dock on a random adjacent sea cell.
            foreach (Town town in relocatedTownCells.Keys)
            {
                PlaceDockIfAdjacentToSea(map, town, rng);
            }
            // Ownership is refreshed for the new town positions before road expansion and regiment
            // placement run.
            RefreshMapForTownVicinity(map);
            ExpandRoadsFromRelocatedTowns(relocatedTownCells.Keys);
            if (citiesRegimentsPassSettings.moveEnabledRegimentsToFactionTowns)
            {
                MoveEnabledRegimentsToFactionTowns(map, targetCellSet, hemisphere, rng);
            }

            // Refreshed again so roads and moved regiments are reflected before extractors read
            // GetCellOwnerFaction.
            RefreshMapForTownVicinity(map);
            AddStartingExtractorsInsideFactionBorders(map, targetCellSet, rng);
        }

        /// <summary>
        /// Same side test as GetHemisphereCells, for a single cell. The separator column is in
        /// neither hemisphere.
        /// </summary>
        private bool IsCellInHemisphere(Map map, Vector3Int cell, HemisphereSelection hemisphere)
        {
            int separator = map.hemisphereSeparatingLongitude;
            if (cell.x == separator)
            {
                return false;
            }

            return hemisphere == HemisphereSelection.Western
                ? cell.x < separator
                : cell.x > separator;
        }

        /// <summary>
        /// A town cell must be land of flatland or hill type, with neither the desert nor the
        /// arctic flag set in its subclimate bit mask.
        /// </summary>
        private bool IsValidTownPlacementCell(Map map, Vector3Int cell)
        {
            topologyTile topology = map.GetTopologyTile(cell);
            if (topology == null || !topology.isLand)
            {
                return false;
            }

            if (topology.topologyType != TopologyType_enum.flatland && topology.topologyType != TopologyType_enum.hill)
            {
                return false;
            }

            if ((topology.subClimate & SubClimate_enum.desert) != 0)
            {
                return false;
            }

            if ((topology.subClimate & SubClimate_enum.arctic) != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first unreserved candidate that satisfies the predicate, or null when none
        /// does. Candidate order decides which cell wins.
        /// </summary>
        private Vector3Int? PickSettlementCell(List<Vector3Int> candidates, HashSet<Vector3Int> reservedTownCells, Func<Vector3Int, bool> predicate)
        {
            foreach (Vector3Int cell in candidates)
            {
                if (reservedTownCells.Contains(cell))
                {
                    continue;
                }

                if (predicate(cell))
                {
                    return cell;
                }
            }

            return null;
        }

        /// <summary>
        /// Example with minimum 3 and maximum 12: capital distance 2 or 13 fails, and 7 passes if
        /// town spacing also holds. A maximum of 0 disables the upper limit.
        /// </summary>
        private bool IsValidNonCapitalTownDistance(Vector3Int cell, Vector3Int capitalCell, HashSet<Vector3Int> reservedTownCells)
        {
            int capitalDistance = Map.GetTileDistance(cell, capitalCell);
            if (capitalDistance < citiesRegimentsPassSettings.minTownDistanceFromCapital)
            {
                return false;
            }

            if (citiesRegimentsPassSettings.maxTownDistanceFromCapital > 0 && capitalDistance > citiesRegimentsPassSettings.maxTownDistanceFromCapital)
            {
                return false;
            }

            return HasMinimumTownSpacing(cell, reservedTownCells, citiesRegimentsPassSettings.minTownDistanceFromTown);
        }

        /// <summary>
        /// Same as the strict check without the maximum distance, so a town may end up far from its
        /// capital.
        /// </summary>
        private bool IsValidNonCapitalTownDistanceRelaxed(Vector3Int cell, Vector3Int capitalCell, HashSet<Vector3Int> reservedTownCells)
        {
            if (Map.GetTileDistance(cell, capitalCell) < citiesRegimentsPassSettings.minTownDistanceFromCapital)
            {
                return false;
            }

            return HasMinimumTownSpacing(cell, reservedTownCells, citiesRegimentsPassSettings.minTownDistanceFromTown);
        }

        /// <summary>
        /// True when the reserved set is empty. A negative minimum is raised to 0, which makes
        /// every cell pass.
        /// </summary>
        private bool HasMinimumTownSpacing(Vector3Int cell, HashSet<Vector3Int> reservedTownCells, int minimumDistance)
        {
            int clampedMinimumDistance = Mathf.Max(0, minimumDistance);
            return reservedTownCells.All(other => Map.GetTileDistance(cell, other) >= clampedMinimumDistance);
        }

        /// <summary>
        /// Clears any resource on the target cell and lays a basic road when GameManager provides
        /// one. The cell is then reserved so later picks respect the town's spacing.
        /// </summary>
        private void RelocateTown(
            Map map,
            Town town,
            Vector3Int targetCell,
            Dictionary<Town, cityTile> townCityTiles,
            HashSet<Vector3Int> reservedTownCells,
            Dictionary<Town, Vector3Int> relocatedTownCells)
        {
            cityTile cityTile = GetCityTileForTown(town, townCityTiles);
            town.RelocateToCell(map, targetCell, cityTile, false);
            town.gameObject.SetActive(true);
            map.AddResourceAt(targetCell, (resourceTile)null, true);
            if (GameManager.main != null && GameManager.main.basicRoadTile != null)
            {
                map.SetRoadTile(targetCell, GameManager.main.basicRoadTile);
            }
            reservedTownCells.Add(targetCell);
            relocatedTownCells[town] = targetCell;
        }

        /// <summary>
        /// Removes the dictionary entry only if it still points to this town, so another town
        /// registered at that cell is left alone. The city improvement is removed only inside the
        /// hemisphere.
        /// </summary>
        private void DisableUnrelocatedTown(Map map, Town town, HemisphereSelection hemisphere)
        {
            if (town == null)
            {
                return;
            }

            if (Town.allTowns.TryGetValue(town.locatedCell, out Town registeredTown) && registeredTown == town)
            {
                Town.allTowns.Remove(town.locatedCell);
            }

            if (IsCellInHemisphere(map, town.locatedCell, hemisphere) && map.GetImprovementTile(town.locatedCell) is cityTile)
            {
                map.RemoveImprovement(town.locatedCell);
            }

            town.gameObject.SetActive(false);
        }

        /// <summary>
        /// Fallback chain: the town's own captured city tile, then its capital's, then the
        /// configured fallback, then any non-null captured tile. It returns null only if all of
        /// these are missing.
        /// </summary>
        private cityTile GetCityTileForTown(Town town, Dictionary<Town, cityTile> townCityTiles)
        {
            if (town != null && townCityTiles != null && townCityTiles.TryGetValue(town, out cityTile cityTile) && cityTile != null)
            {
                return cityTile;
            }

            Town capital = town != null && town.ownerFaction != null ? town.ownerFaction.CapitalTown : null;
            if (capital != null && townCityTiles != null && townCityTiles.TryGetValue(capital, out cityTile capitalCityTile) && capitalCityTile != null)
            {
                return capitalCityTile;
            }

            if (citiesRegimentsPassSettings.fallbackCityTile != null)
            {
                return citiesRegimentsPassSettings.fallbackCityTile;
            }

            return townCityTiles == null
                ? null
                : townCityTiles.Values.FirstOrDefault(tile => tile != null);
        }

        /// <summary>
        /// Needs a dock tile in the settings. Picks a random sea neighbour of the town and clears
        /// its resource before adding the dock.
        /// </summary>
        private void PlaceDockIfAdjacentToSea(Map map, Town town, System.Random rng)
        {
            if (citiesRegimentsPassSettings.dockTile == null || town == null)
            {
                return;
            }

            List<Vector3Int> seaNeighbours = town.locatedCell.Neighbours(true)
                .Where(cell => IsSea(map, cell))
                .OrderBy(_ => rng.Next())
                .ToList();
            if (seaNeighbours.Count == 0)
            {
                return;
            }

            Vector3Int dockCell = seaNeighbours[0];
            map.AddResourceAt(dockCell, (resourceTile)null, true);
            map.AddImprovement(dockCell, citiesRegimentsPassSettings.dockTile, false);
        }

        /// <summary>
        /// Recomputes fog perception for every faction, then cell ownership, then the local
        /// player's map view. Without a GameManager only ownership is updated.
        /// </summary>
        private void RefreshMapForTownVicinity(Map map)
        {
            if (GameManager.main != null && GameManager.main.allFactions != null)
            {
                foreach (Faction faction in GameManager.main.allFactions)
                {
                    faction?.perceptedMap?.CalculateFOWPerception(false);
                }
                map.UpdateCellOwnerships();
                if (GameManager.main.localPlayer != null)
                {
                    map.UpdateMapView(GameManager.main.localPlayer.perceptedMap);
                }
            }
            else
            {
                map.UpdateCellOwnerships();
            }
        }

        /// <summary>
        /// Candidate cells are hemisphere cells with an owner faction and a resource that some
        /// extractor accepts. Each faction's candidates are shuffled, and the first floor(count ×
        /// startingExtractorFraction) get an extractor.
        /// </summary>
        private void AddStartingExtractorsInsideFactionBorders(Map map, IEnumerable<Vector3Int> targetCells, System.Random rng)
        {
            if (map == null || targetCells == null || rng == null)
            {
                return;
            }

            if (randomUpgradeImprovements == null || randomUpgradeImprovements.Count == 0 || startingExtractorFraction <= 0f)
            {
                return;
            }

            List<(Vector3Int cell, Faction owner, ResourceType resource)> candidates = targetCells
                .Select(cell => (cell, owner: map.GetCellOwnerFaction(cell), resource: map.GetResourceAt(cell)))
                .Where(candidate => candidate.owner != null && candidate.resource != null)
                .Where(candidate => CanPlaceStartingExtractor(map, candidate.cell, candidate.resource))
                .ToList();
            // Grouping by owner makes the fraction apply per faction, so a faction with few
            // resources is not outnumbered by a larger one.
            foreach (IGrouping<Faction, (Vector3Int cell, Faction owner, ResourceType resource)> factionGroup in candidates.GroupBy(candidate => candidate.owner))
            {
                List<(Vector3Int cell, Faction owner, ResourceType resource)> ownedResources = factionGroup
                    .OrderBy(_ => rng.Next())
                    .ToList();
                int extractorCount = Mathf.FloorToInt(ownedResources.Count * startingExtractorFraction);
                foreach ((Vector3Int cell, Faction owner, ResourceType resource) in ownedResources.Take(extractorCount))
                {
                    extractionSiteTile extractor = PickStartingExtractorFor(resource, rng);
                    if (extractor == null)
                    {
                        continue;
                    }

                    map.AddImprovement(cell, extractor, false);
                }
            }
        }

        /// <summary>
        /// Rejects cells with a registered town and cells holding an improvement other than a
        /// forest. At least one extractor must list the resource type in its pastureCollections.
        /// </summary>
        private bool CanPlaceStartingExtractor(Map map, Vector3Int cell, ResourceType resource)
        {
            if (map == null || resource == null)
            {
                return false;
            }

            if (Town.allTowns.ContainsKey(cell))
            {
                return false;
            }

            improvementTileBase existingImprovement = map.GetImprovementTile(cell);
            if (existingImprovement != null && !(existingImprovement is forestTile))
            {
                return false;
            }

            return randomUpgradeImprovements.Any(extractor =>
                extractor != null
                && extractor.pastureCollections != null
                && extractor.pastureCollections.ContainsKey(resource));
        }

        /// <summary>
        /// Uniform random choice among the extractors that accept this resource type. Returns null
        /// when none does.
        /// </summary>
        private extractionSiteTile PickStartingExtractorFor(ResourceType resource, System.Random rng)
        {
            if (resource == null || rng == null)
            {
                return null;
            }

            List<extractionSiteTile> eligible = randomUpgradeImprovements
                .Where(extractor =>
                    extractor != null
                    && extractor.pastureCollections != null
                    && extractor.pastureCollections.ContainsKey(resource))
                .ToList();
            if (eligible.Count == 0)
            {
                return null;
            }

            return eligible[rng.Next(eligible.Count)];
        }

        /// <summary>
        /// Calls the town's road expansion a number of times equal to population ×
        /// roadExpansionIterationsPerPopulation, clamped into the ordered min/max range.
        /// </summary>
        private void ExpandRoadsFromRelocatedTowns(IEnumerable<Town> relocatedTowns)
        {
            foreach (Town town in relocatedTowns)
            {
                if (town == null)
                {
                    continue;
                }

                int minIterations = Mathf.Min(
                    citiesRegimentsPassSettings.minRoadExpansionIterations,
                    citiesRegimentsPassSettings.maxRoadExpansionIterations);
                int maxIterations = Mathf.Max(
                    citiesRegimentsPassSettings.minRoadExpansionIterations,
                    citiesRegimentsPassSettings.maxRoadExpansionIterations);
                int expansionIterations = Mathf.Clamp(
                    town.population * citiesRegimentsPassSettings.roadExpansionIterationsPerPopulation,
                    minIterations,
                    maxIterations);
                for (int i = 0; i < expansionIterations; i++)
                {
                    town.ExpandShrinkRoadSystem(0, 3);
                }
            }
        }

        /// <summary>
        /// Moves active, enabled regiments whose party has a faction and whose cell is in the
        /// hemisphere. Regiments of one faction are spread over that faction's hemisphere towns in
        /// round robin, largest town first.
        /// </summary>
        private void MoveEnabledRegimentsToFactionTowns(Map map, HashSet<Vector3Int> targetCellSet, HemisphereSelection hemisphere, System.Random rng)
        {
            List<Regiment> regiments = Regiment.IterateAllRegiments()
                .Where(regiment =>
                    regiment != null
                    && regiment.isActiveAndEnabled
                    && regiment.gameObject.activeInHierarchy
                    && regiment.party != null
                    && regiment.party.faction != null
                    && IsCellInHemisphere(map, regiment.locatedCell, hemisphere))
                .OrderBy(_ => rng.Next())
                .ToList();

            Dictionary<Faction, List<Town>> factionTowns = Town.allTowns.Values
                .Where(town => town != null && town.ownerFaction != null && targetCellSet.Contains(town.locatedCell))
                .GroupBy(town => town.ownerFaction)
                .ToDictionary(group => group.Key, group => group.OrderByDescending(town => town.population).ToList());

            // Regiments not being moved keep their cells, and those cells are treated as taken.
            HashSet<Vector3Int> occupiedCells = Regiment.IterateAllRegiments()
                .Where(regiment => regiment != null && !regiments.Contains(regiment))
                .Select(regiment => regiment.locatedCell)
                .ToHashSet();

            Dictionary<Faction, int> nextTownIndexByFaction = new Dictionary<Faction, int>();
            foreach (Regiment regiment in regiments)
            {
                Faction faction = regiment.party.faction;
                if (!factionTowns.TryGetValue(faction, out List<Town> townsForFaction) || townsForFaction.Count == 0)
                {
                    continue;
                }

                // Round robin per faction. Example: 3 towns and 5 regiments give towns 0, 1, 2, 0,
                // 1.
                int townIndex = nextTownIndexByFaction.GetValueOrDefault(faction, 0);
                Town targetTown = townsForFaction[townIndex % townsForFaction.Count];
                nextTownIndexByFaction[faction] = townIndex + 1;

                // A regiment with a non-empty ship array counts as naval. It is placed at sea next
                // to the capital when the capital is in the hemisphere, otherwise next to its
                // round robin town.
                bool isSeaRegiment = regiment.ship != null && regiment.ship.Length > 0;
                Town preferredTown = faction.CapitalTown != null && targetCellSet.Contains(faction.CapitalTown.locatedCell)
                    ? faction.CapitalTown
                    : targetTown;
                Vector3Int? targetCell = isSeaRegiment
                    ? PickSeaRegimentCellNearTown(map, preferredTown, occupiedCells, targetCellSet)
                    : PickRegimentCellNearTown(map, targetTown, occupiedCells, targetCellSet);
                // A regiment with no free cell near its town keeps its current position.
                if (targetCell == null)
                {
                    continue;
                }

                // The old cell is released and the new one taken, so later regiments in this loop
                // cannot land on the same cell.
                occupiedCells.Remove(regiment.locatedCell);
                regiment.locatedCell = targetCell.Value;
                regiment.transform.position = map.CellToWorld(regiment.locatedCell);
                occupiedCells.Add(regiment.locatedCell);
            }
        }

        /// <summary>
        /// Searches up to 4 steps out from the town, town cell first, for a free traversable land
        /// cell inside the hemisphere.
        /// </summary>
        private Vector3Int? PickRegimentCellNearTown(Map map, Town town, HashSet<Vector3Int> occupiedCells, HashSet<Vector3Int> targetCellSet)
        {
            foreach (Vector3Int cell in EnumerateCellsByDistance(town.locatedCell, 4))
            {
                if (!targetCellSet.Contains(cell) || occupiedCells.Contains(cell))
                {
                    continue;
                }

                topologyTile topology = map.GetTopologyTile(cell);
                if (topology != null && topology.isLand && topology.isTraversable)
                {
                    return cell;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches up to 10 steps for free sea. If none is found, it takes the free sea cell in
        /// the hemisphere with the smallest tile distance to the town.
        /// </summary>
        private Vector3Int? PickSeaRegimentCellNearTown(Map map, Town town, HashSet<Vector3Int> occupiedCells, HashSet<Vector3Int> targetCellSet)
        {
            foreach (Vector3Int cell in EnumerateCellsByDistance(town.locatedCell, 10))
            {
                if (!targetCellSet.Contains(cell) || occupiedCells.Contains(cell))
                {
                    continue;
                }

                if (IsSea(map, cell))
                {
                    return cell;
                }
            }

            foreach (Vector3Int cell in targetCellSet
                .Where(cell => !occupiedCells.Contains(cell) && IsSea(map, cell))
                .OrderBy(cell => Map.GetTileDistance(town.locatedCell, cell)))
            {
                return cell;
            }

            return null;
        }

        /// <summary>
        /// Lazy breadth-first walk that yields the center, then cells in order of increasing step
        /// count. Cells at maxDistance are yielded but not expanded. The walk is not limited to map
        /// bounds, so callers filter the cells.
        /// </summary>
        private IEnumerable<Vector3Int> EnumerateCellsByDistance(Vector3Int center, int maxDistance)
        {
            yield return center;

            HashSet<Vector3Int> visited = new HashSet<Vector3Int> { center };
            Queue<Vector3Int> frontier = new Queue<Vector3Int>();
            Dictionary<Vector3Int, int> distances = new Dictionary<Vector3Int, int> { [center] = 0 };
            frontier.Enqueue(center);

            while (frontier.Count > 0)
            {
                Vector3Int cell = frontier.Dequeue();
                int distance = distances[cell];
                if (distance >= maxDistance)
                {
                    continue;
                }

                foreach (Vector3Int neighbour in cell.Neighbours(true))
                {
                    if (!visited.Add(neighbour))
                    {
                        continue;
                    }

                    distances[neighbour] = distance + 1;
                    frontier.Enqueue(neighbour);
                    yield return neighbour;
                }
            }
        }

        /// <summary>
        /// Builds base elevation per cell from noise, draws ridges on top of it, then adds the
        /// held-back peak boost. Each noise field uses its own salted seed offset, so the fields do
        /// not line up.
        /// </summary>
        private Dictionary<Vector3Int, float> GenerateRidgeFieldElevation(Map map, List<Vector3Int> cells, HemisphereSelection hemisphere, int seed, System.Random rng)
        {
            Dictionary<Vector3Int, float> elevation = new Dictionary<Vector3Int, float>(cells.Count);
            Dictionary<Vector3Int, float> ridgeContributions = new Dictionary<Vector3Int, float>(cells.Count);
            HashSet<Vector3Int> cellSet = new HashSet<Vector3Int>(cells);
            Vector2 continentOffset = SeedOffset(seed, 17);
            Vector2 continentRegionalOffset = SeedOffset(seed, 29);
            Vector2 coastOffset = SeedOffset(seed, 47);
            Vector2 coastRoughnessOffset = SeedOffset(seed, 73);

            // Example: landAmount 0.55 gives a bias of 0.45, applied as -0.45 + 0.5 below, a net
            // +0.05.
            float waterBias = 1f - ridgeFieldSettings.landAmount;
            Vector2 continentScale = GetXYScaledNoiseScale(
                ridgeFieldSettings.continentScale,
                ridgeFieldSettings.continentXYScaleRatio);
            Vector2 continentRegionalScale = GetXYScaledNoiseScale(
                ridgeFieldSettings.continentRegionalScale,
                ridgeFieldSettings.continentRegionalXYScaleRatio);

            foreach (Vector3Int cell in cells)
            {
                float broadNoise = Mathf.PerlinNoise(
                    cell.x * continentScale.x + continentOffset.x,
                    cell.y * continentScale.y + continentOffset.y);
                float regionalNoise = Mathf.PerlinNoise(
                    cell.x * continentRegionalScale.x + continentRegionalOffset.x,
                    cell.y * continentRegionalScale.y + continentRegionalOffset.y);
                float continentNoise = Mathf.Lerp(broadNoise, regionalNoise, ridgeFieldSettings.continentRegionalBalance);
                float coastNoise = Mathf.PerlinNoise(
                    cell.x * ridgeFieldSettings.coastNoiseScale + coastOffset.x,
                    cell.y * ridgeFieldSettings.coastNoiseScale + coastOffset.y);
                float coastRoughnessNoise = Mathf.PerlinNoise(
                    cell.x * ridgeFieldSettings.coastRoughnessNoiseScale + coastRoughnessOffset.x,
                    cell.y * ridgeFieldSettings.coastRoughnessNoiseScale + coastRoughnessOffset.y);
                // Roughness varies regionally between (1 - amount) and 1 of its value. Example:
                // 0.25 and 0.35 give 0.1625 to 0.25.
                float effectiveCoastRoughness = ridgeFieldSettings.coastRoughness * Mathf.Lerp(
                    1f - ridgeFieldSettings.coastRoughnessNoiseAmount,
                    1f,
                    coastRoughnessNoise);
                // Example: continent 0.5, coast noise 0.7 and roughness 0.2 give 0.54. Minus 0.45
                // plus 0.5 makes 0.59, which is land.
                float baseElevation = continentNoise + (coastNoise - 0.5f) * effectiveCoastRoughness;
                baseElevation = Mathf.Clamp01(baseElevation - waterBias + 0.5f);
                baseElevation = ApplyCentralSeaBasePenalty(map, cell, baseElevation, seed);
                float peakedBaseElevation = ApplyContinentPeakSharpness(
                    baseElevation,
                    ridgeFieldSettings.continentHeightExponent);

                // Only the base value goes in now. The peak boost waits in ridgeContributions so
                // ridge resistance does not see it.
                elevation[cell] = baseElevation;
                ridgeContributions[cell] = Mathf.Max(0f, peakedBaseElevation - baseElevation);
            }

            int remainingRidgeLength = Mathf.Max(0, ridgeFieldSettings.totalRidgeLength);
            int ridgeIndex = 0;
            HashSet<Vector3Int> occupiedRidgeCells = new HashSet<Vector3Int>();
            // PickRidgeLength always returns at least 1 while budget remains, so the budget
            // reaches zero.
            while (remainingRidgeLength > 0)
            {
                int ridgeLength = PickRidgeLength(remainingRidgeLength, rng);
                DrawRidge(map, cellSet, occupiedRidgeCells, elevation, seed, rng, ridgeIndex, ridgeLength);
                remainingRidgeLength -= ridgeLength;
                ridgeIndex++;
            }

            // The peak boost is added last and clamped, without stacking resistance.
            foreach (KeyValuePair<Vector3Int, float> contribution in ridgeContributions)
            {
                elevation[contribution.Key] = Mathf.Clamp01(elevation[contribution.Key] + contribution.Value);
            }

            return elevation;
        }

        /// <summary>
        /// Lowers base elevation next to the separator with a smooth ramp, so the central sea forms
        /// before ridges. The width noise is sampled along y only, so every cell in one row shares
        /// the same depth.
        /// </summary>
        private float ApplyCentralSeaBasePenalty(Map map, Vector3Int cell, float value, int seed)
        {
            int penaltyDepth = ridgeFieldSettings.centralSeaBasePenaltyDepth;
            float penaltyStrength = ridgeFieldSettings.centralSeaBasePenaltyStrength;
            if (penaltyDepth <= 0 || penaltyStrength <= 0f)
            {
                return value;
            }

            int distanceFromSeparator = Mathf.Abs(cell.x - map.hemisphereSeparatingLongitude);
            Vector2 widthNoiseOffset = SeedOffset(seed, 307);
            float widthNoise = Mathf.PerlinNoise(
                widthNoiseOffset.x,
                cell.y * ridgeFieldSettings.centralSeaBasePenaltyNoiseScale + widthNoiseOffset.y);
            float effectivePenaltyDepth = Mathf.Max(
                1f,
                penaltyDepth * Mathf.Lerp(
                    1f - ridgeFieldSettings.centralSeaBasePenaltyNoiseStrength,
                    1f + ridgeFieldSettings.centralSeaBasePenaltyNoiseStrength,
                    widthNoise));
            if (distanceFromSeparator >= effectivePenaltyDepth)
            {
                return value;
            }

            // Example: depth 5, distance 2 → t 0.6 → SmoothStep 0.648 → × 0.45 strength = 0.29
            // subtracted.
            float penaltyT = 1f - Mathf.Clamp01(distanceFromSeparator / effectivePenaltyDepth);
            float penalty = Mathf.SmoothStep(0f, 1f, penaltyT) * penaltyStrength;
            return Mathf.Clamp01(value - penalty);
        }

        /// <summary>
        /// Draws one ridge. Each path cell spreads height into nearby cells, and the strongest
        /// contribution per cell is kept. These are applied once through ApplyRidgeContribution,
        /// then the path cells are marked occupied so later ridges cannot cross them.
        /// </summary>
        private void DrawRidge(
            Map map,
            HashSet<Vector3Int> cellSet,
            HashSet<Vector3Int> occupiedRidgeCells,
            Dictionary<Vector3Int, float> elevation,
            int seed,
            System.Random rng,
            int ridgeIndex,
            int length)
        {
            Vector3Int start = PickRidgeStartCell(cellSet, occupiedRidgeCells, rng);
            // PickRidgeStartCell returns Vector3Int.zero when no free cell is left, and this check
            // drops that case unless zero is itself a free cell.
            if (!cellSet.Contains(start) || occupiedRidgeCells.Contains(start))
            {
                return;
            }

            // Salting with ridgeIndex gives each ridge its own spread and height noise pattern.
            Vector2 spreadOffset = SeedOffset(seed, 101 + ridgeIndex);
            Vector2 heightOffset = SeedOffset(seed, 409 + ridgeIndex);
            List<Vector3Int> path = GenerateValidatedBezierRidgePath(cellSet, occupiedRidgeCells, start, length, rng);
            if (path.Count == 0)
            {
                return;
            }

            Dictionary<Vector3Int, float> ridgeContributions = new Dictionary<Vector3Int, float>();
            for (int i = 0; i < path.Count; i++)
            {
                start = path[i];
                float spreadNoise = Mathf.PerlinNoise(
                    start.x * ridgeFieldSettings.ridgeSpreadNoiseScale + spreadOffset.x,
                    start.y * ridgeFieldSettings.ridgeSpreadNoiseScale + spreadOffset.y);
                // Example: min 1, max 4, noise 0.5 → 2.5, which Mathf.RoundToInt rounds to 2.
                int spread = Mathf.RoundToInt(Mathf.Lerp(ridgeFieldSettings.minRidgeSpread, ridgeFieldSettings.maxRidgeSpread, spreadNoise));
                float heightNoise = Mathf.PerlinNoise(
                    start.x * ridgeFieldSettings.ridgeHeightNoiseScale + heightOffset.x,
                    start.y * ridgeFieldSettings.ridgeHeightNoiseScale + heightOffset.y);
                // Example: 0.28 + (0.7 - 0.5) × 0.35 = 0.35.
                float localRidgeHeight = ridgeFieldSettings.ridgeHeight + (heightNoise - 0.5f) * ridgeFieldSettings.ridgeHeightNoiseAmount;
                localRidgeHeight = Mathf.Max(0f, localRidgeHeight);
                Vector2 insideNormal = GetRidgeInsideNormal(path, i);
                AddRidgeHeight(map, cellSet, start, spread, localRidgeHeight, insideNormal, ridgeContributions);
            }

            // Within one ridge, overlapping spreads keep a per-cell maximum. Separate ridges stack
            // through the resistance rule.
            foreach (KeyValuePair<Vector3Int, float> contribution in ridgeContributions)
            {
                elevation[contribution.Key] = ApplyRidgeContribution(elevation[contribution.Key], contribution.Value);
            }

            foreach (Vector3Int pathCell in path)
            {
                occupiedRidgeCells.Add(pathCell);
            }
        }

        /// <summary>
        /// Example: current 0.6, gain 0.3, resistance 1 → headroom 0.4 → +0.12 → 0.72. With
        /// resistance 2 the gain is 0.048, giving 0.648.
        /// </summary>
        private float ApplyRidgeContribution(float currentElevation, float contribution)
        {
            float resistance = ridgeFieldSettings.ridgeStackingResistance;
            if (resistance <= 0f)
            {
                return Mathf.Clamp01(currentElevation + contribution);
            }

            float headroom = Mathf.Clamp01(1f - currentElevation);
            float effectiveContribution = contribution * Mathf.Pow(headroom, resistance);
            return Mathf.Clamp01(currentElevation + effectiveContribution);
        }

        /// <summary>
        /// Every attempt starts at the same cell. Attempts that cross an occupied ridge cell are
        /// discarded. If all attempts cross, the empty list tells DrawRidge to draw nothing.
        /// </summary>
        private List<Vector3Int> GenerateValidatedBezierRidgePath(
            HashSet<Vector3Int> cellSet,
            HashSet<Vector3Int> occupiedRidgeCells,
            Vector3Int start,
            int targetLength,
            System.Random rng)
        {
            int minimumDirectionChanges = Mathf.Max(0, ridgeFieldSettings.ridgeMinimumDirectionChanges);
            int retryCount = Mathf.Max(0, ridgeFieldSettings.ridgeStraightnessRetryCount);
            List<Vector3Int> bestPath = null;
            // Starting at int.MinValue means the first non-crossing attempt is always kept as the
            // fallback.
            int bestDirectionChangeCount = int.MinValue;

            for (int attempt = 0; attempt <= retryCount; attempt++)
            {
                List<Vector3Int> candidate = GenerateBezierRidgePath(cellSet, start, targetLength, rng);
                if (RidgePathCrossesOccupiedCells(candidate, occupiedRidgeCells))
                {
                    continue;
                }

                int directionChangeCount = CountRidgeDirectionChanges(candidate);
                if (directionChangeCount >= minimumDirectionChanges)
                {
                    return candidate;
                }

                if (directionChangeCount > bestDirectionChangeCount)
                {
                    bestPath = candidate;
                    bestDirectionChangeCount = directionChangeCount;
                }
            }

            return bestPath ?? new List<Vector3Int>();
        }

        private bool RidgePathCrossesOccupiedCells(List<Vector3Int> path, HashSet<Vector3Int> occupiedRidgeCells)
        {
            if (path == null || occupiedRidgeCells == null || occupiedRidgeCells.Count == 0)
            {
                return false;
            }

            foreach (Vector3Int cell in path)
            {
                if (occupiedRidgeCells.Contains(cell))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts how often the cell-to-cell step vector differs from the previous step. Example:
        /// (0,0),(1,0),(2,0),(2,1),(3,1) has steps (1,0),(1,0),(0,1),(1,0), which is 2 changes.
        /// </summary>
        private int CountRidgeDirectionChanges(List<Vector3Int> path)
        {
            if (path == null || path.Count < 3)
            {
                return 0;
            }

            Vector3Int previousDirection = Vector3Int.zero;
            int directionChanges = 0;
            for (int i = 1; i < path.Count; i++)
            {
                Vector3Int direction = path[i] - path[i - 1];
                direction.z = 0;
                if (direction == Vector3Int.zero)
                {
                    continue;
                }

                if (previousDirection != Vector3Int.zero && direction != previousDirection)
                {
                    directionChanges++;
                }

                previousDirection = direction;
            }

            return directionChanges;
        }

        /// <summary>
        /// Picks a random ridge length within the settings and the remaining budget. A leftover
        /// shorter than the minimum is folded into this ridge, so only a budget below the minimum
        /// can yield a short ridge.
        /// </summary>
        private int PickRidgeLength(int remainingRidgeLength, System.Random rng)
        {
            int minLength = Mathf.Max(1, ridgeFieldSettings.minRidgeLength);
            int maxLength = Mathf.Max(minLength, ridgeFieldSettings.maxRidgeLength);
            if (remainingRidgeLength <= minLength)
            {
                return remainingRidgeLength;
            }

            // Example: min 18, max 55, remaining 60 → Next(18, 56). A pick of 50 leaves 10, below
            // 18, so the ridge becomes 60.
            int length = rng.Next(minLength, Mathf.Min(maxLength, remainingRidgeLength) + 1);
            int remainderAfter = remainingRidgeLength - length;
            if (remainderAfter > 0 && remainderAfter < minLength)
            {
                length += remainderAfter;
            }

            return length;
        }

        /// <summary>
        /// Returns a unit vector pointing to the inside of the bend at this path cell. It is zero
        /// at endpoints, on straight runs and on repeated cells.
        /// </summary>
        private Vector2 GetRidgeInsideNormal(List<Vector3Int> path, int index)
        {
            if (path == null || path.Count < 3 || index <= 0 || index >= path.Count - 1)
            {
                return Vector2.zero;
            }

            Vector2 previous = new Vector2(path[index - 1].x, path[index - 1].y);
            Vector2 current = new Vector2(path[index].x, path[index].y);
            Vector2 next = new Vector2(path[index + 1].x, path[index + 1].y);
            Vector2 incoming = current - previous;
            Vector2 outgoing = next - current;

            if (incoming.sqrMagnitude < 0.001f || outgoing.sqrMagnitude < 0.001f)
            {
                return Vector2.zero;
            }

            // Example: (0,0) → (1,0) → (1,1) has incoming (1,0) and outgoing (0,1). The cross
            // product is 1, a left turn, so the left normal of the chord, about (-0.71, 0.71), is
            // returned.
            float cornerCross = incoming.x * outgoing.y - incoming.y * outgoing.x;
            if (Mathf.Abs(cornerCross) < 0.001f)
            {
                return Vector2.zero;
            }

            Vector2 outsideDirection = (next - previous).normalized;
            Vector2 leftNormal = new Vector2(-outsideDirection.y, outsideDirection.x);

            // Positive cross means the path turns left, so the inside of that turn
            // lies to the left of the path direction.
            return cornerCross > 0f ? leftNormal : -leftNormal;
        }

        /// <summary>
        /// Samples a cubic Bezier from the start to a cell about targetLength away. Control points
        /// sit at a third and two thirds of the way, pushed sideways along the normal. Samples are
        /// rounded to cells, snapped into the hemisphere, and consecutive repeats are dropped.
        /// </summary>
        private List<Vector3Int> GenerateBezierRidgePath(HashSet<Vector3Int> cellSet, Vector3Int start, int targetLength, System.Random rng)
        {
            List<Vector3Int> path = new List<Vector3Int>();
            if (cellSet.Count == 0)
            {
                return path;
            }

            Vector3Int end = PickDistantCell(cellSet, start, targetLength, rng);
            Vector2 startPoint = new Vector2(start.x, start.y);
            Vector2 endPoint = new Vector2(end.x, end.y);
            Vector2 direction = endPoint - startPoint;

            // When the picked end equals the start, a random direction of length targetLength
            // supplies the normal and the control point offsets.
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = RandomUnitVector(rng) * targetLength;
            }

            Vector2 normal = new Vector2(-direction.y, direction.x).normalized;
            // Min and max of the two strengths are taken, so they work in either order. Example:
            // length 40 with 0.12 and 0.45 bends each control 4.8 to 18 cells, with a random sign
            // for each.
            float minCurveDistance = targetLength * Mathf.Min(
                ridgeFieldSettings.ridgeMinCurveStrength,
                ridgeFieldSettings.ridgeCurveStrength);
            float maxCurveDistance = targetLength * Mathf.Max(
                ridgeFieldSettings.ridgeMinCurveStrength,
                ridgeFieldSettings.ridgeCurveStrength);
            float bendA = RandomSignedRange(rng, minCurveDistance, maxCurveDistance);
            float bendB = RandomSignedRange(rng, minCurveDistance, maxCurveDistance);
            Vector2 controlA = startPoint + direction * 0.33f + normal * bendA;
            Vector2 controlB = startPoint + direction * 0.66f + normal * bendB;
            // Several samples per cell keep the rounded path from skipping cells. Example: length
            // 40 × 3 gives 120 steps, 121 points.
            int samples = Mathf.Max(2, targetLength * Mathf.Max(1, ridgeFieldSettings.ridgeCurveSamplesPerCell));
            Vector3Int? previous = null;

            for (int sample = 0; sample <= samples; sample++)
            {
                float t = sample / (float)samples;
                Vector2 point = CubicBezier(startPoint, controlA, controlB, endPoint, t);
                Vector3Int cell = new Vector3Int(Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.y), 0);
                cell = FindNearestPathCell(cellSet, cell, start);

                if (cellSet.Contains(cell) && (!previous.HasValue || previous.Value != cell))
                {
                    path.Add(cell);
                    previous = cell;
                }
            }

            if (path.Count == 0)
            {
                path.Add(start);
            }

            return path;
        }

        /// <summary>
        /// Takes at least 8 and at most 32 random samples, repeats allowed, and keeps the one whose
        /// x+y offset distance is closest to the target. Ties keep the earlier sample.
        /// </summary>
        private Vector3Int PickDistantCell(HashSet<Vector3Int> cellSet, Vector3Int start, int targetDistance, System.Random rng)
        {
            Vector3Int best = start;
            int bestScore = int.MinValue;
            int samples = Mathf.Min(32, Mathf.Max(8, cellSet.Count));

            for (int i = 0; i < samples; i++)
            {
                Vector3Int candidate = PickRandomCell(cellSet, rng);
                int distance = Mathf.Abs(candidate.x - start.x) + Mathf.Abs(candidate.y - start.y);
                int score = -Mathf.Abs(distance - targetDistance);
                if (score > bestScore)
                {
                    best = candidate;
                    bestScore = score;
                }
            }

            return best;
        }

        /// <summary>
        /// Uniform choice among cells not yet on a ridge. The first pass counts them and the second
        /// walks to a random index. Both passes use the same unchanged set, so the enumeration
        /// order matches.
        /// </summary>
        private Vector3Int PickRidgeStartCell(HashSet<Vector3Int> cellSet, HashSet<Vector3Int> occupiedRidgeCells, System.Random rng)
        {
            if (occupiedRidgeCells == null || occupiedRidgeCells.Count == 0)
            {
                return PickRandomCell(cellSet, rng);
            }

            int freeCellCount = 0;
            foreach (Vector3Int cell in cellSet)
            {
                if (!occupiedRidgeCells.Contains(cell))
                {
                    freeCellCount++;
                }
            }

            if (freeCellCount == 0)
            {
                return Vector3Int.zero;
            }

            int targetFreeCellIndex = rng.Next(0, freeCellCount);
            int currentFreeCellIndex = 0;
            foreach (Vector3Int cell in cellSet)
            {
                if (occupiedRidgeCells.Contains(cell))
                {
                    continue;
                }

                if (currentFreeCellIndex == targetFreeCellIndex)
                {
                    return cell;
                }

                currentFreeCellIndex++;
            }

            return Vector3Int.zero;
        }

        /// <summary>
        /// Keeps the preferred cell when it is in the set. Otherwise it takes the in-set neighbour
        /// with the smallest x+y offset, earliest on ties, or the fallback when no neighbour is in
        /// the set.
        /// </summary>
        private Vector3Int FindNearestPathCell(HashSet<Vector3Int> cellSet, Vector3Int preferred, Vector3Int fallback)
        {
            if (cellSet.Contains(preferred))
            {
                return preferred;
            }

            Vector3Int best = fallback;
            int bestDistance = int.MaxValue;
            foreach (Vector3Int candidate in preferred.Neighbours(false, true))
            {
                if (!cellSet.Contains(candidate))
                {
                    continue;
                }

                int distance = Mathf.Abs(candidate.x - preferred.x) + Mathf.Abs(candidate.y - preferred.y);
                if (distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }

            return best;
        }

        /// <summary>
        /// Standard cubic Bezier in Bernstein form. t = 0 gives p0 and t = 1 gives p3.
        /// </summary>
        private Vector2 CubicBezier(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
            float oneMinusT = 1f - t;
            return oneMinusT * oneMinusT * oneMinusT * p0
                + 3f * oneMinusT * oneMinusT * t * p1
                + 3f * oneMinusT * t * t * p2
                + t * t * t * p3;
        }

        private Vector2 RandomUnitVector(System.Random rng)
        {
            float angle = (float)(rng.NextDouble() * Mathf.PI * 2.0);
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        /// <summary>
        /// Random magnitude between minAbs and maxAbs with a random sign. This uses two draws from
        /// rng, or none when maxAbs is zero or less.
        /// </summary>
        private float RandomSignedRange(System.Random rng, float minAbs, float maxAbs)
        {
            if (maxAbs <= 0f)
            {
                return 0f;
            }

            float value = Mathf.Lerp(minAbs, maxAbs, (float)rng.NextDouble());
            return rng.Next(0, 2) != 0 ? value : -value;
        }

        /// <summary>
        /// Breadth-first spread from one ridge cell up to spread hexes, staying inside the
        /// hemisphere. Each reached cell keeps the larger of its previous contribution and this
        /// one, so nearby path cells do not add up.
        /// </summary>
        private void AddRidgeHeight(
            Map map,
            HashSet<Vector3Int> cellSet,
            Vector3Int center,
            int spread,
            float localRidgeHeight,
            Vector2 insideNormal,
            Dictionary<Vector3Int, float> ridgeContributions)
        {
            if (!cellSet.Contains(center))
            {
                return;
            }

            Queue<Vector3Int> frontier = new Queue<Vector3Int>();
            Dictionary<Vector3Int, int> distances = new Dictionary<Vector3Int, int>();
            frontier.Enqueue(center);
            distances[center] = 0;

            while (frontier.Count > 0)
            {
                Vector3Int cell = frontier.Dequeue();
                int distance = distances[cell];
                float falloff = GetRidgeFalloff(distance, spread);
                float centralSeaMultiplier = GetCentralSeaRidgeMultiplier(map, cell);
                float bonus = GetInnerCurveLandBonus(center, cell, insideNormal, falloff);
                // Example: height 0.35 at distance 0 (falloff 1, no bonus) with multiplier 1 gives
                // 0.35.
                float contribution = (localRidgeHeight * falloff + bonus) * centralSeaMultiplier;
                if (!ridgeContributions.TryGetValue(cell, out float existingContribution) || contribution > existingContribution)
                {
                    ridgeContributions[cell] = contribution;
                }

                if (distance >= spread)
                {
                    continue;
                }

                foreach (Vector3Int neighbour in cell.Neighbours(false, false))
                {
                    if (!cellSet.Contains(neighbour) || distances.ContainsKey(neighbour))
                    {
                        continue;
                    }

                    distances[neighbour] = distance + 1;
                    frontier.Enqueue(neighbour);
                }
            }
        }

        /// <summary>
        /// Ridge profile: the larger of a sharp spine and a broad shoulder. Defaults with spread 4:
        /// distance 0 → 1; distance 1 → spine 0.04, shoulder 0.38 × 0.75^0.85 ≈ 0.30; distance 4 →
        /// about 0. With spread 0, only the center cell is visited and gets 1.
        /// </summary>
        private float GetRidgeFalloff(int distanceFromSpine, int spread)
        {
            if (spread <= 0)
            {
                return 1f;
            }

            float shoulderT = Mathf.Clamp01(distanceFromSpine / (float)spread);
            float spineFalloff = Mathf.Exp(-distanceFromSpine * ridgeFieldSettings.ridgeSpineFalloff);
            float shoulderFalloff = ridgeFieldSettings.ridgeShoulderHeight
                * Mathf.Pow(1f - shoulderT, ridgeFieldSettings.ridgeShoulderFalloff);
            return Mathf.Clamp01(Mathf.Max(spineFalloff, shoulderFalloff));
        }

        /// <summary>
        /// Only cells on the inside of a bend gain extra height, weighted by how closely their
        /// offset points along the inside normal. Example: a cell exactly inside gets 0.08 ×
        /// falloff, and outside cells get 0.
        /// </summary>
        private float GetInnerCurveLandBonus(Vector3Int ridgeCell, Vector3Int affectedCell, Vector2 insideNormal, float falloff)
        {
            if (ridgeFieldSettings.innerCurveLandBonus <= 0f || insideNormal.sqrMagnitude < 0.001f || affectedCell == ridgeCell)
            {
                return 0f;
            }

            Vector2 offset = new Vector2(affectedCell.x - ridgeCell.x, affectedCell.y - ridgeCell.y);
            if (offset.sqrMagnitude < 0.001f)
            {
                return 0f;
            }

            float innerPreference = Mathf.Clamp01(Vector2.Dot(offset.normalized, insideNormal.normalized));
            return ridgeFieldSettings.innerCurveLandBonus * innerPreference * falloff;
        }

        /// <summary>
        /// Fixed-width version of the base penalty, used as a multiplier on ridge gains. Example:
        /// depth 6, strength 0.85, distance 3 → t 0.5 → penalty 0.425 → multiplier 0.575.
        /// </summary>
        private float GetCentralSeaRidgeMultiplier(Map map, Vector3Int cell)
        {
            int penaltyDepth = ridgeFieldSettings.centralSeaRidgePenaltyDepth;
            float penaltyStrength = ridgeFieldSettings.centralSeaRidgePenaltyStrength;
            if (penaltyDepth <= 0 || penaltyStrength <= 0f)
            {
                return 1f;
            }

            int distanceFromSeparator = Mathf.Abs(cell.x - map.hemisphereSeparatingLongitude);
            if (distanceFromSeparator >= penaltyDepth)
            {
                return 1f;
            }

            float penaltyT = 1f - Mathf.Clamp01(distanceFromSeparator / (float)penaltyDepth);
            float penalty = Mathf.SmoothStep(0f, 1f, penaltyT) * penaltyStrength;
            return Mathf.Clamp01(1f - penalty);
        }

        /// <summary>
        /// Cells below 0.5 get a sea tile and band -1. Land tries the preferred band's list for its
        /// terrain class, then any list in that band, then the nearest band with that class, then
        /// any band tile, and finally sea. The band index that supplied the tile is recorded.
        /// </summary>
        private void ApplyTopology(Map map, List<Vector3Int> cells, Dictionary<Vector3Int, float> elevation, int seed, System.Random rng, Dictionary<Vector3Int, int> cellBiomeBandIndexes)
        {
            foreach (Vector3Int cell in cells)
            {
                float height = elevation[cell];
                if (height < 0.5f)
                {
                    map.SetTopologyTile(cell, PickWeightedTile(seaTiles, rng));
                    cellBiomeBandIndexes[cell] = -1;
                    continue;
                }

                GeneratedTerrainClass terrainClass = GetTerrainClass(height);
                int preferredBandIndex = PickBiomeBandIndex(map.bounds, cell, seed);
                BiomeLatitudeBand bestBand = preferredBandIndex >= 0 ? biomeBandsNorthToSouth[preferredBandIndex] : null;
                int usedBandIndex = preferredBandIndex;

                topologyTile tile = PickTileForBandAndTerrain(bestBand, terrainClass, rng);
                if (tile == null)
                {
                    tile = PickAnyTileInBand(bestBand, rng);
                }
                if (tile == null)
                {
                    tile = PickNearestBandTile(bestBand, terrainClass, rng, out usedBandIndex);
                }
                if (tile == null)
                {
                    tile = PickAnyBiomeTile(rng, out usedBandIndex);
                }

                map.SetTopologyTile(cell, tile != null ? tile : PickWeightedTile(seaTiles, rng));
                // A cell that ended with a sea tile because no land tile existed is stored as -1
                // like real sea.
                cellBiomeBandIndexes[cell] = tile != null ? usedBandIndex : -1;
            }
        }

        /// <summary>
        /// Sources are hill cells with no river on or beside them that lie farther than
        /// minSourceDistanceFromSea from sea, highest elevation first. The filters run once before
        /// carving; CarveRiver's own neighbour checks handle rivers committed by earlier sources.
        /// </summary>
        private void GenerateRivers(Map map, List<Vector3Int> targetCells, Dictionary<Vector3Int, float> elevation, HemisphereSelection hemisphere, int seed, System.Random rng)
        {
            riverTile riverTile = riverTiles.FirstOrDefault(tile => tile != null && tile.riverType == enum_RiverType.river)
                ?? riverTiles.FirstOrDefault(tile => tile != null);
            if (riverTile == null || riverDeltaTile == null)
            {
                return;
            }

            List<Vector3Int> candidates = targetCells
                .Where(cell => IsValidRiverSource(map, cell))
                .Where(cell => GetNeighbouringRiverTileCount(map, cell) == 0)
                .Where(cell => !IsNearSea(map, cell, riverSettings.minSourceDistanceFromSea))
                .OrderByDescending(cell => elevation.TryGetValue(cell, out float value) ? value : 0f)
                .ThenBy(_ => rng.Next())
                .ToList();

            int sourceCount = Mathf.RoundToInt(targetCells.Count * riverSettings.sourceDensity);
            foreach (Vector3Int source in candidates.Take(sourceCount))
            {
                CarveRiver(map, source, elevation, hemisphere, seed, riverTile);
            }
        }

        /// <summary>
        /// First, river cells move to their own band plus humidityBandOffset. Then their non-river
        /// land neighbours move one band from the river's new band toward their own original band.
        /// A copy of the original indexes keeps both phases reading pre-shift bands.
        /// </summary>
        private void ApplyRiverHumidityBiomeShift(
            Map map,
            List<Vector3Int> targetCells,
            Dictionary<Vector3Int, float> elevation,
            Dictionary<Vector3Int, int> cellBiomeBandIndexes,
            System.Random rng)
        {
            if (biomeBandsNorthToSouth == null || biomeBandsNorthToSouth.Count == 0)
            {
                return;
            }

            HashSet<Vector3Int> targetSet = new HashSet<Vector3Int>(targetCells);
            Dictionary<Vector3Int, int> originalBandIndexes = new Dictionary<Vector3Int, int>(cellBiomeBandIndexes);
            Dictionary<Vector3Int, int> riverTargetBandIndexes = new Dictionary<Vector3Int, int>();

            foreach (Vector3Int cell in targetCells)
            {
                if (map.GetRiverTile(cell) == null
                    || !originalBandIndexes.TryGetValue(cell, out int sourceBandIndex)
                    || sourceBandIndex < 0)
                {
                    continue;
                }

                int humidityBandOffset = biomeBandsNorthToSouth[sourceBandIndex].humidityBandOffset;
                if (humidityBandOffset == 0)
                {
                    continue;
                }

                int targetBandIndex = ShiftBiomeBandIndex(sourceBandIndex, humidityBandOffset);
                if (targetBandIndex == sourceBandIndex)
                {
                    continue;
                }

                // A cell is recorded as shifted only when a tile from the target band was actually
                // written.
                if (!TryApplyBiomeBandToCell(map, elevation, cell, targetBandIndex, rng))
                {
                    continue;
                }

                cellBiomeBandIndexes[cell] = targetBandIndex;
                riverTargetBandIndexes[cell] = targetBandIndex;
            }

            ApplyRiverHumidityNeighbourBands(
                map,
                targetSet,
                elevation,
                originalBandIndexes,
                cellBiomeBandIndexes,
                riverTargetBandIndexes,
                rng);
        }

        private void ApplyRiverHumidityNeighbourBands(
            Map map,
            HashSet<Vector3Int> targetSet,
            Dictionary<Vector3Int, float> elevation,
            Dictionary<Vector3Int, int> originalBandIndexes,
            Dictionary<Vector3Int, int> cellBiomeBandIndexes,
            Dictionary<Vector3Int, int> riverTargetBandIndexes,
            System.Random rng)
        {
            // Holds target band indexes, despite its name. When several rivers propose targets for
            // one neighbour, the one farthest from its original band wins. Example: original 3
            // with proposals 2 and 1 keeps 1.
            Dictionary<Vector3Int, int> neighbourShiftStepByCell = new Dictionary<Vector3Int, int>();
            foreach (KeyValuePair<Vector3Int, int> riverBand in riverTargetBandIndexes)
            {
                Vector3Int riverCell = riverBand.Key;
                int riverBandIndex = riverBand.Value;

                foreach (Vector3Int neighbour in riverCell.Neighbours(true))
                {
                    if (!targetSet.Contains(neighbour)
                        || map.GetRiverTile(neighbour) != null
                        || !originalBandIndexes.TryGetValue(neighbour, out int neighbourOriginalBandIndex)
                        || neighbourOriginalBandIndex < 0
                        || !CanRiverHumidityChangeCell(map, neighbour))
                    {
                        continue;
                    }

                    // Example: river now in band 1, neighbour originally in band 3 → step +1 →
                    // target 2. A neighbour whose original band equals the river's band is left
                    // alone.
                    int movementStep = System.Math.Sign(neighbourOriginalBandIndex - riverBandIndex);
                    if (movementStep == 0)
                    {
                        continue;
                    }

                    int neighbourTargetBandIndex = ShiftBiomeBandIndex(riverBandIndex, movementStep);
                    if (!neighbourShiftStepByCell.TryGetValue(neighbour, out int existingTargetBandIndex)
                        || Mathf.Abs(neighbourTargetBandIndex - neighbourOriginalBandIndex) > Mathf.Abs(existingTargetBandIndex - neighbourOriginalBandIndex))
                    {
                        neighbourShiftStepByCell[neighbour] = neighbourTargetBandIndex;
                    }
                }
            }

            foreach (KeyValuePair<Vector3Int, int> neighbourBand in neighbourShiftStepByCell)
            {
                if (!TryApplyBiomeBandToCell(map, elevation, neighbourBand.Key, neighbourBand.Value, rng))
                {
                    continue;
                }

                cellBiomeBandIndexes[neighbourBand.Key] = neighbourBand.Value;
            }
        }

        /// <summary>
        /// Only land that is not mountain takes part in humidity shifts.
        /// </summary>
        private bool CanRiverHumidityChangeCell(Map map, Vector3Int cell)
        {
            topologyTile currentTile = map.GetTopologyTile(cell);
            return currentTile != null && currentTile.isLand && currentTile.topologyType != TopologyType_enum.mountain;
        }

        /// <summary>
        /// Keeps the cell's current terrain class and rolls a new tile from the target band,
        /// falling back to any tile in that band. Returns false when the index is out of range, the
        /// cell is sea or mountain, or the band has no tiles.
        /// </summary>
        private bool TryApplyBiomeBandToCell(
            Map map,
            Dictionary<Vector3Int, float> elevation,
            Vector3Int cell,
            int targetBandIndex,
            System.Random rng)
        {
            if (targetBandIndex < 0 || targetBandIndex >= biomeBandsNorthToSouth.Count)
            {
                return false;
            }

            topologyTile currentTile = map.GetTopologyTile(cell);
            if (currentTile == null || !currentTile.isLand || currentTile.topologyType == TopologyType_enum.mountain)
            {
                return false;
            }

            GeneratedTerrainClass terrainClass = GetTerrainClassFromTopologyTile(currentTile);
            BiomeLatitudeBand targetBand = biomeBandsNorthToSouth[targetBandIndex];
            topologyTile targetTile = PickTileForBandAndTerrain(targetBand, terrainClass, rng);
            if (targetTile == null)
            {
                targetTile = PickAnyTileInBand(targetBand, rng);
            }

            if (targetTile == null)
            {
                return false;
            }

            map.SetTopologyTile(cell, targetTile);
            return true;
        }

        /// <summary>
        /// Maps a written tile back to a terrain class. Anything that is not hill or mountain
        /// counts as flatland.
        /// </summary>
        private GeneratedTerrainClass GetTerrainClassFromTopologyTile(topologyTile tile)
        {
            if (tile != null && tile.topologyType == TopologyType_enum.hill)
            {
                return GeneratedTerrainClass.Hill;
            }

            if (tile != null && tile.topologyType == TopologyType_enum.mountain)
            {
                return GeneratedTerrainClass.Mountain;
            }

            return GeneratedTerrainClass.Flatland;
        }

        /// <summary>
        /// Example: 4 bands, index 3 with offset +2 → 5, clamped to 3.
        /// </summary>
        private int ShiftBiomeBandIndex(int sourceIndex, int offset)
        {
            return Mathf.Clamp(sourceIndex + offset, 0, biomeBandsNorthToSouth.Count - 1);
        }

        /// <summary>
        /// Visits cells in shuffled order, skipping sea, band -1 and cells that already hold an
        /// improvement. A band without forest tiles is skipped before the chance roll, so it
        /// consumes no random draw for that roll.
        /// </summary>
        private void GenerateForests(Map map, List<Vector3Int> targetCells, Dictionary<Vector3Int, int> cellBiomeBandIndexes, int seed, System.Random rng)
        {
            foreach (Vector3Int cell in targetCells.OrderBy(_ => rng.Next()))
            {
                if (!cellBiomeBandIndexes.TryGetValue(cell, out int biomeBandIndex)
                    || biomeBandIndex < 0
                    || !CanPlaceForest(map, cell))
                {
                    continue;
                }

                forestTile forestTile = PickForestTileForBiome(biomeBandIndex, rng);
                if (forestTile == null)
                {
                    continue;
                }

                float chance = GetForestPlacementChance(map, cell, biomeBandIndex, seed);
                if (rng.NextDouble() > chance)
                {
                    continue;
                }

                map.AddImprovement(cell, forestTile, true);
            }
        }

        private bool CanPlaceForest(Map map, Vector3Int cell)
        {
            topologyTile topology = map.GetTopologyTile(cell);
            if (topology == null || !topology.isLand)
            {
                return false;
            }

            return map.GetImprovementTile(cell) == null;
        }

        /// <summary>
        /// Example: base 0.18 × band 1 × hill 1.35 = 0.243. A river neighbour (× 0.8) gives 0.194.
        /// One forest neighbour (+0.08) gives 0.274. Combined noise 0.6 adds 0.1 × 0.22 = 0.022,
        /// giving 0.296.
        /// </summary>
        private float GetForestPlacementChance(Map map, Vector3Int cell, int biomeBandIndex, int seed)
        {
            topologyTile topology = map.GetTopologyTile(cell);
            if (topology == null)
            {
                return 0f;
            }

            float chance = forestSettings.baseChance;
            if (biomeBandIndex >= 0 && biomeBandIndex < biomeBandsNorthToSouth.Count)
            {
                chance *= Mathf.Max(0f, biomeBandsNorthToSouth[biomeBandIndex].forestChanceMultiplier);
            }

            if (topology.topologyType == TopologyType_enum.hill)
            {
                chance *= forestSettings.hillMultiplier;
            }
            else if (topology.topologyType == TopologyType_enum.mountain)
            {
                if (forestSettings.mountainMultiplier == 0f)
                {
                    return 0f;
                }

                chance *= forestSettings.mountainMultiplier;
            }

            if (map.GetRiverTile(cell) != null)
            {
                if (forestSettings.riverTileMultiplier == 0f)
                {
                    return 0f;
                }

                chance *= forestSettings.riverTileMultiplier;
            }

            bool hasNeighbouringRiver = cell.Neighbours(true).Any(neighbour => map.GetRiverTile(neighbour) != null);
            if (hasNeighbouringRiver)
            {
                chance *= forestSettings.neighbouringRiverMultiplier;
            }

            bool hasNeighbouringSea = cell.Neighbours(true).Any(neighbour => IsSea(map, neighbour));
            if (hasNeighbouringSea)
            {
                chance *= forestSettings.neighbouringSeaMultiplier;
            }

            int neighbouringForestCount = cell.Neighbours(true)
                .Count(neighbour => map.GetImprovementTile<forestTile>(neighbour) != null);
            chance += neighbouringForestCount * forestSettings.neighbouringForestBonus;

            // Noise scales are floored at 0.001, and the seed shifts the sampling point so each
            // seed gets a different pattern.
            float broadScale = Mathf.Max(0.001f, forestSettings.broadNoiseScale);
            float localScale = Mathf.Max(0.001f, forestSettings.localNoiseScale);
            float broadNoise = Mathf.PerlinNoise(cell.x * broadScale + seed * 0.041f, cell.y * broadScale - seed * 0.037f);
            float localNoise = Mathf.PerlinNoise(cell.x * localScale - seed * 0.019f, cell.y * localScale + seed * 0.023f);
            float combinedNoise = broadNoise * 0.7f + localNoise * 0.3f;
            chance += (combinedNoise - 0.5f) * forestSettings.noiseStrength;

            return Mathf.Clamp01(chance);
        }

        private forestTile PickForestTileForBiome(int biomeBandIndex, System.Random rng)
        {
            if (biomeBandIndex < 0 || biomeBandIndex >= biomeBandsNorthToSouth.Count)
            {
                return null;
            }

            return PickWeightedForestTile(biomeBandsNorthToSouth[biomeBandIndex].forestTiles, rng);
        }

        /// <summary>
        /// Two-pass weighted roulette. Example: weights 1 and 3 total 4; a target of 2.5 passes
        /// running total 1, then stops at 4 on the second tile. Returns null when no entry has a
        /// tile and positive weight.
        /// </summary>
        private forestTile PickWeightedForestTile(List<WeightedForestTile> tiles, System.Random rng)
        {
            if (tiles == null || tiles.Count == 0)
            {
                return null;
            }

            float totalWeight = 0f;
            for (int i = 0; i < tiles.Count; i++)
            {
                if (tiles[i]?.tile != null && tiles[i].weight > 0f)
                {
                    totalWeight += tiles[i].weight;
                }
            }

            if (totalWeight <= 0f)
            {
                return null;
            }

            float target = (float)rng.NextDouble() * totalWeight;
            float runningWeight = 0f;
            for (int i = 0; i < tiles.Count; i++)
            {
                if (tiles[i]?.tile == null || tiles[i].weight <= 0f)
                {
                    continue;
                }

                runningWeight += tiles[i].weight;
                if (target <= runningWeight)
                {
                    return tiles[i].tile;
                }
            }

            return null;
        }

        /// <summary>
        /// Visits cells in shuffled order and picks an eligible resource before rolling the chance,
        /// so cells with no candidate consume no chance roll. Returns how many of each tile were
        /// placed.
        /// </summary>
        private Dictionary<resourceTile, int> GenerateResources(
            Map map,
            List<Vector3Int> targetCells,
            Dictionary<Vector3Int, int> cellBiomeBandIndexes,
            int seed,
            System.Random rng)
        {
            Dictionary<resourceTile, int> generatedResourceCounts = new Dictionary<resourceTile, int>();
            foreach (Vector3Int cell in targetCells.OrderBy(_ => rng.Next()))
            {
                if (map.GetResourceAt(cell) != null)
                {
                    continue;
                }

                topologyTile topology = map.GetTopologyTile(cell);
                if (topology == null)
                {
                    continue;
                }

                bool isForest = map.GetImprovementTile<forestTile>(cell) != null;
                List<WeightedResourceTileV2> candidates = GetResourceCandidates(topology, cellBiomeBandIndexes, cell);
                resourceTile resourceTile = PickEligibleResource(map, cell, topology, isForest, candidates, rng);
                if (resourceTile == null)
                {
                    continue;
                }

                float chance = GetResourcePlacementChance(cell, topology, isForest, seed);
                if (rng.NextDouble() > chance)
                {
                    continue;
                }

                map.AddResourceAt(cell, resourceTile, true);
                generatedResourceCounts[resourceTile] = generatedResourceCounts.GetValueOrDefault(resourceTile, 0) + 1;
            }

            return generatedResourceCounts;
        }

        /// <summary>
        /// Sea cells get every entry with allowSea. Land cells get global entries whose tile
        /// appears in their band's resourceTiles. Returns null when there is nothing to offer.
        /// </summary>
        private List<WeightedResourceTileV2> GetResourceCandidates(topologyTile topology, Dictionary<Vector3Int, int> cellBiomeBandIndexes, Vector3Int cell)
        {
            if (resourceSettings.allResources == null || resourceSettings.allResources.Count == 0 || topology == null)
            {
                return null;
            }

            if (!topology.isLand)
            {
                return resourceSettings.allResources
                    .Where(entry => entry != null && entry.allowSea)
                    .ToList();
            }

            if (!cellBiomeBandIndexes.TryGetValue(cell, out int biomeBandIndex)
                || biomeBandIndex < 0
                || biomeBandIndex >= biomeBandsNorthToSouth.Count)
            {
                return null;
            }

            List<resourceTile> biomeResources = biomeBandsNorthToSouth[biomeBandIndex].resourceTiles;
            if (biomeResources == null || biomeResources.Count == 0)
            {
                return null;
            }

            HashSet<resourceTile> biomeResourceSet = new HashSet<resourceTile>(biomeResources.Where(tile => tile != null));
            return resourceSettings.allResources
                .Where(entry => entry != null
                    && entry.tile != null
                    && biomeResourceSet.Contains(entry.tile))
                .ToList();
        }

        /// <summary>
        /// Example: land 0.04 × forest 1.4 × hill 1.1 = 0.0616. Noise at exactly 0.5 leaves it
        /// unchanged.
        /// </summary>
        private float GetResourcePlacementChance(Vector3Int cell, topologyTile topology, bool isForest, int seed)
        {
            float chance = topology != null && topology.isLand
                ? resourceSettings.landResourceChance
                : resourceSettings.seaResourceChance;

            if (isForest)
            {
                chance *= resourceSettings.forestMultiplier;
            }

            if (topology != null && topology.topologyType == TopologyType_enum.hill)
            {
                chance *= resourceSettings.hillMultiplier;
            }

            float broadScale = Mathf.Max(0.001f, resourceSettings.broadNoiseScale);
            float localScale = Mathf.Max(0.001f, resourceSettings.localNoiseScale);
            float broadNoise = Mathf.PerlinNoise(cell.x * broadScale + seed * 0.053f, cell.y * broadScale - seed * 0.047f);
            float localNoise = Mathf.PerlinNoise(cell.x * localScale - seed * 0.031f, cell.y * localScale + seed * 0.029f);
            float combinedNoise = broadNoise * 0.65f + localNoise * 0.35f;
            chance += (combinedNoise - 0.5f) * resourceSettings.noiseStrength;

            return Mathf.Clamp01(chance);
        }

        private resourceTile PickEligibleResource(
            Map map,
            Vector3Int cell,
            topologyTile topology,
            bool isForest,
            List<WeightedResourceTileV2> candidates,
            System.Random rng)
        {
            if (candidates == null || candidates.Count == 0 || topology == null)
            {
                return null;
            }

            List<WeightedResourceTileV2> eligible = candidates
                .Where(entry => IsResourceEligible(map, cell, topology, isForest, entry))
                .ToList();

            return PickWeightedResourceTile(eligible, rng);
        }

        /// <summary>
        /// Forest and shore requirements are tested first. Then exactly one allow flag is returned
        /// according to whether the cell is sea, mountain, hill or otherwise.
        /// </summary>
        private bool IsResourceEligible(Map map, Vector3Int cell, topologyTile topology, bool isForest, WeightedResourceTileV2 entry)
        {
            if (entry == null || entry.tile == null || entry.weight <= 0f || topology == null)
            {
                return false;
            }

            if (entry.requireForest && !isForest)
            {
                return false;
            }

            if (entry.requireNoForest && isForest)
            {
                return false;
            }

            if (entry.requireShore && !IsShoreCell(map, cell, topology))
            {
                return false;
            }

            if (!topology.isLand)
            {
                return entry.allowSea;
            }

            if (topology.topologyType == TopologyType_enum.mountain)
            {
                return entry.allowMountain;
            }

            if (topology.topologyType == TopologyType_enum.hill)
            {
                return entry.allowHill;
            }

            return entry.allowFlatland;
        }

        /// <summary>
        /// For a sea cell, shore means it touches land; for land, it means it touches sea.
        /// </summary>
        private bool IsShoreCell(Map map, Vector3Int cell, topologyTile topology)
        {
            if (map == null || topology == null)
            {
                return false;
            }

            if (!topology.isLand)
            {
                return cell.Neighbours(true).Any(neighbour =>
                {
                    topologyTile neighbourTopology = map.GetTopologyTile(neighbour);
                    return neighbourTopology != null && neighbourTopology.isLand;
                });
            }

            return cell.Neighbours(true).Any(neighbour => IsSea(map, neighbour));
        }

        /// <summary>
        /// Same roulette as the forest picker, over the eligible resource entries.
        /// </summary>
        private resourceTile PickWeightedResourceTile(List<WeightedResourceTileV2> tiles, System.Random rng)
        {
            if (tiles == null || tiles.Count == 0)
            {
                return null;
            }

            float totalWeight = 0f;
            for (int i = 0; i < tiles.Count; i++)
            {
                if (tiles[i]?.tile != null && tiles[i].weight > 0f)
                {
                    totalWeight += tiles[i].weight;
                }
            }

            if (totalWeight <= 0f)
            {
                return null;
            }

            float target = (float)rng.NextDouble() * totalWeight;
            float runningWeight = 0f;
            for (int i = 0; i < tiles.Count; i++)
            {
                if (tiles[i]?.tile == null || tiles[i].weight <= 0f)
                {
                    continue;
                }

                runningWeight += tiles[i].weight;
                if (target <= runningWeight)
                {
                    return tiles[i].tile;
                }
            }

            return null;
        }

        /// <summary>
        /// Land cells with a biome band only, in shuffled order. Each cell picks a discoverable
        /// first, then rolls its chance; on success it clears forest-dependent resources and adds
        /// the improvement.
        /// </summary>
        private Dictionary<DiscoverableTile, int> GenerateDiscoverables(
            Map map,
            List<Vector3Int> targetCells,
            Dictionary<Vector3Int, int> cellBiomeBandIndexes,
            int seed,
            System.Random rng)
        {
            Dictionary<DiscoverableTile, int> generatedDiscoverableCounts = new Dictionary<DiscoverableTile, int>();
            foreach (Vector3Int cell in targetCells.OrderBy(_ => rng.Next()))
            {
                if (!cellBiomeBandIndexes.TryGetValue(cell, out int biomeBandIndex) || biomeBandIndex < 0)
                {
                    continue;
                }

                topologyTile topology = map.GetTopologyTile(cell);
                if (topology == null || !topology.isLand)
                {
                    continue;
                }

                bool isForest = map.GetImprovementTile<forestTile>(cell) != null;
                DiscoverableTile discoverableTile = PickEligibleDiscoverable(map, cell, topology, isForest, biomeBandIndex, rng);
                if (discoverableTile == null)
                {
                    continue;
                }

                float chance = GetDiscoverablePlacementChance(cell, topology, isForest, seed);
                if (rng.NextDouble() > chance)
                {
                    continue;
                }

                // Clears the cell's resource when any global entry with requireForest has the same
                // resource type.
                RemoveForestRequiredResourceIfNeeded(map, cell);
                map.AddImprovement(cell, discoverableTile, false);
                generatedDiscoverableCounts[discoverableTile] = generatedDiscoverableCounts.GetValueOrDefault(discoverableTile, 0) + 1;
            }

            return generatedDiscoverableCounts;
        }

        /// <summary>
        /// Logs per-tile counts for both passes. Resources are named by their resource type when
        /// one is set.
        /// </summary>
        private void LogGeneratedResourceAndDiscoverableCounts(
            Dictionary<resourceTile, int> resourceCounts,
            Dictionary<DiscoverableTile, int> discoverableCounts)
        {
            string resourceCountsText = FormatGeneratedCounts(resourceCounts, tile => tile != null && tile.resourceType != null ? tile.resourceType.name : tile != null ? tile.name : "null");
            string discoverableCountsText = FormatGeneratedCounts(discoverableCounts, tile => tile != null ? tile.name : "null");
            Debug.Log(
                $"ProceduralMapGeneratorV2 generated resources ({(resourceCounts != null ? resourceCounts.Values.Sum() : 0)}): {resourceCountsText}\n" +
                $"ProceduralMapGeneratorV2 generated discoverables ({(discoverableCounts != null ? discoverableCounts.Values.Sum() : 0)}): {discoverableCountsText}", this);
        }

        /// <summary>
        /// Drops zero counts and sorts by count descending, then by name. A null or empty
        /// dictionary reads "none".
        /// </summary>
        private string FormatGeneratedCounts<T>(Dictionary<T, int> counts, Func<T, string> nameSelector)
        {
            if (counts == null || counts.Count == 0)
            {
                return "none";
            }

            return string.Join(", ", counts
                .Where(kvp => kvp.Value > 0)
                .OrderByDescending(kvp => kvp.Value)
                .ThenBy(kvp => nameSelector(kvp.Key))
                .Select(kvp => $"{nameSelector(kvp.Key)}: {kvp.Value}"));
        }

        private void RemoveForestRequiredResourceIfNeeded(Map map, Vector3Int cell)
        {
            ResourceType resourceType = map.GetResourceAt(cell);
            if (resourceType == null || resourceSettings.allResources == null)
            {
                return;
            }

            bool requiresForest = resourceSettings.allResources.Any(entry =>
                entry != null
                && entry.tile != null
                && entry.requireForest
                && entry.tile.resourceType == resourceType);
            if (requiresForest)
            {
                map.AddResourceAt(cell, (resourceTile)null, true);
            }
        }

        /// <summary>
        /// Intersects the band's discoverableTiles with the global list, then keeps entries
        /// eligible for this cell's terrain, forest and river state.
        /// </summary>
        private DiscoverableTile PickEligibleDiscoverable(Map map, Vector3Int cell, topologyTile topology, bool isForest, int biomeBandIndex, System.Random rng)
        {
            if (discoverableSettings.allDiscoverables == null
                || discoverableSettings.allDiscoverables.Count == 0
                || biomeBandIndex < 0
                || biomeBandIndex >= biomeBandsNorthToSouth.Count)
            {
                return null;
            }

            List<DiscoverableTile> biomeDiscoverables = biomeBandsNorthToSouth[biomeBandIndex].discoverableTiles;
            if (biomeDiscoverables == null || biomeDiscoverables.Count == 0)
            {
                return null;
            }

            HashSet<DiscoverableTile> biomeDiscoverableSet = new HashSet<DiscoverableTile>(biomeDiscoverables.Where(tile => tile != null));
            List<WeightedDiscoverableTileV2> eligible = discoverableSettings.allDiscoverables
                .Where(entry => entry != null && entry.tile != null && biomeDiscoverableSet.Contains(entry.tile))
                .Where(entry => IsDiscoverableEligible(map, cell, topology, isForest, entry))
                .ToList();

            return PickWeightedDiscoverableTile(eligible, rng);
        }

        /// <summary>
        /// Requires land. The forest and river requirements are checked before the single allow
        /// flag chosen by terrain type.
        /// </summary>
        private bool IsDiscoverableEligible(Map map, Vector3Int cell, topologyTile topology, bool isForest, WeightedDiscoverableTileV2 entry)
        {
            if (entry == null || entry.tile == null || entry.weight <= 0f || topology == null || !topology.isLand)
            {
                return false;
            }

            if (entry.requireForest && !isForest)
            {
                return false;
            }

            if (entry.requireNoForest && isForest)
            {
                return false;
            }

            bool hasRiver = map.GetRiverTile(cell) != null;
            if (entry.requireRiver && !hasRiver)
            {
                return false;
            }

            if (entry.requireNoRiver && hasRiver)
            {
                return false;
            }

            if (topology.topologyType == TopologyType_enum.mountain)
            {
                return entry.allowMountain;
            }

            if (topology.topologyType == TopologyType_enum.hill)
            {
                return entry.allowHill;
            }

            return entry.allowFlatland;
        }

        /// <summary>
        /// Example with defaults: 0.006 × forest 0.6 = 0.0036, then × 1.1 on a hill = 0.00396.
        /// Noise then adds up to ±0.06 in total, which can outweigh the base chance.
        /// </summary>
        private float GetDiscoverablePlacementChance(Vector3Int cell, topologyTile topology, bool isForest, int seed)
        {
            float chance = discoverableSettings.baseChance;
            if (isForest)
            {
                chance *= discoverableSettings.forestMultiplier;
            }

            if (topology != null && topology.topologyType == TopologyType_enum.hill)
            {
                chance *= discoverableSettings.hillMultiplier;
            }

            if (Map.main.GetRiverTile(cell) != null)
            {
                chance *= discoverableSettings.riverTileMultiplier;
            }

            bool hasNeighbouringRiver = cell.Neighbours(true).Any(neighbour => Map.main.GetRiverTile(neighbour) != null);
            if (hasNeighbouringRiver)
            {
                chance *= discoverableSettings.neighbouringRiverMultiplier;
            }

            float broadScale = Mathf.Max(0.001f, discoverableSettings.broadNoiseScale);
            float localScale = Mathf.Max(0.001f, discoverableSettings.localNoiseScale);
            float broadNoise = Mathf.PerlinNoise(cell.x * broadScale + seed * 0.061f, cell.y * broadScale - seed * 0.059f);
            float localNoise = Mathf.PerlinNoise(cell.x * localScale - seed * 0.043f, cell.y * localScale + seed * 0.037f);
            float combinedNoise = broadNoise * 0.7f + localNoise * 0.3f;
            chance += (combinedNoise - 0.5f) * discoverableSettings.noiseStrength;

            return Mathf.Clamp01(chance);
        }

        /// <summary>
        /// Same roulette as the other weighted pickers, over eligible discoverable entries.
        /// </summary>
        private DiscoverableTile PickWeightedDiscoverableTile(List<WeightedDiscoverableTileV2> tiles, System.Random rng)
        {
            if (tiles == null || tiles.Count == 0)
            {
                return null;
            }

            float totalWeight = 0f;
            for (int i = 0; i < tiles.Count; i++)
            {
                if (tiles[i]?.tile != null && tiles[i].weight > 0f)
                {
                    totalWeight += tiles[i].weight;
                }
            }

            if (totalWeight <= 0f)
            {
                return null;
            }

            float target = (float)rng.NextDouble() * totalWeight;
            float runningWeight = 0f;
            for (int i = 0; i < tiles.Count; i++)
            {
                if (tiles[i]?.tile == null || tiles[i].weight <= 0f)
                {
                    continue;
                }

                runningWeight += tiles[i].weight;
                if (target <= runningWeight)
                {
                    return tiles[i].tile;
                }
            }

            return null;
        }

        /// <summary>
        /// River sources must be hill land without a river tile.
        /// </summary>
        private bool IsValidRiverSource(Map map, Vector3Int cell)
        {
            topologyTile topology = map.GetTopologyTile(cell);
            return topology != null && topology.isLand && topology.topologyType == TopologyType_enum.hill && map.GetRiverTile(cell) == null;
        }

        /// <summary>
        /// Breadth-first search up to depth steps. The source cell itself is not tested, so a sea
        /// source does not count. Example: depth 2 returns true when sea lies two steps away.
        /// </summary>
        private bool IsNearSea(Map map, Vector3Int source, int depth)
        {
            if (depth <= 0)
            {
                return false;
            }

            Queue<Vector3Int> frontier = new Queue<Vector3Int>();
            Dictionary<Vector3Int, int> distances = new Dictionary<Vector3Int, int>();
            frontier.Enqueue(source);
            distances[source] = 0;

            while (frontier.Count > 0)
            {
                Vector3Int cell = frontier.Dequeue();
                int distance = distances[cell];
                if (distance > 0 && IsSea(map, cell))
                {
                    return true;
                }

                if (distance >= depth)
                {
                    continue;
                }

                foreach (Vector3Int neighbour in cell.Neighbours(true))
                {
                    if (distances.ContainsKey(neighbour))
                    {
                        continue;
                    }

                    distances[neighbour] = distance + 1;
                    frontier.Enqueue(neighbour);
                }
            }

            return false;
        }

        /// <summary>
        /// Greedy downhill walk that writes nothing until it commits. It reaches sea (committed
        /// with a delta at any length) or touches an existing river after minLength cells
        /// (committed without a delta). Hitting a revisit, sea or mountain, crowding, a dead end or
        /// maxLength drops the path.
        /// </summary>
        private void CarveRiver(Map map, Vector3Int source, Dictionary<Vector3Int, float> elevation, HemisphereSelection hemisphere, int seed, riverTile riverTile)
        {
            HashSet<Vector3Int> visited = new HashSet<Vector3Int>();
            List<Vector3Int> path = new List<Vector3Int>();
            Vector3Int? previous = null;
            Vector3Int current = source;

            for (int i = 0; i < riverSettings.maxLength; i++)
            {
                if (!visited.Add(current))
                {
                    return;
                }

                topologyTile topology = map.GetTopologyTile(current);
                if (topology == null || !topology.isLand || topology.topologyType == TopologyType_enum.mountain)
                {
                    return;
                }

                if (GetNeighbouringRiverTileCount(map, current, path) > GetMaxAllowedRiverNeighbours())
                {
                    return;
                }

                path.Add(current);

                // Sea is checked before existing rivers, so a path beside both ends at the sea
                // with a delta.
                Vector3Int? seaNeighbour = GetBestSeaNeighbour(map, current);
                if (seaNeighbour.HasValue)
                {
                    if (CanCommitRiverPath(map, path, seaNeighbour.Value))
                    {
                        CommitRiverPath(map, path, seaNeighbour.Value, riverTile);
                    }
                    return;
                }

                Vector3Int? existingRiverNeighbour = GetBestExistingRiverNeighbour(map, current, path);
                if (existingRiverNeighbour.HasValue && path.Count >= riverSettings.minLength)
                {
                    if (CanCommitRiverPath(map, path, null))
                    {
                        CommitRiverPath(map, path, null, riverTile);
                    }
                    return;
                }

                // Steps may enter the hemisphere or the separator column. Candidates are sorted by
                // GetRiverStepScore, and the lowest score is taken.
                List<Vector3Int> candidates = current.Neighbours(true)
                    .Where(neighbour => !visited.Contains(neighbour))
                    .Where(neighbour => IsInRegeneratedHemisphereOrSeparator(map, neighbour, hemisphere))
                    .Where(neighbour => IsValidRiverStep(map, current, neighbour, elevation, path))
                    .OrderBy(neighbour => GetRiverStepScore(map, elevation, path, previous, current, neighbour, seed))
                    .ToList();

                if (candidates.Count == 0)
                {
                    return;
                }

                previous = current;
                current = candidates[0];
            }
        }

        /// <summary>
        /// Among sea neighbours, picks the one touching the fewest river tiles, earliest on ties.
        /// That cell receives the delta.
        /// </summary>
        private Vector3Int? GetBestSeaNeighbour(Map map, Vector3Int cell)
        {
            Vector3Int? best = null;
            int bestContact = int.MaxValue;
            foreach (Vector3Int neighbour in cell.Neighbours(true))
            {
                if (!IsSea(map, neighbour))
                {
                    continue;
                }

                int contact = GetNeighbouringRiverTileCount(map, neighbour);
                if (contact < bestContact)
                {
                    best = neighbour;
                    bestContact = contact;
                }
            }

            return best;
        }

        /// <summary>
        /// An existing river cell counts only if it still has room below the neighbour limit. The
        /// least crowded one is returned.
        /// </summary>
        private Vector3Int? GetBestExistingRiverNeighbour(Map map, Vector3Int cell, List<Vector3Int> pendingPath)
        {
            Vector3Int? best = null;
            int bestContact = int.MaxValue;
            foreach (Vector3Int neighbour in cell.Neighbours(true))
            {
                if (pendingPath.Contains(neighbour) || map.GetRiverTile(neighbour) == null)
                {
                    continue;
                }

                int neighbourContact = GetNeighbouringRiverTileCount(map, neighbour);
                if (neighbourContact >= GetMaxAllowedRiverNeighbours() || neighbourContact >= bestContact)
                {
                    continue;
                }

                best = neighbour;
                bestContact = neighbourContact;
            }

            return best;
        }

        /// <summary>
        /// Simulates the commit: each new cell and each existing river cell next to it must have at
        /// most the allowed number of river neighbours, counting both new and existing river tiles.
        /// </summary>
        private bool CanCommitRiverPath(Map map, List<Vector3Int> path, Vector3Int? deltaCell)
        {
            HashSet<Vector3Int> committed = new HashSet<Vector3Int>(path);
            if (deltaCell.HasValue)
            {
                committed.Add(deltaCell.Value);
            }

            foreach (Vector3Int cell in committed)
            {
                int contact = 0;
                foreach (Vector3Int neighbour in cell.Neighbours(true))
                {
                    if (committed.Contains(neighbour) || map.GetRiverTile(neighbour) != null)
                    {
                        contact++;
                    }
                }

                if (contact > GetMaxAllowedRiverNeighbours())
                {
                    return false;
                }
            }

            HashSet<Vector3Int> affectedExistingTiles = new HashSet<Vector3Int>();
            foreach (Vector3Int cell in committed)
            {
                foreach (Vector3Int neighbour in cell.Neighbours(true))
                {
                    if (!committed.Contains(neighbour) && map.GetRiverTile(neighbour) != null)
                    {
                        affectedExistingTiles.Add(neighbour);
                    }
                }
            }

            foreach (Vector3Int existing in affectedExistingTiles)
            {
                int contact = 0;
                foreach (Vector3Int neighbour in existing.Neighbours(true))
                {
                    if (committed.Contains(neighbour) || map.GetRiverTile(neighbour) != null)
                    {
                        contact++;
                    }
                }

                if (contact > GetMaxAllowedRiverNeighbours())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A step must enter land that is not mountain and has no river, must not touch older cells
        /// of this path, must stay within the neighbour limit, and must not rise more than the
        /// tolerance. Missing elevations default to 0.5 for the current cell and to the current
        /// value for the neighbour.
        /// </summary>
        private bool IsValidRiverStep(Map map, Vector3Int current, Vector3Int neighbour, Dictionary<Vector3Int, float> elevation, List<Vector3Int> path)
        {
            topologyTile topology = map.GetTopologyTile(neighbour);
            if (topology == null || !topology.isLand || topology.topologyType == TopologyType_enum.mountain)
            {
                return false;
            }

            if (map.GetRiverTile(neighbour) != null)
            {
                return false;
            }

            if (IsAdjacentToOlderPendingRiverPath(neighbour, current, path))
            {
                return false;
            }

            if (GetNeighbouringRiverTileCount(map, neighbour, path) > GetMaxAllowedRiverNeighbours())
            {
                return false;
            }

            float currentElevation = elevation.TryGetValue(current, out float currentValue) ? currentValue : 0.5f;
            float neighbourElevation = elevation.TryGetValue(neighbour, out float neighbourValue) ? neighbourValue : currentElevation;
            return neighbourElevation <= currentElevation + riverSettings.allowedUphillTolerance;
        }

        private bool IsAdjacentToOlderPendingRiverPath(Vector3Int candidate, Vector3Int current, List<Vector3Int> path)
        {
            // A committed path gets wider when adjacent cells become sourced. Rejecting
            // older touchpoints here keeps every river cell to at most two path neighbours.
            HashSet<Vector3Int> candidateNeighbours = candidate.NeighboursAsSet(false);
            // The current cell is skipped because every candidate is its neighbour.
            for (int i = 0; i < path.Count; i++)
            {
                Vector3Int pending = path[i];
                if (pending == current)
                {
                    continue;
                }

                if (candidateNeighbours.Contains(pending))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lower is better. Example: a step toward the separator (-0.35), downhill by 0.02
        /// (-0.028), 10 columns from the separator (+0.15), no river contact, meander noise 0.5
        /// (+0.4), not straight: 0.172 in total.
        /// </summary>
        private float GetRiverStepScore(Map map, Dictionary<Vector3Int, float> elevation, List<Vector3Int> path, Vector3Int? previous, Vector3Int current, Vector3Int neighbour, int seed)
        {
            int separator = map.hemisphereSeparatingLongitude;
            float neighbourSeparatorDistance = Mathf.Abs(neighbour.x - separator);
            float currentSeparatorDistance = Mathf.Abs(current.x - separator);
            float seaDirection = neighbourSeparatorDistance < currentSeparatorDistance
                ? -riverSettings.seaDirectionStrength
                : riverSettings.seaDirectionStrength * 0.35f;

            float currentElevation = elevation.TryGetValue(current, out float currentValue) ? currentValue : 0.5f;
            float neighbourElevation = elevation.TryGetValue(neighbour, out float neighbourValue) ? neighbourValue : currentElevation;
            float elevationDelta = neighbourElevation - currentElevation;
            float elevationPenalty = elevationDelta <= 0f
                ? elevationDelta * riverSettings.downhillStrength
                : elevationDelta * riverSettings.uphillPenalty;

            // Each river tile next to the candidate adds 0.75, steering the walk away from
            // crowding before the hard limit applies.
            float joinPressure = GetNeighbouringRiverTileCount(map, neighbour, path) * 0.75f;
            float meander = Mathf.PerlinNoise(neighbour.x * 0.41f + seed * 0.037f, neighbour.y * 0.41f - seed * 0.029f) * riverSettings.meanderStrength;
            float straightPenalty = previous.HasValue && neighbour - current == current - previous.Value ? riverSettings.straightLinePenalty : 0f;
            return elevationPenalty + neighbourSeparatorDistance * 0.015f + seaDirection + joinPressure + meander + straightPenalty;
        }

        /// <summary>
        /// Writes the river body tiles first, then the delta tile on the sea cell when there is
        /// one.
        /// </summary>
        private void CommitRiverPath(Map map, List<Vector3Int> path, Vector3Int? deltaCell, riverTile riverTile)
        {
            foreach (Vector3Int cell in path)
            {
                map.SetRiverTile(cell, riverTile);
            }

            if (deltaCell.HasValue)
            {
                map.SetRiverTile(deltaCell.Value, riverDeltaTile);
            }
        }

        /// <summary>
        /// Like IsCellInHemisphere, except that the separator column counts as inside.
        /// </summary>
        private bool IsInRegeneratedHemisphereOrSeparator(Map map, Vector3Int cell, HemisphereSelection hemisphere)
        {
            int separator = map.hemisphereSeparatingLongitude;
            if (cell.x == separator)
            {
                return true;
            }

            return hemisphere == HemisphereSelection.Western
                ? cell.x < separator
                : cell.x > separator;
        }

        private bool IsSea(Map map, Vector3Int cell)
        {
            topologyTile topology = map.GetTopologyTile(cell);
            return topology != null && !topology.isLand;
        }

        private int GetNeighbouringRiverTileCount(Map map, Vector3Int cell)
        {
            return cell.Neighbours(true).Count(neighbour => map.GetRiverTile(neighbour) != null);
        }

        /// <summary>
        /// Counts river neighbours, also counting cells of the uncommitted path as rivers.
        /// </summary>
        private int GetNeighbouringRiverTileCount(Map map, Vector3Int cell, List<Vector3Int> pendingPath)
        {
            return cell.Neighbours(true).Count(neighbour => map.GetRiverTile(neighbour) != null || pendingPath.Contains(neighbour));
        }

        private int GetMaxAllowedRiverNeighbours()
        {
            return Mathf.Clamp(riverSettings.maxNeighbouringRiverTiles, 0, 3);
        }

        /// <summary>
        /// Example with defaults (hill 0.62, mountain 0.78): 0.55 is flatland, 0.7 is hill, 0.8 is
        /// mountain.
        /// </summary>
        private GeneratedTerrainClass GetTerrainClass(float height)
        {
            if (height >= ridgeFieldSettings.mountainThreshold)
            {
                return GeneratedTerrainClass.Mountain;
            }

            if (height >= ridgeFieldSettings.hillThreshold)
            {
                return GeneratedTerrainClass.Hill;
            }

            return GeneratedTerrainClass.Flatland;
        }

        /// <summary>
        /// Returns the band object for PickBiomeBandIndex, or null when no bands are configured.
        /// </summary>
        private BiomeLatitudeBand PickBiomeBand(BoundsInt bounds, Vector3Int cell, int seed)
        {
            int index = PickBiomeBandIndex(bounds, cell, seed);
            return index >= 0 ? biomeBandsNorthToSouth[index] : null;
        }

        /// <summary>
        /// Normalized latitude runs from 0 at the top row to 1 at yMin, then gets the noise shift.
        /// The cumulative thickness weights pick the band. Example: weights 1, 0.2, 1 (total 2.2)
        /// and latitude 0.5 → target 1.1 → band 1.
        /// </summary>
        private int PickBiomeBandIndex(BoundsInt bounds, Vector3Int cell, int seed)
        {
            if (biomeBandsNorthToSouth == null || biomeBandsNorthToSouth.Count == 0)
            {
                return -1;
            }

            // A map one row tall or less sits at latitude 0, which avoids dividing by a zero
            // range.
            float normalizedLatitude = bounds.yMax <= bounds.yMin + 1
                ? 0f
                : Mathf.InverseLerp(bounds.yMax - 1, bounds.yMin, cell.y);
            Vector2 noiseOffset = SeedOffset(seed, 211);
            float noise = Mathf.PerlinNoise(
                cell.x * ridgeFieldSettings.biomeNoiseScale + noiseOffset.x,
                cell.y * ridgeFieldSettings.biomeNoiseScale + noiseOffset.y);
            float shiftedLatitude = Mathf.Clamp01(normalizedLatitude + (noise - 0.5f) * ridgeFieldSettings.biomeNoiseStrength);

            float totalWeight = 0f;
            for (int i = 0; i < biomeBandsNorthToSouth.Count; i++)
            {
                totalWeight += Mathf.Max(0.01f, biomeBandsNorthToSouth[i].thicknessWeight);
            }

            float target = shiftedLatitude * totalWeight;
            float running = 0f;
            for (int i = 0; i < biomeBandsNorthToSouth.Count; i++)
            {
                running += Mathf.Max(0.01f, biomeBandsNorthToSouth[i].thicknessWeight);
                if (target <= running)
                {
                    return i;
                }
            }

            return biomeBandsNorthToSouth.Count - 1;
        }

        /// <summary>
        /// Chooses the band list that matches the terrain class. Returns null when the band is null
        /// or the list gives no tile.
        /// </summary>
        private topologyTile PickTileForBandAndTerrain(BiomeLatitudeBand band, GeneratedTerrainClass terrainClass, System.Random rng)
        {
            if (band == null)
            {
                return null;
            }

            switch (terrainClass)
            {
                case GeneratedTerrainClass.Hill:
                    return PickWeightedTile(band.hillTiles, rng);
                case GeneratedTerrainClass.Mountain:
                    return PickWeightedTile(band.mountainTiles, rng);
                default:
                    return PickWeightedTile(band.flatlandTiles, rng);
            }
        }

        private topologyTile PickNearestBandTile(BiomeLatitudeBand sourceBand, GeneratedTerrainClass terrainClass, System.Random rng)
        {
            return PickNearestBandTile(sourceBand, terrainClass, rng, out _);
        }

        /// <summary>
        /// Searches outward from the source band by increasing offset, checking north before south
        /// at each step. Reports the band that supplied the tile. Bands are matched by object
        /// identity through IndexOf.
        /// </summary>
        private topologyTile PickNearestBandTile(BiomeLatitudeBand sourceBand, GeneratedTerrainClass terrainClass, System.Random rng, out int usedBandIndex)
        {
            usedBandIndex = -1;
            if (sourceBand == null || biomeBandsNorthToSouth == null)
            {
                return null;
            }

            int sourceIndex = biomeBandsNorthToSouth.IndexOf(sourceBand);
            if (sourceIndex < 0)
            {
                return null;
            }

            for (int offset = 1; offset < biomeBandsNorthToSouth.Count; offset++)
            {
                int northIndex = sourceIndex - offset;
                if (northIndex >= 0)
                {
                    topologyTile tile = PickTileForBandAndTerrain(biomeBandsNorthToSouth[northIndex], terrainClass, rng);
                    if (tile != null)
                    {
                        usedBandIndex = northIndex;
                        return tile;
                    }
                }

                int southIndex = sourceIndex + offset;
                if (southIndex < biomeBandsNorthToSouth.Count)
                {
                    topologyTile tile = PickTileForBandAndTerrain(biomeBandsNorthToSouth[southIndex], terrainClass, rng);
                    if (tile != null)
                    {
                        usedBandIndex = southIndex;
                        return tile;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tries the flatland, hill and mountain lists in that order, ignoring the terrain class.
        /// </summary>
        private topologyTile PickAnyTileInBand(BiomeLatitudeBand band, System.Random rng)
        {
            if (band == null)
            {
                return null;
            }

            topologyTile tile = PickWeightedTile(band.flatlandTiles, rng);
            if (tile != null)
            {
                return tile;
            }

            tile = PickWeightedTile(band.hillTiles, rng);
            if (tile != null)
            {
                return tile;
            }

            return PickWeightedTile(band.mountainTiles, rng);
        }

        private topologyTile PickAnyBiomeTile(System.Random rng)
        {
            return PickAnyBiomeTile(rng, out _);
        }

        /// <summary>
        /// Pools every tile from every band into one weighted pick. The band reported is the first
        /// one listing the chosen tile, so a tile shared by several bands maps to the northernmost
        /// of them.
        /// </summary>
        private topologyTile PickAnyBiomeTile(System.Random rng, out int usedBandIndex)
        {
            usedBandIndex = -1;
            if (biomeBandsNorthToSouth == null)
            {
                return null;
            }

            List<WeightedTopologyTile> allTiles = new List<WeightedTopologyTile>();
            Dictionary<topologyTile, int> tileBandIndexes = new Dictionary<topologyTile, int>();
            for (int bandIndex = 0; bandIndex < biomeBandsNorthToSouth.Count; bandIndex++)
            {
                BiomeLatitudeBand band = biomeBandsNorthToSouth[bandIndex];
                allTiles.AddRange(band.flatlandTiles);
                allTiles.AddRange(band.hillTiles);
                allTiles.AddRange(band.mountainTiles);
                RegisterTileBandIndexes(tileBandIndexes, band.flatlandTiles, bandIndex);
                RegisterTileBandIndexes(tileBandIndexes, band.hillTiles, bandIndex);
                RegisterTileBandIndexes(tileBandIndexes, band.mountainTiles, bandIndex);
            }

            topologyTile selectedTile = PickWeightedTile(allTiles, rng);
            if (selectedTile != null && tileBandIndexes.TryGetValue(selectedTile, out int selectedBandIndex))
            {
                usedBandIndex = selectedBandIndex;
            }

            return selectedTile;
        }

        private void RegisterTileBandIndexes(Dictionary<topologyTile, int> tileBandIndexes, List<WeightedTopologyTile> tiles, int bandIndex)
        {
            if (tiles == null)
            {
                return;
            }

            for (int i = 0; i < tiles.Count; i++)
            {
                topologyTile tile = tiles[i]?.tile;
                if (tile != null && !tileBandIndexes.ContainsKey(tile))
                {
                    tileBandIndexes[tile] = bandIndex;
                }
            }
        }

        /// <summary>
        /// Weighted roulette over topology entries. Example: weights 2 and 2 with a target of 2.0
        /// returns the first tile, because the comparison is &lt;=.
        /// </summary>
        private topologyTile PickWeightedTile(List<WeightedTopologyTile> tiles, System.Random rng)
        {
            if (tiles == null || tiles.Count == 0)
            {
                return null;
            }

            float totalWeight = 0f;
            for (int i = 0; i < tiles.Count; i++)
            {
                if (tiles[i]?.tile != null && tiles[i].weight > 0f)
                {
                    totalWeight += tiles[i].weight;
                }
            }

            if (totalWeight <= 0f)
            {
                return null;
            }

            float target = (float)rng.NextDouble() * totalWeight;
            float running = 0f;
            for (int i = 0; i < tiles.Count; i++)
            {
                if (tiles[i]?.tile == null || tiles[i].weight <= 0f)
                {
                    continue;
                }

                running += tiles[i].weight;
                if (target <= running)
                {
                    return tiles[i].tile;
                }
            }

            return null;
        }

        /// <summary>
        /// Overwrites the whole separator column in map bounds with sea and clears its river,
        /// resource and improvement. The column lies outside both hemisphere cell lists, so each
        /// regeneration rewrites it.
        /// </summary>
        private void ForceCentralSea(Map map, System.Random rng)
        {
            int separator = map.hemisphereSeparatingLongitude;
            foreach (Vector3Int cell in map.bounds.allPositionsWithin)
            {
                if (cell.x != separator)
                {
                    continue;
                }

                map.SetTopologyTile(cell, PickWeightedTile(seaTiles, rng));
                map.SetRiverTile(cell, null);
                map.AddResourceAt(cell, (resourceTile)null, true);
                // Force forest removal here because generated forest placement is intentionally deterministic per seed.
                map.RemoveImprovement(cell);
            }
        }

        /// <summary>
        /// Linear walk to a random index. For an empty set, Next(0, 0) returns 0 and both loops are
        /// skipped, giving Vector3Int.zero.
        /// </summary>
        private Vector3Int PickRandomCell(HashSet<Vector3Int> cells, System.Random rng)
        {
            int target = rng.Next(0, cells.Count);
            int index = 0;
            foreach (Vector3Int cell in cells)
            {
                if (index == target)
                {
                    return cell;
                }

                index++;
            }

            foreach (Vector3Int cell in cells)
            {
                return cell;
            }

            return Vector3Int.zero;
        }

        /// <summary>
        /// Deterministic integer mix of seed and salt; overflow wraps in C#'s default unchecked
        /// arithmetic. Each axis is reduced modulo 100000 and scaled to 0..999.99, so each salt
        /// gives every noise field its own sampling region.
        /// </summary>
        private Vector2 SeedOffset(int seed, int salt)
        {
            int mixed = (seed * 397) ^ salt;
            mixed = (mixed * 397) ^ 0x5F3759DF;
            float x = Mathf.Abs(mixed % 100000) * 0.01f;
            float y = Mathf.Abs((mixed * 397 ^ 0x6C8E9CF5) % 100000) * 0.01f;
            return new Vector2(x, y);
        }

        /// <summary>
        /// Splits the ratio across the axes by its square root while keeping the product of the two
        /// scales equal to scale². Example: scale 0.025 with ratio 4 gives x 0.0125 and y 0.05, so
        /// features run twice as long along x.
        /// </summary>
        private Vector2 GetXYScaledNoiseScale(float scale, float xyScaleRatio)
        {
            float safeXYScaleRatio = Mathf.Max(0.001f, xyScaleRatio);
            float axisZoom = Mathf.Sqrt(safeXYScaleRatio);
            return new Vector2(scale / axisZoom, scale * axisZoom);
        }

        /// <summary>
        /// Exponents of 1 or less return the value unchanged. Otherwise values above 0.3 gain
        /// (exponent - 1) × 1.28 × (value - 0.3)^1.585. Example: exponent 3 at 0.4 gives about
        /// 0.467; at 0.8 the result clamps to 1.
        /// </summary>
        private float ApplyContinentPeakSharpness(float value, float exponent)
        {
            float safeExponent = Mathf.Max(0.1f, exponent);
            float clampedValue = Mathf.Clamp01(value);
            float boostStrength = Mathf.Max(0f, safeExponent - 1f);
            if (boostStrength <= 0f)
            {
                return clampedValue;
            }

            float thresholdedValue = Mathf.Max(0f, clampedValue - 0.3f);
            float boost = boostStrength * 1.28f * Mathf.Pow(thresholdedValue, 1.585f);
            return Mathf.Clamp01(clampedValue + boost);
        }
    }
}
