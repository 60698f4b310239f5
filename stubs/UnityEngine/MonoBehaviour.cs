// Stand-in for UnityEngine's MonoBehaviour, Coroutine and the yield instructions (Unity engine): coroutines run by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// MonoBehaviour passes coroutine starts and stops to EngineLoop, matching a Coroutine by its
    /// handle, by owner and enumerator, or by owner alone; as in Unity, starting one on an inactive
    /// object logs an error and returns null, and a custom yield instruction keeps waiting while
    /// keepWaiting is true.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return EngineLoop.StartRoutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) EngineLoop.StopRoutines(r => r == routine); }
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopRoutines(r => r.owner == this && r.routine == routine);
        public void StopAllCoroutines() => EngineLoop.StopRoutines(r => r.owner == this);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> waiters = new List<Coroutine>();
        internal int wait, steppedFrame = -1;   // wait: 0 next frame, 1 seconds, 2 end of frame, 3 fixed step, 4 another coroutine
        internal double resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                double now = Time.realtimeSinceStartupAsDouble;
                if (until < 0) until = now + waitTime;
                if (now < until) return true;
                until = -1;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
}
