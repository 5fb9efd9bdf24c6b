/*
 * Adds a prefix to ExtraSlots' CountItems postfix. The prefix reads ExtraSlots' own static
 * isEnabled switch through a field reference on every call. When the switch is false, the postfix
 * is skipped and the skip is logged once per session. Apply patches only after the version check,
 * the member lookups, a static bool check on the switch, and a code match.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace GapCloser.Fixes
{
    // ExtraSlots 1.2.21 postfixes Inventory.CountItems for BowsBeforeHoes quivers.
    // The postfix is skipped while ExtraSlots' BowsBeforeHoes support is off.
    internal static class ExtraSlotsCountItems
    {
        private static readonly string[] CheckedVersions = { "1.2.21" };
        private static readonly string[] CheckedCode = { "7A843ED5" };
        private const string Name = "ExtraSlotsCountItems";
        /// <summary>
        /// The '+' is reflection's notation for a nested type, here Inventory_CountItems_BBHFix
        /// inside BBHCompat.
        /// </summary>
        private const string PostfixType = "ExtraSlots.Compatibility.BBHCompat+Inventory_CountItems_BBHFix";
        private static AccessTools.FieldRef<bool> _bbhOn;
        private static bool _logged;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            if (!config.Bind("3 - Fixes", Name, true,
                "ExtraSlots 1.2.21: skips its Bows Before Hoes count while that mod is not installed.").Value
                || !Plugin.TargetMatches(Name, "shudnal.ExtraSlots", CheckedVersions)) return;
            Type postfix = AccessTools.TypeByName(PostfixType);
            var original = postfix == null ? null : AccessTools.Method(postfix, "Postfix");
            Type bbh = AccessTools.TypeByName("ExtraSlots.Compatibility.BBHCompat");
            var isEnabled = bbh == null ? null : AccessTools.Field(bbh, "isEnabled");
            // The switch must be a static bool, because it is read below through a static field
            // reference of that type.
            if (original == null || isEnabled == null || !isEnabled.IsStatic || isEnabled.FieldType != typeof(bool))
            { Plugin.Log.LogWarning($"{Name}: ExtraSlots' item count postfix or its BowsBeforeHoes switch not found, the fix stays off"); return; }
            if (!Plugin.CodeMatches(Name, original, CheckedCode)) return;
            // The field is read on every call, not copied once, so a later change to ExtraSlots'
            // switch takes effect at once.
            _bbhOn = AccessTools.StaticFieldRefAccess<bool>(isEnabled);
            harmony.Patch(original, prefix: new HarmonyMethod(AccessTools.Method(typeof(ExtraSlotsCountItems), nameof(Prefix))));
            Plugin.Log.LogInfo($"{Name}: on for ExtraSlots 1.2.21 (BowsBeforeHoes support {(_bbhOn.Invoke() ? "on, so the postfix still runs" : "off")})");
        }

        private static bool Prefix()
        {
            // Returning true lets the postfix run.
            if (_bbhOn.Invoke()) return true;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo($"{Name}: skipped ExtraSlots' quiver count, BowsBeforeHoes is not there, first time this session");
            }
            return false;
        }
    }
}
