// Scene 1: the new game window (NewGameSetup): the player's nation (a SwitchUI), its flag, portrait and starting
// techs, the demo notices, hotseat, the West/East map regenerate buttons and the launch button.
using Aoiti.Industry;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost
{
    public static partial class Scenes
    {
        /// <summary>
        /// Reads playableFactions and demoFaction, which GameNations sets, as well as the two map
        /// generators. The window is built under canvas.
        /// </summary>
        [Part(60)]
        static void GameNewGameSetup()
        {
            GameObject window = Make.Ui(canvas, "New game");
            Make.Text(window, "Title", "Choose your nation");

            GameObject switchObject = Make.Ui(window, "Nation");
            // The switch's buttons and name text are children of switchObject itself. White and
            // gray are its enabled and disabled text colours.
            SwitchUI nation = Make.Component<SwitchUI>(switchObject, s =>
            {
                Serialized.Set(s, "leftButton", Make.Button(switchObject, "Previous", "<"));
                Serialized.Set(s, "text", Make.Text(switchObject, "Name"));
                Serialized.Set(s, "rightButton", Make.Button(switchObject, "Next", ">"));
                Serialized.Set(s, "normalTextColor", Color.white);
                Serialized.Set(s, "disabledTextColor", Color.gray);
            });

            GameObject hotseat = Make.Ui(window, "Hotseat");
            GameObject hotseatPlayers = Make.Ui(hotseat, "Players");
            // The player button is kept inactive; the setup receives it as
            // hotseatPlayerButtonReference below.
            Button hotseatPlayer = Make.Button(hotseatPlayers, "Player", "", null);
            hotseatPlayer.gameObject.SetActive(false);

            // Each of the three notices is a UI object with a text child. The demo notices' Image
            // components become the setup's blockers.
            GameObject demo = Make.Ui(window, "Demo notice");
            Make.Text(demo, "Text", "Demo version");
            GameObject demoNation = Make.Ui(window, "Not in demo");
            Make.Text(demoNation, "Text", "This nation is not playable in the demo.");
            GameObject tutorialLady = Make.Ui(window, "Tutorial lady");
            Make.Text(tutorialLady, "Text", "Welcome, governor!");

            NewGameSetup setup = Make.Component<NewGameSetup>(window, s =>
            {
                // This is a list copy of the static array, so the setup can change its list
                // without altering playableFactions.
                s.playableFactions = new System.Collections.Generic.List<Aoiti.Factions.Faction>(playableFactions);
                s.demoFaction = demoFaction;
                Serialized.Set(s, "PlayerFlag", Make.Image(window, "Flag"));
                Serialized.Set(s, "PlayerPortrait", Make.Image(window, "Portrait"));
                Serialized.Set(s, "starterTechsText", Make.Text(window, "Starting techs"));
                Serialized.Set(s, "playerSwitchUI", nation);
                Serialized.Set(s, "minimap", Minimap(window, "Minimap", false));
                Serialized.Set(s, "notAvailInDemoBlockers", new[] { Make.Component<Image>(demo) });
                Serialized.Set(s, "notAvailFactionInDemoBlocker", Make.Component<Image>(demoNation));
                Serialized.Set(s, "TutorialLadyCanvasGroup", Make.Component<CanvasGroup>(tutorialLady));
                Serialized.Set(s, "hotseatPlayerButtonReference", hotseatPlayer.gameObject);
                // Each resource gets a MinMaxInt range, such as gold 20 to 40 and wagons 2 to 4.
                Serialized.Set(s, "StartingResources", new SerializableDictionary<ResourceType, MinMaxInt>
                {
                    { Content.gold, new MinMaxInt(20, 40) },
                    { Content.meal, new MinMaxInt(5, 10) },
                    { Content.timber, new MinMaxInt(5, 10) },
                    { Content.wagon, new MinMaxInt(2, 4) },
                    { Content.vessel, new MinMaxInt(2, 4) },
                });
            });
            // These controls are made after the setup exists because they bind its methods; the
            // same holds for the fields set on setup below.
            Make.Toggle(hotseat, "Hotseat mode", "Hotseat", setup.SetHotSeatMode);
            Make.Button(hotseat, "Add player", "Add to hotseat", setup.AddToHotSeat);
            Serialized.Set(setup, "WesternHemisphereRegenButton", Make.Button(window, "Regenerate West", "New World map", westGenerator.RegenerateWithRandomSeed));
            Serialized.Set(setup, "EasternHemisphereRegenButton", Make.Button(window, "Regenerate East", "Old World map", eastGenerator.RegenerateWithRandomSeed));
            // A single launch button that calls LaunchGame with true.
            Serialized.Set(setup, "LaunchGameButtons", new[] { Make.Button(window, "Launch", "Launch", () => setup.LaunchGame(true)) });
        }
    }
}
