namespace GapCloser.Fixes;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using static System.Environment;      // NewLine

/// <summary>
///     Reusable frame-cost benchmark for fixes and settings.
///     <para>
///     The setting is switched on and off in turns at the camera's spot, and one line at the end gives
///     the frame times, draw calls, set pass calls, triangles and main camera render time of both states.
///     </para>
/// </summary>
/// <remarks>
///     <see cref="Frame" /> is ticked once per frame. Anything naming a number here (draw calls) is
///     summed per state and divided by its frames.
/// </remarks>
internal static class Benchmark {

    private static readonly Stopwatch FrameClock = Stopwatch.StartNew();
    private static readonly Stopwatch RenderClock = new();
    private static double _lastFrameAt = -1;

    /// <summary>
    ///     10 phases of 2 seconds, the setting on in even phases and off in odd ones; the first 0.6 seconds
    ///     of each phase are skipped, the state change hitching them.
    /// </summary>
    private const float PhaseSeconds = 2, SettleSeconds = 0.6f;

    private const int Phases = 10;

    /// <summary>
    ///     After the short phases, 4 phases of 5 seconds, on and off in turns as before, reported on their
    ///     own since they carry fewer state changes.
    /// </summary>
    private const float LongPhaseSeconds = 5;

    private const int LongPhases = 4;
    /// <summary>
    /// 10 × 2 + 4 × 5 = 40 s.
    /// </summary>
    private const float TotalSeconds = Phases * PhaseSeconds + LongPhases * LongPhaseSeconds;

    private const string FileName = "GapCloser_benchmarks.txt";

    private static bool _started;
    private static Unity.Profiling.ProfilerRecorder _drawCalls, _setPass, _triangles;
    private static float _start = -1;
    private static int _phase = -1;
    /// <summary>
    /// In every per-state array, index 1 holds the on state and index 0 the off state.
    /// </summary>
    private static readonly List<float>[] Ms = { new(), new() };
    private static readonly List<float>[] Render = { new(), new() };
    private static readonly double[] Draw = new double[2], Pass = new double[2], Tris = new double[2], Extra = new double[2],
        Jump = new double[2];
    private static readonly int[] Jumps = new int[2];
    private static float _lastMs = -1;

    /// <summary>
    ///     Frame times of the long phases, per state.
    /// </summary>
    private static readonly List<float>[] Long = { new(), new() };

    private static readonly double[] LongJump = new double[2];
    private static readonly int[] LongJumps = new int[2];
    private static string _name, _onLabel, _offLabel, _extraLabel;
    private static Action<bool> _set;
    private static Func<double> _extra;
    private static bool _wasOn;
    private static float _moved, _turned;
    private static UnityEngine.Vector3 _pos;
    private static UnityEngine.Quaternion _rot;

    /// <summary>
    ///     A short tag a settings line can set for a benchmark it starts - a menu row with 2 values, for
    ///     one. Left unset the benchmark's own lines read as before.
    /// </summary>
    internal static string StepText;

    public static float FrameMs { get; private set; }
    public static double RenderMs { get; private set; }
    public static long DrawCalls => Counter(_drawCalls);
    public static long SetPass => Counter(_setPass);
    public static long Triangles => Counter(_triangles);
    public static bool Running => _start >= 0;

    public static void Start() {
        // Runs once. The recorders and camera hooks are kept for the session.
        if (_started) {
            return;
        }

        _started = true;
        _drawCalls = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render,
            "Draw Calls Count", 1, Unity.Profiling.ProfilerRecorderOptions.Default);
        _setPass = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render,
            "SetPass Calls Count", 1, Unity.Profiling.ProfilerRecorderOptions.Default);
        _triangles = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render,
            "Triangles Count", 1, Unity.Profiling.ProfilerRecorderOptions.Default);

        // Render time of the main camera only, other cameras are left out.
        UnityEngine.Camera.onPreCull += OnPreCull;
        UnityEngine.Camera.onPostRender += OnPostRender;
    }

    /// <summary>
    /// -1 stands for no reading while the recorder is not valid.
    /// </summary>
    private static long Counter(Unity.Profiling.ProfilerRecorder recorder)
        => recorder.Valid ? recorder.LastValue : -1;

    /// <summary>
    ///     One line in the log and in BepInEx\GapCloser_benchmarks.txt.
    /// </summary>
    internal static void Record(string line) {
        Plugin.Log.LogInfo(line);
        // A failed write only logs a warning; the line is already in the log.
        try {
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, FileName),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} GapCloser {Plugin.ModVersion}: {line}{NewLine}");
        } catch (Exception ex) {
            Plugin.Log.LogWarning($"the benchmark file could not be written ({ex.GetType().Name}: {ex.Message})");
        }
    }

    private static void OnPreCull(UnityEngine.Camera cam) {
        if (cam == Utils.GetMainCamera()) {
            RenderClock.Restart();
        }
    }

    private static void OnPostRender(UnityEngine.Camera cam) {
        // A main camera whose cull did not start the clock leaves RenderMs at its last value.
        if (!RenderClock.IsRunning || cam != Utils.GetMainCamera()) {
            return;
        }

        RenderMs = RenderClock.Elapsed.TotalMilliseconds;
        RenderClock.Stop();
    }

    internal static void Frame() {
        if (!_started) {
            return;
        }

        double now = FrameClock.Elapsed.TotalMilliseconds;
        // The first frame after starting carries the whole interval with it - counted as 0, the spot's
        // own frames next to it are what the chart measures.
        FrameMs = _lastFrameAt < 0 ? 0f : (float)(now - _lastFrameAt);
        _lastFrameAt = now;

        if (Running) {
            Step();
        }
    }

    /// <summary>
    ///     Starts a benchmark: on and off passes alternating over 40 seconds (10 phases of 2 seconds, then
    ///     4 of 5 seconds, see <see cref="LongPhaseSeconds" />) at the camera's spot, the game's message
    ///     board says what it measures. <paramref name="set" /> gets the state per phase - <paramref name="wasOn" />
    ///     is the starting state (the setting is back to it at the end); <paramref name="extra" />, given,
    ///     adds its own reading for the on state to the summary line.
    /// </summary>
    /// <remarks>
    ///     No-op (false) before <see cref="Start" />, while the camera is not available or another run is
    ///     going - the request stays on the caller's button.
    /// </remarks>
    public static bool Begin(string name, string onLabel, string offLabel, Action<bool> set, bool wasOn,
        Func<double> extra = null, string extraLabel = null) {
        // One run at a time: a second Begin while Running returns false and changes nothing.
        if (!_started || Running) {
            return false;
        }

        UnityEngine.Camera cam = Utils.GetMainCamera();
        if (cam == null) {
            return false;
        }

        _name = name;
        _onLabel = onLabel;
        _offLabel = offLabel;
        _set = set;
        _wasOn = wasOn;
        _extra = extra;
        _extraLabel = extraLabel;
        _start = UnityEngine.Time.realtimeSinceStartup;
        _phase = -1;
        _pos = cam.transform.position;
        _rot = cam.transform.rotation;
        _moved = _turned = 0;
        for (var side = 0; side < 2; side++) {
            Ms[side].Clear();
            Render[side].Clear();
            Draw[side] = Pass[side] = Tris[side] = Extra[side] = Jump[side] = LongJump[side] = 0;
            Jumps[side] = LongJumps[side] = 0;
            Long[side].Clear();
        }

        Plugin.Log.LogInfo($"{_name}: benchmark started at {DateTime.Now:HH:mm:ss}, ({_pos.x:0}, {_pos.z:0})");
        if (MessageHud.instance != null) {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                StepText != null
                    ? $"GapCloser benchmark {StepText}: stand still {TotalSeconds:0} s"
                    : $"GapCloser {_name} benchmark: stand still {TotalSeconds:0} s");
        }

        return true;
    }

    private static void Step() {
        float elapsed = UnityEngine.Time.realtimeSinceStartup - _start;
        // 10 short phases, then 4 long ones (see LongPhaseSeconds).
        int phase;
        float phaseStart;
        if (elapsed < Phases * PhaseSeconds) {
            // Elapsed 7.3 s gives phase 3 (off), started at 6 s. Elapsed 23 s gives long phase 0,
            // which is phase 10, started at 20 s.
            phase = (int)(elapsed / PhaseSeconds);
            phaseStart = phase * PhaseSeconds;
        } else {
            int longPhase = (int)((elapsed - Phases * PhaseSeconds) / LongPhaseSeconds);
            // After 10 × 2 + 4 × 5 = 40 s the run ends, on the first frame past that point.
            if (longPhase >= LongPhases) {
                Finish();
                return;
            }

            phase = Phases + longPhase;
            phaseStart = Phases * PhaseSeconds + longPhase * LongPhaseSeconds;
        }

        // Even phases are on. Short phases 0 to 9 alternate on, off; long phases 10 and 12 are on,
        // 11 and 13 off.
        var on = phase % 2 == 0;
        if (phase != _phase) {
            // The frame after a state change is not counted as a jump.
            _phase = phase;
            _lastMs = -1;
            _set(on);
        }

        // Camera travel over the run - frame cost depends on the spot.
        UnityEngine.Camera cam = Utils.GetMainCamera();
        if (cam != null) {
            // _moved and _turned keep the largest distance and angle from the starting pose, not
            // the path length. Walking 3 m away and back reports 3 m.
            _moved = Math.Max(_moved, UnityEngine.Vector3.Distance(cam.transform.position, _pos));
            _turned = Math.Max(_turned, UnityEngine.Quaternion.Angle(cam.transform.rotation, _rot));
        }

        // In a phase starting at 6 s, counting begins at 6.6 s. _lastMs stays -1 through the
        // skipped frames, so the first counted frame adds no jump.
        if (elapsed - phaseStart < SettleSeconds) {
            return;
        }

        var side = on ? 1 : 0;
        var longPhaseNow = phase >= Phases;
        // A jump is the absolute change from the previous counted frame, and Jump / Jumps gives
        // the mean. Frames of 16, 18 and 15 ms give jumps of 2 and 3, a mean of 2.5.
        if (_lastMs >= 0) {
            if (longPhaseNow) {
                LongJump[side] += Math.Abs(FrameMs - _lastMs);
                LongJumps[side]++;
            } else {
                Jump[side] += Math.Abs(FrameMs - _lastMs);
                Jumps[side]++;
            }
        }

        _lastMs = FrameMs;
        // Long phases feed only Long and the long jumps; render time, counters and _extra come
        // from short phases alone.
        if (longPhaseNow) {
            Long[side].Add(FrameMs);
            return;
        }

        Ms[side].Add(FrameMs);
        Render[side].Add((float)RenderMs);
        Draw[side] += DrawCalls;
        Pass[side] += SetPass;
        Tris[side] += Triangles;
        // _extra is summed for both states, but only the on state's sum is reported.
        if (_extra != null) {
            Extra[side] += _extra();
        }
    }

    private static void Finish() {
        // Median, 95th percentile and mean per state; Median sorts the list in place.
        static float Median(List<float> list) {
            list.Sort();
            // Takes the upper middle for even counts: 4 items give index 2.
            return list[list.Count / 2];
        }

        // Expects a sorted list. For 120 frames it reads index 114; for 1 frame, index 0.
        static float P95(List<float> list) => list[Math.Min(list.Count - 1, (int)(list.Count * 0.95f))];
        static double MeanOf(List<float> list) {
            double sum = 0;
            foreach (float value in list) {
                sum += value;
            }

            return sum / list.Count;
        }

        // Ending Running stops Frame from stepping and lets Begin start a new run. The setting
        // returns to its starting state.
        _start = -1;
        _set(_wasOn);

        var offFrames = Ms[0].Count;
        var onFrames = Ms[1].Count;
        // Every division and index below needs both short-phase counts above zero.
        if (offFrames == 0 || onFrames == 0) {
            Plugin.Log.LogInfo($"{_name}: benchmark ended without frames to compare");
            return;
        }

        double offMean = MeanOf(Ms[0]), onMean = MeanOf(Ms[1]);
        // Median sorts Ms in place. P95 and the worst frame (last element) in the Record line read
        // these sorted lists, so both must stay after these calls.
        var offMedian = Median(Ms[0]);
        var onMedian = Median(Ms[1]);
        var offRender = Median(Render[0]);
        var onRender = Median(Render[1]);

        // Extra is averaged over on frames: 1200 summed over 100 frames shows 12.
        var extra = _extra != null
            ? $", {Extra[1] / onFrames:0} {_extraLabel}"
            : "";

        // The long phases are reported on their own, when both states have frames there.
        var longPart = "";
        // Long phases are reported only when both states have frames there.
        if (Long[0].Count > 0 && Long[1].Count > 0) {
            float longOnMedian = Median(Long[1]);
            float longOffMedian = Median(Long[0]);
            longPart = $"; {LongPhaseSeconds:0} s phases: {_onLabel} {longOnMedian:0.00} ms median "
                       + $"({Long[1].Count} frames), {_offLabel} {longOffMedian:0.00} ({Long[0].Count} frames), "
                       + $"{_onLabel} minus {_offLabel} {longOnMedian - longOffMedian:+0.00;-0.00} ms, "
                       + $"jump {(LongJumps[1] > 0 ? LongJump[1] / LongJumps[1] : 0):0.00} ms {_onLabel}, "
                       + $"{(LongJumps[0] > 0 ? LongJump[0] / LongJumps[0] : 0):0.00} {_offLabel}";
        }

        // Triangles are shown in thousands, so a difference of 2400 shows +2k.
        Record($"{_name}: BENCHMARK at ({_pos.x:0}, {_pos.z:0}), moved {_moved:0.0} m, turned {_turned:0} deg: "
               + $"{_onLabel} {onMedian:0.00} ms median ({onMean:0.00} mean, {P95(Ms[1]):0.0} p95, {Ms[1][onFrames - 1]:0.0} worst, {onFrames} frames{extra}), "
               + $"{_offLabel} {offMedian:0.00} ms median ({offMean:0.00} mean, {P95(Ms[0]):0.0} p95, {Ms[0][offFrames - 1]:0.0} worst, {offFrames} frames); "
               + $"{_onLabel} minus {_offLabel}: {onMedian - offMedian:+0.00;-0.00} ms median, "
               + $"{onMean - offMean:+0.00;-0.00} ms mean, "
               + $"draw calls {Draw[1] / onFrames - Draw[0] / offFrames:+0;-0} (of {Draw[0] / offFrames:0}), "
               + $"set pass {Pass[1] / onFrames - Pass[0] / offFrames:+0;-0} (of {Pass[0] / offFrames:0}), "
               + $"triangles {(Tris[1] / onFrames - Tris[0] / offFrames) / 1000:+0;-0}k; "
               + $"main camera render {onRender:0.00} ms median {_onLabel}, {offRender:0.00} {_offLabel} ({onRender - offRender:+0.00;-0.00}); "
               + $"frame to frame jump {(Jumps[1] > 0 ? Jump[1] / Jumps[1] : 0):0.00} ms {_onLabel}, {(Jumps[0] > 0 ? Jump[0] / Jumps[0] : 0):0.00} {_offLabel}" + longPart);
        if (MessageHud.instance != null) {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                StepText != null
                    ? $"GapCloser benchmark {StepText} done: {_onLabel} {onMedian:0.0} ms, {_offLabel} {offMedian:0.0} ms"
                    : $"{_name} benchmark done: {_onLabel} {onMedian:0.0} ms, {_offLabel} {offMedian:0.0} ms");
        }
    }
}
