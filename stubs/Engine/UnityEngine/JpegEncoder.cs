// Stand-in of the Unity engine: the JPEG encoding behind Texture2D.EncodeToJPG (stand-in
// internal). A plain baseline JPEG: YCbCr 4:4:4, the standard quantization tables scaled by
// the quality, the standard Huffman tables.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Turns a bottom-up Color array into JPEG bytes. Encode writes the headers, then walks the
    /// image in 8x8 blocks, repeating the last row and column past the edges, and converts each
    /// pixel to level-shifted YCbCr. EncodeBlock applies the DCT, divides by the quality-scaled
    /// table and writes the DC difference and the zig-zag run-length AC symbols through one shared
    /// BitWriter. Each channel's DC predictor carries over from block to block, so the blocks must
    /// be encoded in this order. A width or height outside 1 to 65535 gives null.
    /// </summary>
    internal static class JpegEncoder
    {
        private static readonly int[] ZigZag =
        {
            0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
            35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63
        };

        private static readonly int[] LumaQuant =
        {
            16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99
        };

        private static readonly int[] ChromaQuant =
        {
            17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99
        };

        private static readonly byte[] DcLumaBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcChromaBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcValues = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        private static readonly byte[] AcLumaBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        private static readonly byte[] AcChromaBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };

        private static readonly byte[] AcLumaValues =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
            0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0,
            0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49,
            0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69,
            0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7,
            0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5,
            0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
            0xf9, 0xfa
        };

        private static readonly byte[] AcChromaValues =
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71,
            0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0,
            0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48,
            0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68,
            0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5,
            0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3,
            0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
            0xf9, 0xfa
        };

        private static readonly double[,] Cosines = BuildCosines();

        private sealed class HuffmanTable
        {
            public readonly int[] Codes = new int[256];
            public readonly int[] Sizes = new int[256];

            public HuffmanTable(byte[] bits, byte[] values)
            {
                int code = 0, k = 0;
                for (int length = 1; length <= 16; length++)
                {
                    for (int i = 0; i < bits[length - 1]; i++)
                    {
                        Codes[values[k]] = code;
                        Sizes[values[k]] = length;
                        k++;
                        code++;
                    }
                    code <<= 1;
                }
            }
        }

        private sealed class BitWriter
        {
            private readonly Stream output;
            private int buffer;
            private int count;

            public BitWriter(Stream output)
            {
                this.output = output;
            }

            public void Write(int code, int size)
            {
                for (int i = size - 1; i >= 0; i--)
                {
                    buffer = (buffer << 1) | ((code >> i) & 1);
                    count++;
                    if (count == 8)
                    {
                        output.WriteByte((byte)buffer);
                        if (buffer == 0xFF)
                        {
                            output.WriteByte(0);
                        }
                        buffer = 0;
                        count = 0;
                    }
                }
            }

            public void Flush()
            {
                while (count != 0)
                {
                    Write(1, 1);
                }
            }
        }

        public static byte[] Encode(Color[] pixels, int width, int height, int quality)
        {
            if (width <= 0 || height <= 0 || width > 65535 || height > 65535)
            {
                return null;
            }
            int[] lumaTable = ScaleTable(LumaQuant, quality);
            int[] chromaTable = ScaleTable(ChromaQuant, quality);
            MemoryStream ms = new MemoryStream();
            WriteHeaders(ms, width, height, lumaTable, chromaTable);

            HuffmanTable dcLuma = new HuffmanTable(DcLumaBits, DcValues);
            HuffmanTable acLuma = new HuffmanTable(AcLumaBits, AcLumaValues);
            HuffmanTable dcChroma = new HuffmanTable(DcChromaBits, DcValues);
            HuffmanTable acChroma = new HuffmanTable(AcChromaBits, AcChromaValues);
            BitWriter writer = new BitWriter(ms);
            double[] yBlock = new double[64], cbBlock = new double[64], crBlock = new double[64];
            int predY = 0, predCb = 0, predCr = 0;
            for (int by = 0; by < height; by += 8)
            {
                for (int bx = 0; bx < width; bx += 8)
                {
                    for (int y = 0; y < 8; y++)
                    {
                        // JPEG rows run top to bottom; the texture's rows bottom to top.
                        int row = height - 1 - Math.Min(by + y, height - 1);
                        for (int x = 0; x < 8; x++)
                        {
                            Color c = pixels[row * width + Math.Min(bx + x, width - 1)];
                            double r = Clamp255(c.r), g = Clamp255(c.g), b = Clamp255(c.b);
                            yBlock[y * 8 + x] = 0.299 * r + 0.587 * g + 0.114 * b - 128.0;
                            cbBlock[y * 8 + x] = -0.168736 * r - 0.331264 * g + 0.5 * b;
                            crBlock[y * 8 + x] = 0.5 * r - 0.418688 * g - 0.081312 * b;
                        }
                    }
                    predY = EncodeBlock(writer, yBlock, lumaTable, predY, dcLuma, acLuma);
                    predCb = EncodeBlock(writer, cbBlock, chromaTable, predCb, dcChroma, acChroma);
                    predCr = EncodeBlock(writer, crBlock, chromaTable, predCr, dcChroma, acChroma);
                }
            }
            writer.Flush();
            ms.WriteByte(0xFF);
            ms.WriteByte(0xD9);
            return ms.ToArray();
        }

        private static double Clamp255(float v) => Math.Max(0.0, Math.Min(255.0, v * 255.0));

        private static int[] ScaleTable(int[] table, int quality)
        {
            int q = Math.Max(1, Math.Min(100, quality));
            int scale = q < 50 ? 5000 / q : 200 - q * 2;
            int[] result = new int[64];
            for (int i = 0; i < 64; i++)
            {
                result[i] = Math.Max(1, Math.Min(255, (table[i] * scale + 50) / 100));
            }
            return result;
        }

        private static double[,] BuildCosines()
        {
            double[,] c = new double[8, 8];
            for (int x = 0; x < 8; x++)
            {
                for (int u = 0; u < 8; u++)
                {
                    c[x, u] = Math.Cos((2 * x + 1) * u * Math.PI / 16.0);
                }
            }
            return c;
        }

        private static int EncodeBlock(BitWriter writer, double[] block, int[] quant, int previousDc, HuffmanTable dc, HuffmanTable ac)
        {
            double[] temp = new double[64];
            for (int y = 0; y < 8; y++)
            {
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int x = 0; x < 8; x++)
                    {
                        sum += block[y * 8 + x] * Cosines[x, u];
                    }
                    temp[y * 8 + u] = sum;
                }
            }
            int[] coefficients = new int[64];
            for (int v = 0; v < 8; v++)
            {
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int y = 0; y < 8; y++)
                    {
                        sum += temp[y * 8 + u] * Cosines[y, v];
                    }
                    double cu = u == 0 ? 1.0 / Math.Sqrt(2) : 1.0;
                    double cv = v == 0 ? 1.0 / Math.Sqrt(2) : 1.0;
                    double value = 0.25 * cu * cv * sum;
                    int natural = v * 8 + u;
                    coefficients[natural] = (int)Math.Round(value / quant[natural]);
                }
            }

            int dcValue = coefficients[0];
            int diff = dcValue - previousDc;
            int size = BitSize(diff);
            writer.Write(dc.Codes[size], dc.Sizes[size]);
            if (size > 0)
            {
                writer.Write(ValueBits(diff, size), size);
            }

            int run = 0;
            for (int k = 1; k < 64; k++)
            {
                int coefficient = coefficients[ZigZag[k]];
                if (coefficient == 0)
                {
                    run++;
                    continue;
                }
                while (run > 15)
                {
                    writer.Write(ac.Codes[0xF0], ac.Sizes[0xF0]);
                    run -= 16;
                }
                int s = BitSize(coefficient);
                int symbol = (run << 4) | s;
                writer.Write(ac.Codes[symbol], ac.Sizes[symbol]);
                writer.Write(ValueBits(coefficient, s), s);
                run = 0;
            }
            if (run > 0)
            {
                writer.Write(ac.Codes[0x00], ac.Sizes[0x00]);
            }
            return dcValue;
        }

        private static int BitSize(int value)
        {
            int magnitude = Math.Abs(value);
            int size = 0;
            while (magnitude > 0)
            {
                size++;
                magnitude >>= 1;
            }
            return size;
        }

        private static int ValueBits(int value, int size) => value >= 0 ? value : (value - 1) & ((1 << size) - 1);

        private static void WriteHeaders(Stream s, int width, int height, int[] lumaTable, int[] chromaTable)
        {
            s.Write(new byte[] { 0xFF, 0xD8 }, 0, 2);
            s.Write(new byte[] { 0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0x00, 0x01, 0x01, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x00 }, 0, 18);

            s.Write(new byte[] { 0xFF, 0xDB, 0x00, 0x84 }, 0, 4);
            s.WriteByte(0x00);
            for (int k = 0; k < 64; k++)
            {
                s.WriteByte((byte)lumaTable[ZigZag[k]]);
            }
            s.WriteByte(0x01);
            for (int k = 0; k < 64; k++)
            {
                s.WriteByte((byte)chromaTable[ZigZag[k]]);
            }

            s.Write(new byte[]
            {
                0xFF, 0xC0, 0x00, 0x11, 0x08, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 0x03,
                0x01, 0x11, 0x00, 0x02, 0x11, 0x01, 0x03, 0x11, 0x01
            }, 0, 19);

            int dhtLength = 2 + 4 * 17 + DcValues.Length * 2 + AcLumaValues.Length + AcChromaValues.Length;
            s.Write(new byte[] { 0xFF, 0xC4, (byte)(dhtLength >> 8), (byte)dhtLength }, 0, 4);
            WriteHuffman(s, 0x00, DcLumaBits, DcValues);
            WriteHuffman(s, 0x10, AcLumaBits, AcLumaValues);
            WriteHuffman(s, 0x01, DcChromaBits, DcValues);
            WriteHuffman(s, 0x11, AcChromaBits, AcChromaValues);

            s.Write(new byte[] { 0xFF, 0xDA, 0x00, 0x0C, 0x03, 0x01, 0x00, 0x02, 0x11, 0x03, 0x11, 0x00, 0x3F, 0x00 }, 0, 14);
        }

        private static void WriteHuffman(Stream s, byte tableClassAndId, byte[] bits, byte[] values)
        {
            s.WriteByte(tableClassAndId);
            s.Write(bits, 0, bits.Length);
            s.Write(values, 0, values.Length);
        }
    }
}
