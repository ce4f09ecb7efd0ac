namespace TallaFen.TS.Multiplayer
{
    /// <summary>How a NetworkView sends its observed state; Off sends nothing.</summary>
    public enum ViewSynchronization
    {
        Off,
        UnreliableOnChange
    }
}
