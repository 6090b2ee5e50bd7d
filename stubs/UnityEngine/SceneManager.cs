// Stand-in for UnityEngine.SceneManagement: the scenes are the ones the host registers (an index, a name
// and a builder that creates the scene's objects); loading one unloads the current scene at the end of the frame.
// After a load, objects destroyed in Awake are gone and OnLevelWasLoaded is sent (not for the first scene of the run).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Keeps exactly one scene loaded. A load request is stored in s_Pending, and
    /// ProcessPendingLoads carries it out once the host signals the end of the frame. It unloads
    /// the old scene through Engine, gives the new scene a fresh handle, and runs the registered
    /// builder. It then raises the unloaded, active-changed and loaded events.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        public int handle => m_Handle;
        public int buildIndex => SceneManager.s_Scenes.TryGetValue(m_Handle, out var s) ? s.index : -1;
        public string name => SceneManager.s_Scenes.TryGetValue(m_Handle, out var s) ? s.name : null;
        /// <summary>
        /// Gives the scene name, whereas Unity gives the asset path of the scene file.
        /// </summary>
        public string path => name;
        public bool isLoaded => SceneManager.s_Scenes.ContainsKey(m_Handle) && SceneManager.s_ActiveHandle == m_Handle;
        public bool IsValid() => SceneManager.s_Scenes.ContainsKey(m_Handle);
        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return Engine.LiveGameObjects().Where(g => g.transform.parent == null && !g.m_IsAsset && !g.m_DontDestroyOnLoad && g.m_SceneHandle == h).ToArray();
        }

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneInfo
        {
            public int index;
            public string name;
        }

        static readonly List<(int index, string name, Action build)> s_Registered = new List<(int, string, Action)>();
        internal static readonly Dictionary<int, SceneInfo> s_Scenes = new Dictionary<int, SceneInfo>();
        internal static int s_ActiveHandle = 1;
        static int s_NextHandle = 2;
        static (int index, AsyncOperation op)? s_Pending;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            s_Scenes[1] = new SceneInfo { index = -1, name = "Untitled" };
        }

        /// <summary>Host: a scene of the build, with the code that creates its objects.</summary>
        public static void Register(int buildIndex, string name, Action build)
        {
            s_Registered.RemoveAll(s => s.index == buildIndex);
            s_Registered.Add((buildIndex, name, build));
        }

        /// <summary>
        /// Fixed at 1 in this stub, whereas Unity counts every loaded scene, so additive loads
        /// raise it there.
        /// </summary>
        public static int sceneCount => 1;
        public static int loadedSceneCount => 1;
        public static int sceneCountInBuildSettings => s_Registered.Count;

        public static Scene GetActiveScene() => new Scene { m_Handle = s_ActiveHandle };
        public static Scene GetSceneAt(int index) => GetActiveScene();
        public static Scene GetSceneByBuildIndex(int buildIndex) => GetActiveScene().buildIndex == buildIndex ? GetActiveScene() : default;
        /// <summary>
        /// Changes nothing and only reports whether the scene is already active, unlike Unity,
        /// which makes a loaded scene the active one.
        /// </summary>
        public static bool SetActiveScene(Scene scene) => scene.m_Handle == s_ActiveHandle;

        internal static Scene SceneOf(GameObject go)
        {
            GameObject root = go.transform.root.gameObject;
            if (root.m_IsAsset)
            {
                return default;
            }
            return new Scene { m_Handle = root.m_DontDestroyOnLoad ? -1 : root.m_SceneHandle };
        }

        static int IndexOf(string sceneName)
        {
            foreach (var s in s_Registered)
            {
                if (s.name == sceneName || s.name.EndsWith("/" + sceneName))
                {
                    return s.index;
                }
            }
            throw new ArgumentException($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings");
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(string sceneName) => LoadScene(IndexOf(sceneName), LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(IndexOf(sceneName), mode);
        /// <summary>
        /// The mode is ignored and every load replaces the current scene, unlike Unity, where
        /// Additive keeps the current scene loaded.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            s_Pending = (sceneBuildIndex, new AsyncOperation());
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(IndexOf(sceneName), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => LoadSceneAsync(IndexOf(sceneName), mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            AsyncOperation op = new AsyncOperation();
            s_Pending = (sceneBuildIndex, op);
            return op;
        }

        // Loads the pending scene: at the end of the frame for LoadScene; an async load first reports progress for a frame.
        internal static void ProcessPendingLoads(bool endOfFrame)
        {
            if (s_Pending == null)
            {
                return;
            }
            var (index, op) = s_Pending.Value;
            if (!endOfFrame)
            {
                op.progress = Math.Max(op.progress, 0.9f);
                return;
            }
            if (!op.allowSceneActivation)
            {
                op.progress = 0.9f;
                return;
            }
            s_Pending = null;
            var reg = s_Registered.FirstOrDefault(s => s.index == index);
            if (reg.build == null)
            {
                Debug.LogError($"Scene with build index {index} couldn't be loaded because it has not been added to the build settings");
                return;
            }
            Scene old = GetActiveScene();
            Engine.UnloadScene(true);
            s_Scenes.Remove(old.m_Handle);
            sceneUnloaded?.Invoke(old);
            int handle = s_NextHandle++;
            s_Scenes[handle] = new SceneInfo { index = reg.index, name = reg.name };
            s_ActiveHandle = handle;
            Time.LevelLoaded();
            reg.build();
            Engine.LevelWasLoaded(reg.index, old.m_Handle != 1);
            Scene scene = GetActiveScene();
            activeSceneChanged?.Invoke(old, scene);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
            op.Complete();
        }

        /// <summary>Host: loads a scene now, as the first scene of the build is loaded at start.</summary>
        public static void LoadSceneNow(int sceneBuildIndex)
        {
            LoadScene(sceneBuildIndex);
            ProcessPendingLoads(true);
        }

        internal static void ResetScenes()
        {
            s_Pending = null;
            s_Scenes.Clear();
            s_ActiveHandle = 1;
            s_Scenes[1] = new SceneInfo { index = -1, name = "Untitled" };
        }
    }
}
