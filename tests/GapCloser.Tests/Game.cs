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
                "[3 - Fixes]", "SunShadowCulling = true",
                "[9 - Debug]", "ChestReloadSkipSelfCheck = true", "LogTeleports = true", "AzuCraftyBoxesBuildCountsSelfCheck = true",
                "RockSupportSelfCheck = true", "RockSupportLogChecks = true", ""));
            PlayerProfile.SaveFolder = Path.Combine(Root, "..", "characters");
            World.LoadPlugins(Root);
            Player = World.Open();
        }

        // The player at the origin, the main camera behind it looking north, as the world opened.
        public static void Reset()
        {
            Player.transform.position = Vector3.zero;
            Camera.main.transform.position = new Vector3(0, 2, -4);
            Camera.main.transform.rotation = Quaternion.identity;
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

namespace GapCloser.Tests
{
    public static class Shapes
    {
        // A unit cube mesh centred on its origin.
        public static Mesh Cube()
        {
            var mesh = new Mesh { name = "cube" };
            var v = new System.Collections.Generic.List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            mesh.vertices = v.ToArray();
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            mesh.RecalculateBounds();
            return mesh;
        }

        // A building piece as a player builds it: wear and tear, a network view and a drawn cube.
        public static Piece Piece(string name, Vector3 position, bool wear = true)
        {
            var go = new GameObject(name + "(Clone)");
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            if (wear) go.AddComponent<WearNTear>();
            var look = new GameObject("new");
            look.transform.SetParent(go.transform, false);
            look.AddComponent<MeshFilter>().sharedMesh = Cube();
            look.AddComponent<MeshRenderer>().sharedMaterial = Wood;
            return go.AddComponent<Piece>();
        }

        public static readonly Material Wood = new Material((Shader)null) { name = "wood" };

        // A box the size of its scale, with a collider and a drawn cube mesh.
        public static GameObject Box(string name, Vector3 position, Vector3 size, Transform parent = null, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.transform.localScale = size;
            go.AddComponent<BoxCollider>();
            go.AddComponent<MeshFilter>().sharedMesh = Cube();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "rock" };
            return go;
        }
    }
}
