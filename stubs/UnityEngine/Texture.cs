// Stand-in for Unity's UnityEngine.Texture, Texture2D, Sprite and ImageConversion: data holders.
// A Texture2D keeps its size, format, sampler settings and pixels (allocated on first use);
// LoadImage reads a PNG's size from its header (no decoding).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        [SerializeField] protected int m_Width, m_Height;
        [SerializeField] TextureWrapMode m_Wrap;
        [SerializeField] FilterMode m_Filter = FilterMode.Bilinear;
        [SerializeField] int m_Aniso = 1;

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public TextureWrapMode wrapMode { get => m_Wrap; set => m_Wrap = value; }
        public FilterMode filterMode { get => m_Filter; set => m_Filter = value; }
        public int anisoLevel { get => m_Aniso; set => m_Aniso = value; }
    }

    public class Texture2D : Texture
    {
        [SerializeField] TextureFormat m_Format;
        [SerializeField] bool m_MipChain;
        [SerializeField] Color[] m_Pixels;                 // level 0, null until used
        [NonSerialized] Dictionary<int, Color[]> mips = new Dictionary<int, Color[]>();

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = Math.Max(1, width); m_Height = Math.Max(1, height);
            m_Format = textureFormat; m_MipChain = mipChain;
        }

        public TextureFormat format => m_Format;
        public int mipmapCount
        {
            get
            {
                if (!m_MipChain) { return 1; }
                int n = 1, s = Math.Max(m_Width, m_Height);
                while (s > 1) { s >>= 1; n++; }
                return n;
            }
        }

        Color[] Level(int mip)
        {
            if (mip == 0) { return m_Pixels ??= new Color[m_Width * m_Height]; }
            if (!mips.TryGetValue(mip, out Color[] px))
            {
                mips[mip] = px = new Color[Math.Max(1, m_Width >> mip) * Math.Max(1, m_Height >> mip)];
            }
            return px;
        }

        int LevelSize(int mip) => Math.Max(1, m_Width >> mip) * Math.Max(1, m_Height >> mip);

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            if (colors == null || colors.Length != LevelSize(miplevel)) { throw new ArgumentException("SetPixels: array size does not match the texture level"); }
            Array.Copy(colors, Level(miplevel), colors.Length);
        }
        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            if (colors == null || colors.Length != LevelSize(miplevel)) { throw new ArgumentException("SetPixels32: array size does not match the texture level"); }
            Color[] px = Level(miplevel);
            for (int i = 0; i < colors.Length; i++) { px[i] = colors[i]; }
        }
        public Color32[] GetPixels32(int miplevel = 0)
        {
            Color[] px = Level(miplevel);
            var o = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++) { o[i] = px[i]; }
            return o;
        }

        /// <summary>Nothing to upload.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public bool Reinitialize(int width, int height)
        {
            m_Width = Math.Max(1, width); m_Height = Math.Max(1, height);
            m_Pixels = null; mips.Clear();
            return true;
        }

        static Texture2D white;
        public static Texture2D whiteTexture => white ? white : white = Solid("UnityWhite", new Color(1f, 1f, 1f, 1f));

        static Texture2D Solid(string n, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            Color[] px = t.Level(0);
            for (int i = 0; i < px.Length; i++) { px[i] = c; }
            return t;
        }

        public override string ToString() => name + " " + m_Width + "x" + m_Height + " " + m_Format;
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG header; false for anything else.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // PNG: 8-byte signature, then the IHDR chunk whose data starts with big-endian width, height.
            if (tex == null || data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P'
                || data[2] != (byte)'N' || data[3] != (byte)'G' || data[12] != (byte)'I' || data[13] != (byte)'H')
            {
                return false;
            }
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) { return false; }
            // Reinitialize drops the pixels, so after a successful load every texel reads as a
            // zero colour, where Unity fills them with the decoded image. JPEG data gives false
            // here, though Unity's LoadImage accepts it.
            tex.Reinitialize(w, h);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        [SerializeField] Texture2D m_Texture;
        [SerializeField] Rect m_Rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            // The pivot and pixelsPerUnit arguments are dropped, unlike Unity's Sprite, which
            // keeps both.
            return new Sprite { m_Texture = texture, m_Rect = rect, name = texture ? texture.name : "" };
        }

        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
    }
}
