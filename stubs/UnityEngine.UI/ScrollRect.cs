// Stand-in for UnityEngine.UI.ScrollRect (Unity UI).
// Nothing is laid out or drawn, so the scroll position is kept as the value
// last set (0 = bottom, 1 = top); a new scroll view starts at the top.
using UnityEngine;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content;

        private float verticalPosition = 1f;

        public float verticalNormalizedPosition
        {
            get { return verticalPosition; }
            set { verticalPosition = value; }
        }
    }
}
