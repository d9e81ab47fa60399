// Stand-in for Unity's player loop and clock (see README): one stand-in clock that Time reads (never
// the wall clock), frames stepped by StubEngine (pending Starts, Update on live components that
// declare it, then coroutines), the timed waits, and StubEngine's controls for the host's part.
using System;
using System.Collections;
using System.Collections.Generic;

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

        private static readonly List<Component> _pendingStart = new List<Component>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();

        /// <summary>
        /// Forgets every object (marked destroyed without calling OnDisable/OnDestroy, so old
        /// references compare equal to null), coroutine and pending Start; the clock goes back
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
            Clock = 0;
            Frame = 0;
            Unity.Netcode.NetworkManager.StubReset();
            Unity.Netcode.StubNetwork.Reset();
        }

        /// <summary>
        /// One frame: the clock moves on by FrameSeconds, pending Starts run, Update
        /// runs on live active components that declare it, then coroutines resume whose wait
        /// is over. Exceptions are printed to stderr, never thrown out of Step.
        /// </summary>
        public static void Step()
        {
            Frame++;
            Clock += FrameSeconds;

            // Start, just before the first Update.
            var starts = _pendingStart.ToArray();
            _pendingStart.Clear();
            foreach (var c in starts)
            {
                if (c._destroyed || c.gameObject == null || c.gameObject.StubInPrefab) { c._startQueued = false; continue; }
                if (!c.gameObject.activeInHierarchy)
                {
                    _pendingStart.Add(c);   // waits until it is active
                    continue;
                }
                c._startQueued = false;
                c._started = true;
                StubReflect.Call(c, "Start");
            }

            // Update.
            foreach (var g in StubRegistry.Objects.ToArray())
            {
                if (g._destroyed || !g.activeInHierarchy || g.StubInPrefab) continue;
                foreach (var c in g._components.ToArray())
                {
                    if (c._destroyed || !c._started || !(c is MonoBehaviour)) continue;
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
            Console.Error.WriteLine($"[StubEngine] exception in {where}: {e}");
        }

        internal static void QueueStart(Component c) => _pendingStart.Add(c);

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

        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            foreach (var co in _coroutines)
                if (ReferenceEquals(co.Owner, owner)) co.Done = true;
        }

        private static bool Ready(Coroutine co)
        {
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
            switch (current)
            {
                case WaitForSeconds w: co.HasTime = true; co.WaitTime = Clock + w.Seconds; break;
                case WaitForSecondsRealtime w: co.HasTime = true; co.WaitTime = Clock + w.Seconds; break;
                default: break;   // null, anything else: next frame
            }
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup => (float)StubEngine.Clock;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal bool Done;
        internal int ResumeFrame;
        internal bool HasTime;
        internal double WaitTime;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }
}
