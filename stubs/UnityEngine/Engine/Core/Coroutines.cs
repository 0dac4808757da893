// Part of the stand-in for the Unity engine: coroutines and the things they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal readonly IEnumerator routine;
        internal bool done;
        object _waitingOn;
        float _resumeAt;
        int _yieldedFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            this.routine = routine;
            _stack.Push(routine);
        }

        internal void Stop() { done = true; _stack.Clear(); }

        // Whether what the coroutine last yielded lets it go on now.
        internal bool Ready(bool endOfFrame)
        {
            switch (_waitingOn)
            {
                // End of frame here means the pass after LateUpdate, with no rendering; Unity
                // resumes these after the frame is rendered.
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= _resumeAt;
                case Coroutine other: return !endOfFrame && other.done;
                case AsyncOperation operation: return !endOfFrame && operation.isDone;
                default: return !endOfFrame && Time.frameCount > _yieldedFrame;
            }
        }

        // Runs the routine up to its next yield.
        internal void Step()
        {
            while (!done && _stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, _owner);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    _stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                _waitingOn = current;
                _yieldedFrame = Time.frameCount;
                if (current is WaitForSeconds wait) _resumeAt = Time.time + wait.seconds;
                return;
            }
            done = true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Yielded as an enumerator that goes on while keepWaiting holds.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float _until = -1f;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public float waitTime { get; set; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }
    }

    /// <summary>
    /// Only isDone is kept here; Unity's operation also reports progress and has a completed event.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        volatile bool _isDone;
        public bool isDone => _isDone;

        internal void Complete() => _isDone = true;
    }
}
