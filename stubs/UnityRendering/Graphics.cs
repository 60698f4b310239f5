// Stand-in for UnityEngine's Graphics, GL, SystemInfo and AsyncGPUReadback (Unity engine): blits copy pixels (a material changes nothing), GL draws nothing but clears, readbacks copy pixels and answer on the next frame.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Pixel work runs on the CPU over the textures' own buffers. GL keeps only a stack of pixel
    /// matrices, which DrawTexture maps through. Each readback copies and converts pixels at once
    /// and is queued on RenderLoop, which marks it done and calls its callback at the next render
    /// step.
    /// </summary>
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Copy(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) => Copy(source, dest);

        // Nearest-sample copy with scaling; dest becomes the active target, as in Unity.
        static void Copy(Texture source, RenderTexture dest)
        {
            RenderTexture.active = dest;
            if (source == null || dest == null) return;
            var dst = dest.Use();
            var src = source is RenderTexture rt ? rt.Use() : source.Pixels;
            int sw = source.w, sh = source.h, dw = dest.w, dh = dest.h;
            if (sw <= 0 || sh <= 0 || dw <= 0 || dh <= 0) return;
            if (sw == dw && sh == dh) { Buffer.BlockCopy(src, 0, dst, 0, dst.Length); return; }
            var from = MemoryMarshal.Cast<byte, int>(ReferenceEquals(src, dst) ? (byte[])src.Clone() : src);
            var to = MemoryMarshal.Cast<byte, int>(dst.AsSpan());
            for (int y = 0; y < dh; y++)
            {
                int row = (int)((y + 0.5f) * sh / dh) * sw;
                for (int x = 0; x < dw; x++) to[y * dw + x] = from[row + (int)((x + 0.5f) * sw / dw)];
            }
        }

        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;

        // Procedural geometry needs a GPU: nothing is drawn.
        public static void DrawProceduralNow(MeshTopology topology, int vertexCount, int instanceCount = 1) { }

        // Draws into RenderTexture.active in GL's current pixel matrix; colour (0.5, 0.5, 0.5, 0.5) leaves the texture as is.
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color)
        {
            var target = RenderTexture.active;
            if (target == null || texture == null || texture.w <= 0 || texture.h <= 0 || screenRect.width == 0f || screenRect.height == 0f) return;
            target.Use();
            int W = target.w, H = target.h;
            var (l, r, b, t) = GL.Matrix(W, H);
            float x0 = (screenRect.x - l) / (r - l) * W, x1 = (screenRect.xMax - l) / (r - l) * W;
            float y0 = (screenRect.y - b) / (t - b) * H, y1 = (screenRect.yMax - b) / (t - b) * H;
            int px0 = Math.Max(0, (int)Math.Round(Math.Min(x0, x1))), px1 = Math.Min(W, (int)Math.Round(Math.Max(x0, x1)));
            int py0 = Math.Max(0, (int)Math.Round(Math.Min(y0, y1))), py1 = Math.Min(H, (int)Math.Round(Math.Max(y0, y1)));
            for (int py = py0; py < py1; py++)
                for (int px = px0; px < px1; px++)
                {
                    float fu = ((px + 0.5f) / W * (r - l) + l - screenRect.x) / screenRect.width;
                    float fv = ((py + 0.5f) / H * (t - b) + b - screenRect.y) / screenRect.height;
                    float u = sourceRect.x + fu * sourceRect.width, v = sourceRect.y + (1f - fv) * sourceRect.height;
                    Color c = (Color)texture.Read((int)Math.Floor(u * texture.w), (int)Math.Floor(v * texture.h)) * color * 2f;
                    Color d = target.Read(px, py);
                    float a = Mathf.Clamp01(c.a);
                    target.Write(px, py, new Color(c.r * a + d.r * (1f - a), c.g * a + d.g * (1f - a), c.b * a + d.b * (1f - a), a + d.a * (1f - a)));
                }
        }
    }

    public static class GL
    {
        static readonly Stack<Vector4?> stack = new Stack<Vector4?>();
        static Vector4? pixel;

        public static void PushMatrix() => stack.Push(pixel);
        public static void PopMatrix() => pixel = stack.Count > 0 ? stack.Pop() : null;
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) => pixel = new Vector4(left, right, bottom, top);
        public static void LoadPixelMatrix() => pixel = null;

        // Left, right, bottom, top of the current pixel matrix; by default y runs down from the top, as in GUI coordinates.
        internal static (float, float, float, float) Matrix(int width, int height)
            => pixel is Vector4 m ? (m.x, m.y, m.z, m.w) : (0f, width, height, 0f);

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            var target = RenderTexture.active;
            // Only colour is cleared, and clearDepth and depth change nothing, unlike Unity, which
            // also clears the depth buffer.
            if (clearColor && target != null) { target.Use(); target.Fill(backgroundColor); }
        }
    }

    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => true;
        /// <summary>
        /// Both answers are always true whatever the format, unlike Unity, where they depend on the
        /// graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class Job
        {
            internal byte[] data;
            internal int width, height;
            internal bool done, error;
            internal Action<AsyncGPUReadbackRequest> callback;
        }

        readonly Job job;
        internal AsyncGPUReadbackRequest(Job job) { this.job = job; }

        public bool done => job == null || job.done;
        public bool hasError => job == null || job.error;
        public int width => job?.width ?? 0;
        public int height => job?.height ?? 0;
        public int depth => 1;
        public int layerCount => 1;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
            => new NativeArray<T>(hasError || job.data == null ? new T[0] : MemoryMarshal.Cast<byte, T>(job.data).ToArray(), Allocator.None);

        // The pixels were copied when the request was made.
        public void WaitForCompletion() { if (job != null) job.done = true; }
        /// <summary>
        /// The empty body leaves done unchanged, unlike Unity, where Update refreshes the request's
        /// status.
        /// </summary>
        public void Update() { }

        internal void Finish()
        {
            job.done = true;
            job.callback?.Invoke(this);
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
            => Request(src, mipIndex, TextureFormat.RGBA32, callback);

        // Copies the texture's pixels now, converted to dstFormat; the callback runs on the main thread at the next frame.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var job = new AsyncGPUReadbackRequest.Job { callback = callback };
            if (src == null || mipIndex < 0) job.error = true;
            else
            {
                if (src is RenderTexture rt) rt.Use();
                job.data = Convert(src.Mip(mipIndex, out job.width, out job.height), dstFormat);
            }
            var request = new AsyncGPUReadbackRequest(job);
            RenderLoop.Queue(request);
            return request;
        }

        public static void WaitAllRequests() => RenderLoop.CompleteReadbacks(false);

        static byte[] Convert(byte[] rgba, TextureFormat format)
        {
            int n = rgba.Length / 4;
            switch (format)
            {
                case TextureFormat.ARGB32:
                case TextureFormat.BGRA32:
                    var four = new byte[rgba.Length];
                    for (int i = 0; i < rgba.Length; i += 4)
                    {
                        if (format == TextureFormat.ARGB32) { four[i] = rgba[i + 3]; four[i + 1] = rgba[i]; four[i + 2] = rgba[i + 1]; four[i + 3] = rgba[i + 2]; }
                        else { four[i] = rgba[i + 2]; four[i + 1] = rgba[i + 1]; four[i + 2] = rgba[i]; four[i + 3] = rgba[i + 3]; }
                    }
                    return four;
                case TextureFormat.R8:
                case TextureFormat.Alpha8:
                    var one = new byte[n];
                    for (int i = 0; i < n; i++) one[i] = rgba[i * 4 + (format == TextureFormat.R8 ? 0 : 3)];
                    return one;
                case TextureFormat.RGB24:
                    var three = new byte[n * 3];
                    for (int i = 0; i < n; i++) Buffer.BlockCopy(rgba, i * 4, three, i * 3, 3);
                    return three;
                case TextureFormat.RGBAFloat:
                    var floats = new float[rgba.Length];
                    for (int i = 0; i < rgba.Length; i++) floats[i] = rgba[i] / 255f;
                    return MemoryMarshal.AsBytes(floats.AsSpan()).ToArray();
                // Any other dstFormat gets the RGBA32 bytes unchanged, unlike Unity, which returns
                // the data in the requested format.
                default:
                    return rgba;
            }
        }
    }
}
