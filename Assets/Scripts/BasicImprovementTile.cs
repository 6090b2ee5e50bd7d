/*
 * A tile asset that keeps the base improvement tile's behaviour unchanged and adds a menu entry
 * for creating it.
 */
using UnityEngine;
using Aoiti.Maps;
using Aoiti.RandomNumberGeneratorAoiti;
using UnityEngine.Tilemaps;

[CreateAssetMenu(menuName = "GameCore/Tiles/new Basic Improvement Tile")]
public class BasicImprovementTile : improvementTileBase
{
	public override void GetTileData(Vector3Int position, UnityEngine.Tilemaps.ITilemap tilemap, ref UnityEngine.Tilemaps.TileData tileData)
	{
		base.GetTileData(position, tilemap, ref tileData);
	}
}
