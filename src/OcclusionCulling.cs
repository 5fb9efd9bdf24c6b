using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace GapCloser.Fixes
{
    internal static class OcclusionCulling
    {
        internal enum Mode
        {
            Off,
            LookOnly,
            On
        }

        private const string Name = "OcclusionCulling";
        private const string BundleResource = "GapCloser.gapcloser_occlusion";
        private const float IgnoreNear = 3f; // occluders nearer than this are ignored
        private const float Margin = 0.5f;
        private const float MarginScale = 0.02f; // of the distance, on top of the margin
        private const float InflateSeconds = 0.15f; // of camera movement the bounds grow by
        private const float MinInflate = 0.25f;
        private const int NotBuildingSample = 6;
        private const int HideAfter = 3;
        private const int MaxResultAge = 8; // frames
        private const float StaleMeters = 0.75f;
        private const float StaleDegrees = 8f;
        internal const float JumpMeters = 5f;
        internal const float JumpDegrees = 30f;
        private const float PauseSeconds = 0.5f;
        private const float ListSeconds = 1f;
        private const float ReadBudgetMs = 1f;
        private const int MinNewPieces = 20;
        private const int TestEveryFrames = 2;
        private const float StatSeconds = 30f;
        private const int MaxCached = 30000;
        private const float LineSeconds = 5f;
        private const int SnapshotLevelWidth = 200; // texels: the snapshot takes the first pyramid level no wider than this
        private const float LitMargin = 0.5f;

        // What was taken of a renderer.
        private const byte Untouched = 0;
        /// <summary>
        /// Camera part codes go in Changed and sun part codes in SunChanged, so each part only
        /// undoes its own changes.
        /// </summary>
        private const byte Shadows = 1; // shadows only
        private const byte Force = 2; // forceRenderingOff
        private const byte SunOff = 3; // its shadow off
        private const byte SunForce = 4; // forceRenderingOff, by the sun part

        private static ConfigEntry<Mode> _mode;
        private static ConfigEntry<KeyboardShortcut> _key;
        private static ConfigEntry<KeyboardShortcut> _benchKey;
        private static ConfigEntry<bool> _logLines;
        internal static bool HidingAvailable => _shader != null && _mode.Value == Mode.On;
        /// <summary>
        /// False during the pause after a camera jump, even with hiding on.
        /// </summary>
        internal static bool HidingNow => _shader != null && _hiding && Time.time >= _pauseUntil;
        internal static void TrackedRenderers(List<Renderer> all, List<Renderer> hidden)
        {
            all.Clear();
            hidden.Clear();
            foreach (Entry entry in Entries)
            {
                for (int i = 0; i < entry.Renderers.Length; i++)
                {
                    all.Add(entry.Renderers[i]);
                    // Only renderers turned ShadowsOnly count as hidden here; forced-off ones are
                    // left out.
                    if (entry.Hidden && entry.Changed[i] == Shadows) hidden.Add(entry.Renderers[i]);
                }
            }
        }

        // LookOnly does everything except hiding, for checking the numbers.
        private static bool _hiding;
        private static ComputeShader _shader;
        private static OcclusionGpu _gpu;
        private static CommandBuffer _cmd;
        private static ComputeBuffer _bounds;
        private static ComputeBuffer _result;
        private static ComputeBuffer _rect; // the screen rectangle each bounds came out as
        private static AccessTools.FieldRef<List<Piece>> _allPieces;
        private static int _lightVersion; // changes when the set of shadow casting lights changes
        private static int _count;
        private static int _listVersion;
        private static int _frame;
        private static float _nextList;
        private static bool _backlog; // new pieces still to read, group by group
        public static int HiddenCount;
        private static Vector3 _lastPos;
        private static Quaternion _lastRot;
        private static float _speed;
        private static float _pauseUntil;
        private static bool _haveLast;
        private static bool _pending;
        private static int _sentList;
        private static int _sentFrame;
        private static Vector3 _sentPos;
        private static Quaternion _sentRot;
        private static double _dispatchMs;
        private static double _applyMs;
        private static int _tests;
        private static int _testedSum;
        private static int _inViewSum;
        private static int _hiddenResultSum;
        private static int _hides;
        private static int _shows;
        private static int _jumps;
        private static int _dropped;
        private static int _staleTests;
        private static float _nextStat;
        private static bool _loggedSource;
        private static bool _loggedFirst;
        private static bool _loggedHide;
        private static string _snapshotFolder;
        private static int _notBuilding;
        private static bool _loggedNotBuilding;
        // The sun part: a piece the sun does not see casts no shadow.
        public static int SunHiddenCount;
        private static int _sunHides;
        private static int _sunShows;
        private static int _sunTests;
        private static bool _loggedSunFirst;
        private static bool _loggedSunHide;
        private static readonly List<string> NotBuildingNames = new List<string>();

        // One per piece: its renderers, its bounds and what was taken of them.
        private sealed class Entry
        {
            public Piece Piece;
            public Bounds Bounds;
            public Renderer[] Renderers;
            public ShadowCastingMode[] Modes;
            public byte[] Changed; // 0 untouched, 1 shadows only, 2 forceRenderingOff
            public bool Hidden;
            public int Streak;
            public int SeenList;
            public bool SunHidden; // out of the sun's view, forced or shadows off
            public int SunStreak;
            public ShadowCastingMode[] SunModes;
            public byte[] SunChanged;
            public bool Batched; // in the merger's static batch: left alone
            /// <summary>
            /// -1 never equals _lightVersion, which starts at 0 and only grows, so the first Lit
            /// call always computes.
            /// </summary>
            public int LitVersion = -1;
            public bool Lit;
            public bool Gone;
        }

        // What a snapshot waits for: the result, the rectangles and one pyramid level.
        private sealed class Snap
        {
            public string Folder;
            public List<Piece> Pieces;
            public List<Entry> Items;
            public Matrix4x4 WorldToClip;
            public Matrix4x4 WorldToCamera;
            public string Camera;
            public Vector4[] Result;
            public Vector4[] Rect;
            public float[] Level;
            public int LevelIndex;
            public int LevelW;
            public int LevelH;
            public int Waiting;
        }

        private sealed class SameObject : IEqualityComparer<Piece>
        {
            /// <summary>
            /// Keys by reference identity rather than Unity's overloaded equality, so a destroyed
            /// piece can still be found and removed.
            /// </summary>
            public bool Equals(Piece a, Piece b) => ReferenceEquals(a, b);
            public int GetHashCode(Piece p) => RuntimeHelpers.GetHashCode(p);
        }

        private sealed class SameRenderer : IEqualityComparer<Renderer>
        {
            public bool Equals(Renderer a, Renderer b) => ReferenceEquals(a, b);
            public int GetHashCode(Renderer r) => RuntimeHelpers.GetHashCode(r);
        }

        private static readonly Dictionary<Piece, Entry> Cache = new Dictionary<Piece, Entry>(new SameObject());

        // Static-batched meshes by renderer, added by the merger: they have no Piece of their own.
        private static readonly Dictionary<Renderer, Entry> BatchCache = new Dictionary<Renderer, Entry>(new SameRenderer());
        private static readonly List<Renderer> DeadBatches = new List<Renderer>();
        private static readonly List<Light> LocalLights = new List<Light>();
        private static readonly List<Vector4> ShadowLights = new List<Vector4>(); // xyz position, w range: what counts as lit, the last read
        private static readonly List<Vector4> LightsNow = new List<Vector4>();
        private static readonly HashSet<Piece> Skipped = new HashSet<Piece>(new SameObject()); // read and left out, emptied with the cache
        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly List<Vector4> BoundsData = new List<Vector4>();
        private static readonly List<Piece> Stale = new List<Piece>(); // gone pieces, dropped off every list

        private static readonly Stopwatch ReadWatch = new Stopwatch();
        private static readonly Stopwatch Watch = new Stopwatch();
        private static string _lastSummary = "no test finished yet"; // what the snapshot file shows
        // The log line: averages over the interval and the worst frame.
        private static float _nextLine;
        private static int _lineFrames;
        private static int _lastInView;
        private static int _lastHiddenResults;
        private static double _lineMs;
        private static double _lineMaxMs;
        private static double _lineDraw;
        private static double _lineSetPass;
        private static double _lineRender;

        internal static bool Hiding => _hiding;

        // The parts. The camera part is the depth test against the view, the sun part
        // the test against the sun's shadow map.
        internal static bool CameraPartAvailable => _shader != null && _mode.Value == Mode.On;
        internal static bool SunPartAvailable => CameraPartAvailable && SunShadows.Ready;
        private static bool _cameraPart = true;
        private static bool _sunPart = true;
        internal static bool CameraPart => _cameraPart;
        internal static bool SunPart => _sunPart;

        // Puts every hide back before the part stops hiding.
        internal static void SetCameraPart(bool on)
        {
            _cameraPart = on;
            // What the part hid goes back now, because with the part off the results no longer
            // show anything. Streaks restart, so turning the part back on needs HideAfter new
            // results before anything hides.
            if (!on && HiddenCount > 0) ShowAll();
            foreach (Entry entry in Entries) entry.Streak = 0;
        }

        internal static void SetSunPart(bool on)
        {
            _sunPart = on;
            if (!on && SunHiddenCount > 0) SunShowAll();
            foreach (Entry entry in Entries) entry.SunStreak = 0;
        }

        internal static void SetHidingForRun(bool on)
        {
            if (_shader != null && _hiding != on) SetHiding(on);
        }
        public static void Apply(Harmony harmony, ConfigFile config)
        {
            _mode = config.Bind("3 - Fixes", Name, Mode.On,
                "Building pieces the walls fully hide are not drawn, their shadows stay. On, LookOnly (logs only) or Off. Checked on DirectX 11.");
            _key = config.Bind("9 - Debug", "OcclusionCullingKey", new KeyboardShortcut(KeyCode.Home),
                "Switches occlusion culling while playing, to compare.");
            _benchKey = config.Bind("9 - Debug", "OcclusionCullingBenchmarkKey",
                new KeyboardShortcut(KeyCode.Home, KeyCode.LeftShift),
                "Stand still and press it: 20 s of occlusion culling on and off, the result in the log.");
            _logLines = config.Bind("9 - Debug", "OcclusionCullingLogLines", false,
                "A log line every 5 s while occlusion culling runs.");
            if (_mode.Value == Mode.Off || !Plugin.GameMatches(Name)) return;
            GraphicsDeviceType device = SystemInfo.graphicsDeviceType;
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
            FieldInfo field = AccessTools.Field(typeof(Piece), "s_allPieces");
            // The list is read through reflection. Without a static List<Piece> of that name the
            // feature stays off.
            if (field == null || !field.IsStatic || field.FieldType != typeof(List<Piece>))
            {
                Plugin.Log.LogWarning($"{Name}: the game's piece list (Piece.s_allPieces) not found, off");
                return;
            }
            _allPieces = AccessTools.StaticFieldRefAccess<List<Piece>>(field);
            if (!LoadShader()) return;
            _hiding = _mode.Value == Mode.On;
            Benchmark.Start();
            Camera.onPreCull += OnPreCull;
            Camera.onPostRender += OnPostRender;
            Plugin.Log.LogInfo($"{Name}: {_mode.Value} on{(_mode.Value == Mode.On ? $", {_key.Value} switches the hiding" : ", hides nothing")} (ignores occluders nearer than {IgnoreNear} m, margin {Margin} m plus {MarginScale:P0} of the distance, hides after {HideAfter} hidden results in a row)");
        }

        private static bool LoadShader()
        {
            try
            {
                byte[] bytes;
                using (Stream stream = typeof(OcclusionCulling).Assembly.GetManifestResourceStream(BundleResource))
                {
                    if (stream == null) throw new InvalidOperationException("embedded bundle missing");
                    bytes = new byte[stream.Length];
                    int read = 0;
                    while (read < bytes.Length) read += stream.Read(bytes, read, bytes.Length - read);
                }
                AssetBundle bundle = AssetBundle.LoadFromMemory(bytes);
                if (bundle == null) throw new InvalidOperationException("bundle did not load");
                _shader = bundle.LoadAsset<ComputeShader>("GapCloserHiZ");
                ComputeShader shadowMain = bundle.LoadAsset<ComputeShader>("GapCloserShadow");
                Shader shadowShader = bundle.LoadAsset<Shader>("GapCloserShadowMatrices");
                bundle.Unload(false); // the loaded shaders stay, only the bundle goes
                SunShadows.Init(shadowMain, shadowShader);
                if (_shader == null) throw new InvalidOperationException("no GapCloserHiZ in the bundle");
                _gpu = new OcclusionGpu(_shader);
                _cmd = new CommandBuffer { name = "GapCloser occlusion" };
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"{Name}: the depth test shader could not load ({exception.GetType().Name}: {exception.Message}), off");
                return false;
            }
        }

        // Takes a screenshot now and has the next test write its data into the folder.
        public static string Snapshot(string folder)
        {
            if (_shader == null) return "occlusion depth test: off";
            Directory.CreateDirectory(folder);
            _snapshotFolder = folder;
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, "screenshot.png"));
            return $"occlusion depth test ({(_hiding ? "hiding" : "not hiding")}, {HiddenCount} hidden now), last {StatSeconds:0} s: {_lastSummary}";
        }

        // Called every frame: keys, camera jumps, the log line and the piece list once a second.
        internal static void Frame()
        {
            if (_shader == null) return;
            SunShadows.Frame();
            bool sunOn = HidingNow && _sunPart;
            if (!sunOn)
            {
                // Not hiding now or the sun part off: every shadow taken goes back.
                if (SunHiddenCount > 0) SunShowAll();
            }
            // While the merger has its pieces turned off, everything is put back, and Arrived and
            // SunResults hide nothing.
            if (OtherMerger.PiecesOff)
            {
                if (HiddenCount > 0 || SunHiddenCount > 0) RestoreAll();
            }
            // Keys count only in On mode and outside text input. The else means one press does one
            // thing, never both a benchmark and a switch.
            if (_mode.Value == Mode.On && !Typing())
            {
                if (_benchKey.Value.IsDown()) StartBenchmark();
                else if (_key.Value.IsDown() && !Benchmark.Running) Switch();
            }
            // A camera jump puts everything back and pauses the hiding a moment.
            Camera cam = Utils.GetMainCamera();
            if (cam != null)
            {
                Vector3 p = cam.transform.position;
                Quaternion r = cam.transform.rotation;
                if (_haveLast)
                {
                    float move = Vector3.Distance(p, _lastPos);
                    float turn = Quaternion.Angle(r, _lastRot);
                    if (move > JumpMeters || turn > JumpDegrees)
                    {
                        // Only the camera part is put back here. The sun part follows on the next
                        // frame: HidingNow is false during the pause, and the check at the top of
                        // Frame then calls SunShowAll.
                        if (HiddenCount > 0) ShowAll();
                        _pauseUntil = Time.time + PauseSeconds;
                        _jumps++;
                    }
                    // dt is floored at 1 ms so a zero frame time cannot divide by zero. The speed
                    // is a running average taking a fifth of each new value. A jump's distance
                    // enters it too, so the bounds stay inflated for some frames after a jump.
                    float dt = Mathf.Max(Time.unscaledDeltaTime, 0.001f);
                    _speed = Mathf.Lerp(_speed, move / dt, 0.2f);
                }
                _lastPos = p;
                _lastRot = r;
                _haveLast = true;
            }
            Line();
            // Between the once-a-second rebuilds, only the backlog of new pieces is read, within
            // its budget.
            if (Time.time < _nextList)
            {
                if (_backlog) ReadNew(_allPieces());
                return;
            }
            _nextList = Time.time + ListSeconds;
            RebuildList();
        }

        // Reads pieces not in the cache yet: at least MinNewPieces, then until ReadBudgetMs is spent; the rest waits.
        private static void ReadNew(List<Piece> all)
        {
            if (all == null) return;
            ReadWatch.Restart();
            _backlog = false;
            int read = 0;
            foreach (Piece piece in all)
            {
                // Rejected pieces are remembered in Skipped so they are not read again every
                // second.
                if (piece == null || Cache.ContainsKey(piece) || Skipped.Contains(piece)) continue;
                // At least MinNewPieces are read on each call even when the budget is already
                // spent, so the backlog always shrinks. After that, reading stops once
                // ReadBudgetMs has passed.
                if (read >= MinNewPieces && ReadWatch.Elapsed.TotalMilliseconds >= ReadBudgetMs)
                {
                    _backlog = true;
                    return;
                }
                read++;
                Entry entry = Read(piece);
                if (entry == null)
                {
                    Skipped.Add(piece);
                    continue;
                }
                // The cache is only emptied while neither part has anything hidden, because its
                // entries hold the saved modes needed to put renderers back. Emptying it also
                // empties Skipped, so every piece is read again, rejected ones included.
                // The pieces listed lose their entries with it, so the tests leave those alone
                // until the next rebuild lists them again.
                if (Cache.Count >= MaxCached && HiddenCount == 0 && SunHiddenCount == 0)
                {
                    Cache.Clear();
                    Skipped.Clear();
                    foreach (Entry listed in Entries)
                    {
                        if (!ReferenceEquals(listed.Piece, null)) listed.Gone = true;
                    }
                }
                Cache[piece] = entry;
            }
        }

        // Once a second: the lights, the list of pieces to test and their bounds on the GPU.
        private static void RebuildList()
        {
            List<Piece> all = _allPieces();
            if (all == null) return;
            ReadNew(all);
            // Spot and point lights, checked for shadows every frame before culling.
            LocalLights.Clear();
            Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i].type == LightType.Spot || lights[i].type == LightType.Point) LocalLights.Add(lights[i]);
            }
            _listVersion++;
            Entries.Clear();
            BoundsData.Clear();
            for (int index = 0; index < all.Count; index++)
            {
                Piece piece = all[index];
                if (piece == null || !Cache.TryGetValue(piece, out Entry entry)) continue;
                entry.SeenList = _listVersion;
                Entries.Add(entry);
                BoundsData.Add(entry.Bounds.center);
                BoundsData.Add(entry.Bounds.extents);
            }
            // The merger's static-batched meshes, the ones gone dropped.
            OtherMerger.AddMeshes();
            DeadBatches.Clear();
            foreach (KeyValuePair<Renderer, Entry> row in BatchCache)
            {
                // A destroyed renderer is == null here through Unity's overloaded operator. It is
                // collected and removed after the loop, since the dictionary cannot change while
                // it is being enumerated.
                if (row.Key == null)
                {
                    DeadBatches.Add(row.Key);
                    continue;
                }
                row.Value.SeenList = _listVersion;
                Entries.Add(row.Value);
                BoundsData.Add(row.Value.Bounds.center);
                BoundsData.Add(row.Value.Bounds.extents);
            }
            foreach (Renderer renderer in DeadBatches) RemoveBatch(renderer);
            Stale.Clear();
            foreach (KeyValuePair<Piece, Entry> row in Cache)
            {
                // A piece not met in this pass is no longer in the game's list. Its changes go
                // back, then it leaves the cache; Show and SunShow skip renderers already
                // destroyed.
                if (row.Value.SeenList != _listVersion) Stale.Add(row.Key);
            }
            foreach (Piece piece in Stale)
            {
                // Removed in a second loop because the cache cannot change while it is being
                // enumerated.
                Entry entry = Cache[piece];
                if (entry.SunHidden) SunShow(entry);
                if (entry.Hidden) Show(entry);
                Cache.Remove(piece);
            }
            _count = Entries.Count;
            // With nothing to test, the buffers keep their old contents, but OnPostRender sends no
            // test while _count is 0.
            if (_count == 0) return;
            if (_bounds == null || _bounds.count < BoundsData.Count)
            {
                Release(ref _bounds);
                Release(ref _result);
                Release(ref _rect);
                // The buffers only grow, with half again as much room, so a few new pieces do not
                // recreate them every second. Example: 2000 entries give room for 3000, that is
                // 6000 bounds elements (center and extents as two float4s) and 3000 results and
                // rectangles, 16 bytes each.
                int capacity = Math.Max(1024, _count * 3 / 2);
                _bounds = new ComputeBuffer(capacity * 2, 16);
                _result = new ComputeBuffer(capacity, 16);
                _rect = new ComputeBuffer(capacity, 16);
            }
            _bounds.SetData(BoundsData);
        }

        private static Entry Read(Piece piece)
        {
            ZNetView net = piece.GetComponent<ZNetView>();
            if (net == null || !net.IsValid()) return null;
            // Only what a player builds has WearNTear; the rest (plants, pickables, debris) is left out and noted for the log.
            if (piece.GetComponent<WearNTear>() == null)
            {
                NotBuilding(piece);
                return null;
            }
            // Pieces that can move or change shape on their own are left out: on a rigidbody, doors and animated ones.
            if (piece.GetComponentInParent<Rigidbody>() != null) return null;
            if (piece.GetComponent<Door>() != null) return null;
            if (piece.GetComponentInChildren<Animator>(true) != null) return null;
            var renderers = new List<Renderer>();
            Bounds bounds = new Bounds();
            bool any = false;
            foreach (Renderer renderer in piece.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                renderers.Add(renderer);
                // Disabled and inactive renderers stay in the list, so a hide changes them too,
                // but they do not shape the bounds.
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                // A new Bounds sits at the origin with zero size, and encapsulating into it would
                // stretch the box to the origin. So the first drawn renderer's bounds are taken as
                // they are.
                if (!any) bounds = renderer.bounds;
                else bounds.Encapsulate(renderer.bounds);
                any = true;
            }
            if (!any) return null; // nothing drawn to decide by
            return new Entry
            {
                Piece = piece,
                Bounds = bounds,
                Renderers = renderers.ToArray(),
                Modes = new ShadowCastingMode[renderers.Count],
                Changed = new byte[renderers.Count],
                SunModes = new ShadowCastingMode[renderers.Count],
                SunChanged = new byte[renderers.Count]
            };
        }

        private static void NotBuilding(Piece piece)
        {
            _notBuilding++;
            if (_loggedNotBuilding) return;
            string name = Utils.GetPrefabName(piece.gameObject);
            if (!NotBuildingNames.Contains(name)) NotBuildingNames.Add(name);
            if (NotBuildingNames.Count < NotBuildingSample) return;
            _loggedNotBuilding = true;
            Plugin.Log.LogInfo($"{Name}: pieces without wear and tear are left out (plants, pickables, debris), {_notBuilding} so far, for example {string.Join(", ", NotBuildingNames)}, first time this session");
        }

        // Stops drawing a piece but keeps its shadow: shadows only, or forced off where it casts none.
        private static void Hide(Entry entry)
        {
            Renderer[] renderers = entry.Renderers;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null) continue;
                if (renderer.forceRenderingOff) continue; // off already, left alone
                ShadowCastingMode mode = renderer.shadowCastingMode;
                if (mode == ShadowCastingMode.ShadowsOnly) continue; // draws nothing already
                // A renderer that casts no shadow would start casting one as ShadowsOnly, so it is
                // forced off instead.
                if (mode == ShadowCastingMode.Off)
                {
                    renderer.forceRenderingOff = true;
                    entry.Changed[i] = Force;
                    continue;
                }
                // The mode is saved only here; Show reads Modes[i] only for renderers marked
                // Shadows.
                entry.Modes[i] = mode;
                renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                entry.Changed[i] = Shadows;
            }
            entry.Hidden = true;
            HiddenCount++;
            _hides++;
            if (_loggedHide) return;
            _loggedHide = true;
            Plugin.Log.LogInfo($"{Name}: hid {Label(entry)} at {entry.Bounds.center} behind the walls, first time this session");
        }

        // What this piece was, for a log line.
        private static string Label(Entry entry)
        {
            if (entry.Piece != null) return entry.Piece.name;
            Renderer any = entry.Renderers.Length > 0 ? entry.Renderers[0] : null;
            return any != null ? any.name : "gone";
        }

        private static void Show(Entry entry)
        {
            Renderer[] renderers = entry.Renderers;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                byte changed = entry.Changed[i];
                // The record is cleared before the null check, so a destroyed renderer leaves no
                // change behind.
                entry.Changed[i] = Untouched;
                if (renderer == null || changed == Untouched) continue;
                if (changed == Force)
                {
                    // Back only if ours: a mode changed since then is someone else's now.
                    if (renderer.forceRenderingOff) renderer.forceRenderingOff = false;
                    continue;
                }
                // Only a renderer that is still ShadowsOnly gets its saved mode back; if its mode
                // changed since, that change stays.
                if (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) renderer.shadowCastingMode = entry.Modes[i];
            }
            entry.Hidden = false;
            entry.Streak = 0;
            HiddenCount--;
            _shows++;
        }

        // Everything back and the count cleared; a count left over is logged and reset.
        private static void ShowAll()
        {
            foreach (Entry entry in Cache.Values)
            {
                if (entry.Hidden) Show(entry);
            }
            foreach (Entry entry in BatchCache.Values)
            {
                if (entry.Hidden) Show(entry);
            }
            foreach (Entry entry in Entries) entry.Streak = 0;
            if (HiddenCount != 0)
            {
                Plugin.Log.LogWarning($"{Name}: {HiddenCount} pieces counted hidden after putting everything back, count reset");
                HiddenCount = 0;
            }
        }

        // Called by SunShadows when the sun's depths are back: a piece the sun does not see casts no shadow,
        // tested the same way as the walls, off after several misses in a row.
        internal static void SunResults(NativeArray<Vector4> data, int count, int listVersion)
        {
            // Result i belongs to Entries[i], in the order the bounds were uploaded. After a
            // rebuild, or with another count, the indices no longer match and the whole reading is
            // ignored.
            if (listVersion != _listVersion || count != _count) return; // the pieces are not these, the reading is lost
            bool drop = HidingNow && _sunPart && !OtherMerger.PiecesOff;
            int hidden = 0;
            for (int i = 0; i < count && i < data.Length; i++)
            {
                Entry entry = Entries[i];
                if (entry.Batched || entry.Gone) continue;
                // A piece reached by a shadow-casting spot or point light keeps its shadow,
                // whatever the sun test says.
                if (Lit(entry)) // its own light: the sun is not what it goes by
                {
                    entry.SunStreak = 0;
                    if (entry.SunHidden) SunShow(entry);
                    continue;
                }
                // Zero means the sun sees none of the box. Any other value keeps the shadow and
                // clears the streak.
                if ((int)data[i].x == 0)
                {
                    hidden++;
                    // The streak grows only while dropping is allowed, because the && stops before
                    // the ++. A shadow goes off after HideAfter zero results in a row: with 3, on
                    // the third test in a row that finds the piece hidden from the sun.
                    if (drop && ++entry.SunStreak >= HideAfter && !entry.SunHidden) SunHide(entry);
                }
                else
                {
                    entry.SunStreak = 0;
                    if (entry.SunHidden) SunShow(entry);
                }
            }
            _sunTests++;
            if (_loggedSunFirst) return;
            _loggedSunFirst = true;
            Plugin.Log.LogInfo($"SunShadowCulling: first test done: {count} pieces, {hidden} hidden from the sun, first time this session");
        }

        // Its shadow off: shadow-only renderers are forced off, the others cast no shadow.
        private static void SunHide(Entry entry)
        {
            // If the camera part has hidden this piece, its renderers are ShadowsOnly or forced
            // off by that part. Showing first puts the real modes back, so the sun part records
            // and changes those. Hiding again afterwards lets the camera part record the new state
            // on top: an Off renderer is then forced off, a forced one is skipped. The pair also
            // adds one show and one hide to the statistics.
            bool drawHidden = entry.Hidden; // the camera part's hide is taken off and put on again around this
            if (drawHidden) Show(entry);
            Renderer[] renderers = entry.Renderers;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer.forceRenderingOff) continue;
                ShadowCastingMode mode = renderer.shadowCastingMode;
                if (mode == ShadowCastingMode.ShadowsOnly)
                {
                    renderer.forceRenderingOff = true;
                    entry.SunChanged[i] = SunForce;
                    continue;
                }
                if (mode == ShadowCastingMode.Off) continue;
                entry.SunModes[i] = mode;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                entry.SunChanged[i] = SunOff;
            }
            entry.SunHidden = true;
            SunHiddenCount++;
            _sunHides++;
            if (drawHidden) Hide(entry);
            if (_loggedSunHide) return;
            _loggedSunHide = true;
            Plugin.Log.LogInfo($"SunShadowCulling: {Label(entry)} at {entry.Bounds.center} casts no shadow, the sun can not see it, first time this session");
        }

        private static void SunShow(Entry entry)
        {
            // The same wrap as in SunHide, in reverse. The camera part's changes come off first,
            // so the sun part's saved modes go back onto renderers in their real state before the
            // camera part hides again.
            bool drawHidden = entry.Hidden;
            if (drawHidden) Show(entry);
            Renderer[] renderers = entry.Renderers;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                byte changed = entry.SunChanged[i];
                entry.SunChanged[i] = Untouched;
                if (renderer == null || changed == Untouched) continue;
                if (changed == SunForce)
                {
                    if (renderer.forceRenderingOff) renderer.forceRenderingOff = false;
                    continue;
                }
                if (renderer.shadowCastingMode == ShadowCastingMode.Off) renderer.shadowCastingMode = entry.SunModes[i];
            }
            entry.SunHidden = false;
            entry.SunStreak = 0;
            SunHiddenCount--;
            _sunShows++;
            if (drawHidden) Hide(entry);
        }

        // Called by the merger when a piece goes into or out of its static batch.
        internal static void SetBatched(Piece piece, bool batched)
        {
            if (piece == null || !Cache.TryGetValue(piece, out Entry entry)) return;
            if (batched)
            {
                // Going into the batch puts everything back first; while the entry is batched,
                // both tests skip it.
                if (entry.SunHidden) SunShow(entry);
                if (entry.Hidden) Show(entry);
            }
            entry.Batched = batched;
            entry.Streak = 0;
            entry.SunStreak = 0;
        }

        // Every shadow taken goes back and the count is cleared.
        internal static void SunShowAll()
        {
            foreach (Entry entry in Cache.Values)
            {
                if (entry.SunHidden) SunShow(entry);
            }
            foreach (Entry entry in BatchCache.Values)
            {
                if (entry.SunHidden) SunShow(entry);
            }
            foreach (Entry entry in Entries) entry.SunStreak = 0;
            // Zeroed outright, without the leftover check ShowAll makes.
            SunHiddenCount = 0;
        }

        // Puts back whatever was taken of a piece's rendering; true if anything was.
        internal static bool Restore(Piece piece)
        {
            if (piece == null || !Cache.TryGetValue(piece, out Entry entry)) return false;
            bool was = entry.Hidden || entry.SunHidden;
            if (entry.SunHidden) SunShow(entry);
            if (entry.Hidden) Show(entry);
            entry.Streak = 0;
            entry.SunStreak = 0;
            return was;
        }

        // Puts back everything both parts took and clears both counts.
        internal static int RestoreAll()
        {
            // Returns the larger count, not the sum. The sun part goes back first; SunShow hides
            // the camera part's pieces again afterwards, and ShowAll then puts those back.
            int hadBoth = Mathf.Max(HiddenCount, SunHiddenCount);
            if (SunHiddenCount > 0) SunShowAll();
            if (HiddenCount > 0) ShowAll();
            return hadBoth;
        }

        // Called by the merger for a static-batched mesh: no Piece, one renderer.
        internal static bool AddBatch(Renderer renderer)
        {
            if (_shader == null || renderer == null || BatchCache.ContainsKey(renderer)) return false;
            BatchCache[renderer] = new Entry
            {
                Bounds = renderer.bounds,
                Renderers = new[] { renderer },
                Modes = new ShadowCastingMode[1],
                Changed = new byte[1],
                SunModes = new ShadowCastingMode[1],
                SunChanged = new byte[1]
            };
            return true;
        }

        // The mesh behind a renderer is gone for good: put what was taken back and leave it out of the lists.
        internal static void RemoveBatch(Renderer renderer)
        {
            // ReferenceEquals, not ==: a destroyed renderer is == null but is still a key that
            // must be removed.
            if (ReferenceEquals(renderer, null) || !BatchCache.TryGetValue(renderer, out Entry entry)) return;
            if (entry.SunHidden) SunShow(entry);
            if (entry.Hidden) Show(entry);
            // Gone makes the tests skip this entry while it still sits in Entries, whose indices
            // must not shift before the next rebuild.
            entry.Gone = true;
            BatchCache.Remove(renderer);
        }

        // Before the main camera culls: the spot and point lights casting shadows now. A new one gives
        // the pieces it reaches their shadows back, and every piece's lit test is redone.
        private static void OnPreCull(Camera cam)
        {
            if (_shader == null || cam != Utils.GetMainCamera()) return;
            LightsNow.Clear();
            for (int i = 0; i < LocalLights.Count; i++)
            {
                Light light = LocalLights[i];
                if (light == null || !light.isActiveAndEnabled || light.shadows == LightShadows.None || light.range <= 0 || light.shadowStrength <= 0) continue;
                Vector3 position = light.transform.position;
                LightsNow.Add(new Vector4(position.x, position.y, position.z, light.range));
            }
            // The sets are the same when the counts match and every light now is a known one.
            bool same = LightsNow.Count == ShadowLights.Count;
            for (int i = 0; same && i < LightsNow.Count; i++)
            {
                if (!Known(LightsNow[i])) same = false;
            }
            if (same) return;
            // A new light: pieces it reaches get their shadows back.
            for (int i = 0; i < LightsNow.Count; i++)
            {
                // Only newly appeared lights give shadows back here. A light that went away only
                // changes the version; the pieces it lit then follow the sun test again.
                if (Known(LightsNow[i])) continue;
                if (SunHiddenCount > 0)
                {
                    foreach (Entry entry in Entries)
                    {
                        if (entry.SunHidden && !entry.Gone && InRange(entry.Bounds, LightsNow[i])) SunShow(entry);
                    }
                }
            }
            // The new set, and every piece's lit test is redone.
            ShadowLights.Clear();
            ShadowLights.AddRange(LightsNow);
            // A new version makes every entry recompute Lit on its next use.
            _lightVersion++;
        }

        // A light already in the set: the same place to half a metre, the range no larger.
        private static bool Known(Vector4 now)
        {
            for (int i = 0; i < ShadowLights.Count; i++)
            {
                Vector4 known = ShadowLights[i];
                // Example: a light moved 0.3 m on each axis, with its range grown from 10 to 10.4,
                // is known; with the range grown to 11 it is new. A move of more than LitMargin on
                // any axis also counts as a new light.
                if (Mathf.Abs(now.x - known.x) <= LitMargin && Mathf.Abs(now.y - known.y) <= LitMargin && Mathf.Abs(now.z - known.z) <= LitMargin && now.w <= known.w + LitMargin) return true;
            }
            return false;
        }

        // Whether a shadow casting light reaches the piece, kept until the set of lights changes.
        private static bool Lit(Entry entry)
        {
            if (entry.LitVersion == _lightVersion) return entry.Lit;
            entry.LitVersion = _lightVersion;
            entry.Lit = false;
            for (int i = 0; i < ShadowLights.Count; i++)
            {
                if (!InRange(entry.Bounds, ShadowLights[i])) continue;
                entry.Lit = true;
                break;
            }
            return entry.Lit;
        }

        // Whether a light's range, plus half a metre, reaches the nearest point of the box.
        private static bool InRange(Bounds bounds, Vector4 light)
        {
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            // Per axis, the distance outside the box, or 0 inside it. Example: a box at the origin
            // with extents 1 and a light at (4, 0, 0) with range 2 gives x = 3 against a reach of
            // 2.5, so 9 > 6.25 and the light does not reach it.
            float x = Mathf.Max(Mathf.Abs(light.x - center.x) - extents.x, 0);
            float y = Mathf.Max(Mathf.Abs(light.y - center.y) - extents.y, 0);
            float z = Mathf.Max(Mathf.Abs(light.z - center.z) - extents.z, 0);
            float reach = light.w + LitMargin;
            return x * x + y * y + z * z <= reach * reach;
        }

        // After the main camera drew: sends a test every other frame, its result comes back later.
        private static void OnPostRender(Camera cam)
        {
            if (_shader == null || _count == 0 || cam != Utils.GetMainCamera()) return;
            // Every part off: no test.
            if (!_cameraPart && !_sunPart && !HiddenLights.PartOn) return;
            // A requested snapshot sends a test on this frame even if it is not a test frame.
            if (++_frame % TestEveryFrames != 0 && _snapshotFolder == null) return;
            if (_pending) return; // the last result has not come back, dropping a frame beats queueing readbacks
            try
            {
                Watch.Restart();
                Dispatch(cam);
                _dispatchMs += Watch.Elapsed.TotalMilliseconds;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"{Name}: the depth test failed and stops, everything put back ({exception.GetType().Name}: {exception.Message})");
                // Both hooks come off and _shader is set to null, which stops Frame, the tests and
                // the keys for the rest of the session. Everything taken goes back first.
                Camera.onPostRender -= OnPostRender;
                Camera.onPreCull -= OnPreCull;
                if (SunHiddenCount > 0) SunShowAll();
                if (HiddenCount > 0) ShowAll();
                _shader = null;
            }
        }

        private static void Dispatch(Camera cam)
        {
            // The depth texture if the camera makes one, otherwise the depth-normals one.
            bool ready = (cam.depthTextureMode & DepthTextureMode.Depth) != 0 || cam.actualRenderingPath == RenderingPath.DeferredShading;
            string srcName = ready ? "_CameraDepthTexture" : "_CameraDepthNormalsTexture";
            Texture src = Shader.GetGlobalTexture(srcName); // not there: the other one
            if (src == null)
            {
                ready = !ready;
                srcName = ready ? "_CameraDepthTexture" : "_CameraDepthNormalsTexture";
                src = Shader.GetGlobalTexture(srcName);
            }
            if (!_loggedSource)
            {
                _loggedSource = true;
                Plugin.Log.LogInfo($"{Name}: {CameraText(cam, srcName, src)}");
            }
            if (src == null) return; // no depth to test against
            // The pyramid is resized whenever the source size changes, and before the first test.
            if (src.width != _gpu.SrcW || src.height != _gpu.SrcH || _gpu.Pyramid == null) _gpu.Size(src.width, src.height);
            float near = cam.nearClipPlane;
            float far = cam.farClipPlane;
            Matrix4x4 worldToCamera = cam.worldToCameraMatrix;
            Matrix4x4 worldToClip = cam.projectionMatrix * worldToCamera;
            // The bounds grow by the distance covered in InflateSeconds, at least MinInflate. At
            // 10 m/s that is 1.5 m; standing still it is 0.25 m.
            float inflate = Mathf.Max(MinInflate, _speed * InflateSeconds);
            _cmd.Clear();
            _gpu.Record(_cmd, src, ready, OcclusionGpu.ZParams(near, far, SystemInfo.usesReversedZBuffer), near, far, IgnoreNear,
                worldToClip, worldToCamera, _bounds, _count, Margin, MarginScale, inflate, 0, _result, _rect);
            HiddenLights.Record(_cmd, _gpu, cam, worldToClip, worldToCamera, inflate);
            // The sun part's test in the same command buffer.
            if (_sunPart) SunShadows.Record(_cmd, _bounds, _count, _listVersion);
            Graphics.ExecuteCommandBuffer(_cmd);
            _pending = true;
            _sentList = _listVersion;
            _sentFrame = Time.frameCount;
            _sentPos = cam.transform.position;
            _sentRot = cam.transform.rotation;
            int count = _count;
            // The count is captured now because the list may be rebuilt before the readback
            // arrives, and Arrived compares the two. Each result is one float4, 16 bytes.
            AsyncGPUReadback.Request(_result, count * 16, 0, request => Arrived(request, count));
            if (_snapshotFolder != null) StartSnapshot(cam, srcName, src, worldToClip, worldToCamera, count);
        }

        // One test back: pieces hidden by the walls some tests in a row are hidden, the others shown.
        // A result from a camera that moved or turned since hides nothing.
        private static void Arrived(AsyncGPUReadbackRequest request, int count)
        {
            // Cleared before any check, so an error or a dropped result never blocks the next
            // test.
            _pending = false;
            if (request.hasError) return;
            // A list changed since, or a result too old, is dropped.
            if (_sentList != _listVersion || Time.frameCount - _sentFrame > MaxResultAge || count != _count)
            {
                _dropped++;
                return;
            }
            Watch.Restart();
            NativeArray<Vector4> data = request.GetData<Vector4>();
            Camera cam = Utils.GetMainCamera();
            // A result is fresh if the camera is within StaleMeters and StaleDegrees of where the
            // test was sent from. A stale result can still show pieces but never hides them.
            bool fresh = cam != null && Vector3.Distance(cam.transform.position, _sentPos) <= StaleMeters
                                     && Quaternion.Angle(cam.transform.rotation, _sentRot) <= StaleDegrees;
            // Hides only with hiding on, the camera part on, a fresh result, no pause and the merger's pieces drawn.
            bool drop = _hiding && _cameraPart && fresh && Time.time >= _pauseUntil && !OtherMerger.PiecesOff;
            if (!fresh) _staleTests++;
            int inView = 0;
            int hidden = 0;
            for (int i = 0; i < count && i < data.Length; i++)
            {
                Entry entry = Entries[i];
                // Batched and gone entries keep their slot so the indices stay aligned, but they
                // are never changed.
                if (entry.Batched || entry.Gone) continue;
                int result = (int)data[i].x;
                // 0 means in view but behind the walls, 1 means in view and seen. Any other value
                // counts as out of view; like 1, it clears the streak and shows the piece.
                if (result == 0)
                {
                    inView++;
                    hidden++;
                    // As in the sun part, the streak only grows while drop is true, and the piece
                    // hides on the HideAfter-th hidden result in a row.
                    if (drop && ++entry.Streak >= HideAfter && !entry.Hidden) Hide(entry);
                    continue;
                }
                if (result == 1) inView++;
                entry.Streak = 0;
                if (entry.Hidden) Show(entry);
            }
            _applyMs += Watch.Elapsed.TotalMilliseconds;
            _lastInView = inView;
            _lastHiddenResults = hidden;
            _tests++;
            _testedSum += count;
            _inViewSum += inView;
            _hiddenResultSum += hidden;
            if (!_loggedFirst)
            {
                _loggedFirst = true;
                Plugin.Log.LogInfo($"{Name}: first depth test done: {count} pieces, in view {inView}, hidden by the walls {hidden}, first time this session");
            }
            if (Time.time >= _nextStat)
            {
                _nextStat = Time.time + StatSeconds;
                if (_tests > 0)
                {
                    _lastSummary = $"{_tests} tests, on average {_testedSum / _tests} pieces, in view {_inViewSum / _tests}, hidden by the walls {_hiddenResultSum / _tests}; " +
                                   $"{HiddenCount} hidden now, {_hides} hides and {_shows} shows, {_jumps} camera jumps, {_staleTests} tests too old to hide by, {_dropped} dropped; " +
                                   $"cpu {_dispatchMs / _tests:0.000} ms to send and {_applyMs / _tests:0.000} ms to apply a test; " +
                                   $"sun: {_sunTests} tests, {SunHiddenCount} without shadow now, {_sunHides} hides and {_sunShows} shows; lights dark now {HiddenLights.HiddenCount}";
                    // The sun counters are reset on the camera part's statistics interval, and
                    // only when a test finished within it.
                    _sunTests = _sunHides = _sunShows = 0;
                    if (_logLines.Value) Plugin.Log.LogInfo($"{Name}: {(_hiding ? "hiding" : _mode.Value == Mode.On ? "hiding switched off" : "look only")}, {_lastSummary}");
                }
                _tests = _testedSum = _inViewSum = _hiddenResultSum = _hides = _shows = _jumps = _staleTests = _dropped = 0;
                _dispatchMs = _applyMs = 0;
            }
        }

        // The snapshot: this test's result and rectangles and the first pyramid level no wider than
        // SnapshotLevelWidth, written when all three have arrived.
        private static void StartSnapshot(Camera cam, string srcName, Texture src, Matrix4x4 worldToClip, Matrix4x4 worldToCamera, int count)
        {
            // Copied now, because Entries is rebuilt every second and the readbacks come back
            // later.
            var pieces = new List<Piece>(count);
            var items = new List<Entry>(count);
            for (int i = 0; i < count; i++)
            {
                pieces.Add(Entries[i].Piece);
                items.Add(Entries[i]);
            }
            var snap = new Snap
            {
                Folder = _snapshotFolder,
                Pieces = pieces,
                Items = items,
                WorldToClip = worldToClip,
                WorldToCamera = worldToCamera,
                Camera = $"{CameraText(cam, srcName, src)}, hiding {_hiding}, hidden now {HiddenCount}",
                Waiting = 3
            };
            // One request gives one snapshot.
            _snapshotFolder = null;
            int index = 0;
            while (index < _gpu.Levels - 1 && _gpu.LevelInfo[index].y > SnapshotLevelWidth) index++;
            snap.LevelIndex = index;
            snap.LevelW = (int)_gpu.LevelInfo[index].y;
            snap.LevelH = (int)_gpu.LevelInfo[index].z;
            AsyncGPUReadback.Request(_result, count * 16, 0, request => { if (!request.hasError) snap.Result = request.GetData<Vector4>().ToArray(); Done(snap); });
            AsyncGPUReadback.Request(_rect, count * 16, 0, request => { if (!request.hasError) snap.Rect = request.GetData<Vector4>().ToArray(); Done(snap); });
            // The offset is counted in floats, and the readback wants bytes, hence the factor of
            // 4.
            AsyncGPUReadback.Request(_gpu.Pyramid, snap.LevelW * snap.LevelH * 4, (int)_gpu.LevelInfo[index].x * 4, request => { if (!request.hasError) snap.Level = request.GetData<float>().ToArray(); Done(snap); });
        }

        private static void Done(Snap snap)
        {
            // Each of the three readbacks counts down, those with errors too, so the files are
            // written once all three have answered. A failed part is written as zeros or left out.
            if (--snap.Waiting > 0) return;
            try
            {
                File.WriteAllText(Path.Combine(snap.Folder, "camera.txt"),
                    snap.Camera
                    + "\nworld to clip\n" + snap.WorldToClip
                    + "\nworld to camera\n" + snap.WorldToCamera
                    + $"\nlevel 0 size {_gpu.LevelInfo[0].y} x {_gpu.LevelInfo[0].z}, snapshot level {snap.LevelIndex} size {snap.LevelW} x {snap.LevelH}\n");
                var csv = new StringBuilder("index,name,x,y,z,state0,near,occ0,level0,x0,y0,x1,y1,hidden\n");
                for (int i = 0; i < snap.Pieces.Count; i++)
                {
                    Piece piece = snap.Pieces[i];
                    Entry item = snap.Items[i];
                    // Only batched mesh entries never had a Piece; they are named and placed from
                    // their own entry. A piece destroyed since the test is written as gone, at
                    // zero.
                    bool stale = ReferenceEquals(item.Piece, null);
                    Vector3 center = piece != null ? piece.transform.position : stale ? item.Bounds.center : Vector3.zero;
                    Vector4 result = snap.Result != null ? snap.Result[i] : Vector4.zero;
                    Vector4 rect = snap.Rect != null ? snap.Rect[i] : Vector4.zero;
                    bool hidden = stale ? item.Hidden : piece != null && Cache.TryGetValue(piece, out Entry entry) && entry.Hidden;
                    csv.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2:0.00},{3:0.00},{4:0.00},{5},{6:0.00},{7:0.00},{8},{9:0.0},{10:0.0},{11:0.0},{12:0.0},{13}\n",
                        i, piece != null ? piece.name : stale ? Label(item) : "gone", center.x, center.y, center.z, (int)result.x, result.y, result.z, (int)result.w, rect.x, rect.y, rect.z, rect.w, hidden ? 1 : 0);
                }
                File.WriteAllText(Path.Combine(snap.Folder, "pieces.csv"), csv.ToString());
                if (snap.Level != null)
                {
                    var bytes = new byte[snap.Level.Length * 4];
                    Buffer.BlockCopy(snap.Level, 0, bytes, 0, bytes.Length);
                    File.WriteAllBytes(Path.Combine(snap.Folder, $"pyramid_level{snap.LevelIndex}_{snap.LevelW}x{snap.LevelH}.f32"), bytes);
                }
                Plugin.Log.LogInfo($"{Name}: snapshot written to {snap.Folder}");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"{Name}: snapshot not written ({exception.GetType().Name}: {exception.Message})");
            }
        }

        private static string CameraText(Camera cam, string srcName, Texture src)
        {
            return $"depth from {srcName} {(src != null ? $"{src.width}x{src.height} {src.graphicsFormat}" : "missing")}, render path {cam.actualRenderingPath}, " +
                   $"depth modes {cam.depthTextureMode}, reversed z {SystemInfo.usesReversedZBuffer}, screen {cam.pixelWidth}x{cam.pixelHeight}, " +
                   $"render target {(cam.targetTexture != null ? $"{cam.targetTexture.width}x{cam.targetTexture.height}" : "none")}, msaa {cam.allowMSAA}, " +
                   $"fov {cam.fieldOfView:0.#}, near {cam.nearClipPlane:0.###}, far {cam.farClipPlane:0}, position {cam.transform.position}, graphics {SystemInfo.graphicsDeviceType}";
        }

        private static void Release(ref ComputeBuffer buffer)
        {
            if (buffer != null) buffer.Release();
            buffer = null;
        }

        // Every LineSeconds a log line: averages over the frames, the worst frame and the last test's counts.
        private static void Line()
        {
            if (!_logLines.Value) return;
            float ms = Benchmark.FrameMs;
            _lineRender += Benchmark.RenderMs;
            _lineFrames++;
            _lineMs += ms;
            if (ms > _lineMaxMs) _lineMaxMs = ms;
            _lineDraw += Benchmark.DrawCalls;
            _lineSetPass += Benchmark.SetPass;
            // Real time, not game time, so the line keeps its pace when game time is scaled.
            if (Time.realtimeSinceStartup < _nextLine) return;
            _nextLine = Time.realtimeSinceStartup + LineSeconds;
            Player player = Player.m_localPlayer;
            if (player != null && _lineFrames > 0)
            {
                Vector3 at = player.transform.position;
                Plugin.Log.LogInfo($"{Name} {LineSeconds:0} s: at ({at.x:0}, {at.z:0}) {(Benchmark.Running ? "benchmark" : _hiding ? "hiding" : "not hiding")}, {HiddenCount} hidden, " +
                                   $"{_lastInView} in view, {_lastHiddenResults} behind walls; frame {_lineMs / _lineFrames:0.0} ms (max {_lineMaxMs:0}), render {_lineRender / _lineFrames:0.0} ms, draw calls {_lineDraw / _lineFrames:0}, set pass {_lineSetPass / _lineFrames:0}");
            }
            // Cleared even without a player, so each line averages only its own interval.
            _lineFrames = 0;
            _lineMs = _lineMaxMs = _lineRender = _lineDraw = _lineSetPass = 0;
        }

        // Benchmarks hiding on against off, counting the hidden pieces.
        internal static bool StartBenchmark()
        {
            if (_shader == null || _mode.Value != Mode.On) return false;
            return Benchmark.Begin(Name, "hiding on", "off", SetHiding, _hiding, () => HiddenCount, "hidden");
        }

        private static void SetHiding(bool on)
        {
            _hiding = on;
            if (!on && HiddenCount > 0) ShowAll();
            foreach (Entry entry in Entries) entry.Streak = 0;
        }

        private static void Switch()
        {
            _hiding = !_hiding;
            if (!_hiding && HiddenCount > 0) ShowAll();
            foreach (Entry entry in Entries) entry.Streak = 0;
            Plugin.Log.LogInfo($"{Name}: hiding switched {(_hiding ? "on" : "off")} at {DateTime.Now:HH:mm:ss}");
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, $"GapCloser occlusion culling {(_hiding ? "ON" : "OFF")}");
        }

        // While a chat text, the menu or the console has focus keyboard shortcuts mean nothing — typing letters into the box must not switch things mid-sentence.
        internal static bool Typing() => Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || Menu.IsVisible();
    }
}
