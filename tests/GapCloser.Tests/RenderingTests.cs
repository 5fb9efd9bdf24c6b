/*
 * Drives the rendering fixes through whole frames and checks what they leave on renderers, lights,
 * logs and the benchmarks file. A static constructor registers compute kernels that answer the
 * fixes' visibility and shadow queries from the two wall fields, so a test hides things just by
 * moving a wall and running frames. Most tests start with Game.Reset, build pieces through Shapes,
 * lower a wall, wait out the fix's timers, assert, and end in Clear. Clear puts both walls back to
 * 1000, so nothing stays hidden for the next test. Both classes share the game collection, so
 * xUnit never runs them in parallel with each other.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace GapCloser.Tests
{
    // The rendering fixes on the stand-in engine. The tests play the GPU: the depth test finds a box behind the
    // wall when all of it lies farther north than WallZ, the sun's test when all of it lies farther east than SunWallX.
    [Collection("game")]
    public class RenderingTests
    {
        /// <summary>
        /// At 1000 no box built here lies past either wall, so nothing is hidden. They are static
        /// because the kernels, registered once, read them on every dispatch.
        /// </summary>
        internal static float WallZ = 1000f, SunWallX = 1000f;

        static RenderingTests()
        {
            // A box is a center and extents pair, and its near face on z is c.z - e.z. Example:
            // with WallZ at 20, a bed centered at z 30 is hidden while its extent stays under 10.
            // A wall at z 10 gives at most 10 and stays seen.
            ComputeShader.RegisterKernel("TestBounds", d => Test(d, "_Bounds", "_Count", "_Result", (c, e) => c.z - e.z > WallZ));
            ComputeShader.RegisterKernel("TestShadow", d => Test(d, "_SBounds", "_SCount", "_SResult", (c, e) => c.x - e.x > SunWallX));
            // Answers the shadow map size query with 1024 and 512, the numbers the sun test
            // expects in its log line.
            ComputeShader.RegisterKernel("ShadowInfo", d => d.Write("_SInfo", new uint[] { 1024, 512, 0, 0 }));
        }

        /// <summary>
        /// Shared body of both test kernels: it reads the boxes, marks each one hidden or seen, and
        /// writes the whole result buffer back at once.
        /// </summary>
        private static void Test(ComputeDispatch d, string bounds, string count, string result, System.Func<Vector4, Vector4, bool> hidden)
        {
            var boxes = d.Read<Vector4>(bounds);
            // Sized by the result buffer, not by the count, so entries past the count go back as
            // zero vectors.
            var results = new Vector4[d.Buffers[result].count];
            // Box i occupies slots 2i and 2i+1. Only x is set: 0 for hidden, 1 for seen.
            for (int i = 0; i < d.Value<int>(count); i++) results[i].x = hidden(boxes[2 * i], boxes[2 * i + 1]) ? 0 : 1;
            d.Write(result, results);
        }

        /// <summary>
        /// Looks up a config entry of the loaded plugin by section and key, so a test can flip
        /// settings while frames run.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string section, string key)
        {
            Chainloader.PluginInfos[Plugin.ModGuid].Instance.Config.TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<T> entry);
            return entry;
        }

        /// <summary>
        /// The first mesh renderer under a piece, whose shadow mode, forced-off flag and enabled
        /// state the asserts read.
        /// </summary>
        private static Renderer Look(Piece piece) => piece.GetComponentInChildren<MeshRenderer>();

        /// <summary>
        /// Both walls go back first, so the frames that follow see everything again. The 70 frames
        /// let the fixes notice the destroyed objects before Game.Reset.
        /// </summary>
        private static void Clear(params Component[] made)
        {
            WallZ = SunWallX = 1000f;
            foreach (var c in made) Object.Destroy(c.gameObject);
            Game.Frames(70);
            Game.Reset();
        }

        [Fact]
        public void OcclusionCullingHidesPiecesBehindTheWalls()
        {
            _ = Game.Player;
            Game.Reset();
            // Front sits at z 10, in front of the wall at 20 once it is lowered. The back bed at z
            // 30 lies behind that wall.
            var front = Shapes.Piece("wood_wall", new Vector3(0, 1, 10));
            var back = Shapes.Piece("bed", new Vector3(0, 1, 30));
            var unlit = new GameObject("rug");
            // A child renderer that casts no shadow cannot be left as shadows only, so the asserts
            // expect it forced off instead.
            unlit.transform.SetParent(back.transform, false);
            unlit.AddComponent<MeshFilter>().sharedMesh = Shapes.Cube();
            var rug = unlit.AddComponent<MeshRenderer>();
            rug.shadowCastingMode = ShadowCastingMode.Off;
            // The sapling without wear, the door carrying Door and the cart carrying Rigidbody
            // also stand behind the wall, yet each must keep casting normally.
            var plant = Shapes.Piece("sapling", new Vector3(3, 1, 30), wear: false);
            var door = Shapes.Piece("wood_door", new Vector3(-3, 1, 30));
            door.gameObject.AddComponent<Door>();
            var cart = Shapes.Piece("cart", new Vector3(-6, 1, 30));
            cart.gameObject.AddComponent<Rigidbody>();
            WallZ = 20f;
            // 70 frames give the hiding time to run its tests and apply the results.
            Game.Frames(70);
            // A hidden piece keeps its shadow; only its visible draw is dropped.
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Look(back).shadowCastingMode);
            Assert.True(rug.forceRenderingOff);
            Assert.Equal(ShadowCastingMode.On, Look(front).shadowCastingMode);
            Assert.All(new[] { plant, door, cart }, p => Assert.Equal(ShadowCastingMode.On, Look(p).shadowCastingMode));

            // Seen again: back on the first result.
            WallZ = 1000f;
            // Three frames are enough to show it again, so coming back does not wait as long as
            // hiding does.
            Game.Frames(3);
            Assert.Equal(ShadowCastingMode.On, Look(back).shadowCastingMode);
            Assert.False(rug.forceRenderingOff);

            // A camera jump puts everything back and pauses the hiding half a second.
            WallZ = 20f;
            Game.Frames(8);
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Look(back).shadowCastingMode);
            // Moving the camera 10 m within one frame counts as a jump.
            Camera.main.transform.position += new Vector3(0, 0, 10);
            Game.Frames();
            Assert.Equal(ShadowCastingMode.On, Look(back).shadowCastingMode);
            // At 60 frames a second, half a second is 30 frames. At 21 frames after the jump the
            // pause still holds; at 41 the bed is hidden again.
            Game.Frames(20);
            Assert.Equal(ShadowCastingMode.On, Look(back).shadowCastingMode);
            Game.Frames(20);
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Look(back).shadowCastingMode);
            Clear(front, back, plant, door, cart);

            // Past 30000 pieces the cache empties between two rebuilds, while the list read before is still
            // tested: a piece of it hidden then comes back when seen again.
            var bed = Shapes.Piece("bed", new Vector3(0, 1, 30));
            var many = new List<Component> { bed };
            // Floors repeat on a 20 by 20 grid in layers; 30000 of them plus the bed pass the
            // cache limit.
            for (int i = 0; i < 30000; i++) many.Add(Shapes.Piece("wood_floor", new Vector3(i % 20 - 10, 0, i / 20 % 20 - 10)));
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            // Private statics of the fix are read by reflection: Cache for its size, and _nextList
            // for the time of the next list rebuild.
            var cache = (System.Collections.IDictionary)typeof(Fixes.OcclusionCulling).GetField("Cache", flags).GetValue(null);
            var nextList = typeof(Fixes.OcclusionCulling).GetField("_nextList", flags);
            bool emptied = false;
            // Runs up to 3000 frames, one at a time, looking for a frame where the cache shrank
            // while the rebuild time stayed the same and lay more than 0.2 s ahead. That is an
            // emptying between two rebuilds.
            for (int i = 0; i < 3000 && !emptied; i++)
            {
                int had = cache.Count;
                float list = (float)nextList.GetValue(null);
                Game.Frames();
                emptied = cache.Count < had && (float)nextList.GetValue(null) == list && list - Time.time > 0.2f;
            }
            Assert.True(emptied);
            // Hiding the bed and then showing it again proves that a piece from the list read
            // before the emptying still comes back.
            WallZ = 20f;
            Game.Frames(70);
            WallZ = 1000f;
            Game.Frames(10);
            Assert.Equal(ShadowCastingMode.On, Look(bed).shadowCastingMode);
            // The list holds the bed too, so one Clear removes everything.
            Clear(many.ToArray());
        }

        [Fact]
        public void OcclusionKeysSwitchAndBenchmarkTheHiding()
        {
            _ = Game.Player;
            Game.Reset();
            var back = Shapes.Piece("bed", new Vector3(0, 1, 30));
            WallZ = 20f;
            var log = Game.Mark();
            // While the console is visible, the Home key must be ignored; the log check below
            // confirms nothing switched.
            global::Console.instance.m_visible = true;
            Input.Press(KeyCode.Home);
            Game.Frames(70);
            global::Console.instance.m_visible = false;
            Assert.DoesNotContain(log(), l => l.Contains("hiding switched"));
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Look(back).shadowCastingMode);
            // Draw calls counted with hiding on, to compare once hiding is switched off.
            long hidingDraws = Fixes.Benchmark.DrawCalls;

            Input.Press(KeyCode.Home);
            Game.Frames(2);
            Assert.Contains(log(), l => l.Contains("OcclusionCulling: hiding switched off"));
            Assert.Equal("Center: GapCloser occlusion culling OFF", MessageHud.instance.m_shown.Last());
            Assert.Equal(ShadowCastingMode.On, Look(back).shadowCastingMode);
            // Showing the bed again costs draws, so the count must grow.
            Assert.True(Fixes.Benchmark.DrawCalls > hidingDraws);
            Input.Press(KeyCode.Home);
            Game.Frames(2);
            Assert.Contains(log(), l => l.Contains("OcclusionCulling: hiding switched on"));

            // With log lines on, the benchmark also logs every 5 s, which the line checked below
            // needs.
            var lines = Setting<bool>("9 - Debug", "OcclusionCullingLogLines");
            lines.Value = true;
            // Shift with Home starts the 40 s benchmark instead of switching hiding.
            Input.Hold(KeyCode.LeftShift);
            Input.Press(KeyCode.Home);
            Game.Frames();
            Input.ReleaseAll();
            Assert.Contains("Center: GapCloser OcclusionCulling benchmark: stand still 40 s", MessageHud.instance.m_shown);
            // 41 seconds at 60 frames a second, one more than the benchmark runs.
            Game.Frames(41 * 60);
            lines.Value = false;
            Assert.Contains(log(), l => l.Contains("OcclusionCulling 5 s: at (0, 0) benchmark,"));
            // The final line appears once. Its text from the BENCHMARK marker on must also be in
            // the benchmarks file, after the mod version.
            var result = log().Single(l => l.Contains("OcclusionCulling: BENCHMARK at (0, -4)"));
            Assert.Contains("hiding on", result);
            Assert.Contains($"GapCloser {Plugin.ModVersion}: " + result.Substring(result.IndexOf("OcclusionCulling: BENCHMARK")), File.ReadAllText(Path.Combine(Game.Root, "GapCloser_benchmarks.txt")));
            // The benchmark leaves hiding as it found it.
            Assert.True(Fixes.OcclusionCulling.Hiding);
            Clear(back);
        }

        [Fact]
        public void HiddenLightsGoDarkBehindTheWalls()
        {
            _ = Game.Player;
            Game.Reset();
            // The fire pit at z 40 lies behind the wall at 20 once it is lowered.
            var fire = Shapes.Piece("fire_pit", new Vector3(0, 1, 40));
            var glow = new GameObject("light");
            glow.transform.SetParent(fire.transform, false);
            var light = glow.AddComponent<Light>();
            light.range = 3f;
            var flicker = glow.AddComponent<LightFlicker>();
            // This light is switched off beforehand; the fix must not turn it on when the fire
            // comes back.
            var spare = new GameObject("spare").AddComponent<Light>();
            spare.transform.SetParent(fire.transform, false);
            spare.enabled = false;
            var flames = new GameObject("flames");
            flames.transform.SetParent(fire.transform, false);
            var system = flames.AddComponent<ParticleSystem>();
            var flame = flames.AddComponent<ParticleSystemRenderer>();
            WallZ = 20f;
            Game.Frames(70);
            // While hidden, the light and its flicker are disabled, the particles paused and their
            // renderer forced off.
            Assert.False(light.enabled);
            Assert.False(flicker.enabled);
            Assert.True(system.isPaused);
            Assert.True(flame.forceRenderingOff);
            WallZ = 1000f;
            Game.Frames(3);
            Assert.True(light.enabled && flicker.enabled && system.isPlaying && !flame.forceRenderingOff);
            Assert.False(spare.enabled);

            // Hiding switched off: back at once.
            WallZ = 20f;
            Game.Frames(8);
            Assert.False(light.enabled);
            // Switching the part off restores the light at once, without running a frame.
            Fixes.HiddenLights.SetPart(false);
            Assert.True(light.enabled);
            Fixes.HiddenLights.SetPart(true);
            Clear(fire);
        }

        [Fact]
        public void SunShadowCullingDropsShadowsTheSunDoesNotSee()
        {
            _ = Game.Player;
            Game.Reset();
            // A directional light with soft shadows, handed to EnvMan as the sun for the fix to
            // find.
            var sun = new GameObject("Directional Light").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.shadows = LightShadows.Soft;
            EnvMan.instance.m_dirLight = sun;
            // Both pieces lie at x 60, past the sun wall at 50 once it is set, so the sun's test
            // finds both unseen.
            var shaded = Shapes.Piece("wood_floor", new Vector3(60, 1, 10));
            var lit = Shapes.Piece("wood_beam", new Vector3(60, 1, 20));
            // The shadowed lamp is about 3 m from the beam and about 12 m from the floor. The
            // beam, inside its 5 m range, keeps casting; the floor, outside it, loses its shadow.
            var lamp = new GameObject("lamp");
            lamp.transform.position = new Vector3(60, 3, 22);
            var torch = lamp.AddComponent<Light>();
            torch.range = 5f;
            torch.shadows = LightShadows.Hard;
            var log = Game.Mark();
            SunWallX = 50f;
            // 180 frames let the fix find the sun, read the map size and apply its test.
            Game.Frames(180);
            Assert.Contains(log(), l => l.Contains("SunShadowCulling: on the sun Directional Light, shadow map 1024 x 512"));
            Assert.Equal(ShadowCastingMode.Off, Look(shaded).shadowCastingMode);
            Assert.Equal(ShadowCastingMode.On, Look(lit).shadowCastingMode);
            // With the sun's shadows off, nothing is dropped, so the floor casts again.
            sun.shadows = LightShadows.None;
            Game.Frames(70);
            Assert.Equal(ShadowCastingMode.On, Look(shaded).shadowCastingMode);
            EnvMan.instance.m_dirLight = null;
            Clear(shaded, lit, lamp.transform, sun);
        }

        /// <summary>
        /// Places count stone walls in rows of four, 4 m apart along x and z from the corner; 8
        /// gives two rows.
        /// </summary>
        private static Piece[] Far(Vector3 corner, int count) =>
            Enumerable.Range(0, count).Select(i => Shapes.Piece("stone_wall", corner + new Vector3(i % 4 * 4, 1, i / 4 * 4))).ToArray();

        [Fact]
        public void PieceBatchingMergesFarCellsAndTakesThemApart()
        {
            _ = Game.Player;
            Game.Reset();
            // The cell near (98, 98) lies far enough from the camera to be merged.
            var pieces = Far(new Vector3(98, 0, 98), 8);
            var glass = Shapes.Piece("window", new Vector3(110, 1, 110));
            // Render queue 3000 marks the window's material as transparent, which keeps it out of
            // the merge.
            Look(glass).sharedMaterial = new Material((Shader)null) { name = "glass", renderQueue = 3000 };
            var log = Game.Mark();
            // After one second nothing is merged yet; four more seconds bring the merge.
            Game.Frames(60);
            Assert.True(Look(pieces[0]).enabled);
            Game.Frames(4 * 60);
            var root = GameObject.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "GapCloser merged pieces");
            var merged = Assert.Single(root.GetComponentsInChildren<MeshRenderer>());
            // Eight pieces of 12 triangles each end up in one mesh of 96.
            Assert.Equal(8 * 12, merged.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3);
            Assert.All(pieces, p => Assert.False(Look(p).enabled));
            Assert.True(Look(glass).enabled);

            // A piece's looks changing takes the cell apart.
            var wear = pieces[0].GetComponent<WearNTear>();
            // A new look object plus damage changes the piece's looks, which takes the whole cell
            // apart at once.
            wear.m_new = new GameObject("new");
            wear.m_new.transform.SetParent(pieces[0].transform, false);
            wear.Damage(50f);
            Assert.All(pieces, p => Assert.True(Look(p).enabled));
            Game.Frames(4 * 60);
            Assert.False(Look(pieces[1]).enabled);
            // Destroying a merged piece also breaks the cell up at once. Four seconds later the
            // seven left are merged again.
            Object.Destroy(pieces[7].gameObject);
            Assert.True(Look(pieces[1]).enabled);
            Game.Frames(4 * 60);
            Assert.False(Look(pieces[1]).enabled);

            // The camera within 40 m.
            Camera.main.transform.position = new Vector3(90, 2, 90);
            Game.Frames();
            Assert.True(Look(pieces[1]).enabled);
            // 61 seconds so that the 60 s stats line is logged.
            Game.Frames(61 * 60);
            Assert.Contains(log(), l => l.Contains("PieceBatching 60 s:"));
            // Piece 7 is already destroyed, so only the seven left and the window are cleared.
            Clear(pieces.Take(7).Append(glass).ToArray());
        }

        [Fact]
        public void OtherMergerMakesPieceBatchingStandDown()
        {
            _ = Game.Player;
            Game.Reset();
            var pieces = Far(new Vector3(-130, 0, 98), 8);
            // The other mod's setting is on for this test only; the finally switches it back even
            // when an assert fails.
            var batching = ValheimCommunityPatch.ValheimCommunityPatchPlugin.BuildingRenderBatching;
            var log = Game.Mark();
            batching.Value = true;
            try
            {
                Game.Frames(5 * 60);
                // With the other merger on, the far pieces are still unmerged after five seconds.
                Assert.All(pieces, p => Assert.True(Look(p).enabled));
                Assert.Contains(log(), l => l.Contains("OtherMerger: ValheimCommunityPatch's 'Building Render Batching' is on") && l.Contains("PieceBatching stands down, OcclusionCulling hides beside it"));

                // Its snapshot gets the hidden pieces back first, and its merged meshes are tested like pieces.
                WallZ = 90f;
                // With the wall at 90, the pieces at z 98 and beyond are hidden.
                Game.Frames(70);
                Assert.Equal(ShadowCastingMode.ShadowsOnly, Look(pieces[0]).shadowCastingMode);
                var cell = new ValheimCommunityPatch.PieceCell();
                cell.Pieces.AddRange(pieces.Select(p => new ValheimCommunityPatch.PieceEntry { W = p.GetComponent<WearNTear>() }));
                // Its snapshot first goes through the fix, which shows the hidden piece again
                // before the other mod reads it.
                new ValheimCommunityPatch.PieceMerge().Snapshot(cell);
                Assert.Equal(ShadowCastingMode.On, Look(pieces[0]).shadowCastingMode);
                // On a later round the log counts one merged mesh of the other mod as tested.
                Game.Frames(70);
                Assert.Contains(log(), l => l.Contains("OtherMerger: 1 merged meshes of ValheimCommunityPatch are tested like pieces now"));
            }
            finally { batching.Value = false; }
            Game.Frames();
            // One frame after the setting goes off, batching resumes.
            Assert.Contains(log(), l => l.Contains("'Building Render Batching' is off") && l.Contains("PieceBatching works again"));
            Clear(pieces);
        }
    }
}

namespace GapCloser.Tests
{
    [Collection("game")]
    public class BenchmarkAllTests
    {
        [Fact]
        public void BenchmarkKeyRunsEachPartAgainstAllOff()
        {
            _ = Game.Player;
            Game.Reset();
            var log = Game.Mark();
            // Shift with End starts a run of every step. Pressed again while a run is going, it
            // asks the run to stop.
            void Press()
            {
                Input.Hold(KeyCode.LeftShift);
                Input.Press(KeyCode.End);
                Game.Frames();
                Input.ReleaseAll();
            }
            // Eight far walls give the merged areas step something to merge; the five seconds
            // after let them merge first.
            var far = Enumerable.Range(0, 8).Select(i => Shapes.Piece("stone_wall", new Vector3(200 + i * 3, 1, 200))).ToArray();
            Game.Frames(5 * 60);
            // Hidden lights are off before the run, and the run must leave them that way. The
            // finally turns them back on for later tests.
            Fixes.HiddenLights.SetPart(false);
            try
            {
                Press();
                // Four steps of about 41 seconds each at 60 frames a second, plus one second
                // spare.
                Game.Frames(4 * 41 * 60 + 60);
                var lines = log();
                // Hidden lights are still listed among the parts here, though switched off.
                Assert.Contains(lines, l => l.Contains("Benchmarks: run started at") && l.Contains("4 steps, parts here: camera hiding, hidden lights, merged areas"));
                foreach (var step in new[] { "everything", "camera hiding alone", "hidden lights alone", "merged areas alone" })
                    Assert.Contains(lines, l => l.Contains("Benchmark " + step + ": BENCHMARK at"));
                Assert.Single(lines, l => l.Contains("Benchmarks: run done, ran everything, camera hiding alone, hidden lights alone, merged areas alone"));
                Assert.Contains("Benchmarks: run done", File.ReadAllText(Path.Combine(Game.Root, "GapCloser_benchmarks.txt")));
                Assert.False(Fixes.HiddenLights.PartOn);
                // The other parts are back on after the run.
                Assert.True(Fixes.OcclusionCulling.CameraPart && Fixes.PieceBatching.PartOn && Fixes.OcclusionCulling.Hiding);
            }
            finally { Fixes.HiddenLights.SetPart(true); }

            // A second press stops after the step running.
            log = Game.Mark();
            Press();
            // The second press comes one second into the first step.
            Game.Frames(60);
            Press();
            Assert.Contains("Center: GapCloser benchmarks: stopping after this one", MessageHud.instance.m_shown);
            // 42 seconds let the running step end. The run stops after everything and never
            // reaches camera hiding alone.
            Game.Frames(42 * 60);
            Assert.Contains(log(), l => l.Contains("Benchmarks: run stopped, ran everything"));
            Assert.DoesNotContain(log(), l => l.Contains("Benchmark camera hiding alone"));
            // The stopped run still restores hidden lights.
            Assert.True(Fixes.HiddenLights.PartOn);
            foreach (var piece in far) Object.Destroy(piece.gameObject);
        }
    }
}
