/*
 * Builds a terrain tilemap by drawing random mountain ridges, growing rings of hill, plain, shore,
 * offshore and sea tiles around each ridge, and then scattering forests on land. Generate clears
 * the forest layer, paints every topology cell with the first sea tile, and draws eight ridges.
 * Start draws eight ridges over whatever the map already holds. Each ring's cell set is passed to
 * the next ApplyNextLevel call.
 */
using System.Collections.Generic;
using System.Linq;
using Aoiti.Maps;
using EasyButtons;
using UnityEngine;
using UnityEngine.Tilemaps;

public class MapGenerator : MonoBehaviour
{
    public Tile mountain;
    public Tile hill;
    public Tile plain;
    public Tile[] mountainTiles;
    public Tile[] hillTiles;
    public Tile[] plainTiles;
    public Tile[] shoreTiles;
    public Tile[] offshoreTiles;
    public Tile[] seaTiles;
    public Tile[] forestTiles;
    
    public Tilemap topologyMap;
    public Tilemap forestMap;

    void Start()
    {
        for (int i = 0; i < 8; i++)
        {
            DrawTectonicLine();
        }
    }

    [Button]
    public void Generate()
    {
        forestMap.ClearAllTiles();
        foreach (var pos in topologyMap.cellBounds.allPositionsWithin)
        {
            topologyMap.SetTile(pos, seaTiles[0]);
        }
        for (int i = 0; i < 8; i++)
        {
            DrawTectonicLine();
        }
    }

    void Update()
    {
        
    }

    public void DrawTectonicLine()
    {
        var hills = new List<Vector3Int>();
        //Pick a random point
        var point1 = PickRandomTile();

        // The upper bound is redrawn on every pass, so the walk stops at the first step whose
        // index reaches a fresh draw rather than after one length chosen up front.
        for (int i = 0; i < UnityEngine.Random.Range(20, 65); i++)
        {
            topologyMap.SetTile(point1, mountainTiles.GetRandomItem());
            hills.Add(point1);

            //pick the next
            Vector3Int nextTile;
            // The integer overload excludes its maximum, so only 1 to 3 come out and the default
            // branch is never reached.
            switch (UnityEngine.Random.Range(1, 4))
            {
                case 1: // southwest
                    nextTile = point1.southwest();
                    break;
                case 2: // west
                    nextTile = point1.west();
                    break;
                case 3: //southeast
                    nextTile = point1.southeast();
                    break;
                default:
                    throw new System.Exception("yok artik!");
            }

            point1 = nextTile;
        }

        //Expand to hills
        var firstLevelHills = ApplyNextLevel(hills, hillTiles);

        //Expand to plains
        var plains = ApplyNextLevel(firstLevelHills, plainTiles);

        //Expand shores
        var shores = ApplyNextLevel(plains, shoreTiles);
        
        //Expand to offshores
        var offshores = ApplyNextLevel(shores, offshoreTiles);
        
        //Expand to seas
        var seas = ApplyNextLevel(offshores, seaTiles);

        topologyMap.RefreshAllTiles();

        //summon forests
        foreach (var plain in plains)
        {
            if (topologyMap.GetTile<topologyTile>(plain).isLand)
            {
                if (UnityEngine.Random.Range(0f, 1f) > 0.6d)
                { 
                    //40% chance to spawn forest in a land tile
                    forestMap.SetTile(plain, forestTiles.GetRandomItem());
                }
            }

            //reset forest tiles , so you have only forests on land forests
            if (!topologyMap.GetTile<topologyTile>(plain).isLand)
            {
                forestMap.SetTile(plain, null);
            }
        }
        
        // Forests placed by earlier ridges stay on the forest layer when later ridges repaint
        // those cells as water, so this sweep clears forest wherever the topology cell is no
        // longer land.
        foreach (var forestCell in forestMap.cellBounds.allPositionsWithin)
        {
            if (!topologyMap.GetTile<topologyTile>(forestCell).isLand)
            {
                forestMap.SetTile(forestCell, null);
            }
        }
        
        forestMap.RefreshAllTiles();
    }

    /// <summary>
    /// Paints only the cells of the expanded set that were not in the input, so inner rings keep
    /// their tiles. It returns the whole expanded set as the interior for the next, wider ring.
    /// </summary>
    private IEnumerable<Vector3Int> ApplyNextLevel(IEnumerable<Vector3Int> hills, Tile[] plainTiles)
    {
        var _hills = hills.Expand();
        foreach (var hill in _hills)
        {
            if (!hills.Contains(hill))
            {
                topologyMap.SetTile(hill, plainTiles.GetRandomItem());
            }
        }

        return _hills;
    }

    public Vector3Int PickRandomTile()
    {
        // Coordinates start at zero rather than at the bounds' minimum and stop ten cells short of
        // the maximum; with xMax 50, x falls in 0 to 39.
        var x = UnityEngine.Random.Range(0, topologyMap.cellBounds.xMax - 10);
        var y = UnityEngine.Random.Range(0, topologyMap.cellBounds.yMax - 10);

        return new Vector3Int(x, y, 0);
    }
}
