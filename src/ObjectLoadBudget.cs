using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;

namespace GapCloser.Fixes
{
    // Outside the loading screen the near phase (CreateObjectsSorted, or ValheimCommunityPatch's
    // spawn queue in its place) and the far phase (CreateDistantObjects) each create objects until
    // their own limit is reached, which can freeze a frame where many structures stand close together.
    //
    // Budget Milliseconds lowers each phase's limit once the frame's object creation has taken that
    // long, after at least a couple of objects, so the rest appear over the next frames in the game's
    // own order. The loading screen is never cut. 0 leaves the game's own way.
    internal static class ObjectLoadBudget
    {
        private const string Name = nameof(ObjectLoadBudget);
        private const int MinPerFrame = 2;

        internal const string QueueGuid = "MidnightsFX.ValheimCommunityPatch";
        private const string QueueType = "ValheimCommunityPatch.Patches.Performance.SpawnQueueCachePatch";
        private const string QueueMethod = "CreateObjectsSortedPrefix";
        private static readonly string[] QueueVersions = { "0.36.1", "0.37.0", "0.38.0", "0.39.0" };

        private static ConfigEntry<float> _budgetMs;
        private static readonly Stopwatch Watch = new Stopwatch();
        private static Func<ZNetScene, bool> _inLoadingScreen;
        private static bool _loading;
        private static bool _patched;
        private static bool _queuePatched;
        private static bool _loggedCut;
        private static bool _loggedQueueCut;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            _budgetMs = config.Bind("3 - Fixes", "ObjectLoadBudgetMs", 4f,
                "Milliseconds a frame for making the objects near you outside loading screens, nearest first, so big bases load without frozen frames. 0 is the game's own way.");
            if (_budgetMs.Value <= 0f
                || !Plugin.GameMatches(Name))
                return;

            MethodInfo createObjects = AccessTools.Method(typeof(ZNetScene), "CreateObjects");
            MethodInfo createSorted = AccessTools.Method(typeof(ZNetScene), "CreateObjectsSorted");
            MethodInfo createDistant = AccessTools.Method(typeof(ZNetScene), "CreateDistantObjects");
            MethodInfo inLoading = AccessTools.Method(typeof(ZNetScene), "InLoadingScreen");
            if (createObjects == null || createSorted == null || createDistant == null || inLoading == null)
            {
                Plugin.Log.LogWarning($"{Name}: the game's object creation did not look as checked, off");
                return;
            }
            _inLoadingScreen = AccessTools.MethodDelegate<Func<ZNetScene, bool>>(inLoading, null, true);

            // Transpilers run inside harmony.Patch and set _patched to false on a mismatch, so it
            // is set before the calls and read after both.
            _patched = true;
            harmony.Patch(createSorted, transpiler: new HarmonyMethod(AccessTools.Method(typeof(ObjectLoadBudget), nameof(SortedTranspiler))));
            harmony.Patch(createDistant, transpiler: new HarmonyMethod(AccessTools.Method(typeof(ObjectLoadBudget), nameof(DistantTranspiler))));
            if (!_patched)
                return; // a loop did not look as checked; without Begin the budget is never spent
            harmony.Patch(createObjects,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ObjectLoadBudget), nameof(Begin))));
            Plugin.Log.LogInfo($"{Name}: on, {_budgetMs.Value:0.#} ms a frame outside the loading screen");

            ApplyQueue(harmony);
        }

        private static void ApplyQueue(Harmony harmony)
        {
            if (!Plugin.TargetMatches($"{Name} spawn queue", QueueGuid, QueueVersions))
                return;
            Type queue = AccessTools.TypeByName(QueueType);
            MethodInfo createSorted = queue != null ? AccessTools.Method(queue, QueueMethod) : null;
            if (createSorted == null)
            {
                Plugin.Log.LogWarning($"{Name}: ValheimCommunityPatch's spawn queue ({QueueType}.{QueueMethod}) not found, near objects there keep its own pace");
                return;
            }
            // Set before Patch for the same reason: QueueTranspiler clears it when the shape
            // differs.
            _queuePatched = true;
            harmony.Patch(createSorted,
                transpiler: new HarmonyMethod(AccessTools.Method(typeof(ObjectLoadBudget), nameof(QueueTranspiler))));
            if (_queuePatched)
                Plugin.Log.LogInfo($"{Name}: also on ValheimCommunityPatch's spawn queue (it replaces the game's near object loop)");
        }

        private static void Begin(ZNetScene __instance)
        {
            // The loading state is read once per CreateObjects call and holds for both phases of
            // that frame.
            _loading = _inLoadingScreen(__instance);
            Watch.Restart();
        }

        internal static int LimitBelow(int limit, int created)
        {
            if (!Spent(created))
                return limit;
            // The loop runs while counter < limit. With 5 created the new limit is 5, and 5 < 5
            // ends the loop before a sixth object.
            return created; // counter == limit fails the game's own condition at once
        }

        internal static int LimitAtMost(int limit, int created)
        {
            if (!Spent(created))
                return limit;
            // The loop runs while counter <= limit. With 5 created the new limit is 4, and 5 <= 4
            // ends the loop.
            return created - 1; // counter > limit fails it
        }

        internal static int LimitBelowQueue(int limit, int created)
        {
            if (!Spent(created))
                return limit;
            if (!_loggedQueueCut)
            {
                _loggedQueueCut = true;
                Plugin.Log.LogInfo($"{Name}: ValheimCommunityPatch's spawn queue stopped after {created} objects and {Watch.Elapsed.TotalMilliseconds:0.0} ms, the rest follow in the next frames, first time this session");
            }
            return created; // counter == limit fails the queue's condition at once
        }

        private static bool Spent(int created)
        {
            // At least MinPerFrame objects come each frame, so loading moves on even when one
            // object alone takes longer than the budget. The watch runs from Begin, so time spent
            // in an earlier phase of the same CreateObjects call counts against a later one.
            if (_loading || created < MinPerFrame || Watch.Elapsed.TotalMilliseconds < _budgetMs.Value)
                return false;
            if (!_loggedCut)
            {
                _loggedCut = true;
                Plugin.Log.LogInfo($"{Name}: a frame's object creating stopped after {created} objects and {Watch.Elapsed.TotalMilliseconds:0.0} ms, the rest follow in the next frames, first time this session");
            }
            return true;
        }

        // The near loop's condition reads the created count through argument 3 and compares it
        // with the limit in local 1: Ldarg_3; Ldind_I4; Ldloc_1; Blt.
        private static IEnumerable<CodeInstruction> SortedTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return Insert(instructions, OpCodes.Ldloc_1, nameof(LimitBelow), 1,
                "CreateObjectsSorted", ref _patched);
        }

        // The far phase's two loop conditions compare the created count with the limit in
        // argument 2: Ldarg_3; Ldind_I4; Ldarg_2; Ble.
        private static IEnumerable<CodeInstruction> DistantTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return Insert(instructions, OpCodes.Ldarg_2, nameof(LimitAtMost), 2,
                "CreateDistantObjects", ref _patched);
        }

        // The queue's condition compares the created count with a limit in a local:
        // Ldarg_3; Ldind_I4; Ldloc_S; Blt. Away from this shape it is left as it is.
        private static IEnumerable<CodeInstruction> QueueTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return Insert(instructions, OpCodes.Ldloc_S, nameof(LimitBelowQueue), 1,
                "ValheimCommunityPatch's spawn queue", ref _queuePatched);
        }

        private static IEnumerable<CodeInstruction> Insert(IEnumerable<CodeInstruction> instructions, OpCode limitLoad, string helper, int expected, string where, ref bool patched)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            List<int> inserts = new List<int>();
            // i starts at 2 and stops one before the end so that i - 2 and i + 1 are always in
            // range.
            for (int i = 2; i < code.Count - 1; ++i)
            {
                if (code[i - 2].opcode != OpCodes.Ldarg_3
                    || code[i - 1].opcode != OpCodes.Ldind_I4
                    || code[i].opcode != limitLoad)
                    continue;
                if (code[i + 1].opcode != OpCodes.Blt_S && code[i + 1].opcode != OpCodes.Blt
                    && code[i + 1].opcode != OpCodes.Ble_S && code[i + 1].opcode != OpCodes.Ble)
                    continue; // short or long branches, other patches may widen jumps
                inserts.Add(i);
            }
            // Only an exact count is patched. More or fewer matches mean the method looks
            // different, and the whole method is left as it is.
            if (inserts.Count != expected)
            {
                Plugin.Log.LogWarning($"{Name}: {where} has {inserts.Count} limit checks where {expected} were checked, left as it is");
                patched = false;
                return code;
            }

            MethodInfo helperMethod = AccessTools.Method(typeof(ObjectLoadBudget), helper);
            for (int i = inserts.Count - 1; i >= 0; --i) // from the end, earlier indices stay valid
                code.InsertRange(inserts[i] + 1, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_3),
                    new CodeInstruction(OpCodes.Ldind_I4),
                    new CodeInstruction(OpCodes.Call, helperMethod)
                });
            return code;
        }
    }
}
