// Stand-in of the Unity engine: PlayerPrefs. Values live in memory and are written to
// prefs.json under Application.persistentDataPath on Save, so that they last across runs.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, object>();
                    if (File.Exists(FilePath))
                    {
                        Dictionary<string, object> loaded = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath));
                        foreach (KeyValuePair<string, object> kv in loaded)
                        {
                            values[kv.Key] = kv.Value is long l ? (object)(int)l : kv.Value is double d ? (object)(float)d : kv.Value;
                        }
                    }
                }
                return values;
            }
        }

        public static void SetInt(string key, int value)
        {
            lock (typeof(PlayerPrefs))
            {
                Values[key] = value;
            }
        }

        public static void SetFloat(string key, float value)
        {
            lock (typeof(PlayerPrefs))
            {
                Values[key] = value;
            }
        }

        public static void SetString(string key, string value)
        {
            lock (typeof(PlayerPrefs))
            {
                Values[key] = value ?? "";
            }
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (typeof(PlayerPrefs))
            {
                return Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
            }
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            lock (typeof(PlayerPrefs))
            {
                return Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
            }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (typeof(PlayerPrefs))
            {
                return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
            }
        }

        public static bool HasKey(string key)
        {
            lock (typeof(PlayerPrefs))
            {
                return Values.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (typeof(PlayerPrefs))
            {
                Values.Remove(key);
            }
        }

        public static void DeleteAll()
        {
            lock (typeof(PlayerPrefs))
            {
                Values.Clear();
            }
        }

        /// <summary>
        /// Only this call writes the file, so values set since the last Save are lost when the
        /// process ends, unlike Unity, which also writes its preferences on its own when the
        /// application quits.
        /// </summary>
        public static void Save()
        {
            lock (typeof(PlayerPrefs))
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values));
            }
        }

        /// <summary>Forgets the values held in memory so that they are read again from the data folder (stand-in internal, for tests).</summary>
        public static void Reload()
        {
            lock (typeof(PlayerPrefs))
            {
                values = null;
            }
        }
    }
}
