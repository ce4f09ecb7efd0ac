/*
 * Holds a dropped weapon's drop data, hands anything lingering in its trigger to WeaponDropManager
 * for walk-over pickup, and asks GameManager for an impact sound when it strikes non-player
 * colliders. Configure must give it a non-empty DropId before the trigger does anything.
 */
using UnityEngine;
using TallaFen.TS.Gameplay;
using TallaFen.TS.Player;

public class DroppedWeaponPickup : MonoBehaviour
{
    public string DropId;
    public int WeaponId;
    public int AmmoLeft;
    public int Clips;
    public int SkinId;
    public WeaponClass WeaponClass;

    /// <summary>
    /// Time before which further impact sounds are ignored; each sound played pushes it 0.12
    /// seconds ahead.
    /// </summary>
    private float _nextImpactSoundAt;

    public void Configure(string dropId, int weaponId, int ammo, int clips, int skinId, WeaponClass wClass)
    {
        DropId = dropId;
        WeaponId = weaponId;
        AmmoLeft = ammo;
        Clips = clips;
        SkinId = skinId;
        WeaponClass = wClass;
    }

    private void OnTriggerStay(Collider other)
    {
        if (string.IsNullOrEmpty(DropId) || WeaponDropManager.Instance == null) return;
        WeaponDropManager.Instance.TryWalkOverPickup(this, other);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (collision == null || collision.collider == null || collision.collider.isTrigger)
            return;
        // 0.25 is a squared speed, so impacts slower than 0.5 units per second stay silent.
        if (collision.relativeVelocity.sqrMagnitude < 0.25f || Time.time < _nextImpactSoundAt)
            return;

        // Hits on anything with PlayerStats or PlayerMovementController in its parents make no
        // sound, so only world contacts are heard.
        PlayerStats playerStats = collision.collider.GetComponentInParent<PlayerStats>();
        if (playerStats != null) return;

        PlayerMovementController playerMovement = collision.collider.GetComponentInParent<PlayerMovementController>();
        if (playerMovement != null) return;

        _nextImpactSoundAt = Time.time + 0.12f;
        // Falls back to the pickup's own position when Unity reports no contact points.
        Vector3 impactPoint = collision.contactCount > 0
            ? collision.GetContact(0).point
            : transform.position;
        GameManager.instance?.PlayWeaponDropImpactSound(
            impactPoint,
            collision.relativeVelocity.magnitude,
            WeaponClass,
            collision.collider.tag);
    }
}
