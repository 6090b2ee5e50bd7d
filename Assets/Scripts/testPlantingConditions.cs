/*
 * Editor tools that paint surveymap tile tints to show the humidity, shade and temperature
 * plantationSettings computes for map cells. Each paint method walks every position in surveymap's
 * cell bounds, gets the values from the cell and its neighbours' topology tiles, colours land
 * cells from them and makes all other cells transparent. The methods are exposed as inspector
 * buttons, and each one looks up Map.main itself when it is not set.
 */
using Aoiti.Maps;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

public class testPlantingConditions : MonoBehaviour {
    [SerializeField] public bool active = false;
    public Map mainMap;
    public Tilemap surveymap;
    public Color matchColor;
    public PlantationSettings plantationSettings;
    public float humidityFactor = 0.2f;
    public float shadeFactor = 0.2f;
    public float tempFactor = 0.2f;
    public Vector2 humidityTreshold;
    public Vector2 frostTreshold;
    public Vector2 shadeThreshold;
    public Vector2 tempThreshold;

    [EasyButtons.Button]
    public void ClearAllTiles() {
        // Finding the Map here lets the buttons run in the editor while Map.main has not been
        // assigned yet.
        if (Map.main == null) {
            Map.main = FindFirstObjectByType<Map>();
        }
        foreach (Vector3Int v in surveymap.cellBounds.allPositionsWithin) {
            // Multiplying a Color by 0 zeroes all four channels, alpha included, so the tile tint
            // becomes fully transparent.
            surveymap.SetColor(v, matchColor * 0);
        }

    }

    [ContextMenu("Test conditions")]
    [EasyButtons.Button]
    public void RepaintHFS() {
        if (Map.main == null) {
            Map.main = FindFirstObjectByType<Map>();
        }
        foreach (Vector3Int v in surveymap.cellBounds.allPositionsWithin) {
            // The neighbour tiles are fetched three times here with Neighbours(true), while
            // RepaintByTemp and RepaintForThresholds build the array once with Neighbours(false).
            float huminity = plantationSettings.GetHumidity(v, v.Neighbours(true).Select(x => Map.main.GetTopologyTile(x)).ToArray());
            float shade = plantationSettings.GetShade(v, v.Neighbours(true).Select(x => Map.main.GetTopologyTile(x)).ToArray());
            float temp = plantationSettings.GetTemperature(v, v.Neighbours(true).Select(x => Map.main.GetTopologyTile(x)).ToArray());
            // Red, green and blue stand for humidity, temperature and shade; each channel is 1
            // above twice its factor, 0.5 above the factor and 0 otherwise, so with humidityFactor
            // 0.2 a humidity of 0.3 gives red 0.5 and 0.45 gives red 1.
            if (Map.main.IsLand(v))
                surveymap.SetColor(v,
                    new Color(
                        huminity > humidityFactor * 2 ? 1 : huminity > humidityFactor ? 0.5f : 0,
                        temp > tempFactor * 2 ? 1 : temp > tempFactor ? 0.5f : 0,
                        shade > shadeFactor * 2 ? 1 : shade > shadeFactor ? 0.5f : 0,
                        1));
            else {
                surveymap.SetColor(v, matchColor * 0);
            }
        }
        // Refreshing after every colour is set makes the tilemap show the new tints.
        surveymap.RefreshAllTiles();
    }
    [ContextMenu("Test conditions")]
    [EasyButtons.Button]
    public void RepaintByHumidity() {
        if (Map.main == null) {
            Map.main = FindFirstObjectByType<Map>();
        }
        foreach (Vector3Int v in surveymap.cellBounds.allPositionsWithin) {
            float huminity = plantationSettings.GetHumidity(v, v.Neighbours(true).Select(x => Map.main.GetTopologyTile(x)).ToArray());
            // Alpha is humidity times humidityFactor, so with a factor of 0.2 a humidity of 2.5
            // gives alpha 0.5; here the factor scales the overlay rather than acting as a
            // threshold.
            if (Map.main.IsLand(v))
                surveymap.SetColor(v,
                    new Color(
                        matchColor.r, matchColor.g, matchColor.b,
                        huminity * humidityFactor));
            else {
                surveymap.SetColor(v, matchColor * 0);
            }
        }
        surveymap.RefreshAllTiles();
    }
    [EasyButtons.Button]
    public void RepaintByShade() {
        if (Map.main == null) {
            Map.main = FindFirstObjectByType<Map>();
        }
        foreach (Vector3Int v in surveymap.cellBounds.allPositionsWithin) {

            // Works like RepaintByHumidity, with shade scaled by shadeFactor as the alpha.
            float shade = plantationSettings.GetShade(v, v.Neighbours(true).Select(x => Map.main.GetTopologyTile(x)).ToArray());

            if (Map.main.IsLand(v))
                surveymap.SetColor(v,
                    new Color(
                matchColor.r, matchColor.g, matchColor.b,
                        shade * shadeFactor));
            else {
                surveymap.SetColor(v, matchColor * 0);
            }
        }
        surveymap.RefreshAllTiles();
    }
    [EasyButtons.Button]
    public void RepaintByTemp() {
        if (Map.main == null) {
            Map.main = FindFirstObjectByType<Map>();
        }
        foreach (Vector3Int v in surveymap.cellBounds.allPositionsWithin) {
            // The neighbour array is built once and reused for the temperature call.
            topologyTile[] neighs = v.Neighbours(false).Select(x => Map.main.GetTopologyTile(x)).ToArray();
            float temp = plantationSettings.GetTemperature(v, neighs);
            if (Map.main.IsLand(v))
                surveymap.SetColor(v,
                    new Color(
                matchColor.r, matchColor.g, matchColor.b,
                        temp * tempFactor));
            else {
                surveymap.SetColor(v, matchColor * 0);
            }
        }

        surveymap.RefreshAllTiles();
    }
    [ContextMenu("Test conditions")]
    [EasyButtons.Button]
    public void RepaintForThresholds() {
        if (Map.main == null) {
            Map.main = FindFirstObjectByType<Map>();
        }
        foreach (Vector3Int v in surveymap.cellBounds.allPositionsWithin) {
            topologyTile[] neighs = v.Neighbours(false).Select(x => Map.main.GetTopologyTile(x)).ToArray();
            float huminity = plantationSettings.GetHumidity(v, neighs);
            float shade = plantationSettings.GetShade(v, neighs);
            float temp = plantationSettings.GetTemperature(v, neighs);
            // A land cell gets the full matchColor only when humidity, shade and temperature each
            // pass InBetweenOrEqual against their Vector2; a cell that fails any test is cleared
            // to transparent.
            if (Map.main.IsLand(v)
                && huminity.InBetweenOrEqual(humidityTreshold)
                && shade.InBetweenOrEqual(shadeThreshold)
                && temp.InBetweenOrEqual(tempThreshold))

                surveymap.SetColor(v, matchColor);
            else {
                surveymap.SetColor(v, matchColor * 0);
            }
        }
        surveymap.RefreshAllTiles();
    }
    // Use this for initialization
    void Start() {

    }
    [ExecuteInEditMode]
    void OnDrawGizmos() {
        if (active) {
            GUI.color = Color.white;
        }
    }

}
