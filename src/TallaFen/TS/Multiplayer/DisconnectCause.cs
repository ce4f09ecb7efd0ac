/*
 * Declares no named values, so default zero is its only value.
 */
namespace TallaFen.TS.Multiplayer
{
    public enum DisconnectCause
    {
    }
}
