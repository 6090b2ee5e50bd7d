/*
 * Forest tile asset that picks its flora sprite from the topology sprite Map.main reports for a
 * cell, and in play mode may add a resource there. A regiment stepping into the cell can trigger a
 * birds effect.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using System.Collections.Generic;
using System.Linq;
using EasyButtons;
using Aoiti.MainUi;
using Aoiti.Industry;
using Aoiti.Parties;

namespace Aoiti.Maps{
    [CreateAssetMenu(fileName = "ForestTile", menuName = "GameCore/Tiles/Forest Tile")]
    public class forestTile : improvementTileBase, MoveCommand.IMoveStepInTile {
        
        [Header("This feature is not meant for Runtime. Principle is that resourceMap controls the improvementMap, except this case.")]
        [Tooltip("creates a resource if it doesnt exist on/near the cell.")]
        public resourceTile autocreatedResource;

        /// <summary>
        /// Parallel to floraSprites: a topology sprite at index i selects floraSprites[i], so
        /// floraSprites needs at least as many entries.
        /// </summary>
        public List<Sprite> topologySprites;
        public List<Sprite> floraSprites;

        public bool flyBirds;

        /// <summary>
        /// Returns true only after adding the resource. That needs autocreatedResource set, no
        /// resource on the cell, acceptNeighbours true, and no listed neighbour holding the same
        /// resource type.
        /// </summary>
        protected bool CheckAddResource(Vector3Int position, bool acceptNeighbours){
            if(autocreatedResource!=null && Map.main.GetResourceAt(position)==null){
                if(acceptNeighbours && position.Neighbours(true,false).All(x=>Map.main.GetResourceAt(x)!=autocreatedResource.resourceType)){
                    Map.main.AddResourceAt(position,autocreatedResource,true);
                    return true;
                }
            }
            return false;
        }

        

 
        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            // Without Map.main there is no topology to look up, so the default sprite is used.
            if(Map.main==null){
                tileData.sprite = this.sprite;
                return;
            }
            var topologySprite = Map.main.GetTopologySprite(position);
            // A topology sprite not in the list gives -1 and the default sprite.
            var returnindex = topologySprites.IndexOf(topologySprite);
            if(returnindex>-1){
                tileData.sprite = floraSprites[returnindex];
                // Resources are added only in play mode.
                if(Application.isPlaying){
                    CheckAddResource(position,true);
                }
            }else{
                tileData.sprite = this.sprite;
            }

        }

        public void ApplyOnMoveStepIn(Regiment regiment, Vector3Int cell, int StepActionPointCost)
        {
            // Birds appear at the cell centre only when flyBirds is set.
            if(flyBirds)
            VFXManager.PlaceVFX(
                _event:VFXManager.VFXEvent.Birds,
                position:cell.CellToCellCenter()
            );
        }
    }
}
