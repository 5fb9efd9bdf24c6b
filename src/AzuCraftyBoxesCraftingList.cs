namespace GapCloser.Fixes;

using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

/// <summary>
///     AzuCraftyBoxes 1.8.19 counts a chest's items anew every time a single item is asked for
///     (`VanillaContainer.ItemCount(string)`), and asks its pull rules (`Boxes.CanItemBePulled`) once per
///     chest and item again and again.
///     <para>
///     This fix keeps each chest's count per item until any inventory changes (at most two seconds), and
///     counts afresh while resources are being taken, so a craft behaves as before. `CanItemBePulled`
///     answers are kept per request for five seconds.
///     </para>
///     <para>
///     The debug text in `HaveRequirementItems` is only built while AzuCraftyBoxes' debug log is on.
///     </para>
/// </summary>
internal static class AzuCraftyBoxesCraftingList {

    private const string Name = "AzuCraftyBoxesCraftingList";

    // Names, not types.
    private const string ContainerType = "AzuCraftyBoxes.IContainers.VanillaContainer";
    private const string CheckType = "AzuCraftyBoxes.Patches.PlayerHaveRequirementsPatchRBoolInt";
    private const string BoxesType = "AzuCraftyBoxes.Util.Functions.Boxes";

    // Chest counts are kept only while no inventory reports a change; these clocks cap how long any
    // kept value is used.
    private const float CountSeconds = 2f;
    /// <summary>
    /// Pull-rule answers are reset every RuleSeconds as a whole. An inventory change clears only
    /// Counts, never Rules.
    /// </summary>
    private const float RuleSeconds = 5f;

    private static readonly string[] CheckedVersions = { "1.8.19" };

    // 1.8.19's `ItemCount`.
    private static readonly string[] CheckedCountCode = { "FF0CDAB5" };

    // 1.8.19's `CanItemBePulled`.
    private static readonly string[] CheckedRuleCode = { "4C98F8A3" };

    // Counts per inventory and item, kept until the next change in any inventory; rules per request,
    // kept up to RuleSeconds.
    private static readonly Dictionary<(Inventory inventory, string item), int> Counts = new();
    private static readonly Dictionary<(string inventories, string piece, string requester), bool> Rules = new();

    private static AccessTools.FieldRef<object, Container> _containerOf;
    private static ConfigEntryBase _debugLog;
    private static float _countsSince;
    private static float _rulesSince;
    private static int _taking;
    private static int _reused;
    private static bool _loggedReuse;
    private static bool _loggedText;

    public static void Apply(Harmony harmony, ConfigFile config) {
        if (!config.Bind("3 - Fixes", Name, true,
                    "AzuCraftyBoxes 1.8.19: faster inventory and crafting near many chests (chest counts kept until a chest changes).")
                .Value || !Plugin.TargetMatches(Name, "Azumatt.AzuCraftyBoxes", CheckedVersions))
            return;

        Type containerClass = AccessTools.TypeByName(ContainerType);
        MethodInfo count = containerClass == null ? null : AccessTools.Method(containerClass, "ItemCount", new[] { typeof(string) });
        FieldInfo kept = containerClass == null ? null : AccessTools.Field(containerClass, "<_container>P");
        Type checkClass = AccessTools.TypeByName(CheckType);
        MethodInfo checking = checkClass == null ? null : AccessTools.Method(checkClass, "HaveRequirementItems");
        Type boxesClass = AccessTools.TypeByName(BoxesType);
        MethodInfo pull = boxesClass == null ? null : AccessTools.Method(boxesClass, "CanItemBePulled", new[] { typeof(string), typeof(string), typeof(string) });
        Type pluginClass = AccessTools.TypeByName("AzuCraftyBoxes.AzuCraftyBoxesPlugin");
        _debugLog = pluginClass == null ? null
            : AccessTools.Field(pluginClass, "debugLogsEnabled")?.GetValue(null) as ConfigEntryBase;
        // FieldRefAccess<Container> below needs the field to be exactly of type Container.
        if (count == null || kept == null || kept.FieldType != typeof(Container) || checking == null
            || pull == null || _debugLog == null) {
            Plugin.Log.LogWarning(
                $"{Name}: AzuCraftyBoxes' chest count, its chest, requirement check, pull rules or debug setting not found, the fix stays off");
            return;
        }

        // Nothing has been patched yet, so a failed check leaves AzuCraftyBoxes untouched.
        if (!Plugin.CodeMatches(Name, count, CheckedCountCode) || !Plugin.CodeMatches(Name, pull, CheckedRuleCode)) {
            return;
        }

        _containerOf = AccessTools.FieldRefAccess<Container>(containerClass, kept.Name);
        harmony.Patch(count, prefix: Method("CountPrefix"), postfix: Method("CountPostfix"));
        harmony.Patch(pull, prefix: Method("RulePrefix"), postfix: Method("RulePostfix"));
        // Any inventory changing clears every kept count, not only that inventory's.
        harmony.Patch(AccessTools.Method(typeof(Inventory), "Changed"), postfix: Method("Changed"));
        // No counts are kept while resources are taken; keeping resumes right after.
        var taking = new HarmonyMethod(AccessTools.Method(typeof(AzuCraftyBoxesCraftingList), nameof(TakeStart))) { priority = 800 };
        HarmonyMethod spent = Method("TakeEnd");
        // Harmony runs higher-priority prefixes earlier, so at 800 TakeStart runs ahead of
        // normal-priority prefixes. TakeEnd is a finalizer, so it also runs when the patched
        // method throws and _taking still drops back.
        harmony.Patch(AccessTools.Method(typeof(Player), "ConsumeResources"), taking, null, null, spent);
        // The same around `InventoryGui.DoCrafting`.
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"), taking, null, null, spent);
        // Debug text in `HaveRequirementItems` is built only while AzuCraftyBoxes' debug log is on.
        harmony.Patch(checking, transpiler: Method(nameof(Transpiler)));
        Plugin.Log.LogInfo($"{Name}: on for AzuCraftyBoxes 1.8.19");
    }

    private static HarmonyMethod Method(string name)
        => new(AccessTools.Method(typeof(AzuCraftyBoxesCraftingList), name));

    private static void TakeStart() { _taking++; Counts.Clear(); }

    private static void TakeEnd() {
        // _taking is a nesting count. A ConsumeResources inside DoCrafting takes it to 2 and back
        // to 1, so counts stay unkept until the outer call ends. It is held at zero or above.
        if (--_taking < 0) {
            _taking = 0;
        }

        Counts.Clear();
    }

    private static void Changed() {
        if (Counts.Count > 0) {
            Counts.Clear();
        }
    }

    private static bool CountPrefix(object __instance, string __0, ref int __result, out (Inventory keptIn, string sought) __state) {
        __state = default;
        if (_taking > 0 || __0 == null) {
            // Mid-take counts settle at once, the balance behaves as before.
            return true;
        }

        // A chest without a container or inventory falls through to the original count and is
        // never kept.
        Inventory inventory = _containerOf(__instance)?.GetInventory();
        if (inventory == null) {
            return true;
        }

        float time = Time.realtimeSinceStartup;
        // The two-second clock runs from the last timed clear, not per entry. A count stored 1.9 s
        // after that clear is reused for only 0.1 s more.
        if (time - _countsSince > CountSeconds) {
            Counts.Clear();
            _countsSince = time;
        }

        // Keys hold the Inventory reference and the item name, so two containers sharing one
        // Inventory share entries.
        if (Counts.TryGetValue((inventory, __0), out int stored)) {
            __result = stored;
            // _reused counts every hit this session, and the line is logged once, when it reaches
            // 1000. _loggedReuse keeps it to one line even if the count wraps.
            if (++_reused == 1000 && !_loggedReuse) {
                _loggedReuse = true;
                Plugin.Log.LogInfo($"{Name}: reused kept chest counts 1000 times ({Counts.Count} kept now), first time this session");
            }

            return false;
        }

        // A miss: the postfix stores the original's result under this key.
        __state = (inventory, __0);
        return true;
    }

    private static void CountPostfix(int __result, (Inventory keptIn, string sought) __state) {
        // keptIn is null when the prefix answered from Counts or declined to keep, and nothing is
        // stored while a take is under way.
        if (__state.keptIn != null && _taking == 0) {
            Counts[__state] = __result;
        }
    }

    private static bool RulePrefix(string __0, string __1, string __2, ref bool __result, out bool __state) {
        __state = false;
        float time = Time.realtimeSinceStartup;
        if (time - _rulesSince > RuleSeconds) {
            Rules.Clear();
            _rulesSince = time;
        }

        // Requests with any null argument are neither looked up nor stored, so they always reach
        // the original.
        if (__0 != null && __1 != null && __2 != null && Rules.TryGetValue((__0, __1, __2), out bool stored)) {
            __result = stored;
            return false;
        }

        // __state marks a miss whose answer the postfix may store.
        __state = __0 != null && __1 != null && __2 != null;
        return true;
    }

    private static void RulePostfix(string __0, string __1, string __2, bool __result, bool __state) {
        if (__state) {
            Rules[(__0, __1, __2)] = __result;
        }
    }

    // Every `string.Format(string, object[])` call whose result goes straight to
    // `LogIfReleaseAndDebugEnable` calls FormatIfDebug instead; the arguments stay as they are.
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        MethodInfo format = AccessTools.Method(typeof(string), nameof(string.Format), new[] { typeof(string), typeof(object[]) });
        MethodInfo guarded = AccessTools.Method(typeof(AzuCraftyBoxesCraftingList), nameof(FormatIfDebug));
        List<CodeInstruction> code = instructions.ToList();
        var swapped = 0;
        for (var i = 0; i + 1 < code.Count; i++) {
            // Only a Format call followed at once by a call to a method named
            // LogIfReleaseAndDebugEnable is swapped. Any other Format call, or one with code in
            // between, stays as it is.
            if (!code[i].Calls(format) || code[i + 1].opcode != OpCodes.Call ||
                (code[i + 1].operand as MethodInfo)?.Name != "LogIfReleaseAndDebugEnable") {
                continue;
            }

            // FormatIfDebug takes the same (string, object[]) and returns a string, so the stack
            // is left exactly as Format would leave it.
            code[i].operand = guarded;
            swapped++;
        }

        Plugin.Log.LogInfo($"{Name}: {swapped} debug text built only with AzuCraftyBoxes' debug log on");
        return code;
    }

    private static string FormatIfDebug(string format, object[] args) {
        // AzuCraftyBoxes' debug setting, read as text: only "On" builds the text.
        if (string.Equals(_debugLog.BoxedValue?.ToString(), "On", StringComparison.Ordinal)) {
            return string.Format(format, args);
        }

        if (!_loggedText) {
            _loggedText = true;
            Plugin.Log.LogInfo($"{Name}: skipped a debug text while AzuCraftyBoxes' debug log is off, first time this session");
        }

        // The logger then receives an empty string; the argument array was still built by the
        // caller.
        return string.Empty;
    }
}
