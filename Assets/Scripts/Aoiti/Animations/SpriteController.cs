/*
 * Plays one animation from a SpriteCollection, keyed by currentAction. That key starts as
 * default(T) and must exist in the collection, or the indexer throws. Each TimeStep adds scaled
 * time to stepProgress and moves on once the current frame's frameTime plus a random deviation is
 * exceeded. It returns the sprite, the frame's FX event and whether a new frame was just entered.
 */
using System;
using UnityEngine;

namespace Aoiti.Animations
{
	[Serializable]
	public partial class SpriteController<T>
	{
		/// <summary>
		/// Scaled time spent on the current frame; reset to 0 whenever the frame changes.
		/// </summary>
		private float stepProgress;
		private int currentFrame;
		public int cframe { get { return currentFrame; } }

		private T _currentAction = default;
		public T currentAction
		{
			get
			{
				return _currentAction;
			}
			set
			{
				SwitchAnim(value);
			}
		}
		/// <summary>
		/// Random offset added to the current frame's frameTime; redrawn every time TimeStep passes
		/// a frame boundary.
		/// </summary>
		public float deviation;
		public SpriteCollection<T> myCollection;
		public float speed = 1;
		public int loopCount { get; private set; }

		public SpriteController(SpriteCollection<T> collection)
		{
			this.myCollection = collection;
		}

		public void SetFrame(int frameNo)
		{
			// Frame numbers at or past the frame count are ignored, and stepProgress is left as it
			// is.
			if (frameNo < myCollection[currentAction].frames.Length)
				currentFrame = frameNo;
		}

		public void RandomizeCurrentFrame()
		{
			// The integer Range excludes its maximum, so the frame falls in 0..Length-1.
			currentFrame = UnityEngine.Random.Range(0, myCollection[currentAction].frames.Length);
		}

		public bool SwitchAnim(T action, out Sprite newSprite, int startFrame = 0)
		{
			if (SwitchAnim(action, startFrame))
			{
				newSprite = myCollection[currentAction].frames[currentFrame].sprite;
				return true;
			}

			newSprite = null;
			return false;
		}

		public Sprite CurrentFrame()
		{
			return myCollection[currentAction].frames[currentFrame].sprite;
		}

		public Sprite NextFrame()
		{
			// Steps one frame without regard to time; a non-looping animation stays on its last
			// frame.
			if (currentFrame == myCollection[currentAction].frames.Length - 1)
			{
				if (myCollection[currentAction].looping)
				{
					currentFrame = 0;
					stepProgress = 0;
				}
			}
			else
			{
				stepProgress = 0;
				currentFrame++;
			}
			return myCollection[currentAction].frames[currentFrame].sprite;
		}
		private float RandomStepProgressOffset(SpriteAnim.Frame frame)
		{
			// A deviation of zero skips the random draw, so the frame time stays exact.
			if(frame.frameTimeDeviation == 0) return 0;
			return UnityEngine.Random.Range(-frame.frameTimeDeviation,frame.frameTimeDeviation);
		}
		
		public (Sprite, string, bool) TimeStep()
		{
			// Example: deltaTime 0.02 at speed 0.5 adds 0.01.
			stepProgress += Time.deltaTime * speed;
			
			bool hasEventTriggered = false;
			
			// Example: frameTime 0.1 with deviation -0.02 switches once progress passes 0.08.
			if (stepProgress > myCollection[currentAction].frames[currentFrame].frameTime + deviation)
			{
				if (currentFrame == myCollection[currentAction].frames.Length - 1)
				{
					if (myCollection[currentAction].looping)
					{
						currentFrame = 0;
						stepProgress = 0;
						hasEventTriggered = true;
					}
					// A non-looping animation keeps its progress at the last frame, so loopCount
					// then grows on every later call.
					loopCount += 1;
				}
				else
				{
					stepProgress = 0;
					currentFrame++;
					// The flag is true only on entering a frame, so callers can fire FXevent once
					// per frame.
					hasEventTriggered = true;
				}
				deviation = RandomStepProgressOffset(myCollection[currentAction].frames[currentFrame]);	
			}
			
			return (myCollection[currentAction].frames[currentFrame].sprite, myCollection[currentAction].frames[currentFrame].FXevent, hasEventTriggered);
		}
	}
}
