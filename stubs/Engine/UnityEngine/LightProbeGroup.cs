// Stand-in of the Unity engine: LightProbeGroup, the probe positions of a group (held; no lighting).
namespace UnityEngine
{
    public sealed class LightProbeGroup : Behaviour
    {
        private Vector3[] positions = new Vector3[0];

        public Vector3[] probePositions
        {
            get { return (Vector3[])positions.Clone(); }
            set { positions = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }
    }
}
