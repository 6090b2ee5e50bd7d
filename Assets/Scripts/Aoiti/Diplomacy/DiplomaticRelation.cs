/*
 * Relation kinds between factions. Diplomatic values rise from AtWar -1 to Alliance 3, and trade
 * values reach int.MaxValue for Boycott.
 */
using UnityEngine;
using Aoiti.Factions;


namespace Aoiti.Diplomacy
{
	/// <summary>
	/// Between factions
	/// </summary>
	[System.Serializable]
	public enum DiplomaticRelation
	{
		AtWar=-1, Neutral=0, AtPeace=1, DefensivePact=2, Alliance=3, Self=4
	}

	/// <summary>
	/// Between factions
	/// </summary>
	[System.Serializable]
	public enum TradeRelation
	{
		Unregulated=0, Subsidized=-10, Regulated=10, HeavilyRegulated=25, Boycott=int.MaxValue
	}
}
