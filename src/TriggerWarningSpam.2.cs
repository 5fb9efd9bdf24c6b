using BepInEx.Configuration;
using HarmonyLib;

namespace GapCloser.Fixes;

/// <summary>
/// Some damage areas of the game (like stakes) call their trigger damage while trigger damage is off, which only writes a warning.
/// This skips that call when the area does not use triggers: the damage, the effects and every other case are the game's own code.
/// </summary>
internal static class TriggerWarningSpam
{
    private const string Name = "TriggerWarningSpam";

    /// <summary>
    /// This is static and never reset, so only the first skipped call of the session is logged.
    /// </summary>
    private static bool _actedOnce;

    public static void Apply(Harmony harmony, ConfigFile config)
    {
        if (!config.Bind("Fixes", Name, true,
                "Stops the game's warning spam from damage areas (like stakes) whose trigger damage is off. Gameplay unchanged. Works only with the checked game versions.").Value
            || !Plugin.GameMatches(Name))
        {
            return;
        }
        harmony.Patch(AccessTools.Method(typeof(Aoe), "CauseTriggerDamage"),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(TriggerWarningSpam), nameof(Prefix))));
        Plugin.Log.LogInfo(Name + ": on");
    }

    /// <summary>False skips the method, only for an area that does not use triggers.</summary>
    private static bool Prefix(Aoe __instance)
    {
        // Areas that use triggers always run the game's method unchanged.
        if (__instance.m_useTriggers)
        {
            return true;
        }
        if (!_actedOnce)
        {
            _actedOnce = true;
            Plugin.Log.LogInfo(Name + ": skipped a warning-only trigger call on " + __instance.name + ", first time this session");
        }
        return false;
    }
}
