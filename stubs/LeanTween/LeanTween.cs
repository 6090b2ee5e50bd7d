// Stand-in for the LeanTween plug-in: tweens that run over the player loop's frames (by Time.deltaTime, in the Update
// of the plug-in's own behaviour, made on first use and kept across scenes), apply their value to a transform or an
// alpha, call onUpdate/onComplete, and stop when cancelled or when their GameObject is destroyed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class LTDescr
{
    internal GameObject gameObject;
    internal bool done;
    readonly float m_Time;
    float m_Delay;
    float m_Passed;
    Vector3 m_From;
    Vector3 m_To;
    bool m_FromSet;
    bool m_Started;
    bool m_PingPong;
    bool m_Backwards;
    readonly bool m_IsFloat;
    readonly Func<Vector3> m_Getter;
    readonly Action<Vector3> m_Setter;
    Func<float, float> m_Ease = t => t;
    Action<float> m_OnUpdateFloat;
    Action<Vector3> m_OnUpdateVector3;
    Action m_OnComplete;

    internal LTDescr(GameObject gameObject, float time, Vector3 to, bool isFloat, Func<Vector3> getter, Action<Vector3> setter)
    {
        this.gameObject = gameObject;
        m_Time = time;
        m_To = to;
        m_IsFloat = isFloat;
        m_Getter = getter;
        m_Setter = setter;
    }

    public LTDescr setDelay(float delay)
    {
        m_Delay = delay;
        return this;
    }

    public LTDescr setFrom(float from) => setFrom(new Vector3(from, 0f, 0f));

    public LTDescr setFrom(Vector3 from)
    {
        m_From = from;
        m_FromSet = true;
        return this;
    }

    /// <summary>Plays forth and back for ever (until cancelled).</summary>
    public LTDescr setLoopPingPong()
    {
        m_PingPong = true;
        return this;
    }

    public LTDescr setOnUpdate(Action<float> onUpdate)
    {
        m_OnUpdateFloat = onUpdate;
        return this;
    }

    public LTDescr setOnUpdate(Action<Vector3> onUpdate)
    {
        m_OnUpdateVector3 = onUpdate;
        return this;
    }

    public LTDescr setOnComplete(Action onComplete)
    {
        m_OnComplete = onComplete;
        return this;
    }

    public LTDescr setEaseLinear() => SetEase(t => t);
    public LTDescr setEaseInCubic() => SetEase(t => t * t * t);
    public LTDescr setEaseOutCubic() => SetEase(t => 1f - (1f - t) * (1f - t) * (1f - t));
    public LTDescr setEaseInOutCubic() => SetEase(t => t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f);
    public LTDescr setEaseInOutCirc() => SetEase(t => t < 0.5f
        ? (1f - Mathf.Sqrt(1f - 4f * t * t)) / 2f
        : (Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(-2f * t + 2f, 2f))) + 1f) / 2f);
    public LTDescr setEaseOutBack() => SetEase(t =>
    {
        const float c1 = 1.70158f, c3 = c1 + 1f;
        return 1f + c3 * Mathf.Pow(t - 1f, 3f) + c1 * Mathf.Pow(t - 1f, 2f);
    });

    LTDescr SetEase(Func<float, float> ease)
    {
        m_Ease = ease;
        return this;
    }

    /// <summary>Advances the tween by dt seconds; sets done when it has finished.</summary>
    internal void Tick(float dt)
    {
        if (!gameObject)
        {
            done = true;
            return;
        }
        if (m_Delay > 0f)
        {
            m_Delay -= dt;
            if (m_Delay > 0f)
            {
                return;
            }
            dt = -m_Delay;
            m_Delay = 0f;
        }
        if (!m_Started)
        {
            m_Started = true;
            if (!m_FromSet && m_Getter != null)
            {
                m_From = m_Getter();
            }
        }
        m_Passed += dt;
        float ratio = m_Time <= 0f ? 1f : Mathf.Clamp01(m_Passed / m_Time);
        float eased = m_Ease(m_Backwards ? 1f - ratio : ratio);
        Vector3 value = m_From + (m_To - m_From) * eased;
        m_Setter?.Invoke(value);
        m_OnUpdateFloat?.Invoke(m_IsFloat ? value.x : eased);
        m_OnUpdateVector3?.Invoke(value);
        if (ratio < 1f)
        {
            return;
        }
        if (m_PingPong)
        {
            m_Passed = m_Time <= 0f ? 0f : m_Passed - m_Time;
            m_Backwards = !m_Backwards;
            return;
        }
        done = true;
        m_OnComplete?.Invoke();
    }
}

public class LeanTween : MonoBehaviour
{
    static readonly List<LTDescr> s_Tweens = new List<LTDescr>();
    static LeanTween s_Behaviour;

    void Update()
    {
        float dt = Time.deltaTime;
        foreach (LTDescr tween in s_Tweens.ToArray())
        {
            if (tween.done)
            {
                continue;
            }
            try
            {
                tween.Tick(dt);
            }
            catch (Exception e)
            {
                tween.done = true;
                Debug.LogException(e);
            }
        }
        s_Tweens.RemoveAll(t => t.done);
    }

    static LTDescr Add(LTDescr tween)
    {
        if (!s_Behaviour)
        {
            s_Behaviour = new GameObject("~LeanTween").AddComponent<LeanTween>();
            DontDestroyOnLoad(s_Behaviour.gameObject);
        }
        s_Tweens.Add(tween);
        return tween;
    }

    static LTDescr Tween(GameObject go, float time, float to, Func<float> get, Action<float> set)
        => Add(new LTDescr(go, time, new Vector3(to, 0f, 0f), true, () => new Vector3(get(), 0f, 0f), v => set(v.x)));

    public static LTDescr value(GameObject gameObject, float from, float to, float time)
        => Add(new LTDescr(gameObject, time, new Vector3(to, 0f, 0f), true, null, null)).setFrom(from);

    public static LTDescr move(GameObject gameObject, Vector3 to, float time)
    {
        Transform t = gameObject.transform;
        return Add(new LTDescr(gameObject, time, to, false, () => t.position, v => t.position = v));
    }

    public static LTDescr moveX(RectTransform rectTrans, float to, float time)
        => Tween(rectTrans.gameObject, time, to, () => rectTrans.anchoredPosition.x, x => rectTrans.anchoredPosition = new Vector2(x, rectTrans.anchoredPosition.y));

    public static LTDescr moveLocalX(GameObject gameObject, float to, float time)
    {
        Transform t = gameObject.transform;
        return Tween(gameObject, time, to, () => t.localPosition.x, x => t.localPosition = new Vector3(x, t.localPosition.y, t.localPosition.z));
    }

    public static LTDescr moveLocalY(GameObject gameObject, float to, float time)
    {
        Transform t = gameObject.transform;
        return Tween(gameObject, time, to, () => t.localPosition.y, y => t.localPosition = new Vector3(t.localPosition.x, y, t.localPosition.z));
    }

    /// <summary>Tweens the alpha of the object's graphic (a component with a color, or a CanvasGroup's alpha).</summary>
    public static LTDescr alpha(RectTransform rectTrans, float to, float time) => alpha(rectTrans.gameObject, to, time);

    public static LTDescr alpha(GameObject gameObject, float to, float time)
        => Tween(gameObject, time, to, () => Alpha.Get(gameObject), a => Alpha.Set(gameObject, a));

    public static LTDescr delayedCall(GameObject gameObject, float delayTime, Action<object> callback)
        => Add(new LTDescr(gameObject, delayTime, Vector3.zero, true, null, null)).setOnComplete(() => callback(null));

    public static LTDescr delayedCall(GameObject gameObject, float delayTime, Action callback)
        => Add(new LTDescr(gameObject, delayTime, Vector3.zero, true, null, null)).setOnComplete(callback);

    /// <summary>
    /// A null object gives false in this stub, unlike LeanTween, where isTweening(null) reports
    /// whether any tween at all is running.
    /// </summary>
    public static bool isTweening(GameObject gameObject) => !(gameObject is null) && s_Tweens.Any(t => !t.done && t.gameObject == gameObject);
    public static bool isTweening(RectTransform rectTransform) => !(rectTransform is null) && isTweening(rectTransform.gameObject);

    /// <summary>Stops every tween of the object; their onComplete is not called.</summary>
    public static void cancel(GameObject gameObject)
    {
        foreach (LTDescr t in s_Tweens.Where(t => t.gameObject == gameObject))
        {
            t.done = true;
        }
    }

    public static void cancel(RectTransform rectTransform) => cancel(rectTransform.gameObject);

    public static void cancelAll()
    {
        foreach (LTDescr t in s_Tweens)
        {
            t.done = true;
        }
    }

    /// <summary>The alpha of an object's graphics, found by reflection so as not to depend on the UI stand-ins:
    /// the `color` of its components that have one (Graphic, SpriteRenderer, text), else an `alpha` (CanvasGroup).</summary>
    static class Alpha
    {
        static readonly Dictionary<(Type, string), PropertyInfo> s_Props = new Dictionary<(Type, string), PropertyInfo>();

        static PropertyInfo Find(Component c, string name, Type type)
        {
            if (!s_Props.TryGetValue((c.GetType(), name), out PropertyInfo p))
            {
                p = c.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(x => x.Name == name && x.PropertyType == type && x.CanRead && x.CanWrite && x.GetIndexParameters().Length == 0);
                s_Props[(c.GetType(), name)] = p;
            }
            return p;
        }

        static IEnumerable<(Component, PropertyInfo)> Targets(GameObject go)
        {
            Component[] all = go.GetComponents<Component>();
            var colors = all.Select(c => (c, Find(c, "color", typeof(Color)))).Where(x => x.Item2 != null).ToList();
            return colors.Count > 0 ? colors : all.Select(c => (c, Find(c, "alpha", typeof(float)))).Where(x => x.Item2 != null).ToList();
        }

        internal static float Get(GameObject go)
        {
            foreach ((Component c, PropertyInfo p) in Targets(go))
            {
                object v = p.GetValue(c);
                return v is Color col ? col.a : (float)v;
            }
            return 1f;
        }

        internal static void Set(GameObject go, float a)
        {
            foreach ((Component c, PropertyInfo p) in Targets(go))
            {
                if (p.PropertyType == typeof(Color))
                {
                    Color col = (Color)p.GetValue(c);
                    col.a = a;
                    p.SetValue(c, col);
                }
                else
                {
                    p.SetValue(c, a);
                }
            }
        }
    }
}

public static class LeanTweenExt
{
    public static LTDescr LeanMove(this Transform transform, Vector3 to, float time) => LeanTween.move(transform.gameObject, to, time);
    public static LTDescr LeanMoveLocalX(this Transform transform, float to, float time) => LeanTween.moveLocalX(transform.gameObject, to, time);
    public static LTDescr LeanMoveLocalY(this Transform transform, float to, float time) => LeanTween.moveLocalY(transform.gameObject, to, time);
    public static LTDescr LeanAlpha(this RectTransform rectTransform, float to, float time) => LeanTween.alpha(rectTransform, to, time);
    public static void LeanCancel(this Transform transform) => LeanTween.cancel(transform.gameObject);
    public static LTDescr LeanDelayedCall(this GameObject gameObject, float delayTime, Action<object> callback) => LeanTween.delayedCall(gameObject, delayTime, callback);

    public static void LeanSetLocalPosX(this Transform transform, float x)
    {
        Vector3 p = transform.localPosition;
        transform.localPosition = new Vector3(x, p.y, p.z);
    }
}
