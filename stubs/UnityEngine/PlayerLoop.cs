// Stand-in for Unity: the frame loop, coroutines, yield instructions and the simulated clock.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> m_Waiters = new List<Coroutine>();
        internal bool m_Done;
        internal int m_Wait;            // 0 next frame, 1 seconds, 2 end of frame, 3 another coroutine
        internal int m_YieldFrame, m_StepPass;
        internal float m_ResumeTime;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }


    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return !m_Predicate(); } }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return m_Predicate(); } }
    }

    public static class Time
    {
        internal static double s_Time, s_UnscaledTime, s_Realtime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime;
        internal static int s_FrameCount;
        static float s_TimeScale = 1f;
        static int s_CaptureFramerate;

        public static float time { get { return (float)s_Time; } }
        public static float unscaledTime { get { return (float)s_UnscaledTime; } }
        public static float realtimeSinceStartup { get { return (float)s_Realtime; } }
        public static double realtimeSinceStartupAsDouble { get { return s_Realtime; } }
        public static float deltaTime { get { return s_DeltaTime; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        public static int frameCount { get { return s_FrameCount; } }
        public static float timeScale
        {
            get { return s_TimeScale; }
            set { if (value < 0) throw new ArgumentException("Time.timeScale can't be negative"); s_TimeScale = value; }
        }
        public static int captureFramerate { get { return s_CaptureFramerate; } set { s_CaptureFramerate = value; } }

        // One simulated frame: 1/60 s, or 1/captureFramerate when set.
        internal static void Advance()
        {
            // Every frame counts as exactly 1/60 s, or 1/captureFramerate, however long it really
            // takes. Unity measures the real frame time unless captureFramerate is set.
            float dt = s_CaptureFramerate > 0 ? 1f / s_CaptureFramerate : 1f / 60f;
            s_FrameCount++;
            s_UnscaledDeltaTime = dt;
            s_DeltaTime = dt * s_TimeScale;
            s_UnscaledTime += dt;
            // realtimeSinceStartup advances by the simulated step, not by wall-clock time as in
            // Unity. So WaitForSecondsRealtime(1) ends after 60 frames at the default 1/60 s step.
            s_Realtime += dt;
            s_Time += s_DeltaTime;
        }
    }

    /// <summary>
    /// The player loop of the stand-in; not Unity API. RunFrame runs one whole frame: BeforeFrame,
    /// Start for new behaviours, Update, coroutines, LateUpdate, WaitForEndOfFrame, then pending destroys.
    /// </summary>
    public static class StandInPlayer
    {
        public static event Action BeforeFrame;
        public static bool quitRequested;
        public static int exitCode;

        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float time)> s_Destroys = new List<(Object, float)>();
        static int s_Seq, s_Pass;
        static bool s_Quitting;

        internal static void Register(MonoBehaviour b)
        {
            b.m_Seq = ++s_Seq;
            s_Behaviours.Add(b);
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (obj.m_PendingDestroy) return;
            obj.m_PendingDestroy = true;
            s_Destroys.Add((obj, Time.time + t));
        }

        static bool Live(MonoBehaviour b) { return !b.m_Destroyed && b.m_GameObject != null && b.isActiveAndEnabled; }

        static List<MonoBehaviour> Ordered()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            var list = new List<MonoBehaviour>(s_Behaviours);
            list.Sort((a, b) => { int o = a.executionOrder.CompareTo(b.executionOrder); return o != 0 ? o : a.m_Seq.CompareTo(b.m_Seq); });
            return list;
        }

        static void Invoke(Action a, Object context)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e, context); }
        }

        public static void RunFrame()
        {
            // Destroys asked for between frames (by Awake while the scene loads) are done before the next frame.
            RunDestroys(false);
            Time.Advance();
            BeforeFrame?.Invoke();
            var behaviours = Ordered();
            foreach (var b in behaviours)
            {
                if (!Live(b) || b.m_Started) continue;
                b.m_Started = true;
                b.Send("Start");
            }
            foreach (var b in behaviours)
                if (b.m_Started && b.m_Update != null && Live(b)) Invoke(b.m_Update, b);
            ResumeCoroutines(0);
            foreach (var b in Ordered())
                if (b.m_Started && b.m_LateUpdate != null && Live(b)) Invoke(b.m_LateUpdate, b);
            ResumeCoroutines(2);
            RunDestroys(false);
            if (quitRequested && !s_Quitting) Shutdown();
        }

        static void ResumeCoroutines(int phase)
        {
            int frame = Time.frameCount;
            s_Pass++;
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.m_Done || c.m_StepPass == s_Pass) continue;
                if (c.m_Owner.m_Destroyed) { Stop(c); continue; }
                if (phase == 0 && c.m_YieldFrame < frame && (c.m_Wait == 0 || (c.m_Wait == 1 && Time.time >= c.m_ResumeTime))) Step(c);
                else if (phase == 2 && c.m_Wait == 2) Step(c);
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_Owner = owner, m_Root = routine };
            c.m_Stack.Push(routine);
            owner.m_Coroutines.Add(c);
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            c.m_Owner.m_Coroutines.Remove(c);
            s_Coroutines.Remove(c);
        }

        static void Finish(Coroutine c)
        {
            Stop(c);
            foreach (var w in c.m_Waiters.ToArray()) if (!w.m_Done && !w.m_Owner.m_Destroyed) Step(w);
            c.m_Waiters.Clear();
        }

        // Runs the coroutine to its next wait; nested enumerators run inside it, as Unity does.
        static void Step(Coroutine c)
        {
            c.m_StepPass = s_Pass;
            while (!c.m_Done)
            {
                var top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.m_Owner); Finish(c); return; }
                if (c.m_Done) return;
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object y = top.Current;
                c.m_YieldFrame = Time.frameCount;
                if (y is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
                if (y is Coroutine other)
                {
                    if (other.m_Done) continue;
                    c.m_Wait = 3; other.m_Waiters.Add(c); return;
                }
                if (y is WaitForSeconds w) { c.m_Wait = 1; c.m_ResumeTime = Time.time + w.m_Seconds; return; }
                if (y is WaitForEndOfFrame) { c.m_Wait = 2; return; }
                // A yielded object that is not an IEnumerator, Coroutine, WaitForSeconds or
                // WaitForEndOfFrame resumes on the next frame here. Unity gives some such yields
                // their own wait, such as waiting for an AsyncOperation to finish.
                c.m_Wait = 0;
                return;
            }
        }

        static void RunDestroys(bool all)
        {
            if (s_Destroys.Count == 0) return;
            float now = Time.time;
            var due = new List<Object>();
            for (int i = 0; i < s_Destroys.Count; i++)
                if (all || s_Destroys[i].time <= now) { due.Add(s_Destroys[i].obj); s_Destroys.RemoveAt(i); i--; }
            foreach (var o in due) if (!o.m_Destroyed) o.DestroyNow();
        }

        // Application.Quit: OnApplicationQuit, Application.quitting, then every object is destroyed.
        static void Shutdown()
        {
            s_Quitting = true;
            foreach (var b in Ordered()) if (!b.m_Destroyed) b.Send("OnApplicationQuit");
            Application.RaiseQuitting();
            RunDestroys(true);
            foreach (var go in new List<GameObject>(GameObject.AllGameObjects()))
                if (!go.m_Destroyed && go.transform.parent == null) go.DestroyNow();
        }
    }
}
