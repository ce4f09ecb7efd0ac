// Stand-in of the Unity engine: VideoClip, a video asset (a name and a length; no frames).
namespace UnityEngine.Video
{
    public sealed class VideoClip : Object
    {
        internal VideoClip()
        {
        }

        public double length { get; internal set; }
    }
}
