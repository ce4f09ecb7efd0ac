namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// The single member PositionAndRotation is also the default value 0.
    /// </summary>
    public enum OnSerializeTransform
    {
        PositionAndRotation
    }
}
