/*
 * Drives the fixes on other mods' code through the same Game fixture and "game" collection as the
 * game tests. These mods are AzuCraftyBoxes, ExtraSlots, ValheimCommunityPatch and the ValheimPlus
 * postfixes. Most tests read a counter kept by the mod's type before and after a call, such as
 * PrefabNamesBuilt, ItemCounts, RulesEvaluated, Searched, Runs or TextsBuilt, so skipped work
 * shows as an unchanged count. Chests are real Container objects placed where a test needs them.
 * Flags, settings and the world level are set back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AzuCraftyBoxes;
using AzuCraftyBoxes.IContainers;
using AzuCraftyBoxes.Util.Functions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GapCloser.Tests
{
    // The fixes on the stand-in mods' code, driven as the game would drive it.
    [Collection("game")]
    public class ModFixTests
    {
        private static Player Player => Game.Player;

        /// <summary>
        /// A piece_chest_wood(Clone) at the given place, with a ZNetView. item may be null for an
        /// empty chest.
        /// </summary>
        private static Container Chest(ItemDrop item, int amount, Vector3 at)
        {
            var go = new GameObject("piece_chest_wood(Clone)");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            var chest = go.AddComponent<Container>();
            if (item != null) chest.GetInventory().AddItem(item.gameObject, amount);
            return chest;
        }

        [Fact]
        public void ForgeRecipesSkipsTheLearnAllPostfixAtAnUpgrader()
        {
            // The station is made an upgrader before the recipe list is updated. There the
            // learn-all postfix is skipped and the recipe stays unknown, while the same update
            // learns it once m_upgrader is false. finally clears the crafting station.
            var station = new GameObject("forge_ext").AddComponent<CraftingStation>();
            station.m_name = Content.Unique("$piece_forge_ext");
            var recipe = Content.Recipe(Content.Unique("potion"), station, Content.Item(Content.Unique("ore")));
            string name = recipe.m_item.m_itemData.m_shared.m_name;
            station.m_upgrader = true;
            Player.SetCraftingStation(station);
            try
            {
                Game.Frames();
                Player.UpdateKnownRecipesList();
                Assert.False(Player.IsRecipeKnown(name));
                station.m_upgrader = false;
                Game.Frames();
                Player.UpdateKnownRecipesList();
                Assert.True(Player.IsRecipeKnown(name));
            }
            finally { Player.SetCraftingStation(null); }
        }

        [Fact]
        public void ChestNamesKeepsEachChestsName()
        {
            _ = Game.Player;
            var made = Chest(null, 0, Vector3.zero);
            var chest = new VanillaContainer(made);
            // The (Clone) suffix is dropped. A second call returns the same string object and
            // builds no new name, so the name is kept per chest.
            string first = chest.GetPrefabName();
            int built = VanillaContainer.PrefabNamesBuilt;
            Assert.Equal("piece_chest_wood", first);
            Assert.Same(first, chest.GetPrefabName());
            Assert.Equal(built, VanillaContainer.PrefabNamesBuilt);

            // Fills the private Names map with dummy containers up to 4096 entries. The next new
            // chest starts the map afresh, so the map then holds just that one entry, and the name
            // still comes out right.
            var names = (System.Collections.IDictionary)AccessTools.Field(typeof(Fixes.AzuCraftyBoxesChestNames), "Names").GetValue(null);
            var filler = new List<GameObject>();
            while (names.Count < 4096) { filler.Add(new GameObject()); names[filler.Last().AddComponent<Container>()] = "x"; }
            Assert.Equal("piece_chest_wood", new VanillaContainer(Chest(null, 0, Vector3.zero)).GetPrefabName());
            Assert.Single(names);
            foreach (var go in filler) UnityEngine.Object.Destroy(go);
            UnityEngine.Object.Destroy(made.gameObject);
        }

        [Fact]
        public void CraftingListKeepsCountsUntilAChange()
        {
            var wood = Content.Item(Content.Unique("wood"));
            var container = Chest(wood, 5, Vector3.zero);
            var chest = new VanillaContainer(container);
            string name = wood.m_itemData.m_shared.m_name;
            // With 5 wood in the chest, the first count walks the chest, and asking again adds
            // nothing to ItemCounts.
            Game.Frames();
            Assert.Equal(5, chest.ItemCount(name));
            int counted = VanillaContainer.ItemCounts;
            Assert.Equal(5, chest.ItemCount(name));
            Assert.Equal(counted, VanillaContainer.ItemCounts);
            // Adding 2 is a change, so the next count walks again and gives 7. After 150 frames,
            // 2.5 s, the count walks once more with no change, so a kept count also runs out with
            // time.
            container.GetInventory().AddItem(wood.gameObject, 2);
            Assert.Equal(7, chest.ItemCount(name));
            Assert.Equal(counted + 1, VanillaContainer.ItemCounts);
            Game.Frames(150);
            Assert.Equal(7, chest.ItemCount(name));
            Assert.Equal(counted + 2, VanillaContainer.ItemCounts);

            // Resources being taken: counted afresh.
            var take = new Recipe { m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 0 } } };
            var probe = new Harmony("tests.probe");
            _probe = () => { chest.ItemCount(name); chest.ItemCount(name); return VanillaContainer.ItemCounts; };
            probe.Patch(AccessTools.Method(typeof(Player), "ConsumeResources"), prefix: new HarmonyMethod(AccessTools.Method(typeof(ModFixTests), nameof(WhileTaking))));
            try { Player.ConsumeResources(take.m_resources, 1); }
            finally { probe.UnpatchAll("tests.probe"); }
            Assert.Equal(counted + 4, _during);

            // Pull answers are kept too. The exclusion added after the first answer changes
            // nothing and evaluates no rule, until just over 5 s of frames have passed.
            int rules = Boxes.RulesEvaluated;
            Assert.True(Boxes.CanItemBePulled("chest", "wood", "forge"));
            Boxes.Excluded.Add("chest:wood");
            Assert.True(Boxes.CanItemBePulled("chest", "wood", "forge"));
            Assert.Equal(rules + 1, Boxes.RulesEvaluated);
            Game.Frames(5 * 60 + 10);
            Assert.False(Boxes.CanItemBePulled("chest", "wood", "forge"));
            Boxes.Excluded.Clear();
            UnityEngine.Object.Destroy(container.gameObject);
        }

        /// <summary>
        /// Static, because the Harmony prefix WhileTaking is static and has no other way to reach
        /// the test's chest.
        /// </summary>
        private static Func<int> _probe;
        private static int _during;
        private static void WhileTaking() => _during = _probe();

        [Fact]
        public void CraftingListBuildsTheDebugTextOnlyWithDebugLogsOn()
        {
            var wood = Content.Item(Content.Unique("wood"));
            var recipe = new Recipe { m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 1 } } };
            var log = Game.Mark();
            // With debug logs off, the requirement check writes no debug lines. Turned on, it
            // writes one line per resource: here, the fresh wood the player has none of, so 0 of 1
            // at quality 1. finally turns the logs off again.
            AzuCraftyBoxesPlugin.DebugLines.Clear();
            AzuCraftyBoxes.Patches.PlayerHaveRequirementsPatchRBoolInt.HaveRequirementItems(Player, recipe, 1);
            Assert.Empty(AzuCraftyBoxesPlugin.DebugLines);
            AzuCraftyBoxesPlugin.debugLogsEnabled.Value = AzuCraftyBoxesPlugin.Toggle.On;
            try { AzuCraftyBoxes.Patches.PlayerHaveRequirementsPatchRBoolInt.HaveRequirementItems(Player, recipe, 1); }
            finally { AzuCraftyBoxesPlugin.debugLogsEnabled.Value = AzuCraftyBoxesPlugin.Toggle.Off; }
            Assert.Equal(wood.m_itemData.m_shared.m_name + ": 0 of 1 at quality 1", Assert.Single(AzuCraftyBoxesPlugin.DebugLines));
        }

        [Fact]
        public void BuildCountsCountsEachMaterialOnceAFrame()
        {
            var wood = Content.Item(Content.Unique("wood"));
            // The chest beside the player holds 7 wood and the player carries 4, so 11 wood
            // against a wall that needs 10.
            var container = Chest(wood, 7, Player.transform.position + Vector3.right);
            var piece = new GameObject("piece_wall").AddComponent<Piece>();
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 } };
            Player.GetInventory().AddItem(wood.gameObject, 4);
            Player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
            // 61 s of frames let any running 60 s report finish before the log mark.
            Game.Frames(61 * 60);
            Player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
            var log = Game.Mark();
            Game.Frames();
            // 40 checks in one frame all pass. Taking 2 from the chest leaves 9, and the very next
            // check, in the same frame, must see that and fail.
            for (int i = 0; i < 40; i++) Assert.True(Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            container.GetInventory().RemoveItem(wood.m_itemData.m_shared.m_name, 2);
            Assert.False(Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            Game.Frames(61 * 60);
            Player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
            // The report shows 42 checks answered with 3 walks of the materials, and its
            // self-check must find no answer different.
            Assert.Contains(log(), l => l.Contains("AzuCraftyBoxesBuildCounts 60 s: 42 build checks answered, 3 material walks, ") && l.EndsWith(" MATCH, 0 DIFFERENT"));
            Player.GetInventory().RemoveItem(wood.m_itemData.m_shared.m_name, 4);
            UnityEngine.Object.Destroy(container.gameObject);
        }

        [Fact]
        public void FermenterGuardSkipsWithoutALocalPlayer()
        {
            _ = Game.Player;
            // With no local player, a new Fermenter must not search containers. With the player
            // back and a chest at the player's place, the next one does.
            int searched = AzuCraftyBoxes.Patches.SearchContainersAsWell.Searched;
            global::Player.m_localPlayer = null;
            try { new GameObject("fermenter").AddComponent<Fermenter>(); }
            finally { Player.SetLocalPlayer(); }
            Assert.Equal(searched, AzuCraftyBoxes.Patches.SearchContainersAsWell.Searched);
            Game.Frames();
            var chest = Chest(null, 0, Player.transform.position);
            new GameObject("fermenter").AddComponent<Fermenter>();
            UnityEngine.Object.Destroy(chest.gameObject);
            Assert.True(AzuCraftyBoxes.Patches.SearchContainersAsWell.Searched > searched);
        }

        [Fact]
        public void ValheimPlusPostfixesSkipObjectsWithoutACreature()
        {
            _ = Game.Player;
            // Procreation on an object with no Character keeps 10. On an object with a Character
            // the postfix runs and gives 5.
            var bare = new GameObject("egg").AddComponent<Procreation>();
            Assert.Equal(10f, bare.m_pregnancyDuration);
            var wolf = new GameObject("wolf");
            wolf.AddComponent<Character>().m_name = "Wolf";
            Assert.Equal(5f, wolf.AddComponent<Procreation>().m_pregnancyDuration);

            // Tameable's hover text is empty without a Character, and names the creature when
            // there is one.
            Assert.Equal("", new GameObject("stone").AddComponent<Tameable>().GetHoverText());
            Assert.Equal("Wolf (tame)\nWolf is tamed", wolf.AddComponent<Tameable>().GetHoverText());
        }

        [Fact]
        public void ValheimPlusChestCountsCountInTheChestsThemselves()
        {
            var iron = Content.Item(Content.Unique("iron"));
            var recipe = Content.Recipe(Content.Unique("helmet"), null, iron);
            // The helmet needs 9 iron: 3 and 4 in two chests beside the player, none in the third,
            // and 2 carried.
            recipe.m_resources[0].m_amount = 9;
            var at = Player.transform.position + new Vector3(2, 0, 0);
            var chests = new[] { Chest(iron, 3, at), Chest(iron, 4, at), Chest(null, 0, at) };
            Player.GetInventory().AddItem(iron.gameObject, 2);
            Global.SetWorldLevel(0);
            // The private Logged flags, one per log line below, are cleared so that each line is
            // written again in this test.
            var logged = (bool[])AccessTools.Field(typeof(Fixes.ValheimPlusChestCounts), "Logged").GetValue(null);
            logged[0] = logged[1] = false;
            var log = Game.Mark();
            // AzuCraftyBoxes' own chest counting stays out of the way.
            AzuCraftyBoxesPlugin.skip = true;
            try
            {
                // The check and the panel both count all 9 iron, and each logs the 7 found in
                // chests.
                Assert.True(Player.HaveRequirements(recipe, false, 1, 1));
                InventoryGui.instance.m_selectedRecipe = recipe;
                InventoryGui.instance.UpdateCraftingPanel();
                Assert.Equal(new[] { "9/9" }, InventoryGui.instance.m_requirementTexts);
                Assert.Contains(log(), l => l.Contains("ValheimPlusChestCounts: requirement check counted " + iron.m_itemData.m_shared.m_name + " in ") && l.Contains(" chests without a list (7)"));
                Assert.Contains(log(), l => l.Contains("ValheimPlusChestCounts: requirement display counted " + iron.m_itemData.m_shared.m_name + " in ") && l.Contains(" chests without a list (7)"));

                // The display counts the recipe's quality only; the check, below the world level, nothing.
                chests[1].GetInventory().GetAllItems()[0].m_quality = 2;
                InventoryGui.instance.UpdateCraftingPanel();
                // With the 4 now at quality 2, the panel counts 3 from the chests plus the 2
                // carried, giving 5/9.
                Assert.Equal(new[] { "5/9" }, InventoryGui.instance.m_requirementTexts);
                Global.SetWorldLevel(1);
                Assert.False(Player.HaveRequirements(recipe, false, 1, 1));
            }
            finally
            {
                AzuCraftyBoxesPlugin.skip = false;
                Global.SetWorldLevel(0);
                InventoryGui.instance.m_selectedRecipe = null;
                Player.GetInventory().RemoveItem(iron.m_itemData.m_shared.m_name, 2);
            }
            foreach (var chest in chests) UnityEngine.Object.Destroy(chest.gameObject);
        }

        [Fact]
        public void ExtraSlotsFindsSlotsWithoutBuildingTexts()
        {
            _ = Game.Player;
            // Belt maps to the id CustomBelt, an unknown name gives null, and TextsBuilt shows
            // that no lookup built any text.
            int built = ExtraSlots.API.TextsBuilt;
            Assert.Equal("Quiver", ExtraSlots.API.FindSlot("Quiver")._id);
            Assert.Equal("CustomBelt", ExtraSlots.API.FindSlot("Belt")._id);
            Assert.Equal("Utility", ExtraSlots.API.FindSlot("Utility")._id);
            Assert.Null(ExtraSlots.API.FindSlot("Nothing"));
            Assert.Equal(built, ExtraSlots.API.TextsBuilt);
        }

        [Fact]
        public void ExtraSlotsQuiverCountRunsOnlyWithBowsBeforeHoes()
        {
            _ = Game.Player;
            // The quiver count fix runs only when BBHCompat.isEnabled is set. With it off,
            // counting arrows leaves Runs alone; with it on, Runs rises by one. finally sets it
            // off again.
            int runs = ExtraSlots.Compatibility.BBHCompat.Inventory_CountItems_BBHFix.Runs;
            Player.GetInventory().CountItems("$item_arrow");
            Assert.Equal(runs, ExtraSlots.Compatibility.BBHCompat.Inventory_CountItems_BBHFix.Runs);
            ExtraSlots.Compatibility.BBHCompat.isEnabled = true;
            try { Player.GetInventory().CountItems("$item_arrow"); }
            finally { ExtraSlots.Compatibility.BBHCompat.isEnabled = false; }
            Assert.Equal(runs + 1, ExtraSlots.Compatibility.BBHCompat.Inventory_CountItems_BBHFix.Runs);
        }

        [Fact]
        public void ObjectLoadBudgetCutsTheSpawnQueueToo()
        {
            _ = Game.Player;
            var log = Game.Mark();
            // With the spawn queue on, the budget stops it after 2 of the 10 slow objects placed 5
            // m ahead of the player, and logs that. 10 more frames make the rest.
            var zdos = ObjectLoadTests.Slow(10, Player.transform.position + new Vector3(0, 0, 5));
            Game.Frames();
            Assert.Equal(2, zdos.Count(ZNetScene.instance.HaveInstance));
            Assert.Contains(log(), l => l.Contains("ObjectLoadBudget: ValheimCommunityPatch's spawn queue stopped after 2 objects"));
            Game.Frames(10);
            Assert.All(zdos, z => Assert.True(ZNetScene.instance.HaveInstance(z)));
        }
    }

    internal static class Global
    {
        /// <summary>
        /// Sets the game's static world level, which the ValheimPlus chest count test raises and
        /// lowers.
        /// </summary>
        public static void SetWorldLevel(int level) => global::Game.m_worldLevel = level;
    }
}
