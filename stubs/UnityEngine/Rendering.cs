// A plain stand-in for Unity (UnityEngine): rendering types as data holders; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    // Keeps its pixels, row by row from the bottom as Unity's.
    public class Texture2D : Texture
    {
        public Color[] m_pixels;
        public TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            m_pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, m_pixels.Length);
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public class Shader : Object
    {
        internal static readonly List<Shader> s_all = new List<Shader>();
        public static Shader Find(string name)
        {
            var s = s_all.FirstOrDefault(x => x.name == name);
            if (s == null) s_all.Add(s = new Shader { name = name });
            return s;
        }
    }
}
