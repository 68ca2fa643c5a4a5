// Stand-in for Unity's Texture, Texture2D, RenderTexture, Sprite, their enums and ImageConversion: real pixel buffers and a real PNG codec; nothing is drawn.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        internal int w, h;
        internal Color[] px;
        public virtual int width { get => w; set => throw new NotSupportedException("Texture.width can't be set on this texture type"); }
        public virtual int height { get => h; set => throw new NotSupportedException("Texture.height can't be set on this texture type"); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        protected Texture() { name = ""; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        bool readable = true;
        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D dimensions must be positive");
            w = width; h = height; format = textureFormat; px = new Color[w * h];
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(w, h), 2)) : 1;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < white.px.Length; i++) white.px[i] = Color.white;
                return white;
            }
        }

        void CheckReadable() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }
        Color Store(Color c)
        {
            switch (format)
            {
                case TextureFormat.RHalf: case TextureFormat.RGHalf: case TextureFormat.RGBAHalf:
                case TextureFormat.RFloat: case TextureFormat.RGFloat: case TextureFormat.RGBAFloat: return c;
                case TextureFormat.RGB24: c.a = 1f; break;
            }
            return (Color)(Color32)c;
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            // Out-of-range coordinates are silently ignored here, whereas Unity clamps or repeats
            // them according to the texture's wrap mode.
            if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = Store(color);
        }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != px.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]);
        }
        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != px.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]);
        }
        public Color32[] GetPixels32() { CheckReadable(); return Array.ConvertAll(px, c => (Color32)c); }
        /// <summary>
        /// Unlike Unity, Apply uploads nothing to a GPU and builds no mipmap levels, so
        /// updateMipmaps is ignored; its only effect here is that makeNoLongerReadable makes later
        /// pixel reads and writes throw.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            int rw = rt ? rt.width : Screen.width, rh = rt ? rt.height : Screen.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int rx = sx + x, ry = sy + y, dx = destX + x, dy = destY + y;
                    if (rx < 0 || ry < 0 || rx >= rw || ry >= rh || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    // With no active RenderTexture, Unity copies from the screen; this stub writes
                    // opaque black instead.
                    px[dy * w + dx] = Store(rt ? rt.Pixel(rx, ry) : new Color(0f, 0f, 0f, 1f));
                }
        }

        internal bool Decode(byte[] data)
        {
            if (!Png.Decode(data, out int nw, out int nh, out Color32[] pix)) return false;
            w = nw; h = nh; format = TextureFormat.ARGB32; readable = true;
            px = Array.ConvertAll(pix, c => (Color)c);
            return true;
        }
        internal byte[] Encode() { CheckReadable(); return Png.Encode(w, h, Array.ConvertAll(px, c => (Color32)c)); }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG data is decoded here, while Unity's LoadImage also accepts JPG.
            if (!tex.Decode(data)) return false;
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.Encode();
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public override int width { get => w; set => w = value; }
        public override int height { get => h; set => h = value; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width; h = height; this.depth = depth; this.format = format;
        }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public bool Create() { if (px == null || px.Length != w * h) px = new Color[w * h]; return true; }
        public void Release() { px = null; }
        internal Color Pixel(int x, int y) { Create(); return px[y * w + x]; }
        internal void Fill(Color c) { Create(); for (int i = 0; i < px.Length; i++) px[i] = c; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        Sprite() { name = ""; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
                                    SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default, bool generateFallbackPhysicsShape = false)
        {
            if (!texture) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    static class Png
    {
        static readonly byte[] Sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] crcTable;

        static uint Crc(byte[] d, int off, int len)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                crcTable = t;
            }
            uint r = 0xFFFFFFFFu;
            for (int i = off; i < off + len; i++) r = crcTable[(r ^ d[i]) & 0xFF] ^ (r >> 8);
            return r ^ 0xFFFFFFFFu;
        }
        static uint BE(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);

        public static bool Decode(byte[] d, out int w, out int h, out Color32[] pix)
        {
            w = h = 0; pix = null;
            if (d == null || d.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (d[i] != Sig[i]) return false;
            int depth = 0, ctype = -1, pos = 8;
            byte[] pal = null, trns = null;
            var idat = new MemoryStream();
            bool end = false;
            while (!end)
            {
                if (pos + 12 > d.Length) return false;
                int len = (int)BE(d, pos);
                if (len < 0 || pos + 12 + len > d.Length) return false;
                string type = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
                if (Crc(d, pos + 4, len + 4) != BE(d, pos + 8 + len)) return false;
                int o = pos + 8;
                switch (type)
                {
                    case "IHDR":
                        if (len != 13) return false;
                        w = (int)BE(d, o); h = (int)BE(d, o + 4); depth = d[o + 8]; ctype = d[o + 9];
                        if (d[o + 10] != 0 || d[o + 11] != 0 || d[o + 12] != 0 || w <= 0 || h <= 0) return false;
                        break;
                    case "PLTE": pal = new byte[len]; Array.Copy(d, o, pal, 0, len); break;
                    case "tRNS": trns = new byte[len]; Array.Copy(d, o, trns, 0, len); break;
                    case "IDAT": idat.Write(d, o, len); break;
                    case "IEND": end = true; break;
                }
                pos += 12 + len;
            }
            int ch = ctype switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (ch == 0) return false;
            bool okDepth = ctype == 0 || ctype == 3 ? depth is 1 or 2 or 4 or 8 or 16 && !(ctype == 3 && depth == 16) : depth is 8 or 16;
            if (!okDepth || (ctype == 3 && pal == null)) return false;
            int bitsPx = ch * depth, stride = (w * bitsPx + 7) / 8, bpp = Math.Max(1, bitsPx / 8);
            byte[] raw;
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                var ms = new MemoryStream();
                z.CopyTo(ms);
                raw = ms.ToArray();
            }
            catch (InvalidDataException) { return false; }
            if (raw.Length < (stride + 1) * h) return false;
            var cur = new byte[stride]; var prev = new byte[stride];
            pix = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)], ro = y * (stride + 1) + 1;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0, x = raw[ro + i];
                    switch (f)
                    {
                        case 0: break;
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) >> 1; break;
                        case 4: { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); x += pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break; }
                        default: pix = null; return false;
                    }
                    cur[i] = (byte)x;
                }
                int row = h - 1 - y;
                for (int xx = 0; xx < w; xx++)
                {
                    int S(int k)
                    {
                        if (depth == 8) return cur[xx * ch + k];
                        if (depth == 16) return cur[(xx * ch + k) * 2];
                        int bit = xx * depth, v = (cur[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1);
                        return ctype == 3 ? v : v * 255 / ((1 << depth) - 1);
                    }
                    int Raw16(int k) => depth == 16 ? cur[(xx * ch + k) * 2] << 8 | cur[(xx * ch + k) * 2 + 1] : -1;
                    Color32 c;
                    switch (ctype)
                    {
                        case 0:
                            {
                                byte g = (byte)S(0); bool key = trns != null && trns.Length >= 2 && (depth == 16 ? Raw16(0) : (depth == 8 ? g : RawBits(cur, xx, depth))) == (trns[0] << 8 | trns[1]);
                                c = new Color32(g, g, g, (byte)(key ? 0 : 255)); break;
                            }
                        case 2:
                            {
                                byte r = (byte)S(0), g = (byte)S(1), b = (byte)S(2);
                                bool key = trns != null && trns.Length >= 6 && (depth == 16
                                    ? Raw16(0) == (trns[0] << 8 | trns[1]) && Raw16(1) == (trns[2] << 8 | trns[3]) && Raw16(2) == (trns[4] << 8 | trns[5])
                                    : r == trns[1] && g == trns[3] && b == trns[5]);
                                c = new Color32(r, g, b, (byte)(key ? 0 : 255)); break;
                            }
                        case 3:
                            {
                                int i = S(0);
                                if (i * 3 + 2 >= pal.Length) { pix = null; return false; }
                                c = new Color32(pal[i * 3], pal[i * 3 + 1], pal[i * 3 + 2], trns != null && i < trns.Length ? trns[i] : (byte)255); break;
                            }
                        case 4: { byte g = (byte)S(0); c = new Color32(g, g, g, (byte)S(1)); break; }
                        default: c = new Color32((byte)S(0), (byte)S(1), (byte)S(2), (byte)S(3)); break;
                    }
                    pix[row * w + xx] = c;
                }
                var t = prev; prev = cur; cur = t;
            }
            return true;
        }
        static int RawBits(byte[] row, int x, int depth) { int bit = x * depth; return (row[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1); }

        public static byte[] Encode(int w, int h, Color32[] pix)
        {
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { var c = pix[y * w + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) { raw.Position = 0; raw.CopyTo(zs); }
            var o = new MemoryStream();
            o.Write(Sig, 0, 8);
            void Chunk(string type, byte[] data)
            {
                var c = new byte[data.Length + 4];
                System.Text.Encoding.ASCII.GetBytes(type, 0, 4, c, 0);
                Array.Copy(data, 0, c, 4, data.Length);
                void U(uint v) { o.WriteByte((byte)(v >> 24)); o.WriteByte((byte)(v >> 16)); o.WriteByte((byte)(v >> 8)); o.WriteByte((byte)v); }
                U((uint)data.Length); o.Write(c, 0, c.Length); U(Crc(c, 0, c.Length));
            }
            var hdr = new byte[13];
            hdr[0] = (byte)(w >> 24); hdr[1] = (byte)(w >> 16); hdr[2] = (byte)(w >> 8); hdr[3] = (byte)w;
            hdr[4] = (byte)(h >> 24); hdr[5] = (byte)(h >> 16); hdr[6] = (byte)(h >> 8); hdr[7] = (byte)h;
            hdr[8] = 8; hdr[9] = 6;
            Chunk("IHDR", hdr); Chunk("IDAT", z.ToArray()); Chunk("IEND", new byte[0]);
            return o.ToArray();
        }
    }
}
