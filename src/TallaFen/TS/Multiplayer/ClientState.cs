/*
 * Connection stage of the multiplayer client, from disconnected to joined.
 */
namespace TallaFen.TS.Multiplayer
{
    public enum ClientState
    {
        Disconnected,
        ConnectedToMaster,
        Joined
    }
}
