// Stand-in for MEC Pro's coroutine scheduler: IEnumerator<float> coroutines run per segment by a
// hidden MonoBehaviour; a yielded float is the segment time to resume at, NaN waits on a handle.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UngodlyResearchMEC
{
    /// <summary>
    /// RunCoroutine steps a new routine at once and files it under a rising id. Each tick of a
    /// segment then steps, at most once, every routine of that segment whose yielded resume time
    /// the segment's clock has reached, or whose awaited handle has ended. A routine that finishes,
    /// throws or is killed leaves the id table at once, and leaves the list when the tick ends.
    /// WaitForSeconds and WaitUntilDone read the routine being stepped, so they only time a
    /// coroutine correctly when called inside one.
    /// </summary>
    public enum Segment { Update, FixedUpdate, LateUpdate, EndOfFrame, RealtimeUpdate }

    // Id 0 (the default handle) never runs.
    public struct CoroutineHandle
    {
        internal readonly int Id;
        internal CoroutineHandle(int id) { Id = id; }
        public bool IsValid => Id != 0;
    }

    public class Timing : MonoBehaviour
    {
        public const float WaitForOneFrame = float.NegativeInfinity;

        private sealed class Routine
        {
            public int Id; public IEnumerator<float> Body; public Segment Segment; public string Tag;
            public float ResumeAt; public CoroutineHandle Awaited; public bool Done, Stepping;
        }

        private static Timing _instance;
        private static int _nextId;
        private static readonly List<Routine> Routines = new List<Routine>();
        private static readonly Dictionary<int, Routine> ById = new Dictionary<int, Routine>();
        private static Routine _current;
        private static float _now;

        private static float Clock(Segment s) { return s == Segment.RealtimeUpdate ? Time.realtimeSinceStartup : Time.time; }

        private static void EnsureInstance()
        {
            if (_instance != null) return;
            var go = new GameObject("Timing Controller");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<Timing>();
        }

        void Awake() { StartCoroutine(EndOfFrameLoop()); }
        void FixedUpdate() { Tick(Segment.FixedUpdate); }
        void Update() { Tick(Segment.Update); Tick(Segment.RealtimeUpdate); }
        void LateUpdate() { Tick(Segment.LateUpdate); }

        private IEnumerator EndOfFrameLoop()
        {
            var wait = new WaitForEndOfFrame();
            while (true) { yield return wait; Tick(Segment.EndOfFrame); }
        }

        // Each routine of the segment that was already there when the tick began steps at most once.
        private static void Tick(Segment segment)
        {
            float now = Clock(segment);
            foreach (var r in Routines.ToArray())
            {
                if (r.Done || r.Segment != segment) continue;
                if (r.Awaited.IsValid)
                {
                    if (IsRunning(r.Awaited)) continue;
                    r.Awaited = default(CoroutineHandle);
                }
                else if (r.ResumeAt > now) continue;
                Step(r);
            }
            Routines.RemoveAll(r => r.Done);
        }

        private static void Step(Routine r)
        {
            var prev = _current;
            float prevNow = _now;
            _current = r; _now = Clock(r.Segment); r.Stepping = true;
            try
            {
                if (r.Body.MoveNext()) r.ResumeAt = r.Body.Current;
                else End(r);
            }
            catch (Exception ex)
            {
                End(r);
                Debug.LogException(ex);
            }
            finally
            {
                r.Stepping = false; _current = prev; _now = prevNow;
                if (r.Done) r.Body.Dispose();
            }
        }

        private static void End(Routine r)
        {
            r.Done = true;
            ById.Remove(r.Id);
            if (!r.Stepping) r.Body.Dispose();
        }

        public static CoroutineHandle RunCoroutine(IEnumerator<float> coroutine, Segment segment = Segment.Update, string tag = null)
        {
            if (coroutine == null) return default(CoroutineHandle);
            EnsureInstance();
            var r = new Routine { Id = ++_nextId, Body = coroutine, Segment = segment, Tag = tag };
            Routines.Add(r);
            ById[r.Id] = r;
            Step(r);
            return new CoroutineHandle(r.Id);
        }

        public static bool IsRunning(CoroutineHandle handle) { return ById.ContainsKey(handle.Id); }

        public static int KillCoroutines(CoroutineHandle handle)
        {
            Routine r;
            if (!ById.TryGetValue(handle.Id, out r)) return 0;
            End(r);
            return 1;
        }

        public static int KillCoroutines(string tag)
        {
            int n = 0;
            foreach (var r in Routines.ToArray())
                if (!r.Done && r.Tag == tag) { End(r); n++; }
            return n;
        }

        // Yielded by a coroutine: resume once its segment's clock reaches now + seconds.
        public static float WaitForSeconds(float waitTime)
        {
            return (_current != null ? _now : Time.time) + waitTime;
        }

        // Yielded by a coroutine: resume after the awaited coroutine has ended.
        public static float WaitUntilDone(CoroutineHandle otherCoroutine)
        {
            if (_current == null || !IsRunning(otherCoroutine)) return WaitForOneFrame;
            _current.Awaited = otherCoroutine;
            return float.NaN;
        }
    }
}
