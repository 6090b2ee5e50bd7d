using System.Collections.Generic;
using UnityEngine;
using Aoiti.Industry;

namespace Aoiti.Parties
{
	/// <summary>
	/// Trains a recruit of the input type into the output type, for a cost in gold and resources.
	/// An input type of null takes no recruit.
	/// </summary>
	[CreateAssetMenu(menuName = "GameCore/new Recruitment")]
	public class Recruitment : ScriptableObject
	{
		public RecruitType inputRecruitType;
		public RecruitType outputRecruitType;
		public List<ResourceType> inputs = new List<ResourceType>();
		public int cost;
	}
}
