// Stand-in of the Unity engine: MaterialPropertyBlock, per-renderer property values (held).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Clear()
        {
            values.Clear();
        }

        public void SetColor(int nameID, Color value)
        {
            values[nameID] = value;
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public Color GetColor(int nameID) => values.TryGetValue(nameID, out object o) && o is Color c ? c : Color.clear;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        internal MaterialPropertyBlock Copy()
        {
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            foreach (KeyValuePair<int, object> pair in values)
            {
                copy.values[pair.Key] = pair.Value;
            }
            return copy;
        }
    }
}
