using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GapCloser.Fixes
{
    // AzuCraftyBoxes 1.8.19's PlayerHaveRequirementsPatchRBoolInt.Postfix, asked with discover at a Forge of Potential,
    // teaches every recipe at once. There it is skipped; every other call runs unchanged
    internal static class AzuCraftyBoxesForgeRecipes
    {
        public const string TargetGuid = "Azumatt.AzuCraftyBoxes";

        private const string Name = "AzuCraftyBoxesForgeRecipes";
        private const string TargetType = "AzuCraftyBoxes.Patches.PlayerHaveRequirementsPatchRBoolInt";

        private static readonly string[] CheckedVersions = { "1.8.19" };
        /// <summary>
        /// Only so the first skip is logged once per session, not on every check.
        /// </summary>
        private static bool _actedOnce;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            if (!config.Bind("Fixes", Name, true,
                "AzuCraftyBoxes 1.8.19: stops the Forge of Potential from teaching every recipe. " +
                "Works only with the checked versions of AzuCraftyBoxes.").Value)
            {
                return;
            }
            if (!Plugin.TargetMatches(Name, TargetGuid, CheckedVersions))
            {
                return;
            }
            Type check = AccessTools.TypeByName(TargetType);
            MethodInfo postfix = check == null ? null : AccessTools.Method(check, "Postfix");
            if (postfix == null)
            {
                Plugin.Log.LogWarning($"{Name}: AzuCraftyBoxes.Patches.PlayerHaveRequirementsPatchRBoolInt.Postfix not found, the fix stays off");
                return;
            }
            try
            {
                // A failure here is caught locally so the warning says the fix stays off.
                harmony.Patch(postfix, prefix: new HarmonyMethod(AccessTools.Method(typeof(AzuCraftyBoxesForgeRecipes), nameof(Prefix))));
                Plugin.Log.LogInfo($"{Name}: on for AzuCraftyBoxes {string.Join(", ", CheckedVersions)}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Name}: could not patch AzuCraftyBoxes.Patches.PlayerHaveRequirementsPatchRBoolInt.Postfix, the fix stays off: {ex.Message}");
            }
        }

        // Discover asked for at a crafting station that is an upgrader (the Forge of Potential): the check is skipped.
        // Without discover, without a player or at any other station it runs as before
        private static bool Prefix(Player __0, bool discover)
        {
            if (!discover || __0 == null)
            {
                return true;
            }
            CraftingStation station = __0.GetCurrentCraftingStation();
            // m_upgrader marks the stations where the skip applies; any other station, or none,
            // runs the check unchanged.
            if (station == null || !station.m_upgrader)
            {
                return true;
            }
            if (!_actedOnce)
            {
                _actedOnce = true;
                Plugin.Log.LogInfo($"{Name}: skipped AzuCraftyBoxes' learn check at {station.m_name}, first time this session");
            }
            // Returning false skips AzuCraftyBoxes' Postfix entirely for this call, so none of its
            // other work runs here either.
            return false;
        }
    }
}
