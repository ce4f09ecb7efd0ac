// Stand-in of the Unity engine: RenderTexture. Nothing renders into it; it holds its size and
// format and (for Graphics.Blit and Texture2D.ReadPixels) pixels. GetTemporary hands out and
// takes back textures as the engine's pool does.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        ARGB2101010 = 8,
        DefaultHDR = 9,
        ARGBFloat = 11,
        RGFloat = 12,
        RGHalf = 13,
        RFloat = 14,
        RHalf = 15,
        R8 = 16
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> temporaryPool = new List<RenderTexture>();

        /// <summary>A render texture asset, as a scene gives one (stand-in internal; the engine's default size).</summary>
        internal RenderTexture()
            : this(256, 256, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            TexWidth = width;
            TexHeight = height;
            this.depth = depth;
            this.format = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format;
            ReadWriteMode = readWrite;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }

        public RenderTextureFormat format { get; set; }

        internal RenderTextureReadWrite ReadWriteMode;

        public int antiAliasing { get; set; } = 1;

        /// <summary>Nothing to allocate on a GPU; always succeeds.</summary>
        public bool Create()
        {
            return true;
        }

        /// <summary>
        /// Does nothing here. In Unity it frees the texture's GPU memory, which is allocated again
        /// on a later Create or use.
        /// </summary>
        public void Release()
        {
        }

        public static RenderTexture GetTemporary(int width, int height) =>
            GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) =>
            GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            RenderTextureFormat wanted = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format;
            lock (temporaryPool)
            {
                for (int i = 0; i < temporaryPool.Count; i++)
                {
                    RenderTexture t = temporaryPool[i];
                    if (!IsNull(t) && t.width == width && t.height == height && t.depth == depthBuffer && t.format == wanted && t.ReadWriteMode == readWrite)
                    {
                        temporaryPool.RemoveAt(i);
                        t.ResetPixels(width, height);
                        return t;
                    }
                }
            }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        }

        /// <summary>
        /// Textures in this pool stay until a request with the same size, depth, format and
        /// read/write mode reuses them. Unity destroys pooled temporaries that go unused for a few
        /// frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (IsNull(temp))
            {
                return;
            }
            lock (temporaryPool)
            {
                if (!temporaryPool.Contains(temp))
                {
                    temporaryPool.Add(temp);
                }
            }
        }
    }
}
