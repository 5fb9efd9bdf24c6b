using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GapCloser.Fixes
{
    // Some building-piece prefabs (fire, smoke, portal swirl...) have particle
    // systems set to always simulate, so they keep updating while no camera
    // sees them. Switching them on the prefabs to pause and catch up makes
    // every instance built from them pause off screen.
    internal static class PieceParticleCulling
    {
        private const string Name = "PieceParticleCulling";

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            var enabled = config.Bind(
                "3 - Fixes",
                Name,
                true,
                "Fire, smoke and portal effects of buildings pause while no camera sees them and " +
                "catch up when seen."
            ).Value;
            if (!enabled || !Plugin.GameMatches(Name)) return;

            // Priority.Last puts this after other Awake postfixes, so pieces they add to m_prefabs
            // are changed too.
            harmony.Patch(
                AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Awake)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(PieceParticleCulling), nameof(SetPrefabs))) { priority = Priority.Last }
            );
            Plugin.Log.LogInfo(Name + ": on");
        }

        private static void SetPrefabs(ZNetScene __instance)
        {
            int systems = 0, prefabs = 0;
            foreach (var prefab in __instance.m_prefabs)
            {
                // Null entries and prefabs without a Piece component are left alone.
                if (prefab == null || prefab.GetComponent<Piece>() == null) continue;

                bool changed = false;
                // Passing true includes inactive children, so systems that are switched on later
                // are covered too.
                foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // main is a struct, but its setters write through to the particle system.
                    var main = ps.main;
                    // Systems with any other culling mode are left unchanged.
                    if (main.cullingMode != ParticleSystemCullingMode.AlwaysSimulate) continue;

                    main.cullingMode = ParticleSystemCullingMode.PauseAndCatchup;
                    systems++;
                    changed = true;
                }
                if (changed) prefabs++;
            }
            Plugin.Log.LogInfo(Name + ": " + systems + " particle systems on " + prefabs + " building pieces now pause off screen");
        }
    }
}
