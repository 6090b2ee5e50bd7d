// What a developer does in the editor beside playing: ticks an object on or off, presses a script's inspector button
// (EasyButtons' [Button]) and reads a script's fields in the inspector; and what the speakers play (the stand-in's record).
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GameHost
{
    public sealed partial class Commands
    {
        int m_SeenSounds;

        /// <summary>Prints what was asked to play since the last call (or the last N requests): source, clip, volume.</summary>
        void Sounds(string count)
        {
            var played = AudioSource.played;
            int from = count.Length == 0 ? m_SeenSounds : Math.Max(0, played.Count - Int(count, 0));
            if (from >= played.Count)
            {
                m_Out.WriteLine("  (nothing played)");
            }
            foreach (var p in played.Skip(from))
            {
                string source = p.source ? p.source.name : "(gone)";
                m_Out.WriteLine($"  {source}: {(p.clip ? p.clip.name : "(no clip)")} at volume {p.volume.ToString("0.##", CultureInfo.InvariantCulture)}{(p.oneShot ? ", once" : "")}{(p.mute ? ", muted" : "")}");
            }
            m_SeenSounds = played.Count;
        }

        /// <summary>Turns the object at the path on or off (its box in the inspector), then runs a frame.</summary>
        void Activate(string args)
        {
            string[] parts = args.Split(' ');
            string state = parts[^1].ToLowerInvariant();
            if (parts.Length < 2 || state != "on" && state != "off")
            {
                m_Out.WriteLine("? usage: active PATH on|off");
                return;
            }
            GameObject go = Find(string.Join(" ", parts[..^1]));
            if (go == null)
            {
                return;
            }
            go.SetActive(state == "on");
            Engine.Frames(2);
        }

        /// <summary>Presses the inspector button of a script on the object at the path: a [Button] method, with its arguments.</summary>
        void Button(string args)
        {
            string[] parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            GameObject go = null;
            int split = parts.Length - 1;
            for (; split > 0 && go == null; split--)
            {
                go = FindQuiet(string.Join(" ", parts.Take(split)));
            }
            if (go == null)
            {
                m_Out.WriteLine("? usage: button PATH METHOD [ARG ...] (PATH names an object with a script)");
                return;
            }
            string name = parts[split + 1];
            object[] values = parts.Skip(split + 2).ToArray();
            foreach (MonoBehaviour script in go.GetComponents<MonoBehaviour>())
            {
                MethodInfo method = script.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == name && m.IsDefined(typeof(EasyButtons.ButtonAttribute), true) && m.GetParameters().Length == values.Length);
                if (method != null)
                {
                    object[] arguments = method.GetParameters().Select((p, i) => Convert.ChangeType(values[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                    try
                    {
                        method.Invoke(script, arguments);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e, script);
                    }
                    Engine.Frames(2);
                    return;
                }
            }
            m_Out.WriteLine($"? no button {name} with {values.Length} argument(s) on {go.name}");
        }

        /// <summary>A drag on the map: the mouse button goes down on one cell, the mouse moves to the other, the button comes up there.</summary>
        void MapDrag(string args)
        {
            string[] parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var cells = parts.Take(4).Select(p => int.TryParse(p, out int v) ? v : (int?)null).ToArray();
            if (parts.Length < 4 || parts.Length > 5 || cells.Any(c => c == null) || parts.Length == 5 && parts[4] != "right" && parts[4] != "left")
            {
                m_Out.WriteLine("? usage: mapdrag X Y X2 Y2 [left|right]");
                return;
            }
            if (Aoiti.Maps.Map.main == null || Camera.main == null)
            {
                m_Out.WriteLine("  (no map on screen)");
                return;
            }
            KeyCode button = parts.Length == 5 && parts[4] == "right" ? KeyCode.Mouse1 : KeyCode.Mouse0;
            if (UnityEngine.EventSystems.EventSystem.current != null)
            {
                UnityEngine.EventSystems.EventSystem.current.pointerOverGameObject = false;
            }
            Input.mousePosition = Camera.main.WorldToScreenPoint(Aoiti.Maps.Map.main.CellToWorld(new Vector3Int(cells[0].Value, cells[1].Value, 0)));
            Input.HoldKey(button);
            Engine.Frames(3);
            Input.mousePosition = Camera.main.WorldToScreenPoint(Aoiti.Maps.Map.main.CellToWorld(new Vector3Int(cells[2].Value, cells[3].Value, 0)));
            Engine.Frames(3);
            Input.ReleaseKey(button);
            Engine.Frames(3);
        }

        /// <summary>Prints the fields that the inspector shows for the game's scripts on the object at the path.</summary>
        void Inspect(string path)
        {
            GameObject go = Find(path);
            if (go == null)
            {
                return;
            }
            foreach (MonoBehaviour script in go.GetComponents<MonoBehaviour>().Where(s => s.GetType().Assembly != typeof(MonoBehaviour).Assembly))
            {
                m_Out.WriteLine($"  {script.GetType().Name}{(script.enabled ? "" : " (off)")}");
                for (Type t = script.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly))
                    {
                        m_Out.WriteLine($"    {f.Name}: {Shown(f.GetValue(script))}");
                    }
                }
            }
        }

        static string Shown(object value)
        {
            switch (value)
            {
                case null: return "None";
                case Object o: return o ? o.name : "None";
                case string s: return s;
                case IEnumerable e:
                    var items = e.Cast<object>().ToList();
                    return $"({items.Count}) {string.Join(", ", items.Take(8).Select(Shown))}".TrimEnd();
                case object pair when pair.GetType().IsGenericType && pair.GetType().GetGenericTypeDefinition() == typeof(System.Collections.Generic.KeyValuePair<,>):
                    return $"{Shown(pair.GetType().GetProperty("Key").GetValue(pair))}={Shown(pair.GetType().GetProperty("Value").GetValue(pair))}";
                default:
                    string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    return text == value.GetType().ToString() ? value.GetType().Name : text;
            }
        }

        /// <summary>The object at the path, or null without a report.</summary>
        GameObject FindQuiet(string path)
        {
            return new Commands(System.IO.TextWriter.Null).Find(path);
        }
    }
}
