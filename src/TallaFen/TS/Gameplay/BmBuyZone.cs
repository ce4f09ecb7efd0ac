/*
 * Marks a team's buy area as a zone volume. It hides its own mesh once the game runs and, in the
 * editor only, draws a team-coloured thick wire box through the base class's DrawThickWireCube.
 */
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    public class BmBuyZone : BmZoneVolume
    {
        public enum BuyTeam
        {
            Red,
            Blue,
        }

        [Tooltip("Red = T, Blue = CT. По умолчанию красная (T).")]
        public BuyTeam team = BuyTeam.Red;

        public Color gizmoColor = new Color(0.2f, 1f, 0.5f, 0.35f);

        Color TeamFill =>
            team == BuyTeam.Red
                ? new Color(0.9607843f, 0.64705884f, 0.3372549f, 0.9f)
                : new Color(0.57254905f, 0.72156864f, 1f, 0.9f);

        public string TeamKey => team == BuyTeam.Red ? "red" : "blue";

        private void Reset()
        {
            team = BuyTeam.Red;
        }

        private void Awake()
        {
            // Unity calls Awake here only in play mode (there is no ExecuteAlways), so the mesh
            // stays visible while editing.
            var mr = GetComponent<MeshRenderer>();
            if (mr != null) mr.enabled = false;
        }

        private void OnDrawGizmos()
        {
            if (Application.isPlaying) return;
            DrawThickWireCube(TeamFill, gizmoColor, 4);
        }

    }
}
