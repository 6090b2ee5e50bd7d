/*
 * Defines the flag animation states and a sprite collection asset keyed by them.
 */
using UnityEngine;

namespace Aoiti.Animations
{
	public enum FlagState
	{
		GoodMorale, LowMorale, Retreating, Static
	}

    [CreateAssetMenu(fileName = "flagAnimations", menuName = "GameCore/Animation/Flag sprite collection")]
	public class FlagSpriteCollection : SpriteCollection<FlagState>
	{
	}
}
