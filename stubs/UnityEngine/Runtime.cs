// Stand-in for the Unity engine: the frame loop the host drives, Time, coroutines, Debug, Application and Input.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // Stand-in only: the host calls Frame once per frame and Quit at the end.
    public static class EngineLoop
    {
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Graphics.BeginFrame();
            GUI.BeginFrame();
            Object.CompactLive();
            Input.BeginFrame();
            Time.Advance(deltaTime);

            RunStarts();
            while (Time.NextFixedStepDue())
            {
                Time.BeginFixedStep();
                RunStarts();
                Send("FixedUpdate");
                CoroutineRunner.ResumeFixed();
                Time.EndFixedStep();
            }
            RunStarts();
            Send("Update");
            CoroutineRunner.ResumeAfterUpdate();
            Send("LateUpdate");
            Camera.RenderFrame();
            Send("OnGUI");
            CoroutineRunner.ResumeEndOfFrame();
            Input.EndFrame();
        }

        public static void Quit()
        {
            foreach (MonoBehaviour mb in MonoBehaviour.Snapshot()) mb.SendMessageInternal("OnApplicationQuit");
            var roots = new List<GameObject>();
            foreach (Object o in Object.LiveObjects)
                if (o is GameObject go && go.transform.parent is null) roots.Add(go);
            foreach (GameObject go in roots) Object.Destroy(go);
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour mb in MonoBehaviour.Snapshot())
            {
                if (mb.m_Started || !mb.m_Awoken || mb.IsDestroyed || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                mb.SendMessageInternal("Start");
            }
        }

        static void Send(string message)
        {
            foreach (MonoBehaviour mb in MonoBehaviour.Snapshot())
                if (mb.m_Started && !mb.IsDestroyed && mb.isActiveAndEnabled && mb.HasMessage(message))
                    mb.SendMessageInternal(message);
        }
    }

    // A fake clock: it moves only between frames (EngineLoop.Frame).
    public static class Time
    {
        static float s_Time, s_DeltaTime, s_FixedTime, s_NextFixed;
        static bool s_InFixedStep;

        public static float time => s_InFixedStep ? s_FixedTime : s_Time;
        /// <summary>
        /// Taken from the float clock, so it has only float precision, unlike Unity's timeAsDouble,
        /// which is kept as a double.
        /// </summary>
        public static double timeAsDouble => time;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime { get; private set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static float fixedTime => s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // realtimeSinceStartup moves by the frame delta the host passes, not by wall-clock
            // time as in Unity, so WaitForSecondsRealtime counts simulated time here.
            realtimeSinceStartup += dt;
            // The frame delta is not capped, unlike Unity, where Time.maximumDeltaTime limits
            // deltaTime and the fixed steps caught up in one frame; here a long frame runs every
            // fixed step that is due.
            s_DeltaTime = dt * timeScale;
            s_Time += s_DeltaTime;
        }
        // Fixed steps run at 0, fixedDeltaTime, 2*fixedDeltaTime, ... of game time, as many as are due.
        internal static bool NextFixedStepDue() => s_NextFixed <= s_Time;
        internal static void BeginFixedStep() { s_FixedTime = s_NextFixed; s_InFixedStep = true; }
        internal static void EndFixedStep() { s_InFixedStep = false; s_NextFixed += fixedDeltaTime; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // As in the engine, a custom instruction is an IEnumerator that yields null while keepWaiting.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) Reset();
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1f; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, Fixed, EndOfFrame, Coroutine }

        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> m_Waiters = new List<Coroutine>();
        internal Wait m_Wait;
        internal int m_YieldFrame;
        internal float m_ResumeAt;
        internal bool m_Done, m_Running, m_StopRequested;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Root = routine;
            m_Stack.Push(routine);
        }

        // Disposes every iterator on the stack (innermost first), so their finally blocks run.
        internal void Stop()
        {
            if (m_Done) return;
            if (m_Running) { m_StopRequested = true; return; }
            Finish(true);
        }

        internal void Finish(bool dispose)
        {
            if (m_Done) return;
            m_Done = true;
            CoroutineRunner.Remove(this);
            m_Owner.m_Coroutines.Remove(this);
            while (dispose && m_Stack.Count > 0)
            {
                IEnumerator e = m_Stack.Pop();
                try { (e as IDisposable)?.Dispose(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            m_Stack.Clear();
            foreach (Coroutine w in m_Waiters.ToArray())
                if (!w.m_Done && w.m_Wait == Wait.Coroutine) CoroutineRunner.Step(w);
            m_Waiters.Clear();
        }
    }

    static class CoroutineRunner
    {
        static readonly List<Coroutine> s_Active = new List<Coroutine>();

        internal static void Start(Coroutine co)
        {
            s_Active.Add(co);
            Step(co);
        }

        internal static void Remove(Coroutine co) => s_Active.Remove(co);

        // Runs the coroutine until it yields something that waits, ends, or throws.
        internal static void Step(Coroutine co)
        {
            co.m_Wait = Coroutine.Wait.None;
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                co.m_Running = true;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    co.m_Running = false;
                    Debug.LogException(e);
                    co.m_Stack.Pop();
                    co.Finish(true);
                    return;
                }
                co.m_Running = false;
                if (co.m_StopRequested) { co.Finish(true); return; }
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { co.Finish(false); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        co.m_Wait = Coroutine.Wait.Coroutine;
                        other.m_Waiters.Add(co);
                        return;
                    case WaitForSeconds w:
                        co.m_Wait = Coroutine.Wait.Seconds;
                        co.m_ResumeAt = Time.time + w.m_Seconds;
                        return;
                    case WaitForFixedUpdate:
                        co.m_Wait = Coroutine.Wait.Fixed;
                        co.m_YieldFrame = Time.frameCount;
                        return;
                    case WaitForEndOfFrame:
                        co.m_Wait = Coroutine.Wait.EndOfFrame;
                        return;
                    default:
                        co.m_Wait = Coroutine.Wait.NextFrame;
                        co.m_YieldFrame = Time.frameCount;
                        return;
                }
            }
        }

        static void Resume(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine co in s_Active.ToArray())
                if (!co.m_Done && ready(co)) Step(co);
        }

        internal static void ResumeFixed() => Resume(co => co.m_Wait == Coroutine.Wait.Fixed);
        internal static void ResumeAfterUpdate() => Resume(co =>
            (co.m_Wait == Coroutine.Wait.NextFrame && co.m_YieldFrame < Time.frameCount)
            || (co.m_Wait == Coroutine.Wait.Seconds && Time.time >= co.m_ResumeAt));
        internal static void ResumeEndOfFrame() => Resume(co => co.m_Wait == Coroutine.Wait.EndOfFrame);
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message, "");
        public static void LogWarning(object message) => Write(LogType.Warning, message, "");
        public static void LogError(object message) => Write(LogType.Error, message, "");
        public static void LogException(Exception exception) =>
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");

        static void Write(LogType type, object message, string stackTrace)
        {
            string text = message?.ToString() ?? "Null";
            // Plain messages go to standard output, and warnings, errors and exceptions go to
            // standard error with the type in brackets; Unity sends all of them to its own console
            // and log instead.
            if (type == LogType.Log) Console.WriteLine(text);
            else Console.Error.WriteLine("[" + type + "] " + text + (stackTrace.Length > 0 ? "\n" + stackTrace : ""));
            Application.RaiseLog(text, stackTrace, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Pending = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();

        // Stand-in extra: GetKeyDown(key) is true during the next Frame only.
        public static void PressKey(KeyCode key) { lock (s_Pending) s_Pending.Add(key); }
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);

        internal static void BeginFrame()
        {
            lock (s_Pending)
            {
                s_Down.UnionWith(s_Pending);
                s_Pending.Clear();
            }
        }
        internal static void EndFrame() => s_Down.Clear();
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
