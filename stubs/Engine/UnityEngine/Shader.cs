// Stand-in of the Unity engine: Shader. Shader.Find gives a shader of that name (there is no
// shader code to miss); property ids and the global shader values are held.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> shadersByName = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        private Shader()
        {
        }

        public int renderQueue => 2000;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            lock (shadersByName)
            {
                // Any non-empty name gives a shader here, made on the first request and reused
                // after that, while Unity's Shader.Find returns null when no shader has that name.
                if (!shadersByName.TryGetValue(name, out Shader shader) || shader == null)
                {
                    shader = new Shader { name = name };
                    shadersByName[name] = shader;
                }
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (propertyIds)
            {
                if (!propertyIds.TryGetValue(name ?? "", out int id))
                {
                    id = propertyIds.Count + 1;
                    propertyIds[name ?? ""] = id;
                }
                return id;
            }
        }

        public static void SetGlobalFloat(int nameID, float value)
        {
            globals[nameID] = value;
        }

        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);

        public static float GetGlobalFloat(int nameID) => globals.TryGetValue(nameID, out object v) && v is float f ? f : 0f;

        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));

        public static void SetGlobalTexture(int nameID, Texture value)
        {
            globals[nameID] = value;
        }

        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);

        public static Texture GetGlobalTexture(int nameID) => globals.TryGetValue(nameID, out object v) ? v as Texture : null;

        public static Texture GetGlobalTexture(string name) => GetGlobalTexture(PropertyToID(name));
    }
}
