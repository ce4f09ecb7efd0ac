// Stand-in of the Unity engine: Mesh. Holds vertices, colours and triangles (one sub-mesh of
// triangles per index list) and computes its bounds and normals for real; nothing is uploaded.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Color[] colorArray = new Color[0];
        private int[][] subMeshes = { new int[0] };
        private Bounds meshBounds;

        public Mesh()
        {
        }

        /// <summary>
        /// This stub always gives true. In Unity, a mesh imported without read/write access reports
        /// false, and its vertex data cannot be read from scripts.
        /// </summary>
        public bool isReadable => true;

        public Bounds bounds
        {
            get { return meshBounds; }
            set { meshBounds = value; }
        }

        public int subMeshCount
        {
            get { return subMeshes.Length; }
            set
            {
                int[][] resized = new int[Mathf.Max(0, value)][];
                for (int i = 0; i < resized.Length; i++)
                {
                    resized[i] = i < subMeshes.Length ? subMeshes[i] : new int[0];
                }
                subMeshes = resized;
            }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])vertexArray.Clone(); }
            set { vertexArray = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])normalArray.Clone(); }
            set { normalArray = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])colorArray.Clone(); }
            set { colorArray = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        /// <summary>All sub-meshes' triangle indices in one list; setting it makes one sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] s in subMeshes)
                {
                    all.AddRange(s);
                }
                return all.ToArray();
            }
            set
            {
                subMeshes = new[] { value != null ? (int[])value.Clone() : new int[0] };
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertexArray = inVertices != null ? inVertices.ToArray() : new Vector3[0];
        }

        public void SetColors(List<Color> inColors)
        {
            colorArray = inColors != null ? inColors.ToArray() : new Color[0];
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true);

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) =>
            SetTriangles(triangles?.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // This stub grows the sub-mesh list to fit the index. Unity instead logs an error and
            // leaves the mesh unchanged when submesh is not below subMeshCount. A negative index
            // throws IndexOutOfRangeException here.
            if (submesh >= subMeshes.Length)
            {
                subMeshCount = submesh + 1;
            }
            // This stub stores the indices without checking them against the vertex count. Unity
            // rejects a list whose indices point past the last vertex. Here such triangles are
            // only skipped later, by RecalculateNormals.
            subMeshes[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public MeshTopology GetTopology(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Length)
            {
                throw new System.IndexOutOfRangeException("Specified sub mesh is out of range.");
            }
            return MeshTopology.Triangles;
        }

        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Length;

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                meshBounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 v in vertexArray)
            {
                b.Encapsulate(v);
            }
            meshBounds = b;
        }

        /// <summary>Vertex normals: the area-weighted sum of the normals of the triangles that use each vertex.</summary>
        public void RecalculateNormals()
        {
            Vector3[] result = new Vector3[vertexArray.Length];
            foreach (int[] tris in subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    if (a >= result.Length || b >= result.Length || c >= result.Length)
                    {
                        continue;
                    }
                    Vector3 n = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                    result[a] += n;
                    result[b] += n;
                    result[c] += n;
                }
            }
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = result[i].normalized;
            }
            normalArray = result;
        }
    }
}
