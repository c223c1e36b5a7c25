// Stand-in for UnityEngine.UI.Graphic and UnityEngine.UI.Image (Unity UI).
// No renderer: a graphic only keeps the state the game sets and reads back
// (color, raycastTarget, sprite). raycastTarget tells the host whether the
// graphic catches a tap, as Unity's GraphicRaycaster does.
using UnityEngine;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }
}
