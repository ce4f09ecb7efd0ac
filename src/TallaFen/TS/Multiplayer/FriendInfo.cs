namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// Declares no members, so an instance carries no data.
    /// </summary>
    public class FriendInfo
    {
    }
}
