/*
 * Runs a chain of A/B benchmarks from one keyboard shortcut, with Frame polled every frame and
 * doing nothing until Apply has bound the key. A press builds the step list in Begin. Begin also
 * saves each part's on/off state and the hiding flag. Next starts the steps in order, and a step
 * that cannot start is recorded as left out. While Benchmark.Running is true, Frame waits; after a
 * run ends, it waits one more real second before the next step. A second press only marks the run
 * to stop after the current benchmark. End restores the saved states and records a one-line
 * summary.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GapCloser.Fixes
{
    internal static class BenchmarkAll
    {
        private const string Name = "Benchmarks";
        /// <summary>
        /// Real seconds between the end of one benchmark and the next step; it uses
        /// realtimeSinceStartup, so game time scale does not stretch it.
        /// </summary>
        private const float GapSeconds = 1f;
        private static ConfigEntry<KeyboardShortcut> _key;
        private static bool _running;
        private static bool _stopAfter;
        private static bool _savedHiding;
        /// <summary>
        /// Index into Steps of the current step; Begin sets it to -1 so the first ++ in Next lands
        /// on 0.
        /// </summary>
        private static int _step;
        private static float _nextAt;

        /// <summary>
        /// One switchable feature: whether it can run here, and a getter and setter for its on
        /// state.
        /// </summary>
        private sealed class Part
        {
            public string Label;
            public Func<bool> Available;
            public Func<bool> Get;
            public Action<bool> Set;
        }

        /// <summary>
        /// Saved uses the same indexes, so Saved[i] always belongs to Parts[i].
        /// </summary>
        private static readonly Part[] Parts = new[]
        {
            new Part { Label = "camera hiding", Available = () => OcclusionCulling.CameraPartAvailable,
                Get = () => OcclusionCulling.CameraPart, Set = OcclusionCulling.SetCameraPart },
            new Part { Label = "sun shadows", Available = () => OcclusionCulling.SunPartAvailable,
                Get = () => OcclusionCulling.SunPart, Set = OcclusionCulling.SetSunPart },
            new Part { Label = "hidden lights", Available = () => HiddenLights.PartAvailable,
                Get = () => HiddenLights.PartOn, Set = HiddenLights.SetPart },
            new Part { Label = "merged areas", Available = () => PieceBatching.PartAvailable,
                Get = () => PieceBatching.PartOn, Set = PieceBatching.SetPart }
        };

        private sealed class Step
        {
            public string Label;
            public Func<bool> Start;
        }

        private static readonly List<Step> Steps = new List<Step>();
        /// <summary>
        /// Parts found available at Begin; a benchmark step switches only these, so unavailable
        /// parts keep their state through the run.
        /// </summary>
        private static readonly List<Part> Here = new List<Part>();
        private static readonly bool[] Saved = new bool[Parts.Length];
        private static readonly List<string> Ran = new List<string>();
        private static readonly List<string> LeftOut = new List<string>();

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            _key = config.Bind("9 - Debug", "BenchmarkKey",
                new KeyboardShortcut(KeyCode.End, KeyCode.LeftShift),
                "Stand still and press it: GapCloser's parts are measured against all of them off, a few minutes, the results in the log and in BepInEx/GapCloser_benchmarks.txt. Press again to stop.");
            Benchmark.Start();
            Plugin.Log.LogInfo($"{Name}: {_key.Value} runs every benchmark one after another");
        }

        internal static void Frame()
        {
            if (_key == null) return;
            // A press while OcclusionCulling.Typing() is true does not count, so typing the key
            // combination into a text field neither starts nor stops a run.
            bool pressed = _key.Value.IsDown() && !OcclusionCulling.Typing();

            if (!_running)
            {
                // A press is ignored while any other benchmark is running.
                if (pressed && !Benchmark.Running) Begin();
                return;
            }

            // The running benchmark is not cut short; _stopAfter only takes effect once it has
            // finished and the gap has passed.
            if (pressed && !_stopAfter)
            {
                _stopAfter = true;
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        "GapCloser benchmarks: stopping after this one", 0, null, false, true);
            }

            if (Benchmark.Running)
            {
                // Pushed forward on every frame of a running benchmark, so the one-second gap
                // counts from the frame it finished.
                _nextAt = Time.realtimeSinceStartup + GapSeconds;
                return;
            }
            if (Time.realtimeSinceStartup < _nextAt) return;

            if (_stopAfter) End("stopped");
            else Next();
        }

        private static void Begin()
        {
            Here.Clear();
            for (int i = 0; i < Parts.Length; i++)
            {
                // The state is saved for every part, available or not, so Restore can put each one
                // back.
                Saved[i] = Parts[i].Get();
                if (Parts[i].Available()) Here.Add(Parts[i]);
            }
            _savedHiding = OcclusionCulling.Hiding;
            Steps.Clear();
            if (Here.Count > 0)
            {
                // everything together first, then each part alone
                Steps.Add(new Step { Label = "everything", Start = () => PartsRun("everything", Here) });
                // With a single available part, its "alone" step would repeat "everything", so
                // none is added; with three parts there are 4 steps.
                if (Here.Count > 1)
                    foreach (Part part in Here)
                    {
                        // Each step's closure gets its own one-part list, and a foreach variable
                        // is fresh per iteration, so every step keeps its own part.
                        List<Part> alone = new List<Part> { part };
                        Steps.Add(new Step { Label = part.Label + " alone",
                            Start = () => PartsRun(part.Label + " alone", alone) });
                    }
            }
            Ran.Clear();
            LeftOut.Clear();
            _running = true;
            _stopAfter = false;
            _step = -1;
            Plugin.Log.LogInfo($"{Name}: run started at {DateTime.Now:HH:mm:ss}, {Steps.Count} steps, parts here: {(Here.Count > 0 ? string.Join(", ", Here.ConvertAll(p => p.Label)) : "none")}");
            Next();
        }

        private static bool PartsRun(string label, List<Part> chosen)
        {
            // Hiding is forced on for the run; Restore puts back the value saved in Begin.
            OcclusionCulling.SetHidingForRun(true);
            // On the "on" side, the chosen parts are switched on and every other part in Here off.
            // On the "baseline" side, all of Here is off, so each step is measured against
            // everything off. The bool returned tells Next whether the benchmark started.
            return Benchmark.Begin("Benchmark " + label, "on", "baseline", on =>
            {
                foreach (Part part in Here) part.Set(on && chosen.Contains(part));
            }, true);
        }

        private static void Next()
        {
            // This loop starts the first remaining step that returns true and then waits for
            // Frame. Steps whose Start returns false go to LeftOut. When no step is left, the run
            // ends as done.
            while (++_step < Steps.Count)
            {
                Step step = Steps[_step];
                // For example, "2 of 4: sun shadows alone", for the second step of a run with
                // three available parts.
                Benchmark.StepText = $"{_step + 1} of {Steps.Count}: {step.Label}";
                if (step.Start()) { Ran.Add(step.Label); return; }
                LeftOut.Add(step.Label);
            }
            End(null);
        }

        private static void Restore()
        {
            for (int i = 0; i < Parts.Length; i++)
                if (Parts[i].Get() != Saved[i]) Parts[i].Set(Saved[i]);
            OcclusionCulling.SetHidingForRun(_savedHiding);
        }

        private static void End(string reason)
        {
            // States are restored before the summary is written, on both the stopped and the done
            // path.
            Restore();
            _running = false;
            Benchmark.StepText = null;
            // A null reason means every step was tried, and it is written as "done"; Frame passes
            // "stopped" after a second press.
            Benchmark.Record("Benchmarks: run " + (reason ?? "done") + ", ran " + (Ran.Count > 0 ? string.Join(", ", Ran) : "nothing")
                + (LeftOut.Count > 0 ? ", left out here: " + string.Join(", ", LeftOut) : ""));
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    reason == null ? $"GapCloser benchmarks: all {Ran.Count} done, results in GapCloser_benchmarks.txt"
                                   : "GapCloser benchmarks stopped after " + Ran.Count, 0, null, false, true);
        }
    }
}
