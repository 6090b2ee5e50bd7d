// The prefabs that game code instantiates (PrefabsManager's), with the components the code looks for.
using System;
using Aoiti.Animations;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using UnityEngine;

namespace GameHost
{
    public static partial class Content
    {
        /// <summary>
        /// Caches flag collections by nation name, so repeated Flags calls for one nation return
        /// the same asset.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, FlagSpriteCollection> s_Flags = new System.Collections.Generic.Dictionary<string, FlagSpriteCollection>();
        public static GameObject recruitPrefab, regimentPrefab, partyPrefab, townPrefab, shipPrefab, factionPrefab;
        /// <summary>The windows UIManager instantiates: a text, an image and one (message) or two (modal) buttons.</summary>
        public static GameObject messageWindowPrefab, modalWindowPrefab;

        [Part(60)]
        static void BuildPrefabs()
        {
            // The recruit starts with a blank sprite, which its animations later replace.
            recruitPrefab = Make.Prefab("Recruit", go => { Make.Component<SpriteRenderer>(go, r => r.sprite = blank); Make.Component<Recruit>(go); });
            partyPrefab = Make.Prefab("Party", go => Make.Component<Party>(go));
            regimentPrefab = Make.Prefab("Regiment", go =>
            {
                // The flag's renderer and FlagAnimatorController sit on a child object, while
                // Regiment sits on the root.
                GameObject flag = Make.Child(go, "Flag");
                Make.Component<SpriteRenderer>(flag, r => r.sprite = blank);
                Make.Component<FlagAnimatorController>(flag);
                Make.Component<Regiment>(go);
            });
            shipPrefab = Make.Prefab("Ship", go => { Make.Component<SpriteRenderer>(go, r => r.sprite = blank); Make.Component<Ship>(go); });
            townPrefab = Make.Prefab("Town", go =>
            {
                // Center, citizen and twelve buildings ("Building 0" to "Building 11") are child
                // renderers handed to TownDetailsDrawer by field name, with the buildings kept in
                // creation order; townDetails must be built before this runs.
                var center = Make.Component<SpriteRenderer>(Make.Child(go, "Center"));
                var citizen = Make.Component<SpriteRenderer>(Make.Child(go, "Citizen"));
                var buildings = new System.Collections.Generic.List<SpriteRenderer>();
                for (int i = 0; i < 12; i++)
                {
                    buildings.Add(Make.Component<SpriteRenderer>(Make.Child(go, "Building " + i)));
                }
                Make.Component<Town>(go);
                Make.Component<TownDetailsDrawer>(go, d =>
                {
                    Serialized.Set(d, "buildings", buildings);
                    Serialized.Set(d, "towncenter", center);
                    Serialized.Set(d, "citizen", citizen);
                    Serialized.Set(d, "townDetailsCollection", townDetails);
                });
            });
            // The message window gets one button and the modal window gets two.
            messageWindowPrefab = WindowPrefab("Message window", 1);
            modalWindowPrefab = WindowPrefab("Modal window", 2);
            // Every faction made from this prefab starts with a new Warehouse, the "Rebels" flags
            // and the techtree, so techtree must already exist.
            factionPrefab = Make.Prefab("Faction", go => Make.Component<Faction>(go, f => { f.warehouse = new Warehouse(); f.flagSpriteCollection = Flags("Rebels"); f.techtree = techtree; }));
        }

        static GameObject WindowPrefab(string name, int buttons)
        {
            return Make.Prefab(name, go =>
            {
                Make.Text(go, "Text");
                Make.Component<UnityEngine.UI.RawImage>(Make.Ui(go, "Image"));
                // Buttons are named "Button 0", "Button 1" and so on, and each starts with an
                // empty label.
                for (int i = 0; i < buttons; i++)
                {
                    Make.Button(go, "Button " + i, "");
                }
            }, true);
        }

        /// <summary>A faction's flags: every flag state one named blank frame.</summary>
        public static FlagSpriteCollection Flags(string nation)
        {
            // The truth test on known treats a cached asset that Unity reports as destroyed as
            // missing, so it is built again and replaces the entry.
            if (s_Flags.TryGetValue(nation, out var known) && known)
            {
                return known;
            }
            // The new collection is cached before it is filled.
            var flags = s_Flags[nation] = Asset<FlagSpriteCollection>(nation + " flags");
            Sprite flag = Sprite("flag of " + nation);
            foreach (FlagState state in Enum.GetValues(typeof(FlagState)))
            {
                // The Static state gets one frame and every other state gets two; for
                // Flags("Rebels") these are "flag of Rebels" and "flag of Rebels waving".
                flags.Add(state, state == FlagState.Static ? Frames(flag) : Frames(flag, Sprite("flag of " + nation + " waving")));
            }
            return flags;
        }
    }
}
