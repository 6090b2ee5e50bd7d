/*
 * Set of traits with a reference to a counter group. On Awake, the group adds itself to the
 * traitGroups list of each member trait, so a trait can find its groups.
 */
using UnityEngine;

namespace Aoiti.Traits
{
    [CreateAssetMenu(fileName = "TraitGroup", menuName = "GameCore/new TraitGroup")]
    public class TraitGroup : ScriptableObject
    {
        public SerializableHashSet<Trait> traits = new SerializableHashSet<Trait>();
        public TraitGroup counterTraitGroup;

        public void Awake()
        {
            foreach (var T in traits)
            {
                T.traitGroups.Add(this);
            }
        }

    }
}
