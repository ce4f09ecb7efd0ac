/*
 * Holds inspector settings for capturing surface faces and building bullet-layer colliders tagged
 * with one of five surface kinds. Each SurfaceType value has its own parallel set of fields here:
 * a select key, a render material, an optional parent root and a preview color, so adding a value
 * means adding one of each. It has no methods; face tolerances, thickness and generation flags
 * matter only to the code that reads them.
 */
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    public class BulletLayerColliderTool : MonoBehaviour
    {
        public enum SurfaceType
        {
            Wood,
            Metal,
            Glass,
            Sand,
            Water
        }

        public SurfaceType selectedSurface = SurfaceType.Wood;

        [Header("Detection")]
        public LayerMask sourceLayerMask = ~0; // what you click on

        [Header("Layer")]
        public string bulletLayerName = "BulletLayer";

        [Header("Input")]
        public KeyCode boxModeKey = KeyCode.B;
        /// <summary>
        /// Alpha1 to Alpha5 are the top-row digit keys, one per surface in enum order.
        /// </summary>
        public KeyCode woodKey = KeyCode.Alpha1;
        public KeyCode metalKey = KeyCode.Alpha2;
        public KeyCode glassKey = KeyCode.Alpha3;
        public KeyCode sandKey = KeyCode.Alpha4;
        public KeyCode waterKey = KeyCode.Alpha5;

        [Header("Face Capture")]
        public float faceAngleTolerance = 2f;
        public float facePadding;
        public float facePlaneTolerance = 0.02f;
        public int maxFaceTriangles = 5000;
        public float faceThickness = 0.05f;
        public bool createGroupsAutomatically = true;
        public bool oneSidedBulletBlocking = true;

        [Header("Generation")]
        public bool isTrigger = false;
        public bool autoSelectCreated = false;

        [Header("Visual Rendering")]
        public bool renderGeneratedColliders = true;
        
        public Material woodRenderMaterial;
        public Material metalRenderMaterial;
        public Material glassRenderMaterial;
        public Material sandRenderMaterial;
        public Material waterRenderMaterial;

        [Header("Optional Parent Groups")]
        public Transform woodRoot;
        public Transform metalRoot;
        public Transform glassRoot;
        public Transform sandRoot;
        public Transform waterRoot;

        [Header("Assign one in inspector")]

        [Header("Preview")]
        public Color previewWireColor = new Color(0f, 1f, 1f, 1f);
        public Color previewFillColor = new Color(0f, 1f, 1f, 0.18f);
        /// <summary>
        /// Surface preview colors all use alpha 0.65, more opaque than the 0.18 generic fill.
        /// </summary>
        public Color woodPreviewColor = new Color(0.65f, 0.30f, 0.05f, 0.65f);
        public Color metalPreviewColor = new Color(0.55f, 0.75f, 1f, 0.65f);
        public Color glassPreviewColor = new Color(0.10f, 0.90f, 1f, 0.65f);
        public Color sandPreviewColor = new Color(1f, 0.70f, 0.15f, 0.65f);
        public Color waterPreviewColor = new Color(0.05f, 0.35f, 1f, 0.65f);
    }
}
