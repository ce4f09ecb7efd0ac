namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// No members are declared, so only the default value 0 exists.
    /// </summary>
    public enum OwnershipOption
    {
    }
}
