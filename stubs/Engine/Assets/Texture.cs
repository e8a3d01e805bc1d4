// Stand-in for the Unity engine (UnityEngine): textures holding their size and pixels; PNG size read by LoadImage.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Reinitialize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        internal void Reinitialize(int w, int h)
        {
            width = w;
            height = h;
            m_Pixels = new Color[w * h];
        }

        void Readable()
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable.");
        }

        public void SetPixel(int x, int y, Color color)
        {
            Readable();
            if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color;
        }
        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("SetPixels: array size does not match the texture.");
            m_Pixels = (Color[])colors.Clone();
        }
        internal override Object CloneShallow()
        {
            var copy = (Texture2D)base.CloneShallow();
            copy.m_Pixels = (Color[])m_Pixels.Clone();
            return copy;
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (tex is null || data is null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            // Only the size is taken from the header and every pixel is reset to the default
            // color; Unity decodes the image's pixels, and it also accepts JPG data.
            tex.Reinitialize(w, h);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }
}
