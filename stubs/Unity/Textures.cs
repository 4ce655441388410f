// Stand-in for Unity's textures (UnityEngine): pixels kept in memory, PNG read and written with StbImageSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Linear = 1
    }

    public class Texture : Object
    {
        internal Color[] pixels;

        public int width { get; private set; }

        public int height { get; private set; }

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The mipChain flag is ignored here, so no mip levels exist, unlike Unity, which allocates
        /// them when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);

        /// <summary>
        /// Empty in this stub, where pixels live only in memory; Unity's Apply uploads changed
        /// pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            var active = RenderTexture.active;
            for (var y = 0; y < source.height; y++)
            {
                for (var x = 0; x < source.width; x++)
                {
                    pixels[(destY + y) * width + destX + x] = active.pixels[((int)source.y + y) * active.width + (int)source.x + x];
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Depth, format and read-write arguments are ignored and each call makes a new texture,
        /// unlike Unity, which may reuse a pooled one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var texture = new RenderTexture();
            texture.Resize(width, height);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp) => temp.destroyed = true;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (var y = 0; y < dest.height; y++)
            {
                for (var x = 0; x < dest.width; x++)
                {
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
                }
            }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Resize(image.Width, image.Height);
            // Rows keep the image's top-to-bottom order here, whereas Unity stores texture rows
            // bottom up.
            for (var i = 0; i < tex.pixels.Length; i++)
            {
                tex.pixels[i] = new Color(image.Data[4 * i] / 255f, image.Data[4 * i + 1] / 255f, image.Data[4 * i + 2] / 255f, image.Data[4 * i + 3] / 255f);
            }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var data = new byte[tex.pixels.Length * 4];
            for (var i = 0; i < tex.pixels.Length; i++)
            {
                var color = tex.pixels[i];
                data[4 * i] = ToByte(color.r);
                data[4 * i + 1] = ToByte(color.g);
                data[4 * i + 2] = ToByte(color.b);
                data[4 * i + 3] = ToByte(color.a);
            }
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WritePng(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }

        static byte ToByte(float value) => (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
    }
}
