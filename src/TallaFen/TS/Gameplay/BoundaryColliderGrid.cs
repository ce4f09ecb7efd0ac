/*
 * Holds inspector settings for generating box colliders against surfaces: thickness placement,
 * default and fitted sizes, face-matching tolerances, segment counts, materials, layer and tag for
 * created objects, and preview colors. It declares no methods, so these values act only through
 * code that reads them.
 */
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    public class BoundaryColliderGrid : MonoBehaviour
    {
        public enum ThicknessMode
        {
            EnvelopeVolume,
            FlushInside,
            CenterOnSurface,
        }

        public ThicknessMode thicknessMode = ThicknessMode.EnvelopeVolume;
        public bool stretchToCeiling = false;
        public float fitPadding;

        [Header("Detection")]
        public LayerMask surfaceLayerMask = ~0;

        [Header("Defaults")]
        public float defaultThickness = 0.5f;
        public float maxFitThickness = 3f; // max thickness when snapping to nearby surface
        public float defaultHeight = 2f;
        public float defaultWidth = 2f;
        public float ceilingWorldY = 3f;
        public bool autoFitToFace = true;
        public float minFitSize = 0.3f;
        public float maxFitSize = 15f;
        public float faceAngleTolerance = 2f;
        public float facePlaneTolerance = 0.02f;
        public int maxFaceTriangles = 5000;
        public int widthSegments = 1;
        public int heightSegments = 1;

        [Header("Generation")]
        public bool autoSelectCreated = true;
        public Material blockMaterial;
        public Material previewMaterial;
        public bool isTrigger = false;
        public int generatedLayer = 0;
        public bool assignGeneratedLayer = false;
        public Transform generatedRoot;
        public string generatedTag = "NoDecal";

        public Color previewWireColor = new Color(0f, 1f, 1f, 1f);
        /// <summary>
        /// Same hue as the wire color at alpha 0.18, so the fill stays see-through.
        /// </summary>
        public Color previewFillColor = new Color(0f, 1f, 1f, 0.18f);
    }
}
