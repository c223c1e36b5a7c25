// Stands in for Unity's yield instructions: YieldInstruction, WaitForSeconds, CustomYieldInstruction, Coroutine, AsyncOperation.
using System;
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Waited on as a nested IEnumerator: MoveNext answers keepWaiting.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal readonly System.Collections.Generic.List<IEnumerator> stack = new System.Collections.Generic.List<IEnumerator>();
        internal bool done;
        internal object wait;      // what the coroutine waits on
        internal int waitFrame;    // frame in which it yielded
        internal float waitUntil;  // for WaitForSeconds
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; stack.Add(routine); }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_done = true;
        public bool isDone => m_done;
        public float progress => m_done ? 1f : 0f;
    }
}
