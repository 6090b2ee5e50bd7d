/*
 * Tile that draws a survey overlay for the resource types held in the static resourceTypes array,
 * which is shared by every surveyTile asset. For each position, GetTileData reads the resource the
 * local player perceives there. A surveyed type gets a production count sprite from
 * SetProductionSprite. A different known resource, or a visible resource map listing all surveyed
 * types, shows notFoundSprite. Anything else shows notSurveyedSprite, and with no types set the
 * tile draws nothing.
 */
using Aoiti.Industry;
using Aoiti.Maps;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

public class surveyTile : Tile
{
    public Sprite notFoundSprite;
    public Sprite notSurveyedSprite;

    public static ResourceType[] resourceTypes;
    public Sprite[] productionCountSprites;
    public Sprite[] disconnectedProductionCountSprites;
    public Sprite[] exportableProductionCountSprites;

    [EasyButtons.Button]
    public void SetResourceType(ResourceType type)
    {
        // Replaces the whole surveyed set with one type; already drawn tiles keep their sprite
        // until the tilemap refreshes them.
        resourceTypes = new ResourceType[] { type };
    }

    public bool IsConnected(Vector3Int pos) => Map.main.IsTileConnected(pos);

    public bool IsConnected(Vector3Int pos, out Town town) => Map.main.IsTileConnected(pos, out town);

    /// <summary>
    /// Each sprite array is indexed by the production count, so it needs an entry for every count
    /// that can occur; the return value is the count that was drawn.
    /// </summary>
    public int SetProductionSprite(Vector3Int pos, ref TileData tileData)
    {
        ResourceType baseResource = Map.main.GetResourceAt(pos, GameManager.main.localPlayer.perceptedMap);
        improvementTileBase tile = Map.main.GetImprovementTile(pos);

        if (baseResource)
        {
            Map.main.GetBaseProductionAt(pos, out ResourceType _, out int baseProd);
            int bonusProd = Map.main.GetBonusProductionAt(pos, baseResource);

            // An extraction site whose pasture collections lack this resource shows only base
            // production in red, ignoring bonus: base 2 with bonus 1 uses index 2.
            if ((tile is extractionSiteTile) &&
                !(tile as extractionSiteTile).pastureCollections.ContainsKey(baseResource))
            {
                tileData.color = Color.red;
                if (IsConnected(pos, out Town town))
                {
                    // Because && binds tighter than ||, the exportable sprite is used for any
                    // non-capital town, or for a capital whose faction has a positive trade entry
                    // for this resource.
                    if (!town.isCapital || town.ownerFaction.tradeOffersDemands.TryGetValue(baseResource, out int amount) && amount > 0)
                        tileData.sprite = exportableProductionCountSprites[baseProd];
                    else
                        tileData.sprite = productionCountSprites[baseProd];
                }
                else
                {
                    tileData.sprite = disconnectedProductionCountSprites[baseProd];
                }
                return baseProd;
            }

            tileData.color = Color.white;
            if (IsConnected(pos, out Town _town))
            {
                if (!_town.isCapital || _town.ownerFaction.tradeOffersDemands.TryGetValue(baseResource, out int amount) && amount > 0)
                    tileData.sprite = exportableProductionCountSprites[baseProd + bonusProd];
                else
                    tileData.sprite = productionCountSprites[baseProd + bonusProd];
            }
            else
            {
                tileData.sprite = disconnectedProductionCountSprites[baseProd + bonusProd];
            }

            return baseProd + bonusProd;
        }

        // With no perceived resource, index 0 is drawn and the colour stays as the caller set it.
        tileData.sprite = productionCountSprites[0];
        return 0;
    }
    [EasyButtons.Button]
    public void Refresh(Tilemap map) => map.RefreshAllTiles();

    public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
    {
        // Locking the colour keeps the tilemap from overriding the colour chosen here.
        tileData.flags = TileFlags.LockColor;
        tileData.color = Color.white;

        if (Map.main == null)
            return;

        if (resourceTypes != null)
        {
            ResourceType gmresource = Map.main.GetResourceAt(position, GameManager.main.localPlayer.perceptedMap);

            if (resourceTypes.Contains(gmresource))
            {
                SetProductionSprite(position, ref tileData);
                return;
            }
            else
            {
                if (gmresource != null)
                {
                    tileData.sprite = notFoundSprite;
                    return;
                }

                // No resource is perceived here, but the visible map already covers every surveyed
                // type, so the position counts as surveyed and empty.
                if (GameManager.main.localPlayer.perceptedMap.visibleResourceMap.ContainsAll(position,resourceTypes))
                {
                    tileData.sprite = notFoundSprite;
                    return;
                }

                tileData.sprite = notSurveyedSprite;
                return;
            }
        }
        else
        {
            tileData.sprite = null;
        }
    }
}
