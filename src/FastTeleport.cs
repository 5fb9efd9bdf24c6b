/*
 * Shortens the local player's teleports and portal trips with Harmony patches on the game's Player
 * and Hud, and can log how each trip went. Apply binds the settings and patches only if the
 * feature is on, no listed teleport mod is loaded and both Player methods pass the code check. The
 * UpdateTeleport prefix opens a Trip record in _trip and, once the loading screen is fully black,
 * pushes the teleport timer past the game's fixed waits. The postfix fills in arrival times and,
 * when teleporting ends, clears _trip and logs the trip. The TeleportTo prefix relaxes the
 * cooldown, Fade shortens the fade, and Frame reports frame times for a few seconds after a logged
 * arrival.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GapCloser.Fixes;

internal static class FastTeleport
{
  private const string Name = "FastTeleport";

  // Plugin IDs of dedicated teleport timing mods; when one of them is loaded this fix stays off.
  internal const string KnownTeleportMods = "anders.QuickTeleport,bjorn.QuickTeleport";

  /// <summary>
  /// BeforeUpdate only raises the teleport timer to this value, never lowers it.
  /// </summary>
  private const float PastGameWaits = 8.01f;
  /// <summary>
  /// The wait between trips that the cooldown log line gives for the game; BeforeTeleport writes it
  /// into the player's cooldown field to let an early trip through.
  /// </summary>
  private const float GameCooldown = 2f;
  /// <summary>
  /// Horizontal distance in metres; height is ignored, so a landing above or below the target still
  /// counts as moved.
  /// </summary>
  private const float MovedWithin = 1f;

  private static ConfigEntry<float> _fade;
  private static ConfigEntry<float> _cooldown;
  private static ConfigEntry<bool> _log;
  private static ConfigEntry<string> _otherModIDs;
  private static bool _loggedCooldown;

  /// <summary>
  /// Fingerprints handed to Plugin.CodeMatches for UpdateTeleport and TeleportTo; if either method
  /// fails the check, nothing is patched.
  /// </summary>
  private static readonly string[] CheckedUpdateCode = { "F2A68A0C" };
  private static readonly string[] CheckedTeleportCode = { "A5F320E9" };

  private static readonly AccessTools.FieldRef<Player, float> Timer =
    AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");

  private static readonly AccessTools.FieldRef<Player, Vector3> FromPos =
    AccessTools.FieldRefAccess<Player, Vector3>("m_teleportFromPos");
  private static readonly AccessTools.FieldRef<Player, Vector3> TargetPos =
    AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
  private static readonly AccessTools.FieldRef<Player, bool> Distant =
    AccessTools.FieldRefAccess<Player, bool>("m_distantTeleport");

  private static readonly AccessTools.FieldRef<Player, float> Cooldown =
    AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");

  /// <summary>
  /// Every setting is bound before any early return, so all of them appear in the config file even
  /// when the fix stays off.
  /// </summary>
  public static void Apply(Harmony harmony, ConfigFile config)
  {
    var enabled = config.Bind("3 - Fixes", Name, true,
      "Portals and teleports take only as long as loading the destination needs.");
    _fade = config.Bind("3 - Fixes", "FastTeleportFadeSeconds", 0.25f,
      new ConfigDescription("Seconds of the fade to black and back (the game uses 1).",
        new AcceptableValueRange<float>(0.05f, 1f)));
    _cooldown = config.Bind("3 - Fixes", "FastTeleportCooldownSeconds", 0.5f,
      new ConfigDescription("Seconds after a trip before the next one works (the game uses 2).",
        new AcceptableValueRange<float>(0.5f, 2f)));
    _log = config.Bind("9 - Debug", "LogTeleports", false,
      "A log line for each teleport with its timings.");
    _otherModIDs = config.Bind("3 - Fixes", "FastTeleportOtherModIDs", KnownTeleportMods,
      "Comma-separated plugin IDs whose presence disables only GapCloser's FastTeleport. " +
      "Defaults cover OdinPlus and Bjorn QuickTeleport. Add IDs for other dedicated " +
      "teleport timing mods. Empty disables this automatic check. Restart after changing it.");
    if (!enabled.Value || !Plugin.GameMatches(Name))
      return;

    var mod = OtherTeleportMod(_otherModIDs.Value, Chainloader.PluginInfos.Keys);
    if (mod != null)
    {
      Plugin.Log.LogInfo($"{Name}: off, {mod} is loaded and takes priority; " +
        "the saved FastTeleport setting is unchanged");
      return;
    }

    var update = AccessTools.Method(typeof(Player), "UpdateTeleport");
    var teleport = AccessTools.Method(typeof(Player), "TeleportTo",
      new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) });
    if (!Plugin.CodeMatches(Name, update, CheckedUpdateCode) ||
        !Plugin.CodeMatches(Name, teleport, CheckedTeleportCode))
      return;

    harmony.Patch(update,
      prefix: new HarmonyMethod(AccessTools.Method(typeof(FastTeleport), nameof(BeforeUpdate))),
      postfix: new HarmonyMethod(AccessTools.Method(typeof(FastTeleport), nameof(AfterUpdate))));
    harmony.Patch(
      AccessTools.Method(typeof(Hud), "GetFadeDuration"),
      postfix: new HarmonyMethod(AccessTools.Method(typeof(FastTeleport), nameof(Fade))));
    harmony.Patch(teleport,
      prefix: new HarmonyMethod(AccessTools.Method(typeof(FastTeleport), nameof(BeforeTeleport))));
    Plugin.Log.LogInfo(
      $"{Name}: on, fade {_fade.Value} s, cooldown {_cooldown.Value} s, log {_log.Value}");
  }

  // The first listed ID that is loaded, skipping this mod's own ID.
  private static string OtherTeleportMod(string ids, IEnumerable<string> loaded)
  {
    // Comparison ignores case, and null or empty ids returns null. Example: ids "a.One, ,b.Two"
    // with b.Two loaded: a.One is absent, the blank item trims to empty and is skipped, so "b.Two"
    // is returned.
    var present = new HashSet<string>(loaded, StringComparer.OrdinalIgnoreCase);
    foreach (var item in (ids ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
    {
      var id = item.Trim();
      if (id.Length > 0 && !string.Equals(id, Plugin.ModGuid, StringComparison.OrdinalIgnoreCase) &&
          present.Contains(id))
        return id;
    }

    return null;
  }

  private static void BeforeTeleport(Player __instance)
  {
    if (__instance != Player.m_localPlayer)
      return;

    var wait = Cooldown(__instance);
    // The field counts up toward GameCooldown. With the default 0.5 s setting, 1.2 is raised to 2
    // so the trip goes through, 0.3 is left alone and the game's own wait applies, and 2 or more
    // needs nothing.
    if (wait >= GameCooldown || wait < _cooldown.Value)
      return;

    Cooldown(__instance) = GameCooldown;
    if (_loggedCooldown)
      return;

    _loggedCooldown = true;
    Plugin.Log.LogInfo($"{Name}: a teleport {wait:0.00} s after the last trip let through " +
                       $"(the game waits {GameCooldown:0} s), first time this session");
  }

  private static void BeforeUpdate(Player __instance)
  {
    if (__instance != Player.m_localPlayer || !__instance.IsTeleporting())
      return;

    Trip trip;
    // The first teleporting update opens the Trip and samples its endpoints, the distant flag and
    // whether the target area was already ready; later updates reuse it until AfterUpdate clears
    // it.
    if (_trip == null)
    {
      var target = TargetPos(__instance);
      _trip = trip = new Trip
      {
        Start = Time.time,
        From = FromPos(__instance),
        To = target,
        Portal = Distant(__instance),
        LoadedAtStart = ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(target)
      };
    }
    else
      trip = _trip;

    var hud = Hud.instance;
    // The jump waits until the loading screen is opaque (alpha at least 0.99), so it happens
    // behind black; once the timer is at or past PastGameWaits this returns early, so Black is
    // taken when the jump is made.
    if (hud == null || hud.m_loadingScreen == null || hud.m_loadingScreen.alpha < 0.99f ||
        Timer(__instance) >= PastGameWaits)
      return;

    Timer(__instance) = PastGameWaits;
    trip.Black = Time.time - trip.Start;
  }

  private static void AfterUpdate(Player __instance)
  {
    if (__instance != Player.m_localPlayer || _trip == null)
      return;

    var trip = _trip;
    var done = Time.time - trip.Start;
    var position = __instance.transform.position;
    // Times are seconds since Start. Standing at x 100.4, z 200.3 with the target at 100, 200
    // gives 0.5 m, which sets Moved; Ready is taken only after Moved.
    if (trip.Moved < 0 && new Vector2(position.x - trip.To.x, position.z - trip.To.z).magnitude < MovedWithin)
      trip.Moved = done;
    if (trip.Moved >= 0 && trip.Ready < 0 &&
        ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(trip.To))
      trip.Ready = done;

    // Only the frame on which teleporting ends clears _trip, so the next teleport starts a fresh
    // record.
    if (__instance.IsTeleporting())
      return;
    _trip = null;

    if (!_log.Value)
      return;

    Plugin.Log.LogInfo(
      $"{Name}: {(trip.Portal ? "portal" : "teleport")} of {Vector3.Distance(trip.From, trip.To):0} m, " +
      $"destination {(trip.LoadedAtStart ? "loaded already" : "not loaded")}: " +
      $"black {Seconds(trip.Black)}, moved {Seconds(trip.Moved)}, area ready {Seconds(trip.Ready)}, " +
      $"done {done:0.00} s{(done >= 15 ? " (the game's 15 s fallback)" : "")}");
    // Reached only when logging is on, so Frame measures only after a logged arrival; the counters
    // restart for each arrival.
    _afterUntil = Time.unscaledTime + AfterSeconds;
    _afterSlow = _afterFrames = 0;
    _afterWorst = 0;
    _afterSum = 0;
  }

  // Frame times during the seconds after a logged arrival.
  internal static void Frame()
  {
    if (_afterUntil < 0)
      return;

    // Unscaled time keeps time scaling out of frame times. The frame is counted before the end
    // check, so _afterFrames is at least 1 when the average divides by it.
    var ms = Time.unscaledDeltaTime * 1000;
    _afterFrames++;
    _afterSum += ms;
    if (ms > SlowFrameMs)
      _afterSlow++;
    if (ms > _afterWorst)
      _afterWorst = ms;

    if (Time.unscaledTime < _afterUntil)
      return;

    _afterUntil = -1;
    Plugin.Log.LogInfo($"{Name}: the {AfterSeconds:0} s after arrival: {_afterSlow} frames over " +
                       $"{SlowFrameMs:0} ms, worst {_afterWorst:0} ms, " +
                       $"average {_afterSum / _afterFrames:0.0} ms");
  }

  private static string Seconds(float value) =>
    value < 0 ? "never" : $"{value:0.00} s";

  private class Trip
  {
    public float Start;
    public Vector3 From;
    public Vector3 To;
    public bool Portal;
    public bool LoadedAtStart;
    public float Black = -1;
    public float Moved = -1;
    public float Ready = -1;
  }

  private const float AfterSeconds = 5f;
  private const float SlowFrameMs = 40f;
  private static float _afterWorst;
  private static int _afterSlow;
  private static int _afterFrames;
  private static double _afterSum;
  private static float _afterUntil = -1;

  /// <summary>
  /// Postfix on Hud.GetFadeDuration: the configured fade replaces the game's only while a living,
  /// awake player teleports, so fades for death and sleep keep their length.
  /// </summary>
  private static void Fade(Player player, ref float __result)
  {
    if (player != null && player.IsTeleporting() && !player.IsDead() && !player.IsSleeping())
      __result = _fade.Value;
  }

  /// <summary>
  /// The local player's trip in progress, or null between trips; shared by both UpdateTeleport
  /// patches.
  /// </summary>
  private static Trip _trip;
}
