/*
 * Supplies a first name by picking one random line from a multiline text set on the asset.
 */
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Factions;
using Aoiti.Abilities;
using Aoiti.UI;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/Social/new Firstname Giver Pa.")]
    public class FirstnameGiverPassiveAbility : Ability, IFirstnameGiver
    {
        [Multiline]
        public string FirstNames;

        public string GiveName(Recruit recruit)
        {
            // A trailing newline adds an empty candidate.
            return FirstNames.Split('\n').GetRandomItem();
        }
    }
}
