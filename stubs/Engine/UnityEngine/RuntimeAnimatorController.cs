// Stand-in of the Unity engine: RuntimeAnimatorController, an animator's controller asset. It
// holds its clips; the stand-in Animator's states are these clips.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] Clips = new AnimationClip[0];

        protected RuntimeAnimatorController()
        {
        }

        public AnimationClip[] animationClips => (AnimationClip[])Clips.Clone();
    }
}
