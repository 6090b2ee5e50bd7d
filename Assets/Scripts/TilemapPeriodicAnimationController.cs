/*
 * Restarts listed tile animations at random moments. In every LateUpdate it samples `frequency`
 * random cells inside the tilemap's cell bounds at z = 0. It resets a sampled cell to frame 0 when
 * that cell holds a listed tile that sits on its last animation frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

public class TilemapPeriodicAnimationController : MonoBehaviour
{
    public Tilemap tilemap;
    public List<Tile> tilesToAnimate;
    [Range(0, 30)]
    public int frequency =3;
    public bool showinfo;
    void LateUpdate()
    {
        // A frequency of 0 samples nothing. Higher values make restarts more likely each frame,
        // and the same cell can be picked twice.
        for (int i = 0; i < frequency; i++)
        {
            var RandomPos= new Vector3Int(Random.Range(tilemap.cellBounds.xMin, tilemap.cellBounds.xMax), Random.Range(tilemap.cellBounds.yMin, tilemap.cellBounds.yMax),0);
            var tile = tilemap.GetTile<Tile>(RandomPos);
            // The frame index is zero-based, so the last frame is count - 1. With 4 frames, the
            // reset fires only on frame 3. Empty or non-Tile cells give null, which fails the
            // Contains check.
            if (tilesToAnimate.Contains(tile) && tilemap.GetAnimationFrame(RandomPos)+1==tilemap.GetAnimationFrameCount(RandomPos))
            {
                if (showinfo)
                {
                    Debug.Log($"found {tile.name} at frame no {tilemap.GetAnimationFrame(RandomPos)}, flags:{tilemap.GetTileAnimationFlags(RandomPos)}");
                }
                tilemap.SetAnimationFrame(RandomPos, 0);
            }
        }
        
    }
}
