using System;
using UnityEngine;

namespace Aoiti.Animations
{
	// This is basically a struct but made on a class.
	[Serializable]
	public class SpriteAnim
	{
		[Serializable]
		public struct Frame
		{
			public Sprite sprite;
			public float frameTime;
			public float frameTimeDeviation;
			public string FXevent;
		}

		// The animation may be looping or single looping
		public bool looping;
		// Each frame in an animation contains preferences defined in Frame structure
		public Frame[] frames;

		public SpriteAnim()
		{
			frames = new Frame[0];
		}
	}
}
