// Stand-in for the TS.DoubleSlider plug-in: a slider with two handles choosing a range [MinValue, MaxValue]
// inside its limits. It holds state; nothing is drawn.
using UnityEngine;
using UnityEngine.Events;

namespace TS.DoubleSlider
{
    public class DoubleSlider : MonoBehaviour
    {
        [SerializeField] float m_MinLimit;
        [SerializeField] float m_MaxLimit = 1f;
        [SerializeField] float m_MinValue;
        [SerializeField] float m_MaxValue = 1f;

        /// <summary>Called with (MinValue, MaxValue) when the user moves a handle.</summary>
        public UnityEvent<float, float> OnValueChanged = new UnityEvent<float, float>();

        public float MinValue => m_MinValue;
        public float MaxValue => m_MaxValue;

        /// <summary>Sets the limits and the chosen range; it is not a user change, so OnValueChanged is not called.</summary>
        public void Setup(float minLimit, float maxLimit, float minValue, float maxValue)
        {
            m_MinLimit = Mathf.Min(minLimit, maxLimit);
            m_MaxLimit = Mathf.Max(minLimit, maxLimit);
            Setup(minValue, maxValue);
        }

        /// <summary>Sets the chosen range within the limits, without calling OnValueChanged.</summary>
        public void Setup(float minValue, float maxValue)
        {
            m_MinValue = Mathf.Clamp(Mathf.Min(minValue, maxValue), m_MinLimit, m_MaxLimit);
            m_MaxValue = Mathf.Clamp(Mathf.Max(minValue, maxValue), m_MinLimit, m_MaxLimit);
        }

        /// <summary>Host: the user drags the handles to minValue and maxValue.</summary>
        public void DragHandles(float minValue, float maxValue)
        {
            Setup(minValue, maxValue);
            OnValueChanged.Invoke(m_MinValue, m_MaxValue);
        }
    }
}
