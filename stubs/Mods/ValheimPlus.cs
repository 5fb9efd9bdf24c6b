// Stand-in for the mod ValheimPlus 0.10.3.0 (not the mod itself): breeding and taming patches and crafting from
// nearby chests. Written from GapCloser's code and comments: the types and members GapCloser looks up by name, with
// the shapes it checks, doing that work, with the faults GapCloser's fixes stop.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimPlus
{
    [BepInPlugin("org.bepinex.plugins.valheim_plus", "Valheim Plus", "0.10.3.0")]
    public class ValheimPlusPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("org.bepinex.plugins.valheim_plus");
            harmony.Patch(AccessTools.Method(typeof(Procreation), "Awake"), postfix: new HarmonyMethod(typeof(GameClasses.Procreation_Awake_Patch), "Postfix"));
            harmony.Patch(AccessTools.Method(typeof(Tameable), "GetHoverText"), postfix: new HarmonyMethod(typeof(GameClasses.Tameable_GetHoverText_Patch), "Postfix"));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "SetupRequirement"), prefix: new HarmonyMethod(typeof(GameClasses.InventoryGui_SetupRequirement_Patch), "Prefix"));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.HaveRequirementItems)), transpiler: new HarmonyMethod(typeof(GameClasses.Player_HaveRequirementItems_Transpiler), "Transpiler"));
        }
    }

    public static class InventoryAssistant
    {
        public static float Range = 10f;

        // The chests within range of a point.
        public static List<Container> GetNearbyChests(Vector3 point) =>
            Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Where(c => Vector3.Distance(c.transform.position, point) <= Range).ToList();

        // Every item of the chests, merged into one new list.
        public static List<ItemDrop.ItemData> GetNearbyChestItemsByContainerList(List<Container> nearbyChests)
        {
            var items = new List<ItemDrop.ItemData>();
            foreach (var chest in nearbyChests) items.AddRange(chest.GetInventory().GetAllItems());
            return items;
        }

        // The amount of an item in a list: same shared name, quality below 0 for any, at or above the world level.
        public static int GetItemAmountInItemList(List<ItemDrop.ItemData> itemList, ItemDrop.ItemData needle, int quality = -1, bool matchWorldLevel = true)
        {
            int amount = 0;
            foreach (var item in itemList)
                if (item.m_shared.m_name == needle.m_shared.m_name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
                    amount += item.m_stack;
            return amount;
        }
    }
}

namespace ValheimPlus.GameClasses
{
    public static class Procreation_Awake_Patch
    {
        public static float Multiplier = 0.5f;

        // Shortens the pregnancy of the creature; reads the creature without a check.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Procreation __instance)
        {
            var creature = Traverse.Create(__instance).Field<Character>("m_character").Value;
            if (creature.m_name.Length > 0) __instance.m_pregnancyDuration *= Multiplier;
        }
    }

    public static class Tameable_GetHoverText_Patch
    {
        // Adds the creature's name to the hover text; reads the creature without a check.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Tameable __instance, ref string __result)
        {
            var creature = Traverse.Create(__instance).Field<Character>("m_character").Value;
            __result += "\n" + creature.m_name + " is tamed";
        }
    }

    public static class InventoryGui_SetupRequirement_Patch
    {
        // The requirement display: the amount shown counts what the chests near the player hold too.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(Piece.Requirement req, Player player, int quality)
        {
            var chests = InventoryAssistant.GetNearbyChests(player.transform.position);
            int inChests = InventoryAssistant.GetItemAmountInItemList(InventoryAssistant.GetNearbyChestItemsByContainerList(chests), req.m_resItem.m_itemData, quality, true);
            InventoryGui.instance.m_requirementTexts.Add(player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) + inChests + "/" + req.m_amount);
            return false;
        }
    }

    public static class Player_HaveRequirementItems_Transpiler
    {
        // Crafting, each material's inventory count goes through ComputeItemQuantity.
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var resItem = AccessTools.Field(typeof(Piece.Requirement), nameof(Piece.Requirement.m_resItem));
            var countItems = AccessTools.Method(typeof(Inventory), nameof(Inventory.CountItems));
            // The requirement's local is the one loaded before its first m_resItem read.
            var requirement = code[code.FindIndex(i => i.LoadsField(resItem)) - 1];
            int count = code.FindIndex(i => i.Calls(countItems));
            code.InsertRange(count + 1, new[]
            {
                new CodeInstruction(requirement.opcode, requirement.operand),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Player_HaveRequirementItems_Transpiler), nameof(ComputeItemQuantity))),
            });
            return code;
        }

        // The requirement check: the inventory's count plus the chests near the player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ComputeItemQuantity(int fromInventory, Piece.Requirement item, Player player)
        {
            var chests = InventoryAssistant.GetNearbyChests(player.transform.position);
            return fromInventory + InventoryAssistant.GetItemAmountInItemList(InventoryAssistant.GetNearbyChestItemsByContainerList(chests), item.m_resItem.m_itemData, -1, true);
        }
    }
}
