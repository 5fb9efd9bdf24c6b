using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace GapCloser.Fixes
{
    // A point or spot light whose whole range lies outside the main camera's view pauses its flicker
    // update: nothing that changes would show on a frame, so the intensity of that moment stays.
    // Directional lights, lights with a fade-out time and lights without a main camera keep the
    // game's own update.
    internal static class LightFlickerOffscreen
    {
        private const string Name = nameof(LightFlickerOffscreen);
        private const float Margin = 1f;
        private const float StatSeconds = 120f;

        private static AccessTools.FieldRef<LightFlicker, float> _timeOf;
        private static AccessTools.FieldRef<LightFlicker, Light> _lightOf;
        private static readonly string[] CheckedCode = { "DAD29607" };
        private static readonly Plane[] Planes = new Plane[6];
        private static int _planesFrame = -1;
        private static bool _havePlanes;
        private static bool _loggedFirst;
        private static int _paused;
        private static int _updated;
        private static float _nextStat;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            if (!config.Bind("3 - Fixes", Name, true, "Lamps, torches and fires whose light reaches nothing in view pause their flicker. Nothing on screen changes.").Value
                || !Plugin.GameMatches(Name))
                return;

            MethodInfo target = AccessTools.Method(typeof(LightFlicker), "CustomUpdate", new[] { typeof(float), typeof(float) });
            if (target == null
                || AccessTools.Field(typeof(LightFlicker), "m_time") == null
                || AccessTools.Field(typeof(LightFlicker), "m_light") == null)
            {
                Plugin.Log.LogWarning($"{Name}: the game's light flicker update not found, the fix stays off");
                return;
            }
            if (!Plugin.CodeMatches(Name, target, CheckedCode))
                return;

            _timeOf = AccessTools.FieldRefAccess<LightFlicker, float>("m_time");
            _lightOf = AccessTools.FieldRefAccess<LightFlicker, Light>("m_light");
            harmony.Patch(target,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(LightFlickerOffscreen), nameof(Prefix))) { priority = Priority.Last });
            Plugin.Log.LogInfo($"{Name}: on, the flicker of a light whose whole range is out of view pauses");
        }

        private static bool Prefix(LightFlicker __instance, float __0)
        {
            if (__instance.m_ttl > 0f)
                return true; // the game's own wisp fade, unchanged

            Light light = _lightOf(__instance);
            if (!light || !light.enabled)
                return true; // nothing to save

            LightType type = light.type;
            if (type != LightType.Point && type != LightType.Spot)
                return true; // directional lights spread over the sky, not over a point in it

            int frame = Time.frameCount;
            // The six planes are worked out on the first flicker update of each frame and shared
            // by every light after it. InView reads them as they are, so it holds only after this
            // step in the same frame.
            if (frame != _planesFrame)
            {
                _planesFrame = frame;
                Camera eye = Utils.GetMainCamera();
                // A missing or destroyed camera converts to false, and then every light updates as
                // the game does.
                _havePlanes = eye;
                if (_havePlanes)
                    GeometryUtility.CalculateFrustumPlanes(eye, Planes);
                Stat();
            }
            // Margin widens the sphere by one unit. A light of range 10 is tested as radius 11, so
            // a centre 10.5 behind a plane still counts as in view.
            if (!_havePlanes || InView(__instance.transform.position, light.range + Margin))
            {
                ++_updated;
                return true;
            }

            // The prefix stands in for the skipped update, so it advances m_time by that update's
            // first argument itself; _timeOf returns a ref, so the += writes into the light.
            _timeOf(__instance) += __0; // the game's own count, kept so the glow resumes where it was
            ++_paused;
            if (!_loggedFirst)
            {
                _loggedFirst = true;
                Plugin.Log.LogInfo($"{Name}: paused the flicker of a light out of view at {__instance.transform.position}, first time this session");
            }
            return false; // intensity unchanged, this update is done
        }

        // A sphere is out of view when it lies wholly behind any of the six frustum planes.
        internal static bool InView(Vector3 center, float radius)
        {
            // The sphere is out when its centre is more than radius behind one plane: a distance
            // of -12 with radius 11 is out, and -10 is in.
            for (int i = 0; i < 6; ++i)
                if (Planes[i].GetDistanceToPoint(center) < -radius)
                    return false;
            return true;
        }

        private static void Stat()
        {
            float real = Time.realtimeSinceStartup;
            // Runs once per frame at most and logs once per 120 s of real time. The first call
            // only sets the window, because _nextStat is still 0, and each window counts afresh.
            if (real < _nextStat)
                return;
            if (_nextStat > 0f && _paused + _updated > 0)
                Plugin.Log.LogInfo($"{Name} {StatSeconds:0} s: paused {_paused} of {_paused + _updated} flicker updates ({100f * _paused / (_paused + _updated):0} %)");
            _nextStat = real + StatSeconds;
            _paused = _updated = 0;
        }
    }
}
