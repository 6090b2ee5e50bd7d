using UnityEngine;

namespace Aoiti.Animations
{
	public partial class SpriteController<T>
	{
		/// <summary>
		/// Starts the action's animation at the given frame and restarts the loop count. Returns false when the collection has no such animation.
		/// </summary>
		public bool SwitchAnim(T action, int startFrame = 0)
		{
			if (myCollection == null || !myCollection.ContainsKey(action) || myCollection[action].frames.Length == 0)
			{
				return false;
			}
			_currentAction = action;
			currentFrame = Mathf.Clamp(startFrame, 0, myCollection[action].frames.Length - 1);
			stepProgress = 0;
			loopCount = 0;
			deviation = RandomStepProgressOffset(myCollection[action].frames[currentFrame]);
			return true;
		}
	}
}
