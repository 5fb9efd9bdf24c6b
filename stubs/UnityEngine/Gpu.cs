// Stand-in for the GPU side of the Unity engine (a device: not rebuilt). ComputeBuffer holds bytes; CommandBuffer
// records steps that Graphics.ExecuteCommandBuffer (or a light, at its event) runs in order; DispatchCompute runs a
// kernel only where the host or a test registered one for that kernel name with ComputeShader.RegisterKernel (it
// plays the GPU, computing from the buffers the project bound), else nothing; AsyncGPUReadback hands back a buffer's
// bytes when the frame's readbacks complete. AssetBundle reads a placeholder bundle of "Type Name" lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class ComputeBuffer : IDisposable
    {
        internal byte[] Bytes;

        public ComputeBuffer(int count, int stride)
        {
            this.count = count;
            this.stride = stride;
            Bytes = new byte[count * stride];
        }

        public int count { get; }
        public int stride { get; }
        public bool IsValid() => Bytes != null;
        public void Release() => Bytes = null;
        public void Dispose() => Release();

        /// <summary>
        /// A source larger than the buffer is cut to the buffer's length here, while Unity throws
        /// an ArgumentException when the data does not fit. GetData below likewise fills only as
        /// many bytes as the buffer holds.
        /// </summary>
        public void SetData(Array data)
        {
            int size = Size(data);
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(handle.AddrOfPinnedObject(), Bytes, 0, Math.Min(size, Bytes.Length)); }
            finally { handle.Free(); }
        }

        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());

        public void GetData(Array data)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(Bytes, 0, handle.AddrOfPinnedObject(), Math.Min(Size(data), Bytes.Length)); }
            finally { handle.Free(); }
        }

        private static int Size(Array data) => data.Length * Marshal.SizeOf(data.GetType().GetElementType());
    }

    // One dispatch as the registered kernel sees it: what the project bound for that kernel and the shader's values.
    public sealed class ComputeDispatch
    {
        public ComputeShader Shader;
        public string Kernel;
        public int GroupsX, GroupsY, GroupsZ;
        public Dictionary<string, ComputeBuffer> Buffers = new Dictionary<string, ComputeBuffer>();
        public Dictionary<string, object> Textures = new Dictionary<string, object>();
        public Dictionary<string, object> Values = new Dictionary<string, object>();

        public T[] Read<T>(string buffer) where T : struct
        {
            var b = Buffers[buffer];
            var data = new T[b.count * b.stride / Marshal.SizeOf<T>()];
            b.GetData(data);
            return data;
        }

        public void Write<T>(string buffer, T[] data) where T : struct => Buffers[buffer].SetData(data);
        public T Value<T>(string name) => Values.TryGetValue(name, out var v) ? (T)v : default;
    }

    public sealed class ComputeShader : Object
    {
        private static readonly Dictionary<string, Action<ComputeDispatch>> Kernels = new Dictionary<string, Action<ComputeDispatch>>();
        private readonly List<string> _kernels = new List<string>();
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        internal readonly Dictionary<(int, string), object> Bound = new Dictionary<(int, string), object>();

        // The stand-in's own: the host or a test plays the GPU for a kernel name.
        public static void RegisterKernel(string kernel, Action<ComputeDispatch> run)
        {
            if (run == null) Kernels.Remove(kernel); else Kernels[kernel] = run;
        }

        /// <summary>
        /// A kernel name not seen before is appended and given the next index here, so FindKernel
        /// never fails, whereas Unity throws an ArgumentException for a kernel the shader does not
        /// have.
        /// </summary>
        public int FindKernel(string kernel)
        {
            int index = _kernels.IndexOf(kernel);
            if (index >= 0) return index;
            _kernels.Add(kernel);
            return _kernels.Count - 1;
        }

        internal void Dispatch(int kernel, int x, int y, int z)
        {
            string name = _kernels[kernel];
            if (!Kernels.TryGetValue(name, out var run)) return;
            var call = new ComputeDispatch { Shader = this, Kernel = name, GroupsX = x, GroupsY = y, GroupsZ = z, Values = new Dictionary<string, object>(Values) };
            foreach (var pair in Bound.Where(p => p.Key.Item1 == kernel))
                if (pair.Value is ComputeBuffer b) call.Buffers[pair.Key.Item2] = b; else call.Textures[pair.Key.Item2] = pair.Value;
            run(call);
        }
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string> _assets = new Dictionary<string, string>();

        // A placeholder bundle: UTF-8 lines "Type Name".
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            foreach (var line in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                var parts = line.Trim().Split(new[] { ' ' }, 2);
                if (parts.Length == 2) bundle._assets[parts[1].Trim()] = parts[0];
            }
            return bundle._assets.Count > 0 ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_assets.TryGetValue(name, out var type) || type != typeof(T).Name) return null;
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            return asset;
        }

        /// <summary>
        /// The body is empty, so nothing is freed here, whereas Unity unloads the bundle and, given
        /// true, also destroys the objects loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum LightEvent { BeforeShadowMap, AfterShadowMap, BeforeScreenspaceMask, AfterScreenspaceMask, BeforeShadowMapPass, AfterShadowMapPass }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BuiltinRenderTextureType { CurrentActive = 1, CameraTarget = 2, Depth = 3 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }

    public struct RenderTargetIdentifier
    {
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { Type = type; Texture = null; }
        public RenderTargetIdentifier(Texture texture) { Type = BuiltinRenderTextureType.CurrentActive; Texture = texture; }
        public static implicit operator RenderTargetIdentifier(Texture t) => new RenderTargetIdentifier(t);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType t) => new RenderTargetIdentifier(t);
        internal BuiltinRenderTextureType Type;
        internal Texture Texture;
    }

    public class CommandBuffer : IDisposable
    {
        private readonly List<Action> _steps = new List<Action>();

        public string name { get; set; }

        public void Clear() => _steps.Clear();
        public void Release() => _steps.Clear();
        public void Dispose() => Release();
        internal void Execute() { foreach (var step in _steps.ToArray()) step(); }

        private void Set(ComputeShader s, string n, object v) => _steps.Add(() => s.Values[n] = v);
        public void SetComputeIntParam(ComputeShader s, string n, int v) => Set(s, n, v);
        public void SetComputeIntParams(ComputeShader s, string n, params int[] v) => Set(s, n, (int[])v.Clone());
        public void SetComputeFloatParam(ComputeShader s, string n, float v) => Set(s, n, v);
        public void SetComputeVectorParam(ComputeShader s, string n, Vector4 v) => Set(s, n, v);
        public void SetComputeVectorArrayParam(ComputeShader s, string n, Vector4[] v) => Set(s, n, (Vector4[])v.Clone());
        public void SetComputeMatrixParam(ComputeShader s, string n, Matrix4x4 v) => Set(s, n, v);
        public void SetComputeBufferParam(ComputeShader s, int k, string n, ComputeBuffer b) => _steps.Add(() => s.Bound[(k, n)] = b);
        public void SetComputeTextureParam(ComputeShader s, int k, string n, RenderTargetIdentifier t) => _steps.Add(() => s.Bound[(k, n)] = t.Texture ?? (object)t.Type);
        public void DispatchCompute(ComputeShader s, int k, int x, int y, int z) => _steps.Add(() => s.Dispatch(k, x, y, z));
        /// <summary>
        /// These three record no step and so have no effect when the buffer runs, whereas in Unity
        /// each queues a command.
        /// </summary>
        public void SetRenderTarget(RenderTargetIdentifier target) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int pass, MeshTopology topology, int vertexCount) { }
        public void SetGlobalTexture(string n, RenderTargetIdentifier t) { }

        public void RequestAsyncReadback(ComputeBuffer buffer, int size, int offset, Action<AsyncGPUReadbackRequest> callback) =>
            _steps.Add(() => AsyncGPUReadback.Request(buffer, size, offset, callback));
    }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] Data;

        public bool done => true;
        public bool hasError => Data == null;
        public int layerCount => 1;
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => NativeArray<T>.From(Data);
    }

    public static class AsyncGPUReadback
    {
        private static readonly List<(ComputeBuffer, int, int, Action<AsyncGPUReadbackRequest>)> Queued = new List<(ComputeBuffer, int, int, Action<AsyncGPUReadbackRequest>)>();

        public static AsyncGPUReadbackRequest Request(ComputeBuffer buffer, int size, int offset, Action<AsyncGPUReadbackRequest> callback)
        {
            Queued.Add((buffer, size, offset, callback));
            // The request handed back is a blank one, so its hasError is true and its done is
            // true, and the bytes reach only the callback at CompleteFrame. In Unity the returned
            // request tracks the pending readback itself.
            return default;
        }

        // Called by the stand-in's frame step at the end of a frame: each readback hands back the buffer's bytes as they are then.
        internal static void CompleteFrame()
        {
            var now = Queued.ToArray();
            Queued.Clear();
            foreach (var (buffer, size, offset, callback) in now)
            {
                byte[] data = null;
                if (buffer.Bytes != null && offset >= 0 && offset + size <= buffer.Bytes.Length)
                {
                    data = new byte[size];
                    Array.Copy(buffer.Bytes, offset, data, 0, size);
                }
                callback?.Invoke(new AsyncGPUReadbackRequest { Data = data });
            }
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] _items;

        public NativeArray(int length, Allocator allocator) { _items = new T[length]; }

        internal static NativeArray<T> From(byte[] bytes)
        {
            var items = new T[bytes.Length / Marshal.SizeOf<T>()];
            var handle = GCHandle.Alloc(items, GCHandleType.Pinned);
            try { Marshal.Copy(bytes, 0, handle.AddrOfPinnedObject(), items.Length * Marshal.SizeOf<T>()); }
            finally { handle.Free(); }
            return new NativeArray<T> { _items = items };
        }

        public int Length => _items?.Length ?? 0;
        public bool IsCreated => _items != null;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public T[] ToArray() => (T[])_items.Clone();
        /// <summary>
        /// Dispose does nothing and the allocator argument is ignored, so IsCreated stays true
        /// after disposal, whereas in Unity disposing frees the memory and IsCreated becomes false.
        /// </summary>
        public void Dispose() { }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Unity.Profiling
{
    public enum ProfilerRecorderOptions { None = 0, Default = 24 }

    public readonly struct ProfilerCategory
    {
        private readonly string _name;
        private ProfilerCategory(string name) { _name = name; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public override string ToString() => _name;
    }

    // The stand-in renderer's counters, read as the frame's draw calls, set pass calls and triangles.
    public struct ProfilerRecorder : IDisposable
    {
        private string _stat;

        /// <summary>
        /// Category, capacity and options are ignored, and any stat name yields a recorder, of
        /// which Valid is true only for the three named counters.
        /// </summary>
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) =>
            new ProfilerRecorder { _stat = statName };

        public bool Valid => _stat == "Draw Calls Count" || _stat == "SetPass Calls Count" || _stat == "Triangles Count";
        public long LastValue => UnityEngine.Graphics.Counter(_stat);
        public long CurrentValue => LastValue;
        public void Dispose() => _stat = null;
    }
}
