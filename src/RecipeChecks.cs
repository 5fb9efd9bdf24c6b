using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GapCloser.Fixes
{
    // Player.UpdateKnownRecipesList is where the game decides to add a crafting
    // recipe to a character, and it runs on every inventory change. Only the
    // first check of a frame for the local player runs right away; further
    // checks in the same frame are merged into one that Flush runs later.
    internal static class RecipeChecks
    {
        private const string Name = "RecipeChecksOncePerFrame";
        /// <summary>
        /// The patch is applied only when Plugin.CodeMatches accepts the original method with this
        /// value.
        /// </summary>
        private static readonly string[] CheckedCode = { "CBFB6778" };
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
        private static Action<Player> _check;
        private static Action<InventoryGui, bool> _refreshPanel;
        private static Player _pending;
        private static int _frame = -1;
        private static bool _on;
        private static bool _flushing;
        private static bool _actedOnce;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            var enabled = config.Bind(
                "3 - Fixes",
                Name,
                true,
                "Runs the game's recipe learning check once a frame instead of on every inventory change."
            ).Value;
            if (!enabled || !Plugin.GameMatches(Name)) return;

            var original = AccessTools.Method(typeof(Player), nameof(Player.UpdateKnownRecipesList));
            if (!Plugin.CodeMatches(Name, original, CheckedCode)) return;

            harmony.Patch(original, prefix: new HarmonyMethod(AccessTools.Method(typeof(RecipeChecks), nameof(Prefix))));
            // The delegate calls the patched method, so it passes through Prefix too.
            _check = AccessTools.MethodDelegate<Action<Player>>(original);
            // Refreshes the crafting panel when a merged check learned a recipe.
            _refreshPanel = AccessTools.MethodDelegate<Action<InventoryGui, bool>>(
                AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel))
            );
            _on = true;
            Plugin.Log.LogInfo(Name + ": on");
        }

        // Returns false to skip the original, but only after it has run once
        // this frame: the first check of a frame goes through so recipes get
        // learned without a frame of delay. Every following one is marked for
        // Flush and performed there.
        private static bool Prefix(Player __instance)
        {
            // Other players' checks and the one Flush makes always run in full.
            if (_flushing || __instance == null || __instance != Player.m_localPlayer) return true;

            // One frame counter serves every call, since only the local player gets this far.
            if (Time.frameCount != _frame)
            {
                _frame = Time.frameCount;
                return true;
            }
            // Later checks of the frame overwrite the same slot, so any number of them turn into
            // one.
            _pending = __instance;
            if (!_actedOnce)
            {
                _actedOnce = true;
                Plugin.Log.LogInfo(Name + ": merged a repeated recipe check into the end of the frame, first time this session");
            }
            return false;
        }

        // Runs the merged check, if any, and refreshes the visible crafting
        // panel when it learned something.
        public static void Flush()
        {
            // _on is false when Apply returned early and _check is unset.
            if (!_on || _pending == null) return;

            var player = _pending;
            _pending = null;
            // The character may be destroyed or no longer local by the time Flush runs.
            if (player == null || player != Player.m_localPlayer) return;

            int known = KnownRecipes(player).Count;
            // Without _flushing, Prefix would merge this call again in the same frame and it would
            // never run.
            _flushing = true;
            try { _check(player); }
            finally { _flushing = false; }

            // A changed count is taken as a learned recipe; the panel is redrawn only then.
            if (KnownRecipes(player).Count != known
                && InventoryGui.instance != null && InventoryGui.IsVisible())
                _refreshPanel(InventoryGui.instance, false);
        }
    }
}
