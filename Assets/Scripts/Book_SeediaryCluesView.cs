/*
 * Lets the player mark a guessed humidity, temperature and shade range for a selected resource
 * with three double sliders, and paints a highlighter tilemap showing which cells fall inside that
 * range. Start sizes the sliders from every known replantation condition. Choosing a resource
 * loads the player's stored guess into the sliders. Each slider change writes the guess back into
 * the local player's predicted conditions and then repaints. The painted map is cleared when the
 * component is disabled.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aoiti.Maps;
using TS.DoubleSlider;
using EasyButtons;
using Aoiti.UI;
using Aoiti.Industry;
using UnityEngine.Tilemaps;

public class Book_SeediaryCluesView : MonoBehaviour
{
    public DoubleSlider humiditySlider;
    public DoubleSlider temperatureSlider;
    public DoubleSlider shadeSlider;
    public Tile positiveTile;
    public Tile negativeTile;

    public Color matchColor;

    /// <summary>
    /// When true, cells owned by other factions are still tested instead of being painted negative.
    /// </summary>
    public bool ignoreTileOwner;

    /// <summary>
    /// Resource whose guessed conditions the sliders currently edit; while it is null, slider
    /// changes repaint but store nothing.
    /// </summary>
    public ResourceType selection { get; set; }

    private void OnDisable()
    {
        HighlighterMapManager.ClearHighlighterMap();
    }

    private void Start()
    {
        humiditySlider.OnValueChanged.AddListener(OnValueChange);
        temperatureSlider.OnValueChanged.AddListener(OnValueChange);
        shadeSlider.OnValueChanged.AddListener(OnValueChange);

        PlantationSettings.PlantationCondition allowedLimits = GetPlantationConditionLimits();

        humiditySlider.Setup(allowedLimits.humidityLimits.x, allowedLimits.humidityLimits.y, allowedLimits.humidityLimits.x, allowedLimits.humidityLimits.y);
        temperatureSlider.Setup(allowedLimits.temperatureLimits.x, allowedLimits.temperatureLimits.y, allowedLimits.temperatureLimits.x, allowedLimits.temperatureLimits.y);
        shadeSlider.Setup(allowedLimits.shadeLimits.x, allowedLimits.shadeLimits.y, allowedLimits.shadeLimits.x, allowedLimits.shadeLimits.y);
    }

    /// <summary>
    /// Starts from an all-zero condition, so the result always contains 0, and widens each bound to
    /// one past any condition that exceeds it. Example: humidity limits (3,8) then (1,5) give y=9
    /// from the first and nothing else, so humidity is (0,9); a condition with x=-2 would pull x to
    /// -3.
    /// </summary>
    private PlantationSettings.PlantationCondition GetPlantationConditionLimits()
    {
        // We want to find all extreme limits so we use the extremer limit of
        // every PlantationConditions we found, and we use some margin too so the player can find the
        // hidden conditions too.
        PlantationSettings.PlantationCondition allowedLimits = default(PlantationSettings.PlantationCondition);

        foreach (var kvp in GameManager.main.replantationConditions)
        {

            if (allowedLimits.humidityLimits.x > kvp.Value.humidityLimits.x) allowedLimits.humidityLimits.x = kvp.Value.humidityLimits.x - 1;
            if (allowedLimits.humidityLimits.y < kvp.Value.humidityLimits.y) allowedLimits.humidityLimits.y = kvp.Value.humidityLimits.y + 1;

            if (allowedLimits.shadeLimits.x > kvp.Value.shadeLimits.x) allowedLimits.shadeLimits.x = kvp.Value.shadeLimits.x - 1;
            if (allowedLimits.shadeLimits.y < kvp.Value.shadeLimits.y) allowedLimits.shadeLimits.y = kvp.Value.shadeLimits.y + 1;

            if (allowedLimits.temperatureLimits.x > kvp.Value.temperatureLimits.x) allowedLimits.temperatureLimits.x = kvp.Value.temperatureLimits.x - 1;
            if (allowedLimits.temperatureLimits.y < kvp.Value.temperatureLimits.y) allowedLimits.temperatureLimits.y = kvp.Value.temperatureLimits.y + 1;
        }

        return allowedLimits;
    }

    public void OnSelectionChange(ResourceInfoUI selectedResourceUI)
    {
        selection = selectedResourceUI.resourceType;
        ReloadSettings();
    }

    public void OnValueChange(float i, float j)
    {
        UpdateValuesForLocalPlayer();
        UpdateMap();
    }

    public void UpdateValuesForLocalPlayer()
    {
        // Without a selected resource there is no dictionary key to store the guess under.
        if(selection == null) return;
        // An existing guess is reused so its other fields survive; otherwise the global limits
        // seed it.
        PlantationSettings.PlantationCondition condition = GameManager.main.localPlayer.predictedReplantationConditions.GetValueOrDefault(selection, GetPlantationConditionLimits());
        // The int casts truncate the float slider values, e.g. 4.7 becomes 4.
        condition.humidityLimits = new Vector2Int((int)humiditySlider.MinValue, (int)humiditySlider.MaxValue);
        condition.temperatureLimits = new Vector2Int((int)temperatureSlider.MinValue, (int)temperatureSlider.MaxValue);
        condition.shadeLimits = new Vector2Int((int)shadeSlider.MinValue, (int)shadeSlider.MaxValue);
        GameManager.main.localPlayer.predictedReplantationConditions[selection] = condition;
    }

    public void ReloadSettings()
    {
        // Falls back to the global limits when the player has no guess for this resource yet, then
        // repaints so the map matches the loaded ranges.
        PlantationSettings.PlantationCondition condition = GameManager.main.localPlayer.predictedReplantationConditions.GetValueOrDefault(selection, GetPlantationConditionLimits());
        humiditySlider.Setup(condition.humidityLimits.x, condition.humidityLimits.y);
        temperatureSlider.Setup(condition.temperatureLimits.x, condition.temperatureLimits.y);
        shadeSlider.Setup(condition.shadeLimits.x, condition.shadeLimits.y);
        
        UpdateMap();
    }

    [Button]
    public void ClearAllTiles()
    {
        // Map.main is looked up when unset so the inspector button also works when nothing has
        // assigned it yet.
        if (Map.main == null)
        {
            Map.main = Object.FindFirstObjectByType<Map>();
        }
        HighlighterMapManager.ClearHighlighterMap();
    }

    [Button]
    public void UpdateMap()
    {
        if (Map.main == null)
        {
            Map.main = Object.FindFirstObjectByType<Map>();
        }
        var bounds = Map.main.bounds;
        // One entry per cell of the bounds' x-y area, filled in the order allPositionsWithin
        // yields cells, so it lines up with the bounds passed to DrawOnHighlighterMap.
        TileBase[] tileArray = new TileBase[bounds.size.x * bounds.size.y];
        // Starts at -1 because it is incremented before use, making the first cell index 0.
        int index = -1;
        foreach (var cell in bounds.allPositionsWithin)
        {
            index++;
            // && binds tighter than ||, so the owner test applies only when ignoreTileOwner is
            // false; non-land cells, mountains and, in that case, foreign cells are painted
            // negative without computing conditions.
            if (!Map.main.IsLand(cell) || !ignoreTileOwner && Map.main.GetCellOwnerFaction(cell) != GameManager.main.localPlayer || Map.main.GetTopologyTile(cell).topologyType == TopologyType_enum.mountain)
            {
                tileArray[index] = negativeTile;
                continue;
            }
            // Neighbour topology is gathered once and shared by the three condition calculations.
            topologyTile[] topologyTiles = cell.Neighbours(false).Select(x => Map.main.GetTopologyTile(x)).ToArray();

            var humidity = GameManager.main.plantationSettings.GetHumidity(cell, topologyTiles);
            var shade = GameManager.main.plantationSettings.GetShade(cell, topologyTiles);
            var temperature = GameManager.main.plantationSettings.GetTemperature(cell, topologyTiles);

            // A cell is positive only when all three values fall within their slider ranges;
            // failing any one paints it negative.
            if (humidity.InBetweenOrEqual(humiditySlider.MinValue, humiditySlider.MaxValue) &&
                shade.InBetweenOrEqual(shadeSlider.MinValue, shadeSlider.MaxValue) &&
                temperature.InBetweenOrEqual(temperatureSlider.MinValue, temperatureSlider.MaxValue))
            {
                tileArray[index] = positiveTile;
            }
            else
            {
                tileArray[index] = negativeTile;
            }
        }
        
        HighlighterMapManager.DrawOnHighlighterMap(Map.main.bounds, tileArray, true);
    }
}
