/*
 * Replaces the body of ExtraSlots' API.FindSlot(string) with IL. The new body passes the static
 * Slots.slots array and the id argument to Find and casts the result back to the slot type. Find
 * walks the array once. It returns the first slot whose _id equals the id or "Custom" followed by
 * the id. The "Custom" strings come from a bounded cache, so repeated calls do not build them
 * again. Apply patches only after confirming the field types, the return type and the code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace GapCloser.Fixes
{
    // ExtraSlots 1.2.21, API.FindSlot: its body is replaced by a lookup over
    // Slots.slots that compares the ids without building new strings each call.
    internal static class ExtraSlotsFindSlot
    {
        public const string TargetGuid = "shudnal.ExtraSlots";
        private static readonly string[] CheckedVersions = { "1.2.21" };
        private static readonly string[] CheckedCode = { "9A10BCD7" };
        private const string Name = "ExtraSlotsFindSlot";
        /// <summary>
        /// Reads a slot's _id through an object-typed accessor, since Find sees the slots only as
        /// objects.
        /// </summary>
        private static AccessTools.FieldRef<object, string> _idOf;
        private static FieldInfo _slots;
        private static Type _slotType;
        private static bool _logged;
        /// <summary>
        /// Maps each id to "Custom" + id, so repeated lookups reuse the same string.
        /// </summary>
        private static readonly Dictionary<string, string> CustomIds = new Dictionary<string, string>();

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            if (!config.Bind("3 - Fixes", Name, true,
                "ExtraSlots 1.2.21: finds slots for other mods without garbage.").Value
                || !Plugin.TargetMatches(Name, TargetGuid, CheckedVersions)) return;
            Type api = AccessTools.TypeByName("ExtraSlots.API");
            // Only the overload taking a single string is patched.
            var findSlot = api == null ? null : AccessTools.Method(api, "FindSlot", new[] { typeof(string) });
            Type slots = AccessTools.TypeByName("ExtraSlots.Slots");
            _slotType = AccessTools.TypeByName("ExtraSlots.Slots+Slot");
            _slots = slots == null ? null : AccessTools.Field(slots, "slots");
            var id = _slotType == null ? null : AccessTools.Field(_slotType, "_id");
            if (findSlot == null || _slots == null || _slotType == null || id == null
                || _slots.FieldType != _slotType.MakeArrayType()
                || findSlot.ReturnType != _slotType || id.FieldType != typeof(string))
            { Plugin.Log.LogWarning($"{Name}: ExtraSlots' FindSlot, its slot list or a slot's id not found as checked, the fix stays off"); return; }
            if (!Plugin.CodeMatches(Name, findSlot, CheckedCode)) return;
            _idOf = AccessTools.FieldRefAccess<string>(_slotType, "_id");
            harmony.Patch(findSlot, transpiler: new HarmonyMethod(AccessTools.Method(typeof(ExtraSlotsFindSlot), nameof(Transpiler))));
            Plugin.Log.LogInfo($"{Name}: on for ExtraSlots 1.2.21");
        }

        // ldsfld Slots.slots; ldarg.0; call Find; castclass Slot; ret
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The method's whole body becomes these five instructions.
            yield return new CodeInstruction(OpCodes.Ldsfld, _slots);
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(ExtraSlotsFindSlot), nameof(Find)));
            // Find returns object, and FindSlot is declared to return a Slot, so the result is
            // cast back.
            yield return new CodeInstruction(OpCodes.Castclass, _slotType);
            yield return new CodeInstruction(OpCodes.Ret);
        }

        // the first slot whose id is the id or "Custom" + id, otherwise null
        private static object Find(object[] slots, string id)
        {
            // A null slot array yields null, and a null entry is skipped.
            if (slots == null) return null;
            string custom = null;
            foreach (object slot in slots)
            {
                if (slot == null) continue;
                string slotId = _idOf(slot);
                // String == compares contents ordinally and allocates nothing.
                if (slotId == id) return Found(slot);
                // The custom id is built only if the first slot does not match exactly, and at
                // most once per call.
                if (custom == null) custom = CustomId(id);
                if (slotId == custom) return Found(slot);
            }
            return null;
        }

        private static string CustomId(string id)
        {
            // A null id is handled here because a Dictionary cannot take a null key; "Custom" +
            // null is "Custom" in C#.
            if (id == null) return "Custom";   // as "Custom" + null
            if (CustomIds.TryGetValue(id, out string custom)) return custom;
            custom = "Custom" + id;
            // The cache stops growing at 1024 ids; after that, new ids are still concatenated but
            // not stored.
            if (CustomIds.Count < 1024) CustomIds[id] = custom;
            return custom;
        }

        private static object Found(object slot)
        {
            // Only the first successful lookup of a session is logged.
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo($"{Name}: found slot {_idOf(slot)} without building texts, first time this session");
            }
            return slot;
        }
    }
}
