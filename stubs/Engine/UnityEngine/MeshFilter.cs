// Stand-in of the Unity engine: MeshFilter, the component that holds a renderer's mesh.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
