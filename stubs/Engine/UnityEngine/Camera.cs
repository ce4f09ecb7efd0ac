// Stand-in of the Unity engine: Camera. Renders nothing; holds its settings and computes the
// world/screen/viewport projections for real from its transform, field of view and pixel size
// (the screen size, or the target texture's size when it has one).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4
    }

    public class Camera : Behaviour
    {
        private float? aspectOverride;

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public float depth { get; set; }

        public int cullingMask { get; set; } = -1;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);

        public RenderTexture targetTexture { get; set; }

        public int targetDisplay { get; set; }

        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public bool allowMSAA { get; set; } = true;

        public bool allowHDR { get; set; } = true;

        public bool useOcclusionCulling { get; set; } = true;

        public DepthTextureMode depthTextureMode { get; set; }

        /// <summary>The camera that is tagged "MainCamera", enabled and on an active object (null if none).</summary>
        public static Camera main
        {
            get
            {
                foreach (Object o in FindAll(typeof(Camera), false))
                {
                    Camera c = (Camera)o;
                    if (c.enabled && c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        /// <summary>The enabled cameras on active objects.</summary>
        public static Camera[] allCameras
        {
            get
            {
                List<Camera> cameras = new List<Camera>();
                foreach (Object o in FindAll(typeof(Camera), false))
                {
                    Camera c = (Camera)o;
                    if (c.enabled)
                    {
                        cameras.Add(c);
                    }
                }
                return cameras.ToArray();
            }
        }

        private Rect FullPixelRect => targetTexture != null
            ? new Rect(0f, 0f, targetTexture.width, targetTexture.height)
            : new Rect(0f, 0f, Screen.width, Screen.height);

        public Rect pixelRect
        {
            get
            {
                Rect full = FullPixelRect;
                Rect r = rect;
                float xMin = Mathf.Clamp01(r.xMin), yMin = Mathf.Clamp01(r.yMin);
                float xMax = Mathf.Clamp01(r.xMax), yMax = Mathf.Clamp01(r.yMax);
                return new Rect(xMin * full.width, yMin * full.height, (xMax - xMin) * full.width, (yMax - yMin) * full.height);
            }
        }

        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);

        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);

        public float aspect
        {
            get
            {
                if (aspectOverride.HasValue)
                {
                    return aspectOverride.Value;
                }
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set { aspectOverride = value; }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z;
            if (Mathf.Abs(z) < 1e-7f)
            {
                z = 1e-7f;
            }
            float ndcX = local.x / (z * tanHalf * aspect);
            float ndcY = local.y / (z * tanHalf);
            return new Vector3((ndcX + 1f) * 0.5f, (ndcY + 1f) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((position.x * 2f - 1f) * tanHalf * aspect, (position.y * 2f - 1f) * tanHalf, 1f);
            Quaternion rotation = transform.rotation;
            Vector3 origin = transform.position + rotation * (local * nearClipPlane);
            return new Ray(origin, (rotation * local).normalized);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Rect p = pixelRect;
            float vx = p.width > 0f ? (position.x - p.x) / p.width : 0f;
            float vy = p.height > 0f ? (position.y - p.y) / p.height : 0f;
            return ViewportPointToRay(new Vector3(vx, vy, position.z));
        }

        /// <summary>Draws nothing.</summary>
        public void RenderWithShader(Shader shader, string replacementTag)
        {
        }

        public void CopyFrom(Camera other)
        {
            if (other == null)
            {
                return;
            }
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            depth = other.depth;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            targetDisplay = other.targetDisplay;
            rect = other.rect;
            allowMSAA = other.allowMSAA;
            allowHDR = other.allowHDR;
            useOcclusionCulling = other.useOcclusionCulling;
            depthTextureMode = other.depthTextureMode;
            aspectOverride = other.aspectOverride;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }
}
