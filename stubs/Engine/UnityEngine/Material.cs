// Stand-in of the Unity engine: Material. Holds its shader, property values and keywords; every
// property exists (the stand-in shaders take any property), values set are read back.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        private Dictionary<int, object> properties = new Dictionary<int, object>();
        private HashSet<string> keywords = new HashSet<string>();
        private Material stateOwner;
        private int queue = -1;

        /// <summary>The renderer whose own copy this is (stand-in internal; see Renderer.material).</summary>
        internal Renderer InstanceOwner;

        /// <summary>A blank material asset, as a scene or Resources gives one (stand-in internal).</summary>
        internal Material()
            : this((Shader)null)
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
            stateOwner = this;
        }

        public Material(Material source)
        {
            stateOwner = this;
            if (source != null)
            {
                shader = source.shader;
                name = source.name;
                queue = source.queue;
                CopyStateFrom(source);
            }
        }

        // A copy made by Instantiate shares the dictionaries until it first touches them.
        private Dictionary<int, object> Props
        {
            get
            {
                EnsureOwnState();
                return properties;
            }
        }

        private HashSet<string> Keys
        {
            get
            {
                EnsureOwnState();
                return keywords;
            }
        }

        private void EnsureOwnState()
        {
            if (!ReferenceEquals(stateOwner, this))
            {
                properties = new Dictionary<int, object>(properties);
                keywords = new HashSet<string>(keywords);
                stateOwner = this;
                InstanceOwner = null;
            }
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get { return queue >= 0 ? queue : (shader != null ? shader.renderQueue : 2000); }
            set { queue = value; }
        }

        /// <summary>
        /// This stub always reads and writes _Color, whatever the shader is. Unity maps color to
        /// the shader's property marked as its main colour and uses _Color only when no property is
        /// marked.
        /// </summary>
        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        /// <summary>
        /// This stub always reads and writes _MainTex. Unity maps mainTexture to the shader's
        /// property marked as its main texture and uses _MainTex only when no property is marked.
        /// </summary>
        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public bool HasProperty(string name) => true;

        public bool HasProperty(int nameID) => true;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetFloat(int nameID, float value)
        {
            Props[nameID] = value;
        }

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public float GetFloat(int nameID)
        {
            object v = Props.TryGetValue(nameID, out object o) ? o : null;
            return v is float f ? f : v is int i ? i : 0f;
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value)
        {
            Props[nameID] = value;
        }

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID)
        {
            if (Props.TryGetValue(nameID, out object o))
            {
                if (o is Color c)
                {
                    return c;
                }
            }
            return nameID == Shader.PropertyToID("_Color") || nameID == Shader.PropertyToID("_BaseColor") ? Color.white : Color.clear;
        }

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value)
        {
            Props[nameID] = value;
        }

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public Texture GetTexture(int nameID) => Props.TryGetValue(nameID, out object o) ? o as Texture : null;

        public void EnableKeyword(string keyword)
        {
            Keys.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            Keys.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword) => Keys.Contains(keyword);

        private void CopyStateFrom(Material mat)
        {
            if (mat == null)
            {
                return;
            }
            Dictionary<int, object> props = Props;
            foreach (KeyValuePair<int, object> pair in mat.Props)
            {
                props[pair.Key] = pair.Value;
            }
            HashSet<string> keys = Keys;
            keys.Clear();
            foreach (string k in mat.Keys)
            {
                keys.Add(k);
            }
        }
    }
}
