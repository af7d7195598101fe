// Stand-in for Unity's player loop, Time and coroutines (not the real engine). The stand-in-only class
// PlayerLoopStandIn steps frames: Start, FixedUpdate, Update, Invoke, coroutines, LateUpdate, end-of-frame coroutines,
// timed destroys. Time is the stepped clock (realtimeSinceStartup included), so results do not depend on the machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Unity smooths this value over recent frames, but this stub returns the current deltaTime
        /// unchanged.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        /// <summary>
        /// Unity restarts this count when a scene is loaded, but this stub always returns
        /// Time.time.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// In Unity this value advances in fixedDeltaTime steps, once per physics step, but this
        /// stub returns Time.time.
        /// </summary>
        public static float fixedTime => time;
        public static float fixedUnscaledTime => unscaledTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        /// <summary>
        /// Nothing in this stub raises this event, while Unity invokes it when the operation
        /// finishes.
        /// </summary>
        public event Action<AsyncOperation> completed;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>Waits on the stepped clock (Time.realtimeSinceStartup); the instance may be yielded again after it completes.</summary>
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
        public override void Reset() => _until = -1f;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    /// <summary>A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested, at once).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool done;
        int _resumeFrame;
        float _resumeTime;
        Coroutine _waitFor;
        AsyncOperation _operation;
        internal bool endOfFrame;

        Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; _stack.Push(routine); }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Running.Add(c);
            c.Advance();
            return c;
        }

        internal void Stop() { done = true; Running.Remove(this); }

        internal bool Ready(bool atEndOfFrame)
        {
            if (done || endOfFrame != atEndOfFrame) return false;
            if (owner == null || !owner.gameObject.activeInHierarchy) { Stop(); return false; }
            if (atEndOfFrame) return true;
            return Time.frameCount >= _resumeFrame && Time.time >= _resumeTime && (_waitFor == null || _waitFor.done) && (_operation == null || _operation.isDone);
        }

        internal void Advance()
        {
            _waitFor = null; _operation = null; endOfFrame = false; _resumeTime = 0;
            _resumeFrame = Time.frameCount + 1;
            while (!done)
            {
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, owner); Stop(); return; }
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) Stop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: _stack.Push(nested); continue;
                    case Coroutine other: _waitFor = other; return;
                    case WaitForSeconds wait: _resumeTime = Time.time + wait.seconds; return;
                    case WaitForEndOfFrame _: endOfFrame = true; return;
                    case AsyncOperation op: _operation = op; return;
                    // A yielded WaitForFixedUpdate falls to this case and resumes after the next
                    // frame's Update, while Unity resumes it after the next FixedUpdate.
                    default: return;
                }
            }
        }
    }

    /// <summary>
    /// Stand-in only (not part of Unity): drives the player loop. Step advances Time by whole frames and sends Start
    /// (once, before the first Update), FixedUpdate, Update, due Invokes, coroutines, LateUpdate, end-of-frame coroutines
    /// and timed destroys. Quit sends OnApplicationQuit, raises Application.quitting and destroys every object; Reset destroys every object.
    /// </summary>
    public static class PlayerLoopStandIn
    {
        sealed class Invocation { public MonoBehaviour Target; public string Method; public float At; public float Repeat; }
        static readonly List<Invocation> Invocations = new List<Invocation>();

        public static void Step(int frames = 1, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Frame(deltaTime);
        }

        static void Frame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            // Unity clamps deltaTime to maximumDeltaTime, but this stub ignores maximumDeltaTime,
            // so a large step gives a large deltaTime.
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            var behaviours = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours)
                if (b.live && !b.started)
                {
                    b.started = true;
                    if (Messages.Send(b, "Start") is IEnumerator routine && b.live) b.StartCoroutine(routine);
                }
            // FixedUpdate is sent exactly once per frame whatever fixedDeltaTime is, while Unity
            // runs it zero or more times per frame to keep up with fixed time.
            Send(behaviours, "FixedUpdate");
            Send(behaviours, "Update");
            foreach (var call in Invocations.ToArray())
            {
                if (call.At > Time.time || !Invocations.Contains(call)) continue;
                if (call.Repeat > 0f) call.At += call.Repeat; else Invocations.Remove(call);
                if (call.Target == null) { Invocations.Remove(call); continue; }
                if (call.Target.isActiveAndEnabled || call.Repeat <= 0f) Messages.Send(call.Target, call.Method);
            }
            foreach (var c in Coroutine.Running.ToArray()) if (c.Ready(false)) c.Advance();
            Send(behaviours, "LateUpdate");
            foreach (var c in Coroutine.Running.ToArray()) if (c.Ready(true)) c.Advance();
            foreach (var o in Object.Live.Where(o => o.destroyAt >= 0f && o.destroyAt <= Time.time).ToArray()) Object.DestroyNow(o);
        }

        static void Send(MonoBehaviour[] behaviours, string message)
        {
            foreach (var b in behaviours)
                if (b.live && b.started && !b.destroyed) Messages.Send(b, message);
        }

        /// <summary>Sends OnApplicationFocus(focused) to every enabled behaviour.</summary>
        public static void Focus(bool focused)
        {
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray()) if (b.live) Messages.Send(b, "OnApplicationFocus", focused);
        }

        public static void Quit()
        {
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray()) if (b.awoken && !b.destroyed) Messages.Send(b, "OnApplicationQuit");
            Application.RaiseQuitting();
            Reset();
        }

        public static void Reset()
        {
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) Object.DestroyNow(go);
            foreach (var o in Object.Live.ToArray()) Object.DestroyNow(o);
            Invocations.Clear();
            Coroutine.Running.Clear();
        }

        internal static void Schedule(MonoBehaviour target, string method, float delay, float repeat)
            => Invocations.Add(new Invocation { Target = target, Method = method, At = Time.time + delay, Repeat = repeat });
        internal static void Cancel(MonoBehaviour target, string method) => Invocations.RemoveAll(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));
        internal static bool Pending(MonoBehaviour target, string method) => Invocations.Any(i => ReferenceEquals(i.Target, target) && i.Method == method);
    }
}
