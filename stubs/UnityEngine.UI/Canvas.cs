// Stand-in for UnityEngine.Canvas and UnityEngine.UI.CanvasScaler (Unity UI).
// Nothing is drawn: a Canvas marks the root of a UI tree, and the scaler keeps
// the reference resolution and width/height match the game sets.
using UnityEngine;

namespace UnityEngine
{
    /// <summary>
    /// No members here, unlike Unity's Canvas.
    /// </summary>
    public class Canvas : Behaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public Vector2 referenceResolution = new Vector2(800, 600);
        public float matchWidthOrHeight;
    }
}
