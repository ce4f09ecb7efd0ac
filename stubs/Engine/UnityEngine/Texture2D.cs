// Stand-in of the Unity engine: Texture2D. The pixels are held (GetPixel(s)/SetPixel(s)/Apply,
// ReadPixels from the active RenderTexture); LoadImage keeps the bytes and takes the size from a
// PNG or JPEG header without decoding the image; EncodeToJPG / EncodeToPNG encode the held pixels
// as a real baseline JPEG / RGBA PNG.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        private static Texture2D white;

        /// <summary>A blank texture asset, as a scene or Resources gives one (stand-in internal).</summary>
        internal Texture2D()
            : this(2, 2)
        {
        }

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// mipChain and linear are ignored here, while Unity uses them to allocate mip levels and
        /// to choose linear or sRGB color.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0)
            {
                throw new ArgumentException("Texture dimensions must be positive.");
            }
            TexWidth = width;
            TexHeight = height;
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        public bool isReadable { get; private set; } = true;

        /// <summary>The bytes that LoadImage was given (stand-in internal).</summary>
        internal byte[] LoadedBytes;

        /// <summary>A 4x4 white texture, the same object on every call.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (IsNull(white))
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    Color[] p = white.Pixels;
                    for (int i = 0; i < p.Length; i++)
                    {
                        p[i] = Color.white;
                    }
                }
                return white;
            }
        }

        private void CheckReadable()
        {
            if (!isReadable)
            {
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            }
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return ReadTexel(x, y);
        }

        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable();
            return SampleBilinear(u, v);
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])Pixels.Clone();
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return;
            }
            Pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            Color[] p = Pixels;
            if (colors == null || colors.Length < p.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            Array.Copy(colors, p, p.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            Color[] p = Pixels;
            if (colors == null || colors.Length < p.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < p.Length; i++)
            {
                p[i] = colors[i];
            }
        }

        /// <summary>Nothing to upload; makeNoLongerReadable drops the script access as in the engine.</summary>
        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        /// <summary>Copies pixels of the active RenderTexture (blank if none) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            ReadPixels(source, destX, destY, true);
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            Color[] p = Pixels;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height)
                    {
                        continue;
                    }
                    // With no active RenderTexture, or outside its bounds, the copied texel stays
                    // clear here, while Unity reads from the screen when RenderTexture.active is
                    // null.
                    Color c = Color.clear;
                    if (from != null && sx + x >= 0 && sy + y >= 0 && sx + x < from.width && sy + y < from.height)
                    {
                        c = from.ReadTexel(sx + x, sy + y);
                    }
                    p[ty * width + tx] = c;
                }
            }
        }

        /// <summary>
        /// Keeps the bytes and takes width and height from a PNG or JPEG header (the image itself is
        /// not decoded; the pixels become blank). Returns false for anything else.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            return LoadImage(data, false);
        }

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (!ReadImageSize(data, out int w, out int h, out bool png))
            {
                return false;
            }
            LoadedBytes = (byte[])data.Clone();
            // The pixels become blank at the size from the header, while Unity decodes the image,
            // so GetPixels after LoadImage gives clear colors here instead of the picture.
            ResetPixels(w, h);
            format = png ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            isReadable = !markNonReadable;
            return true;
        }

        public byte[] EncodeToJPG()
        {
            return EncodeToJPG(75);
        }

        public byte[] EncodeToJPG(int quality)
        {
            CheckReadable();
            return JpegEncoder.Encode(Pixels, width, height, quality);
        }

        public byte[] EncodeToPNG()
        {
            CheckReadable();
            Color[] p = Pixels;
            int stride = width * 4 + 1;
            byte[] raw = new byte[height * stride];
            for (int y = 0; y < height; y++)
            {
                // PNG rows run top to bottom; texture rows bottom to top. Filter byte 0 (none).
                for (int x = 0; x < width; x++)
                {
                    Color32 c = p[(height - 1 - y) * width + x];
                    int o = y * stride + 1 + x * 4;
                    raw[o] = c.r;
                    raw[o + 1] = c.g;
                    raw[o + 2] = c.b;
                    raw[o + 3] = c.a;
                }
            }
            var z = new MemoryStream();
            using (var zlib = new ZLibStream(z, CompressionLevel.Optimal, true))
            {
                zlib.Write(raw, 0, raw.Length);
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            byte[] header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 6;
            WritePngChunk(png, "IHDR", header);
            WritePngChunk(png, "IDAT", z.ToArray());
            WritePngChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WritePngChunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            WriteBigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++)
            {
                head[4 + i] = (byte)type[i];
            }
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= i < 8 ? head[i] : data[i - 8];
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            byte[] tail = new byte[4];
            WriteBigEndian(tail, 0, ~crc);
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            s.Write(tail, 0, 4);
        }

        private static void WriteBigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        internal static bool ReadImageSize(byte[] data, out int w, out int h, out bool png)
        {
            w = h = 0;
            png = false;
            if (data == null)
            {
                return false;
            }
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data.Length >= 24 && data.AsSpan(0, 8).SequenceEqual(signature) && data[12] == 'I' && data[13] == 'H' && data[14] == 'D' && data[15] == 'R')
            {
                w = ReadInt32BE(data, 16);
                h = ReadInt32BE(data, 20);
                png = true;
                return w > 0 && h > 0;
            }
            if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                int pos = 2;
                while (pos + 1 < data.Length)
                {
                    if (data[pos] != 0xFF)
                    {
                        return false;
                    }
                    while (pos < data.Length && data[pos] == 0xFF)
                    {
                        pos++;
                    }
                    if (pos >= data.Length)
                    {
                        return false;
                    }
                    byte marker = data[pos++];
                    if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                    {
                        continue;
                    }
                    if (marker == 0xD9 || marker == 0xDA || pos + 1 >= data.Length)
                    {
                        return false;
                    }
                    int length = (data[pos] << 8) | data[pos + 1];
                    bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (sof)
                    {
                        if (pos + 7 > data.Length)
                        {
                            return false;
                        }
                        h = (data[pos + 3] << 8) | data[pos + 4];
                        w = (data[pos + 5] << 8) | data[pos + 6];
                        return w > 0 && h > 0;
                    }
                    if (length < 2)
                    {
                        return false;
                    }
                    pos += length;
                }
            }
            return false;
        }

        private static int ReadInt32BE(byte[] data, int offset) =>
            (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }
}
