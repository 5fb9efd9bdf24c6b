// Stand-in for the Unity engine's player loop, Time and Input (not the engine itself). Unity has no frame step a
// program calls; Frames.Step is the stand-in's own: it advances Time, runs Update then LateUpdate on live enabled
// behaviours, renders each enabled camera and completes the GPU readbacks queued in that frame. Keys are pressed
// for the next frame with Input.Press, also the stand-in's own.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Next = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Release = new HashSet<KeyCode>();

        // The stand-in's own: the keys go down at the start of the next frame; held ones stay held until Release.
        public static void Press(params KeyCode[] keys) { foreach (var k in keys) Next.Add(k); }
        public static void Hold(params KeyCode[] keys) { foreach (var k in keys) { Held.Add(k); Release.Remove(k); } }
        public static void ReleaseAll() { Release.UnionWith(Held); }

        internal static void NextFrame()
        {
            Held.ExceptWith(Release);
            Release.Clear();
            Down.Clear();
            foreach (var k in Next) { Down.Add(k); if (!Held.Contains(k)) { Held.Add(k); Release.Add(k); } }
            Next.Clear();
        }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }

    // The stand-in's own frame step (see the top of this file).
    public static class Frames
    {
        public static event Action Rendered;

        public static void Step(float seconds = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Input.NextFrame();
            Renderer.BeginFrame();
            foreach (var b in Ordered()) b.Tick("Update");
            foreach (var b in Ordered()) b.Tick("LateUpdate");
            foreach (var cam in Camera.allCameras.ToArray()) cam.Render();
            Rendering.AsyncGPUReadback.CompleteFrame();
            Rendered?.Invoke();
        }

        public static void Run(float seconds, float step = 1f / 60f)
        {
            for (float t = 0; t < seconds - step / 2; t += step) Step(step);
        }

        private static readonly Dictionary<Type, int> Order = new Dictionary<Type, int>();

        private static int OrderOf(Type type)
        {
            if (!Order.TryGetValue(type, out int order))
                Order[type] = order = (type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
            return order;
        }

        private static MonoBehaviour[] _ordered;
        private static int _orderedVersion = -1;

        // Sorted again only when a behaviour came or went.
        private static IEnumerable<MonoBehaviour> Ordered()
        {
            if (_orderedVersion != MonoBehaviour.LiveVersion)
            {
                _ordered = MonoBehaviour.Live.Where(b => b).OrderBy(b => OrderOf(b.GetType())).ToArray();
                _orderedVersion = MonoBehaviour.LiveVersion;
            }
            return _ordered;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
