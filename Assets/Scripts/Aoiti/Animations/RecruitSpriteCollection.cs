/*
 * A sprite collection asset whose animations are keyed by RecruitAction.
 */
using UnityEngine;
using Aoiti.Parties;

namespace Aoiti.Animations
{
	[CreateAssetMenu(menuName = "GameCore/Animation/Recruit sprite collection")]
	public class RecruitSpriteCollection : SpriteCollection<RecruitAction>
	{
	}
}
