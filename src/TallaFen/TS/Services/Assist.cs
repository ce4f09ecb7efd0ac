/*
 * Static helpers: a JSON check that accepts only a bracketed object or array that Json.NET can
 * parse, a direct JObject parse, a conversion from 0–255 integer channels to a Unity Color, and a
 * text read from a fixed subfolder under the app's persistent data path.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using Newtonsoft.Json;
using TMPro;
using TallaFen.TS.Items;
using TallaFen.TS.Multiplayer;
using Newtonsoft.Json.Linq;
using System;

namespace TallaFen.TS.Services
{
    public static class Assist
    {


        public static bool IsValidJson(string jsonString)
        {
            if (string.IsNullOrWhiteSpace(jsonString))
                return false;

            jsonString = jsonString.Trim();

            // The input is trimmed first, so "  {}  " passes, while a bare scalar such as "42" or
            // "true" is rejected here without any parse.
            if ((jsonString.StartsWith("{") && jsonString.EndsWith("}")) ||
                (jsonString.StartsWith("[") && jsonString.EndsWith("]")))
            {
                try
                {
                    JToken.Parse(jsonString);
                    return true;
                }
                catch (JsonReaderException)
                {
                    return false;
                }
            }

            return false;
        }

        public static JObject ParseJson(string message)
        {
            // Nothing is caught here, so malformed text or a top-level array makes JObject.Parse
            // throw.
            return JObject.Parse(message);
        }


        public static Color Recolor(int r, int g, int b, float a)
        {
            // The integer channels are divided by 255 and alpha is used as given, e.g. (255, 128,
            // 0, 1f) gives r=1, g≈0.502, b=0, a=1.
            Color newColor = new Color();
            newColor.r = (float)r / 255;
            newColor.b = (float)b / 255;
            newColor.g = (float)g / 255;
            newColor.a = a;

            return newColor;
        }

        public static string GetLocalFileTxt(string filename, string folder_name)
        {
            string path = System.IO.Path.Combine(Application.persistentDataPath, "com.Tallafen.TacticalShooter", "files", folder_name);
            // A missing folder yields null, but a missing file inside an existing folder makes
            // ReadAllText throw.
            if (Directory.Exists(path) == false) return null;

            return System.IO.File.ReadAllText(Path.Combine(path, filename));
        }
    }
}
