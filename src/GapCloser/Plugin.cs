/*
 * Loads as a BepInEx plugin that, in Awake, binds ForceOnUntestedVersions, makes one Harmony
 * instance and hands it with the config to each Apply in a fixed order, catching and logging any
 * exception so the rest still apply. LateUpdate then drives each part's per-frame work. The Apply
 * methods call TargetMatches, CodeMatches or GameMatches to stay off unless the other mod's
 * version, a method's IL digest or the game version is one they list, with ForceOnUntestedVersions
 * overriding each check and a warning naming the unchecked value.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GapCloser
{
    /// <summary>
    /// Soft dependencies let BepInEx load these mods first when they are installed, so their
    /// entries are in Chainloader.PluginInfos when TargetMatches runs, while this plugin still
    /// loads without them.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.valheim_plus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.ExtraSlots", BepInDependency.DependencyFlags.SoftDependency)]
    [DefaultExecutionOrder(30000)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "eldero.GapCloser";
        public const string ModName = "GapCloser";
        public const string ModVersion = "1.2.0";

        /// <summary>
        /// Exact strings compared with the game's version text in GameMatches.
        /// </summary>
        private static readonly string[] CheckedGameVersions = { "1.0.20" };

        /// <summary>
        /// Set at the start of Awake; every Apply and every check method writes through it, so none
        /// of them may run earlier.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Read by every version and digest check; bound in Awake before any Apply runs.
        /// </summary>
        private static ConfigEntry<bool> _force;
        /// <summary>
        /// One Harmony instance under this plugin's GUID owns every patch the Apply methods make.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            _force = Config.Bind("General", "ForceOnUntestedVersions", false,
                "Turns the fixes on also for game and mod versions they were not checked against. " +
                "A forced fix may do nothing or break something, the log names every forced fix.");
            _harmony = new Harmony(ModGuid);

            // Applied one by one in this order, each in its own try, so a failing Apply stops only
            // itself.
            ApplyFix("AzuCraftyBoxesForgeRecipes", Fixes.AzuCraftyBoxesForgeRecipes.Apply);
            ApplyFix("ValheimPlusProcreation", Fixes.ValheimPlusProcreation.Apply);
            ApplyFix("TriggerWarningSpam", Fixes.TriggerWarningSpam.Apply);
            ApplyFix("RecipeChecks", Fixes.RecipeChecks.Apply);
            ApplyFix("RecipeCleanup", Fixes.RecipeCleanup.Apply);
            ApplyFix("ErrorGuards", Fixes.ErrorGuards.Apply);
            ApplyFix("FastTeleport", Fixes.FastTeleport.Apply);
            ApplyFix("AzuCraftyBoxesCraftingList", Fixes.AzuCraftyBoxesCraftingList.Apply);
            ApplyFix("PieceParticleCulling", Fixes.PieceParticleCulling.Apply);
            ApplyFix("ValheimPlusChestCounts", Fixes.ValheimPlusChestCounts.Apply);
            ApplyFix("ExtraSlotsFindSlot", Fixes.ExtraSlotsFindSlot.Apply);
            ApplyFix("ExtraSlotsCountItems", Fixes.ExtraSlotsCountItems.Apply);
            ApplyFix("AzuCraftyBoxesChestNames", Fixes.AzuCraftyBoxesChestNames.Apply);
            ApplyFix("SmokeOption", Fixes.SmokeOption.Apply);
            ApplyFix("ChestReloadSkip", Fixes.ChestReloadSkip.Apply);
            ApplyFix("AzuCraftyBoxesBuildCounts", Fixes.AzuCraftyBoxesBuildCounts.Apply);
            ApplyFix("LightFlickerOffscreen", Fixes.LightFlickerOffscreen.Apply);
            ApplyFix("ObjectLoadBudget", Fixes.ObjectLoadBudget.Apply);
            // Before PieceBatching and OcclusionCulling: its later look-up needs the Harmony
            // instance that only Apply hands it.
            ApplyFix("OtherMerger", Fixes.OtherMerger.Apply);
            ApplyFix("PieceBatching", Fixes.PieceBatching.Apply);
            ApplyFix("HiddenLights", Fixes.HiddenLights.Apply);
            // Before OcclusionCulling, whose shader load reads the setting this binds.
            ApplyFix("SunShadows", Fixes.SunShadows.Apply);
            ApplyFix("OcclusionCulling", Fixes.OcclusionCulling.Apply);
            ApplyFix("RockSupport", Fixes.RockSupport.Apply);
            ApplyFix("BenchmarkAll", Fixes.BenchmarkAll.Apply);
        }

        // every fix's own work that runs once per frame
        private void LateUpdate()
        {
            // Unity calls LateUpdate once per frame after every Update; these calls have no try,
            // so an exception in one skips the ones after it for that frame.
            Fixes.RecipeChecks.Flush();
            Fixes.FastTeleport.Frame();
            Fixes.Benchmark.Frame();
            Fixes.OcclusionCulling.Frame();
            Fixes.RockSupport.Frame();
            Fixes.ChestReloadSkip.Frame();
            Fixes.HiddenLights.Frame();
            Fixes.PieceBatching.Frame();
            Fixes.BenchmarkAll.Frame();
        }

        // one fix applied in one try: an exception is logged and the other fixes are still applied
        private void ApplyFix(string name, Action<Harmony, ConfigFile> apply)
        {
            try
            {
                // Each Apply receives the shared Harmony instance and this plugin's config file.
                apply(_harmony, Config);
            }
            catch (Exception ex)
            {
                Log.LogError($"{name}: could not be applied ({ex.GetType().Name}: {ex.Message}), the other fixes still work");
            }
        }

        // True when the other mod is installed in a checked version, or in another version with ForceOnUntestedVersions on.
        // The version goes in the log when it was not checked
        internal static bool TargetMatches(string fix, string guid, string[] versions)
        {
            // Not being installed is not an error: it is logged as info and the caller stays off.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo target))
            {
                Log.LogInfo($"{fix}: {guid} is not installed, not needed");
                return false;
            }
            // Compared as an exact string. Example: a version 1.8.20 is not in { "1.8.19" }, so a
            // warning is logged and false returned unless ForceOnUntestedVersions is on.
            string version = target.Metadata.Version.ToString();
            if (Array.IndexOf(versions, version) < 0)
            {
                if (_force.Value)
                {
                    Log.LogWarning($"{fix}: {guid} {version} is not a checked version ({string.Join(", ", versions)}), forced on by ForceOnUntestedVersions");
                    return true;
                }
                Log.LogWarning($"{fix}: {guid} {version} is not a checked version ({string.Join(", ", versions)}), the fix stays off (ForceOnUntestedVersions turns it on)");
                return false;
            }
            return true;
        }

        // True when the method's code digest is listed, or another digest with ForceOnUntestedVersions on.
        // The digest goes in the log when it was not checked, so a user can report it
        internal static bool CodeMatches(string fix, MethodBase method, string[] checkedCodes)
        {
            if (method == null)
            {
                Log.LogWarning($"{fix}: the method to check was not found, the fix stays off");
                return false;
            }
            // The digest follows the method's IL bytes, so it differs whenever those bytes differ,
            // whatever the version number says.
            string code = CodeDigest(method);
            if (Array.IndexOf(checkedCodes, code) >= 0)
            {
                return true;
            }
            // Type and method name, used only in the log; a method with no declaring type shows
            // with a leading dot.
            string target = $"{method.DeclaringType?.FullName}.{method.Name}";
            if (_force.Value)
            {
                Log.LogWarning($"{fix}: {target} code {code} is not a checked version ({string.Join(", ", checkedCodes)}), forced on by ForceOnUntestedVersions");
                return true;
            }
            Log.LogWarning($"{fix}: {target} code {code} is not a checked version ({string.Join(", ", checkedCodes)}), the fix stays off (ForceOnUntestedVersions turns it on)");
            return false;
        }

        // CRC-32 of the method's IL bytes, as 8 upper-case hex digits.
        internal static string CodeDigest(MethodBase method)
        {
            // A method with no body digests zero bytes: crc keeps its start value and the result
            // is 00000000.
            byte[] il = method.GetMethodBody()?.GetILAsByteArray() ?? new byte[0];
            uint crc = 0xFFFFFFFF;
            foreach (byte b in il)
            {
                crc ^= b;
                // Bitwise CRC-32, low bit first, eight shifts per byte and no lookup table.
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            // The final inversion and X8 give exactly eight upper-case hex digits with leading
            // zeros kept, so digests compare as plain strings.
            return (~crc).ToString("X8");
        }

        /// <summary>
        /// Lets an Apply read the setting without going through one of the check methods.
        /// </summary>
        internal static bool ForceOnUntested => _force.Value;

        /// <summary>
        /// The same rules as TargetMatches, applied to the game's own version string and
        /// CheckedGameVersions.
        /// </summary>
        internal static bool GameMatches(string fix)
        {
            string version = Version.CurrentVersion.ToString();
            if (Array.IndexOf(CheckedGameVersions, version) >= 0)
            {
                return true;
            }
            if (_force.Value)
            {
                Log.LogWarning($"{fix}: Valheim {version} is not a checked version ({string.Join(", ", CheckedGameVersions)}), forced on by ForceOnUntestedVersions");
                return true;
            }
            Log.LogWarning($"{fix}: Valheim {version} is not a checked version ({string.Join(", ", CheckedGameVersions)}), the fix stays off (ForceOnUntestedVersions turns it on)");
            return false;
        }
    }
}
