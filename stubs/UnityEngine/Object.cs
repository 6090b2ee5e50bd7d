// Stand-in for UnityEngine.Object: identity, Unity's null for destroyed objects,
// Instantiate (clones a hierarchy), deferred Destroy and the Find functions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_NextInstanceID;
        readonly int m_InstanceID;
        string m_Name;
        internal bool m_Destroyed;
        internal bool m_PendingDestroy;

        // every Object by instance ID, weakly, so that JsonUtility can resolve {"instanceID":N} as Unity does
        static readonly Dictionary<int, WeakReference<Object>> s_ByInstanceID = new Dictionary<int, WeakReference<Object>>();
        static int s_PruneAt = 4096;

        public Object()
        {
            m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextInstanceID);
            lock (s_ByInstanceID)
            {
                if (s_ByInstanceID.Count >= s_PruneAt)
                {
                    foreach (int id in s_ByInstanceID.Where(kv => !kv.Value.TryGetTarget(out _)).Select(kv => kv.Key).ToArray())
                    {
                        s_ByInstanceID.Remove(id);
                    }
                    s_PruneAt = Math.Max(4096, s_ByInstanceID.Count * 2);
                }
                s_ByInstanceID[m_InstanceID] = new WeakReference<Object>(this);
            }
        }

        /// <summary>The live (not destroyed) object with this instance ID, or null.</summary>
        internal static Object FindByInstanceID(int id)
        {
            lock (s_ByInstanceID)
            {
                return s_ByInstanceID.TryGetValue(id, out WeakReference<Object> w) && w.TryGetTarget(out Object o) && !o.m_Destroyed ? o : null;
            }
        }

        public string name
        {
            get
            {
                if (this is Component c && !(c is null) && c.m_GameObject is object)
                {
                    return c.m_GameObject.name;
                }
                return m_Name ?? "";
            }
            set
            {
                if (this is Component c && c.m_GameObject is object)
                {
                    c.m_GameObject.name = value;
                    return;
                }
                m_Name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o is null && other is object)
            {
                return false;
            }
            return CompareBaseObjects(this, o);
        }

        public override string ToString() => $"{name} ({GetType().FullName})";

        internal bool IsAlive => !m_Destroyed;

        static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = lhs is null;
            bool rhsNull = rhs is null;
            if (lhsNull && rhsNull) return true;
            if (rhsNull) return lhs.m_Destroyed;
            if (lhsNull) return rhs.m_Destroyed;
            return lhs.m_InstanceID == rhs.m_InstanceID;
        }

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.m_Destroyed;
        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, false, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Instantiate(original, parent, false, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, position, rotation);

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!obj || obj.m_PendingDestroy)
            {
                return;
            }
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj)
            {
                return;
            }
            // The allowDestroyingAssets argument is ignored in this stub, so any live object is
            // destroyed, while Unity refuses to destroy an asset unless the argument is true.
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go)
            {
                go.transform.root.gameObject.m_DontDestroyOnLoad = true;
            }
        }

        // ---- Find ----
        static IEnumerable<T> FindAll<T>(bool includeInactive)
        {
            foreach (Object o in Engine.AllSceneObjectsOfType(typeof(T), includeInactive))
            {
                if (o is T t)
                {
                    yield return t;
                }
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Engine.AllSceneObjectsOfType(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive).ToArray();
        public static Object[] FindObjectsOfType(Type type) => Engine.AllSceneObjectsOfType(type, false).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored in this stub, unlike Unity, which sorts the results by instance
        /// ID when FindObjectsSortMode.InstanceID is given.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
    }
}
