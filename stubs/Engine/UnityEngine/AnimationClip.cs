// Stand-in of the Unity engine: AnimationClip (a name and a length in seconds; no curves).
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public AnimationClip()
        {
        }

        public float length { get; internal set; }
    }
}
