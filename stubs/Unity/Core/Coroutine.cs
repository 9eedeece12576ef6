// Stand-in for Unity's coroutines and yield instructions: null, WaitForSecondsRealtime, nested IEnumerators,
// Coroutine and AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_Until) return true;
                m_Until = -1f;
                return false;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        Func<bool> m_Wait;
        int m_LastStepFrame = -1;

        internal IEnumerator Root { get; }
        internal bool IsDone { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            Root = routine;
            m_Stack.Push(routine);
        }

        internal void Stop() { IsDone = true; m_Stack.Clear(); }

        internal void Tick()
        {
            if (IsDone || m_LastStepFrame == Time.frameCount) return;
            if (m_Wait != null && m_Wait()) return;
            Step();
        }

        internal void Step()
        {
            m_LastStepFrame = Time.frameCount;
            m_Wait = null;
            while (!IsDone)
            {
                if (m_Stack.Count == 0) { IsDone = true; return; }
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                // The routine may have stopped itself (StopCoroutine from inside); it runs no further.
                if (IsDone) return;
                if (!moved) { m_Stack.Pop(); continue; }
                object current = top.Current;
                switch (current)
                {
                    case null: return;
                    case CustomYieldInstruction cy: m_Wait = () => cy.keepWaiting; return;
                    case IEnumerator nested: m_Stack.Push(nested); continue;
                    case Coroutine other: m_Wait = () => !other.IsDone; return;
                    case AsyncOperation op: m_Wait = () => !op.isDone; return;
                    // Any other yielded value, such as WaitForEndOfFrame or WaitForFixedUpdate,
                    // only pauses until the next frame here, while Unity resumes at the point in
                    // the loop that the instruction names.
                    default: return;
                }
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        float m_Progress;
        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : m_Progress;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;

        // A scene load reaches 0.9 over a few frames, then waits for allowSceneActivation.
        internal void Advance() { if (m_Progress < 0.9f) m_Progress = Mathf.Min(0.9f, m_Progress + 0.3f); }
        internal bool ReadyToActivate() => m_Progress >= 0.9f && allowSceneActivation;
        internal void Complete() { m_Progress = 1f; isDone = true; completed?.Invoke(this); }
    }
}
