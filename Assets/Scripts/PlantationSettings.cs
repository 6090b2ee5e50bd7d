/*
 * Holds the tuning numbers that score a map cell's humidity, shade and temperature, plus a
 * serializable condition that checks those scores against integer ranges. PlantationCondition
 * builds the cell's neighbouring topology tiles once from Map.main and passes that array to
 * GetHumidity, GetShade and GetTemperature. It then compares each result with its limits. Each
 * score is a sum of terms from the cell's own tile, its row (cell.y), its neighbours and the
 * neighbour pairs 0 and 3, 1 and 4, and 2 and 5. Every read goes through Map.main, which must be
 * set before any call.
 */
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Siccity.GUIExtension;
using EasyButtons;
using ft2lib;
using SerializableDictionary.Scripts;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static UnityEngine.Mathf;
using static Aoiti.Maps.MapExtentions;

[CreateAssetMenu(menuName = "GameCore/new Plantation Settings")]
public class PlantationSettings : ScriptableObject
{
    public ResourceType resourceType;
    /// <summary>
    /// Used for rows between Map.main.TropicOfCancerY and AcrticCircleY, including both threshold
    /// rows.
    /// </summary>
    public float temperateLatitudeShade;

    [Header("Humidity parameters")]
    public riverTile riverTile;
    public riverTile riverMarshTile;
    /// <summary>
    /// A cell whose topology tile matches this gains humidityOverMarsh again, on top of any river
    /// marsh bonus.
    /// </summary>
    public topologyTile topoMarshTile;

    [Header("Shade parameters")]
    public float shadePerSouthernHill = 1;
    public float shadePerSouthernMount = 2;
    public float subtropicalLatitudeShade = -2;
    public float arcticLatitudeShade = 2;
    public float humidityOverMarsh = 3;
    public float humidityOverRiver = 2;
    public float humidityNearRiverOrMarsh = 0.5f;
    public float humidityNearSea = 0.5f;
    public float humidityForTropical = 1f;
    public float humidityForWarmTemperate = 1;
    public float humidityForSemiArid = -1;
    public float humidityForArid = -3;
    public float humidityForRain = 1;
    public float humidityForNearForests = 0.15f;

    [Header("Temperature parameters")]
    public SerializableDictionary<SubClimate_enum, float> tempOverTile;
    public float tempChangePerLatitute;
    public float westernHemisphereTempOffset;
    public float easternHemisphereTempOffset;
    public float tempPerWesternSea;
    public float tempPerEasternSea;
    public float tempForValley = -1;

    [Serializable]
    public struct PlantationCondition
    {
        /// <summary>
        /// x is the lower and y the upper bound, as IsSuitableWithDifferences reads them.
        /// </summary>
        public Vector2Int humidityLimits;
        public Vector2Int shadeLimits;
        public Vector2Int temperatureLimits;

        /// <summary>
        /// Returns true only when all three scores pass InBetweenOrEqual against their limits; the
        /// scores are output either way.
        /// </summary>
        public bool IsSuitable(Vector3Int cell, PlantationSettings plantationSettings, out float humidity, out float shade, out float temp)
        {
            var neighbours = cell.Neighbours(false).Select(x => Map.main.GetTopologyTile(x)).ToArray();
            humidity = plantationSettings.GetHumidity(cell, neighbours);
            shade = plantationSettings.GetShade(cell, neighbours);
            temp = plantationSettings.GetTemperature(cell, neighbours);
            if (humidity.InBetweenOrEqual(humidityLimits) && shade.InBetweenOrEqual(shadeLimits) && temp.InBetweenOrEqual(temperatureLimits))
                return true;
            else return false;
        }

        /// <summary>
        /// Gives how far each score lies outside its range: negative below x, positive above y,
        /// zero inside. Humidity 4.5 with limits (1, 3) gives 1.5, and 0.5 gives -0.5. All three
        /// differences are set before the checks below, so every out value is filled even when the
        /// result is false.
        /// </summary>
        public bool IsSuitableWithDifferences(Vector3Int cell, PlantationSettings plantationSettings, out float humidityDiff, out float shadeDiff, out float tempDiff)
        {
            var neighbours = cell.Neighbours(false).Select(x => Map.main.GetTopologyTile(x)).ToArray();
            var humidity = plantationSettings.GetHumidity(cell, neighbours);
            var shade = plantationSettings.GetShade(cell, neighbours);
            var temp = plantationSettings.GetTemperature(cell, neighbours);

            humidityDiff = 0;
            if (humidity < humidityLimits.x)
            {
                humidityDiff = humidity - humidityLimits.x;
            }
            else if (humidity > humidityLimits.y)
            {
                humidityDiff = humidity - humidityLimits.y;
            }

            shadeDiff = 0;
            if (shade < shadeLimits.x)
            {
                shadeDiff = shade - shadeLimits.x;
            }
            else if (shade > shadeLimits.y)
            {
                shadeDiff = shade - shadeLimits.y;
            }

            tempDiff = 0;
            if (temp < temperatureLimits.x)
            {
                tempDiff = temp - temperatureLimits.x;
            }
            else if (temp > temperatureLimits.y)
            {
                tempDiff = temp - temperatureLimits.y;
            }

            if (tempDiff != 0) return false;
            if (shadeDiff != 0) return false;
            if (humidityDiff != 0) return false;

            return true;
        }
    }

    /// <summary>
    /// Returns 0 when the cell has no topology tile. It reads neighbours[0] to [5] without a length
    /// check, so the array needs at least six entries.
    /// </summary>
    public float GetTemperature(Vector3Int cell, topologyTile[] neighbours)
    {
        float result = 0;
        var tile = Map.main.GetTopologyTile(cell);
        if (!tile) return 0;
        var tileType = tile.topologyType;

        result += tempOverTile.GetValueOrDefault(tile.subClimate);
        result += cell.y * tempChangePerLatitute;

        int west = 0;
        int east = 0;

        // Sea at indices 0, 1 and 5 counts as eastern and at 2, 3 and 4 as western; land and null
        // entries count nothing. Two western and one eastern sea add 2 * tempPerWesternSea +
        // tempPerEasternSea.
        if (neighbours[0] != null && !neighbours[0].isLand) east++;
        if (neighbours[1] != null && !neighbours[1].isLand) east++;
        if (neighbours[2] != null && !neighbours[2].isLand) west++;
        if (neighbours[3] != null && !neighbours[3].isLand) west++;
        if (neighbours[4] != null && !neighbours[4].isLand) west++;
        if (neighbours[5] != null && !neighbours[5].isLand) east++;

        result += (west * tempPerWesternSea + east * tempPerEasternSea);
        // Cells with x below hemisphereSeparatingLongitude get easternHemisphereTempOffset, all
        // others westernHemisphereTempOffset.
        result += (cell.x < Map.main.hemisphereSeparatingLongitude ? easternHemisphereTempOffset : westernHemisphereTempOffset);

        // Compared with ==, so only a tile that is exactly flatland or exactly hill takes a valley
        // term.
        if (tileType == TopologyType_enum.flatland)
        {
            // A pair counts 1 when both sides carry the hill or mountain flag. Through ?? true a
            // null neighbour counts as high ground, so map edges can form valleys. Two such pairs
            // with the default tempForValley of -1 subtract 2.
            int n = (neighbours[0]?.topologyType.HasFlag(TopologyType_enum.hill) ?? true) || (neighbours[0]?.topologyType.HasFlag(TopologyType_enum.mountain) ?? true) ? (neighbours[3]?.topologyType.HasFlag(TopologyType_enum.hill) ?? true) || (neighbours[3]?.topologyType.HasFlag(TopologyType_enum.mountain) ?? true) ? 1 : 0 : 0;
            int ne = (neighbours[1]?.topologyType.HasFlag(TopologyType_enum.hill) ?? true) || (neighbours[1]?.topologyType.HasFlag(TopologyType_enum.mountain) ?? true) ? (neighbours[4]?.topologyType.HasFlag(TopologyType_enum.hill) ?? true) || (neighbours[4]?.topologyType.HasFlag(TopologyType_enum.mountain) ?? true) ? 1 : 0 : 0;
            int sw = (neighbours[2]?.topologyType.HasFlag(TopologyType_enum.hill) ?? true) || (neighbours[2]?.topologyType.HasFlag(TopologyType_enum.mountain) ?? true) ? (neighbours[5]?.topologyType.HasFlag(TopologyType_enum.hill) ?? true) || (neighbours[5]?.topologyType.HasFlag(TopologyType_enum.mountain) ?? true) ? 1 : 0 : 0;
            result += (n + ne + sw) * tempForValley;
        }
        else if (tileType == TopologyType_enum.hill)
        {
            // On a hill only a pair of exact mountains counts; a null neighbour compares unequal
            // here, so edges never count.
            int n = neighbours[0]?.topologyType == TopologyType_enum.mountain ? neighbours[3]?.topologyType == TopologyType_enum.mountain ? 1 : 0 : 0;
            int ne = neighbours[1]?.topologyType == TopologyType_enum.mountain ? neighbours[4]?.topologyType == TopologyType_enum.mountain ? 1 : 0 : 0;
            int sw = neighbours[2]?.topologyType == TopologyType_enum.mountain ? neighbours[5]?.topologyType == TopologyType_enum.mountain ? 1 : 0 : 0;
            result += (n + ne + sw) * tempForValley;
        }

        return result;
    }

    /// <summary>
    /// Returns 0 for a cell without a topology tile. The neighbour term is used only when the array
    /// has exactly six entries.
    /// </summary>
    public float GetShade(Vector3Int cell, topologyTile[] neighbours)
    {
        float result = 0;
        var tile = Map.main.GetTopologyTile(cell);
        if (!tile) return 0;
        var tileType = tile.topologyType; 
        if (neighbours.Length == 6)
        {
            int sw = (neighbours[4]?.topologyType == TopologyType_enum.hill ? 1 : 0) + (neighbours[5]?.topologyType == TopologyType_enum.hill ? 1 : 0);
            int se = (neighbours[4]?.topologyType == TopologyType_enum.mountain ? 1 : 0) + (neighbours[5]?.topologyType == TopologyType_enum.mountain ? 1 : 0);
            // Mountains at index 4 or 5 shade any tile, hills only flatland. With defaults, a
            // flatland cell with a hill at 4 and a mountain at 5 gains 2 + 1 = 3 before the
            // latitude term.
            result += se * shadePerSouthernMount;
            if (tileType == TopologyType_enum.flatland)
            {
                result += sw * shadePerSouthernHill;
            }
        }
        // Both thresholds are exclusive, so a row equal to either one uses temperateLatitudeShade.
        if (cell.y < Map.main.TropicOfCancerY)
        {
            result += subtropicalLatitudeShade;
        }
        else if (cell.y > Map.main.AcrticCircleY)
        {
            result += arcticLatitudeShade;
        }
        else
        {
            result += temperateLatitudeShade;
        }

        return result;
    }

    /// <summary>
    /// Returns 0 when the cell has no topology tile; otherwise it sums river and marsh, nearby
    /// river, adjacent sea, sub-climate and rain terms.
    /// </summary>
    public float GetHumidity(Vector3Int cell, topologyTile[] neighbours)
    {
        var tileType = Map.main.GetTopologyTile(cell);
        if (!tileType) return 0;
        float result = 0;

        var transitionTile = Map.main.GetRiverTile(cell);
        result += transitionTile == riverTile ? humidityOverRiver : transitionTile == riverMarshTile ? humidityOverMarsh : 0;

        result += tileType == topoMarshTile ? humidityOverMarsh : 0;

        // River tiles are fetched again from cell.Neighbours, because the passed array holds only
        // topology tiles. Each neighbour on riverTile or riverMarshTile adds
        // humidityNearRiverOrMarsh.
        result += cell.Neighbours(false).Sum(z =>
        {
            var transitionTile = Map.main.GetRiverTile(z);
            return transitionTile == riverTile | transitionTile == riverMarshTile ? humidityNearRiverOrMarsh : 0;
        });

        result += neighbours.Sum(z =>
        {
            return z != null && z.topologyType == TopologyType_enum.sea ? humidityNearSea : 0;
        });

        // Sub-climates not listed here add nothing.
        switch (tileType.subClimate)
        {
            case SubClimate_enum.tropical:
                result += humidityForTropical;
                break;
            case SubClimate_enum.warmTemperate:
                result += humidityForWarmTemperate;
                break;
            case SubClimate_enum.semiarid:
                result += humidityForSemiArid;
                break;
            case SubClimate_enum.desert:
                result += humidityForArid;
                break;
        }
        if (neighbours.Length == 6)
        {
            // A pair with a mountain on one side and sea on the other, in either order, adds
            // humidityForRain.
            int combinations = neighbours[0]?.topologyType == TopologyType_enum.mountain ? neighbours[3]?.topologyType == TopologyType_enum.sea ? 1 : 0 :
                neighbours[0]?.topologyType == TopologyType_enum.sea ? neighbours[3]?.topologyType == TopologyType_enum.mountain ? 1 : 0 : 0;
            combinations += neighbours[1]?.topologyType == TopologyType_enum.mountain ? neighbours[4]?.topologyType == TopologyType_enum.sea ? 1 : 0 :
                neighbours[1]?.topologyType == TopologyType_enum.sea ? neighbours[4]?.topologyType == TopologyType_enum.mountain ? 1 : 0 : 0;
            combinations += neighbours[2]?.topologyType == TopologyType_enum.mountain ? neighbours[5]?.topologyType == TopologyType_enum.sea ? 1 : 0 :
                neighbours[2]?.topologyType == TopologyType_enum.sea ? neighbours[5]?.topologyType == TopologyType_enum.mountain ? 1 : 0 : 0;
            result += combinations * humidityForRain;
        }
        // With defaults, a warm temperate cell on riverTile with two sea neighbours, one river
        // neighbour and no rain pair scores 2 + 0.5 + 1 + 1 = 4.5.
        return result;
    }
}
