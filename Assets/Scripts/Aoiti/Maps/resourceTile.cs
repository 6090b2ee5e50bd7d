/*
 * Tile that draws a resource sprite, hiding it from the local player until discovered when the
 * resource requires discovery, and at runtime keeps the improvement layer matching the resource's
 * auto-created improvement. GetTileData sets the sprite, finds the map if needed, then calls
 * CheckImprovementMismatch under a static flag, because adding or removing improvements can call
 * GetTileData again.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using Aoiti.Industry;

namespace Aoiti.Maps
{
    //A simple tile which houses ResourceType data
    public class resourceTile :Tile
    {
        public new ResourceType resourceType;
        public int baseProduction = 1;
        public improvementTileBase autocreateImprovement;
        public improvementTileBase nextImprovementTile;
        /// <summary>
        /// Static, so it is shared by every resourceTile: while one tile syncs its improvement,
        /// nested GetTileData calls from any resource tile skip the check.
        /// </summary>
        private static bool syncingAutocreateImprovement = false;

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            // In edit mode the sprite is always shown and no improvement is synced, so editing a
            // map needs no running game or map.
            if (Application.isEditor && !Application.isPlaying)
            {
                tileData.sprite = resourceType.sprite;
                return;
            }

            base.GetTileData(position, tilemap, ref tileData);

            if (!resourceType.requiresDiscovery || (GameManager.main != null && GameManager.main.localPlayer.perceptedMap.visibleResourceMap.Contains(position, resourceType)))
            {
                tileData.sprite = resourceType.sprite;
            }
            else
            {
                // A null sprite hides an undiscovered resource while the rest of the base tile
                // data is kept.
                tileData.sprite = null;
            }

            // Auto-create improvement on tilemap load if this resource auto-creates one.
            if (Map.main == null)
            {
                Map.main = FindAnyObjectByType<Map>();
            }
            if (Map.main == null) return;

            var existing = Map.main.GetImprovementTile(position);
            // Guard against recursion: AddImprovement → GetTileData → AddImprovement…
            if (!syncingAutocreateImprovement)
            {
                syncingAutocreateImprovement = true;
                try
                {
                    CheckImprovementMismatch(position, existing);
                }
                finally
                {
                    syncingAutocreateImprovement = false;
                }
            }
        }

        /// <summary>
        /// Does nothing without autocreateImprovement; an existing improvement is replaced only
        /// when it is a different base-level extraction tile.
        /// </summary>
        private void CheckImprovementMismatch(Vector3Int position, improvementTileBase currentImprovement)
        {
            if (autocreateImprovement != null)
            {
                if (currentImprovement == null)
                {
                    // No improvement yet — create base tile
                    Map.main.AddImprovement(position, autocreateImprovement);
                }
                else if (currentImprovement is extractionTileBase
                    && currentImprovement.prevLevel == null
                    && currentImprovement != autocreateImprovement)
                {
                    // Stale improvement tile on a resource that needs a different one.
                    // Only replace base-level tiles - upgraded ones (prevLevel != null) must be left alone.
                    Map.main.RemoveImprovement(position);
                    Map.main.AddImprovement(position, autocreateImprovement);
                }
            }
        }
    }
}
