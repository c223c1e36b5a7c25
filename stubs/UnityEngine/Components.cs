// Stands in for the engine components the game only drives and reads back: AudioSource (no sound; blank clips have
// no length, so only a looping source keeps playing), Animator (no clips: every state has finished at once; the
// parameters set are kept), ParticleSystem (no particles: a looping system plays until stopped, a one-shot one ends
// at once; the stop action is applied when it ends), Light, Renderer, Gizmos (draws nothing), Compass.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        bool playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying => playing && loop && clip != null;
        public void Play() => playing = true;
        public void PlayDelayed(float delay) => playing = true;
        public void Stop() => playing = false;
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    [Serializable]
    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
    }

    public class Animator : Behaviour
    {
        /// <summary>The parameters of the animator controller (written in a layout as "controllerParameters").</summary>
        List<AnimatorControllerParameter> controllerParameters = new List<AnimatorControllerParameter>();
        [NonSerialized] readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public float speed { get; set; } = 1f;
        public AnimatorControllerParameter[] parameters => controllerParameters.ToArray();
        public void SetTrigger(string name) => values[name] = true;
        public void SetBool(string name, bool value) => values[name] = value;
        public void SetInteger(string name, int value) => values[name] = value;
        /// <summary>No clips: the current state has always played to its end.</summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { normalizedTime = 1f };
    }

    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

    public class ParticleSystem : Component
    {
        bool loop = true;
        ParticleSystemStopAction stopAction;
        bool playing;

        public struct MainModule
        {
            readonly ParticleSystem owner;
            internal MainModule(ParticleSystem owner) { this.owner = owner; }
            public ParticleSystemStopAction stopAction { get { return owner.stopAction; } set { owner.stopAction = value; } }
        }

        public MainModule main => new MainModule(this);
        public bool isPlaying => playing;
        public void Play()
        {
            playing = true;
            if (!loop) Stop();
        }
        public void Stop()
        {
            playing = false;
            if (stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
            else if (stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
        }
    }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawIcon(Vector3 center, string name, bool allowScaling) { }
    }

    /// <summary>Not a UnityEngine.Object in Unity either: a serialized field of this type stays null.</summary>
    public class Compass { }
}
