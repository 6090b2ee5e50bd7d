/*
 * Stores trade-route settings and the merchants that own routes, and animates markers along town
 * logistics paths and trade routes. A coroutine calls Step every 0.02 seconds, and the phaser lets
 * only some of those calls through. Each call that passes moves a shared phase forward, rebuilds
 * all markers from the sprite pool, and picks wagon or vessel art and fog shading for each marker.
 */
using System.Collections.Generic;

using System.Collections;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Maps;

using Aoiti.Pathfinding;
using UnityEngine.Tilemaps;

#pragma warning disable 0108
namespace Aoiti.Maps
{
	[System.Serializable]
	public class TradeRoutesManager
	{

		public float SEA_COST_PER_VESSEL = 100, LAND_COST_PER_WAGON = 50;
		public bool SellOnlyIfDemanded = true;
		public bool SellInCapitalOnlyIfDemanded = true;

		public Aoiti.Diplomacy.TradeRelation MIN_TRADE_RELATION_REQUIRED =
			Aoiti.Diplomacy.TradeRelation.HeavilyRegulated;

		public float goldCostPerLandCost = 0.1f, goldCostPerSeaCost = 0.1f;
		public float nonDemandedSalePriceToCostRatio = 1f, demandedSalePriceToCostRatio = 1.25f,
			producedSalePriceToCostRatio = 0.8f;

		public SerializableHashSet<Recruit> merchantsWithRoutes = new SerializableHashSet<Recruit>();

		/// <summary>
		/// Yields one ChainedRoute per merchant through ChainedRoute.GetFromRecruit; the indexer
		/// uses the same lookup.
		/// </summary>
		public IEnumerator<ChainedRoute> GetEnumerator()
		{
			foreach(var x in merchantsWithRoutes)
				yield return ChainedRoute.GetFromRecruit(x);
		}

		public ChainedRoute this[Recruit key] => ChainedRoute.GetFromRecruit(key);
	}

	public class TraderoutesDrawer : MonoBehaviour
	{
		[SerializeField] routeTilePhaser animPhase = new routeTilePhaser();
		[SerializeField] float spiralRadius = 0.01f;
		[SerializeField] Vector3 transformOffset = Vector3.zero;
		[SerializeField] SpriteRenderer referenceVessel;
		goPool<SpriteRenderer> pool;
		[SerializeField] Sprite[] vesselTiles, wagonTiles;
		[SerializeField] float shademodifier;

		void Start()
		{
			Matrix4x4 rtsTransform = Matrix4x4.identity;
			pool = new goPool<SpriteRenderer>(referenceVessel.gameObject, 30);

			StartCoroutine(ExecuteTradeRoutes());
		}



		IEnumerator ExecuteTradeRoutes()
		{
			while(true)
			{
				yield return new WaitForSeconds(0.02f);
				Step();
			}
		}

		void Step()
		{
			if(!animPhase.Next())
				return;

			Vector3 spiralLerp = spiralRadius * Vector3.SlerpUnclamped(Vector3.right, Vector3.up, animPhase.phase * 4);
			bool isHalfway = animPhase.IsPastHalfWay();

			// Markers are rebuilt each step, so old sprites are hidden and the pool cleared before
			// new ones are taken.
			pool.activeObjects.ForEach(obj => obj.gameObject.SetActive(false));
			pool.Clear();

			var m_towns = Town.allTowns;
			foreach(Town t in m_towns.Values)
			{
				if(t != null)
				{
					var l = t.logistics;
					if(l.level > 0 && !l.isBlockadedSinceLastUpdate && l.pathSinceLastUpdate != null)
					{
						for(int i = l.pathSinceLastUpdate.Count - 1; i > 0; i--)
						{
							// With frequency 3, offset 0 draws cells 3, 6, 9 and offset 1 draws
							// cells 1, 4, 7, so the drawn cells shift each phase cycle; cell 0 is
							// never drawn because it has no previous cell.
							if((i - animPhase.currentFreqAddition) % animPhase.frequency != 0)
								continue;
							AnimateStep(spiralLerp, isHalfway, l, i);
						}
					}
				}
			}

			foreach(var route in GameManager.main.tradeManager)
			{
				// Smuggling chained routes, blockaded routes and routes without a stored path are
				// skipped.
				if(!(route is ChainedTradeRoute ctr && ctr.isSmuggling) && !route.isBlockadedSinceLastUpdate && route.pathSinceLastUpdate != null)
				{
					for(int i = route.pathSinceLastUpdate.Count - 1; i > 0; i--)
					{
						if((i - animPhase.currentFreqAddition) % animPhase.frequency != 0)
							continue;
						AnimateStep(spiralLerp, isHalfway, route, i);
					}
				}
			}
		}
		void AnimateStep(Vector3 spiralLerp, bool isHalfway, Route route, int i)
		{
			var currentStep = route.pathSinceLastUpdate[i];

			var currentPosition = currentStep.CellToCellCenter();

			if(!currentPosition.WorldToRelativePositionOnScreen().IsInView())
				return;

			var previousStep = route.pathSinceLastUpdate[i - 1];
			// The position of the previous cell in the current cell's neighbour list indexes both
			// sprite arrays, so vesselTiles and wagonTiles must follow that neighbour order.
			int index = System.Array.IndexOf(currentStep.Neighbours(true), previousStep);
			var previousposition = previousStep.CellToCellCenter();

			// Before halfway the marker uses the terrain of the cell it leaves, and after halfway
			// the cell it enters; the same cell drives the fog lookup.
			Vector3Int cell = (isHalfway) ? currentStep : previousStep;
			bool isOneOverGround = Map.main.IsLand(cell);
			Vector3 position = Vector3.Lerp(previousposition, currentPosition, animPhase.phase) + spiralLerp;

			SpriteRenderer sr = pool.Get();
			sr.transform.position = position + transformOffset;
			sr.gameObject.SetActive(true);
			if(isOneOverGround)
				sr.sprite = wagonTiles[index];
			else
				sr.sprite = vesselTiles[index];
			float color = shademodifier;
			// A cell missing from the fog map counts as 1 and is subtracted from shademodifier.
			float f = GameManager.main.localPlayer.perceptedMap.FOWMap.GetValueOrDefault(cell, 1);
			color -= f;
			color = color.Remap(0, 1, 0, 0.5f);
			sr.color = new Color(color, color, color, 1);
		}

		[System.Serializable]
		public class routeTilePhaser
		{
			public float phase;
			[SerializeField] int steptime;
			public int currentFreqAddition;

			/// <summary>
			/// Returns true on one call in TotalStepCount, which is every 10 calls or about 0.2
			/// seconds with defaults. Once phase passes lowerLimit, including the initial 0, it
			/// restarts at upperLimit and currentFreqAddition advances, wrapping at frequency.
			/// </summary>
			public bool Next()
			{
				steptime++;
				if(steptime < TotalStepCount)
					return false;
				steptime = 0;
				phase += phaseIncrement;
				if(phase > lowerLimit)
				{
					phase = upperLimit;
					currentFreqAddition++;
					if(currentFreqAddition >= frequency)
					{
						currentFreqAddition = 0;
					}
				}
				return true;
			}
			[SerializeField] float upperLimit = -2, halfway = -1.5f, lowerLimit = -1;

			public int frequency = 3; // draw 1 in 3 tiles
			[SerializeField] int TotalStepCount = 10;
			[SerializeField] float phaseIncrement = 0.01f;

			public bool IsPastHalfWay()
			{
				return phase > halfway;
			}
		}
	}
}
