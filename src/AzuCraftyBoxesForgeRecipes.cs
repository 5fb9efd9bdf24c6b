/*
 * Apply turns the fix on only when its config switch is on, the installed AzuCraftyBoxes version
 * is listed and the target `Postfix` is found and passes the code check. It then adds Prefix ahead
 * of that postfix. Prefix only inspects the call's arguments and the player's crafting station,
 * and returns false to skip the postfix.
 */
namespace GapCloser.Fixes;

using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
///     AzuCraftyBoxes 1.8.19: the `Postfix` of `PlayerHaveRequirementsPatchRBoolInt` teaches every recipe
///     while the player discovers at an upgrade station such as the Forge of Potential.
///     <para>
///     This fix skips that postfix whenever it is called to discover and the player's current crafting
///     station is an upgrader.
///     </para>
/// </summary>
internal static class AzuCraftyBoxesForgeRecipes {

    public const string TargetGuid = "Azumatt.AzuCraftyBoxes";
    private const string Name = "AzuCraftyBoxesForgeRecipes";

    private const string TargetType = "AzuCraftyBoxes.Patches.PlayerHaveRequirementsPatchRBoolInt";

    private static readonly string[] CheckedVersions = { "1.8.19" };

    // 1.8.19's `Postfix`.
    private static readonly string[] CheckedCode = { "4A726BA5" };

    private static bool _actedOnce;

    public static void Apply(Harmony harmony, ConfigFile config) {
        if (!config.Bind("3 - Fixes", Name, true,
                    "AzuCraftyBoxes 1.8.19: the Forge of Potential no longer teaches every recipe.")
                .Value || !Plugin.TargetMatches(Name, TargetGuid, CheckedVersions)) {
            return;
        }

        Type type = AccessTools.TypeByName(TargetType);
        MethodInfo method = type == null ? null : AccessTools.Method(type, "Postfix");
        if (method == null) {
            Plugin.Log.LogWarning($"{Name}: {TargetType}.Postfix not found, the fix stays off");
            return;
        }

        // Apply stops here without patching whenever Plugin.CodeMatches returns false for the
        // target's code.
        if (!Plugin.CodeMatches(Name, method, CheckedCode)) {
            return;
        }

        // A failing patch is caught and logged, so Apply never throws and the fix just stays off.
        try {
            harmony.Patch(method,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(AzuCraftyBoxesForgeRecipes), nameof(Prefix))));
            Plugin.Log.LogInfo($"{Name}: on for AzuCraftyBoxes {string.Join(", ", CheckedVersions)}");
        } catch (Exception ex) {
            Plugin.Log.LogWarning($"{Name}: could not patch {TargetType}.Postfix, the fix stays off: " + ex.Message);
        }
    }

    /// <summary>
    /// Harmony fills `__0` with the target's first argument and `discover` by name; returning true
    /// lets AzuCraftyBoxes' postfix run, false skips it.
    /// </summary>
    private static bool Prefix(Player __0, bool discover) {
        if (!discover || __0 == null) {
            return true;
        }

        CraftingStation station = __0.GetCurrentCraftingStation();
        // With no station, or one that isn't an upgrader, the postfix runs as before.
        if (station == null || !station.m_upgrader) {
            return true;
        }

        // `_actedOnce` limits the log to the first skip.
        if (!_actedOnce) {
            _actedOnce = true;
            Plugin.Log.LogInfo($"{Name}: skipped AzuCraftyBoxes' learn check at " + station.m_name +
                               ", first time this session");
        }

        return false;
    }
}
