// Stand-in for UnityEngine.UI layout: VerticalLayoutGroup (stacks its active children from the top),
// AspectRatioFitter (keeps the rect's aspect), LayoutRebuilder (runs the layout groups under a rect, at once
// or at the end of the frame) and GraphicRaycaster (state only).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
        protected RectTransform rectTransform => transform as RectTransform;

        public abstract void SetLayoutVertical();
    }

    public class VerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] float m_Spacing;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }

        // Places the active children one under the other, the first at the top.
        public override void SetLayoutVertical()
        {
            if (rectTransform == null)
            {
                return;
            }
            float top = rectTransform.rect.yMax;
            foreach (Transform child in transform)
            {
                if (!(child is RectTransform rt) || !rt.gameObject.activeSelf)
                {
                    continue;
                }
                float height = rt.rect.height;
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, top - (1f - rt.pivot.y) * height);
                top -= height + m_Spacing;
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        [SerializeField] AspectMode m_AspectMode;
        [SerializeField] float m_AspectRatio = 1f;

        public AspectMode aspectMode
        {
            get => m_AspectMode;
            set
            {
                m_AspectMode = value;
                UpdateRect();
            }
        }

        public float aspectRatio
        {
            get => m_AspectRatio;
            set
            {
                m_AspectRatio = value;
                UpdateRect();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateRect();
        }

        // The two modes that size the rect from itself; the parent modes are kept as state only.
        void UpdateRect()
        {
            if (!(transform is RectTransform rt) || m_AspectRatio <= 0f)
            {
                return;
            }
            if (m_AspectMode == AspectMode.HeightControlsWidth)
            {
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * m_AspectRatio);
            }
            else if (m_AspectMode == AspectMode.WidthControlsHeight)
            {
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / m_AspectRatio);
            }
        }
    }

    public static class LayoutRebuilder
    {
        static readonly HashSet<RectTransform> s_Marked = new HashSet<RectTransform>();

        static LayoutRebuilder()
        {
            Engine.frameEnded += () =>
            {
                RectTransform[] marked = s_Marked.ToArray();
                s_Marked.Clear();
                foreach (RectTransform rt in marked)
                {
                    if (rt && rt.gameObject.activeInHierarchy)
                    {
                        ForceRebuildLayoutImmediate(rt);
                    }
                }
            };
        }

        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect != null)
            {
                s_Marked.Add(rect);
            }
        }

        // Lays out the active layout groups of the rect and of everything under it, innermost first.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null)
            {
                return;
            }
            foreach (LayoutGroup group in layoutRoot.GetComponentsInChildren<LayoutGroup>().Reverse())
            {
                if (group.isActiveAndEnabled)
                {
                    group.SetLayoutVertical();
                }
            }
        }
    }

    public class GraphicRaycaster : UIBehaviour { }
}
