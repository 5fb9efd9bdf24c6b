/*
 * Installs prefixes on two other mods' Postfix methods through one shared routine, Guard. Guard
 * binds a config switch, checks the target mod's identifier and versions, finds the type's method
 * named Postfix, and checks its code before patching. The prefix is looked up by name on this
 * class. Each prefix returns true to let the postfix run and false to skip it. Each prefix logs
 * its first skip once per session.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace GapCloser.Fixes
{
    // Prefixes on other mods' postfixes that fail in known cases: AzuCraftyBoxes'
    // fermenter postfix while there is no local player, ValheimPlus' tame hover
    // text on a tameable without a creature. The guard skips the postfix then.
    internal static class ErrorGuards
    {
        /// <summary>
        /// Field accessor bound to Tameable.m_character when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Tameable, Character> TameCharacter =
            AccessTools.FieldRefAccess<Tameable, Character>("m_character");
        private static bool _fermenterOnce, _tameOnce;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            // The arguments are: config key, target mod identifier, accepted versions, expected
            // code, the type holding the Postfix, and the name of the prefix method on this class.
            Guard(harmony, config, "AzuCraftyBoxesFermenterError", "Azumatt.AzuCraftyBoxes",
                new[] { "1.8.19" }, new[] { "648AD3CD" },
                "AzuCraftyBoxes.Patches.SearchContainersAsWell", "Fermenter",
                "AzuCraftyBoxes 1.8.19: stops its fermenter error while there is no player.");
            Guard(harmony, config, "ValheimPlusTameHoverError", "org.bepinex.plugins.valheim_plus",
                new[] { "0.10.3.0", "10.4.0.0" }, new[] { "2294510E" },
                "ValheimPlus.GameClasses.Tameable_GetHoverText_Patch", "Tame",
                "ValheimPlus 0.10.3.0 and 10.4.0.0: stops its tame hover error on objects without a creature.");
        }

        private static void Guard(Harmony harmony, ConfigFile config, string name, string guid,
            string[] versions, string[] code, string type, string prefix, string description)
        {
            // The switch is bound before the version check, so it exists in the config even when
            // the target mod is absent.
            if (!config.Bind("3 - Fixes", name, true, description).Value
                || !Plugin.TargetMatches(name, guid, versions)) return;
            Type target = AccessTools.TypeByName(type);
            // The method named Postfix on the given type is the one that gets guarded.
            var original = target == null ? null : AccessTools.Method(target, "Postfix");
            if (original == null) { Plugin.Log.LogWarning($"{name}: {type}.Postfix not found, the fix stays off"); return; }
            // A code mismatch leaves the postfix unpatched.
            if (!Plugin.CodeMatches(name, original, code)) return;
            try
            {
                // The prefix is found by its name string, so it must be a static method of this
                // class with that exact name.
                harmony.Patch(original,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ErrorGuards), prefix)));
                Plugin.Log.LogInfo($"{name}: on for {guid} {string.Join(", ", versions)}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"{name}: could not patch {type}.Postfix, the fix stays off: {e.Message}"); }
        }

        // AzuCraftyBoxes' fermenter postfix runs only with a local player
        private static bool Fermenter()
        {
            if (Player.m_localPlayer != null) return true;
            if (!_fermenterOnce)
            {
                _fermenterOnce = true;
                Plugin.Log.LogInfo("AzuCraftyBoxesFermenterError: skipped AzuCraftyBoxes' fermenter postfix, no local player, first time this session");
            }
            return false;
        }

        // ValheimPlus' tame hover text runs only on a tameable with a creature
        private static bool Tame(Tameable __0)
        {
            // __0 is the first argument of the guarded postfix; a null argument or a missing
            // creature skips it.
            if (__0 != null && TameCharacter(__0) != null) return true;
            if (!_tameOnce)
            {
                _tameOnce = true;
                Plugin.Log.LogInfo($"ValheimPlusTameHoverError: skipped ValheimPlus' tame hover text on {(__0 != null ? __0.name : "a removed object")}, no creature, first time this session");
            }
            return false;
        }
    }
}
