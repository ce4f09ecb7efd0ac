// Stand-in of the Unity engine: GUIUtility (the clipboard is kept in memory; the GUI matrix
// helpers compute for real).
namespace UnityEngine
{
    public static class GUIUtility
    {
        /// <summary>The clipboard (stand-in: kept in memory).</summary>
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>Rotates the GUI matrix by angle degrees around pivotPoint, as the engine does.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 mat = GUI.matrix;
            Vector3 point = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            Matrix4x4 rotation = Matrix4x4.TRS(point, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-point, Quaternion.identity, Vector3.one);
            GUI.matrix = rotation * mat;
        }

        /// <summary>The point in screen coordinates, taken through the GUI matrix.</summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint)
        {
            Vector3 p = GUI.matrix.MultiplyPoint(new Vector3(guiPoint.x, guiPoint.y, 0f));
            return new Vector2(p.x, p.y);
        }

        /// <summary>
        /// The rectangle in screen coordinates: its position is taken through the GUI matrix (the
        /// stand-in has no clip or window offset); its size is kept, as in the engine.
        /// </summary>
        public static Rect GUIToScreenRect(Rect guiRect)
        {
            Vector3 p = GUI.matrix.MultiplyPoint(new Vector3(guiRect.x, guiRect.y, 0f));
            guiRect.x = p.x;
            guiRect.y = p.y;
            return guiRect;
        }
    }
}
