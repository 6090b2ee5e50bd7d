using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aoiti.Animations;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Traits;
using Aoiti.Industry;

namespace Aoiti.Parties
{
	/// <summary>
	/// A single person of a town or a regiment. Lives as a child object of a Town or a Regiment.
	/// </summary>
	public class Recruit : RecruitBase
	{
		public interface ILaborAffector { int ChangeLaborCount(Recruit thisRec, ref int labor); }
		public interface IVisionRangeAffector { int visionRangeBonus { get; } }
		public enum ConvertMethod { Conversion, Training, Retirement }

		[SerializeField] string _personalFirstName;
		[SerializeField] string _personalLastName;

		/// <summary>
		/// given by the recruit's first name giver when first asked, and again once it is cleared
		/// </summary>
		public override string personalFirstName
		{
			get
			{
				if (string.IsNullOrEmpty(_personalFirstName))
				{
					_personalFirstName = allAbilities.OfType<IFirstnameGiver>().FirstOrDefault()?.GiveName(this) ?? "";
				}
				return _personalFirstName;
			}
			set => _personalFirstName = value;
		}

		/// <summary>
		/// given by the recruit's last name giver when first asked, and again once it is cleared
		/// </summary>
		public override string personalLastName
		{
			get
			{
				if (string.IsNullOrEmpty(_personalLastName))
				{
					_personalLastName = allAbilities.OfType<ILastnameGiver>().FirstOrDefault()?.GiveName(this) ?? "";
				}
				return _personalLastName;
			}
			set => _personalLastName = value;
		}

		public TraitManager traitManager;
		public RecruitType disguiseType;
		public bool died;
		public float experience;
		public int upgrades;

		[SerializeField] int _remainingHitpoints;
		[SerializeField] int _remainingActionPoints;
		[SerializeField] int _remainingDisciplinePoints;

		RecruitAnimatorController _animationController;
		SpriteRenderer _renderer;

		public Faction faction
		{
			get
			{
				if (town)
				{
					return town.ownerFaction;
				}
				var party = regiment ? regiment.party : null;
				return party ? party.faction : null;
			}
		}

		public RecruitAnimatorController animationController
		{
			get
			{
				if (_animationController == null)
				{
					_animationController = GetComponent<RecruitAnimatorController>();
				}
				return _animationController;
			}
		}

		public new SpriteRenderer renderer
		{
			get
			{
				if (_renderer == null)
				{
					_renderer = GetComponent<SpriteRenderer>();
				}
				return _renderer;
			}
		}

		public int remainingHitpoints
		{
			get => _remainingHitpoints;
			set
			{
				_remainingHitpoints = Mathf.Clamp(value, 0, type ? type.maxHitpoints : value);
				if (_remainingHitpoints <= 0 && !died)
				{
					Die();
				}
			}
		}

		public int remainingActionPoints
		{
			get => _remainingActionPoints;
			set => _remainingActionPoints = Mathf.Max(0, value);
		}

		public int remainingDisciplinePoints
		{
			get => _remainingDisciplinePoints;
			set => _remainingDisciplinePoints = Mathf.Clamp(value, 0, type ? Mathf.Max(type.maxDisciplinePoints, value) : value);
		}

		public IEnumerable<Trait> allTraits => traitManager == null ? Enumerable.Empty<Trait>() : traitManager.Keys.Where(x => x != null);
		public IEnumerable<Ability> allAbilities => allTraits.Where(x => x.abilities != null).SelectMany(x => x.abilities).Where(x => x != null);

		/// <summary>
		/// level grows with the experience, by the Fibonacci numbers
		/// </summary>
		public int level
		{
			get
			{
				int lvl = 0;
				while (experience >= MathExtentions.GetFibonacciNumber(lvl + 4))
				{
					lvl++;
				}
				return lvl;
			}
		}

		public bool isSoldier => type && type.isSoldier;
		public bool isMelee => type && type.isMelee;
		public int meleeStrength => type ? type.meleeStrength : 0;
		public int rangedStrength => type ? type.rangedStrength : 0;
		public int range => type ? type.range : 0;
		public int armor => type ? type.armor : 0;
		public int baseLabor => type ? type.labor : 0;
		public int expectedStrength => (meleeStrength + rangedStrength) * remainingHitpoints / Mathf.Max(1, type ? type.maxHitpoints : 1);
		public IEnumerable<ResourceType> requirements => type && type.periodicRequirements != null ? type.periodicRequirements : Enumerable.Empty<ResourceType>();

		public int labor
		{
			get
			{
				int labor = baseLabor;
				foreach (var affector in allAbilities.OfType<ILaborAffector>())
				{
					affector.ChangeLaborCount(this, ref labor);
				}
				return labor;
			}
		}

		public int visionRange => (type ? type.visionRange : 0) + allAbilities.OfType<IVisionRangeAffector>().Sum(x => x.visionRangeBonus);

		public bool HasTrait(Trait trait) => traitManager != null && trait != null && traitManager.ContainsKey(trait);
		public bool HasTrait(Trait trait, int minAge) => traitManager != null && trait != null && traitManager.HasTrait(trait, minAge);
		public bool AddTrait(Trait trait) => trait != null && traitManager.Add(trait);

		#region Creation
		public static Recruit NewRecruit(RecruitType type, Town town, bool giveFullActionPoints = false)
		{
			var recruit = Instantiate(PrefabsManager.main.RecruitPrefab, town.transform).GetComponent<Recruit>();
			recruit.Setup(type, town.ownerFaction, giveFullActionPoints);
			return recruit;
		}

		public static Recruit NewRecruit(RecruitType type, Regiment regiment, bool giveFullActionPoints = true)
		{
			var recruit = Instantiate(PrefabsManager.main.RecruitPrefab, regiment.transform).GetComponent<Recruit>();
			recruit.Setup(type, regiment.party ? regiment.party.faction : null, giveFullActionPoints);
			regiment.AddRecruit(recruit);
			return recruit;
		}

		void Setup(RecruitType newType, Faction ownerFaction, bool giveFullActionPoints)
		{
			type = newType;
			traitManager = new TraitManager(StarterTraitsFor(newType, ownerFaction), this);
			_remainingHitpoints = newType.maxHitpoints;
			_remainingActionPoints = giveFullActionPoints ? newType.baseActionPoints : 0;
			_remainingDisciplinePoints = newType.maxDisciplinePoints;
			personalHistory = new List<string>();
			recruitName = $"{personalFirstName} {personalLastName}".Trim();
			InitializeComponents();
		}

		static IEnumerable<Trait> StarterTraitsFor(RecruitType type, Faction faction)
		{
			IEnumerable<Trait> traits = type.starterTraits ?? new List<Trait>();
			if (faction != null && faction.recruitType_dependent_starter_traits != null && faction.recruitType_dependent_starter_traits.TryGetValue(type, out List<Trait> factionTraits) && factionTraits != null)
			{
				traits = traits.Concat(factionTraits);
			}
			return traits.Where(x => x != null).Distinct().ToList();
		}

		/// <summary>
		/// Sets the components up for the recruit's (disguised) type. Called on creation, conversion and after loading.
		/// </summary>
		public void InitializeComponents()
		{
			if (traitManager == null)
			{
				traitManager = new TraitManager(new List<Trait>(), this);
			}
			if (type)
			{
				gameObject.name = string.IsNullOrEmpty(recruitName) ? type.name : recruitName;
			}
			if (renderer && type)
			{
				renderer.sprite = (disguiseType ?? type).sprite;
			}
			if (animationController && isActiveAndEnabled)
			{
				animationController.Initialize();
			}
		}
		#endregion

		#region Transitions
		/// <summary>
		/// Turns this recruit into another type in place. The traits that the method keeps are carried over (a training keeps
		/// those kept when trained, a retirement those kept when retired, any other conversion all but the old type's starter
		/// traits); the new type's starter traits are added. The recruit stays in its regiment or town, so the slaves it
		/// holds there are transferred with it whatever transferSlaves says.
		/// </summary>
		public Recruit ConvertTo(RecruitType newType, bool transferSlaves = false, bool shouldApplyTransitionEvents = true, ConvertMethod method = ConvertMethod.Conversion)
		{
			if (newType == null || died)
			{
				return this;
			}
			var oldType = type;
			var ownerFaction = faction;
			var oldStarters = oldType != null ? StarterTraitsFor(oldType, ownerFaction).ToHashSet() : new HashSet<Trait>();
			var carried = allTraits.Where(x => method == ConvertMethod.Training ? x.keepWhenTrained
				: method == ConvertMethod.Retirement ? x.keepWhenRetired
				: x.permanentTrait || !oldStarters.Contains(x)).ToList();

			type = newType;
			disguiseType = null;
			traitManager = new TraitManager(StarterTraitsFor(newType, ownerFaction), this);
			traitManager.AddAll(carried);
			int oldMaxHp = oldType ? Mathf.Max(1, oldType.maxHitpoints) : 1;
			_remainingHitpoints = Mathf.Clamp(Mathf.CeilToInt(_remainingHitpoints * (float)newType.maxHitpoints / oldMaxHp), 1, Mathf.Max(1, newType.maxHitpoints));
			_remainingActionPoints = Mathf.Min(_remainingActionPoints, newType.baseActionPoints);
			_remainingDisciplinePoints = newType.maxDisciplinePoints;
			InitializeComponents();
			if (shouldApplyTransitionEvents)
			{
				TraitManager.CheckAndApplyAllMatchingTransitions(this, TraitTransitionWithEvent.EventType.OnTraitChange);
			}
			return this;
		}

		/// <summary>
		/// Leaves the regiment and joins the town as a resident. The retiree starts with its type's starter traits
		/// (and the traits kept when garrisoned, if asked); the caller adds what else it keeps.
		/// </summary>
		public Recruit RetireAt(Town town, bool returnToLaborer = false, bool keepGarrisonedTraits = false)
		{
			if (town == null || died)
			{
				return null;
			}
			var oldRegiment = regiment;
			var garrisoned = allTraits.Where(x => keepGarrisonedTraits && x.keepWhenGarrisoned).ToList();
			transform.SetParent(town.transform, false);
			transform.localPosition = Vector3.zero;
			traitManager = new TraitManager(StarterTraitsFor(type, town.ownerFaction), this);
			traitManager.AddAll(garrisoned);
			if (returnToLaborer)
			{
				ReturnToLaborer();
			}
			if (oldRegiment && oldRegiment.recruits.Length == 0)
			{
				Destroy(oldRegiment.gameObject);
			}
			return this;
		}

		/// <summary>
		/// Turns the recruit back into the type that its faction recruits it from.
		/// </summary>
		public void ReturnToLaborer()
		{
			var ownerFaction = faction;
			if (ownerFaction == null)
			{
				return;
			}
			var recruitment = ownerFaction.townRecruitments.Concat(ownerFaction.capitalRecruitments)
				.FirstOrDefault(x => x != null && x.outputRecruitType == type && x.inputRecruitType != null);
			if (recruitment != null)
			{
				ConvertTo(recruitment.inputRecruitType, false, true, ConvertMethod.Retirement);
			}
		}

		public void Die()
		{
			if (died)
			{
				return;
			}
			died = true;
			_remainingHitpoints = 0;
			foreach (var onDeath in allAbilities.OfType<IOnDeath>().ToList())
			{
				onDeath.OnDeath(this);
			}
			var oldRegiment = regiment;
			var corpse = gameObject.AddComponent<DeadRecruit>();
			corpse.recruitName = recruitName;
			corpse.personalFirstName = personalFirstName;
			corpse.personalLastName = personalLastName;
			corpse.personalHistory = personalHistory;
			corpse.type = type;
			corpse.seeds = seeds;
			if (animationController)
			{
				animationController.Animate(RecruitAction.die, cell);
			}
			if (oldRegiment && oldRegiment.recruits.Length == 0)
			{
				Destroy(oldRegiment.gameObject);
			}
			Destroy(this);
		}
		#endregion

		#region Turn hooks
		public void OnTurnBegin()
		{
			if (died)
			{
				return;
			}
			remainingActionPoints = type ? Mathf.Max(remainingActionPoints, type.baseActionPoints) : 0;
			if (animationController) animationController.OnTurnBegin();
			RunAbilities<IBeginTurnAbility>((ability, age) => ability.OnBeginTurnAbility(this, age), TraitTransitionWithEvent.EventType.OnTurnBegin);
		}

		public void OnTurnEnd()
		{
			if (!died)
			{
				if (animationController) animationController.OnTurnEnd();
				RunAbilities<IEndTurnAbility>((ability, age) => ability.OnEndTurnAbility(this, age), TraitTransitionWithEvent.EventType.OnTurnEnd);
			}
		}

		public void OnCycleEnd()
		{
			if (died)
			{
				return;
			}
			traitManager.AgeAllTraits();
			RunAbilities<ICycleEndAbility>((ability, age) => ability.OnCycleEndAbility(this, age), TraitTransitionWithEvent.EventType.OnCycleEnd);
		}

		/// <summary>
		/// runs the recruit's abilities of the hook with the age of the trait that gives each, then the trait transitions of the event
		/// </summary>
		void RunAbilities<T>(System.Action<T, int> run, TraitTransitionWithEvent.EventType eventType)
		{
			foreach (var (ability, age) in traitManager.GetAllAbilitiesOfTypeWithAge<T>().ToList())
			{
				if (died) return;
				run(ability, age);
			}
			if (!died)
			{
				TraitManager.CheckAndApplyAllMatchingTransitions(this, eventType);
			}
		}
		#endregion
	}
}
