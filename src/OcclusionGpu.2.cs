using UnityEngine;
using UnityEngine.Rendering;

namespace GapCloser.Fixes
{
    /// <summary>
    /// Per client buffers and the command buffer recording of the occlusion compute kernels:
    /// a depth pyramid built from a source texture, then a test of queued bounds against it.
    /// </summary>
    internal sealed class OcclusionGpu
    {
        /// <summary>
        /// The last Size call's levels: offset into Pyramid, width, height and 0 per level.
        /// </summary>
        public readonly Vector4[] LevelInfo = new Vector4[16];
        public int Levels;
        public int SrcW;
        public int SrcH;
        /// <summary>
        /// One uint per pixel of every level back to back.
        /// </summary>
        public ComputeBuffer Pyramid;

        private readonly ComputeShader _shader;
        private readonly int _first;
        private readonly int _next;
        private readonly int _test;

        public OcclusionGpu(ComputeShader shader)
        {
            _shader = shader;
            _first = shader.FindKernel("FirstLevel");
            _next = shader.FindKernel("NextLevel");
            _test = shader.FindKernel("TestBounds");
        }

        /// <summary>
        /// Lays out the pyramid of a w x h source: each level half the one before, rounded up,
        /// down to 1x1 or the level limit, and grows the buffer when it is too small.
        /// </summary>
        public void Size(int w, int h)
        {
            SrcW = w;
            SrcH = h;
            // The first level is already half the source, rounded up: a 1920 x 1080 source gives
            // 960 x 540, then 480 x 270, down to 1 x 1.
            int cw = (w + 1) / 2, ch = (h + 1) / 2;
            int offset = 0;
            Levels = 0;
            // Sixteen levels at most, the size of LevelInfo and of the array handed to the shader;
            // a source wider than about 65536 pixels stops before 1x1.
            while (Levels < LevelInfo.Length)
            {
                LevelInfo[Levels] = new Vector4(offset, cw, ch, 0.0f);
                // Offsets are running sums, so 960 x 540 puts level 1 at 518400 in Pyramid.
                offset += cw * ch;
                Levels++;
                if (cw == 1 && ch == 1) break;
                cw = (cw + 1) / 2; ch = (ch + 1) / 2;
            }
            // The buffer only grows; a smaller source reuses the larger buffer, and Levels and
            // LevelInfo say how much of it is in use.
            if (Pyramid == null || Pyramid.count < offset)
            {
                Pyramid?.Release();
                // Stride 4 matches the one uint per pixel of Pyramid.
                Pyramid = new ComputeBuffer(offset, 4);
            }
        }

        // The four depth linearization coefficients for a reversed or a non reversed depth buffer.
        public static Vector4 ZParams(float near, float far, bool reversed) =>
            reversed ? new Vector4(-1.0f + far / near, 1.0f, (-1.0f + far / near) / far, 1.0f / far)
                     : new Vector4(1.0f - far / near, far / near, (1.0f - far / near) / far, (far / near) / far);

        /// <summary>
        /// Queues the pyramid of Size, then the test of queued bounds against it.
        /// </summary>
        public void Record(CommandBuffer cmd, Texture src, bool raw, Vector4 zParams, float near, float far, float ignoreNear,
            Matrix4x4 worldToClip, Matrix4x4 worldToCamera, ComputeBuffer bounds, int count, float margin, float marginScale,
            float inflate, int flipY, ComputeBuffer result, ComputeBuffer rect)
        {
            cmd.SetComputeTextureParam(_shader, _first, "_Src", src);
            cmd.SetComputeIntParams(_shader, "_SrcSize", src.width, src.height);
            cmd.SetComputeIntParam(_shader, "_SrcMode", raw ? 0 : 1);
            cmd.SetComputeVectorParam(_shader, "_ZParams", zParams);
            cmd.SetComputeFloatParam(_shader, "_Far", far);
            cmd.SetComputeFloatParam(_shader, "_IgnoreNear", ignoreNear);
            cmd.SetComputeVectorArrayParam(_shader, "_LevelInfo", LevelInfo);
            cmd.SetComputeIntParam(_shader, "_Levels", Levels);
            cmd.SetComputeBufferParam(_shader, _first, "_Pyramid", Pyramid);
            // Thread groups of 8 x 8 cover each level with rounding up, so 960 x 540 takes 120 x
            // 68 groups.
            cmd.DispatchCompute(_shader, _first, ((int)LevelInfo[0].y + 7) / 8, ((int)LevelInfo[0].z + 7) / 8, 1);
            cmd.SetComputeBufferParam(_shader, _next, "_Pyramid", Pyramid);
            // Each level reads the one before it, so the dispatches must stay in this order within
            // the buffer.
            for (int i = 1; i < Levels; i++)
            {
                cmd.SetComputeIntParam(_shader, "_Level", i);
                cmd.DispatchCompute(_shader, _next, ((int)LevelInfo[i].y + 7) / 8, ((int)LevelInfo[i].z + 7) / 8, 1);
            }
            cmd.SetComputeBufferParam(_shader, _test, "_Pyramid", Pyramid);
            cmd.SetComputeBufferParam(_shader, _test, "_Bounds", bounds);
            cmd.SetComputeIntParam(_shader, "_Count", count);
            cmd.SetComputeMatrixParam(_shader, "_WorldToClip", worldToClip);
            // Only the third row of the view matrix is passed, enough for view depth.
            cmd.SetComputeVectorParam(_shader, "_ViewRow2", worldToCamera.GetRow(2));
            cmd.SetComputeFloatParam(_shader, "_Near", near);
            cmd.SetComputeFloatParam(_shader, "_Margin", margin);
            cmd.SetComputeFloatParam(_shader, "_MarginScale", marginScale);
            cmd.SetComputeFloatParam(_shader, "_Inflate", inflate);
            cmd.SetComputeIntParam(_shader, "_FlipY", flipY);
            cmd.SetComputeBufferParam(_shader, _test, "_Result", result);
            cmd.SetComputeBufferParam(_shader, _test, "_Rect", rect);
            // Groups of 64 bounds, rounded up; a count of 0 dispatches no groups.
            cmd.DispatchCompute(_shader, _test, (count + 63) / 64, 1, 1);
        }
    }
}
