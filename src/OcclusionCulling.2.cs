/*
 * Hides building pieces that the camera's depth image shows behind nearer geometry. It does this
 * by switching their renderers to shadows-only or forcing them off, so shadows stay. Apply binds
 * the settings, checks the graphics device, the game's piece list and the embedded compute shader,
 * then hooks the camera's post-render. Frame handles the shortcuts, tracks camera jumps and speed,
 * and rebuilds the piece list and its bounds buffer once per ListSeconds. After the main camera
 * renders, Dispatch records a depth test on the GPU and asks for the results without waiting;
 * Arrived then hides pieces after several occluded results in a row and puts back any piece seen
 * again. Entries, the bounds buffer and the result buffer share one index per piece, so a result
 * from an older list is dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
namespace GapCloser.Fixes
{
    /// <summary>
    /// All state is static: one cache of piece entries, one set of GPU buffers and at most one
    /// readback in flight, shared by the per-frame, post-render and readback callbacks.
    /// </summary>
    internal static class OcclusionCulling
    {
        /// <summary>
        /// Off does nothing and LookOnly runs and logs the tests with hiding off. On also hides,
        /// and only in On do the shortcuts change the hiding.
        /// </summary>
        internal enum Mode { Off, LookOnly, On }
        private const string Name = "OcclusionCulling";
        private static ConfigEntry<Mode> _mode = null!;
        private static ConfigEntry<KeyboardShortcut> _key = null!;
        private static ConfigEntry<KeyboardShortcut> _benchKey = null!;
        private static ConfigEntry<bool> _logLines = null!;
        /// <summary>
        /// The _line fields sum per-frame figures between two log lines and are zeroed after each
        /// line, while _lastInView and _lastHiddenResults keep the counts of the latest applied
        /// test.
        /// </summary>
        private static float _nextLine;
        private static int _lineFrames;
        private static int _lastInView, _lastHiddenResults;
        private static double _lineMs, _lineMaxMs, _lineDraw, _lineSetPass, _lineRender;

        // --- settings ---
        private const string BundleResource = "GapCloser.gapcloser_occlusion";
        /// <summary>
        /// Passed to the depth test as the near distance for ignored occluders, and printed in
        /// metres in the start-up log.
        /// </summary>
        private const float IgnoreNear = 3f;
        /// <summary>
        /// Margin and MarginScale go to the depth test together; the start-up log reports them as a
        /// fixed margin plus a share of the distance.
        /// </summary>
        private const float Margin = 0.5f;
        private const float MarginScale = 0.02f;
        /// <summary>
        /// With MinInflate this sets the speed-based inflation that Dispatch passes to the test,
        /// the larger of MinInflate and speed times InflateSeconds.
        /// </summary>
        private const float InflateSeconds = 0.15f;
        private const float MinInflate = 0.25f;
        /// <summary>
        /// Consecutive occluded results needed before a piece is hidden; with at most one test
        /// every second frame, three results span at least five frames.
        /// </summary>
        private const int HideAfter = 3;
        /// <summary>
        /// Results sent more than this many frames ago are dropped unapplied.
        /// </summary>
        private const int MaxResultAge = 8;
        /// <summary>
        /// A result may hide only if the camera is still within these of the pose it was sent with;
        /// otherwise it can only put pieces back.
        /// </summary>
        private const float StaleMeters = 0.75f;
        private const float StaleDegrees = 8f;
        /// <summary>
        /// A move beyond either of these between two frames counts as a jump. Everything hidden
        /// comes back and hiding pauses for PauseSeconds.
        /// </summary>
        private const float JumpMeters = 5f;
        private const float JumpDegrees = 30f;
        private const float PauseSeconds = 0.5f;
        /// <summary>
        /// Seconds of game time between piece list rebuilds.
        /// </summary>
        private const float ListSeconds = 1f;
        /// <summary>
        /// Limit on new pieces read per rebuild, not per rendered frame. For example, 2000 new
        /// pieces need five rebuilds, about five seconds.
        /// </summary>
        private const int NewPiecesPerFrame = 400;
        /// <summary>
        /// The depth test runs on every second post-render of the main camera, unless a snapshot is
        /// waiting.
        /// </summary>
        private const int TestEveryFrames = 2;
        private const float StatSeconds = 30f;
        /// <summary>
        /// When the cache reaches this size while nothing is hidden, it is emptied down to the
        /// entries listed so far in the current rebuild.
        /// </summary>
        private const int MaxCached = 30000;
        private const float LineSeconds = 5f;
        private const int SnapshotLevelWidth = 200; // first level at most this wide

        /// <summary>
        /// Whether results may hide pieces now; it starts as mode On and changes through the
        /// shortcut or the benchmark.
        /// </summary>
        private static bool _hiding;
        /// <summary>
        /// Text of the latest summary, returned by Snapshot.
        /// </summary>
        private static string _lastSummary = "no test finished yet";
        /// <summary>
        /// Non-null only after the shader loaded. Frame, Snapshot and OnPostRender treat null as
        /// off, and a failed test sets it back to null.
        /// </summary>
        private static ComputeShader? _shader;
        private static OcclusionGpu? _gpu;
        private static CommandBuffer? _cmd;
        /// <summary>
        /// Bounds holds two Vector4 per piece (center, extents), while result and rect hold one per
        /// piece. All use a 16-byte stride and are indexed like Entries.
        /// </summary>
        private static ComputeBuffer? _bounds, _result, _rect;
        /// <summary>
        /// Accessor for the game's static piece list, bound by reflection in Apply.
        /// </summary>
        private static AccessTools.FieldRef<List<Piece>>? _allPieces;
        /// <summary>
        /// Number of pieces in the current list and bounds buffer; zero skips the test.
        /// </summary>
        private static int _count;
        /// <summary>
        /// Raised on each rebuild, it tags entries that were listed and tests that were sent, so a
        /// result from an older list is never applied to shifted indices.
        /// </summary>
        private static int _listVersion;
        private static int _frame;
        private static float _nextList;

        /// <summary>
        /// Binds all four settings before any check, then returns early with _shader left null in
        /// these cases: mode Off, a failed game check, a device other than DirectX 11 without the
        /// force setting, no compute or async readback, no piece list field, or a shader that fails
        /// to load.
        /// </summary>
        public static void Apply(Harmony harmony, ConfigFile config)
        {
            _mode = config.Bind("Fixes", Name, Mode.On,
                "Newer, still being tested. On takes building pieces the walls fully hide (by the camera's own depth image) out of the camera's view, their shadows stay. Checked on DirectX 11, other graphics APIs stay off unless ForceOnUntestedVersions. LookOnly tests and logs without hiding anything. Off turns it off.");
            _key = config.Bind("Fixes", "OcclusionCullingKey",
                new KeyboardShortcut(KeyCode.Home),
                "With OcclusionCulling = On: switches the hiding off and on while playing, to compare.");
            _benchKey = config.Bind("Fixes", "OcclusionCullingBenchmarkKey",
                new KeyboardShortcut(KeyCode.Home, KeyCode.LeftShift),
                "With OcclusionCulling = On: stand still and press it, the hiding switches on and off every 2 s for 20 s and the log gets the frame time, draw calls and triangles of both.");
            _logLines = config.Bind("Fixes", "OcclusionCullingLogLines", false,
                "For testing: a log line every 5 s while it runs (where, how many pieces are hidden, frame and render time, draw calls) and a summary of the depth tests every 30 s.");
            if (_mode.Value == Mode.Off || !Plugin.GameMatches(Name)) return;

            var device = SystemInfo.graphicsDeviceType;
            if (device != GraphicsDeviceType.Direct3D11)
            {
                if (!Plugin.ForceOnUntested)
                {
                    Plugin.Log.LogInfo($"{Name}: checked on DirectX 11 only, this game runs on {device}, off (ForceOnUntestedVersions turns it on)");
                    return;
                }

                Plugin.Log.LogWarning($"{Name}: checked on DirectX 11 only, this game runs on {device}, forced on by ForceOnUntestedVersions");
            }

            if (!SystemInfo.supportsComputeShaders || !SystemInfo.supportsAsyncGPUReadback)
            {
                Plugin.Log.LogWarning($"{Name}: this graphics device has no compute shaders or no async readback, off");
                return;
            }

            // The field must be static and exactly List<Piece>, because the accessor below is
            // typed that way.
            var field = AccessTools.Field(typeof(Piece), "s_allPieces");
            if (field == null || !field.IsStatic || field.FieldType != typeof(List<Piece>))
            {
                Plugin.Log.LogWarning($"{Name}: the game's piece list (Piece.s_allPieces) not found, off");
                return;
            }

            _allPieces = AccessTools.StaticFieldRefAccess<List<Piece>>(field);

            if (!LoadShader())
            {
                return;
            }

            // LookOnly keeps hiding off for the whole session, since the shortcuts act only in On.
            _hiding = _mode.Value == Mode.On;
            Benchmark.Start();
            // Fires after every camera renders; OnPostRender picks out the main camera.
            Camera.onPostRender += OnPostRender;
            Plugin.Log.LogInfo($"{Name}: {_mode.Value} on{(_mode.Value == Mode.On ? $", {_key.Value} switches the hiding" : ", hides nothing")} (ignores occluders nearer than {IgnoreNear} m, margin {Margin} m plus {MarginScale:P0} of the distance, hides after {HideAfter} hidden results in a row)");
        }

        /// <summary>
        /// Reads the embedded asset bundle, takes its compute shader and builds the GPU helper and
        /// command buffer; any failure is logged and returns false, so Apply stops there.
        /// </summary>
        private static bool LoadShader()
        {
            try
            {
                byte[] bytes;
                using (var stream = typeof(OcclusionCulling).Assembly.GetManifestResourceStream(BundleResource))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("embedded bundle missing");
                    }

                    bytes = new byte[stream.Length];
                    var done = 0;
                    // Stream.Read may return fewer bytes than asked, so it keeps reading until the
                    // array is full.
                    while (done < bytes.Length)
                    {
                        done += stream.Read(bytes, done, bytes.Length - done);
                    }
                }

                var bundle = AssetBundle.LoadFromMemory(bytes);
                if (bundle == null)
                {
                    throw new InvalidOperationException("bundle did not load");
                }

                _shader = bundle.LoadAsset<ComputeShader>("GapCloserHiZ");
                // Unloading with false frees the bundle itself but keeps the loaded shader alive.
                bundle.Unload(false);
                if (_shader == null)
                {
                    throw new InvalidOperationException("no GapCloserHiZ in the bundle");
                }

                _gpu = new OcclusionGpu(_shader);
                _cmd = new CommandBuffer { name = "GapCloser occlusion" };
                return true;
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning($"{Name}: the depth test shader could not load ({error.GetType().Name}: {error.Message}), off");
                return false;
            }
        }

        // Writes a snapshot of the next depth test that can be checked apart
        public static string Snapshot(string folder)
        {
            if (_shader == null)
            {
                return "occlusion depth test: off";
            }

            // Only stores the folder and takes a screenshot. The next main-camera post-render runs
            // a test even on a skipped frame, unless a readback is still pending, and
            // StartSnapshot writes the files once its readbacks arrive.
            Directory.CreateDirectory(folder);
            _snapshotFolder = folder;
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, "screenshot.png"));
            return $"occlusion depth test ({(_hiding ? "hiding" : "not hiding")}, {HiddenCount} hidden now), last {StatSeconds:0} s: {_lastSummary}";
        }

        /// <summary>
        /// Per-piece record. Bounds cover the renderers that were enabled and active when read,
        /// while Renderers also include inactive ones, which Hide treats the same. Changed[i] is 0
        /// when untouched, 1 when the renderer was set to shadows-only with its old mode in
        /// Modes[i], and 2 when rendering was forced off. Streak counts occluded results in a row,
        /// and SeenList is the list version it was last listed in.
        /// </summary>
        private sealed class Entry
        {
            public Piece Piece = null!;
            public Bounds Bounds;
            public Renderer[] Renderers = null!;
            public ShadowCastingMode[] Modes = null!;
            public byte[] Changed = null!;
            public bool Hidden;
            public int Streak;
            public int SeenList;
        }

        /// <summary>
        /// Everything one snapshot needs, taken when its test is sent. Waiting counts the three
        /// readbacks still due, and whichever arrives last writes the files.
        /// </summary>
        private sealed class Snap
        {
            public string Folder = null!;
            public List<Piece> Pieces = null!;
            public Matrix4x4 WorldToClip;
            public Matrix4x4 WorldToCamera;
            public string Camera = null!;
            public Vector4[]? Result;
            public Vector4[]? Rect;
            public float[]? Level;
            public int LevelIndex;
            public int LevelW;
            public int LevelH;
            public int Waiting;
        }

        /// <summary>
        /// Compares keys by reference and identity hash, so lookups use no equality the Piece type
        /// may override, and an entry for a destroyed piece can still be found and removed.
        /// </summary>
        private sealed class SameObject : IEqualityComparer<Piece>
        {
            public bool Equals(Piece a, Piece b) => ReferenceEquals(a, b);

            public int GetHashCode(Piece p) => RuntimeHelpers.GetHashCode(p);
        }

        // One rebuild of the list every second, in between only the camera moves
        private static readonly Dictionary<Piece, Entry> Cache = new Dictionary<Piece, Entry>(new SameObject());
        /// <summary>
        /// Pieces Read rejected; they are not read again until the cache is emptied.
        /// </summary>
        private static readonly HashSet<Piece> Skipped = new HashSet<Piece>(new SameObject());
        /// <summary>
        /// Entries listed in the latest rebuild, in the same order as the bounds and result
        /// buffers.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Holds center then extents for each entry; the Vector3 values widen to Vector4 with w =
        /// 0.
        /// </summary>
        private static readonly List<Vector4> BoundsData = new List<Vector4>();
        /// <summary>
        /// Scratch list, so Cache is not changed while it is being enumerated.
        /// </summary>
        private static readonly List<Piece> Stale = new List<Piece>();
        /// <summary>
        /// Counts hidden entries, not renderers; ShowAll resets it if it no longer matches the
        /// entries.
        /// </summary>
        public static int HiddenCount;
        private static Vector3 _lastPos;
        private static Quaternion _lastRot;
        /// <summary>
        /// Smoothed camera speed in metres per second, feeding the bounds inflation in Dispatch.
        /// </summary>
        private static float _speed;
        /// <summary>
        /// Game time until which results may not hide, set by a camera jump.
        /// </summary>
        private static float _pauseUntil;
        private static bool _haveLast;

        /// <summary>
        /// Does nothing until the shader has loaded; then handles the shortcuts, tracks camera
        /// motion, feeds the log line and rebuilds the list at most once per ListSeconds.
        /// </summary>
        internal static void Frame()
        {
            if (_shader == null)
            {
                return;
            }

            if (_mode.Value == Mode.On && !Typing())
            {
                // The benchmark shortcut is tested first, and the plain switch is ignored while a
                // benchmark runs.
                if (_benchKey.Value.IsDown())
                {
                    Benchmark.Begin(Name, "hiding on", "off", on => SetHiding(on), _hiding, () => HiddenCount, "hidden");
                }
                else if (_key.Value.IsDown() && !Benchmark.Running)
                {
                    Switch();
                }
            }

            var camera = Utils.GetMainCamera();
            if (camera != null)
            {
                var position = camera.transform.position;
                var rotation = camera.transform.rotation;
                if (_haveLast)
                {
                    var moved = Vector3.Distance(position, _lastPos);
                    var turned = Quaternion.Angle(rotation, _lastRot);
                    // A jump puts every hidden piece back at once and blocks hiding for
                    // PauseSeconds, so results measured from the old view cannot hide anything in
                    // the new one.
                    if (moved > JumpMeters || turned > JumpDegrees)
                    {
                        if (HiddenCount > 0)
                        {
                            ShowAll();
                        }

                        _pauseUntil = Time.time + PauseSeconds;
                        _jumps++;
                    }

                    // Frame time is clamped to 1 ms so the division stays finite. The speed then
                    // moves a fifth of the way to this frame's value: 0.1 m in 0.02 s is 5 m/s,
                    // which lifts a speed of 0 to 1 m/s.
                    var seconds = Mathf.Max(Time.unscaledDeltaTime, 0.001f);
                    _speed = Mathf.Lerp(_speed, moved / seconds, 0.2f);
                }
                // The baseline moves every frame, so a jump is the change between two consecutive
                // frames, never an accumulated drift.
                _lastPos = position;
                _lastRot = rotation;
                _haveLast = true;
            }

            Line();

            if (Time.time < _nextList)
            {
                return;
            }
            // The next time is set before the rebuild, so a rebuild that returns early still waits
            // a full period.
            _nextList = Time.time + ListSeconds;
            RebuildList();
        }

        /// <summary>
        /// True while the console, a focused chat or the menu is up; Frame ignores the shortcuts
        /// then so typed keys do not switch the hiding.
        /// </summary>
        internal static bool Typing()
        {
            return Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || Menu.IsVisible();
        }

        // Turns the hiding on or off in place, pieces already hidden get put back
        private static void Switch()
        {
            _hiding = !_hiding;
            if (!_hiding && HiddenCount > 0)
            {
                ShowAll();
            }

            // Streaks restart from zero, so occluded results counted before the switch do not
            // carry over into hiding.
            foreach (var entry in Entries)
            {
                entry.Streak = 0;
            }

            Plugin.Log.LogInfo($"{Name}: hiding switched {(_hiding ? "on" : "off")} at {DateTime.Now:HH:mm:ss}");
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, $"GapCloser occlusion culling {(_hiding ? "ON" : "OFF")}");
            }
        }

        // The benchmark uses these: a hiding pause has to put everything back without a message
        private static void SetHiding(bool on)
        {
            _hiding = on;
            if (!on && HiddenCount > 0)
            {
                ShowAll();
            }

            foreach (var entry in Entries)
            {
                entry.Streak = 0;
            }
        }

        // Reads only; Frame() moves the camera jump baseline
        private static void Line()
        {
            if (!_logLines.Value)
            {
                return;
            }

            // Frame and render time and the draw and set-pass counts come from Benchmark each
            // frame and are summed here.
            var ms = Benchmark.FrameMs;
            _lineRender += Benchmark.RenderMs;
            _lineFrames++;
            _lineMs += ms;
            if (ms > _lineMaxMs)
            {
                _lineMaxMs = ms;
            }
            _lineDraw += Benchmark.DrawCalls;
            _lineSetPass += Benchmark.SetPass;
            // Uses real time, so the log period holds while game time is paused or scaled.
            var now = Time.realtimeSinceStartup;
            if (now < _nextLine)
            {
                return;
            }
            _nextLine = now + LineSeconds;

            var player = Player.m_localPlayer;
            if (player != null && _lineFrames > 0)
            {
                var at = player.transform.position;
                Plugin.Log.LogInfo($"{Name} {LineSeconds:0} s: at ({at.x:0}, {at.z:0}) {(Benchmark.Running ? "benchmark" : _hiding ? "hiding" : "not hiding")}, {HiddenCount} hidden, "
                    + $"{_lastInView} in view, {_lastHiddenResults} behind walls; frame {_lineMs / _lineFrames:0.0} ms (max {_lineMaxMs:0}), render {_lineRender / _lineFrames:0.0} ms, draw calls {_lineDraw / _lineFrames:0}, set pass {_lineSetPass / _lineFrames:0}");
            }
            // The sums reset every period, even when no line was written because there is no local
            // player.
            _lineFrames = 0;
            _lineRender = _lineSetPass = _lineDraw = _lineMaxMs = _lineMs = 0;
        }

        /// <summary>
        /// Rebuilds Entries and BoundsData from the game's list, reading at most NewPiecesPerFrame
        /// unknown pieces. It then removes cache entries whose pieces were not listed and uploads
        /// the bounds.
        /// </summary>
        private static void RebuildList()
        {
            var pieces = _allPieces!();
            if (pieces == null)
            {
                return;
            }

            _listVersion++;
            Entries.Clear();
            BoundsData.Clear();

            var added = 0;
            foreach (var piece in pieces)
            {
                // Destroyed pieces compare equal to null here and are skipped, so their cache
                // entries go stale in the sweep below.
                if (piece == null)
                {
                    continue;
                }

                Entry? entry;
                if (!Cache.TryGetValue(piece, out entry))
                {
                    // Pieces over the per-rebuild limit are neither cached nor marked skipped, so
                    // a later rebuild tries them again.
                    if (Skipped.Contains(piece) || added >= NewPiecesPerFrame)
                    {
                        continue;
                    }

                    added++;
                    entry = Read(piece);
                    if (entry == null)
                    {
                        Skipped.Add(piece);
                        continue;
                    }

                    // Cleared only while nothing is hidden, so no hidden renderer loses the record
                    // needed to put it back.
                    // The entries listed so far keep theirs, since the tests can still hide them.
                    if (Cache.Count >= MaxCached && HiddenCount == 0)
                    {
                        Cache.Clear();
                        Skipped.Clear();
                        foreach (var listed in Entries)
                        {
                            Cache[listed.Piece] = listed;
                        }
                    }
                    Cache[piece] = entry;
                }

                // Marks the entry as listed in this version, so the stale sweep keeps it.
                entry.SeenList = _listVersion;
                Entries.Add(entry);
                BoundsData.Add(entry.Bounds.center);
                BoundsData.Add(entry.Bounds.extents);
            }

            // Pieces that went and are still hidden need to come back
            Stale.Clear();
            foreach (var pair in Cache)
            {
                if (pair.Value.SeenList != _listVersion)
                {
                    Stale.Add(pair.Key);
                }
            }
            foreach (var piece in Stale)
            {
                var entry = Cache[piece];
                if (entry.Hidden)
                {
                    Show(entry);
                }
                Cache.Remove(piece);
            }

            _count = Entries.Count;
            // With no pieces the buffers keep their old contents, and OnPostRender skips the test
            // because _count is zero.
            if (_count == 0)
            {
                return;
            }

            // Buffers only grow, with half again as many slots and at least 1024 pieces. For
            // example, 2000 pieces give 3000 result and rect slots and 6000 bounds slots, and all
            // three are replaced together so they stay the same size.
            if (_bounds == null || _bounds!.count < BoundsData.Count)
            {
                Release(ref _bounds);
                Release(ref _result);
                Release(ref _rect);

                var size = Math.Max(1024, _count * 3 / 2);
                _bounds = new ComputeBuffer(size * 2, 16);
                _result = new ComputeBuffer(size, 16);
                _rect = new ComputeBuffer(size, 16);
            }
            // Uploads only BoundsData.Count elements, and the test is handed _count, so slots
            // beyond it are not counted as pieces.
            _bounds.SetData(BoundsData);
        }

        /// <summary>
        /// Returns null for a piece without a valid ZNetView, one under a Rigidbody, one with a
        /// Door or any Animator, or one with no enabled, active mesh or skinned mesh renderer; such
        /// pieces end up in Skipped.
        /// </summary>
        private static Entry? Read(Piece piece)
        {
            var net = piece.GetComponent<ZNetView>();
            if (net == null || !net.IsValid())
            {
                return null;
            }

            if (piece.GetComponentInParent<Rigidbody>() != null)
            {
                return null;
            }

            // Inactive animators count too, because of the true argument.
            if (piece.GetComponent<Door>() != null || piece.GetComponentInChildren<Animator>(true) != null)
            {
                return null;
            }

            var renderers = new List<Renderer>();
            var bounds = new Bounds();
            var have = false;
            foreach (var renderer in piece.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers are collected; other renderer types on the
                // piece are left as they are.
                if (renderer is MeshRenderer == false && renderer is SkinnedMeshRenderer == false)
                {
                    continue;
                }

                renderers.Add(renderer);
                // Disabled or inactive renderers are still collected for hiding but add nothing to
                // the bounds.
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (!have)
                {
                    // The first renderer's bounds start the box, because encapsulating into a
                    // default Bounds would also take in the world origin.
                    bounds = renderer.bounds;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
                have = true;
            }
            if (!have)
            {
                return null;
            }

            return new Entry
            {
                Piece = piece,
                Bounds = bounds,
                Renderers = renderers.ToArray(),
                Modes = new ShadowCastingMode[renderers.Count],
                Changed = new byte[renderers.Count],
            };
        }

        /// <summary>
        /// Hides a piece renderer by renderer so its shadows remain. A shadow-casting renderer
        /// becomes shadows-only, and one that casts no shadow has rendering forced off. Renderers
        /// that are missing, already forced off or already shadows-only stay untouched with Changed
        /// at 0.
        /// </summary>
        private static void Hide(Entry entry)
        {
            for (var i = 0; i < entry.Renderers.Length; i++)
            {
                var renderer = entry.Renderers[i];
                if (renderer == null || renderer.forceRenderingOff)
                {
                    continue;
                }

                var mode = renderer.shadowCastingMode;
                if (mode == ShadowCastingMode.ShadowsOnly)
                {
                    continue; // already casting-only, leave it
                }

                if (mode == ShadowCastingMode.Off)
                {
                    renderer.forceRenderingOff = true;
                    entry.Changed[i] = 2;
                    continue;
                }

                entry.Modes[i] = mode;
                renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                entry.Changed[i] = 1;
            }

            // HiddenCount rises once per entry, even when no renderer was changed.
            entry.Hidden = true;
            HiddenCount++;
            _hides++;
            if (!_loggedHide)
            {
                _loggedHide = true;
                Plugin.Log.LogInfo($"{Name}: hid {entry.Piece.name} at {entry.Bounds.center} behind the walls, first time this session");
            }
        }

        /// <summary>
        /// Puts back only what Hide changed, and only while the renderer still shows that change,
        /// so a state set meanwhile by other code stays. Changed is cleared either way.
        /// </summary>
        private static void Show(Entry entry)
        {
            for (var i = 0; i < entry.Renderers.Length; i++)
            {
                var renderer = entry.Renderers[i];
                var changed = entry.Changed[i];
                entry.Changed[i] = 0;
                if (renderer == null || changed == 0)
                {
                    continue;
                }

                if (changed == 2 && renderer.forceRenderingOff)
                {
                    renderer.forceRenderingOff = false;
                }
                else if (changed == 1 && renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                {
                    renderer.shadowCastingMode = entry.Modes[i];
                }
            }

            entry.Hidden = false;
            entry.Streak = 0;
            HiddenCount--;
            _shows++;
        }

        // Put every hidden piece back, used when switching the hiding off and in case a count drifts
        private static void ShowAll()
        {
            // Walks Cache rather than Entries, so hidden pieces missing from the current list come
            // back too.
            foreach (var entry in Cache.Values)
            {
                if (entry.Hidden)
                {
                    Show(entry);
                }
            }

            foreach (var entry in Entries)
            {
                entry.Streak = 0;
            }

            if (HiddenCount != 0)
            {
                Plugin.Log.LogWarning($"{Name}: {HiddenCount} pieces counted hidden after putting everything back, count reset");
                HiddenCount = 0;
            }
        }

        // Stats
        private static int _tests, _testedSum, _inViewSum, _hiddenResultSum;
        /// <summary>
        /// Counters for the periodic summary, zeroed after each summary.
        /// </summary>
        private static int _hides, _shows, _jumps, _dropped, _staleTests;
        private static float _nextStat;
        /// <summary>
        /// Each flag limits its log message to once per session.
        /// </summary>
        private static bool _loggedSource, _loggedFirst, _loggedHide;
        private static readonly Stopwatch Watch = new Stopwatch();
        private static double _dispatchMs, _applyMs;

        /// <summary>
        /// Runs for every camera, but only the main camera with a non-empty list is tested. A
        /// waiting snapshot overrides the every-second-frame rule, though not a pending readback.
        /// </summary>
        private static void OnPostRender(Camera cam)
        {
            if (_shader == null || _count == 0 || cam != Utils.GetMainCamera())
            {
                return;
            }

            _frame++;
            if (_frame % TestEveryFrames != 0 && _snapshotFolder == null)
            {
                return;
            }
            if (_pending) // gets a frame older, dropped outright if that gets too old
            {
                return;
            }

            try
            {
                Watch.Restart();
                Dispatch(cam);
                _dispatchMs += Watch.Elapsed.TotalMilliseconds;
            }
            catch (Exception error)
            {
                // Any exception stops the feature for the session: the hook is removed, hidden
                // pieces are put back, and _shader becomes null so Frame and Snapshot go inert.
                Plugin.Log.LogWarning($"{Name}: the depth test failed and stops, everything put back ({error.GetType().Name}: {error.Message})");
                Camera.onPostRender -= OnPostRender;
                if (HiddenCount > 0)
                {
                    ShowAll();
                }
                _shader = null;
            }
        }

        private static void Dispatch(Camera cam)
        {
            // The depth texture is used when the camera asks for one or renders deferred;
            // otherwise the depth-normals texture is used.
            var onScreen = (cam.depthTextureMode & DepthTextureMode.Depth) != 0 || cam.actualRenderingPath == RenderingPath.DeferredShading;
            var src = Shader.GetGlobalTexture(onScreen ? "_CameraDepthTexture" : "_CameraDepthNormalsTexture");
            var srcName = onScreen ? "_CameraDepthTexture" : "_CameraDepthNormalsTexture";
            if (src == null) // the other kind before the game puts one on
            {
                // Tries the other texture name; if both are missing, the test is skipped after the
                // one-time log.
                onScreen = !onScreen;
                srcName = onScreen ? "_CameraDepthTexture" : "_CameraDepthNormalsTexture";
                src = Shader.GetGlobalTexture(srcName);
            }

            if (!_loggedSource)
            {
                _loggedSource = true;
                Plugin.Log.LogInfo($"{Name}: {CameraText(cam, srcName, src)}");
            }
            if (src == null)
            {
                return;
            }

            if (src!.width != _gpu!.SrcW || src.height != _gpu.SrcH || _gpu.Pyramid == null)
            {
                _gpu.Size(src.width, src.height); // start-up and camera changes
            }

            var near = cam.nearClipPlane;
            var far = cam.farClipPlane;
            var worldToCamera = cam.worldToCameraMatrix;
            var worldToClip = cam.projectionMatrix * worldToCamera;
            // Bounds inflation from the smoothed speed: standing still gives 0.25, and 10 m/s
            // gives 1.5.
            var margin = Mathf.Max(MinInflate, _speed * InflateSeconds);

            // The command buffer is reused, so it is cleared before each recording.
            _cmd!.Clear();
            _gpu.Record(_cmd, src, onScreen, OcclusionGpu.ZParams(near, far, SystemInfo.usesReversedZBuffer), near, far,
                IgnoreNear, worldToClip, worldToCamera, _bounds!, _count, Margin, MarginScale, margin, 0, _result!, _rect!);
            Graphics.ExecuteCommandBuffer(_cmd);

            // From here until Arrived, no new test is sent. The list version, frame and camera
            // pose are kept to judge the result when it comes back.
            _pending = true;
            _sentList = _listVersion;
            _sentFrame = Time.frameCount;
            _sentPos = cam.transform.position;
            _sentRot = cam.transform.rotation;
            // The count is captured for the callback, so Arrived can tell whether the list size
            // changed since sending.
            var count = _count;
            AsyncGPUReadback.Request(_result!, count * 16, 0, request => Arrived(request, count));

            // A waiting snapshot reads back these same results, plus the rectangles and one
            // pyramid level.
            if (_snapshotFolder != null)
            {
                StartSnapshot(cam, srcName, src, worldToClip, worldToCamera, count);
            }
        }

        /// <summary>
        /// Applies one readback to Entries by index, then updates the counters and, once per
        /// StatSeconds, the summary.
        /// </summary>
        private static void Arrived(AsyncGPUReadbackRequest request, int count)
        {
            _pending = false;
            if (request.hasError)
            {
                return; // the test is asked again next frame
            }

            // Dropped when the list was rebuilt, more than MaxResultAge frames went by, or the
            // count differs, since the indices would no longer match Entries.
            if (_sentList != _listVersion || Time.frameCount - _sentFrame > MaxResultAge || count != _count)
            {
                _dropped++;
                return;
            }

            Watch.Restart();
            NativeArray<Vector4> data = request.GetData<Vector4>();
            var cam = Utils.GetMainCamera();
            bool fresh =
                cam != null &&
                Vector3.Distance(cam.transform.position, _sentPos) <= StaleMeters &&
                Quaternion.Angle(cam.transform.rotation, _sentRot) <= StaleDegrees;
            // A stale result, or one during a jump pause, can still put pieces back; it only may
            // not hide them.
            bool hide = _hiding && fresh && Time.time >= _pauseUntil;
            if (!fresh)
                _staleTests++;
            int inView = 0, hiddenResults = 0;
            for (var i = 0; i < count && i < data.Length; i++)
            {
                var entry = Entries[i];
                // A value of 0 counts as in view and hidden by the walls, and 1 as in view. Any
                // other value counts as neither, but still resets the streak and shows the piece.
                var shown = (int)data[i].x;
                if (shown == 0)
                {
                    inView++;
                    hiddenResults++;
                    // While hiding is blocked, an occluded result neither grows nor resets the
                    // streak, so it resumes where it stopped.
                    if (hide)
                    {
                        // For example, three occluded results in a row take the streak to 3 and
                        // hide the piece, while a visible result in between starts it again from
                        // 0.
                        if (++entry.Streak >= HideAfter && !entry.Hidden)
                        {
                            Hide(entry);
                        }
                    }
                    continue;
                }

                if (shown == 1)
                {
                    inView++;
                }
                entry.Streak = 0;
                if (entry.Hidden)
                {
                    Show(entry);
                }
            }
            _applyMs += Watch.Elapsed.TotalMilliseconds;
            _lastInView = inView;
            _lastHiddenResults = hiddenResults;

            // Stats
            _tests++;
            _testedSum += count;
            _inViewSum += inView;
            _hiddenResultSum += hiddenResults;
            if (!_loggedFirst)
            {
                _loggedFirst = true;
                Plugin.Log.LogInfo($"{Name}: first depth test done: {count} pieces, in view {inView}, hidden by the walls {hiddenResults}, first time this session");
            }
            // Every StatSeconds the summary is rebuilt from integer averages and all counters
            // reset; it reaches the log only with OcclusionCullingLogLines on.
            if (Time.time >= _nextStat)
            {
                if (_tests > 0)
                {
                    _lastSummary = $"{_tests} tests, on average {_testedSum / _tests} pieces, in view {_inViewSum / _tests}, hidden by the walls {_hiddenResultSum / _tests}; "
                        + $"{HiddenCount} hidden now, {_hides} hides and {_shows} shows, {_jumps} camera jumps, {_staleTests} tests too old to hide by, {_dropped} dropped; "
                        + $"cpu {_dispatchMs / _tests:0.000} ms to send and {_applyMs / _tests:0.000} ms to apply a test";
                    if (_logLines.Value)
                    {
                        Plugin.Log.LogInfo($"{Name}: {(_hiding ? "hiding" : _mode.Value == Mode.On ? "hiding switched off" : "look only")}, {_lastSummary}");
                    }
                }
                _nextStat = Time.time + StatSeconds;
                _tests = _testedSum = _inViewSum = _hiddenResultSum = 0;
                _hides = _shows = _jumps = _dropped = _staleTests = 0;
                _dispatchMs = _applyMs = 0;
            }
        }

        // Reads back the results, the rectangles and one pyramid level for the snapshot
        private static void StartSnapshot(Camera cam, string srcName, Texture src, Matrix4x4 worldToClip, Matrix4x4 worldToCamera, int count)
        {
            var pieces = new List<Piece>(count);
            for (var i = 0; i < count; i++)
            {
                pieces.Add(Entries[i].Piece);
            }
            var snap = new Snap
            {
                Folder = _snapshotFolder!,
                Pieces = pieces,
                WorldToClip = worldToClip,
                WorldToCamera = worldToCamera,
                Camera = CameraText(cam, srcName, src) + $", hiding {_hiding}, hidden now {HiddenCount}",
                Waiting = 3,
            };
            // Cleared at once, so one request gives exactly one snapshot.
            _snapshotFolder = null;

            // Picks the first pyramid level no wider than SnapshotLevelWidth, or the last level if
            // none is. With widths 1920, 960, 480, 240 and 120 it stops at level 4, which is 120
            // wide.
            var level = 0;
            while (level < _gpu!.Levels - 1 && _gpu.LevelInfo[level].y > SnapshotLevelWidth)
            {
                level++;
            }
            snap.LevelIndex = level;
            snap.LevelW = (int)_gpu.LevelInfo[level].y;
            snap.LevelH = (int)_gpu.LevelInfo[level].z;

            // Each readback calls Done even on error, so Waiting counts down and the files are
            // written with whatever did arrive.
            AsyncGPUReadback.Request(_result!, count * 16, 0, request =>
            {
                if (!request.hasError)
                {
                    snap.Result = request.GetData<Vector4>().ToArray();
                }
                Done(snap);
            });
            AsyncGPUReadback.Request(_rect!, count * 16, 0, request =>
            {
                if (!request.hasError)
                {
                    snap.Rect = request.GetData<Vector4>().ToArray();
                }
                Done(snap);
            });
            // LevelInfo.x is used as the level's start in floats, so both the offset and the size
            // are given in bytes at four per float.
            AsyncGPUReadback.Request(_gpu.Pyramid!, snap.LevelW * snap.LevelH * 4, (int)_gpu.LevelInfo[level].x * 4, request =>
            {
                if (!request.hasError)
                {
                    snap.Level = request.GetData<float>().ToArray();
                }
                Done(snap);
            });
        }

        /// <summary>
        /// Once the last of the three readbacks is in, writes camera.txt, pieces.csv and the raw
        /// level. Missing results or rectangles are written as zeros, and a missing level file is
        /// left out.
        /// </summary>
        private static void Done(Snap snap)
        {
            if (--snap.Waiting > 0)
            {
                return;
            }

            try
            {
                File.WriteAllText(Path.Combine(snap.Folder, "camera.txt"),
                    snap.Camera + "\nworld to clip\n" + snap.WorldToClip + "\nworld to camera\n" + snap.WorldToCamera +
                    $"\nlevel 0 size {_gpu!.LevelInfo[0].y} x {_gpu.LevelInfo[0].z}, snapshot level {snap.LevelIndex} size {snap.LevelW} x {snap.LevelH}\n");

                var sb = new StringBuilder("index,name,x,y,z,state0,near,occ0,level0,x0,y0,x1,y1,hidden\n");
                for (var i = 0; i < snap.Pieces.Count; i++)
                {
                    var piece = snap.Pieces[i];
                    var position = piece != null ? piece.transform.position : Vector3.zero;
                    var res = snap.Result != null ? snap.Result[i] : Vector4.zero;
                    var r = snap.Rect != null ? snap.Rect[i] : Vector4.zero;
                    // Hidden is read from the cache when the file is written, which can be frames
                    // after the test ran.
                    bool hidden = piece != null && Cache.TryGetValue(piece, out var entry) && entry.Hidden;
                    // Invariant formatting keeps the decimal point a dot in any culture, so commas
                    // only ever separate columns.
                    sb.Append(FormattableString.Invariant($"{i},{(piece != null ? piece.name : "gone")},{position.x:0.00},{position.y:0.00},{position.z:0.00},{(int)res.x},{res.y:0.00},{res.z:0.00},{(int)res.w},{r.x:0.0},{r.y:0.0},{r.z:0.0},{r.w:0.0},{(hidden ? 1 : 0)}\n"));
                }
                File.WriteAllText(Path.Combine(snap.Folder, "pieces.csv"), sb.ToString());

                if (snap.Level != null)
                {
                    var bytes = new byte[snap.Level.Length * 4];
                    // Copies the floats byte for byte, in machine byte order, into the .f32 file.
                    Buffer.BlockCopy(snap.Level, 0, bytes, 0, bytes.Length);
                    File.WriteAllBytes(Path.Combine(snap.Folder, $"pyramid_level{snap.LevelIndex}_{snap.LevelW}x{snap.LevelH}.f32"), bytes);
                }
                Plugin.Log.LogInfo($"{Name}: snapshot written to {snap.Folder}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Name}: snapshot not written ({e.GetType().Name}: {e.Message})");
            }
        }

        /// <summary>
        /// One-line description of the depth source and camera, used by the one-time log and
        /// camera.txt.
        /// </summary>
        private static string CameraText(Camera cam, string srcName, Texture? src) =>
            $"depth from {srcName} {(src != null ? $"{src.width}x{src.height} {src.graphicsFormat}" : "missing")}, render path {cam.actualRenderingPath}, "
            + $"depth modes {cam.depthTextureMode}, reversed z {SystemInfo.usesReversedZBuffer}, screen {cam.pixelWidth}x{cam.pixelHeight}, "
            + $"render target {(cam.targetTexture != null ? $"{cam.targetTexture.width}x{cam.targetTexture.height}" : "none")}, msaa {cam.allowMSAA}, "
            + $"fov {cam.fieldOfView:0.#}, near {cam.nearClipPlane:0.###}, far {cam.farClipPlane:0}, position {cam.transform.position}, graphics {SystemInfo.graphicsDeviceType}";

        /// <summary>
        /// Releases the GPU buffer if there is one and clears the field, so a later rebuild sees it
        /// as absent.
        /// </summary>
        private static void Release(ref ComputeBuffer? buffer)
        {
            buffer?.Release();
            buffer = null;
        }

        // Results go to the frame that was drawn when they ran, the camera is checked before they are applied
        private static int _sentList, _sentFrame;
        private static Vector3 _sentPos;
        private static Quaternion _sentRot;
        /// <summary>
        /// True from sending a test until its readback callback runs; OnPostRender sends nothing
        /// meanwhile.
        /// </summary>
        private static bool _pending;

        /// <summary>
        /// Folder set by Snapshot, or null when no snapshot is waiting.
        /// </summary>
        private static string? _snapshotFolder;
    }
}
