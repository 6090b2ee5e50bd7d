// The two scenes of the build, as their scene files would hold them: 0, the main menu; 1, the game. Each file of this
// partial class builds a group of objects in a [Part(order)] method named MainMenu… or Game…; a scene's roots stay
// asleep while it is built and wake together at the end, in the order they were made (as Unity wakes a loaded scene).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GameHost
{
    public static partial class Scenes
    {
        public const int MainMenuIndex = 0, GameIndex = 1;
        public const string MainMenuName = "MainMenu", GameName = "Game";

        static readonly List<GameObject> s_Roots = new List<GameObject>();

        /// <summary>Registers the scenes of the build.</summary>
        public static void Register()
        {
            SceneManager.Register(MainMenuIndex, MainMenuName, () => Build("MainMenu"));
            SceneManager.Register(GameIndex, GameName, () => Build("Game"));
        }

        static void Build(string scene)
        {
            s_Roots.Clear();
            Parts.Run(typeof(Scenes), scene);
            foreach (GameObject root in s_Roots.ToArray())
            {
                root.SetActive(true);
            }
            s_Roots.Clear();
        }

        /// <summary>A root object of the scene being built (asleep until the scene is built).</summary>
        public static GameObject Root(string name, bool ui = false)
        {
            GameObject go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            go.SetActive(false);
            s_Roots.Add(go);
            return go;
        }
    }
}
