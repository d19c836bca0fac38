// Stand-in for the Unity engine API (not Unity's code): coroutines run by the frame loop, with
// null, WaitForSeconds, WaitForEndOfFrame, a CustomYieldInstruction, nested.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_running = new List<Coroutine>();

        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private float _resumeAt;
        private int _waitFrame;
        internal bool _done;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
            _stack.Push(routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_running.Add(co);
            co.Step();
            return co;
        }

        internal void Stop() { _done = true; s_running.Remove(this); }

        internal static void StopAll(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_running.ToArray())
                if (ReferenceEquals(co._owner, owner) && (routine == null || ReferenceEquals(co._routine, routine))) co.Stop();
        }

        /// <summary>Resumes the coroutines whose wait is over; endOfFrame picks the WaitForEndOfFrame ones.</summary>
        internal static void Resume(bool endOfFrame)
        {
            foreach (Coroutine co in s_running.ToArray())
            {
                if (co._done) continue;
                if (co._owner == null || !co._owner.gameObject.activeInHierarchy) { co.Stop(); continue; }
                if ((co._wait is WaitForEndOfFrame) != endOfFrame || (!endOfFrame && co._waitFrame == Time.frameCount)) continue;
                if (co._wait is WaitForSeconds && Time.time < co._resumeAt) continue;
                if (co._wait is CustomYieldInstruction cy && cy.keepWaiting) continue;
                if (co._wait is Coroutine other && !other._done) continue;
                co.Step();
            }
        }

        private void Step()
        {
            while (_stack.Count > 0)
            {
                bool more;
                try { more = _stack.Peek().MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!more) { _stack.Pop(); continue; }
                object current = _stack.Peek().Current;
                if (current is CustomYieldInstruction cy && !cy.keepWaiting) continue;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction)) { _stack.Push(nested); continue; }
                _wait = current;
                _waitFrame = Time.frameCount;
                if (current is WaitForSeconds w) _resumeAt = Time.time + w._seconds;
                return;
            }
            Stop();
        }
    }
}
