/*
 * Serializes a key-to-animation map as two parallel lists, where actions[i] names animations[i].
 * Each mutator keeps the two lists the same length.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aoiti.Animations
{
	public abstract class SpriteCollection <T> : ScriptableObject
	{
		public bool test;

		[SerializeField]
		protected List<T> actions = new ();

		[SerializeField]
		protected List<SpriteAnim> animations = new ();

		/// <summary>
		/// A key that is already present is ignored, so the stored animation stays unchanged.
		/// </summary>
		public void Add(T action, SpriteAnim anim)
		{
			if (!actions.Contains(action))
			{
				actions.Add(action);
				animations.Add(anim);
			}
		}

		public bool ContainsKey(T action)
		{
			return actions.Contains(action);
		}

		public void Remove(T action)
		{
			// For an absent action, IndexOf gives -1 and RemoveAt throws.
			int index = actions.IndexOf(action);
			actions.RemoveAt(index);
			animations.RemoveAt(index);
		}

		public SpriteAnim this[T action]
		{
			get
			{
				int i = actions.IndexOf(action);

				if(i < 0)
				{
					throw new KeyNotFoundException(string.Format("SpriteCollection: action '{0}' not found.", action));
				}

				return animations[i];
			}

			set
			{
				int i = actions.IndexOf(action);

				// An unknown key is appended through Add; a known key only has its animation
				// replaced.
				if (i == -1)
					Add(action, value);
				else
					animations[i] = value;
			}
		}
	}

	[CreateAssetMenu(fileName = "StandardSpriteAnimation", menuName = "GameCore/Animation/Standard Sprite Collection")]
	public class SpriteCollection : SpriteCollection<string>
	{
		/// <summary>
		/// Setting this swaps the key list without touching animations, so the caller must keep
		/// both lists the same length.
		/// </summary>
		public List<string> animationKeys { get => actions; set => actions = value;}
	}
}
