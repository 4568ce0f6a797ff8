// Stand-in for the Unity engine's core API (UnityEngine): the members the plug-in and the game's
// stand-in call. Textures keep their pixels in memory; PNG and JPG go through StbImageSharp and
// StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// This does nothing here; Unity destroys the object after the current frame's update.
        /// </summary>
        public static void Destroy(Object obj) { }
    }

    public class MonoBehaviour : Object { }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        // rows run bottom-up, as in the engine
        private Color32[] pixels;

        /// <summary>
        /// format and mipChain are ignored: every texture holds one Color32 per pixel and has no
        /// mipmaps, whatever is asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        internal void Resize(int width, int height)
        {
            this.width = width; this.height = height;
            pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Pixel count does not match the texture size.");
            Array.Copy(colors, pixels, colors.Length);
        }

        /// <summary>
        /// Both Apply overloads do nothing, since pixels that are set are already what GetPixels32
        /// and EncodeToPNG read. makeNoLongerReadable never makes a texture unreadable, as it does
        /// in Unity.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        // Reads PNG and JPG only, as the engine does, and sizes the texture to the picture.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            bool png = data.Length > 8 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            bool jpg = data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
            if (!png && !jpg) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(image.Width, image.Height);
            tex.SetPixels32(Flip(image.Data, image.Width, image.Height));
            return true;
        }

        public static byte[] EncodeToPNG(Texture2D tex)
        {
            Color32[] pixels = tex.GetPixels32();
            byte[] data = new byte[pixels.Length * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = pixels[(tex.height - 1 - y) * tex.width + x];
                    int i = (y * tex.width + x) * 4;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b; data[i + 3] = c.a;
                }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        // top-down RGBA bytes -> bottom-up pixels
        private static Color32[] Flip(byte[] data, int width, int height)
        {
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4;
                    pixels[(height - 1 - y) * width + x] = new Color32(data[i], data[i + 1], data[i + 2], data[i + 3]);
                }
            return pixels;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        public bool Overlaps(Rect other) => other.xMax > x && other.x < xMax && other.yMax > y && other.y < yMax;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}
