namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Values rise with verbosity, from 0 errors only to 2 full.
    /// </summary>
    public enum MultiplayerLogLevel
    {
        ErrorsOnly = 0,
        Info = 1,
        Full = 2
    }
}
