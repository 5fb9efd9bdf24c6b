/*
 * Drives the game's own methods with the fixes in place, and checks the results through game state
 * and the captured log. Every test goes through the shared Game fixture. Mark gives a reader for
 * the log lines that the test then searches, Frames steps the game by one frame or a given count
 * of 1/60 s frames, and Reset puts the scene back in a known place. Content.Unique names keep
 * items, recipes and stations from clashing with those of other tests. The "game" collection makes
 * xUnit run these tests one at a time on that one game, so each test sets back, in a finally
 * block, any setting, flag or instance it changes.
 */
using System;
using System.Linq;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GapCloser.Tests
{
    // The fixes on the game's own methods, driven as the game would drive them.
    [Collection("game")]
    public class GameFixTests
    {
        /// <summary>
        /// Expression-bodied, so every use reads Game.Player again and follows the fixture if it
        /// replaces the player.
        /// </summary>
        private static Player Player => Game.Player;

        /// <summary>
        /// Reads a live setting of this plugin by section and key, through the plugin instance that
        /// BepInEx has loaded under Plugin.ModGuid. TryGetEntry leaves entry null when no entry of
        /// type T exists, so a wrong section, key or type shows up as a null reference at the first
        /// use of Value.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string section, string key)
        {
            Chainloader.PluginInfos[Plugin.ModGuid].Instance.Config.TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<T> entry);
            return entry;
        }

        /// <summary>
        /// Reads a private field by name through Harmony's Traverse, such as m_knownRecipes or
        /// m_time.
        /// </summary>
        private static T Field<T>(object instance, string name) => Traverse.Create(instance).Field<T>(name).Value;

        [Fact]
        public void TriggerWarningSpamSkipsOnlyAreasWithoutTriggers()
        {
            var log = Game.Mark();
            var quiet = new GameObject("stakes").AddComponent<Aoe>();
            var used = new GameObject("fire").AddComponent<Aoe>();
            used.m_useTriggers = true;
            // Two touches on the area without triggers and one on the area with them. The warning
            // must never reach the log, the area with triggers must still count its one hit, and
            // the skip itself is logged at most once however many calls it skips.
            quiet.Touch(null);
            quiet.Touch(null);
            used.Touch(null);
            Assert.DoesNotContain(log(), l => l.Contains("Trigger damage is disabled"));
            Assert.Equal(1, used.m_triggerHits);
            Assert.True(log().Count(l => l.Contains("TriggerWarningSpam: skipped a warning-only trigger call")) <= 1);
        }

        [Fact]
        public void RecipeChecksMergeAFramesRepeatedChecksIntoOne()
        {
            // skip keeps AzuCraftyBoxes' patches out of the recipe checks, so only this fix is
            // measured; finally clears it.
            AzuCraftyBoxes.AzuCraftyBoxesPlugin.skip = true;
            try
            {
                var wood = Content.Item(Content.Unique("wood"));
                var stone = Content.Item(Content.Unique("stone"));
                var recipe = Content.Recipe(Content.Unique("axe"), null, wood, stone);
                string name = recipe.m_item.m_itemData.m_shared.m_name;
                // The inventory must count as visible for the crafting panel to update. The first
                // Frames call lets work left over from earlier steps finish before the panel count
                // is taken.
                InventoryGui.instance.m_visible = true;
                int panel = InventoryGui.instance.m_craftingPanelUpdates;
                Game.Frames();
                Player.GetInventory().AddItem(wood.gameObject, 1);
                Player.GetInventory().AddItem(stone.gameObject, 1);
                // Each AddItem would start a recipe check, but the fix holds the checks to the end
                // of the frame, so right after both adds the recipe is still unknown.
                Assert.False(Player.IsRecipeKnown(name));
                Game.Frames();
                Assert.True(Player.IsRecipeKnown(name));
                // Two additions in one frame must give exactly one crafting panel update, where
                // running each check at once would give two.
                Assert.Equal(panel + 1, InventoryGui.instance.m_craftingPanelUpdates);

                // Another player's checks always run at once.
                var other = new GameObject("other").AddComponent<Player>();
                // The sword needs only wood, and other is not the player the fixture holds, so its
                // check must give true with no frame in between.
                var sword = Content.Recipe(Content.Unique("sword"), null, wood);
                other.GetInventory().AddItem(wood.gameObject, 1);
                other.GetInventory().AddItem(stone.gameObject, 1);
                Assert.True(other.IsRecipeKnown(sword.m_item.m_itemData.m_shared.m_name));
            }
            finally
            {
                AzuCraftyBoxes.AzuCraftyBoxesPlugin.skip = false;
                InventoryGui.instance.m_visible = false;
            }
        }

        /// <summary>
        /// Makes a recipe that needs a fresh crafting station, then writes its name into the known
        /// recipes directly instead of through learning. The player ends up knowing a recipe that
        /// the cleanups below remove. Each call gives a new recipe, since every name is unique.
        /// </summary>
        private static Recipe Unlearnable()
        {
            var station = new GameObject("forge").AddComponent<CraftingStation>();
            station.m_name = Content.Unique("$piece_forge");
            var recipe = Content.Recipe(Content.Unique("blade"), station, Content.Item(Content.Unique("iron")));
            Player.AddKnownRecipe(recipe.m_item.m_itemData.m_shared.m_name);
            return recipe;
        }

        [Fact]
        public void FixRecipesCommandListsBacksUpAndRemoves()
        {
            var console = global::Console.instance;
            var profile = global::Game.instance.GetPlayerProfile();
            // A unique file name with a Local source, saved once, so that a profile file exists on
            // disk to back up and to read after the apply.
            profile.m_filename = Content.Unique("Viking");
            profile.m_fileSource = FileHelpers.FileSource.Local;
            profile.Save();
            var recipe = Unlearnable();
            string name = recipe.m_item.m_itemData.m_shared.m_name;

            // Without an argument the command only lists, so the recipe is still known afterwards.
            // Substring(6) drops the first six characters, the length of "$item_", so the listed
            // line must show the name without that token prefix.
            console.TryRunCommand("gapcloser_fixrecipes");
            Assert.Contains(console.m_chatBuffer, l => l.Contains(name.Substring(6)) && !l.Contains("$item_"));
            Assert.True(Player.IsRecipeKnown(name));

            int saves = global::Game.instance.m_saves;
            // The argument matches without regard to case. Apply removes the recipe and saves the
            // profile exactly once. Before that it copies the file into config/GapCloser_backups,
            // named as the file name, an underscore, eight digits, an underscore, six digits and
            // .fch, and exactly one such copy may exist.
            console.TryRunCommand("gapcloser_fixrecipes APPLY");
            Assert.False(Player.IsRecipeKnown(name));
            Assert.Equal(saves + 1, global::Game.instance.m_saves);
            var backups = Directory.GetFiles(Path.Combine(Game.Root, "config", "GapCloser_backups"), profile.m_filename + "_*.fch");
            Assert.Matches(@"_\d{8}_\d{6}\.fch$", Assert.Single(backups));
            Assert.DoesNotContain(name, File.ReadAllLines(profile.GetPath()));

            // A second apply finds nothing left to remove, and says so as its last chat line.
            console.TryRunCommand("gapcloser_fixrecipes apply");
            Assert.Contains("gapcloser_fixrecipes: nothing to remove, every known recipe passes the game's learn rule", console.m_chatBuffer.Last());

            // No file on disk: the game's own backup; applynobackup makes none.
            profile.m_filename = Content.Unique("CloudViking");
            profile.m_fileSource = FileHelpers.FileSource.Cloud;
            name = Unlearnable().m_item.m_itemData.m_shared.m_name;
            console.TryRunCommand("gapcloser_fixrecipes apply");
            Assert.Contains("backup: the game's own backup of " + profile.m_filename + " (Cloud)", console.m_chatBuffer.Last());
            Assert.Contains(SaveSystem.Backups, b => b.StartsWith(profile.m_filename));
            name = Unlearnable().m_item.m_itemData.m_shared.m_name;
            int backupsMade = SaveSystem.Backups.Count;
            // applynobackup still removes the recipe, but leaves the backup count as it was.
            console.TryRunCommand("gapcloser_fixrecipes applynobackup");
            Assert.Contains("backup: none (applynobackup)", console.m_chatBuffer.Last());
            Assert.Equal(backupsMade, SaveSystem.Backups.Count);
            Assert.False(Player.IsRecipeKnown(name));

            // With no local player the command must refuse. SetLocalPlayer runs in finally, so a
            // command that throws cannot leave later tests without a player.
            global::Player.m_localPlayer = null;
            try { console.TryRunCommand("gapcloser_fixrecipes"); }
            finally { Player.SetLocalPlayer(); }
            Assert.Equal("gapcloser_fixrecipes: load a character into a world first", console.m_chatBuffer.Last());
        }

        [Fact]
        public void RecipeCleanupRunsOnSpawnOncePerGame()
        {
            // The setting's value picks when the cleanup runs: Off keeps the recipe, and
            // WithAzuCraftyBoxes removes it on spawn.
            var mode = Setting<Fixes.RecipeCleanup.OnSpawn>("3 - Fixes", "RecipeCleanupOnSpawn");
            var game = global::Game.instance;
            // A second Game component that shares the profile gives the test a game of its own.
            // finally destroys it and puts the first instance back into Game.instance.
            var newGame = new GameObject("game").AddComponent<global::Game>();
            newGame.SetPlayerProfile(game.GetPlayerProfile());
            game.GetPlayerProfile().m_filename = Content.Unique("Spawner");
            game.GetPlayerProfile().m_fileSource = FileHelpers.FileSource.Local;
            game.GetPlayerProfile().Save();
            try
            {
                string name = Unlearnable().m_item.m_itemData.m_shared.m_name;
                mode.Value = Fixes.RecipeCleanup.OnSpawn.Off;
                Player.OnSpawned(false);
                Assert.True(Player.IsRecipeKnown(name));
                mode.Value = Fixes.RecipeCleanup.OnSpawn.WithAzuCraftyBoxes;
                Player.OnSpawned(false);
                Assert.False(Player.IsRecipeKnown(name));
                // The removal is announced at the top left.
                Assert.Contains(MessageHud.instance.m_shown, m => m.StartsWith("TopLeft: GapCloser: removed "));

                // A second spawn in the same game must not clean again, so this new unlearnable
                // recipe stays. It is then taken out of the private set by hand, so the test
                // leaves nothing behind.
                name = Unlearnable().m_item.m_itemData.m_shared.m_name;
                Player.OnSpawned(false);
                Assert.True(Player.IsRecipeKnown(name));
                Field<System.Collections.Generic.HashSet<string>>(Player, "m_knownRecipes").Remove(name);
            }
            finally
            {
                UnityEngine.Object.Destroy(newGame.gameObject);
                global::Game.instance = game;
            }
        }

        [Fact]
        public void FastTeleportEndsThePortalTripWhenTheAreaIsReady()
        {
            Game.Reset();
            // After Reset the target lies sqrt(500² + 500²) ≈ 707 m away, the distance the log
            // line names. The object just past it gives the destination area something to load,
            // and 200 frames let the scene settle first.
            var target = new Vector3(500, 0, 500);
            ZDOMan.CreateNewZDO(target + Vector3.forward, "stone");
            var log = Game.Mark();
            Game.Frames(200);
            Assert.True(Player.TeleportTo(target, Quaternion.identity, true));
            float start = Time.time;
            while (Player.IsTeleporting() && Time.time - start < 20f) Game.Frames();
            float took = Time.time - start;
            Assert.InRange(took, 0.2f, 1f);
            Assert.Equal(target, Player.transform.position);
            Assert.True(ZNetScene.instance.IsAreaReady(target));
            Assert.Contains(log(), l => l.Contains("FastTeleport: portal of 707 m, destination not loaded: black 0.2"));

            // 1 s after the last trip: the game refuses within 2 s, the fix lets it through.
            Game.Frames(60);
            Assert.True(Player.TeleportTo(Vector3.zero, Quaternion.identity, false));
            Game.Frames(6 * 60);
            Assert.Contains(log(), l => l.Contains("FastTeleport: a teleport 1.0") && l.Contains("let through"));
            Assert.Contains(log(), l => l.Contains("FastTeleport: the 5 s after arrival:"));
        }

        [Fact]
        public void FastTeleportStandsDownForAListedTeleportMod()
        {
            // Calls the private static OtherTeleportMod, which takes the setting's comma list and
            // the loaded plugin ids. Trimmed entries match a loaded id without regard to case, as
            // the first case shows with "anders.quickteleport" against "Anders.QuickTeleport".
            // This plugin's own id, an empty list and an id that is not loaded all give null.
            var rule = AccessTools.MethodDelegate<Func<string, System.Collections.Generic.IEnumerable<string>, string>>(
                AccessTools.Method(typeof(Fixes.FastTeleport), "OtherTeleportMod"));
            var loaded = new[] { "Anders.QuickTeleport", Plugin.ModGuid };
            Assert.Equal("anders.quickteleport", rule(" anders.quickteleport ,x", loaded));
            Assert.Null(rule(Plugin.ModGuid.ToUpperInvariant(), loaded));
            Assert.Null(rule("", loaded));
            Assert.Null(rule("bjorn.QuickTeleport", loaded));
        }

        [Fact]
        public void PieceParticleCullingPausesBuildingPiecesOffScreen()
        {
            var scene = ZNetScene.instance;
            // fire_pit is a building piece with two children: an inactive flames child set to
            // AlwaysSimulate, and a sparks child already on Pause. torch_item has no Piece, so it
            // must stay untouched.
            var fire = new GameObject("fire_pit");
            fire.AddComponent<Piece>();
            var flame = new GameObject("flames");
            flame.transform.SetParent(fire.transform);
            flame.SetActive(false);
            var always = flame.AddComponent<ParticleSystem>();
            var main = always.main;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var paused = new GameObject("sparks").AddComponent<ParticleSystem>();
            paused.transform.SetParent(fire.transform);
            var pausedMain = paused.main;
            pausedMain.cullingMode = ParticleSystemCullingMode.Pause;
            var torch = new GameObject("torch_item").AddComponent<ParticleSystem>();
            var torchMain = torch.main;
            torchMain.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var log = Game.Mark();
            // A ZNetScene added to an inactive object does not run Awake until the object turns
            // active. That lets its prefab list, including a null entry, be filled first.
            // Afterwards ZNetScene.instance is set back and the extra scene is destroyed.
            var holder = new GameObject("_NetScene2");
            holder.SetActive(false);
            var second = holder.AddComponent<ZNetScene>();
            second.m_prefabs.AddRange(new[] { fire, torch.gameObject, null });
            holder.SetActive(true);
            ZNetScene.instance = scene;
            UnityEngine.Object.Destroy(holder);
            // Only the piece's AlwaysSimulate system changes, to PauseAndCatchup, even though its
            // object is inactive. Pause is left as it is, and the log counts one system on one
            // piece.
            Assert.Equal(ParticleSystemCullingMode.PauseAndCatchup, always.main.cullingMode);
            Assert.Equal(ParticleSystemCullingMode.Pause, paused.main.cullingMode);
            Assert.Equal(ParticleSystemCullingMode.AlwaysSimulate, torch.main.cullingMode);
            Assert.Contains(log(), l => l.Contains("PieceParticleCulling: 1 particle systems on 1 building pieces now pause off screen"));
        }

        [Fact]
        public void SmokeOptionFollowsTheSetting()
        {
            // The setting starts at Off here, so the first spawn makes no smoke.
            var mode = Setting<Fixes.SmokeMode>("2 - Options", "Smoke");
            var spawner = new GameObject("fire").AddComponent<SmokeSpawner>();
            spawner.m_smokePrefab = new GameObject("smoke");
            // Spawn is private, so it is bound to this spawner as a delegate and called with 0.
            var spawn = AccessTools.MethodDelegate<Action<float>>(AccessTools.Method(typeof(SmokeSpawner), "Spawn"), spawner);
            var log = Game.Mark();
            spawn(0f);
            Assert.Null(spawner.m_lastSmoke);
            mode.Value = Fixes.SmokeMode.Normal;
            try
            {
                spawn(0f);
                Assert.NotNull(spawner.m_lastSmoke);
                // Instantiate names the clone after the prefab with (Clone) appended.
                Assert.Equal("smoke(Clone)", spawner.m_lastSmoke.name);
            }
            finally { mode.Value = Fixes.SmokeMode.Off; }
            // Each change of the setting is logged with its new value, both going to Normal and
            // going back to Off.
            Assert.Contains(log(), l => l.EndsWith("] Smoke: Normal"));
            Assert.Contains(log(), l => l.EndsWith("] Smoke: Off"));
        }

        /// <summary>
        /// A chest named piece_chest(Clone), the name the log line reports. It has a ZNetView for
        /// its ZDO and holds five of a fresh wood item.
        /// </summary>
        private static Container Chest(out ItemDrop wood)
        {
            wood = Content.Item(Content.Unique("wood"));
            var go = new GameObject("piece_chest(Clone)");
            go.AddComponent<ZNetView>();
            var chest = go.AddComponent<Container>();
            chest.GetInventory().AddItem(wood.gameObject, 5);
            return chest;
        }

        [Fact]
        public void ChestReloadSkipLeavesOutRebuildsOfTheSameItems()
        {
            var chest = Chest(out var wood);
            var zdo = chest.GetComponent<ZNetView>().GetZDO();
            var log = Game.Mark();
            // One frame first, so the load count is taken after any pending load.
            Game.Frames();
            int loads = chest.m_loads;
            var items = chest.GetInventory().GetAllItems();
            var first = items[0];
            // Setting a copy of the same bytes changes the stored array but not its contents. The
            // fix must skip the rebuild, keep the load count, and keep the very same first item
            // object.
            zdo.Set(ZDOVars.s_items, (byte[])zdo.GetByteArray(ZDOVars.s_items).Clone());
            Game.Frames();
            Assert.Equal(loads, chest.m_loads);
            Assert.Same(first, chest.GetInventory().GetAllItems()[0]);
            Assert.Contains(log(), l => l.Contains("ChestReloadSkip: left out the rebuild of piece_chest(Clone)"));

            // New items, a chest in use: the game's load.
            var other = new Inventory("other", null, 5, 2);
            other.AddItem(wood.gameObject, 7);
            var pkg = new ZPackage();
            other.Save(pkg);
            zdo.Set(ZDOVars.s_items, pkg.GetArray());
            Game.Frames();
            Assert.Equal(loads + 1, chest.m_loads);
            Assert.Equal(7, chest.GetInventory().CountItems(wood.m_itemData.m_shared.m_name));
            // A chest in use and a chest with a TombStone both load even from unchanged bytes, one
            // more load each.
            chest.SetInUse(true);
            zdo.Set(ZDOVars.s_items, (byte[])zdo.GetByteArray(ZDOVars.s_items).Clone());
            Game.Frames();
            Assert.Equal(loads + 2, chest.m_loads);
            chest.SetInUse(false);
            chest.gameObject.AddComponent<TombStone>();
            zdo.Set(ZDOVars.s_items, (byte[])zdo.GetByteArray(ZDOVars.s_items).Clone());
            Game.Frames();
            Assert.Equal(loads + 3, chest.m_loads);

            // 61 s of frames pass the 60 s report, whose self-check must find every skip matching
            // and none different.
            Game.Frames(61 * 60);
            Assert.Contains(log(), l => l.Contains("ChestReloadSkip 60 s:") && l.Contains("self-check") && l.Contains("MATCH, 0 DIFFERENT"));
            UnityEngine.Object.Destroy(chest.gameObject);
        }

        [Fact]
        public void LightFlickerPausesOnlyOutOfView()
        {
            // A point or directional light with range 10 at the given place, carrying a
            // LightFlicker.
            LightFlicker Lamp(Vector3 at, LightType type)
            {
                var go = new GameObject("lamp");
                go.transform.position = at;
                var light = go.AddComponent<Light>();
                light.type = type;
                light.range = 10f;
                return go.AddComponent<LightFlicker>();
            }
            Game.Reset();
            var behind = Lamp(new Vector3(0, 2, -40), LightType.Point);
            var ahead = Lamp(new Vector3(0, 2, 20), LightType.Point);
            var sun = Lamp(new Vector3(0, 2, -40), LightType.Directional);
            var wisp = Lamp(new Vector3(0, 2, -40), LightType.Point);
            wisp.m_ttl = 5f;
            // After Reset the view faces the lamp at z 20, and the lamps at z -40 lie behind it.
            // Only the point lamp behind, with no time to live, pauses. Its intensity stays the
            // same while its m_time still grows by about 10/60 s over 10 frames. The lamp ahead,
            // the directional lamp and the lamp with m_ttl set still flicker.
            float intensity = behind.GetComponent<Light>().intensity;
            Game.Frames(10);
            Assert.Equal(intensity, behind.GetComponent<Light>().intensity);
            Assert.InRange(Field<float>(behind, "m_time"), 9.9f / 60, 10.1f / 60);
            Assert.NotEqual(intensity, ahead.GetComponent<Light>().intensity);
            Assert.NotEqual(intensity, sun.GetComponent<Light>().intensity);
            Assert.NotEqual(intensity, wisp.GetComponent<Light>().intensity);

            // No main camera: every light flickers as the game makes it.
            var eye = Camera.main.gameObject;
            // The main camera is turned off only for these 10 frames, and turned on again in
            // finally even if a frame throws.
            eye.SetActive(false);
            try { Game.Frames(10); }
            finally { eye.SetActive(true); }
            Assert.NotEqual(intensity, behind.GetComponent<Light>().intensity);
            foreach (var lamp in new[] { behind, ahead, sun, wisp }) UnityEngine.Object.Destroy(lamp.gameObject);
        }
    }
}

namespace GapCloser.Tests
{
    // An object that takes 3 ms to make, as a big piece with many parts does.
    public class Slow : MonoBehaviour
    {
        private void Awake() => System.Threading.Thread.Sleep(3);
    }

    [Collection("game")]
    public class ObjectLoadTests
    {
        /// <summary>
        /// Registers the slow prefab in the scene's prefab list only if it is missing. Then it
        /// makes count ZDOs of it 1 m apart along x, 1 m ahead of around, and returns them.
        /// </summary>
        internal static ZDO[] Slow(int count, Vector3 around)
        {
            if (ZNetScene.instance.GetPrefab("slow") == null)
            {
                var prefab = new GameObject("slow");
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Slow>();
                ZNetScene.instance.m_prefabs.Add(prefab);
            }
            return Enumerable.Range(0, count).Select(i => ZDOMan.CreateNewZDO(around + new Vector3(i, 0, 1), "slow")).ToArray();
        }

        [Fact]
        public void ObjectLoadBudgetSpreadsTheGamesNearLoopOverFrames()
        {
            // Only the getter's effect is wanted; the value is thrown away.
            _ = Game.Player;
            var queue = ValheimCommunityPatch.ValheimCommunityPatchPlugin.SpawnQueue;
            // With ValheimCommunityPatch's spawn queue off, the game's own near loop makes the
            // objects. finally turns the queue back on for the other tests.
            queue.Value = false;
            try
            {
                var log = Game.Mark();
                var zdos = Slow(10, Game.Player.transform.position);
                // At 3 ms apiece, one frame makes only 2 of the 10 objects, and 10 more frames
                // make the rest.
                Game.Frames();
                Assert.Equal(2, zdos.Count(ZNetScene.instance.HaveInstance));
                Game.Frames(10);
                Assert.All(zdos, z => Assert.True(ZNetScene.instance.HaveInstance(z)));

                // The loading screen is never cut: the game's 100 a frame.
                Assert.True(Game.Player.TeleportTo(Game.Player.transform.position, Quaternion.identity, true));
                // During a teleport all 10 appear in the first frame. The loop after that waits
                // for the trip to end, so the next test starts with the player standing.
                zdos = Slow(10, Game.Player.transform.position);
                Game.Frames();
                Assert.All(zdos, z => Assert.True(ZNetScene.instance.HaveInstance(z)));
                while (Game.Player.IsTeleporting()) Game.Frames();
            }
            finally { queue.Value = true; }
        }
    }
}
