// Stand-in for the mod AzuCraftyBoxes 1.8.19 (not the mod itself): it lets crafting and building use materials in
// chests near the player. Written from GapCloser's code and comments: the types and members GapCloser looks up by
// name, with the shapes it checks, doing that work, with the faults GapCloser's fixes stop.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using AzuCraftyBoxes.IContainers;
using AzuCraftyBoxes.Util.Functions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AzuCraftyBoxes
{
    [BepInPlugin(ModGUID, "AzuCraftyBoxes", "1.8.19")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "Azumatt.AzuCraftyBoxes";
        public enum Toggle { Off, On }

        public static ConfigEntry<Toggle> debugLogsEnabled;
        public static ConfigEntry<float> mRange;
        public static bool skip;
        public static readonly List<string> DebugLines = new List<string>();

        private void Awake()
        {
            debugLogsEnabled = Config.Bind("1 - General", "Debug Logs", Toggle.Off, "Writes the chest checks to the log.");
            mRange = Config.Bind("1 - General", "Container Range", 20f, "Metres around the player in which chests are used.");
            var harmony = new Harmony(ModGUID);
            var recipeCheck = AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
            harmony.Patch(recipeCheck, postfix: new HarmonyMethod(typeof(Patches.PlayerHaveRequirementsPatchRBoolInt), "Postfix"));
            var pieceCheck = AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) });
            harmony.Patch(pieceCheck, postfix: new HarmonyMethod(typeof(Patches.HaveRequirementsPatch2), "Postfix"));
            harmony.Patch(AccessTools.Method(typeof(Fermenter), "Awake"), postfix: new HarmonyMethod(typeof(Patches.SearchContainersAsWell), "Postfix"));
        }

        // The mod's debug line, written only while its debug log is on.
        public static void LogIfReleaseAndDebugEnable(string text)
        {
            if (debugLogsEnabled.Value == Toggle.On) DebugLines.Add(text);
        }
    }
}

namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        string GetPrefabName();
        int ItemCount(string name);
        Inventory GetInventory();
    }

    public class VanillaContainer(Container _container) : IContainer
    {
        public static int PrefabNamesBuilt, ItemCounts;

        // The chest's prefab name, worked out again from its object's name on every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetPrefabName()
        {
            PrefabNamesBuilt++;
            return Utils.GetPrefabName(new string(_container.gameObject.name.ToCharArray()));
        }

        // Counts the chest's items of that name on every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ItemCount(string name)
        {
            ItemCounts++;
            int result = 0;
            foreach (var item in _container.GetInventory().GetAllItems())
                if (item.m_shared.m_name == name) result += item.m_stack;
            return result;
        }

        public Inventory GetInventory() => _container.GetInventory();
    }

    public static class IContainerExtensions
    {
        public static bool ContainsItem(this IContainer container, string name, int amount, out int count)
        {
            count = container.ItemCount(name);
            return count >= amount;
        }
    }
}

namespace AzuCraftyBoxes.Util.Functions
{
    public static class MiscFunctions
    {
        // No chest is used while the local player is on a trip.
        public static bool ShouldPrevent() => Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting();

        public static bool CheckItemDropIntegrity(ItemDrop item) => item != null && item.m_itemData?.m_shared != null;
    }

    public static class Boxes
    {
        // Prefab names of items never pulled from a chest, by chest prefab ("chest:item").
        public static readonly HashSet<string> Excluded = new HashSet<string>();
        public static bool LeaveOne;
        public static int RulesEvaluated;

        public static class QueryFrame
        {
            private static int _frame = -1;
            private static List<IContainer> _found = new List<IContainer>();

            // The chests within range of the thing asking, found once a frame.
            public static List<IContainer> Get<T>(T around, float range) where T : Component
            {
                if (_frame == Time.frameCount) return _found;
                _frame = Time.frameCount;
                _found = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                    .Where(c => Vector3.Distance(c.transform.position, around.transform.position) <= range)
                    .Select(c => (IContainer)new VanillaContainer(c)).ToList();
                return _found;
            }
        }

        // The pull rule, evaluated on every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanItemBePulled(string container, string prefab, string requester)
        {
            RulesEvaluated++;
            return !Excluded.Contains(container + ":" + prefab);
        }

        // With LeaveOne set, one of each item stays in every chest.
        public static int CheckAndDecrement(int count) => LeaveOne ? Math.Max(0, count - 1) : count;

        // Each material in the chests in range: counted until enough is found.
        internal static int Count(Player player, ItemDrop item, string name)
        {
            int total = 0;
            foreach (var chest in QueryFrame.Get(player, AzuCraftyBoxesPlugin.mRange.Value))
                if (CanItemBePulled(chest.GetPrefabName(), item.name, "")) { chest.ContainsItem(name, 1, out int count); total += CheckAndDecrement(count); }
            return total;
        }
    }
}

namespace AzuCraftyBoxes.Patches
{
    public static class PlayerHaveRequirementsPatchRBoolInt
    {
        // Discovering, every recipe counts as learnable; crafting, chests make up what the inventory lacks.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Player __instance, Recipe piece, bool discover, int qualityLevel, ref bool __result)
        {
            if (__result || AzuCraftyBoxesPlugin.skip) return;
            if (discover)
            {
                __result = true;
                return;
            }
            __result = HaveRequirementItems(__instance, piece, qualityLevel);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HaveRequirementItems(Player player, Recipe piece, int qualityLevel)
        {
            foreach (var requirement in piece.m_resources)
            {
                if (requirement.m_resItem == null || requirement.m_amount <= 0) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                int have = player.GetInventory().CountItems(name) + Boxes.Count(player, requirement.m_resItem, name);
                AzuCraftyBoxesPlugin.LogIfReleaseAndDebugEnable(string.Format("{0}: {1} of {2} at quality {3}", new object[] { name, have, requirement.m_amount, qualityLevel }));
                if (have < requirement.m_amount) return false;
            }
            return true;
        }
    }

    public static class HaveRequirementsPatch2
    {
        // The hammer's check: materials in chests count as carried.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Player __instance, ref bool __result, Piece piece, Player.RequirementMode mode, HashSet<string> ___m_knownMaterial, Dictionary<string, int> ___m_knownStations)
        {
            if (MiscFunctions.ShouldPrevent() || __result || AzuCraftyBoxesPlugin.skip || piece == null) return;
            if (piece.m_craftingStation != null && (mode == Player.RequirementMode.CanAlmostBuild || mode == Player.RequirementMode.IsKnown) && !___m_knownStations.ContainsKey(piece.m_craftingStation.m_name)) return;
            if (piece.m_craftingStation != null && mode == Player.RequirementMode.CanBuild && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) == null) return;
            var chests = Boxes.QueryFrame.Get(__instance, AzuCraftyBoxesPlugin.mRange.Value);
            foreach (var resource in piece.m_resources)
            {
                var item = resource.m_resItem;
                if (item == null || resource.m_amount <= 0 || !MiscFunctions.CheckItemDropIntegrity(item)) continue;
                string name = item.m_itemData.m_shared.m_name;
                if (mode == Player.RequirementMode.CanBuild)
                {
                    if (__instance.GetInventory().CountItems(name) + Boxes.Count(__instance, item, name) < resource.m_amount) return;
                }
                else if (mode == Player.RequirementMode.CanAlmostBuild)
                {
                    if (!___m_knownMaterial.Contains(name)) return;
                }
                else if (!__instance.GetInventory().HaveItem(name)
                         && !chests.Any(c => Boxes.CanItemBePulled(c.GetPrefabName(), Utils.GetPrefabName(item.gameObject), "") && c.ItemCount(name) >= 1))
                    return;
            }
            __result = true;
        }
    }

    public static class SearchContainersAsWell
    {
        public static int Searched;

        // When a fermenter wakes it looks for the chests near the local player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Fermenter __instance)
        {
            Searched += Boxes.QueryFrame.Get(Player.m_localPlayer, AzuCraftyBoxesPlugin.mRange.Value).Count;
        }
    }
}
