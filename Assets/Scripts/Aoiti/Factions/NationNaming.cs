/*
 * Declares a score-contribution contract and a pair of noun and adjective forms for naming a
 * nation.
 */
using Aoiti.Diplomacy;
using Aoiti.Parties;
using EasyButtons;
using UnityEngine;

namespace Aoiti.Factions
{
	//reputation changes through the game.
	public interface IScoreContributor
	{
		int scoreContribution { get; }
	}

	[System.Serializable]
	public struct NationNaming
	{
		public string noun;
		public string adjective;
	}
}
