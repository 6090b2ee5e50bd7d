/*
 * Ability asset that only holds a priority number and a set of audio clips, with no behaviour of
 * its own.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using UnityEngine;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Speech Passive Ability")]
    public class SpeechPassiveAbility : Ability
    {
        public int priority;
        public AudioClip[] clips;
    }
}
