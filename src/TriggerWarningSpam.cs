/*
 * Prefixes Aoe.CauseTriggerDamage so that the original method does not run on damage areas with
 * m_useTriggers off. Apply binds the setting and patches only after the game and the method's code
 * pass Plugin's checks.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace GapCloser.Fixes
{
    // Skips Aoe.CauseTriggerDamage on damage areas that do not use triggers.
    internal static class TriggerWarningSpam
    {
        private const string Name = "TriggerWarningSpam";

        private static bool _actedOnce;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            if (!config.Bind("3 - Fixes", Name, true, "Stops the warning spam from stakes and other damage areas.").Value)
                return;

            if (!Plugin.GameMatches(Name))
                return;

            var target = AccessTools.Method(typeof(Aoe), "CauseTriggerDamage");
            if (!Plugin.CodeMatches(Name, target, CheckedCode))
                return;

            harmony.Patch(target, prefix: new HarmonyMethod(
                AccessTools.Method(typeof(TriggerWarningSpam), nameof(Prefix))));
            Plugin.Log.LogInfo(Name + ": on");
        }

        /// <summary>
        /// Returning false skips the original; true lets it run as usual for areas that use
        /// triggers.
        /// </summary>
        private static bool Prefix(Aoe __instance)
        {
            if (__instance.m_useTriggers)
                return true;

            // Logs the first skip of the session only.
            if (!_actedOnce)
            {
                _actedOnce = true;
                Plugin.Log.LogInfo(Name + ": skipped a warning-only trigger call on " + __instance.name + ", first time this session");
            }

            return false;
        }

        private static readonly string[] CheckedCode = { "8A724D24" };
    }
}
