// Not a Unity type: the small API through which the start program and the tests play Unity's part
// (where assets and scenes are read, screen size, save folder, frame step, input of the next frame, a pointer click on
// a UI object, a fresh start).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        /// <summary>Folder holding Resources/ and AssetBundles/.</summary>
        public static string AssetRoot { get; set; } = Path.Combine(AppContext.BaseDirectory, "assets");
        /// <summary>Folders searched, in order, for scene layouts &lt;Scene&gt;.json.</summary>
        public static List<string> SceneFolders { get; } = new List<string>();
        public static int ScreenWidth { get; set; } = 1920;
        public static int ScreenHeight { get; set; } = 1080;
        /// <summary>Where Application.persistentDataPath points; null for Unity's default on Linux.</summary>
        public static string PersistentDataPath { get; set; }
        /// <summary>Time.deltaTime of every frame.</summary>
        public static float DeltaTime { get; set; } = 1f / 60f;
        /// <summary>URLs the game asked Application.OpenURL to open, in order (nothing is opened).</summary>
        public static List<string> OpenedURLs { get; } = new List<string>();
        /// <summary>Receives Debug.Log* output (default: standard error).</summary>
        public static Action<LogType, string> Log { get; set; } = (type, text) => Console.Error.WriteLine("[" + type + "] " + text);

        /// <summary>Runs one frame: scene loads due, Start, Update, coroutines, LateUpdate, destroys due; then the
        /// one-frame input (button down/up, touches, keys, scroll) is cleared.</summary>
        public static void Step() => Engine.Frame(DeltaTime);
        public static void Step(int frames) { for (int i = 0; i < frames; i++) Step(); }

        // input seen by the next Step
        public static void SetMousePosition(Vector2 position) => Input.mousePosition = position;
        public static void PressMouse(int button) { Input.down[button] = true; Input.held[button] = true; }
        public static void ReleaseMouse(int button) { Input.up[button] = true; Input.held[button] = false; }
        public static void Scroll(float delta) => Input.mouseScrollDelta = new Vector2(0, delta);
        public static void AddTouch(int fingerId, Vector2 position, TouchPhase phase) =>
            Input.touches.Add(new Touch { fingerId = fingerId, position = position, phase = phase });
        public static void PressKey(KeyCode key) => Input.keysDown.Add(key);

        /// <summary>A pointer click on target, as Unity's EventSystem sends it: OnPointerClick of each active and enabled
        /// IPointerClickHandler on the object (a Button ignores it when not interactable, an EventTrigger runs its
        /// PointerClick entries). False when no such handler took the click (none there, or inactive).</summary>
        public static bool Click(GameObject target)
        {
            var data = new EventSystems.PointerEventData();
            bool sent = false;
            // Only target's own components get the click; Unity's input module sends it to the
            // nearest handler among target and its parents.
            foreach (var h in target.GetComponents<EventSystems.IPointerClickHandler>())
            {
                if (h is Behaviour b && !b.isActiveAndEnabled) continue;
                h.OnPointerClick(data);
                sent = true;
            }
            return sent;
        }

        /// <summary>An empty world: every object (now == null), pending destroy, coroutine, scene load, loaded asset
        /// and the engine's own statics are dropped, without calling any message.</summary>
        public static void Reset()
        {
            foreach (var go in Engine.objects)
            {
                go.destroyed = true;
                foreach (var c in go.components) c.destroyed = true;
            }
            Engine.Clear();
            AssetFiles.Clear();
            Time.Reset();
            Input.Reset();
            Random.Reset();
            Application.Reset();
            AssetBundles.AssetBundleManager.Reset();
        }

        /// <summary>Every live game object (the start program prints the texts on screen from them).</summary>
        public static GameObject[] Objects => Engine.objects.FindAll(o => !o.destroyed).ToArray();

        static Assembly game;
        /// <summary>The game assembly (Assembly-CSharp).</summary>
        internal static Assembly GameAssembly
        {
            get
            {
                if (game != null) return game;
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "Assembly-CSharp") return game = a;
                try { return game = Assembly.Load("Assembly-CSharp"); } catch (Exception) { return null; }
            }
        }
    }
}
