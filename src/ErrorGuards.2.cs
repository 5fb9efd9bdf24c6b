using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace GapCloser.Fixes
{
  /// <summary>
  /// Keeps another mod's postfix from throwing on a valid state, without touching what it
  /// shows otherwise. Each guard sits in front of a known postfix and skips that one call when it
  /// would crash; the postfix runs untouched in every other case.
  /// </summary>
  internal static class ErrorGuards
  {
    private static bool _fermenterOnce, _tameOnce;
    public static void Apply(Harmony harmony, ConfigFile config)
    {
      Guard(harmony, config, "AzuCraftyBoxesFermenterError", "Azumatt.AzuCraftyBoxes", new[] { "1.8.19" }, "AzuCraftyBoxes.Patches.SearchContainersAsWell", "Fermenter",
        "AzuCraftyBoxes 1.8.19: stops the NullReferenceException of its fermenter patch while there is no local player. Works only with the checked versions of AzuCraftyBoxes.");
      Guard(harmony, config, "ValheimPlusTameHoverError", "org.bepinex.plugins.valheim_plus", new[] { "0.10.3.0" }, "ValheimPlus.GameClasses.Tameable_GetHoverText_Patch", "Tame",
        "ValheimPlus 0.10.3.0: stops the NullReferenceException of its tame hover text on objects without a creature. Works only with the checked versions of ValheimPlus.");
    }

    private static void Guard(Harmony harmony, ConfigFile config, string name, string guid, string[] versions, string type, string prefix, string description)
    {
      var bind = config.Bind("Fixes", name, true, description);
      // The guard is only placed when enabled and the installed mod matches one of the listed
      // versions.
      if (!bind.Value || !Plugin.TargetMatches(name, guid, versions)) return;
      // class as a string: the types only exist with the target mod installed
      var t = AccessTools.TypeByName(type);
      // A missing type and a missing Postfix method both end in the same warning.
      var postfix = t == null ? null : AccessTools.Method(t, "Postfix");
      if (postfix == null)
      {
        Plugin.Log.LogWarning($"{name}: {type}.Postfix not found, the fix stays off");
        return;
      }

      try
      {
        // The guard becomes a Harmony prefix on the other mod's postfix; returning false skips
        // that postfix's body.
        harmony.Patch(postfix, prefix: new HarmonyMethod(AccessTools.Method(typeof(ErrorGuards), prefix)));
        Plugin.Log.LogInfo($"{name}: on for {guid} {string.Join(", ", versions)}");
      }
      catch (Exception e)
      {
        Plugin.Log.LogWarning($"{name}: could not patch {type}.Postfix, the fix stays off: {e.Message}");
      }
    }

    private static readonly AccessTools.FieldRef<Tameable, Character> TameCharacter = AccessTools.FieldRefAccess<Tameable, Character>("m_character");

    // AzuCraftyBoxes' fermenter postfix throws without a local player (menu, loading), so it is
    // skipped until there is one.
    private static bool Fermenter()
    {
      // With a local player present the postfix always runs as usual.
      if (Player.m_localPlayer != null) return true;
      // Logs once per session so repeated skips in menus do not flood the log.
      if (!_fermenterOnce)
      {
        _fermenterOnce = true;
        Plugin.Log.LogInfo("AzuCraftyBoxesFermenterError: skipped AzuCraftyBoxes' fermenter postfix, no local player, first time this session");
      }

      return false;
    }

    // ValheimPlus' tame hover text postfix throws on a tameable without a creature, so it is
    // skipped for those; the log line guards the object's name as well.
    private static bool Tame(Tameable __0)
    {
      // A null tameable counts as having no creature and is skipped too.
      if (__0 != null && TameCharacter(__0) != null) return true;
      if (!_tameOnce)
      {
        _tameOnce = true;
        Plugin.Log.LogInfo($"ValheimPlusTameHoverError: skipped ValheimPlus' tame hover text on {(__0 != null ? __0.name : "a removed object")}, no creature, first time this session");
      }

      return false;
    }
  }
}
