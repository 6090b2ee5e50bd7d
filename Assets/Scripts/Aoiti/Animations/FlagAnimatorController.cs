/*
 * Animates a regiment's flag sprite. Start finds the owning faction's flag sprite collection
 * through the parent Regiment and builds a SpriteController on a random frame of the default
 * GoodMorale state. LateUpdate then steps that controller once per rendered frame and writes the
 * result into the SpriteRenderer.
 */
using UnityEngine;
using Aoiti.Parties; //for Regiment only

namespace Aoiti.Animations
{
	public class FlagAnimatorController : MonoBehaviour
	{
		public SpriteController<FlagState> spriteController;
		public SpriteRenderer renderer;

		public FlagSpriteCollection flagSpriteCollection;

		public void Refresh()
		{
			Start();
		}

		void Start()
		{
            renderer = GetComponent<SpriteRenderer>();
			flagSpriteCollection = GetComponentInParent<Regiment>().party.faction.flagSpriteCollection;
			spriteController = new SpriteController<FlagState>(flagSpriteCollection);
			spriteController.RandomizeCurrentFrame();
			spriteController.speed = 0.2f;
		}

		void LateUpdate()
		{
			renderer.sprite = spriteController.TimeStep().Item1;
			// Perlin noise of about 0..1 gives a speed of about 0.75 to 1.25, so flags at
			// different positions flap at different rates.
			spriteController.speed = 0.75f + (Mathf.PerlinNoise(transform.position.x, transform.position.y) * 0.5f);
		}
	}
}
