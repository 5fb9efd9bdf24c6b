/*
 * Builds a depth pyramid from a depth texture into one GPU buffer, then tests a batch of bounds
 * against it and writes to the result and rect buffers. Size must run first, because it fills
 * LevelInfo, Levels and Pyramid, and Record and RecordTest read all three. Record sets the shared
 * shader parameters, dispatches FirstLevel once, dispatches NextLevel once per further level in
 * increasing order, and then records the test. RecordTest can also be recorded alone against a
 * pyramid that is already built.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace GapCloser.Fixes
{
    // A depth pyramid built on the GPU (kernels FirstLevel, NextLevel, TestBounds) and the
    // test of bounds against it.
    //
    // Level 0 is half the size of the source depth, and each further level halves the one
    // before it, down to a single texel. All levels share one buffer. LevelInfo holds each
    // level's offset, width and height.
    internal sealed class OcclusionGpu
    {
        private readonly ComputeShader _shader;
        /// <summary>
        /// Kernel indices are looked up once in the constructor and reused for every dispatch.
        /// </summary>
        private readonly int _first, _next, _test;

        /// <summary>
        /// x is the level's offset in buffer elements, y its width and z its height. The array
        /// length caps the pyramid at sixteen levels, and the whole array is always sent to the
        /// shader.
        /// </summary>
        public readonly Vector4[] LevelInfo = new Vector4[16];
        public int Levels;
        public int SrcW, SrcH;
        public ComputeBuffer Pyramid;

        public OcclusionGpu(ComputeShader shader)
        {
            _shader = shader;
            _first = shader.FindKernel("FirstLevel");
            _next = shader.FindKernel("NextLevel");
            _test = shader.FindKernel("TestBounds");
        }

        public void Size(int w, int h)
        {
            SrcW = w;
            SrcH = h;
            // Sizes round up. A 1920x1080 source gives 960x540, 480x270, 240x135, 120x68, 60x34,
            // 30x17, 15x9, 8x5, 4x3, 2x2 and 1x1, so eleven levels.
            int lw = (w + 1) / 2, lh = (h + 1) / 2, off = 0;
            Levels = 0;
            // If sixteen levels are written before reaching 1x1, the loop stops there.
            while (Levels < LevelInfo.Length)
            {
                LevelInfo[Levels] = new Vector4(off, lw, lh, 0f);
                // After the loop, off is the total texel count of all levels, which is the element
                // count the buffer needs.
                off += lw * lh;
                Levels++;
                if (lw == 1 && lh == 1) break;
                lw = (lw + 1) / 2;
                lh = (lh + 1) / 2;
            }
            // The buffer only grows. A smaller size reuses the larger buffer, so its count can
            // exceed off. Each element is four bytes.
            if (Pyramid == null || Pyramid.count < off)
            {
                Pyramid?.Release();
                Pyramid = new ComputeBuffer(off, 4);
            }
        }

        // The parameters that turn raw depth into linear depth for the given clip planes,
        // with or without reversed Z.
        public static Vector4 ZParams(float near, float far, bool reversed)
        {
            // For near 0.1 and far 1000, off gives x = 1 - 10000 = -9999 and y = 10000, while
            // reversed gives x = 9999 and y = 1. z and w are x and y divided by far.
            float x = reversed ? -1f + far / near : 1f - far / near;
            float y = reversed ? 1f : far / near;
            return new Vector4(x, y, x / far, y / far);
        }

        public void Record(CommandBuffer cmd, Texture src, bool raw, Vector4 zParams,
            float near, float far, float ignoreNear, Matrix4x4 worldToClip,
            Matrix4x4 worldToCamera, ComputeBuffer bounds, int count, float margin,
            float marginScale, float inflate, int flipY, ComputeBuffer result, ComputeBuffer rect)
        {
            cmd.SetComputeTextureParam(_shader, _first, "_Src", src);
            // The size sent here comes from the texture itself, not from SrcW and SrcH.
            cmd.SetComputeIntParams(_shader, "_SrcSize", new[] { src.width, src.height });
            // _SrcMode is 0 when raw is true and 1 otherwise.
            cmd.SetComputeIntParam(_shader, "_SrcMode", raw ? 0 : 1);
            cmd.SetComputeVectorParam(_shader, "_ZParams", zParams);
            cmd.SetComputeFloatParam(_shader, "_Far", far);
            cmd.SetComputeFloatParam(_shader, "_IgnoreNear", ignoreNear);
            cmd.SetComputeVectorArrayParam(_shader, "_LevelInfo", LevelInfo);
            cmd.SetComputeIntParam(_shader, "_Levels", Levels);
            cmd.SetComputeBufferParam(_shader, _first, "_Pyramid", Pyramid);
            // Thread groups are 8x8, rounded up. A 960x540 level 0 needs 120 by 68 groups.
            cmd.DispatchCompute(_shader, _first, ((int)LevelInfo[0].y + 7) / 8, ((int)LevelInfo[0].z + 7) / 8, 1);
            cmd.SetComputeBufferParam(_shader, _next, "_Pyramid", Pyramid);
            // _Level is set before each dispatch, so every NextLevel dispatch knows which
            // LevelInfo entry it writes.
            for (int l = 1; l < Levels; l++)
            {
                cmd.SetComputeIntParam(_shader, "_Level", l);
                cmd.DispatchCompute(_shader, _next, ((int)LevelInfo[l].y + 7) / 8, ((int)LevelInfo[l].z + 7) / 8, 1);
            }
            RecordTest(cmd, worldToClip, worldToCamera, bounds, count, near, margin, marginScale,
                inflate, flipY, result, rect);
        }

        public void RecordTest(CommandBuffer cmd, Matrix4x4 worldToClip, Matrix4x4 worldToCamera,
            ComputeBuffer bounds, int count, float near, float margin, float marginScale,
            float inflate, int flipY, ComputeBuffer result, ComputeBuffer rect)
        {
            cmd.SetComputeBufferParam(_shader, _test, "_Pyramid", Pyramid);
            cmd.SetComputeBufferParam(_shader, _test, "_Bounds", bounds);
            cmd.SetComputeIntParam(_shader, "_Count", count);
            cmd.SetComputeMatrixParam(_shader, "_WorldToClip", worldToClip);
            // Only the third row is sent. Its dot product with a homogeneous world point gives
            // that point's camera-space z.
            cmd.SetComputeVectorParam(_shader, "_ViewRow2", worldToCamera.GetRow(2));
            cmd.SetComputeFloatParam(_shader, "_Near", near);
            cmd.SetComputeFloatParam(_shader, "_Margin", margin);
            cmd.SetComputeFloatParam(_shader, "_MarginScale", marginScale);
            cmd.SetComputeFloatParam(_shader, "_Inflate", inflate);
            cmd.SetComputeIntParam(_shader, "_FlipY", flipY);
            cmd.SetComputeBufferParam(_shader, _test, "_Result", result);
            cmd.SetComputeBufferParam(_shader, _test, "_Rect", rect);
            // 64 bounds per group, rounded up: 100 bounds give 2 groups, and a count of 0
            // dispatches no groups.
            cmd.DispatchCompute(_shader, _test, (count + 63) / 64, 1, 1);
        }
    }
}
