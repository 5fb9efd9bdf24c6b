/*
 * Harmony prefix on Container.Load, the chest reload. It serialises the chest's current inventory
 * into a shared package and compares those bytes with the item bytes stored in the ZDO. When they
 * match, it records the ZDO's data revision as read and reports a successful load without running
 * the game's method. Apply first checks the method signature, the field types and the code, and
 * only then binds the field accessors and patches. An optional self-check also loads the stored
 * bytes into a separate inventory and compares them item by item. Frame logs the counters every 60
 * seconds and resets them. Any exception falls back to the game's load.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GapCloser.Fixes
{
    // A chest reloads its items whenever the data revision of its ZDO changes.
    // When the stored items are byte for byte what its inventory would save,
    // the reload is left out and the revision marked as read.
    internal static class ChestReloadSkip
    {
        private const string Name = "ChestReloadSkip";
        /// <summary>
        /// Length of each statistics window in game seconds.
        /// </summary>
        private const float StatSeconds = 60f;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _selfCheck;
        private static readonly string[] CheckedCode = { "225C0DE7" };
        /// <summary>
        /// One package reused by every call; it is cleared before each save, so only the current
        /// chest's bytes are compared.
        /// </summary>
        private static readonly ZPackage Package = new ZPackage();

        private static AccessTools.FieldRef<Container, ZNetView> _nview;
        private static AccessTools.FieldRef<Container, Inventory> _inventory;
        private static AccessTools.FieldRef<Container, uint> _lastRevision;
        private static AccessTools.FieldRef<Container, bool> _inUse;
        /// <summary>
        /// Key of the items entry in a ZDO, read once from ZDOVars.s_items in Apply.
        /// </summary>
        private static int _itemsKey;

        private static float _nextStat;
        /// <summary>
        /// Counters for the current statistics window; Frame resets them to zero.
        /// </summary>
        private static int _skipped;
        private static int _loaded;
        private static int _match;
        private static int _different;
        private static int _checkFailed;
        /// <summary>
        /// Limits the message about a skipped rebuild to the first skip in a session.
        /// </summary>
        private static bool _loggedSkip;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            _enabled = config.Bind("3 - Fixes", Name, true,
                "A chest whose stored items did not change is not rebuilt when its open flag changes or the ship or cart under it moves.");
            _selfCheck = config.Bind("9 - Debug", "ChestReloadSkipSelfCheck", false,
                "Test: each skipped chest rebuild is also checked item by item, the log gets MATCH or DIFFERENT.");
            // The self-check setting is bound even when the fix stays off, so it still shows in
            // the config.
            if (!_enabled.Value || !Plugin.GameMatches(Name)) return;

            var load = AccessTools.Method(typeof(Container), "Load");
            var nview = AccessTools.Field(typeof(Container), "m_nview");
            var inventory = AccessTools.Field(typeof(Container), "m_inventory");
            var last = AccessTools.Field(typeof(Container), "m_lastRevision");
            var used = AccessTools.Field(typeof(Container), "m_inUse");
            var itemsKey = AccessTools.Field(typeof(ZDOVars), "s_items");
            // Load must take no parameters and return bool, and each field must have the expected
            // type; anything else leaves the fix unpatched.
            if (load == null || load.ReturnType != typeof(bool) || load.GetParameters().Length != 0
                || nview?.FieldType != typeof(ZNetView) || inventory?.FieldType != typeof(Inventory)
                || last?.FieldType != typeof(uint) || used?.FieldType != typeof(bool)
                || itemsKey == null || itemsKey.FieldType != typeof(int))
            { Plugin.Log.LogWarning($"{Name}: the game's chest load did not look as checked, off"); return; }
            // The method's code must also match CheckedCode, or nothing is patched.
            if (!Plugin.CodeMatches(Name, load, CheckedCode)) return;
            _nview = AccessTools.FieldRefAccess<Container, ZNetView>(nview);
            _inventory = AccessTools.FieldRefAccess<Container, Inventory>(inventory);
            _lastRevision = AccessTools.FieldRefAccess<Container, uint>(last);
            _inUse = AccessTools.FieldRefAccess<Container, bool>(used);
            _itemsKey = (int)itemsKey.GetValue(null);
            // Priority.Last orders this prefix after prefixes of higher priority on the same
            // method.
            harmony.Patch(load, prefix: new HarmonyMethod(AccessTools.Method(typeof(ChestReloadSkip), nameof(Before))) { priority = Priority.Last });
            Plugin.Log.LogInfo($"{Name}: on" + (_selfCheck.Value ? ", self-check on (every left out rebuild is checked)" : ""));
        }

        /// <summary>
        /// Returning true lets the game's Load run; returning false skips it, with __result set to
        /// true.
        /// </summary>
        private static bool Before(Container __instance, ref bool __result)
        {
            try
            {
                ZNetView nview = _nview(__instance);
                ZDO zdo = nview != null ? nview.GetZDO() : null;
                // Without a network view or ZDO, there is no stored state to compare, so the
                // game's load runs.
                if (zdo == null) return true;
                uint revision = zdo.DataRevision;
                // An unchanged revision, or a chest in use, is left to the game's own load.
                if (revision == _lastRevision(__instance) || _inUse(__instance)) return true;
                byte[] stored = zdo.GetByteArray(_itemsKey);
                Inventory inventory = _inventory(__instance);
                // Missing item data, a missing inventory and tombstones always take the game's
                // path.
                if (stored == null || inventory == null
                    || __instance.GetComponent<TombStone>() != null) return true;
                Package.Clear();
                inventory.Save(Package);
                // Different bytes mean the items really changed; this is counted as a load, and
                // the game rebuilds the chest.
                if (!Same(Package.GetArray(), stored)) { _loaded++; return true; }
                // The self-check runs before the revision is marked, and it only reports; it never
                // changes whether the rebuild is skipped.
                if (_selfCheck.Value) Check(__instance, inventory, stored);
                // Marking the revision as read keeps the same revision from triggering this check
                // again on later calls.
                _lastRevision(__instance) = revision;
                __result = true;
                _skipped++;
                if (!_loggedSkip)
                {
                    _loggedSkip = true;
                    Plugin.Log.LogInfo($"{Name}: left out the rebuild of {__instance.name} at {__instance.transform.position}, its stored items are what it holds, first time this session");
                }
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Name}: {e.GetType().Name} ({e.Message}), the game's load runs");
                return true;
            }
        }

        private static bool Same(byte[] a, byte[] b)
        {
            // A length mismatch ends the check at once, for example 40 bytes against 41; otherwise
            // the bytes are compared one by one.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static void Check(Container chest, Inventory inventory, byte[] stored)
        {
            string difference;
            try
            {
                // A new inventory of the same name and size holds the stored items, so the live
                // inventory is not changed.
                Inventory copy = new Inventory(inventory.GetName(), null, inventory.GetWidth(), inventory.GetHeight());
                copy.Load(new ZPackage(stored));
                difference = Difference(inventory.GetAllItems(), copy.GetAllItems());
            }
            catch (Exception e) { _checkFailed++; Plugin.Log.LogWarning($"{Name}: self-check could not load the stored items of {chest.name} ({e.GetType().Name}: {e.Message})"); return; }
            if (difference == null) { _match++; return; }
            _different++;
            Plugin.Log.LogWarning($"{Name}: self-check DIFFERENT for {chest.name} at {chest.transform.position}: {difference}");
        }

        private static string Difference(List<ItemDrop.ItemData> held, List<ItemDrop.ItemData> stored)
        {
            // For example, "3 items held, 2 stored".
            if (held.Count != stored.Count) return $"{held.Count} items held, {stored.Count} stored";
            for (int i = 0; i < held.Count; i++)
            {
                ItemDrop.ItemData h = held[i], s = stored[i];
                // An item is named by its drop prefab, and by its shared name only when it has no
                // prefab.
                string hn = h.m_dropPrefab == null ? h.m_shared?.m_name : h.m_dropPrefab.name;
                string sn = s.m_dropPrefab == null ? s.m_shared?.m_name : s.m_dropPrefab.name;
                // Items are compared at the same index, so the same items in another order count
                // as different. Durability may differ by up to 0.001; every other field must be
                // equal.
                if (hn != sn || h.m_stack != s.m_stack || h.m_quality != s.m_quality
                    || h.m_variant != s.m_variant || h.m_gridPos.x != s.m_gridPos.x
                    || h.m_gridPos.y != s.m_gridPos.y || Math.Abs(h.m_durability - s.m_durability) > 0.001f
                    || h.m_crafterID != s.m_crafterID || h.m_crafterName != s.m_crafterName
                    || h.m_worldLevel != s.m_worldLevel || h.m_pickedUp != s.m_pickedUp
                    || !SameData(h.m_customData, s.m_customData))
                    return $"item {i}: held {hn} x{h.m_stack} q{h.m_quality} at {h.m_gridPos}, stored {sn} x{s.m_stack} q{s.m_quality} at {s.m_gridPos}";
            }
            return null;
        }

        private static bool SameData(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // A null dictionary counts as empty, so null and an empty dictionary are the same.
            int ac = a?.Count ?? 0, bc = b?.Count ?? 0;
            if (ac != bc) return false;
            if (ac == 0) return true;
            foreach (var pair in a)
                if (!b.TryGetValue(pair.Key, out string other) || other != pair.Value) return false;
            return true;
        }

        internal static void Frame()
        {
            // _inventory is set only when Apply patched, so without the patch nothing is logged.
            if (_inventory == null || Time.time < _nextStat) return;
            _nextStat = Time.time + StatSeconds;
            // A window with no skipped or loaded chest writes no line; the self-check counters can
            // only grow on a skip, so they are zero then as well.
            if (_skipped + _loaded == 0) return;
            Plugin.Log.LogInfo($"{Name} {StatSeconds:0} s: {_skipped} rebuilds left out, {_loaded} chests loaded new items" +
                (_selfCheck.Value ? $"; self-check {_match} MATCH, {_different} DIFFERENT, {_checkFailed} not checked" : ""));
            _skipped = _loaded = _match = _different = _checkFailed = 0;
        }
    }
}
