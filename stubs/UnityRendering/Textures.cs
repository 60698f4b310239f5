// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture and Sprite (Unity engine): textures hold RGBA32 pixels in memory, row 0 at the bottom.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Textures keep their pixels as a managed RGBA32 byte array that the pixel getters and setters
    /// work on directly; mip levels are box-averaged from that array when asked for, and temporary
    /// render textures are pooled by size, format and depth.
    /// </summary>
    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32, BGRA32, R8, RGBAHalf, RGBAFloat }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default, DefaultHDR, ARGBFloat, R8, RGB111110Float }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        // RGBA32 pixels, width * height * 4 bytes, row 0 at the bottom. Other stand-ins may read and write it.
        internal byte[] pixels;
        internal int w, h;

        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        // The pixel buffer, made on first use at the current size.
        internal byte[] Pixels
        {
            get
            {
                int n = Math.Max(0, w) * Math.Max(0, h) * 4;
                if (pixels == null || pixels.Length != n) pixels = new byte[n];
                return pixels;
            }
        }

        internal Color32 Read(int x, int y)
        {
            var p = Pixels;
            if (w <= 0 || h <= 0) return default;
            int i = (Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)) * 4;
            return new Color32(p[i], p[i + 1], p[i + 2], p[i + 3]);
        }

        internal void Write(int x, int y, Color32 c)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            var p = Pixels;
            int i = (y * w + x) * 4;
            p[i] = c.r; p[i + 1] = c.g; p[i + 2] = c.b; p[i + 3] = c.a;
        }

        internal void Fill(Color32 c)
        {
            var p = Pixels;
            for (int i = 0; i < p.Length; i += 4) { p[i] = c.r; p[i + 1] = c.g; p[i + 2] = c.b; p[i + 3] = c.a; }
        }

        // The pixels box-averaged down to a mip level.
        internal byte[] Mip(int level, out int mw, out int mh)
        {
            mw = Math.Max(1, w >> level);
            mh = Math.Max(1, h >> level);
            if (level == 0) return (byte[])Pixels.Clone();
            var src = Pixels;
            var dst = new byte[mw * mh * 4];
            for (int y = 0; y < mh; y++)
                for (int x = 0; x < mw; x++)
                {
                    int x0 = x * w / mw, x1 = Math.Max(x0 + 1, (x + 1) * w / mw), y0 = y * h / mh, y1 = Math.Max(y0 + 1, (y + 1) * h / mh);
                    for (int c = 0; c < 4; c++)
                    {
                        long sum = 0;
                        for (int sy = y0; sy < y1; sy++)
                            for (int sx = x0; sx < x1; sx++) sum += src[(sy * w + sx) * 4 + c];
                        dst[(y * mw + x) * 4 + c] = (byte)(sum / ((x1 - x0) * (y1 - y0)));
                    }
                }
            return dst;
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D black;

        public TextureFormat format { get; }
        public int mipmapCount { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The linear argument is ignored here, unlike Unity, where it picks linear rather than
        /// sRGB sampling. The format is only recorded, because the pixels stay four bytes each
        /// whatever it is, whereas Unity stores them in that format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            w = width; h = height; format = textureFormat;
            mipmapCount = mipChain ? (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) + 1 : 1;
        }

        public static Texture2D blackTexture => black ? black : black = Solid("UnityBlack", new Color32(0, 0, 0, 255));

        static Texture2D Solid(string name, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            t.Fill(c);
            return t;
        }

        public void SetPixel(int x, int y, Color color) => Write(x, y, color);

        public Color32[] GetPixels32()
        {
            var a = new Color32[w * h];
            for (int i = 0; i < a.Length; i++) a[i] = Read(i % w, i / w);
            return a;
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < w * h; i++) Write(i % w, i / w, colors[i]);
        }

        // The pixels live in memory already, so there is nothing to upload.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int depthBufferBits { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int msaaSamples { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool sRGB { get; set; }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat = RenderTextureFormat.Default, int depthBufferBits = 0) : this()
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1; autoGenerateMips = true;
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        static RenderTexture current;
        bool created, temporary;

        public static RenderTexture active { get => current; set => current = value; }

        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool useDynamicScale { get; set; }
        public bool sRGB { get; }
        public int mipmapCount => useMipMap ? (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) + 1 : 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
            : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width; h = height; this.depth = depth; this.format = format;
            sRGB = readWrite == RenderTextureReadWrite.sRGB;
        }
        /// <summary>
        /// desc.sRGB is not passed on, so sRGB stays false here, unlike Unity, which uses the
        /// descriptor's setting.
        /// </summary>
        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat)
        {
            antiAliasing = Math.Max(1, desc.msaaSamples); useMipMap = desc.useMipMap; autoGenerateMips = desc.autoGenerateMips;
        }

        public RenderTextureDescriptor descriptor => new RenderTextureDescriptor(w, h, format, depth)
        {
            msaaSamples = antiAliasing, useMipMap = useMipMap, autoGenerateMips = autoGenerateMips, sRGB = sRGB
        };

        public bool Create() { created = true; _ = Pixels; return true; }
        public void Release() { created = false; pixels = null; }
        public bool IsCreated() => created && !destroyed;
        // Mips are box-averaged from the pixels when read back, so there is nothing to build here.
        public void GenerateMips() { }

        internal byte[] Use() { created = true; return Pixels; }

        /// <summary>
        /// Pooled textures are never freed here, unlike Unity, which destroys temporaries that go
        /// unused for a few frames.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                var rt = pool[i];
                if (rt == null) { pool.RemoveAt(i--); continue; }
                if (rt.w != width || rt.h != height || rt.format != format || rt.depth != depthBuffer) continue;
                pool.RemoveAt(i);
                return rt;
            }
            var made = new RenderTexture(width, height, depthBuffer, format) { temporary = true, name = "TempBuffer" };
            made.Create();
            return made;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && temp.temporary && !pool.Contains(temp)) pool.Add(temp);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// The pivot is stored exactly as it is passed in, as a fraction of the rect, whereas
        /// Unity's Sprite.pivot returns it in pixels.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }
}
