// Stand-in of UnityEngine's coroutine types (Coroutine, YieldInstruction, Wait*, CustomYieldInstruction, AsyncOperation) and their scheduler, written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal IEnumerator routine;
        internal string methodName;
        internal bool done;
        internal Coroutines.Wait wait;
        internal int readyFrame;
        internal float readyTime;
        internal object waitObject;

        internal Coroutine()
        {
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float waitUntilTime = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntilTime < 0f)
                {
                    waitUntilTime = Time.realtimeSinceStartup + waitTime;
                }
                bool wait = Time.realtimeSinceStartup < waitUntilTime;
                if (!wait)
                {
                    Reset();
                }
                return wait;
            }
        }

        public override void Reset()
        {
            waitUntilTime = -1f;
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;
        private bool completedFired;

        /// <summary>
        /// A plain AsyncOperation is always done, so completed handlers run as soon as they are
        /// added and a coroutine waiting on one goes on at the next frame's update. Unity's isDone
        /// follows the real operation.
        /// </summary>
        public virtual bool isDone => true;

        public virtual float progress => isDone ? 1f : 0f;

        public int priority { get; set; }

        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (completedFired || isDone)
                {
                    value?.Invoke(this);
                }
                else
                {
                    completedHandlers += value;
                }
            }
            remove
            {
                completedHandlers -= value;
            }
        }

        /// <summary>Called by the stand-in's frame loop once isDone turns true.</summary>
        internal void FireCompleted()
        {
            if (completedFired)
            {
                return;
            }
            completedFired = true;
            Action<AsyncOperation> h = completedHandlers;
            completedHandlers = null;
            h?.Invoke(this);
        }

        internal bool HasPendingCompleted => !completedFired && completedHandlers != null;
    }

    /// <summary>Unity's native trampoline that advances one coroutine step; profilers patch it by name.</summary>
    internal class SetupCoroutine
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static unsafe void InvokeMoveNext(IEnumerator enumerator, IntPtr returnValueAddress)
        {
            if (returnValueAddress == IntPtr.Zero)
            {
                throw new ArgumentException("Return value address cannot be 0.", nameof(returnValueAddress));
            }
            *(bool*)(void*)returnValueAddress = enumerator.MoveNext();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object InvokeMember(object behaviour, string name, object variable)
        {
            object[] args = variable != null ? new[] { variable } : null;
            return behaviour.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, behaviour, args, null, null, null);
        }
    }
}

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        internal enum Wait
        {
            NextFrame,
            Seconds,
            EndOfFrame,
            FixedUpdate,
            Coroutine,
            AsyncOperation
        }

        private static readonly List<Coroutine> Running = new List<Coroutine>();
        private static readonly ConditionalWeakTable<MonoBehaviour, CancellationTokenSource> DestroyTokens = new ConditionalWeakTable<MonoBehaviour, CancellationTokenSource>();

        internal static CancellationToken DestroyToken(MonoBehaviour mb)
        {
            CancellationTokenSource cts = DestroyTokens.GetValue(mb, _ => new CancellationTokenSource());
            if (mb.destroyed)
            {
                cts.Cancel();
            }
            return cts.Token;
        }

        internal static void CancelDestroyToken(MonoBehaviour mb)
        {
            if (DestroyTokens.TryGetValue(mb, out CancellationTokenSource cts))
            {
                cts.Cancel();
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            Coroutine co = new Coroutine { owner = owner, routine = routine, methodName = methodName };
            co.stack.Push(routine);
            Running.Add(co);
            Advance(co);
            return co;
        }

        internal static int fixedSteps;

        private static void Finish(Coroutine co)
        {
            if (co.done)
            {
                return;
            }
            co.done = true;
            co.stack.Clear();
            Running.Remove(co);
            // A coroutine waiting for this one goes on at once, as in Unity.
            foreach (Coroutine waiter in Running.ToArray())
            {
                if (!waiter.done && waiter.wait == Wait.Coroutine && ReferenceEquals(waiter.waitObject, co) && OwnerAlive(waiter))
                {
                    Advance(waiter);
                }
            }
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in Running.ToArray())
            {
                if (co.owner == owner && ReferenceEquals(co.routine, routine))
                {
                    Finish(co);
                }
            }
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.owner, owner))
            {
                Finish(routine);
            }
        }

        internal static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine co in Running.ToArray())
            {
                if (ReferenceEquals(co.owner, owner) && co.methodName == methodName)
                {
                    Finish(co);
                }
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in Running.ToArray())
            {
                if (ReferenceEquals(co.owner, owner))
                {
                    Finish(co);
                }
            }
        }

        internal static int Count => Running.Count;

        private static unsafe bool MoveNext(IEnumerator e)
        {
            bool result = false;
            SetupCoroutine.InvokeMoveNext(e, (IntPtr)(&result));
            return result;
        }

        /// <summary>Runs the coroutine until it yields something to wait for, or ends.</summary>
        private static void Advance(Coroutine co)
        {
            int guard = 0;
            while (!co.done)
            {
                // Unity has no such cap, so a coroutine that keeps stepping without waiting hangs
                // the frame there. Here it is logged and stopped after 100000 steps instead.
                if (++guard > 100000)
                {
                    Debug.LogError("Coroutine stepped 100000 times without waiting; stopped.");
                    Finish(co);
                    return;
                }
                if (co.stack.Count == 0)
                {
                    Finish(co);
                    return;
                }
                IEnumerator top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = MoveNext(top);
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    Finish(co);
                    return;
                }
                if (co.done)
                {
                    return;
                }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        Finish(co);
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                switch (current)
                {
                    case null:
                        if (top is CustomYieldInstruction)
                        {
                            SetWait(co, Wait.NextFrame, null);
                            return;
                        }
                        SetWait(co, Wait.NextFrame, null);
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    case WaitForSeconds wfs:
                        SetWait(co, Wait.Seconds, null);
                        co.readyTime = Time.time + wfs.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        SetWait(co, Wait.EndOfFrame, null);
                        return;
                    case WaitForFixedUpdate _:
                        SetWait(co, Wait.FixedUpdate, null);
                        co.readyFrame = fixedSteps + 1;
                        return;
                    case Coroutine other:
                        if (other.done)
                        {
                            continue;
                        }
                        SetWait(co, Wait.Coroutine, other);
                        return;
                    case AsyncOperation op:
                        SetWait(co, Wait.AsyncOperation, op);
                        return;
                    default:
                        SetWait(co, Wait.NextFrame, null);
                        return;
                }
            }
        }

        private static void SetWait(Coroutine co, Wait wait, object waitObject)
        {
            co.wait = wait;
            co.waitObject = waitObject;
            co.readyFrame = Time.frameCount + 1;
        }

        private static bool OwnerAlive(Coroutine co)
        {
            return co.owner != null && !co.owner.destroyed && co.owner.gameObjectField != null && co.owner.gameObjectField.activeInHierarchy;
        }

        private static bool Ready(Coroutine co, Host.Phase phase)
        {
            switch (co.wait)
            {
                case Wait.NextFrame:
                    return phase == Host.Phase.Update && Time.frameCount >= co.readyFrame;
                case Wait.Seconds:
                    return phase == Host.Phase.Update && Time.time >= co.readyTime;
                case Wait.EndOfFrame:
                    return phase == Host.Phase.EndOfFrame;
                case Wait.FixedUpdate:
                    return phase == Host.Phase.FixedUpdate && fixedSteps >= co.readyFrame;
                case Wait.Coroutine:
                    return phase == Host.Phase.Update && ((Coroutine)co.waitObject).done;
                case Wait.AsyncOperation:
                    return phase == Host.Phase.Update && Time.frameCount >= co.readyFrame && ((AsyncOperation)co.waitObject).isDone;
                default:
                    return false;
            }
        }

        /// <summary>Resumes every coroutine whose wait is over in this phase of the frame.</summary>
        internal static void Step(Host.Phase phase)
        {
            foreach (Coroutine co in Running.ToArray())
            {
                if (co.done)
                {
                    continue;
                }
                if (!OwnerAlive(co))
                {
                    Finish(co);
                    continue;
                }
                if (Ready(co, phase))
                {
                    Advance(co);
                }
            }
        }
    }

    internal static class Invoker
    {
        private sealed class Entry
        {
            internal MonoBehaviour owner;
            internal string method;
            internal float due;
            internal float repeat;
        }

        private static readonly List<Entry> Entries = new List<Entry>();

        internal static void Add(MonoBehaviour owner, string method, float time, float repeat)
        {
            Entries.Add(new Entry { owner = owner, method = method, due = Time.time + Math.Max(0f, time), repeat = repeat });
        }

        internal static void CancelAll(MonoBehaviour owner)
        {
            Entries.RemoveAll(e => ReferenceEquals(e.owner, owner));
        }

        internal static void Cancel(MonoBehaviour owner, string method)
        {
            Entries.RemoveAll(e => ReferenceEquals(e.owner, owner) && e.method == method);
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            return Entries.Exists(e => ReferenceEquals(e.owner, owner) && (method == null || e.method == method));
        }

        internal static void Step()
        {
            foreach (Entry e in Entries.ToArray())
            {
                if (e.owner == null)
                {
                    Entries.Remove(e);
                    continue;
                }
                if (Time.time < e.due || !e.owner.gameObjectField.activeInHierarchy)
                {
                    continue;
                }
                if (e.repeat > 0f)
                {
                    e.due += e.repeat;
                }
                else
                {
                    Entries.Remove(e);
                }
                Lifecycle.CallMessage(e.owner, e.method, null);
            }
        }
    }
}
