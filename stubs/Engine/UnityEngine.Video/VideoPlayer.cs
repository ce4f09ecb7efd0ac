// Stand-in of the Unity engine: VideoPlayer. Shows nothing. Its settings are held; Prepare never
// completes (there is no decoder), so isPrepared stays false, prepareCompleted never fires, and
// Play does not start playback.
namespace UnityEngine.Video
{
    public enum VideoSource
    {
        VideoClip = 0,
        Url = 1
    }

    public enum VideoRenderMode
    {
        CameraFarPlane = 0,
        CameraNearPlane = 1,
        RenderTexture = 2,
        MaterialOverride = 3,
        APIOnly = 4
    }

    public enum VideoAudioOutputMode
    {
        None = 0,
        AudioSource = 1,
        Direct = 2,
        APIOnly = 3
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler prepareCompleted;

        public VideoSource source { get; set; } = VideoSource.VideoClip;

        public VideoClip clip { get; set; }

        public string url { get; set; } = "";

        public bool playOnAwake { get; set; } = true;

        public bool isLooping { get; set; }

        public bool skipOnDrop { get; set; } = true;

        public bool waitForFirstFrame { get; set; } = true;

        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;

        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;

        public RenderTexture targetTexture { get; set; }

        public bool isPrepared => false;

        public bool isPlaying => false;

        public void Prepare()
        {
        }

        public void Play()
        {
        }

        public void Pause()
        {
        }

        public void Stop()
        {
        }
    }
}
