/*
 * Once ZNetScene.Awake has run, every registered prefab that has a Piece component gets its
 * AlwaysSimulate particle systems set to PauseAndCatchup, so anything created from those prefabs
 * afterwards carries the changed setting. Apply patches nothing unless both the config entry and
 * Plugin.GameMatches allow it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GapCloser.Fixes
{
    /// <summary>
    /// Building piece effects (a forge fire, a portal's mist) that always simulate keep running
    /// off screen. They are switched to pause and catch up, like the game's other effects.
    /// </summary>
    internal static class PieceParticleCulling
    {
        private const string Name = "PieceParticleCulling";

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            bool enabled = config.Bind("Fixes", Name, true,
                "Fire, smoke and portal effects of building pieces pause while no camera sees them and catch up when seen again, like most of the game's other effects. Only the effects, lights are not touched. " +
                "Works only with the checked game versions.").Value;
            if (!enabled || !Plugin.GameMatches(Name)) return;
            // Priority.Last orders this postfix after the other postfixes on Awake, so the prefab
            // list is read as they leave it.
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(PieceParticleCulling), nameof(SetPrefabs))) { priority = Priority.Last });
            Plugin.Log.LogInfo(Name + ": on");
        }

        private static void SetPrefabs(ZNetScene __instance)
        {
            int changed = 0, pieces = 0;
            foreach (GameObject prefab in __instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Piece>() == null) continue;
                bool any = false;
                // Passing true also collects systems on inactive children, which would otherwise
                // be skipped.
                foreach (ParticleSystem system in prefab.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // MainModule is a struct that refers back to its system, so setting
                    // cullingMode on this copy changes the system itself.
                    var main = system.main;
                    if (main.cullingMode == ParticleSystemCullingMode.AlwaysSimulate)
                    {
                        main.cullingMode = ParticleSystemCullingMode.PauseAndCatchup;
                        changed++;
                        any = true;
                    }
                }
                // changed counts systems, pieces counts prefabs with at least one changed system.
                if (any) pieces++;
            }
            Plugin.Log.LogInfo($"{Name}: {changed} particle systems on {pieces} building pieces now pause off screen");
        }
    }
}
