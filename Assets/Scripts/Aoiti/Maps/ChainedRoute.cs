using System;
using System.Collections.Generic;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Serialization;
using Aoiti.Trade;
using Aoiti.UnitControl;
using UnityEngine;

namespace Aoiti.Maps
{
	[Serializable]
	public abstract class ChainedRoute : Route
	{
		//Properties
		public List<Waypoint> waypoints = new List<Waypoint>();

		[Serializable]
		public struct RouteStepResult
		{
			public ResourceType bought;
			public ResourceType sold;
			public ResourceType sought;

			public int sellPrice;
			public int buyPrice;
			public int saleTax;

			public bool demanded;
			public bool alreadyProduced;
			public bool boughtFromWarehouse;
			public bool soldToWarehouse;
		}
		public SerializableDictionary<Town, RouteStepResult> tradeResultsLastTurn = new SerializableDictionary<Town, RouteStepResult>();

		public Recruit merchant;
		public ResourceType carriage;

		public int runTime = 0;

		public int netEarningsLastUpdate = 0;
		public int runcostLastUpdate = 0;

		public int totalEarnings = 0;


		//Methods
		protected ChainedRoute(int vessels, int wagons) : base(vessels, wagons) { }

		/// <summary>
		/// Generate a random unique key ID as a Vector2Int with random number based on Datetime and random.range in int.
		/// </summary>
		/// <returns></returns>
		[Obsolete]
		public static Vector2Int GenerateUniqueId()
		{
			int timestamp = (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond);
			int randomPart = UnityEngine.Random.Range(100000000, 999999999);
			return new Vector2Int(timestamp, randomPart);
		}

		public static ChainedRoute GetFromRecruit(Recruit recruit)
		{
			return GameManager.main.tradeManager.MerchantToChainedRoute.GetValueOrDefault(recruit, null);
		}

		public abstract void CancelRoute();
		public abstract bool Contains(Town town);
		public abstract bool HasPathTo(Town nextPausableTown, out float seaCost, out float landCost);
		//Meta : We run the route and return the results for AI to take decision
		public abstract void RunRoute(bool applyRoute, out int runingCost, out int netEarningsForRoute, out Dictionary<Town, ChainedRoute.RouteStepResult> routeResults);
		public abstract void AddTown(Town town, ResourceType resource);
		public abstract void StopAt(Town town, out List<Waypoint> excluded);

		/// <summary>
		/// The waypoints a merchants needs to get to in a specific order.
		/// Order is contained in the index. Resource is contained in resource.
		/// </summary>
		[Serializable]
		public struct Waypoint
		{
			public Town town;
			public ResourceType resource;
			public Waypoint(Town town, ResourceType resource)
			{
				this.resource = resource;
				this.town = town;
			}
		}
	}
}
