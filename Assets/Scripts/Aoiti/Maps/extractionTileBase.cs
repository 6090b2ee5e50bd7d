/*
 * Abstract improvement tile that adds a list of required resource tiles and an abstract
 * per-resource production bonus for each concrete extraction tile to supply.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using EasyButtons;
using Aoiti.MainUi;
using Aoiti.Industry;

namespace Aoiti.Maps{
    public abstract class extractionTileBase : improvementTileBase{
        [Tooltip("destroys the tile if the resource tile is not present on the cell")]
        public resourceTile[] requiredResourcesToRemainExisting;

        public abstract int GetProductionBonus(ResourceType res);

    }
}
