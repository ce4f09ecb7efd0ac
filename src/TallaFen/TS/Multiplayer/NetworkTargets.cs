namespace TallaFen.TS.Multiplayer
{
    /// <summary>Receivers of an RPC; sent to the server by name.</summary>
    public enum NetworkTargets
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer
    }
}
