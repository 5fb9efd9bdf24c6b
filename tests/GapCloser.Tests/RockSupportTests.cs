/*
 * Builds a small mine rock of four cube parts, aims the camera at it and checks the support view.
 * It checks the tint drawn for each part, the hover text, the key and console command that switch
 * the view, and the log comparing each hit's predicted falls with what really fell. The model
 * class feeds arrays of outside flags and touch lists straight into the support model, with no
 * rock at all. It traces on a three-part stack and on short chains how support spreads from
 * outside parts and what breaking each part drops.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace GapCloser.Tests
{
    // The mine rock support view, on rocks the tests build: three parts stacked on the ground, one beside them.
    [Collection("game")]
    public class RockSupportTests
    {
        private static Player Player => Game.Player;

        /// <summary>
        /// Builds the rock inactive, so MineRock5 starts only after its four parts are children.
        /// Part 3 stands 3 m beside the stack on the same ground.
        /// </summary>
        private static MineRock5 Rock(Vector3 at, out GameObject[] parts)
        {
            Game.Reset();
            // Ground 20 m wide under the rock, its top at the rock's height, so parts 0 and 3 rest
            // on it.
            Shapes.Box("ground", at + new Vector3(0, -0.5f, 0), new Vector3(20, 1, 20), layer: 11);
            var rock = new GameObject("rock5_copper");
            rock.SetActive(false);
            rock.transform.position = at;
            parts = new[]
            {
                Shapes.Box("part0", at + new Vector3(0, 0.5f, 0), Vector3.one, rock.transform),
                Shapes.Box("part1", at + new Vector3(0, 1.5f, 0), Vector3.one, rock.transform),
                Shapes.Box("part2", at + new Vector3(0, 2.5f, 0), Vector3.one, rock.transform),
                Shapes.Box("part3", at + new Vector3(3, 0.5f, 0), Vector3.one, rock.transform),
            };
            rock.AddComponent<ZNetView>();
            var mine = rock.AddComponent<MineRock5>();
            rock.SetActive(true);
            return mine;
        }

        // The main camera looks straight at the middle part from 14 m.
        private static Transform Aim(Vector3 at)
        {
            var eye = Camera.main.transform;
            // 1.5 m up is the middle part's height, and identity rotation looks along +z straight
            // at the stack.
            eye.position = at + new Vector3(0, 1.5f, -14);
            eye.rotation = Quaternion.identity;
            Player.transform.position = at + new Vector3(0, 0, -12);
            return eye;
        }

        [Fact]
        public void AimedRockGetsItsTintAndHoverText()
        {
            var at = new Vector3(-300, 0, 300);
            var rock = Rock(at, out var parts);
            var eye = Aim(at);
            Game.Frames(2);
            // Graphics.Drawn lists this frame's draws, one per tinted part.
            var drawn = Graphics.Drawn.ToList();
            Assert.Equal(4, drawn.Count);
            // Each part's tint by where it is drawn: part 0 blue (holds), 1 and 2 green (drop), 3 red (held from outside).
            var tint = parts.Select(p => drawn.Single(d => d.matrix.MultiplyPoint3x4(Vector3.zero) == p.transform.position).properties).ToArray();
            // Both green parts get the very same property block; three distinct blocks remain in
            // all.
            Assert.Same(tint[1], tint[2]);
            Assert.Equal(3, new[] { tint[0], tint[1], tint[3] }.Distinct().Count());
            string text = rock.GetHoverText();
            Assert.Contains("[O + LeftShift] Hide rock support tint", text);
            // Breaking part 0 drops 1 and 2, the most of any part. The aimed part is 1, which
            // hangs on 0 and drops 2 when broken.
            Assert.Contains("4 parts left, 0 loose", text);
            Assert.Contains("Best part to break drops 2", text);
            Assert.Contains("This part: hangs on a blue part, drops when that breaks, breaking it drops 1 (green)", text);

            // Looking away keeps it ShowSeconds (5 s); farther than MaxDistance nothing.
            eye.rotation = Quaternion.Euler(0, 180, 0);
            // One second after looking away the tint is still drawn; five more seconds pass the
            // hold and clear it.
            Game.Frames(60);
            Assert.Equal(4, Graphics.Drawn.Count);
            Game.Frames(5 * 60);
            Assert.Empty(Graphics.Drawn);
            eye.rotation = Quaternion.identity;
            // At 40 m both player and camera are too far away, so there is no tint and no support
            // lines in the hover text.
            Player.transform.position = at + new Vector3(0, 0, -40);
            eye.position = at + new Vector3(0, 1.5f, -40);
            Game.Frames(2);
            Assert.Empty(Graphics.Drawn);
            Assert.DoesNotContain("parts left", rock.GetHoverText());
            Object.Destroy(rock.gameObject);
            Game.Reset();
        }

        [Fact]
        public void KeyAndCommandSwitchTheView()
        {
            var at = new Vector3(-330, 0, 300);
            var rock = Rock(at, out _);
            Aim(at);
            Game.Frames(2);
            Assert.NotEmpty(Graphics.Drawn);
            var log = Game.Mark();
            Input.Hold(KeyCode.LeftShift);
            // With the console visible the key is ignored and the tint stays.
            global::Console.instance.m_visible = true;
            Input.Press(KeyCode.O);
            Game.Frames();
            global::Console.instance.m_visible = false;
            Assert.NotEmpty(Graphics.Drawn);
            // Shift is still held from before, so this press switches the tint off.
            Input.Press(KeyCode.O);
            Game.Frames();
            Input.ReleaseAll();
            Assert.Empty(Graphics.Drawn);
            Assert.Contains(log(), l => l.Contains("RockSupport: tint hidden by O + LeftShift"));
            Assert.Contains("TopLeft: Rock support tint off", MessageHud.instance.m_shown);
            Assert.Contains("[O + LeftShift] Show rock support tint", rock.GetHoverText());
            Input.Hold(KeyCode.LeftShift);
            Input.Press(KeyCode.O);
            Game.Frames();
            Input.ReleaseAll();
            Assert.NotEmpty(Graphics.Drawn);

            // The command flips the same switch, answers in the chat buffer and logs the change.
            global::Console.instance.TryRunCommand("gapcloser_rocksupport");
            Assert.Equal("gapcloser_rocksupport: off", global::Console.instance.m_chatBuffer.Last());
            Game.Frames();
            Assert.Empty(Graphics.Drawn);
            global::Console.instance.TryRunCommand("gapcloser_rocksupport");
            Assert.Equal("gapcloser_rocksupport: on", global::Console.instance.m_chatBuffer.Last());
            Assert.Contains(log(), l => l.Contains("RockSupport: switched off by gapcloser_rocksupport"));
            Game.Frames(2);
            Assert.NotEmpty(Graphics.Drawn);
            Object.Destroy(rock.gameObject);
            Game.Reset();
        }

        [Fact]
        public void HitsAreComparedWithWhatFellAndTheGamesOwnCheck()
        {
            var at = new Vector3(-360, 0, 300);
            var rock = Rock(at, out var parts);
            // Part 3 floats: loose, it falls at the next hit and not before.
            parts[3].transform.position += new Vector3(0, 2, 0);
            Aim(at);
            var log = Game.Mark();
            Game.Frames(61 * 60);
            Assert.Equal(0, rock.m_broken);
            // The 60 s summary must show that the self-check ran and that nothing differed from
            // the game.
            Assert.Contains(log(), l => l.Contains("RockSupport: last 60 s:") && !l.Contains("self-check 0 times") && l.Contains(" 0 differ from the game;"));
            // The hit breaks the top part, and the loose part 3 falls with it, so two are broken.
            rock.Damage(new HitData { m_attacker = Player, m_hitCollider = parts[2].GetComponent<Collider>(), m_point = parts[2].transform.position, m_damage = 100f });
            Assert.Equal(2, rock.m_broken);
            // A second later the log compares part 3's predicted fall with the real one.
            Game.Frames(60);
            Assert.Contains(log(), l => l.Contains("RockSupport: hit on rock5_copper at (-360, 300) broke [2]: predicted to fall [3], fell [3], MATCH"));
            // After another minute the summary counts that hit as one matched outcome.
            Game.Frames(60 * 60);
            Assert.Contains(log(), l => l.Contains("RockSupport: last 60 s:") && l.Contains(" 0 differ from the game;") && l.Contains("1 outcomes matched"));
            Assert.DoesNotContain(log(), l => l.Contains("differ from the game's own check"));
            Object.Destroy(rock.gameObject);
            Game.Reset();
        }
    }
}

namespace GapCloser.Tests
{
    // The support model the rock view and its checks rest on: a stack of three parts on the ground (0 below 1 below 2).
    public class RockSupportModelTests
    {
        /// <summary>
        /// Only part 0 touches the outside, the ground.
        /// </summary>
        private static readonly bool[] Outside = { true, false, false };
        /// <summary>
        /// Each part lists the parts it touches, so 0 and 2 connect only through 1.
        /// </summary>
        private static readonly int[][] Touching = { new[] { 1 }, new[] { 0, 2 }, new[] { 1 } };

        [Fact]
        public void SupportRunsFromOutsideForThreePasses()
        {
            var supported = new bool[3];
            // With -1 nothing is broken, so support reaches all three.
            Fixes.RockSupportModel.Run(Outside, Touching, -1, supported);
            Assert.Equal(new[] { true, true, true }, supported);
            // Breaking 1 cuts 2 off from the ground while 1 itself stays marked. Falls between the
            // two arrays for part 1 counts the one lost part, 2.
            Fixes.RockSupportModel.Run(Outside, Touching, 1, supported);
            Assert.Equal(new[] { true, true, false }, supported);
            Assert.Equal(1, Fixes.RockSupportModel.Falls(new[] { true, true, true }, supported, 1));

            // A chain to the outside against index order moves one link a pass.
            var chain = new[] { new[] { 1 }, new[] { 2 }, new[] { 3 }, new[] { 4 }, null };
            var marks = new bool[5];
            Fixes.RockSupportModel.Run(new[] { false, false, false, false, true }, chain, -1, marks);
            // Three passes reach only parts 3 and 2 from part 4, so 0 and 1 stay unmarked.
            Assert.Equal(new[] { false, false, true, true, true }, marks);
        }

        [Fact]
        public void ReplayAndClassesFollowWhatBreakingEachPartDrops()
        {
            var dead = new bool[3];
            // Breaking 1 and then 2: breaking 1 already drops 2, so both end dead, and the call
            // returns 1.
            Assert.Equal(1, Fixes.RockSupportModel.Replay(Outside, Touching, dead, new[] { 1, 2 }, new bool[3]));
            Assert.Equal(new[] { false, true, true }, dead);

            int[] falls = new int[3], holds = new int[3];
            var hangs = new bool[3];
            var alive = new[] { true, true, true };
            // With every part alive, breaking 0 drops 1 and 2, breaking 1 drops 2, and breaking 2
            // drops nothing. Parts 1 and 2 hang because neither touches the outside.
            Fixes.RockSupportModel.Classify(Outside, Touching, alive, alive, new bool[3], falls, holds, hangs);
            Assert.Equal(new[] { 2, 1, 0 }, falls);
            Assert.Equal(new[] { 2, 1, 0 }, holds);
            Assert.Equal(new[] { false, true, true }, hangs);

            // A dead part holds nothing: 0 on the ground is gone, so 1 hangs from 2, which stands on 3.
            var chain = new[] { new[] { 1 }, new[] { 0, 2 }, new[] { 1, 3 }, new[] { 2 } };
            alive = new[] { false, true, true, true };
            falls = new int[4];
            Fixes.RockSupportModel.Classify(new[] { true, false, false, true }, chain, alive, alive, new bool[4], falls, new int[4], new bool[4]);
            // Breaking 3 drops 1 and 2, and breaking 2 drops 1. Breaking 1 drops nothing, since 2
            // still stands on 3.
            Assert.Equal(new[] { 0, 0, 1, 2 }, falls);
        }
    }
}
