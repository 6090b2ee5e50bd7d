/*
 * A map site tile that picks a fixed sprite variant, or an animation when one is set, from each
 * cell's coordinates. GetTileData first lets the base tile fill the data and then overrides the
 * sprite. GetTileAnimationData returns true only when the tileAnimation asset has sprites. It
 * starts each cell's animation at a time offset taken from the cell's position.
 */
using Aoiti.Maps;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

//This is a tile for useful sites in the map that you can discover and interract with
[CreateAssetMenu(menuName = "GameCore/Tiles/Discoverable Tile", fileName = "Discoverable Tile")]
public class DiscoverableTile : improvementTileBase
{
	[Header("whether it is a discovered site.")]
	public bool discovered;
	[Header( "Can changed with a discovered variant of the tile.")]
	public bool replaceTile;
	public improvementTileBase tileToReplace;
	public Sprite[] staticSpriteSet;
	public TileAnimation tileAnimation;

	[SerializeField]
	public List<ProbValPair<float, GiftData>> giftsLookupTable;

	public int animationSpeedOverride = -1;

	public override bool GetTileAnimationData(UnityEngine.Vector3Int position, UnityEngine.Tilemaps.ITilemap tilemap, ref UnityEngine.Tilemaps.TileAnimationData tileAnimationData)
	{
		base.GetTileAnimationData(position, tilemap, ref tileAnimationData);
		// If tileAnimation or its sprites is null, the lifted comparison is false, so the tile
		// reports no animation and keeps its static sprite.
		if (tileAnimation?.sprites?.Length > 0 )
		{
			tileAnimationData.animatedSprites = tileAnimation.sprites;
			// Only a positive override replaces the asset speed, so the default -1 and also 0 fall
			// back to tileAnimation.speed.
			tileAnimationData.animationSpeed = (
				animationSpeedOverride > 0
					? animationSpeedOverride
					: tileAnimation.speed
				);
			// Offsetting the start by x + y staggers neighbouring cells. Cells on the same
			// anti-diagonal, such as (1,2) and (2,1), still start together.
			tileAnimationData.animationStartTime = position.x + position.y;
			tileAnimationData.flags = tileAnimation.flags;
			return true;
		}
		else
		{
			return false;
		}
	}

	public override void GetTileData(UnityEngine.Vector3Int position, UnityEngine.Tilemaps.ITilemap tilemap, ref UnityEngine.Tilemaps.TileData tileData)
	{
		base.GetTileData(position, tilemap, ref tileData);
		// Abs is needed because C# % keeps the sign of a negative sum. With 3 sprites, cell (-4,1)
		// gives |-3| % 3 = 0.
		if (staticSpriteSet.Length > 0)
			//Choose a separate variation for each instance of the tile
			tileData.sprite = 
				staticSpriteSet[Mathf.Abs(position.x + position.y) % staticSpriteSet.Length];

	}

	[System.Serializable]
	public struct ProbValPair<T, V>
	{
		public T Probability;
		public V Value;
	}
}
