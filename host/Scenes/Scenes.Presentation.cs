// Sound, checks and debug tools in the scenes. Scene 0: the music (MusicManager, kept across scenes) and the main
// menu's Mute button (MainMenuManager's track). Scene 1: the voice lines of a selection and the town ambience (the
// regiment and town panels take these handlers), the Steam ownership check (NetworkSessionMetrics) with the pirate
// party it clones (a template kept off), the end turn button's frames and the debug info texts (version, FPS), a
// planting survey tilemap over the map, and the debug tools under "Debug tools", those that take the mouse off until
// a developer turns them on.
using System.Linq;
using Aoiti.Animations;
using Aoiti.Maps;
using Aoiti.Parties;
using TMPro;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace GameHost
{
    public static partial class Scenes
    {
        [Part(10)]
        static void MainMenuMusic()
        {
            GameObject go = Root("Music");
            AudioSource track = Make.Component<AudioSource>(go);
            Make.Component<MusicManager>(go, m =>
            {
                m.musicCollection[MusicManager.MusicState.mainMenu] = Content.List(Content.menuTheme);
                m.musicCollection[MusicManager.MusicState.lowTension] = Content.List(Content.calmSeas, Content.openWaters);
                m.musicCollection[MusicManager.MusicState.highTension] = Content.List(Content.warDrums);
            });
            GameObject canvas = s_Roots.First(r => r.name == "Canvas");
            MainMenuManager menu = canvas.GetComponent<MainMenuManager>();
            Serialized.Set(menu, "_MenuTrack", track);
            Make.Button(canvas.transform.Find("Main menu").gameObject, "Mute", "Mute", menu.MuteUnmute);
        }

        [Part(45)]
        static void GameSounds()
        {
            GameObject sounds = Root("Sounds");
            GameObject voice = Make.Child(sounds, "Voice lines");
            Make.Component<SpeechHandler>(voice, s => Serialized.Set(s, "audioSource", Make.Component<AudioSource>(voice)));
            GameObject ambience = Make.Child(sounds, "Town ambience");
            Make.Component<TownSoundsHandler>(ambience, t =>
            {
                Serialized.Set(t, "audioSource", Make.Component<AudioSource>(ambience));
                Serialized.Set(t, "traitClips", Content.List(new TownSoundsHandler.TraitToClips { trait = Content.baseCitizenTrait, priority = 1, clips = new[] { Content.marketChatter } }));
                Serialized.Set(t, "emptyTownClips", new[] { Content.emptyStreets });
                Serialized.Set(t, "dayTownClips", new[] { Content.dayStreets });
                Serialized.Set(t, "nightTownClips", new[] { Content.nightCrickets });
            });
        }

        /// <summary>The Steam ownership check, joined to the turn cycle, and the free state's pirate party that it clones
        /// (a scene party kept off: the check turns its clone on).</summary>
        [Part(45)]
        static void GameSteamCheck()
        {
            GameObject go = Root("Network session metrics");
            Party pirates = Party(freeState, new Vector3Int(Separator, MapHeight / 2, 0), Content.soldier, Content.soldier, Content.soldier);
            pirates.name = "Pirate party";
            s_Roots.Remove(pirates.gameObject);
            pirates.transform.SetParent(go.transform, false);
            Make.Component<NetworkSessionMetrics>(go, m => Serialized.Set(m, "PiratePartyTemplate", pirates.GetComponentInChildren<Regiment>(true)));
        }

        [Part(45)]
        static void GameDebugTools()
        {
            GameObject tools = Root("Debug tools");
            Make.Component<TestSelectTown>(Make.Child(tools, "Select town", active: false));
            Make.Component<TestDropRegiment>(Make.Child(tools, "Drop regiment", active: false));
            Make.Component<TestFuseParties>(Make.Child(tools, "Fuse parties", active: false));
            Make.Component<TestStartingConditionsSetup>(Make.Child(tools, "Starting conditions", active: false));
            Make.Component<TestTradeRouteDrawer>(Make.Child(tools, "Trade route drawer"));
            Make.Component<TestStrategy>(Make.Child(tools, "Strategy"), t => { t.testTrait = Content.drilled; t.testRecruitType = Content.soldier; t.testRecruitMinTownPop = 2; });

            GameObject grid = topologyMap.transform.parent.gameObject;
            Tilemap survey = Tilemap(grid, "Planting survey");
            var tile = ScriptableObject.CreateInstance<Tile>();
            tile.name = "planting survey";
            tile.sprite = Content.blank;
            tile.flags = TileFlags.None;
            // the map's inner cells: the tool reads six neighbours of each cell of its survey
            for (int x = 1; x < MapWidth - 1; x++)
            {
                for (int y = 1; y < MapHeight - 1; y++)
                {
                    survey.SetTile(new Vector3Int(x, y, 0), tile);
                    survey.SetColor(new Vector3Int(x, y, 0), Color.clear);
                }
            }
            var sugar = gameManager.replantationConditions[Content.sugar];
            Make.Component<testPlantingConditions>(Make.Child(tools, "Planting conditions"), t =>
            {
                t.mainMap = map;
                t.surveymap = survey;
                t.plantationSettings = Content.plantation;
                t.matchColor = Color.green;
                t.humidityTreshold = sugar.humidityLimits;
                t.shadeThreshold = sugar.shadeLimits;
                t.tempThreshold = sugar.temperatureLimits;
            });
        }

        /// <summary>The end turn button's animations, and the debug info in a corner of the screen: the version and the frame rate.</summary>
        [Part(85)]
        static void GameDebugInfo()
        {
            SpriteCollection endTurn = uiManager.EndTurnAnimator.spriteCollection;
            endTurn["idle"] = Content.Anim("End turn idle", 0.5f, true, 2);
            endTurn["ready"] = Content.Anim("End turn ready", 0.25f, true, 2);

            GameObject info = Make.Ui(canvas, "Debug info");
            DebugInfo(info, "Version", "version", "(Steam)");
            DebugInfo(info, "FPS", "FPS", "");
        }

        static void DebugInfo(GameObject parent, string name, string dataType, string suffix)
        {
            TextMeshProUGUI text = Make.Text(parent, name);
            Make.Component<DebugInfoShower>(text.gameObject, d =>
            {
                var field = typeof(DebugInfoShower).GetField("dataType", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                field.SetValue(d, System.Enum.Parse(field.FieldType, dataType));
                Serialized.Set(d, "suffix", suffix);
            });
        }
    }
}
