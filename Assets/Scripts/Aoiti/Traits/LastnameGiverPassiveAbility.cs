/*
 * Gives a recruit a last name by picking a random line of the multiline LastNames text; the
 * recruit argument is not used.
 */
using UnityEngine;
using Aoiti.Parties;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/Social/new Lastname Giver Pa.")]
    public class LastnameGiverPassiveAbility : Ability, ILastnameGiver
    {
        [Multiline(20)]
        public string LastNames;

        public string GiveName(Recruit recruit)
        {
            return LastNames.Split('\n').GetRandomItem();
        }
    }
}
