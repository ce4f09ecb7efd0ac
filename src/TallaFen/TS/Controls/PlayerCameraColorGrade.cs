namespace TallaFen.TS.Controls
{
    /// <summary>
    /// Switch of the colour grade on the local player's camera (settings toggle, saved by
    /// MobileUIButtonEditor as "PlayerCameraColorGradeEnabledV2", off by default). The grade itself
    /// is drawn by the render pipeline, which reads IsEnabled.
    /// </summary>
    public static class PlayerCameraColorGrade
    {
        public static bool IsEnabled { get; private set; }

        public static void SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
        }
    }
}
