// Stand-in for UnityEngine.GameObject, Component, Behaviour: components, hierarchy, active state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_IsAsset;
        internal bool m_DontDestroyOnLoad;
        internal int m_SceneHandle;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_SceneHandle = SceneManager.s_ActiveHandle;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            m_Transform = rect ? new RectTransform() : new Transform();
            Attach(m_Transform);
            Engine.Register(this);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        internal GameObject(string name, bool rect, bool asset)
        {
            this.name = name;
            m_IsAsset = asset;
            m_SceneHandle = SceneManager.s_ActiveHandle;
            m_Transform = rect ? new RectTransform() : new Transform();
            Attach(m_Transform);
            Engine.Register(this);
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored as the layer here, unlike Unity, which accepts only layers 0 to 31 and
        /// logs an error for other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which reports an error when
        /// a tag not defined in the project's tag list is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        /// <summary>
        /// A plain string comparison, so a tag that is not defined simply gives false, where Unity
        /// reports that the tag is not defined.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public Scene scene => SceneManager.SceneOf(this);

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        internal bool IsAssetHierarchy => m_Transform.root.m_GameObject.m_IsAsset;

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value)
            {
                return;
            }
            m_ActiveSelf = value;
            Engine.RefreshHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// DisallowMultipleComponent is not checked here, so a second copy of such a component is
        /// added, while Unity refuses it with an error and returns null.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform))
                {
                    UseRectTransform();
                }
                return m_Transform;
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (t != null && GetComponent(t) == null)
                    {
                        AddComponent(t);
                    }
                }
            }
            Engine.RefreshComponent(c);
            return c;
        }

        // As in Unity, a RectTransform (added or required by a UI component) replaces the Transform: the pose,
        // the parent and the children carry over.
        void UseRectTransform()
        {
            Transform old = m_Transform;
            RectTransform rt = new RectTransform { m_GameObject = this, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            }
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = rt;
                rt.m_Children.Add(child);
            }
            old.m_Children.Clear();
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            old.m_Destroyed = true;
        }

        // ---- component queries ----
        internal IEnumerable<Component> LiveComponents => m_Components.Where(c => !c.m_Destroyed);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => LiveComponents.FirstOrDefault(type.IsInstanceOfType);
        public Component GetComponent(string type) => LiveComponents.FirstOrDefault(c => c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && !o);
        }
        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            AddLiveComponents(found);
            return found.ToArray();
        }
        public Component[] GetComponents(Type type) => LiveComponents.Where(type.IsInstanceOfType).ToArray();
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            AddLiveComponents(results);
        }

        // this object's live components of the type, in order, added to the list (the component queries ask it often)
        void AddLiveComponents<T>(List<T> found)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T t)
                {
                    found.Add(t);
                }
            }
        }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !m_ActiveSelf)
            {
                yield break;
            }
            yield return this;
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                foreach (GameObject g in child.m_GameObject.SelfAndDescendants(includeInactive))
                {
                    yield return g;
                }
            }
        }

        IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return Enumerable.Empty<T>();
            }
            return SelfAndDescendants(includeInactive).SelectMany(g => g.LiveComponents.OfType<T>());
        }

        IEnumerable<T> InParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy)
                {
                    continue;
                }
                foreach (T c in g.LiveComponents.OfType<T>())
                {
                    yield return c;
                }
            }
        }

        public T GetComponentInChildren<T>() => InChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => InChildren<Component>(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            if (includeInactive || activeInHierarchy)
            {
                CollectInChildren(includeInactive, result);
            }
        }
        // what InChildren yields, gathered at once (a party asks for its regiments many times a turn)
        void CollectInChildren<T>(bool includeInactive, List<T> found)
        {
            if (!includeInactive && !m_ActiveSelf)
            {
                return;
            }
            AddLiveComponents(found);
            foreach (Transform child in m_Transform.m_Children)
            {
                child.m_GameObject.CollectInChildren(includeInactive, found);
            }
        }
        public void GetComponentsInChildren<T>(List<T> result) => GetComponentsInChildren(false, result);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (includeInactive || t.m_GameObject.activeInHierarchy)
                {
                    foreach (Component c in t.m_GameObject.m_Components)
                    {
                        if (!c.m_Destroyed && c is T found)
                        {
                            return found;
                        }
                    }
                }
            }
            return default;
        }
        public T[] GetComponentsInParent<T>() => InParent<T>(false).ToArray();
        public T[] GetComponentsInParent<T>(bool includeInactive) => InParent<T>(includeInactive).ToArray();

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                foreach (GameObject root in Engine.LiveGameObjects().Where(g => g.transform.parent == null && g.activeInHierarchy))
                {
                    string[] parts = name.TrimStart('/').Split('/');
                    if (root.name != parts[0])
                    {
                        continue;
                    }
                    Transform found = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (found && found.gameObject.activeInHierarchy)
                    {
                        return found.gameObject;
                    }
                }
                return null;
            }
            return Engine.LiveGameObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy && !g.IsAssetHierarchy);
        }

        /// <summary>
        /// A tag that is not defined gives null in this stub, unlike Unity, which throws a
        /// UnityException saying the tag is not defined.
        /// </summary>
        public static GameObject FindWithTag(string tag) => Engine.LiveGameObjects().FirstOrDefault(g => g.tag == tag && g.activeInHierarchy && !g.IsAssetHierarchy);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        /// <summary>
        /// A tag that is not defined gives an empty array here, where Unity throws the same
        /// not-defined exception as for FindWithTag.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.LiveGameObjects().Where(g => g.tag == tag && g.activeInHierarchy && !g.IsAssetHierarchy).ToArray();

        public void SendMessage(string methodName) => SendMessage(methodName, null);
        public void SendMessage(string methodName, object value)
        {
            foreach (MonoBehaviour mb in LiveComponents.OfType<MonoBehaviour>().ToArray())
            {
                Messages.Call(mb, methodName, value);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string t) => m_GameObject.CompareTag(t);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> result) => m_GameObject.GetComponentsInChildren(result);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                if (m_GameObject is object)
                {
                    Engine.RefreshComponent(this);
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject is object && m_GameObject.activeInHierarchy && !m_GameObject.IsAssetHierarchy && !m_Destroyed;
    }
}
