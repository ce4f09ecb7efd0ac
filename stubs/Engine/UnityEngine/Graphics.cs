// Stand-in of the Unity engine: Graphics.Blit. Without a material it copies the source's pixels
// into the destination, scaled (and with the given scale and offset of the source coordinates);
// with a material it draws nothing (there is no shader to run).
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            Copy(source, dest, new Vector2(1f, 1f), Vector2.zero);
        }

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            Copy(source, dest, scale, offset);
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
        }

        private static void Copy(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture target = dest ?? RenderTexture.active;
            if (source == null || target == null || source.width <= 0 || source.height <= 0)
            {
                return;
            }
            Color[] pixels = target.Pixels;
            int w = target.width, h = target.height;
            for (int y = 0; y < h; y++)
            {
                float v = ((y + 0.5f) / h) * scale.y + offset.y;
                for (int x = 0; x < w; x++)
                {
                    float u = ((x + 0.5f) / w) * scale.x + offset.x;
                    pixels[y * w + x] = source.SampleBilinear(u, v);
                }
            }
        }
    }
}
