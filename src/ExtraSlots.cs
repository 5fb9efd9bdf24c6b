using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GapCloser.Fixes
{
  /// <summary>
  /// Skips ExtraSlots' BowsBeforeHoes quiver count on every item count while that mod is not
  /// installed.
  /// </summary>
  internal static class ExtraSlotsCountItems
  {
    private const string Name = "ExtraSlotsCountItems";
    private static readonly string[] CheckedVersions = { "1.2.21" };
    private const string PostfixType = "ExtraSlots.Compatibility.BBHCompat+Inventory_CountItems_BBHFix";
    private static AccessTools.FieldRef<bool> _bbhOn;
    private static bool _logged;

    public static void Apply(Harmony harmony, ConfigFile config)
    {
      var bind = config.Bind("Fixes", Name, true,
        "ExtraSlots 1.2.21: skips its BowsBeforeHoes quiver count on every item count while that mod is not installed (it only made garbage then).");
      if (!bind.Value || !Plugin.TargetMatches(Name, "shudnal.ExtraSlots", CheckedVersions)) return;
      // its type and switch by name: they only exist with ExtraSlots installed
      var postfix = AccessTools.TypeByName(PostfixType) is Type t ? AccessTools.Method(t, "Postfix") : null;
      var bbh = AccessTools.TypeByName("ExtraSlots.Compatibility.BBHCompat");
      var field = bbh == null ? null : AccessTools.Field(bbh, "isEnabled");
      if (postfix == null || field == null || !field.IsStatic || field.FieldType != typeof(bool))
      {
        Plugin.Log.LogWarning($"{Name}: ExtraSlots' item count postfix or its BowsBeforeHoes switch not found, the fix stays off");
        return;
      }

      _bbhOn = AccessTools.StaticFieldRefAccess<bool>(field);
      harmony.Patch(postfix, prefix: new HarmonyMethod(AccessTools.Method(typeof(ExtraSlotsCountItems), nameof(Prefix))));
      Plugin.Log.LogInfo($"{Name}: on for ExtraSlots {CheckedVersions[0]} (BowsBeforeHoes support {(_bbhOn() ? "on, so the postfix still runs" : "off")})");
    }

    // ExtraSlots' Inventory.CountItems postfix only matters while its BowsBeforeHoes switch is on;
    // otherwise it is skipped.
    private static bool Prefix()
    {
      // Read on every call, so turning the switch on later lets the postfix run again.
      if (_bbhOn()) return true;
      if (!_logged)
      {
        _logged = true;
        Plugin.Log.LogInfo($"{Name}: skipped ExtraSlots' quiver count, BowsBeforeHoes is not there, first time this session");
      }

      return false;
    }
  }

  /// <summary>
  /// Replaces ExtraSlots' API.FindSlot with a lookup on each slot's id: in one pass over the slot
  /// list, a slot matches when its id equals the name or the name with the "Custom" prefix, without
  /// building any slot's text.
  /// </summary>
  internal static class ExtraSlotsFindSlot
  {
    private const string Name = "ExtraSlotsFindSlot";
    public const string TargetGuid = "shudnal.ExtraSlots";
    private static readonly string[] CheckedVersions = { "1.2.21" };
    private static AccessTools.FieldRef<object, string> _idOf;
    private static FieldInfo _slots;
    private static Type _slotType;
    private static bool _logged;

    // prefixed names by lookup name, kept up to 1024 entries
    private static readonly Dictionary<string, string> CustomIds = new Dictionary<string, string>();

    public static void Apply(Harmony harmony, ConfigFile config)
    {
      var bind = config.Bind("Fixes", Name, true,
        "ExtraSlots 1.2.21: finds a slot for other mods (API.FindSlot) without building a text for every slot it checks. Same slot found, less garbage every frame mods like CosmeticArmor look up their slots.");
      if (!bind.Value || !Plugin.TargetMatches(Name, TargetGuid, CheckedVersions)) return;
      // all by name: the types only exist with ExtraSlots installed
      var api = AccessTools.TypeByName("ExtraSlots.API");
      var find = api == null ? null : AccessTools.Method(api, "FindSlot", new[] { typeof(string) });
      var slotsHolder = AccessTools.TypeByName("ExtraSlots.Slots");
      _slotType = AccessTools.TypeByName("ExtraSlots.Slots+Slot");
      _slots = slotsHolder == null ? null : AccessTools.Field(slotsHolder, "slots");
      var idField = _slotType == null ? null : AccessTools.Field(_slotType, "_id");
      // The transpiler hands the array to Find typed as object[] and casts its result back to the
      // slot type, so the field, return and id types are checked first.
      if (find == null || _slots == null || _slotType == null || idField == null ||
          _slots.FieldType != _slotType.MakeArrayType() || find.ReturnType != _slotType || idField.FieldType != typeof(string))
      {
        Plugin.Log.LogWarning($"{Name}: ExtraSlots' FindSlot, its slot list or a slot's id not found as checked, the fix stays off");
        return;
      }

      _idOf = AccessTools.FieldRefAccess<string>(_slotType, "_id");
      harmony.Patch(find, transpiler: new HarmonyMethod(AccessTools.Method(typeof(ExtraSlotsFindSlot), nameof(Transpiler))));
      Plugin.Log.LogInfo($"{Name}: on for ExtraSlots {CheckedVersions[0]}");
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      // Drops the original body entirely and returns Find(slots, id) cast to the slot type.
      yield return new CodeInstruction(OpCodes.Ldsfld, _slots);
      yield return new CodeInstruction(OpCodes.Ldarg_0);
      yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ExtraSlotsFindSlot), nameof(Find)));
      // Find returns null when nothing matches; castclass lets null through.
      yield return new CodeInstruction(OpCodes.Castclass, _slotType);
      yield return new CodeInstruction(OpCodes.Ret);
    }

    // One pass over the array: each slot's id against the name, then against the prefixed name,
    // which is built only once it is first needed.
    private static object Find(object[] slots, string id)
    {
      if (slots == null) return null;
      string prefixed = null;
      foreach (var s in slots)
      {
        if (s == null) continue;
        var slotId = _idOf(s);
        // An exact match wins over the prefixed one within each slot, checked in array order.
        if (slotId == id) return Found(s);
        // Built at most once per call, and only when a non-null slot did not match the plain name.
        if (prefixed == null) prefixed = CustomId(id);
        if (slotId == prefixed) return Found(s);
      }

      return null;
    }

    // string.Concat(SLOT_CUSTOM_PREFIX, name), interned
    private static string CustomId(string id)
    {
      // A null name becomes the bare prefix, compared as "Custom".
      if (id == null) return "Custom";
      if (CustomIds.TryGetValue(id, out var hit)) return hit;
      hit = "Custom" + id;
      // The cache stops growing at 1024 names; later names get a fresh string each call.
      if (CustomIds.Count < 1024) CustomIds[id] = hit;
      return hit;
    }

    private static object Found(object slot)
    {
      if (!_logged)
      {
        _logged = true;
        Plugin.Log.LogInfo($"{Name}: found slot {_idOf(slot)} without building texts, first time this session");
      }

      return slot;
    }
  }

  /// <summary>
  /// Shortens teleports and portal trips: the fade to black and back takes the configured seconds,
  /// and once the screen is fully black the game's teleport timer is moved just past its 8 s wait,
  /// so the trip ends as soon as the destination is ready. With LogTeleports on, each trip's
  /// timeline and the frame times of the 5 s after arrival go to the log.
  /// </summary>
  internal static class FastTeleport
  {
    private const string Name = "FastTeleport";
    private static readonly AccessTools.FieldRef<Player, float> Timer = AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
    private static readonly AccessTools.FieldRef<Player, Vector3> FromPos = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportFromPos");
    private static readonly AccessTools.FieldRef<Player, Vector3> TargetPos = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
    private static readonly AccessTools.FieldRef<Player, bool> Distant = AccessTools.FieldRefAccess<Player, bool>("m_distantTeleport");
    private static ConfigEntry<float> _fade;
    private static ConfigEntry<bool> _log;
    // just past the game's 8 s wait on its own timer
    private const float PastGameWaits = 8.01f;

    // one trip's timeline, kept until the player stops teleporting: each leg's moment, -1 while it has not
    // happened; black is when the screen was full black and the timer moved on
    private class Trip
    {
      public float Start;
      public Vector3 From, To;
      public bool Portal, LoadedAtStart;
      public float Black = -1, Moved = -1, Ready = -1;
    }
    private static Trip _trip;

    // the frames after an arrival, logged on their own
    private const float AfterSeconds = 5;
    private const float SlowFrameMs = 40;
    private const float MovedWithin = 1f; // horizontal distance to the target at which the player counts as moved
    private static float _afterUntil = -1; // unscaledTime end of the last trip's arrival watch, -1 off
    private static float _afterWorst;
    private static int _afterSlow, _afterFrames;
    private static double _afterSum;

    public static void Apply(Harmony harmony, ConfigFile config)
    {
      var bind = config.Bind("Fixes", Name, true,
        "Teleports and portals take only as long as loading the destination really needs: a short fade to black, the move at once, and back as soon as the area, its floor and (with ValheimCommunityPatch) the server's buildings are there. Works only with the checked game versions.");
      _fade = config.Bind("Fixes", "FastTeleportFadeSeconds", 0.25f, new ConfigDescription("Seconds the screen takes to fade to black, and back, on a teleport (the game uses 1).", new AcceptableValueRange<float>(0.05f, 1f)));
      _log = config.Bind("Debug", "LogTeleports", false, "Writes one line per teleport to the log: distance, whether the destination was loaded already, and when the screen was black, the player moved, the area was ready and the trip ended.");
      if (!bind.Value || !Plugin.GameMatches(Name)) return;
      var update = AccessTools.Method(typeof(Player), "UpdateTeleport");
      harmony.Patch(update,
        prefix: new HarmonyMethod(AccessTools.Method(typeof(FastTeleport), nameof(BeforeUpdate))),
        postfix: new HarmonyMethod(AccessTools.Method(typeof(FastTeleport), nameof(AfterUpdate))));
      harmony.Patch(AccessTools.Method(typeof(Hud), "GetFadeDuration"),
        postfix: new HarmonyMethod(AccessTools.Method(typeof(FastTeleport), nameof(Fade))));
      Plugin.Log.LogInfo($"{Name}: on, fade {_fade.Value} s, log {_log.Value}");
    }

    // starts the trip's timeline on its first frame, and once the screen is fully black moves the
    // game's teleport timer past its wait
    private static void BeforeUpdate(Player __instance)
    {
      if (__instance != Player.m_localPlayer || !__instance.IsTeleporting()) return;
      if (_trip == null)
      {
        var target = TargetPos(__instance);
        // Recorded on the first teleporting frame; _trip stays set until AfterUpdate sees the
        // teleport end.
        _trip = new Trip { Start = Time.time, From = FromPos(__instance), To = target,
          Portal = Distant(__instance), LoadedAtStart = ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(target) };
      }

      var hud = Hud.instance;
      // The timer is moved only once the loading screen is at least 99% opaque, so the jump never
      // shows.
      if (hud == null || hud.m_loadingScreen == null || hud.m_loadingScreen.alpha < 0.99f) return;
      // Once at or past 8.01 s the timer is left alone, so Black is recorded only once.
      if (Timer(__instance) >= PastGameWaits) return;
      Timer(__instance) = PastGameWaits;
      _trip.Black = Time.time - _trip.Start;
    }

    // after the game's update: notes when the player reached the target and when its area was
    // ready, and logs the trip once it is over
    private static void AfterUpdate(Player __instance)
    {
      if (__instance != Player.m_localPlayer || _trip == null) return;
      var dt = Time.time - _trip.Start;
      var pos = __instance.transform.position;
      // Distance is measured in x and z only, so a height difference at the target does not delay
      // Moved.
      if (_trip.Moved < 0 && new Vector2(pos.x - _trip.To.x, pos.z - _trip.To.z).magnitude < MovedWithin) _trip.Moved = dt;
      // Area readiness is only noted after the move, so Ready never comes before Moved.
      if (_trip.Moved >= 0 && _trip.Ready < 0 && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(_trip.To)) _trip.Ready = dt;
      if (__instance.IsTeleporting()) return;
      var done = _trip;
      // Cleared even when logging is off, so the next teleport starts a new timeline.
      _trip = null;
      if (!_log.Value) return;
      Plugin.Log.LogInfo($"{Name}: {(done.Portal ? "portal" : "teleport")} of {Vector3.Distance(done.From, done.To):0} m, destination {(done.LoadedAtStart ? "loaded already" : "not loaded")}: " +
        $"black {Seconds(done.Black)}, moved {Seconds(done.Moved)}, area ready {Seconds(done.Ready)}, done {dt:0.00} s{(dt >= 15 ? " (the game's 15 s fallback)" : "")}");
      // The arrival watch is only armed for logged trips; a new trip restarts it.
      _afterUntil = Time.unscaledTime + AfterSeconds;
      _afterSlow = _afterFrames = 0;
      _afterWorst = 0;
      _afterSum = 0.0;
    }

    /// <summary>Every frame: for 5 s after a logged trip's end, counts the frames over 40 ms and logs the worst and the average.</summary>
    internal static void Frame()
    {
      if (_afterUntil < 0) return; // no trip to watch
      var ms = Time.unscaledDeltaTime * 1000;
      _afterFrames++;
      _afterSum += ms;
      if (ms > SlowFrameMs) _afterSlow++;
      if (ms > _afterWorst) _afterWorst = ms;
      // The frame that reaches the end of the window is still counted before the log.
      if (Time.unscaledTime < _afterUntil) return;
      _afterUntil = -1;
      Plugin.Log.LogInfo($"{Name}: the {AfterSeconds:0} s after arrival: {_afterSlow} frames over {SlowFrameMs:0} ms, worst {_afterWorst:0} ms, average {_afterSum / _afterFrames:0.0} ms");
    }

    // in seconds, for a leg that may never have happened
    private static string Seconds(float value) => value < 0 ? "never" : $"{value:0.00} s";

    // the configured fade while teleporting, unless dead or sleeping
    private static void Fade(Player player, ref float __result)
    {
      // Only teleports shorten the fade; death and sleep keep the game's own duration.
      if (player != null && player.IsTeleporting() && !player.IsDead() && !player.IsSleeping()) __result = _fade.Value;
    }
  }
}
