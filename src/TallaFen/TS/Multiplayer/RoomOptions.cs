namespace TallaFen.TS.Multiplayer
{
    /// <summary>Settings of a room to create (gn_create_room / gn_join_or_create_room).</summary>
    public class RoomOptions
    {
        /// <summary>
        /// MaxPlayers is a byte, so it holds at most 255. New options start visible and open.
        /// </summary>
        public byte MaxPlayers;
        public bool IsVisible = true;
        public bool IsOpen = true;
        public ExitGames.Client.Photon.Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby;
        public int EmptyRoomTtl;
        public int PlayerTtl;
        public bool PublishUserId;
    }
}
