// Stand-in for Unity's coroutine types (Coroutine, yield instructions, AsyncOperation) and the scheduler that runs them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A frame-driven scheduler for coroutines: Start pushes the routine and runs it to its first
    /// yield, a yielded enumerator is pushed and run in place, and Resume(false) steps each
    /// coroutine whose ordinary wait is over while Resume(true) steps those waiting for end of
    /// frame. A coroutine whose owner is gone is dropped. Pending AsyncOperations are completed by
    /// PollAll once their poll returns true.
    /// </summary>
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal IEnumerator _root;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object _wait;
        internal int _yieldFrame;
        internal float _resumeAt;
        internal bool _done;
    }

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

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float _until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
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

    // Work finished elsewhere (a web request). A subclass passes a poll that the frame loop
    // calls on the main thread until it returns true; then the operation completes.
    public class AsyncOperation : YieldInstruction
    {
        internal static readonly List<AsyncOperation> Pending = new List<AsyncOperation>();
        readonly Func<bool> _poll;
        bool _done;

        protected internal AsyncOperation(Func<bool> poll) { _poll = poll; Pending.Add(this); }

        public bool isDone => _done;

        protected internal void Complete()
        {
            if (_done) return;
            _done = true;
            Pending.Remove(this);
        }

        internal static void PollAll()
        {
            foreach (AsyncOperation op in Pending.ToArray())
            {
                bool ready;
                try { ready = op._poll(); }
                catch (Exception e) { Debug.LogException(e); ready = true; }
                if (ready) op.Complete();
            }
        }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { _owner = owner, _root = routine };
            co._stack.Push(routine);
            Running.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            while (!co._done)
            {
                IEnumerator top = co._stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (!moved)
                {
                    co._stack.Pop();
                    if (co._stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co._stack.Push(nested); continue; }
                co._wait = y;
                co._yieldFrame = Time.frameCount;
                if (y is WaitForSeconds ws) co._resumeAt = Time.time + ws._seconds;
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            co._done = true;
            Running.Remove(co);
        }

        // endOfFrame: resume WaitForEndOfFrame waiters; otherwise every other kind whose wait is over.
        internal static void Resume(bool endOfFrame)
        {
            foreach (Coroutine co in Running.ToArray())
            {
                if (co._done) continue;
                if (co._owner == null) { Finish(co); continue; }
                bool eof = co._wait is WaitForEndOfFrame;
                if (eof != endOfFrame) continue;
                // Other than end-of-frame waits, a coroutine resumes no earlier than the frame after it yielded.
                bool ready = eof || co._yieldFrame < Time.frameCount && co._wait switch
                {
                    WaitForSeconds _ => Time.time >= co._resumeAt,
                    Coroutine c => c._done,
                    AsyncOperation op => op.isDone,
                    _ => true,
                };
                if (ready) Step(co);
            }
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine, IEnumerator e)
        {
            foreach (Coroutine co in Running.ToArray())
                if (ReferenceEquals(co._owner, owner) && (co == routine || e != null && co._root == e)) Finish(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in Running.ToArray())
                if (ReferenceEquals(co._owner, owner)) Finish(co);
        }

        internal static void Clear() => Running.Clear();
    }
}
