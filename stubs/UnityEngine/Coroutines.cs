// Stand-in for Unity's coroutine scheduler and yield instructions. A coroutine is a stack of IEnumerators (a yielded
// IEnumerator, CustomYieldInstruction included, runs nested inside it); Engine.RunFrame polls it at the stage its
// last yield waits for.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        // Scaled seconds. MecBridge reads this private field by reflection, so its name and type must stay.
        private float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }

        internal float Seconds { get { return m_Seconds; } }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        // Nothing loads in the background here: whoever owns the operation sets isDone.
        public bool isDone { get; set; }
    }

    // Unity resumes it like a nested enumerator: MoveNext is keepWaiting, polled once per frame.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting { get { return !_predicate(); } }
    }

    // A plain reference object: usable as a dictionary key, awaitable by yielding it.
    public sealed class Coroutine : YieldInstruction
    {
        internal const int FixedStage = 0, UpdateStage = 1, EndOfFrameStage = 2;

        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal bool done;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;       // what the body yielded last
        private int _frame;         // first frame it may resume in
        private double _until;      // WaitForSeconds deadline on the scaled clock
        private int _fixedStep;     // WaitForFixedUpdate resumes after a later fixed step

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            _stack.Push(routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (owner.destroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("StartCoroutine refused: '" + owner.name + "' is inactive or destroyed.");
                return null;
            }
            Coroutine c = new Coroutine(owner, routine);
            owner.coroutines.Add(c);
            Engine.coroutines.Add(c);
            c.Step();
            return c;
        }

        internal void Stop()
        {
            if (done) return;
            done = true;
            owner.coroutines.Remove(this);
            Engine.coroutines.Remove(this);
        }

        // Resumes the body when what it waits for has happened at this stage of the frame.
        internal void Poll(int stage)
        {
            if (done) return;
            object w = _wait;
            bool ready;
            if (w is WaitForFixedUpdate) ready = stage == FixedStage && Engine.fixedSteps > _fixedStep;
            else if (w is WaitForEndOfFrame) ready = stage == EndOfFrameStage && Time.frameCount >= _frame;
            else if (stage != UpdateStage || Time.frameCount < _frame) ready = false;
            else if (w is WaitForSeconds) ready = Engine.time >= _until;
            else if (w is AsyncOperation) ready = ((AsyncOperation)w).isDone;
            else if (w is Coroutine) ready = ((Coroutine)w).done;
            else ready = true; // null or anything else: one frame
            if (ready) Step();
        }

        // Runs the body until it yields something to wait for; a finished nested routine resumes its parent at once.
        private void Step()
        {
            while (!done)
            {
                IEnumerator top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Stop();
                    return;
                }
                if (done) return; // stopped from inside its own body
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) break;
                    continue;
                }
                object y = top.Current;
                IEnumerator nested = y as IEnumerator;
                if (nested != null) { _stack.Push(nested); continue; }
                _wait = y;
                _frame = Time.frameCount + 1;
                _fixedStep = Engine.fixedSteps;
                WaitForSeconds seconds = y as WaitForSeconds;
                if (seconds != null) _until = Engine.time + seconds.Seconds;
                // Yielded before this frame's end-of-frame stage: resume in this frame.
                if (y is WaitForEndOfFrame && Engine.stage == Engine.InFrame) _frame = Time.frameCount;
                return;
            }
            if (done) return;
            // Ended by itself: whoever awaits this coroutine resumes now, as in Unity.
            Stop();
            foreach (Coroutine w in Engine.coroutines.ToArray())
                if (w._wait == this) w.Poll(UpdateStage);
        }
    }
}
