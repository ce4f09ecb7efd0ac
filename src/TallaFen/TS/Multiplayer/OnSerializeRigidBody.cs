namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// The single member All is also the default value 0.
    /// </summary>
    public enum OnSerializeRigidBody
    {
        All
    }
}
