// Stands in for UnityEngine.Input (mouse, touches, keys and scroll as the state the host sets for each frame),
// Touch, TouchPhase and KeyCode.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public enum KeyCode { A = 97, D = 100, F = 102, I = 105, M = 109, O = 111, W = 119 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        internal static readonly bool[] held = new bool[3], down = new bool[3], up = new bool[3];
        internal static readonly List<Touch> touches = new List<Touch>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }
        public static bool GetMouseButton(int button) => held[button];
        public static bool GetMouseButtonDown(int button) => down[button];
        public static bool GetMouseButtonUp(int button) => up[button];
        public static int touchCount => touches.Count;
        public static Touch GetTouch(int index) => touches[index];
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);

        /// <summary>What lasts one frame only is cleared after it; buttons held and the mouse position stay.</summary>
        internal static void EndFrame()
        {
            for (int i = 0; i < 3; i++) { down[i] = false; up[i] = false; }
            touches.Clear();
            keysDown.Clear();
            mouseScrollDelta = Vector2.zero;
        }
        internal static void Reset()
        {
            EndFrame();
            for (int i = 0; i < 3; i++) held[i] = false;
            mousePosition = Vector3.zero;
        }
    }
}
