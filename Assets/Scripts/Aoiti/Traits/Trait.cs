/*
 * Configurable trait asset that holds display data, a list of abilities, keep-on-transition flags
 * and event-driven transitions to other traits. When the asset is enabled, the transitions list is
 * split by event type into a lookup dictionary. TraitGroup assets add themselves to the trait's
 * group list.
 */
using Aoiti.Parties;
using EasyButtons;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aoiti.Traits
{
    [CreateAssetMenu(fileName = "Trait", menuName = "GameCore/new Trait")]
    [System.Serializable]
    public class Trait : ScriptableObject
    {
        public Sprite sprite32;
        public Sprite sprite16;
        [Multiline] public string info;

        public bool hiddenInRecruitUI;
        public bool hiddenInTownUI;
        public ShowTownUIInfo showTownUIInfo;
        public int expectedMaxAge;
        [System.Serializable] public enum ShowTownUIInfo { none, remainingTurns, existingTurns, totalCountInTown }

        public bool temporaryTrait;
        public bool permanentTrait;

        /// <summary>
        /// Display priority in town and representatives panel
        /// </summary>
        public int displayPriority = 1;
        /// <summary>
        /// int.MaxValue acts as an effectively unlimited lifetime when no other value is set.
        /// </summary>
        public int defaultLifeTime = int.MaxValue;

        [SerializeReference] public List<Ability> abilities;

        #region Transitions
        /// <summary>
        /// The editable source list; the dictionary below is derived from it and becomes stale if
        /// this list changes without regeneration.
        /// </summary>
        [SerializeField] protected List<TraitTransitionWithEvent> traitsModifications = new List<TraitTransitionWithEvent>();
        public readonly Dictionary<TraitTransitionWithEvent.EventType, TraitTransitionWithEvent[]> traitEventToTransitionsDict = new Dictionary<TraitTransitionWithEvent.EventType, TraitTransitionWithEvent[]>();

        [Header("Wheter to keep during transitions")]
        public bool keepWhenTrained;
        public bool keepWhenRetired;
        public bool keepWhenGarrisoned;

        #endregion
        #region TraitGroup
        /// <summary>
        /// Filled at runtime by TraitGroup.Awake for each group that contains this trait.
        /// </summary>
        public List<TraitGroup> traitGroups = new List<TraitGroup>();
        #endregion

        public string epiteth = "";
        #region BaseTrait
        /// <summary>
        /// The dictionary is not serialized, so it is rebuilt here each time the asset loads.
        /// </summary>
        private void OnEnable()
        {
            GenerateDictionaryOfTraitTranslations();
        }
        [Button("ReGenerate Dictionary After Changing Transitions"), ContextMenu("ReGenerate Dictionary after changing Trait Transitions")]
        private void GenerateDictionaryOfTraitTranslations()
        {
            // Every enum value gets an entry, possibly an empty array, so a lookup by any
            // EventType finds a key; transitions keep their list order.
            foreach (TraitTransitionWithEvent.EventType et in System.Enum.GetValues(typeof(TraitTransitionWithEvent.EventType)))
            {
                traitEventToTransitionsDict[et] = traitsModifications.Where(x => x.eventType == et).ToArray();
            }
        }
        #endregion
    }
}
