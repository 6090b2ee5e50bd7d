// Scene 0, the main menu: MainMenuManager and its buttons, wired as the scene wires them.
using UnityEngine;
using UnityEngine.EventSystems;

namespace GameHost
{
    public static partial class Scenes
    {
        [Part(0)]
        static void MainMenu()
        {
            Make.Component<Camera>(Root("Main Camera"), c => { c.tag = "MainCamera"; c.orthographic = true; });
            Make.Component<EventSystem>(Root("EventSystem"));

            // MainMenuLanguage looks up the names Canvas and Main menu, so renaming either breaks
            // that lookup.
            GameObject canvas = Root("Canvas", true);
            Make.Component<Canvas>(canvas);
            MainMenuManager menu = Make.Component<MainMenuManager>(canvas);

            GameObject panel = Make.Ui(canvas, "Main menu");
            Make.Text(panel, "Title", "New World");
            // MainMenuLanguage gives every text except the one named Version a PrivaDexCompanion,
            // so this text keeps Application.version as it is.
            Make.Text(panel, "Version", Application.version);
            // Both game buttons load the same scene. They differ only in the flag each one sets
            // first.
            Make.Button(panel, "New game", "New game", () => { menu.SetNewGame(true); menu.LoadLevel(GameName); });
            Make.Button(panel, "Tutorial", "Tutorial", () => { menu.SetTutorial("Tutorial"); menu.LoadLevel(GameName); });
            Make.Button(panel, "Quit", "Quit", menu.QuitGame);
        }
    }
}
