using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GapCloser.Fixes
{
    /// <summary>
    /// The game runs its recipe learning check on every inventory change, often several times in
    /// one frame. The local player's first check of a frame runs as before; the later ones of that
    /// frame are merged into one check that Flush runs at the end of the frame.
    /// </summary>
    internal static class RecipeChecks
    {
        private const string Name = "RecipeChecksOncePerFrame";

        private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
        private static Action<Player> _check;
        private static Action<InventoryGui, bool> _refreshPanel;
        private static Player _pending;
        private static int _frame = -1;
        private static bool _on, _flushing, _actedOnce;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            bool enabled = config.Bind("Fixes", Name, true,
                "Runs the game's recipe learning check at most twice a frame (at once, then once more at the end of the frame) instead of on every inventory change. " +
                "The same recipes are learned. Works only with the checked game versions.").Value;
            if (!enabled || !Plugin.GameMatches(Name)) return;

            MethodInfo method = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
            harmony.Patch(method,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(RecipeChecks), nameof(Prefix))));
            _check = AccessTools.MethodDelegate<Action<Player>>(method);
            _refreshPanel = AccessTools.MethodDelegate<Action<InventoryGui, bool>>(
                AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));
            _on = true;
            Plugin.Log.LogInfo(Name + ": on");
        }

        private static bool Prefix(Player __instance)
        {
            // Checks started by Flush, and checks of other players, always run at once.
            if (_flushing || __instance == null || __instance != Player.m_localPlayer) return true;
            // The first check of each frame runs normally and marks the frame.
            if (Time.frameCount != _frame)
            {
                _frame = Time.frameCount;
                return true;
            }
            // Only the latest local player is kept, so repeated calls collapse into one pending
            // check.
            _pending = __instance;
            if (!_actedOnce)
            {
                _actedOnce = true;
                Plugin.Log.LogInfo(Name + ": merged a repeated recipe check into the end of the frame, first time this session");
            }
            // Returning false skips the game's own check for this call.
            return false;
        }

        /// <summary>
        /// The end of the frame's one merged recipe check.
        /// </summary>
        public static void Flush()
        {
            // Flush does nothing until Apply has enabled the patch.
            if (!_on || _pending == null) return;
            Player player = _pending;
            _pending = null;
            // The player may have left or been destroyed between the skipped call and the end of
            // the frame.
            if (player == null || player != Player.m_localPlayer) return;
            int before = KnownRecipes(player).Count;
            // The flag makes Prefix let this call through, otherwise it would be merged again.
            _flushing = true;
            // The finally clears the flag even if the check throws, so later checks are not all
            // let through.
            try { _check(player); }
            finally { _flushing = false; }
            // Refreshes the crafting panel only when the known set changed and the panel is visible.
            if (KnownRecipes(player).Count != before && InventoryGui.instance != null && InventoryGui.IsVisible())
                _refreshPanel(InventoryGui.instance, false);
        }
    }
}
