// Stand-in of the Unity engine: PhysicsMaterial (surface settings held for the scripts to read).
namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial()
        {
        }

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }

        public float bounciness { get; set; }
    }
}
