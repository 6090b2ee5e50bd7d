/*
 * Terrain classification enums, most of them bit flags so several values can combine. TileRule
 * pairs a tile's six-direction neighbour-connection pattern with its sprite and animation.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using Aoiti.Parties;
using Sirenix.OdinInspector;
using UnityEngine.Events;
using Sirenix.Serialization;
using CoreExtentions;

namespace Aoiti.Maps
{
	[System.Flags, System.Serializable]
	public enum Climate_enum { hot = 1 << 0, temperate = 1 << 1, cold = 1 << 2 } //Latitude, etc.

	/// <summary>
	/// Each member is its own bit, with undefined at 1&lt;&lt;7 and tropical at 1&lt;&lt;8, so sets
	/// of subclimates combine with |.
	/// </summary>
	[System.Flags, System.Serializable]
	public enum SubClimate_enum { undefined=1<<7, arctic = 1 << 0, tundra = 1 << 1, coolTemperate = 1 << 2, warmTemperate = 1 << 3, steppe = 1 << 4, semiarid = 1 << 5, desert = 1 << 6, tropical = 1 << 8} //relative attributes within a climate.

	[System.Flags, System.Serializable]
	public enum TopologyType_enum { sea = 1 << 0, flatland = 1 << 1, hill = 1 << 2, mountain = 1 << 3 }
	/// <summary>
	/// Not a flags enum, so each value names exactly one class.
	/// </summary>
	public enum GeneratedTerrainClass { Flatland, Hill, Mountain }
	/// <summary>
	/// none is 0, so it marks the absence of every bit, and HasFlag(none) is true for any value.
	/// </summary>
	[System.Flags]
	public enum enum_RiverType { none = 0, delta = 1 << 0, river = 1 << 1, marsh = 1 << 2}

	[System.Serializable]
	public struct TileRule
	{
		/// <summary>
		/// One connection flag for each of six neighbour directions.
		/// </summary>
		public bool eastConnected;
		public bool northeastConnected;
		public bool southeastConnected;
		public bool westConnected;
		public bool southwestConnected;
		public bool northwestConnected;

		public TileAnimation animation;
		public Sprite sprite;
	}
}
