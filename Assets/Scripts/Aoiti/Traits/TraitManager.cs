/*
 * Keeps a recruit's traits as a dictionary from trait to age in cycles, where a trait enters at
 * age 0 and AgeAllTraits raises every age by one. Add and Remove notify the abilities on the trait
 * that implement IOnTraitAddition or IOnTraitRemoval, passing the owning recruit. The static
 * helpers walk a recruit's traits, or only its base trait, and try the transitions each trait
 * lists for an event, skipping traits still at age 0. The base trait is the first BaseTrait found
 * and is cached once found.
 */
using Aoiti.Parties;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Aoiti.Traits
{
    [Serializable]
    public class TraitManager : SerializableDictionary<Trait, int>
    {
        public interface IOnTraitAddition
        {
            public void OnTraitAddition(Recruit recruit);
        }

        public interface IOnTraitRemoval
        {
            public void OnTraitRemoval(Recruit recruit);
        }

        [UnityEngine.SerializeField] BaseTrait _baseTrait;
        [UnityEngine.SerializeField] Recruit recruit;

        /// <summary>
        /// Cached lazily: while no BaseTrait is held, each read searches the keys again.
        /// </summary>
        public BaseTrait baseTrait
        {
            get
            {
                if (_baseTrait) return _baseTrait;
                _baseTrait = this.Select(kvp => kvp.Key).OfType<BaseTrait>().FirstOrDefault();
                return _baseTrait;
            }
            set { _baseTrait = value; }
        }
        public TraitManager()
        {
            _baseTrait = this.Select(kvp => kvp.Key).OfType<BaseTrait>().FirstOrDefault();
        }
        /// <summary>
        /// Every starter trait begins at age 0. The recruit passed here is the one handed to the
        /// addition and removal callbacks.
        /// </summary>
        public TraitManager(IEnumerable<Trait> starterTraits, Recruit recruit) : base(starterTraits.ToDictionary(x => x, x => 0))
        {
            m_dict = new SerializableDictionaryBase.Dictionary<Trait, int>();
            if (starterTraits != null) baseTrait = starterTraits.OfType<BaseTrait>().FirstOrDefault();
            foreach (var item in starterTraits)
            {
                m_dict.Add(item, 0);
            }
            this.recruit = recruit;
        }

        /// <summary>
        /// A trait added this cycle has age 0, so asking with minAge 1 returns false until
        /// AgeAllTraits has run once.
        /// </summary>
        public bool HasTrait(Trait trait, int minAge)
        {
            if (m_dict.TryGetValue(trait, out int age) && age >= minAge)
                return true;
            return false;
        }
        public void AgeAllTraits()
        {
            // Rebuilds the table with every age one higher, e.g. {A:0, B:2} becomes {A:1, B:3}.
            m_dict = new SerializableDictionaryBase.Dictionary<Trait, int>(this.ToDictionary(kvp => kvp.Key, kvp => kvp.Value + 1));
        }
        public bool RemoveAll(IEnumerable<Trait> removedTraits)
        {
            if (removedTraits == null)
                return false;
            // b turns true for every non-null entry, whether or not the trait was held. Null
            // entries are skipped.
            bool b = false;
            foreach (var T in removedTraits)
            {
                if (T)
                {
                    Remove(T);
                    b = true;
                }
            }
            return b;
        }
        public bool AddAll(IEnumerable<Trait> addedTraits)
        {
            if (addedTraits == null)
                return false;
            // True when at least one trait was newly added.
            bool b = false;
            foreach (var T in addedTraits)
            {
                if (Add(T)) b = true;
            }
            return b;
        }

        public bool Remove(Trait T)
        {
            var b = m_dict.Remove(T);
            // Removal callbacks fire only when the trait was actually held, and only after it has
            // left the table.
            if (b)
            {
                foreach (var abilityTrait in T.abilities.OfType<IOnTraitRemoval>())
                {
                    abilityTrait.OnTraitRemoval(recruit);
                }
            }
            return b;
        }

        public bool Add(Trait trait)
        {
            if (m_dict.ContainsKey(trait))
                return false;
            // Refused when any held trait has a trait group listing the incoming trait, so a held
            // trait blocks the traits in its groups.
            if (this.Any(x => x.Key.traitGroups != null && x.Key.traitGroups.Any(y => y.traits.Contains(trait))))
                return false;
            // Addition callbacks run before the trait is inserted, so the manager does not yet
            // contain it while they run.
            foreach (var abilityTrait in trait.abilities.OfType<IOnTraitAddition>())
            {
                abilityTrait.OnTraitAddition(recruit);
            }
            m_dict.Add(trait, 0);
            return true;
        }

        [Obsolete]
        public new void Add(Trait t, int v)
        {
            throw new Exception("This method is hidden");
        }
        #region Static Methods

        public static void CheckAndApplyAllMatchingTransitions(Recruit recruit, TraitTransitionWithEvent.EventType eventType, bool baseTraitOnly = false)
        {
            // With baseTraitOnly, only the base trait's transitions are tried, and its age is not
            // checked.
            if (baseTraitOnly)
            {
                if (recruit.traitManager?.baseTrait)
                {
                    var transitions = recruit.traitManager.baseTrait?.traitEventToTransitionsDict[eventType];
                    foreach (var trans in transitions)
                    {
                        if (trans.TryApply(recruit) && trans.disallowMultipleTransitions)
                            break;
                    }
                }
                return;
            }
            // Iterates a snapshot because TryApply may change the traits. For each trait, the
            // first applied transition marked disallowMultipleTransitions ends that trait's list.
            foreach (var (trait, age) in recruit.traitManager.ToArray())
            {
                if (age == 0)
                    continue;
                var transitions = trait.traitEventToTransitionsDict[eventType];
                foreach (var trans in transitions)
                {
                    if (trans.TryApply(recruit) && trans.disallowMultipleTransitions)
                        break;
                }
            }
        }
        public static void CheckAndApplyAllMatchingTransitions(Recruit recruit, TraitTransitionWithEvent.EventType eventType, bool success, UnityEngine.Object associatedObject, bool baseTraitOnly = false)
        {
            if (baseTraitOnly)
            {
                if (recruit.traitManager?.baseTrait)
                {
                    var transitions = recruit.traitManager.baseTrait?.traitEventToTransitionsDict[eventType];
                    foreach (var trans in transitions)
                    {
                        // Unlike the plain overload, a transition counts only when its expected
                        // success flag and its associated object both match the event.
                        if (trans.eventSuccess != success || associatedObject != trans.EventAssociatedObject)
                            continue;
                        if (trans.TryApply(recruit) && trans.disallowMultipleTransitions)
                            break;
                    }
                }
                return;
            }

            foreach (var (trait, age) in recruit.traitManager.ToArray())
            {
                if (age == 0)
                    continue;
                var transitions = trait.traitEventToTransitionsDict[eventType];
                foreach (var trans in transitions)
                {
                    if (trans.eventSuccess != success || associatedObject != trans.EventAssociatedObject)
                        continue;
                    if (trans.TryApply(recruit) && trans.disallowMultipleTransitions)
                        break;
                }
            }
        }
        /// <summary>
        /// Pairs each ability of type T with the age of the trait carrying it, so an ability
        /// present on two traits appears twice. The result is a new list filled at call time.
        /// </summary>
        public IEnumerable<KeyValuePair<T, int>> GetAllAbilitiesOfTypeWithAge<T>()
        {
            var lst = new List<KeyValuePair<T, int>>();
            foreach (var kvp in m_dict)
            {
                foreach (var item in kvp.Key.abilities.OfType<T>())
                {
                    lst.Add(new KeyValuePair<T, int>(item, kvp.Value));
                }
            }
            return lst;
        }
        #endregion
    }
}
