// The save files' asset references: PrefabsManager.AssetReferences (a ReferenceCollection) holds every asset of the
// content, and every asset the scene's objects refer to, under an ID that is the same in every run (its type's and
// name's hashes and its place among assets of that type and name), so that a save names assets and not instance IDs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GameHost
{
    public static partial class Content
    {
        [Part(1000)]
        static void BuildAssetReferences() => RegisterAssetReferences();

        /// <summary>Gives the ReferenceCollection every asset that the content and the active scene refer to (again after a scene is built).</summary>
        public static void RegisterAssetReferences()
        {
            var found = new List<Object>();
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            // newest first: of the assets that each build of the scene makes again, the live scene's come first
            foreach (Object root in Resources.FindObjectsOfTypeAll<Object>().Where(o => o is ScriptableObject || o is MonoBehaviour).Reverse())
            {
                if (root is ScriptableObject && seen.Add(root))
                {
                    found.Add(root);
                }
                WalkFields(root, 0, seen, found);
            }
            references.references = found;
            references.referenceToIDs.Clear();
            references.IDsToReference.Clear();
            var places = new Dictionary<(int, int), int>();
            foreach (Object asset in found)
            {
                var key = (Hash(asset.GetType().FullName), Hash(asset.name) & int.MaxValue);
                places[key] = places.TryGetValue(key, out int place) ? place + 1 : 0;
                var id = new ReferenceCollection.AssetID(key.Item1, key.Item2, places[key]);
                references.referenceToIDs[asset] = id;
                references.IDsToReference[id] = asset;
            }
        }

        static void WalkFields(object target, int depth, HashSet<object> seen, List<Object> found)
        {
            for (Type t = target.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(SerializeReference))))
                    {
                        Walk(f.GetValue(target), depth, seen, found);
                    }
                }
            }
        }

        static void Walk(object value, int depth, HashSet<object> seen, List<Object> found)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum || depth > 8)
            {
                return;
            }
            if (value is Object o)
            {
                // an asset: not a part of a scene (prefabs are assets)
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (o && (go == null || !go.scene.IsValid()) && seen.Add(o))
                {
                    found.Add(o);
                }
                return;
            }
            if (!value.GetType().IsValueType && !seen.Add(value))
            {
                return;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
            {
                Walk(type.GetProperty("Key").GetValue(value), depth, seen, found);
                Walk(type.GetProperty("Value").GetValue(value), depth, seen, found);
            }
            else if (value is IEnumerable items)
            {
                foreach (object item in items)
                {
                    Walk(item, depth + 1, seen, found);
                }
            }
            else if (type.Assembly != typeof(Object).Assembly && type.Assembly != typeof(object).Assembly)
            {
                WalkFields(value, depth + 1, seen, found);
            }
        }

        /// <summary>The same number for the same text in every run (FNV-1a).</summary>
        static int Hash(string text)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in text)
                {
                    hash = (hash ^ c) * 16777619;
                }
                return hash;
            }
        }
    }
}
