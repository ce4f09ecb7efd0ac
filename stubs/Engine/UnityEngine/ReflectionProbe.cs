// Stand-in of the Unity engine: ReflectionProbe. Captures nothing; holds its settings.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;

        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;

        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; } = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;

        public int resolution { get; set; } = 128;

        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);

        public float intensity { get; set; } = 1f;

        /// <summary>Renders nothing; returns a render id as the engine does.</summary>
        public int RenderProbe()
        {
            return RenderProbe(null);
        }

        public int RenderProbe(RenderTexture targetTexture)
        {
            return ++renderCount;
        }

        private static int renderCount;
    }
}
