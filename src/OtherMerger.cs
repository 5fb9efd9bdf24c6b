/*
 * Detects ValheimCommunityPatch through the BepInEx chainloader and reads its batching setting. It
 * then checks the shape of the merger's types by reflection and, if the snapshot method's code
 * matches a checked digest, installs a Harmony prefix on it. Look runs from Apply and again lazily
 * from On until the plugin instance and the Harmony object exist. On reports the setting and logs
 * each change, and PiecesOff tells culling to keep off pieces while batching is on without a hook.
 * BeforeSnapshot records the merger instance, from which AddMeshes later reads the root object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GapCloser.Fixes
{
    // ValheimCommunityPatch's Building Render Batching merges building pieces into its own
    // meshes. While that setting is on, PieceBatching stands down. OcclusionCulling either
    // leaves the pieces alone or, if the merger's snapshot method could be checked and
    // hooked, puts hidden pieces back before each snapshot and tests the merged meshes
    // like pieces.
    internal static class OtherMerger
    {
        private const string Name = "OtherMerger";
        internal const string Guid = "MidnightsFX.ValheimCommunityPatch";
        private const string Section = "Client config";
        private const string Key = "Building Render Batching";
        private const string MergeType = "ValheimCommunityPatch.PieceMerge";
        private const string CellType = "ValheimCommunityPatch.PieceCell";
        private const string EntryType = "ValheimCommunityPatch.PieceEntry";

        // Digests of the snapshot method's code that have been checked.
        private static readonly string[] CheckedCode = { "FDF90FF9" };

        private static Harmony _harmony;
        /// <summary>
        /// _was holds the last reported state, so On logs once per change. _blind means the setting
        /// is missing. _hooked means the prefix is installed and has not backed off. The two logged
        /// flags limit those messages to the first time.
        /// </summary>
        private static bool _looked, _was, _hooked, _blind, _loggedRestore, _loggedMeshes;
        private static ConfigEntry<bool> _setting;
        private static FieldInfo _pieces, _wear, _rootField;
        private static object _merge;
        private static GameObject _root;

        public static void Apply(Harmony harmony, ConfigFile config)
        {
            // Stored before Look runs, because Look returns early without marking itself done
            // while _harmony is null.
            _harmony = harmony;
            Look();
        }

        internal static bool On
        {
            get
            {
                // Look is retried here until it marks itself done.
                if (!_looked) Look();
                // A missing setting counts as on, so PieceBatching stays down whenever the setting
                // cannot be read.
                bool now = _blind || (_setting != null && _setting.Value);
                if (now != _was)
                {
                    _was = now;
                    Plugin.Log.LogInfo(Name + ": ValheimCommunityPatch's '" + Key + "' is " + (now ? "on" : "off") +
                        " at " + DateTime.Now.ToString("HH:mm:ss") + ", PieceBatching " + (now ? "stands down" : "works again") +
                        ", OcclusionCulling " + (!now ? "works on its own" : _hooked ? "hides beside it" : "leaves the pieces alone"));
                }
                return now;
            }
        }

        /// <summary>
        /// True while batching is on but no hook exists, in which case culling must leave pieces as
        /// they are.
        /// </summary>
        internal static bool PiecesOff { get { return On && !_hooked; } }

        private static void Look()
        {
            PluginInfo info;
            // Without the plugin, Look is done and nothing is set, so On stays false.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out info)) { _looked = true; return; }
            // _looked stays false here, so a later read of On calls Look again.
            if (info.Instance == null || _harmony == null) return; // wait for everything to load
            _looked = true;
            Assembly lib = info.Instance.GetType().Assembly;
            Type merge = lib.GetType(MergeType);
            // Without the merger type, Look is done with no setting read, so On stays false.
            if (merge == null) return; // no building merger
            if (!info.Instance.Config.TryGetEntry(new ConfigDefinition(Section, Key), out _setting) || _setting == null)
            {
                _blind = true;
                Plugin.Log.LogWarning(Name + ": ValheimCommunityPatch " + info.Metadata.Version +
                    " has a building merger but no '" + Key + "' setting, PieceBatching stands down and OcclusionCulling leaves the pieces alone");
                return;
            }
            Type cell = lib.GetType(CellType), entry = lib.GetType(EntryType);
            MethodInfo snapshot = AccessTools.Method(merge, "Snapshot");
            _pieces = cell != null ? AccessTools.Field(cell, "Pieces") : null;
            _wear = entry != null ? AccessTools.Field(entry, "W") : null;
            _rootField = AccessTools.Field(merge, "_root");
            // The hook needs an instance Snapshot that takes exactly one PieceCell, an enumerable
            // Pieces, a W of type WearNTear and a _root of type GameObject. Any mismatch leaves
            // _hooked false, so PiecesOff is true whenever the setting is on.
            if (snapshot == null || snapshot.IsStatic || snapshot.GetParameters().Length != 1 ||
                snapshot.GetParameters()[0].ParameterType != cell ||
                _pieces == null || !typeof(System.Collections.IEnumerable).IsAssignableFrom(_pieces.FieldType) ||
                _wear == null || _wear.FieldType != typeof(WearNTear) ||
                _rootField == null || _rootField.FieldType != typeof(GameObject))
            {
                Plugin.Log.LogWarning(Name + ": ValheimCommunityPatch " + info.Metadata.Version +
                    "'s merger does not look as checked, OcclusionCulling leaves the pieces alone while '" + Key + "' is on");
                return;
            }
            if (Plugin.CodeMatches(Name, snapshot, CheckedCode))
            {
                _harmony.Patch(snapshot, prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(OtherMerger), nameof(BeforeSnapshot))));
                _hooked = true;
                Plugin.Log.LogInfo(Name + ": on for ValheimCommunityPatch " + info.Metadata.Version +
                    ", pieces get their own renderer settings back before it reads a cell, its merged meshes are tested like pieces");
            }
        }

        // Before the merger reads a cell, every hidden piece of that cell gets its renderer
        // settings back. Without a cell or its piece list, every hidden piece is put back.
        private static void BeforeSnapshot(object __instance, object __0)
        {
            try
            {
                // Kept for AddMeshes, which needs a merger instance to read _root from. __0 is the
                // snapshot's cell argument.
                _merge = __instance;
                int restored = 0;
                // A null cell, or a Pieces value that is not enumerable, falls through to
                // RestoreAll.
                var pieces = __0 != null ? _pieces.GetValue(__0) as System.Collections.IEnumerable : null;
                if (pieces != null)
                    foreach (object entry in pieces)
                    {
                        var wear = entry != null ? _wear.GetValue(entry) as WearNTear : null;
                        // Only pieces for which Restore reports true are counted.
                        if (wear != null && OcclusionCulling.Restore(wear.GetComponent<Piece>())) restored++;
                    }
                else restored = OcclusionCulling.RestoreAll();
                // This logs once per session, and only after a snapshot that actually restored
                // something.
                if (_loggedRestore || restored == 0) return;
                _loggedRestore = true;
                Plugin.Log.LogInfo(Name + ": " + restored + " hidden pieces got their renderer settings back before ValheimCommunityPatch read their cell, first time this session");
            }
            catch (Exception ex)
            {
                // Back off for good and put back what was hidden.
                _hooked = false;
                // With _hooked now false, PiecesOff turns true and AddMeshes stops adding meshes.
                OcclusionCulling.RestoreAll();
                Plugin.Log.LogWarning(Name + ": putting pieces back failed (" + ex.GetType().Name + ": " + ex.Message + "), OcclusionCulling leaves the pieces alone while '" + Key + "' is on");
            }
        }

        // Hands the merger's active mesh renderers under its root object to OcclusionCulling
        // to be tested like pieces.
        internal static void AddMeshes()
        {
            // Nothing is added unless the prefix is active and the setting is on.
            if (!_hooked || !On) return;
            // The root is cached after the first lookup. If it is destroyed, Unity's null
            // comparison makes it null again, so it is read anew. _merge stays null until a
            // snapshot has run.
            if (_root == null)
            {
                if (_merge == null) return;
                _root = _rootField.GetValue(_merge) as GameObject;
                if (_root == null) return;
            }
            // Passing false skips inactive renderers. The shared list is filled here and cleared
            // below, so it keeps no renderers between calls.
            _root.GetComponentsInChildren(false, Found);
            int added = 0;
            foreach (MeshRenderer m in Found)
                if (OcclusionCulling.AddBatch(m)) added++;
            Found.Clear();
            if (_loggedMeshes || added == 0) return;
            _loggedMeshes = true;
            Plugin.Log.LogInfo(Name + ": " + added + " merged meshes of ValheimCommunityPatch are tested like pieces now, first time this session");
        }

        /// <summary>
        /// Shared by every AddMeshes call, so the list is not reallocated each time.
        /// </summary>
        private static readonly List<MeshRenderer> Found = new List<MeshRenderer>();
    }
}
