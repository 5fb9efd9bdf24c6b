/*
 * Keeps pieces hidden by occlusion culling casting sun shadows, by testing their bounds against
 * the sun's shadow map on the GPU. SunShadowGpu owns the kernels and buffers: after the shadow map
 * is drawn, it fills Info and builds a pyramid of levels, each half the size of the one before,
 * and RecordTest dispatches the per-piece test. SunShadows drives it: Frame attaches it to the
 * current sun about once a second and requests Info, and InfoArrived resizes and reattaches when
 * the read size differs. Record adds the test to the culling's command buffer, and Arrived passes
 * fresh results to OcclusionCulling. Until the size is confirmed, Ready stays false and the
 * culling is told to show everything.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace GapCloser.Fixes
{
    // Pieces hidden from the player by occlusion culling used to vanish from the
    // sun's shadows too. This tests them against the cascaded maps and hands back
    // the ones that still cast one, so the culling can keep them casting.
    internal sealed class SunShadowGpu
    {
        /// <summary>
        /// One entry per pyramid level: x is the level's first pixel offset in Pyramid, y and z its
        /// width and height; the array length caps the levels at 16.
        /// </summary>
        public readonly Vector4[] LevelInfo = new Vector4[16];
        /// <summary>
        /// The shadow map size the pyramid was laid out for; InfoArrived compares the read size
        /// with MapW and MapH.
        /// </summary>
        public int Levels, MapW, MapH;
        public ComputeBuffer Pyramid, Info;
        public RenderTexture Cascades;
        public Light Light { get; private set; }

        private readonly ComputeShader _shader;
        private readonly Material _capture;
        private readonly int _info, _first, _next, _test;
        private CommandBuffer _afterMap, _beforeMask;
        private bool _reversed;

        public SunShadowGpu(ComputeShader shader, Shader capture)
        {
            _shader = shader;

            _capture = new Material(capture) { hideFlags = HideFlags.HideAndDontSave };

            _info = shader.FindKernel("ShadowInfo");
            _first = shader.FindKernel("ShadowFirstLevel");
            _next = shader.FindKernel("ShadowNextLevel");
            _test = shader.FindKernel("TestShadow");

            // Point filtering keeps each texel's value unblended when it is sampled.
            Cascades = new RenderTexture(4, 8, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear)
            { filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
            Cascades.Create();
            // One 16-byte element, matching the 16-byte readback in Frame; InfoArrived reads its
            // first two uints as width and height.
            Info = new ComputeBuffer(1, 16);
        }

        // The pyramid's levels are laid out here, the kernels walk these offsets.
        public void Size(int w, int h)
        {
            MapW = w;
            MapH = h;

            // Level 0 is already half the map, rounded up. For 1024 x 512: 512 x 256 at offset 0,
            // then 256 x 128 at offset 131072, and so on down to 1 x 1, giving 10 levels.
            int width = (w + 1) / 2, height = (h + 1) / 2;
            int pixels = 0;
            Levels = 0;
            // Stops at the first 1 x 1 level or after 16 levels, whichever comes first.
            while (Levels < LevelInfo.Length)
            {
                LevelInfo[Levels] = new Vector4(pixels, width, height);
                pixels += width * height;
                Levels++;
                if (width == 1 && height == 1)
                    break;

                width = (width + 1) / 2;
                height = (height + 1) / 2;
            }

            // The buffer only grows, so a smaller map reuses the larger one; Size must run before
            // Attach, since Attach binds this buffer object.
            if (Pyramid == null || Pyramid.count < pixels)
            {
                Pyramid?.Release();
                Pyramid = new ComputeBuffer(pixels, 4);
            }
        }

        /// <summary>
        /// Builds both command buffers from scratch. The dispatch sizes and Levels are fixed at
        /// recording time, so after Size the light has to be attached again, as InfoArrived does.
        /// </summary>
        public void Attach(Light light, bool reversed)
        {
            Detach();
            Light = light;
            _reversed = reversed;

            _afterMap = new CommandBuffer { name = "GapCloser sun shadow pyramid" };
            // At AfterShadowMap the active target is the shadow map just drawn, which the kernels
            // read as _ShadowSrc.
            var map = new RenderTargetIdentifier(BuiltinRenderTextureType.CurrentActive);

            _afterMap.SetComputeTextureParam(_shader, _info, "_ShadowSrc", map);
            _afterMap.SetComputeBufferParam(_shader, _info, "_SInfo", Info);
            // A single-group dispatch that fills Info for the size readback.
            _afterMap.DispatchCompute(_shader, _info, 1, 1, 1);

            _afterMap.SetComputeIntParam(_shader, "_Reversed", reversed ? 1 : 0);
            _afterMap.SetComputeVectorArrayParam(_shader, "_SLevelInfo", LevelInfo);
            _afterMap.SetComputeIntParam(_shader, "_SLevels", Levels);

            _afterMap.SetComputeTextureParam(_shader, _first, "_ShadowSrc", map);
            _afterMap.SetComputeBufferParam(_shader, _first, "_SPyramid", Pyramid);
            // Groups of 8 x 8, rounded up: a 512 x 256 level 0 takes 64 x 32 groups.
            _afterMap.DispatchCompute(_shader, _first, ((int)LevelInfo[0].y + 7) / 8, ((int)LevelInfo[0].z + 7) / 8, 1);

            _afterMap.SetComputeBufferParam(_shader, _next, "_SPyramid", Pyramid);

            // Levels are recorded in order, from level 1 up, each with its own _SLevel and group
            // counts.
            for (int level = 1; level < Levels; level++)
            {
                _afterMap.SetComputeIntParam(_shader, "_SLevel", level);
                _afterMap.DispatchCompute(_shader, _next, ((int)LevelInfo[level].y + 7) / 8, ((int)LevelInfo[level].z + 7) / 8, 1);
            }

            light.AddCommandBuffer(LightEvent.AfterShadowMap, _afterMap);

            // The cascade ids drawn to a target the culling samples.
            _beforeMask = new CommandBuffer { name = "GapCloser sun shadow cascades" };
            _beforeMask.SetRenderTarget(Cascades);
            _beforeMask.DrawProcedural(Matrix4x4.identity, _capture, 0, MeshTopology.Triangles, 3);
            light.AddCommandBuffer(LightEvent.BeforeScreenspaceMask, _beforeMask);
        }

        public void Detach()
        {
            // With nothing attached this only clears the fields, which lets Attach call it first
            // every time.
            if (Light != null)
            {
                if (_afterMap != null) Light.RemoveCommandBuffer(LightEvent.AfterShadowMap, _afterMap);
                if (_beforeMask != null) Light.RemoveCommandBuffer(LightEvent.BeforeScreenspaceMask, _beforeMask);
            }

            _afterMap?.Release();
            _beforeMask?.Release();
            _afterMap = _beforeMask = null;
            Light = null;
        }

        /// <summary>
        /// Only records into cmd; nothing runs until that buffer executes. The test uses Pyramid,
        /// LevelInfo, Levels and the reversed-z flag from the last Size and Attach.
        /// </summary>
        public void RecordTest(CommandBuffer cmd, ComputeBuffer bounds, int count, int cascades,
            float inflate, float margin, float border, ComputeBuffer result)
        {
            cmd.SetComputeTextureParam(_shader, _test, "_ShadowMat", Cascades);
            cmd.SetComputeBufferParam(_shader, _test, "_SPyramid", Pyramid);
            cmd.SetComputeVectorArrayParam(_shader, "_SLevelInfo", LevelInfo);
            cmd.SetComputeIntParam(_shader, "_SLevels", Levels);
            cmd.SetComputeIntParam(_shader, "_Reversed", _reversed ? 1 : 0);
            cmd.SetComputeIntParam(_shader, "_Cascades", cascades);

            cmd.SetComputeBufferParam(_shader, _test, "_SBounds", bounds);
            cmd.SetComputeIntParam(_shader, "_SCount", count);
            cmd.SetComputeFloatParam(_shader, "_SInflate", inflate);
            cmd.SetComputeFloatParam(_shader, "_SMargin", margin);
            cmd.SetComputeFloatParam(_shader, "_SBorder", border);
            cmd.SetComputeBufferParam(_shader, _test, "_SResult", result);

            // One thread per bounds entry in groups of 64, rounded up: 100 entries take 2 groups.
            cmd.DispatchCompute(_shader, _test, (count + 63) / 64, 1, 1);
        }

        public void Release()
        {
            Detach();
            Pyramid?.Release();
            Info?.Release();
            // Both were made with HideAndDontSave, so nothing else destroys them.
            if (Cascades != null)
            {
                Cascades.Release();
                UnityEngine.Object.Destroy(Cascades);
            }
            UnityEngine.Object.Destroy(_capture);
            Pyramid = Info = null;
        }
    }

    internal static class SunShadows
    {
        private const string Name = "SunShadowCulling";
        private const float Margin = 0.5f;
        private const float Inflate = 0.25f;
        private const float BorderTexels = 2f;
        /// <summary>
        /// Arrived drops a result that comes back more than this many frames after it was recorded.
        /// </summary>
        private const int MaxResultAge = 8;
        /// <summary>
        /// Frame checks the sun at most once per second of Time.time.
        /// </summary>
        private const float CheckSeconds = 1f;

        // ShadowInfo replaces this before the first result.
        private const int GuessW = 1024, GuessH = 512;

        private static ConfigEntry<bool> _enabled;
        private static SunShadowGpu _gpu;
        private static ComputeBuffer _result;
        /// <summary>
        /// _pending and _infoPending each allow one readback in flight; _confirmed means the read
        /// map size matched the pyramid layout.
        /// </summary>
        private static bool _confirmed, _pending, _infoPending, _loggedAttach;
        private static float _nextCheck;
        /// <summary>
        /// Frame count and culling list version of the test in flight, used when its result
        /// arrives.
        /// </summary>
        private static int _sentFrame, _sentList;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            _enabled = config.Bind("3 - Fixes", Name, false,
                "With OcclusionCulling On: pieces hidden from the sun stop casting sun shadows. Off by default, it showed no gain in tests.");
        }

        internal static void Init(ComputeShader shader, Shader capture)
        {
            // Needs Apply to have bound the setting and the setting to be on; otherwise _gpu stays
            // null, and Frame and Record do nothing.
            if (_enabled == null || !_enabled.Value) return;
            if (shader == null || capture == null || !capture.isSupported)
            {
                Plugin.Log.LogWarning("SunShadowCulling: its shaders are missing in the bundle or not supported here, off");
                return;
            }

            _gpu = new SunShadowGpu(shader, capture);
            // A guessed layout, so the buffers exist before the first size readback; InfoArrived
            // replaces it with the real size.
            _gpu.Size(GuessW, GuessH);
            Plugin.Log.LogInfo(Name + ": on, works while OcclusionCulling hides (margin " + Margin
                + " m toward the sun, after 3 hidden results in a row)");
        }

        // Attached to the sun and its shadow map size confirmed.
        internal static bool Ready => _gpu != null && _gpu.Light != null && _confirmed;

        // Watches the sun. Attaching to a new light or a changed map size tells
        // the culling to show everything until a result backs it.
        internal static void Frame()
        {
            if (_gpu == null || Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckSeconds;

            var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // Also counts as no sun when shadows are off in the quality settings, even if the
            // light is there.
            if (sun == null || !sun.isActiveAndEnabled || sun.shadows == LightShadows.None || QualitySettings.shadows == ShadowQuality.Disable)
            {
                // No sun casting shadows, every hidden piece would have lost one.
                if (_gpu.Light != null)
                {
                    _gpu.Detach();
                    _confirmed = false;
                    OcclusionCulling.SunShowAll();
                }
                return;
            }

            // A reference comparison, so a sun replaced by another light object is attached again
            // too.
            if (_gpu.Light != sun)
            {
                _gpu.Attach(sun, SystemInfo.usesReversedZBuffer);
                _confirmed = false; // a different sun
                OcclusionCulling.SunShowAll();
            }

            // Reads back the shadow map's size.
            if (_infoPending) return;
            // InfoArrived clears this, so a slow readback makes later checks skip the request
            // instead of stacking them.
            _infoPending = true;
            AsyncGPUReadback.Request(_gpu.Info, 16, 0, InfoArrived);
        }

        private static void InfoArrived(AsyncGPUReadbackRequest request)
        {
            _infoPending = false;
            // A result with an error or one arriving after Detach changes nothing; the next Frame
            // asks again.
            if (request.hasError || _gpu == null || _gpu.Light == null) return;

            var info = request.GetData<uint>(0);
            int w = (int)info[0], h = (int)info[1];
            // A zero size gives nothing to lay out, so it is ignored.
            if (w <= 0 || h <= 0) return;

            // Same size: the pyramid already fits this map, so only _confirmed is set, and Record
            // may start testing.
            if (w == _gpu.MapW && h == _gpu.MapH)
            {
                if (!_confirmed && !_loggedAttach)
                {
                    _loggedAttach = true;
                    Plugin.Log.LogInfo(Name + ": on the sun " + _gpu.Light.name + ", shadow map " + w + " x " + h
                        + ", " + Cascades() + " cascades, reversed z " + SystemInfo.usesReversedZBuffer + ", first time this session");
                }
                _confirmed = true;
                return;
            }

            // Held first because Attach calls Detach, which clears Light.
            var light = _gpu.Light;
            // Resize, then attach again, because the command buffers hold the old level sizes.
            _gpu.Size(w, h);
            _gpu.Attach(light, SystemInfo.usesReversedZBuffer);
            _confirmed = false;
            OcclusionCulling.SunShowAll();
        }

        /// <summary>
        /// Clamped to 1 to 4 before being passed to the shader as _Cascades.
        /// </summary>
        private static int Cascades() => Mathf.Clamp(QualitySettings.shadowCascades, 1, 4);

        // Records the test into the culling's command buffer and reads the results back.
        internal static void Record(CommandBuffer cmd, ComputeBuffer bounds, int count, int listVersion)
        {
            // One test in flight at a time; while a readback is pending, the culling's buffer gets
            // no test.
            if (!Ready || _pending || count == 0) return;

            if (_result == null || _result.count < count)
            {
                _result?.Release();
                // 16 bytes per entry, at least 1024 entries, otherwise half again the count: 2000
                // bounds get 3000 entries.
                _result = new ComputeBuffer(Math.Max(GuessW, count * 3 / 2), 16);
            }

            _gpu.RecordTest(cmd, bounds, count, Cascades(), Inflate, Margin, BorderTexels, _result);
            _pending = true;
            _sentFrame = Time.frameCount;
            _sentList = listVersion;
            // The lambda captures count, so Arrived reads exactly the entries this test wrote, one
            // Vector4 each.
            cmd.RequestAsyncReadback(_result, count * 16, 0, r => Arrived(r, count));
        }

        private static void Arrived(AsyncGPUReadbackRequest request, int count)
        {
            _pending = false;
            // _pending is cleared first, so a dropped result still lets the next test be recorded.
            // Results are dropped if Ready turned false in between or if they are more than
            // MaxResultAge frames old.
            if (request.hasError || !Ready || Time.frameCount - _sentFrame > MaxResultAge) return;
            // Passes along the list version this test was recorded with, next to its results.
            OcclusionCulling.SunResults(request.GetData<Vector4>(0), count, _sentList);
        }
    }
}
