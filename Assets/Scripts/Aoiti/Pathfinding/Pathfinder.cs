using System;
using System.Collections.Generic;

namespace Aoiti.Pathfinding
{
	/// <summary>
	/// Searches over nodes whose neighbours and step costs come from GetNeighboursAndStepCosts:
	/// cost fields (Dijkstra up to a cost), paths (A*) and path fields toward the closest of several nodes (A*).
	/// A search gives up after expanding Patience nodes.
	/// </summary>
	public class Pathfinder<T>
	{
		/// <summary>
		/// The nodes one step away from a node, with the cost of stepping from the node into each.
		/// </summary>
		public Func<T, Dictionary<T, float>> GetNeighboursAndStepCosts;
		/// <summary>
		/// The estimated cost from a node to another; guides the A* searches (none: plain Dijkstra).
		/// </summary>
		public Func<T, T, float> GetHeuristicDistance;
		/// <summary>
		/// The most nodes a search expands before it gives up.
		/// </summary>
		public int Patience = 1000;

		/// <summary>
		/// Fills costField with the cheapest cost from start to every node that costs at most maxCost.
		/// Nodes already in costField are further starting nodes, at the cost they hold; start costs 0.
		/// </summary>
		public void GenerateCostFieldFrom(T start, float maxCost, ref Dictionary<T, float> costField)
		{
			costField ??= new Dictionary<T, float>();
			costField[start] = 0;

			var open = new PriorityQueue<T, float>();
			foreach (var seed in costField)
				open.Enqueue(seed.Key, seed.Value);

			var expanded = new HashSet<T>();
			while (expanded.Count < Patience && open.TryDequeue(out T node, out float cost))
			{
				if (cost > costField[node] || !expanded.Add(node))
					continue;
				foreach (var step in GetNeighboursAndStepCosts(node))
				{
					float stepCost = cost + step.Value;
					if (stepCost > maxCost || (costField.TryGetValue(step.Key, out float known) && known <= stepCost))
						continue;
					costField[step.Key] = stepCost;
					open.Enqueue(step.Key, stepCost);
				}
			}
		}

		/// <summary>
		/// The cheapest path it finds from start to target: path holds the nodes after start up to target,
		/// stepCosts the cost of stepping into each of them. Both are empty when target is not reached.
		/// </summary>
		public bool GeneratePath(T start, T target, out List<T> path, out List<float> stepCosts)
		{
			path = new List<T>();
			stepCosts = new List<float>();
			if (!Search(new T[] { start }, target, out var cameFrom, out var costOfStepInto))
				return false;

			for (T node = target; cameFrom.TryGetValue(node, out T previous); node = previous)
			{
				path.Add(node);
				stepCosts.Add(costOfStepInto[node]);
			}
			path.Reverse();
			stepCosts.Reverse();
			return true;
		}

		/// <summary>
		/// The cheapest path it finds to start from whichever of the targets is closest to it, as a path field:
		/// each node on the path (the closest target first) maps to the next node toward start; start is no key.
		/// The field is empty when start is not reached, or is one of the targets.
		/// </summary>
		public bool GeneratePathFieldToClosest(IEnumerable<T> targets, T start, out Dictionary<T, T> pathField)
		{
			pathField = new Dictionary<T, T>();
			if (!Search(targets, start, out var cameFrom, out _))
				return false;

			for (T node = start; cameFrom.TryGetValue(node, out T previous); node = previous)
				pathField[previous] = node;
			return true;
		}

		/// <summary>
		/// A* from all the sources (each at cost 0) to goal. cameFrom maps each reached node to the node it was reached from,
		/// costOfStepInto to the cost of that last step.
		/// </summary>
		bool Search(IEnumerable<T> sources, T goal, out Dictionary<T, T> cameFrom, out Dictionary<T, float> costOfStepInto)
		{
			cameFrom = new Dictionary<T, T>();
			costOfStepInto = new Dictionary<T, float>();
			var costs = new Dictionary<T, float>();
			var open = new PriorityQueue<T, float>();
			foreach (T source in sources)
			{
				costs[source] = 0;
				open.Enqueue(source, Heuristic(source, goal));
			}

			var closed = new HashSet<T>();
			int expanded = 0;
			while (expanded < Patience && open.TryDequeue(out T node, out _))
			{
				if (EqualityComparer<T>.Default.Equals(node, goal))
					return true;
				if (!closed.Add(node))
					continue;
				expanded++;
				foreach (var step in GetNeighboursAndStepCosts(node))
				{
					float cost = costs[node] + step.Value;
					if (costs.TryGetValue(step.Key, out float known) && known <= cost)
						continue;
					costs[step.Key] = cost;
					cameFrom[step.Key] = node;
					costOfStepInto[step.Key] = step.Value;
					closed.Remove(step.Key); // reached cheaper: expand it again (the heuristic may overestimate)
					open.Enqueue(step.Key, cost + Heuristic(step.Key, goal));
				}
			}
			return false;
		}

		float Heuristic(T from, T to) => GetHeuristicDistance != null ? GetHeuristicDistance(from, to) : 0f;
	}
}
