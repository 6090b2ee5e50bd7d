using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Extension methods that game files call whatever their usings, so they live in the global namespace.
/// Being global, they are found before same-named ones that a file imports at file level (System.Linq's Shuffle,
/// PrivaDex.SKLoc.FirstOrNot); LINQ's Except still serves calls that pass a collection.
/// Random picks go through UnityEngine.Random, so Random.InitState seeds them.
/// </summary>
public static class AoitiExtensions {

	#region Collections
	/// <summary>
	/// Finds the first item that matches. Returns false (and default) when there is none.
	/// </summary>
	public static bool FirstOrNot<T>(this IEnumerable<T> source, Func<T, bool> predicate, out T found) {
		foreach (T item in source) {
			if (predicate(item)) {
				found = item;
				return true;
			}
		}
		found = default;
		return false;
	}

	/// <summary>
	/// Gets the first item. Returns false (and default) when the collection is empty.
	/// </summary>
	public static bool FirstOrNot<T>(this IEnumerable<T> source, out T found) {
		foreach (T item in source) {
			found = item;
			return true;
		}
		found = default;
		return false;
	}

	/// <summary>
	/// Gets the first item that is a T (e.g. the first HealAbility among a recruit's abilities). Returns false (and default) when there is none.
	/// </summary>
	public static bool FirstOrNot<T>(this IEnumerable source, out T found) {
		foreach (object item in source) {
			if (item is T t) {
				found = t;
				return true;
			}
		}
		found = default;
		return false;
	}

	/// <summary>
	/// A random item of the collection, default when it is empty.
	/// </summary>
	public static T GetRandomItem<T>(this IEnumerable<T> source) {
		IList<T> items = source as IList<T> ?? source.ToList();
		if (items.Count == 0) return default;
		return items[Random.Range(0, items.Count)];
	}

	/// <summary>
	/// The items in a random order.
	/// </summary>
	public static IEnumerable<T> Shuffle<T>(this IEnumerable<T> source) {
		List<T> items = source.ToList();
		for (int i = items.Count - 1; i > 0; i--) {
			int j = Random.Range(0, i + 1);
			(items[i], items[j]) = (items[j], items[i]);
		}
		return items;
	}

	/// <summary>
	/// The items other than this one.
	/// </summary>
	public static IEnumerable<T> Except<T>(this IEnumerable<T> source, T item) {
		return source.Where(x => !EqualityComparer<T>.Default.Equals(x, item));
	}

	/// <summary>
	/// The list read from the given index to its end, then from its start: Reorder(2) of [a,b,c,d] is [c,d,a,b].
	/// </summary>
	public static IEnumerable<T> Reorder<T>(this List<T> list, int startIndex) {
		if (list.Count == 0) return list;
		int start = ((startIndex % list.Count) + list.Count) % list.Count;
		return list.Skip(start).Concat(list.Take(start));
	}

	public static void AddRange<T>(this HashSet<T> set, IEnumerable<T> items) {
		set.UnionWith(items);
	}

	/// <summary>
	/// A copy of the array with the item added at its end.
	/// </summary>
	public static T[] AddtoArray<T>(this T[] array, T item) {
		T[] result = new T[array.Length + 1];
		array.CopyTo(result, 0);
		result[array.Length] = item;
		return result;
	}

	/// <summary>
	/// A copy of the array without any occurrence of the item.
	/// </summary>
	public static T[] RemoveAll<T>(this T[] array, T item) {
		return array.Where(x => !EqualityComparer<T>.Default.Equals(x, item)).ToArray();
	}

	/// <summary>
	/// The items' own texts joined with the separator.
	/// </summary>
	public static string DeepToString<T>(this IEnumerable<T> source, string separator = ", ") {
		return string.Join(separator, source);
	}
	#endregion

	#region Numbers
	/// <summary>
	/// Maps the value from the range [fromMin, fromMax] to [toMin, toMax], optionally clamped into the target range.
	/// </summary>
	public static float Remap(this float value, float fromMin, float fromMax, float toMin, float toMax, bool clamp = false) {
		float t = fromMax != fromMin ? (value - fromMin) / (fromMax - fromMin) : 0f;
		if (clamp) t = Mathf.Clamp01(t);
		return toMin + (toMax - toMin) * t;
	}

	public static bool InBetweenOrEqual(this float value, float min, float max) {
		return value >= min && value <= max;
	}

	/// <param name="range">x is the minimum, y the maximum</param>
	public static bool InBetweenOrEqual(this float value, Vector2 range) {
		return value.InBetweenOrEqual(range.x, range.y);
	}

	/// <param name="range">x is the minimum, y the maximum</param>
	public static bool InBetweenOrEqual(this float value, Vector2Int range) {
		return value.InBetweenOrEqual(range.x, range.y);
	}

	/// <summary>
	/// The value as a short text: 950 is "950", 1520 is "1.5K".
	/// </summary>
	public static string RoundToKs(this float value) {
		if (Mathf.Abs(value) < 1000f) return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
		return (value / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + "K";
	}
	#endregion

	#region Vectors and colours
	/// <summary>
	/// The vector on the plane of the given z.
	/// </summary>
	public static Vector3 flatten(this Vector3 vector, float z = 0f) {
		vector.z = z;
		return vector;
	}

	/// <summary>
	/// The cell on the layer of the given z.
	/// </summary>
	public static Vector3Int flatten(this Vector3Int vector, int z = 0) {
		vector.z = z;
		return vector;
	}

	public static Vector2 flattenToV2(this Vector3 vector) {
		return new Vector2(vector.x, vector.y);
	}

	public static Vector2Int flattenToV2Int(this Vector3Int vector) {
		return new Vector2Int(vector.x, vector.y);
	}

	public static Vector3 ToVector3(this Vector2 vector) {
		return new Vector3(vector.x, vector.y, 0f);
	}

	/// <summary>
	/// Whether the two colours are the same, ignoring alpha.
	/// </summary>
	public static bool CompareRGB(this Color32 color, Color32 other) {
		return color.r == other.r && color.g == other.g && color.b == other.b;
	}
	#endregion

	#region Components
	/// <summary>
	/// Fills results with the T components on the component's direct children (not on itself, not deeper), like GetComponentsInChildren.
	/// </summary>
	public static void GetComponentsInImmediateChildren<T>(this Component component, bool includeInactive, List<T> results) {
		results.Clear();
		Transform parent = component.transform;
		for (int i = 0; i < parent.childCount; i++) {
			Transform child = parent.GetChild(i);
			if (includeInactive || child.gameObject.activeInHierarchy)
				results.AddRange(child.GetComponents<T>());
		}
	}

	public static List<T> GetComponentsInImmediateChildren<T>(this Component component, bool includeInactive) {
		List<T> results = new List<T>();
		component.GetComponentsInImmediateChildren(includeInactive, results);
		return results;
	}

	/// <summary>
	/// Takes the next object of the pool into item (the ref form of goPool.Get(out T)).
	/// </summary>
	public static void Get<T>(this Aoiti.goPool<T> pool, ref T item) where T : Component {
		item = pool.Get();
	}
	#endregion
}
