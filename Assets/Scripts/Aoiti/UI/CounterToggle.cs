/*
 * A Toggle that holds an integer counter: one mouse button raises it and another lowers it, and
 * isOn follows the counter (on from 1 upward). In binary mode the counter only moves between 0 and
 * 1. Otherwise it is clamped to Boundaries. Each click refreshes the optional text and
 * negative-value graphic, and onCounterChanged reports the new value only when it actually
 * changed.
 */
using Aoiti.Industry;
using PrivaDex;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Aoiti.UI
{
    [AddComponentMenu("UI/Aoiti/Counter Toggle")]
    public class CounterToggle : Toggle
    {
        public bool binary=false;
        public int Counter = 0;
        /// <summary>
        /// x is the lowest and y the highest Counter value outside binary mode; only a negative x
        /// lets negativeGraphic show.
        /// </summary>
        public Vector2Int Boundaries = new Vector2Int (0, 100);
        [Tooltip("Can be used instead of onValueChanged. This callback uses int parameter.")]
        public ToggleEvent onCounterChanged = new ToggleEvent();
        public PointerEventData.InputButton upMouseButton = PointerEventData.InputButton.Left;
        /// <summary>
        /// Left unset this is Left, the same as upMouseButton; the up test runs first, so that
        /// button then only counts up.
        /// </summary>
        public PointerEventData.InputButton downMouseButton;

        public TMPro.TextMeshProUGUI outputText;
        public Graphic negativeGraphic;
        
        public void OnEnable()
        {
            base.OnEnable();
            HandleNegativeGraphic();
        }
        /// <summary>
        /// Overrides Toggle clicks without calling the base, so isOn follows Counter instead of
        /// flipping.
        /// </summary>
        public override void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
            {
                var oldCounter = Counter;
                if (binary)
                {
                    if (eventData.button==upMouseButton && Counter==0)
                    {
                        Counter=1;
                    }
                    else if (eventData.button==downMouseButton && Counter==1)
                    {
                        Counter=0;
                    }
                    UpdateCounter();
                }
                else{
                    if (eventData.button==upMouseButton)
                    {
                        Counter += 1;
                    }
                    else if (eventData.button==downMouseButton)
                    {
                        Counter -= 1;
                    }
                    // Example: with Boundaries (0, 100) and Counter 100, an up click gives 101,
                    // which is clamped back to 100, so no event fires below.
                    Counter = Mathf.Clamp(Counter, Boundaries.x, Boundaries.y);
                    HandleNegativeGraphic();
                    UpdateCounter();
                }
                if (oldCounter != Counter)
                {
                    onCounterChanged.Invoke(Counter);
                }
            }
        }

        void HandleNegativeGraphic()
        {
            if (negativeGraphic)
            {
                if(Counter<0)
                {
                    negativeGraphic.CrossFadeAlpha(1f, 0.1f, true);
                }
                else 
                {
                    negativeGraphic.CrossFadeAlpha(0f, 0.1f, true);
                }
            }
        }

        /// <summary>
        /// Counters of 0 or less read as off; setting isOn also raises the base onValueChanged when
        /// the state flips.
        /// </summary>
        public void UpdateCounter()
        {
            if (outputText != null)
            {
                outputText.text = Counter.ToString();
            }
            if (Counter<1)
            {
                isOn = false;
            }
            else{
                isOn=true;
            }
            HandleNegativeGraphic();
        }

#region CLASSES
        [System.Serializable]
        public class ToggleEvent : UnityEvent<int>
        {
        }
#endregion
    }
}
