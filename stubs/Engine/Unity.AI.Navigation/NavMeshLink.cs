// Stand-in of the AI Navigation package: NavMeshLink, a link between two points of the mesh
// whose settings are held for the scripts to read.
using UnityEngine;

namespace Unity.AI.Navigation
{
    public class NavMeshLink : MonoBehaviour
    {
        public int agentTypeID { get; set; }

        public Vector3 startPoint { get; set; } = new Vector3(0f, 0f, -2.5f);

        public Vector3 endPoint { get; set; } = new Vector3(0f, 0f, 2.5f);

        public Transform startTransform { get; set; }

        public Transform endTransform { get; set; }

        public bool bidirectional { get; set; } = true;

        public int area { get; set; }

        public bool activated { get; set; } = true;
    }
}
