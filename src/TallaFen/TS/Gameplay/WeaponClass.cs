namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// Class of a weapon; its name is sent to the server and parsed back case-insensitively.
    /// </summary>
    public enum WeaponClass
    {
        None,
        Pistol,
        SubMachine,
        Rifle,
        Sniper,
        Shotgun,
        LightMachine,
        Launcher,
        Knife,
        Melee,
        Grenade,
        Special,
        Bomb,
        Unknown
    }
}
