// Stand-in of the Unity engine: ColorUtility (HTML colour strings).
using System;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        // Accepts "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" and the engine's colour names.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            if (string.IsNullOrEmpty(htmlString))
            {
                return false;
            }
            if (htmlString[0] != '#')
            {
                string hex = NamedColor(htmlString.ToLowerInvariant());
                if (hex == null)
                {
                    return false;
                }
                htmlString = hex;
            }
            string digits = htmlString.Substring(1);
            foreach (char ch in digits)
            {
                if (!Uri.IsHexDigit(ch))
                {
                    return false;
                }
            }
            byte r;
            byte g;
            byte b;
            byte a = 255;
            switch (digits.Length)
            {
                case 3:
                case 4:
                    r = Short(digits[0]);
                    g = Short(digits[1]);
                    b = Short(digits[2]);
                    if (digits.Length == 4)
                    {
                        a = Short(digits[3]);
                    }
                    break;
                case 6:
                case 8:
                    r = Pair(digits, 0);
                    g = Pair(digits, 2);
                    b = Pair(digits, 4);
                    if (digits.Length == 8)
                    {
                        a = Pair(digits, 6);
                    }
                    break;
                default:
                    return false;
            }
            color = new Color32(r, g, b, a);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return string.Format("{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b);
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", c.r, c.g, c.b, c.a);
        }

        private static byte Short(char ch)
        {
            int v = int.Parse(ch.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return (byte)(v * 17);
        }

        private static byte Pair(string s, int start)
        {
            return byte.Parse(s.Substring(start, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        private static string NamedColor(string name)
        {
            switch (name)
            {
                case "red": return "#FF0000";
                case "cyan": return "#00FFFF";
                case "blue": return "#0000FF";
                case "darkblue": return "#0000A0";
                case "lightblue": return "#ADD8E6";
                case "purple": return "#800080";
                case "yellow": return "#FFFF00";
                case "lime": return "#00FF00";
                case "fuchsia": return "#FF00FF";
                case "white": return "#FFFFFF";
                case "silver": return "#C0C0C0";
                case "grey": return "#808080";
                case "black": return "#000000";
                case "orange": return "#FFA500";
                case "brown": return "#A52A2A";
                case "maroon": return "#800000";
                case "green": return "#008000";
                case "olive": return "#808000";
                case "navy": return "#000080";
                case "teal": return "#008080";
                case "aqua": return "#00FFFF";
                case "magenta": return "#FF00FF";
                default: return null;
            }
        }
    }
}
