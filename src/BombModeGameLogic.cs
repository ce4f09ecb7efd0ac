using UnityEngine;

/// <summary>Legacy entry point — логика в <see cref="TallaFen.TS.Gameplay.BombManager"/>.</summary>
[DisallowMultipleComponent]
public class BombModeGameLogic : TallaFen.TS.Gameplay.BombManager
{
    /// <summary>
    /// Null when Instance is a BombManager but not this subclass.
    /// </summary>
    public static new BombModeGameLogic instance => Instance as BombModeGameLogic;
}
