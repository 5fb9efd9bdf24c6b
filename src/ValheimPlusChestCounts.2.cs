using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace GapCloser.Fixes;

/// <summary>
/// Fixes given ValheimPlus 0.10.3.0: its requirement display and its requirement check count a recipe's materials by first building a
/// list of every item in the nearby chests and then counting in that list. This replaces the list building with holding the chests and
/// counts the matching items straight from the chests, so the amounts stay the same without the thrown-away list.
/// </summary>
internal static class ValheimPlusChestCounts
{
    private const string Name = "ValheimPlusChestCounts";
    private const string PatchType = "ValheimPlus.GameClasses.InventoryGui_SetupRequirement_Patch";
    private const string CheckType = "ValheimPlus.GameClasses.Player_HaveRequirementItems_Transpiler";
    private const string AssistantType = "ValheimPlus.InventoryAssistant";

    /// <summary>Versions of ValheimPlus the patch is applied to.</summary>
    private static readonly string[] CheckedVersions = new[] {"0.10.3.0"};

    /// <summary>A shared, never changed list returned in place of the chest item list.</summary>
    private static readonly List<ItemDrop.ItemData> NoItems = new();

    private static MethodInfo _listOf;
    private static MethodInfo _amountIn;

    /// <summary>The chests held for the next count, cleared by that count.</summary>
    private static List<Container> _chests;

    /// <summary>The call site of the held chests, the requirement display or the requirement check.</summary>
    private static int _site;

    /// <summary>Set to 1 by the transpiler when it replaced the calls of the method being patched.</summary>
    private static int _replaced;

    /// <summary>True while the requirement check is being patched.</summary>
    private static bool _patchingCheck;

    /// <summary>
    /// Indexed by _site: 0 for the requirement display and 1 for the requirement check, so each
    /// site logs once per session.
    /// </summary>
    private static readonly bool[] Logged = new bool[2];
    private static readonly string[] Sites = new[] {"requirement display", "requirement check"};

    /// <summary>
    /// Looks all targets up first and patches only when the helpers are there. A target that is missing or does not look as checked is
    /// left as it is.
    /// </summary>
    public static void Apply(Harmony harmony, ConfigFile config)
    {
        if (!config.Bind("Fixes", Name, true,
                "ValheimPlus 0.10.3.0 with CraftFromChest: counts chest materials straight from the chests instead of building a list of every chest item, for the amounts shown under a recipe's materials and in every requirement check. Same amounts, much less garbage with the inventory or a station open.").Value
            || !Plugin.TargetMatches(Name, "org.bepinex.plugins.valheim_plus", CheckedVersions))
        {
            return;
        }
        Type patchType = AccessTools.TypeByName(PatchType);
        MethodInfo displayPrefix = patchType == null ? null : AccessTools.Method(patchType, "Prefix");
        Type checkType = AccessTools.TypeByName(CheckType);
        MethodInfo checkCompute = checkType == null ? null : AccessTools.Method(checkType, "ComputeItemQuantity");
        Type assistant = AccessTools.TypeByName(AssistantType);
        _listOf = assistant == null ? null : AccessTools.Method(assistant, "GetNearbyChestItemsByContainerList",
            new[] {typeof(List<Container>)});
        _amountIn = assistant == null ? null : AccessTools.Method(assistant, "GetItemAmountInItemList",
            new[] {typeof(List<ItemDrop.ItemData>), typeof(ItemDrop.ItemData), typeof(int), typeof(bool)});
        if (_listOf == null || _amountIn == null)
        {
            Plugin.Log.LogWarning(Name + ": ValheimPlus' chest item helpers not found, the fix stays off");
            return;
        }
        HarmonyMethod replacement = new(AccessTools.Method(typeof(ValheimPlusChestCounts), nameof(Transpiler)));
        var patched = new List<string>();
        foreach (var (prefix, label) in new[] {(displayPrefix, "requirement display"), (checkCompute, "requirement check")})
        {
            if (prefix == null)
            {
                Plugin.Log.LogWarning(Name + ": ValheimPlus' " + label + " not found, left as it is");
                continue;
            }
            // The transpiler runs inside harmony.Patch, so this reset and the flag below must be
            // set before each patch and read straight after it.
            _replaced = 0;
            // Chooses which hold method the transpiler writes in, so the check records site 1 and
            // the display records site 0.
            _patchingCheck = prefix == checkCompute;
            harmony.Patch(prefix, transpiler: replacement);
            if (_replaced == 1)
            {
                patched.Add(label);
            }
            else
            {
                Plugin.Log.LogWarning(Name + ": ValheimPlus' " + label + " did not look as checked, left as it is");
            }
        }
        if (patched.Count > 0)
        {
            Plugin.Log.LogInfo(Name + ": on for ValheimPlus 0.10.3.0 (" + string.Join(", ", patched) + ")");
        }
    }

    /// <summary>
    /// Replaces the list building call and the counting call when each occurs once, in that order, with nothing in between that calls,
    /// branches or is a branch target. Otherwise the code is returned as it is.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        List<CodeInstruction> makes = code.FindAll(i => i.Calls(_listOf));
        List<CodeInstruction> counts = code.FindAll(i => i.Calls(_amountIn));
        // Zero or more than one match of either call means the method is not the checked shape, so
        // it is left unchanged.
        if (makes.Count != 1 || counts.Count != 1)
        {
            return code;
        }
        int from = code.IndexOf(makes[0]);
        int to = code.IndexOf(counts[0]);
        if (to <= from)
        {
            return code;
        }
        for (int i = from + 1; i < to; i++)
        {
            // A call, branch or label between the two sites could run another count or skip the
            // count, leaving the held chests paired with the wrong count.
            if (code[i].operand is MethodBase || code[i].Branches(out _) || code[i].labels.Count > 0)
            {
                return code;
            }
        }
        // The replacement methods have the same parameters and return type as the calls they
        // replace, so the stack around the call stays valid.
        code[from].operand = AccessTools.Method(typeof(ValheimPlusChestCounts), _patchingCheck ? nameof(HoldCheck) : nameof(Hold));
        code[to].operand = AccessTools.Method(typeof(ValheimPlusChestCounts), nameof(CountHeld));
        _replaced = 1;
        return code;
    }

    /// <summary>Holds the chests of the requirement display until the count and returns the shared empty list.</summary>
    private static List<ItemDrop.ItemData> Hold(List<Container> chests)
    {
        _chests = chests;
        _site = 0;
        // The same empty list is always returned, so no list is built; the counting call that
        // follows ignores it.
        return NoItems;
    }

    /// <summary>Holds the chests of the requirement check until the count and returns the shared empty list.</summary>
    private static List<ItemDrop.ItemData> HoldCheck(List<Container> chests)
    {
        _chests = chests;
        _site = 1;
        return NoItems;
    }

    /// <summary>
    /// Counts the matching items in the held chests by name, quality (any when negative) and, when asked, world level.
    /// </summary>
    private static int CountHeld(List<ItemDrop.ItemData> unused, ItemDrop.ItemData item, int quality, bool matchWorldLevel)
    {
        List<Container> chests = _chests;
        // Cleared before counting so that held chests are used by one count only; a count with no
        // chests held returns 0.
        _chests = null;
        if (chests == null)
        {
            return 0;
        }
        // A null item or shared data gives a null name, which only matches held items whose name
        // is also null.
        string wanted = item?.m_shared?.m_name;
        int amount = 0;
        foreach (Container chest in chests)
        {
            Inventory inventory = chest?.GetInventory();
            if (inventory == null)
            {
                continue;
            }
            foreach (ItemDrop.ItemData held in inventory.GetAllItems())
            {
                if (held.m_shared.m_name == wanted
                    && (quality < 0 || held.m_quality == quality)
                    && (!matchWorldLevel || held.m_worldLevel >= Game.m_worldLevel))
                {
                    amount += held.m_stack;
                }
            }
        }
        if (!Logged[_site])
        {
            Logged[_site] = true;
            Plugin.Log.LogInfo(string.Format("{0}: {1} counted {2} in {3} chests without a list ({4}), first time this session",
                Name, Sites[_site], wanted, chests.Count, amount));
        }
        return amount;
    }
}
