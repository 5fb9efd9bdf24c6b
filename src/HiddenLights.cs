/*
 * Darkens the lights, flickers and flame particles of building pieces while a GPU occlusion test
 * finds all of their light volume hidden, and restores them once it does not. Once a second, Frame
 * rebuilds the list of lit pieces and uploads two bounds vectors per piece. Record adds the test
 * to OcclusionCulling's command buffer, and Arrived applies the asynchronous readback. Entries,
 * the bounds buffer and the result indices share one order, and _listVersion lets Arrived drop
 * results taken before the latest rebuild. A piece goes dark only after HideAfter hidden results
 * in a row from an unmoved camera, and any visible result shows it again.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GapCloser.Fixes;

// Lights of building pieces whose whole light volume the walls hide, out until they can be seen.
internal static class HiddenLights
{
  internal static bool PartOn => _partOn;
  internal static bool PartAvailable =>
    _enabled != null && _enabled.Value && OcclusionCulling.CameraPartAvailable;

  /// <summary>
  /// Turning the part off restores every darkened piece at once instead of waiting for Frame.
  /// </summary>
  internal static void SetPart(bool on)
  {
    _partOn = on;
    if (!on && HiddenCount > 0)
      ShowAll();
  }

  private const string Name = "HiddenLights";
  private const float Margin = 0.5f;
  private const float MarginScale = 0.02f;
  private const int HideAfter = 3;
  /// <summary>
  /// Results older than MaxResultAge frames are dropped entirely; StaleMeters and StaleDegrees only
  /// keep a result from hiding anything, as Arrived shows.
  /// </summary>
  private const int MaxResultAge = 8;
  private const float StaleMeters = 0.75f;
  private const float StaleDegrees = 8f;
  private const float ListSeconds = 1f;

  private static readonly AccessTools.FieldRef<LightLod, float> BaseRange =
    AccessTools.FieldRefAccess<LightLod, float>("m_baseRange");

  private static ConfigEntry<bool> _enabled;
  private static ComputeBuffer _bounds;
  private static ComputeBuffer _result;
  private static ComputeBuffer _rect;
  private static int _count;
  private static int _listVersion;
  private static int _sentList;
  private static int _sentFrame;
  private static float _nextList;
  /// <summary>
  /// Allows one test in flight; Arrived clears it when the readback comes back, with or without an
  /// error.
  /// </summary>
  private static bool _pending;
  private static bool _loggedStart;
  private static bool _loggedHide;
  private static Vector3 _sentPos;
  private static Quaternion _sentRot;
  private static bool _partOn = true;

  /// <summary>
  /// Number of darkened pieces; Frame and SetPart call ShowAll only while it is above zero.
  /// </summary>
  public static int HiddenCount;

  public static void Apply(Harmony harmony, ConfigFile config)
  {
    _enabled = config.Bind("3 - Fixes", Name, true,
      "With OcclusionCulling On: lights of buildings whose whole light the walls hide " +
      "go dark until they can be seen.");
    if (!_enabled.Value)
      return;

    Plugin.Log.LogInfo(
      $"{Name}: on, works while OcclusionCulling hides (margin {Margin} m plus {MarginScale:P0} " +
      $"of the distance, after {HideAfter} hidden results in a row)");
  }

  internal static void Frame()
  {
    if (_enabled == null || !_enabled.Value)
      return;

    // While culling is not hiding or the part is off, everything is shown and the list is not
    // rebuilt.
    if (!OcclusionCulling.HidingNow || !_partOn)
    {
      if (HiddenCount > 0)
        ShowAll();
      return;
    }

    // Keeps lights of hidden pieces off if something re-enabled them.
    foreach (var entry in Entries)
    {
      // Only lights this class turned off are forced off again; flickers, particles and renderers
      // are not rechecked here.
      if (!entry.Hidden)
        continue;
      foreach (var light in entry.OffLights)
      {
        if (light != null && light.enabled)
          light.enabled = false;
      }
    }

    // The list is rebuilt at most once per ListSeconds, and only while hiding is active.
    if (Time.time < _nextList)
      return;
    _nextList = Time.time + ListSeconds;

    RebuildList();
  }

  private static void RebuildList()
  {
    // Bumping the version makes Arrived ignore a readback sent for the previous list, whose
    // indices may now point at other pieces.
    _listVersion++;

    foreach (var light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
    {
      if (light.type != LightType.Point && light.type != LightType.Spot)
        continue;

      var piece = light.GetComponentInParent<Piece>();
      // A piece already cached keeps the entry, bounds and component arrays read when it was first
      // seen.
      if (piece == null || Cache.ContainsKey(piece))
        continue;

      var entry = Read(piece);
      if (entry != null)
        Cache[piece] = entry;
    }

    Entries.Clear();
    BoundsData.Clear();
    Stale.Clear();
    foreach (var pair in Cache)
    {
      var entry = pair.Value;

      // Unity's overloaded == is true for a destroyed piece, so such keys are collected and
      // removed after the loop, because changing the dictionary while enumerating it throws.
      if (pair.Key == null)
      {
        Stale.Add(pair.Key);
        continue;
      }
      entry.SeenList = _listVersion;

      Entries.Add(entry);
      // Each entry adds two vectors, centre then extents, so entry i sits at slots 2i and 2i+1 of
      // the bounds buffer.
      BoundsData.Add(entry.Bounds.center);
      BoundsData.Add(entry.Bounds.extents);
    }

    foreach (var piece in Stale)
    {
      if (Cache.TryGetValue(piece, out var entry) && entry.Hidden)
        Show(entry);
      Cache.Remove(piece);
    }

    _count = Entries.Count;
    if (_count == 0)
      return;

    // Buffers grow but never shrink, sized at half again the piece count with a floor of 256: 200
    // pieces give capacity 256 and 512 bounds slots, and 400 pieces give 600 and 1200.
    if (_bounds == null || _bounds.count < BoundsData.Count)
    {
      _bounds?.Release();
      _result?.Release();
      _rect?.Release();
      var capacity = System.Math.Max(256, _count * 3 / 2);
      _bounds = new ComputeBuffer(capacity * 2, sizeof(float) * 4);
      _result = new ComputeBuffer(capacity, sizeof(float) * 4);
      _rect = new ComputeBuffer(capacity, sizeof(float) * 4);
    }
    _bounds.SetData(BoundsData);
  }

  private static Entry Read(Piece piece)
  {
    var nview = piece.GetComponent<ZNetView>();
    if (nview == null || !nview.IsValid() || piece.GetComponentInParent<Rigidbody>() != null)
      return null;
    // Only pieces with the game's own destructibility count as buildings.
    if (piece.GetComponent<WearNTear>() == null)
      return null;

    var lights = new List<Light>();
    // The volume of the piece's lights at the range they render at.
    var bounds = new Bounds();
    // The first light's volume replaces the default Bounds, which would otherwise pull the world
    // origin into the encapsulated box.
    var haveBounds = false;
    foreach (var light in piece.GetComponentsInChildren<Light>(true))
    {
      if (light.type != LightType.Point && light.type != LightType.Spot)
        continue;
      lights.Add(light);

      var lod = light.GetComponent<LightLod>();
      // Reach is the larger of the light's range and the LightLod base range; range 4 with base 10
      // gives a cube 20 m on a side, centred on the light.
      var reach = Mathf.Max(light.range, lod != null ? BaseRange(lod) : 0f);
      var volume = new Bounds(light.transform.position, Vector3.one * (reach * 2f));
      if (!haveBounds)
        bounds = volume;
      else
        bounds.Encapsulate(volume);
      haveBounds = true;
    }
    if (!haveBounds)
      return null;

    // Every particle system and renderer is kept for hiding, even one that is not drawing now.
    var systems = piece.GetComponentsInChildren<ParticleSystem>(true);
    var flames = piece.GetComponentsInChildren<ParticleSystemRenderer>(true);
    // Only particle renderers that are drawing widen the volume.
    foreach (var flame in flames)
    {
      if (flame.enabled && flame.gameObject.activeInHierarchy)
        bounds.Encapsulate(flame.bounds);
    }

    return new Entry
    {
      Piece = piece,
      Lights = lights.ToArray(),
      Flickers = piece.GetComponentsInChildren<LightFlicker>(true),
      Systems = systems,
      Flames = flames,
      Bounds = bounds
    };
  }

  // Records the test into OcclusionCulling's command buffer and asks for its result back.
  internal static void Record(CommandBuffer cmd, OcclusionGpu gpu, Camera cam,
    Matrix4x4 worldToClip, Matrix4x4 worldToCamera, float inflate)
  {
    if (_enabled == null || !_enabled.Value || !_partOn || _count == 0 || _pending ||
        _bounds == null)
      return;

    gpu.RecordTest(cmd, worldToClip, worldToCamera, _bounds, _count, cam.nearClipPlane,
      Margin, MarginScale, inflate, 0, _result, _rect);
    // Frame, list version, position and rotation are stored so that Arrived can judge whether the
    // result still fits.
    _pending = true;
    _sentList = _listVersion;
    _sentFrame = Time.frameCount;
    _sentPos = cam.transform.position;
    _sentRot = cam.transform.rotation;

    var count = _count;
    // count is captured so that Arrived can detect a rebuild that changed _count; count times 16
    // bytes are read back, one Vector4 per piece.
    cmd.RequestAsyncReadback(_result, count * sizeof(int) * 4, 0, request =>
    {
      Arrived(request, count);
    });
  }

  // A result is applied only while it still describes the same list, within a few frames,
  // from where the camera still is and looks.
  private static void Arrived(AsyncGPUReadbackRequest request, int count)
  {
    _pending = false;

    if (request.hasError)
      return;
    if (_sentList != _listVersion || Time.frameCount - _sentFrame > MaxResultAge ||
        count != _count)
      return;

    var results = request.GetData<Vector4>();
    var cam = Utils.GetMainCamera();
    var matches = cam != null && Vector3.Distance(cam.transform.position, _sentPos) <= StaleMeters &&
                  Quaternion.Angle(cam.transform.rotation, _sentRot) <= StaleDegrees;
    // Without act, hidden results neither build streaks nor hide anything, yet a visible result
    // still resets the streak and shows the piece.
    var act = OcclusionCulling.HidingNow && _partOn && matches;

    var pieces = Entries.Count;
    var wouldHide = 0;
    for (var i = 0; i < count && i < results.Length; i++)
    {
      var entry = Entries[i];
      // A zero in the first component means all of that piece's light volume was hidden.
      var mask = (int)results[i].x;
      if (mask == 0)
      {
        wouldHide++;
        if (act)
        {
          entry.Streak++;
          // With HideAfter at 3, the third hidden result in a row hides the piece; a visible
          // result in between restarts the count.
          if (entry.Streak >= HideAfter && !entry.Hidden)
            Hide(entry);
        }
        continue;
      }

      entry.Streak = 0;
      if (entry.Hidden)
        Show(entry);
    }

    if (_loggedStart)
      return;
    _loggedStart = true;
    Plugin.Log.LogInfo(
      $"{Name}: first test done: {pieces} pieces with lights, " +
      $"{wouldHide} with all their light behind the walls, first time this session");
  }

  // Switches off the lights, their flickers, the particle systems and their renderers,
  // remembering what this pass turned off.
  private static void Hide(Entry entry)
  {
    foreach (var light in entry.Lights)
    {
      if (light != null && light.enabled)
      {
        light.enabled = false;
        entry.OffLights.Add(light);
      }
    }
    foreach (var flicker in entry.Flickers)
    {
      if (flicker != null && flicker.enabled)
      {
        flicker.enabled = false;
        entry.OffFlickers.Add(flicker);
      }
    }
    foreach (var system in entry.Systems)
    {
      if (system != null && system.isPlaying)
      {
        // Pause(false) pauses only this system, not its child systems.
        system.Pause(false);
        entry.Paused.Add(system);
      }
    }
    foreach (var flame in entry.Flames)
    {
      if (flame != null && !flame.forceRenderingOff)
      {
        flame.forceRenderingOff = true;
        entry.OffFlames.Add(flame);
      }
    }

    entry.Hidden = true;
    HiddenCount++;

    if (_loggedHide)
      return;
    _loggedHide = true;
    Plugin.Log.LogInfo(
      $"{Name}: {entry.Piece.name} at {entry.Bounds.center} dark behind the walls " +
      $"({entry.OffLights.Count} lights, {entry.Paused.Count} flames paused), first time this session");
  }

  // Restores only what this pass turned off.
  private static void Show(Entry entry)
  {
    foreach (var light in entry.OffLights)
    {
      // A light whose range is now zero or less stays off.
      if (light != null && !light.enabled && light.range > 0f)
        light.enabled = true;
    }
    foreach (var flicker in entry.OffFlickers)
    {
      if (flicker != null && !flicker.enabled)
        flicker.enabled = true;
    }
    foreach (var system in entry.Paused)
    {
      if (system != null && system.isPaused)
        system.Play(false);
    }
    foreach (var flame in entry.OffFlames)
    {
      if (flame != null && flame.forceRenderingOff)
        flame.forceRenderingOff = false;
    }

    // Emptying the lists lets the next Hide record from scratch what it switches off.
    entry.OffLights.Clear();
    entry.OffFlickers.Clear();
    entry.Paused.Clear();
    entry.OffFlames.Clear();
    entry.Hidden = false;
    entry.Streak = 0;
    HiddenCount--;
  }

  internal static void ShowAll()
  {
    foreach (var entry in Cache.Values)
    {
      if (entry.Hidden)
        Show(entry);
    }
    // Streaks restart, so each piece needs a full run of HideAfter results again; HiddenCount is
    // then set to zero outright.
    foreach (var entry in Entries)
        entry.Streak = 0;
    HiddenCount = 0;
  }

  // Compared by reference: a destroyed UnityEngine.Object is not the null an ==-based lookup
  // believes it is.
  private sealed class SameObject : IEqualityComparer<Piece>
  {
    public bool Equals(Piece a, Piece b) => ReferenceEquals(a, b);
    public int GetHashCode(Piece p) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(p);
  }

  /// <summary>
  /// Keyed by reference through SameObject, so RebuildList can still find and remove the entry of a
  /// destroyed piece.
  /// </summary>
  private static readonly
    Dictionary<Piece, Entry> Cache = new(new SameObject());
  private static readonly List<Entry> Entries = new();
  private static readonly List<Vector4> BoundsData = new();
  private static readonly List<Piece> Stale = new();

  /// <summary>
  /// Holds a piece's components and light bounds as read when it was first seen, plus its hide
  /// state.
  /// </summary>
  private sealed class Entry
  {
    public Piece Piece;
    public Light[] Lights;
    public LightFlicker[] Flickers;
    public ParticleSystem[] Systems;
    public ParticleSystemRenderer[] Flames;
    public Bounds Bounds;
    public bool Hidden;
    /// <summary>
    /// Hidden results in a row counted from a camera that had not moved.
    /// </summary>
    public int Streak;
    public int SeenList;

    // What this pass turned off: Show only puts back what these lists name.
    public readonly List<Light> OffLights = new();
    public readonly List<LightFlicker> OffFlickers = new();
    public readonly List<ParticleSystem> Paused = new();
    public readonly List<ParticleSystemRenderer> OffFlames = new();
  }
}
