// What a scene or asset file gives an object before its Awake: Unity's serializer leaves no serialized string, list,
// array or [Serializable] class field null (it makes an empty one), and it sets private [SerializeField] fields by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GameHost
{
    public static class Serialized
    {
        const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Fills the object's null serialized fields as Unity's serializer does, and returns the object.</summary>
        public static T Defaults<T>(T target) where T : class
        {
            Fill(target, 0);
            return target;
        }

        /// <summary>Sets a serialized field (public or private [SerializeField]) by name, as the scene file does.</summary>
        public static T Set<T>(T target, string field, object value) where T : class
        {
            FieldInfo f = FindField(target.GetType(), field) ?? throw new MissingFieldException(target.GetType().Name, field);
            f.SetValue(target, value);
            return target;
        }

        public static object Get(object target, string field) => FindField(target.GetType(), field)?.GetValue(target);

        static FieldInfo FindField(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Instance) ?? t.GetField($"<{name}>k__BackingField", Instance);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        static void Fill(object target, int depth)
        {
            if (depth > 7)
            {
                return;
            }
            for (Type t = target.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                if (t.Assembly == typeof(Object).Assembly)
                {
                    continue; // the engine's own fields are the engine's business
                }
                foreach (FieldInfo f in t.GetFields(Instance))
                {
                    if (!IsSerialized(f))
                    {
                        continue;
                    }
                    object value = f.GetValue(target);
                    if (value == null && f.FieldType == typeof(string))
                    {
                        f.SetValue(target, "");
                        continue;
                    }
                    if (value == null)
                    {
                        value = Create(f.FieldType);
                        if (value == null)
                        {
                            continue;
                        }
                        f.SetValue(target, value);
                    }
                    if (f.FieldType.IsValueType ? !f.FieldType.IsPrimitive && !f.FieldType.IsEnum : IsPlainClass(f.FieldType))
                    {
                        Fill(value, depth + 1);
                        if (f.FieldType.IsValueType)
                        {
                            f.SetValue(target, value);
                        }
                    }
                }
            }
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0)
            {
                return false;
            }
            if (f.IsDefined(typeof(SerializeReference), true))
            {
                return f.FieldType.IsArray || f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>); // a reference may be null; a list of references is not
            }
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        // a class that Unity serializes by value: [Serializable], not the runtime's own
        static bool IsPlainClass(Type t)
        {
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsArray)
            {
                return false;
            }
            return t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System");
        }

        static object Create(Type t)
        {
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 ? Array.CreateInstance(t.GetElementType(), 0) : null;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Activator.CreateInstance(t);
            }
            if (!IsPlainClass(t))
            {
                return null;
            }
            return t.GetConstructor(Instance, Type.EmptyTypes) != null ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
        }
    }
}
