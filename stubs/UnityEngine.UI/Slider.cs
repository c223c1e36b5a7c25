// Stand-in for UnityEngine.UI.Slider (Unity UI).
// value is kept between minValue and maxValue (rounded when wholeNumbers);
// setting it to a different value calls onValueChanged(float), as in Unity.
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        [System.Serializable]
        public class SliderEvent : UnityEvent<float> { }

        /// <summary>
        /// Plain fields: unlike Unity, changing a bound never re-clamps value.
        /// </summary>
        public float minValue = 0f;
        public float maxValue = 1f;
        public bool wholeNumbers;
        public SliderEvent onValueChanged = new SliderEvent();
        [SerializeField]
        private float m_Value;

        public float value
        {
            get { return wholeNumbers ? Mathf.Round(m_Value) : m_Value; }
            set
            {
                float next = Mathf.Clamp(value, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
                if (wholeNumbers)
                {
                    next = Mathf.Round(next);
                }
                if (next == m_Value)
                {
                    return;
                }
                m_Value = next;
                onValueChanged.Invoke(next);
            }
        }
    }
}
