namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Adds no members to TypedLobby.
    /// </summary>
    public class TypedLobbyInfo : TypedLobby
    {
    }
}
