/*
 * Apply reads two options, checks once whether the plugin ID is loaded, and hooks the terminal's
 * init and the player's spawn. The console path (Run) and the spawn path (Spawned) share one
 * sequence: Find computes the removable names, Backup secures the character file, then the names
 * are taken out of m_knownRecipes and the profile is saved. The console path only reports unless
 * given an option. The spawn path removes straight away, but runs at most once per Game instance
 * through _doneFor.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GapCloser.Fixes
{
    /// <summary>
    /// A console command that lists the recipes a character knows but could not have learned by
    /// the game's own rule (taught by the AzuCraftyBoxes forge bug) and, with 'apply', backs up the
    /// character file and removes them; 'applynobackup' removes without a backup. The cleanup can
    /// also run by itself once per world entry (OnSpawn).
    /// </summary>
    internal static class RecipeCleanup
    {
        /// <summary>
        /// Off never cleans on spawn, the second value cleans only when the plugin ID was found in
        /// Apply, Always cleans regardless.
        /// </summary>
        internal enum OnSpawn { Off, WithAzuCraftyBoxes, Always }

        private const string Name = "RecipeCleanupCommand";
        private const string Command = "gapcloser_fixrecipes";
        /// <summary>
        /// Only this many names go to the console; the log line in Run lists them all.
        /// </summary>
        private const int ShownInConsole = 40;

        /// <summary>
        /// The three refs reach private Player sets: recipe names, material names, and station
        /// names mapped to their known level.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownMaterial =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
        private static readonly AccessTools.FieldRef<Player, Dictionary<string, int>> KnownStations =
            AccessTools.FieldRefAccess<Player, Dictionary<string, int>>("m_knownStations");
        /// <summary>
        /// A private SaveSystem method found by reflection; when it is null, Backup falls back to a
        /// plain file copy.
        /// </summary>
        private static readonly MethodInfo CreateBackup =
            AccessTools.Method(typeof(SaveSystem), "CreateBackup");
        private static ConfigEntry<OnSpawn> _onSpawn;
        private static bool _azuCraftyBoxes;
        /// <summary>
        /// Compared by reference, so a new Game (a new world entry) cleans again, while a respawn
        /// within the same Game is skipped.
        /// </summary>
        private static Game _doneFor;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            bool enabled = config.Bind("Fixes", Name, true,
                "Adds the console command " + Command + ", which lists the recipes a character could not have learned by the game's own rule " +
                "(taught by the AzuCraftyBoxes forge bug). " + Command + " apply backs up the character file and removes them. " +
                "Works only with the checked game versions.").Value;
            if (!enabled || !Plugin.GameMatches(Name)) return;

            _onSpawn = config.Bind("Fixes", "RecipeCleanupOnSpawn", OnSpawn.WithAzuCraftyBoxes,
                "Runs the " + Command + " cleanup by itself each time a character enters a world: " +
                "WithAzuCraftyBoxes (only when AzuCraftyBoxes, whose forge bug it repairs, is installed), Always, or Off. " +
                "It backs up the character file before it removes anything.");
            // Checked once here, so a plugin loaded after Apply is not seen.
            _azuCraftyBoxes = Chainloader.PluginInfos.ContainsKey("Azumatt.AzuCraftyBoxes");
            harmony.Patch(AccessTools.Method(typeof(Terminal), "InitTerminal"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RecipeCleanup), nameof(Register))));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.OnSpawned)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(RecipeCleanup), nameof(Spawned))));
            Plugin.Log.LogInfo($"{Name}: on, console command {Command}, on spawn: {_onSpawn.Value} (AzuCraftyBoxes installed: {_azuCraftyBoxes})");
        }

        private static void Register()
        {
            new Terminal.ConsoleCommand(Command,
                "lists recipes this character could not have learned (AzuCraftyBoxes forge bug), 'apply' removes them",
                Run);
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null || Game.instance == null)
            {
                args.Context.AddString($"{Command}: load a character into a world first");
                return;
            }
            // Find runs before the option is read, so a bare command only reports and changes
            // nothing.
            List<string> removable = Find(player);
            Plugin.Log.LogInfo(Command + $": {removable.Count} known recipes fail the game's learn rule: " + string.Join(", ", removable));
            if (removable.Count == 0)
            {
                args.Context.AddString($"{Command}: nothing to remove, every known recipe passes the game's learn rule");
                return;
            }
            // Args[0] is the command itself; the option is lowercased, so "Apply" and "APPLY" both
            // select "apply".
            string option = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "";
            if (option != "apply" && option != "applynobackup")
            {
                args.Context.AddString($"{Command}: {removable.Count} recipes this character could not have learned (all of them in LogOutput.log):");
                // With 55 names, 40 localized names are shown and then ", ...".
                args.Context.AddString(string.Join(", ", removable.Take(ShownInConsole).Select(Localize)) +
                    (removable.Count > ShownInConsole ? ", ..." : ""));
                args.Context.AddString($"type '{Command} apply' to back up the character file and remove them");
                return;
            }
            // applynobackup skips Backup but yields a non-null label, so the null check below lets
            // removal go on.
            string backup = option == "apply" ? Backup() : "none (applynobackup)";
            if (backup == null)
            {
                args.Context.AddString($"{Command}: the character file could not be backed up, nothing removed (see LogOutput.log)");
                return;
            }
            HashSet<string> known = KnownRecipes(player);
            int removed = 0;
            // Only successful removals are counted; a name already gone does not raise the count.
            foreach (string item in removable)
                if (known.Remove(item)) removed++;
            // Saving makes the removal persist in the character file.
            Game.instance.SavePlayerProfile(false, false);
            args.Context.AddString($"{Command}: removed {removed} recipes and saved the character, backup: {backup}");
            Plugin.Log.LogInfo($"{Command}: removed {removed} recipes and saved the character, backup: {backup}");
        }

        private static void Spawned(Player __instance)
        {
            // OnSpawned of any player other than the local one is ignored.
            if (__instance == null || __instance != Player.m_localPlayer || Game.instance == null || ObjectDB.instance == null) return;
            OnSpawn mode = _onSpawn.Value;
            // With the second mode and the plugin absent the method returns here, as it does on a
            // second spawn within the same Game.
            if (mode == OnSpawn.Off || (mode == OnSpawn.WithAzuCraftyBoxes && !_azuCraftyBoxes) || _doneFor == Game.instance) return;
            // Set before Find, so a run that removes nothing or whose backup fails is not retried
            // in this Game.
            _doneFor = Game.instance;
            List<string> removable = Find(__instance);
            if (removable.Count == 0)
            {
                Plugin.Log.LogInfo(Command + " on spawn: every known recipe passes the game's learn rule, nothing removed");
                return;
            }
            // The automatic path always backs up; it has no option to skip the backup.
            string backup = Backup();
            if (backup == null)
            {
                Plugin.Log.LogWarning(Command + $" on spawn: {removable.Count} recipes fail the learn rule, but the character file could not be backed up, nothing removed");
                return;
            }
            HashSet<string> known = KnownRecipes(__instance);
            int removed = 0;
            foreach (string item in removable)
                if (known.Remove(item)) removed++;
            Game.instance.SavePlayerProfile(false, false);
            Plugin.Log.LogInfo(Command + $" on spawn: removed {removed} recipes this character could not have learned ({string.Join(", ", removable)}), backup: {backup}");
            // The on-screen note is shown only when a message HUD exists; the log line above is
            // written either way.
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, $"{"GapCloser"}: removed {removed} recipes this character could not have learned");
        }

        /// <summary>
        /// Known recipes of which no recipe in ObjectDB passes the game's own learn rule: the
        /// crafting station known at the recipe's level or higher, and on 'require only one
        /// ingredient' recipes any one of the resources among the known materials, otherwise every
        /// resource.
        /// </summary>
        private static List<string> Find(Player player)
        {
            HashSet<string> known = KnownRecipes(player);
            // appeared holds known names that some recipe produces, learnable those with at least
            // one passing recipe. If a name comes from two recipes and one passes, it is kept.
            // Known names that no recipe produces never appear and are never removed.
            var appeared = new HashSet<string>();
            var learnable = new HashSet<string>();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                // The null-conditional chain skips recipes that lack item data.
                string name = recipe?.m_item?.m_itemData?.m_shared?.m_name;
                if (name == null || !known.Contains(name)) continue;
                appeared.Add(name);
                if (Learnable(player, recipe)) learnable.Add(name);
            }
            appeared.ExceptWith(learnable);
            return appeared.OrderBy(n => n).ToList();
        }

        private static bool Learnable(Player player, Recipe recipe)
        {
            CraftingStation station = recipe.m_craftingStation;
            // A null station needs no station. A recipe needing level 2 fails when the station is
            // known at level 1 or is not known at all.
            if (station != null && (!KnownStations(player).TryGetValue(station.m_name, out int level) || level < recipe.m_minStationLevel))
                return false;
            HashSet<string> materials = KnownMaterial(player);
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                // Null entries, missing items, upgrade-only resources and non-positive amounts do
                // not count toward the rule.
                if (requirement == null || requirement.m_resItem == null || requirement.m_upgraderResource || requirement.m_amount <= 0) continue;
                bool known = materials.Contains(requirement.m_resItem.m_itemData.m_shared.m_name);
                // On one-ingredient recipes the first known resource passes. Otherwise the first
                // unknown one fails.
                if (recipe.m_requireOnlyOneIngredient)
                {
                    if (known) return true;
                }
                else if (!known) return false;
            }
            // When the loop ends, a one-ingredient recipe found no known resource and fails, and
            // any other recipe had every resource known and passes. A recipe with no counted
            // resources therefore passes only when it is not one-ingredient.
            return !recipe.m_requireOnlyOneIngredient;
        }

        /// <summary>
        /// Without a Localization instance the raw name is shown.
        /// </summary>
        private static string Localize(string name) => Localization.instance == null ? name : Localization.instance.Localize(name);

        /// <summary>
        /// The game's own backup of the character first, a flat copy in config/GapCloser_backups
        /// when no game backup was made. Returns null when no backup could be made.
        /// </summary>
        private static string Backup()
        {
            // Any exception below is logged and turned into a null result, so callers remove
            // nothing.
            try
            {
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                string path = profile.GetPath();
                // When the profile path has no file but the path with ".fch" added does, that file
                // is used for the fallback copy.
                if (!File.Exists(path) && File.Exists(path + ".fch")) path += ".fch";
                // The game's own backup is tried first. Its bool result decides success, and the
                // caller gets a description, not a path.
                if (CreateBackup != null && SaveSystem.TryGetSaveByName(profile.m_filename, SaveDataType.Character, out SaveWithBackups saves)
                    && saves?.PrimaryFile != null && (bool)CreateBackup.Invoke(null, new object[]
                    {
                        saves.PrimaryFile, DateTime.Now, profile.m_fileSource
                    }))
                    return $"the game's own backup of {profile.m_filename} ({profile.m_fileSource})";
                // The fallback copy needs the character file itself.
                if (!File.Exists(path))
                {
                    Plugin.Log.LogWarning(Command + ": character file not found at " + path +
                        " and the game's own backup failed");
                    return null;
                }
                string folder = Path.Combine(Paths.ConfigPath, "GapCloser_backups");
                Directory.CreateDirectory(folder);
                // The copy is named after the file plus a timestamp to the second. A second copy
                // within the same second makes File.Copy throw, which the catch turns into null.
                string target = Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + $"_{DateTime.Now:yyyyMMdd_HHmmss}" + Path.GetExtension(path));
                File.Copy(path, target);
                return target;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(Command + ": backup failed: " + exception.GetType().Name + " " + exception.Message);
                return null;
            }
        }
    }
}
