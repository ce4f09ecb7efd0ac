// Stand-in of the Unity engine: LayerMask and the project's layer table. The built-in layers
// keep their engine slots; the layers that the scripts ask for by name sit in free slots.
namespace UnityEngine
{
    /// <summary>
    /// Wraps an int bit mask with implicit conversions both ways and looks up layer names in a
    /// fixed 32-slot table. An unknown or empty name gives -1 and is left out of GetMask.
    /// </summary>
    public struct LayerMask
    {
        private static readonly string[] LayerNames = BuildTable();

        private int mask;

        public int value
        {
            get { return mask; }
            set { mask = value; }
        }

        public static implicit operator int(LayerMask mask) => mask.mask;

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask m;
            m.mask = intVal;
            return m;
        }

        private static string[] BuildTable()
        {
            string[] names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[6] = "Player";
            names[7] = "PlayerHitbox";
            names[8] = "DeadBody";
            names[9] = "Weapon";
            names[10] = "WeaponLayer";
            names[11] = "BulletLayer";
            return names;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            for (int i = 0; i < LayerNames.Length; i++)
            {
                if (LayerNames[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        public static string LayerToName(int layer)
        {
            if (layer < 0 || layer >= LayerNames.Length)
            {
                return "";
            }
            return LayerNames[layer] ?? "";
        }

        public static int GetMask(params string[] layerNames)
        {
            int result = 0;
            if (layerNames == null)
            {
                return result;
            }
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    result |= 1 << layer;
                }
            }
            return result;
        }
    }
}
