// Stand-in for Unity's player loop and clock (see README): one stand-in clock that Time reads (never
// the wall clock), frames stepped by StubEngine (pending Starts, Update on live components that
// declare it, then coroutines), the yield instructions, and StubEngine's controls for the host's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// The controls of the stand-in's engine, used only by the host's part (src/ never calls it):
    /// reset the world, step frames, advance the clock.
    /// </summary>
    public static class StubEngine
    {
        /// <summary>Clock seconds one frame takes.</summary>
        public static float FrameSeconds = 0.1f;

        internal static double Clock;
        internal static int Frame;
        internal static float LastDelta = 0.1f;

        private static readonly List<Component> _pendingStart = new List<Component>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<(double at, Action action, object owner)> _timers = new List<(double, Action, object)>();

        /// <summary>The clock in seconds (what Time.time and Time.realtimeSinceStartup read).</summary>
        public static float Now => (float)Clock;

        /// <summary>Frames stepped since the last Reset.</summary>
        public static int FrameCount => Frame;

        /// <summary>Every exception caught in a Start, Update, coroutine or message handler (also printed to stderr).</summary>
        public static event Action<string> ErrorWritten;

        /// <summary>The live GameObjects, in creation order.</summary>
        public static IReadOnlyList<GameObject> AllGameObjects => StubRegistry.Objects.Where(g => !g._destroyed).ToList();

        /// <summary>
        /// Forgets every object (marked destroyed without calling OnDisable/OnDestroy, so old
        /// references compare equal to null), coroutine, pending Start and timer; the clock goes back
        /// to 0. The network side goes too: NetworkManager.Singleton becomes null, the spawned table
        /// and the id counter start over, and StubNetwork's outbox and handlers are cleared.
        /// </summary>
        public static void Reset()
        {
            foreach (var g in StubRegistry.Objects.ToArray()) g.StubForget();
            StubRegistry.Objects.Clear();
            _pendingStart.Clear();
            foreach (var c in _coroutines) c.Done = true;
            _coroutines.Clear();
            _timers.Clear();
            Clock = 0;
            Frame = 0;
            LastDelta = FrameSeconds;
            Unity.Netcode.NetworkManager.StubReset();
            Unity.Netcode.StubNetwork.Reset();
        }

        /// <summary>
        /// One frame: the clock moves on by FrameSeconds, timers due run, pending Starts run, Update
        /// runs on live active enabled components that declare it, then coroutines resume whose wait
        /// is over. Exceptions are printed to stderr, never thrown out of Step.
        /// </summary>
        public static void Step()
        {
            Frame++;
            Clock += FrameSeconds;
            LastDelta = FrameSeconds;

            // Timers (Destroy with a delay, Invoke).
            foreach (var t in _timers.ToArray())
            {
                if (t.at > Clock + 1e-6) continue;
                _timers.Remove(t);
                try { t.action(); }
                catch (Exception e) { Report("a timed call", e); }
            }

            // Start, just before the first Update.
            var starts = _pendingStart.ToArray();
            _pendingStart.Clear();
            foreach (var c in starts)
            {
                if (c._destroyed || c.gameObject == null || c.gameObject.StubInPrefab) { c._startQueued = false; continue; }
                if (!c.StubEnabled || c.gameObject == null || !c.gameObject.activeInHierarchy)
                {
                    _pendingStart.Add(c);   // waits until it is active and enabled
                    continue;
                }
                c._startQueued = false;
                c._started = true;
                var r = StubReflect.Call(c, "Start");
                if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }

            // Update.
            foreach (var g in StubRegistry.Objects.ToArray())
            {
                if (g._destroyed || !g.activeInHierarchy || g.StubInPrefab) continue;
                foreach (var c in g._components.ToArray())
                {
                    if (c._destroyed || !c._started || !(c is MonoBehaviour mb) || !mb.enabled) continue;
                    if (!g.activeInHierarchy) break;
                    if (StubReflect.Declares(c, "Update")) StubReflect.Call(c, "Update");
                }
            }

            // Coroutines.
            foreach (var co in _coroutines.ToArray())
            {
                if (co.Done) continue;
                if (co.Owner == null || !co.Owner.gameObject.activeInHierarchy) { co.Done = true; continue; }
                if (Ready(co)) Resume(co);
            }
            _coroutines.RemoveAll(c => c.Done);
        }

        /// <summary>
        /// Marks a GameObject (and everything under it) as a prefab: kept out of the live world, so
        /// Find*, Update, Start and Physics.Raycast skip it, while GetComponent on it still works and
        /// Instantiate makes live copies. (Awake already ran if it was active when its components were
        /// added; build prefabs under an inactive parent to avoid that, as Unity never wakes an asset.)
        /// </summary>
        public static void MakePrefab(GameObject prefab)
        {
            if (prefab != null) prefab._prefab = true;
        }

        /// <summary>Steps frames until that many clock seconds have passed.</summary>
        public static void Advance(float seconds)
        {
            double until = Clock + seconds;
            while (Clock < until - 1e-6) Step();
        }

        // ---------------------------------------------------------------- internals

        internal static void Report(string where, Exception e)
        {
            string line = $"[StubEngine] exception in {where}: {e}";
            Console.Error.WriteLine(line);
            try { ErrorWritten?.Invoke(line); } catch { }
        }

        internal static void QueueStart(Component c) => _pendingStart.Add(c);

        internal static void Schedule(float seconds, Action action, object owner = null)
            => _timers.Add((Clock + Math.Max(0f, seconds), action, owner));

        internal static void CancelScheduled(object owner) => _timers.RemoveAll(t => ReferenceEquals(t.owner, owner));

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner == null || owner.gameObject == null || !owner.gameObject.activeInHierarchy)
            {
                Report("StartCoroutine", new InvalidOperationException(
                    $"Coroutine couldn't be started because the game object '{owner?.name}' is inactive or destroyed."));
                return null;
            }
            var co = new Coroutine { Owner = owner, Routine = routine };
            _coroutines.Add(co);
            Resume(co);   // runs at once up to its first yield, as Unity does
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co != null) co.Done = true;
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in _coroutines)
                if (ReferenceEquals(co.Owner, owner) && ReferenceEquals(co.Routine, routine)) co.Done = true;
        }

        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            foreach (var co in _coroutines)
                if (ReferenceEquals(co.Owner, owner)) co.Done = true;
        }

        private static bool Ready(Coroutine co)
        {
            if (co.WaitingOn != null) return co.WaitingOn.Done;
            if (co.Custom != null)
            {
                try { return !co.Custom.keepWaiting; }
                catch (Exception e) { Report("a yield instruction", e); co.Done = true; return false; }
            }
            if (co.HasTime) return Clock >= co.WaitTime - 1e-6;
            return Frame >= co.ResumeFrame;
        }

        private static void Resume(Coroutine co)
        {
            if (co.Done) return;
            object current;
            try
            {
                if (!co.Routine.MoveNext()) { co.Done = true; return; }
                current = co.Routine.Current;
            }
            catch (Exception e)
            {
                Report($"a coroutine of {co.Owner}", e);
                co.Done = true;
                return;
            }
            co.ResumeFrame = Frame + 1;
            co.HasTime = false;
            co.WaitingOn = null;
            co.Custom = null;
            switch (current)
            {
                case null: break;
                case WaitForSeconds w: co.HasTime = true; co.WaitTime = Clock + w.Seconds; break;
                case WaitForSecondsRealtime w: co.HasTime = true; co.WaitTime = Clock + w.waitTime; break;
                case Coroutine inner: co.WaitingOn = inner; break;
                case CustomYieldInstruction ci: co.Custom = ci; break;
                case IEnumerator nested:
                    co.WaitingOn = StartCoroutine(co.Owner, nested) ?? new Coroutine { Done = true };
                    break;
                default: break;   // WaitForEndOfFrame, WaitForFixedUpdate, anything else: next frame
            }
        }
    }

    public static class Time
    {
        public static float time => (float)StubEngine.Clock;
        public static double timeAsDouble => StubEngine.Clock;
        public static float realtimeSinceStartup => (float)StubEngine.Clock;
        public static double realtimeSinceStartupAsDouble => StubEngine.Clock;
        public static float unscaledTime => (float)StubEngine.Clock;
        public static float timeSinceLevelLoad => (float)StubEngine.Clock;
        public static float fixedTime => (float)StubEngine.Clock;
        public static float deltaTime => StubEngine.LastDelta;
        public static float unscaledDeltaTime => StubEngine.LastDelta;
        public static float smoothDeltaTime => StubEngine.LastDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>Kept, but the stand-in clock does not scale.</summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => StubEngine.Frame;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal bool Done;
        internal int ResumeFrame;
        internal bool HasTime;
        internal double WaitTime;
        internal Coroutine WaitingOn;
        internal CustomYieldInstruction Custom;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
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
        private double _until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0) _until = StubEngine.Clock + waitTime;
                if (StubEngine.Clock >= _until - 1e-6) { _until = -1; return false; }
                return true;
            }
        }

        public override void Reset() { _until = -1; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }
}
