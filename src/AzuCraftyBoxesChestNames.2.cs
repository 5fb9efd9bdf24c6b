using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;

namespace GapCloser.Fixes
{
    // AzuCraftyBoxes' IContainers.VanillaContainer.GetPrefabName builds the chest's prefab name anew every time it is asked.
    // A chest's prefab name does not change, so once read it is kept next to the chest
    internal static class AzuCraftyBoxesChestNames
    {
        /// <summary>
        /// Used both as the config key and as the prefix of every log line.
        /// </summary>
        private const string Name = "AzuCraftyBoxesChestNames";
        private const string ContainerType = "AzuCraftyBoxes.IContainers.VanillaContainer";
        /// <summary>
        /// Bounds the table: chests removed from the world are never evicted one by one, so the
        /// whole table is cleared when the 4096th new chest would be added.
        /// </summary>
        private const int MaxNames = 4096;

        private static readonly string[] CheckedVersions = { "1.8.19" };

        private static AccessTools.FieldRef<object, Container> _containerOf;
        /// <summary>
        /// Destroyed chests stay in the table as keys until the cap clears it; the reference
        /// comparer keeps them distinct from live ones.
        /// </summary>
        private static readonly Dictionary<Container, string> Names = new Dictionary<Container, string>(new SameObject());
        private static bool _logged;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            if (!config.Bind("Fixes", Name, true,
                "AzuCraftyBoxes 1.8.19: keeps each chest's prefab name once read instead of building it anew for every chest in every " +
                "requirement check. Same names, less garbage with the inventory or a station open near many chests.").Value)
            {
                return;
            }
            if (!Plugin.TargetMatches(Name, "Azumatt.AzuCraftyBoxes", CheckedVersions))
            {
                return;
            }
            Type container = AccessTools.TypeByName(ContainerType);
            // Both the method and the compiler-named backing field are looked up by name and type,
            // so a renamed or retyped member in another AzuCraftyBoxes build turns the fix off
            // instead of patching the wrong thing.
            MethodInfo method = container == null ? null : AccessTools.Method(container, "GetPrefabName", Type.EmptyTypes);
            FieldInfo chest = container == null ? null : AccessTools.Field(container, "<_container>P");
            if (method == null || method.ReturnType != typeof(string) || chest == null || chest.FieldType != typeof(Container))
            {
                Plugin.Log.LogWarning($"{Name}: AzuCraftyBoxes' chest prefab name or its chest not found, the fix stays off");
                return;
            }
            // A field ref reads the chest without reflection on every call.
            _containerOf = AccessTools.FieldRefAccess<Container>(container, chest.Name);
            harmony.Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(AzuCraftyBoxesChestNames), nameof(Prefix))));
            Plugin.Log.LogInfo($"{Name}: on for AzuCraftyBoxes 1.8.19");
        }

        // the chest's prefab name, built once per chest and kept. The table is emptied when it reaches the cap.
        // The chest, not __instance, is the key: the chest is what the name belongs to
        private static bool Prefix(object __instance, ref string __result)
        {
            Container chest = _containerOf(__instance);
            if (chest == null)
            {
                // No chest means nothing to key on, so the original method runs and its answer is
                // not kept.
                return true;
            }
            if (!Names.TryGetValue(chest, out string name))
            {
                name = Utils.GetPrefabName(chest.gameObject);
                // Cleared before the insert, so the count never passes MaxNames.
                if (Names.Count >= MaxNames)
                {
                    Names.Clear();
                }
                Names[chest] = name;
                if (!_logged)
                {
                    _logged = true;
                    Plugin.Log.LogInfo($"{Name}: kept the prefab name {name} of a chest, first time this session");
                }
            }
            __result = name;
            // Returning false skips the original, so the name is built only on the first ask per
            // chest.
            return false;
        }

        // keyed by the chest object itself, by reference, not by UnityEngine.Object equality
        private sealed class SameObject : IEqualityComparer<Container>
        {
            bool IEqualityComparer<Container>.Equals(Container a, Container b) => ReferenceEquals(a, b);
            int IEqualityComparer<Container>.GetHashCode(Container c) => RuntimeHelpers.GetHashCode(c);
        }
    }
}
