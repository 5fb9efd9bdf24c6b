/*
 * Lists, and on request removes, the recipes the local character knows but could not have learned
 * under the game's station and material rule. Find walks ObjectDB's recipes, keeps those the
 * character knows, and tests each with Learnable against the character's known stations and
 * carried materials. Run, the console command, and Spawned, the hook on entering a world, then
 * follow the same order: back up the character, remove the names from the live known-recipe set,
 * and save the profile. Nothing is removed unless the backup returned a path or description. Setup
 * stops before patching anything when the config is off or a game method fails its code check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GapCloser.Fixes
{
    // Console command that lists the known recipes of the current character
    // that fail the game's learning rule (the crafting station at its level
    // and the required materials carried once) and, with 'apply', backs up the
    // character and removes them. It can also run once on entering a world.
    internal static class RecipeCleanup
    {
        private const string Name = "RecipeCleanupCommand";
        private const string Command = "gapcloser_fixrecipes";
        private const int ShownInConsole = 40;
        /// <summary>
        /// WithAzuCraftyBoxes only takes effect when _azuCraftyBoxes was found true at setup;
        /// Always ignores that flag.
        /// </summary>
        internal enum OnSpawn { Off, WithAzuCraftyBoxes, Always }
        private static ConfigEntry<OnSpawn> _onSpawn;
        private static bool _azuCraftyBoxes;
        /// <summary>
        /// Holds the Game instance the spawn cleanup last ran for, so later spawns with the same
        /// Game instance are skipped.
        /// </summary>
        private static Game _doneFor;
        private static readonly string[] CheckedLearnCode = { "CBFB6778" };
        /// <summary>
        /// These field refs return the character's live collections, so removing from KnownRecipes
        /// changes the character itself.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownMaterial = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
        private static readonly AccessTools.FieldRef<Player, Dictionary<string, int>> KnownStations = AccessTools.FieldRefAccess<Player, Dictionary<string, int>>("m_knownStations");
        private static readonly string[] CheckedRequirementsCode = { "9AC77E38" };
        private static readonly string[] CheckedItemsCode = { "C0C7C7F2" };
        private static readonly MethodInfo CreateBackup = AccessTools.Method(typeof(SaveSystem), "CreateBackup");

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            var enabled = config.Bind(
                "3 - Fixes",
                Name,
                true,
                "Adds the " + Command + " console command: lists the recipes a character could not have learned, " + Command +
                " apply backs up the character and removes them."
            ).Value;
            if (!enabled || !Plugin.GameMatches(Name)) return;

            // Parameter types pick the HaveRequirements and HaveRequirementItems overloads that
            // take a recipe, a bool and two ints.
            var hasRequirements = new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) };
            // If any of the three checks fails, the method returns here, so neither the command
            // nor the spawn hook is patched in.
            if (!Plugin.CodeMatches(Name, AccessTools.Method(typeof(Player), nameof(Player.UpdateKnownRecipesList)), CheckedLearnCode)
                || !Plugin.CodeMatches(Name, AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), hasRequirements), CheckedRequirementsCode)
                || !Plugin.CodeMatches(Name, AccessTools.Method(typeof(Player), nameof(Player.HaveRequirementItems), hasRequirements), CheckedItemsCode))
                return;

            _onSpawn = config.Bind(
                "3 - Fixes",
                "RecipeCleanupOnSpawn",
                OnSpawn.WithAzuCraftyBoxes,
                "Runs the " + Command + " cleanup by itself on entering a world: " +
                nameof(OnSpawn.WithAzuCraftyBoxes) + " (only with AzuCraftyBoxes installed), " + nameof(OnSpawn.Always) + " or " +
                nameof(OnSpawn.Off) + ". Backs up the character first."
            );
            // Looked up once at setup; the spawn mode reads this stored flag rather than checking
            // again.
            _azuCraftyBoxes = Chainloader.PluginInfos.ContainsKey("Azumatt.AzuCraftyBoxes");

            // Registers the command in a postfix of Terminal.InitTerminal.
            harmony.Patch(
                AccessTools.Method(typeof(Terminal), nameof(Terminal.InitTerminal)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RecipeCleanup), nameof(Register)))
            );
            harmony.Patch(
                AccessTools.Method(typeof(Player), nameof(Player.OnSpawned)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RecipeCleanup), nameof(Spawned)))
            );
            Plugin.Log.LogInfo(Name + ": on, console command " + Command + ", on spawn: " + _onSpawn.Value +
                " (AzuCraftyBoxes installed: " + _azuCraftyBoxes + ")");
        }

        private static void Register()
        {
            new Terminal.ConsoleCommand(Command, "lists recipes this character could not have learned (AzuCraftyBoxes forge bug), 'apply' removes them", Run);
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            var player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null || Game.instance == null)
            {
                args.Context.AddString(Command + ": load a character into a world first");
                return;
            }

            var removable = Find(player);
            Plugin.Log.LogInfo(Command + ": " + removable.Count + " known recipes fail the game's learn rule: " + string.Join(", ", removable));
            if (removable.Count == 0)
            {
                args.Context.AddString(Command + ": nothing to remove, every known recipe passes the game's learn rule");
                return;
            }

            // Args[0] is the command name itself. The action is lowercased, so "Apply" also works;
            // a missing or unknown action only lists.
            var action = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "";
            if (action != "apply" && action != "applynobackup")
            {
                args.Context.AddString(Command + ": " + removable.Count + " recipes this character could not have learned (all of them in LogOutput.log):");
                // With 55 removable recipes, the first 40 localized names are shown, followed by
                // ", ...". The full list only goes to the log.
                args.Context.AddString(string.Join(", ", removable.Take(ShownInConsole).Select(Localize)) + (removable.Count > ShownInConsole ? ", ..." : ""));
                args.Context.AddString("type '" + Command + " apply' to back up the character file and remove them");
                return;
            }

            // applynobackup returns a non-null text in place of a path, so the null check below
            // lets it through.
            var backup = action == "apply" ? Backup() : "none (applynobackup)";
            if (backup == null)
            {
                args.Context.AddString(Command + ": the character file could not be backed up, nothing removed (see LogOutput.log)");
                return;
            }

            var known = KnownRecipes(player);
            int removed = 0;
            // Remove returns false for a name already gone, so removed can be lower than
            // removable.Count.
            foreach (var name in removable)
                if (known.Remove(name)) removed++;
            // Saving right away writes the removal to the character file, which the backup made a
            // moment earlier still holds in its old form.
            Game.instance.SavePlayerProfile(false, false);

            args.Context.AddString(Command + ": removed " + removed + " recipes and saved the character, backup: " + backup);
            Plugin.Log.LogInfo(Command + ": removed " + removed + " recipes and saved the character, backup: " + backup);
        }

        // Runs the cleanup once per game session when the local character
        // spawns, as configured, and shows a message when it removed something.
        private static void Spawned(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || Game.instance == null || ObjectDB.instance == null) return;

            var mode = _onSpawn.Value;
            // _doneFor is set only after the mode checks pass, so a session with the cleanup off
            // never marks itself done.
            if (mode == OnSpawn.Off || (mode == OnSpawn.WithAzuCraftyBoxes && !_azuCraftyBoxes) || _doneFor == Game.instance) return;
            _doneFor = Game.instance;

            var removable = Find(__instance);
            if (removable.Count == 0)
            {
                Plugin.Log.LogInfo(Command + " on spawn: every known recipe passes the game's learn rule, nothing removed");
                return;
            }

            var backup = Backup();
            if (backup == null)
            {
                Plugin.Log.LogWarning(Command + " on spawn: " + removable.Count + " recipes fail the learn rule, but the character file could not be backed up, nothing removed");
                return;
            }
            var known = KnownRecipes(__instance);
            int removed = 0;
            foreach (var name in removable)
                if (known.Remove(name)) removed++;
            // Same order as Run: the backup has succeeded before this save writes the removal.
            Game.instance.SavePlayerProfile(false, false);

            Plugin.Log.LogInfo(Command + " on spawn: removed " + removed + " recipes this character could not have learned (" + string.Join(", ", removable) + "), backup: " + backup);
            // The on-screen message appears only when something was removed; the other outcomes
            // only log.
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "GapCloser: removed " + removed + " recipes this character could not have learned", 0, null);
        }

        // Known recipes the game's learn rule would not give this character:
        // the crafting station missing at the recipe's level, or a required
        // material the character never carried.
        private static List<string> Find(Player player)
        {
            var known = KnownRecipes(player);
            var inDB = new HashSet<string>();
            var learnable = new HashSet<string>();
            foreach (var recipe in ObjectDB.instance.m_recipes)
            {
                var name = recipe?.m_item?.m_itemData?.m_shared?.m_name;
                // Recipes whose item data or shared name is missing are skipped, and so is any
                // recipe the character does not know.
                if (name == null || !known.Contains(name)) continue; // recipes without an item and unknown ones

                inDB.Add(name);
                if (Learnable(player, recipe)) learnable.Add(name);
            }
            // Known recipes in ObjectDB minus the learnable ones leaves the failing set. A known
            // name with no recipe in ObjectDB is never returned.
            inDB.ExceptWith(learnable);
            // Sorted by name so the console and log lists read in order.
            return inDB.OrderBy(name => name).ToList();
        }

        private static bool Learnable(Player player, Recipe recipe)
        {
            var station = recipe.m_craftingStation;
            // A recipe with a station fails when that station is unknown to the character, or
            // known below m_minStationLevel. For example, minimum 3 with a known level of 2 fails.
            // A recipe with no station skips this test.
            if (station != null && (!KnownStations(player).TryGetValue(station.m_name, out int level) || level < recipe.m_minStationLevel))
                return false;

            var material = KnownMaterial(player);
            // Null items, upgrade-only resources and requirements with amount 0 or less are not
            // counted as required materials.
            foreach (var requirement in recipe.m_resources)
                if (requirement?.m_resItem != null && !requirement.m_upgraderResource && requirement.m_amount > 0)
                {
                    bool carried = material.Contains(requirement.m_resItem.m_itemData.m_shared.m_name);
                    // A one-ingredient recipe passes on the first carried material. Any other
                    // recipe fails on the first material never carried.
                    if (recipe.m_requireOnlyOneIngredient)
                    {
                        if (carried) return true;
                    }
                    else if (!carried)
                        return false;
                }
            // Reaching the end means a one-ingredient recipe found no carried material, so it
            // fails, even with no counted requirements. For any other recipe it means every
            // counted material was carried, so it passes.
            return !recipe.m_requireOnlyOneIngredient;
        }

        // Recipe names as the player reads them.
        private static string Localize(string name)
        {
            // Before localization exists the raw name token is shown unchanged.
            return Localization.instance == null ? name : Localization.instance.Localize(name);
        }

        // Copies the character file to BepInEx/config/GapCloser_backups. When
        // the file is not on disk, the game's own SaveSystem.CreateBackup is
        // used instead.
        private static string Backup()
        {
            try
            {
                var profile = Game.instance.GetPlayerProfile();
                var file = profile.GetPath();
                // When GetPath points to no file, the same path with ".fch" appended is tried.
                if (!File.Exists(file) && File.Exists(file + ".fch")) file += ".fch";
                if (!File.Exists(file))
                {
                    // Calls SaveSystem.CreateBackup through reflection with the save's primary
                    // file, the current time and the profile's file source. This counts as success
                    // only when the call returns true.
                    if (CreateBackup != null && SaveSystem.TryGetSaveByName(profile.m_filename, SaveDataType.Character, out var save) && save?.PrimaryFile != null
                        && CreateBackup.Invoke(null, new object[] { save.PrimaryFile, DateTime.Now, profile.m_fileSource }) is bool wrote && wrote)
                        return "the game's own backup of " + profile.m_filename + " (" + profile.m_fileSource + ")";
                    Plugin.Log.LogWarning(Command + ": character file not found at " + file + " and the game's own backup failed");
                    return null;
                }

                var dir = Path.Combine(Paths.ConfigPath, "GapCloser_backups");
                Directory.CreateDirectory(dir);
                // The stamp has a resolution of one second. A second backup of the same file
                // within that second makes File.Copy throw, because it does not overwrite, and the
                // catch below returns null.
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var backup = Path.Combine(dir, Path.GetFileNameWithoutExtension(file) + "_" + stamp + Path.GetExtension(file));
                File.Copy(file, backup);
                return backup;
            }
            catch (Exception e)
            {
                // Every failure in here returns null, so both callers remove nothing and save
                // nothing.
                Plugin.Log.LogWarning(Command + ": backup failed: " + e.GetType().Name + " " + e.Message);
                return null;
            }
        }
    }
}
