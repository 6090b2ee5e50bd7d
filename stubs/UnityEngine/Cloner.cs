// Stand-in for Unity's Instantiate: clones a GameObject hierarchy (or a ScriptableObject) by copying the
// fields that Unity serializes; references to objects inside the cloned hierarchy point at the clone's parts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Instantiate clones in two passes. CloneStructure first makes each GameObject, Transform and
    /// component with its fields still empty, and records every original-to-clone pair in one map.
    /// The Copier then fills the component fields, swapping any reference found in the map for its
    /// clone, so links inside the hierarchy point into the copy. After that, the root is parented
    /// and placed, and RefreshHierarchy is called on it.
    /// </summary>
    internal static class Cloner
    {
        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is ScriptableObject so)
            {
                ScriptableObject copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                Engine.RegisterAsset(copy);
                new Copier(new Dictionary<Object, Object>()).CopyFields(so, copy);
                copy.name = so.name + "(Clone)";
                Messages.Call(copy, "Awake", null);
                Messages.Call(copy, "OnEnable", null);
                return copy;
            }
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null)
            {
                throw new ArgumentException("Cannot instantiate " + original.GetType());
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneStructure(srcRoot, map);
            root.name = srcRoot.name + "(Clone)";
            Copier copier = new Copier(map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
            {
                if (pair.Key is Component src && !(src is Transform))
                {
                    copier.CopyFields(src, pair.Value);
                }
            }
            Transform rt = root.transform;
            if (position.HasValue)
            {
                rt.SetParent(parent, false);
                rt.position = position.Value;
                rt.rotation = rotation ?? Quaternion.identity;
            }
            else
            {
                Vector3 lp = srcRoot.transform.localPosition;
                rt.SetParent(parent, false);
                if (worldPositionStays)
                {
                    rt.position = srcRoot.transform.position;
                }
            }
            Engine.RefreshHierarchy(root);
            if (original is Component oc)
            {
                return map[oc];
            }
            return root;
        }

        static GameObject CloneStructure(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject dst = new GameObject(src.name, src.transform is RectTransform, false);
            dst.m_ActiveSelf = src.m_ActiveSelf;
            dst.layer = src.layer;
            dst.tag = src.tag;
            map[src] = dst;
            Transform st = src.transform, dt = dst.transform;
            map[st] = dt;
            dt.localPosition = st.localPosition;
            dt.localRotation = st.localRotation;
            dt.localScale = st.localScale;
            if (st is RectTransform srt && dt is RectTransform drt)
            {
                drt.anchorMin = srt.anchorMin;
                drt.anchorMax = srt.anchorMax;
                drt.pivot = srt.pivot;
                drt.sizeDelta = srt.sizeDelta;
            }
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed)
                {
                    continue;
                }
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                dst.Attach(copy);
                if (c is Behaviour b)
                {
                    ((Behaviour)copy).m_Enabled = b.m_Enabled;
                }
                map[c] = copy;
            }
            // children are attached while the new root is still inactive for messaging (not yet parented/refreshed)
            bool active = dst.m_ActiveSelf;
            dst.m_ActiveSelf = false;
            foreach (Transform child in st.m_Children.ToArray())
            {
                if (child.m_GameObject.m_Destroyed)
                {
                    continue;
                }
                GameObject c = CloneStructure(child.m_GameObject, map);
                c.transform.m_Parent = dt;
                dt.m_Children.Add(c.transform);
            }
            dst.m_ActiveSelf = active;
            return dst;
        }

        internal sealed class Copier
        {
            readonly Dictionary<Object, Object> m_Map;
            readonly Dictionary<object, object> m_Copied = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

            internal Copier(Dictionary<Object, Object> map)
            {
                m_Map = map;
            }

            internal void CopyFields(object src, object dst)
            {
                foreach (FieldInfo f in SerializedFields(src.GetType()))
                {
                    f.SetValue(dst, Copy(f.GetValue(src), 0));
                }
            }

            static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

            internal static FieldInfo[] SerializedFields(Type type)
            {
                lock (s_Fields)
                {
                    if (s_Fields.TryGetValue(type, out FieldInfo[] fields))
                    {
                        return fields;
                    }
                    List<FieldInfo> list = new List<FieldInfo>();
                    for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                    {
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (IsSerialized(f))
                            {
                                list.Add(f);
                            }
                        }
                    }
                    fields = list.ToArray();
                    s_Fields[type] = fields;
                    return fields;
                }
            }

            internal static bool IsSerialized(FieldInfo f)
            {
                if (f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0)
                {
                    return false;
                }
                // Fields of built-in components count only when they are marked SerializeField. A
                // cloned Camera therefore keeps none of its settings, while an AudioSource keeps
                // its clip, volume, mute and loop. Unity, by contrast, copies all the state of
                // built-in components.
                if (f.DeclaringType.Assembly == typeof(Object).Assembly)
                {
                    return f.IsDefined(typeof(SerializeField), true);
                }
                if (!(f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true)))
                {
                    return false;
                }
                return IsSerializableType(f.FieldType) || f.IsDefined(typeof(SerializeReference), true);
            }

            internal static bool IsSerializableType(Type t)
            {
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
                {
                    return true;
                }
                if (t.IsArray)
                {
                    return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
                }
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                {
                    return IsSerializableType(t.GetGenericArguments()[0]);
                }
                if (t.IsInterface || t.IsAbstract && !t.IsSealed || t.IsPointer || typeof(Delegate).IsAssignableFrom(t))
                {
                    return false;
                }
                if (t.Namespace == "UnityEngine" && t.IsValueType)
                {
                    return true;
                }
                return t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System");
            }

            internal object Copy(object value, int depth)
            {
                // A null field whose type is a serializable class stays null in the clone, whereas
                // Unity's serializer fills such a field with a new instance.
                if (value == null)
                {
                    return null;
                }
                Type t = value.GetType();
                if (value is Object o)
                {
                    return m_Map.TryGetValue(o, out Object mapped) ? mapped : o;
                }
                if (t.IsPrimitive || t.IsEnum || value is string || depth > 10)
                {
                    return value;
                }
                if (t.IsValueType && t.Namespace == "UnityEngine")
                {
                    return value;
                }
                // An object reached twice is copied once, and the clone shares that single copy in
                // both places. Unity's default serializer instead copies plain serializable
                // objects separately for each field that holds them, except for SerializeReference
                // fields.
                if (!t.IsValueType && m_Copied.TryGetValue(value, out object done))
                {
                    return done;
                }
                if (value is Array arr)
                {
                    Array copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                    m_Copied[value] = copy;
                    for (int i = 0; i < arr.Length; i++)
                    {
                        copy.SetValue(Copy(arr.GetValue(i), depth + 1), i);
                    }
                    return copy;
                }
                if (value is IDictionary dict)
                {
                    IDictionary copy = (IDictionary)Activator.CreateInstance(t, true);
                    m_Copied[value] = copy;
                    foreach (DictionaryEntry e in dict)
                    {
                        copy[Copy(e.Key, depth + 1)] = Copy(e.Value, depth + 1);
                    }
                    return copy;
                }
                if (value is IList list)
                {
                    IList copy = (IList)Activator.CreateInstance(t, true);
                    m_Copied[value] = copy;
                    foreach (object item in list)
                    {
                        copy.Add(Copy(item, depth + 1));
                    }
                    return copy;
                }
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>))
                {
                    object copy = Activator.CreateInstance(t);
                    m_Copied[value] = copy;
                    MethodInfo add = t.GetMethod("Add");
                    foreach (object item in (IEnumerable)value)
                    {
                        add.Invoke(copy, new[] { Copy(item, depth + 1) });
                    }
                    return copy;
                }
                if (!t.IsValueType && !t.IsDefined(typeof(SerializableAttribute), false))
                {
                    return value;
                }
                object clone = t.IsValueType ? value : CreateObject(t);
                if (!t.IsValueType)
                {
                    m_Copied[value] = clone;
                }
                foreach (FieldInfo f in SerializedFields(t))
                {
                    f.SetValue(clone, Copy(f.GetValue(value), depth + 1));
                }
                return clone;
            }

            static object CreateObject(Type t)
            {
                try
                {
                    return Activator.CreateInstance(t, true);
                }
                catch (MissingMethodException)
                {
                    return RuntimeHelpers.GetUninitializedObject(t);
                }
            }
        }
    }
}
