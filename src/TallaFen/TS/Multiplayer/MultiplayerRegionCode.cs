namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// The only member is none, which is also the default value 0.
    /// </summary>
    public enum MultiplayerRegionCode
    {
        none
    }
}
