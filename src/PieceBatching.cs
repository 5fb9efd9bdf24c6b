using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace GapCloser.Fixes {
  /// <summary>Building pieces farther than 48 m are merged, per 32 m cell of the world, into a few meshes:
  /// far fewer draw calls for everything built. Each piece gives the renderers of the level of detail the
  /// camera would pick, so the merged meshes look as the game's own would. A cell comes apart again when
  /// the camera comes within 40 m or one of its pieces changes or goes, and is rebuilt once the camera is
  /// 64 m from where it was built (at most one cell a tick). Wet, snow and ash parts, transparent
  /// materials and anything that moves, interacts, glows or animates are never merged.</summary>
  internal static class PieceBatching {
    const string Name = "PieceBatching"; // The feature's setting name
    const float CellSize = 32f; // Meters, a piece goes to the cell its position is in
    const float MergeMeters = 48f; // Merge a cell at this distance from the camera
    const float UnmergeMeters = 40f; // Take a cell apart again at this distance
    const float RefreshMeters = 64f; // Re-merge a cell this far from where its mesh was built, so its levels of detail follow the camera
    const float CooldownSeconds = 3f; // Seconds a cell waits before merging, after a piece in it is added or changes
    const int MinPieces = 8; // Merging a handful of pieces gains nothing
    const int MaxVertices = 200000; // Vertices per merged mesh (32-bit indices)
    const float ScanSeconds = 1f; // Wait between scans for pieces added or gone
    const float ReadBudgetMs = 1f; // A scan tick stops reading pieces once this much time has passed ...
    const int MinReads = 10; // ... after at least this many, so a big build spreads out and a small one stays snappy
    const int TransparentQueue = 2500; // At or above this render queue a piece is left alone: glass, fire, anything transparent
    const float StatSeconds = 60f; // Seconds between statistics lines
    static ConfigEntry<bool> _enabled;
    // The game's full piece list, no copy made
    static AccessTools.FieldRef<List<Piece>> _allPieces;
    static GameObject _root; // The meshes and their renderers live here
    static float _nextScan;
    static float _nextStat;
    static int _merges;
    static int _unmerges;
    static int _mergedPieces;
    static int _switches;
    static double _mergeMs;
    static bool _loggedMerge;
    static bool _loggedUnmerge;
    static bool _partOn = true; // The part switch: off shows the game's pieces again and hides the meshes

    sealed class Cell {
      public Vector3Int Key;
      public Bounds Bounds;
      public bool Merged;
      public Vector3 BuiltAt;
      public float NotBefore; // Cell countdown: no merging while Time.time is below this
      public readonly List<Piece> Pieces = new List<Piece>();
      public readonly List<GameObject> Batches = new List<GameObject>(); // Our mesh objects while merged
      public readonly List<Renderer> Off = new List<Renderer>(); // Renderers this cell turned off
      public readonly List<Piece> Released = new List<Piece>(); // Pieces whose renderers went into the meshes
    }

    static readonly string[] CheckedCode = {
      "F301F128"
    };

    static readonly AccessTools.FieldRef<WearNTear, GameObject> AshRoof =
      AccessTools.FieldRefAccess<WearNTear, GameObject>("m_ashroof"); // WearNTear's private ash roof part

    static readonly Dictionary<Vector3Int, Cell> Cells = new Dictionary<Vector3Int, Cell>();
    static readonly Dictionary<Piece, Cell> PieceCell = new Dictionary<Piece, Cell>(new SameObject());
    static readonly HashSet<Piece> Skipped = new HashSet<Piece>(new SameObject()); // Pieces that can't merge
    /// <summary>
    /// Reused list: cells can't be removed from the dictionary while it is enumerated.
    /// </summary>
    static readonly List<Cell> Gone = new List<Cell>();
    static readonly Stopwatch Watch = new Stopwatch();
    /// <summary>
    /// Cached so RemoveAll allocates no delegate; == null is Unity's, true for destroyed pieces.
    /// </summary>
    static readonly Predicate<Piece> IsGone = p => p == null;

    struct GroupKey : IEquatable<GroupKey> {
      public Material Material;
      public ShadowCastingMode Shadows;
      public bool Receive;
      public int Layer;
      public LightProbeUsage LightProbes;
      public ReflectionProbeUsage ReflectionProbes;
      public bool Equals(GroupKey o) {
        return ReferenceEquals(Material, o.Material) && Shadows == o.Shadows && Receive == o.Receive
            && Layer == o.Layer && LightProbes == o.LightProbes && ReflectionProbes == o.ReflectionProbes;
      }
      public override bool Equals(object obj) { return obj is GroupKey o && Equals(o); }
      public override int GetHashCode() {
        // RuntimeHelpers hash to match ReferenceEquals in Equals; shifts keep the small enum
        // fields from cancelling each other.
        return (RuntimeHelpers.GetHashCode(Material) * 397)
            ^ ((int)Shadows << 1) ^ (Receive ? 1 : 0) ^ (Layer << 8)
            ^ ((int)LightProbes << 16) ^ ((int)ReflectionProbes << 20);
      }
    }

    sealed class Group {
      public GroupKey Key;
      public readonly List<CombineInstance> Parts = new List<CombineInstance>();
      public int Vertices;
    }

    // Compared by identity: the default comparer goes through Unity's own equality on every lookup
    sealed class SameObject : IEqualityComparer<Piece> {
      public bool Equals(Piece a, Piece b) { return ReferenceEquals(a, b); }
      public int GetHashCode(Piece p) { return RuntimeHelpers.GetHashCode(p); }
    }
    sealed class SameRenderer : IEqualityComparer<Renderer> {
      public bool Equals(Renderer a, Renderer b) { return ReferenceEquals(a, b); }
      public int GetHashCode(Renderer r) { return RuntimeHelpers.GetHashCode(r); }
    }

    public static void Apply(Harmony harmony, ConfigFile config) {
      _enabled = config.Bind("3 - Fixes", Name, true, "Building pieces farther than " + MergeMeters
          + " m are drawn as a few merged meshes per area (far fewer draw calls), with the game's own level of detail.");
      if (!_enabled.Value || !Plugin.GameMatches(Name)) return;

      var allPieces = AccessTools.Field(typeof(Piece), "s_allPieces");
      var setHealth = AccessTools.Method(typeof(WearNTear), "SetHealthVisual");
      var destroyed = AccessTools.Method(typeof(Piece), "OnDestroy");
      if (allPieces == null || !allPieces.IsStatic || allPieces.FieldType != typeof(List<Piece>)
          || setHealth == null || destroyed == null) {
        Plugin.Log.LogWarning("PieceBatching: the game's piece list or piece events did not look as checked, off");
        // A null entry keeps Frame and PartAvailable off for the session.
        _enabled = null;
        return;
      }

      if (!Plugin.CodeMatches(Name, setHealth, CheckedCode)) {
        _enabled = null;
        return;
      }

      _allPieces = AccessTools.StaticFieldRefAccess<List<Piece>>(allPieces);
      harmony.Patch(setHealth,
          prefix: new HarmonyMethod(AccessTools.Method(typeof(PieceBatching), "HealthBefore")),
          postfix: new HarmonyMethod(AccessTools.Method(typeof(PieceBatching), "HealthVisual")));
      Benchmark.Start();
      harmony.Patch(destroyed, prefix: new HarmonyMethod(AccessTools.Method(typeof(PieceBatching), "PieceGone")));
      Plugin.Log.LogInfo(string.Format("{0}: on, cells of {1} m merge beyond {2} m and come apart within {3} m",
          Name, CellSize, MergeMeters, UnmergeMeters));
    }

    // SetHealthVisual switches looks (new, worn, broken); when it did, the cell is changed
    static void HealthBefore(WearNTear __instance, out int __state) { __state = Looks(__instance); }
    static void HealthVisual(WearNTear __instance, int __state) {
      if (Looks(__instance) == __state) return;
      _switches++;
      var piece = __instance.GetComponent<Piece>();
      if (piece != null) Changed(piece);
    }
    static int Looks(WearNTear wear) {
      return (wear.m_new != null && wear.m_new.activeSelf ? 1 : 0)
          + (wear.m_worn != null && wear.m_worn.activeSelf ? 2 : 0)
          + (wear.m_broken != null && wear.m_broken.activeSelf ? 4 : 0);
    }

    // The moment a piece is destroyed ; the cell goes back to the game's pieces
    static void PieceGone(Piece __instance) { Changed(__instance); }

    // A cell changed (piece repaired, damaged or gone): back to the game's pieces now, and no
    // merging for the cooldown
    static void Changed(Piece piece) {
      Cell cell;
      if (!PieceCell.TryGetValue(piece, out cell)) return;
      // The cooldown is set after coming apart, so the cell waits 3 s before merging again.
      if (cell.Merged) Unmerge(cell);
      cell.NotBefore = Time.time + CooldownSeconds;
    }

    internal static void Frame() {
      if (_enabled == null || !_enabled.Value || _allPieces == null) return;
      if (OtherMerger.On) { if (Cells.Count > 0) Reset(); return; } // The other plugin merges the pieces
      Camera cam = Utils.GetMainCamera();
      if (cam == null || Player.m_localPlayer == null) { if (Cells.Count > 0) Reset(); return; }
      // Unity's null is true once the root was destroyed with its world; the cells still point at
      // meshes that died with it.
      if (_root == null) { // The meshes are gone (a new world, a game reload)
        if (Cells.Count > 0) Reset();
        _root = new GameObject("GapCloser merged pieces");
      }
      // While off, nothing is scanned, merged or taken apart; merged cells keep their hidden
      // meshes.
      if (!_partOn) return; // Paused: the game's pieces shown, meshes hidden
      Vector3 camPos = cam.transform.position;

      if (Time.time >= _nextScan) {
        _nextScan = Time.time + ScanSeconds;
        Scan();
      }

      // Counted once a minute while there are cells
      if (Time.time >= _nextStat) {
        _nextStat = Time.time + StatSeconds;
        int merged = 0;
        int pieces = 0;
        foreach (Cell cell in Cells.Values) { pieces += cell.Pieces.Count; if (cell.Merged) merged++; }
        if (Cells.Count > 0) {
          Plugin.Log.LogInfo(string.Format("{0} {1:0} s: {2} cells ({3} merged now) with {4} pieces, {5} pieces left apart; {6} merges ({7} pieces, {8:0.0} ms each), {9} came apart, {10} looks switched",
              Name, StatSeconds, Cells.Count, merged, pieces, Skipped.Count, _merges, _mergedPieces,
              _merges > 0 ? _mergeMs / _merges : 0, _unmerges, _switches));
        }
        // Counters restart every period, also when no line was written.
        _switches = _mergedPieces = _unmerges = _merges = 0;
        _mergeMs = 0;
      }

      // Every merged cell the camera came near comes apart; of the cells to merge or rebuild, the
      // nearest one is done this tick
      Cell chosen = null;
      float best = float.MaxValue;
      foreach (Cell cell in Cells.Values) {
        // SqrDistance is zero inside the box, so a camera in the cell always makes it come apart.
        float distance = Mathf.Sqrt(cell.Bounds.SqrDistance(camPos));
        if (cell.Merged) {
          if (distance < UnmergeMeters) Unmerge(cell);
          else if (Vector3.Distance(camPos, cell.BuiltAt) > RefreshMeters && distance < best && Time.time >= cell.NotBefore) { chosen = cell; best = distance; }
        } else if (distance > MergeMeters && cell.Pieces.Count >= MinPieces && Time.time >= cell.NotBefore && distance < best) {
          chosen = cell; best = distance;
        }
      }
      // At most one cell is merged or rebuilt per tick.
      if (chosen == null) return;
      // The cell must come apart before picking again: its turned-off renderers would otherwise
      // fail the enabled checks in PickRenderers and drop out of the rebuilt mesh.
      if (chosen.Merged) Unmerge(chosen); // A rebuild
      Merge(chosen, camPos, cam);
    }

    // All pieces that can merge join a cell; the rest stay in Skipped
    static void Scan() {
      List<Piece> all = _allPieces();
      if (all == null) return;
      Watch.Restart();
      int read = 0;
      foreach (Piece piece in all) {
        if (piece == null || PieceCell.ContainsKey(piece) || Skipped.Contains(piece)) continue;
        // The count is checked before read++, so at least 10 pieces are read; then a 1 ms budget
        // applies. _nextScan = 0 resumes scanning on the next tick.
        if (read >= MinReads && Watch.Elapsed.TotalMilliseconds >= ReadBudgetMs) { _nextScan = 0; break; } // spread a big build out, pick up the rest on the next ticks
        read++;
        if (!Eligible(piece)) { Skipped.Add(piece); continue; }
        Vector3 pos = piece.transform.position;
        // Floor, not truncation, so negative coordinates get their own cells: (70, 5, -5) goes to
        // (2, 0, -1).
        var key = new Vector3Int(Mathf.FloorToInt(pos.x / CellSize), Mathf.FloorToInt(pos.y / CellSize), Mathf.FloorToInt(pos.z / CellSize));
        Cell cell;
        if (!Cells.TryGetValue(key, out cell)) {
          // Key (2, 0, -1) gives a 32 m box centered at (80, 16, -16).
          cell = new Cell { Key = key, Bounds = new Bounds((key + Vector3.one * 0.5f) * CellSize, Vector3.one * CellSize) };
          Cells[key] = cell;
        }
        // The new piece is not in the merged mesh, so the cell comes apart and is rebuilt after
        // the cooldown. Max never shortens a running cooldown.
        if (cell.Merged) Unmerge(cell);
        cell.NotBefore = Mathf.Max(cell.NotBefore, Time.time + CooldownSeconds);
        cell.Pieces.Add(piece);
        PieceCell[piece] = cell;
      }
      // Destroyed pieces leave their cells; empty cells go
      Gone.Clear();
      foreach (Cell cell in Cells.Values) {
        // The merged mesh still holds the destroyed pieces, so the cell comes apart. The null test
        // is Unity's, true for destroyed objects.
        if (cell.Pieces.RemoveAll(IsGone) > 0 && cell.Merged) Unmerge(cell);
        // A merged cell is kept even with no pieces left; dropping it would lose its meshes and
        // the renderers it turned off.
        if (cell.Pieces.Count == 0 && !cell.Merged) Gone.Add(cell);
      }
      foreach (Cell cell in Gone) Cells.Remove(cell.Key);
      // Destroyed pieces stay keys here, because the comparer goes by reference, until the map
      // outgrows the piece list: with 2000 pieces, past 9000 entries.
      if (PieceCell.Count > 4 * all.Count + 1000) {
        var missing = new List<Piece>();
        foreach (KeyValuePair<Piece, Cell> pair in PieceCell) if (pair.Key == null) missing.Add(pair.Key);
        foreach (Piece piece in missing) PieceCell.Remove(piece);
      }
      // Cleared wholesale; the pieces still there are checked again on the next scans.
      if (Skipped.Count > 50000) Skipped.Clear(); // Bulk deletions keep dead entries otherwise
    }

    // Merging is for statics: anything that moves, interacts, glows, animates or is skinned could
    // change or stop working against a mesh
    static bool Eligible(Piece piece) {
      ZNetView net = piece.GetComponent<ZNetView>();
      // PickRenderers reads WearNTear without a null check; this test is what guarantees it.
      if (net == null || !net.IsValid() || piece.GetComponent<WearNTear>() == null) return false;
      // Inactive children count too, so a hidden interactable part still keeps the piece out.
      if (piece.GetComponentInParent<Rigidbody>() != null || piece.GetComponentInChildren<Interactable>(true) != null
          || piece.GetComponentInChildren<Hoverable>(true) != null) return false;
      if (piece.GetComponentInChildren<Light>(true) != null || piece.GetComponentInChildren<ParticleSystem>(true) != null
          || piece.GetComponentInChildren<Animator>(true) != null) return false;
      if (piece.GetComponentInChildren<SkinnedMeshRenderer>(true) != null || piece.GetComponent<Door>() != null) return false;
      return true;
    }

    // Per submesh, the renderers sharing its material and drawing state (GroupKey) merge into meshes
    // of at most MaxVertices, placed at the cell's center; the renderers they replace are turned off
    static void Merge(Cell cell, Vector3 camPos, Camera cam) {
      Watch.Restart();
      var groups = new Dictionary<GroupKey, List<Group>>();
      var picked = new List<Renderer>();
      var off = new List<Renderer>();
      // Vertices are stored relative to the cell center, where the batch is placed, so their
      // coordinates stay within about the cell's size.
      Matrix4x4 toCell = Matrix4x4.Translate(-cell.Bounds.center);
      float tanHalf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
      int pieces = 0;
      foreach (Piece piece in cell.Pieces) {
        if (piece == null) continue;
        // Marked before picking and taken back when the piece gives nothing, so only released
        // pieces stay marked.
        OcclusionCulling.SetBatched(piece, true);
        picked.Clear();
        if (!PickRenderers(piece, camPos, tanHalf, picked, off)) {
          OcclusionCulling.SetBatched(piece, false);
          continue;
        }
        cell.Released.Add(piece);
        pieces++;
        foreach (Renderer renderer in picked) {
          Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
          Material[] materials = renderer.sharedMaterials;
          var key = new GroupKey {
            Shadows = renderer.shadowCastingMode, Receive = renderer.receiveShadows, Layer = renderer.gameObject.layer,
            LightProbes = renderer.lightProbeUsage, ReflectionProbes = renderer.reflectionProbeUsage
          };
          // The world matrix taken now is baked into the mesh; a piece moving later would not be
          // followed, which is why Eligible keeps movers out.
          Matrix4x4 transform = toCell * renderer.localToWorldMatrix;
          for (int sub = 0; sub < mesh.subMeshCount; sub++) {
            // materials[sub] exists: Mergeable required one material per submesh for every picked
            // renderer.
            key.Material = materials[sub];
            List<Group> list;
            if (!groups.TryGetValue(key, out list)) {
              list = new List<Group>();
              groups[key] = list;
            }
            int vertices = mesh.vertexCount;
            Group group = list.Count > 0 ? list[list.Count - 1] : null;
            // Only a list's last group is filled: 150000 plus a 60000-vertex mesh goes past 200000
            // and starts a new group. A single mesh over the limit still gets one group.
            if (group == null || group.Vertices + vertices > MaxVertices) {
              group = new Group { Key = key };
              list.Add(group);
            }
            group.Parts.Add(new CombineInstance { mesh = mesh, subMeshIndex = sub, transform = transform });
            group.Vertices += vertices;
          }
        }
      }

      int meshes = 0;
      int vertexCount = 0;
      foreach (List<Group> list in groups.Values) {
        foreach (Group group in list) {
          // 32-bit indices, since a group can hold well over 65535 vertices.
          var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
          mesh.name = "GapCloser merged pieces";
          // All parts go into one submesh with their matrices applied; no lightmap data.
          mesh.CombineMeshes(group.Parts.ToArray(), true, true, false);
          mesh.RecalculateBounds();
          // Frees the CPU copy; the merged mesh is never combined again.
          mesh.UploadMeshData(true);
          var batch = new GameObject("GapCloser merged " + cell.Key + " " + group.Key.Material.name);
          batch.layer = group.Key.Layer;
          batch.transform.SetParent(_root.transform, false);
          batch.transform.position = cell.Bounds.center;
          batch.AddComponent<MeshFilter>().sharedMesh = mesh;
          var meshRenderer = batch.AddComponent<MeshRenderer>();
          meshRenderer.sharedMaterial = group.Key.Material;
          meshRenderer.shadowCastingMode = group.Key.Shadows;
          meshRenderer.receiveShadows = group.Key.Receive;
          meshRenderer.lightProbeUsage = group.Key.LightProbes;
          meshRenderer.reflectionProbeUsage = group.Key.ReflectionProbes;
          cell.Batches.Add(batch);
          OcclusionCulling.AddBatch(meshRenderer);
          meshes++;
          vertexCount += group.Vertices;
        }
      }

      // Turned off only after the meshes exist, and only renderers still on are recorded, so
      // Unmerge turns back on just what this cell turned off.
      foreach (Renderer renderer in off) {
        if (renderer != null && renderer.enabled) {
          renderer.enabled = false;
          cell.Off.Add(renderer);
        }
      }
      cell.Merged = true;
      cell.BuiltAt = camPos;
      _merges++;
      _mergedPieces += pieces;
      _mergeMs += Watch.Elapsed.TotalMilliseconds;
      if (_loggedMerge) return;
      _loggedMerge = true;
      Plugin.Log.LogInfo(string.Format("{0}: first cell merged at {1}: {2} pieces, {3} renderers into {4} meshes of {5} vertices in {6:0.0} ms, first time this session",
          Name, cell.Bounds.center, pieces, cell.Off.Count, meshes, vertexCount, Watch.Elapsed.TotalMilliseconds));
    }

    // A piece's renderers for the merge: of each LOD group, the level the camera would pick (all of it
    // mergeable or none), then the plain mesh renderers; wet, snow and ash parts stay the game's
    static bool PickRenderers(Piece piece, Vector3 camPos, float tanHalf, List<Renderer> picked, List<Renderer> off) {
      WearNTear wear = piece.GetComponent<WearNTear>();
      var apart = new List<Transform>();
      bool Apart(Transform t) {
        foreach (Transform kept in apart) {
          if (t == kept || t.IsChildOf(kept)) return true;
        }
        return false;
      }
      if (wear.m_wet != null) apart.Add(wear.m_wet.transform);
      if (wear.m_snow != null) apart.Add(wear.m_snow.transform);
      if (wear.m_snowWorn != null) apart.Add(wear.m_snowWorn.transform);
      if (wear.m_snowBroken != null) apart.Add(wear.m_snowBroken.transform);
      GameObject ashRoof = AshRoof(wear);
      if (ashRoof != null) apart.Add(ashRoof.transform);

      var inLods = new HashSet<Renderer>(new SameRenderer());
      // Every LOD renderer is collected before the skip, so renderers of a disabled or apart LOD
      // group are never taken again below as plain mesh renderers.
      foreach (LODGroup lodGroup in piece.GetComponentsInChildren<LODGroup>(false)) {
        LOD[] lods = lodGroup.GetLODs();
        foreach (LOD lod in lods) {
          foreach (Renderer renderer in lod.renderers) if (renderer != null) inLods.Add(renderer);
        }
        if (!lodGroup.enabled || Apart(lodGroup.transform)) continue;
        Transform t = lodGroup.transform;
        Vector3 scale = t.lossyScale;
        float size = lodGroup.size * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        float distance = Vector3.Distance(camPos, t.TransformPoint(lodGroup.localReferencePoint));
        // Relative screen height as the LOD group computes it: a 4 m group 100 m away with a 60°
        // field of view gives 4 / (2 × 0.577 × 100) ≈ 0.035 at bias 1, so a 0.05 level is passed
        // over and a 0.02 level taken. The 0.01 floor keeps the distance above zero.
        float height = size / (2f * tanHalf * Mathf.Max(distance, 0.01f)) * QualitySettings.lodBias;
        int level = -1;
        for (int i = 0; i < lods.Length; i++) {
          if (height >= lods[i].screenRelativeTransitionHeight) { level = i; break; }
        }
        // No level matches: the group is culled at this distance, so nothing is picked and its
        // renderers stay the game's.
        if (level < 0) continue;
        // All or none: a level with one renderer that can't merge stays wholly the game's, so no
        // level is drawn half merged.
        bool all = true;
        foreach (Renderer renderer in lods[level].renderers) {
          if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && !Mergeable(renderer)) all = false;
        }
        if (!all) continue;
        foreach (Renderer renderer in lods[level].renderers) {
          if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy) picked.Add(renderer);
        }
        // Every level's renderers go off, not only the picked one, so the LOD group can't show
        // another level on top of the merged mesh.
        foreach (LOD lod in lods) {
          foreach (Renderer renderer in lod.renderers) if (renderer != null) off.Add(renderer);
        }
      }

      foreach (MeshRenderer renderer in piece.GetComponentsInChildren<MeshRenderer>(false)) {
        if (!inLods.Contains(renderer) && renderer.enabled && !Apart(renderer.transform) && Mergeable(renderer)) {
          picked.Add(renderer);
          off.Add(renderer);
        }
      }
      return picked.Count > 0;
    }

    // A plain mesh renderer with a readable mesh, one opaque material per submesh and no property block
    static bool Mergeable(Renderer renderer) {
      // Per-renderer property overrides would be lost on the one merged renderer.
      if (!(renderer is MeshRenderer) || renderer.HasPropertyBlock()) return false;
      MeshFilter filter = renderer.GetComponent<MeshFilter>();
      Mesh mesh = filter != null ? filter.sharedMesh : null;
      // CombineMeshes needs the mesh's data readable on the CPU.
      if (mesh == null || !mesh.isReadable) return false;
      Material[] materials = renderer.sharedMaterials;
      if (materials.Length != mesh.subMeshCount) return false;
      foreach (Material material in materials) {
        if (material == null || material.renderQueue >= TransparentQueue) return false;
      }
      return true;
    }

    static void Unmerge(Cell cell) {
      foreach (GameObject batch in cell.Batches) {
        if (batch == null) continue;
        OcclusionCulling.RemoveBatch(batch.GetComponent<MeshRenderer>());
        MeshFilter filter = batch.GetComponent<MeshFilter>();
        // Meshes made at runtime are not freed with their GameObject, so each is destroyed itself.
        if (filter != null && filter.sharedMesh != null) Object.Destroy(filter.sharedMesh);
        Object.Destroy(batch);
      }
      foreach (Renderer renderer in cell.Off) {
        if (renderer != null && !renderer.enabled) renderer.enabled = true;
      }
      foreach (Piece piece in cell.Released) {
        if (piece != null) OcclusionCulling.SetBatched(piece, false);
      }
      cell.Batches.Clear();
      cell.Off.Clear();
      cell.Released.Clear();
      cell.Merged = false;
      _unmerges++;
      if (_loggedUnmerge) return;
      _loggedUnmerge = true;
      Plugin.Log.LogInfo(string.Format("{0}: a cell came apart at {1} (camera near, a change or a piece gone), first time this session",
          Name, cell.Bounds.center));
    }

    internal static bool PartAvailable {
      get {
        if (_enabled == null || !_enabled.Value || _root == null) return false;
        foreach (Cell cell in Cells.Values) if (cell.Merged) return true;
        return false;
      }
    }

    internal static bool PartOn { get { return _partOn; } }

    /// <summary>
    /// A no-op when unchanged, so the view is not switched twice.
    /// </summary>
    internal static void SetPart(bool on) {
      if (_partOn == on) return;
      _partOn = on;
      MergedView(on);
    }

    // Shows the merged meshes (true) or the game's pieces (false) for every merged cell
    static void MergedView(bool merged) {
      foreach (Cell cell in Cells.Values) {
        if (!cell.Merged) continue;
        if (merged) {
          foreach (Piece piece in cell.Released) if (piece != null) OcclusionCulling.SetBatched(piece, true);
          foreach (Renderer renderer in cell.Off) if (renderer != null && renderer.enabled) renderer.enabled = false;
          foreach (GameObject batch in cell.Batches) if (batch != null) batch.SetActive(true);
          continue;
        }
        foreach (GameObject batch in cell.Batches) if (batch != null) batch.SetActive(false);
        foreach (Renderer renderer in cell.Off) if (renderer != null && !renderer.enabled) renderer.enabled = true;
        foreach (Piece piece in cell.Released) if (piece != null) OcclusionCulling.SetBatched(piece, false);
      }
    }

    static void Reset() {
      // Coming apart first turns the game's renderers back on before the cells that know them are
      // dropped.
      foreach (Cell cell in Cells.Values) if (cell.Merged) Unmerge(cell);
      Cells.Clear();
      PieceCell.Clear();
      Skipped.Clear();
      if (_root != null) Object.Destroy(_root);
      _root = null;
    }
  }
}
