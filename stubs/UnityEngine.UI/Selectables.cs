// Stand-in for UnityEngine.UI controls: Selectable, Button, Toggle, ToggleGroup, Slider, Scrollbar, ScrollRect
// and the legacy InputField. They hold their state and fire their events; a pointer click delivered through
// ExecuteEvents presses a Button or flips a Toggle when it is active and interactable.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        /// <summary>
        /// No transition is played on this graphic: Unity's Selectable tints or swaps it as the
        /// control is highlighted, pressed or disabled, and also handles navigation and selection,
        /// none of which happens here.
        /// </summary>
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }

        public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }

        // Unity's editor points a new selectable at the graphic on its object.
        protected override void Awake()
        {
            base.Awake();
            if (m_TargetGraphic == null)
            {
                m_TargetGraphic = GetComponent<Graphic>();
            }
        }

        // Interactable unless it, or an enabled CanvasGroup above it, says otherwise.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
            {
                return false;
            }
            // Every enabled CanvasGroup up to the root counts here, whereas Unity stops climbing
            // at the first group with ignoreParentGroups set.
            foreach (CanvasGroup group in GetComponentsInParent<CanvasGroup>())
            {
                if (group.enabled && !group.interactable)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Only a pointer click presses this Button; Unity's also presses on a submit event from the
    /// keyboard or gamepad.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
            {
                return;
            }
            m_OnClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        [SerializeField] ToggleGroup m_Group;
        [SerializeField] Graphic m_Graphic;

        [SerializeField] public ToggleEvent onValueChanged = new ToggleEvent();

        /// <summary>The checkmark: shown while the toggle is on.</summary>
        public Graphic graphic
        {
            get => m_Graphic;
            set
            {
                m_Graphic = value;
                ShowGraphic();
            }
        }

        public ToggleGroup group
        {
            get => m_Group;
            set => SetToggleGroup(value, true);
        }

        public bool isOn
        {
            get => m_IsOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value)
            {
                return;
            }
            bool grouped = m_Group != null && m_Group.isActiveAndEnabled && IsActive();
            // A refused switch-off returns with no callback here, whereas Unity's Toggle keeps
            // isOn true and still invokes onValueChanged with true.
            if (!value && grouped && !m_Group.allowSwitchOff && !m_Group.AnyOtherToggleOn(this))
            {
                return;
            }
            m_IsOn = value;
            ShowGraphic();
            if (value && grouped)
            {
                m_Group.NotifyToggleOn(this, sendCallback);
            }
            if (sendCallback)
            {
                onValueChanged.Invoke(m_IsOn);
            }
        }

        void ShowGraphic()
        {
            if (m_Graphic != null)
            {
                // Shown or hidden at once; Unity fades the checkmark over 0.1 seconds unless
                // toggleTransition is None.
                m_Graphic.CrossFadeAlpha(m_IsOn ? 1f : 0f, 0f, true);
            }
        }

        void SetToggleGroup(ToggleGroup newGroup, bool setMemberValue)
        {
            m_Group?.UnregisterToggle(this);
            if (setMemberValue)
            {
                m_Group = newGroup;
            }
            if (newGroup != null && isActiveAndEnabled)
            {
                newGroup.RegisterToggle(this);
                if (m_IsOn && IsActive())
                {
                    newGroup.NotifyToggleOn(this, true);
                }
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetToggleGroup(m_Group, false);
            ShowGraphic();
        }

        protected override void OnDisable()
        {
            m_Group?.UnregisterToggle(this);
            base.OnDisable();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
            {
                return;
            }
            isOn = !isOn;
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] bool m_AllowSwitchOff;
        readonly List<Toggle> m_Toggles = new List<Toggle>();

        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }

        internal void RegisterToggle(Toggle toggle)
        {
            if (!m_Toggles.Contains(toggle))
            {
                m_Toggles.Add(toggle);
            }
        }

        internal void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);

        internal bool AnyOtherToggleOn(Toggle toggle) => m_Toggles.Any(t => t != toggle && t.isOn);

        // Turns the other toggles off.
        internal void NotifyToggleOn(Toggle toggle, bool sendCallback)
        {
            foreach (Toggle other in m_Toggles.ToArray())
            {
                if (other == toggle || !other.isOn)
                {
                    continue;
                }
                if (sendCallback)
                {
                    other.isOn = false;
                }
                else
                {
                    other.SetIsOnWithoutNotify(false);
                }
            }
        }

        // One toggle on when switching off is not allowed, and never more than one.
        void EnsureValidState()
        {
            Toggle first = m_Toggles.FirstOrDefault(t => t.isOn);
            if (first == null && !m_AllowSwitchOff && m_Toggles.Count > 0)
            {
                first = m_Toggles[0];
                first.isOn = true;
            }
            if (first != null)
            {
                NotifyToggleOn(first, true);
            }
        }

        protected override void Start()
        {
            base.Start();
            EnsureValidState();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            EnsureValidState();
        }
    }

    /// <summary>
    /// Only the number is kept: Unity's Slider also moves its fill and handle rects and answers
    /// drags and keys.
    /// </summary>
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] float m_Value;

        public SliderEvent onValueChanged = new SliderEvent();

        public float minValue
        {
            get => m_MinValue;
            set
            {
                m_MinValue = value;
                Set(m_Value, true);
            }
        }

        public float maxValue
        {
            get => m_MaxValue;
            set
            {
                m_MaxValue = value;
                Set(m_Value, true);
            }
        }

        public bool wholeNumbers
        {
            get => m_WholeNumbers;
            set
            {
                m_WholeNumbers = value;
                Set(m_Value, true);
            }
        }

        public float value
        {
            get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool sendCallback)
        {
            // Reversed bounds still clamp between them here; Unity's Mathf.Clamp with minValue 1
            // and maxValue 0 turns 0.5 into 1, where this gives 0.5.
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            if (m_WholeNumbers)
            {
                v = Mathf.Round(v);
            }
            if (m_Value == v)
            {
                return;
            }
            m_Value = v;
            if (sendCallback)
            {
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] float m_Value;
        [SerializeField] float m_Size = 0.2f;
        [SerializeField] int m_NumberOfSteps;

        public ScrollEvent onValueChanged = new ScrollEvent();

        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }

        // More than one step: the value snaps to 0, 1/(steps-1), …, 1.
        public int numberOfSteps { get => m_NumberOfSteps; set => m_NumberOfSteps = value; }

        public float value
        {
            get
            {
                float v = m_Value;
                if (m_NumberOfSteps > 1)
                {
                    v = Mathf.Round(v * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1);
                }
                return v;
            }
            set
            {
                float before = this.value;
                m_Value = Mathf.Clamp01(value);
                if (before != this.value)
                {
                    onValueChanged.Invoke(this.value);
                }
            }
        }
    }

    /// <summary>
    /// No dragging, inertia, elasticity or scrollbars here: only setting normalizedPosition moves
    /// the content, unlike Unity's ScrollRect.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }

        RectTransform view => m_Viewport != null ? m_Viewport : transform as RectTransform;

        // 0 shows the content's left/bottom edge in the view, 1 its right/top edge.
        public Vector2 normalizedPosition
        {
            get
            {
                if (m_Content == null || view == null)
                {
                    return Vector2.zero;
                }
                Rect v = view.rect;
                Rect c = ContentInView();
                float hiddenX = c.width - v.width, hiddenY = c.height - v.height;
                // Content no larger than the view gives 0 on that axis here; Unity's ScrollRect
                // gives 1 there when the view's min edge lies beyond the content's, and 0
                // otherwise.
                return new Vector2(hiddenX <= 0 ? 0 : (v.xMin - c.xMin) / hiddenX, hiddenY <= 0 ? 0 : (v.yMin - c.yMin) / hiddenY);
            }
            set
            {
                if (m_Content == null || view == null)
                {
                    return;
                }
                Rect v = view.rect;
                Rect c = ContentInView();
                float hiddenX = Mathf.Max(0, c.width - v.width), hiddenY = Mathf.Max(0, c.height - v.height);
                Vector2 shift = new Vector2(v.xMin - value.x * hiddenX - c.xMin, v.yMin - value.y * hiddenY - c.yMin);
                m_Content.position += view.TransformVector(shift);
            }
        }

        // The content's rect in the view's local space.
        Rect ContentInView()
        {
            Vector3[] corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            Vector3 min = view.InverseTransformPoint(corners[0]);
            Vector3 max = view.InverseTransformPoint(corners[2]);
            float xMin = Mathf.Min(min.x, max.x), yMin = Mathf.Min(min.y, max.y);
            return new Rect(xMin, yMin, Mathf.Max(min.x, max.x) - xMin, Mathf.Max(min.y, max.y) - yMin);
        }
    }

    public class InputField : Selectable { }
}
