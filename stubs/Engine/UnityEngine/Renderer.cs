// Stand-in of the Unity engine: Renderer and its kinds (MeshRenderer, SkinnedMeshRenderer,
// SpriteRenderer, LineRenderer, TrailRenderer). They draw nothing; they hold their materials and
// settings, hand out a per-renderer material copy from .material as the engine does, and compute
// their world bounds from the mesh (or points) and the transform.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3,
        Static = 4
    }

    public enum LineAlignment
    {
        View = 0,
        Local = 1,
        TransformZ = 1
    }

    public class Renderer : Behaviour
    {
        private Material[] materialList = new Material[0];
        private MaterialPropertyBlock propertyBlock;

        public bool forceRenderingOff { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        public int sortingOrder { get; set; }

        public int sortingLayerID { get; set; }

        public Material sharedMaterial
        {
            get { return materialList.Length > 0 ? materialList[0] : null; }
            set
            {
                if (materialList.Length == 0)
                {
                    materialList = new Material[1];
                }
                materialList[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materialList.Clone(); }
            set { materialList = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        /// <summary>The renderer's own copy of its first material (made on first use, as in the engine).</summary>
        public Material material
        {
            get
            {
                if (materialList.Length == 0 || materialList[0] == null)
                {
                    return null;
                }
                materialList[0] = InstanceOf(materialList[0]);
                return materialList[0];
            }
            set { sharedMaterial = value; }
        }

        /// <summary>The renderer's own copies of all its materials.</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < materialList.Length; i++)
                {
                    if (materialList[i] != null)
                    {
                        materialList[i] = InstanceOf(materialList[i]);
                    }
                }
                return (Material[])materialList.Clone();
            }
            set { sharedMaterials = value; }
        }

        private Material InstanceOf(Material m)
        {
            if (ReferenceEquals(m.InstanceOwner, this))
            {
                return m;
            }
            Material copy = new Material(m);
            copy.name = m.name.EndsWith(" (Instance)") ? m.name : m.name + " (Instance)";
            copy.InstanceOwner = this;
            return copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            propertyBlock = properties == null ? null : properties.Copy();
        }

        /// <summary>World-space bounds: the local bounds put through the transform.</summary>
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds()
        {
            Bounds? local = LocalBoundsOrNull();
            if (!local.HasValue)
            {
                return new Bounds(transform.position, Vector3.zero);
            }
            return ToWorld(transform, local.Value);
        }

        internal virtual Bounds? LocalBoundsOrNull() => null;

        internal static Bounds ToWorld(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            Bounds result = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                result.Encapsulate(t.TransformPoint(corner));
            }
            return result;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBoundsOrNull()
        {
            MeshFilter filter = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null)
            {
                return null;
            }
            return filter.sharedMesh.bounds;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds? LocalBoundsOrNull()
        {
            if (sharedMesh == null)
            {
                return null;
            }
            return sharedMesh.bounds;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        internal override Bounds? LocalBoundsOrNull()
        {
            if (sprite == null)
            {
                return null;
            }
            return sprite.bounds;
        }
    }

    public class LineRenderer : Renderer
    {
        /// <summary>
        /// A new line here has no points, but a LineRenderer added in Unity starts with two.
        /// </summary>
        private Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public int numCornerVertices { get; set; }

        public int numCapVertices { get; set; }

        public LineAlignment alignment { get; set; } = LineAlignment.View;

        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        public int positionCount
        {
            get { return points.Length; }
            set
            {
                Vector3[] resized = new Vector3[Mathf.Max(0, value)];
                System.Array.Copy(points, resized, Mathf.Min(points.Length, resized.Length));
                points = resized;
            }
        }

        /// <summary>
        /// An index outside 0..positionCount-1 throws here. Unity logs an error and leaves the
        /// points unchanged.
        /// </summary>
        public void SetPosition(int index, Vector3 position)
        {
            points[index] = position;
        }

        internal override Bounds? LocalBoundsOrNull()
        {
            if (points.Length == 0 || useWorldSpace)
            {
                return null;
            }
            Bounds b = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points)
            {
                b.Encapsulate(p);
            }
            return b;
        }

        /// <summary>
        /// These bounds enclose only the points themselves. Unity's line renderer bounds also cover
        /// the width of the generated line, so they come out larger.
        /// </summary>
        internal override Bounds WorldBounds()
        {
            if (useWorldSpace && points.Length > 0)
            {
                Bounds b = new Bounds(points[0], Vector3.zero);
                foreach (Vector3 p in points)
                {
                    b.Encapsulate(p);
                }
                return b;
            }
            return base.WorldBounds();
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public Gradient colorGradient { get; set; } = new Gradient();

        public float minVertexDistance { get; set; } = 0.1f;

        public bool emitting { get; set; } = true;

        public bool autodestruct { get; set; }

        public int numCornerVertices { get; set; }

        public int numCapVertices { get; set; }
    }
}
