// Stand-in for the Unity engine's renderers, meshes, materials, lights and cameras (not the engine itself). The
// stand-in renderer draws nothing: a camera's Render counts what the frame would draw (enabled, active, not
// forceRenderingOff, not ShadowsOnly renderers) for the profiler's draw call, set pass and triangle counters.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, RFloat = 14, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ShadowQuality { Disable, HardOnly, All }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _hasBlock;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        /// <summary>
        /// No camera or frustum is consulted: a renderer counts as visible whenever Drawn holds. In
        /// Unity, isVisible follows culling by some camera.
        /// </summary>
        public bool isVisible => Drawn;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        /// <summary>
        /// Unity makes a copy of the material for this renderer the first time material is read.
        /// Here material and materials return the shared ones, so a change to them reaches every
        /// renderer that uses them.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public bool HasPropertyBlock() => _hasBlock;
        public void SetPropertyBlock(MaterialPropertyBlock block) => _hasBlock = block != null && !block.isEmpty;
        /// <summary>
        /// Leaves the block as it was, whereas Unity fills it with the properties set on the
        /// renderer.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock block) { }

        // The world box of what it draws: its mesh's box through its transform, else an empty box at its position.
        public Bounds bounds
        {
            get
            {
                var mesh = LocalMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : Bounds.Through(transform.localToWorldMatrix, mesh.bounds);
            }
        }

        internal virtual Mesh LocalMesh => GetComponent<MeshFilter>()?.sharedMesh;
        internal Material[] Materials => _materials;

        internal static readonly List<Renderer> All = new List<Renderer>();
        internal override void Added() => All.Add(this);
        internal override void OnDestroyed() { All.Remove(this); base.OnDestroyed(); }

        // Drawn by the last camera render: enabled, active, not forced off and not shadows only.
        internal bool Drawn => this && enabled && gameObject.activeInHierarchy && !forceRenderingOff && shadowCastingMode != ShadowCastingMode.ShadowsOnly;

        internal static void BeginFrame() => Graphics.BeginFrame();
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh LocalMesh => sharedMesh;
    }

    public class ParticleSystemRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh gives the shared mesh itself, whereas Unity copies it once for this filter.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public class Mesh : Object
    {
        private List<int[]> _triangles = new List<int[]> { new int[0] };

        public Mesh() { name = ""; }

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get => _triangles.SelectMany(t => t).ToArray(); set { _triangles = new List<int[]> { value }; } }
        internal int IndexCount => _triangles.Sum(t => t.Length);
        public Bounds bounds { get; set; }
        public bool isReadable { get; set; } = true;
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => vertices.Length;
        public int subMeshCount
        {
            get => _triangles.Count;
            set { while (_triangles.Count < value) _triangles.Add(new int[0]); if (_triangles.Count > value) _triangles.RemoveRange(value, _triangles.Count - value); }
        }


        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        // Each instance's submesh through its matrix, into one submesh (mergeSubMeshes) or one each.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            var verts = new List<Vector3>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            foreach (var c in combine)
            {
                int start = verts.Count;
                verts.AddRange(c.mesh.vertices.Select(v => useMatrices ? c.transform.MultiplyPoint3x4(v) : v));
                var tris = c.mesh._triangles[c.subMeshIndex].Select(i => i + start).ToArray();
                if (mergeSubMeshes) merged.AddRange(tris); else subs.Add(tris);
            }
            // Only vertices and triangles are combined here: this mesh's normals and uv stay as
            // they were, and hasLightmapData is ignored. Unity combines the other vertex channels
            // too.
            vertices = verts.ToArray();
            _triangles = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : subs;
            RecalculateBounds();
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        /// <summary>
        /// Colors set on the source are not copied, whereas Unity's copy constructor copies all of
        /// the material's properties.
        /// </summary>
        public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; name = source.name; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string property, Color value) => _colors[property] = value;
        public Color GetColor(string property) => _colors.TryGetValue(property, out var c) ? c : Color.white;
        /// <summary>
        /// Always true here, whereas Unity answers from the shader's properties. SetFloat and
        /// SetInt below store nothing.
        /// </summary>
        public bool HasProperty(string property) => true;
        public void SetFloat(string property, float value) { }
        public void SetInt(string property, int value) { }
        internal override Object Copy(Transform parent) => new Material(this);
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Texture> Globals = new Dictionary<string, Texture>();

        public Shader() { }
        public Shader(string name) { this.name = name; }

        public bool isSupported { get; set; } = true;
        public static Texture GetGlobalTexture(string name) => Globals.TryGetValue(name, out var t) && t ? t : null;
        public static void SetGlobalTexture(string name, Texture value) => Globals[name] = value;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public Experimental.Rendering.GraphicsFormat graphicsFormat { get; set; } = Experimental.Rendering.GraphicsFormat.R32_SFloat;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public RenderTextureFormat format { get; }
        /// <summary>
        /// Create does nothing, and IsCreated is true even before Create is called. In Unity,
        /// IsCreated is false until the texture is created. The depth and readWrite constructor
        /// arguments are ignored.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
    }

    public sealed class MaterialPropertyBlock
    {
        public bool isEmpty { get; private set; } = true;
        /// <summary>
        /// The value itself is dropped: the block only remembers that something was set.
        /// </summary>
        public void SetColor(string name, Color value) => isEmpty = false;
        public void SetFloat(string name, float value) => isEmpty = false;
        public void Clear() => isEmpty = true;
    }

    public class Light : Behaviour
    {
        internal readonly List<(LightEvent, CommandBuffer)> Buffers = new List<(LightEvent, CommandBuffer)>();
        internal static readonly List<Light> All = new List<Light>();
        internal override void Added() => All.Add(this);
        internal override void OnDestroyed() { All.Remove(this); base.OnDestroyed(); }
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) => Buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) => Buffers.Remove((evt, buffer));
        public CommandBuffer[] GetCommandBuffers(LightEvent evt) => Buffers.Where(b => b.Item1 == evt).Select(b => b.Item2).ToArray();
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => _lods.Length;
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
        /// <summary>
        /// Does nothing here, whereas Unity recomputes the group's reference point and size from
        /// its renderers.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }

        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
    }

    public class ParticleSystem : Component
    {
        private ParticleSystemCullingMode _cullingMode = ParticleSystemCullingMode.Automatic;
        private bool _playing = true, _paused;

        // A handle whose setters write through to its particle system, as Unity's modules do.
        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public ParticleSystemCullingMode cullingMode { get => _system._cullingMode; set => _system._cullingMode = value; }
            /// <summary>
            /// Unlike cullingMode, loop is stored in the handle itself, so setting it never reaches
            /// the system and a new main handle reads false. In Unity it changes the system.
            /// </summary>
            public bool loop { get; set; }
        }

        public MainModule main => new MainModule(this);
        public bool isPlaying => _playing && !_paused;
        public bool isPaused => _paused;
        public void Play() { _playing = true; _paused = false; }
        /// <summary>
        /// withChildren is ignored, so only this system plays, pauses or stops. In Unity, passing
        /// true also acts on its child systems.
        /// </summary>
        public void Play(bool withChildren) => Play();
        public void Pause() { _paused = true; }
        public void Pause(bool withChildren) => Pause();
        public void Stop() { _playing = false; _paused = false; }
        public void Stop(bool withChildren) => Stop();
    }

    public class Animator : Behaviour { }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        internal static readonly List<Camera> All = new List<Camera>();

        public static Camera main => All.FirstOrDefault(c => c && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
        public static Camera[] allCameras => All.Where(c => c && c.isActiveAndEnabled).ToArray();

        public float fieldOfView { get; set; } = 65f;
        public float nearClipPlane { get; set; } = 0.1f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// These are settable fixed defaults, whereas Unity's pixel size is read only and follows
        /// the screen or the target texture.
        /// </summary>
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        public float aspect => (float)pixelWidth / pixelHeight;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath actualRenderingPath { get; set; } = RenderingPath.Forward;
        public RenderTexture targetTexture { get; set; }
        public bool allowMSAA { get; set; } = true;
        public int cullingMask { get; set; } = -1;

        public Matrix4x4 worldToCameraMatrix
        {
            // Camera space looks down -z, as in Unity.
            get => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        }

        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        internal override void Added() { All.Add(this); base.Added(); }
        internal override void OnDestroyed() { All.Remove(this); base.OnDestroyed(); }

        // One frame of this camera: pre-cull callbacks, the counted draws, the depth texture published as
        // _CameraDepthTexture when the camera makes one, post-render callbacks.
        public void Render()
        {
            onPreCull?.Invoke(this);
            // Every drawn renderer is counted, whatever its layer or position, because cullingMask
            // and the view are not checked. Unity culls before it draws.
            foreach (var r in Renderer.All) if (r.Drawn) Graphics.Count(r);
            // The sun's shadow map: its command buffers at their events, while it casts shadows.
            if (QualitySettings.shadows != ShadowQuality.Disable)
                foreach (var light in Light.All)
                    if (light.isActiveAndEnabled && light.type == LightType.Directional && light.shadows != LightShadows.None)
                    {
                        foreach (var b in light.GetCommandBuffers(LightEvent.AfterShadowMap)) b.Execute();
                        foreach (var b in light.GetCommandBuffers(LightEvent.BeforeScreenspaceMask)) b.Execute();
                    }
            if ((depthTextureMode & DepthTextureMode.Depth) != 0)
            {
                if (_depth == null || _depth.width != pixelWidth || _depth.height != pixelHeight)
                    _depth = new RenderTexture(pixelWidth, pixelHeight, 24, RenderTextureFormat.Depth) { name = "_CameraDepthTexture" };
                Shader.SetGlobalTexture("_CameraDepthTexture", _depth);
            }
            onPostRender?.Invoke(this);
        }

        private RenderTexture _depth;
    }

    public static class Graphics
    {
        // What Graphics.DrawMesh was asked to draw this frame, cleared at the start of each frame.
        public static readonly List<(Mesh mesh, Matrix4x4 matrix, Material material, MaterialPropertyBlock properties)> Drawn =
            new List<(Mesh, Matrix4x4, Material, MaterialPropertyBlock)>();

        private static long _drawCalls, _setPassCalls, _triangles, _lastDrawCalls, _lastSetPassCalls, _lastTriangles;
        private static readonly HashSet<Material> Passes = new HashSet<Material>();

        // The counters of the last whole frame, as the profiler's recorders read them.
        internal static long Counter(string stat) =>
            stat == "Draw Calls Count" ? _lastDrawCalls : stat == "SetPass Calls Count" ? _lastSetPassCalls : _lastTriangles;

        internal static void BeginFrame()
        {
            Drawn.Clear();
            Passes.Clear();
            (_lastDrawCalls, _lastSetPassCalls, _lastTriangles) = (_drawCalls, _setPassCalls, _triangles);
            _drawCalls = _setPassCalls = _triangles = 0;
        }

        /// <summary>
        /// Meshes are only recorded here: they are not drawn and add nothing to the counters,
        /// unlike Unity, which renders them.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null) =>
            Drawn.Add((mesh, matrix, material, properties));

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true) =>
            Drawn.Add((mesh, matrix, material, properties));

        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Execute();

        internal static void Count(Renderer r)
        {
            var mesh = r.LocalMesh;
            _drawCalls += mesh != null ? mesh.subMeshCount : 1;
            _triangles += mesh != null ? mesh.IndexCount / 3 : 0;
            foreach (var m in r.Materials) if (m != null && Passes.Add(m)) _setPassCalls++;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// These are fixed answers, whereas Unity reports the actual device.
        /// </summary>
        public static bool supportsComputeShaders => true;
        public static bool supportsAsyncGPUReadback => true;
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
        public static bool usesReversedZBuffer => true;
        public static string graphicsDeviceName => "stand-in GPU";
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int shadowCascades { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Writes an empty file at once, whereas Unity saves a PNG image of the frame once the
        /// frame ends.
        /// </summary>
        public static void CaptureScreenshot(string filename) => System.IO.File.WriteAllBytes(filename, new byte[0]);
    }

}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 8, R32_SFloat = 49, D32_SFloat = 93 }
}
