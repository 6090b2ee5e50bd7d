/*
 * Improvement tile whose look depends on the resource at its cell and the climate there. In play
 * mode, GetTileData reads the climateSprites tables, which the ResetSpritesFromAnimation editor
 * button rebuilds from climateAnimations. GetTileAnimationData reads climateAnimations directly
 * and animates only cells whose resource has its own collection for that climate.
 * GetProductionBonus returns the bonus of the resource's collection, or of the default collection
 * when no resource is given.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using EasyButtons;
using Aoiti.MainUi;
using Aoiti.Industry;


namespace Aoiti.Maps{
    [CreateAssetMenu(fileName = "PlantationTile", menuName = "GameCore/Tiles/Plantation Tile")]
    public class extractionSiteTile : extractionTileBase {
        [Tooltip("cold,temperate and hot tiles")]
        public SerializableDictionary<ResourceType, ClimateKeyedTileCollection> pastureCollections;
        public ClimateKeyedTileCollection defaultPastureCollection;
        
        public bool revealsResource;



        /// <summary>
        /// Rebuilds climateSprites for each per-resource collection, taking each animation's
        /// default sprite, or its first frame when it has none. The default collection is not
        /// touched, and an animation without a default sprite must have at least one frame.
        /// </summary>
        [Button]
        public void ResetSpritesFromAnimation(){
            foreach (var item in pastureCollections) {
                item.Value.climateSprites = new SerializableDictionary<Climate_enum, Sprite[], ClimateKeyedTileCollection.tileSpriteCollection>();
                foreach (var key in item.Value.climateAnimations.Keys){

                    item.Value.climateSprites[key] = new Sprite[item.Value.climateAnimations[key].Length];
                    for (int i = 0; i < item.Value.climateAnimations[key].Length; i++) {
                        if(item.Value.climateAnimations[key][i].defaultSprite!=null){
                            item.Value.climateSprites[key][i] = item.Value.climateAnimations[key][i].defaultSprite;
                        }else{
                            item.Value.climateSprites[key][i] = item.Value.climateAnimations[key][i].sprites[0];
                        }
                        
                    }
                }
            }
        }


        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            if(Application.isPlaying){
                if(Map.main==null)return;

                //subtypes
                ResourceType resourceType;
                resourceTile resourceTile;
                if(Map.main.GetResourceAt(position,out resourceType,out resourceTile)){
                    Climate_enum climateAt = Map.main.GetClimateAt(position);
                    // The per-resource table is used only if it holds sprites for this climate;
                    // otherwise the default collection, indexed by climate, must cover every
                    // climate that can occur.
                    if(pastureCollections.ContainsKey(resourceType) && pastureCollections[resourceType].climateSprites.ContainsKey(climateAt) && pastureCollections[resourceType].climateSprites!=null)//climate specific animations
                    {                    
                        if(pastureCollections[resourceType].climateSprites.ContainsKey(climateAt)){
                            // Index is |x + y| modulo the array length. Example: cell (3,-7) with
                            // three sprites gives |-4| = 4, and 4 % 3 = 1.
                            tileData.sprite = pastureCollections[resourceType].climateSprites[climateAt][Mathf.Abs(position.x + position.y) % pastureCollections[resourceType].climateSprites[climateAt].Length];
                        }
                    }
                    else //all climates -> the default
                    {
                        tileData.sprite = defaultPastureCollection.climateSprites[climateAt][Mathf.Abs(position.x + position.y) % defaultPastureCollection.climateSprites[climateAt].Length];
                    }
                }
                else{ 
                    // Cells with no resource always use the default collection's temperate
                    // sprites.
                    tileData.sprite = defaultPastureCollection.climateSprites[Climate_enum.temperate][Mathf.Abs(position.x + position.y) % defaultPastureCollection.climateSprites[Climate_enum.temperate].Length];
                }
            } else{
                // Outside play mode the asset's own sprite is shown.
                tileData.sprite = this.sprite;
                
            }
        }



 
 
        // have to make this function in order to get access to sprite array
        public override bool GetTileAnimationData(Vector3Int position, ITilemap tilemap, ref TileAnimationData tileAnimationData)
        {
            if(Map.main==null)return false;

            ResourceType resourceType;
            resourceTile resourceTile;
            
            if(Map.main.GetResourceAt(position,out resourceType,out resourceTile)){            
                // Returning false leaves the cell with its static sprite from GetTileData.
                if(!pastureCollections.ContainsKey(resourceType) || pastureCollections[resourceType].climateAnimations==null)return false;
                Climate_enum climateAt=Map.main.GetClimateAt(position);
                if(!pastureCollections[resourceType].climateAnimations.ContainsKey(climateAt))return false;
                // Uses the same |x + y| index as GetTileData, so the animation matches the static
                // sprite variant chosen for the cell.
                tileAnimationData.animatedSprites = pastureCollections[resourceType].climateAnimations[climateAt][Mathf.Abs(position.x + position.y) % pastureCollections[resourceType].climateAnimations[climateAt].Length].sprites;
                tileAnimationData.animationSpeed = pastureCollections[resourceType].climateAnimations[climateAt][Mathf.Abs(position.x + position.y) % pastureCollections[resourceType].climateAnimations[climateAt].Length].speed; // you need to specify a non-zero speed if you want the animation to play.
                // Offsetting the start by x + y staggers neighbouring tiles.
                tileAnimationData.animationStartTime = position.x + position.y;// set the initial animation frame to stagger the tiles a bit
                tileAnimationData.flags = pastureCollections[resourceType].climateAnimations[climateAt][Mathf.Abs(position.x + position.y) % pastureCollections[resourceType].climateAnimations[climateAt].Length].flags;
                return true;
            }
            else{ 
                return false;
            }
        }

        public override int GetProductionBonus(ResourceType res)
        {
            // A null resource falls back to the default collection's bonus, or 0 when there is no
            // default.
            if(res==null){
                if(defaultPastureCollection==null){
                    return 0;
                }else{
                    return defaultPastureCollection.productionBonus;
                }
            }else{
                if(pastureCollections.ContainsKey(res)){
                    return pastureCollections[res].productionBonus;
                }else{
                    // Resources without their own collection get no bonus, even when a default
                    // collection exists.
                    return 0;
                }
            }
        }
    }
}
