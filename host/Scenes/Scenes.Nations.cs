// Scene 1: the "Nations" object holding the factions (three playable nations in the Old World, the natives of the
// New World, and the free states and civilians that the game hands towns and refugees to), their towns under
// "Towns" (capitals of recruits; England and Portugal also hold a second town, whose farms their merchants' routes start
// from), and a party with a regiment for each playable nation.
using System.Collections.Generic;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Techs;
using Aoiti.Traits;
using UnityEngine;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>The playable nations in the order NewGameSetup offers them; the demo build lets only the demo nation start.</summary>
        public static Faction[] playableFactions;
        /// <summary>
        /// These four are null until GameNations assigns them, so GameNewGameSetup
        /// (playableFactions, demoFaction), GameTechs (demoFaction) and GameSteamCheck (freeState)
        /// need this part to have run first.
        /// </summary>
        public static Faction demoFaction, natives, freeState, civilians;

        /// <summary>
        /// Builds six factions and eight towns, then one party per playable nation, and finally
        /// hands the factions to gameManager. The towns must exist before the parties because each
        /// party is placed from its nation's CapitalTown.
        /// </summary>
        [Part(30)]
        static void GameNations()
        {
            // Every Faction below becomes a child of this root; Nation names each child after the
            // nation's noun.
            GameObject nations = Root("Nations");
            // Each playable nation gets playableFactionAI, two starter techs and one starter
            // recruit, and passes no social class, so Nation falls back to Content.laborer.
            Faction england = Nation(nations, "England", "English", new Color(0.2f, 0.3f, 0.8f), Content.playableFactionAI,
                new[] { Content.carpentry, Content.trade }, new[] { Content.merchant });
            Faction castile = Nation(nations, "Castile", "Castilian", new Color(0.85f, 0.7f, 0.1f), Content.playableFactionAI,
                new[] { Content.agriculture, Content.drill }, new[] { Content.soldier });
            Faction portugal = Nation(nations, "Portugal", "Portuguese", new Color(0.1f, 0.6f, 0.3f), Content.playableFactionAI,
                new[] { Content.agriculture, Content.exploration }, new[] { Content.explorer });
            // Only the natives pass a social class (Content.native); the empty arrays give empty
            // lists rather than null in Nation.
            natives = Nation(nations, "Natives", "Native", new Color(0.6f, 0.3f, 0.2f), Content.passiveAI, new Tech[0], new RecruitType[0], Content.native);
            freeState = Nation(nations, "Free states", "Free", new Color(0.5f, 0.5f, 0.5f), Content.passiveAI, new Tech[0], new RecruitType[0]);
            civilians = Nation(nations, "Civilians", "Civilian", new Color(0.8f, 0.8f, 0.8f), Content.passiveAI, new Tech[0], new RecruitType[0]);
            // The chained assignment sets false on all three non-playable factions; the playable
            // three keep whatever isNegotiable they start with.
            natives.isNegotiable = freeState.isNegotiable = civilians.isNegotiable = false;
            // NewGameSetup copies this array in this order, so it decides the order of the nation
            // switch.
            playableFactions = new[] { england, castile, portugal };
            demoFaction = castile;

            // Capitals get 4 recruits and the second towns get 3. York, Porto, Cahokia and Cuzco
            // are not stored anywhere here, so they exist only as scene objects under their owner.
            england.CapitalTown = Town("London", england, new Vector3Int(34, 21, 0), Content.laborer, 4, Content.grain, Content.timber, Content.fish);
            castile.CapitalTown = Town("Toledo", castile, new Vector3Int(31, 8, 0), Content.laborer, 4, Content.grain, Content.timber);
            portugal.CapitalTown = Town("Lisboa", portugal, new Vector3Int(27, 14, 0), Content.laborer, 4, Content.grain, Content.fish);
            Town("York", england, new Vector3Int(38, 17, 0), Content.laborer, 3, Content.grain, Content.sugar);
            Town("Porto", portugal, new Vector3Int(28, 18, 0), Content.laborer, 3, Content.grain, Content.tobacco);
            natives.CapitalTown = Town("Tenochtitlan", natives, new Vector3Int(10, 9, 0), Content.native, 3, Content.grain, Content.sugar);
            Town("Cahokia", natives, new Vector3Int(13, 19, 0), Content.native, 3, Content.furs);
            Town("Cuzco", natives, new Vector3Int(7, 15, 0), Content.native, 3, Content.tobacco);

            // Relies on CapitalTown being set above for every playable nation; a missing capital
            // would throw here. London at (34,21,0) gives its party the cell (35,21,0).
            foreach (Faction nation in playableFactions)
            {
                Party(nation, nation.CapitalTown.locatedCell + Vector3Int.right, Content.soldier);
            }

            // This list puts castile first, while playableFactions puts england first; code
            // reading either one sees a different order.
            gameManager.allFactions = new List<Faction> { castile, england, portugal, natives, freeState, civilians };
            gameManager.freeState = freeState;
            gameManager.civilianState = civilians;
            gameManager.nativesState = natives;
            // Castile is the local player, the first active player and the only hotseat faction,
            // the same faction as demoFaction.
            gameManager.localPlayer = gameManager.activePlayer = castile;
            gameManager.hotseatFactions = new[] { castile };
        }

        static Faction Nation(GameObject nations, string noun, string adjective, Color color, AIBehaviour ai, Tech[] starterTechs, RecruitType[] starterRecruits, RecruitType socialClass = null)
        {
            return Make.Component<Faction>(Make.Child(nations, noun), f =>
            {
                f.naming = new NationNaming { noun = noun, adjective = adjective };
                f.color = color;
                f.flagSpriteCollection = Content.Flags(noun);
                // For noun "England" the king is "King of England", and the portrait sprite is
                // looked up by "portrait of the king of England".
                f.kingInfo = new Faction.KingInfo { name = "King of " + noun, portrait = Content.Sprite("portrait of the king of " + noun), traits = new Trait[0] };
                // These are newline-separated name lists built from noun and adjective:
                // "England"/"English" gives "New England", "English Harbour", "English Hill" and
                // "San England", "Port England", "Fort English".
                f.townNames = new Faction.CityNamingScheme { oldWorldCityNames = $"New {noun}\n{adjective} Harbour\n{adjective} Hill", newWorldCityNames = $"San {noun}\nPort {noun}\nFort {adjective}" };
                f.techtree = Content.techtree;
                // new List copies the array's elements, so later changes to these lists do not
                // touch the arrays passed in.
                f.starterTechs = new List<Tech>(starterTechs);
                f.starterRecruits = new List<RecruitType>(starterRecruits);
                f.socialClasses = new List<RecruitType> { socialClass ?? Content.laborer };
                // Every faction, natives and passive states included, gets trainExplorer as a
                // capital recruitment and an empty town recruitment list.
                f.capitalRecruitments = new List<Recruitment> { Content.trainExplorer };
                f.townRecruitments = new List<Recruitment>();
                f.AIbehaviour = ai;
            });
        }

        /// <summary>A town of the scene (a Town prefab instance under "Towns") with its recruits, on a site painted for it.</summary>
        static Town Town(string name, Faction owner, Vector3Int cell, RecruitType people, int population, params Aoiti.Industry.ResourceType[] resources)
        {
            // The site is painted for these resources before the prefab is placed on the same
            // cell.
            PaintTownSite(cell, resources);
            Town town = Make.Instance<Town>(Content.townPrefab, towns, name);
            // These private serialized fields are written by name, so they must match the Town
            // class's field names exactly.
            Serialized.Set(town, "_name", name);
            Serialized.Set(town, "cell", cell);
            Serialized.Set(town, "_ownerFaction", owner);
            // The world position comes from the same cell stored in the field, so the visible town
            // and its logical cell agree.
            town.transform.position = topologyMap.CellToWorld(cell);
            // Adds population recruits of one type as children of the town; a population of 0 adds
            // none.
            for (int i = 0; i < population; i++)
            {
                Recruit(town.gameObject, people);
            }
            return town;
        }

        /// <summary>A party of the scene (a root) with one regiment of recruits on the cell.</summary>
        static Party Party(Faction faction, Vector3Int cell, params RecruitType[] recruits)
        {
            // The root is named from the adjective (e.g. "English party"), and that name is copied
            // into partyName.
            GameObject root = Root(faction.naming.adjective + " party");
            Party party = Make.Component<Party>(root, p => { p.faction = faction; p.partyName = root.name; });
            Regiment regiment = Make.Instance<Regiment>(Content.regimentPrefab, root, "regiment");
            regiment.cell = cell;
            regiment.transform.position = topologyMap.CellToWorld(cell);
            // Recruit i takes slot position i, so recruits.Length must stay within
            // RECRUITSLOTPOSITIONS.
            for (int i = 0; i < recruits.Length; i++)
            {
                Recruit(regiment.gameObject, recruits[i]).transform.localPosition = Aoiti.Parties.Regiment.RECRUITSLOTPOSITIONS[i];
            }
            return party;
        }

        /// <summary>A recruit of the scene (a Recruit prefab instance) as its serialized fields hold it.</summary>
        static Recruit Recruit(GameObject parent, RecruitType type)
        {
            // The recruit object, its type and its recruitName all come from the same RecruitType.
            Recruit recruit = Make.Instance<Recruit>(Content.recruitPrefab, parent, type.recruitName);
            recruit.type = type;
            recruit.recruitName = type.recruitName;
            recruit.traitManager = new TraitManager(type.starterTraits, recruit);
            // The recruit starts full: base action points, max hitpoints and max discipline.
            recruit.remainingActionPoints = type.baseActionPoints;
            Serialized.Set(recruit, "_remainingHitpoints", type.maxHitpoints);
            Serialized.Set(recruit, "_remainingDisciplinePoints", type.maxDisciplinePoints);
            // The prefab must carry a SpriteRenderer, otherwise GetComponent returns null and this
            // line throws.
            recruit.GetComponent<SpriteRenderer>().sprite = type.sprite;
            return recruit;
        }
    }
}
