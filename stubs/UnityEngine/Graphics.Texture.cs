// Stand-in for Unity (UnityEngine): textures, render textures, blits and image decoding; textures hold real pixels.
// Pixel rows go bottom-up as in Unity: index y * width + x, row 0 at the bottom.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8, ARGB4444, RGB24, RGBA32, ARGB32, DXT1, DXT5, RGBA4444, BGRA32, RGBAHalf, RGBAFloat, BC7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        internal int _w, _h;
        public int width => _w;
        public int height => _h;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
        public TextureWrapMode wrapModeU, wrapModeV;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public virtual int mipmapCount => 1;

        // Level l's texels (kept even when the texture is not readable: the GPU copy), and its size.
        internal virtual Color32[] Level(int l, out int w, out int h) { w = _w; h = _h; return new Color32[_w * _h]; }

        private static int Wrap(int i, int n, TextureWrapMode m) => m == TextureWrapMode.Clamp ? Math.Clamp(i, 0, n - 1) : ((i % n) + n) % n;

        // Samples level l at (u, v) in 0..1 texture space, point or bilinear as the filter mode says.
        internal Color Sample(float u, float v, int l = 0)
        {
            Color32[] px = Level(l, out int w, out int h);
            if (filterMode == FilterMode.Point)
                return px[Wrap((int)Math.Floor(v * h), h, wrapModeV) * w + Wrap((int)Math.Floor(u * w), w, wrapModeU)];
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            int xa = Wrap(x0, w, wrapModeU), xb = Wrap(x0 + 1, w, wrapModeU), ya = Wrap(y0, h, wrapModeV), yb = Wrap(y0 + 1, h, wrapModeV);
            Color a = Color.Lerp(px[ya * w + xa], px[ya * w + xb], fx), b = Color.Lerp(px[yb * w + xa], px[yb * w + xb], fx);
            return Color.Lerp(a, b, fy);
        }
    }

    public class Texture2D : Texture
    {
        private TextureFormat _format;
        private Color32[][] _mips;
        private byte[] _raw;   // compressed data as loaded, for formats whose blocks are not decoded (BC7)

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // linear only changes how the GPU reads the colours; the texels are kept as given.
            Reinit(width, height, textureFormat, mipChain);
        }

        internal void Reinit(int width, int height, TextureFormat format, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive (" + width + " x " + height + ")");
            _w = width; _h = height; _format = format; _raw = null; isReadable = true;
            int n = 1;
            if (mipChain) for (int m = Math.Max(width, height); m > 1; m >>= 1) n++;
            _mips = new Color32[n][];
        }

        public TextureFormat format => _format;
        public bool isReadable { get; private set; } = true;
        public override int mipmapCount => _mips.Length;

        private static bool Compressed(TextureFormat f) => f == TextureFormat.DXT1 || f == TextureFormat.DXT5 || f == TextureFormat.BC7;
        private static int Dim(int s, int l) => Math.Max(1, s >> l);
        internal override Color32[] Level(int l, out int w, out int h)
        {
            l = Math.Clamp(l, 0, _mips.Length - 1);
            w = Dim(_w, l); h = Dim(_h, l);
            return _mips[l] ??= new Color32[w * h];
        }
        private Color32[] Readable(int l, out int w, out int h)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            if (l < 0 || l >= _mips.Length) throw new ArgumentException("Invalid mip level " + l);
            return Level(l, out w, out h);
        }
        private Color32[] Writable(int l, out int w, out int h)
        {
            if (Compressed(_format)) throw new InvalidOperationException("Unsupported texture format " + _format + " for setting pixels of '" + name + "'");
            return Readable(l, out w, out h);
        }
        // What the format keeps of a colour: no alpha in RGB24, alpha only in Alpha8, 4 bits in the 4444 formats.
        private Color32 Fit(Color32 c)
        {
            switch (_format)
            {
                case TextureFormat.RGB24: c.a = 255; break;
                case TextureFormat.Alpha8: c.r = c.g = c.b = 255; break;
                case TextureFormat.ARGB4444:
                case TextureFormat.RGBA4444: c = new Color32((byte)(c.r >> 4 << 4 | c.r >> 4), (byte)(c.g >> 4 << 4 | c.g >> 4), (byte)(c.b >> 4 << 4 | c.b >> 4), (byte)(c.a >> 4 << 4 | c.a >> 4)); break;
            }
            return c;
        }

        public Color32[] GetPixels32(int miplevel = 0) => (Color32[])Readable(miplevel, out _, out _).Clone();
        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            var px = Writable(miplevel, out int w, out int h);
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("SetPixels32: array size must be at least width*height (" + px.Length + ")");
            for (int i = 0; i < px.Length; i++) px[i] = Fit(colors[i]);
        }
        public Color[] GetPixels(int miplevel = 0)
        {
            var px = Readable(miplevel, out _, out _);
            var r = new Color[px.Length];
            for (int i = 0; i < px.Length; i++) r[i] = px[i];
            return r;
        }

        // Rebuilds the smaller levels from level 0 (2 x 2 box average) when asked; may drop the CPU copy.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable; Apply cannot be called.");
            if (updateMipmaps)
                for (int l = 1; l < _mips.Length; l++)
                {
                    var s = Level(l - 1, out int sw, out int sh); var d = Level(l, out int dw, out int dh);
                    for (int y = 0; y < dh; y++)
                        for (int x = 0; x < dw; x++)
                        {
                            int r = 0, g = 0, b = 0, a = 0, x0 = Math.Min(2 * x, sw - 1), x1 = Math.Min(2 * x + 1, sw - 1), y0 = Math.Min(2 * y, sh - 1), y1 = Math.Min(2 * y + 1, sh - 1);
                            foreach (var c in new[] { s[y0 * sw + x0], s[y0 * sw + x1], s[y1 * sw + x0], s[y1 * sw + x1] }) { r += c.r; g += c.g; b += c.b; a += c.a; }
                            d[y * dw + x] = new Color32((byte)((r + 2) / 4), (byte)((g + 2) / 4), (byte)((b + 2) / 4), (byte)((a + 2) / 4));
                        }
                }
            if (makeNoLongerReadable) isReadable = false;
        }

        // Copies a rectangle of the active render texture into this texture at (destX, destY).
        // With no active render texture it would read the screen, where nothing is drawn.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var dst = Writable(0, out int w, out int h);
            var rt = RenderTexture.active;
            if (rt == null) return;
            var src = rt.Level(0, out int sw, out int sh);
            int sx = (int)source.x, sy = (int)source.y, bw = (int)source.width, bh = (int)source.height;
            for (int j = 0; j < bh; j++)
                for (int i = 0; i < bw; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= sw || y >= sh || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    dst[dy * w + dx] = Fit(src[y * sw + x]);
                }
        }

        private static int Bpp(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: return 1;
                case TextureFormat.ARGB4444: case TextureFormat.RGBA4444: return 2;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RGBAHalf: return 8;
                case TextureFormat.RGBAFloat: return 16;
                default: return 4;
            }
        }
        private static int LevelBytes(TextureFormat f, int w, int h)
        {
            if (f == TextureFormat.DXT1) return ((w + 3) / 4) * ((h + 3) / 4) * 8;
            if (Compressed(f)) return ((w + 3) / 4) * ((h + 3) / 4) * 16;
            return w * h * Bpp(f);
        }
        private int RawSize() { int n = 0; for (int l = 0; l < _mips.Length; l++) n += LevelBytes(_format, Dim(_w, l), Dim(_h, l)); return n; }

        // The bytes as the GPU takes them, every mip level in turn; too few bytes throw.
        public void LoadRawTextureData(byte[] data)
        {
            int need = RawSize();
            if (data == null || data.Length < need) throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            _raw = Compressed(_format) ? (byte[])data.Clone() : null;
            int off = 0;
            for (int l = 0; l < _mips.Length; l++)
            {
                var px = Level(l, out int w, out int h);
                if (_format == TextureFormat.DXT1 || _format == TextureFormat.DXT5) Blocks(data, off, w, h, _format == TextureFormat.DXT5, px);
                else if (!Compressed(_format)) for (int i = 0; i < px.Length; i++) px[i] = Read(data, off + i * Bpp(_format));
                off += LevelBytes(_format, w, h);
            }
        }

        private static byte B(float v) => (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);
        private Color32 Read(byte[] d, int o)
        {
            switch (_format)
            {
                case TextureFormat.Alpha8: return new Color32(255, 255, 255, d[o]);
                case TextureFormat.RGB24: return new Color32(d[o], d[o + 1], d[o + 2], 255);
                case TextureFormat.ARGB32: return new Color32(d[o + 1], d[o + 2], d[o + 3], d[o]);
                case TextureFormat.BGRA32: return new Color32(d[o + 2], d[o + 1], d[o], d[o + 3]);
                case TextureFormat.ARGB4444: { int v = d[o] | d[o + 1] << 8; return new Color32((byte)((v >> 8 & 15) * 17), (byte)((v >> 4 & 15) * 17), (byte)((v & 15) * 17), (byte)((v >> 12 & 15) * 17)); }
                case TextureFormat.RGBA4444: { int v = d[o] | d[o + 1] << 8; return new Color32((byte)((v >> 12 & 15) * 17), (byte)((v >> 8 & 15) * 17), (byte)((v >> 4 & 15) * 17), (byte)((v & 15) * 17)); }
                case TextureFormat.RGBAHalf: return new Color32(B((float)BitConverter.ToHalf(d, o)), B((float)BitConverter.ToHalf(d, o + 2)), B((float)BitConverter.ToHalf(d, o + 4)), B((float)BitConverter.ToHalf(d, o + 6)));
                case TextureFormat.RGBAFloat: return new Color32(B(BitConverter.ToSingle(d, o)), B(BitConverter.ToSingle(d, o + 4)), B(BitConverter.ToSingle(d, o + 8)), B(BitConverter.ToSingle(d, o + 12)));
                default: return new Color32(d[o], d[o + 1], d[o + 2], d[o + 3]);
            }
        }

        // DXT1 / DXT5 blocks: 4 x 4 texels from two 565 end colours (and, in DXT5, two end alphas).
        private static void Blocks(byte[] d, int off, int w, int h, bool dxt5, Color32[] px)
        {
            int bw = (w + 3) / 4, bh = (h + 3) / 4, size = dxt5 ? 16 : 8;
            var al = new byte[8]; var pal = new Color32[4];
            for (int by = 0; by < bh; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    int o = off + (by * bw + bx) * size;
                    ulong abits = 0;
                    if (dxt5)
                    {
                        al[0] = d[o]; al[1] = d[o + 1];
                        for (int i = 2; i < 8; i++)
                            al[i] = al[0] > al[1] ? (byte)(((8 - i) * al[0] + (i - 1) * al[1]) / 7) : i < 6 ? (byte)(((6 - i) * al[0] + (i - 1) * al[1]) / 5) : (byte)(i == 6 ? 0 : 255);
                        for (int i = 0; i < 6; i++) abits |= (ulong)d[o + 2 + i] << (8 * i);
                        o += 8;
                    }
                    int c0 = d[o] | d[o + 1] << 8, c1 = d[o + 2] | d[o + 3] << 8;
                    uint bits = (uint)(d[o + 4] | d[o + 5] << 8 | d[o + 6] << 16 | d[o + 7] << 24);
                    pal[0] = C565(c0); pal[1] = C565(c1);
                    if (dxt5 || c0 > c1) { pal[2] = Mix(pal[0], pal[1], 2, 1, 3); pal[3] = Mix(pal[0], pal[1], 1, 2, 3); }
                    else { pal[2] = Mix(pal[0], pal[1], 1, 1, 2); pal[3] = new Color32(0, 0, 0, 0); }
                    for (int i = 0; i < 16; i++)
                    {
                        int x = bx * 4 + i % 4, y = by * 4 + i / 4;
                        if (x >= w || y >= h) continue;
                        Color32 c = pal[(bits >> (2 * i)) & 3];
                        if (dxt5) c.a = al[(int)((abits >> (3 * i)) & 7)];
                        px[y * w + x] = c;
                    }
                }
        }
        private static Color32 C565(int v) { int r = v >> 11 & 31, g = v >> 5 & 63, b = v & 31; return new Color32((byte)(r << 3 | r >> 2), (byte)(g << 2 | g >> 4), (byte)(b << 3 | b >> 2), 255); }
        private static Color32 Mix(Color32 a, Color32 b, int wa, int wb, int s) => new Color32((byte)((a.r * wa + b.r * wb) / s), (byte)((a.g * wa + b.g * wb) / s), (byte)((a.b * wa + b.b * wb) / s), 255);
    }

    // A render target with real texels: blits write them and Texture2D.ReadPixels reads them.
    public class RenderTexture : Texture
    {
        private Color32[] _px;
        public RenderTextureFormat format;
        public int depth;
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("RenderTexture: width and height must be positive");
            _w = width; _h = height; this.depth = depth; this.format = format;
        }
        internal override Color32[] Level(int l, out int w, out int h) { w = _w; h = _h; return _px ??= new Color32[_w * _h]; }
        // Frees the contents; the next use starts blank.
        public void Release() { _px = null; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + width + "x" + height };
        public static void ReleaseTemporary(RenderTexture temp) { temp?.Release(); }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        // Each target texel takes the source at uv * scale + offset, from the mip level that the
        // size ratio picks (as the GPU would), filtered by the source's filter mode. A null target
        // is the screen, where nothing is drawn.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null || dest == null) return;
            var px = dest.Level(0, out int w, out int h);
            int level = 0;
            if (source.mipmapCount > 1 && source.filterMode != FilterMode.Point)
            {
                double ratio = Math.Max(source.width * Math.Abs(scale.x) / w, source.height * Math.Abs(scale.y) / h);
                if (ratio > 1.0) level = Math.Min(source.mipmapCount - 1, (int)Math.Round(Math.Log(ratio, 2.0)));
            }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = source.Sample((x + 0.5f) / w * scale.x + offset.x, (y + 0.5f) / h * scale.y + offset.y, level);
        }
    }

    public static class ImageConversion
    {
        // Decodes a PNG or JPG (StbImageSharp) into the texture, which takes the picture's size:
        // ARGB32 from a PNG, RGB24 from a JPG. False when the bytes are no picture.
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            bool png = data.Length > 4 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            tex.Reinit(img.Width, img.Height, png ? TextureFormat.ARGB32 : TextureFormat.RGB24, tex.mipmapCount > 1);
            var px = new Color32[img.Width * img.Height];
            // The decoder gives rows top-down; Unity's go bottom-up.
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int o = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], png ? img.Data[o + 3] : (byte)255);
                }
            tex.SetPixels32(px);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }
}
