// Stand-in for the Unity engine (UnityEngine.dll): the frame loop (Engine, stand-in only), Time,
// Input and Screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Simulated frames: each pass collects enabled behaviours on active objects, orders them by
    /// DefaultExecutionOrder and then serial, calls Start once, then Update, LateUpdate and OnGUI,
    /// flushes queued destroys, and advances Time by FrameSeconds.
    /// </summary>
    public static class Engine
    {
        // Simulated length of one frame.
        public static float FrameSeconds = 1f / 30f;

        internal static bool InFrame;
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        private sealed class Hooks
        {
            public int Order;
            public MethodInfo Start, Update, LateUpdate, OnGUI, OnDestroy;
        }

        private static readonly Dictionary<Type, Hooks> HookCache = new Dictionary<Type, Hooks>();

        private static Hooks For(Type type)
        {
            Hooks h;
            if (HookCache.TryGetValue(type, out h)) return h;
            h = new Hooks();
            DefaultExecutionOrder order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(
                type, typeof(DefaultExecutionOrder), true);
            h.Order = order != null ? order.order : 0;
            h.Start = Find(type, "Start");
            h.Update = Find(type, "Update");
            h.LateUpdate = Find(type, "LateUpdate");
            h.OnGUI = Find(type, "OnGUI");
            h.OnDestroy = Find(type, "OnDestroy");
            HookCache[type] = h;
            return h;
        }

        // The most derived parameterless method of that name, private ones of base classes too.
        private static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        private static void Call(MonoBehaviour b, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException != null ? e.InnerException.ToString() : e.ToString());
            }
        }

        internal static void CallOnDestroy(MonoBehaviour b) { Call(b, For(b.GetType()).OnDestroy); }

        private static bool Runs(MonoBehaviour b) { return b != null && b.enabled && b.gameObject.activeInHierarchy; }

        public static void RunFrame()
        {
            InFrame = true;
            try
            {
                List<MonoBehaviour> list = new List<MonoBehaviour>();
                foreach (GameObject go in GameObject.Live)
                {
                    if (!go.activeInHierarchy) continue;
                    foreach (Component c in go.components)
                        if (c is MonoBehaviour b && b.enabled) list.Add(b);
                }
                list = list.OrderBy(b => For(b.GetType()).Order).ThenBy(b => b.serial).ToList();

                foreach (MonoBehaviour b in list)
                {
                    if (b.started || !Runs(b)) continue;
                    b.started = true;
                    Call(b, For(b.GetType()).Start);
                }
                foreach (MonoBehaviour b in list)
                    if (b.started && Runs(b)) Call(b, For(b.GetType()).Update);
                foreach (MonoBehaviour b in list)
                    if (b.started && Runs(b)) Call(b, For(b.GetType()).LateUpdate);

                GUIHost.BeginFrame();
                foreach (MonoBehaviour b in list)
                    if (b.started && Runs(b)) Call(b, For(b.GetType()).OnGUI);
                GUIHost.EndFrame();

                // Objects destroyed during the frame go now; their OnDestroy may queue more.
                while (PendingDestroy.Count > 0)
                {
                    Object o = PendingDestroy[0];
                    PendingDestroy.RemoveAt(0);
                    o.DestroyNow();
                }
            }
            finally
            {
                InFrame = false;
            }
            Time.Advance(FrameSeconds);
        }

        // Frames until that much simulated time has passed.
        public static void RunFor(float seconds)
        {
            double end = Time.Now + seconds - 1e-6;
            while (Time.Now < end) RunFrame();
        }
    }

    // Simulated clock: every frame lasts Engine.FrameSeconds.
    public static class Time
    {
        internal static double Now;

        public static float unscaledTime { get { return (float)Now; } }
        public static float realtimeSinceStartup { get { return (float)Now; } }
        /// <summary>
        /// Unlike Unity, which measures each frame and scales it by Time.timeScale, deltaTime here
        /// is always Engine.FrameSeconds.
        /// </summary>
        public static float deltaTime { get { return Engine.FrameSeconds; } }
        public static float unscaledDeltaTime { get { return Engine.FrameSeconds; } }
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            Now += seconds;
            frameCount++;
        }
    }

    // Holds what the host sets.
    public static class Input
    {
        private static readonly bool[] Buttons = new bool[3];

        public static Vector3 mousePosition { get; set; }
        /// <summary>
        /// Nothing sets this get-only property, so it always reads as zero here, whereas Unity
        /// reports the wheel's movement in the current frame.
        /// </summary>
        public static Vector2 mouseScrollDelta { get; }

        public static bool GetMouseButton(int button) { return button >= 0 && button < Buttons.Length && Buttons[button]; }

        // Stand-in only.
        public static void SetMouseButton(int button, bool down) { Buttons[button] = down; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, with height fixed the same way; Unity reports the current
        /// window or display size.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }
}
