/*
 * Dock improvement whose sprite and animation both come from PickTileAnimation, which needs a live
 * map. Without one, GetTileData falls back to the asset's own sprite and GetTileAnimationData
 * reports no animation.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using Aoiti.MainUi;
using Aoiti.Industry;

namespace Aoiti.Maps{
    // Dock tile that picks its animation from the land around it:
    // more land to the east -> Eastside animation, otherwise Westside,
    // each with a cold and a temperate variant.

    public class dockTile : improvementTileBase {

        public int animationSpeedOverride = -1;

        public int dockingCost;

        public TileAnimation TemperateAndWestside;
        public TileAnimation ColdAndWestside;
        public TileAnimation TemperateAndEastside;
        public TileAnimation ColdAndEastside;

        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            if(Map.main != null){
                //defaults
                tileData.sprite = PickTileAnimation(position).defaultSprite;
            } else {
                tileData.sprite = this.sprite;
            }
        }

        private TileAnimation PickTileAnimation(Vector3Int position)
        {
            Map.main.GetTopologyTile(position);
            // Counts land on the three east-facing neighbours minus land on the three west-facing
            // ones. Example: land to the east and northeast and to the west gives 1 + 1 - 1 = 1.
            int num = 0 + (Map.main.IsLand(position.east()) ? 1 : 0) + (Map.main.IsLand(position.southeast()) ? 1 : 0) + (Map.main.IsLand(position.northeast()) ? 1 : 0) - (Map.main.IsLand(position.west()) ? 1 : 0) - (Map.main.IsLand(position.southwest()) ? 1 : 0) - (Map.main.IsLand(position.northwest()) ? 1 : 0);
            // Any count of zero or more, including a tie, selects the east variants.
            if(num>-1){ // east heavy
                // Every climate other than cold uses the temperate variant.
                if(Map.main.GetClimateAt(position) == Climate_enum.cold){
                    return ColdAndEastside;
                }else{
                    return TemperateAndEastside;
                }
            }else{ // west heavy
                if(Map.main.GetClimateAt(position) == Climate_enum.cold){
                    return ColdAndWestside;
                }else{
                    return TemperateAndWestside;
                }    
            }
        }

        public override bool GetTileAnimationData(Vector3Int position, ITilemap tilemap, ref TileAnimationData tileAnimationData)
        {
            base.GetTileAnimationData(position, tilemap, ref tileAnimationData);

            if(Map.main != null){
                var t = PickTileAnimation(position);
                if(t != null){
                    if(t.sprites != null && t.sprites.Length > 0){
                        tileAnimationData.animatedSprites = t.sprites;
                        // An override above zero replaces the animation's own speed.
                        tileAnimationData.animationSpeed = animationSpeedOverride > 0 ? animationSpeedOverride : t.speed;
                        // Starting the animation at x + y staggers neighbouring docks so they do
                        // not animate in step.
                        tileAnimationData.animationStartTime = position.x + position.y;
                        tileAnimationData.flags = t.flags;
                        return true;
                    }
                }
                // A chosen animation that is missing or has no sprites leaves the tile unanimated.
                return false;
            }
            return false;
        }

    }
}
