/*
 * Asset holding a weapon's numeric id, its gameplay weapon, per-team purchase flags and whether
 * kill stats are collected.
 */
using UnityEngine;

public class WeaponDefinition : ScriptableObject
{
    [Min(0)]
    public int weaponId;
    public TallaFen.TS.Gameplay.Weapon weapon;
    public bool canBuyRed = true;
    public bool canBuyBlue = true;
    [Tooltip("Collect kill and headshot statistics for this weapon.")]
    public bool collectWeaponStats = true;
}
