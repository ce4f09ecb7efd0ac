/// <summary>
/// Kind of a thrown grenade; sent to the server as its int value (0 = none).
/// </summary>
public enum GrenadeKind
{
    None = 0,
    HE = 1,
    Flash = 2,
    Smoke = 3
}
