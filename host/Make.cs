// Making objects as scene and prefab files hold them: children parented before their components are added (so that
// nothing wakes before the scene or clone does), components with the serialized defaults, blank UI pieces.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GameHost
{
    public static class Make
    {
        public static GameObject Child(GameObject parent, string name, bool ui = false, bool active = true)
        {
            GameObject go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            if (!active)
            {
                go.SetActive(false);
            }
            return go;
        }

        public static T Component<T>(GameObject go, Action<T> settings = null) where T : Component
        {
            T c = Serialized.Defaults(go.AddComponent<T>());
            settings?.Invoke(c);
            return c;
        }

        /// <summary>A prefab: lives outside the scenes and gets no messages; game code clones it.</summary>
        public static GameObject Prefab(string name, Action<GameObject> build, bool ui = false)
        {
            GameObject prefab = Engine.CreatePrefab(name, ui);
            build(prefab);
            return prefab;
        }

        /// <summary>A clone of a prefab under a parent that is not awake yet (a prefab instance in a scene file).</summary>
        public static T Instance<T>(GameObject prefab, GameObject parent, string name = null) where T : Component
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent.transform);
            go.name = name ?? prefab.name;
            return go.GetComponent<T>();
        }

        public static Material Material(string name) => new Material(Shader.Find("Sprites/Default")) { name = name, mainTexture = Content.texture };

        // ---- UI ----
        public static GameObject Ui(GameObject parent, string name, bool active = true) => Child(parent, name, true, active);

        public static TextMeshProUGUI Text(GameObject parent, string name, string text = "") => Component<TextMeshProUGUI>(Ui(parent, name), t => t.text = text);

        public static Image Image(GameObject parent, string name, Sprite sprite = null) => Component<Image>(Ui(parent, name), i => i.sprite = sprite ?? Content.blank);

        public static Button Button(GameObject parent, string name, string label, UnityAction onClick = null)
        {
            GameObject go = Ui(parent, name);
            Component<Image>(go, i => i.sprite = Content.blank);
            Button button = Component<Button>(go);
            Text(go, "Label", label);
            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }
            return button;
        }

        /// <summary>A dropdown whose list is made of copies of its template: an item (off) with a label for the option's text.</summary>
        public static TMP_Dropdown Dropdown(GameObject go, Action<TMP_Dropdown> settings)
        {
            GameObject item = Ui(go, "Template", active: false);
            TextMeshProUGUI label = Text(item, "Item Label");
            return Component<TMP_Dropdown>(go, d =>
            {
                d.template = (RectTransform)item.transform;
                d.itemText = label;
                settings(d);
            });
        }

        public static Toggle Toggle(GameObject parent, string name, string label, UnityAction<bool> onValueChanged = null)
        {
            GameObject go = Ui(parent, name);
            Component<Image>(go, i => i.sprite = Content.blank);
            Toggle toggle = Component<Toggle>(go);
            Text(go, "Label", label);
            if (onValueChanged != null)
            {
                toggle.onValueChanged.AddListener(onValueChanged);
            }
            return toggle;
        }
    }
}
