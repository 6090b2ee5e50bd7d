/*
 * Shows noResourceSprite only on cells in the local player's visible resource map; every other
 * cell, and any call without a game manager, gets no sprite.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using Aoiti.MainUi;

namespace Aoiti.Maps{
    public class NoResourceTile : Tile{

        [SerializeField] Sprite noResourceSprite;

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            base.GetTileData(position, tilemap, ref tileData);
            if(GameManager.main && GameManager.main.localPlayer.perceptedMap.visibleResourceMap.Contains(position))
            {
                tileData.sprite = noResourceSprite;
            }else{
                tileData.sprite = null;
            }
        }

    }
}
