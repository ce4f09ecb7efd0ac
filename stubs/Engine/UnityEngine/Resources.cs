// Stand-in of the Unity engine: Resources. An asset registered by the host (Register) is
// returned; a data asset (ScriptableObject, TextAsset) is read from the Resources folder that
// ships beside the program (<path>.json, <path>.txt); missing art (sprites, textures, materials,
// shaders, fonts, audio) is a blank placeholder; a prefab that nobody registered is not found.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();

        /// <summary>Folder searched for data assets (stand-in: "Resources" beside the program).</summary>
        public static string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>Registers an asset under a resource path (the host does this for prefabs that a scene needs).</summary>
        public static void Register(string path, Object asset) => registered[path] = asset;

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type type)
        {
            if (path != null && registered.TryGetValue(path, out Object asset) && !Object.IsNull(asset) && type.IsInstanceOfType(asset))
            {
                return asset;
            }
            string file = path == null ? null : Path.Combine(Folder, path);
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (file == null || !File.Exists(file + ".json"))
                {
                    return null;
                }
                ScriptableObject so = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file + ".json"), so);
                so.name = Path.GetFileName(path);
                return so;
            }
            if (type == typeof(TextAsset))
            {
                string text = new[] { ".txt", ".json", "" }.Select(e => file + e).Where(File.Exists).Select(File.ReadAllText).FirstOrDefault();
                return text == null ? null : new TextAsset(text) { name = Path.GetFileName(path) };
            }
            if (type == typeof(Sprite) || type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Material)
                || type == typeof(Shader) || type == typeof(Font) || type == typeof(AudioClip))
            {
                Object blank = (Object)Activator.CreateInstance(type, true);
                blank.name = Path.GetFileName(path);
                return blank;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object => registered.Where(kv => kv.Key.StartsWith(path ?? "")).Select(kv => kv.Value).OfType<T>().ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll(type, true).ToArray();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll(typeof(T), true).Cast<T>().ToArray();

        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { ProgressValue = 1f };
    }

    public class TextAsset : Object
    {
        public TextAsset()
        {
            text = "";
        }

        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }

        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }
}
