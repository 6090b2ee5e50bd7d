// The input that windows take beyond clicks: the mouse resting on a UI object (its tooltip), a drag, a value set in a
// slider, toggle, dropdown, input field or double slider; and the addresses that the game opened in the browser.
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using TS.DoubleSlider;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameHost
{
    public sealed partial class Commands
    {
        GameObject m_Pointed;
        int m_SeenURLs = Application.openedURLs.Count;

        /// <summary>The mouse leaves the object it was on and moves onto this one (at a point of its rect: "PATH at X Y"), resting
        /// there for a second; prints the labels drawn.</summary>
        void Point(string args)
        {
            GameObject go = FindAt(args, out _, out Vector2? point);
            if (go == null)
            {
                return;
            }
            var data = new PointerEventData(EventSystem.current) { position = point ?? (Vector2)go.transform.position };
            if (m_Pointed != null)
            {
                ExecuteEvents.ExecuteHierarchy(m_Pointed, data, ExecuteEvents.pointerExitHandler);
            }
            m_Pointed = go;
            Input.mousePosition = data.position;
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerEnterHandler);
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerMoveHandler);
            Engine.Frames(60);
            foreach (var (_, text) in GUI.labelsThisFrame)
            {
                m_Out.WriteLine($"  tooltip: {Plain(text).Replace("\n", "\n      ")}");
            }
            if (GUI.labelsThisFrame.Count == 0)
            {
                m_Out.WriteLine("  (no tooltip)");
            }
        }

        /// <summary>Presses the mouse on the object, moves it by (dx, dy) and releases it.</summary>
        void Drag(string args)
        {
            string[] parts = args.Split(' ');
            if (parts.Length < 3)
            {
                m_Out.WriteLine("? usage: drag PATH DX DY");
                return;
            }
            GameObject go = Find(string.Join(" ", parts.Take(parts.Length - 2)));
            if (go == null)
            {
                return;
            }
            var delta = new Vector2(float.Parse(parts[^2], CultureInfo.InvariantCulture), float.Parse(parts[^1], CultureInfo.InvariantCulture));
            Vector2 start = go.transform.position;
            var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = start };
            Input.mousePosition = start;
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
            Input.mousePosition = start + delta;
            data.position = start + delta;
            data.delta = delta;
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.dragHandler);
            ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerUpHandler);
            Engine.Frames(2);
            Vector3 at = go.transform.localPosition;
            m_Out.WriteLine($"  ({go.name} at {at.x:0.#} {at.y:0.#})");
        }

        /// <summary>Sets the value of a control as the player would (its change event follows): "PATH = VALUE".</summary>
        void Set(string args)
        {
            int equals = args.IndexOf(" = ", StringComparison.Ordinal);
            if (equals < 0)
            {
                m_Out.WriteLine("? usage: set PATH = VALUE");
                return;
            }
            GameObject go = Find(args.Substring(0, equals));
            string value = args.Substring(equals + 3).Trim();
            if (go == null)
            {
                return;
            }
            if (!go.activeInHierarchy)
            {
                m_Out.WriteLine($"  ({go.name} is not shown)");
                return;
            }
            if (go.GetComponent<Selectable>() is Selectable selectable && !selectable.IsInteractable())
            {
                m_Out.WriteLine($"  ({go.name} is not interactable)");
                return;
            }
            if (go.GetComponent<DoubleSlider>() is DoubleSlider range)
            {
                string[] bounds = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                range.DragHandles(float.Parse(bounds[0], CultureInfo.InvariantCulture), float.Parse(bounds[1], CultureInfo.InvariantCulture));
            }
            else if (go.GetComponent<Slider>() is Slider slider)
            {
                slider.value = float.Parse(value, CultureInfo.InvariantCulture);
            }
            else if (go.GetComponent<Toggle>() is Toggle toggle)
            {
                toggle.isOn = value == "on";
            }
            else if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
            {
                int index = dropdown.options.FindIndex(o => o.text == value);
                dropdown.value = index >= 0 ? index : int.Parse(value);
            }
            else if (go.GetComponent<TMP_InputField>() is TMP_InputField field)
            {
                field.text = value;
                field.onEndEdit.Invoke(field.text);
            }
            else
            {
                m_Out.WriteLine($"  ({go.name} takes no value)");
                return;
            }
            Engine.Frames(2);
        }

        /// <summary>The addresses the game opened in the browser since the last command.</summary>
        void ReportOpenedURLs()
        {
            for (; m_SeenURLs < Application.openedURLs.Count; m_SeenURLs++)
            {
                m_Out.WriteLine($"  (the browser opens {Application.openedURLs[m_SeenURLs]})");
            }
        }
    }
}
