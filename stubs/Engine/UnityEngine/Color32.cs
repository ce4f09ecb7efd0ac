// Stand-in of the Unity engine: Color32 (RGBA colour with byte components 0..255).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Color32 : IFormattable
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        public static implicit operator Color(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        private static byte ToByte(float f)
        {
            return (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        }

        public override string ToString()
        {
            return ToString(null, null);
        }

        public string ToString(string format)
        {
            return ToString(format, null);
        }

        /// <summary>
        /// A null formatProvider stays null, so the current culture applies; Unity falls back to
        /// the invariant culture.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            return string.Format("RGBA({0}, {1}, {2}, {3})",
                r.ToString(format, formatProvider),
                g.ToString(format, formatProvider),
                b.ToString(format, formatProvider),
                a.ToString(format, formatProvider));
        }
    }
}
