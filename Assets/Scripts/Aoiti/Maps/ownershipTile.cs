/*
 * Tints a cell with its owning faction's colour at 30% opacity. Sea cells are cleared unless
 * drawOnSea is set. In the onlySelectedTown mode, only cells owned by the currently selected town
 * are tinted. Cells without an owner, or with an ownerless town, get a clear colour.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using Aoiti.MainUi;
using Aoiti.Factions;



namespace Aoiti.Maps{
    public class ownershipTile : Tile
    {
        [SerializeField] bool onlySelectedTown;
        [SerializeField] bool drawOnSea;
        public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
        {
            
            base.GetTileData(position, tilemap, ref tileData);
            if(!Map.main)return;

            // Sea cells return early, so no owner lookup happens for them.
            if(!drawOnSea){
                if(!Map.main.IsLand(position)){
                    tileData.color = Color.clear;
                    return;
                }
            }

            // Cells owned by any other town, or every cell when no town is selected, are cleared.
            if(onlySelectedTown){
                if(TestMoveArmy.main?.selectedTown!=null && Map.main.GetCellOwnerTown(position) == TestMoveArmy.main.selectedTown)
                {
                    var town = TestMoveArmy.main.selectedTown;
                    Faction civ = town.ownerFaction;
                    float alpha =.3f;
                    if(civ==null){
                        tileData.color = Color.clear;
                        return;
                    }
                    tileData.color = new Color(civ.color.r,civ.color.g,civ.color.b,alpha);
                    
                }else{
                    tileData.color = Color.clear;
                }
            }else{
                // All owned land is tinted here, whichever town holds it.
                Faction civ = Map.main?.GetCellOwnerFaction(position);
                float alpha =.3f;
                if(civ==null){
                    tileData.color = Color.clear;
                    return;
                }
                tileData.color = new Color(civ.color.r,civ.color.g,civ.color.b,alpha);
                
            }
        }
    }
}
