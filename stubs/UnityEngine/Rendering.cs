// Stand-in for Unity's rendering: no renderer is rebuilt. Camera.Render clears its target to the background colour,
// so a capture is a blank image of the right size; Texture2D.EncodeToPNG writes a real PNG of the texture's pixels.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// A capture runs in order: Render fills the camera's target RenderTexture, ReadPixels copies
    /// from whatever RenderTexture.active holds, and EncodeToPNG reads the Texture2D's own array,
    /// so the target must also be made active before ReadPixels.
    /// </summary>
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        public void Render()
        {
            if (targetTexture == null) return;
            // Other clear flags leave the target as it was, whereas Unity draws the scene into it.
            if (clearFlags == CameraClearFlags.SolidColor) targetTexture.Fill(backgroundColor);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class RenderTexture : Texture
    {
        internal Color[] m_pixels;
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Depth and format are ignored, and pixels exist only after Create or a Fill.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public bool Create()
        {
            m_pixels = new Color[width * height];
            return true;
        }

        internal void Fill(Color c)
        {
            if (m_pixels == null) Create();
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = c;
        }
    }

    public class Texture2D : Texture
    {
        internal readonly Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            // With no active texture nothing is copied, whereas Unity reads from the screen.
            if (src?.m_pixels == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < src.width && sy < src.height && dx < width && dy < height)
                        m_pixels[dy * width + dx] = src.m_pixels[sy * src.width + sx];
                }
        }

        /// <summary>
        /// Empty here, since GetPixel reads the array directly; Unity's Apply uploads changed
        /// pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public Color GetPixel(int x, int y) => m_pixels[y * width + x];
    }

    public static class ImageConversion
    {
        /// <summary>A PNG (RGBA, 8 bit) of the texture's pixels, top row first as Unity writes it.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var raw = new MemoryStream();
            for (int y = tex.height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.GetPixel(x, y);
                    raw.WriteByte(ToByte(c.r)); raw.WriteByte(ToByte(c.g)); raw.WriteByte(ToByte(c.b)); raw.WriteByte(ToByte(c.a));
                }
            }
            byte[] data = raw.ToArray();
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(data, 0, data.Length);
            WriteBE(z, Adler32(data));

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)tex.width); WriteBE(ihdr, (uint)tex.height);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static byte ToByte(float v) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);

        private static void Chunk(Stream s, string type, byte[] data)
        {
            WriteBE(s, (uint)data.Length);
            var td = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) td[i] = (byte)type[i];
            Array.Copy(data, 0, td, 4, data.Length);
            s.Write(td, 0, td.Length);
            WriteBE(s, Crc32(td));
        }

        private static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            return (b << 16) | a;
        }
    }
}
