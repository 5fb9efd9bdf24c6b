// Stand-in for the mod ValheimCommunityPatch 0.39.0 (not the mod itself): its spawn queue in place of the game's near
// object loop and its building merger. Written from GapCloser's code and comments: the types and members GapCloser
// looks up by name, with the shapes it checks, doing that work.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimCommunityPatch
{
    [BepInPlugin("MidnightsFX.ValheimCommunityPatch", "ValheimCommunityPatch", "0.39.0")]
    public class ValheimCommunityPatchPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> BuildingRenderBatching;
        public static ConfigEntry<bool> SpawnQueue;

        private void Awake()
        {
            BuildingRenderBatching = Config.Bind("Client config", "Building Render Batching", false, "Merges building pieces into shared meshes.");
            SpawnQueue = Config.Bind("Client config", "Spawn Queue", true, "Makes near objects from a queue kept between frames.");
            new Harmony("MidnightsFX.ValheimCommunityPatch").Patch(AccessTools.Method(typeof(ZNetScene), "CreateObjectsSorted"),
                prefix: new HarmonyMethod(typeof(Patches.Performance.SpawnQueueCachePatch), nameof(Patches.Performance.SpawnQueueCachePatch.CreateObjectsSortedPrefix)));
        }
    }

    public class PieceEntry
    {
        public WearNTear W;
    }

    public class PieceCell
    {
        public List<PieceEntry> Pieces = new List<PieceEntry>();
    }

    public class PieceMerge
    {
        private GameObject _root;
        public int Snapshots;

        // Reads a cell's pieces: their renderers go into one mesh under the merger's root.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Snapshot(PieceCell cell)
        {
            if (_root == null) _root = new GameObject("ValheimCommunityPatch merged");
            var merged = new GameObject("cell");
            merged.transform.SetParent(_root.transform);
            var mesh = new Mesh();
            var parts = cell.Pieces.Where(p => p.W != null).SelectMany(p => p.W.GetComponentsInChildren<MeshFilter>())
                .Where(f => f.GetComponent<MeshRenderer>() is MeshRenderer r && r.enabled && f.sharedMesh != null)
                .Select(f => new CombineInstance { mesh = f.sharedMesh, transform = f.transform.localToWorldMatrix }).ToArray();
            mesh.CombineMeshes(parts);
            merged.AddComponent<MeshFilter>().sharedMesh = mesh;
            merged.AddComponent<MeshRenderer>();
            Snapshots++;
        }
    }
}

namespace ValheimCommunityPatch.Patches.Performance
{
    public static class SpawnQueueCachePatch
    {
        private static readonly Queue<ZDO> Queue = new Queue<ZDO>();
        private static readonly HashSet<ZDO> Queued = new HashSet<ZDO>();
        public static int Made;

        private sealed class Nearest : IComparer<ZDO>
        {
            private readonly Vector3 _center;
            public Nearest(Vector3 center) { _center = center; }
            public int Compare(ZDO a, ZDO b) => Utils.DistanceXZ(a.m_position, _center).CompareTo(Utils.DistanceXZ(b.m_position, _center));
        }

        // Replaces the game's near object loop: the objects wait in a queue kept between frames, nearest first,
        // and are made while the frame's count is below the limit.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CreateObjectsSortedPrefix(ZNetScene __instance, List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
        {
            if (!ValheimCommunityPatchPlugin.SpawnQueue.Value) return true;
            Vector3 center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            List<ZDO> fresh = new List<ZDO>();
            foreach (ZDO zdo in currentNearObjects)
                if (!Queued.Contains(zdo) && !__instance.HaveInstance(zdo)) fresh.Add(zdo);
            fresh.Sort(new Nearest(center));
            foreach (ZDO zdo in fresh) { Queue.Enqueue(zdo); Queued.Add(zdo); }
            int start = created;
            ZDO next = null;
            int limit = maxCreatedPerFrame;
            while (Queue.Count > 0 && created < limit)
            {
                next = Queue.Dequeue();
                Queued.Remove(next);
                if (__instance.HaveInstance(next)) continue;
                __instance.Create(next);
                created++;
            }
            Made += created - start;
            return false;
        }
    }
}
