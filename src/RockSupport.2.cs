using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace GapCloser.Fixes
{
    // The mine rock is held up piece by piece. Each piece is a little box on the rock. A piece
    // stays up when something from outside touches it, or when it touches other pieces that
    // are held.
    //
    // This view works that support out for the rock you look at or hit. It tints every part by
    // what breaking it would drop and adds the numbers to the hover text. Markings only: it
    // does not change the game, and the real check is still the game's own. For testing it can
    // compare its result with the game's own check, and what it predicted to fall after one of
    // your hits with what really fell.
    internal static class RockSupport
    {
        private const string Name = "RockSupport";
        private const string Section = "RockSupport";
        private const string Command = "gapcloser_rocksupport";
        private const float MaxDistance = 40f;
        private const float ShowSeconds = 60f;
        private const float RefreshSeconds = 0.3f;
        private const float SelfCheckSeconds = 2f;
        private const float StatSeconds = 60f;
        private const int QueryBuffer = 128;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _showAnchors;
        private static ConfigEntry<bool> _selfCheck;
        private static ConfigEntry<bool> _logChecks;
        private static ConfigEntry<Color> _fallsColor;
        private static ConfigEntry<Color> _bestColor;
        private static ConfigEntry<Color> _anchorColor;
        private static ConfigEntry<Color> _heldColor;
        private static ConfigEntry<KeyboardShortcut> _toggleKey;
        private static bool _show = true;
        private static bool _on;
        private static AccessTools.FieldRef<MineRock5, bool> _haveSetupBounds;
        private static AccessTools.FieldRef<MineRock5, ZNetView> _nview;
        private static FieldInfo _hitAreasField;
        private static AccessTools.FieldRef<object, Collider> _collider;
        private static AccessTools.FieldRef<object, MeshFilter> _meshFilter;
        private static AccessTools.FieldRef<object, float> _health;
        private static AccessTools.FieldRef<object, bool> _supported;
        private static BoundReader _readBound;
        private static AccessTools.FieldRef<int> _rayMask;
        private static AccessTools.FieldRef<int> _groundLayer;
        private static Action<MineRock5> _setupColliders;
        private static Action<MineRock5> _updateSupport;
        private static Material _tint;
        private static MaterialPropertyBlock _fallsBlock;
        private static MaterialPropertyBlock _bestBlock;
        private static MaterialPropertyBlock _anchorBlock;
        private static MaterialPropertyBlock _heldBlock;
        private static MineRock5 _rock;
        private static float _lastSeen;
        private static float _nextRefresh;
        private static float _nextCheck;
        private static float _nextStat;
        private static uint _lastRevision;
        private static readonly Collider[] Buffer = new Collider[QueryBuffer];
        private static readonly List<object> Areas = new List<object>();
        private static readonly Dictionary<Collider, int> IndexOf = new Dictionary<Collider, int>();
        private static readonly List<int> Touching = new List<int>();
        private static bool[] _outside = new bool[0];
        private static bool[] _alive = new bool[0];
        private static bool[] _now = new bool[0];
        private static bool[] _scratch = new bool[0];
        private static int[][] _own = new int[0][];
        private static int[] _falls = new int[0];
        private static int[] _holds = new int[0];
        private static bool[] _hangs = new bool[0];
        private static int _fallsNow;
        private static int _best;
        private static int _bestFalls;
        private static int _anchors;
        private static int _aliveCount;
        private static int _hovered = -1;
        private static int _fullQueries;
        private static string _hoverBase;
        private static string _hoverText;
        private static int _hoverFor = int.MinValue;
        private static int _refreshes;
        private static int _checks;
        private static int _compared;
        private static int _mismatches;
        private static bool _loggedFirst;
        private static bool _loggedMismatch;
        private static bool _loggedFull;
        private static Pending _pending;
        private static int _hitsBroke;
        private static int _matched;
        private static int _differed;
        private static int _skipped;
        // Plenty for the game to have put the rock to rest by.
        private const float SettleSeconds = 0.5f;
        private const float GiveUpSeconds = 2.5f;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            _enabled = config.Bind(Section, "Enabled", true,
                "Tints every part of the mine rock you look at or hit by what breaking it does: blue holds other parts (they drop when it breaks), " +
                "green drops (it hangs on a blue part, or is loose already), red is held from outside, yellow is held by other parts. " +
                "The hover text gives the numbers. Works out the game's own support rule, sends nothing. The console command " + Command + " switches it while playing.");
            _toggleKey = config.Bind(Section, "ToggleKey", new KeyboardShortcut(KeyCode.O, KeyCode.LeftShift),
                "Hides or shows the tint while playing (the hover lines stay). The tint is shown again at every game start.");
            _showAnchors = config.Bind(Section, "ShowAnchors", true,
                "Tints the parts whose loss drops nothing too: red when held from outside (the ground, a building, a lower rock), yellow when held by other parts.");
            _fallsColor = config.Bind(Section, "FallsColor", new Color(0.18f, 0.58f, 0.22f, 0.2f),
                "Tint of the parts that drop: they hang on a blue part, or are loose already (the game checks support only when a part breaks, so a loose part drops when you break any part).");
            _bestColor = config.Bind(Section, "BestColor", new Color(0.16f, 0.38f, 0.82f, 0.24f),
                "Tint of the parts that hold others: breaking one drops the green parts hanging on it.");
            _anchorColor = config.Bind(Section, "AnchorColor", new Color(0.68f, 0.16f, 0.12f, 0.2f),
                "Tint of the parts held from outside whose loss drops nothing.");
            _heldColor = config.Bind(Section, "HeldColor", new Color(0.76f, 0.6f, 0.12f, 0.2f),
                "Tint of the parts held only by other parts of the rock whose loss drops nothing.");
            _selfCheck = config.Bind(Section, "SelfCheck", false,
                "For testing: every few seconds compares the worked out support with the game's own check on the rock in focus and logs any difference (the game's check writes its own \"Suport time\" log line).");
            _logChecks = config.Bind(Section, "LogChecks", false,
                "For testing: a log line for each of your hits that breaks a part (what was predicted to fall and what fell) and a summary every 60 s. A difference from the game is logged as a warning either way.");

            // When the view is off in config, or the game check fails, no patch is applied at all.
            if (!_enabled.Value || !Plugin.GameMatches(Name)) return;
            if (!Bind())
            {
                Plugin.Log.LogWarning(Name + ": the game's mine rock parts did not look as checked, off");
                return;
            }
            LoadTint();
            harmony.Patch(AccessTools.Method(typeof(MineRock5), "Damage"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(RockSupport), nameof(Damaged))));
            harmony.Patch(AccessTools.Method(typeof(MineRock5), "GetHoverText"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RockSupport), nameof(HoverText))));
            harmony.Patch(AccessTools.Method(typeof(Terminal), "InitTerminal"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RockSupport), nameof(Register))));
            // The view is switched on only after every patch is in place.
            _on = true;
            Plugin.Log.LogInfo(Name + ": on, tint " + (_tint != null ? "ready, " + _toggleKey.Value + " hides it" : "missing, hover text only")
                + ", self-check " + (_selfCheck.Value ? "on" : "off") + ", console command " + Command);
        }

        // The few private pieces of MineRock5 this view needs, looked up once. If any of it is
        // missing the view is simply not there, and the game itself keeps running unchanged.
        private static bool Bind()
        {
            try
            {
                Type areaType = AccessTools.TypeByName("MineRock5+HitArea");
                Type boundType = AccessTools.TypeByName("MineRock5+BoundData");
                if (areaType == null || boundType == null) return false;
                _hitAreasField = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
                FieldInfo boundField = AccessTools.Field(areaType, "m_bound");
                FieldInfo posField = AccessTools.Field(boundType, "m_pos");
                FieldInfo sizeField = AccessTools.Field(boundType, "m_size");
                FieldInfo rotField = AccessTools.Field(boundType, "m_rot");
                FieldInfo maskField = AccessTools.Field(typeof(MineRock5), "m_rayMask");
                FieldInfo groundField = AccessTools.Field(typeof(MineRock5), "m_groundLayer");
                MethodInfo setupMethod = AccessTools.Method(typeof(MineRock5), "SetupColliders");
                MethodInfo supportMethod = AccessTools.Method(typeof(MineRock5), "UpdateSupport");
                if (_hitAreasField == null || boundField == null || posField == null || sizeField == null || rotField == null
                    || maskField == null || groundField == null || setupMethod == null || supportMethod == null) return false;
                _haveSetupBounds = AccessTools.FieldRefAccess<MineRock5, bool>("m_haveSetupBounds");
                _nview = AccessTools.FieldRefAccess<MineRock5, ZNetView>("m_nview");
                _collider = AccessTools.FieldRefAccess<Collider>(areaType, "m_collider");
                _meshFilter = AccessTools.FieldRefAccess<MeshFilter>(areaType, "m_meshFilter");
                _health = AccessTools.FieldRefAccess<float>(areaType, "m_health");
                _supported = AccessTools.FieldRefAccess<bool>(areaType, "m_supported");
                _rayMask = AccessTools.StaticFieldRefAccess<int>(maskField);
                _groundLayer = AccessTools.StaticFieldRefAccess<int>(groundField);
                _setupColliders = AccessTools.MethodDelegate<Action<MineRock5>>(setupMethod);
                _updateSupport = AccessTools.MethodDelegate<Action<MineRock5>>(supportMethod);
                // One read of a part's box across the private boundary.
                DynamicMethod dm = new DynamicMethod("GapCloserReadBound", typeof(void),
                    new[] { typeof(object), typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType(), typeof(Quaternion).MakeByRefType() },
                    typeof(RockSupport).Module, true);
                ILGenerator il = dm.GetILGenerator();
                // Each pass stores one field of the part's bound into the matching out argument:
                // the by-ref argument goes on the stack first, then the field is read through the
                // address of the bound struct, so the struct is never copied out whole.
                foreach ((int which, FieldInfo f, Type t) in new[] { (1, posField, typeof(Vector3)), (2, sizeField, typeof(Vector3)), (3, rotField, typeof(Quaternion)) })
                {
                    // Argument 1 takes the position, 2 the size and 3 the rotation, matching the
                    // order of the BoundReader delegate.
                    il.Emit(which == 1 ? OpCodes.Ldarg_1 : which == 2 ? OpCodes.Ldarg_2 : OpCodes.Ldarg_3);
                    il.Emit(OpCodes.Ldarg_0);
                    // The area comes in as object, so it is cast to the private part type before
                    // its field address can be taken.
                    il.Emit(OpCodes.Castclass, areaType);
                    il.Emit(OpCodes.Ldflda, boundField);
                    il.Emit(OpCodes.Ldfld, f);
                    il.Emit(OpCodes.Stobj, t);
                }
                il.Emit(OpCodes.Ret);
                _readBound = (BoundReader)dm.CreateDelegate(typeof(BoundReader));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Name + ": binding failed (" + ex.GetType().Name + ": " + ex.Message + ")");
                return false;
            }
        }

        // The tint shader comes from a bundle the mod carries as a resource.
        private const string BundleResource = "GapCloser.gapcloser_rocksupport";

        private static void LoadTint()
        {
            Shader shader = null;
            try
            {
                using (Stream bundleStream = typeof(RockSupport).Assembly.GetManifestResourceStream(BundleResource))
                {
                    if (bundleStream != null)
                    {
                        byte[] bundleBytes = new byte[bundleStream.Length];
                        // Read can return fewer bytes than asked, so it loops until the whole
                        // bundle is in memory.
                        int got = 0;
                        while (got < bundleBytes.Length) got += bundleStream.Read(bundleBytes, got, bundleBytes.Length - got);
                        AssetBundle bundle = AssetBundle.LoadFromMemory(bundleBytes);
                        if (bundle != null)
                        {
                            shader = bundle.LoadAsset<Shader>("GapCloserRockTint");
                            // Unloading with false keeps the shader loaded while the bundle is
                            // freed.
                            bundle.Unload(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Name + ": the tint shader did not load (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
            // Without a shader this platform supports, the tint is left unset and only the hover
            // text works.
            if (shader == null || !shader.isSupported) return;
            _tint = new Material(shader) { name = "GapCloser rock tint" };
            _fallsBlock = Block(_fallsColor.Value);
            _bestBlock = Block(_bestColor.Value);
            _anchorBlock = Block(_anchorColor.Value);
            _heldBlock = Block(_heldColor.Value);
        }

        private static MaterialPropertyBlock Block(Color color)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor("_Color", color);
            return block;
        }

        private static void Register()
        {
            new Terminal.ConsoleCommand(Command, "switches the mine rock support view on and off", Switch);
        }

        private static void Switch(Terminal.ConsoleEventArgs args)
        {
            _on = !_on;
            if (!_on) Forget();
            args.Context.AddString(Command + ": " + (_on ? "on" : "off"));
            Plugin.Log.LogInfo(Name + ": switched " + (_on ? "on" : "off") + " by " + Command);
        }

        // Prefix of MineRock5's Damage: the player's own hit, before the game takes anything
        // away. Only a player's own hit matters here; whatever was held together before it is
        // kept beside which parts were left, compared later with what then went.
        private static void Damaged(MineRock5 __instance, HitData hit)
        {
            if (!_on || __instance == null || hit == null || Player.m_localPlayer == null || hit.GetAttacker() != Player.m_localPlayer) return;
            try
            {
                Focus(__instance);
                // The parts are read again here, before the game applies the damage, so the kept
                // state is the one just before the hit.
                Refresh(__instance);
                // A hit still waiting is settled first as early, so its snapshot is not mixed into
                // the new one.
                if (_pending != null) Resolve(_pending, true);
                _pending = new Pending
                {
                    Rock = __instance,
                    Parts = Areas.ToArray(),
                    Alive = (bool[])_alive.Clone(),
                    Outside = (bool[])_outside.Clone(),
                    Own = (int[][])_own.Clone(),
                    Hit = HitParts(__instance, hit),
                    At = Time.time
                };
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Name + ": could not keep the state before a hit (" + ex.GetType().Name + ": " + ex.Message + ")");
                _pending = null;
            }
            // A refresh is pushed a little later, so the next one comes soon after the game has
            // applied the hit.
            _nextRefresh = Time.time + 0.15f;
            // This only brings the next self-check forward and never pushes it later.
            _nextCheck = Math.Min(_nextCheck, Time.time + 0.5f);
        }

        // Which parts of this rock the hit landed on: by the part's own collider, or - for an
        // area hit or one without a collider - by what of the rock is near the point.
        private static bool[] HitParts(MineRock5 rock, HitData hit)
        {
            bool[] hits = new bool[Areas.Count];
            // An area hit, or one without a collider, is matched by an overlap at the hit point
            // instead; a point hit gets a small sphere of 0.05.
            if (hit.m_hitCollider == null || hit.m_radius > 0f)
            {
                float radius = hit.m_radius > 0f ? hit.m_radius : 0.05f;
                int n = Physics.OverlapSphereNonAlloc(hit.m_point, radius, Buffer, _rayMask.Invoke());
                for (int i = 0; i < n; i++)
                {
                    Transform t = Buffer[i].transform.parent;
                    // Only colliders whose parent, or the parent's parent, is this rock's
                    // transform count, so a nearby rock's parts are never marked.
                    if (t != rock.transform && (t == null || t.parent != rock.transform)) continue;
                    int index;
                    if (IndexOf.TryGetValue(Buffer[i], out index)) hits[index] = true;
                }
            }
            else
            {
                int index;
                if (IndexOf.TryGetValue(hit.m_hitCollider, out index)) hits[index] = true;
            }
            return hits;
        }

        // The outcome of a hit is compared once a part is seen gone and the rock had a moment
        // to settle, or after a while at the latest.
        private static void Watch()
        {
            Pending p = _pending;
            if (p == null) return;
            if (p.Rock == null)
            {
                Resolve(p, false);
                return;
            }
            // Only the first part seen with no health left starts the settle timer; later losses
            // do not move it.
            if (!p.Changed)
            {
                for (int i = 0; i < p.Alive.Length; i++)
                {
                    if (p.Alive[i] && _health.Invoke(p.Parts[i]) <= 0f)
                    {
                        p.Changed = true;
                        p.ChangedAt = Time.time;
                        break;
                    }
                }
            }
            // For example, a hit at 10.0 s that takes a part at 10.2 s is compared at 10.7 s; with
            // no loss seen it gives up at 12.5 s.
            if ((p.Changed && Time.time - p.ChangedAt >= SettleSeconds) || Time.time - p.At >= GiveUpSeconds) Resolve(p, false);
        }

        private static void Resolve(Pending p, bool early)
        {
            _pending = null;
            int n = p.Alive.Length;
            bool stillThere = p.Rock != null;
            List<int> gone = new List<int>();
            List<int> broke = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // When the rock object is gone, every part that was alive counts as gone.
                bool up = stillThere && _health.Invoke(p.Parts[i]) > 0f;
                if (!p.Alive[i] || up) continue;
                gone.Add(i);
                if (p.Hit[i]) broke.Add(i);
            }
            // Nothing went, for example a hit that only took health off, so there is nothing to
            // compare or count.
            if (gone.Count == 0) return;
            // An early resolve means a new hit came before this one settled, so the loss may have
            // more than one cause; with no hit part broken, the loss came from elsewhere. Neither
            // case is counted as a match or a difference.
            if (early || broke.Count == 0)
            {
                _skipped++;
                if (_logChecks.Value) Plugin.Log.LogInfo(Name + ": hit on " + Label(p.Rock) + ": " + gone.Count + " parts lost "
                    + (early ? "while the next hit came" : "with no hit part broken (another player or something else)") + ", not compared");
                return;
            }
            _hitsBroke++;
            bool[] before = new bool[n];
            // The replay takes in the parts already gone before the hit as its starting state;
            // after it runs, the same array marks what it expects to be down.
            for (int i = 0; i < n; i++) before[i] = !p.Alive[i];
            RockSupportModel.Replay(p.Outside, p.Own, before, broke.ToArray(), new bool[n]);
            List<int> predicted = new List<int>();
            // A part is predicted to fall when it was standing before the hit, is left unsupported
            // by the replay, and is not one of the parts the hit broke itself.
            for (int i = 0; i < n; i++)
                if (before[i] && p.Alive[i] && !broke.Contains(i)) predicted.Add(i);
            // What fell is every part lost except the broken ones, so both lists leave out the
            // parts the hit took away directly.
            List<int> fell = gone.FindAll(i => !broke.Contains(i));
            // The counts are compared first, so that with equal counts one containment check is
            // enough; this holds because neither list has duplicates.
            bool same = predicted.Count == fell.Count && predicted.TrueForAll(fell.Contains);
            if (same) _matched++; else _differed++;
            string line = Name + ": hit on " + Label(p.Rock) + " broke " + ShortList(broke) + ": predicted to fall " + ShortList(predicted)
                + ", fell " + ShortList(fell) + ", " + (same ? "MATCH" : "DIFFERENT");
            if (!same)
            {
                Plugin.Log.LogWarning(line + " (predicted only " + ShortList(predicted.FindAll(i => !fell.Contains(i))) + ", fell only "
                    + ShortList(fell.FindAll(i => !predicted.Contains(i))) + ")");
                return;
            }
            if (_logChecks.Value) Plugin.Log.LogInfo(line);
        }

        private static string Label(MineRock5 rock)
        {
            return rock != null ? rock.name + " at (" + rock.transform.position.x.ToString("0") + ", " + rock.transform.position.z.ToString("0") + ")" : "a rock gone meanwhile";
        }

        internal static string ShortList(List<int> list)
        {
            if (list.Count <= 15) return "[" + string.Join(",", list) + "]";
            return "[" + string.Join(",", list.GetRange(0, 15)) + ",... " + list.Count + "]";
        }

        // What the numbers mean, in a text file that can be opened without the UI: the state
        // the tint is drawn from.
        public static string Snapshot(string folder)
        {
            if (!_on) return "rock support: off";
            if (_rock == null || Areas.Count == 0) return "rock support: no rock in focus";
            // The folder is made when needed, so the file can be written on the first call.
            Directory.CreateDirectory(folder);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("rock " + Label(_rock) + ": " + _aliveCount + " of " + Areas.Count + " parts left, " + _fallsNow + " loose, best part " + _best + " drops " + _bestFalls + ", " + _anchors + " held from outside, hovered part " + _hovered);
            sb.AppendLine("part,alive,outside,supported,drops_if_broken,holds,kind,touching");
            // Both bounds are checked, because the arrays are only made larger or smaller when the
            // part count changes.
            for (int i = 0; i < Areas.Count && i < _alive.Length; i++)
                sb.AppendLine(i + "," + (_alive[i] ? 1 : 0) + "," + (_outside[i] ? 1 : 0) + "," + (_now[i] ? 1 : 0) + "," + _falls[i] + "," + _holds[i] + "," + KindOf(i) + "," + (_own[i] != null ? string.Join(" ", _own[i]) : ""));
            File.WriteAllText(Path.Combine(folder, "rock_state.txt"), sb.ToString());
            return "rock support: " + Label(_rock) + ", " + _aliveCount + " of " + Areas.Count + " parts left, " + _fallsNow + " loose, best part " + _best + " drops " + _bestFalls
                + ", hovered part " + _hovered + "; this session " + _hitsBroke + " hits broke parts, " + _matched + " matched, " + _differed + " different, " + _skipped + " not compared";
        }

        // --- the view itself ---

        private static void Focus(MineRock5 rock)
        {
            if (rock != _rock)
            {
                _rock = rock;
                _nextRefresh = 0f;
                _lastRevision = 0;
            }
            _lastSeen = Time.time;
        }

        private static void Forget()
        {
            _rock = null;
            _hovered = -1;
            _hoverFor = int.MinValue;
            Areas.Clear();
        }

        // Once a frame: a key, the ray pick for what the player looks at, and the per-rock
        // working followed by the drawing.
        internal static void Frame()
        {
            if (!_on) return;
            // The key does nothing while text is being typed, so typing the letter does not switch
            // the tint.
            if (_tint != null && _toggleKey.Value.IsDown() && !OcclusionCulling.Typing())
            {
                _show = !_show;
                Plugin.Log.LogInfo(Name + ": tint " + (_show ? "shown" : "hidden") + " by " + _toggleKey.Value);
                if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    "Rock support tint " + (_show ? "on" : "off"), 0, null);
            }
            Player player = Player.m_localPlayer;
            Camera cam = Utils.GetMainCamera();
            if (player == null || cam == null)
            {
                if (_rock != null) Forget();
                return;
            }
            // The hovered part is cleared every frame and only set again when the ray lands on a
            // known part of the rock in focus.
            _hovered = -1;
            if (Physics.Raycast(new Ray(cam.transform.position, cam.transform.forward), out RaycastHit hit, MaxDistance, _rayMask.Invoke(), QueryTriggerInteraction.Ignore)
                && hit.collider != null)
            {
                MineRock5 rock = hit.collider.GetComponentInParent<MineRock5>();
                if (rock != null)
                {
                    Focus(rock);
                    int index;
                    // A rock just focused this frame has no parts read yet, so its hovered part
                    // waits for the next refresh.
                    if (rock == _rock && IndexOf.TryGetValue(hit.collider, out index)) _hovered = index;
                }
            }
            Watch();
            if (_rock == null)
            {
                if (Areas.Count > 0) Forget();
                return;
            }
            // A rock not looked at or hit for 60 s, or more than 60 units away, is dropped.
            if (Time.time - _lastSeen > 60f || Vector3.Distance(player.transform.position, _rock.transform.position) > 60f)
            {
                Forget();
                return;
            }
            ZNetView zn = _nview.Invoke(_rock);
            if (zn == null || !zn.IsValid())
            {
                Forget();
                return;
            }
            uint revision = zn.GetZDO().DataRevision;
            // A change in the rock's network data, for example a part broken by someone else,
            // refreshes at once instead of waiting for the timer.
            if (Time.time >= _nextRefresh || revision != _lastRevision)
            {
                _nextRefresh = Time.time + RefreshSeconds;
                _lastRevision = revision;
                try
                {
                    Refresh(_rock);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(Name + ": refresh failed and the view stops (" + ex.GetType().Name + ": " + ex.Message + ")");
                    // A failed refresh switches the whole view off instead of retrying every
                    // frame; the console command can turn it on again.
                    _on = false;
                    Forget();
                    return;
                }
            }
            Draw(cam);
            Stats();
        }

        // Reads the rock's parts and works the support out. The parts' own types and fields
        // are not in the game's public assembly, so their fields are read by name through the
        // accessors built once in Bind.
        private static void Refresh(MineRock5 rock)
        {
            if (!_haveSetupBounds.Invoke(rock))
            {
                _setupColliders.Invoke(rock);
                // Setting the flag stops the colliders from being built again on the next refresh.
                _haveSetupBounds.Invoke(rock) = true;
            }
            Areas.Clear();
            IndexOf.Clear();
            // If the part list is missing or not a list, the view keeps nothing for this rock.
            if (!(_hitAreasField.GetValue(rock) is System.Collections.IList list)) return;
            foreach (object a in list) Areas.Add(a);
            int n = Areas.Count;
            // The work arrays are built again only when the part count changes, so with the same
            // count the old values stay until they are overwritten below.
            if (_outside.Length != n)
            {
                _outside = new bool[n];
                _alive = new bool[n];
                _now = new bool[n];
                _scratch = new bool[n];
                _own = new int[n][];
                _falls = new int[n];
                _holds = new int[n];
                _hangs = new bool[n];
            }
            for (int i = 0; i < n; i++)
            {
                Collider c = _collider.Invoke(Areas[i]);
                // The first part that owns a collider keeps it, so a collider shared by two parts
                // maps to the lower index.
                if (c != null && !IndexOf.ContainsKey(c)) IndexOf[c] = i;
                _alive[i] = _health.Invoke(Areas[i]) > 0f;
            }
            Vector3 center = rock.transform.position;
            int mask = _rayMask.Invoke();
            int ground = _groundLayer.Invoke();
            for (int i = 0; i < n; i++)
            {
                object a = Areas[i];
                _readBound.Invoke(a, out Vector3 pos, out Vector3 size, out Quaternion rot);
                Collider own = _collider.Invoke(a);
                int count = Physics.OverlapBoxNonAlloc(center + pos, size, Buffer, rot, mask);
                // A full buffer means some touching colliders were not seen, so the support worked
                // out for that part may be short of what is really there.
                if (count >= QueryBuffer)
                {
                    _fullQueries++;
                    if (!_loggedFull)
                    {
                        _loggedFull = true;
                        Plugin.Log.LogInfo(Name + ": a part's box touched " + QueryBuffer + " colliders or more (the game's buffer is full there too), first time this session");
                    }
                }
                bool outside = false;
                Touching.Clear();
                for (int k = 0; k < count; k++)
                {
                    Collider c = Buffer[k];
                    // The part's own collider, anything with a rigidbody and triggers never hold a
                    // part.
                    if (c == own || c.attachedRigidbody != null || c.isTrigger) continue;
                    if (c.gameObject.layer == ground)
                    {
                        outside = true;
                        continue;
                    }
                    // Something without a destructible owner holds the part; another
                    // destructible holds it only when it lies lower than the rock.
                    IDestructible owner = c.gameObject.GetComponentInParent<IDestructible>();
                    if (owner == null)
                    {
                        outside = true;
                    }
                    else if ((object)owner == rock && IndexOf.TryGetValue(c, out int other))
                    {
                        Touching.Add(other);
                    }
                    else if (c.transform.position.y < center.y)
                    {
                        outside = true;
                    }
                }
                _outside[i] = outside;
                // Null stands for no touching parts, which saves an empty array for each part
                // alone.
                _own[i] = Touching.Count > 0 ? Touching.ToArray() : null;
            }
            // A -1 here means no part is taken away: this gives the support as it stands now.
            RockSupportModel.Run(_outside, _own, -1, Array.ConvertAll(_alive, a => !a), _now);
            _fallsNow = RockSupportModel.Falls(_alive, _now, -1);
            RockSupportModel.Classify(_outside, _own, _alive, _now, _scratch, _falls, _holds, _hangs);
            _best = -1;
            _bestFalls = 0;
            _anchors = 0;
            _aliveCount = 0;
            for (int i = 0; i < n; i++)
            {
                if (!_alive[i]) continue;
                _aliveCount++;
                if (_outside[i]) _anchors++;
                // A strict greater-than keeps the lowest index among ties and leaves _best at -1
                // when no part drops anything.
                if (_falls[i] > _bestFalls)
                {
                    _bestFalls = _falls[i];
                    _best = i;
                }
            }
            _hoverFor = int.MinValue;
            _refreshes++;
            if (!_loggedFirst)
            {
                _loggedFirst = true;
                Plugin.Log.LogInfo(Name + ": first rock " + rock.name + ": " + _aliveCount + " of " + n + " parts left, " + _fallsNow + " fall at the next hit, the best part drops "
                    + _bestFalls + ", " + _anchors + " held from outside, first time this session");
            }
            if (_selfCheck.Value && Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + SelfCheckSeconds;
                SelfCheck(rock, n);
            }
        }

        private static void SelfCheck(MineRock5 rock, int n)
        {
            // This runs the game's own support update on the rock, and it writes the game's own
            // log line and supported flags, then compares with ours part by part.
            _updateSupport.Invoke(rock);
            _checks++;
            int diff = 0;
            int first = -1;
            for (int i = 0; i < n; i++)
            {
                _compared++;
                if (_supported.Invoke(Areas[i]) != _now[i])
                {
                    diff++;
                    if (first < 0) first = i;
                }
            }
            _mismatches += diff;
            // Only the first difference in the session is written out in full; the rest are only
            // counted in the stats.
            if (diff > 0 && !_loggedMismatch)
            {
                _loggedMismatch = true;
                Plugin.Log.LogWarning(Name + ": " + diff + " of " + n + " parts differ from the game's own check on " + rock.name + " (part " + first + ": game "
                    + _supported.Invoke(Areas[first]) + ", ours " + _now[first] + ", alive " + _alive[first] + ", outside " + _outside[first] + "), first time this session");
            }
        }

        // --- drawing ---

        private static void Draw(Camera cam)
        {
            if (_tint == null || _rock == null || !_show) return;
            for (int i = 0; i < Areas.Count && i < _alive.Length; i++)
            {
                Kind kind = KindOf(i);
                MaterialPropertyBlock block = kind == Kind.Holds ? _bestBlock
                    : kind == Kind.Drops ? _fallsBlock
                    : _showAnchors.Value && kind == Kind.Held ? _heldBlock
                    : _showAnchors.Value && kind == Kind.Outside ? _anchorBlock
                    : null;
                if (block == null) continue;
                // The part's own mesh, every submesh of it.
                MeshFilter filter = _meshFilter.Invoke(Areas[i]);
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) continue;
                Matrix4x4 local = filter.transform.localToWorldMatrix;
                // Each submesh is drawn separately with the tint, so the colour covers the whole
                // part and casts no shadow.
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                    Graphics.DrawMesh(mesh, local, _tint, 0, cam, sub, block, ShadowCastingMode.Off, false);
            }
        }

        // For the hover text of the rock in focus: what taking the part away does. Called
        // after the original method, which has to have run by now.
        private static void HoverText(MineRock5 __instance, ref string __result)
        {
            if (!_on || __instance == null || __instance != _rock || Areas.Count == 0) return;
            // The key changes with every refresh and hovered part; for example, refresh 3 with
            // part 5 gives 3077, so the cached text is built again only when one of them or the
            // game's own text changes. It assumes fewer than 1024 parts.
            int key = _refreshes * 1024 + _hovered;
            // The reference check rebuilds the text when the original method returns a new string,
            // even when the key is the same.
            if (key != _hoverFor || !ReferenceEquals(__result, _hoverBase))
            {
                _hoverFor = key;
                _hoverBase = __result;
                StringBuilder sb = new StringBuilder(__result);
                sb.Append("\n<size=80%><color=#C9A46A>" + _aliveCount + " parts left, " + _fallsNow + " loose (they drop when you break any part)</color>");
                if (_best >= 0) sb.Append("\n<color=#7FB0BC>Best part to break drops " + _bestFalls + "</color>");
                if (_hovered >= 0 && _hovered < _alive.Length && _alive[_hovered])
                {
                    int i = _hovered;
                    string text = KindOf(i) == Kind.Outside ? "held from outside, breaking it drops nothing (red)"
                        : KindOf(i) == Kind.Holds ? "holds " + _holds[i] + " other parts, breaking it drops " + _falls[i] + " (blue)"
                        : KindOf(i) == Kind.Drops ? (_now[i] ? "hangs on a blue part, drops when that breaks" : "loose, drops when you break any part") + (_holds[i] > 0 ? ", breaking it drops " + _falls[i] : "") + " (green)"
                        : "held by other parts, breaking it drops nothing (yellow)";
                    sb.Append("\n<color=#A8A8A8>This part: " + text + "</color>");
                }
                sb.Append("</size>");
                _hoverText = sb.ToString();
            }
            // The cached text is returned on every call, including calls where nothing was
            // rebuilt.
            __result = _hoverText;
        }

        private static Kind KindOf(int i)
        {
            if (!_alive[i]) return Kind.Dead;
            // A part unsupported now drops at any break; a part that hangs on a holding part also
            // drops, and both take this before the holds check.
            if (!_now[i]) return Kind.Drops;
            if (_hangs[i]) return Kind.Drops;
            // Only parts that hold something and do not drop themselves show as blue.
            if (_holds[i] > 0) return Kind.Holds;
            return _outside[i] ? Kind.Outside : Kind.Held;
        }

        private static void Stats()
        {
            if (Time.time < _nextStat) return;
            _nextStat = Time.time + StatSeconds;
            if (_refreshes > 0 && _logChecks.Value) Plugin.Log.LogInfo(Name + ": last " + StatSeconds.ToString("0") + " s: " + _refreshes + " refreshes, self-check " + _checks + " times over " + _compared + " parts, " + _mismatches + " differ from the game; "
                + _fullQueries + " full queries; this session " + _hitsBroke + " hits broke parts, " + _matched + " outcomes matched, " + _differed + " different, " + _skipped + " not compared");
            // The per-period counts start again from zero; the hit outcome counts run for the
            // whole session.
            _refreshes = _checks = _compared = _mismatches = _fullQueries = 0;
        }

        private sealed class Pending
        {
            public MineRock5 Rock;
            public object[] Parts;
            public bool[] Alive;
            public bool[] Outside;
            public bool[] Hit;
            public int[][] Own;
            public float At;
            public float ChangedAt;
            public bool Changed;
        }

        private delegate void BoundReader(object area, out Vector3 pos, out Vector3 size, out Quaternion rot);

        private enum Kind
        {
            Dead,
            Drops,
            Holds,
            Outside,
            Held
        }
    }
}
