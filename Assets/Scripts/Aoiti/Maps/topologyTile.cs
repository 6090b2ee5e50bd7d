/*
 * Rule tile carrying a cell's terrain properties: land flag, climate and topology classes,
 * movement, defense and landing values, disguisability, minimap colour and a definition string.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using HexasphereGrid;
using EasyButtons;

namespace Aoiti.Maps
{
	public class topologyTile : AnimatedRuleTile
	{
		[Header("-----Topology related settings------")]
		public bool isLand = false;
		public Climate_enum climate;
		public TopologyType_enum topologyType;
		public SubClimate_enum subClimate;

		public bool isTraversable = false;
		public int baseMovementCost = 0;
		public int baseDefenseBonus = 0;
		public int landingCost = 0;
		[Range(0, 1)] public float baseDisguisibility = 0;

		public Color minimapColor;

		public string definition;
	}
}
