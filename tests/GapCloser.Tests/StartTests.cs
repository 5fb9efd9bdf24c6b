/*
 * Runs the plugin's startup checks against the game shared by the "game" collection. It checks
 * that every fix reports its state in the log. It also checks that CodeMatches and TargetMatches
 * accept a listed digest or version, and otherwise let a fix through only while
 * ForceOnUntestedVersions is true. Tests that turn that setting off restore it in a finally block,
 * so later tests see it on again.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace GapCloser.Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, which keeps the shared force setting
    /// from changing under another test.
    /// </summary>
    [Collection("game")]
    public class StartTests
    {
        /// <summary>
        /// Returns the plugin's ForceOnUntestedVersions entry; TryGetEntry leaves it null if that
        /// entry was never bound.
        /// </summary>
        private static ConfigEntry<bool> Force()
        {
            _ = Game.Player;
            Chainloader.PluginInfos[Plugin.ModGuid].Instance.Config.TryGetEntry(new ConfigDefinition("General", "ForceOnUntestedVersions"), out ConfigEntry<bool> force);
            return force;
        }

        [Fact]
        public void EveryFixLogsItsOnLineThroughTheChainloader()
        {
            _ = Game.Player;
            string[] on =
            {
                "AzuCraftyBoxesForgeRecipes: on", "ValheimPlusProcreationError: on", "TriggerWarningSpam: on", "RecipeChecksOncePerFrame: on",
                "RecipeCleanupCommand: on", "AzuCraftyBoxesFermenterError: on", "ValheimPlusTameHoverError: on", "FastTeleport: on",
                "AzuCraftyBoxesCraftingList: on", "PieceParticleCulling: on", "ValheimPlusChestCounts: on", "ExtraSlotsFindSlot: on",
                "ExtraSlotsCountItems: on", "AzuCraftyBoxesChestNames: on", "Smoke: Off", "ChestReloadSkip: on", "AzuCraftyBoxesBuildCounts: on",
                "LightFlickerOffscreen: on", "ObjectLoadBudget: on", "ObjectLoadBudget: also on ValheimCommunityPatch's spawn queue",
                "OtherMerger: on", "PieceBatching: on", "HiddenLights: on", "SunShadowCulling: on", "OcclusionCulling: On on", "RockSupport: on", "Benchmarks: End + LeftShift",
            };
            var log = string.Join("\n", Game.Log);
            // The "] " prefix makes each line match only right after a log header's closing
            // bracket, so "Smoke: Off" must begin a message rather than sit inside one.
            Assert.All(on, line => Assert.Contains("] " + line, log));
            Assert.DoesNotContain("could not be applied", log);
            // Comparing Type objects checks that the chainloader's instance is this assembly's
            // Plugin class.
            Assert.Same(Chainloader.PluginInfos[Plugin.ModGuid].Instance.GetType(), typeof(Plugin));
        }

        [Fact]
        public void CodeMatchesTakesListedDigestsAndForcesOthersOnlyWhenAsked()
        {
            var force = Force();
            MethodBase method = AccessTools.Method(typeof(Aoe), "CauseTriggerDamage");
            string digest = Plugin.CodeDigest(method);
            // The digest is exactly eight uppercase hex digits.
            Assert.Matches("^[0-9A-F]{8}$", digest);
            var log = Game.Mark();
            Assert.True(Plugin.CodeMatches("Test", method, new[] { digest }));
            Assert.Empty(log());
            // With force on, an unlisted digest still returns true, but it logs the real digest
            // beside the listed ones.
            Assert.True(Plugin.CodeMatches("Test", method, new[] { "00000000" }));
            Assert.Contains(log(), l => l.Contains("Test: Aoe.CauseTriggerDamage code " + digest + " is not a checked version (00000000), forced on"));
            force.Value = false;
            try
            {
                Assert.False(Plugin.CodeMatches("Test", method, new[] { "00000000" }));
                Assert.Contains(log(), l => l.Contains(digest + " is not a checked version (00000000), the fix stays off"));
                // A null method fails and logs a warning instead of computing a digest.
                Assert.False(Plugin.CodeMatches("Test", null, new[] { digest }));
                Assert.Contains(log(), l => l.StartsWith("[Warning") && l.Contains("Test: the method to check was not found"));
            }
            finally { force.Value = true; }
        }

        [Fact]
        public void TargetMatchesChecksTheInstalledVersion()
        {
            var force = Force();
            var log = Game.Mark();
            Assert.True(Plugin.TargetMatches("Test", "shudnal.ExtraSlots", new[] { "1.2.21" }));
            // A plugin that is not installed returns false whatever the force setting.
            Assert.False(Plugin.TargetMatches("Test", "nobody.NotInstalled", new[] { "1.0.0" }));
            Assert.Contains(log(), l => l.Contains("Test: nobody.NotInstalled is not installed, not needed"));
            force.Value = false;
            try
            {
                Assert.False(Plugin.TargetMatches("Test", "shudnal.ExtraSlots", new[] { "1.2.20" }));
                Assert.Contains(log(), l => l.Contains("shudnal.ExtraSlots 1.2.21 is not a checked version (1.2.20), the fix stays off"));
            }
            finally { force.Value = true; }
            // Once force is back on, the same mismatched version passes.
            Assert.True(Plugin.TargetMatches("Test", "shudnal.ExtraSlots", new[] { "1.2.20" }));
        }
    }
}
