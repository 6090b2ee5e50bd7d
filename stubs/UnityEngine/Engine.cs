// Stand-in for Unity's player loop. Not a Unity API: the host (and tests) step it one frame at a time.
// A frame runs: Start, posted async continuations, Update, Invoke timers, coroutines, LateUpdate, OnGUI,
// end-of-frame coroutines, deferred destroys, pending scene loads, then advances Time.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the scene's GameObjects, assets, pending destroys and queued Starts in static lists
    /// that last for the whole run. The host steps the loop with Frame, Frames or FramesUntil, and
    /// Reset clears everything between runs. Each message pass walks Behaviours, which copies the
    /// object list first, so GameObjects made during a pass are not visited by that pass.
    /// </summary>
    public static class Engine
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<ScriptableObject> s_Assets = new List<ScriptableObject>();
        static readonly List<(Object obj, float at)> s_PendingDestroy = new List<(Object, float)>();
        static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        static MainThreadContext s_Context = new MainThreadContext();
        internal static Thread s_MainThread;

        /// <summary>Seconds added to Time.time each frame.</summary>
        public static float frameDeltaTime = 1f / 60f;
        /// <summary>Every exception logged by the game's code (Update, coroutines, async continuations).</summary>
        public static readonly List<Exception> exceptions = new List<Exception>();
        /// <summary>Runs at the end of every frame (after destroys and scene loads); used by tween stand-ins.</summary>
        public static event Action frameEnded;
        /// <summary>Runs after Update each frame; used by tween stand-ins.</summary>
        public static event Action afterUpdate;

        internal sealed class InvokeTimer
        {
            public string method;
            public float next;
            public float repeat;
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            public readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == s_MainThread)
                {
                    d(state);
                    return;
                }
                using ManualResetEventSlim done = new ManualResetEventSlim();
                queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>Makes the calling thread the game thread: async continuations of game code come back to it.</summary>
        public static void Attach()
        {
            s_MainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        internal static void Register(GameObject go)
        {
            s_GameObjects.Add(go);
        }

        internal static void RegisterAsset(ScriptableObject so)
        {
            s_Assets.Add(so);
        }

        internal static IEnumerable<GameObject> LiveGameObjects() => s_GameObjects.Where(g => !g.m_Destroyed).ToArray();

        internal static IEnumerable<Object> AllObjects()
        {
            foreach (GameObject g in s_GameObjects.ToArray())
            {
                if (g.m_Destroyed) continue;
                yield return g;
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (!c.m_Destroyed) yield return c;
                }
            }
            foreach (ScriptableObject so in s_Assets.ToArray())
            {
                if (!so.m_Destroyed) yield return so;
            }
        }

        internal static IEnumerable<Object> AllSceneObjectsOfType(Type type, bool includeInactive)
        {
            foreach (GameObject g in s_GameObjects.ToArray())
            {
                if (g.m_Destroyed || g.IsAssetHierarchy || (!includeInactive && !g.activeInHierarchy))
                {
                    continue;
                }
                if (type.IsInstanceOfType(g))
                {
                    yield return g;
                }
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled))
                    {
                        yield return c;
                    }
                }
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(ScriptableObject)))
            {
                foreach (ScriptableObject so in s_Assets.ToArray())
                {
                    if (!so.m_Destroyed && type.IsInstanceOfType(so))
                    {
                        yield return so;
                    }
                }
            }
        }

        internal static int RootIndexOf(Transform t) => s_GameObjects.Where(g => !g.m_Destroyed && g.transform.parent == null).Select(g => g.transform).ToList().IndexOf(t);

        /// <summary>Creates a prefab: a GameObject that lives outside the scenes, gets no messages and is only cloned.</summary>
        public static GameObject CreatePrefab(string name, bool rectTransform = false) => new GameObject(name, rectTransform, true);

        // ---- activation ----
        internal static void RefreshHierarchy(GameObject root)
        {
            foreach (GameObject g in root.SelfAndDescendants(true).ToArray())
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    RefreshComponent(c);
                }
            }
        }

        internal static void RefreshComponent(Component c)
        {
            if (c.m_Destroyed || !(c is MonoBehaviour mb))
            {
                return;
            }
            GameObject g = c.m_GameObject;
            bool live = g.activeInHierarchy && !g.IsAssetHierarchy && !g.m_Destroyed;
            if (live && !mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Messages.Call(mb, "Awake", null);
                if (mb.m_Destroyed || !g.activeInHierarchy)
                {
                    return;
                }
            }
            bool wantEnabled = live && mb.m_Enabled;
            if (wantEnabled && !mb.m_EnableCalled)
            {
                mb.m_EnableCalled = true;
                Messages.Call(mb, "OnEnable", null);
                if (!mb.m_Started && !mb.m_StartQueued)
                {
                    mb.m_StartQueued = true;
                    s_StartQueue.Add(mb);
                }
            }
            else if (!wantEnabled && mb.m_EnableCalled)
            {
                mb.m_EnableCalled = false;
                Messages.Call(mb, "OnDisable", null);
            }
            if (!live)
            {
                mb.StopAllCoroutines();
            }
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float t)
        {
            obj.m_PendingDestroy = true;
            s_PendingDestroy.Add((obj, Time.time + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed)
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    bool wasActive = go.activeInHierarchy;
                    // as Unity does, the whole hierarchy is disabled before any of it is destroyed
                    foreach (MonoBehaviour mb in go.SelfAndDescendants(true).SelectMany(g => g.m_Components.OfType<MonoBehaviour>()).ToArray())
                    {
                        if (mb.m_EnableCalled && !mb.m_Destroyed)
                        {
                            mb.m_EnableCalled = false;
                            Messages.Call(mb, "OnDisable", null);
                        }
                    }
                    foreach (GameObject g in go.SelfAndDescendants(true).Reverse().ToArray())
                    {
                        // the Transform goes last: an OnDestroy still finds its parents, as in Unity
                        foreach (Component c in g.m_Components.OrderBy(c => c is Transform).ToArray())
                        {
                            DestroyComponent(c);
                        }
                        g.m_Destroyed = true;
                    }
                    go.transform.m_Parent?.m_Children.Remove(go.transform);
                    s_GameObjects.RemoveAll(g => g.m_Destroyed);
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.m_GameObject?.m_Components.Remove(c);
                    break;
                default:
                    obj.m_Destroyed = true;
                    if (obj is ScriptableObject so)
                    {
                        Messages.Call(so, "OnDisable", null);
                        Messages.Call(so, "OnDestroy", null);
                        s_Assets.Remove(so);
                    }
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed)
            {
                return;
            }
            if (c is MonoBehaviour mb)
            {
                if (mb.m_EnableCalled)
                {
                    mb.m_EnableCalled = false;
                    Messages.Call(mb, "OnDisable", null);
                }
                if (mb.m_Awoken)
                {
                    Messages.Call(mb, "OnDestroy", null);
                }
                mb.StopAllCoroutines();
                mb.CancelInvoke();
            }
            c.m_Destroyed = true;
        }

        // ---- the frame ----
        public static int frameCount { get; private set; }

        /// <summary>Runs one frame of the player loop.</summary>
        public static void Frame()
        {
            if (s_MainThread == null || SynchronizationContext.Current != s_Context)
            {
                Attach();
            }
            SceneManager.ProcessPendingLoads(false);
            // as Unity does: new behaviours start before the posted async continuations run
            RunStarts();
            RunPosted();
            // No FixedUpdate pass runs before Update, so FixedUpdate methods and physics never run
            // here, unlike in Unity.
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.isActiveAndEnabled && mb.m_Started)
                {
                    Messages.Call(mb, "Update", null);
                }
            }
            afterUpdate?.Invoke();
            RunInvokes();
            RunCoroutines(false);
            RunPosted();
            RunStarts();
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.isActiveAndEnabled && mb.m_Started)
                {
                    Messages.Call(mb, "LateUpdate", null);
                }
            }
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.isActiveAndEnabled && mb.m_Started)
                {
                    // OnGUI is sent once per frame with no event, whereas Unity calls it at least
                    // twice a frame, for layout and repaint, and again for each input event.
                    Messages.Call(mb, "OnGUI", null);
                }
            }
            RunCoroutines(true);
            RunDestroys();
            SceneManager.ProcessPendingLoads(true);
            Input.EndFrame();
            frameEnded?.Invoke();
            frameCount++;
            // Time moves by frameDeltaTime each frame, however long the frame took in real time.
            // At the default of 1/60 s, 60 frames make one game second even if they ran in a
            // millisecond, whereas Unity uses the real time between frames.
            Time.Advance(frameDeltaTime);
        }

        /// <summary>Runs n frames.</summary>
        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Frame();
            }
        }

        /// <summary>Runs frames until the condition holds or the real-time limit passes; returns whether it held.</summary>
        public static bool FramesUntil(Func<bool> condition, float maxRealSeconds = 10f)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.Elapsed.TotalSeconds > maxRealSeconds)
                {
                    return false;
                }
                Frame();
                if (s_Context.queue.IsEmpty)
                {
                    Thread.Sleep(1);
                }
            }
            return true;
        }

        /// <summary>The live behaviours of the objects there were when the pass began, the objects made last first, as Unity
        /// runs them (a pass a frame for each message: the copy is a pooled array, as a fresh one each time would be a
        /// large object for the collector).</summary>
        static IEnumerable<MonoBehaviour> Behaviours()
        {
            int count = s_GameObjects.Count;
            GameObject[] objects = System.Buffers.ArrayPool<GameObject>.Shared.Rent(count);
            try
            {
                s_GameObjects.CopyTo(objects);
                for (int i = count - 1; i >= 0; i--)
                {
                    GameObject g = objects[i];
                    if (g.m_Destroyed) continue;
                    for (int j = 0, n = g.m_Components.Count; j < n && j < g.m_Components.Count; j++)
                    {
                        if (g.m_Components[j] is MonoBehaviour mb && !mb.m_Destroyed) yield return mb;
                    }
                }
            }
            finally
            {
                System.Buffers.ArrayPool<GameObject>.Shared.Return(objects, true);
            }
        }

        static void RunStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                MonoBehaviour[] batch = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Started || mb.m_Destroyed)
                    {
                        continue;
                    }
                    if (!mb.isActiveAndEnabled)
                    {
                        continue;
                    }
                    mb.m_Started = true;
                    object r = Messages.Call(mb, "Start", null);
                    if (r is System.Collections.IEnumerator routine && mb && mb.gameObject.activeInHierarchy)
                    {
                        mb.StartCoroutine(routine);
                    }
                }
            }
        }

        static void RunPosted()
        {
            int n = s_Context.queue.Count;
            for (int i = 0; i < n && s_Context.queue.TryDequeue(out var item); i++)
            {
                try
                {
                    item.Item1(item.Item2);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static void RunInvokes()
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.m_Invokes.Count == 0 || !mb.gameObject.activeInHierarchy)
                {
                    continue;
                }
                foreach (InvokeTimer timer in mb.m_Invokes.ToArray())
                {
                    if (Time.time < timer.next)
                    {
                        continue;
                    }
                    if (timer.repeat >= 0)
                    {
                        timer.next = Time.time + Math.Max(timer.repeat, frameDeltaTime / 2);
                    }
                    else
                    {
                        mb.m_Invokes.Remove(timer);
                    }
                    if (mb.isActiveAndEnabled || timer.repeat < 0)
                    {
                        Messages.Call(mb, timer.method, null, true);
                    }
                }
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                foreach (Coroutine co in mb.m_Coroutines.ToArray())
                {
                    if (!co.m_Done && co.Ready(endOfFrame))
                    {
                        co.Step();
                    }
                }
            }
        }

        static void RunDestroys()
        {
            var due = s_PendingDestroy.Where(p => p.at <= Time.time).ToList();
            s_PendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var (obj, _) in due)
            {
                DestroyNow(obj);
            }
        }

        /// <summary>After a scene's objects woke: what they destroyed in Awake goes before their first frame, then the live
        /// behaviours get OnLevelWasLoaded (Unity sends none for the first scene of a run).</summary>
        internal static void LevelWasLoaded(int buildIndex, bool sendMessage)
        {
            RunDestroys();
            if (!sendMessage)
            {
                return;
            }
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.isActiveAndEnabled)
                {
                    Messages.Call(mb, "OnLevelWasLoaded", buildIndex);
                }
            }
        }

        /// <summary>Destroys every scene object (not assets), as a scene change does.</summary>
        internal static void UnloadScene(bool keepDontDestroyOnLoad)
        {
            foreach (GameObject g in s_GameObjects.Where(g => g.transform.parent == null && !g.m_Destroyed && !g.m_IsAsset).ToArray())
            {
                if (keepDontDestroyOnLoad && g.m_DontDestroyOnLoad)
                {
                    continue;
                }
                DestroyNow(g);
            }
        }

        /// <summary>Destroys everything, assets and prefabs included, and resets time, input, scenes and posted work: a fresh start.
        /// The old objects are destroyed on the game thread's context, and the work that they posted (their async
        /// continuations, also those posted later) stays with that context and never runs, so none of it runs on another thread.</summary>
        public static void Reset()
        {
            Attach();
            foreach (GameObject g in s_GameObjects.Where(g => g.transform.parent == null).ToArray())
            {
                DestroyNow(g);
            }
            foreach (ScriptableObject so in s_Assets.ToArray())
            {
                DestroyNow(so);
            }
            s_GameObjects.Clear();
            s_Assets.Clear();
            s_PendingDestroy.Clear();
            s_StartQueue.Clear();
            s_Context = new MainThreadContext();
            exceptions.Clear();
            frameCount = 0;
            Time.ResetTime();
            Input.ResetInput();
            SceneManager.ResetScenes();
            Resources.ResetResources();
            Attach();
        }
    }

    /// <summary>Finds and calls Unity messages (Awake, Update, …) by name, as Unity does.</summary>
    internal static class Messages
    {
        // by type, then by message name: the player loop asks every behaviour for its messages each frame
        static readonly Dictionary<Type, Dictionary<string, (MethodInfo method, int parameters)>> s_Cache = new Dictionary<Type, Dictionary<string, (MethodInfo, int)>>();

        static (MethodInfo method, int parameters) Lookup(Type type, string name)
        {
            lock (s_Cache)
            {
                if (!s_Cache.TryGetValue(type, out var byName))
                {
                    s_Cache[type] = byName = new Dictionary<string, (MethodInfo, int)>();
                }
                if (byName.TryGetValue(name, out var found))
                {
                    return found;
                }
                MethodInfo m = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition)
                        .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                    if (m != null)
                    {
                        break;
                    }
                }
                return byName[name] = (m, m == null ? 0 : m.GetParameters().Length);
            }
        }

        internal static object Call(Object target, string name, object arg, bool warnIfMissing = false)
        {
            var (m, parameters) = Lookup(target.GetType(), name);
            if (m == null)
            {
                if (warnIfMissing)
                {
                    Debug.LogError($"Trying to Invoke method: {target.GetType().Name}.{name} couldn't be called.");
                }
                return null;
            }
            try
            {
                object[] args = parameters == 0 ? null : new[] { arg };
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
                return null;
            }
        }
    }
}
