namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Two server kinds, with MasterServer as the default value 0.
    /// </summary>
    public enum ServerConnection
    {
        MasterServer,
        GameServer
    }
}
