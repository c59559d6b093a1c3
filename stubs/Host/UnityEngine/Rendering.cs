// Stand-in for the bits of Unity's rendering that the ship map uses: a camera that can be switched
// off, render textures and textures as plain pixel arrays, and Graphics.Blit copying one into the
// other with tiling and offset. No renderer: the map's picture is the pixels that were drawn.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        internal Color32[] Pixels;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) { colors.CopyTo(Pixels, 0); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        /// <summary>How many times something was drawn into this texture.</summary>
        public int draws { get; internal set; }
    }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, repeated <paramref name="scale"/> times and shifted by <paramref name="offset"/>.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; y++)
            for (int x = 0; x < dest.width; x++)
            {
                float u = (x + 0.5f) / dest.width * scale.x + offset.x;
                float v = (y + 0.5f) / dest.height * scale.y + offset.y;
                int sx = (int)(u * source.width) % source.width;
                int sy = (int)(v * source.height) % source.height;
                dest.Pixels[y * dest.width + x] = source.Pixels[sy * source.width + sx];
            }
            dest.draws++;
        }
    }
}
