/*
 * A city tile whose sprite and animation depend on the climate that Map.main reports for the cell.
 * Each climate maps to an array of variants, and a cell picks its variant by |x+y| modulo the
 * array length. Without Map.main, GetTileData falls back to the temperate sprites, while
 * GetTileAnimationData returns false. The two nested storage classes are concrete types for the
 * serialized dictionaries' array values.
 */
using Aoiti.Maps;
using UnityEngine;
using UnityEngine.Tilemaps;
using System;

namespace Aoiti.Maps
{
public class cityTile : improvementTileBase
{
    /// <summary>
    /// A concrete non-generic subclass that gives the serialized dictionary a type to store array
    /// values in.
    /// </summary>
    [Serializable]
    [Tooltip("cold,temperate and hot tiles")]
    public class tileAnimCollection : SerializableDictionary.Storage<TileAnimation[]> { }
    [Serializable]
    public class tileSpriteCollection : SerializableDictionary.Storage<Sprite[]> { }

    
    /// <summary>
    /// Every array must be non-empty, since the variant index is taken modulo its length.
    /// </summary>
    public SerializableDictionary<Climate_enum, TileAnimation[], tileAnimCollection> climateAnimations;
    public SerializableDictionary<Climate_enum, Sprite[],tileSpriteCollection> climateSprites;

    /// <summary>
    /// When the climate has no entry, the sprite the caller passed in is kept. E.g. cell (4,-7)
    /// with 2 sprites: |-3| = 3, and 3 % 2 gives index 1.
    /// </summary>
    public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
    {

        if (Map.main != null && climateSprites != null)
        {
            switch (Map.main.GetClimateAt(position))
            {
                case Climate_enum.cold:
                    {
                        if (climateSprites.ContainsKey(Climate_enum.cold))
                        {
                            tileData.sprite = climateSprites[Climate_enum.cold][(Mathf.Abs(position.x + position.y)) % climateSprites[Climate_enum.cold].Length];
                        }

                            break;
                    }
                case Climate_enum.temperate:
                    {
                        if (climateSprites.ContainsKey(Climate_enum.temperate))
                        {
                            tileData.sprite = climateSprites[Climate_enum.temperate][(Mathf.Abs(position.x + position.y)) % climateSprites[Climate_enum.temperate].Length];
                        }

                            break;
                    }
                case Climate_enum.hot:
                    {
                        if (climateSprites.ContainsKey(Climate_enum.hot))
                        {
                            tileData.sprite = climateSprites[Climate_enum.hot][(Mathf.Abs(position.x + position.y)) % climateSprites[Climate_enum.hot].Length];
                        }

                        break;

                    }
            }
        }
        else if (climateSprites != null && climateSprites.ContainsKey(Climate_enum.temperate))
        {
            tileData.sprite = climateSprites[Climate_enum.temperate][(Mathf.Abs(position.x + position.y)) % climateSprites[Climate_enum.temperate].Length];
        }


    }

    /// <summary>
    /// Copies one whole animation per cell, with no extra delay frames. The start time x+y staggers
    /// cells.
    /// </summary>
    public override bool GetTileAnimationData(Vector3Int position, ITilemap tilemap, ref TileAnimationData tileAnimationData)
    {
        if (Map.main != null && climateAnimations != null)
        {
            switch (Map.main.GetClimateAt(position))
            {
                case Climate_enum.cold:
                    {
                        if (climateAnimations.ContainsKey(Climate_enum.cold))
                        {
                            tileAnimationData.animatedSprites = climateAnimations[Climate_enum.cold][(Mathf.Abs(position.x + position.y)) % climateAnimations[Climate_enum.cold].Length].sprites;
                            tileAnimationData.animationSpeed = climateAnimations[Climate_enum.cold][(Mathf.Abs(position.x + position.y)) % climateAnimations[Climate_enum.cold].Length].speed;
                            tileAnimationData.animationStartTime = position.x + position.y;
                            tileAnimationData.flags = climateAnimations[Climate_enum.cold][(Mathf.Abs(position.x + position.y)) % climateAnimations[Climate_enum.cold].Length].flags;
                        }

                        break;
                    }
                case Climate_enum.temperate:
                    {
                        if (climateAnimations.ContainsKey(Climate_enum.temperate))
                        {
                            tileAnimationData.animatedSprites = climateAnimations[Climate_enum.temperate][(Mathf.Abs(position.x + position.y)) % climateAnimations[Climate_enum.temperate].Length].sprites;
                            tileAnimationData.animationSpeed = climateAnimations[Climate_enum.temperate][(Mathf.Abs(position.x + position.y)) % climateAnimations[Climate_enum.temperate].Length].speed;
                            tileAnimationData.animationStartTime = position.x + position.y;
                            tileAnimationData.flags = climateAnimations[Climate_enum.temperate][(Mathf.Abs(position.x + position.y)) % climateAnimations[Climate_enum.temperate].Length].flags;
                        }

                        break;
                    }
                case Climate_enum.hot:
                    {
                        if (climateAnimations.ContainsKey(Climate_enum.hot))
                        {
                            tileAnimationData.animatedSprites = climateAnimations[Climate_enum.hot][(Mathf.Abs(position.x + position.y)) % climateAnimations[Climate_enum.hot].Length].sprites;
                            tileAnimationData.animationSpeed = climateAnimations[Climate_enum.hot][(Mathf.Abs(position.x + position.y)) % climateAnimations[Climate_enum.hot].Length].speed;
                            tileAnimationData.animationStartTime = position.x + position.y;
                            tileAnimationData.flags = climateAnimations[Climate_enum.hot][(Mathf.Abs(position.x + position.y)) % climateAnimations[Climate_enum.hot].Length].flags;
                        }

                            break;
                    }
                // Climates other than the three listed report no animation.
                default: { return false; }
            }

            // Returns true even when the cell's climate has no entry, leaving the animation data
            // as passed in.
            return true;


        }
        else
        {
            return false;
        }

        
    }
}
}
