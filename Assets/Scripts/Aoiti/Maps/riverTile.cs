/*
 * River rule tile with a movement cost and river type, whose rule matching treats only tiles in
 * connectableTiles as river neighbours.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using System.Linq;

namespace Aoiti.Maps
{
	[System.Serializable]
	public class riverTile : AnimatedRuleTile
	{
		public int movementCost = 0;
		public enum_RiverType riverType;

		public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
		{
			base.GetTileData(position, tilemap, ref tileData);
		}

		/// <summary>
		/// Returns 1 when a neighbour's membership in connectableTiles matches the rule's
		/// expectation cond, otherwise 0.
		/// </summary>
		protected override int ConditionCheck(TileBase tb, bool cond)
		{
			if (cond)
			{
				//If right, we need to accept our tiles.
				if (connectableTiles.Contains(tb))
				{
					return 1;
				}
				else
				{
					return 0;

				}
			}
			else if(connectableTiles.Contains(tb))
			{
				return 0;
			}

			return 1;
		}
	}
}
