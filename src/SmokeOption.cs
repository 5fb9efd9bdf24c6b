/*
 * Lets a setting turn off the smoke balls made by the game's smoke spawner. Apply binds the
 * setting, runs Plugin's game and code checks, and only then patches SmokeSpawner.Spawn with a
 * transpiler. The transpiler redirects its one GameObject Instantiate(prefab, position, rotation)
 * call to MakeBall. MakeBall reads Mode on every call, so a changed setting takes effect at the
 * next ball without repatching; with Off it returns null instead of a new object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GapCloser.Fixes
{
    // Off: no smoke; Normal: the game's smoke.
    internal enum SmokeMode { Off, Normal }

    internal static class SmokeOption
    {
        private const string Name = "Smoke";

        /// <summary>
        /// Null until Apply runs; Mode then falls back to Normal, so MakeBall keeps the game's
        /// behaviour.
        /// </summary>
        private static ConfigEntry<SmokeMode> _mode;
        /// <summary>
        /// Makes the Off message appear once per session, not once per skipped ball.
        /// </summary>
        private static bool _loggedSkip;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            _mode = config.Bind("2 - Options", Name, SmokeMode.Off,
                "Smoke of fires, kilns and smelters. Off (the default): no smoke, much less physics work near many fires, no Smoked debuff. Normal: the game's smoke.");

            // An early return here leaves the spawner unpatched, so the game's smoke stays
            // whatever the setting says.
            if (!Plugin.GameMatches(Name))
                return;

            var target = AccessTools.Method(typeof(SmokeSpawner), "Spawn", new[] { typeof(float) });
            if (target == null)
            {
                Plugin.Log.LogWarning(Name + ": the game's smoke spawner not found, the game's smoke stays");
                return;
            }

            if (!Plugin.CodeMatches(Name, target, CheckedCode))
                return;

            harmony.Patch(target,
                transpiler: new HarmonyMethod(AccessTools.Method(typeof(SmokeOption), nameof(Transpiler))));
            _mode.SettingChanged += (_, __) => Plugin.Log.LogInfo(Name + ": " + _mode.Value);
            Plugin.Log.LogInfo(Name + ": " + _mode.Value);
        }

        internal static SmokeMode Mode => _mode?.Value ?? SmokeMode.Normal;

        // Swaps the smoke ball's Instantiate for MakeBall, so Mode is read each time
        // a ball would be made.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var replacement = AccessTools.Method(typeof(SmokeOption), nameof(MakeBall));

            int replaced = 0;
            foreach (var instruction in code)
            {
                // Only calls to a generic UnityEngine.Object.Instantiate pass this first filter;
                // every other instruction is left as it is.
                if (!(instruction.operand is MethodInfo called)
                    || (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt)
                    || called.Name != "Instantiate" || called.DeclaringType != typeof(UnityEngine.Object)
                    || !called.IsGenericMethod)
                    continue;

                var parameters = called.GetParameters();
                // Narrows the match to the Instantiate<GameObject>(original, Vector3, Quaternion)
                // overload, whose arguments line up with MakeBall's, so the values already on the
                // stack feed MakeBall unchanged.
                if (called.GetGenericArguments()[0] != typeof(GameObject)
                    || parameters.Length != 3 || parameters[1].ParameterType != typeof(Vector3)
                    || parameters[2].ParameterType != typeof(Quaternion))
                    continue;

                // Set to Call because MakeBall is static.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replaced++;
            }

            // Zero or several matches mean Spawn is not shaped as checked; the throw stops the
            // patch instead of rewriting the wrong call or several.
            if (replaced != 1)
                throw new InvalidOperationException(Name + ": expected one smoke ball Instantiate in SmokeSpawner.Spawn, found " + replaced);
            return code;
        }

        private static GameObject MakeBall(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (Mode != SmokeMode.Off)
                return UnityEngine.Object.Instantiate(prefab, position, rotation);

            if (!_loggedSkip)
            {
                _loggedSkip = true;
                Plugin.Log.LogInfo(Name + ": Off, a smoke ball was not made at " + position + ", first time this session");
            }

            // The spawner receives null where it would have received the new ball.
            return null;
        }

        private static readonly string[] CheckedCode = { "B1658B85" };
    }
}
