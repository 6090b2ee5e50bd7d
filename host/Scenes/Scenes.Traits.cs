// Scene 1: what the scene file holds of the recruits' traits (each nation's culture and faith, given to its people at
// birth and held by the scene's own recruits; the unrest of Cahokia, a tributary town of the Aztecs), and the debug
// object that shuffles a town's traits (ShuffleTownTraits, whose inspector button is the "Debug/Shuffle town traits"
// button here).
using System.Collections.Generic;
using System.Linq;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using UnityEngine;

namespace GameHost
{
    public static partial class Scenes
    {
        [Part(35)]
        static void GameCultures()
        {
            foreach (Faction nation in playableFactions)
            {
                Trait culture = nation.naming.noun == "England" ? Content.germanicTrait : Content.latinTrait;
                nation.recruitType_dependent_starter_traits[Content.laborer] = new List<Trait> { culture, Content.catholicTrait };
            }
            foreach (Town town in towns.GetComponentsInChildren<Town>(true))
            {
                HoldCulture((Faction)Serialized.Get(town, "_ownerFaction"), town.GetComponentsInChildren<Recruit>(true));
                if (town.name == "Cahokia")
                {
                    foreach (Recruit citizen in town.GetComponentsInChildren<Recruit>(true).Take(2))
                    {
                        citizen.AddTrait(Content.dissatisfiedTrait);
                    }
                }
            }
            foreach (Party party in s_Roots.Select(r => r.GetComponent<Party>()).Where(p => p != null))
            {
                HoldCulture(party.faction, party.GetComponentsInChildren<Recruit>(true));
            }

            GameObject debug = Root("Debug", true);
            ShuffleTownTraits shuffle = Make.Component<ShuffleTownTraits>(debug, s => Serialized.Set(s, "targetTown", demoFaction.CapitalTown));
            Make.Button(debug, "Shuffle town traits", "Shuffle town traits", shuffle.Shuffle);
        }

        /// <summary>The nation's culture and faith on its recruits of the scene.</summary>
        static void HoldCulture(Faction nation, IEnumerable<Recruit> recruits)
        {
            if (nation.recruitType_dependent_starter_traits.TryGetValue(Content.laborer, out List<Trait> culture))
            {
                foreach (Recruit recruit in recruits)
                {
                    recruit.traitManager.AddAll(culture);
                }
            }
        }
    }
}
