/*
 * Drives a recruit's on-screen look: it loads a sprite set and animator controller from the
 * recruit's disguise type (or its real type), starts action animations, and turns the sprite to
 * face the target cell. It also picks the land or sea animator layer for the cell. LateUpdate
 * advances the sprite frames, turns sprite event signals into VFX and sound, and returns to idle
 * after an action has looped. Initialize runs in OnEnable and must come before Animate or
 * LateUpdate, because Disguise is what creates spriteController. Ranged attacks may keep looping
 * while a regiment stands on the target cell, as set by the static longevity setting. The turn
 * hooks end animations that are still running.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.UI;
using EasyButtons;
using Aoiti.Maps;
using System.Threading.Tasks;
using UnityEngine.VFX;


namespace Aoiti.Animations
{
	public class RecruitAnimatorController : MonoBehaviour, IEndTurnUpdatable, IBeginTurnUpdatable
	{
	
		[Header("Sea behaviour")]
		RecruitAction[] ignoredSpriteAnimsOnSea = new RecruitAction[] {RecruitAction.move};

		[Header("Idle alternate animations")]
		[SerializeField] float idleAlternate_ChancePerSecond = 0.1f;
		

		/// <summary>
		/// LateUpdate treats any value below StopAfterFirstFire (2) as allowing repeated firing, so
		/// the numbers must keep this order.
		/// </summary>
		public enum PostAttackFireAnimationLongevity
		{
			StopAfterFirstFire=2,
			ContinueUntilTurnEnd=1,
			ContinueUntilNextTurn=0
		}
		/// <summary>
		/// Shared by every instance; with no initializer it starts at ContinueUntilNextTurn (0).
		/// </summary>
		public static PostAttackFireAnimationLongevity postAttackFireAnimationLongevity;

		public Animator animator;
		
		/// <summary>
		/// Fraction from 0 to 1 of the way from originalLocalPosition toward the focus cell; a
		/// nonzero value means a movement is in progress.
		/// </summary>
		public float lerpToTargetRatio = 0;
		public Vector3Int focusCell;
		
		[SerializeField]
		Recruit recruit; //used to disguise scout. NEVER set it to `null`!
		[SerializeField]
		Vector2 firePoint;
		[SerializeField]
		Vector2 fireDirection;
		public SpriteController<RecruitAction> spriteController;
		

		public RecruitSpriteCollection fallbackSpriteCollection;

		/// <summary>
		/// Rest position that LerpToTarget moves away from and EndAnimation snaps back to.
		/// </summary>
		public Vector3 originalLocalPosition;

		(Vector2, Vector2) DEAD_SOUL_SETTINGS = (new Vector2(0, -.0f), new Vector2(0, 0.6f));

		[SerializeField]
		VisualEffect VFX;
		[SerializeField]
		AudioController SFX;


		public bool returnToIdleWhenComplete = true;

		/// <summary>
		/// The only idle variant that TryStartIdleAlternateAnimation starts, and that
		/// IsNonBlockingIdleAction accepts.
		/// </summary>
		const RecruitAction _idleAlternateAction = RecruitAction.idle_alt0;
		
		//this is to stop command_fire animation after 30 shots.
		const int STOP_AFTER_FIRING_TIMES = 30;


		/// <summary>
		/// Each call builds a new SpriteController, which discards any earlier frame state; a null
		/// type changes nothing. With a collection present it shows the first idle frame and places
		/// the fire VFX.
		/// </summary>
		public void Disguise(RecruitType recType)
		{
			if(recType == null){
				return;
			}
			if(animator is null){
				animator = GetComponent<Animator>();
			}
			spriteController = new SpriteController<RecruitAction>(recType.recruitSpriteCollection);

			if(animator != null)
			{
				animator.runtimeAnimatorController = recType.animatorController; 
			}
			if(spriteController.myCollection != null)
			{
				spriteController.SwitchAnim(RecruitAction.idle);
				NextSprite();
				SetupFireVFX();
			}

		}
		
		[Button]
		public void Initialize()
		{
			recruit = GetComponent<Recruit>();
			animator = GetComponent<Animator>();
			VFX = GetComponentInChildren<VisualEffect>(true);
			SFX = GetComponentInChildren<AudioController>(true);

			
			// A disguise type, when set, takes priority over the real type.
			Disguise(recruit.disguiseType ?? recruit.type);
		}

		public void Awake()
		{
		}
		

		void Start()
		{
		}

		void OnEnable()
		{
			Initialize();
		}

		/// <summary>
		/// Only types with an attack clip get the VFX placed, and that clip needs at least one
		/// frame.
		/// </summary>
		void SetupFireVFX()
		{
			if(spriteController.myCollection.ContainsKey(RecruitAction.attack))
				SetupAttackVFX();
		}

		void SetupAttackVFX()
		{
			var sprite = spriteController.myCollection[RecruitAction.attack].frames[0].sprite;
			
			// The fire point is the inner corner of the right and top borders, in units relative
			// to the pivot. For a 64x64 sprite with border.z=40, border.w=10, pivot (32,0) and 32
			// px per unit: ((40,54)-(32,0))/32 = (0.25, 1.6875).
			firePoint = (new Vector2(sprite.border.z, sprite.rect.height-sprite.border.w) - sprite.pivot) / sprite.pixelsPerUnit; 
			VFX.transform.localPosition = firePoint; //this must always be local! Point used to place fire shaders.

			// The direction is the size of the area inside the borders. Width 64 with x=20 and
			// z=40 gives 4, and height 64 with w=10 and y=50 gives 4, so (4,4) gives a 45°
			// rotation. Note that rotation is set in world space, not locally.
			fireDirection = new Vector2(sprite.rect.width-sprite.border.x-sprite.border.z, sprite.rect.height-sprite.border.w-sprite.border.y); //firepoints are labeled on bottom-left. 
			float angle = Mathf.Atan2(fireDirection.y, fireDirection.x) * Mathf.Rad2Deg;
			VFX.transform.rotation = Quaternion.Euler(new Vector3(0, 0, angle));
		}

		public void RandomizeMotionSpeed()
		{
			animator.speed = Random.Range(0.9f, 1.1f);
		}

		/// <summary>
		/// async void, so callers cannot await it; use WaitForAnimation instead. Facing, layer and
		/// position capture happen before the delay, and the sprite and animator switch after it.
		/// </summary>
		public async void Animate(RecruitAction recAction, Vector3Int focusCell, int ms_delay = 0, bool setAnimatorAction = true)
		{
			if(recruit == null || recruit.died) return;
			
			this.focusCell = focusCell;
			SetupSpriteFlip(focusCell);
			int _layer = SetupCurrentLayer();

			//keep the original position only when no previous movement is in progress (lerpToTargetRatio is 0)
			if(lerpToTargetRatio == 0) originalLocalPosition = this.transform.localPosition;

			if (ms_delay > 0) await Task.Delay(ms_delay);

			//this may happen since there is a delay
			if(recruit == null || recruit.died) return;

			//set sprite or animation
			if(spriteController.currentAction != recAction && spriteController.myCollection != null)
			{
				// Layer 2 is sea: actions listed in ignoredSpriteAnimsOnSea keep the current
				// sprite clip there.
				if(_layer != 2 || !ignoredSpriteAnimsOnSea.Contains(recAction))
				{
					spriteController.SwitchAnim(recAction, out var sprite);
				
					recruit.renderer.sprite = sprite;
				}
			}

			// The idle variant passes false, which leaves the Animator state unchanged.
			if(setAnimatorAction && animator != null)
			{
				animator.SetInteger("action",(int)recAction);
			}

		}
		

		/// <summary>
		/// Sets the x scale to -1 when the target lies to the right, and to 1 otherwise. A target
		/// on the recruit's own cell keeps the last facing.
		/// </summary>
		void SetupSpriteFlip(Vector3Int focusCell)
		{
			if(recruit == null || recruit.died || !recruit.regiment) return;

			if(focusCell == recruit.regiment.locatedCell) return;

			//fliping sprite
			if(focusCell.y % 2 == 0)
			{
				if(focusCell.x > recruit.regiment.locatedCell.x){
					recruit.transform.localScale = new Vector3(-1,1,1);
				} else{
					recruit.transform.localScale = new Vector3(1,1,1);
				}
			}
			else
			{
				// On odd rows, where negative y also lands because -1 % 2 is -1, an equal x counts
				// as to the right too.
				if(focusCell.x >= recruit.regiment.locatedCell.x){
					recruit.transform.localScale = new Vector3(-1,1,1);
				} else{
					recruit.transform.localScale = new Vector3(1,1,1);
				}
			
			}
		}

		/// <summary>
		/// Spawns a drifting copy of the first die frame, taken from the real type rather than the
		/// disguise. With a regiment it uses the current world position; without one it uses the
		/// cell position plus originalLocalPosition.
		/// </summary>
		public void AnimateDeath()
		{
			if(recruit == null || recruit.died || recruit.type == null || recruit.type.recruitSpriteCollection == null || !recruit.type.recruitSpriteCollection.ContainsKey(RecruitAction.die) || !recruit.type.recruitSpriteCollection[RecruitAction.die].frames.Any())
				return;
			
			if(recruit.type.recruitSpriteCollection[RecruitAction.die].frames[0].sprite == null) return;

			if(recruit.regiment)
				EventReporter.FloatingSprite(
					recruit.type.recruitSpriteCollection[RecruitAction.die].frames[0].sprite,
					transform.position,
					flipX: transform.localScale.x > 0,
					direction: DEAD_SOUL_SETTINGS.Item2,
					offset: DEAD_SOUL_SETTINGS.Item1,
					layer: this.gameObject.layer
				);
			else
				EventReporter.FloatingSprite(
					recruit.type.recruitSpriteCollection[RecruitAction.die].frames[0].sprite,
					Map.main.CellToWorld(recruit.cell) + originalLocalPosition,
					flipX: transform.localScale.x > 0,
					direction: DEAD_SOUL_SETTINGS.Item2,
					offset: DEAD_SOUL_SETTINGS.Item1,
					layer: this.gameObject.layer
				);
		}

		/// <summary>
		/// Returns 1 for land and 2 for sea; the two layer weights are set so that only one is
		/// active.
		/// </summary>
		int SetupCurrentLayer()
		{
			bool isLand = Map.main.IsLand(recruit.regiment ? recruit.regiment.locatedCell : recruit.cell);
			animator.SetLayerWeight(1, isLand ? 1 : 0);
			animator.SetLayerWeight(2, isLand ? 0 : 1);
			if(isLand) return 1;
			return 2;
		}

		public async Task WaitForAnimation()
		{
			// Polls until the action is idle or its variant, or until the component is destroyed,
			// which the Unity null check on this detects.
			while(this != null && !IsNonBlockingIdleAction(spriteController.currentAction))
			{
				await Task.Yield();
			}
		}

		public void LerpToTarget()
		{
			if(recruit == null || recruit.died) return;
			
			// The target is the world offset from the regiment's cell to the focus cell. A ratio
			// of 0.5 places the recruit halfway there.
			var targetPosition = (
				(Map.main.CellToWorld(focusCell) - Map.main.CellToWorld(recruit.regiment.locatedCell))
			) + originalLocalPosition;
			this.transform.localPosition = Vector3.Lerp(
				originalLocalPosition, 
				targetPosition, 
				lerpToTargetRatio
			);
		}

		/// <summary>
		/// Resets the animator action to 0, the sprite to idle and the position to its rest point.
		/// Does nothing without a regiment.
		/// </summary>
		public void EndAnimation()
		{
			if(recruit == null || recruit.died || recruit.regiment == null) return;

			animator.SetInteger("action",0);

			if(spriteController.myCollection != null)
			{
				spriteController.SwitchAnim(RecruitAction.idle, out var sprite);
				recruit.renderer.sprite = sprite;
			}
			
			lerpToTargetRatio = 0;
			LerpToTarget();
		}

		/// <summary>
		/// One event name drives both the VFX event and the audio clip of the same name.
		/// </summary>
		public void AnimateVFX(string eventName)
		{
			if(VFX != null) VFX.SendEvent(eventName);
			if(SFX != null) SFX.PlayClip(eventName, GetFOWAudioMultiplier());
		}

		public void PlaySFX(string eventName)
		{
			float volumeMultiplier = GetFOWAudioMultiplier();
			SFX.PlayClip(eventName, volumeMultiplier);
		}

		private float GetFOWAudioMultiplier()
		{
			if(recruit == null || GameManager.main.localPlayer?.perceptedMap.FOWMap == null) return 1f;
			
			Vector3Int cell = recruit.regiment 
				? recruit.regiment.locatedCell 
				: recruit.cell;
			
			// Cells missing from the fog map count as fully fogged (1), which makes them silent;
			// fog 0.25 gives volume 0.75.
			float intensity = 1f - GameManager.main.localPlayer.perceptedMap.FOWMap.GetValueOrDefault(cell, 1f);
			return Mathf.Clamp01(intensity);
		}

		public void NoAction(){} //just for preventing warnings


		public void SetSprite(RecruitAction action)
		{
			if(recruit == null || recruit.died) return;

			if(spriteController.myCollection == null)
			{
				return;
			}
			
			spriteController.SwitchAnim(action, out var sprite);
			if(sprite == null){
				// Falls back to the real type's static sprite.
				sprite = recruit.type.sprite;
			}
			
			recruit.renderer.sprite = sprite;
		}

		public void NextSprite()
		{
			if(recruit == null || recruit.died) return;

			if(spriteController.myCollection == null)
			{
				return;
			}
			
			var sprite = spriteController.NextFrame();
			if(sprite == null){
				return;
			}
			
			recruit.renderer.sprite = sprite;
		}
		
		
		// Stops VFXs playing
		public void Stop()
		{
			if(VFX != null) VFX.Stop();
		}

		void OnDestroy() {Stop();}

		bool HasSpriteAnimation(RecruitAction action) =>
			spriteController?.myCollection != null && spriteController.myCollection.ContainsKey(action);

		public static bool IsNonBlockingIdleAction(RecruitAction action) =>
			action == RecruitAction.idle ||
			action == _idleAlternateAction;

		/// <summary>
		/// Runs every frame, so the chance scales with deltaTime: 0.1 per second at 60 fps gives
		/// about 0.0017 per frame. It only starts from plain idle.
		/// </summary>
		void TryStartIdleAlternateAnimation()
		{
			if(idleAlternate_ChancePerSecond <= 0) return;
			if(spriteController.currentAction != RecruitAction.idle)
				return;

			if(!HasSpriteAnimation(_idleAlternateAction)) return;
			if(Random.value >= idleAlternate_ChancePerSecond * Time.deltaTime) return;

			Animate(_idleAlternateAction, recruit.cell, 0, false);
		}

		public void LateUpdate()
		{
			if(recruit == null || recruit.died) return;

			TryStartIdleAlternateAnimation();

			var (sprite, signal, hasEventTriggered) = spriteController.TimeStep();
			
			// The signal is non-empty only on frames that carry a named event, such as a fire cue
			// for VFX and sound.
			if((signal != "") & hasEventTriggered)
			{
				AnimateVFX(signal);
			}


			recruit.renderer.sprite = sprite;
			if(
				!recruit.type.isMelee
				&& spriteController.currentAction == RecruitAction.attack
			){
				// Keeps a ranged attack looping while the target cell is occupied, for fewer than
				// 30 loops. Under StopAfterFirstFire this applies only during the first loop and
				// only on the owning faction's turn.
				if(
					postAttackFireAnimationLongevity < PostAttackFireAnimationLongevity.StopAfterFirstFire
					|| (
						(spriteController.loopCount < 1 && GameManager.main.activePlayer == recruit.faction)
					)
				)
				{
					if(Regiment.GetRegimentAt(focusCell) && spriteController.loopCount < STOP_AFTER_FIRING_TIMES)
						return;
				}
			}

			// After one full loop, any non-idle action (including the idle variant) returns to
			// idle, unless returnToIdleWhenComplete is false.
			if(returnToIdleWhenComplete && spriteController.currentAction != RecruitAction.idle && spriteController.loopCount > 0)
			{
				EndAnimation();
			}
		}

		/// <summary>
		/// Only under ContinueUntilTurnEnd, this ends actions that have finished at least one loop.
		/// </summary>
		public void OnTurnEnd()
		{
			if(postAttackFireAnimationLongevity == PostAttackFireAnimationLongevity.ContinueUntilTurnEnd 
				&& !IsNonBlockingIdleAction(spriteController.currentAction)
				&& spriteController.loopCount > 0)
				EndAnimation();
		
		}

		/// <summary>
		/// Ends such actions whatever the longevity setting is.
		/// </summary>
		public void OnTurnBegin()
		{
			if(!IsNonBlockingIdleAction(spriteController.currentAction) && spriteController.loopCount > 0)
			{
				EndAnimation();
			}
		}
	}
}
