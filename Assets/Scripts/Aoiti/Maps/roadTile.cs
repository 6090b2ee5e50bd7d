/*
 * Road rule tile that connects to any roadTile neighbour and decides whether a road can go in a
 * cell. IsSuitable checks in order that the cell lacks this same road, is land, and that neither
 * the cell nor any neighbour holding this road would exceed the connection limit; the first
 * failure sets failreason and returns false.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using S3L;
using Aoiti.Industry;
using System.Linq;
using PrivaDex;

namespace Aoiti.Maps
{
	[System.Serializable]
	public class roadTile : AnimatedRuleTile
	{
		public int movementBonus;
		public SerializableDictionary<ResourceType, int> requirements = new SerializableDictionary<ResourceType, int>();

		public int maxNumberOfNeighbouringConnections = 3;
		public List<ResourceType> revealedResources = new List<ResourceType>();

		public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
		{
			base.GetTileData(position, tilemap, ref tileData);
		}

		public bool IsSuitable(Vector3Int cell, out SmartString failreason, int overrideMaxConnectionOffset = 0)
		{
			if(Map.main.GetRoadTile(cell) == this)
			{
				failreason = new SmartString("Already has road");
				return false;
			}

			if (!Map.main.IsLand(cell))
			{
				failreason = new SmartString("Cannot build road on water");
				return false;
			}

			// A new road adds one connection to each neighbouring road, so a neighbour already at
			// the limit also blocks it; e.g. limit 3 with offset 1 rejects at 4 same-road
			// neighbours.
			if(GetNeighbouringRoadConnections(cell) >= maxNumberOfNeighbouringConnections + overrideMaxConnectionOffset || cell.Neighbours().Any(x => Map.main.GetRoadTile(x) == this && GetNeighbouringRoadConnections(x) >= maxNumberOfNeighbouringConnections + overrideMaxConnectionOffset))
			{
				failreason = new SmartString("Too many connecting roads");
				return false;
			}

			failreason = null;
			return true;
		}

		private int GetNeighbouringRoadConnections(Vector3Int cell)
		{
			return cell.Neighbours().Count(c => Map.main.GetRoadTile(c) == this);
		}

		/// <summary>
		/// Any roadTile, not only this asset, counts as a matching neighbour here.
		/// </summary>
		protected override int ConditionCheck(TileBase tb, bool cond)
		{
			if (cond)
			{
				//If right, we need to accept our tiles.
				if (tb is roadTile)
				{
					return 1;
				}
				else
				{
					return 0;

				}
			}
			else if(tb is roadTile)
			{
				return 0;
			}

			return 1;
		}
	}
}
