namespace TallaFen.TS.Multiplayer
{
    public class TypedLobby
    {
        /// <summary>
        /// A shared default instance; the class has no fields.
        /// </summary>
        public static readonly TypedLobby Default = new TypedLobby();
    }
}
