/*
 * Finds the mine rock the local player is aiming at, works out which of its parts would drop, and
 * shows the result as a tint and as extra hover text. Apply binds the game's private fields
 * through reflection and an emitted reader, then patches the hover ray, hits, hover text and
 * terminal. Frame is called from outside once per frame and drives everything else: it takes the
 * aim recorded by ReuseHover, runs Refresh on a timer and draws. All of these share the static
 * Areas, IndexOf and per-part arrays, which always describe the rock in _rock. Hits by the local
 * player are snapshotted in Damaged and settled by Watch and Resolve.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace GapCloser.Fixes
{
    // Tints the parts of the aimed mine rock by what breaking them makes fall.
    // Each part's box is checked for what it touches, and RockSupportModel works
    // out from that which parts are supported. A self-check compares this with the
    // game's own support routine. A log option compares the prediction with what
    // fell after the local player's hits.
    internal static class RockSupport
    {
        private const string Name = "RockSupport";
        /// <summary>
        /// ToggleHint repeats this section name inside its text, so a rename must change both.
        /// </summary>
        private const string Section = "4 - Rock Support";
        private const string Command = "gapcloser_rocksupport";
        /// <summary>
        /// The manifest resource name that LoadTint reads the asset bundle from.
        /// </summary>
        private const string BundleResource = "GapCloser.gapcloser_rocksupport";

        private static ConfigEntry<bool> _enabled, _showAnchors, _selfCheck, _logChecks;
        private static ConfigEntry<Color> _fallsColor, _bestColor, _anchorColor, _heldColor;
        private static ConfigEntry<KeyboardShortcut> _toggleKey;
        private static ConfigEntry<float> _maxDistance;
        private static ConfigEntry<float> _showSeconds;
        private static ConfigEntry<float> _refreshSeconds;
        /// <summary>
        /// The smallest gap between self-checks. They run only inside Refresh, so the real spacing
        /// also depends on when refreshes happen.
        /// </summary>
        private const float SelfCheckSeconds = 2f;
        /// <summary>
        /// The length of the stats window. Stats clears the window counters at the end of each one.
        /// </summary>
        private const float StatSeconds = 60f;
        /// <summary>
        /// The size of the shared Buffer. A query that returns this many results may have dropped
        /// colliders, and it is counted in _fullQueries.
        /// </summary>
        private const int QueryBuffer = 128;

        /// <summary>
        /// The master switch. It is set only at the end of Apply and cleared by the console command
        /// or by a failure in ReuseHover or Refresh.
        /// </summary>
        private static bool _on;
        /// <summary>
        /// It is not saved in the config, so the tint is visible again after every restart.
        /// </summary>
        private static bool _show = true;
        /// <summary>
        /// The rock that Areas, IndexOf and the per-part arrays belong to.
        /// </summary>
        private static MineRock5 _rock;
        /// <summary>
        /// The frame of the last ReuseHover call. Frame trusts the aim only when this equals the
        /// current frame. -1 means no sample.
        /// </summary>
        private static int _aimFrame = -1;
        /// <summary>
        /// The last time the rock was aimed at or hit. The linger time in CanShow is measured from
        /// here.
        /// </summary>
        private static float _lastSeen;
        private static float _nextRefresh, _nextCheck, _nextStat;
        private static uint _lastRevision;
        /// <summary>
        /// Shared by the overlap queries in HitParts and Refresh. Each caller reads its results
        /// before the next query overwrites them.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[QueryBuffer];
        /// <summary>
        /// The game's hit area objects for _rock. A position in this list is the part number used
        /// by every array and log line.
        /// </summary>
        private static readonly List<object> Areas = new List<object>();
        /// <summary>
        /// Maps each part's collider to its index. If two parts share a collider, the first index
        /// wins. HitParts depends on it being built for the hit rock.
        /// </summary>
        private static readonly Dictionary<Collider, int> IndexOf = new Dictionary<Collider, int>();
        // The parts one part's box touches, collected per part on each refresh.
        private static readonly List<int> Touching = new List<int>();
        // Kept between refreshes and allocated again only when the part count
        // changes.
        private static bool[] _outside = new bool[0], _alive = new bool[0], _now = new bool[0];
        /// <summary>
        /// A work array handed to Classify.
        /// </summary>
        private static bool[] _scratch = new bool[0];
        /// <summary>
        /// For each part, the indices of the parts its box touches, or null if it touches none.
        /// </summary>
        private static int[][] _neighbours = new int[0][];
        /// <summary>
        /// Filled by Classify. _falls is how many parts breaking this one drops, and _holds is how
        /// many other parts it holds, as the hover text states.
        /// </summary>
        private static int[] _falls = new int[0], _holds = new int[0];
        /// <summary>
        /// Filled by Classify. KindOf counts a part marked here as Drops even while it is
        /// supported; the hover text calls it hanging on a blue part.
        /// </summary>
        private static bool[] _hangs = new bool[0];
        /// <summary>
        /// The index of the aimed part. Frame clears it every frame and sets it again only while
        /// aiming. -1 means none.
        /// </summary>
        private static int _hovered = -1;
        /// <summary>
        /// Summary figures from the last Refresh, used by the hover text, Snapshot and logs.
        /// </summary>
        private static int _fallsNow, _best, _bestFalls, _anchors, _aliveCount;

        // The last hover text built, reused while nothing it shows has changed.
        private static int _hoverFor = int.MinValue;
        /// <summary>
        /// Shows at most 15 entries followed by the total count. For example, a list of 20 prints
        /// its first 15 indices, then ",... 20".
        /// </summary>
        internal static string ShortList(List<int> list) => list.Count > 15
            ? "[" + string.Join(",", list.GetRange(0, 15)) + ",... " + list.Count + "]"
            : "[" + string.Join(",", list) + "]";
        /// <summary>
        /// _hoverBase is the game's text the cache was built on, compared by reference. _hoverText
        /// is the full result handed back.
        /// </summary>
        private static string _hoverBase, _hoverText;
        /// <summary>
        /// The toggle key and show state the cached text was built with. A change in either forces
        /// a rebuild.
        /// </summary>
        private static KeyboardShortcut _hoverShortcut;
        private static bool _hoverShown;

        /// <summary>
        /// Counts overlap queries that filled Buffer in the current stats window.
        /// </summary>
        private static int _fullQueries;

        // What a pending hit is compared with once it settles or the rock is gone.
        private sealed class Pending
        {
            /// <summary>
            /// The rock that was hit. It reads as null once the rock is destroyed, and Watch then
            /// resolves at once.
            /// </summary>
            public MineRock5 Rock;
            /// <summary>
            /// References to the game's own part objects, so _health later reads their live values
            /// after the hit.
            /// </summary>
            public object[] Parts;
            /// <summary>
            /// Copies of the state before the hit, plus the parts HitParts found struck.
            /// </summary>
            public bool[] Alive, Outside, Hit;
            /// <summary>
            /// A shallow clone that shares the inner arrays. This holds because Refresh assigns new
            /// arrays to _neighbours entries rather than writing into them.
            /// </summary>
            public int[][] Neighbours;
            /// <summary>
            /// At is the time of the hit. ChangedAt is when Watch first saw an alive part lose all
            /// health.
            /// </summary>
            public float At, ChangedAt;
            public bool Changed;
        }
        /// <summary>
        /// At most one hit is waiting at a time. Damaged settles the old one early before recording
        /// a new one.
        /// </summary>
        private static Pending _pending;
        /// <summary>
        /// A pending hit resolves 0.5 s after its first part loss, or 2.5 s after the hit if
        /// nothing was lost.
        /// </summary>
        private const float SettleSeconds = 0.5f, GiveUpSeconds = 2.5f;
        /// <summary>
        /// Session totals. Stats prints them but never resets them.
        /// </summary>
        private static int _hitsBroke, _matched, _differed, _skipped;

        /// <summary>
        /// Binds every config entry before any early return, so the settings exist even while the
        /// feature is off. Patching happens only after the version check, the code checks and Bind
        /// have all passed.
        /// </summary>
        public static void Apply(Harmony harmony, ConfigFile config)
        {
            _enabled = config.Bind(Section, "Enabled", true,
                "Tints each part of the mine rock you look at by what breaking it does: blue holds others, green drops, red is held from outside, yellow by other parts. gapcloser_rocksupport switches it.");
            _toggleKey = config.Bind(Section, "ToggleKey",
                new KeyboardShortcut(KeyCode.O, KeyCode.LeftShift),
                "Hides or shows the tint while playing, shown again at every start.");
            _maxDistance = config.Bind(Section, "MaxDistance", 25f,
                new ConfigDescription(
                    "Maximum distance from your character to the aimed rock surface in meters. Reuses the game's hover ray, which reaches 50 meters from the camera.",
                    new AcceptableValueRange<float>(1f, 50f)));
            _showSeconds = config.Bind(Section, "ShowSeconds", 5f,
                new ConfigDescription(
                    "Seconds the tint remains after looking away. 0 hides it immediately. For a longer view, try 10 or 30. MaxDistance still applies.",
                    new AcceptableValueRange<float>(0f, 300f)));
            _refreshSeconds = config.Bind(Section, "RefreshSeconds", 1.0f,
                new ConfigDescription(
                    "Seconds between support calculations while the tint is visible. Starts at 1 for testing. Set 0.5 for faster updates. Hit diagnostics can refresh outside this interval.",
                    new AcceptableValueRange<float>(0.1f, 10f)));
            _showAnchors = config.Bind(Section, "ShowAnchors", true,
                "Also tints the parts whose loss drops nothing (red and yellow).");
            _fallsColor = config.Bind(Section, "FallsColor", new Color(0.18f, 0.58f, 0.22f, 0.20f),
                "Tint of the parts that drop.");
            _bestColor = config.Bind(Section, "BestColor", new Color(0.16f, 0.38f, 0.82f, 0.24f),
                "Tint of the parts that hold others.");
            _anchorColor = config.Bind(Section, "AnchorColor", new Color(0.68f, 0.16f, 0.12f, 0.20f),
                "Tint of the parts held from outside.");
            _heldColor = config.Bind(Section, "HeldColor", new Color(0.76f, 0.60f, 0.12f, 0.20f),
                "Tint of the parts held only by other parts.");
            _selfCheck = config.Bind("9 - Debug", "RockSupportSelfCheck", false,
                "Test: compares the rock view with the game's own check every few seconds and logs any difference.");
            _logChecks = config.Bind("9 - Debug", "RockSupportLogChecks", false,
                "Test: a log line for each hit that breaks a rock part.");

            // The feature stays off if it is disabled or Plugin.GameMatches rejects it. Nothing is
            // patched in that case.
            if (!_enabled.Value || !Plugin.GameMatches(Name)) return;

            // Both game methods the model copies must pass Plugin.CodeMatches against the stored
            // values at the end of the class, otherwise nothing is patched.
            if (!Plugin.CodeMatches(Name,
                    AccessTools.Method(typeof(MineRock5), "UpdateSupport"), CheckedSupportCode) ||
                !Plugin.CodeMatches(Name,
                    AccessTools.Method(typeof(MineRock5), "SetupColliders"), CheckedSetupCode))
                return;

            if (!Bind())
            {
                Plugin.Log.LogWarning(Name + ": the game's mine rock parts did not look as checked, off");
                return;
            }
            // The aimed rock is taken from the game's own hover ray.
            harmony.Patch(AccessTools.Method(typeof(Player), "FindHoverObject"),
                transpiler: new HarmonyMethod(AccessTools.Method(typeof(RockSupport), "HoverRay")));
            // If loading fails, _tint stays null. Everything else still runs, and only the hover
            // text shows results.
            LoadTint();

            // The local player's hits are recorded to compare the prediction
            // with what fell.
            harmony.Patch(AccessTools.Method(typeof(MineRock5), "Damage"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(RockSupport), "Damaged")));

            harmony.Patch(AccessTools.Method(typeof(MineRock5), "GetHoverText"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RockSupport), "HoverText")));
            harmony.Patch(AccessTools.Method(typeof(Terminal), "InitTerminal"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RockSupport), "Register")));

            // Set last, so the hooks above do nothing before setup has finished.
            _on = true;
            Plugin.Log.LogInfo(Name + ": on, tint " + (_tint != null
                ? "ready, " + _toggleKey.Value + " hides it"
                : "missing, hover text only")
                + ", self-check " + (_selfCheck.Value ? "on" : "off") + ", console command " + Command);
            if (_logChecks.Value)
                Plugin.Log.LogInfo(Name + ": reuses the game's hover ray, range " +
                    _maxDistance.Value.ToString("0.##") + " m, linger " + _showSeconds.Value.ToString("0.##") +
                    " s, support refresh " + _refreshSeconds.Value.ToString("0.##") +
                    " s; hidden tint skips normal support refreshes");
        }

        // Readers for the game's private mine rock fields and methods, bound once.
        private static AccessTools.FieldRef<MineRock5, bool> _haveSetupBounds;
        private static AccessTools.FieldRef<MineRock5, ZNetView> _nview;
        private static FieldInfo _hitAreasField;
        private static AccessTools.FieldRef<object, Collider> _collider;
        private static AccessTools.FieldRef<object, MeshFilter> _meshFilter;
        private static AccessTools.FieldRef<object, float> _health;
        private static AccessTools.FieldRef<object, bool> _supported;
        /// <summary>
        /// The emitted method that copies a part's bound position, size and rotation.
        /// </summary>
        private static BoundReader _readBound;
        /// <summary>
        /// Static fields of MineRock5, read on every Refresh.
        /// </summary>
        private static AccessTools.FieldRef<int> _rayMask, _groundLayer;
        private static Action<MineRock5> _setupColliders, _updateSupport;
        /// <summary>
        /// The player's own hover hit array, read again after the game fills it.
        /// </summary>
        private static AccessTools.FieldRef<Player, RaycastHit[]> _hoverHits;

        // The nearest collider on the game's last hover ray, its rock and the
        // point hit.
        private static Collider _aimCollider;
        private static MineRock5 _aimRock;
        /// <summary>
        /// _lastPoint is where the player's distance is measured from. It comes from the aim point,
        /// or from the hit point in Damaged.
        /// </summary>
        private static Vector3 _aimPoint, _lastPoint;

        private delegate void BoundReader(object area, out Vector3 pos, out Vector3 size, out Quaternion rot);
        /// <summary>
        /// KindOf decides the kind, and Draw and the hover text pick colour and wording from it.
        /// </summary>
        private enum Kind { Dead, Drops, Holds, Outside, Held }

        /// <summary>
        /// Every type, field and method is looked up and checked for null before any reader is
        /// built. Any exception returns false, and Apply then stays off.
        /// </summary>
        private static bool Bind()
        {
            try
            {
                var area = AccessTools.TypeByName("MineRock5+HitArea");
                var bound = AccessTools.TypeByName("MineRock5+BoundData");
                // The game's nested part and bound types, found by name.
                if (area == null || bound == null) return false;
                _hitAreasField = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
                var boundField = AccessTools.Field(area, "m_bound");
                var posField = AccessTools.Field(bound, "m_pos");
                var sizeField = AccessTools.Field(bound, "m_size");
                var rotField = AccessTools.Field(bound, "m_rot");
                var mask = AccessTools.Field(typeof(MineRock5), "m_rayMask");
                var ground = AccessTools.Field(typeof(MineRock5), "m_groundLayer");
                var setup = AccessTools.Method(typeof(MineRock5), "SetupColliders");
                var support = AccessTools.Method(typeof(MineRock5), "UpdateSupport");
                if (_hitAreasField == null || boundField == null || posField == null ||
                    sizeField == null || rotField == null || mask == null || ground == null ||
                    setup == null || support == null) return false;
                _haveSetupBounds = AccessTools.FieldRefAccess<MineRock5, bool>("m_haveSetupBounds");
                _nview = AccessTools.FieldRefAccess<MineRock5, ZNetView>("m_nview");
                _collider = AccessTools.FieldRefAccess<Collider>(area, "m_collider");
                _meshFilter = AccessTools.FieldRefAccess<MeshFilter>(area, "m_meshFilter");
                _health = AccessTools.FieldRefAccess<float>(area, "m_health");
                _supported = AccessTools.FieldRefAccess<bool>(area, "m_supported");
                _rayMask = AccessTools.StaticFieldRefAccess<int>(mask);
                _groundLayer = AccessTools.StaticFieldRefAccess<int>(ground);
                _hoverHits = AccessTools.FieldRefAccess<Player, RaycastHit[]>("m_raycastHoverHits");
                _setupColliders = AccessTools.MethodDelegate<Action<MineRock5>>(setup);
                _updateSupport = AccessTools.MethodDelegate<Action<MineRock5>>(support);

                // The bound is a private struct, so its three fields are copied
                // out by an IL method.
                var method = new DynamicMethod("GapCloserReadBound", typeof(void),
                    new[] { typeof(object), typeof(Vector3).MakeByRefType(),
                        typeof(Vector3).MakeByRefType(), typeof(Quaternion).MakeByRefType() },
                    typeof(RockSupport).Module, true);
                var il = method.GetILGenerator();
                // Out is the argument index of the out parameter that receives each field.
                var copies = new (int Out, FieldInfo Field, Type Type)[]
                {
                    (1, posField, typeof(Vector3)),
                    (2, sizeField, typeof(Vector3)),
                    (3, rotField, typeof(Quaternion)),
                };
                foreach (var copy in copies)
                {
                    // For each field: push the out address, push the part cast to its type, and
                    // take the address of its bound struct without copying it. Then load the field
                    // and store it through the out address.
                    il.Emit(copy.Out == 1 ? OpCodes.Ldarg_1 : copy.Out == 2 ? OpCodes.Ldarg_2 : OpCodes.Ldarg_3);
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Castclass, area);
                    il.Emit(OpCodes.Ldflda, boundField);
                    il.Emit(OpCodes.Ldfld, copy.Field);
                    il.Emit(OpCodes.Stobj, copy.Type);
                }
                il.Emit(OpCodes.Ret);
                // Nothing is cached per part. The delegate is called for every part on every
                // Refresh.
                _readBound = (BoundReader)method.CreateDelegate(typeof(BoundReader));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Name + ": binding failed (" + ex.GetType().Name + ": " + ex.Message + ")");
                return false;
            }
        }

        // Passes the hit count of the game's hover ray on to ReuseHover, along
        // with the player.
        private static IEnumerable<CodeInstruction> HoverRay(IEnumerable<CodeInstruction> instructions)
        {
            // Looks for the one call to the five-argument RaycastNonAlloc overload.
            var list = new List<CodeInstruction>(instructions);
            var cast = AccessTools.Method(typeof(Physics), nameof(Physics.RaycastNonAlloc),
                new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit[]), typeof(float), typeof(int) });
            var reuse = AccessTools.Method(typeof(RockSupport), "ReuseHover");
            var done = 0;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Calls(cast))
                {
                    done++;
                    // After the call, the hit count is duplicated so the game keeps its copy.
                    // Argument 0, the player whose method this is, is pushed and ReuseHover is
                    // called.
                    list.InsertRange(i + 1, new[]
                    {
                        new CodeInstruction(OpCodes.Dup),
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Call, reuse),
                    });
                    // Skips the three inserted instructions so the scan carries on after them.
                    i += 3;
                }
            // Exactly one match is required. Any other count throws instead of patching an unknown
            // layout.
            if (done != 1) throw new InvalidOperationException("the game's hover ray did not match the checked layout");
            return list;
        }

        /// <summary>
        /// Runs right after the game's hover ray. It keeps the closest usable hit among the first
        /// count entries, since RaycastNonAlloc does not sort its results.
        /// </summary>
        private static void ReuseHover(int count, Player player)
        {
            if (!_on || player != Player.m_localPlayer) return;
            try
            {
                var hits = _hoverHits(player);
                Collider col = null;
                var point = default(Vector3);
                var nearest = float.PositiveInfinity;
                for (int i = 0; i < count && i < hits.Length; i++)
                {
                    var found = hits[i].collider;
                    // Skips empty entries, triggers and colliders on the player's own body.
                    if (found == null || found.isTrigger || found.attachedRigidbody != null &&
                        found.attachedRigidbody.gameObject == player.gameObject) continue;
                    // Keeps the smallest distance. For example, hits at 12 m and 4 m leave the 4 m
                    // collider and its point.
                    if (hits[i].distance < nearest) { col = found; point = hits[i].point; nearest = hits[i].distance; }
                }
                // The parent rock is searched again only when the nearest collider changes.
                if (col != _aimCollider)
                {
                    _aimCollider = col;
                    _aimRock = col != null ? col.GetComponentInParent<MineRock5>() : null;
                }
                _aimPoint = point;
                // Tells Frame this aim belongs to the current frame.
                _aimFrame = Time.frameCount;
                if (_logChecks.Value) _hoverSamples++;
            }
            catch (Exception ex)
            {
                // Any failure switches the view off for the session, and aiming stops being used.
                _on = false;
                _aimFrame = -1;
                Forget();
                Plugin.Log.LogWarning(Name + ": hover reuse failed and the view stops (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a rock shows while aimed at or within the linger
        /// time, and always within range. Example: range 25, linger 5, looked away 3 s ago, 20 m
        /// from the point gives 400 ≤ 625 and 3 &lt; 5, so it shows. A linger of 0 shows only while
        /// aimed at.
        /// </summary>
        private static bool CanShow(bool looking, float elapsed, float distanceSquared, float seconds, float distance) =>
            distanceSquared <= distance * distance && (looking || seconds > 0f && elapsed < seconds);

        /// <summary>
        /// A shortcut with no main key gets a hint pointing to the setting instead.
        /// </summary>
        private static string ToggleHint(KeyboardShortcut key, bool shown) =>
            key.MainKey == KeyCode.None
                ? "Set ToggleKey in 4 - Rock Support to toggle the tint"
                : "[" + key + "] " + (shown ? "Hide" : "Show") + " rock support tint";

        // Loaded from the plugin's own resource. No shader, or one the system
        // does not support, leaves the tint absent.
        private static void LoadTint()
        {
            Shader shader = null;
            try
            {
                using (var stream = typeof(RockSupport).Assembly.GetManifestResourceStream(BundleResource))
                {
                    if (stream != null)
                    {
                        var bytes = new byte[stream.Length];
                        // A single Read may return fewer bytes, so the loop reads until the buffer
                        // is full.
                        for (int read = 0; read < bytes.Length;)
                            read += stream.Read(bytes, read, bytes.Length - read);
                        var bundle = AssetBundle.LoadFromMemory(bytes);
                        if (bundle != null)
                        {
                            shader = bundle.LoadAsset<Shader>("GapCloserRockTint");
                            // Unload(false) releases the bundle but keeps the shader that was
                            // loaded from it.
                            bundle.Unload(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Name + ": the tint shader did not load (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
            // An unsupported shader leaves _tint null, and Draw then does nothing.
            if (shader == null || !shader.isSupported) return;
            _tint = new Material(shader) { name = "GapCloser rock tint" };
            // The colour blocks are built only here, so colours changed in the config apply after
            // a restart.
            _fallsBlock = Block(_fallsColor.Value);
            _bestBlock = Block(_bestColor.Value);
            _anchorBlock = Block(_anchorColor.Value);
            _heldBlock = Block(_heldColor.Value);
        }

        private static MaterialPropertyBlock Block(Color color)
        {
            var block = new MaterialPropertyBlock();
            block.SetColor("_Color", color);
            return block;
        }

        private static Material _tint;
        private static MaterialPropertyBlock _fallsBlock, _bestBlock, _anchorBlock, _heldBlock;

        private static void Register()
        {
            // Runs after each terminal setup.
            new Terminal.ConsoleCommand(Command, "switches the mine rock support view on and off",
                Switch, isCheat: false);
        }

        private static void Switch(Terminal.ConsoleEventArgs args)
        {
            // Turning it off drops the focused rock. Turning it on again resumes at the next hover
            // sample.
            _on = !_on;
            if (!_on) Forget();
            args.Context.AddString(Command + ": " + (_on ? "on" : "off"));
            Plugin.Log.LogInfo(Name + ": switched " + (_on ? "on" : "off") + " by " + Command);
        }

        // Keeps the rock's state before a hit of the local player, to compare
        // with what falls afterwards.
        private static void Damaged(MineRock5 __instance, HitData hit)
        {
            if (!_on || !_logChecks.Value || __instance == null || hit == null ||
                Player.m_localPlayer == null || hit.GetAttacker() != Player.m_localPlayer) return;
            try
            {
                // Focus and Refresh rebuild Areas and IndexOf for the hit rock, which HitParts and
                // the snapshot below need, even when another rock was in focus.
                Focus(__instance);
                _lastPoint = hit.m_point;
                Refresh(__instance);
                // A hit still pending when the next one lands is not compared.
                if (_pending != null) Resolve(_pending, early: true);
                // The arrays are cloned because the next Refresh writes into the same ones.
                _pending = new Pending
                {
                    Rock = __instance,
                    Parts = Areas.ToArray(),
                    Alive = (bool[])_alive.Clone(),
                    Outside = (bool[])_outside.Clone(),
                    Neighbours = (int[][])_neighbours.Clone(),
                    Hit = HitParts(__instance, hit),
                    At = Time.time,
                };
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Name + ": could not keep the state before a hit (" + ex.GetType().Name + ": " + ex.Message + ")");
                _pending = null;
            }
            // Refresh soon after the hit, and let the self-check run shortly.
            _nextRefresh = Time.time + 0.15f;
            _nextCheck = Math.Min(_nextCheck, Time.time + 0.5f);
        }

        // The parts struck by the hit: those within its radius, or else its own
        // collider.
        private static bool[] HitParts(MineRock5 rock, HitData hit)
        {
            var hits = new bool[Areas.Count];
            if (hit.m_hitCollider == null || hit.m_radius > 0f)
            {
                var count = Physics.OverlapSphereNonAlloc(hit.m_point,
                    hit.m_radius > 0f ? hit.m_radius : 0.05f, Buffer, _rayMask());
                for (int i = 0; i < count; i++)
                {
                    var t = Buffer[i].transform.parent;
                    // Only colliders whose parent or grandparent is the rock itself count.
                    if (t != rock.transform && (t == null || t.parent != rock.transform)) continue;
                    int index;
                    // A collider missing from IndexOf is ignored.
                    if (IndexOf.TryGetValue(Buffer[i], out index)) hits[index] = true;
                }
                return hits;
            }
            int exact;
            if (IndexOf.TryGetValue(hit.m_hitCollider, out exact)) hits[exact] = true;
            return hits;
        }

        /// <summary>
        /// Called each frame. Example: hit at 10 s, a part breaks at 10.1 s, so it resolves at 10.6
        /// s or later. With no loss it resolves at 12.5 s and finds nothing lost.
        /// </summary>
        private static void Watch()
        {
            var p = _pending;
            if (p == null) return;
            if (p.Rock == null) { Resolve(p, early: false); return; }
            // The first alive part at zero health marks the change. Later losses do not move
            // ChangedAt.
            if (!p.Changed)
                for (int i = 0; i < p.Alive.Length; i++)
                    if (p.Alive[i] && _health(p.Parts[i]) <= 0f)
                    {
                        p.Changed = true;
                        p.ChangedAt = Time.time;
                        break;
                    }
            if (p.Changed && Time.time - p.ChangedAt >= SettleSeconds ||
                Time.time - p.At >= GiveUpSeconds) Resolve(p, early: false);
        }

        private static void Resolve(Pending p, bool early)
        {
            // Cleared first, so each pending hit is resolved once.
            _pending = null;
            var n = p.Alive.Length;
            var present = p.Rock != null;
            var lost = new List<int>();
            var broke = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // If the rock is gone, every part alive before the hit counts as lost.
                var kept = present && _health(p.Parts[i]) > 0f;
                if (!p.Alive[i] || kept) continue;
                lost.Add(i);
                if (p.Hit[i]) broke.Add(i);
            }
            // Nothing was lost, so no counter changes and nothing is logged.
            if (lost.Count == 0) return;
            // Not compared when the next hit came first, or when none of the
            // parts the hit struck broke.
            if (early || broke.Count == 0)
            {
                _skipped++;
                if (_logChecks.Value)
                    Plugin.Log.LogInfo(Name + ": hit on " + Label(p.Rock) + ": " + lost.Count + " parts lost " +
                        (early ? "while the next hit came" : "with no hit part broken (another player or something else)") +
                        ", not compared");
                return;
            }
            _hitsBroke++;

            // The model is replayed from the state before the hit with the
            // broken parts taken out.
            var start = new bool[n];
            for (int i = 0; i < n; i++) start[i] = !p.Alive[i];
            RockSupportModel.Replay(p.Outside, p.Neighbours, start, broke.ToArray(), new bool[n]);
            var predicted = new List<int>();
            for (int i = 0; i < n; i++)
                if (start[i] && p.Alive[i] && !broke.Contains(i)) predicted.Add(i);
            // What fell is the parts lost other than the broken ones.
            var fell = lost.FindAll(i => !broke.Contains(i));

            // Indices are unique, so equal counts plus containment mean the two sets are the same.
            var same = predicted.Count == fell.Count && predicted.TrueForAll(fell.Contains);
            if (same) _matched++; else _differed++;
            var line = Name + ": hit on " + Label(p.Rock) + " broke " + ShortList(broke) + ": predicted to fall " +
                ShortList(predicted) + ", fell " + ShortList(fell) + ", " + (same ? "MATCH" : "DIFFERENT");
            // A difference is always logged as a warning, listing the parts found on only one
            // side. A match is logged only with the log option.
            if (!same)
            {
                Plugin.Log.LogWarning(line + " (predicted only " + ShortList(predicted.FindAll(i => !fell.Contains(i))) +
                    ", fell only " + ShortList(fell.FindAll(i => !predicted.Contains(i))) + ")");
                return;
            }
            if (_logChecks.Value) Plugin.Log.LogInfo(line);
        }

        /// <summary>
        /// Position is shown as x and z rounded to whole meters.
        /// </summary>
        private static string Label(MineRock5 rock) =>
            rock == null ? "a rock gone meanwhile" : rock.name + " at (" +
            rock.transform.position.x.ToString("0") + ", " + rock.transform.position.z.ToString("0") + ")";

        // Writes the parts of the rock in focus to a file and returns a summary.
        public static string Snapshot(string folder)
        {
            if (!_on) return "rock support: off";
            if (_rock == null || Areas.Count == 0) return "rock support: no rock in focus";
            Directory.CreateDirectory(folder);
            var sb = new StringBuilder();
            sb.AppendLine("rock " + Label(_rock) + ": " + _aliveCount + " of " + Areas.Count + " parts left, " +
                _fallsNow + " loose, best part " + _best + " drops " + _bestFalls + ", " + _anchors +
                " held from outside, hovered part " + _hovered);
            sb.AppendLine("part,alive,outside,supported,drops_if_broken,holds,kind,touching");
            for (int i = 0; i < Areas.Count && i < _alive.Length; i++)
                sb.AppendLine(i + "," + (_alive[i] ? 1 : 0) + "," + (_outside[i] ? 1 : 0) + "," +
                    (_now[i] ? 1 : 0) + "," + _falls[i] + "," + _holds[i] + "," + KindOf(i) + "," +
                    (_neighbours[i] != null ? string.Join(" ", _neighbours[i]) : ""));
            File.WriteAllText(Path.Combine(folder, "rock_state.txt"), sb.ToString());
            return "rock support: " + Label(_rock) + ", " +
                _aliveCount + " of " + Areas.Count + " parts left, " + _fallsNow + " loose, best part " +
                _best + " drops " + _bestFalls + ", hovered part " + _hovered +
                "; this session " + _hitsBroke + " hits broke parts, " +
                _matched + " matched, " + _differed + " different, " + _skipped + " not compared";
        }

        private static void Focus(MineRock5 rock)
        {
            // A new rock resets the refresh time so Frame refreshes it at once.
            if (rock != _rock)
            {
                _rock = rock;
                _nextRefresh = 0f;
                _lastRevision = 0;
            }
            _lastSeen = Time.time;
        }

        /// <summary>
        /// An empty Areas is what Snapshot, the hover text and Frame read as no rock data.
        /// </summary>
        private static void Forget()
        {
            _rock = null;
            _hovered = -1;
            _hoverFor = int.MinValue;
            Areas.Clear();
        }

        // The toggle key is ignored while the player is typing.
        internal static void Frame()
        {
            // Stats runs before any other check, so the window keeps rolling even without a rock.
            if (!_on) return;
            Stats();
            if (_tint != null && _toggleKey.Value.IsDown() && !OcclusionCulling.Typing())
            {
                _show = !_show;
                Plugin.Log.LogInfo(Name + ": tint " + (_show ? "shown" : "hidden") + " by " + _toggleKey.Value);
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                        "Rock support tint " + (_show ? "on" : "off"), 0, null, false, true);
            }

            var player = Player.m_localPlayer;
            var cam = Utils.GetMainCamera();
            // Without a player or camera, the focused rock is dropped.
            if (player == null || cam == null) { if (_rock != null) Forget(); return; }

            _hovered = -1;
            // The aim counts only if ReuseHover ran in this same frame.
            var aimed = _aimFrame == Time.frameCount && _aimCollider != null && _aimRock != null;
            if (aimed) { Focus(_aimRock); _lastPoint = _aimPoint; }
            // Watch runs before the focus checks, so a pending hit settles even after the rock
            // stops being shown.
            Watch();
            if (_rock == null) { if (Areas.Count > 0) Forget(); return; }
            if (!CanShow(aimed, Time.time - _lastSeen,
                (player.transform.position - _lastPoint).sqrMagnitude, _showSeconds.Value,
                _maxDistance.Value)) { Forget(); return; }

            // While the tint is hidden, refresh and drawing stop. The rock stays in focus for the
            // hover text.
            if (!_show) return;
            var nview = _nview(_rock);
            if (nview == null || !nview.IsValid()) { Forget(); return; }
            var revision = nview.GetZDO().DataRevision;
            // Refreshes on the timer, not every frame. A failure turns the view off for the
            // session.
            if (Time.time >= _nextRefresh)
            {
                _nextRefresh = Time.time + _refreshSeconds.Value;
                _lastRevision = revision;
                try { Refresh(_rock); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(Name + ": refresh failed and the view stops (" +
                        ex.GetType().Name + ": " + ex.Message + ")");
                    _on = false;
                    Forget();
                    return;
                }
            }
            int index;
            // Maps the aimed collider to its part for the hover text.
            if (aimed && IndexOf.TryGetValue(_aimCollider, out index)) _hovered = index;
            // DrawMesh lasts one frame, so drawing repeats every frame.
            Draw(cam);
        }

        // Reads the rock's parts and rebuilds the touch lists and every derived
        // number.
        private static void Refresh(MineRock5 rock)
        {
            // The parts' bounds are set up the game's way if the rock has not
            // done so yet.
            var stamp = _logChecks.Value ? Stopwatch.GetTimestamp() : 0L;
            // Sets up the bounds the game's way and marks them done, so the game does not set them
            // up again.
            if (!_haveSetupBounds(rock))
            {
                _setupColliders(rock);
                _haveSetupBounds(rock) = true;
            }
            Areas.Clear();
            IndexOf.Clear();
            // If the list cannot be read, Areas stays empty and the arrays keep their old values.
            var list = _hitAreasField.GetValue(rock) as IList;
            if (list == null) return;
            foreach (var a in list) Areas.Add(a);
            var n = Areas.Count;
            // The arrays are reallocated only when the part count changes. Otherwise every entry
            // is overwritten below.
            if (_outside.Length != n)
            {
                _outside = new bool[n];
                _alive = new bool[n];
                _now = new bool[n];
                _scratch = new bool[n];
                _neighbours = new int[n][];
                _falls = new int[n];
                _holds = new int[n];
                _hangs = new bool[n];
            }
            for (int i = 0; i < n; i++)
            {
                var c = _collider(Areas[i]);
                if (c != null && !IndexOf.ContainsKey(c)) IndexOf[c] = i;
                // A part is alive while its health is above zero.
                _alive[i] = _health(Areas[i]) > 0f;
            }

            // Each part's box is checked against the game's ray mask. Ground and
            // colliders without a destructible hold a part from outside; parts
            // of this rock are its neighbours.
            var rockPos = rock.transform.position;
            var mask = _rayMask();
            var ground = _groundLayer();
            for (int i = 0; i < n; i++)
            {
                var a = Areas[i];
                Vector3 pos, size; Quaternion rot;
                _readBound(a, out pos, out size, out rot);
                var own = _collider(a);
                // A result that fills the buffer may be missing colliders.
                var found = Physics.OverlapBoxNonAlloc(rockPos + pos, size, Buffer, rot, mask);
                if (found >= QueryBuffer)
                {
                    _fullQueries++;
                    if (!_loggedFull)
                    {
                        _loggedFull = true;
                        Plugin.Log.LogInfo(Name + ": a part's box touched " + QueryBuffer +
                            " colliders or more (the game's buffer is full there too), first time this session");
                    }
                }
                var outside = false;
                Touching.Clear();
                for (int j = 0; j < found; j++)
                {
                    var c = Buffer[j];
                    // Skips the part's own collider, anything with a rigidbody, and triggers.
                    if (c == own || c.attachedRigidbody != null || c.isTrigger) continue;
                    if (c.gameObject.layer == ground) { outside = true; continue; }
                    // Any other destructible holds the part only when it stands
                    // below the rock's origin.
                    var body = c.gameObject.GetComponentInParent<IDestructible>();
                    if (body == null) { outside = true; continue; }
                    int other;
                    // A collider of this rock that is missing from IndexOf falls through to the
                    // height test.
                    if (body == (IDestructible)rock && IndexOf.TryGetValue(c, out other)) Touching.Add(other);
                    else if (c.transform.position.y < rockPos.y) outside = true;
                }
                _outside[i] = outside;
                _neighbours[i] = Touching.Count > 0 ? Touching.ToArray() : null;
            }

            // -1 removes no extra part, and dead parts are passed in as removed. The result fills
            // _now, which the self-check compares with the game's supported flag per part.
            RockSupportModel.Run(_outside, _neighbours, -1, Array.ConvertAll(_alive, a => !a), _now);
            _fallsNow = RockSupportModel.Falls(_alive, _now, -1);
            // Fills _falls, _holds and _hangs for every part, using _scratch as working space.
            RockSupportModel.Classify(_outside, _neighbours, _alive, _now, _scratch, _falls, _holds, _hangs);
            _best = -1;
            _bestFalls = 0;
            _anchors = 0;
            _aliveCount = 0;
            for (int i = 0; i < n; i++)
            {
                if (!_alive[i]) continue;
                _aliveCount++;
                if (_outside[i]) _anchors++;
                // Only a strictly larger drop replaces the best, so ties keep the lowest index.
                // _best stays -1 if no part drops anything.
                if (_falls[i] <= _bestFalls) continue;
                _bestFalls = _falls[i];
                _best = i;
            }
            // Forces the hover text to rebuild with the new numbers.
            _hoverFor = int.MinValue;
            _refreshes++;
            if (!_loggedFirst)
            {
                _loggedFirst = true;
                Plugin.Log.LogInfo(Name + ": first rock " + rock.name + ": " + _aliveCount + " of " + n +
                    " parts left, " + _fallsNow + " fall at the next hit, the best part drops " + _bestFalls + ", " +
                    _anchors + " held from outside, first time this session");
            }

            if (_selfCheck.Value && Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + SelfCheckSeconds;
                SelfCheck(rock, n);
            }
            // Timing is measured only with the log option on.
            if (stamp != 0)
                _maxRefreshMs = Math.Max(_maxRefreshMs,
                    (Stopwatch.GetTimestamp() - stamp) * 1000.0 / Stopwatch.Frequency);
        }

        // Runs the game's own support check on the rock and compares each
        // part's result with the model's.
        private static void SelfCheck(MineRock5 rock, int n)
        {
            // Runs the game's own routine on the real rock, then reads each part's supported flag.
            _updateSupport(rock);
            _checks++;
            var bad = 0;
            var first = -1;
            for (int i = 0; i < n; i++)
            {
                _compared++;
                // Every part is compared, dead ones included.
                if (_supported(Areas[i]) == _now[i]) continue;
                bad++;
                if (first < 0) first = i;
            }
            _mismatches += bad;
            // Only the first mismatch of the session is logged. Later ones are just counted.
            if (bad > 0 && !_loggedMismatch)
            {
                _loggedMismatch = true;
                Plugin.Log.LogWarning(Name + ": " + bad + " of " + n + " parts differ from the game's own check on " +
                    rock.name + " (part " + first + ": game " + _supported(Areas[first]) + ", ours " + _now[first] +
                    ", alive " + _alive[first] + ", outside " + _outside[first] + "), first time this session");
            }
        }

        private static void Draw(Camera cam)
        {
            if (_tint == null || _rock == null || !_show) return;
            for (int i = 0; i < Areas.Count && i < _alive.Length; i++)
            {
                // Uses live health, so a part broken since the last refresh stops being drawn at
                // once.
                if (_health(Areas[i]) <= 0f) continue;
                MaterialPropertyBlock block;
                switch (KindOf(i))
                {
                    case Kind.Drops: block = _fallsBlock; break;
                    case Kind.Holds: block = _bestBlock; break;
                    // Red and yellow parts are drawn only with ShowAnchors on.
                    case Kind.Outside: block = _showAnchors.Value ? _anchorBlock : null; break;
                    case Kind.Held: block = _showAnchors.Value ? _heldBlock : null; break;
                    default: block = null; break;
                }
                if (block == null) continue;
                var filter = _meshFilter(Areas[i]);
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) continue;
                var matrix = filter.transform.localToWorldMatrix;
                // Each submesh is drawn on layer 0 for this camera only, with no shadows cast or
                // received.
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                    Graphics.DrawMesh(mesh, matrix, _tint, 0, cam, sub, block,
                        ShadowCastingMode.Off, false);
            }
        }

        // Adds the toggle hint and the part counts to the rock's hover text,
        // built again only when something it shows has changed.
        private static void HoverText(MineRock5 __instance, ref string __result)
        {
            if (!_on || __instance == null) return;
            var shown = _show && __instance == _rock && Areas.Count > 0;
            // The cache key folds in the hovered part as well as the refresh
            // count.
            var key = shown ? _refreshes * 1024 + _hovered : -1;
            // Reuses the cached text only if the game returned the same string instance and the
            // key, toggle key and show state are all unchanged.
            if (key == _hoverFor && (object)__result == (object)_hoverBase &&
                _toggleKey.Value.Equals(_hoverShortcut) && _show == _hoverShown)
            {
                __result = _hoverText;
                return;
            }
            _hoverFor = key;
            _hoverBase = __result;
            _hoverShortcut = _toggleKey.Value;
            _hoverShown = _show;
            var sb = new StringBuilder(__result);
            sb.Append("\n<size=80%><color=#C9A46A>" + ToggleHint(_hoverShortcut, _hoverShown) + "</color>");
            if (shown)
            {
                sb.Append("\n<color=#C9A46A>" + _aliveCount + " parts left, " + _fallsNow +
                    " loose (they drop when you break any part)</color>");
                if (_best >= 0)
                    sb.Append("\n<color=#7FB0BC>Best part to break drops " + _bestFalls + "</color>");
                // Part details are shown only for a hovered part that is still alive.
                if (_hovered >= 0 && _hovered < _alive.Length && _alive[_hovered])
                {
                    string what;
                    switch (KindOf(_hovered))
                    {
                        case Kind.Outside: what = "held from outside, breaking it drops nothing (red)"; break;
                        case Kind.Holds:
                            what = "holds " + _holds[_hovered] + " other parts, breaking it drops " + _falls[_hovered] + " (blue)";
                            break;
                        case Kind.Drops:
                            what = (_now[_hovered] ? "hangs on a blue part, drops when that breaks" : "loose, drops when you break any part") +
                                (_holds[_hovered] > 0 ? ", breaking it drops " + _falls[_hovered] : "") + " (green)";
                            break;
                        default: what = "held by other parts, breaking it drops nothing (yellow)"; break;
                    }
                    sb.Append("\n<color=#A8A8A8>This part: " + what + "</color>");
                }
            }
            sb.Append("</size>");
            _hoverText = sb.ToString();
            __result = _hoverText;
        }

        private static Kind KindOf(int i)
        {
            // The checks run in order: dead, then unsupported or hanging as Drops, then a part
            // holding others as Holds, then outside or held by parts.
            if (!_alive[i]) return Kind.Dead;
            if (!_now[i] || _hangs[i]) return Kind.Drops;
            if (_holds[i] > 0) return Kind.Holds;
            return _outside[i] ? Kind.Outside : Kind.Held;
        }

        private static double _maxRefreshMs;
        private static int _refreshes, _checks, _compared, _mismatches;
        private static int _hoverSamples;
        private static bool _loggedFirst, _loggedMismatch, _loggedFull;

        private static void Stats()
        {
            // Runs once per window. The window counters reset even when nothing is logged.
            if (Time.time < _nextStat) return;
            _nextStat = Time.time + StatSeconds;
            if (_refreshes > 0 && _logChecks.Value)
                Plugin.Log.LogInfo(Name + ": last " + StatSeconds.ToString("0") + " s: " + _refreshes +
                    " refreshes, self-check " + _checks + " times over " + _compared + " parts, " + _mismatches +
                    " differ from the game; " + _fullQueries + " full queries; " + _hoverSamples +
                    " reused hover samples, max refresh " + _maxRefreshMs.ToString("0.###") + " ms; this session " +
                    _hitsBroke + " hits broke parts, " + _matched + " outcomes matched, " +
                    _differed + " different, " + _skipped + " not compared");
            _refreshes = 0;
            _checks = 0;
            _compared = 0;
            _mismatches = 0;
            _fullQueries = 0;
            _hoverSamples = 0;
            _maxRefreshMs = 0;
        }

        /// <summary>
        /// Stored values that Apply passes to Plugin.CodeMatches for the two game methods.
        /// </summary>
        private static readonly string[] CheckedSupportCode = { "FCF7AFC4" };
        private static readonly string[] CheckedSetupCode = { "D3973829" };
    }
}
