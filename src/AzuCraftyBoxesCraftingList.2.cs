/*
 * Keeps the counts and answers the other mod recomputes while the inventory or a crafting station
 * is open, and stops it building debug text nobody sees. Apply finds its container count method,
 * chest field, requirement check, pull-rule method and debug setting by reflection, and patches
 * only when every one is found. The count prefix and postfix share Counts, keyed by chest
 * inventory and item name; Inventory.Changed, the start and end of ConsumeResources and
 * DoCrafting, and a two-second window clear it, and _taking blocks reads and stores during a
 * taking. Pull-rule answers live in Rules for five seconds, and the transpiler sends debug
 * formatting through FormatIfDebug.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GapCloser.Fixes
{
    // AzuCraftyBoxes counts a crafting material in every nearby chest again and again while the inventory or a crafting
    // station is open, asks its pull rules again each time, and builds a debug text whether or not the debug log shows it.
    // A chest's count is kept until an inventory changes, a taking runs or two seconds pass, a pull rule's answer for five
    // seconds, and the debug text is built only with the debug log on
    internal static class AzuCraftyBoxesCraftingList
    {
        /// <summary>
        /// Both the config key and the prefix of every log line written here.
        /// </summary>
        private const string Name = "AzuCraftyBoxesCraftingList";
        private const string ContainerType = "AzuCraftyBoxes.IContainers.VanillaContainer";
        private const string CheckType = "AzuCraftyBoxes.Patches.PlayerHaveRequirementsPatchRBoolInt";
        private const string BoxesType = "AzuCraftyBoxes.Util.Functions.Boxes";

        /// <summary>
        /// Counts are dropped together, not one by one: the first count read more than two seconds
        /// after the window began clears the whole table. Example: window started at 10.0 s, so a
        /// count stored at 11.9 s is gone at the first read after 12.0 s.
        /// </summary>
        private const float CountSeconds = 2f;
        /// <summary>
        /// The same whole-table window for pull-rule answers, five seconds long.
        /// </summary>
        private const float RuleSeconds = 5f;
        private static readonly string[] CheckedVersions = { "1.8.19" };

        /// <summary>
        /// One count per chest inventory and item name; any Inventory.Changed, any taking, or the
        /// end of the window clears all of them at once.
        /// </summary>
        private static readonly Dictionary<(Inventory inventory, string name), int> Counts = new Dictionary<(Inventory, string), int>();
        /// <summary>
        /// One answer per set of the pull-rule method's three string arguments, kept in the order
        /// the method receives them.
        /// </summary>
        private static readonly Dictionary<(string item, string mode, string chest), bool> Rules = new Dictionary<(string, string, string), bool>();

        /// <summary>
        /// Reads the chest held by each container wrapper that arrives as __instance.
        /// </summary>
        private static AccessTools.FieldRef<object, Container> _containerOf;
        /// <summary>
        /// The other mod's debug setting, read through BoxedValue so its value type need not be
        /// known here.
        /// </summary>
        private static ConfigEntryBase _debugLog;
        /// <summary>
        /// Start times of the current count and rule windows; as they start at zero, the first call
        /// more than two or five seconds after startup clears the table and opens a window.
        /// </summary>
        private static float _countsSince;
        private static float _rulesSince;
        /// <summary>
        /// A depth, not a flag: a taking that runs inside another keeps it above zero until the
        /// outer one ends, and while it is above zero no count is read from or stored in Counts.
        /// </summary>
        private static int _taking;
        /// <summary>
        /// Counts hits on kept counts only so that one log line is written when it reaches 1000.
        /// </summary>
        private static int _reused;
        private static bool _loggedReuse;
        private static bool _loggedText;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            if (!config.Bind("Fixes", Name, true,
                "Keeps each chest's count of a material until that chest changes and AzuCraftyBoxes' pull rule answers for a few " +
                "seconds, and skips a debug text it builds for every recipe you are short on. Less work and garbage with the " +
                "inventory or a crafting station open near many chests (AzuCraftyBoxes 1.8.19).").Value)
            {
                return;
            }
            if (!Plugin.TargetMatches(Name, "Azumatt.AzuCraftyBoxes", CheckedVersions))
            {
                return;
            }
            Type container = AccessTools.TypeByName(ContainerType);
            MethodInfo itemCount = container == null ? null : AccessTools.Method(container, "ItemCount", new[] { typeof(string) });
            FieldInfo chest = container == null ? null : AccessTools.Field(container, "<_container>P");
            Type check = AccessTools.TypeByName(CheckType);
            MethodInfo requirement = check == null ? null : AccessTools.Method(check, "HaveRequirementItems");
            MethodInfo pull = AccessTools.TypeByName(BoxesType) is Type boxes ? AccessTools.Method(boxes, "CanItemBePulled", new[] { typeof(string), typeof(string), typeof(string) }) : null;
            Type plugin = AccessTools.TypeByName("AzuCraftyBoxes.AzuCraftyBoxesPlugin");
            _debugLog = plugin == null ? null : AccessTools.Field(plugin, "debugLogsEnabled")?.GetValue(null) as ConfigEntryBase;
            // All or nothing: with any piece missing no patch goes in, so counts are never kept
            // without the patches that clear them.
            if (itemCount == null || chest == null || chest.FieldType != typeof(Container) || requirement == null || pull == null || _debugLog == null)
            {
                Plugin.Log.LogWarning($"{Name}: AzuCraftyBoxes' chest count, its chest, requirement check, pull rules or debug setting not found, the fix stays off");
                return;
            }
            _containerOf = AccessTools.FieldRefAccess<Container>(container, chest.Name);
            // the chest count kept per (inventory, name) until the contents change
            harmony.Patch(itemCount, Method(nameof(CountPrefix)), Method(nameof(CountPostfix)));
            // the pull rule's answer kept for a few seconds
            harmony.Patch(pull, Method(nameof(RulePrefix)), Method(nameof(RulePostfix)));
            // the inventory changing drops the counts, whatever changed it
            harmony.Patch(AccessTools.Method(typeof(Inventory), "Changed"), postfix: Method(nameof(Changed)));
            // a taking - which changes the stock counted while it runs - drops the counts and keeps none while it runs,
            // the first priority runs this before other mods' prefixes
            HarmonyMethod start = new HarmonyMethod(AccessTools.Method(typeof(AzuCraftyBoxesCraftingList), nameof(TakeStart))) { priority = Priority.First };
            // Passed as the finalizer (the last argument), so TakeEnd runs even when the patched
            // method throws and _taking still comes back down.
            HarmonyMethod end = Method(nameof(TakeEnd));
            // The same start and end wrap both takings.
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.ConsumeResources)), start, null, null, end);
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"), start, null, null, end);
            harmony.Patch(requirement, transpiler: Method(nameof(Transpiler)));
            Plugin.Log.LogInfo($"{Name}: on for AzuCraftyBoxes 1.8.19");
        }

        private static HarmonyMethod Method(string name) => new HarmonyMethod(AccessTools.Method(typeof(AzuCraftyBoxesCraftingList), name));

        private static void TakeStart()
        {
            // Counts read before the taking describe stock it is about to remove, so they go now.
            _taking++;
            Counts.Clear();
        }

        private static void TakeEnd()
        {
            // Held at zero so that a TakeEnd with no matching TakeStart cannot leave it negative,
            // which would stop CountPostfix from ever storing again.
            if (--_taking < 0)
            {
                _taking = 0;
            }
            // Cleared again so the next check counts the stock left after the taking.
            Counts.Clear();
        }

        private static void Changed()
        {
            if (Counts.Count > 0)
            {
                Counts.Clear();
            }
        }

        /// <summary>
        /// __0 is the item name. __state hands the key of a miss to CountPostfix; the default, with
        /// its null inventory, tells the postfix to store nothing.
        /// </summary>
        private static bool CountPrefix(object __instance, string __0, ref int __result, out (Inventory, string) __state)
        {
            __state = default;
            // During a taking, or for a null name, the original counts and nothing is kept.
            if (_taking > 0 || __0 == null)
            {
                return true;
            }
            // A wrapper with no chest, or a chest with no inventory, is counted by the original
            // every time.
            Inventory inventory = _containerOf(__instance)?.GetInventory();
            if (inventory == null)
            {
                return true;
            }
            float now = Time.realtimeSinceStartup;
            if (now - _countsSince > CountSeconds)
            {
                Counts.Clear();
                _countsSince = now;
            }
            if (Counts.TryGetValue((inventory, __0), out int count))
            {
                __result = count;
                // The line is written when the hit count reaches exactly 1000, and the flag keeps
                // it to one per session.
                if (++_reused == 1000 && !_loggedReuse)
                {
                    _loggedReuse = true;
                    Plugin.Log.LogInfo($"{Name}: reused kept chest counts 1000 times ({Counts.Count} kept now), first time this session");
                }
                return false;
            }
            // A miss: the key goes to the postfix, which stores what the original returns.
            __state = (inventory, __0);
            return true;
        }

        private static void CountPostfix(int __result, (Inventory inventory, string name) __state)
        {
            // _taking is checked again so nothing is stored if a taking is running when the
            // original returns.
            if (__state.inventory != null && _taking == 0)
            {
                Counts[__state] = __result;
            }
        }

        /// <summary>
        /// __0, __1 and __2 are the three strings that form the key; __state tells RulePostfix
        /// whether to store the answer.
        /// </summary>
        private static bool RulePrefix(string __0, string __1, string __2, ref bool __result, out bool __state)
        {
            __state = false;
            float now = Time.realtimeSinceStartup;
            if (now - _rulesSince > RuleSeconds)
            {
                Rules.Clear();
                _rulesSince = now;
            }
            // A call with any null argument is neither answered from the table nor stored in it.
            if (__0 != null && __1 != null && __2 != null && Rules.TryGetValue((__0, __1, __2), out bool can))
            {
                __result = can;
                return false;
            }
            __state = __0 != null && __1 != null && __2 != null;
            return true;
        }

        private static void RulePostfix(string __0, string __1, string __2, bool __result, bool __state)
        {
            if (__state)
            {
                Rules[(__0, __1, __2)] = __result;
            }
        }

        /// <summary>
        /// FormatIfDebug takes the same (string, object[]) and returns a string, so swapping only
        /// the call's operand leaves the stack as it was and the log call still receives a text,
        /// empty when the debug log is off.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo format = AccessTools.Method(typeof(string), nameof(string.Format), new[] { typeof(string), typeof(object[]) });
            MethodInfo conditional = AccessTools.Method(typeof(AzuCraftyBoxesCraftingList), nameof(FormatIfDebug));
            List<CodeInstruction> code = instructions.ToList();
            int done = 0;
            // Stops one short of the end because each match also looks at the next instruction.
            for (int i = 0; i + 1 < code.Count; i++)
            {
                // string.Format(string, object[]) immediately handed to the debug log call is built only when the debug log is on
                if (code[i].Calls(format) && code[i + 1].opcode == OpCodes.Call && ((code[i + 1].operand as MethodInfo)?.Name == "LogIfReleaseAndDebugEnable"))
                {
                    code[i].operand = conditional;
                    done++;
                }
            }
            // A count of 0 means no call was rewritten and every debug text is still built.
            Plugin.Log.LogInfo($"{Name}: {done} debug text built only with AzuCraftyBoxes' debug log on");
            return code;
        }

        private static string FormatIfDebug(string format, object[] args)
        {
            // The setting is compared by its text: "On" builds the text, while any other value or
            // a null value counts as off.
            if (string.Equals(_debugLog.BoxedValue?.ToString(), "On", StringComparison.Ordinal))
            {
                return string.Format(format, args);
            }
            if (!_loggedText)
            {
                _loggedText = true;
                Plugin.Log.LogInfo($"{Name}: skipped a debug text while AzuCraftyBoxes' debug log is off, first time this session");
            }
            // The log call still runs, now with an empty text.
            return string.Empty;
        }
    }
}
