// Stand-in of the Unity engine: Texture, the base of Texture2D and RenderTexture. Holds the size,
// the sampling settings and (for the stand-in's pixel work) the pixels, bottom row first.
using System;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20
    }

    public class Texture : Object
    {
        internal int TexWidth;
        internal int TexHeight;
        private Color[] pixels;
        private Texture pixelsOwner;

        internal Texture()
        {
        }

        public int width => TexWidth;

        public int height => TexHeight;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// <summary>The pixels, bottom row first; made on first use (a Copy made by Instantiate gets its own).</summary>
        internal Color[] Pixels
        {
            get
            {
                int count = Math.Max(0, TexWidth) * Math.Max(0, TexHeight);
                if (pixels == null || pixels.Length != count)
                {
                    pixels = new Color[count];
                    pixelsOwner = this;
                }
                else if (!ReferenceEquals(pixelsOwner, this))
                {
                    pixels = (Color[])pixels.Clone();
                    pixelsOwner = this;
                }
                return pixels;
            }
        }

        internal void ResetPixels(int newWidth, int newHeight)
        {
            TexWidth = newWidth;
            TexHeight = newHeight;
            pixels = null;
        }

        internal Color ReadTexel(int x, int y)
        {
            if (TexWidth <= 0 || TexHeight <= 0)
            {
                return Color.clear;
            }
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % TexWidth) + TexWidth) % TexWidth;
                y = ((y % TexHeight) + TexHeight) % TexHeight;
            }
            else
            {
                // Mirror and MirrorOnce clamp here just like Clamp, unlike Unity, which mirrors
                // the coordinates.
                x = Mathf.Clamp(x, 0, TexWidth - 1);
                y = Mathf.Clamp(y, 0, TexHeight - 1);
            }
            return Pixels[y * TexWidth + x];
        }

        internal Color SampleBilinear(float u, float v)
        {
            float fx = u * TexWidth - 0.5f;
            float fy = v * TexHeight - 0.5f;
            int x0 = Mathf.FloorToInt(fx);
            int y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            Color bottom = Color.Lerp(ReadTexel(x0, y0), ReadTexel(x0 + 1, y0), tx);
            Color top = Color.Lerp(ReadTexel(x0, y0 + 1), ReadTexel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(bottom, top, ty);
        }
    }
}
