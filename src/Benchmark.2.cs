using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Profiling;
using UnityEngine;
namespace GapCloser.Fixes
{
  /// <summary>
  /// Measures one of this mod's rendering fixes for the log: the mean frame and the median, p95,
  /// draw calls, set passes, triangles and the main camera's render time with it on and with it off,
  /// in ten phases of two seconds each, leaving out the first 0.6 s of each phase for the change to
  /// take. The log also gets the position and how far the camera moved and turned meanwhile.
  /// </summary>
  internal static class Benchmark
  {
    private const float PhaseSeconds = 2f;
    private const float SettleSeconds = 0.6f; // after a switch, let the change settle
    private const int Phases = 10;
    private static bool _started;
    private static ProfilerRecorder _drawCalls;
    private static ProfilerRecorder _setPass;
    private static ProfilerRecorder _triangles;

    private static readonly Stopwatch FrameClock = Stopwatch.StartNew();
    private static readonly Stopwatch RenderClock = new Stopwatch();
    private static double _lastFrameAt = -1; // FrameClock's milliseconds at the previous frame
    public static float FrameMs { get; private set; } // the latest frame's time, 0 before the second frame
    public static double RenderMs { get; private set; } // main camera's render, ms: the last ended frame's

    private static float _start = -1;
    private static int _phase = -1;
    private static string _name, _onLabel, _offLabel, _extraLabel;
    private static Action<bool> _set;
    private static Func<double> _extra;
    private static bool _wasOn;
    private static float _moved, _turned;
    private static Vector3 _pos;
    private static Quaternion _rot;
    private static readonly List<float>[] Ms = { new List<float>(), new List<float>() };
    private static readonly List<float>[] Render = { new List<float>(), new List<float>() };
    private static readonly double[] Draw = new double[2], Pass = new double[2], Tris = new double[2], Extra = new double[2];
    public static long DrawCalls => Counter(_drawCalls);
    public static long SetPass => Counter(_setPass);
    public static long Triangles => Counter(_triangles);

    /// <summary>True while a measurement is running.</summary>
    public static bool Running => _start >= 0;

    public static void Start()
    {
      // Recorders and camera hooks are set up once; later calls do nothing.
      if (_started) return;
      _started = true;
      var render = ProfilerCategory.Render;
      _drawCalls = ProfilerRecorder.StartNew(render, "Draw Calls Count");
      _setPass = ProfilerRecorder.StartNew(render, "SetPass Calls Count");
      _triangles = ProfilerRecorder.StartNew(render, "Triangles Count");
      Camera.onPreCull += OnPreCull;
      Camera.onPostRender += OnPostRender;
    }

    /// <summary>
    /// -1 marks a counter the profiler could not provide; the sums in Step would then go down by
    /// one per frame.
    /// </summary>
    private static long Counter(ProfilerRecorder recorder) => recorder.Valid ? recorder.LastValue : -1;

    /// <summary>Times the main camera's render, PreCull to PostRender.</summary>
    private static void OnPreCull(Camera cam)
    {
      if (cam == Utils.GetMainCamera()) RenderClock.Restart();
    }

    private static void OnPostRender(Camera cam)
    {
      // Only a render that OnPreCull started for the main camera counts; a PostRender with the
      // clock stopped leaves RenderMs as it was.
      if (!RenderClock.IsRunning || cam != Utils.GetMainCamera()) return;
      RenderMs = RenderClock.Elapsed.TotalMilliseconds;
      RenderClock.Stop();
    }

    /// <summary>Every frame, from whichever fix is asked to time itself.</summary>
    internal static void Frame()
    {
      if (!_started) return;
      var now = FrameClock.Elapsed.TotalMilliseconds;
      // The first frame after Start has no previous time, so it reports 0 instead of the time
      // since the clock began.
      FrameMs = _lastFrameAt < 0 ? 0 : (float)(now - _lastFrameAt);
      _lastFrameAt = now;
      if (Running) Step();
    }

    /// <summary>
    /// Twenty seconds for this fix: two seconds each on and off, over and over.
    /// <paramref name="set"/> switches the fix on or off, <paramref name="wasOn"/> is the state before
    /// and comes back at the end; the log gets the mean and the median, p95, draw calls, set passes,
    /// triangles and the main camera's render time with and without, the position and the moves. A
    /// running measurement and a missing main camera say no (false, nothing logged).
    /// </summary>
    public static bool Begin(string name, string onLabel, string offLabel, Action<bool> set, bool wasOn, Func<double> extra = null, string extraLabel = null)
    {
      // A measurement needs Start to have run and none in progress.
      if (!_started || Running) return false;
      var cam = Utils.GetMainCamera();
      if (cam == null) return false;
      _name = name;
      _onLabel = onLabel;
      _offLabel = offLabel;
      _set = set;
      _wasOn = wasOn;
      _extra = extra;
      _extraLabel = extraLabel;
      _start = Time.realtimeSinceStartup;
      _phase = -1;
      _pos = cam.transform.position;
      _rot = cam.transform.rotation;
      _moved = _turned = 0;
      for (var i = 0; i < 2; i++)
      {
        Ms[i].Clear();
        Render[i].Clear();
        // Sums are reset together with the lists so averages divide by the matching frame counts.
        Draw[i] = Pass[i] = Tris[i] = Extra[i] = 0;
      }

      Plugin.Log.LogInfo($"{_name}: benchmark started at {DateTime.Now:HH:mm:ss}, ({_pos.x:0}, {_pos.z:0})");
      if (MessageHud.instance != null)
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, $"GapCloser {_name} benchmark: stand still {Phases * PhaseSeconds:0} s");
      return true;
    }

    private static void Step()
    {
      var t = Time.realtimeSinceStartup - _start;
      var phase = (int)(t / PhaseSeconds);
      if (phase >= Phases)
      {
        Finish();
        return;
      }

      // Even phases run with the fix on, odd ones off, so phase 0 starts on and phase 9 ends off;
      // each state gets five phases.
      var on = phase % 2 == 0;
      // The switch is called once per phase change, not every frame; _phase starts at -1 so the
      // first Step always switches.
      if (phase != _phase)
      {
        _phase = phase;
        _set(on);
      }

      var cam = Utils.GetMainCamera();
      if (cam != null)
      {
        // Keeps the largest distance and angle from the starting pose, not the final one.
        _moved = Mathf.Max(_moved, Vector3.Distance(cam.transform.position, _pos));
        _turned = Mathf.Max(_turned, Quaternion.Angle(cam.transform.rotation, _rot));
      }

      // Frames in the first 0.6 s of each phase are only used for the camera drift, never sampled:
      // with 2 s phases that keeps about 1.4 s of each.
      if (t - phase * PhaseSeconds < SettleSeconds) return;

      // Index 1 holds the on samples and 0 the off ones, matching the [1] on and [0] off reads in
      // Finish.
      var i = on ? 1 : 0;
      Ms[i].Add(FrameMs);
      Render[i].Add((float)RenderMs);
      Draw[i] += DrawCalls;
      Pass[i] += SetPass;
      Tris[i] += Triangles;
      // Only summed when a source was given; Finish divides the on sum by the on frame count.
      if (_extra != null) Extra[i] += _extra();
    }

    private static void Finish()
    {
      // the state before the measurement comes back first, always
      _start = -1;
      _set(_wasOn);
      float Median(List<float> list)
      {
        // Sorts the list in place; P95 is taken after Median sorted the same frame list, so it
        // reads from a sorted list.
        list.Sort();
        return list[list.Count / 2];
      }

      // Index is count * 0.95 capped at the last item: with 70 frames, (int)66.5 = 66.
      float P95(List<float> list) => list[Math.Min(list.Count - 1, (int)(list.Count * 0.95f))];
      double MeanOf(List<float> list)
      {
        var s = 0.0;
        foreach (var f in list) s += f;
        return s / list.Count;
      }

      var n0 = Ms[0].Count;
      var n1 = Ms[1].Count;
      // Every helper below divides by or indexes into these lists, so an empty side must stop
      // here.
      if (n0 == 0 || n1 == 0)
      {
        Plugin.Log.LogInfo($"{_name}: benchmark ended without frames to compare");
        return;
      }

      var meanOff = MeanOf(Ms[0]);
      var meanOn = MeanOf(Ms[1]);
      var renderOff = Median(Render[0]);
      var renderOn = Median(Render[1]);
      var msOff = Median(Ms[0]);
      var msOn = Median(Ms[1]);
      // Only the on side's extra value is logged.
      var what = _extra != null ? $", {Extra[1] / n1:0} {_extraLabel}" : "";
      Plugin.Log.LogInfo(
        $"{_name}: BENCHMARK at ({_pos.x:0}, {_pos.z:0}), moved {_moved:0.0} m, turned {_turned:0} deg: " +
        $"{_onLabel} {msOn:0.00} ms median ({meanOn:0.00} mean, {P95(Ms[1]):0.0} p95, {n1} frames{what}), " +
        $"{_offLabel} {msOff:0.00} ms median ({meanOff:0.00} mean, {P95(Ms[0]):0.0} p95, {n0} frames); " +
        $"{_onLabel} minus {_offLabel}: {msOn - msOff:+0.00;-0.00} ms median, {meanOn - meanOff:+0.00;-0.00} ms mean, " +
        $"draw calls {Draw[1] / n1 - Draw[0] / n0:+0;-0} (of {Draw[0] / n0:0}), set pass {Pass[1] / n1 - Pass[0] / n0:+0;-0} (of {Pass[0] / n0:0}), " +
        $"triangles {(Tris[1] / n1 - Tris[0] / n0) / 1000:+0;-0}k; " +
        $"main camera render {renderOn:0.00} ms median {_onLabel}, {renderOff:0.00} {_offLabel} ({renderOn - renderOff:+0.00;-0.00})");
      if (MessageHud.instance != null)
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
          $"{_name} benchmark done: {_onLabel} {msOn:0.0} ms, {_offLabel} {msOff:0.0} ms");
    }
  }
}
