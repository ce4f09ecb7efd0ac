using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// Stalker: палитра плиток и длительности фейда этапов.
    /// Сетевая логика — в <see cref="StalkerManager"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public class StalkerGameLogic : StalkerManager
    {
        /// <summary>
        /// Hides the base member. It returns null when the active Instance is not a
        /// StalkerGameLogic.
        /// </summary>
        public static new StalkerGameLogic instance => Instance as StalkerGameLogic;

        public override Color GetTilePaletteColor(int colorIndex) => StalkerTilePalette.GetColor(colorIndex);

        /// <summary>
        /// A constant, not read from StalkerTilePalette, so it has to be updated by hand if the
        /// palette changes size.
        /// </summary>
        public int TilePaletteCount => 8;

        [SerializeField] private float stageFadeInSec  = 0.5f;
        [SerializeField] private float stageFadeHoldSec = 5f;
        [SerializeField] private float stageFadeOutSec = 0.5f;

        public float StageFadeInSec   => stageFadeInSec;
        public float StageFadeHoldSec => stageFadeHoldSec;
        public float StageFadeOutSec  => stageFadeOutSec;

        /// <summary>Русское название цвета плитки (для подписей в UI).</summary>
        public static string GetTileColorNameRu(int colorIndex) => StalkerTilePalette.GetNameRu(colorIndex);
    }
}
