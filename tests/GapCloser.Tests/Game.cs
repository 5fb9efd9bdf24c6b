using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GapCloser.Host;
using UnityEngine;
using Xunit;

namespace GapCloser.Tests
{
    // Starts the stand-in game once, as the host does: a .cfg with ForceOnUntestedVersions and the off-by-default
    // options the tests need, the plugins through the chainloader, then the world.
    public sealed class Game
    {
        public static readonly List<string> Log = new List<string>();
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "gapcloser-tests-" + Environment.ProcessId, "BepInEx");
        public static readonly Player Player;

        static Game()
        {
            ManualLogSource.LineWritten += line => { lock (Log) Log.Add(line); };
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            File.WriteAllText(Path.Combine(Root, "config", "eldero.GapCloser.cfg"), string.Join("\n",
                "[General]", "ForceOnUntestedVersions = true",
                "[9 - Debug]", "ChestReloadSkipSelfCheck = true", "LogTeleports = true", "AzuCraftyBoxesBuildCountsSelfCheck = true",
                "RockSupportSelfCheck = true", "RockSupportLogChecks = true", ""));
            PlayerProfile.SaveFolder = Path.Combine(Root, "..", "characters");
            World.LoadPlugins(Root);
            Player = World.Open();
        }

        // The log lines written from now on, read by the returned function.
        public static Func<List<string>> Mark()
        {
            int from;
            lock (Log) from = Log.Count;
            return () => { lock (Log) return Log.Skip(from).ToList(); };
        }

        public static void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++) UnityEngine.Frames.Step();
        }
    }

    [CollectionDefinition("game", DisableParallelization = true)]
    public class GameCollection { }
}

namespace GapCloser.Tests
{
    // Game content a test makes, as the game's prefabs and ObjectDB would hold it.
    public static class Content
    {
        private static int _made;

        public static ItemDrop Item(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name;
            ObjectDB.instance.m_items.Add(prefab);
            return drop;
        }

        public static Recipe Recipe(string name, CraftingStation station, params ItemDrop[] materials)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = Item(name);
            recipe.m_craftingStation = station;
            recipe.m_resources = System.Array.ConvertAll(materials, m => new Piece.Requirement { m_resItem = m, m_amount = 1 });
            ObjectDB.instance.m_recipes.Add(recipe);
            return recipe;
        }

        public static string Unique(string name) => name + "_" + ++_made;
    }
}
