/*
 * Plays a sprite animation by name from a SpriteCollection on a SpriteRenderer, a UI Image or a
 * RawImage. Start uses the assigned renderer, or looks for those components on the same object,
 * and picks the first found in that order. It then builds the frame controller and starts
 * activeAnimation. Update steps the controller once per frame and writes the frame to the chosen
 * target. SwitchAnim depends on the controller that Start creates.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Aoiti.Animations
{
	public class SpriteAnimator : MonoBehaviour
	{
		public enum TargetRendererType
		{
			SpriteRenderer,
			ImageRenderer,
			RawImageRenderer
		}

		public SpriteCollection spriteCollection;
		private SpriteController<string> spriteController;

		[Header("Starting animation name.")]
		public string activeAnimation;
		private TargetRendererType targetRendererType;

		[Header("Drag target renderer into appropriate container. Use only one.")]
		[SerializeField]
		private SpriteRenderer spriteRenderer;
		[SerializeField]
		private Image image;
		[SerializeField]
		private RawImage rawImage;

		/// <summary>
		/// You may at any time change the sprite animation by invoking this method.
		/// </summary>
		/// <param name="animation"></param>
		public void SwitchAnim(string animation)
		{
			spriteController.SwitchAnim(animation, 0);
		}

		void Start()
		{
			// The component lookup happens only when no renderer was assigned in the inspector.
			if (spriteRenderer == null && image == null && rawImage == null)
			{
				spriteRenderer = GetComponent<SpriteRenderer>();
				image = GetComponent<Image>();
				rawImage = GetComponent<RawImage>();
			}

			if (spriteRenderer != null)
				targetRendererType = TargetRendererType.SpriteRenderer;
			else
			if (image != null)
				targetRendererType = TargetRendererType.ImageRenderer;
			else
			if (rawImage != null)
				targetRendererType = TargetRendererType.RawImageRenderer;
			else
				Debug.LogWarning("No renderer found. Animations will not work");


			spriteController = new SpriteController<string>(spriteCollection);
			spriteController.SwitchAnim(activeAnimation, 0);
		}

		void Update()
		{
			switch (targetRendererType)
			{
				case TargetRendererType.SpriteRenderer:
					spriteRenderer.sprite = spriteController.TimeStep().Item1;
					break;
				case TargetRendererType.ImageRenderer:
					image.sprite = spriteController.TimeStep().Item1;
					break;
				case TargetRendererType.RawImageRenderer:
					// RawImage receives the sprite's whole texture, not just the sprite's rect
					// within it.
					rawImage.texture = spriteController.TimeStep().Item1.texture;
					break;
				default:
					break;
			}
		}
	}
}
