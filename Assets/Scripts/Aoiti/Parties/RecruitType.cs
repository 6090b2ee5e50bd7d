/*
 * Asset describing one kind of recruit: sprites and the animation set that the recruit animator's
 * Disguise loads, role flags, stats, economy needs, starting traits, and the types it replaces or
 * turns into. The interfaces declare hooks that act on a single recruit for epithets, first and
 * last names, and death.
 */
using UnityEngine;
using Aoiti.Projectiles;
using Aoiti.Animations;
using Aoiti.Equipments;
using Sirenix.Serialization;
using Sirenix.OdinInspector;
using CoreExtentions;
using System.Collections.Generic;
using Aoiti.Industry;
using Aoiti.Traits;

namespace Aoiti.Parties
{
	// Types of behaviours that the recruit of this type shares
	public interface IEpithetGiver { string GetEpithet(Recruit recruit); }
	public interface IFirstnameGiver { string GiveName(Recruit recruit); }
	public interface ILastnameGiver { string GiveName(Recruit recruit); }
	public interface IOnDeath { void OnDeath(Recruit recruit); }

	/// <summary>
	/// What a recruit is: its stats, needs, looks and what it turns into.
	/// </summary>
	[CreateAssetMenu(menuName = "GameCore/new Recruit Type")]
	public class RecruitType : ScriptableObject
	{
		public string recruitName;
		/// <summary>
		/// Used as the fallback when SetSprite finds no animation frame.
		/// </summary>
		public Sprite sprite;
		public Sprite portrait;
		/// <summary>
		/// Death effects read the first frame of the die clip, and fire VFX placement reads the
		/// borders of the first attack frame.
		/// </summary>
		public RecruitSpriteCollection recruitSpriteCollection;
		public RuntimeAnimatorController animatorController;

		[Header("Roles")]
		public bool isTownPop;
		public bool isSoldier;
		/// <summary>
		/// When false, LateUpdate can keep the attack animation looping while a target remains.
		/// </summary>
		public bool isMelee = true;
		public bool balistic;
		public bool ignoresTerrainBonusOnAttack;
		public bool isAssemblable = true;

		[Header("Stats")]
		public int maxHitpoints = 100;
		public int baseActionPoints = 100;
		public int maxDisciplinePoints = 100;
		public int meleeStrength;
		public int rangedStrength;
		public int range = 1;
		/// <summary>
		/// The Range attribute limits only inspector input to 0–100.
		/// </summary>
		[Range(0, 100)] public int armor;
		public int visionRange = 1;
		public int scoreContribution = 1;

		[Header("Economy")]
		public int labor;
		public float laborBoost = 1;
		public int periodicWage;
		public List<ResourceType> periodicRequirements = new List<ResourceType>();

		[Header("Traits and transitions")]
		public List<Trait> starterTraits = new List<Trait>();
		public List<RecruitType> replaces = new List<RecruitType>();
		public RecruitType onRefugeeRecruitType;
		public RecruitType onResistanceRecruitType;

		[Header("Effects")]
		public VFXManager.VFXEvent VFXEventAtTargetOnAttack;
		public VFXManager.VFXEvent VFXEventAtTargetPostAttack;
	}
}
