/*
 * Patches two methods of another plugin, a requirement display prefix and a requirement-check
 * quantity method, with one transpiler. In each, the call that builds an item list from nearby
 * chests becomes Hold or HoldCheck, which store the chest list in _chests and return a shared
 * empty list. The later call that counts an item in that list becomes CountHeld, which sums the
 * item over the stored chests' inventories directly. The two must run in that order, since _chests
 * is one static slot that CountHeld clears on read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace GapCloser.Fixes
{
    // ValheimPlus 0.10.3.0 and 10.4.0.0 count crafting materials with a scan of
    // nearby chests. Its scan is replaced here by an empty item list, and its count
    // in that list by a count over the chests' own inventories.
    internal static class ValheimPlusChestCounts
    {
        private const string Name = "ValheimPlusChestCounts";
        private const string PatchType = "ValheimPlus.GameClasses.InventoryGui_SetupRequirement_Patch";
        private const string CheckType = "ValheimPlus.GameClasses.Player_HaveRequirementItems_Transpiler";
        private const string AssistantType = "ValheimPlus.InventoryAssistant";

        /// <summary>
        /// Looked up in Apply before patching; the transpiler finds its calls by these.
        /// </summary>
        private static MethodInfo _listOf, _amountIn;

        // Set by the scan's replacement, read once by the count's replacement.
        private static List<Container> _chests;
        /// <summary>
        /// Apply resets it before each patch and reads it afterwards; the transpiler sets it to 1
        /// only when it swaps both calls.
        /// </summary>
        private static int _replaced;
        /// <summary>
        /// 0 for the display, 1 for the check; it indexes Logged and Sites.
        /// </summary>
        private static int _site;

        // Whether the method being patched is the requirement check.
        private static bool _patchingCheck;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            if (!config.Bind("3 - Fixes", Name, true,
                "ValheimPlus 0.10.3.0 and 10.4.0.0: counts chest materials for crafting from chests without garbage.").Value)
                return;

            // Patches only when the other plugin's id and version pass Plugin's check.
            if (!Plugin.TargetMatches(Name, "org.bepinex.plugins.valheim_plus", CheckedVersions))
                return;

            var getterType = AccessTools.TypeByName(PatchType);
            var getter = getterType == null ? null : AccessTools.Method(getterType, "Prefix");
            var checkType = AccessTools.TypeByName(CheckType);
            var check = checkType == null ? null : AccessTools.Method(checkType, "ComputeItemQuantity");
            var assistant = AccessTools.TypeByName(AssistantType);

            _listOf = assistant == null ? null : AccessTools.Method(assistant,
                "GetNearbyChestItemsByContainerList", new[] { typeof(List<Container>) });
            _amountIn = assistant == null ? null : AccessTools.Method(assistant,
                "GetItemAmountInItemList", new[] { typeof(List<ItemDrop.ItemData>), typeof(ItemDrop.ItemData), typeof(int), typeof(bool) });
            // Without both helpers the transpiler could match nothing, so nothing is patched.
            if (_listOf == null || _amountIn == null)
            {
                Plugin.Log.LogWarning(Name + ": ValheimPlus' chest item helpers not found, the fix stays off");
                return;
            }

            var transpiler = new HarmonyMethod(AccessTools.Method(typeof(ValheimPlusChestCounts), nameof(Transpiler)));

            var patched = new List<string>();
            // The display is tried before the check; a missing method is skipped with a warning,
            // and the other is still patched.
            foreach (var (method, site) in new (MethodInfo, string)[]
            {
                (getter, "requirement display"),
                (check, "requirement check"),
            })
            {
                if (method == null)
                {
                    Plugin.Log.LogWarning(Name + ": ValheimPlus' " + site + " not found, left as it is");
                    continue;
                }

                // Harmony runs the transpiler inside Patch, so the transpiler sees the
                // _patchingCheck set here, and the _replaced read below is what it set.
                _replaced = 0;
                _patchingCheck = method == check;
                harmony.Patch(method, transpiler: transpiler);
                // On a mismatch the transpiler returned the code unchanged, so the method is
                // patched but behaves as before.
                if (_replaced == 1)
                    patched.Add(site);
                else
                    Plugin.Log.LogWarning(Name + ": ValheimPlus' " + site + " did not look as checked, left as it is");
            }

            if (patched.Count > 0)
                Plugin.Log.LogInfo(Name + ": on for ValheimPlus " + string.Join(", ", CheckedVersions) + " (" + string.Join(", ", patched) + ")");
        }

        // The chest scan and the count in its result are swapped for Hold and
        // CountHeld, only when each appears once, the count after the scan, with no
        // call, branch or label between them.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();

            var listCalls = code.FindAll(i => i.Calls(_listOf));
            var amountCalls = code.FindAll(i => i.Calls(_amountIn));

            if (listCalls.Count != 1 || amountCalls.Count != 1)
                return code;

            // The found instruction objects are located again by reference, giving their exact
            // positions.
            int start = code.IndexOf(listCalls[0]), end = code.IndexOf(amountCalls[0]);
            if (end <= start)
                return code;

            // Only plain stack work is allowed between the two calls: a call, branch or branch
            // target there could skip the count or use the list, leaving _chests out of step.
            for (int i = start + 1; i < end; i++)
                if (code[i].operand is MethodBase || code[i].Branches(out _) || code[i].labels.Count > 0)
                    return code;

            // Hold takes the scan's List<Container> and returns the same list type, and CountHeld
            // takes the count's four parameter types, with the empty list arriving as its unused
            // first argument.
            code[start].operand = AccessTools.Method(typeof(ValheimPlusChestCounts),
                _patchingCheck ? nameof(HoldCheck) : nameof(Hold));
            code[end].operand = AccessTools.Method(typeof(ValheimPlusChestCounts), nameof(CountHeld));
            _replaced = 1;
            return code;
        }

        // Keeps the chest list for CountHeld and hands back an empty item list.
        private static List<ItemDrop.ItemData> Hold(List<Container> chests) { _chests = chests; _site = 0; return NoItems; }
        private static List<ItemDrop.ItemData> HoldCheck(List<Container> chests) { _chests = chests; _site = 1; return NoItems; }

        // Counts the item in every held chest's inventory, with the quality and
        // world level rules.
        private static int CountHeld(List<ItemDrop.ItemData> unused, ItemDrop.ItemData item, int quality, bool matchWorldLevel)
        {
            var chests = _chests;
            // Cleared on read, so a count without a fresh scan before it returns 0 instead of
            // reusing old chests.
            _chests = null;

            if (chests == null)
                return 0;

            // Items match by their shared name; a null item or null shared data gives a null name.
            string finding = item?.m_shared?.m_name;
            int held = 0;
            foreach (var container in chests)
            {
                var inventory = container?.GetInventory();
                if (inventory == null)
                    continue;

                // A quality below 0 accepts any quality, and matchWorldLevel requires at least the
                // current world level. With quality 2, a stack of 5 at quality 2 adds 5, and a
                // stack at quality 3 adds nothing.
                foreach (var owned in inventory.GetAllItems())
                    if (owned.m_shared.m_name == finding && (quality < 0 || owned.m_quality == quality)
                        && (!matchWorldLevel || owned.m_worldLevel >= Game.m_worldLevel))
                        held += owned.m_stack;
            }

            // One log line per site per session.
            if (!Logged[_site])
            {
                Logged[_site] = true;
                Plugin.Log.LogInfo(Name + ": " + Sites[_site] + " counted " + finding + " in " + chests.Count + " chests without a list (" + held + "), first time this session");
            }

            return held;
        }

        private static readonly string[] CheckedVersions = { "0.10.3.0", "10.4.0.0" };

        private static readonly List<ItemDrop.ItemData> NoItems = new List<ItemDrop.ItemData>();
        private static readonly bool[] Logged = new bool[2];
        private static readonly string[] Sites = { "requirement display", "requirement check" };
    }
}
