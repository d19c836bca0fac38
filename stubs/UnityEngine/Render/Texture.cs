// Stand-in for the Unity engine API (not Unity's code): textures that hold their size,
// sampler settings and (for Texture2D) pixels.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Only Repeat exists in this stub; Unity's enum also has Clamp, Mirror and MirrorOnce.
    /// </summary>
    public enum TextureWrapMode { Repeat }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;

        public TextureFormat format { get; }
        public int mipmapCount { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = Math.Max(1, width);
            base.height = Math.Max(1, height);
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(base.width, base.height), 2)) : 1;
            _pixels = new Color[base.width * base.height];
            var white = new Color(1f, 1f, 1f, 1f);
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = white;
        }

        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        /// <summary>
        /// Empty in this stub; Unity's Apply uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }
}
